/*
 * Component of hanging pieces. String kinds (bunting and rope) build a visual and a chain of
 * colliders along a curve from their own origin to a stored end, and pieces with a ZDO poll for a
 * rope under them. Placement data comes from HangPlacing through the static pending fields into
 * OnPlaced, which writes end, sag and style to the ZDO and builds. Awake rebuilds from those ZDO
 * values when the piece loads. The ghost only uses Preview and SetInvalid and gets no colliders.
 * CheckHold runs every 3 seconds on the owner and removes the piece after two misses in a row.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SolteDor
{
    /// <summary>
    /// A piece hanging from a placed rope. Bunting and rope are built as strings along the rope's curve; every
    /// hanging piece checks now and then that its rope is still there and falls when it is gone.
    /// </summary>
    public sealed class Hanging : MonoBehaviour, IPlaced
    {
        /// <summary>3 = bunting, 4 = rope; other kinds hang at a single point.</summary>
        public int m_kind;

        /// <summary>Bunting and rope: both are strings built along the rope.</summary>
        internal bool IsString => m_kind == HangPieces.Bunting || m_kind == HangPieces.Rope;
        /// <summary>
        /// ZDO keys under which a string keeps its end (in local space), its sag and its look.
        /// </summary>
        internal static readonly int EndKey = "SolteDor_hangEnd".GetStableHashCode();
        internal static readonly int SagKey = "SolteDor_hangSag".GetStableHashCode();
        internal static readonly int StyleKey = "SolteDor_hangStyle".GetStableHashCode();
        /// <summary>
        /// Read in CheckHold: a non-empty value with no Ship found among the parents makes the
        /// check wait.
        /// </summary>
        private static readonly int ShipParentKey = "ShipBuild_ParentUUID".GetStableHashCode();
        /// <summary>
        /// Shared buffer for overlap queries; hits beyond its 16 slots are dropped.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[16];

        // Handed over from the placement patch to the piece the game places next.
        internal static bool s_pending;
        internal static Vector3 s_pendingEnd;
        internal static float s_pendingSag;
        internal static int s_pendingStyle;

        /// <summary>
        /// Resolved once in Awake; 0 means it has not been resolved yet.
        /// </summary>
        private static int s_ropeMask;
        private static MaterialPropertyBlock s_red;

        private ZNetView m_nview;
        private WearNTear m_wear;
        private GameObject m_visual;
        private Vector3 m_end;
        /// <summary>
        /// -1 marks that no string has been built yet; CheckHold skips strings until Build has set
        /// a real sag.
        /// </summary>
        private float m_sag = -1f;
        private int m_style = -1;
        /// <summary>
        /// Rope misses in a row; it is reset on a hit or when the parent changes.
        /// </summary>
        private int m_misses;
        /// <summary>
        /// Start of the 10 s grace period before checks begin; it restarts when the parent changes.
        /// </summary>
        private float m_start;
        private Transform m_lastParent;
        private bool m_parentKnown;
        /// <summary>
        /// Whether the red tint is on, so SetInvalid only touches renderers when the state changes.
        /// </summary>
        private bool m_invalid;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_wear = GetComponent<WearNTear>();
            m_start = Time.time;
            if (s_ropeMask == 0)
            {
                s_ropeMask = LayerMask.GetMask("piece_nonsolid");
            }
            ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
            // Without a ZDO a string shows the default 1.6 m stretch, and no hold check is ever
            // scheduled.
            if (zdo == null)
            {
                if (IsString) Preview(new Vector3(0f, 0f, 1.6f), 0.15f, 0);
                return;
            }
            if (IsString)
            {
                Vector3 end = zdo.GetVec3(EndKey, Vector3.zero);
                // A zero end means no rope data has been stored yet; OnPlaced builds in that case.
                if (end != Vector3.zero)
                {
                    Build(end, zdo.GetFloat(SagKey, 0.15f), zdo.GetInt(StyleKey, 0), true);
                }
            }
            // The first check comes after a random 3–6 s, so pieces that load together are spread
            // out, and then every 3 s.
            InvokeRepeating(nameof(CheckHold), UnityEngine.Random.Range(3f, 6f), 3f);
        }

        public void OnPlaced()
        {
            // Only a string with a valid view takes the pending values. The flag is cleared first,
            // so one set of values goes to one piece.
            if (!IsString || !s_pending || m_nview == null || !m_nview.IsValid()) return;
            s_pending = false;
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(EndKey, s_pendingEnd);
            zdo.Set(SagKey, s_pendingSag);
            zdo.Set(StyleKey, s_pendingStyle, false);
            Build(s_pendingEnd, s_pendingSag, s_pendingStyle, true);
            Plugin.Debug("Hanging " + name + " placed along a rope of " + s_pendingEnd.magnitude.ToString("0.00") + " m, sag " + s_pendingSag.ToString("0.00") + ", style " + s_pendingStyle);
        }

        /// <summary>Rebuilds the string for the ghost, unless it already shows this rope and look.</summary>
        internal void Preview(Vector3 end, float sag, int style)
        {
            // Skips rebuilding while the end stays within 1 cm (0.0001 squared), the sag within
            // 0.001 and the look is the same.
            if (m_visual != null && (end - m_end).sqrMagnitude < 0.0001f && Mathf.Abs(sag - m_sag) < 0.001f && style == m_style)
            {
                return;
            }
            Build(end, sag, style, false);
        }

        private void Build(Vector3 end, float sag, int style, bool placed)
        {
            // Stored before building so that Preview's comparison and CheckHold's sample point use
            // this shape.
            m_end = end;
            m_sag = sag;
            m_style = style;
            if (m_visual != null)
            {
                // The flags' mesh is made in code, and destroying an object leaves its meshes, so
                // it goes with it.
                foreach (MeshFilter filter in m_visual.GetComponentsInChildren<MeshFilter>(true)) Destroy(filter.sharedMesh);
                Destroy(m_visual);
            }
            m_invalid = false;
            m_visual = new GameObject("string");
            m_visual.transform.SetParent(transform, false);
            // 8 samples per metre of straight span, clamped to 16..520, so a 4 m span gives 32
            // samples.
            List<Vector3> points = Swag.Points(Vector3.zero, end, Vector3.down, sag,
                Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 8f), 16, 520));
            Renderer shown = null;
            // Only bunting gets a rendered mesh here, and none is made on a headless instance. A
            // rope string gets only colliders.
            if (!GUIManager.IsHeadless() && m_kind == HangPieces.Bunting)
            {
                Material[] materials = HangPieces.BuntingMaterials(style);
                // Without materials for this look nothing is drawn, but a placed string still gets
                // its colliders below.
                if (materials != null && materials.Length != 0 && materials[0] != null)
                {
                    Mesh mesh = HangPieces.BuntingMesh(points, style, out int flagCount);
                    MeshRenderer flags = (MeshRenderer)HangPieces.MeshPart(m_visual, "flags", mesh, null, Vector3.zero, Quaternion.identity, Vector3.one);
                    flags.sharedMaterials = materials;
                    shown = flags;
                    if (placed)
                    {
                        Plugin.Debug("Bunting " + name + ": " + flagCount + " flags, look " + style + " (" + HangPieces.LookName(style) + ")");
                    }
                }
            }
            if (shown != null)
            {
                // A single LOD level is culled once the string covers less than 1% of the screen
                // height.
                LODGroup lod = m_visual.AddComponent<LODGroup>();
                lod.SetLODs(new[] { new LOD(0.01f, new[] { shown }) });
                lod.RecalculateBounds();
            }
            // Previews stop here, so only placed strings get colliders.
            if (!placed) return;

            // Colliders in runs of at least a metre, so a rope or another hanging piece can be aimed at.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            // Colliders hang 0.15 m (bunting) or 0.12 m (rope) below the curve.
            float drop = m_kind == HangPieces.Bunting ? 0.15f : 0.12f;
            int from = 0;
            for (int i = 1; i < points.Count; i++)
            {
                // Runs grow from 'from' until they reach 1 m; the last run closes at the final
                // point, however short it is.
                if (i != points.Count - 1 && Vector3.Distance(points[from], points[i]) < 1f) continue;
                Vector3 a = points[from] + Vector3.down * drop;
                Vector3 b = points[i] + Vector3.down * drop;
                GameObject box = new GameObject("collider") { layer = layer };
                box.transform.SetParent(m_visual.transform, false);
                box.transform.localPosition = (a + b) / 2f;
                // Each box faces from a to b and its depth equals the run length, so it spans
                // exactly one run; bunting boxes are 0.21 m tall.
                box.transform.localRotation = Quaternion.LookRotation(b - a);
                box.AddComponent<BoxCollider>().size = new Vector3(0.12f, m_kind == HangPieces.Bunting ? 0.21000001f : 0.12f, Vector3.Distance(a, b));
                from = i;
            }
        }

        /// <summary>Tints the string red while the ghost cannot be placed.</summary>
        internal void SetInvalid(bool invalid)
        {
            // Build starts a fresh visual with the tint flag off, so a later call tints the new
            // renderers again.
            if (invalid == m_invalid || m_visual == null) return;
            m_invalid = invalid;
            if (s_red == null)
            {
                s_red = new MaterialPropertyBlock();
                s_red.SetColor("_Color", Color.red);
                s_red.SetColor("_EmissionColor", Color.red * 0.7f);
            }
            foreach (MeshRenderer renderer in m_visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Passing null removes the block and brings back the renderer's material colours.
                renderer.SetPropertyBlock(invalid ? s_red : null);
            }
        }

        private void CheckHold()
        {
            // Only the owner checks, and only after the 10 s grace period.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Time.time - m_start < 10f) return;
            if (IsString && m_sag < 0f) return;
            // No checks outside the active area or while the NoBuildCost global key is set.
            if (ZNetScene.instance == null || ZNetScene.instance.OutsideActiveArea(transform.position)
                || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost))
            {
                return;
            }
            // A new parent (a ship, for one) gets time to settle before the rope is looked for.
            if (!m_parentKnown || transform.parent != m_lastParent)
            {
                m_parentKnown = true;
                m_lastParent = transform.parent;
                m_start = Time.time;
                m_misses = 0;
                return;
            }
            Ship ship = GetComponentInParent<Ship>();
            if (ship == null && !string.IsNullOrEmpty(m_nview.GetZDO().GetString(ShipParentKey, ""))) return;
            if (ship != null)
            {
                // On a ship, transforms are synced so the colliders moved with it match the
                // overlap query below.
                Physics.SyncTransforms();
            }
            // A string is checked at the second of three samples along its curve, between its
            // ends; other kinds at their own origin.
            Vector3 point = IsString
                ? transform.TransformPoint(Swag.Points(Vector3.zero, m_end, Vector3.down, m_sag, 3)[1])
                : transform.position;
            if (OnRope(point))
            {
                m_misses = 0;
                return;
            }
            m_misses++;
            Plugin.Debug("Hanging " + name + ": no rope at " + point + " (" + m_misses + ")");
            // A second miss in a row, about 3 s after the first, removes the piece through its
            // WearNTear.
            if (m_misses >= 2 && m_wear != null)
            {
                Plugin.Debug("Hanging " + name + " falls: its rope or chain is gone.");
                m_wear.Remove(false);
            }
        }

        private static bool OnRope(Vector3 point)
        {
            // A 0.2 m sphere on the rope layer; triggers count too.
            int count = Physics.OverlapSphereNonAlloc(point, 0.2f, s_hits, s_ropeMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                if (s_hits[i] != null && s_hits[i].GetComponentInParent<Swag>() != null) return true;
            }
            // With no rope found, an area that is not ready yet still counts as held, so pieces in
            // loading zones do not fall.
            return !ZNetScene.instance.IsAreaReady(point);
        }
    }
}
