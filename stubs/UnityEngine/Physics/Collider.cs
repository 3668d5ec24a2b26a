// Stand-in for Unity (UnityEngine): Collider, the base of every collision shape, and its world-space geometry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal enum Shape { None, Box, Sphere, Capsule, Mesh }

        bool m_Enabled = true;
        bool m_IsTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        /// <summary>The Rigidbody on this GameObject or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // Set on the first attach; a clone made by Instantiate keeps the copied settings instead of refitting.
        bool m_Fitted;

        /// <summary>Added next to a MeshFilter with a mesh, a collider fits itself to that mesh once, as in Unity.</summary>
        internal override void OnAttachedInternal()
        {
            base.OnAttachedInternal();
            if (m_Fitted) return;
            m_Fitted = true;
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) FitToMesh(mf.sharedMesh);
        }

        internal virtual void FitToMesh(Mesh mesh) { }

        // ---- world-space geometry, read live from the transform by Prepare() ----
        internal Shape kind;
        internal Vector3 wmin, wmax;       // world AABB
        internal Vector3 wc;               // box / sphere centre
        internal Vector3 ax, ay, az, wh;   // box axes (unit) and half extents
        internal Vector3 p0, p1;           // capsule segment
        internal float wr;                 // sphere / capsule radius

        internal virtual void Prepare() { UpdateWorldMatrix(); m_ShapeVersion = -1; kind = Shape.None; wmin = wmax = m_WorldMatrix.GetPosition(); }

        /// <summary>Enabled, on an active GameObject, in the mask and allowed by the trigger rule.</summary>
        internal bool QueryableInternal(int layerMask, bool hitTriggers)
        {
            if (!m_Enabled) return false;
            GameObject go = gameObject;
            if (!go.activeInHierarchy) return false;
            if ((layerMask & (1 << go.layer)) == 0) return false;
            return hitTriggers || !m_IsTrigger;
        }

        // ---- the transform's world matrix, cached while nothing up the parent chain moves ----
        Transform[] m_Chain = new Transform[0];
        Vector3[] m_ChainPos = new Vector3[0], m_ChainScale = new Vector3[0];
        Quaternion[] m_ChainRot = new Quaternion[0];
        int m_ChainLen = -1;
        internal Matrix4x4 m_WorldMatrix;
        internal int m_WorldVersion;

        /// <summary>Brings m_WorldMatrix up to date: the parent chain's local poses are compared with the cached ones.</summary>
        internal void UpdateWorldMatrix()
        {
            Transform t = transform;
            int i = 0;
            bool same = m_ChainLen >= 0;
            for (Transform p = t; (object)p != null; p = p.parent, i++)
            {
                if (!same) continue;
                if (i >= m_ChainLen || !ReferenceEquals(m_Chain[i], p) || !p.localPosition.Equals(m_ChainPos[i])
                    || !p.localRotation.Equals(m_ChainRot[i]) || !p.localScale.Equals(m_ChainScale[i])) same = false;
            }
            if (same && i == m_ChainLen) return;
            if (m_Chain.Length < i)
            {
                m_Chain = new Transform[i];
                m_ChainPos = new Vector3[i]; m_ChainScale = new Vector3[i]; m_ChainRot = new Quaternion[i];
            }
            i = 0;
            for (Transform p = t; (object)p != null; p = p.parent, i++)
            {
                m_Chain[i] = p;
                m_ChainPos[i] = p.localPosition; m_ChainRot[i] = p.localRotation; m_ChainScale[i] = p.localScale;
            }
            m_ChainLen = i;
            m_WorldMatrix = t.localToWorldMatrix;
            m_WorldVersion++;
        }

        /// <summary>World axis of a local axis (unit) and the scale along it, from the world matrix.</summary>
        void Axis(int i, out Vector3 dir, out float scale)
        {
            Matrix4x4 m = m_WorldMatrix;
            Vector3 c = i == 0 ? new Vector3(m.m00, m.m10, m.m20) : i == 1 ? new Vector3(m.m01, m.m11, m.m21) : new Vector3(m.m02, m.m12, m.m22);
            scale = c.magnitude;
            dir = scale > 1e-12f ? c / scale : Vector3.zero;
        }

        void Axes(out Vector3 x, out Vector3 y, out Vector3 z, out Vector3 scale)
        {
            Axis(0, out x, out float sx); Axis(1, out y, out float sy); Axis(2, out z, out float sz);
            scale = new Vector3(sx, sy, sz);
            // A zero-scaled axis still needs a direction.
            if (x == Vector3.zero) x = Geo.SafeNormal(Geo.Cross(y, z), Vector3.right);
            if (y == Vector3.zero) y = Geo.SafeNormal(Geo.Cross(z, x), Vector3.up);
            if (z == Vector3.zero) z = Geo.SafeNormal(Geo.Cross(x, y), Vector3.forward);
        }

        // The shape is recomputed only when the world matrix or the shape's own settings changed.
        int m_ShapeVersion = -1;
        Vector4 m_ShapeKey;
        Vector3 m_ShapeCenter;

        bool ShapeCurrent(Shape k, Vector3 localCenter, Vector4 key)
        {
            UpdateWorldMatrix();
            if (m_ShapeVersion == m_WorldVersion && kind == k && m_ShapeCenter.Equals(localCenter) && m_ShapeKey.Equals(key)) return true;
            m_ShapeVersion = m_WorldVersion; m_ShapeCenter = localCenter; m_ShapeKey = key;
            return false;
        }

        internal void SetBox(Vector3 localCenter, Vector3 localSize)
        {
            if (ShapeCurrent(Shape.Box, localCenter, new Vector4(localSize.x, localSize.y, localSize.z, 0f))) return;
            Axes(out ax, out ay, out az, out Vector3 s);
            kind = Shape.Box;
            wc = m_WorldMatrix.MultiplyPoint3x4(localCenter);
            wh = new Vector3(Math.Abs(s.x * localSize.x), Math.Abs(s.y * localSize.y), Math.Abs(s.z * localSize.z)) * 0.5f;
            Vector3 ext = Geo.Abs(ax) * wh.x + Geo.Abs(ay) * wh.y + Geo.Abs(az) * wh.z;
            wmin = wc - ext; wmax = wc + ext;
        }

        internal void SetSphere(Vector3 localCenter, float radius)
        {
            if (ShapeCurrent(Shape.Sphere, localCenter, new Vector4(radius, 0f, 0f, 0f))) return;
            Axes(out _, out _, out _, out Vector3 s);
            kind = Shape.Sphere;
            wc = m_WorldMatrix.MultiplyPoint3x4(localCenter);
            wr = Math.Abs(radius) * Math.Max(s.x, Math.Max(s.y, s.z));
            Vector3 e = new Vector3(wr, wr, wr);
            wmin = wc - e; wmax = wc + e;
        }

        /// <summary>Capsule along local axis dir (0 x, 1 y, 2 z); upright forces the world up axis (CharacterController).</summary>
        internal void SetCapsule(Vector3 localCenter, float radius, float height, int dir, bool upright)
        {
            if (ShapeCurrent(Shape.Capsule, localCenter, new Vector4(radius, height, dir, upright ? 1f : 0f))) return;
            Axes(out Vector3 x, out Vector3 y, out Vector3 z, out Vector3 s);
            float sa = s[dir], sr = Math.Max(s[(dir + 1) % 3], s[(dir + 2) % 3]);
            kind = Shape.Capsule;
            wr = Math.Abs(radius) * sr;
            float half = Math.Max(Math.Abs(height) * sa * 0.5f, wr);
            Vector3 axis = upright ? Vector3.up : dir == 0 ? x : dir == 1 ? y : z;
            wc = m_WorldMatrix.MultiplyPoint3x4(localCenter);
            p0 = wc - axis * (half - wr);
            p1 = wc + axis * (half - wr);
            Vector3 e = new Vector3(wr, wr, wr);
            wmin = Geo.Min(p0, p1) - e; wmax = Geo.Max(p0, p1) + e;
        }

        Vector3 ToLocal(Vector3 v) => new Vector3(Geo.Dot(v, ax), Geo.Dot(v, ay), Geo.Dot(v, az));
        Vector3 FromLocal(Vector3 v) => wc + ax * v.x + ay * v.y + az * v.z;

        // ---- queries (world space; d is a unit direction) ----

        /// <summary>Ray query; from inside a solid shape nothing is hit, as in Unity.</summary>
        internal virtual bool RaycastInternal(Vector3 o, Vector3 d, float maxDist, out RaycastHit hit)
        {
            hit = default;
            float t;
            Vector3 n;
            switch (kind)
            {
                case Shape.Box:
                {
                    Vector3 lo = ToLocal(o - wc), ld = ToLocal(d);
                    if (!Geo.RayAabbLocal(lo, ld, wh, out float te, out _, out int axis, out float sign)) return false;
                    if (te < 0f) return false;
                    t = te;
                    n = (axis == 0 ? ax : axis == 1 ? ay : az) * sign;
                    break;
                }
                case Shape.Sphere:
                    t = Geo.RaySphere(o, d, wc, wr);
                    if (t < 0f) return false;
                    n = Geo.SafeNormal(o + d * t - wc, -d);
                    break;
                case Shape.Capsule:
                {
                    t = Geo.RayCapsule(o, d, p0, p1, wr);
                    if (t < 0f) return false;
                    Vector3 pt = o + d * t;
                    n = Geo.SafeNormal(pt - Geo.ClosestOnSegment(pt, p0, p1, out _), -d);
                    break;
                }
                default: return false;
            }
            if (t > maxDist) return false;
            hit.m_Point = o + d * t;
            hit.m_Normal = n;
            hit.m_Distance = t;
            hit.m_Collider = this;
            return true;
        }

        /// <summary>Sphere sweep: 0 no hit, 1 hit at t, 2 the sphere overlaps the shape at the start.</summary>
        internal virtual int SphereCastInternal(Vector3 o, Vector3 d, float r, float maxDist, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = Vector3.zero; normal = -d;
            if (kind == Shape.None) return 0;
            if (SegmentDistance(o, o, r, out _, out _, out _) < r) return 2;
            switch (kind)
            {
                case Shape.Box:
                {
                    Vector3 lo = ToLocal(o - wc), ld = ToLocal(d);
                    Vector3 hr = wh + new Vector3(r, r, r);
                    if (!Geo.RayAabbLocal(lo, ld, hr, out float te, out _, out int axis, out _)) return 0;
                    if (te > maxDist) return 0;
                    float best = -1f;
                    if (te >= 0f)
                    {
                        Vector3 q = lo + ld * te;
                        bool face = true;
                        for (int i = 0; i < 3; i++)
                            if (i != axis && Math.Abs(q[i]) > wh[i]) face = false;
                        if (face) best = te;
                    }
                    if (best < 0f)
                    {
                        // Edge and corner regions of the rounded box: the twelve edges as capsules.
                        for (int i = 0; i < 3; i++)
                        {
                            int j = (i + 1) % 3, k = (i + 2) % 3;
                            for (int sj = -1; sj <= 1; sj += 2)
                                for (int sk = -1; sk <= 1; sk += 2)
                                {
                                    Vector3 a = Vector3.zero, b = Vector3.zero;
                                    a[i] = -wh[i]; b[i] = wh[i];
                                    a[j] = b[j] = sj * wh[j];
                                    a[k] = b[k] = sk * wh[k];
                                    float te2 = Geo.RayCapsule(lo, ld, a, b, r);
                                    if (te2 >= 0f && (best < 0f || te2 < best)) best = te2;
                                }
                        }
                    }
                    if (best < 0f || best > maxDist) return 0;
                    t = best;
                    break;
                }
                case Shape.Sphere:
                    t = Geo.RaySphere(o, d, wc, wr + r);
                    break;
                case Shape.Capsule:
                    t = Geo.RayCapsule(o, d, p0, p1, wr + r);
                    break;
                default: return 0;
            }
            if (t < 0f || t > maxDist) return 0;
            Vector3 c = o + d * t;
            SegmentDistance(c, c, r, out point, out _, out normal);
            return 1;
        }

        /// <summary>
        /// Signed distance from segment ab to the shape (negative when the segment is inside a solid),
        /// the closest points, and the unit normal pointing from the shape to the segment.
        /// Parts farther than `within` may be skipped (then float.MaxValue may come back).
        /// </summary>
        internal virtual float SegmentDistance(Vector3 a, Vector3 b, float within, out Vector3 onShape, out Vector3 onSeg, out Vector3 normal)
        {
            onShape = onSeg = a; normal = Vector3.up;
            switch (kind)
            {
                case Shape.Box:
                {
                    Vector3 ab = b - a;
                    if (ab.sqrMagnitude < 1e-12f) { onSeg = a; return BoxSd(a, out onShape, out normal); }
                    // Signed distance to a convex box is convex along the segment: golden-section search.
                    const float g = 0.618034f;
                    float lo = 0f, hi = 1f;
                    float x1 = hi - g, x2 = g;
                    float f1 = BoxSd(a + ab * x1, out _, out _), f2 = BoxSd(a + ab * x2, out _, out _);
                    for (int it = 0; it < 24; it++)
                    {
                        if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = BoxSd(a + ab * x1, out _, out _); }
                        else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = BoxSd(a + ab * x2, out _, out _); }
                    }
                    float s = (lo + hi) * 0.5f;
                    float best = BoxSd(a + ab * s, out onShape, out normal);
                    float fa = BoxSd(a, out Vector3 sa, out Vector3 na);
                    if (fa < best) { best = fa; s = 0f; onShape = sa; normal = na; }
                    float fb = BoxSd(b, out Vector3 sb, out Vector3 nb);
                    if (fb < best) { best = fb; s = 1f; onShape = sb; normal = nb; }
                    onSeg = a + ab * s;
                    return best;
                }
                case Shape.Sphere:
                {
                    onSeg = Geo.ClosestOnSegment(wc, a, b, out _);
                    Vector3 diff = onSeg - wc;
                    float dist = diff.magnitude;
                    normal = dist > 1e-7f ? diff / dist : Vector3.up;
                    onShape = wc + normal * wr;
                    return dist - wr;
                }
                case Shape.Capsule:
                {
                    Geo.ClosestSegSeg(a, b, p0, p1, out onSeg, out Vector3 onAxis);
                    Vector3 diff = onSeg - onAxis;
                    float dist = diff.magnitude;
                    normal = dist > 1e-7f ? diff / dist : Geo.Perp(p1 - p0);
                    onShape = onAxis + normal * wr;
                    return dist - wr;
                }
            }
            return float.MaxValue;
        }

        /// <summary>Signed distance from p to the box, the closest surface point and the outward normal.</summary>
        float BoxSd(Vector3 p, out Vector3 onShape, out Vector3 normal)
        {
            Vector3 q = ToLocal(p - wc);
            float dx = Math.Abs(q.x) - wh.x, dy = Math.Abs(q.y) - wh.y, dz = Math.Abs(q.z) - wh.z;
            if (dx > 0f || dy > 0f || dz > 0f)
            {
                Vector3 c = new Vector3(Math.Clamp(q.x, -wh.x, wh.x), Math.Clamp(q.y, -wh.y, wh.y), Math.Clamp(q.z, -wh.z, wh.z));
                onShape = FromLocal(c);
                Vector3 diff = p - onShape;
                float dist = diff.magnitude;
                normal = dist > 1e-9f ? diff / dist : ax;
                return dist;
            }
            // Inside: out through the nearest face.
            if (dx >= dy && dx >= dz) { normal = ax * (q.x >= 0f ? 1f : -1f); onShape = p - normal * dx; return dx; }
            if (dy >= dz) { normal = ay * (q.y >= 0f ? 1f : -1f); onShape = p - normal * dy; return dy; }
            normal = az * (q.z >= 0f ? 1f : -1f); onShape = p - normal * dz; return dz;
        }

        /// <summary>Does a face through the surface point p (a box edge touches two) slope no more than the limit?</summary>
        internal virtual bool WalkableFaceAt(Vector3 p, Vector3 n, float cosSlope)
        {
            if (kind != Shape.Box) return false;
            Vector3 q = ToLocal(p - wc);
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(q[i]) < wh[i] - 1e-4f) continue;
                Vector3 fn = (i == 0 ? ax : i == 1 ? ay : az) * (q[i] >= 0f ? 1f : -1f);
                if (fn.y >= cosSlope) return true;
            }
            return false;
        }

        /// <summary>Points on the shape's surface (and a few inside) a moving body sweeps along its path.</summary>
        internal virtual void SamplePoints(List<Vector3> into)
        {
            switch (kind)
            {
                case Shape.Box:
                    for (int i = -1; i <= 1; i++)
                        for (int j = -1; j <= 1; j++)
                            for (int k = -1; k <= 1; k++)
                                if (i != 0 || j != 0 || k != 0)
                                    into.Add(wc + ax * (i * wh.x) + ay * (j * wh.y) + az * (k * wh.z));
                    break;
                case Shape.Sphere:
                    AddBall(into, wc, wr);
                    break;
                case Shape.Capsule:
                    AddBall(into, p0, wr);
                    AddBall(into, p1, wr);
                    break;
            }
        }

        static void AddBall(List<Vector3> into, Vector3 c, float r)
        {
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    for (int k = -1; k <= 1; k++)
                        if (i != 0 || j != 0 || k != 0)
                            into.Add(c + new Vector3(i, j, k).normalized * r);
        }
    }
}
