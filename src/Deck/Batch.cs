using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Enterprise.Deck
{
    /// <summary>
    /// Collects primitives into one mesh per built object, one submesh per material, placed through a
    /// stack of local frames; box colliders and seat marks are collected alongside and made by Build.
    /// Lengths are metres, yaw is degrees about +y, and UVs are planar in metres unless given.
    /// </summary>
    public class Batch
    {
        /// <summary>A seat for the caller to make after Build, resolved out of the frames.</summary>
        public struct SeatMark
        {
            public Vector3 pos;
            public float yaw;
            public string label;
            public bool sleep;
        }

        /// <summary>Returned by Frame; disposing it drops that frame and any opened inside it.</summary>
        public struct FrameScope : System.IDisposable
        {
            readonly Batch b;
            readonly int depth;
            internal FrameScope(Batch b, int depth) { this.b = b; this.depth = depth; }
            public void Dispose() { if (b != null) b.PopTo(depth); }
        }

        class Part
        {
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();
        }

        struct Col { public Vector3 pos; public Quaternion rot; public Vector3 size; }

        /// <summary>While true, added geometry goes to a second renderer that casts no shadows.</summary>
        public bool noShadow;
        /// <summary>False builds everything into one renderer with shadow casting off.</summary>
        public bool castShadows = true;
        public readonly List<SeatMark> seatMarks = new List<SeatMark>();
        /// <summary>The renderer Build made for the no-shadow geometry, or null.</summary>
        public MeshRenderer NoShadowRenderer { get; private set; }

        readonly Dictionary<Material, Part>[] parts = { new Dictionary<Material, Part>(), new Dictionary<Material, Part>() };
        readonly List<Material>[] mats = { new List<Material>(), new List<Material>() };
        readonly List<Col> cols = new List<Col>();
        // The frames opened so far: where each one's parent frame stood and how it was turned.
        readonly List<Vector3> stackPos = new List<Vector3>();
        readonly List<Quaternion> stackRot = new List<Quaternion>();
        Vector3 fp = Vector3.zero;
        Quaternion fr = Quaternion.identity;
        readonly Vector3[] V = new Vector3[4], N = new Vector3[4];
        readonly Vector2[] U = new Vector2[4];

        // ------------------------------------------------------------------ frames

        /// <summary>Opens a frame at pos (in the current frame) turned by yaw degrees.</summary>
        public FrameScope Frame(Vector3 pos, float yaw) { return Frame(pos, Quaternion.Euler(0f, yaw, 0f)); }

        /// <summary>Opens a frame at pos (in the current frame) turned by rot.</summary>
        public FrameScope Frame(Vector3 pos, Quaternion rot)
        {
            stackPos.Add(fp);
            stackRot.Add(fr);
            fp += fr * pos;
            fr = fr * rot;
            return new FrameScope(this, stackPos.Count - 1);
        }

        void PopTo(int depth)
        {
            if (depth >= stackPos.Count) return;
            fp = stackPos[depth];
            fr = stackRot[depth];
            stackPos.RemoveRange(depth, stackPos.Count - depth);
            stackRot.RemoveRange(depth, stackRot.Count - depth);
        }

        // -------------------------------------------------------------- primitives

        /// <summary>An axis-aligned box by centre and size; collide and withCollider both add its box collider.</summary>
        public void Box(Material m, Vector3 c, Vector3 size, bool collide = false, bool withCollider = false)
        {
            Block(P(m, true), c, Vector3.right, Vector3.up, Vector3.forward, Abs(size) * 0.5f);
            if (collide || withCollider) AddCol(c, Quaternion.identity, size);
        }

        /// <summary>A square bar of side t from a to b.</summary>
        public void Bar(Material m, Vector3 a, Vector3 b, float t)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 1e-6f) return;
            Vector3 f = d / len;
            Basis(f, out Vector3 x, out Vector3 y);
            Block(P(m, true), (a + b) * 0.5f, x, y, f, new Vector3(t * 0.5f, t * 0.5f, len * 0.5f));
        }

        /// <summary>
        /// An upright capped cylinder centred on c, radius r at the bottom and push at the top (push &lt; 0:
        /// r), its top shifted tilt along local x. shadow false or noShadow drops its shadow; solid adds
        /// its bounding box collider.
        /// </summary>
        public void Cyl(Material m, Vector3 c, float r, float h, int seg, bool shadow = true, bool solid = false,
                        float push = -1f, float tilt = 0f)
        {
            float r1 = push < 0f ? r : push;
            Lathe(P(m, shadow), c - Vector3.up * (h * 0.5f), Vector3.up, Vector3.right, Vector3.forward, h, r, r1, seg,
                  new Vector3(tilt, 0f, 0f));
            float w = 2f * Mathf.Max(r, r1);
            if (solid) AddCol(c + new Vector3(tilt * 0.5f, 0f, 0f), Quaternion.identity, new Vector3(w + Mathf.Abs(tilt), h, w));
        }

        /// <summary>A round capped rod of radius r from a to b.</summary>
        public void Rod(Material m, Vector3 a, Vector3 b, float r, int seg)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 1e-6f) return;
            Vector3 ax = d / len;
            Basis(ax, out Vector3 x, out Vector3 z);
            Lathe(P(m, true), a, ax, x, z, len, r, r, seg, Vector3.zero);
        }

        /// <summary>A flat one-sided disc at c facing normal.</summary>
        public void Disc(Material m, Vector3 c, Vector3 normal, float r, int seg)
        {
            Vector3 n = normal.normalized;
            Basis(n, out Vector3 x, out Vector3 z);
            Part p = P(m, true);
            seg = Mathf.Max(3, seg);
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * 2f * Mathf.PI / seg, a1 = (i + 1) * 2f * Mathf.PI / seg;
                Flat(p, n, c, c + (x * Mathf.Cos(a0) + z * Mathf.Sin(a0)) * r, c + (x * Mathf.Cos(a1) + z * Mathf.Sin(a1)) * r, c, false);
            }
        }

        /// <summary>
        /// A smooth ellipsoid of radii rx, ry, rz with lon segments round and lat bands pole to pole; boss
        /// builds only the upper half as an open dome. withCollider adds its bounding box collider.
        /// </summary>
        public void Ellipsoid(Material m, Vector3 c, float rx, float ry, float rz, int lon, int lat,
                              bool boss = false, bool withCollider = false)
        {
            Part p = P(m, true);
            lon = Mathf.Max(3, lon);
            lat = Mathf.Max(boss ? 1 : 2, lat);
            float top = Mathf.PI * 0.5f, bot = boss ? 0f : -top, cu = Mathf.PI * (rx + rz);
            var inv = new Vector3(1f / Mathf.Max(rx, 1e-5f), 1f / Mathf.Max(ry, 1e-5f), 1f / Mathf.Max(rz, 1e-5f));
            for (int j = 0; j < lat; j++)
                for (int i = 0; i < lon; i++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        float th = (i + (k == 1 || k == 2 ? 1 : 0)) * 2f * Mathf.PI / lon;
                        float ph = Mathf.Lerp(bot, top, (j + (k >= 2 ? 1 : 0)) / (float)lat);
                        var s = new Vector3(Mathf.Cos(ph) * Mathf.Cos(th), Mathf.Sin(ph), Mathf.Cos(ph) * Mathf.Sin(th));
                        V[k] = c + new Vector3(s.x * rx, s.y * ry, s.z * rz);
                        N[k] = Vector3.Scale(s, inv);
                        U[k] = new Vector2(cu * th / (2f * Mathf.PI), (ph - bot) * ry);
                    }
                    Emit(p, 4);
                }
            if (withCollider)
                AddCol(boss ? c + Vector3.up * (ry * 0.5f) : c, Quaternion.identity, new Vector3(2f * rx, boss ? ry : 2f * ry, 2f * rz));
        }

        /// <summary>A flat quad a-b-c-d facing normal (wound to match), UVs planar.</summary>
        public void Quad(Material m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            Flat(P(m, true), normal, a, b, c, d, true);
        }

        /// <summary>A flat quad a-b-c-d facing normal with the given UV per corner.</summary>
        public void QuadUV(Material m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal,
                           Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            V[0] = a; V[1] = b; V[2] = c; V[3] = d;
            N[0] = N[1] = N[2] = N[3] = normal;
            U[0] = ua; U[1] = ub; U[2] = uc; U[3] = ud;
            Emit(P(m, true), 4);
        }

        /// <summary>A flat triangle facing normal (wound to match).</summary>
        public void Tri(Material m, Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
        {
            Flat(P(m, true), normal, a, b, c, c, false);
        }

        /// <summary>A filled outline of (x, y) points at depth z, facing +z or -z by the sign of facing.</summary>
        public void Poly(Material m, IList<Vector2> pts, float z, float facing)
        {
            Cap(P(m, true), pts, z, new Vector3(0f, 0f, Mathf.Sign(facing)), false);
        }

        /// <summary>A filled outline of (x, z) points at height y, facing up or down by the sign of facing.</summary>
        public void PolyXZ(Material m, IList<Vector2> pts, float y, float facing)
        {
            Cap(P(m, true), pts, y, new Vector3(0f, Mathf.Sign(facing), 0f), true);
        }

        /// <summary>An outline of (x, y) points extruded from z0 to z1, capped both ends; withCollider adds its bounding box.</summary>
        public void Prism(Material m, IList<Vector2> pts, float z0, float z1, bool withCollider = false)
        {
            Extrude(m, pts, z0, z1, withCollider, false);
        }

        /// <summary>An outline of (x, z) points extruded from y0 to y1, capped both ends; withCollider adds its bounding box.</summary>
        public void PrismY(Material m, IList<Vector2> pts, float y0, float y1, bool withCollider = false)
        {
            Extrude(m, pts, y0, y1, withCollider, true);
        }

        /// <summary>The upright wall round a closed outline of (x, z) points from y0 to y1, facing out or in.</summary>
        public void SideY(Material m, IList<Vector2> pts, float y0, float y1, bool outward)
        {
            Walls(P(m, true), pts, true, outward ? 1f : -1f, y0, y1, true);
        }

        /// <summary>The sleeve along an outline of (x, y) points from z0 to z1, facing into the outline or out; closed joins the ends.</summary>
        public void Tube(Material m, IList<Vector2> pts, float z0, float z1, bool inward, bool closed)
        {
            Walls(P(m, true), pts, closed, inward ? -1f : 1f, z0, z1, false);
        }

        /// <summary>
        /// The flat band between two outlines of (x, y) points with matching counts at depth z, facing +z
        /// or -z by the sign of facing. flip marks closed counter-clockwise loops (RoundRect, Circle), whose
        /// last point joins the first; open profiles (OctagonProfile) pass false.
        /// </summary>
        public void Ring(Material m, IList<Vector2> outer, IList<Vector2> inner, float z, float facing, bool flip = false)
        {
            Band(P(m, true), outer, inner, flip, z, new Vector3(0f, 0f, Mathf.Sign(facing)), false);
        }

        /// <summary>The flat band between two closed outlines of (x, z) points at height y, facing up or down by facing.</summary>
        public void RingXZ(Material m, IList<Vector2> outer, IList<Vector2> inner, float y, float facing)
        {
            Band(P(m, true), outer, inner, true, y, new Vector3(0f, Mathf.Sign(facing), 0f), true);
        }

        /// <summary>
        /// A frame between two outlines of (x, y) points from z0 back to z1: the face at z1 (facing away
        /// from z0), the outer wall and the inner wall. closed joins the ends (loops); open arches stop at
        /// their ends.
        /// </summary>
        public void Frame3D(Material m, IList<Vector2> outer, IList<Vector2> inner, float z0, float z1, bool closed = false)
        {
            Part p = P(m, true);
            Band(p, outer, inner, closed, z1, new Vector3(0f, 0f, z1 >= z0 ? 1f : -1f), false);
            Walls(p, outer, closed, 1f, z0, z1, false);
            Walls(p, inner, closed, -1f, z0, z1, false);
        }

        // --------------------------------------------------------- solids and seats

        /// <summary>A box collider only, by centre and size in the current frame.</summary>
        public void Solid(Vector3 c, Vector3 size) { AddCol(c, Quaternion.identity, size); }

        /// <summary>A box collider only, turned by yaw degrees about its centre.</summary>
        public void SolidYaw(Vector3 c, Vector3 size, float yaw) { AddCol(c, Quaternion.Euler(0f, yaw, 0f), size); }

        /// <summary>Marks a seat at pos facing yaw degrees (both in the current frame); lying makes it a bed.</summary>
        public void Seat(Vector3 pos, float yaw, string label, bool lying = false)
        {
            Vector3 f = fr * (Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);
            seatMarks.Add(new SeatMark { pos = fp + fr * pos, yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, label = label, sleep = lying });
        }

        // ------------------------------------------------------------------- build

        /// <summary>
        /// Makes the object name under parent (local identity) with a MeshRenderer of the shadowed
        /// geometry, a child "NoShadow" for the rest (on the object itself when nothing casts) and a child
        /// "Colliders" holding the box colliders.
        /// </summary>
        public GameObject Build(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            bool main = mats[0].Count > 0;
            if (main) Attach(go, 0, name, castShadows);
            if (mats[1].Count > 0)
            {
                GameObject host = go;
                if (main)
                {
                    host = new GameObject("NoShadow");
                    host.transform.SetParent(go.transform, false);
                }
                NoShadowRenderer = Attach(host, 1, name, false);
            }
            if (cols.Count > 0)
            {
                var cg = new GameObject("Colliders");
                cg.transform.SetParent(go.transform, false);
                foreach (Col c in cols)
                {
                    if (c.rot == Quaternion.identity)
                    {
                        var bc = cg.AddComponent<BoxCollider>();
                        bc.center = c.pos;
                        bc.size = c.size;
                        continue;
                    }
                    var s = new GameObject("Solid");
                    s.transform.SetParent(cg.transform, false);
                    s.transform.localPosition = c.pos;
                    s.transform.localRotation = c.rot;
                    s.AddComponent<BoxCollider>().size = c.size;
                }
            }
            return go;
        }

        MeshRenderer Attach(GameObject host, int k, string name, bool cast)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            foreach (Material m in mats[k])
            {
                Part p = parts[k][m];
                v.AddRange(p.v); n.AddRange(p.n); uv.AddRange(p.uv);
            }
            var mesh = new Mesh { name = name };
            if (v.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.subMeshCount = mats[k].Count;
            int o = 0;
            for (int i = 0; i < mats[k].Count; i++)
            {
                Part p = parts[k][mats[k][i]];
                var t = new List<int>(p.t.Count);
                foreach (int x in p.t) t.Add(x + o);
                mesh.SetTriangles(t, i);
                o += p.v.Count;
            }
            mesh.RecalculateBounds();
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = host.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats[k].ToArray();
            r.shadowCastingMode = cast ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return r;
        }

        // ---------------------------------------------------------------- internals

        Part P(Material m, bool cast)
        {
            int k = !castShadows || (cast && !noShadow) ? 0 : 1;
            if (!parts[k].TryGetValue(m, out Part p))
            {
                p = new Part();
                parts[k][m] = p;
                mats[k].Add(m);
            }
            return p;
        }

        void AddCol(Vector3 c, Quaternion rot, Vector3 size)
        {
            cols.Add(new Col { pos = fp + fr * c, rot = fr * rot, size = Abs(size) });
        }

        // Adds the triangle or quad in V/N/U (current frame), wound so its front faces the corner normals.
        void Emit(Part p, int k)
        {
            Vector3 g = k == 4 ? Vector3.Cross(V[2] - V[0], V[3] - V[1]) : Vector3.Cross(V[1] - V[0], V[2] - V[0]);
            if (g.sqrMagnitude < 1e-20f) return;
            Vector3 s = Vector3.zero;
            for (int i = 0; i < k; i++) s += N[i];
            bool flip = Vector3.Dot(g, s) < 0f;
            int o = p.v.Count;
            for (int i = 0; i < k; i++)
            {
                p.v.Add(fp + fr * V[i]);
                p.n.Add((fr * N[i]).normalized);
                p.uv.Add(U[i]);
            }
            for (int i = 1; i + 1 < k; i++)
            {
                if (Vector3.Cross(V[i] - V[0], V[i + 1] - V[0]).sqrMagnitude < 1e-20f) continue;
                p.t.Add(o);
                p.t.Add(o + (flip ? i + 1 : i));
                p.t.Add(o + (flip ? i : i + 1));
            }
        }

        // A flat quad (or triangle a-b-c) with normal n and planar UVs.
        void Flat(Part p, Vector3 n, Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool quad)
        {
            V[0] = a; V[1] = b; V[2] = c; V[3] = d;
            for (int i = 0; i < 4; i++) { N[i] = n; U[i] = Planar(V[i], n); }
            Emit(p, quad ? 4 : 3);
        }

        // Six faces round centre c on unit axes x, y, z with half sizes h.
        void Block(Part p, Vector3 c, Vector3 x, Vector3 y, Vector3 z, Vector3 h)
        {
            for (int f = 0; f < 6; f++)
            {
                int a = f / 2, b = (a + 1) % 3, e = (a + 2) % 3;
                Vector3 n = Axis(a, x, y, z) * (f % 2 == 0 ? 1f : -1f);
                Vector3 u = Axis(b, x, y, z) * h[b], v = Axis(e, x, y, z) * h[e], m = c + n * h[a];
                Flat(p, n, m - u - v, m + u - v, m + u + v, m - u + v, true);
            }
        }

        static Vector3 Axis(int i, Vector3 x, Vector3 y, Vector3 z) { return i == 0 ? x : i == 1 ? y : z; }

        // A capped, possibly tapered and sheared, tube of seg sides from base centre b0 along unit axis a.
        void Lathe(Part p, Vector3 b0, Vector3 a, Vector3 x, Vector3 z, float h, float r0, float r1, int seg, Vector3 shift)
        {
            seg = Mathf.Max(3, seg);
            Vector3 t0 = b0 + a * h + shift;
            float circ = 2f * Mathf.PI * Mathf.Max(r0, r1);
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * 2f * Mathf.PI / seg, a1 = (i + 1) * 2f * Mathf.PI / seg;
                Vector3 d0 = x * Mathf.Cos(a0) + z * Mathf.Sin(a0), d1 = x * Mathf.Cos(a1) + z * Mathf.Sin(a1);
                V[0] = b0 + d0 * r0; V[1] = b0 + d1 * r0; V[2] = t0 + d1 * r1; V[3] = t0 + d0 * r1;
                N[0] = N[3] = d0 * h + a * (r0 - r1);
                N[1] = N[2] = d1 * h + a * (r0 - r1);
                float u0 = circ * i / seg, u1 = circ * (i + 1) / seg;
                U[0] = new Vector2(u0, 0f); U[1] = new Vector2(u1, 0f); U[2] = new Vector2(u1, h); U[3] = new Vector2(u0, h);
                Emit(p, 4);
                if (r0 > 0f) Flat(p, -a, b0, b0 + d0 * r0, b0 + d1 * r0, b0, false);
                if (r1 > 0f) Flat(p, a, t0, t0 + d0 * r1, t0 + d1 * r1, t0, false);
            }
        }

        void Extrude(Material m, IList<Vector2> pts, float h0, float h1, bool collide, bool xz)
        {
            Part p = P(m, true);
            float s = h1 >= h0 ? 1f : -1f;
            Cap(p, pts, h0, Dir(-s, xz), xz);
            Cap(p, pts, h1, Dir(s, xz), xz);
            Walls(p, pts, true, 1f, h0, h1, xz);
            if (!collide || pts.Count == 0) return;
            Vector2 lo = pts[0], hi = pts[0];
            foreach (Vector2 q in pts) { lo = Vector2.Min(lo, q); hi = Vector2.Max(hi, q); }
            Vector2 c = (lo + hi) * 0.5f, e = hi - lo;
            AddCol(To3(c, (h0 + h1) * 0.5f, xz), Quaternion.identity, To3(e, h1 - h0, xz));
        }

        static Vector3 Dir(float s, bool xz) { return xz ? new Vector3(0f, s, 0f) : new Vector3(0f, 0f, s); }

        // A filled outline at height h (y when xz, else z) facing n.
        void Cap(Part p, IList<Vector2> pts, float h, Vector3 n, bool xz)
        {
            List<int> t = Triangulate(pts);
            for (int i = 0; i + 2 < t.Count; i += 3)
                Flat(p, n, To3(pts[t[i]], h, xz), To3(pts[t[i + 1]], h, xz), To3(pts[t[i + 2]], h, xz), Vector3.zero, false);
        }

        // Quads between matching points of two outlines at height h, facing n.
        void Band(Part p, IList<Vector2> o, IList<Vector2> i, bool closed, float h, Vector3 n, bool xz)
        {
            int c = Mathf.Min(o.Count, i.Count), e = closed ? c : c - 1;
            for (int k = 0; k < e; k++)
            {
                int k1 = (k + 1) % c;
                Flat(p, n, To3(o[k], h, xz), To3(o[k1], h, xz), To3(i[k1], h, xz), To3(i[k], h, xz), true);
            }
        }

        // Walls along an outline from h0 to h1, facing out of it (side 1) or into it (side -1); the
        // outline's inside is taken as if it were closed. Shallow turns share smoothed normals.
        void Walls(Part p, IList<Vector2> pts, bool closed, float side, float h0, float h1, bool xz)
        {
            int n = pts.Count, e = closed ? n : n - 1;
            if (e < 1) return;
            float sg = (Area(pts) >= 0f ? 1f : -1f) * side;
            var en = new Vector2[e];
            for (int i = 0; i < e; i++)
            {
                Vector2 d = pts[(i + 1) % n] - pts[i];
                en[i] = new Vector2(d.y, -d.x).normalized * sg;
            }
            float u = 0f;
            for (int i = 0; i < e; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % n];
                float len = (b - a).magnitude;
                V[0] = To3(a, h0, xz); V[1] = To3(b, h0, xz); V[2] = To3(b, h1, xz); V[3] = To3(a, h1, xz);
                N[0] = N[3] = To3(Smooth(en, i, i - 1, closed), 0f, xz);
                N[1] = N[2] = To3(Smooth(en, i, i + 1, closed), 0f, xz);
                U[0] = new Vector2(u, h0); U[1] = new Vector2(u + len, h0); U[2] = new Vector2(u + len, h1); U[3] = new Vector2(u, h1);
                Emit(p, 4);
                u += len;
            }
        }

        static Vector2 Smooth(Vector2[] en, int i, int j, bool closed)
        {
            if (closed) j = (j + en.Length) % en.Length;
            else if (j < 0 || j >= en.Length) return en[i];
            return Vector2.Dot(en[i], en[j]) > 0.8f ? (en[i] + en[j]).normalized : en[i];
        }

        // Ear clipping for a simple outline of either winding; returns index triples.
        static List<int> Triangulate(IList<Vector2> pts)
        {
            var idx = new List<int>();
            var tri = new List<int>();
            for (int i = 0; i < pts.Count; i++) idx.Add(i);
            float s = Area(pts) >= 0f ? 1f : -1f;
            while (idx.Count > 3)
            {
                int n = idx.Count, ear = -1;
                for (int k = 0; k < n && ear < 0; k++)
                {
                    int ia = idx[(k + n - 1) % n], ib = idx[k], ic = idx[(k + 1) % n];
                    Vector2 a = pts[ia], b = pts[ib], c = pts[ic];
                    float cr = Cross(b - a, c - b) * s;
                    if (Mathf.Abs(cr) < 1e-10f) { ear = k; break; }
                    if (cr < 0f) continue;
                    bool inside = false;
                    for (int q = 0; q < n && !inside; q++)
                    {
                        int iq = idx[q];
                        if (iq == ia || iq == ib || iq == ic) continue;
                        Vector2 x = pts[iq];
                        inside = Cross(b - a, x - a) * s > 0f && Cross(c - b, x - b) * s > 0f && Cross(a - c, x - c) * s > 0f;
                    }
                    if (!inside) ear = k;
                }
                if (ear < 0) ear = 0;
                tri.Add(idx[(ear + n - 1) % n]); tri.Add(idx[ear]); tri.Add(idx[(ear + 1) % n]);
                idx.RemoveAt(ear);
            }
            if (idx.Count == 3) tri.AddRange(idx);
            return tri;
        }

        static float Area(IList<Vector2> p)
        {
            float a = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 q = p[i], r = p[(i + 1) % p.Count];
                a += q.x * r.y - r.x * q.y;
            }
            return a * 0.5f;
        }

        static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

        static Vector3 To3(Vector2 p, float h, bool xz) { return xz ? new Vector3(p.x, h, p.y) : new Vector3(p.x, p.y, h); }

        static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }

        // UVs in metres on the axis plane closest to the face.
        static Vector2 Planar(Vector3 v, Vector3 n)
        {
            float x = Mathf.Abs(n.x), y = Mathf.Abs(n.y), z = Mathf.Abs(n.z);
            if (y >= x && y >= z) return new Vector2(v.x, v.z);
            return x >= z ? new Vector2(v.z, v.y) : new Vector2(v.x, v.y);
        }

        // Two unit axes square to unit a and to each other.
        static void Basis(Vector3 a, out Vector3 x, out Vector3 z)
        {
            x = Vector3.Cross(Mathf.Abs(a.y) < 0.99f ? Vector3.up : Vector3.forward, a).normalized;
            z = Vector3.Cross(a, x);
        }
    }
}
