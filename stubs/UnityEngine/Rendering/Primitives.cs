// Stand-in for Unity (UnityEngine): PrimitiveType and GameObject.CreatePrimitive with real built-in meshes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        // A mesh filter with the shared built-in mesh, a renderer with the default material and
        // the collider Unity gives that shape.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
            {
                mesh = PrimitiveMeshes.Build(type);
                primitiveMeshes[type] = mesh;
            }
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };

            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    var box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero; box.size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    var sphere = go.AddComponent<SphereCollider>();
                    sphere.center = Vector3.zero; sphere.radius = 0.5f;
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    var cap = go.AddComponent<CapsuleCollider>();
                    cap.center = Vector3.zero; cap.radius = 0.5f; cap.height = 2f; cap.direction = 1;
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }

    static class PrimitiveMeshes
    {
        sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();

            public int Vert(Vector3 p, Vector3 normal, Vector2 texcoord) { v.Add(p); n.Add(normal); uv.Add(texcoord); return v.Count - 1; }

            // A triangle wound so its front (Unity: clockwise seen from the front) faces along its vertex normals;
            // degenerate ones (at a pole) are left out.
            public void Tri(int a, int b, int c)
            {
                Vector3 f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (f.sqrMagnitude < 1e-14f) return;
                if (Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f) { int x = b; b = c; c = x; }
                t.Add(a); t.Add(b); t.Add(c);
            }

            public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
                m.RecalculateBounds();
                m.RecalculateTangents();
                return m;
            }
        }

        public static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: Cube(b); break;
                case PrimitiveType.Sphere: Round(b, 0.5f, 0f, 24, 16); break;
                case PrimitiveType.Capsule: Round(b, 0.5f, 0.5f, 24, 16); break;
                case PrimitiveType.Cylinder: Cylinder(b, 24); break;
                case PrimitiveType.Plane: Plane(b); break;
                case PrimitiveType.Quad:
                    int q0 = b.Vert(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
                    int q1 = b.Vert(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
                    int q2 = b.Vert(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
                    int q3 = b.Vert(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
                    b.Tri(q0, q3, q1); b.Tri(q3, q0, q2);
                    break;
            }
            return b.ToMesh(type.ToString());
        }

        // Six faces of four vertices each: 24 vertices, 12 triangles, 1 unit on a side.
        static void Cube(Builder b)
        {
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.left, Vector3.right };
            foreach (var nn in normals)
            {
                Vector3 u = Mathf.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, nn);
                Vector3 w = Vector3.Cross(nn, u);
                Vector3 c = nn * 0.5f;
                int a = b.Vert(c - u * 0.5f - w * 0.5f, nn, new Vector2(0f, 0f));
                int d = b.Vert(c + u * 0.5f - w * 0.5f, nn, new Vector2(1f, 0f));
                int e = b.Vert(c + u * 0.5f + w * 0.5f, nn, new Vector2(1f, 1f));
                int f = b.Vert(c - u * 0.5f + w * 0.5f, nn, new Vector2(0f, 1f));
                b.Quad(a, d, e, f);
            }
        }

        // A latitude/longitude sphere of the given radius; with halfGap > 0 its two hemispheres are pulled
        // apart by that much either way and joined by a band (a capsule).
        static void Round(Builder b, float r, float halfGap, int lon, int lat)
        {
            float total = 2f * (r + halfGap);
            var rows = new List<int>();
            for (int i = 0; i <= lat; i++)
            {
                float th = Mathf.PI * i / lat;                 // 0 at the top pole
                float y = Mathf.Cos(th), s = Mathf.Sin(th);
                var offsets = new List<float>();
                if (halfGap > 0f && i == lat / 2) { offsets.Add(halfGap); offsets.Add(-halfGap); }
                else offsets.Add(halfGap > 0f ? (i < lat / 2 ? halfGap : -halfGap) : 0f);
                foreach (float off in offsets)
                {
                    rows.Add(b.v.Count);
                    for (int j = 0; j <= lon; j++)
                    {
                        float ph = 2f * Mathf.PI * j / lon;
                        var dir = new Vector3(s * Mathf.Cos(ph), y, s * Mathf.Sin(ph));
                        var p = dir * r + new Vector3(0f, off, 0f);
                        b.Vert(p, dir, new Vector2((float)j / lon, (p.y + total * 0.5f) / total));
                    }
                }
            }
            for (int k = 0; k + 1 < rows.Count; k++)
                for (int j = 0; j < lon; j++)
                    b.Quad(rows[k] + j, rows[k] + j + 1, rows[k + 1] + j + 1, rows[k + 1] + j);
        }

        // Height 2, radius 0.5, with flat caps.
        static void Cylinder(Builder b, int seg)
        {
            int top = b.v.Count;
            for (int j = 0; j <= seg; j++)
            {
                float ph = 2f * Mathf.PI * j / seg;
                var dir = new Vector3(Mathf.Cos(ph), 0f, Mathf.Sin(ph));
                b.Vert(dir * 0.5f + Vector3.up, dir, new Vector2((float)j / seg, 1f));
                b.Vert(dir * 0.5f + Vector3.down, dir, new Vector2((float)j / seg, 0f));
            }
            for (int j = 0; j < seg; j++) b.Quad(top + 2 * j, top + 2 * j + 2, top + 2 * j + 3, top + 2 * j + 1);
            foreach (float yy in new[] { 1f, -1f })
            {
                var nn = new Vector3(0f, yy, 0f);
                int c = b.Vert(nn, nn, new Vector2(0.5f, 0.5f));
                int first = b.v.Count;
                for (int j = 0; j <= seg; j++)
                {
                    float ph = 2f * Mathf.PI * j / seg;
                    b.Vert(new Vector3(Mathf.Cos(ph) * 0.5f, yy, Mathf.Sin(ph) * 0.5f), nn,
                           new Vector2(Mathf.Cos(ph) * 0.5f + 0.5f, Mathf.Sin(ph) * 0.5f + 0.5f));
                }
                for (int j = 0; j < seg; j++) b.Tri(c, first + j, first + j + 1);
            }
        }

        // 10 by 10 units in the XZ plane, facing up, 11 by 11 vertices.
        static void Plane(Builder b)
        {
            for (int z = 0; z <= 10; z++)
                for (int x = 0; x <= 10; x++)
                    b.Vert(new Vector3(5f - x, 0f, 5f - z), Vector3.up, new Vector2(x / 10f, z / 10f));
            for (int z = 0; z < 10; z++)
                for (int x = 0; x < 10; x++)
                {
                    int a = z * 11 + x;
                    b.Quad(a, a + 1, a + 12, a + 11);
                }
        }
    }
}
