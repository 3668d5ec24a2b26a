/*
 * Builds the door and console dressing as geometry added to Batch objects: arched surrounds from
 * nested outlines, console units swept from a five-point profile along a rounded plan path, two
 * door-leaf GameObjects, text plates and round buttons. CabinLeaf and Seam are each created on
 * first access and cached in static fields, so every leaf shares one instance of each. SlopeFrame
 * and SlopeLength read the same slope constants as Unit. A screen placed with them lines up with
 * the glass band Unit draws, and changing SlopeLowY, SlopeHighY or SlopeHighD moves both together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Enterprise.Player;
using Enterprise.Net;

namespace Enterprise.Deck
{
    // Door dressing built as real geometry: arched glow-and-cream
    // surrounds, wedge-shaped console units, door leaves, text plates
    // and round buttons.

    public static class DoorLook
    {
        public static readonly Color CabinLeafColor = new Color(0.92f, 0.9f, 0.85f);

        /// <summary>
        /// Passed to all three ArchOpen calls in Surround, so the nested outlines share one segment
        /// count.
        /// </summary>
        public const int Seg = 5;
        /// <summary>
        /// Default console depth. The front face ends up at z = -depth and the back at z = 0.
        /// </summary>
        public const float UnitDepth = 0.5f;
        static Material cabinLeaf;
        public static Material CabinLeaf
        {
            get
            {
                // Unity's == also reports a destroyed material as null, so a destroyed material is
                // rebuilt here rather than returned.
                if (cabinLeaf == null)
                {
                    // Starts from a copy of LookKit.Cream, then overrides its colour and
                    // smoothness.
                    cabinLeaf = new Material(LookKit.Cream) { name = "Look_cabinleaf" };
                    cabinLeaf.color = CabinLeafColor;
                    // Setting color writes only _Color, so shaders that read _BaseColor get the
                    // colour here. The check skips shaders that lack the property.
                    if (cabinLeaf.HasProperty("_BaseColor"))
                        cabinLeaf.SetColor("_BaseColor", CabinLeafColor);
                    if (cabinLeaf.HasProperty("_Smoothness"))
                        cabinLeaf.SetFloat("_Smoothness", 0.6f);
                }
                return cabinLeaf;
            }
        }
        public static readonly Color SeamColor = new Color(0.42f, 0.44f, 0.48f);
        static Material seam;
        static Material Seam
        {
            get
            {
                if (seam == null)
                {
                    seam = new Material(LookKit.Groove) { name = "Look_seam" };
                    seam.color = SeamColor;
                    if (seam.HasProperty("_BaseColor"))
                        seam.SetColor("_BaseColor", SeamColor);
                }
                return seam;
            }
        }

        // Doorway surround: glow border + cream backer, arch on top.
        public static void Surround(Batch b, float hw, float h, float r,
                                    float glowT = 0.065f, float creamT = 0.15f)
        {
            // Each outline grows outward from the one inside it. Width gains twice the thickness,
            // one per side, while height and radius gain it once, because only the top edge moves
            // up. Example with hw 0.6, h 2.2, r 0.6 and the defaults: inner 1.2 wide; glow 1.33
            // wide, 2.265 high, radius 0.665; backer 1.63 wide, 2.415 high, radius 0.815.
            var inner = LookKit.ArchOpen(2f * hw, h, r, Seg);
            var glow  = LookKit.ArchOpen(2f * (hw + glowT), h + glowT, r + glowT, Seg);
            var back  = LookKit.ArchOpen(2f * (hw + glowT + creamT),
                                         h + glowT + creamT, r + glowT + creamT, Seg);
            // Each band is bounded by the previous band's outer outline, so the glow and cream
            // bands share an edge with no gap.
            b.Frame3D(LookKit.WarmGlow, glow, inner, 0f, -0.07f);
            b.Frame3D(LookKit.Cream,    back, glow,  0f, -0.11f);
        }

        // Console unit: a wedge profile swept along its length, the ends
        // rounded in plan.  Front (-z) face is upright to SlopeLowY, then a
        // glass slope climbs to full height at SlopeHighD.
        //
        // The profile is split into bands, each with its own material:
        // glow strip, cream front, glass slope, cream top.
        private const float SlopeLowY  = 0.6f;
        private const float SlopeHighY = 0.9f;
        private const float SlopeHighD = 0.16f;

        public static void Unit(Batch b, float len, float depth = UnitDepth,
                                bool collide = true)
        {
            // Points are (depth toward the front, height). Band s spans sec[s] to sec[s+1], so sec
            // must hold one more entry than mats and nrm. The glow strip is the bottom 0.07.
            var sec = new[] { new Vector2(depth, 0f),
                              new Vector2(depth, 0.07f),
                              new Vector2(depth, SlopeLowY),
                              new Vector2(SlopeHighD, SlopeHighY),
                              new Vector2(0f, SlopeHighY) };
            var mats = new[] { LookKit.CoolGlow, LookKit.Cream,
                               LookKit.BlueGlass, LookKit.Cream };
            // One normal per band, constant across it. At the default depth the slope rises 0.3
            // over 0.34, and (0, 0.75, -0.66) is perpendicular to that direction.
            var nrm = new[] { new Vector3(0,0,-1), new Vector3(0,0,-1),
                              new Vector3(0, 0.75f, -0.66f), new Vector3(0,1,0) };

            // Plan rounding length at each end, capped at half the length so the two ends never
            // cross. For len 0.3, foot is 0.15 and the ends meet at x = 0.
            float foot = Mathf.Min(0.22f, len * 0.5f);
            var path = new List<Vector2>();
            // Quarter turn in 15° steps. x moves inward by foot·(1 − cos t), while y = sin t
            // scales the profile depth. At the very end the depth is 0, so the unit narrows to its
            // back plane. At t = 30° the x inset is 0.134·foot and the depth is halved.
            for (int i = 0; i <= 6; i++) {
                float t = i * 90f / 6 * Mathf.Deg2Rad;
                path.Add(new Vector2(-len * 0.5f + foot * (1 - Mathf.Cos(t)),
                                     Mathf.Sin(t)));
            }
            // Walked backwards so the path runs left to right. The step from its first point to
            // the last point of the loop above is the straight middle run.
            for (int i = 6; i >= 0; i--) {
                float t = i * 90f / 6 * Mathf.Deg2Rad;
                path.Add(new Vector2( len * 0.5f - foot * (1 - Mathf.Cos(t)),
                                     Mathf.Sin(t)));
            }
            for (int p = 0; p < path.Count - 1; p++) {
                var p0 = path[p]; var p1 = path[p + 1];
                // When len ≤ 0.44, foot equals len/2 and both ends meet at x = 0, giving a
                // zero-length middle step that would make degenerate quads.
                if (Mathf.Abs(p1.x - p0.x) < 1e-5f && Mathf.Abs(p1.y - p0.y) < 1e-5f) continue;
                for (int s = 0; s < mats.Length; s++) {
                    // z = -p.y · sec.x, so each profile point is pulled toward the back plane by
                    // the plan factor of that path point.
                    var qa = new Vector3(p0.x, sec[s].y,     -p0.y * sec[s].x);
                    var qb = new Vector3(p0.x, sec[s+1].y,   -p0.y * sec[s+1].x);
                    var qc = new Vector3(p1.x, sec[s].y,     -p1.y * sec[s].x);
                    var qd = new Vector3(p1.x, sec[s+1].y,   -p1.y * sec[s+1].x);
                    // Corners go around the quad: low and high at p0, low and high at p1.
                    b.Quad(mats[s], qa, qc, qd, qb, nrm[s]);
                }
            }
            // The box covers only the upright block below the slope, full length including the
            // rounded ends. At the default depth it is centred at (0, 0.3, -0.25) with size (len,
            // 0.6, 0.5).
            if (collide)
                b.Solid(new Vector3(0, SlopeLowY * 0.5f, -depth * 0.5f),
                        new Vector3(len, SlopeLowY, depth));
        }

        // Screen frame for the slope: centred halfway up the glass slope,
        // lifted slightly off it along the slope's normal.
        public static void SlopeFrame(float depth, out Vector3 pos, out Quaternion rot)
        {
            // Midpoint of the slope's depth and height. At the default depth this gives (0, 0.75,
            // -0.33), then 0.004 outward.
            float k = (depth + SlopeHighD) * 0.5f;
            float y = (SlopeLowY + SlopeHighY) * 0.5f;
            var norm = new Vector3(0, 0.75f, -0.66f).normalized;
            // Perpendicular to the normal (0.75·0.66 − 0.66·0.75 = 0), running up the slope toward
            // the back.
            var up = new Vector3(0, 0.66f, 0.75f).normalized;   // surface direction
            pos = new Vector3(0, y, -k) + norm * 0.004f;
            // Local +z points into the glass and local up points along the slope.
            rot = Quaternion.LookRotation(-norm, up);
        }

        public static float SlopeLength(float depth)
        {
            // At the default depth, dy 0.3 and dz 0.34 give about 0.453.
            float dy = SlopeHighY - SlopeLowY, dz = depth - SlopeHighD;
            return Mathf.Sqrt(dy * dy + dz * dz);
        }

        // Two leaf GameObjects (both named "Leaf"), each a slab with a
        // recessed panel.  Lift leaves are red with a black gloss mark;
        // cabin leaves carry a seam at the meeting edge.
        public static Transform[] Leaves(Transform doors, float hw, float h, bool lift)
        {
            var ls = new Transform[2];
            float[] s = { -1f, 1f };
            for (int i = 0; i < 2; i++) {
                // Each leaf is hw wide and centred at ±hw/2, so the closed pair spans 2·hw with
                // the meeting edge at x = 0.
                var lf = DeckKit.Node("Leaf", doors,
                                      new Vector3(s[i] * hw * 0.5f, h * 0.5f, 0f), 0f);
                var b = new Batch();
                // The slab is 0.05 thick and centred, so its front face is at z = -0.025. The
                // panel ring at -0.0255 and the marks at -0.0262 sit just in front of it.
                b.Box(lift ? LookKit.Red : CabinLeaf,
                      Vector3.zero, new Vector3(hw, h, 0.05f), collide: true);
                // One recessed panel face down the leaf: rounded frame ring.
                float fz = -0.0255f;
                // The inner rectangle is 0.02 narrower, leaving a 0.01 frame band per side. Both
                // are shifted 0.02 toward the leaf's outer edge.
                var po  = LookKit.Shift(LookKit.RoundRect(hw - 0.12f, h - 0.3f, 0.07f, 3),
                                        new Vector2(s[i] * 0.02f, 0));
                var pih = LookKit.Shift(LookKit.RoundRect(hw - 0.14f, h - 0.32f, 0.06f, 3),
                                        new Vector2(s[i] * 0.02f, 0));
                b.Ring(lift ? LookKit.Dark : LookKit.Groove, po, pih, fz, -1, flip: true);
                // Meeting edge in leaf-local space, 0.007 in from it. The left leaf (s = -1) is
                // centred at -hw/2, so its meeting edge is local +hw/2. Only the cabin seam uses
                // it.
                float jamb = -s[i] * (hw * 0.5f - 0.007f);
                if (lift) {
                    // A tall tapering stroke ending in a hook near the bottom.
                    float cy = h * 0.5f - 0.22f;
                    float cay = -h * 0.5f + 0.32f;
                    float t = 0.024f, w = 0.085f;
                    var pts = new System.Collections.Generic.List<Vector2>();
                    pts.Add(new Vector2(0f, cy));
                    pts.Add(new Vector2(t * 0.5f, cy - 0.01f));
                    pts.Add(new Vector2(w * 0.5f, cay + 0.07f));
                    pts.Add(new Vector2(w * 0.5f * 0.85f, cay + 0.03f));
                    pts.Add(new Vector2(w * 0.5f * 0.5f, cay + 0.006f));
                    pts.Add(new Vector2(0f, cay));
                    // Mirrored per leaf, measured from the meeting edge.
                    var plan = new System.Collections.Generic.List<Vector2>();
                    for (int i2 = 0; i2 < pts.Count; i2++)
                        plan.Add(new Vector2(-s[i]*hw*0.5f + s[i] * pts[i2].x, pts[i2].y));
                    b.Poly(LookKit.BlackGloss, plan, -0.0262f, -1);
                } else {
                    // At 0.003 deep around -0.0262, the strip spans -0.0277 to -0.0247 and so
                    // breaks the slab face. Its height leaves 0.02 clear at the top and bottom.
                    b.Box(Seam, new Vector3(jamb, 0f, -0.0262f),
                          new Vector3(0.014f, h - 0.04f, 0.003f), collide: false);
                }
                b.Build(lf, "Mesh");
                ls[i] = lf;
            }
            return ls;
        }

        public static LookPlate Plate(Transform parent, Vector3 pos, Quaternion rot,
                                      float width, float height)
        {
            // Init builds the plate's hidden canvas. Text and lines are added afterwards through
            // the returned plate.
            var go = new GameObject("Plate", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            var plate = go.AddComponent<LookPlate>();
            plate.Init(width, height);
            return plate;
        }

        // Round push button: a flat disc with a larger dark bezel behind it,
        // and a box collider a little wider than the disc for aiming.
        public static GameObject Button(Transform parent, Vector3 pos, Quaternion rot,
                                        float radius, Material mat, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;

            var b = new Batch();
            // The disc is 0.008 thick, 0.004 in front of the origin. The bezel is thinner, at
            // 0.001, so the disc stays ahead of the wider dark ring.
            using (b.Frame(new Vector3(0f, 0f, -0.004f), Quaternion.Euler(90f, 0f, 0f)))
                b.Cyl(mat, Vector3.zero, radius, 0.008f, 14, true, true, -1f);
            b.Build(go.transform, "Mesh").GetComponent<MeshRenderer>().shadowCastingMode =
                ShadowCastingMode.Off;

            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0f, -0.02f);
            // The collider is 2.6·radius across, wider than the 2·radius disc but narrower than
            // the 2.9·radius bezel. Along z it spans -0.05 to 0.01.
            col.size = new Vector3(radius * 2.6f, radius * 2.6f, 0.06f);

            var bezel = new Batch();
            using (bezel.Frame(new Vector3(0f, 0f, -0.001f), Quaternion.Euler(90f, 0f, 0f)))
                bezel.Cyl(LookKit.Dark, Vector3.zero, radius * 1.45f, 0.004f, 14, true, true, -1f);
            bezel.Build(go.transform, "Bezel").GetComponent<MeshRenderer>().shadowCastingMode =
                ShadowCastingMode.Off;
            return go;
        }
    }
}
