// Stand-in for Unity (UnityEngine): MeshCollider, queries against the mesh's triangles placed by the transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;

        // The mesh is baked (vertices and triangles copied) on first use after sharedMesh is set.
        bool m_Baked;
        Vector3[] m_Local = new Vector3[0];
        int[] m_Tris = new int[0];

        // World-space copy, rebuilt when the transform's pose changes.
        Vector3[] m_World = new Vector3[0];
        Vector3[] m_TriMin = new Vector3[0], m_TriMax = new Vector3[0];
        bool m_WorldValid;
        int m_VersionKey;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            // Unity cooks the mesh as soon as sharedMesh is assigned, but this stub only clears
            // its flags here and copies the mesh at the next Prepare, so mesh edits made before
            // that are still included.
            set { m_Mesh = value; m_Baked = false; m_WorldValid = false; }
        }

        /// <summary>The collider takes the mesh.</summary>
        internal override void FitToMesh(Mesh mesh) { sharedMesh = mesh; }

        void Bake()
        {
            m_Baked = true;
            m_WorldValid = false;
            if (m_Mesh == null) { m_Local = new Vector3[0]; m_Tris = new int[0]; return; }
            m_Local = m_Mesh.vertices ?? new Vector3[0];
            int[] tris = m_Mesh.triangles ?? new int[0];
            var ok = new List<int>(tris.Length);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (a < 0 || b < 0 || c < 0 || a >= m_Local.Length || b >= m_Local.Length || c >= m_Local.Length) continue;
                ok.Add(a); ok.Add(b); ok.Add(c);
            }
            m_Tris = ok.ToArray();
        }

        internal override void Prepare()
        {
            if (!m_Baked) Bake();
            UpdateWorldMatrix();
            if (!m_WorldValid || m_VersionKey != m_WorldVersion)
            {
                m_VersionKey = m_WorldVersion; m_WorldValid = true;
                Matrix4x4 m = m_WorldMatrix;
                if (m_World.Length != m_Local.Length) m_World = new Vector3[m_Local.Length];
                for (int i = 0; i < m_Local.Length; i++) m_World[i] = m.MultiplyPoint3x4(m_Local[i]);
                int n = m_Tris.Length / 3;
                if (m_TriMin.Length != n) { m_TriMin = new Vector3[n]; m_TriMax = new Vector3[n]; }
                Vector3 mn = m.GetPosition(), mx = mn;
                for (int i = 0; i < n; i++)
                {
                    Vector3 a = m_World[m_Tris[3 * i]], b = m_World[m_Tris[3 * i + 1]], c = m_World[m_Tris[3 * i + 2]];
                    m_TriMin[i] = Geo.Min(a, Geo.Min(b, c));
                    m_TriMax[i] = Geo.Max(a, Geo.Max(b, c));
                    if (i == 0) { mn = m_TriMin[i]; mx = m_TriMax[i]; }
                    else { mn = Geo.Min(mn, m_TriMin[i]); mx = Geo.Max(mx, m_TriMax[i]); }
                }
                wmin = mn; wmax = mx;
            }
            kind = m_Tris.Length > 0 ? Shape.Mesh : Shape.None;
        }

        void Tri(int i, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = m_World[m_Tris[3 * i]]; b = m_World[m_Tris[3 * i + 1]]; c = m_World[m_Tris[3 * i + 2]];
        }

        /// <summary>Front faces only (Unity's queriesHitBackfaces is off by default).</summary>
        internal override bool RaycastInternal(Vector3 o, Vector3 d, float maxDist, out RaycastHit hit)
        {
            hit = default;
            if (kind != Shape.Mesh) return false;
            int n = m_Tris.Length / 3, best = -1;
            float bt = maxDist;
            for (int i = 0; i < n; i++)
            {
                if (!Geo.RayHitsAabb(o, d, bt, m_TriMin[i], m_TriMax[i])) continue;
                Tri(i, out Vector3 a, out Vector3 b, out Vector3 c);
                // Back faces are always culled here, whatever the physics settings, while Unity
                // reports them when Physics.queriesHitBackfaces is true.
                float t = Geo.RayTriangle(o, d, a, b, c, true);
                if (t >= 0f && t <= bt) { bt = t; best = i; }
            }
            if (best < 0) return false;
            Tri(best, out Vector3 ta, out Vector3 tb, out Vector3 tc);
            hit.m_Point = o + d * bt;
            hit.m_Normal = Geo.SafeNormal(Geo.Cross(tb - ta, tc - ta), -d);
            hit.m_Distance = bt;
            hit.m_Collider = this;
            return true;
        }

        internal override int SphereCastInternal(Vector3 o, Vector3 d, float r, float maxDist, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = Vector3.zero; normal = -d;
            if (kind != Shape.Mesh) return 0;
            if (SegmentDistance(o, o, r, out _, out _, out _) < r) return 2;
            // Clamp the sweep to the mesh's extent so the triangle boxes can be culled.
            float reach = (Geo.Max(Geo.Abs(wmin - o), Geo.Abs(wmax - o))).magnitude + r;
            float len = Math.Min(maxDist, reach);
            Vector3 e = new Vector3(r, r, r);
            Vector3 smin = Geo.Min(o, o + d * len) - e, smax = Geo.Max(o, o + d * len) + e;
            int n = m_Tris.Length / 3, best = -1;
            float bt = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (!Geo.AabbOverlap(smin, smax, m_TriMin[i], m_TriMax[i])) continue;
                Tri(i, out Vector3 a, out Vector3 b, out Vector3 c);
                float ti = Geo.SphereCastTriangle(o, d, r, a, b, c);
                if (ti >= 0f && ti < bt) { bt = ti; best = i; }
            }
            if (best < 0 || bt > maxDist) return 0;
            t = bt;
            Vector3 center = o + d * t;
            Tri(best, out Vector3 qa, out Vector3 qb, out Vector3 qc);
            point = Geo.ClosestOnTriangle(center, qa, qb, qc);
            normal = Geo.SafeNormal(center - point, -d);
            return 1;
        }

        internal override float SegmentDistance(Vector3 a, Vector3 b, float within, out Vector3 onShape, out Vector3 onSeg, out Vector3 normal)
        {
            onShape = onSeg = a; normal = Vector3.up;
            if (kind != Shape.Mesh) return float.MaxValue;
            Vector3 e = new Vector3(within, within, within);
            Vector3 smin = Geo.Min(a, b) - e, smax = Geo.Max(a, b) + e;
            if (!Geo.AabbOverlap(smin, smax, wmin, wmax)) return float.MaxValue;
            int n = m_Tris.Length / 3, best = -1;
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (!Geo.AabbOverlap(smin, smax, m_TriMin[i], m_TriMax[i])) continue;
                Tri(i, out Vector3 ta, out Vector3 tb, out Vector3 tc);
                float d = Geo.SegmentTriangleDistance(a, b, ta, tb, tc, out Vector3 s, out Vector3 q);
                if (d < bd) { bd = d; best = i; onSeg = s; onShape = q; }
            }
            if (best < 0) return float.MaxValue;
            if (bd > 1e-6f) normal = (onSeg - onShape) / bd;
            else
            {
                // The segment crosses the triangle: out along the face, on the side of the segment's middle.
                Tri(best, out Vector3 ta, out Vector3 tb, out Vector3 tc);
                Vector3 fn = Geo.SafeNormal(Geo.Cross(tb - ta, tc - ta), Vector3.up);
                normal = Geo.Dot((a + b) * 0.5f - ta, fn) < 0f ? -fn : fn;
            }
            return bd;
        }

        internal override bool WalkableFaceAt(Vector3 p, Vector3 n, float cosSlope)
        {
            if (kind != Shape.Mesh) return false;
            Vector3 e = new Vector3(1e-4f, 1e-4f, 1e-4f);
            Vector3 pmin = p - e, pmax = p + e;
            int count = m_Tris.Length / 3;
            for (int i = 0; i < count; i++)
            {
                if (!Geo.AabbOverlap(pmin, pmax, m_TriMin[i], m_TriMax[i])) continue;
                Tri(i, out Vector3 a, out Vector3 b, out Vector3 c);
                if ((Geo.ClosestOnTriangle(p, a, b, c) - p).sqrMagnitude > 1e-8f) continue;
                Vector3 fn = Geo.SafeNormal(Geo.Cross(b - a, c - a), Vector3.zero);
                if (Geo.Dot(fn, n) < 0f) fn = -fn;
                if (fn.y >= cosSlope) return true;
            }
            return false;
        }

        internal override void SamplePoints(List<Vector3> into)
        {
            if (kind != Shape.Mesh) return;
            int step = Math.Max(1, m_World.Length / 256);
            for (int i = 0; i < m_World.Length; i += step) into.Add(m_World[i]);
        }
    }
}
