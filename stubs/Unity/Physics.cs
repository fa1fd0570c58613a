// Stand-in for Unity's physics queries (UnityEngine): every live collider is an oriented box (a mesh
// collider uses its mesh's bounds), and rays, spheres, boxes and casts are answered from those boxes
// by plain geometry. Nothing moves on its own.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal override void OnAdded() => all.Add(this);
        internal override void OnDestroyed() => all.Remove(this);

        /// <summary>The box in the collider's own space.</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        internal bool Live(int mask, QueryTriggerInteraction q) =>
            this && enabled && gameObject.activeInHierarchy && (mask & (1 << gameObject.layer)) != 0 && !(isTrigger && q == QueryTriggerInteraction.Ignore);

        public Vector3 ClosestPoint(Vector3 p)
        {
            Bounds b = LocalBox;
            Vector3 l = transform.InverseTransformPoint(p);
            return transform.TransformPoint(Vector3.Max(b.min, Vector3.Min(b.max, l)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh == null ? default : sharedMesh.bounds;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        /// <summary>
        /// This does nothing here, because every query reads the current transforms directly. In
        /// Unity the call applies pending transform changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Vector3> Corners(Bounds b)
        {
            for (int i = 0; i < 8; i++)
            {
                yield return new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
            }
        }

        static bool Ray(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            Bounds b = c.LocalBox;
            Vector3 o = c.transform.InverseTransformPoint(origin), d = c.transform.InverseTransformPoint(origin + dir) - o;
            // Because enter starts at zero, a ray whose origin lies inside a box hits it at the
            // origin with distance 0. Unity's Raycast does not report colliders that the ray
            // starts inside.
            float enter = 0, exit = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] || o[i] > b.max[i]) { return false; } continue; }
                float t0 = (b.min[i] - o[i]) / d[i], t1 = (b.max[i] - o[i]) / d[i];
                if (t0 > t1) { (t0, t1) = (t1, t0); }
                if (t0 > enter) { enter = t0; axis = i; }
                exit = MathF.Min(exit, t1);
                if (enter > exit) { return false; }
            }
            Vector3 world = origin + dir * enter;
            float dist = enter * dir.magnitude;
            if (dist > max) { return false; }
            Vector3 n = Vector3.zero;
            if (axis >= 0) { n[axis] = -MathF.Sign(d[axis]); }
            hit = new RaycastHit { point = world, distance = dist, collider = c, normal = axis >= 0 ? c.transform.TransformDirection(n).normalized : -1 * dir.normalized };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Collider.all.ToArray())
            {
                if (c.Live(layerMask, q) && Ray(c, origin, dir, maxDistance, out RaycastHit h)) { hits.Add(h); }
            }
            // Unity returns RaycastAll hits in no guaranteed order; this stub always sorts them by
            // distance.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        static int Fill<T>(IList<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) { results[i] = found[i]; }
            return n;
        }

        static bool SphereTouches(Collider c, Vector3 p, float r) => (c.ClosestPoint(p) - p).sqrMagnitude <= r * r;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Collider.all.FindAll(c => c.Live(layerMask, q) && SphereTouches(c, position, radius)).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, q), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, q).Length > 0;

        /// <summary>Spheres along the segment, a quarter radius apart.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int steps = Math.Max(1, (int)MathF.Ceiling((end - start).magnitude / (radius * 0.25f)));
            for (int i = 0; i <= steps; i++) { if (CheckSphere(Vector3.Lerp(start, end, i / (float)steps), radius, layerMask, q)) { return true; } }
            return false;
        }

        /// <summary>
        /// Separating-axis test of an oriented box moved along dir, up to max, against the
        /// collider's box: the distance at which the two first touch, or -1 when they never do.
        /// </summary>
        static float Sweep(Collider c, Vector3 center, Vector3 halfExtents, Quaternion orientation, Vector3 dir, float max)
        {
            var mine = new List<Vector3>();
            foreach (Vector3 p in Corners(new Bounds(Vector3.zero, halfExtents * 2))) { mine.Add(center + orientation * p); }
            var theirs = new List<Vector3>();
            foreach (Vector3 p in Corners(c.LocalBox)) { theirs.Add(c.transform.TransformPoint(p)); }
            Quaternion r = c.transform.rotation;
            Vector3[] axesA = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward }, axesB = { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            var axes = new List<Vector3>(axesA);
            axes.AddRange(axesB);
            foreach (Vector3 x in axesA) { foreach (Vector3 y in axesB) { Vector3 n = Vector3.Cross(x, y); if (n.sqrMagnitude > 1e-8f) { axes.Add(n.normalized); } } }
            float enter = 0f, exit = max;
            foreach (Vector3 axis in axes)
            {
                float amin = float.MaxValue, amax = float.MinValue, bmin = float.MaxValue, bmax = float.MinValue;
                foreach (Vector3 p in mine) { float d = Vector3.Dot(p, axis); amin = MathF.Min(amin, d); amax = MathF.Max(amax, d); }
                foreach (Vector3 p in theirs) { float d = Vector3.Dot(p, axis); bmin = MathF.Min(bmin, d); bmax = MathF.Max(bmax, d); }
                // On this axis the box overlaps while amin + v t <= bmax and amax + v t >= bmin.
                float v = Vector3.Dot(dir, axis);
                if (MathF.Abs(v) < 1e-9f) { if (amax < bmin || bmax < amin) { return -1f; } continue; }
                float t0 = (bmin - amax) / v, t1 = (bmax - amin) / v;
                enter = MathF.Max(enter, MathF.Min(t0, t1));
                exit = MathF.Min(exit, MathF.Max(t0, t1));
                if (enter > exit) { return -1f; }
            }
            return enter;
        }

        static bool BoxTouches(Collider c, Vector3 center, Vector3 halfExtents, Quaternion orientation) =>
            Sweep(c, center, halfExtents, orientation, Vector3.zero, 0f) >= 0f;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Collider.all.FindAll(c => c.Live(layerMask, q) && BoxTouches(c, center, halfExtents, orientation)).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, layerMask, q), results);

        /// <summary>Moves the box along the direction; each collider is hit where it is first touched.</summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Collider.all.ToArray())
            {
                float d = c.Live(layerMask, q) ? Sweep(c, center, halfExtents, orientation, dir, maxDistance) : -1f;
                // The normal is always opposite the sweep direction, and the point is the
                // collider's closest point to the moved box's centre. Unity reports the surface
                // normal and the contact point instead.
                if (d >= 0f) { hits.Add(new RaycastHit { point = c.ClosestPoint(center + dir * d), distance = d, collider = c, normal = -1 * dir }); }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return Fill(hits, results);
        }
    }
}
