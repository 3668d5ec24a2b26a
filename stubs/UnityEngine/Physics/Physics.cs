// Stand-in for Unity (UnityEngine): Physics (scene queries against the live colliders, ignore pairs, the fixed step).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);
        public static Vector3 gravity { get => s_Gravity; set => s_Gravity = value; }

        public static bool queriesHitTriggers { get; set; } = true;
        public static float sleepThreshold { get; set; } = 0.005f;

        /// <summary>Queries read transforms live, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        // ---- ignored collider pairs ----
        sealed class PairComparer : IEqualityComparer<(Collider, Collider)>
        {
            public bool Equals((Collider, Collider) x, (Collider, Collider) y) => ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2);
            public int GetHashCode((Collider, Collider) p) => RuntimeHelpers.GetHashCode(p.Item1) * 31 + RuntimeHelpers.GetHashCode(p.Item2);
        }

        static readonly HashSet<(Collider, Collider)> s_Ignored = new HashSet<(Collider, Collider)>(new PairComparer());

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) { s_Ignored.Add((collider1, collider2)); s_Ignored.Add((collider2, collider1)); }
            else { s_Ignored.Remove((collider1, collider2)); s_Ignored.Remove((collider2, collider1)); }
        }

        internal static bool IsIgnoredInternal(Collider a, Collider b) => s_Ignored.Count > 0 && s_Ignored.Contains((a, b));

        internal static bool HitTriggers(QueryTriggerInteraction q)
            => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        /// <summary>The Core loop calls this after each FixedUpdate step.</summary>
        internal static void StepInternal(float dt) => Rigidbody.StepAllInternal(dt);

        /// <summary>One hit per collider met, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<RaycastHit>();
            RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, list, int.MaxValue);
            return list.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || results.Length == 0) return 0;
            var list = new List<RaycastHit>();
            RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, list, results.Length);
            for (int i = 0; i < list.Count; i++) results[i] = list[i];
            return list.Count;
        }

        static void RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q,
            List<RaycastHit> into, int cap)
        {
            if (!Direction(direction, out Vector3 d) || maxDistance < 0f) return;
            bool trig = HitTriggers(q);
            // Each query walks the live colliders and reads their current transforms, so a move
            // made since the last step is seen at once; Unity, with automatic transform sync off
            // as by default, sees such moves only after SyncTransforms or the next simulation
            // step.
            foreach (Collider c in Object.LiveComponents<Collider>())
            {
                if (into.Count >= cap) return;
                if (!c.QueryableInternal(layerMask, trig)) continue;
                c.Prepare();
                if (!Geo.RayHitsAabb(origin, d, maxDistance, c.wmin, c.wmax)) continue;
                if (c.RaycastInternal(origin, d, maxDistance, out RaycastHit h)) into.Add(h);
            }
        }

        static bool Direction(Vector3 v, out Vector3 d)
        {
            float m = v.magnitude;
            d = m > 1e-12f ? v / m : Vector3.zero;
            return m > 1e-12f && !float.IsNaN(m);
        }

        /// <summary>
        /// Every collider the swept sphere meets; one the sphere overlaps at the start comes back with
        /// distance 0, point zero and the normal opposite the sweep, as in Unity.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<RaycastHit>();
            SphereAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, list, true);
            return list.ToArray();
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        static void SphereAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q,
            List<RaycastHit> into, bool withOverlaps)
        {
            if (!Direction(direction, out Vector3 d) || maxDistance < 0f) return;
            radius = Math.Max(0f, radius);
            bool trig = HitTriggers(q);
            Vector3 e = new Vector3(radius, radius, radius);
            foreach (Collider c in Object.LiveComponents<Collider>())
            {
                if (!c.QueryableInternal(layerMask, trig)) continue;
                c.Prepare();
                if (!Geo.RayHitsAabb(origin, d, maxDistance, c.wmin - e, c.wmax + e)) continue;
                int r = c.SphereCastInternal(origin, d, radius, maxDistance, out float t, out Vector3 point, out Vector3 normal);
                if (r == 0 || (r == 2 && !withOverlaps)) continue;
                var h = new RaycastHit { m_Collider = c };
                if (r == 2) { h.m_Distance = 0f; h.m_Point = Vector3.zero; h.m_Normal = -d; }
                else { h.m_Distance = t; h.m_Point = point; h.m_Normal = normal; }
                into.Add(h);
            }
        }

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, list, int.MaxValue);
            return list.ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>(1);
            Overlap(start, end, radius, layerMask, queryTriggerInteraction, list, 1);
            return list.Count > 0;
        }

        /// <summary>Colliders within radius of segment ab (a sphere when a == b).</summary>
        static void Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q, List<Collider> into, int cap)
        {
            radius = Math.Max(0f, radius);
            bool trig = HitTriggers(q);
            Vector3 e = new Vector3(radius, radius, radius);
            Vector3 mn = Geo.Min(a, b) - e, mx = Geo.Max(a, b) + e;
            foreach (Collider c in Object.LiveComponents<Collider>())
            {
                if (into.Count >= cap) return;
                if (!c.QueryableInternal(layerMask, trig)) continue;
                c.Prepare();
                if (!Geo.AabbOverlap(mn, mx, c.wmin, c.wmax)) continue;
                if (c.SegmentDistance(a, b, radius, out _, out _, out _) <= radius) into.Add(c);
            }
        }
    }
}
