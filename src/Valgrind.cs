/*
 * Runs a row-linked lifting gate, a lever that drives the nearest gate, and placement snapping of
 * gate ghosts beside pillar pieces. A gate's up/down flag lives in its ZDO. Toggle reads this
 * gate's flag and sends the opposite value by RPC to every gate that Row links to it, and RPC_Set
 * writes the value only on the owning peer. Each peer's Update polls the flag, plays a throttled
 * sound when it changes and animates m_open, which Place turns into leaf positions and the lever
 * reads to angle its handle. Enabled gates register in the shared s_all list, which Row and the
 * lever's search walk.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SolteDor
{
    /// <summary>
    /// Valgrind: a weighted iron yett. Gates built side by side or stacked in a row
    /// lift and drop together. Raising is cranked slowly; dropping falls like a weight.
    /// Toggled through an RPC into ZDO state, so everyone sees the same state.
    /// </summary>
    public sealed class Valgrind : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every enabled gate, kept by OnEnable and OnDisable, so a gate disabled in Awake never
        /// enters it.
        /// </summary>
        internal static readonly List<Valgrind> s_all = new List<Valgrind>();

        public GameObject m_raiseSound;
        public GameObject m_dropSound;

        /// <summary>
        /// The raise is linear over 4 s; the drop is quadratic in time, so a full fall from 1 takes
        /// 0.9 s.
        /// </summary>
        const float RaiseTime = 4f;
        const float DropTime = 0.9f;

        ZNetView m_nview;
        Transform m_low;
        Transform m_high;
        /// <summary>
        /// The last state read from the ZDO, -1 only until Awake reads the real value; Update
        /// compares against it to spot a change and sound once.
        /// </summary>
        int m_state = -1;
        float m_open;
        /// <summary>
        /// Shared by all gates, so a row toggled together plays one sound: a second sound within
        /// 0.5 s is skipped unless it is more than 12 away from the last one.
        /// </summary>
        static float s_soundTime = -10f;
        static Vector3 s_soundAt;

        /// <summary>How far the leaf is risen: 0 down, 1 up. Read by the lever handle.</summary>
        internal float Open => m_open;

        void OnEnable() => s_all.Add(this);
        void OnDisable() => s_all.Remove(this);

        internal bool Up =>
            m_nview != null && m_nview.IsValid() &&
            m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;

        /// <summary>
        /// The yetts built in a line with this one: pieces facing along our forward
        /// which sit side by side along our right or stacked along our up. Walking over
        /// the placed pieces means a freshly built row always lifts and drops together,
        /// whatever the order it was built in.
        /// </summary>
        internal List<Valgrind> Row()
        {
            // Breadth-first: the row grows while the loop runs, so each gate that is found is also
            // tested for its own neighbours. Example: with B 2 to the right of A and C 2 to the
            // right of B, C joins only through B.
            var row = new List<Valgrind> { this };
            for (var i = 0; i < row.Count; i++)
            {
                var t = row[i].transform;
                foreach (var v in s_all)
                {
                    if (v == null || row.Contains(v)) continue;
                    // d is v's position on t's local axes. Beside means about 2 along x at the
                    // same height; stacked means about 4 along y in the same column. Both need z
                    // within 0.2 and forwards that are parallel or opposite (|dot| > 0.99), so a
                    // gate turned 180° still joins.
                    var d = t.InverseTransformPoint(v.transform.position);
                    var beside = Mathf.Abs(Mathf.Abs(d.x) - 2f) < 0.2f && Mathf.Abs(d.y) < 0.2f;
                    var stacked = Mathf.Abs(d.x) < 0.2f && Mathf.Abs(Mathf.Abs(d.y) - 4f) < 0.2f;
                    if ((beside || stacked) && Mathf.Abs(d.z) < 0.2f &&
                        Mathf.Abs(Vector3.Dot(t.forward, v.transform.forward)) > 0.99f)
                        row.Add(v);
                }
            }
            return row;
        }

        /// <summary>Raise or lower every gate of the row at once. Needs access to the warded area.</summary>
        internal void Toggle()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
            // One value taken from this gate's flag goes to the whole row, so gates that disagree
            // all end the same. Example: this gate is up, so 0 is sent to each gate, including
            // ones already down.
            var v = Up ? 0 : 1;
            foreach (var valgrind in Row())
                if (valgrind.m_nview != null && valgrind.m_nview.IsValid())
                    valgrind.m_nview.InvokeRPC("SolteDor_ValgrindSet", v);
        }

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_low = transform.Find("gate_low");
            m_high = transform.Find("gate_high");
            // Without a network view or ZDO the gate stays disabled, so Update never runs and it
            // never joins s_all.
            if (m_nview == null || m_nview.GetZDO() == null) { enabled = false; return; }
            m_nview.Register<int>("SolteDor_ValgrindSet", RPC_Set);
            // Starting from the stored state, with m_open at its end value, lets a loaded gate
            // appear in place without animating or playing a sound.
            m_state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
            m_open = m_state != 0 ? 1f : 0f;
            Place();
        }

        /// <summary>
        /// On a ship the gate parts have to ride the ship's own body, so any
        /// Rigidbody on them is removed; checked twice a second.
        /// </summary>
        float m_nextShipCheck;

        void Unbody()
        {
            if (Time.time < m_nextShipCheck) return;
            m_nextShipCheck = Time.time + 0.5f;
            // Only a gate under a Ship parent loses its leaves' Rigidbodies; off a ship this
            // returns after the throttle.
            if (GetComponentInParent<Ship>() == null) return;
            foreach (var t in new[] { m_low, m_high })
            {
                var rb = t != null ? t.GetComponent<Rigidbody>() : null;
                if (rb == null) continue;
                Object.DestroyImmediate(rb);
                Plugin.Debug($"Valgrind {name}: on a ship, {t.name} rides the ship's body");
            }
        }

        void Update()
        {
            if (m_nview == null || !m_nview.IsValid() || m_low == null) return;
            Unbody();
            // Polled each frame rather than pushed, so every peer, owner or not, follows the ZDO
            // once it syncs.
            var state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
            if (state != m_state)
            {
                m_state = state;
                var sound = state != 0 ? m_raiseSound : m_dropSound;
                if (sound && (Time.time - s_soundTime > 0.5f || Vector3.Distance(s_soundAt, transform.position) > 12f))
                {
                    s_soundTime = Time.time;
                    s_soundAt = transform.position;
                    // The sound spawns 4 along the gate's up axis, not at its pivot.
                    Instantiate(sound, transform.position + transform.up * 4f, Quaternion.identity);
                }
            }
            var target = state != 0 ? 1f : 0f;
            // Approximately stops the motion at the target, so Place is not rerun every frame over
            // float drift.
            if (Mathf.Approximately(m_open, target)) return;
            if (target > m_open)
                m_open = Mathf.MoveTowards(m_open, 1f, Time.deltaTime / RaiseTime);
            else
            {
                // the iron falls as a weight: at t^2 after cranking up
                var t = Mathf.Sqrt(1f - m_open) * DropTime + Time.deltaTime;
                // The current m_open is turned back into the elapsed fall time t = sqrt(1 - open)
                // * 0.9, which is stepped by deltaTime and then mapped to open = 1 - (t/0.9)^2.
                // Example: open 0.75 gives t 0.45; a 0.016 s frame makes t 0.466 and open about
                // 0.732. The fall starts from whatever height the leaf has, even mid-raise.
                m_open = Mathf.Max(0f, 1f - t / DropTime * (t / DropTime));
            }
            Place();
        }

        /// <summary>
        /// Moves the low gate by the travel; the high gate rests above it and
        /// moves only once the travel passes its rest height.
        /// </summary>
        void Place()
        {
            if (m_low == null) return;
            // Example: open 0.5 gives travel 1.975, which is below 2.02, so only the low leaf
            // moves. At open 1 the travel is 3.95 and the high leaf rises 1.93 to 3.95, level with
            // the low leaf. Each leaf keeps its own fixed z offset.
            var travel = m_open * 3.95f;
            var highTravel = Mathf.Max(0f, travel - PortcullisPiece.HighRest);
            m_low.localPosition = new Vector3(0f, travel, 0.255f);
            if (m_high) m_high.localPosition = new Vector3(0f, PortcullisPiece.HighRest + highTravel, PortcullisPiece.HighZ);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use does nothing, so one press toggles once.
            if (hold || m_nview == null || !m_nview.IsValid()) return false;
            Toggle();
            return true;
        }

        void RPC_Set(long sender, int state)
        {
            // Only the owner writes, and any nonzero value is stored as 1.
            if (m_nview.IsOwner())
                m_nview.GetZDO().Set(ZDOVars.s_state, state != 0 ? 1 : 0);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "$piece_soltedor_valgrind\n[<color=yellow><b>$KEY_Use</b></color>] " +
                (Up ? "$soltedor_valgrind_lower" : "$soltedor_valgrind_raise"));
        }

        public string GetHoverName() => "$piece_soltedor_valgrind";
        public float GetHoverOffset() => 0f;
    }

    /// <summary>
    /// One lever for the nearest yett within reach: turn the handle and every
    /// gate of its row rises or falls together.
    /// </summary>
    public sealed class ValgrindLever : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The search radius, compared as 16 against squared distances.
        /// </summary>
        const float Reach = 4f;

        Transform m_handle;
        Transform m_back;
        Valgrind m_gate;
        float m_next;

        /// <summary>
        /// The handle is pitched by angle; the back handle gets the same pitch after a 180° turn
        /// about y.
        /// </summary>
        internal static Quaternion Turn(bool back, float angle) =>
            (back ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity) *
            Quaternion.Euler(angle, 0f, 0f);

        void Awake()
        {
            m_handle = transform.Find("handle");
            m_back = transform.Find("handle_back");
        }

        Valgrind Gate()
        {
            if (Time.time >= m_next || m_gate == null && Time.time >= m_next)
            {
                // Rescans at most once a second and returns the cached gate in between. The scan
                // keeps the nearest gate closer than Reach, or null.
                m_next = Time.time + 1f;
                m_gate = null;
                var best = Reach * Reach;
                foreach (var valgrind in Valgrind.s_all)
                {
                    if (valgrind == null) continue;
                    var d = (valgrind.transform.position - transform.position).sqrMagnitude;
                    if (d < best) { best = d; m_gate = valgrind; }
                }
            }
            return m_gate;
        }

        void Update()
        {
            if (m_handle == null) return;
            var gate = Gate();
            var open = gate ? gate.Open : 0f;
            // The handle follows the gate's animated m_open: -35° when down, 35° when up, 0°
            // halfway.
            var angle = Mathf.Lerp(PortcullisPiece.LeverUp, PortcullisPiece.LeverDown, open);
            m_handle.localRotation = Turn(false, angle);
            if (m_back != null) m_back.localRotation = Turn(true, angle);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            var gate = Gate();
            if (gate == null)
            {
                // With no gate in reach the press is still consumed, and the player gets a
                // centre-screen message.
                if (user != null) user.Message(MessageHud.MessageType.Center, "$soltedor_valgrind_nogate");
                return true;
            }
            gate.Toggle();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            var gate = Gate();
            if (gate == null) return Localization.instance.Localize("$piece_soltedor_valgrind_pillar");
            return Localization.instance.Localize(
                "$piece_soltedor_valgrind_pillar\n[<color=yellow><b>$KEY_Use</b></color>] " +
                (gate.Up ? "$soltedor_valgrind_lower" : "$soltedor_valgrind_raise"));
        }

        public string GetHoverName() => "$piece_soltedor_valgrind_pillar";
        public float GetHoverOffset() => 0f;
    }

    /// <summary>
    /// Over a valgrind pillar a yett's ghost is moved sideways into the nearest
    /// slot of that pillar's row: slots lie 2 apart, the first 1.5 from the
    /// pillar's centre, on the side the ghost is on.
    /// The nearest pillar within reach wins.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    static class GateSnap
    {
        /// <summary>
        /// A reused buffer: the overlap reports at most 64 colliders and drops the rest.
        /// </summary>
        static readonly Collider[] s_hits = new Collider[64];

        static int s_mask;
        static Vector3 s_last;

        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            // Only the local player's ghost snaps, and holding alt-place turns snapping off.
            if (__instance != Player.m_localPlayer ||
                ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")) return;
            var ghost = __instance.m_placementGhost;
            if (ghost == null || !ghost.activeSelf || ghost.GetComponent<Valgrind>() == null) return;
            // The mask is looked up once and then cached.
            if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid");

            var at = ghost.transform.position;
            Transform pillar = null;
            var best = 3.5f;
            var count = Physics.OverlapSphereNonAlloc(at, 3.5f, s_hits, s_mask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var piece = s_hits[i].GetComponentInParent<Piece>();
                if (piece == null || !piece.name.StartsWith("SolteDor_ValgrindPillar")) continue;
                var d = piece.transform.InverseTransformPoint(at);
                // Each pillar is scored by horizontal distance in pillar space, with the first 0.5
                // of x ignored, plus half the height difference. Example: a ghost at local (2, 1,
                // 0.3) scores |(1.5, 0.3)| + 0.5 ≈ 2.03. The lowest score under 3.5 wins.
                var span = new Vector2(Mathf.Max(0f, Mathf.Abs(d.x) - 0.5f), d.z).magnitude +
                           Mathf.Abs(d.y) * 0.5f;
                if (span < best) { best = span; pillar = piece.transform; }
            }
            if (pillar == null) return;

            var local = pillar.InverseTransformPoint(at);
            var side = local.x < 0f ? -1f : 1f;
            const float first = 1.5f;
            // The slot index comes from the distance past the first slot, rounded to steps of 2
            // and floored at 0. Example: |x| 4.2 gives (4.2 - 1.5) / 2 = 1.35, so index 1 and a
            // slot at 3.5 on the ghost's side.
            var index = Mathf.Max(0, Mathf.RoundToInt((Mathf.Abs(local.x) - first) / 2f));
            // Local y and z are zero, so the ghost is set onto the pillar's height and line and
            // takes the pillar's rotation.
            var slot = pillar.TransformPoint(new Vector3(side * (first + index * 2f), 0f, 0f));
            ghost.transform.position = slot;
            ghost.transform.rotation = pillar.rotation;
            // Logs only when the slot moves more than 0.01, not every frame.
            if ((slot - s_last).sqrMagnitude > 0.0001f)
            {
                s_last = slot;
                Plugin.Debug($"Gate snap: pillar {pillar.name} slot {(side * (index + 1))} at {slot:F2}");
            }
        }
    }
}
