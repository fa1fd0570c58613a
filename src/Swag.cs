// SolteDor
// The hanging things.

using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor
{
    public sealed class Swag: MonoBehaviour, IPlaced
    {
        /// <summary>
        /// ZDO keys under which a placed swag stores its far end, as an offset in its own local
        /// space, and its sag. Awake reads both back, so a copy loaded later rebuilds the same
        /// shape.
        /// </summary>
        internal static readonly int EndKey = "SolteDor_swagEnd".GetStableHashCode();
        internal static readonly int SagKey = "SolteDor_swagSag".GetStableHashCode();
        /// <summary>
        /// CheckEnds reads this key. A non-empty string means the piece belongs to a ship, so while
        /// no Ship is found above it the end check is put off instead of counting a miss.
        /// </summary>
        private static readonly int ShipParentKey = "ShipBuild_ParentUUID".GetStableHashCode();
        /// <summary>
        /// One buffer shared by every swag's end check. Held only asks whether one hit is not the
        /// swag's own, so eight slots are enough.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[8];

        public int m_kind;           // 0 rope, else the link metal
        /// <summary>
        /// For a chain kind, true draws modelled links near the eye. False draws only the flat
        /// chain line at every distance.
        /// </summary>
        public bool m_links;
        /// <summary>
        /// Layer mask for the end checks, built once by the first Awake. Zero means it has not been
        /// built yet.
        /// </summary>
        private static int s_holdMask;
        /// <summary>
        /// Hand-off from the placement code: the end and sag chosen while aiming are parked here.
        /// The next OnPlaced takes them and clears the flag, so only one piece consumes them.
        /// </summary>
        internal static bool s_pending;
        internal static Vector3 s_pendingEnd;
        internal static float s_pendingSag;

        private ZNetView m_nview;
        private WearNTear m_wear;
        private GameObject m_visual;
        private Vector3 m_end;
        /// <summary>
        /// Below zero means no shape has been built yet. Placed and CheckEnds both test for this.
        /// </summary>
        private float m_sag = -1f;
        /// <summary>
        /// Consecutive failed end checks. Any check in which both ends hold resets it.
        /// </summary>
        private int m_misses;
        /// <summary>
        /// Time of Awake or of the last parent change. CheckEnds waits ten seconds past it before
        /// testing the ends.
        /// </summary>
        private float m_start;
        /// <summary>
        /// The parent seen by the last check, so a move onto or off a ship is noticed and restarts
        /// the waiting period.
        /// </summary>
        private Transform m_lastParent;
        private bool m_parentKnown;
        /// <summary>
        /// A red tint shared by every swag, made on first use in SetInvalid.
        /// </summary>
        private static MaterialPropertyBlock s_red;
        /// <summary>
        /// Whether the red tint is on. Build clears it because a rebuilt visual starts with new,
        /// untinted renderers.
        /// </summary>
        private bool m_invalid;
        /// <summary>
        /// The relief height map, filled once by LintelRelief. A failed load leaves it null for
        /// every later call.
        /// </summary>
        private static float[,] s_relief;
        private static bool s_reliefRead;

        internal Vector3 End => m_end;
        internal float Sag => m_sag;
        /// <summary>
        /// True once a shape has been built (sag at least zero) on an object with a live network
        /// view. A ghost piece without a ZDO never counts.
        /// </summary>
        internal bool Placed => m_nview != null && m_nview.IsValid() && m_sag >= 0f;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_wear = GetComponent<WearNTear>();
            m_start = Time.time;
            if (s_holdMask == 0)
            {
                s_holdMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain", "vehicle");
            }
            // A ghost piece shown while aiming has no ZDO. It gets a short stub hanging 0.3 m
            // below its origin until Preview is called with the aimed end.
            var zdo = m_nview != null ? m_nview.GetZDO() : null;
            if (zdo is null)
            {
                Preview(new Vector3(0f, -0.3f, 0f), 0f);
                return;
            }
            var end = zdo.GetVec3(EndKey, Vector3.zero);
            // A zero end means OnPlaced has not stored one yet, so nothing is built here and
            // OnPlaced builds the shape instead.
            if (end != Vector3.zero)
            {
                // A sag missing from the ZDO reads back as 0.15.
                Build(end, zdo.GetFloat(SagKey, 0.15f), true);
            }
            // Kind 5, the lintel, is never checked for falling. Every other kind is checked every
            // 3 s, first after a random 3 to 6 s, so pieces that load together do not all query
            // physics on the same frame.
            if (m_kind != SwagPieces.Lintel)
            {
                InvokeRepeating("CheckEnds", UnityEngine.Random.Range(3f, 6f), 3f);
            }
        }

        public void OnPlaced()
        {
            // Only the first live piece after the aim sets s_pending takes the parked values. Any
            // other call leaves the piece unchanged.
            if (!s_pending || m_nview == null || !m_nview.IsValid()) return;
            s_pending = false;
            var zdo = m_nview.GetZDO();
            // Both values are stored before building, so Awake on any later load of this ZDO finds
            // them.
            zdo.Set(EndKey, s_pendingEnd);
            zdo.Set(SagKey, s_pendingSag);
            Build(s_pendingEnd, s_pendingSag, true);
            Plugin.Debug("Swag " + name + " placed at " + transform.position +
                ", length " + s_pendingEnd.magnitude.ToString("0.00") + " m, sag " + s_pendingSag.ToString("0.00"));
        }

        internal void Preview(Vector3 end, float sag)
        {
            // This runs while aiming, so the visual is kept rather than rebuilt when the end moved
            // less than 1 cm (0.0001 squared) and the sag changed less than 0.001.
            if (m_visual != null && (end - m_end).sqrMagnitude < 0.0001f && Mathf.Abs(sag - m_sag) < 0.001f)
            {
                return;
            }
            Build(end, sag, false);
        }

        /// <summary>
        /// Replaces the whole visual under one child object, so a rebuild never leaves old meshes
        /// behind. A placed build also adds colliders and a far-end snap point. Rope and chain
        /// shapes come from Points, while the bridge and the lintel draw their own.
        /// </summary>
        private void Build(Vector3 end, float sag, bool placed)
        {
            m_end = end;
            m_sag = sag;
            if (m_visual != null)
            {
                // Every mesh under the visual is made in code, and destroying an object leaves its
                // meshes, so they go with it.
                foreach (var filter in m_visual.GetComponentsInChildren<MeshFilter>(true)) Destroy(filter.sharedMesh);
                Destroy(m_visual);
            }
            m_visual = new GameObject("swag");
            m_visual.transform.SetParent(transform, false);
            // A preview keeps the new object's default layer. A placed piece takes the piece's own
            // layer, so its children render and collide as the piece does.
            if (placed) m_visual.layer = gameObject.layer;
            if (m_kind == SwagPieces.Lintel)
            {
                BuildLintel(end.z, placed);
                return;
            }
            var down = Vector3.down;
            // The collider and far-line curve uses two points per metre, clamped to 8..130: a 10 m
            // span gets 20 points, and a 100 m span stops at 130.
            var fine = Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 2f), 8, 130));
            // A preview longer than 16 m is drawn only in its cheap far form, since it may be
            // rebuilt on many frames while aiming.
            var simple = !placed && end.magnitude > PreviewFull;
            if (m_kind == SwagPieces.Bridge)
            {
                // Headless builds make no meshes at all. Colliders below are still made for placed
                // pieces.
                if (!GUIManager.IsHeadless()) BridgeLook(m_visual, end, down, sag, simple);
            }
            else if (!GUIManager.IsHeadless() && simple)
            {
                if (m_kind == 0) TubeObject(m_visual, "rope_far", Tube(Resample(fine, FarSpacing), FarSides, false));
                else Line(m_visual, fine, SwagPieces.FlatChain[m_kind], 0.12f);
            }
            else if (!GUIManager.IsHeadless())
            {
                // The near rope and the links use eight points per metre, clamped to 16..520, four
                // times denser than fine: a 10 m span gives 80 points.
                if (m_kind == 0) RopeWithPlainFar(m_visual, Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 8f), 16, 520)));
                else if (!m_links) Line(m_visual, fine, SwagPieces.FlatChain[m_kind], 0.12f);
                else LinksWithFlatFar(m_visual, Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 8f), 16, 520)), fine);
            }
            m_invalid = false;
            if (placed)
            {
                if (m_kind == SwagPieces.Bridge)
                {
                    // The bridge deck colliders follow the same two-per-metre curve as fine.
                    BridgeColliders(m_visual, Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 2f), 8, 130)));
                }
                else
                {
                    Colliders(m_visual, fine);
                }
                // An inactive child tagged snappoint at the far end. It is parented to the piece
                // itself rather than to the visual, so destroying the visual on the next Build
                // does not remove it.
                var snap = new GameObject("$hud_snappoint_end2");
                snap.transform.SetParent(transform, false);
                snap.transform.localPosition = end;
                snap.tag = "snappoint";
                snap.SetActive(false);
            }
        }

        /// <summary>
        /// LinkMesh builds each oval from LinkLength minus LinkWidth (0.05 m) of straight side plus
        /// half circles of radius 0.022. One link therefore measures 0.094 m along its centreline,
        /// the same as the link pitch. LinkWire is the wire radius.
        /// </summary>
        private const float LinkLength = 0.12f, LinkWidth = 0.07f, LinkWire = 0.013f;
        internal const float ChainWidth = 0.12f;
        /// <summary>
        /// The strands complete one twist every Twist metres of rope. Near rope rings are Spacing
        /// (2 cm) apart.
        /// </summary>
        private const float RopeRadius = 0.028f, Twist = 0.14f, Spacing = 0.02f;
        private const int RopeSides = 12, FarSides = 6;
        private const float FarSpacing = 0.25f;
        /// <summary>
        /// The spike stands 0.0242 m out from a square base whose half side is SpikeBase.
        /// </summary>
        private const float SpikeLength = 0.0242f;
        private const float SpikeBase = 0.0066f;
        /// <summary>
        /// Foot ropes run 0.64 m to either side of the deck centre, inside the rails at 0.74 m.
        /// </summary>
        internal const float FootOut = 0.64f;
        internal const float PostWidth = 0.14f;
        /// <summary>
        /// Bridge posts reach PostBelow under the anchor. PostAbove also sets the rope and chain
        /// collider thickness and the radius of the end check.
        /// </summary>
        internal const float PostBelow = 0.35f, PostAbove = 0.15f;
        /// <summary>
        /// Meshes are split into sections of at most this length, so each section gets its own LOD
        /// group and bounds.
        /// </summary>
        internal const float SectionLength = 8f;
        /// <summary>
        /// The deck width, the spacing of plank centres along the curve, the plank depth along the
        /// curve and the plank thickness.
        /// </summary>
        internal const float DeckWidth = 1.4f, PlankStep = 0.32f, PlankAlong = 0.24f, PlankThick = 0.05f;
        internal const float RailHeight = 0.95f;
        /// <summary>
        /// The spacing of hangers from foot rope to rail along the deck curve.
        /// </summary>
        internal const float HangerStep = 1.28f;
        // Longer than this, a preview is drawn only in its plain far form.
        private const float PreviewFull = 16f;

        // Three sines summed: a cheap, smooth wobble.
        private static float Wobble(float a, float seed)
        {
            // The weights 0.5, 0.3 and 0.2 sum to 1, so the result lies in -1..1. The seed shifts
            // all three phases, so calls with different seeds give different wobbles.
            return 0.5f * Mathf.Sin(a * 7.3f + seed) + 0.3f * Mathf.Sin(a * 17.1f + seed * 2.3f) + 0.2f * Mathf.Sin(a * 31.7f + seed * 5.1f);
        }

        // The depth of the slit carved into the pillar's front and back faces, fading out away from the face.
        private static float Slit(Vector3 p, bool frontBack, float e)
        {
            // Only faces that Perimeter reports as front or back carry the slit.
            if (!frontBack) return 0f;
            // Different seeds for the front (z > 0) and the back make their two slits differ.
            var center = p.z > 0 ? 1.7f : 4.9f;
            var dy = p.y - 1.84f;
            var dx = p.x - 0.012f * Wobble(p.y, center + 3f);
            var spread = 0.10f + 0.018f * Wobble(p.y * 1.3f, center);
            var drop = 0.36f + 0.04f * Wobble(p.x * 6f, center + 1f);
            var q = dx / spread;
            var d = dy / drop;
            // A superellipse distance. dx is scaled by a width near 0.10 m and dy, measured from y
            // = 1.84, by a height near 0.36 m. Raising d to the fourth power gives the slit
            // flatter top and bottom ends than an ellipse. A value of 1 lies on its rim.
            var units = Mathf.Sqrt(q * q + d * d * d * d);
            // Inside 0.55 units the depth is full, and toward the rim it eases out. For example,
            // 0.775 units gives t = 0.5, which smoothstep keeps at half depth.
            var t = Mathf.Clamp01((1f - units) / 0.45f);

            // The slit is up to 0.10 m deep at the centre, varied by 12%. The last factor falls to
            // zero 0.01 m in from the surface (e), so points lying deeper inside the box are not
            // carved.
            return 0.10f * t * t * (3f - 2f * t) * (1f + 0.12f * Wobble(p.x * 9f + p.y * 4f, center + 2f))
                * Mathf.Clamp01(1f - e / 0.01f);
        }

        /// <summary>
        /// A parabola. Each point lies on the straight chord from a to b, pushed along down by half
        /// the chord length times sag times 1 - (2|t - 0.5|)^2. For a 10 m chord with sag 0.2, the
        /// middle drops 5 × 0.2 = 1 m and the quarter points drop 0.75 m, while both ends stay on a
        /// and b. count must be at least 2.
        /// </summary>
        internal static List<Vector3> Points(Vector3 a, Vector3 b, Vector3 down, float sag, int count)
        {
            var points = new List<Vector3>(count);
            var half = Vector3.Distance(a, b) / 2f;
            for (var i = 0; i < count; i++)
            {
                var t = (float)i / (count - 1);
                var s = Mathf.Abs(0.5f - t) * 2f;
                s = 1f - s * s;
                points.Add(Vector3.Lerp(a, b, t) + down * half * sag * s);
            }
            return points;
        }

        /// <summary>
        /// A camera-facing line in the parent's local space, so it moves with the piece. The width
        /// is in metres, and the material tiles along the line.
        /// </summary>
        internal static LineRenderer Line(GameObject parent, List<Vector3> points, Material material, float width)
        {
            var go = new GameObject("line");
            go.transform.SetParent(parent.transform, false);
            go.layer = parent.layer;
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            line.receiveShadows = true;
            if (material) line.sharedMaterial = material;
            line.positionCount = points.Count;
            line.SetPositions(points.ToArray());
            return line;
        }

        // The rope in sections: the stranded tube near, a plain tube far.
        private static void RopeWithPlainFar(GameObject parent,
            List<Vector3> curve)
        {
            // The near tube gets a ring every 2 cm and the far one a ring every 25 cm. Both cover
            // the same curve, so Cut splits them at matching fractions.
            var near = Resample(curve, Spacing);
            var far = Resample(curve, FarSpacing);
            // One section per 8 m of curve length, at least one: a 20 m rope gives three sections.
            var n = Mathf.Max(1, Mathf.CeilToInt(Length(curve) / SectionLength));
            for (var s = 0; s < n; s++)
            {
                var section = Section(parent, s);
                var c0 = Cut(near, s, n);
                var c1 = Cut(near, s + 1, n);
                var f0 = Cut(far, s, n);
                var f1 = Cut(far, s + 1, n);
                Renderer nearTube = TubeObject(section, "rope", TubeRange(near, c0, c1, RopeSides, true, RopeRadius));
                Renderer farTube = TubeObject(section, "rope_far", TubeRange(far, f0, f1, FarSides, false, RopeRadius));
                var lod = section.AddComponent<LODGroup>();
                // The near mesh shows while the section fills more than 4% of screen height. The
                // plain tube shows down to 0.4%, and below that neither draws.
                lod.SetLODs(new[] { new LOD(0.04f, new[] { nearTube }), new LOD(0.004f, new[] { farTube }) });
                lod.RecalculateBounds();
            }
        }

        // One child of the swag's own, named for the section, so each section gets its own LOD group.
        private static GameObject Section(GameObject parent, int index)
        {
            var section = new GameObject("section_" + index);
            section.transform.SetParent(parent.transform, false);
            section.layer = parent.layer;
            return section;
        }

        // The resampled vertex nearest the cut between sections: the same fraction on both LODs,
        // so the cuts meet at the same place.
        private static int Cut(List<Vector3> points, int c, int n)
        {
            // Rounds c/n of the way along the index range. With 41 points and n = 2, the cuts fall
            // at 0, 20 and 40. Neighbouring sections both include their shared cut ring, so their
            // tubes meet without a gap.
            return Mathf.RoundToInt(c * (float)(points.Count - 1) / n);
        }

        /// <summary>
        /// The sum of the straight segment lengths along the polyline.
        /// </summary>
        private static float Length(List<Vector3> points)
        {
            var length = 0f;
            for (var i = 1; i < points.Count; i++) length += Vector3.Distance(points[i - 1], points[i]);
            return length;
        }

        private static Renderer TubeObject(GameObject parent, string name, Mesh mesh)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.layer = parent.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // The rope material is applied when SwagPieces has one loaded. Bridge rails, foot
            // ropes and hangers also use this helper, so they share that material.
            if (SwagPieces.Rope) r.sharedMaterial = SwagPieces.Rope;
            return r;
        }

        /// <summary>
        /// Evenly spaced points along the polyline at close to the given spacing. The segment count
        /// is length/spacing rounded up and clamped to 2..3300, plus one point for the end, so a 10
        /// m curve at 0.25 m gives 41 points. The walk only moves forward through the input
        /// segments, because the wanted distances only grow. The input needs at least two points.
        /// </summary>
        internal static List<Vector3> Resample(List<Vector3> points, float spacing)
        {
            var length = 0f;
            for (var i = 1; i < points.Count; i++)
            {
                length += Vector3.Distance(points[i - 1], points[i]);
            }
            var count = Mathf.Clamp(Mathf.CeilToInt(length / spacing), 2, 3300) + 1;
            var result = new List<Vector3>(count);
            var seg = 1;
            var segStart = 0f;
            var segLen = Vector3.Distance(points[0], points[1]);
            for (var i = 0; i < count; i++)
            {
                var want = length * i / (count - 1);
                while (seg < points.Count - 1 && want > segStart + segLen)
                {
                    segStart += segLen;
                    seg++;
                    segLen = Vector3.Distance(points[seg - 1], points[seg]);
                }
                // A zero-length input segment yields its start point instead of dividing by zero.
                result.Add(Vector3.Lerp(points[seg - 1], points[seg], segLen > 0f ? Mathf.Clamp01((want - segStart) / segLen) : 0f));
            }
            return result;
        }

        internal static Mesh Tube(List<Vector3> points, int sides, bool strands, float radius = RopeRadius)
        {
            return TubeRange(points, 0, points.Count - 1, sides, strands, radius);
        }

        // One tube over a part of the curve, so neighbouring sections match exactly at their meeting.
        internal static Mesh TubeRange(List<Vector3> all, int from, int to, int sides, bool strands, float radius)
        {
            var count = to - from + 1;
            var verts = new Vector3[count * (sides + 1)];
            var normals = new Vector3[verts.Length];
            var uv = new Vector2[verts.Length];
            var tris = new int[(count - 1) * sides * 6];
            var length = 0f;
            for (var i = 1; i <= from; i++) length += Vector3.Distance(all[i], all[i - 1]);
            for (var i = 0; i < count; i++)
            {
                var ring = from + i;
                // The last ring has no next point, so it takes its direction from its predecessor.
                var tangent = (ring < all.Count - 1 ? all[ring + 1] - all[ring] : all[ring] - all[ring - 1]).normalized;
                if (i > 0) length += Vector3.Distance(all[ring], all[ring - 1]);
                var right = tangent;
                // The ring's frame is built from world up. Where the tangent is within about 18
                // degrees of vertical, the cross with up would be near zero, so world right is
                // used instead.
                var side = Vector3.Cross(right, Mathf.Abs(Vector3.Dot(right, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up).normalized;
                var up = Vector3.Cross(tangent, side);
                for (var s = 0; s <= sides; s++)
                {
                    var a = s * Mathf.PI * 2f / sides;
                    var dir = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                    var v = i * (sides + 1) + s;
                    float m;
                    if (strands)
                    {
                        // Three strands run round the girth, and the phase shifts with length,
                        // turning the pattern once per Twist (0.14 m). The stranded radius swings
                        // between 0.68 and 1.0 of radius.
                        var phase = 3f * s / sides - length / Twist;
                        m = 0.84f + 0.16f * Mathf.Cos(phase * Mathf.PI * 2f);
                    }
                    else m = 0.92f;
                    verts[v] = all[ring] + dir * (radius * m);
                    normals[v] = dir;
                    // v counts twists along the length, so the texture advances with the strands.
                    uv[v] = new Vector2((float)s / sides, length / Twist);
                }
            }
            var tri = 0;
            for (var i = 0; i < count - 1; i++)
            {
                for (var s = 0; s < sides; s++)
                {
                    // Two triangles per quad between ring i and ring i + 1, one quad per side.
                    var a = i * (sides + 1) + s;
                    var b = a + 1;
                    var c = a + sides + 1;
                    var d = c + 1;
                    tris[tri++] = a;
                    tris[tri++] = c;
                    tris[tri++] = b;
                    tris[tri++] = b;
                    tris[tri++] = c;
                    tris[tri++] = d;
                }
            }
            var mesh = new Mesh { name = "soltedor_rope" };
            // Above 65000 vertices the mesh switches to 32-bit indices, which 16-bit indices could
            // not address.
            if (verts.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        // The chain in sections: real links near, a flat chain line far.
        private void LinksWithFlatFar(GameObject parent, List<Vector3> fine, List<Vector3> coarse)
        {
            var linkCount = LinkCount(fine);
            var n = Mathf.Max(1, Mathf.CeilToInt(Length(fine) / SectionLength));
            for (var s = 0; s < n; s++)
            {
                var section = Section(parent, s);
                var linksGo = new GameObject("links");
                linksGo.transform.SetParent(section.transform, false);
                linksGo.layer = section.layer;
                var first = Mathf.RoundToInt(s * (float)(linkCount + 1) / n);
                var last = Mathf.RoundToInt((s + 1) * (float)(linkCount + 1) / n) - 1;
                linksGo.AddComponent<MeshFilter>().sharedMesh = LinkMesh(fine, m_kind == 3, first, last);
                var renderer = linksGo.AddComponent<MeshRenderer>();
                if (SwagPieces.LinkMetal[m_kind]) renderer.sharedMaterial = SwagPieces.LinkMetal[m_kind];
                var span = Cut(coarse, s + 1, n) - Cut(coarse, s, n);
                // The far line covers this section's stretch of the coarse curve with both cut
                // points included, so the lines of neighbouring sections share their end point.
                var far = Line(section, coarse.GetRange(Cut(coarse, s, n), span + 1), SwagPieces.FlatChain[m_kind], ChainWidth);
                var lod = section.AddComponent<LODGroup>();
                lod.SetLODs(new[] { new LOD(0.04f, new Renderer[] { renderer }), new LOD(0.004f, new Renderer[] { far }) });
                lod.RecalculateBounds();
            }
        }

        /// <summary>
        /// One link per 0.094 m of length, rounded down, with at least one.
        /// </summary>
        private static int LinkCount(List<Vector3> path) { return Mathf.Max(1, Mathf.FloorToInt(Length(path) / 0.094f)); }

        internal static Mesh LinkMesh(List<Vector3> path, bool spikes)
        {
            // Covers the whole path, links 0 through LinkCount, so the last link sits at the
            // path's end.
            return LinkMesh(path, spikes, 0, LinkCount(path));
        }

        // The links from first to last along the path, every other one turned a quarter.
        internal static Mesh LinkMesh(List<Vector3> path, bool spikes, int first, int last)
        {
            const float pitch = 0.094f;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            var lengths = new List<float> { 0f };
            var total = 0f;
            for (var i = 1; i < path.Count; i++)
            {
                total += Vector3.Distance(path[i - 1], path[i]);
                lengths.Add(total);
            }
            // Each link is an oval: two half circles joined by straight sides, swept by a thin wire.
            const float straight = LinkLength - LinkWidth, radius = 0.022f;
            const int barrelSides = 10;
            const int wireSides = 4;
            var j = 0;
            for (var n = first; n <= last; n++)
            {
                // Past the end the last link sits at the end.
                var at = Mathf.Min(n * pitch, total);
                while (j < lengths.Count - 2 && lengths[j + 1] < at) j++;
                var seg = lengths[j + 1] - lengths[j];
                // A zero-length segment places the link at the segment's start.
                var frac = seg > 0.00001f ? (at - lengths[j]) / seg : 0f;
                var position = Vector3.Lerp(path[j], path[j + 1], frac);
                var tangent = (path[j + 1] - path[j]).normalized;
                // across is a sideways direction. For a vertical tangent the cross with up
                // vanishes, so forward is used instead.
                var across = Vector3.Cross(Vector3.up, tangent);
                if (across.sqrMagnitude < 0.0001f) across = Vector3.Cross(Vector3.forward, tangent);
                across = across.normalized;
                var round = Vector3.Cross(tangent, across);
                // Odd links turn their frame a quarter turn about the tangent, so neighbouring
                // links lie in planes at right angles.
                if ((n & 1) == 1)
                {
                    var twist = across;
                    across = round;
                    round = -twist;
                }
                var start = verts.Count;
                for (var s = 0; s < barrelSides; s++)
                {
                    var wheel = s / (float)barrelSides * Mathf.PI * 2f;
                    // The wire's centreline is the cosine term plus a jump of half the straight
                    // length, signed with the cosine. This makes two half circles of radius 0.022
                    // joined by 0.05 m straights, 0.094 m long overall, while lift spreads the
                    // oval sideways.
                    var height = Mathf.Cos(wheel) * radius + Mathf.Sign(Mathf.Cos(wheel)) * straight / 2f;
                    var lift = Mathf.Sin(wheel) * radius;
                    var centre = position + tangent * height + across * lift;
                    var outward = (tangent * Mathf.Cos(wheel) + across * Mathf.Sin(wheel)).normalized;
                    for (var w = 0; w < wireSides; w++)
                    {
                        var a = w / (float)wireSides * Mathf.PI * 2f;
                        var thickness = outward * Mathf.Cos(a) + round * Mathf.Sin(a);
                        // Each of the 10 centreline points gets a square cross section of four
                        // vertices, at radius LinkWire, in the plane of outward and round.
                        verts.Add(centre + thickness * LinkWire);
                        normals.Add(thickness);
                        uv.Add(new Vector2(s / (float)barrelSides, w / (float)wireSides));
                    }
                }
                // A spike sits on each side of the link's middle, just past the oval's side,
                // pointing out along across. Its vertices come after the barrel's, so the barrel
                // indices counted from start stay correct.
                if (spikes)
                {
                    float[] sides = { -1f, 1f };
                    foreach (var side in sides)
                    {
                        Spike(verts, normals, uv, tris, position + across * side * (radius + 0.0078f), across * side, tangent, round);
                    }
                }
                // Quads join consecutive centreline points, wrapping both round the oval (i+1 mod
                // 10) and round the wire (w+1 mod 4), so the loop closes with no seam vertices.
                for (var i = 0; i < barrelSides; i++)
                {
                    var nextI = (i + 1) % barrelSides;
                    for (var w = 0; w < wireSides; w++)
                    {
                        var nextW = (w + 1) % wireSides;
                        var a = start + i * wireSides + w;
                        var b = start + nextI * wireSides + w;
                        var c = start + nextI * wireSides + nextW;
                        var d = start + i * wireSides + nextW;
                        tris.Add(a);
                        tris.Add(b);
                        tris.Add(c);
                        tris.Add(a);
                        tris.Add(c);
                        tris.Add(d);
                    }
                }
            }
            var mesh = new Mesh { name = "soltedor_links" };
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and uvs set above.
            mesh.RecalculateTangents();
            return mesh;
        }

        // A four-sided pyramid standing out from the link.
        private static void Spike(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri, Vector3 basePoint, Vector3 outward, Vector3 sideAxis, Vector3 up)
        {
            // Each face gets its own three vertices and one normal, so the pyramid shades with
            // flat, hard faces.
            var apex = basePoint + outward * SpikeLength;
            var corners = new[]
            {
                basePoint + sideAxis * SpikeBase + up * SpikeBase,
                basePoint - sideAxis * SpikeBase + up * SpikeBase,
                basePoint - sideAxis * SpikeBase - up * SpikeBase,
                basePoint + sideAxis * SpikeBase - up * SpikeBase
            };
            for (var i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                var normal = Vector3.Cross(b - a, apex - a).normalized;
                // If the face normal points back toward the base centre, it is flipped and the
                // edge is swapped, so every face winds outward.
                if (Vector3.Dot(normal, (a + b) / 2f - basePoint) < 0) { normal = -normal; var t = a; a = b; b = t; }
                var start = v.Count;
                v.Add(a);
                v.Add(b);
                v.Add(apex);
                n.Add(normal);
                n.Add(normal);
                n.Add(normal);
                uv.Add(Vector2.zero);
                uv.Add(Vector2.right);
                uv.Add(Vector2.up);
                tri.Add(start);
                tri.Add(start + 2);
                tri.Add(start + 1);
            }
        }

        /// <summary>
        /// Box colliders on the piece_nonsolid layer, merged along the curve. Points are skipped
        /// until one lies at least 1 m from the current box's start, and the last point always
        /// closes the final box, so a curve sampled every 0.5 m gets boxes about 1 m long. Each box
        /// is 0.15 m square in cross section.
        /// </summary>
        private static void Colliders(GameObject parent, List<Vector3> points)
        {
            var layer = LayerMask.NameToLayer("piece_nonsolid");
            var from = 0;
            for (var i = 1; i < points.Count; i++)
            {
                if (i != points.Count - 1 && Vector3.Distance(points[from], points[i]) < 1f) continue;
                var a = points[from];
                var b = points[i];
                var boxGo = new GameObject("collider");
                boxGo.transform.SetParent(parent.transform, false);
                boxGo.transform.localPosition = (a + b) / 2f;
                boxGo.transform.localRotation = Quaternion.LookRotation(b - a);
                boxGo.layer = layer;
                // Straight - the box runs end to end along the segment's own length - with only the thickness across.
                var box = boxGo.AddComponent<BoxCollider>();
                box.size = new Vector3(PostAbove, PostAbove, Vector3.Distance(a, b));
                from = i;
            }
        }

        /// <summary>
        /// across is horizontal, at right angles to the span's horizontal direction; a purely
        /// vertical span falls back to world right. Planks, rails, foot ropes and hangers all
        /// follow the same curve of eight points per metre.
        /// </summary>
        internal static void BridgeLook(GameObject parent, Vector3 end, Vector3 down, float sag, bool simple)
        {
            var points = Points(Vector3.zero, end, down, sag, Mathf.Clamp(Mathf.CeilToInt(end.magnitude * 8f), 16, 520));
            var along = Vector3.ProjectOnPlane(end, Vector3.up);
            var across = along.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, along.normalized) : Vector3.right;
            // One plank centre every 0.32 m along the curve.
            var planks = Resample(points, PlankStep);
            var n = Mathf.Max(1, Mathf.CeilToInt(Length(points) / SectionLength));
            var plankMesh = SwagPieces.PlankMesh;
            for (var s = 0; s < n; s++)
            {
                var section = Section(parent, s);
                var first = Cut(planks, s, n);
                var last = Cut(planks, s + 1, n);
                if (plankMesh)
                {
                    var combine = new List<CombineInstance>();
                    // Each section takes planks first..last-1, and only the final section includes
                    // its last index, so every plank is placed exactly once.
                    for (var i = first; i < last || (s == n - 1 && i == last); i++)
                    {
                        var at = planks[i];
                        // The direction comes from the neighbours on both sides, clamped at the
                        // ends, so each plank tilts with the local slope of the sag.
                        var direction = (planks[Mathf.Min(i + 1, planks.Count - 1)] - planks[Mathf.Max(i - 1, 0)]).normalized;
                        // Crossing the curve's direction with across gives the deck's upward
                        // normal.
                        var upward = Vector3.Cross(direction, across);
                        var up = upward.normalized;
                        // A little yaw and sideways shift per plank, from sine hashes of its index.
                        var yaw = Mathf.Sin(i * 12.9898f) * 3f;
                        // roll is a sideways shift of up to 0.04 m along across, while yaw turns
                        // the plank up to 3 degrees. Both come from the plank index, so a given
                        // plank looks the same on every rebuild.
                        var roll = Mathf.Sin(i * 78.233f) * 0.04f;
                        var rotation = Quaternion.LookRotation(direction, up) * Quaternion.Euler(0f, yaw, 0f);
                        // The plank is scaled by the deck width, the plank thickness and the plank
                        // depth, then lowered by 0.025 m, half of PlankThick.
                        combine.Add(new CombineInstance { mesh = plankMesh, transform = Matrix4x4.TRS(at + across * roll - up * 0.025f, rotation, new Vector3(DeckWidth, PlankThick, PlankAlong)) });
                    }
                    var deckMesh = new Mesh { name = "soltedor_bridge_deck" };
                    deckMesh.CombineMeshes(combine.ToArray(), true, true);
                    var deck = new GameObject("deck");
                    deck.transform.SetParent(section.transform, false);
                    deck.layer = parent.layer;
                    deck.AddComponent<MeshFilter>().sharedMesh = deckMesh;
                    var deckRenderer = deck.AddComponent<MeshRenderer>();
                    if (SwagPieces.PlankWood) deckRenderer.sharedMaterial = SwagPieces.PlankWood;
                }
            }
            // The posts: a pair at each end, from below the deck to above the rail.
            if (plankMesh)
            {
                var combine = new List<CombineInstance>();
                // The two post pairs stand at the curve's first and last points, 0.78 m to either
                // side.
                foreach (var endPoint in new[] { points[0], points[points.Count - 1] })
                {
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var bottom = -PostBelow;
                        var top = 1.1f;
                        var at = endPoint + across * side * 0.78f + Vector3.up * ((bottom + top) / 2f);
                        // The plank mesh is recentred on its bounds centre and scaled so its
                        // bounds become PostWidth square by 1.45 m tall (from -0.35 to 1.1). It is
                        // then turned to face across and moved to the post's middle height, 0.375
                        // m above the anchor.
                        combine.Add(new CombineInstance { mesh = plankMesh, transform = Matrix4x4.TRS(at, Quaternion.LookRotation(across, Vector3.up), Vector3.one) * Matrix4x4.Scale(new Vector3(PostWidth / Mathf.Max(plankMesh.bounds.size.x, 0.001f), (top - bottom) / Mathf.Max(plankMesh.bounds.size.y, 0.001f), PostWidth / Mathf.Max(plankMesh.bounds.size.z, 0.001f))) * Matrix4x4.Translate(-plankMesh.bounds.center) });
                    }
                }
                var postMesh = new Mesh { name = "soltedor_bridge_posts" };
                postMesh.CombineMeshes(combine.ToArray(), true, true);
                var posts = new GameObject("posts");
                posts.transform.SetParent(parent.transform, false);
                posts.layer = parent.layer;
                posts.AddComponent<MeshFilter>().sharedMesh = postMesh;
                var postRenderer = posts.AddComponent<MeshRenderer>();
                if (SwagPieces.PlankWood) postRenderer.sharedMaterial = SwagPieces.PlankWood;
            }
            foreach (float side in new[] { -1f, 1f })
            {
                var railPath = new List<Vector3>(points.Count);
                // The rails run 0.74 m out and 0.95 m up, following the deck's sag.
                foreach (var point in points) railPath.Add(point + across * side * 0.74f + Vector3.up * RailHeight);
                // A simple preview gets one plain tube of radius 0.0364. Otherwise the rail is a
                // full rope with sections and LOD at the rope radius.
                if (simple) TubeObject(parent, "rail_far", Tube(Resample(railPath, FarSpacing), FarSides, false, 0.0364f));
                else RopeWithPlainFar(parent, railPath);
                var footPath = new List<Vector3>(points.Count);
                for (var i = 0; i < points.Count; i++)
                {
                    var direction = (points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
                    var up = Vector3.Cross(direction, across).normalized;
                    // The foot ropes run 0.64 m out and 0.0752 m below the deck along its local
                    // normal.
                    footPath.Add(points[i] + across * side * FootOut - up * 0.0752f);
                }
                if (simple) TubeObject(parent, "foot_far", Tube(Resample(footPath, FarSpacing), FarSides, false, 0.0364f));
                else RopeWithPlainFar(parent, footPath);
                if (!simple)
                {
                    // Hangers from the foot rope up to the rail.
                    var anchor = Resample(points, HangerStep);
                    var hangerMeshes = new List<CombineInstance>();
                    for (var i = 0; i < anchor.Count; i++)
                    {
                        var foot = anchor[i] + across * side * FootOut - Vector3.up * 0.0752f;
                        var tug = anchor[i] + across * side * 0.728f;   // inboard of the rail's line
                        var rail = anchor[i] + across * side * 0.74f + Vector3.up * RailHeight;
                        // Each hanger is a four-point tube. It runs from the foot rope inward to a
                        // point 0.728 m out at deck level, then up through a midpoint to the rail.
                        // All hangers of one side are merged into one mesh.
                        hangerMeshes.Add(new CombineInstance { mesh = Tube(new List<Vector3> { foot, tug, Vector3.Lerp(tug, rail, 0.5f), rail }, FarSides, false, 0.0224f), transform = Matrix4x4.identity });
                    }
                    var hangerMesh = new Mesh { name = "soltedor_bridge_hangers" };
                    hangerMesh.CombineMeshes(hangerMeshes.ToArray(), true, true);
                    TubeObject(parent, "hangers", hangerMesh);
                }
            }
        }

        // One flat collider per segment, flush under the deck, and a rail collider either side.
        private static void BridgeColliders(GameObject parent, List<Vector3> points)
        {
            const float width = DeckWidth, thick = PlankThick;
            var along = Vector3.ProjectOnPlane(points[points.Count - 1], Vector3.up);
            var across = along.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, along.normalized) : Vector3.right;
            // The collider layer is the piece's own, taken from the parent's parent, because the
            // parent here is the visual.
            var layer = parent.transform.parent != null ? parent.transform.parent.gameObject.layer : parent.layer;
            for (var i = 1; i < points.Count; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                var seg = (b - a).normalized;
                var up = Vector3.Cross(seg, across).normalized;
                var boxGo = new GameObject("deck_collider");
                boxGo.transform.SetParent(parent.transform, false);
                // Each deck box is lowered by half its thickness along the segment's normal, so
                // its top face lies on the curve. It is lengthened by 0.02 m, so neighbouring
                // boxes overlap at the joints.
                boxGo.transform.localPosition = (a + b) / 2f - up * (thick / 2f);
                boxGo.transform.localRotation = Quaternion.LookRotation(seg, up);
                boxGo.layer = layer;
                var box = boxGo.AddComponent<BoxCollider>();
                box.size = new Vector3(width, thick, Vector3.Distance(a, b) + 0.02f);
                foreach (float side in new[] { -1f, 1f })
                {
                    var railGo = new GameObject("rail_collider");
                    railGo.transform.SetParent(parent.transform, false);
                    // The rail boxes are 0.08 m wide and 0.95 m tall, centred half the rail height
                    // above the deck curve, 0.74 m to each side, and aligned with the segment's
                    // slope.
                    railGo.transform.localPosition = (a + b) / 2f + across * side * 0.74f + Vector3.up * (RailHeight / 2f);
                    railGo.transform.localRotation = Quaternion.LookRotation(seg, Vector3.up);
                    railGo.layer = layer;
                    var rail = railGo.AddComponent<BoxCollider>();
                    rail.size = new Vector3(0.08f, RailHeight, Vector3.Distance(a, b) + 0.02f);
                }
            }
        }

        /// <summary>
        /// The lintel runs along local z for length, which Build takes from end.z. It gets two top
        /// snap points 2 m up at both ends and one at the far base. Its WearNTear centre of mass is
        /// set to the middle of the beam, half the height up and half the length along.
        /// </summary>
        private void BuildLintel(float length, bool placed)
        {
            LintelLook(m_visual, length, placed);
            m_invalid = false;
            if (!placed) return;
            const float section = 2f;
            foreach (float end in new[] { 0f, length })
            {
                var snap = new GameObject("$hud_snappoint_top");
                snap.transform.SetParent(transform, false);
                snap.transform.localPosition = new Vector3(0f, section, end);
                snap.tag = "snappoint";
                snap.SetActive(false);
            }
            var end2 = new GameObject("$hud_snappoint_end2");
            end2.transform.SetParent(transform, false);
            end2.transform.localPosition = new Vector3(0f, 0f, length);
            end2.tag = "snappoint";
            end2.SetActive(false);
            // The piece standing between two supports: its weight passed along the form into them.
            if (m_wear != null)
            {
                m_wear.m_comOffset = new Vector3(0f, section / 2f, length / 2f);
                m_wear.m_colliders = null;
                m_wear.m_bounds = null;
            }
        }

        // The lintel: a stone beam from end to end, with rounded edges and the carved relief on its sides.
        internal static void LintelLook(GameObject parent, float length, bool placed)
        {
            const float section = 2f, width = 0.5f;
            // The beam overhangs each end by half its width, so z runs from -0.5 to length + 0.5.
            var z0 = -width;
            var z1 = length + width;
            var beamLength = z1 - z0;
            // The relief repeats a whole number of times round the beam's girth.
            var girth = 2f * beamLength + 4f * width;
            // k converts girth distance to relief repeats. For length 4, beamLength = 5 and the
            // girth is 12 m; 12/3.384 rounds to 4, so k = 1/3 and the relief tiles four times round
            // the beam, meeting itself at the seam.
            var k = Mathf.Max(1, Mathf.RoundToInt(girth / 3.384f)) / girth;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var relief = LintelRelief();
            // The inner box is the beam shrunk by 0.09 m on every side. Surface puts each point
            // 0.09 m out from it, which rounds the edges to that radius.
            var lo = new Vector3(-width + 0.09f, 0.09f, z0 + 0.09f);
            var hi = new Vector3(width - 0.09f, section - 0.09f, z1 - 0.09f);

            // The point on the rounded box nearest p, with a little noise on the flats.
            Vector3 Surface(Vector3 p, out Vector3 normal)
            {
                // Clamping into the inner box gives the nearest inner point, and the offset from
                // it points out of the surface. A point inside the inner box gets up as its
                // normal.
                var inner = Vector3.Max(lo, Vector3.Min(hi, p));
                var offset = p - inner;
                normal = offset.sqrMagnitude > 1e-10f ? offset.normalized : Vector3.up;
                var noise = (Mathf.PerlinNoise(p.x * 3.1f + p.z * 2.3f + 11f, p.y * 2.7f + p.z * 1.3f) - 0.5f) * 0.05f;
                var rounded = Mathf.Min(0.09f, offset.magnitude);
                var corner = 1f - Mathf.Clamp01((offset.magnitude > 1e-5f ? Mathf.Max(Mathf.Abs(offset.x), Mathf.Max(Mathf.Abs(offset.y), Mathf.Abs(offset.z))) / offset.magnitude : 1f) * 1.02f - 0.02f);
                // Only positive noise is kept and then subtracted, so the surface is only ever
                // dented inward, by at most 0.025 m.
                return inner + normal * (rounded - Mathf.Max(0f, noise) * Mathf.Clamp01(corner * 4f));
            }

            // The relief's depth at p, read along the beam's girth and fading out away from the sides.
            float Depth(Vector3 p)
            {
                // The distances from p to each of the four sides. The nearest side decides where p
                // lies along the girth, with the same order and starting points as the Side calls
                // below.
                var toPlusX = width - p.x;
                var toEnd = z1 - p.z;
                var toMinusX = p.x + width;
                var toStart = p.z - z0;
                var edge = Mathf.Min(Mathf.Min(toPlusX, toMinusX), Mathf.Min(toEnd, toStart));
                float around;
                if (edge == toPlusX) around = p.z - z0;
                else if (edge == toEnd) around = beamLength + (width - p.x);
                else if (edge == toMinusX) around = beamLength + 2f * width + (z1 - p.z);
                else around = 2f * beamLength + 2f * width + (p.x + width);
                // A smoothstep fade: full depth on the surface, and none once p lies 0.15 m or
                // more inside.
                var fade = Mathf.Clamp01(1f - Mathf.Max(0f, edge) / 0.15f);
                // The relief row comes from p.y over the 2 m height, and the column from the girth
                // position times k.
                return Relief(relief, around * k, Mathf.Clamp01(p.y / section)) * fade * fade * (3f - 2f * fade);
            }

            void Face(Vector3 a, Vector3 right, Vector3 up, Func<float, float, Vector2> uvAt, bool reliefOn)
            {
                var ru = right.magnitude;
                var rv = up.magnitude;
                // Grid cells are about 0.04 m, with at least two cells each way, so a 1 m edge
                // gets 25 cells and 26 vertices per row.
                var nu = Mathf.Max(2, Mathf.CeilToInt(ru / 0.04f));
                var nv = Mathf.Max(2, Mathf.CeilToInt(rv / 0.04f));
                var first = vertices.Count;
                for (var j = 0; j <= nv; j++)
                {
                    for (var i = 0; i <= nu; i++)
                    {
                        var u = ru * i / nu;
                        var v = rv * j / nv;
                        var uv = uvAt(u, v);
                        var point = a + right * ((float)i / nu) + up * ((float)j / nv);
                        var surface = Surface(point, out var normal);
                        // The relief is cut in along the surface normal when the map is loaded.
                        // Without the map, the beam is plain rounded stone.
                        if (relief != null) surface -= normal * Depth(point);
                        vertices.Add(surface);
                        uvs.Add(uv);
                    }
                }
                for (var j = 0; j < nv; j++)
                {
                    for (var i = 0; i < nu; i++)
                    {
                        var a2 = first + j * (nu + 1) + i;
                        // Two triangles per grid cell, indexed from this face's first vertex.
                        triangles.AddRange(new[] { a2, a2 + nu + 1, a2 + nu + 2, a2, a2 + nu + 2, a2 + 1 });
                    }
                }
            }

            // One side wall, its uv running on round the girth from s0.
            void Side(Vector3 a, Vector3 b, float s0)
            {
                // The side walls map their height onto the lower 0.639344 of the texture, and the
                // top and underside use the band above it.
                Face(a, b - a, Vector3.up * section, (x, y) => new Vector2((s0 + x) * k, 0.639344f * y / section), true);
            }

            Side(new Vector3(width, 0f, z0), new Vector3(width, 0f, z1), 0f);
            Side(new Vector3(width, 0f, z1), new Vector3(-width, 0f, z1), beamLength);
            Side(new Vector3(-width, 0f, z1), new Vector3(-width, 0f, z0), beamLength + 2f * width);
            Side(new Vector3(-width, 0f, z0), new Vector3(width, 0f, z0), 2f * beamLength + 2f * width);
            // The top and the underside.
            Face(new Vector3(-width, section, z0), new Vector3(2f * width, 0f, 0f), new Vector3(0f, 0f, beamLength), (x, y) => new Vector2((z0 + y) / 3.384f, 0.639344f + 0.36065602f * x / (2f * width)), false);
            Face(new Vector3(width, 0f, z0), new Vector3(-2f * width, 0f, 0f), new Vector3(0f, 0f, beamLength), (x, y) => new Vector2((z0 + y) / 3.384f, 1f - 0.36065602f * x / (2f * width)), false);

            var mesh = new Mesh { name = "valgrind_lintel_" + length.ToString("0.00"), indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Normals are computed from the final carved vertices, so the relief shades as cut
            // stone.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var stone = new GameObject("stone") { layer = parent.layer };
            stone.transform.SetParent(parent.transform, false);
            stone.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = stone.AddComponent<MeshRenderer>();
            if (SwagPieces.LintelStone) renderer.sharedMaterial = SwagPieces.LintelStone;
            if (placed)
            {
                var physics = new GameObject("collider") { layer = parent.layer };
                physics.transform.SetParent(parent.transform, false);
                var box = physics.AddComponent<BoxCollider>();
                // One box collider spans the whole beam, overhangs included, whatever the relief.
                box.center = new Vector3(0f, section / 2f, (z0 + z1) / 2f);
                box.size = new Vector3(2f * width, section, beamLength);
            }
        }

        // The pillar: courses of rounded stone, the carved slit on its front and back drawn from its own texture.
        internal static void PillarLook(GameObject parent)
        {
            const float width = 0.5f, depth = 0.5f, height = 4f, band = 2f;
            // k = 1/4 m, so the relief wraps exactly once round the 4 m footprint perimeter.
            var k = 1f / (4f * width + 4f * depth);
            if (!SwagPieces.LintelStone) SwagPieces.LintelStone = new PieceLook("valgrind_beam", 1f, 0f, "ironchest", null, 0f).Material;
            var relief = LintelRelief();
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var slit = new List<float>();
            var slotTris = new List<int>();
            Material slotStone = null;
            var slotTile = -1;
            var lo = new Vector3(-width + 0.09f, 0.09f, -depth + 0.09f);
            var hi = new Vector3(width - 0.09f, height - 0.09f, depth - 0.09f);
            // Two courses of 2 m each. The -0.001 keeps an exact multiple from adding an empty
            // course.
            var courses = Mathf.CeilToInt(height / band - 0.001f);

            Vector3 Surface(Vector3 p, out Vector3 normal)
            {
                var inner = Vector3.Max(lo, Vector3.Min(hi, p));
                var offset = p - inner;
                normal = offset.sqrMagnitude > 1e-10f ? offset.normalized : Vector3.up;
                var noise = (Mathf.PerlinNoise(p.x * 3.1f + p.z * 2.3f + 11f, p.y * 2.7f + p.z * 1.3f) - 0.5f) * 0.05f;
                var rounded = Mathf.Min(0.09f, offset.magnitude);
                var corner = 1f - Mathf.Clamp01((offset.magnitude > 1e-5f ? Mathf.Max(Mathf.Abs(offset.x), Mathf.Max(Mathf.Abs(offset.y), Mathf.Abs(offset.z))) / offset.magnitude : 1f) * 1.02f - 0.02f);
                return inner + normal * (rounded - Mathf.Max(0f, noise) * Mathf.Clamp01(corner * 4f));
            }

            // The distance round the footprint to p's place on the nearest side.
            float Perimeter(Vector3 p, out float edge, out bool frontBack)
            {
                // The perimeter runs along the front (z = +depth) from +x to -x, then the left
                // side, then the back from -x to +x, then the right side. A tie at a corner goes
                // to the front or back, since those are tested first.
                var front = depth - p.z;
                var right = width - p.x;
                var back = p.z + depth;
                var left = p.x + width;
                edge = Mathf.Min(Mathf.Min(right, left), Mathf.Min(front, back));
                frontBack = edge == front || edge == back;
                if (edge == front) return width - p.x;
                if (edge == left) return 2f * width + (depth - p.z);
                if (edge == back) return 2f * width + 2f * depth + (p.x + width);
                return 4f * width + 2f * depth + (p.z + depth);
            }

            // One course's relief, every other course offset half a tile.
            float CourseRelief(float s, float y, int course, float fade)
            {
                if (relief == null) return 0f;
                var t = Mathf.Clamp01((y - course * band) / band);
                // Odd courses shift half a tile in u, so the relief of stacked courses does not
                // line up.
                return Relief(relief, s * k + (course % 2 == 1 ? 0.5f : 0f), t) * fade * fade * (3f - 2f * fade);
            }

            float Depth(Vector3 p, int course)
            {
                var s = Perimeter(p, out var edge, out var frontBack);
                var fade = Mathf.Clamp01(1f - Mathf.Max(0f, edge) / 0.15f);
                var sunk = CourseRelief(s, p.y, course, fade);
                var level = p.y / band;
                // On the joint between two courses, the shallower of the two, so both meet.
                if (Mathf.Abs(level - Mathf.Round(level)) < 0.0001f && Mathf.Round(level) > 0f && Mathf.Round(level) < courses)
                {
                    var below = Mathf.RoundToInt(level) - 1;
                    sunk = Mathf.Min(CourseRelief(s, p.y, below, fade), CourseRelief(s, p.y, below + 1, fade));
                }
                // The slit adds to the relief, with the sum held to 0.125 m but never below the
                // relief alone.
                return Mathf.Max(sunk, Mathf.Min(sunk + Slit(p, frontBack, edge), 0.125f));
            }

            void Face(Vector3 a, Vector3 right, Vector3 up, float cellU, int course, Func<Vector3, float, Vector2> uvAt)
            {
                var lu = right.magnitude;
                var lv = up.magnitude;
                // cellU is 2 cm on the front and back, where the slit needs detail, and 4 cm
                // elsewhere. The -0.001 stops float error from adding a cell on exact multiples.
                var nu = Mathf.Max(2, Mathf.CeilToInt(lu / cellU - 0.001f));
                var nv = Mathf.Max(2, Mathf.CeilToInt(lv / 0.04f - 0.001f));
                var i0 = vertices.Count;
                for (var j = 0; j <= nv; j++)
                {
                    for (var i = 0; i <= nu; i++)
                    {
                        var point = a + right * ((float)i / nu) + up * ((float)j / nv);
                        var surface = Surface(point, out var normal);
                        surface -= normal * Depth(point, course);
                        vertices.Add(surface);
                        uvs.Add(uvAt(point, lu * i / nu));
                        Perimeter(point, out var edge, out var frontBack);
                        // The slit depth of each vertex is kept in a list parallel to vertices,
                        // read by Twin and the slit-cell test below.
                        slit.Add(Slit(point, frontBack, edge));
                    }
                }
                // Maps an original vertex index to its copy, so each vertex is copied at most once
                // per face and neighbouring slit cells share their copies.
                var twins = new Dictionary<int, int>();

                // A copy of a vertex for the cells in the slit, mapped by the arc length from the face's middle.
                int Twin(int q)
                {
                    if (twins.TryGetValue(q, out var twin)) return twin;
                    var column = (q - i0) % (nu + 1);
                    var rowStart = q - column;
                    var mid = nu / 2;
                    var row = (rowStart - i0) / (nu + 1);
                    var arc = 0f;
                    var cell = lu / nu;
                    // The arc sums each cell's width and slope through the slit profile from the
                    // middle column to this one, and is negative left of the middle. It measures
                    // the carved surface's length rather than the flat distance.
                    for (var c = Mathf.Min(column, mid); c < Mathf.Max(column, mid); c++)
                    {
                        var rise = slit[rowStart + c + 1] - slit[rowStart + c];
                        arc += Mathf.Sqrt(cell * cell + rise * rise);
                    }
                    if (column < mid) arc = -arc;
                    twin = vertices.Count;
                    vertices.Add(vertices[q]);
                    if (slotStone != null && slotTile >= 0)
                    {
                        var y = a.y + lv * row / nv;
                        // With the slot material, u maps arc -0.25..0.25 onto this tile's half of
                        // the slot texture (tile 0 the left half, tile 1 the right). v is the
                        // height above 1.34 m, the range SlotTexture draws.
                        uvs.Add(new Vector2((slotTile + (arc + 0.25f) / 0.5f) / 2f, y - 1.34f));
                    }
                    else
                    {
                        // Without the slot material, u is shifted by how much longer the carved
                        // arc is than the flat distance, so the stone texture stretches over the
                        // slit.
                        uvs.Add(new Vector2(uvs[q].x + (arc - (column - mid) * cell) * k, uvs[q].y));
                    }
                    slit.Add(slit[q]);
                    twins[q] = twin;
                    return twin;
                }

                for (var r = 0; r < nv; r++)
                {
                    for (var s = 0; s < nu; s++)
                    {
                        var p00 = i0 + r * (nu + 1) + s;
                        var p10 = p00 + 1;
                        var p01 = p00 + nu + 1;
                        var p11 = p00 + nu + 2;
                        // A cell belongs to the slit if any corner is deeper than 0.0001. Such
                        // cells use the twin vertices, so their uvs can differ from the
                        // neighbouring flat cells along a seam.
                        var inSlit = Mathf.Max(Mathf.Max(slit[p00], slit[p10]), Mathf.Max(slit[p01], slit[p11])) > 0.0001f;
                        if (inSlit)
                        {
                            p00 = Twin(p00);
                            p10 = Twin(p10);
                            p01 = Twin(p01);
                            p11 = Twin(p11);
                        }
                        (inSlit && slotStone != null ? slotTris : triangles).AddRange(new[] { p00, p01, p11, p00, p11, p10 });
                    }
                }
            }

            // The caps map x and z onto the texture band above the one the walls use.
            Vector2 CapUv(Vector3 box, float x) => new Vector2((box.z + depth) / 3.384f, 0.639344f + 0.36065602f * (box.x + width) / (2f * width));

            // One side of the pillar, course by course, its uv running on round the footprint from s0.
            void Wall(Vector3 a, Vector3 right, float s0, float cellU)
            {
                for (var c = 0; c < courses; c++)
                {
                    var bottom = c * band;
                    var top = Mathf.Min(height, bottom + band);
                    var course = c;
                    Face(a + Vector3.up * bottom, right, Vector3.up * (top - bottom), cellU, c,
                        (box, x) => new Vector2((s0 + x) * k + (course % 2 == 1 ? 0.5f : 0f), 0.639344f * Mathf.Clamp01((box.y - course * band) / band)));
                }
            }

            // The slit's own texture: the stone's texture as it lies across the slit, darkened with its depth.
            Texture2D SlotTexture()
            {
                // Returns null when headless, when the file is missing or when it cannot be
                // decoded. The pillar then keeps its slit cells in the main mesh with the stone
                // material.
                if (GUIManager.IsHeadless()) return null;
                var path = Path.Combine(Assets.Dir, "valgrind_beam_d.png");
                if (!File.Exists(path)) return null;
                var source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var pixels = ImageConversion.LoadImage(source, File.ReadAllBytes(path), false) ? source.GetPixels32() : null;
                var sw = source.width;
                var sh = source.height;
                Destroy(source);
                if (pixels == null || pixels.Length != sw * sh) return null;
                // 161 samples across x from -0.2 to 0.2 m, 2.5 mm apart.
                var arc = new float[161];
                var sunk = new float[161];
                // 64 by 66 pixels: the front's slit fills columns 0..31 and the back's fills
                // columns 32..63, one height step per row.
                var result = new Color32[64 * 66];
                for (var p = 0; p < 2; p++)
                {
                    var back = p == 1;
                    var s0 = back ? 2f * width + 2f * depth : 0f;
                    for (var row = 0; row < 66; row++)
                    {
                        // The rows cover heights 1.34 to 2.34 m at pixel centres, matching Twin's
                        // v = y - 1.34.
                        var y = 1.34f + (row + 0.5f) / 66f * 2f * 0.5f;
                        var course = Mathf.Clamp(Mathf.FloorToInt(y / band), 0, courses - 1);
                        // The source row uses the same course-local height mapping that Wall gives
                        // the stone.
                        var sy = Mathf.Clamp(Mathf.FloorToInt(0.639344f * Mathf.Clamp01((y - course * band) / band) * sh), 0, sh - 1);
                        for (var i = 0; i <= 160; i++)
                        {
                            var x = -0.2f + 0.4f * i / 160f;
                            // The front is read with x mirrored, because its perimeter runs from
                            // +x to -x.
                            sunk[i] = Slit(new Vector3(back ? x : -x, y, back ? -depth : depth), true, 0f);
                            var rise = i > 0 ? sunk[i] - sunk[i - 1] : 0f;
                            const float step = 0.0025f;
                            arc[i] = i > 0 ? arc[i - 1] + Mathf.Sqrt(step * step + rise * rise) : 0f;
                        }
                        var mid = arc[80];
                        var at = 0;
                        for (var col = 0; col < 32; col++)
                        {
                            var along = -0.25f + (col + 0.5f) / 32f * 2f * 0.25f;
                            while (at < 160 && arc[at] - mid < along) at++;
                            // The stone's u at the column's place on the perimeter. The slit's
                            // middle lies width (0.5 m) past the face's start s0, with the same
                            // stagger as the walls.
                            var u = (s0 + width + along) * k + (course % 2 == 1 ? 0.5f : 0f);
                            var sx = Mathf.Clamp(Mathf.FloorToInt((u - Mathf.Floor(u)) * sw), 0, sw - 1);
                            var dark = Mathf.Clamp01(sunk[at] / 0.07f);
                            // Darkening eases from none at the surface to 82% at 0.07 m deep and
                            // beyond.
                            var shade = 1f - 0.82f * dark * dark * (3f - 2f * dark);
                            var c = pixels[sy * sw + sx];
                            result[row * 2 * 32 + p * 32 + col] = new Color32((byte)(c.r * shade), (byte)(c.g * shade), (byte)(c.b * shade), 255);
                        }
                    }
                }
                var texture = new Texture2D(64, 66, TextureFormat.RGBA32, true) { name = "valgrind_slot" };
                texture.wrapMode = TextureWrapMode.Clamp;
                // Point filtering and clamping give nearest texels, with no blending between the
                // front and back tiles or over the edges.
                texture.filterMode = FilterMode.Point;
                texture.SetPixels32(result);
                // Mipmaps are built, and the texture is made unreadable after upload.
                texture.Apply(true, true);
                return texture;
            }

            var slot = SwagPieces.LintelStone ? SlotTexture() : null;
            if (slot)
            {
                slotStone = new Material(SwagPieces.LintelStone) { name = "potato_valgrind_slot" };
                slotStone.SetTexture("_MainTex", slot);
                if (slotStone.HasProperty("_BumpMap"))
                    slotStone.SetTexture("_BumpMap", null);     // the slit's relief is baked into its texture
            }
            // Tile 0 is the front's slit, 1 the back's; the other two sides carry none.
            slotTile = 0;
            Wall(new Vector3(width, 0f, depth), new Vector3(-2f * width, 0f, 0f), 0f, 0.02f);
            slotTile = -1;
            Wall(new Vector3(-width, 0f, depth), new Vector3(0f, 0f, -2f * depth), 2f * width, 0.04f);
            slotTile = 1;
            Wall(new Vector3(-width, 0f, -depth), new Vector3(2f * width, 0f, 0f), 2f * width + 2f * depth, 0.02f);
            slotTile = -1;
            Wall(new Vector3(width, 0f, -depth), new Vector3(0f, 0f, 2f * depth), 4f * width + 2f * depth, 0.04f);
            // The top and the bottom.
            Face(new Vector3(-width, height, -depth), new Vector3(2f * width, 0f, 0f), new Vector3(0f, 0f, 2f * depth), 0.04f, courses - 1, CapUv);
            Face(new Vector3(-width, 0f, depth), new Vector3(2f * width, 0f, 0f), new Vector3(0f, 0f, -2f * depth), 0.04f, 0, CapUv);

            var mesh = new Mesh { name = "valgrind_pillar_built", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            // A second submesh, with a second material below, exists only when slit triangles were
            // made.
            mesh.subMeshCount = slotTris.Count > 0 ? 2 : 1;
            mesh.SetTriangles(triangles, 0);
            if (slotTris.Count > 0) mesh.SetTriangles(slotTris, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var model = new GameObject("model") { layer = parent.layer };
            model.transform.SetParent(parent.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = model.AddComponent<MeshRenderer>();
            if (slotTris.Count > 0)
            {
                renderer.sharedMaterials = new[] { SwagPieces.LintelStone, slotStone };
                return;
            }
            renderer.sharedMaterial = SwagPieces.LintelStone;
        }

        /// <summary>
        /// Loads at most once: s_reliefRead is set before any check, so a missing file logs its
        /// warning once. The file holds two 32-bit ints, width and height, then width × height
        /// bytes row by row. Each byte is divided by 4000, so 255 gives 0.06375 m.
        /// </summary>
        private static float[,] LintelRelief()
        {
            if (s_reliefRead) return s_relief;
            s_reliefRead = true;
            var path = Path.Combine(Assets.Dir, "valgrind_beam_h.bytes");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Missing " + path);
                return null;
            }
            var bytes = File.ReadAllBytes(path);
            var width = BitConverter.ToInt32(bytes, 0);
            var height = BitConverter.ToInt32(bytes, 4);
            // A bad header or a short file returns null, and s_relief stays null.
            if (width <= 0 || height <= 0 || bytes.Length < 8 + width * height) return null;
            s_relief = new float[height, width];
            for (var r = 0; r < height; r++)
            {
                for (var c = 0; c < width; c++) s_relief[r, c] = bytes[8 + r * width + c] / 4000f;
            }
            return s_relief;
        }

        // A bilinear sample of the map, wrapping in u and clamped in t.
        private static float Relief(float[,] map, float u, float t)
        {
            // u wraps. With u = 1.25 on a 256-wide map, c = 0.25 × 256 - 0.5 = 63.5, which blends
            // columns 63 and 64 equally; the -0.5 aligns samples with texel centres. t = 1 reads
            // row 0 and t = 0 reads the last row. The map needs at least two rows.
            var height = map.GetLength(0);
            var width = map.GetLength(1);
            var c = (u - Mathf.Floor(u)) * width - 0.5f;
            var r = (1f - t) * (height - 1);
            var c0 = Mathf.FloorToInt(c);
            var r0 = Mathf.Clamp(Mathf.FloorToInt(r), 0, height - 2);
            var fc = c - c0;
            var fr = Mathf.Clamp01(r - r0);
            // A column of -1 near u = 0 wraps to the last column, so the seam blends across.
            var c1 = (c0 % width + width) % width;
            var c2 = (c1 + 1) % width;
            var top = Mathf.Lerp(map[r0, c1], map[r0, c2], fc);
            var bottom = Mathf.Lerp(map[r0 + 1, c1], map[r0 + 1, c2], fc);
            return Mathf.Lerp(top, bottom, fr);
        }

        /// <summary>
        /// Tints every renderer under the visual red through the shared property block, or clears
        /// the tint with null. It does nothing when the state is unchanged or before any visual
        /// exists. Renderers made later start untinted, which is why Build resets m_invalid.
        /// </summary>
        internal void SetInvalid(bool invalid)
        {
            if (invalid == m_invalid || m_visual == null) return;
            m_invalid = invalid;
            if (s_red is null)
            {
                s_red = new MaterialPropertyBlock();
                s_red.SetColor("_Color", Color.red);
                s_red.SetColor("_EmissionColor", Color.red * 0.7f);
            }
            var renderers = m_visual.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                r.SetPropertyBlock(invalid ? s_red : null);
            }
        }

        /// <summary>
        /// Called every 3 s from Awake's InvokeRepeating. An end that finds no support on two
        /// checks in a row removes the piece through WearNTear.
        /// </summary>
        private void CheckEnds()
        {
            // Only the owner checks, and only a placed swag past its first seconds.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_sag < 0f || Time.time - m_start < 10f) return;
            // No check runs outside the active area or while the no-build-cost world key is set.
            if (ZNetScene.instance == null || ZNetScene.instance.OutsideActiveArea(transform.position) || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return;
            // When the parent changes the swag waits a few more seconds before its next check.
            if (!m_parentKnown || transform.parent != m_lastParent)
            {
                // The first check after Awake always lands here, since m_parentKnown starts false.
                // Resetting m_start gives another 10 s before the ends are tested.
                m_parentKnown = true;
                m_lastParent = transform.parent;
                m_start = Time.time;
                m_misses = 0;
                var riding = GetComponentInParent<Ship>();
                if (riding != null)
                {
                    Plugin.Debug("Swag " + name + " rides the ship " + riding.name + " at " + riding.transform.InverseTransformPoint(transform.position));
                }
                return;
            }
            var ship = GetComponentInParent<Ship>();
            if (ship == null && !string.IsNullOrEmpty(m_nview.GetZDO().GetString(ShipParentKey, "")))
            {
                return;                 // the ship is not loaded now
            }
            // On a ship, transforms are synced so colliders that moved with it are found at their
            // current place.
            if (ship != null) Physics.SyncTransforms();
            var haveA = Held(transform.position);
            // End B is m_end carried into world space, so it follows the piece's rotation and any
            // ship it rides.
            var haveB = Held(transform.TransformPoint(m_end));
            if (haveA && haveB)
            {
                m_misses = 0;
                return;
            }
            m_misses++;
            // Names A whenever A fails, and B only when A holds.
            Plugin.Debug("Swag " + name + ": end " + (haveA ? "B" : "A") + " holds nothing (" + m_misses + ")");
            // One miss is forgiven; a second in a row and the swag falls.
            if (m_misses >= 2 && m_wear != null)
            {
                Plugin.Debug("Swag " + name + " falls: an end lost what it hung from.");
                m_wear.Remove(false);
            }
        }

        private bool Held(Vector3 point)
        {
            // A sphere of radius 0.15 on the hold-mask layers, ignoring triggers and the swag's own
            // colliders (a bridge's deck starts at both anchors).
            var count = Physics.OverlapSphereNonAlloc(point, PostAbove, s_hits, s_holdMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++) if (!s_hits[i].transform.IsChildOf(transform)) return true;
            // Nothing near, but the area still loading is not yet an answer.
            return !ZNetScene.instance.IsAreaReady(point);
        }
    }
}
