/*
 * Keeps scaffold frames in step with their surroundings by deciding which posts, rails, guard
 * rails and generated long legs each frame shows. Every started frame registers in one static
 * list, and each neighbour test is a scan of that list that compares positions in the frame's own
 * axes or in world axes. Reshape combines those tests with downward box casts from each post spot.
 * A frame whose step count changes makes nearby frames reshape too, since their counts depend on
 * it. Two Harmony postfixes on piece creation and destruction schedule deferred reshapes or
 * footing checks, and a frame left with no support removes itself.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SolteDor
{
    public sealed class ScaffoldMark : MonoBehaviour
    {
        /// <summary>
        /// Shared overlap buffer for CheckFeet; hits beyond 32 are dropped.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[32];
        /// <summary>
        /// Shared cast buffer for StandsOnSomething and LongLeg; each cast overwrites it, so
        /// results are read before the next cast.
        /// </summary>
        private static readonly RaycastHit[] s_casts = new RaycastHit[32];
        /// <summary>
        /// Network key under which the step count is stored; it is a stable hash of a fixed string,
        /// so every peer derives the same key.
        /// </summary>
        private static readonly int s_stepKey = "SolteDor_scaffoldStep".GetStableHashCode();
        /// <summary>
        /// Cached layer mask; zero means not computed yet.
        /// </summary>
        private static int s_mask;
        /// <summary>
        /// Seconds to wait before a deferred Reshape or CheckFeet.
        /// </summary>
        private const float CheckDelay = 0.3f;
        /// <summary>
        /// Tolerance in metres when matching a neighbour's offset against an expected grid offset.
        /// </summary>
        private const float Level = 0.2f;
        /// <summary>
        /// Horizontal distance under which two post spots count as the same spot.
        /// </summary>
        private const float Beside = 0.25f;
        /// <summary>
        /// Length of the short footing cast below each post.
        /// </summary>
        private const float LegReach = 1f;

        /// <summary>
        /// Built on first use and then reused; if none of the named layers exist, the mask stays
        /// zero and is looked up again on each use.
        /// </summary>
        private static int Mask
        {
            get
            {
                if (s_mask == 0)
                {
                    s_mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain", "vehicle");
                }
                return s_mask;
            }
        }

        /// <summary>
        /// Set once CheckFeet decides to remove the piece, so later triggers skip it.
        /// </summary>
        private bool m_falling;

        /// <summary>
        /// True exactly while this frame is in s_all; OnDestroy relies on it to unregister only
        /// once.
        /// </summary>
        private bool m_listed;

        /// <summary>
        /// Step count from the last Reshape; a change makes nearby frames reshape.
        /// </summary>
        private int m_step;

        private ZNetView m_nview;

        /// <summary>
        /// Indexed like ScaffoldPiece.PostSpots; entries are null where the frame has no such
        /// child.
        /// </summary>
        private GameObject[] m_posts;
        private GameObject[] m_guardPosts;

        /// <summary>
        /// Registry of every started frame, scanned linearly by all neighbour tests.
        /// </summary>
        private static readonly List<ScaffoldMark> s_all = new List<ScaffoldMark>();
        /// <summary>
        /// Generated long-leg column per post spot, with the length it was built for, so small
        /// length changes don't rebuild it.
        /// </summary>
        private GameObject[] m_long;
        private float[] m_longLength;
        /// <summary>
        /// Whether the last Reshape showed any long leg; KeepStep does nothing without it.
        /// </summary>
        private bool m_hasLong;

        /// <summary>
        /// The centre and four 2 m grid offsets at which a frame one level down counts as support
        /// in Step.
        /// </summary>
        private static readonly float[] s_underX = { 0f, 2f, -2f, 0f, 0f };
        private static readonly float[] s_underZ = { 0f, 0f, 0f, 2f, -2f };

        /// <summary>
        /// Reach of the long-leg cast, in metres.
        /// </summary>
        private const float LongReach = 30f;
        private GameObject m_railBack;
        private GameObject m_railSide;
        private GameObject m_railFront;
        private GameObject m_guardBack;
        private GameObject m_guardSide;
        private GameObject m_guardFront;
        /// <summary>
        /// Without a valid net view the frame stays unlisted, so Live is false, neighbours ignore
        /// it and OnDestroy does nothing. The frame is added to s_all before ReshapeNear runs with
        /// self set to true, so it reshapes itself along with its neighbours.
        /// </summary>
        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            int n = ScaffoldPiece.PostSpots.Length;
            m_posts = new GameObject[n];
            m_guardPosts = new GameObject[n];
            m_long = new GameObject[n];
            m_longLength = new float[n];
            for (int i = 0; i < n; i++)
            {
                m_posts[i] = Part("post_" + i);
                m_guardPosts[i] = Part("guard_post_" + i);
            }
            m_railBack = Part("rail_back");
            m_railSide = Part("rail_side");
            m_railFront = Part("rail_front");
            m_guardBack = Part("guard_back");
            m_guardSide = Part("guard_side");
            m_guardFront = Part("guard_front");
            s_all.Add(this);
            m_listed = true;
            ReshapeNear(this, true);
        }

        /// <summary>
        /// The frame is removed from the list before its neighbours reshape, so they no longer see
        /// it as a neighbour.
        /// </summary>
        private void OnDestroy()
        {
            if (!m_listed)
            {
                return;
            }
            s_all.Remove(this);
            m_listed = false;
            ReshapeNear(this, false);
        }

        /// <summary>
        /// Cancelling first collapses several parent changes in quick succession into one Reshape.
        /// </summary>
        private void OnTransformParentChanged()
        {
            if (Live)
            {
                CancelInvoke("Reshape");
                Invoke("Reshape", CheckDelay);
            }
        }

        /// <summary>
        /// Looks only under the "frame" child and returns null when the part is missing; Show
        /// accepts null.
        /// </summary>
        private GameObject Part(string name)
        {
            Transform t = transform.Find("frame/" + name);
            return t ? t.gameObject : null;
        }

        /// <summary>
        /// The comparison of this with null is Unity's check for an already destroyed object.
        /// </summary>
        private bool Live
        {
            get { return m_listed && this != null && m_nview != null && m_nview.IsValid(); }
        }

        private Vector3 Middle
        {
            get { return transform.TransformPoint(ScaffoldPiece.Origin); }
        }

        /// <summary>
        /// Reshapes every live frame whose middle lies within 3 m horizontally and 2.5 m vertically
        /// in world axes. The changed frame is included only when self is true. A nested Reshape
        /// whose step changes calls this again; the recursion ends because m_step is updated before
        /// that call.
        /// </summary>
        private static void ReshapeNear(ScaffoldMark changed, bool self)
        {
            Vector3 at = changed.Middle;
            foreach (var other in s_all)
            {
                if (other == null)
                {
                    continue;
                }
                if (!self && other == changed)
                {
                    continue;
                }
                if (!other.Live)
                {
                    continue;
                }
                Vector3 l = other.Middle - at;
                if (Mathf.Abs(l.x) < 3f && Mathf.Abs(l.z) < 3f && Mathf.Abs(l.y) < 2.5f)
                {
                    other.Reshape();
                }
            }
        }

        /// <summary>
        /// The offset is expressed in this frame's axes, so grid offsets such as (2, 0, 0) follow
        /// its rotation.
        /// </summary>
        private Vector3 Local(ScaffoldMark other)
        {
            return transform.InverseTransformDirection(other.Middle - Middle);
        }

        /// <summary>
        /// True when the two yaws differ by a multiple of 90° within 5°. For example, a difference
        /// of 92° gives Repeat(137, 90) = 47, and 47 - 45 = 2, which is under 5. A difference of
        /// 30° gives 75 - 45 = 30, which fails.
        /// </summary>
        private bool Square(ScaffoldMark other)
        {
            return Mathf.Abs(Mathf.Repeat((other.transform.eulerAngles.y - transform.eulerAngles.y) + 45f, 90f) - 45f) < 5f;
        }

        /// <summary>
        /// Checks for a frame 2 m straight up in local axes; unlike FrameBeside, it doesn't require
        /// the two frames to be square to each other.
        /// </summary>
        private bool HasFrameOnTop()
        {
            foreach (var other in s_all.ToArray())
            {
                if (other == this || other == null || !other.Live)
                {
                    continue;
                }
                Vector3 l = Local(other);
                if (Mathf.Abs(l.x) < Level && Mathf.Abs(l.z) < Level && Mathf.Abs(l.y - 2f) < Level)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The arguments are a local grid offset taken in the order x, z, then height. Only frames
        /// square to this one count.
        /// </summary>
        private bool FrameBeside(float x, float z, float y)
        {
            foreach (var other in s_all.ToArray())
            {
                if (other == this || other == null || !other.Live || !Square(other))
                {
                    continue;
                }
                Vector3 l = Local(other);
                if (Mathf.Abs(l.y - y) < Level && Mathf.Abs(l.x - x) < Level && Mathf.Abs(l.z - z) < Level)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for a frame one level up, within 3 m in world axes, that has any of its post spots
        /// within Beside horizontally of spot i.
        /// </summary>
        private bool PostAbove(int i)
        {
            Vector3 at = Spot(i);
            foreach (var other in s_all.ToArray())
            {
                if (other == this || other == null || !other.Live)
                {
                    continue;
                }
                Vector3 l = other.Middle - Middle;
                if (Mathf.Abs(l.y - 2f) > Level || Mathf.Abs(l.x) > 3f || Mathf.Abs(l.z) > 3f)
                {
                    continue;
                }
                for (int j = 0; j < ScaffoldPiece.PostSpots.Length; j++)
                {
                    Vector3 d = other.Spot(j) - at;
                    d.y = 0f;
                    if (d.magnitude < Beside)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// PostSpots holds local x and z as a Vector2; the spot sits at the height of Origin.
        /// </summary>
        private Vector3 Spot(int i)
        {
            return transform.TransformPoint(ScaffoldPiece.Origin + new Vector3(ScaffoldPiece.PostSpots[i].x, 0f, ScaffoldPiece.PostSpots[i].y));
        }

        /// <summary>
        /// Casts a thin box straight down from 0.15 m above the spot, up to 1.1 m. It skips the
        /// frame's own colliders, colliders outside the frame's ship when it is on one, and other
        /// scaffold frames that already overlap at the cast's start. It returns the first accepted
        /// hit in buffer order, not necessarily the nearest.
        /// </summary>
        private bool StandsOnSomething(int i, out string on)
        {
            Vector3 up = transform.up;
            int n = Physics.BoxCastNonAlloc(Spot(i) + up * 0.15f, new Vector3(0.17f, 0.05f, 0.17f), -up, s_casts, transform.rotation, LegReach + 0.1f, Mask, QueryTriggerInteraction.Ignore);
            Ship ship = GetComponentInParent<Ship>();
            for (int h = 0; h < n; h++)
            {
                RaycastHit hit = s_casts[h];
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || !OnSameShip(hit.collider, ship))
                {
                    continue;
                }
                if (hit.distance <= 0f && hit.collider.GetComponentInParent<ScaffoldMark>() != null)
                {
                    continue;
                }
                on = hit.collider.name;
                return true;
            }
            on = null;
            return false;
        }

        /// <summary>
        /// Counts levels from the ground: one more than the lowest count among square frames
        /// exactly one level down at one of the five support offsets. The memo entry is set to 1
        /// before recursing, which stops cycles. With no support below, the stored count is used if
        /// it is positive; otherwise the count is 1. For example, a ground frame gets 1, the frame
        /// on top of it 2, and the next frame up 3.
        /// </summary>
        private int Step(Dictionary<ScaffoldMark, int> memo)
        {
            int seen;
            if (memo.TryGetValue(this, out seen))
            {
                return seen;
            }
            memo[this] = 1;
            int through = 0;
            foreach (var other in s_all.ToArray())
            {
                if (other == this || other == null || !other.Live || !Square(other))
                {
                    continue;
                }
                Vector3 l = Local(other);
                if (Mathf.Abs(l.y + 2f) >= Level)
                {
                    continue;
                }
                bool under = false;
                for (int i = 0; i < s_underX.Length; i++)
                {
                    if (Mathf.Abs(l.x - s_underX[i]) < Level && Mathf.Abs(l.z - s_underZ[i]) < Level)
                    {
                        under = true;
                    }
                }
                if (!under)
                {
                    continue;
                }
                int through2 = other.Step(memo) + 1;
                if (through == 0 || through2 < through)
                {
                    through = through2;
                }
            }
            // Zero means no support was found, because every supported count is at least 2.
            if (through == 0)
            {
                int mine = m_nview.GetZDO().GetInt(s_stepKey, 0);
                through = mine > 0 ? mine : 1;
            }
            memo[this] = through;
            return through;
        }

        /// <summary>
        /// When the frame is not on a ship, any collider qualifies.
        /// </summary>
        private static bool OnSameShip(Collider c, Ship ship)
        {
            return ship == null || c.GetComponentInParent<Ship>() == ship;
        }

        /// <summary>
        /// Uses the same box as the footing cast but reaches 30.1 m. It ignores hits at distance
        /// zero and keeps the nearest hit. For example, a hit at 3.25 m gives a length of 3.15 m.
        /// It returns true for any hit, even when the clamped length is zero.
        /// </summary>
        private bool LongLeg(int i, out float length, out string on)
        {
            Vector3 up = transform.up;
            int n = Physics.BoxCastNonAlloc(Spot(i) + up * 0.15f, new Vector3(0.17f, 0.05f, 0.17f), -up, s_casts, transform.rotation, LongReach + 0.1f, Mask, QueryTriggerInteraction.Ignore);
            float nearest = -1f;
            on = null;
            Ship ship = GetComponentInParent<Ship>();
            for (int h = 0; h < n; h++)
            {
                RaycastHit hit = s_casts[h];
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance <= 0f || !OnSameShip(hit.collider, ship))
                {
                    continue;
                }
                if (nearest < 0f || hit.distance < nearest)
                {
                    nearest = hit.distance;
                    on = hit.collider.name;
                }
            }
            length = Mathf.Max(0f, nearest - 0.1f);
            return nearest >= 0f;
        }

        /// <summary>
        /// A zero length hides the column. The column is rebuilt only when it is missing or its
        /// length differs by more than 0.05 m. If the frame or the post's mesh is missing, the
        /// method returns before showing anything.
        /// </summary>
        private void SetLong(int i, float length)
        {
            if (length <= 0f)
            {
                Show(m_long[i], false);
                return;
            }
            if (m_long[i] == null || Mathf.Abs(m_longLength[i] - length) > 0.05f)
            {
                Transform frame = transform.Find("frame");
                MeshFilter filter = m_posts[i] ? m_posts[i].GetComponent<MeshFilter>() : null;
                MeshRenderer r = m_posts[i] ? m_posts[i].GetComponent<MeshRenderer>() : null;
                if (frame == null || filter == null || r == null)
                {
                    return;
                }
                if (m_long[i] != null)
                {
                    Destroy(m_long[i]);
                }
                Vector2 spot = ScaffoldPiece.PostSpots[i];
                // Built inactive and shown later by Show; its top sits at the spot and its
                // collider spans the full length.
                GameObject column = new GameObject("long_leg_" + i);
                column.SetActive(false);
                column.layer = frame.gameObject.layer;
                column.transform.SetParent(frame, false);
                column.transform.localPosition = new Vector3(spot.x, -length / 2f, spot.y);
                column.AddComponent<BoxCollider>().size = new Vector3(0.14f, length, 0.14f);
                // The column is split into pieces of at most 2 m. For example, 4.5 m gives
                // ceil(2.249) = 3 pieces of 2, 2 and 0.5 m, centred at 1.25, -0.75 and -2.0. The
                // 0.001 keeps an exact 4.0 m at two pieces rather than adding an empty third.
                int count = Mathf.CeilToInt((length / 2f) - 0.001f);
                for (int j = 0; j < count; j++)
                {
                    float piece = Mathf.Min(2f, length - (j * 2f));
                    GameObject p = new GameObject("piece_" + j) { layer = column.layer };
                    p.transform.SetParent(column.transform, false);
                    p.transform.localPosition = new Vector3(0f, (length / 2f) - (j * 2f) - (piece / 2f), 0f);
                    // The scale's x carries the piece length, and the 90° z rotation stands that
                    // axis upright.
                    p.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    p.transform.localScale = new Vector3(piece, 0.14f, 0.14f);
                    p.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer mr = p.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = r.sharedMaterial;
                }
                m_long[i] = column;
                m_longLength[i] = length;
                UpdateLod(frame);
            }
            Show(m_long[i], true);
        }

        /// <summary>
        /// Captures the original first LOD's renderers and height once, then leaves the group with
        /// a single level holding those renderers plus every long-leg renderer, including inactive
        /// ones.
        /// </summary>
        private void UpdateLod(Transform frame)
        {
            var group = frame.GetComponent<LODGroup>();
            if (group == null)
            {
                return;
            }
            if (m_lodBase == null)
            {
                LOD[] all = group.GetLODs();
                if (all.Length == 0)
                {
                    return;
                }
                m_lodBase = all[0].renderers;
                m_lodHeight = all[0].screenRelativeTransitionHeight;
            }
            var renderers = new List<Renderer>();
            foreach (Renderer r in m_lodBase)
            {
                if (r != null)
                {
                    renderers.Add(r);
                }
            }
            foreach (GameObject part in m_long)
            {
                if (part != null)
                {
                    renderers.AddRange(part.GetComponentsInChildren<Renderer>(true));
                }
            }
            group.SetLODs(new LOD[] { new LOD(m_lodHeight, renderers.ToArray()) });
            group.RecalculateBounds();
        }

        /// <summary>
        /// Null until the first UpdateLod; it holds the unmodified base renderers so repeated
        /// rebuilds don't accumulate old legs.
        /// </summary>
        private Renderer[] m_lodBase;
        private float m_lodHeight;
        /// <summary>
        /// Only the owner runs this. It stores the current count when it is a multiple of 3, so a
        /// frame on long legs keeps that count through Step's fallback after the frames beneath are
        /// gone.
        /// </summary>
        private void KeepStep()
        {
            if (!Live || !m_hasLong || !m_nview.IsOwner())
            {
                return;
            }
            int now = Step(new Dictionary<ScaffoldMark, int>());
            if (now % 3 == 0 && m_nview.GetZDO().GetInt(s_stepKey, 0) != now)
            {
                m_nview.GetZDO().Set(s_stepKey, now);
                Plugin.Debug("Scaffold at " + transform.position + ": leg frame, step " + now + " kept");
            }
        }

        /// <summary>
        /// Looks for a same-level neighbour within 3 m that has a smaller network id (UserID first,
        /// then ID) and a post spot within Beside of spot i; if one exists, this frame hides its
        /// post. Of two overlapping posts, only the frame with the lowest id keeps it. For guard
        /// posts, a neighbour with a frame on top is skipped. The recursion through GuardPostShown
        /// ends because each step moves to a strictly smaller id.
        /// </summary>
        private bool Yields(int i, bool guard)
        {
            Vector3 at = Spot(i);
            ZDOID me = m_nview.GetZDO().m_uid;
            foreach (var other in s_all.ToArray())
            {
                if (other == this || other == null || !other.Live)
                {
                    continue;
                }
                Vector3 l = other.Middle - Middle;
                if (Mathf.Abs(l.y) > Level || Mathf.Abs(l.x) > 3f || Mathf.Abs(l.z) > 3f)
                {
                    continue;
                }
                ZDOID he = other.m_nview.GetZDO().m_uid;
                if (he.UserID > me.UserID || (he.UserID == me.UserID && he.ID >= me.ID))
                {
                    continue;
                }
                if (guard && other.HasFrameOnTop())
                {
                    continue;
                }
                for (int j = 0; j < ScaffoldPiece.PostSpots.Length; j++)
                {
                    Vector3 d = other.Spot(j) - at;
                    d.y = 0f;
                    // A guard post counts only where the neighbour shows its own guard post.
                    if (d.magnitude < Beside && (!guard || other.GuardPostShown(j)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The guard post at spot i, as Reshape shows it: a guard rail ending there shows (on a top
        /// frame with no frame a level up beside it, on a side with no frame beside it), no
        /// same-level neighbour takes the post over, and no frame a level up has a post there.
        /// </summary>
        private bool GuardPostShown(int i)
        {
            // Mirrors the guard-rail rules in Reshape, so both must change together.
            bool guard = !HasFrameOnTop() && !FrameBeside(2f, 0f, 2f) && !FrameBeside(0f, -2f, 2f) && !FrameBeside(0f, 2f, 2f);
            bool onA = guard && !FrameBeside(2f, 0f, 0f), onC = guard && !FrameBeside(0f, -2f, 0f), onF = guard && !FrameBeside(0f, 2f, 0f);
            // Spot 0 ends the side and front rails, spot 1 ends the side and back rails, spot 2
            // ends only the back rail and spot 3 ends only the front rail.
            bool[] guardBySpot = { onA || onF, onC || onA, onC, onF };
            return guardBySpot[i] && !Yields(i, true) && !PostAbove(i);
        }

        /// <summary>
        /// Only frames in the top level, where no frame sits on top, can carry guard rails. On a
        /// ship, transforms are synced first so the casts see the current collider positions.
        /// </summary>
        private void Reshape()
        {
            if (!Live)
            {
                return;
            }
            bool top = !HasFrameOnTop();
            if (GetComponentInParent<Ship>() != null)
            {
                Physics.SyncTransforms();
            }
            int step = Step(new Dictionary<ScaffoldMark, int>());
            // Long legs are tried only on every third level.
            bool longStep = step % 3 == 0;
            bool[] on = new bool[m_posts.Length];
            bool[] has = new bool[m_posts.Length];
            float[] below = new float[m_posts.Length];
            string legs = "";
            for (int i = 0; i < m_posts.Length; i++)
            {
                on[i] = StandsOnSomething(i, out string footing);
                has[i] = on[i];
                // Below keeps zero for spots that didn't try a long leg; a hit with zero length
                // marks the spot as held but builds no column.
                if (!on[i] && longStep && LongLeg(i, out below[i], out string hit))
                {
                    has[i] = true;
                    legs += " " + i + " long " + below[i].ToString("0.00") + " m to " + hit;
                }
                else
                {
                    legs += " " + i + (on[i] ? " on " + footing : " over nothing");
                }
            }
            // Index 0 is +x ("deck side"), 1 is -z ("back"), 2 is +z ("front"), matching sideNames
            // below.
            bool[] side = { FrameBeside(2f, 0f, 0f), FrameBeside(0f, -2f, 0f), FrameBeside(0f, 2f, 0f) };
            // Frames a level up or down are checked at the same three side offsets.
            bool[] above = { FrameBeside(2f, 0f, 2f), FrameBeside(0f, -2f, 2f), FrameBeside(0f, 2f, 2f) };
            bool[] beneath = { FrameBeside(2f, 0f, -2f), FrameBeside(0f, -2f, -2f), FrameBeside(0f, 2f, -2f) };
            // A rail shows only when no frame sits beside it at the same level or a level down and
            // both of its end spots have a leg.
            Show(m_railSide, !side[0] && !beneath[0] && has[0] && has[1]);
            Show(m_railBack, !side[1] && !beneath[1] && has[1] && has[2]);
            Show(m_railFront, !side[2] && !beneath[2] && has[3] && has[0]);
            // Guard rails need the top level and no frame a level up on any of the three sides;
            // each rail then shows where that side has no same-level frame.
            bool guard = top && !above[0] && !above[1] && !above[2];
            bool onA = guard && !side[0];
            bool onC = guard && !side[1];
            bool onF = guard && !side[2];
            Show(m_guardSide, onA);
            Show(m_guardBack, onC);
            Show(m_guardFront, onF);
            bool[] guardBySpot = { onA || onF, onC || onA, onC, onF };
            string removed = "";
            bool haveLong = false;
            for (int i = 0; i < m_posts.Length; i++)
            {
                // A post shows when its spot has a footing or long leg and no lower-id neighbour
                // owns that spot.
                bool show = has[i] && !Yields(i, false);
                bool guardShow = top && guardBySpot[i] && !Yields(i, true) && !PostAbove(i);
                Show(m_posts[i], show);
                Show(m_guardPosts[i], guardShow);
                // A long leg is built only under a shown post without a short footing; every other
                // spot gets zero and hides its column.
                bool longLeg = show && !on[i];
                SetLong(i, longLeg ? below[i] : 0f);
                haveLong |= longLeg;
                if (!show)
                {
                    removed += " post " + i;
                }
                // Guard posts are logged as hidden only on top frames.
                if (top && !guardShow)
                {
                    removed += " guard post " + i;
                }
            }
            string[] sideNames = { "deck side", "back", "front" };
            string extra = "";
            for (int i = 0; i < 3; i++)
            {
                if (side[i])
                {
                    extra += ", frame at the " + sideNames[i];
                }
                if (above[i])
                {
                    extra += ", frame a level up at the " + sideNames[i];
                }
                if (beneath[i])
                {
                    extra += ", frame a level down at the " + sideNames[i];
                }
            }
            Plugin.Debug("Scaffold at " + transform.position + " (middle " + Middle + ", turned " + transform.eulerAngles.y.ToString("0.0") + "): " + (top ? "top" : "frame on top") + (guard ? ", guard rail" : "") + extra + ", step " + step + (removed.Length > 0 ? ", hidden:" + removed : "") + "; legs:" + legs);
            m_hasLong = haveLong;
            // KeepStep runs 2 s later, and repeated reshapes push it back.
            if (haveLong)
            {
                CancelInvoke("KeepStep");
                Invoke("KeepStep", 2f);
            }
            // Neighbours above base their own counts on this one, so a change reaches them.
            if (step != m_step)
            {
                m_step = step;
                ReshapeNear(this, false);
            }
        }

        /// <summary>
        /// Skips null parts and only calls SetActive when the state actually changes.
        /// </summary>
        private static void Show(GameObject part, bool on)
        {
            if (part != null && part.activeSelf != on)
            {
                part.SetActive(on);
            }
        }

        /// <summary>
        /// Runs after any piece is destroyed. Frames within 5 m horizontally and from 1 m below to
        /// 6 m above it in world axes schedule a footing check. Cancelling first merges several
        /// nearby destructions into one check.
        /// </summary>
        internal static void PieceGone(WearNTear gone)
        {
            if (gone == null || s_all.Count == 0)
            {
                return;
            }
            Vector3 at = gone.transform.position;
            int near = 0;
            foreach (var mark in s_all.ToArray())
            {
                if (mark == null || mark.gameObject == gone.gameObject || mark.m_falling || !mark.Live)
                {
                    continue;
                }
                Vector3 l = mark.Middle - at;
                if (Mathf.Abs(l.x) > 5f || Mathf.Abs(l.z) > 5f || l.y < -1f || l.y > 6f)
                {
                    continue;
                }
                mark.CancelInvoke("CheckFeet");
                mark.Invoke("CheckFeet", CheckDelay);
                near++;
            }
            if (near > 0)
            {
                Plugin.Debug("Scaffold: " + gone.name + " destroyed at " + at + "; " + near + " frame(s) near look under their feet");
            }
        }

        /// <summary>
        /// Runs after any piece wakes. A new scaffold frame is skipped because its own Start
        /// reshapes the area. Nearby frames, within the same box PieceGone uses, schedule a
        /// deferred Reshape.
        /// </summary>
        internal static void PieceCame(WearNTear came)
        {
            if (s_all.Count == 0 || came == null || came.m_nview == null || !came.m_nview.IsValid() || came.GetComponent<ScaffoldMark>() != null)
            {
                return;
            }
            Vector3 at = came.transform.position;
            foreach (var mark in s_all.ToArray())
            {
                if (mark == null || mark.m_falling || !mark.Live)
                {
                    continue;
                }
                Vector3 l = mark.Middle - at;
                if (Mathf.Abs(l.x) > 5f || Mathf.Abs(l.z) > 5f || l.y < -1f || l.y > 6f)
                {
                    continue;
                }
                mark.CancelInvoke("Reshape");
                mark.Invoke("Reshape", CheckDelay);
            }
        }

        /// <summary>
        /// Tries three supports in order. First, any foreign collider overlapping a flat box under
        /// the frame's body, from 0.25 m below to 0.1 m above the origin, counts, other frames
        /// included. Next, any short footing. Last, any shown long leg that still reaches
        /// something. The first success reshapes the frame. With none, the frame is marked as
        /// falling and removed.
        /// </summary>
        private void CheckFeet()
        {
            var nt = GetComponent<WearNTear>();
            if (m_falling || !Live || nt == null)
            {
                return;
            }
            int n = Physics.OverlapBoxNonAlloc(transform.TransformPoint(ScaffoldPiece.Origin + new Vector3(0f, -0.075f, 0f)), new Vector3(0.95f, 0.175f, 0.95f), s_hits, transform.rotation, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = s_hits[i];
                if (c == null || c.transform.IsChildOf(transform))
                {
                    continue;
                }
                Plugin.Debug("Scaffold at " + transform.position + " stands on " + c.name + " (layer " + LayerMask.LayerToName(c.gameObject.layer) + ")");
                Reshape();
                return;
            }
            for (int i = 0; i < m_posts.Length; i++)
            {
                string on;
                if (StandsOnSomething(i, out on))
                {
                    Plugin.Debug("Scaffold at " + transform.position + " stands on " + on + " (leg " + i + ")");
                    Reshape();
                    return;
                }
            }
            for (int i = 0; i < m_posts.Length; i++)
            {
                float length;
                string on;
                if (m_long[i] != null && m_long[i].activeSelf && LongLeg(i, out length, out on))
                {
                    Plugin.Debug("Scaffold at " + transform.position + " stands on its long legs (leg " + i + ", " + length.ToString("0.00") + " m to " + on + ")");
                    Reshape();
                    return;
                }
            }
            m_falling = true;
            Plugin.Debug("Scaffold at " + transform.position + ": nothing under its feet, falls");
            nt.Remove(false);
        }
    }

    /// <summary>
    /// Lets every piece destruction reach nearby scaffold frames.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class ScaffoldFall
    {
        private static void Postfix(WearNTear __instance)
        {
            ScaffoldMark.PieceGone(__instance);
        }
    }

    /// <summary>
    /// Lets every new piece reach nearby scaffold frames.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class ScaffoldLegs
    {
        private static void Postfix(WearNTear __instance)
        {
            ScaffoldMark.PieceCame(__instance);
        }
    }
}
