// Stand-in for Unity (UnityEngine): Mesh as data (vertices, submeshes, normals, bounds) and MeshFilter.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds bnds;
        IndexFormat idxFormat = IndexFormat.UInt16;

        public Mesh() { }

        public IndexFormat indexFormat { get => idxFormat; set => idxFormat = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                var v = value ?? new Vector3[0];
                if (v.Length > 65535 && idxFormat == IndexFormat.UInt16)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65000 vertices.");
                    return;
                }
                bool first = verts.Length == 0;
                if (v.Length != verts.Length)
                {
                    // The other channels are resized with the vertex array, as in Unity.
                    Resize(ref norms, v.Length); Resize(ref tans, v.Length);
                    Resize(ref uv0, v.Length); Resize(ref uv1, v.Length); Resize(ref cols, v.Length);
                }
                verts = (Vector3[])v.Clone();
                // Unity recalculates the bounds here only when the mesh had no vertices before.
                if (first) RecalculateBounds();
            }
        }

        static void Resize<T>(ref T[] a, int n) { if (a.Length != 0) Array.Resize(ref a, n); }

        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Channel(value, "normals") ?? norms; }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Channel(value, "uv") ?? uv0; }
        public Vector2[] uv2 { get => (Vector2[])uv1.Clone(); set => uv1 = Channel(value, "uv2") ?? uv1; }

        // A copy of a new channel, or null (channel kept) when its length does not match the vertices.
        T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != verts.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])value.Clone();
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                while (subs.Count < value) subs.Add(new int[0]);
                if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                var t = value ?? new int[0];
                if (!CheckIndices(t)) return;
                subs.Clear();
                subs.Add((int[])t.Clone());
                RecalculateBounds();
            }
        }

        bool CheckIndices(IList<int> t)
        {
            if (t.Count % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            for (int i = 0; i < t.Count; i++)
                if (t[i] < 0 || t[i] >= verts.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                                   + t.Count + ", VertexCount: " + verts.Length);
                    return false;
                }
            return true;
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTrianglesImpl(triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTrianglesImpl(triangles, submesh, calculateBounds);

        void SetTrianglesImpl(IList<int> t, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            t = t ?? new int[0];
            if (!CheckIndices(t)) return;
            var a = new int[t.Count]; t.CopyTo(a, 0);
            subs[submesh] = a;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs)
        {
            // Channels 2 to 7 pass the range check but are dropped silently here. Unity stores
            // them in the third to eighth UV sets.
            if (channel == 0) uv = uvs;
            else if (channel == 1) uv2 = uvs;
            else if (channel < 0 || channel > 7) Debug.LogError("The uv index is invalid. Must be in the range 0 to 7.");
        }

        public Bounds bounds { get => bnds; set => bnds = value; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bnds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var p in verts) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            bnds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    // Unity's winding is clockwise seen from the front, so the face normal is (b-a)x(c-a).
                    Vector3 fn = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    fn = fn.normalized;
                    n[a] += fn; n[b] += fn; n[c] += fn;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateTangents()
        {
            // Tangents are only used for normal mapping, which nothing here draws: they are derived
            // from the normals so the channel is filled and consistent.
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++)
            {
                // Unity derives tangents from the normals and the first UV set. Here the UVs are
                // never read, and every tangent's w is -1.
                Vector3 nn = i < norms.Length ? norms[i] : Vector3.up;
                Vector3 tt = Vector3.Cross(nn, Mathf.Abs(nn.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(tt.x, tt.y, tt.z, -1f);
            }
            tans = t;
        }

        /// <summary>
        /// In Unity this only hints that the buffers will be updated often, so the empty body
        /// leaves the mesh data as Unity would.
        /// </summary>
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;

        public Mesh sharedMesh { get => shared; set => shared = value; }
    }
}
