// Stand-in for Unity (UnityEngine): geometry used by the physics queries (rays, spheres, capsules, triangles).
using System;

namespace UnityEngine
{
    internal static class Geo
    {
        internal const float Eps = 1e-6f;

        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        internal static Vector3 SafeNormal(Vector3 v, Vector3 fallback)
        {
            float m = v.magnitude;
            return m > 1e-7f ? v / m : fallback;
        }

        /// <summary>Any unit vector perpendicular to v.</summary>
        internal static Vector3 Perp(Vector3 v)
        {
            Vector3 p = Math.Abs(v.x) < 0.9f ? Cross(v, Vector3.right) : Cross(v, Vector3.up);
            return SafeNormal(p, Vector3.up);
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b, out float s)
        {
            Vector3 ab = b - a;
            float len2 = Dot(ab, ab);
            s = len2 > Eps * Eps ? Math.Clamp(Dot(p - a, ab) / len2, 0f, 1f) : 0f;
            return a + ab * s;
        }

        /// <summary>Closest points of segments p1q1 and p2q2 (Ericson, Real-Time Collision Detection 5.1.9).</summary>
        internal static void ClosestSegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
            float s, t;
            if (a <= Eps && e <= Eps) { c1 = p1; c2 = p2; return; }
            if (a <= Eps) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = Dot(d1, r);
                if (e <= Eps) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = Dot(d1, d2), denom = a * e - b * b;
                    s = denom > Eps * a * e ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>Closest point of triangle abc to p (Ericson 5.1.5).</summary>
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Dot(ab, ap), d2 = Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Dot(ab, bp), d4 = Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Dot(ab, cp), d6 = Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>Ray (unit d) against triangle; t >= 0 or -1. cullBack skips faces whose front (Cross(b-a, c-a)) looks along d.</summary>
        internal static float RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool cullBack)
        {
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Cross(d, e2);
            float det = Dot(e1, p);
            // det = -dot(d, Cross(e1, e2)): positive when the ray meets the front face.
            if (cullBack ? det < 1e-12f : Math.Abs(det) < 1e-12f) return -1f;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Dot(s, p) * inv;
            if (u < 0f || u > 1f) return -1f;
            Vector3 q = Cross(s, e1);
            float v = Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return -1f;
            float t = Dot(e2, q) * inv;
            return t >= 0f ? t : -1f;
        }

        /// <summary>Entry distance of a ray (unit d) into a sphere, or -1 (also when the origin is inside).</summary>
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 m = o - c;
            float b = Dot(m, d), cc = Dot(m, m) - r * r;
            if (cc <= 0f) return -1f;
            if (b > 0f) return -1f;
            float disc = b * b - cc;
            if (disc < 0f) return -1f;
            return Math.Max(0f, -b - (float)Math.Sqrt(disc));
        }

        /// <summary>Entry distance of a ray (unit d) into the capsule of segment pa-pb and radius r, or -1 (also from inside).</summary>
        internal static float RayCapsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r)
        {
            Vector3 ba = pb - pa, oa = o - pa;
            float baba = Dot(ba, ba);
            if (baba < Eps * Eps) return RaySphere(o, d, pa, r);
            {
                ClosestOnSegment(o, pa, pb, out float s0);
                if ((o - (pa + ba * s0)).sqrMagnitude <= r * r) return -1f;
            }
            float bard = Dot(ba, d), baoa = Dot(ba, oa), rdoa = Dot(d, oa), oaoa = Dot(oa, oa);
            float a = baba - bard * bard;
            float best = -1f;
            if (a > 1e-9f * baba)
            {
                float b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
                float h = b * b - a * c;
                if (h >= 0f)
                {
                    float t = (-b - (float)Math.Sqrt(h)) / a;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) return t;
                }
            }
            float t1 = RaySphere(o, d, pa, r), t2 = RaySphere(o, d, pb, r);
            if (t1 >= 0f) best = t1;
            if (t2 >= 0f && (best < 0f || t2 < best)) best = t2;
            return best;
        }

        /// <summary>Slab test of a ray against the box [-h, h] (local coordinates); entry and exit distances.</summary>
        internal static bool RayAabbLocal(Vector3 o, Vector3 d, Vector3 h, out float tEnter, out float tExit, out int axis, out float sign)
        {
            tEnter = float.NegativeInfinity; tExit = float.PositiveInfinity; axis = 0; sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], hi = h[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float inv = 1f / di;
                float t0 = (-hi - oi) * inv, t1 = (hi - oi) * inv;
                float sg = -1f;
                if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; sg = 1f; }
                if (t0 > tEnter) { tEnter = t0; axis = i; sign = sg; }
                if (t1 < tExit) tExit = t1;
                if (tEnter > tExit) return false;
            }
            return tExit >= 0f;
        }

        /// <summary>Ray against a world AABB, true when it meets it within maxDist.</summary>
        internal static bool RayHitsAabb(Vector3 o, Vector3 d, float maxDist, Vector3 mn, Vector3 mx)
        {
            float tmin = 0f, tmax = maxDist;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < mn[i] || oi > mx[i]) return false;
                    continue;
                }
                float inv = 1f / di;
                float t0 = (mn[i] - oi) * inv, t1 = (mx[i] - oi) * inv;
                if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; }
                if (t0 > tmin) tmin = t0;
                if (t1 < tmax) tmax = t1;
                if (tmin > tmax) return false;
            }
            return true;
        }

        internal static bool AabbOverlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
            => amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;

        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        internal static Vector3 Abs(Vector3 a) => new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));

        /// <summary>Does segment pq cross triangle abc (either side)? The crossing point when it does.</summary>
        internal static bool SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 at)
        {
            at = p;
            Vector3 d = q - p;
            float len = d.magnitude;
            if (len < Eps) return false;
            float t = RayTriangle(p, d / len, a, b, c, false);
            if (t < 0f || t > len) return false;
            at = p + d * (t / len);
            return true;
        }

        /// <summary>Distance between segment pq and triangle abc, with the closest points.</summary>
        internal static float SegmentTriangleDistance(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSeg, out Vector3 onTri)
        {
            if (SegmentTriangle(p, q, a, b, c, out Vector3 x)) { onSeg = onTri = x; return 0f; }
            float best = float.MaxValue; onSeg = p; onTri = a;
            Vector3 t0 = ClosestOnTriangle(p, a, b, c);
            float d = (p - t0).sqrMagnitude;
            if (d < best) { best = d; onSeg = p; onTri = t0; }
            Vector3 t1 = ClosestOnTriangle(q, a, b, c);
            d = (q - t1).sqrMagnitude;
            if (d < best) { best = d; onSeg = q; onTri = t1; }
            for (int e = 0; e < 3; e++)
            {
                Vector3 ea = e == 0 ? a : e == 1 ? b : c, eb = e == 0 ? b : e == 1 ? c : a;
                ClosestSegSeg(p, q, ea, eb, out Vector3 s1, out Vector3 s2);
                d = (s1 - s2).sqrMagnitude;
                if (d < best) { best = d; onSeg = s1; onTri = s2; }
            }
            return (float)Math.Sqrt(best);
        }

        /// <summary>Sphere (radius r) swept from o along unit d against triangle abc: first contact distance or -1.</summary>
        internal static float SphereCastTriangle(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Cross(b - a, c - a);
            float nl = n.magnitude;
            float best = -1f;
            if (nl > 1e-12f)
            {
                n /= nl;
                // Face region: the triangle pushed out by r towards the side the sphere comes from.
                Vector3 off = Dot(o - a, n) >= 0f ? n * r : n * -r;
                float t = RayTriangle(o, d, a + off, b + off, c + off, false);
                if (t >= 0f) best = t;
            }
            for (int e = 0; e < 3; e++)
            {
                Vector3 ea = e == 0 ? a : e == 1 ? b : c, eb = e == 0 ? b : e == 1 ? c : a;
                float t = RayCapsule(o, d, ea, eb, r);
                if (t >= 0f && (best < 0f || t < best)) best = t;
            }
            return best;
        }
    }
}
