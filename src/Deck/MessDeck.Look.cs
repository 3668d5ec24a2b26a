/*
 * Builds the mess deck's curved room from code. The geometry helpers map an angle, radius and
 * height onto the window wall's arc around MessDeck.ArcCx, and each public builder (pillars,
 * ceiling frames, chandeliers, booths, lamp posts, divider) adds its quads, boxes and solids to a
 * Batch that the caller supplies. Materials are built on first access and kept in static fields,
 * so every caller shares them. Backdrop instead makes its own renderers and hands them to
 * MessWindowFx, which swaps the stars for animated streak textures whenever ShipLink.Warp is
 * positive. Glowing parts are added with Batch.noShadow set, and the previous value is put back
 * afterwards.
 */
using System.Collections.Generic;
using Enterprise.Missions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Enterprise.Deck
{
    public static class MessLook
    {
        /// <summary>
        /// R is read from MessDeck.ArcRadius on every use, so all radii here follow it. H is the
        /// height that the ceiling frames' sides rise to.
        /// </summary>
        static float R => MessDeck.ArcRadius;
        const float H = 4f;

        // ---------------- geometry helpers ----------------

        public static Vector3 P(float a, float r, float y) =>
            new Vector3(MessDeck.ArcCx + r * Mathf.Cos(a), y, r * Mathf.Sin(a));

        /// <summary>
        /// P, above, places a point at angle a (radians) and radius r around (ArcCx, 0), with no
        /// offset on Z. Tan is the unit direction of increasing a, and In points from the arc
        /// toward its centre. For a = 0, P gives (ArcCx + r, y, 0), Tan gives (0, 0, 1) and In
        /// gives (-1, 0, 0).
        /// </summary>
        public static Vector3 Tan(float a) => new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a));
        public static Vector3 In(float a) => new Vector3(-Mathf.Cos(a), 0, -Mathf.Sin(a));

        // ---------------- materials ----------------

        static Material floorMat, boothMat, starMat, darkMat, slatMat, lampGlow, stripGlow, dividerGlow;

        /// <summary>
        /// This value is also passed to LookKit.Mk when the booth material is built.
        /// </summary>
        public const float AmbientLevel = 0.35f;

        /// <summary>
        /// Unity's overloaded == also reports a destroyed material as null, so the material is
        /// rebuilt on the next access.
        /// </summary>
        public static Material Floor
        {
            get
            {
                if (floorMat == null) floorMat = LookKit.Mk(new Color(0.022f, 0.022f, 0.028f), .95f, 0);
                return floorMat;
            }
        }
        /// <summary>
        /// Used for the pillar strips and for the ceiling frame rings.
        /// </summary>
        public static Material Strip
        {
            get
            {
                if (stripGlow == null) stripGlow = LookKit.MkGlow(new Color(1f, .9f, .72f), 2.2f, .4f);
                return stripGlow;
            }
        }
        public static Material Lamp
        {
            get
            {
                if (lampGlow == null) lampGlow = LookKit.MkGlow(new Color(1f, .80f, .50f), 1.7f, .3f);
                return lampGlow;
            }
        }

        static Material DividerGlow
        {
            get
            {
                if (dividerGlow == null) dividerGlow = LookKit.MkGlow(new Color(1f, .74f, .42f), .9f, .3f);
                return dividerGlow;
            }
        }

        static Material Slats
        {
            get
            {
                if (slatMat == null) slatMat = LookKit.Mk(new Color(.86f, .82f, .72f), .45f, 0);
                return slatMat;
            }
        }

        /// <summary>
        /// The colour of every chandelier's point light.
        /// </summary>
        public static readonly Color WarmLamp = new Color(1f, .82f, .58f);

        /// <summary>
        /// Target arc length of one booth face.
        /// </summary>
        const float ChannelWidth = .25f;

        // Ring heights of the pillar mesh: every break in Half() and Depth()
        // needs a row here, or that stretch loses its shape.
        static readonly float[] RingY =
            { 0, .1f, .2f, .3f, .42f, .55f, .7f, 1f, 1.6f, 2.2f, 2.8f, 3.05f, 3.25f, 3.36f,
              3.46f, 3.55f, 3.63f, 3.70f, 3.8f, 3.9f, 4f };

        // Pillar centres every 10 degrees across the 150-degree arc.
        public const int Pillars = 16;
        /// <summary>
        /// Neighbouring pillars are PitchDeg apart. In the window band each half-width shrinks by
        /// GapHalf, which leaves an opening 2 × 0.45 = 0.9 wide between two pillars.
        /// </summary>
        const float PitchDeg = 10f, GapHalf = .45f;
        /// <summary>
        /// Above this height the pillar widens back to its full width.
        /// </summary>
        const float WindowTop = 3.7f;

        /// <summary>
        /// The backdrop sits this far beyond the wall radius.
        /// </summary>
        public const float OutsideDepth = 2.7f;

        /// <summary>
        /// Slats run along X from DividerX0 for DividerLength, with their rows based on DividerZ.
        /// </summary>
        public const float DividerZ = 5.4f;
        public const float DividerX0 = .4f;
        public const float DividerLength = 5f;

        /// <summary>
        /// Pillar 0 stands at -75° and pillar 15 at +75°.
        /// </summary>
        static float ArcHalfDeg => 75f;

        /// <summary>
        /// Half the chord of one 10° pitch, so full-width neighbours touch at their edges. With R =
        /// 10 this is 10 × tan 5° ≈ 0.875.
        /// </summary>
        static float PillarHalfFull => R * Mathf.Tan(PitchDeg / 2 * Mathf.Deg2Rad);

        /// <summary>
        /// Half-width of the pillar at height y. It is full at the floor, narrows to g through the
        /// window band, and closes back to full under the ceiling.
        /// </summary>
        static float Half(float y)
        {
            float h = PillarHalfFull, g = h - GapHalf;
            if (y <= .1f) return h;
            const float top = WindowTop;
            // t runs from 1 at y = 0.1 to 0 at y = 0.7, and cubing it keeps the base flare tight.
            // At y = 0.4, t = 0.5 and the result is g + 0.125 × GapHalf.
            if (y < .7f) { float t = (.7f - y) / .6f; return Mathf.Lerp(g, h, t * t * t); }
            const float lo = top - .45f;          // hem above the lintel: one soffit fan
            if (y <= lo) return g;
            // This is a quarter circle of radius 0.45. At d = 0 it gives h - 0.45 = g, and at d =
            // 0.45 it gives h. RingY needs rows between 3.25 and 3.7 to trace it.
            if (y < top) { float d = y - lo; return h - Mathf.Sqrt(Mathf.Max(0, .45f * .45f - d * d)); }
            return h;
        }

        // How far the pillar stands in from the wall at height y: deeper by the
        // floor and deeper again under the ceiling.
        static float Depth(float y)
        {
            // aisle falls from 1 at y ≤ 0.1 to 0 at y ≥ 0.7, and soffit rises from 0 at y ≤ 2.8 to
            // 1 at y ≥ 4. That gives a depth of 0.58 at the floor, 0.3 through the middle and 0.85
            // at the ceiling.
            float aisle = Mathf.Clamp01((.7f - y) / .6f);
            float soffit = Mathf.SmoothStep(0, 1, (y - 2.8f) / 1.2f);
            return .3f + .28f * aisle * aisle + .55f * soffit;
        }

        /// <summary>
        /// For example, i = 3 gives (-75 + 30)° = -45°, in radians.
        /// </summary>
        public static float PillarAngle(int i) => (-ArcHalfDeg + i * PitchDeg) * Mathf.Deg2Rad;

        /// <summary>
        /// Each RingY row gets a six-point cross-section. It runs from the wall line at -hw, round
        /// two chamfered front corners, to the wall line at +hw. Quads then join matching points on
        /// consecutive rows.
        /// </summary>
        static void Pillar(Batch b, float a)
        {
            Vector3 T = Tan(a), I = In(a);
            int n = RingY.Length;
            var cells = new Vector3[n][];
            var apex = new Vector3[n];
            for (int r = 0; r < n; r++)
            {
                float y = RingY[r], hw = Half(y), depth = Depth(y);
                // Depth never drops below 0.3, so 0.4 × depth is at least 0.12 and t is 0.1 on
                // every row.
                float t = Mathf.Min(.10f, depth * .4f);
                Vector3 c = P(a, R, y);
                cells[r] = new[] { c - T * hw, c - T * hw + I * (depth - t), c - T * (hw - t) + I * depth,
                                   c + T * (hw - t) + I * depth, c + T * hw + I * (depth - t), c + T * hw };
                // apex lies midway in depth on the pillar's centreline. It only serves as the
                // reference point for the side normals.
                apex[r] = c + I * (depth * .5f);
            }
            for (int ring = 0; ring + 1 < n; ring++)
                for (int k = 0; k < 5; k++)                       // k == 2 is the centreline
                {
                    var p = cells[ring][k]; var q = cells[ring][k + 1];
                    var w = cells[ring + 1][k + 1]; var e = cells[ring + 1][k];
                    // The quad's centre minus the apex midpoint. That yields a normal bending outward
                    // from the pillar's core.
                    Vector3 mix = (p + q + e + w) * .25f - (apex[ring] + apex[ring + 1]) * .5f;
                    // Segment k = 2 is the flat front between the two front corners, so it faces
                    // straight inward along I.
                    b.Quad(LookKit.Cream, p, q, w, e, k == 2 ? I : mix);
                }
            bool ns = b.noShadow;
            b.noShadow = true;
            // The strip is on the +T side face only. Between 0.8 and 3.0 Half is the constant g,
            // and the extra 0.004 lifts the strip just off that face so the two surfaces don't
            // coincide.
            float yA = 0.8f, yB = 3.00f, ins = Half(1.5f) + .004f;
            b.Quad(Strip, P(a, R, yA) + T * ins + I * .05f, P(a, R, yA) + T * ins + I * .17f,
                   P(a, R, yB) + T * ins + I * .17f, P(a, R, yB) + T * ins + I * .05f, T);
            b.noShadow = ns;
        }

        /// <summary>
        /// Adds all 16 pillars.
        /// </summary>
        public static void WindowWall(Batch b)
        {
            for (int i = 0; i < Pillars; i++) Pillar(b, PillarAngle(i));
        }

        // Space behind the window wall: a dark arc with a cap at each end, static
        // stars, and warp streaks that replace the stars while at warp.
        public static void Backdrop(Transform parent)
        {
            // The layers are ordered from the room outward: stars at sr - 0.3, streaks at sr, and
            // the dark arc at sr + 0.2. The star and streak layers can therefore draw in front of
            // the dark arc.
            float sr = R + OutsideDepth;
            float a0 = -1.5358897f, a1 = 1.5358897f;
            GameObject go = new GameObject("Backdrop"); go.transform.SetParent(parent, false);
            var fx = go.AddComponent<MessWindowFx>();
            Material dk = LookKit.Mk(new Color(.008f, .010f, .028f), 0, 0);
            fx.dark = Part(go.transform, "Space", ArcMesh(sr + .2f, a0, a1, -8, 22, 44), dk);
            // The caps run from just inside the wall radius to the back of the dark arc. The ±1
            // side makes each cap's normal point into the angular span.
            Part(go.transform, "CapA", CapMesh(a0, R - .1f, sr + .2f, -8, 22, 1), dk);
            Part(go.transform, "CapB", CapMesh(a1, R - .1f, sr + .2f, -8, 22, -1), dk);
            fx.stars = Part(go.transform, "Stars", StarMesh(sr, a0, a1, 1500, 11), LookKit.Star);
            Material st = LookKit.Mk(Color.black, 0, 0);
            // The base colour is black, so the streaks show only through emission. MessWindowFx
            // later swaps the emission map between its frames.
            st.EnableKeyword("_EMISSION"); st.SetColor("_EmissionColor", Color.white * 2.6f);
            st.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            fx.streaks = Part(go.transform, "Streaks", ArcMesh(sr, a0, a1, -8, 22, 44), st);
            fx.streakMat = st;
            fx.streaks.enabled = false;                       // the frames build on first warp
            // arcWidth is the arc length of the streak mesh, and arcHeight matches its y span of
            // 22 - (-8) = 30. MessWindowFx uses both to size its pixels.
            fx.arcWidth = sr * (a1 - a0); fx.arcHeight = 30f;
        }

        // A filled annulus sector: window-radius inner to backdrop-radius outer over [y0, y1].
        static Mesh CapMesh(float a, float r0, float r1, float y0, float y1, float side)
        {
            // The four corners of a flat quad that lies at the single angle a.
            var p = new Vector3[] { P(a, r0, y0), P(a, r1, y0), P(a, r1, y1), P(a, r0, y1) };
            var nw = Tan(a) * side;
            var tri = new[] { 0, 1, 2, 0, 2, 3 };
            // If the default winding produces a face normal against nw, the triangle order is
            // flipped so that the winding agrees with the supplied normal.
            if (Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), nw) < 0) tri = new[] { 0, 2, 1, 0, 3, 2 };
            var m = new Mesh { name = "MessCap" };
            m.vertices = p; m.triangles = tri;
            m.normals = new[] { nw, nw, nw, nw };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The mesh and material are shared rather than copied, and shadows are off in both
        /// directions. The renderer is returned so that Backdrop and MessWindowFx can toggle it.
        /// </summary>
        static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material m)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m; mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        // Open cylinder between two angles at one radius, facing inward.
        static Mesh ArcMesh(float r, float a0, float a1, float y0, float y1, int segs)
        {
            // There are segs + 1 columns, each with a bottom and a top vertex. U runs 0 to 1 along
            // the arc and V runs 0 at the bottom to 1 at the top. With segs = 44 that makes 90
            // vertices and 88 triangles.
            var v = new List<Vector3>(); var nn = new List<Vector3>();
            var uv = new List<Vector2>(); var tri = new List<int>();
            for (int i = 0; i <= segs; i++)
            {
                float a = Mathf.Lerp(a0, a1, i / (float)segs);
                v.Add(P(a, r, y0)); v.Add(P(a, r, y1));
                nn.Add(In(a)); nn.Add(In(a));
                uv.Add(new Vector2(i / (float)segs, 0)); uv.Add(new Vector2(i / (float)segs, 1));
            }
            for (int i = 0; i < segs; i++)
            {
                int o = i * 2;
                // Winding is chosen per segment by comparing against the inward direction at the
                // segment's middle.
                var dir = In(Mathf.Lerp(a0, a1, (i + .5f) / segs));
                var t = new[] { o, o + 1, o + 2, o + 1, o + 3, o + 2 };
                if (Vector3.Dot(Vector3.Cross(v[t[1]] - v[t[0]], v[t[2]] - v[t[0]]), dir) < 0)
                    t = new[] { o, o + 2, o + 1, o + 1, o + 2, o + 3 };
                tri.AddRange(t);
            }
            var m = new Mesh { name = "MessArc" };
            m.SetVertices(v); m.SetNormals(nn); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        // A sparse dome of near-field points.
        static Mesh StarMesh(float r, float a0, float a1, int count, int seed)
        {
            // The fixed seed gives the same star layout on every build.
            var ran = new System.Random(seed);
            // 1500 stars need 6000 vertices and 9000 indices. Meshes default to 16-bit indices, so
            // count × 4 must stay within 65535.
            var v = new Vector3[count * 4]; var nn = new Vector3[count * 4]; var tri = new int[count * 6];
            for (int i = 0; i < count; i++)
            {
                float a = Mathf.Lerp(a0, a1, (float)ran.NextDouble());
                float y = Mathf.Lerp(-1f, 9f, (float)ran.NextDouble());
                // Cubing the draw biases sizes toward small. A draw of 0.5 becomes 0.125, giving s
                // ≈ 0.012 + 0.038 × 0.125 ≈ 0.0168.
                float s = Mathf.Lerp(.012f, .05f, Mathf.Pow((float)ran.NextDouble(), 3));
                var c = P(a, r - .3f, y);
                var du = Tan(a) * s; var dv = Vector3.up * s;
                var rd = In(a);
                int o = i * 4;
                v[o] = c - du - dv; v[o + 1] = c - du + dv; v[o + 2] = c + du + dv; v[o + 3] = c + du - dv;
                nn[o] = nn[o + 1] = nn[o + 2] = nn[o + 3] = rd;
                int t = i * 6; tri[t] = o; tri[t + 1] = o + 2; tri[t + 2] = o + 1; tri[t + 3] = o; tri[t + 4] = o + 3; tri[t + 5] = o + 2;
                if (Vector3.Dot(Vector3.Cross(v[o + 2] - v[o], v[o + 1] - v[o]), rd) < 0)
                { tri[t + 1] = o + 1; tri[t + 2] = o + 2; tri[t + 4] = o + 2; tri[t + 5] = o + 3; }
            }
            var m = new Mesh { name = "MessStars" };
            m.vertices = v; m.normals = nn; m.triangles = tri;
            m.RecalculateBounds();
            return m;
        }

        // ---------------- ceiling frames ----------------

        // An octagon in the XZ plane around `center`, laid out along/across the given axes.
        static Vector2[] Octagon(Vector3 center, Vector3 along, Vector3 across, float hw, float hd, float ch)
        {
            // The corners run round the rectangle ±hw by ±hd in (along, across) coordinates, with
            // each corner cut back by ch. The centre's Y is dropped.
            var corners = new[] { new Vector2(-hw + ch, -hd), new Vector2(hw - ch, -hd), new Vector2(hw, -hd + ch),
                                  new Vector2(hw, hd - ch), new Vector2(hw - ch, hd), new Vector2(-hw + ch, hd),
                                  new Vector2(-hw, hd - ch), new Vector2(-hw, -hd + ch) };
            var pts = new Vector2[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 p = center + along * corners[i].x + across * corners[i].y;
                pts[i] = new Vector2(p.x, p.z);
            }
            return pts;
        }

        // Two nested octagons per frame: a glowing ring between them, with sides
        // rising from it to the ceiling.
        public static void CeilingFrames(Batch b)
        {
            // Three frames sit at -46°, 0° and 46°, each centred 3.6 in from the wall. The outer
            // octagon is 5.6 × 3.8 and the inner one 5.0 × 3.2, leaving a 0.3-wide ring.
            foreach (float deg in new[] { -46f, 0f, 46f })
            {
                float a = deg * Mathf.Deg2Rad;
                Vector3 c = P(a, R - 3.6f, 0);
                var outer = Octagon(c, Tan(a), In(a), 2.8f, 1.9f, .8f);
                var inner = Octagon(c, Tan(a), In(a), 2.5f, 1.6f, .68f);
                float y = 3.86f;
                bool ns = b.noShadow;
                b.noShadow = true;
                b.RingXZ(Strip, outer, inner, y, -1f);
                b.noShadow = ns;
                // The outer and inner walls are built with opposite final flags, from the ring at
                // 3.86 up to H.
                b.SideY(LookKit.Cream, outer, y, H, true);
                b.SideY(LookKit.Cream, inner, y, H, false);
            }
        }

        // ---------------- floor fixtures ----------------

        // Chandeliers: a thin rod from the ceiling to a stack of wavy discs, a
        // glowing bowl beneath, and a warm point light under each.
        public static void Fixtures(Batch b, Transform parent, List<Light> lights)
        {
            // These are absolute X/Z positions, not points placed with P.
            var cand = new[] { new Vector2(4.5f, -6.8f),
                               new Vector2(6.5f, 0f),
                               new Vector2(4.5f, 6.8f) };
            float[] rad = { .95f, .82f, .70f, .58f, .46f };
            for (int j = 0; j < cand.Length; j++)
            {
                float x = cand[j].x, z = cand[j].y, fy = 3.10f;
                // The rod is centred halfway between 4 and fy and has length 4 - fy = 0.9.
                b.Cyl(LookKit.Cream, new Vector3(x, (4f + fy) * .5f, z), .012f, 4f - fy, 6, true, true);
                for (int i = 0; i < rad.Length; i++)
                {
                    // The five discs step down by 0.11 each, from 3.10 to 2.66, and each is 0.035
                    // thick.
                    float y = fy - i * .11f;
                    var pts = new List<Vector2>();
                    for (int k = 0; k < 44; k++)
                    {
                        float th = k * Mathf.PI * 2 / 44;
                        // The outline has seven lobes of amplitude 0.07. Its phase shifts with the
                        // disc index i and the chandelier index j, so neighbouring discs and
                        // chandeliers don't line up.
                        float rr = rad[i] + .07f * Mathf.Sin(7f * th + i * .55f + j);
                        pts.Add(new Vector2(x + rr * Mathf.Cos(th), z + rr * Mathf.Sin(th)));
                    }
                    b.PrismY(LookKit.Cream, pts, y - .035f, y, true);
                }
                bool ns = b.noShadow;
                b.noShadow = true;                                     // lamps do not cast
                b.Cyl(Lamp, new Vector3(x, fy - .28f, z), .38f, .09f, 20, true, true);   // bowl
                b.Disc(Lamp, new Vector3(x, fy - .60f, z), Vector3.down, .30f, 20);
                b.noShadow = ns;
                // The lights are appended to the caller's list, one per chandelier.
                lights.Add(DeckKit.PointLight(parent, new Vector3(x, fy - .9f, z), 9.5f, 1.6f, WarmLamp));
            }
        }

        // ---------------- booths ----------------

        public static Material Booth
        {
            get
            {
                if (boothMat == null)
                {
                    // The local H shadows the class constant inside this block, and both equal 4.
                    const int W = 32, H = 4;
                    var t = new Texture2D(W, H, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                    for (int u = 0; u < W; u++)
                    {
                        // s is the distance of the column from the texture's centre, from 0 to 1.
                        // At u = 0, s ≈ 0.969 and g ≈ 0.556. At u = 15, s ≈ 0.031 and g ≈ 1.
                        float s = Mathf.Abs((u + .5f) / W * 2 - 1);
                        float g = .52f + .48f * (1 - Mathf.Pow(s, 2.4f));
                        for (int v = 0; v < H; v++) t.SetPixel(u, v, new Color(g, g, g));
                    }
                    t.Apply();
                    boothMat = LookKit.Mk(new Color(.85f, .10f, .08f), AmbientLevel, 0, t, new Vector2(4f, .08f));
                    boothMat.name = "Look_booth";
                }
                return boothMat;
            }
        }

        /// <summary>
        /// This equals the largest x in BoothProfile.
        /// </summary>
        public const float BoothDepth = .82f;    // seat line to back wall
        /// <summary>
        /// This equals the seat height in BoothProfile.
        /// </summary>
        public const float BoothSeatHeight = .48f;  // seat top above the floor

        public static float BoothBack => R - .62f;

        /// <summary>
        /// Static initialisers run in textual order, so MakeArcs must not read BoothProfile, which
        /// is set after this field.
        /// </summary>
        public static readonly List<Vector2> BoothArcs = MakeArcs();

        // Booth cross-section: x inward from the back wall, y up.
        static readonly Vector2[] BoothProfile =
        {
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(.16f, 1f), new Vector2(.24f, .48f),
            new Vector2(.78f, .48f), new Vector2(.82f, .42f), new Vector2(.82f, 0f)
        };

        // Angular spans of the booths, with a small gap left at each lamp post.
        static List<Vector2> MakeArcs()
        {
            var arcs = new List<Vector2>();
            float[] edges = { -60f, -36f, -12f, 12f, 36f, 60f };
            for (int i = 0; i + 1 < edges.Length; i++)
                arcs.Add(new Vector2((edges[i] + 1.1f) * Mathf.Deg2Rad, (edges[i + 1] - 1.1f) * Mathf.Deg2Rad));
            return arcs;
        }

        public static float[] PostAngles() => new[]
        {
            -60f * Mathf.Deg2Rad, -36f * Mathf.Deg2Rad, -12f * Mathf.Deg2Rad,
            12f * Mathf.Deg2Rad, 36f * Mathf.Deg2Rad, 60f * Mathf.Deg2Rad
        };

        // Each booth is one band going round the wall, a face per channel's worth
        // of arc, with solid blocks for collision and an end cap at each end.
        public static void Booths(Batch b)
        {
            // This band sits 0.62 in from the wall radius.
            float rb = BoothBack;
            foreach (var arc in BoothArcs)
            {
                float len = (arc.y - arc.x) * rb;
                // At least one face is built. With rb = 10, a 21.8° arc is about 3.805 long, which
                // gives 15 faces and, below, 3 collision blocks.
                int faces = Mathf.Max(1, Mathf.RoundToInt(len / ChannelWidth));
                for (int i = 0; i < faces; i++)
                {
                    float a0 = Mathf.Lerp(arc.x, arc.y, i / (float)faces);
                    float a1 = Mathf.Lerp(arc.x, arc.y, (i + 1) / (float)faces);
                    float am = (a0 + a1) * .5f;
                    // k starts at 1, so the back segment against the wall gets no face; only
                    // EndCap closes it.
                    for (int k = 1; k + 1 < BoothProfile.Length; k++)
                    {
                        Vector2 p0 = BoothProfile[k], p1 = BoothProfile[k + 1];
                        // The vector is perpendicular to the profile segment, pointing inward or
                        // upward. For the edge from (0, 1) to (0.16, 1) it is (0, 0.16), straight
                        // up.
                        var n2 = new Vector2(-(p1.y - p0.y), p1.x - p0.x);
                        Vector3 n = In(am) * n2.x + Vector3.up * n2.y;
                        b.Quad(Booth, P(a0, rb - p0.x, p0.y), P(a1, rb - p0.x, p0.y),
                               P(a1, rb - p1.x, p1.y), P(a0, rb - p1.x, p1.y), n);
                    }
                }
                int blocks = Mathf.Max(1, Mathf.RoundToInt(len / 1.5f));
                for (int i = 0; i < blocks; i++)
                {
                    float a0 = Mathf.Lerp(arc.x, arc.y, i / (float)blocks);
                    float a1 = Mathf.Lerp(arc.x, arc.y, (i + 1) / (float)blocks);
                    float am = (a0 + a1) * .5f;
                    // The chord is 2r·sin(Δ/2) at mid-depth. The extra 0.02 makes neighbouring
                    // blocks overlap.
                    float chord = 2f * (rb - .41f) * Mathf.Sin((a1 - a0) * .5f);
                    b.SolidYaw(P(am, rb - .41f, .5f), new Vector3(chord + .02f, 1f, BoothDepth), YawAlong(am));
                }
                // side -1 at the start and +1 at the end make each cap face away from its booth.
                EndCap(b, arc.x, rb, -1f);
                EndCap(b, arc.y, rb, 1f);
            }
        }

        // Closes a booth end with a fan of triangles around the profile.
        static void EndCap(Batch b, float a, float rb, float side)
        {
            Vector3 n = Tan(a) * side;
            // The fan centre lies inside the profile. The loop covers six edges and the extra
            // triangle closes the floor edge.
            Vector3 c = P(a, rb - .4f, .5f);
            for (int i = 0; i + 1 < BoothProfile.Length; i++)
            {
                Vector2 p0 = BoothProfile[i], p1 = BoothProfile[i + 1];
                b.Tri(Booth, c, P(a, rb - p0.x, p0.y), P(a, rb - p1.x, p1.y), n);
            }
            Vector2 last = BoothProfile[BoothProfile.Length - 1], first = BoothProfile[0];
            b.Tri(Booth, c, P(a, rb - last.x, last.y), P(a, rb - first.x, first.y), n);
        }

        /// <summary>
        /// Returns the yaw θ in degrees for which (sin θ, 0, cos θ) equals In(a). For example, a =
        /// 0 gives -90°.
        /// </summary>
        public static float YawAlong(float a) => Mathf.Atan2(-Mathf.Cos(a), -Mathf.Sin(a)) * Mathf.Rad2Deg;

        // A post between each pair of booths, with glowing strips on both sides and a lit top.
        public static void LampPosts(Batch b)
        {
            foreach (float a in PostAngles())
            {
                // The frame's local Z faces the room centre. The post stands 0.12 inward from the
                // booth backs, in the gap between booths.
                using (b.Frame(P(a, BoothBack - .12f, 0), Quaternion.LookRotation(In(a), Vector3.up)))
                {
                    b.Box(LookKit.Cream, new Vector3(0, .85f, 0), new Vector3(.2f, 1.7f, .2f), true);
                    bool ns = b.noShadow;
                    b.noShadow = true;
                    // At local z = ±0.102 the strips sit just outside the post's ±0.1 faces, on
                    // the room side and the wall side. The top plate sits just above 1.7.
                    b.Box(Lamp, new Vector3(0, .95f, .102f), new Vector3(.08f, 1.45f, .012f), false);
                    b.Box(Lamp, new Vector3(0, .95f, -.102f), new Vector3(.08f, 1.45f, .012f), false);
                    b.Box(Lamp, new Vector3(0, 1.705f, 0), new Vector3(.12f, .012f, .12f), false);
                    b.noShadow = ns;
                }
            }
        }

        // Two rows of wavy slats with a glowing pane between them, on a low plinth.
        public static void Divider(Batch b)
        {
            // This makes 50 slats spaced 0.1 apart, centred from x = 0.45 to 5.35.
            int n = Mathf.RoundToInt(DividerLength * 10f);
            foreach (float off in new[] { 0f, -.62f })
            {
                for (int i = 0; i < n; i++)
                {
                    float x = DividerX0 + (i + .5f) * DividerLength / n;
                    // The wave depends only on x, so both rows bend in parallel. The second row is
                    // 0.62 nearer the origin.
                    float wave = .24f * Mathf.Sin(x * 1.25f);
                    float h = 2.75f + .25f * Mathf.Sin(x * .9f + 1f);
                    b.Box(Slats, new Vector3(x, h * .5f, DividerZ + off + wave), new Vector3(.075f, h, .05f), false);
                }
            }
            bool ns = b.noShadow;
            b.noShadow = true;
            // The glowing pane stands between the two slat rows.
            b.Box(DividerGlow, new Vector3(2.9f, 1.45f, 5.09f), new Vector3(5f, 2.8f, .02f), false);
            b.noShadow = ns;
            b.Box(LookKit.Cream, new Vector3(2.9f, .04f, 5.09f), new Vector3(5f, .08f, 1f), false);
            // A single collision box covers the whole divider.
            b.Solid(new Vector3(2.9f, 1.5f, 5.1f), new Vector3(5f, 3f, 1.2f));
        }
    }

    // Shows stars through the windows and, while at warp, cycles a set of
    // precomputed streak frames through the backdrop's emission map.
    public class MessWindowFx : MonoBehaviour
    {
        /// <summary>
        /// These renderers are assigned by MessLook.Backdrop.
        /// </summary>
        public MeshRenderer dark, stars, streaks;
        public Material streakMat;      // emission swaps between the streak frames
        public float arcWidth, arcHeight; // of the streak mesh, for pixel sizes

        const int Frames = 6;
        /// <summary>
        /// The frame texture size in pixels.
        /// </summary>
        const int W = 1024, Hpx = 480;
        Texture2D[] frames;
        /// <summary>
        /// The countdown before the next frame swap.
        /// </summary>
        float timer;
        /// <summary>
        /// The warp state that was last applied.
        /// </summary>
        bool warp;
        /// <summary>
        /// Being static, it is shared by every instance.
        /// </summary>
        public static System.Action Changed;    // raised when the warp view switches on or off

        /// <summary>
        /// Acts only on a change in warp state. It then shows stars or streaks, builds the frames
        /// the first time warp starts, and raises Changed.
        /// </summary>
        void Update()
        {
            // Unscaled time keeps the streaks moving even when the time scale is 0.
            timer -= Time.unscaledDeltaTime;
            bool w = ShipLink.Warp > 0;
            if (w != warp)
            {
                warp = w;
                if (stars != null) stars.enabled = !w;
                if (streaks != null) streaks.enabled = w;
                if (w && frames == null) Draw();
                Changed?.Invoke();
            }
            // The timer limits texture swaps to roughly once per 0.07 s.
            if (!warp || streakMat == null || frames == null || timer > 0) return;
            timer = .07f;
            // The frame follows the clock at 14 frames per second. For example, at t = 1.0, 14 % 6
            // gives frame 2.
            int f = Mathf.FloorToInt(Time.unscaledTime * 14) % Frames;
            streakMat.SetTexture("_EmissionMap", frames[f]);
        }

        /// <summary>
        /// The generated textures are destroyed along with the component.
        /// </summary>
        void OnDestroy() { if (frames != null) foreach (var t in frames) if (t) Destroy(t); }

        /// <summary>
        /// Draws six looping frames of 460 rays spreading from a focus point. It runs once, and its
        /// result is kept.
        /// </summary>
        void Draw()
        {
            frames = new Texture2D[Frames];
            const int N = 460;
            // The fixed seed gives the same rays on every build.
            var ran = new System.Random(21);
            var ang = new float[N]; var wide = new float[N]; var ph = new float[N]; var beat = new float[N];
            for (int i = 0; i < N; i++)
            {
                ang[i] = (float)(ran.NextDouble() * Mathf.PI * 2);
                wide[i] = .35f + .65f * (float)ran.NextDouble();
                ph[i] = (float)ran.NextDouble();
                beat[i] = .05f + .08f * (float)ran.NextDouble();
            }
            // Pixels per world unit along the arc and up the height.
            float tx = W / arcWidth, ty = Hpx / arcHeight;
            // The focus sits 74% of the way across and halfway up.
            var orb = new Vector2(arcWidth * .74f, arcHeight * .5f);
            var tint = new Color(.62f, .92f, 1);
            for (int k = 0; k < Frames; k++)
            {
                var px = new Color32[W * Hpx];
                for (int i = 0; i < N; i++)
                {
                    var out_ = new Vector2(Mathf.Cos(ang[i]), Mathf.Sin(ang[i]));
                    for (float u = 1.5f; u < 90f; u += .08f)
                    {
                        var pt = orb + out_ * u;
                        int x = Mathf.RoundToInt(pt.x * tx), y = Mathf.RoundToInt(pt.y * ty);
                        // Once u passes 12, an off-texture sample ends the ray; before that it is
                        // only skipped.
                        if (x < 0 || y < 0 || x >= W || y >= Hpx) { if (u > 12) break; continue; }
                        // Pulses repeat every 1/beat units along the ray. Each frame shifts them
                        // 1/6 of a period outward, so frame 5 wraps cleanly back to frame 0. With
                        // beat = 0.1, pulses are 10 apart and move about 1.67 per frame.
                        float s = Mathf.Repeat(u * beat[i] - ph[i] - k / (float)Frames, 1);
                        // The brightness is a triangle peaking at s = 0.2 that is nonzero for s
                        // below about 0.42. It fades in over the first 22 units and is scaled by
                        // the ray's width.
                        float v = Mathf.Clamp01(1 - Mathf.Abs(s - .2f) * 4.5f) * Mathf.Min(1, u / 22) * wide[i];
                        if (v <= .01f) continue;
                        // Uses the larger of the stored red value and the new one, so where rays
                        // cross the brighter one is kept.
                        byte b = (byte)Mathf.Clamp(Mathf.Max(px[y * W + x].r, v * 255), 0, 255);
                        var c32 = new Color32((byte)(b * tint.r), (byte)(b * tint.g), (byte)(b * tint.b), 255);
                        px[y * W + x] = c32;
                        // A half-bright copy goes one row below if that pixel is dimmer.
                        if (y + 1 < Hpx && px[(y + 1) * W + x].r < c32.r / 2)
                            px[(y + 1) * W + x] = new Color32((byte)(c32.r / 2), (byte)(c32.g / 2), (byte)(c32.b / 2), 255);
                    }
                }
                // The texture has no mipmaps and clamps at its edges.
                var t = new Texture2D(W, Hpx, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                t.SetPixels32(px); t.Apply(); frames[k] = t;
            }
            streakMat.SetTexture("_EmissionMap", frames[0]);
        }
    }
}
