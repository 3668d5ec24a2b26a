/*
 * Builds cabin furniture, wall and ceiling pieces by emitting boxes, cylinders, triangles and
 * outlines into a Batch, each in its own local coordinates with y up, drawn from LookKit
 * materials. Larger pieces call shared helpers: the bed uses the arrowhead emblem, the bedside
 * table uses the lamp, the porthole wall uses portholes and sconces, and the ceiling uses slab
 * pieces and beams. Many pieces end with a Solid box over their extent, and beds, benches and
 * chairs also add labelled Seat points. The only shared state is the Batch and the frame it
 * currently draws in, which using-blocks around b.Frame open for tilted or offset parts such as
 * pillows, beams and shelf props.
 */
using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>Mid-century furniture and couple personal items for one cabin.</summary>
    public static class CabinFurniture
    {
        /// <summary>
        /// Full desk height. The 0.04 thick top is centred at 0.74, so its upper face is at 0.76,
        /// and Desk sizes its legs and its Solid from this value.
        /// </summary>
        public const float DeskTop = 0.76f;

        /// <summary>
        /// Shorthand properties that read LookKit on each access rather than caching a material.
        /// </summary>
        private static Material Wood => LookKit.Wood;
        private static Material Chrome => LookKit.Chrome;

        /// <summary>
        /// w runs along x and l along z, with the head end at +z, where the pillows and headboard
        /// go. The blanket is centred at -0.14l with half-length 0.31l, so it spans -0.45l to
        /// +0.17l. The thin pillow-coloured strip at +0.17l lies along its head edge, and the two
        /// 0.22 high side panels hang the blanket down both long sides.
        /// </summary>
        public static void Bed(Batch b, float w, float l, bool headboard = true)
        {
            b.Box(LookKit.Dark, new Vector3(0f, 0.10f, 0f), new Vector3(w - 0.35f, 0.16f, l - 0.35f));
            b.Box(Wood, new Vector3(0f, 0.22f, 0f), new Vector3(w, 0.08f, l));
            b.Box(LookKit.Pillow, new Vector3(0f, 0.34f, 0f), new Vector3(w - 0.10f, 0.16f, l - 0.10f));
            b.Box(LookKit.Blanket, new Vector3(0f, 0.425f, -l * 0.14f), new Vector3(w - 0.06f, 0.050f, l * 0.62f));
            b.Box(LookKit.Pillow, new Vector3(0f, 0.428f, l * 0.17f), new Vector3(w - 0.07f, 0.052f, 0.09f));
            b.Box(LookKit.Blanket, new Vector3(-(w * 0.5f - 0.035f), 0.31f, -l * 0.14f), new Vector3(0.05f, 0.22f, l * 0.62f));
            b.Box(LookKit.Blanket, new Vector3(w * 0.5f - 0.035f, 0.31f, -l * 0.14f), new Vector3(0.05f, 0.22f, l * 0.62f));

            // Width is capped so wide beds keep normal pillows: w 1.4 gives 0.504, while w 2.5
            // gives 0.9, which is capped to 0.7. The two pillows sit at x = ±0.23w and 0.30 in
            // from the head end.
            float pillowW = Mathf.Min(0.7f, w * 0.36f);
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 corner = new Vector3(s * (w * 0.23f), 0.5f, l * 0.5f - 0.30f);
                // Each pillow is tilted -8° about x. The emblem is drawn at y 0.0615, just above
                // the pillow's half-height of 0.06, so it sits on the top face.
                using (b.Frame(corner, Quaternion.Euler(-8f, 0f, 0f)))
                {
                    b.Box(LookKit.Pillow, Vector3.zero, new Vector3(pillowW, 0.12f, 0.42f));
                    Delta(b, new Vector3(0f, 0.0615f, 0f), 0.20f, LookKit.Steel);
                }
            }

            if (headboard)
            {
                // The headboard is 0.12 thick and centred 0.06 beyond l/2, so its front face is
                // flush with the head end. Its top reaches 1.35, which the 0.03 bronze cap centred
                // at 1.36 covers.
                b.Box(LookKit.TanPadded, new Vector3(0f, 0.85f, l * 0.5f + 0.06f), new Vector3(w + 0.30f, 1.0f, 0.12f));
                b.Box(LookKit.Bronze, new Vector3(0f, 1.36f, l * 0.5f + 0.06f), new Vector3(w + 0.32f, 0.03f, 0.13f));
            }
            // The Solid spans the full footprint and is 0.60 high. It does not include the
            // headboard.
            b.Solid(new Vector3(0f, 0.30f, 0f), new Vector3(w, 0.60f, l));
            // The Seat is 1 m in from the head end, turned 180° so it faces the head.
            b.Seat(new Vector3(0f, 0.45f, l * 0.5f - 1f), 180f, "Bed", lying: true);
        }

        /// <summary>Flat arrowhead-shaped triangle pair lying in the horizontal plane.</summary>
        public static void Delta(Batch b, Vector3 c, float size, Material m)
        {
            // Tip a points to +z, the rear corners sit at ±0.38·size, and 'bulge' pulls the rear
            // centre forward into a notch. The two triangles share edge a–bulge. For size 0.20:
            // tip at z +0.10, corners at (±0.076, -0.10), notch at z -0.032.
            Vector3 n = Vector3.up;
            Vector3 a = c + new Vector3(0f, 0f, 0.5f * size);
            Vector3 d = c + new Vector3(-0.38f * size, 0f, -0.5f * size);
            Vector3 e = c + new Vector3(0.38f * size, 0f, -0.5f * size);
            Vector3 bulge = c + new Vector3(0f, 0f, -0.16f * size);
            b.Tri(m, a, bulge, d, n);
            b.Tri(m, a, e, bulge, n);
        }

        /// <summary>Welded steel bunk bed.</summary>
        public static void BunkBed(Batch b, float w, float l)
        {
            // Two identical tiers, with the upper one raised 1.05. Each tier gets a frame,
            // mattress, blanket, head pillow and a side rail on the +x edge, which is the same
            // side as the ladder.
            foreach (float y in new[] { 0f, 1.05f })
            {
                b.Box(Wood, new Vector3(0f, y + 0.28f, 0f), new Vector3(w, 0.08f, l));
                b.Box(LookKit.Pillow, new Vector3(0f, y + 0.38f, 0f), new Vector3(w - 0.08f, 0.13f, l - 0.08f));
                b.Box(LookKit.Blanket, new Vector3(0f, y + 0.455f, -l * 0.14f), new Vector3(w - 0.06f, 0.04f, l * 0.6f));
                b.Box(LookKit.Pillow, new Vector3(0f, y + 0.49f, l * 0.5f - 0.25f), new Vector3(w * 0.7f, 0.1f, 0.34f));
                b.Box(Wood, new Vector3(w * 0.5f - 0.015f, y + 0.55f, 0f), new Vector3(0.03f, 0.2f, l - 0.3f));
            }
            // Four 2.1 high steel corner posts, inset 0.025 so they sit inside the w×l footprint.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    b.Box(LookKit.Steel, new Vector3(sx * (w * 0.5f - 0.025f), 1.05f, sz * (l * 0.5f - 0.025f)), new Vector3(0.05f, 2.1f, 0.05f));
            // One padded panel at the head end behind each tier, placed 0.04 beyond l/2.
            b.Box(TanPad, new Vector3(0f, 0.9f, l * 0.5f + 0.04f), new Vector3(w, 0.55f, 0.07f));
            b.Box(TanPad, new Vector3(0f, 1.95f, l * 0.5f + 0.04f), new Vector3(w, 0.35f, 0.07f));
            // Chrome ladder only on the outboard side; the head end is the padded bulkhead.
            float ox = w * 0.5f + 0.03f;
            foreach (float sz in new[] { -0.17f, 0.17f })
                b.Box(Chrome, new Vector3(ox, 0.8f, -l * 0.5f + 0.5f + sz), new Vector3(0.03f, 1.6f, 0.03f));
            // Five rungs from 0.25 up to 1.37 in 0.28 steps, all within the 1.6 high rails.
            for (int i = 0; i < 5; i++)
                b.Box(Chrome, new Vector3(ox, 0.25f + i * 0.28f, -l * 0.5f + 0.5f), new Vector3(0.03f, 0.03f, 0.34f));
            b.Solid(new Vector3(0f, 1.05f, 0f), new Vector3(w, 2.1f, l));
            // The lower Seat is at 0.45 and the upper one at 1.5, which is the 1.05 tier offset
            // plus the same 0.45.
            b.Seat(new Vector3(0f, 0.45f, l * 0.5f - 1f), 180f, "Lower bunk", lying: true);
            b.Seat(new Vector3(0f, 1.5f, l * 0.5f - 1f), 180f, "Upper bunk", lying: true);
        }

        private static Material TanPad => LookKit.TanPadded;

        /// <summary>Walnut bedside table with a mushroom lamp on top.</summary>
        public static void BedsideTable(Batch b)
        {
            // The 0.10 wood top is centred at 0.38, so its upper face is at 0.43, which is where
            // the lamp base is placed. The Solid is 0.44 high and leaves the lamp out.
            b.Box(LookKit.Dark, new Vector3(0f, 0.20f, 0f), new Vector3(0.32f, 0.25f, 0.32f));
            b.Box(Wood, new Vector3(0f, 0.38f, 0f), new Vector3(0.42f, 0.10f, 0.42f));
            MushroomLamp(b, new Vector3(0f, 0.43f, 0f));
            b.Solid(new Vector3(0f, 0.22f, 0f), new Vector3(0.42f, 0.44f, 0.42f));
        }

        /// <summary>Brass base, slim bronze stem, red bell shade with a warm lit underside.</summary>
        public static void MushroomLamp(Batch b, Vector3 baseCentre)
        {
            // baseCentre is the surface the lamp stands on. The foot is 0.02 high and centred at
            // +0.01, so it rests on that surface. The stem is centred at 0.12 with height 0.24.
            // The shade is centred at 0.22, and the downward disc at 0.222 has radius 0.125, just
            // inside the shade's 0.13.
            b.Cyl(LookKit.Bronze, baseCentre + new Vector3(0f, 0.01f, 0f), 0.07f, 0.02f, 12);
            b.Cyl(LookKit.Bronze, baseCentre + new Vector3(0f, 0.12f, 0f), 0.010f, 0.24f, 8);
            b.Ellipsoid(LookKit.LampShade, baseCentre + new Vector3(0f, 0.22f, 0f), 0.13f, 0.09f, 0.13f, 12, 4, true);
            b.Disc(LookKit.WarmSoft, baseCentre + new Vector3(0f, 0.222f, 0f), Vector3.down, 0.125f, 12);
        }

        public static void Bench(Batch b, float len, float depth = 0.55f)
        {
            // The backrest and its steel cap sit at the +z edge, so every Seat faces 180°.
            b.Box(LookKit.Dark, new Vector3(0f, 0.08f, 0f), new Vector3(len - 0.1f, 0.14f, depth - 0.1f));
            b.Box(LookKit.GreyLeather, new Vector3(0f, 0.30f, 0f), new Vector3(len, 0.30f, depth));
            b.Box(LookKit.GreyLeather, new Vector3(0f, 0.78f, depth * 0.5f - 0.08f), new Vector3(len, 0.62f, 0.16f));
            b.Box(LookKit.Steel, new Vector3(0f, 1.10f, depth * 0.5f - 0.08f), new Vector3(len + 0.02f, 0.03f, 0.17f));
            b.Solid(new Vector3(0f, 0.55f, 0f), new Vector3(len, 1.1f, depth));
            // Seats are spaced one per 0.75 of length, with at least one. For len 2.0, floor(2.67)
            // gives 2 seats centred at x -0.5 and +0.5. For len 0.5 a single seat sits at x 0.
            int seats = Mathf.Max(1, Mathf.FloorToInt(len / 0.75f));
            for (int i = 0; i < seats; i++)
                b.Seat(new Vector3(((i + 0.5f) / seats - 0.5f) * len, 0.45f, -0.03f), 180f, "Bench", lying: false);
        }

        public static void Desk(Batch b, float len, float depth)
        {
            // Black gloss top on slim chrome legs at the corners, high back panel.
            b.Box(LookKit.BlackGloss, new Vector3(0f, 0.74f, 0f), new Vector3(len, 0.04f, depth));
            // Each leg is DeskTop - 0.04 = 0.72 high and centred at 0.36, so it reaches the
            // underside of the top. Legs are inset 0.05 from each corner.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    b.Box(Chrome, new Vector3(sx * (len * 0.5f - 0.05f), (DeskTop - 0.04f) * 0.5f, sz * (depth * 0.5f - 0.05f)), new Vector3(0.035f, DeskTop - 0.04f, 0.035f));
            // The panel spans 0.465 to 0.715, ending just under the top at the +z edge, and is 0.2
            // shorter than the desk.
            b.Box(LookKit.BlackGloss, new Vector3(0f, 0.59f, depth * 0.5f - 0.04f), new Vector3(len - 0.2f, 0.25f, 0.02f));
            // The Solid is centred at 0.38 with height 0.76, so it runs from the floor to the desk
            // surface.
            b.Solid(new Vector3(0f, 0.38f, 0f), new Vector3(len, DeskTop, depth));
        }

        /// <summary>Black-leather office chair with a five-star chrome base and a gaslift column.</summary>
        public static void DeskChair(Batch b)
        {
            // The backrest is at -z, so the Seat has yaw 0 and faces +z.
            b.Seat(new Vector3(0f, 0.52f, 0f), 0f, "Desk chair", lying: false);
            b.Box(LookKit.BlackLeather, new Vector3(0f, 0.48f, 0f), new Vector3(0.5f, 0.08f, 0.5f));
            b.Box(LookKit.BlackLeather, new Vector3(0f, 0.80f, -0.24f), new Vector3(0.46f, 0.55f, 0.07f));
            b.Cyl(Chrome, new Vector3(0f, 0.27f, 0f), 0.025f, 0.34f, 8);
            // Five spokes, 72° apart, starting toward +z. Each rod runs from the column foot at y
            // 0.07 out to radius 0.27 at y 0.03, so the spokes slope slightly downward.
            for (int i = 0; i < 5; i++)
            {
                float a = i * 72f * Mathf.Deg2Rad;
                Vector3 end = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.27f;
                b.Rod(Chrome, new Vector3(0f, 0.07f, 0f), end + new Vector3(0f, 0.03f, 0f), 0.014f, 6);
            }
            b.Solid(new Vector3(0f, 0.45f, 0f), new Vector3(0.50f, 0.90f, 0.50f));
        }

        /// <summary>Black leather lounge chair with wooden side panels and steel tube legs.</summary>
        public static void Armchair(Batch b, Material leather = null)
        {
            // When no material is passed, black leather is used, so callers only pass one to
            // recolour the upholstery.
            if (leather == null) leather = LookKit.BlackLeather;
            b.Seat(new Vector3(0f, 0.52f, 0.03f), 0f, "Armchair", lying: false);
            b.Box(leather, new Vector3(0f, 0.42f, 0.03f), new Vector3(0.70f, 0.20f, 0.74f));
            b.Box(leather, new Vector3(0f, 0.72f, -0.30f), new Vector3(0.70f, 0.50f, 0.14f));
            // On each side: a wood side panel at x ±0.37, a leather armrest, a front and a back
            // chrome leg that splay 0.06 outward in z as they drop to the floor, and a 0.80 floor
            // runner joining the leg feet.
            foreach (float sx in new[] { -1f, 1f })
            {
                b.Box(Wood, new Vector3(sx * 0.37f, 0.45f, 0f), new Vector3(0.05f, 0.40f, 0.80f));
                b.Box(leather, new Vector3(sx * 0.31f, 0.58f, 0.02f), new Vector3(0.10f, 0.10f, 0.74f));
                b.Rod(Chrome, new Vector3(sx * 0.33f, 0.28f, 0.34f), new Vector3(sx * 0.33f, 0.02f, 0.40f), 0.014f, 6);
                b.Rod(Chrome, new Vector3(sx * 0.33f, 0.28f, -0.30f), new Vector3(sx * 0.33f, 0.02f, -0.36f), 0.014f, 6);
                b.Box(Chrome, new Vector3(sx * 0.33f, 0.012f, 0f), new Vector3(0.03f, 0.024f, 0.80f));
            }
            b.Solid(new Vector3(0f, 0.45f, 0f), new Vector3(0.8f, 0.9f, 0.8f));
        }

        /// <summary>Brass tray on a white pedestal with a round foot.</summary>
        public static void CoffeeTable(Batch b, float radius = 0.45f, float height = 0.46f)
        {
            // The top is 0.03 thick and centred at height - 0.015, so its upper face is exactly at
            // height. The pedestal fills the space from the floor up to the top, and the foot uses
            // 0.6 of the radius.
            b.Cyl(LookKit.Bronze, new Vector3(0f, height - 0.015f, 0f), radius, 0.03f, 24);
            b.Cyl(LookKit.White, new Vector3(0f, (height - 0.03f) * 0.5f, 0f), radius * 0.28f, height - 0.03f, 14);
            b.Cyl(LookKit.White, new Vector3(0f, 0.015f, 0f), radius * 0.6f, 0.03f, 16);
            // The round table gets a square Solid with side 2·radius.
            b.Solid(new Vector3(0f, height * 0.5f, 0f), new Vector3(radius * 2f, height, radius * 2f));
        }

        /// <summary>Fitted walnut wardrobe standing on the floor.</summary>
        public static void Wardrobe(Batch b, float w, float d, float h = 2.1f)
        {
            // The body and the Solid have the same w×h×d extent, with the front facing -z.
            b.Box(Wood, new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, d));
            // Two doors and a warm indirect glow around the top edge.
            b.Box(LookKit.Dark, new Vector3(0f, h * 0.5f, -d * 0.5f - 0.003f), new Vector3(0.012f, h - 0.1f, 0.006f));
            b.Box(LookKit.WarmGlow, new Vector3(0f, h - 0.06f, -d * 0.5f - 0.004f), new Vector3(w - 0.10f, 0.02f, 0.006f));
            b.Box(Chrome, new Vector3(-0.07f, 1.0f, -d * 0.5f - 0.012f), new Vector3(0.015f, 0.30f, 0.02f));
            b.Box(Chrome, new Vector3(0.07f, 1.0f, -d * 0.5f - 0.012f), new Vector3(0.015f, 0.30f, 0.02f));
            b.Solid(new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, d));
        }

        /// <summary>Wall sconce with a warm glow strip, placed in the current frame.</summary>
        public static void Sconce(Batch b, float x, float y)
        {
            // Drawn on the -z side of the frame's z = 0 plane. The back plate spans z 0 to -0.06,
            // and the glow strip at -0.062 sits just in front of it.
            b.Box(LookKit.Cream, new Vector3(x, y, -0.03f), new Vector3(0.07f, 0.34f, 0.06f));
            b.Box(LookKit.WarmGlow, new Vector3(x, y, -0.062f), new Vector3(0.035f, 0.26f, 0.006f));
        }

        /// <summary>Framed porthole centred at (x, y) in the current frame.</summary>
        public static void Porthole(Batch b, float x, float y, bool big = false)
        {
            // Both branches build three outlines centred on (x, y): outer and inner bound the
            // bronze frame, and the slightly smaller hole gets the glow tube. The big branch
            // passes its outlines through Taper instead of Shift.
            if (big)
            {
                // Tapered window: the opening narrows toward the top.
                var outer = Taper(LookKit.RoundRect(0.524f, 0.95f, 0.22f, 5), 0.10f, 0.95f, x, y);
                var inner = Taper(LookKit.RoundRect(0.364f, 0.79f, 0.14f, 5), 0.10f, 0.95f, x, y);
                b.Frame3D(LookKit.Bronze, outer, inner, 0.020f, -0.10f, true);
                var hole = Taper(LookKit.RoundRect(0.35f, 0.776f, 0.13f, 5), 0.10f, 0.95f, x, y);
                b.Tube(LookKit.WarmGlow, hole, 0.010f, 0.014f, true, false);
            }
            else
            {
                var outer = LookKit.Shift(LookKit.RoundRect(0.50f, 0.9f, 0.20f, 4), new Vector2(x, y));
                var inner = LookKit.Shift(LookKit.RoundRect(0.36f, 0.76f, 0.13f, 4), new Vector2(x, y));
                b.Frame3D(LookKit.Bronze, outer, inner, 0.02f, -0.08f, true);
                var hole = LookKit.Shift(LookKit.RoundRect(0.345f, 0.745f, 0.12f, 4), new Vector2(x, y));
                b.Tube(LookKit.WarmGlow, hole, 0.010f, 0.014f, true, false);
            }
        }

        /// <summary>Narrows the outline linearly with height (width scaled by 1 - taper at y = h), then offsets it by (x, y).</summary>
        private static Vector2[] Taper(Vector2[] p, float taper, float h, float x, float y)
        {
            // Each x is scaled by 1 - taper·y/h using the point's own y, before the offset is
            // added. With taper 0.10 and h 0.95, a point at y 0.95 gets x × 0.9, a point at y 0 is
            // unchanged, and points below 0 are widened. The result is a new array.
            var r = new Vector2[p.Length];
            for (int i = 0; i < p.Length; i++)
                r[i] = new Vector2(p[i].x * (1f - taper * p[i].y / h) + x, p[i].y + y);
            return r;
        }

        /// <summary>
        /// A solid wall of width tw behind z = D with openings at the given xs, each fitted with a
        /// porthole; closely spaced portholes get a sconce between them.
        /// </summary>
        public static void PortholeWall(Batch b, float tw, float H, float D, float y0, float[] xs,
            Material wall = null, bool big = false)
        {
            // The slab is 0.2 thick and centred at D + 0.10, so its front face lies on z = D. yLow
            // and yHigh bound the band of openings above y0, and half is each opening's
            // half-width.
            if (wall == null) wall = LookKit.Cream;
            float yLow = y0 + (big ? 0.080f : 0.070f);
            float yHigh = y0 + (big ? 0.870f : 0.83f);
            float half = big ? 0.205f : 0.18f;
            float z = D + 0.10f;
            // The solid strip below the openings runs from 0 to yLow. The next line's strip runs
            // from yHigh up to H.
            b.Box(wall, new Vector3(0f, yLow * 0.5f, z), new Vector3(tw, yLow, 0.2f), true);
            b.Box(wall, new Vector3(0f, (yHigh + H) * 0.5f, z), new Vector3(tw, H - yHigh, 0.2f), true);
            // The cursor walks left to right, filling each pier between openings. The loop runs
            // xs.Length + 1 times so that its last pass fills from the last opening to the right
            // edge. xs must be ascending. For tw 4, xs {-1, 1} and half 0.18, the piers are [-2,
            // -1.18], [-0.82, 0.82] and [1.18, 2].
            float cursor = -tw * 0.5f;
            for (int i = 0; i <= xs.Length; i++)
            {
                float edge = i < xs.Length ? xs[i] - half : tw * 0.5f;
                // A gap of 0.001 or less, or a negative one where openings touch or overlap, emits
                // no pier.
                if (edge - cursor > 0.001f)
                    b.Box(wall, new Vector3((cursor + edge) * 0.5f, (yLow + yHigh) * 0.5f, z),
                        new Vector3(edge - cursor, yHigh - yLow, 0.2f), true);
                if (i < xs.Length) cursor = xs[i] + half;
            }
            // Each opening gets a thin 0.04 Solid at D + 0.12, inside the slab's thickness,
            // matching the hole's width and band height.
            for (int i = 0; i < xs.Length; i++)
                b.Solid(new Vector3(xs[i], (yLow + yHigh) * 0.5f, D + 0.12f),
                    new Vector3(half * 2f, yHigh - yLow, 0.04f));
            // The frame is moved to z = D, so portholes and sconces, which draw toward local -z,
            // sit on the wall's front face. The porthole centre is the middle of the band: (0.07 +
            // 0.83) / 2 = 0.45 for small and (0.08 + 0.87) / 2 = 0.475 for big.
            using (b.Frame(new Vector3(0f, 0f, D), 0f))
            {
                for (int i = 0; i < xs.Length; i++)
                    CabinFurniture.Porthole(b, xs[i], big ? y0 + 0.475f : y0 + 0.45f, big);
                // Only neighbouring pairs closer than 1.3 get a sconce. For xs {-0.6, 0.6} the gap
                // is 1.2, so a sconce goes at x 0 and y0 + 0.5. For a gap of 1.5 there is none.
                for (int i = 0; i + 1 < xs.Length; i++)
                    if (xs[i + 1] - xs[i] < 1.3f)  // one sconce between closely spaced portholes
                        CabinFurniture.Sconce(b, (xs[i] + xs[i + 1]) * 0.5f, y0 + 0.5f);
            }
        }

        /// <summary>
        /// Slatted ceiling with cross beams and a perimeter indirect glow. An optional recess
        /// (x0, z0, x1, z1) leaves a rectangular opening; beams passing over it are split either side.
        /// </summary>
        public static void Ceiling(Batch b, float hw, float D, float H, float beamStep, bool bronzeAngled,
            Vector4? recess = null)
        {
            // The recess packs x0, z0, x1, z1 into x, y, z, w. The slats are then laid as four
            // pieces: a full-width front strip from 0 to z0, a full-width back strip from z1 to D,
            // and left and right strips beside the opening. The recess must lie within -hw..hw and
            // 0..D.
            if (recess is Vector4 r)
            {
                CeilingPiece(b, H, -hw, 0f, hw, r.y);
                CeilingPiece(b, H, -hw, r.w, hw, D);
                CeilingPiece(b, H, -hw, r.y, r.x, r.w);
                CeilingPiece(b, H, r.z, r.y, hw, r.w);
            }
            else
            {
                CeilingPiece(b, H, -hw, 0f, hw, D);
            }
            // n is at least 2, giving n + 1 beams spread evenly from z 0.35 to D - 0.35. For D 5
            // and beamStep 1, n = round(4.4) = 4, so beams fall at 0.35, 1.425, 2.5, 3.575 and
            // 4.65.
            int n = Mathf.Max(2, Mathf.RoundToInt((D - 0.6f) / beamStep));
            for (int i = 0; i <= n; i++)
            {
                float z = 0.35f + (D - 0.7f) * i / n;
                // Angled beams alternate between +3.5° and -3.5° yaw, starting positive.
                float yaw = bronzeAngled ? (i % 2 == 0 ? 1f : -1f) * 3.5f : 0f;
                // A beam within 0.15 of the recess's z range is split. Each segment runs from 0.05
                // inside the side wall to the recess edge, less 0.1 in length.
                if (recess is Vector4 rr && z > rr.y - 0.15f && z < rr.w + 0.15f)
                {
                    // Broken beams, two segments either side of the opening.
                    float wl = -hw + 0.05f, wr = hw - 0.05f;
                    Beam(b, H, (wl + rr.x) * 0.5f, rr.x - wl - 0.1f, z, yaw, bronzeAngled);
                    Beam(b, H, (rr.z + wr) * 0.5f, wr - rr.z - 0.1f, z, yaw, bronzeAngled);
                    continue;
                }
                // A full-span beam. The bronze variant is 0.10 shorter than 2·hw.
                Beam(b, H, 0f, bronzeAngled ? hw * 2f - 0.10f : hw * 2f, z, yaw, bronzeAngled);
            }
            // Cove and glow strips run along both side walls and the back wall, but not at z 0.
            // Each glow strip hangs 0.02 below its cove and sits 0.02 closer to the wall.
            foreach (float s in new[] { -1f, 1f })
            {
                b.Box(LookKit.Cream, new Vector3(s * (hw - 0.09f), H - 0.15f, D * 0.5f), new Vector3(0.18f, 0.040f, D - 0.30f));
                b.Box(LookKit.WarmGlow, new Vector3(s * (hw - 0.07f), H - 0.17f, D * 0.5f), new Vector3(0.07f, 0.014f, D - 0.40f));
            }
            b.Box(LookKit.Cream, new Vector3(0f, H - 0.15f, D - 0.09f), new Vector3(hw * 2f - 0.3f, 0.040f, 0.18f));
            b.Box(LookKit.WarmGlow, new Vector3(0f, H - 0.17f, D - 0.07f), new Vector3(hw * 2f - 0.4f, 0.014f, 0.07f));
        }

        private static void Beam(Batch b, float H, float xc, float len, float z, float yaw, bool bronzeAngled)
        {
            // Segments shorter than 0.1, such as when a recess reaches almost to a wall, are
            // dropped.
            if (len < 0.1f) return;
            if (bronzeAngled)
            {
                // The bronze beam is drawn in its own yawed frame centred at H - 0.06, so its 0.12
                // depth puts its top at H. A thin steel strip sits just beneath it.
                using (b.Frame(new Vector3(xc, H - 0.06f, z), yaw))
                {
                    b.Box(LookKit.Bronze, Vector3.zero, new Vector3(len, 0.12f, 0.22f));
                    b.Box(LookKit.Steel, new Vector3(0f, -0.065f, 0f), new Vector3(len, 0.012f, 0.10f));
                }
                return;
            }
            // The plain beam is a 0.10 steel body with its top at H, plus a narrower flange below
            // it.
            b.Box(LookKit.Steel, new Vector3(xc, H - 0.05f, z), new Vector3(len, 0.10f, 0.16f));
            b.Box(LookKit.Steel, new Vector3(xc, H - 0.11f, z), new Vector3(len, 0.025f, 0.09f));
        }

        private static void CeilingPiece(Batch b, float H, float x0, float z0, float x1, float z1)
        {
            // The UVs are the world x and z, so the slat texture tiles continuously across the
            // four recess pieces and lines up at their seams. The normal points down into the
            // room.
            b.QuadUV(LookKit.Slats, new Vector3(x0, H, z0), new Vector3(x1, H, z0),
                new Vector3(x1, H, z1), new Vector3(x0, H, z1), Vector3.down,
                new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x1, z1), new Vector2(x0, z1));
        }

        private static void ShipModel(Batch b)   // scout on a stand
        {
            // Parts are stacked upward: base, post, then the hull centred at 0.09. The smaller
            // boss ellipsoid sits toward +x.
            b.Box(LookKit.Dark, new Vector3(0f, 0.01f, 0f), new Vector3(0.12f, 0.02f, 0.08f));       // base
            b.Box(LookKit.Steel, new Vector3(0f, 0.045f, 0f), new Vector3(0.012f, 0.050f, 0.012f)); // post
            b.Ellipsoid(LookKit.White, new Vector3(0f, 0.09f, 0f), 0.140f, 0.025f, 0.050f, 8, 4);     // hull
            b.Ellipsoid(LookKit.White, new Vector3(0.05f, 0.108f, 0f), 0.04f, 0.018f, 0.03f, 8, 3, boss: true);
            foreach (float s in new[] { -1f, 1f })
            {
                b.Box(LookKit.Steel, new Vector3(-0.070f, 0.100f, s * 0.04f), new Vector3(0.020f, 0.05f, 0.012f));
                // Rotating 90° about z lays each cylinder along x, spanning -0.18 to 0.02. The
                // glow box at x 0.02 caps its +x end.
                using (b.Frame(new Vector3(-0.080f, 0.125f, s * 0.07f), Quaternion.Euler(0f, 0f, 90f)))
                    b.Cyl(LookKit.White, Vector3.zero, 0.016f, 0.20f, 8);
                b.Box(LookKit.CoolGlow, new Vector3(0.02f, 0.125f, s * 0.07f), new Vector3(0.012f, 0.026f, 0.026f));
            }
        }

        private static void PlateOnStand(Batch b)
        {
            b.Box(LookKit.RedWood, new Vector3(0f, 0.008f, 0f), new Vector3(0.16f, 0.016f, 0.07f));
            b.Box(LookKit.RedWood, new Vector3(0f, 0.040f, 0.035f), new Vector3(0.012f, 0.08f, 0.012f));
            // The plate frame is tilted -78° about x so the disc stands almost upright, leaning on
            // the post behind it. A slightly larger bronze rim sits just behind the white disc,
            // and a red centre sits in front.
            using (b.Frame(new Vector3(0f, 0.115f, 0.005f), Quaternion.Euler(-78f, 0f, 0f)))
            {
                b.Cyl(LookKit.White, Vector3.zero, 0.100f, 0.012f, 14);
                b.Cyl(LookKit.Bronze, new Vector3(0f, -0.001f, 0f), 0.104f, 0.008f, 14);
                b.Cyl(LookKit.Red, new Vector3(0f, 0.007f, 0f), 0.05f, 0.004f, 12);
            }
        }

        private static void SmallBox(Batch b)
        {
            // A red wood box with a bronze clasp on its -z face and a bronze band across the lid.
            b.Box(LookKit.RedWood, new Vector3(0f, 0.05f, 0f), new Vector3(0.16f, 0.1f, 0.12f));
            b.Box(LookKit.Bronze, new Vector3(0f, 0.065f, -0.062f), new Vector3(0.030f, 0.040f, 0.006f));
            b.Box(LookKit.Bronze, new Vector3(0f, 0.101f, 0f), new Vector3(0.170f, 0.006f, 0.02f));
        }

        public static void DisplayWall(Batch b, float len, float y0, float y1, bool props, bool lowPoly = false)
        {
            // The wall is drawn toward -z from the frame's z = 0 plane: backboard, red panel, then
            // glow strips along all four panel edges. With props false, only this frame is drawn.
            float h = y1 - y0, cy = (y0 + y1) * 0.5f;
            b.Box(LookKit.RedWood, new Vector3(0f, cy, -0.015f), new Vector3(len + 0.2f, h + 0.2f, 0.03f));
            b.Box(LookKit.DisplayRed, new Vector3(0f, cy, -0.035f), new Vector3(len, h, 0.02f));
            b.Box(LookKit.WarmGlow, new Vector3(0f, y1 - 0.025f, -0.05f), new Vector3(len, 0.03f, 0.014f));
            b.Box(LookKit.WarmGlow, new Vector3(0f, y0 + 0.025f, -0.05f), new Vector3(len, 0.03f, 0.014f));
            foreach (float s in new[] { -1f, 1f })
                b.Box(LookKit.WarmGlow, new Vector3(s * (len * 0.5f - 0.025f), cy, -0.05f), new Vector3(0.030f, h, 0.014f));
            if (!props) return;
            // Two shelves are placed at 36% and 68% of the panel height.
            float[] ys = { y0 + h * 0.36f, y0 + h * 0.68f };
            foreach (float yy in ys)
                b.Box(LookKit.Bronze, new Vector3(0f, yy, -0.12f), new Vector3(len - 0.2f, 0.02f, 0.2f));
            if (lowPoly)
            {
                foreach (float yy in ys)
                    b.Box(LookKit.WarmGlow, new Vector3(0f, yy - 0.016f, -0.2f), new Vector3(len - 0.3f, 0.012f, 0.016f));
                // Each row holds up to five props, 0.62 apart, starting 0.55 from the left end and
                // stopping once a position reaches 0.3 from the right. For len 3 the positions are
                // -0.95, -0.33, 0.29 and 0.91, so 1.53 is cut. pick cycles through the three prop
                // kinds offset by row, giving row 0 kinds 0,1,2,0 and row 1 kinds 1,2,0,1.
                for (int row = 0; row < 2; row++)
                {
                    float start = -len * 0.5f + 0.55f;
                    const float pitch = 0.62f;
                    for (int i = 0; i < 5 && start + i * pitch < len * 0.5f - 0.3f; i++)
                    {
                        int pick = (i + row) % 3;
                        using (b.Frame(new Vector3(start + i * pitch, ys[row] + 0.010f, -0.12f), 0f))
                        {
                            if (pick == 0) ShipModel(b);
                            else if (pick == 1) PlateOnStand(b);
                            else SmallBox(b);
                        }
                    }
                }
                return;
            }
            // The detailed path draws a fixed group 0.5 from the left on the lower shelf, then up
            // to three items 0.8 + 0.5i further right.
            float x = -len * 0.5f + 0.5f;
            using (b.Frame(new Vector3(x, ys[0], -0.12f), 0f))
            {
                b.Box(LookKit.White, new Vector3(0f, 0.04f, 0f), new Vector3(0.4f, 0.05f, 0.1f));
                b.Box(LookKit.White, new Vector3(0.2f, 0.07f, 0f), new Vector3(0.05f, 0.05f, 0.07f));
                b.Box(Wood, new Vector3(-0.03f, 0.2f, 0f), new Vector3(0.012f, 0.3f, 0.012f));
                b.Box(LookKit.Cream, new Vector3(-0.03f, 0.24f, 0f), new Vector3(0.20f, 0.16f, 0.006f));
                b.Box(Wood, new Vector3(0.1f, 0.17f, 0f), new Vector3(0.012f, 0.22f, 0.012f));
                b.Box(LookKit.Cream, new Vector3(0.1f, 0.2f, 0f), new Vector3(0.12f, 0.1f, 0.006f));
            }
            for (int i = 0; i < 3; i++)
            {
                float xx = x + 0.8f + i * 0.5f;
                // An item is placed only if it stays within 0.2 of the right end. For len 2 the
                // limit is 0.8, so items at 0.3 and 0.8 are drawn and the loop stops at 1.3.
                if (xx > len * 0.5f - 0.2f) break;
                using (b.Frame(new Vector3(xx, ys[0], -0.12f), 0f))
                {
                    if (i == 0) b.Cyl(LookKit.Bronze, new Vector3(0f, 0.12f, 0f), 0.11f, 0.02f, 14);
                    if (i == 1)
                    {
                        b.Box(LookKit.BlackLeather, new Vector3(0f, 0.09f, 0f), new Vector3(0.2f, 0.18f, 0.14f));
                        b.Box(LookKit.Bronze, new Vector3(0f, 0.09f, -0.072f), new Vector3(0.12f, 0.03f, 0.004f));
                    }
                    if (i == 2) b.Cyl(LookKit.Bronze, new Vector3(0f, 0.09f, 0f), 0.03f, 0.18f, 10, tilt: 0.05f);
                }
            }
            // The upper shelf gets one group 0.6 from the left, whose parts reach about 1.08 along
            // local x.
            using (b.Frame(new Vector3(-len * 0.5f + 0.6f, ys[1], -0.12f), 0f))
            {
                b.Cyl(LookKit.Bronze, new Vector3(0f, 0.12f, 0f), 0.12f, 0.02f, 16);
                b.Bar(LookKit.Steel, new Vector3(0.45f, 0.02f, 0.02f), new Vector3(0.9f, 0.34f, 0.02f), 0.025f);
                b.Box(LookKit.Bronze, new Vector3(1f, 0.1f, 0f), new Vector3(0.16f, 0.2f, 0.1f));
            }
        }
    }
}
