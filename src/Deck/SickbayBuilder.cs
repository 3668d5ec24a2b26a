/*
 * Builds the sickbay's fixed geometry by adding boxes, prisms, cylinders, rings and collider
 * volumes to Batch objects that the caller supplies. The room spans x -13 to 13 and z 0 to 10.8,
 * with the floor at y 0 and the ceiling at H. Public constants and position helpers for beds,
 * pillar screens, desks and chairs are used by the builders here and can also be read by callers,
 * so moving one of them moves the geometry and every query against it. The builder methods do not
 * depend on one another having run. Each one brackets its glowing parts by setting the batch's
 * noShadow flag and then clearing it. OfficeLeaves is the only method that builds GameObjects
 * itself, placing the door leaves under a transform the caller supplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>
    /// SICKBAY — 26 x 10.8 m. Builds the room shell, the office glass wall and its sliding doors,
    /// the biobeds, cabinets, desks and chairs, the transporter, the storage runs and the wall decor.
    /// </summary>
    public static class SickbayBuilder
    {
        /// <summary>
        /// W and D match the room span that Shell builds, 26 m in x and 10.8 m in z. H is the
        /// floor-to-ceiling height used by the walls, the pillars, the transporter panels and the
        /// ceiling.
        /// </summary>
        const float W = 26f, D = 10.8f, H = 3.2f;
        /// <summary>
        /// DecorZ is 12 mm. It serves both as the thickness of thin trim and as the small offset
        /// that lifts decor off a surface, so the two faces never share a plane.
        /// </summary>
        const float DecorZ = 0.012f;
        /// <summary>East wall face.</summary>
        public const float WallX = 13f;
        /// <summary>Office glass wall position and doorway.</summary>
        public const float OfficeX = -8f, OfficeZ = 10.8f, OfficeDoorZ = 2.4f, OfficeDoorHalf = 0.7f;
        public const float TransR = 1.9f;
        public const float DoctorChairYaw = 0f;

        /// <summary>Bed units: two columns by two rows, two beds each.</summary>
        public static int Units { get { return ColX.Length * RowZ.Length; } }
        public static readonly float[] ColX = { -3.4f, 4.8f };
        public static readonly float[] RowZ = { 3f, 5.6f };
        /// <summary>
        /// Units are the pillar centres. UnitX takes u % 2 and UnitZ takes u / 2, so units 0 to 3
        /// map to (-3.4, 3), (4.8, 3), (-3.4, 5.6) and (4.8, 5.6).
        /// </summary>
        public static float UnitX(int u) { return ColX[u % 2]; }
        public static float UnitZ(int u) { return RowZ[u / 2]; }
        const float PillarZ = 1.3f;
        /// <summary>
        /// Bed i belongs to unit i / 2. The even bed sits 1.3 m on the pillar's -x side and the odd
        /// bed sits PillarZ (also 1.3) on its +x side. For example, bed 5 is in unit 2 at x -3.4 +
        /// 1.3 = -2.1 and z 5.6. Because RowZ has two entries, i must be in 0 to 7.
        /// </summary>
        public static float BedX(int i) { return UnitX(i / 2) + (i % 2 == 0 ? -1.3f : PillarZ); }
        public static float BedZ(int i) { return UnitZ(i / 2); }

        /// <summary>One display per bed, on the pillar between the pair.</summary>
        public static Vector3 PillarScreen(int i)
        {
            // The pillar is 0.5 m wide in x, so an offset of ±0.284 puts the screen 34 mm past the
            // pillar face on bed i's side, at 1.95 m height and the bed's z.
            return new Vector3(UnitX(i / 2) + (i % 2 == 0 ? -0.284f : 0.284f), 1.95f, BedZ(i));
        }
        /// <summary>
        /// Uses the same yaw that Beds gives bed i: 90 for even beds and -90 for odd beds.
        /// </summary>
        public static float PillarScreenYaw(int i) { return i % 2 == 0 ? 90f : -90f; }

        /// <summary>
        /// The walls use this material. Shell's local variable cream is a different material,
        /// MedWhite, which it uses for the floor and the skirting.
        /// </summary>
        static Material Cream { get { return LookKit.CabinWall; } }
        /// <summary>
        /// Returns n points evenly spaced around c, starting on +x and going in increasing angle.
        /// For example, r 1 and n 4 give c+(1,0), c+(0,1), c+(-1,0) and c+(0,-1). Callers pass
        /// circles with equal n, so the ring builders can pair point i of one circle with point i
        /// of the other.
        /// </summary>
        static Vector2[] Circle(float r, int n, Vector2 c)
        {
            var p = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                float a = i * 2f * Mathf.PI / n;
                p[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
            }
            return p;
        }
        /// <summary>
        /// Draws an axis-aligned floor stripe 8 mm thick. w is added to both extents, so a stripe
        /// from z 0.3 to 9.6 is 9.34 long and stripes that meet overlap at their ends. Only
        /// horizontal or vertical segments come out as lines; a diagonal pair of points gives a
        /// filled rectangle.
        /// </summary>
        static void Line(Batch b, float x0, float z0, float x1, float z1, float w = 0.04f)
        {
            b.Box(LookKit.MedRedLine, new Vector3((x0 + x1) * 0.5f, 0.004f, (z0 + z1) * 0.5f),
                new Vector3(Mathf.Abs(x1 - x0) + w, 0.008f, Mathf.Abs(z1 - z0) + w), false);
        }

        // ---------------------------------------------------------------- shell

        /// <summary>
        /// Floor, floor lines, bed pads, walls, skirting, accent strips, ceiling and ceiling light strips.
        /// </summary>
        public static void Shell(Batch b)
        {
            var cream = LookKit.MedWhite;
            var navy = LookKit.MedCeiling;
            // wx0 and wx1 are the inner faces of the west and east walls. The floor box is 0.2 m
            // larger than the room on every side (26.4 x 11.2), so it runs under the 0.2 m walls,
            // and its top face is at y 0.
            float wx0 = -13f, wx1 = WallX;
            // floor
            b.Box(cream, new Vector3(0f, -0.05f, 5.4f), new Vector3(26.4f, 0.1f, 11.2f), true);
            // The floor stripes are a centre line along z at x 0, and a line along z = OfficeDoorZ
            // that ends 0.5 m short of the office wall at x -8. At each bed row there are also
            // short spurs from x -1 to 0 and from x 0 to 2.4.
            Line(b, 0f, 0.3f, 0f, 9.6f, 0.04f);
            Line(b, 0f, OfficeDoorZ, -7.5f, OfficeDoorZ, 0.04f);
            for (int i = 0; i < RowZ.Length; i++)
            {
                Line(b, -1f, RowZ[i], 0f, RowZ[i], 0.04f);
                Line(b, 0f, RowZ[i], OfficeDoorZ, RowZ[i], 0.04f);
            }
            // bed pads
            for (int i = 0; i < 8; i++)
                b.Box(LookKit.MedMat, new Vector3(BedX(i), 0.006f, BedZ(i)),
                    new Vector3(2.4f, DecorZ, 1.2f), false);
            // walls
            b.Box(Cream, new Vector3(wx0 - 0.1f, H * 0.5f, 5.4f), new Vector3(0.2f, H, 11.2f), true);
            b.Box(Cream, new Vector3(wx1 + 0.1f, H * 0.5f, 5.4f), new Vector3(0.2f, H, 11.2f), true);
            b.Box(Cream, new Vector3(0f, H * 0.5f, D + 0.1f), new Vector3(26.4f, H, 0.2f), true);
            // The front wall, below z 0, is two segments with an opening around x 0. cx = ±(1.25 +
            // 13) / 2 = ±7.125 and len = 11.95, and the extra 0.1 shift makes the segments span x
            // 1.25 to 13.2 and -13.2 to -1.25. That leaves a 2.5 m opening, and each segment
            // covers the corner of its side wall.
            foreach (float sign in new float[] { -1f, 1f })
            {
                float cx = sign * (1.25f + wx1) * 0.5f;
                float len = wx1 - 1.25f + 0.2f;
                b.Box(Cream, new Vector3(cx + sign * 0.1f, H * 0.5f, -0.1f), new Vector3(len, H, 0.2f), true);
                b.Box(cream, new Vector3(cx, 0.5f, 0.03f),
                    new Vector3(wx1 - 1.25f, 1f, 0.06f), false);
            }
            // The skirting is 1 m high and 6 cm thick, set just inside the west, east and back
            // walls. The front pieces added in the loop above run from x ±1.25 to ±13 and stop at
            // the opening.
            b.Box(cream, new Vector3(wx0 + 0.03f, 0.5f, 5.4f), new Vector3(0.06f, 1f, 10.8f), false);
            b.Box(cream, new Vector3(wx1 - 0.03f, 0.5f, 5.4f), new Vector3(0.06f, 1f, 10.8f), false);
            b.Box(cream, new Vector3(0f, 0.5f, 10.77f), new Vector3(W, 1f, 0.06f), false);
            // accent strips
            b.noShadow = true;
            // The amber strips at 1.05 m sit just above the 1 m skirting. They go only on the west
            // and back walls, offset DecorZ from the wall face.
            b.Box(LookKit.MedAmberGlow, new Vector3(wx0 + DecorZ, 1.05f, 5.4f),
                new Vector3(0.02f, 0.03f, 10.8f), false);
            b.Box(LookKit.MedAmberGlow, new Vector3(0f, 1.05f, 10.788f), new Vector3(W, 0.03f, 0.02f), false);
            b.noShadow = false;
            // ceiling: one plane
            b.Box(navy, new Vector3(0f, H + 0.05f, 5.4f), new Vector3(26.4f, 0.1f, 11.2f), false);
            // the cove
            b.noShadow = true;
            // The cove is a 20 x 0.9 m glow panel just under the ceiling, spanning x -7.5 to 12.5
            // and z 3.85 to 4.75.
            b.Box(LookKit.MedAmberGlow, new Vector3(2.5f, H - DecorZ, 4.3f),
                new Vector3(20f, 0.02f, 0.9f), false);
            // ceiling light strips
            var aisle = new float[] { 1.4f, 4.3f, 7.2f, 9.2f };
            // The aisle strips are 25.24 m long and reach x ±12.62, which meets the outer bay
            // strips at ±12.6 plus their 0.02 half-width. The bay strips are 7.84 m long about z
            // 5.3, spanning 1.38 to 9.22, so they meet the outer aisle strips at 1.4 and 9.2 in
            // the same way and the strips form a closed grid.
            var bays = new float[] { -12.6f, -8f, -3.4f, 1f, 4.8f, 8.8f, 12.6f };
            foreach (float z in aisle)
                b.Box(LookKit.MedWhiteGlow, new Vector3(0f, H - 0.008f, z), new Vector3(25.24f, 0.016f, 0.04f), false);
            foreach (float x in bays)
                b.Box(LookKit.MedWhiteGlow, new Vector3(x, H - 0.008f, 5.3f), new Vector3(0.04f, 0.016f, 7.84f), false);
            b.noShadow = false;
        }

        // ---------------------------------------------------------------- office

        public static void OfficeGlass(Batch b, Batch glass, Batch frost)
        {
            var white = LookKit.MedWhite;
            // The glass wall runs along x = OfficeX in two spans, z 0 to 1.7 and z 3.1 to 10.8.
            // This leaves a 1.4 m doorway, twice OfficeDoorHalf, centred on OfficeDoorZ.
            var spans = new float[][] { new float[] { 0f, OfficeDoorZ - OfficeDoorHalf },
                                        new float[] { OfficeDoorZ + OfficeDoorHalf, 10.8f } };
            foreach (var s in spans)
            {
                float z0 = s[0], z1 = s[1], len = z1 - z0, cz = (z0 + z1) * 0.5f;
                // There are n intervals of roughly 1.2 m, so n + 1 mullions including both ends.
                // The 1.7 m span rounds 1.42 to 1, giving mullions at 0 and 1.7. The 7.7 m span
                // rounds 6.42 to 6, giving 7 mullions 1.283 m apart. Max keeps n at least 1, so
                // the i / n step never divides by zero.
                int n = Mathf.Max(1, Mathf.RoundToInt(len / 1.2f));
                for (int i = 0; i <= n; i++)
                    b.Box(white, new Vector3(OfficeX, H * 0.5f, z0 + len * i / n), new Vector3(0.1f, H, 0.07f), false);
                // Adds base and top rails 0.12 m tall and a thin transom at 1.05 m.
                b.Box(white, new Vector3(OfficeX, 0.06f, cz), new Vector3(0.1f, 0.12f, len), false);
                b.Box(white, new Vector3(OfficeX, H - 0.06f, cz), new Vector3(0.1f, 0.12f, len), false);
                b.Box(white, new Vector3(OfficeX, 1f + 0.05f, cz), new Vector3(0.08f, 0.04f, len), false);
                // The glass and frost panes go into separate batches supplied by the caller. They
                // fill the space between the rails (H - 0.24) and between the mullions (len -
                // 0.07). The frost is thicker than the glass, so it encloses it.
                glass.Box(LookKit.MedGlass, new Vector3(OfficeX, H * 0.5f, cz),
                    new Vector3(0.02f, H - 0.24f, len - 0.07f), false);
                frost.Box(LookKit.MedFrost, new Vector3(OfficeX, H * 0.5f, cz),
                    new Vector3(0.03f, H - 0.24f, len - 0.07f), false);
                // Adds one 0.12 m collider per span at full height; the doorway between the spans
                // gets none.
                b.Solid(new Vector3(OfficeX, H * 0.5f, cz), new Vector3(0.12f, H, len));
            }
            // full-height end fins either side of the doorway
            foreach (float z in new float[] { OfficeDoorZ - OfficeDoorHalf, OfficeDoorZ + OfficeDoorHalf })
                b.Box(white, new Vector3(OfficeX, H * 0.5f, z), new Vector3(0.12f, H, 0.1f), true);
            // header above the doorway
            b.Box(white, new Vector3(OfficeX, OfficeDoorHalf + 0.1f + 2f, OfficeDoorZ), new Vector3(0.12f, 0.8f, 1.4f), true);
            // warm strip on the header
            b.noShadow = true;
            // The header above spans y 2.4 to 3.2: its centre is 0.7 + 0.1 + 2 = 2.8 and its
            // height 0.8, and it is as wide as the 1.4 m doorway. The x offset of 0.065 puts this
            // strip just past the header's 0.06 half-thickness, on the +x side.
            b.Box(LookKit.MedAmberGlow, new Vector3(OfficeX + 0.065f, 2.05f + 0.32f, OfficeDoorZ),
                new Vector3(0.01f, 0.02f, 1.4f), false);
            b.noShadow = false;
        }

        /// <summary>
        /// The doors: two leaves that slide apart, each a frame with a glass and a frost pane.
        /// </summary>
        public static Transform[] OfficeLeaves(Transform doors, float hw, float h, List<GameObject> frostOut)
        {
            // Leaf 0 goes on -x and leaf 1 on +x, each centred half its width hw from the doors'
            // origin. Closed, the leaves meet at x 0 and together span -hw to hw, with their
            // bottom edges at the doors transform's y 0.
            var leaves = new Transform[2];
            var sides = new float[] { -1f, 1f };
            for (int s = 0; s < 2; s++)
            {
                float o = sides[s];
                var leaf = DeckKit.Node("Leaf", doors, new Vector3(o * hw * 0.5f, h * 0.5f, 0f), 0f);
                var frame = new Batch();
                // Adds rails 8 cm tall along the top and bottom and stiles 5 cm wide at both
                // edges. The collider covers the whole leaf.
                frame.Box(LookKit.MedWhite, new Vector3(0, h * 0.5f - 0.04f, 0), new Vector3(hw, 0.08f, 0.05f), false);
                frame.Box(LookKit.MedWhite, new Vector3(0, -h * 0.5f + 0.04f, 0), new Vector3(hw, 0.08f, 0.05f), false);
                frame.Box(LookKit.MedWhite, new Vector3(-o * (hw * 0.5f - 0.025f), 0, 0), new Vector3(0.05f, h, 0.05f), false);
                frame.Box(LookKit.MedWhite, new Vector3(o * (hw * 0.5f - 0.025f), 0, 0), new Vector3(0.05f, h, 0.05f), false);
                frame.Solid(Vector3.zero, new Vector3(hw, h, 0.06f));
                frame.Build(leaf, "Frame");
                // Each leaf builds its own three batches into children named Frame, Glass and
                // Frost, so all three move with the leaf transform. The glass casts no shadow.
                var pane = new Batch { castShadows = false };
                // The panes are inset by the stiles (2 x 0.05) and the rails (2 x 0.08). The 26 mm
                // frost encloses the 18 mm glass.
                pane.Box(LookKit.MedGlass, Vector3.zero, new Vector3(hw - 0.1f, h - 0.16f, 0.018f), false);
                pane.Build(leaf, "Glass");
                var frost = new Batch();
                frost.Box(LookKit.MedFrost, Vector3.zero, new Vector3(hw - 0.1f, h - 0.16f, 0.026f), false);
                // Appends the frost objects to frostOut without clearing the list, so the caller
                // can reach them.
                frostOut.Add(frost.Build(leaf, "Frost"));
                leaves[s] = leaf;
            }
            // Returns the leaves in the order -x, +x, for the caller to move.
            return leaves;
        }

        // ---------------------------------------------------------------- endpoints

        /// <summary>Eight biobeds, a pillar per bed pair, five wall cabinets, two trolleys with
        /// lab gear and the surgery table.</summary>
        public static void Beds(Batch b)
        {
            for (int i = 0; i < 8; i++)
            {
                // Even beds turn 90 and odd beds -90, so each bed's head end at local +z, where
                // Biobed puts the rack, points at the shared pillar. For example, bed 0 at x -4.7
                // puts its rack at -4.7 + 1.05 = -3.65, which is the pillar's -x face.
                using (b.Frame(new Vector3(BedX(i), 0f, BedZ(i)), i % 2 == 0 ? 90f : -90f)) Biobed(b, i);
            }
            for (int u = 0; u < Units; u++)
            {
                // Each pillar is a rounded 0.5 x PillarZ outline extruded from the floor to H at
                // the unit centre, with a collider of the same size.
                b.PrismY(LookKit.MedWhite,
                    LookKit.Shift(LookKit.RoundRect(0.5f, PillarZ, 0.14f, 4), new Vector2(UnitX(u), UnitZ(u))), 0f, H, true);
                b.Solid(new Vector3(UnitX(u), H * 0.5f, UnitZ(u)), new Vector3(0.5f, H, PillarZ));
            }

            // ----- five cabinets along the east wall
            for (int i = 0; i < 5; i++)
                using (b.Frame(new Vector3(WallX - 0.3f, 0f, 1.8f + i * 1.35f), 90f)) Cabinet(b, i);

            // ----- two trolleys with lab gear on top
            foreach (float mx in new float[] { -2.6f, 4.4f })
                using (b.Frame(new Vector3(mx, 0f, 7.8f), 0f))
                {
                    // The trolleys stand at x -2.6 and 4.4, z 7.8. Each has a 0.86 m dark body
                    // under a white top whose upper face is at 0.915, the height passed to
                    // LabGear. The four drawer fronts at x -0.68, -0.23, 0.22 and 0.67 sit just in
                    // front of the body's 0.5 half-depth, each with a chrome handle.
                    b.Box(LookKit.MedCabinetDark, new Vector3(0, 0.43f, 0), new Vector3(1.8f, 0.86f, 1f), true);
                    b.Box(LookKit.MedWhite, new Vector3(0, 0.89f, 0), new Vector3(1.9f, 0.05f, 1.1f), false);
                    for (int i = 0; i < 4; i++)
                    {
                        b.Box(LookKit.MedCabinet, new Vector3(-0.68f + i * 0.45f, 0.43f, -0.506f),
                            new Vector3(0.4f, 0.72f, 0.014f), false);
                        b.Box(LookKit.Chrome, new Vector3(-0.68f + i * 0.45f, 0.7f, -0.52f),
                            new Vector3(0.16f, 0.008f, DecorZ), false);
                    }
                    // The trolley at positive x gets variant 1 and the other gets variant 0. wide
                    // is true because the 1.9 m top has room for the extra tubes, which reach 0.75
                    // m off centre.
                    LabGear(b, 0, 0.915f, mx > 0 ? 1 : 0, true);
                }
            // Surgery.
            b.Box(LookKit.MedWhite, new Vector3(-7.45f, 0.18f, 6.2f), new Vector3(0.5f, 0.36f, 3.4f), false);
            // The surgery table at x -7.45, z 6.2 is a white base 0.36 tall under a rounded pad
            // from 0.36 to 0.5, with a collider of the pad's size that reaches down to the floor.
            b.PrismY(LookKit.MedPad, LookKit.Shift(LookKit.RoundRect(0.56f, 3.5f, 0.1f, 4), new Vector2(-7.45f, 6.2f)),
                0.36f, 0.5f, true);
            b.Solid(new Vector3(-7.45f, 0.25f, 6.2f), new Vector3(0.56f, 0.5f, 3.5f));
        }

        /// <summary>
        /// A biobed: base, pedestal, hull and pad, a framed rack behind the head end with a small
        /// display, and a glowing overhead arm.
        /// </summary>
        static void Biobed(Batch b, int index)
        {
            var paint = LookKit.MedWhite;
            var pad = LookKit.MedPad;
            var glow = LookKit.MedWhiteGlow;
            // All coordinates are local to the frame that Beds sets, with the bed running along z.
            // The parts are a base, a pedestal, a 1.7 m cross plate, a rounded hull from 0.6 to
            // 0.66 and the pad from 0.66 to 0.75. The seams are placed just above the pad top so
            // they show.
            b.Box(paint, new Vector3(0f, 0.03f, 0f), new Vector3(0.8f, 0.06f, 1.4f), false);
            b.Cyl(paint, new Vector3(0f, 0.32f, 0f), 0.15f, 0.52f, 18, true, true, 0.30f);
            b.Box(paint, new Vector3(0f, 0.585f, 0f), new Vector3(0.62f, 0.07f, 1.7f), false);
            b.PrismY(paint, LookKit.RoundRect(0.92f, 2.12f, 0.16f, 4), 0.6f, 0.66f, true);
            b.PrismY(pad, LookKit.RoundRect(0.8f, 2f, 0.12f, 4), 0.66f, 0.75f, true);
            foreach (float z in new[] { -0.35f, 0.4f })
                b.Box(LookKit.MedPadSeam, new Vector3(0, 0.7512f, z), new Vector3(0.78f, 0.002f, 0.008f), false);
            // One collider, slightly larger than the 0.92 x 2.12 hull, covers the bed up to 0.8 m.
            b.Solid(new Vector3(0, 0.4f, 0), new Vector3(0.94f, 0.8f, 2.14f));
            // rack behind the head end
            float rackZ = 1.05f;
            // The rack is a dark panel 1.04 x 0.94 centred at 1.95, so it spans 1.48 to 2.42, set
            // just in front of rackZ. Bronze bars at y 1.47 and 2.43 and at x ±0.53 frame it.
            b.Box(LookKit.Dark, new Vector3(0, 1.95f, rackZ - 0.008f),
                new Vector3(1.04f, 0.94f, 0.016f), false);
            b.Box(LookKit.Bronze, new Vector3(0, 2.43f, rackZ - DecorZ), new Vector3(1.08f, 0.02f, 0.016f), false);
            b.Box(LookKit.Bronze, new Vector3(0, 1.47f, rackZ - DecorZ), new Vector3(1.08f, 0.02f, 0.016f), false);
            b.Box(LookKit.Bronze, new Vector3(-0.53f, 1.95f, rackZ - DecorZ), new Vector3(0.02f, 0.94f, 0.016f), false);
            b.Box(LookKit.Bronze, new Vector3(0.53f, 1.95f, rackZ - DecorZ), new Vector3(0.02f, 0.94f, 0.016f), false);
            // display on the rack
            b.Box(LookKit.MedWhite, new Vector3(0, 1.1f, rackZ - 0.08f), new Vector3(0.6f, 0.2f, 0.16f), false);
            b.noShadow = true;
            b.Box(LookKit.MedBlueGlow, new Vector3(0, 1.11f, rackZ - 0.163f), new Vector3(0.42f, 0.08f, 0.006f), false);
            // The overhead arm runs level at 3.08, 0.12 below the ceiling. It goes from the rack
            // 1.8 m toward the foot, then drops 0.3 while reaching a further 0.3 m.
            Vector3 tstand = new Vector3(0f, 3.08f, rackZ), tarm = new Vector3(0f, 3.08f, rackZ - 1.8f);
            Vector3 thead = tarm + new Vector3(0f, -0.3f, -0.3f);
            b.Bar(glow, tstand, tarm, 0.025f);
            b.Bar(glow, tarm, thead, 0.025f);
            b.noShadow = false;
            // Passes a seat at pad height, facing 180, with a 1-based label, so bed index 0
            // becomes "Biobed 1".
            b.Seat(new Vector3(0f, 0.75f, 0f), 180f, "Biobed " + (index + 1), true);
        }

        /// <summary>
        /// Lab gear set on a surface: a microscope-like stand, a dish with a glowing top, a steel tray
        /// with a specimen tube, a tilted display and, when wide, a row of three specimen tubes.
        /// </summary>
        static void LabGear(Batch b, float x0, float y, int variant, bool wide)
        {
            // Every piece is placed relative to (x0, y), where y is the top surface of the
            // support: 0.93 for a cabinet and 0.915 for a trolley.
            b.Box(LookKit.Dark, new Vector3(x0 - 0.23f, y + 0.01f, 0f), new Vector3(0.13f, 0.02f, 0.16f), false);
            b.Bar(LookKit.MedWhite, new Vector3(x0 - 0.23f, y + 0.02f, 0.06f), new Vector3(x0 - 0.23f, y + 0.19f, 0.06f), 0.028f);
            b.Rod(LookKit.Steel, new Vector3(x0 - 0.23f, y + 0.17f, 0.06f), new Vector3(x0 - 0.23f, y + 0.26f, -0.03f), 0.02f, 8);
            b.Box(LookKit.MedWhite, new Vector3(x0 - 0.23f, y + 0.07f, -0.01f), new Vector3(0.09f, 0.01f, 0.07f), false);
            b.Cyl(LookKit.MedWhite, new Vector3(x0 - 0.02f, y + 0.045f, -0.03f), 0.085f, 0.09f, 16, true, true, -1f);
            b.noShadow = true;
            b.Disc(LookKit.MedBlueGlow, new Vector3(x0 - 0.02f, y + 0.093f, -0.03f), Vector3.up, 0.06f, 16);
            b.noShadow = false;
            // steel tray with ribs and a specimen tube
            b.Box(LookKit.Steel, new Vector3(x0 + 0.2f, y + 0.006f, -0.1f), new Vector3(0.22f, DecorZ, 0.16f), false);
            for (int i = 0; i < 3; i++)
                b.Box(LookKit.Chrome, new Vector3(x0 + 0.14f + i * 0.05f, y + 0.016f, -0.1f),
                    new Vector3(DecorZ, 0.008f, 0.12f), false);
            // The parity of variant chooses the tube colour, MedSpecimen for even and
            // MedSpecimenAmber for odd. With cabinet variants 0 to 4, the colours alternate along
            // the wall.
            b.Cyl(variant % 2 == 0 ? LookKit.MedSpecimen : LookKit.MedSpecimenAmber,
                new Vector3(x0 + 0.28f, y + 0.05f, -0.12f), 0.025f, 0.1f, 10, true, true, -1f);
            // The small display is tilted 15 degrees about x in its own frame, with its glow face
            // 6 mm in front of the dark slab.
            using (b.Frame(new Vector3(x0 + 0.22f, y + 0.06f, 0.16f), Quaternion.Euler(-15f, 0, 0)))
            {
                b.Box(LookKit.Dark, Vector3.zero, new Vector3(0.14f, 0.09f, 0.01f), false);
                b.noShadow = true;
                b.Box(LookKit.MedBlueGlow, new Vector3(0f, 0f, -0.006f), new Vector3(0.12f, 0.07f, 0.002f), false);
                b.noShadow = false;
            }
            // The extra tubes reach x0 + 0.75, which is past the 0.74 m cabinet top. Cabinet
            // therefore passes false, and only the trolleys pass true.
            if (wide)
            {
                for (int i = 0; i < 3; i++)
                    b.Cyl(i % 2 == 0 ? LookKit.MedSpecimen : LookKit.MedSpecimenAmber,
                        new Vector3(x0 + 0.55f + i * 0.10f, y + 0.07f, 0.10f), 0.032f, 0.14f, 10, true, true, -1f);
            }
        }

        static void Cabinet(Batch b, int variant)
        {
            // Beds places each cabinet at x 12.7 and z 1.8 + i x 1.35 (1.8 to 7.2), turned 90. The
            // drawer fronts at local -z face into the room, and the 0.5 m body ends at x 12.95,
            // short of the wall at 13.
            b.Box(LookKit.MedCabinetDark, new Vector3(0, 0.45f, 0), new Vector3(0.7f, 0.9f, 0.5f), true);
            b.Box(LookKit.MedWhite, new Vector3(0, 0.915f, 0), new Vector3(0.74f, 0.03f, 0.54f), false);
            for (int d = 0; d < 4; d++)
            {
                // The four drawers are centred at 0.115, 0.315, 0.515 and 0.715 and are each 0.18
                // tall. Each has a seam 0.1 below its centre and a handle 0.055 above it.
                float y = 0.115f + d * 0.2f;
                b.Box(LookKit.MedCabinet, new Vector3(0, y, -0.256f), new Vector3(0.66f, 0.18f, 0.014f), false);
                b.Box(LookKit.MedSeam, new Vector3(0, y - 0.1f, -0.254f), new Vector3(0.7f, 0.008f, DecorZ), false);
                b.Box(LookKit.Chrome, new Vector3(0, y + 0.055f, -0.27f), new Vector3(0.22f, 0.008f, DecorZ), false);
            }
            // 0.93 is the top of the white cap (0.915 + 0.015). variant is passed on to choose the
            // tube colour.
            LabGear(b, 0, 0.93f, variant, false);
        }

        /// <summary>
        /// The centre of the transporter pad, at x -10.5, is west of the office glass wall at x -8,
        /// as DeskC is.
        /// </summary>
        public static readonly Vector2 TransC = new Vector2(-10.5f, 7.9f);

        // ---------------------------------------------------------------- desks

        public static readonly Vector2 DeskC = new Vector2(-10.5f, 0.9f);
        /// <summary>
        /// The doctor's chair sits at the centre of the desk arc with a 0.5 m seat height, so the
        /// curved desk wraps around it.
        /// </summary>
        public static readonly Vector3 DoctorChair = new Vector3(DeskC.x, 0.5f, DeskC.y);
        /// <summary>
        /// The nurse's chair is 0.75 m in -z from the desk centre. The desk is 0.6 m deep, so the
        /// chair sits 0.45 m in front of the desk's -z edge.
        /// </summary>
        public static readonly Vector3 NurseChair = new Vector3(3.5f, 0.5f, 0.95f);
        public static readonly Vector3 NurseDeskPos = new Vector3(3.5f, 0, 1.7f);

        /// <summary>Point on the curved desk's arc around DeskC at the given angle and radius.</summary>
        public static Vector3 DeskPoint(float thetaDeg, float r)
        {
            // Angle 0 points along +x and 90 along +z from DeskC. y is always 0, so callers add
            // the heights they need. For example, DeskPoint(90, 1.05) returns (-10.5, 0, 1.95).
            float t = thetaDeg * Mathf.Deg2Rad;
            return new Vector3(DeskC.x + r * Mathf.Cos(t), 0, DeskC.y + r * Mathf.Sin(t));
        }

        public static void DoctorDesk(Batch b)
        {
            // The desk top is eight segments covering 20 to 160 degrees, 17.5 degrees each.
            // Segment k is centred at 20 + (k + 0.5) x 17.5, which is 28.75 for k 0.
            for (int k = 0; k < 8; k++)
            {
                float th = 20f + (k + 0.5f) * 140f / 8f;
                float t = th * Mathf.Deg2Rad;
                // The yaw turns each segment's local +z toward DeskC, so local -z faces outward.
                // At 90 degrees, for example, atan2(0, -1) gives 180. This puts the amber strip at
                // -dep/2 on the outer edge.
                float yaw = Mathf.Atan2(-Mathf.Cos(t), -Mathf.Sin(t)) * Mathf.Rad2Deg;
                // The chord of a 17.5 degree arc at radius 1.05 is 2.1 sin(8.75) ≈ 0.319 m. The
                // 1.12 factor widens it to about 0.358, so neighbouring segments overlap at the
                // outer edge.
                float w = 2.1f * Mathf.Sin(8.75f * Mathf.Deg2Rad) * 1.12f;
                // The depth follows a half sine across the arc. For k 0 or 7 it is 0.55 + 0.32
                // sin(pi/16) ≈ 0.61, and for k 3 or 4 it is about 0.86, so the desk is deepest in
                // the middle.
                float dep = 0.55f + 0.32f * Mathf.Sin(Mathf.PI * (k + 0.5f) / 8f);
                using (b.Frame(DeskPoint(th, 1.05f), yaw))
                {
                    b.Box(LookKit.MedWhite, new Vector3(0, 0.74f, 0), new Vector3(w, 0.06f, dep), false);
                    b.noShadow = true;
                    b.Box(LookKit.MedAmberGlow, new Vector3(0, 0.712f, -dep * 0.5f), new Vector3(w, DecorZ, DecorZ), false);
                    b.noShadow = false;
                    // Each segment gets its own collider in its segment frame, from the floor to
                    // 0.78.
                    b.SolidYaw(new Vector3(0, 0.39f, 0), new Vector3(w, 0.78f, dep), 0f);
                }
            }
            // Round caps of radius 0.3 finish both ends of the arc.
            foreach (float th in new float[] { 20f, 160f })
                b.Cyl(LookKit.MedWhite, DeskPoint(th, 1.05f) + new Vector3(0, 0.74f, 0), 0.3f, 0.06f, 20, true, true, -1f);
            // desk legs
            for (int k = 0; k <= 8; k += 2)
                foreach (float r in new float[] { 0.8f, 1.3f })
                {
                    // k values 0, 2, 4, 6 and 8 give angles of 20, 55, 90, 125 and 160 degrees,
                    // with a leg at each of radii 0.8 and 1.3, ten legs in all. Each leg rises to
                    // 0.72, into the top, whose underside is at 0.71.
                    var s = DeskPoint(20f + k * 140f / 8f, r);
                    b.Rod(LookKit.Chrome, s, s + new Vector3(0, 0.72f, 0), 0.025f, 8);
                }

            // Gooseneck lamp: steel base and stem, an angled arm and a shade with a glowing underside.
            var A = DeskPoint(135f, 1.1f) + new Vector3(0, 0.775f, 0);
            // The lamp base sits at 135 degrees and radius 1.1, at 0.775, just above the desk
            // top's 0.77. The stem rises 0.34 from there.
            b.Cyl(LookKit.Steel, A + new Vector3(0, 0.01f, 0), 0.08f, 0.02f, 12, true, true, -1f);
            b.Rod(LookKit.Steel, A, A + new Vector3(0, 0.34f, 0), 0.011f, 8);
            // P2 uses only the normalised direction from the 135 degree point toward the 110
            // degree point. The arm therefore stays 0.16 m long, and the shade hangs at its end.
            Vector3 P1 = A + new Vector3(0, 0.34f, 0), P2 = P1 + (DeskPoint(110f, 1.05f) - DeskPoint(135f, 1.1f)).normalized * 0.16f;
            b.Rod(LookKit.Steel, P1, P2, 0.011f, 8);
            b.Cyl(LookKit.MedWhite, P2 + new Vector3(0, -0.04f, 0), 0.08f, 0.09f, 14, true, false, 0.025f);
            b.noShadow = true;
            b.Disc(LookKit.MedWhiteGlow, P2 + new Vector3(0, -0.088f, 0), Vector3.down, 0.075f, 14);
            b.noShadow = false;

            // Flat display lying on the desk.
            var S = DeskPoint(60f, 1.0f) + new Vector3(0, 0.775f, 0);
            // The lying display sits at 60 degrees and radius 1.0, turned -30. The screen quad is
            // 0.0075 above the frame centre, just over the top face of the 0.014 slab.
            using (b.Frame(S, -30f))
            {
                b.Box(LookKit.Dark, Vector3.zero, new Vector3(0.3f, 0.014f, 0.21f), false);
                b.QuadUV(LookKit.MedScreen, new Vector3(-0.13f, 0.0075f, -0.09f),
                    new Vector3(0.13f, 0.0075f, -0.09f), new Vector3(0.13f, 0.0075f, 0.09f),
                    new Vector3(-0.13f, 0.0075f, 0.09f), Vector3.up, new Vector2(0, 0), new Vector2(1, 0),
                    new Vector2(1, 1), new Vector2(0, 1));
            }

            // The chair sits at the arc centre with yaw 0, the same value as DoctorChairYaw. Its
            // back is at local -z, so it faces +z into the arc.
            Chair(b, DoctorChair, 0f);
        }

        /// <summary>The nurse's straight desk with legs, a glowing strip, a display and two
        /// specimen tubes on a tray, plus its chair.</summary>
        public static void NurseDesk(Batch b)
        {
            // In the NurseDeskPos frame, the top is 1.8 x 0.6 with its surface at 0.765. The
            // modesty panel and the amber strip are on the +z side, away from the chair at -z.
            using (b.Frame(NurseDeskPos, 0f))
            {
                b.Box(LookKit.MedWhite, new Vector3(0, 0.74f, 0), new Vector3(1.8f, 0.05f, 0.6f), false);
                b.Box(LookKit.MedWhite, new Vector3(0, 0.38f, 0.27f), new Vector3(1.7f, 0.7f, 0.03f), false);
                b.noShadow = true;
                b.Box(LookKit.MedAmberGlow, new Vector3(0, 0.2f, 0.29f), new Vector3(1.4f, 0.015f, 0.01f), false);
                b.noShadow = false;
                foreach (float sx in new float[] { -1f, 1f })
                    foreach (float sz in new float[] { -1f, 1f })
                        b.Rod(LookKit.Chrome, new Vector3(sx * 0.86f, 0, sz * 0.26f),
                            new Vector3(sx * 0.86f, 0.72f, sz * 0.26f), 0.022f, 8);
                b.SolidYaw(new Vector3(0, 0.39f, 0), new Vector3(1.8f, 0.78f, 0.6f), 0f);
                b.Box(LookKit.Dark, new Vector3(0.5f, 0.773f, -0.05f), new Vector3(0.3f, 0.014f, 0.21f), false);
                // The screen quad at 0.781 sits just above the top of the dark slab, at 0.773 +
                // 0.007.
                b.QuadUV(LookKit.MedScreen, new Vector3(0.37f, 0.781f, -0.14f),
                    new Vector3(0.63f, 0.781f, -0.14f), new Vector3(0.63f, 0.781f, 0.04f),
                    new Vector3(0.37f, 0.781f, 0.04f), Vector3.up, new Vector2(0, 0), new Vector2(1, 0),
                    new Vector2(1, 1), new Vector2(0, 1));
                b.Box(LookKit.Steel, new Vector3(-0.55f, 0.771f, 0), new Vector3(0.34f, DecorZ, 0.22f), false);
                b.Cyl(LookKit.MedSpecimen, new Vector3(-0.65f, 0.83f, 0.02f), 0.03f, 0.1f, 10, true, true, -1f);
                b.Cyl(LookKit.MedSpecimenAmber, new Vector3(-0.55f, 0.82f, -0.03f), 0.025f, 0.08f, 10, true, true, -1f);
            }
            // The chair at NurseChair faces +z, toward the desk.
            Chair(b, NurseChair, 0f);
        }

        /// <summary>A swivel chair; seat.y is the seat height.</summary>
        public static void Chair(Batch b, Vector3 seat, float yaw)
        {
            // Only seat.x and seat.z place the frame. The chrome base and the 0.4 m column stay at
            // floor level, while the seat, the back and the block under the seat follow seat.y.
            // The seat top is at seat.y and the back is on the local -z edge, so after yaw the
            // chair faces +z.
            using (b.Frame(new Vector3(seat.x, 0f, seat.z), yaw))
            {
                b.Cyl(LookKit.Chrome, new Vector3(0, 0.04f, 0), 0.27f, 0.04f, 5, true, true, -1f);
                b.Cyl(LookKit.Chrome, new Vector3(0, 0.25f, 0), 0.04f, 0.4f, 8, true, true, -1f);
                b.Box(LookKit.MedWhite, new Vector3(0, seat.y - 0.04f, 0), new Vector3(0.46f, 0.08f, 0.46f), false);
                b.Box(LookKit.MedWhite, new Vector3(0, seat.y + 0.28f, -0.22f), new Vector3(0.44f, 0.5f, 0.07f), false);
                b.Box(LookKit.MedWhite, new Vector3(0, seat.y - 0.12f, 0), new Vector3(0.2f, 0.07f, 0.2f), false);
            }
        }

        /// <summary>
        /// The transporter: a raised pad with glowing rings and a reclined chair, an overhead ring,
        /// a ceiling-hung emitter arm, a tray stand, a half ring of eighteen wall panels and a control
        /// cabinet.
        /// </summary>
        public static void Transporter(Batch b)
        {
            var c = TransC;
            var paint = LookKit.MedWhite;
            // The pad has radius 2.1 and height 0.14. A square collider 4.2 m on a side encloses
            // it.
            b.Cyl(paint, new Vector3(c.x, 0.07f, c.y), 2.1f, 0.14f, 36, true, true, -1f);
            b.Solid(new Vector3(c.x, 0.07f, c.y), new Vector3(2.1f * 2, 0.14f, 2.1f * 2));
            b.noShadow = true;
            // Adds glow bands just above the pad top: amber between radii 1.82 and 1.92, and white
            // between 1.14 and 1.2.
            b.RingXZ(LookKit.MedAmberGlow, Circle(1.92f, 36, c), Circle(1.82f, 36, c), 0.145f, 1f);
            b.RingXZ(LookKit.MedWhiteGlow, Circle(1.2f, 36, c), Circle(1.14f, 36, c), 0.145f, 1f);
            b.noShadow = false;
            // the chair: base, column, seat frame and pad
            Vector3 tb = new Vector3(c.x, 0.14f, c.y);
            // tb is the pad top at the centre, and every chair part is placed relative to it.
            b.Cyl(paint, tb + new Vector3(0, 0.04f, 0), 0.34f, 0.08f, 20, true, true, -1f);
            b.Cyl(LookKit.Steel, tb + new Vector3(0, 0.34f, 0), 0.07f, 0.55f, 12, true, true, -1f);
            b.Box(paint, tb + new Vector3(0, 0.64f, 0), new Vector3(0.42f, 0.1f, 0.5f), false);
            b.Box(LookKit.MedPad, tb + new Vector3(0, 0.74f, 0), new Vector3(0.58f, 0.12f, 0.62f), false);
            // back rest and head rest, tilted back
            using (b.Frame(tb + new Vector3(0, 0.8f, 0.3f), Quaternion.Euler(-6f, 0f, 0f)))
            {
                // The backrest frame starts 0.3 m toward +z and tilts 6 degrees about x. The
                // backrest runs about 0.95 m along that frame, with the head rest at its far end.
                b.Box(LookKit.MedPad, new Vector3(0, 0, 0.4f), new Vector3(0.58f, 0.12f, 0.95f), false);
                b.Box(LookKit.MedPad, new Vector3(0f, 0.06f, 0.95f),
                    new Vector3(0.34f, 0.14f, 0.26f), false);
            }
            // leg rest
            using (b.Frame(tb + new Vector3(0, 0.74f, -0.3f), Quaternion.Euler(0, 0, 0)))
            {
                // The leg rest extends 0.3 m toward -z, beyond the seat's -z edge. Its frame has
                // no rotation.
                b.Box(LookKit.MedPad, new Vector3(0, -0.02f, -0.32f),
                    new Vector3(0.5f, 0.1f, 0.7f), false);
            }
            foreach (float side in new float[] { -1f, 1f })
                b.Box(paint, tb + new Vector3(side * 0.36f, 0.92f, 0.05f),
                    new Vector3(0.06f, 0.05f, 0.55f), false);
            // Passes a seat 0.8 m above the pad, facing 180 as the biobeds do.
            b.Seat(tb + new Vector3(0f, 0.8f, 0f), 180f, "Transporter chair", true);

            // the overhead ring
            float ey = H - 0.1f;
            // The ring hangs at ey = H - 0.1 = 3.1, with a body 0.06 tall. ringIn is the 1.8 m
            // circle and ringOut the 1.45 m circle. A top face and two side walls close the ring.
            // The underside is a glow band from 1.49 to 1.76, with painted bands out to each edge.
            // The paint is 2 mm below ey and the glow 4 mm below, so they never share a plane.
            var ringIn = Circle(1.8f, 40, c);
            var ringOut = Circle(1.45f, 40, c);
            b.RingXZ(LookKit.Dark, ringIn, ringOut, ey + 0.06f, -1f);
            b.SideY(paint, ringIn, ey, ey + 0.06f, true);
            b.SideY(paint, ringOut, ey, ey + 0.06f, false);
            b.noShadow = true;
            b.RingXZ(LookKit.MedWhiteGlow, Circle(1.76f, 40, c), Circle(1.49f, 40, c), ey - 0.004f, -1f);
            b.noShadow = false;
            b.RingXZ(paint, ringIn, Circle(1.76f, 40, c), ey - 0.002f, -1f);
            b.RingXZ(paint, Circle(1.49f, 40, c), ringOut, ey - 0.002f, -1f);
            b.noShadow = true;
            // A red disc on the ring's underside level marks the centre.
            b.Disc(LookKit.MedRedLine, new Vector3(c.x, ey - 0.004f, c.y), Vector3.down, 0.22f, 20);
            b.noShadow = false;

            // emitter arm hung from the ring, ending in a head over the chair
            Vector3 mount = new Vector3(c.x + 1.62f, ey, c.y);
            // The mount sits at radius 1.62, within the ring band on its +x side. The arm descends
            // through the elbow at 2.65 and the wrist at 2.45 to a head at 2.2, just off the pad
            // centre above the chair. Spheres at the joints cover the bar ends.
            b.Box(paint, mount + new Vector3(0f, 0.04f, 0f), new Vector3(0.22f, 0.1f, 0.22f), false);
            Vector3 elbow = new Vector3(c.x + 1.35f, 2.65f, c.y);
            Vector3 wrist = new Vector3(c.x + 0.55f, 2.45f, c.y + 0.05f);
            Vector3 head = new Vector3(c.x - 0.1f, 2.2f, c.y - 0.05f);
            b.Ellipsoid(paint, mount, 0.09f, 0.09f, 0.09f, 12, 5, false);
            b.Bar(paint, mount, elbow, 0.07f);
            b.Ellipsoid(paint, elbow, 0.09f, 0.09f, 0.09f, 12, 5, false);
            b.Bar(paint, elbow, wrist, 0.07f);
            b.Ellipsoid(paint, wrist, 0.08f, 0.08f, 0.08f, 12, 5, false);
            b.Bar(paint, wrist, head + new Vector3(0f, 0.12f, 0f), 0.06f);
            b.Cyl(paint, head + new Vector3(0f, 0.04f, 0f), 0.3f, 0.1f, 24, true, true, 0.24f);
            b.noShadow = true;
            b.Disc(LookKit.MedWhiteGlow, head + new Vector3(0f, -0.012f, 0f), Vector3.down, 0.26f, 24);
            b.noShadow = false;

            // instrument tray stand beside the chair
            Vector3 tray = new Vector3(c.x + PillarZ, 0.14f, c.y - 0.75f);
            // The tray stand sits on the pad top at 1.3 m +x and 0.75 m -z of the centre. It has a
            // foot, a 0.8 m post and a steel tray at 0.88, with four chrome ribs and one tube.
            b.Box(paint, tray + new Vector3(0f, 0.04f, 0f), new Vector3(0.5f, 0.05f, 0.34f), false);
            b.Cyl(paint, tray + new Vector3(0f, 0.45f, 0f), 0.04f, 0.8f, 10, true, true, -1f);
            b.Box(LookKit.Steel, tray + new Vector3(0f, 0.88f, 0f), new Vector3(0.52f, 0.025f, 0.36f), false);
            for (int i = 0; i < 4; i++)
                b.Box(LookKit.Chrome, tray + new Vector3(-0.17f + i * 0.07f, 0.905f, -0.02f),
                    new Vector3(0.014f, 0.008f, 0.2f), false);
            b.Cyl(LookKit.MedSpecimen, tray + new Vector3(0.2f, 0.95f, 0.08f), 0.03f, 0.1f, 10, true, true, -1f);

            // eighteen wall panels on a half ring around the pad
            for (int i = 0; i < 18; i++)
            {
                // deg runs 5, 15, ..., 175, so the panels cover the +z half of the circle at
                // radius 2.35. Adjacent centres are 2 x 2.35 x sin 5 ≈ 0.41 m apart, so the 0.46 m
                // panels overlap slightly.
                float deg = i * 10f + 5f;
                float a = deg * Mathf.Deg2Rad;
                var p = new Vector3(c.x + 2.35f * Mathf.Cos(a), 0f, c.y + 2.35f * Mathf.Sin(a));
                // A yaw of 90 - deg points local +z radially outward. The panel's front at local
                // -z, with the chrome kick plate and the glow, therefore faces the pad. Each panel
                // also gets a collider.
                using (b.Frame(p, 90f - deg))
                {
                    b.Box(paint, new Vector3(0f, H * 0.5f, 0.07f), new Vector3(0.46f, H, 0.14f), false);
                    b.SolidYaw(new Vector3(0f, H * 0.5f, 0.07f), new Vector3(0.46f, H, 0.14f), 0f);
                    b.Box(LookKit.Chrome, new Vector3(0f, 0.2f, -0.004f), new Vector3(0.44f, 0.3f, 0.01f), false);
                    b.noShadow = true;
                    b.Box(LookKit.MedPanelGlow, new Vector3(0f, 1.45f, -0.006f), new Vector3(0.32f, 1.9f, DecorZ), false);
                    b.noShadow = false;
                    b.Box(paint, new Vector3(0f, 2.55f, -0.01f), new Vector3(0.46f, 0.1f, 0.02f), false);
                }
            }

            // control cabinet with a tilted, glowing console
            var caby = c.y - PillarZ;
            // The control cabinet stands at 1.85 m +x and 1.3 m -z of the centre, turned 40
            // degrees. Its console slab is tilted 25 degrees about x.
            using (b.Frame(new Vector3(c.x + 1.85f, 0, caby), 40))
            {
                b.Box(LookKit.MedWhite, new Vector3(0, 0.45f, 0), new Vector3(0.6f, 0.9f, 0.4f), true);
                using (b.Frame(new Vector3(0, 0.92f, -0.02f), Quaternion.Euler(-25, 0, 0)))
                {
                    b.Box(LookKit.Dark, Vector3.zero, new Vector3(0.52f, 0.03f, 0.32f), false);
                    b.noShadow = true;
                    b.Box(LookKit.MedBlueGlow, new Vector3(0, 0.017f, 0), new Vector3(0.4f, 0.004f, 0.2f), false);
                    b.noShadow = false;
                }
            }
        }

        // ---------------------------------------------------------------- side rooms

        public static void Lab(Batch b)
        {
            // The storage runs along the back wall. The 0.52 m closets at z 10.52 end at 10.78,
            // and the 0.4 m shelf at 10.6 ends at 10.8. From west to east the runs cover x -7.4 to
            // -3.8, -3.5 to 4.5 (the shelf), 4.8 to 9.2 and 9.4 to 12.6.
            ClosetRun(b, new Vector3(-5.6f, 0f, 10.52f), 0f, 3.6f);
            // open shelving
            ShelfRun(b, new Vector3(0.5f, 0f, 10.6f), 0f, 8f, 1);
            ClosetRun(b, new Vector3(7f, 0f, 10.52f), 0f, 4.4f);
            // This run passes H, which is 3.2, as its width.
            ClosetRun(b, new Vector3(11.0f, 0f, 10.52f), 0f, H);
            // This run is turned 90 to stand along the east wall, spanning z 8 to 10.
            ClosetRun(b, new Vector3(12.72f, 0f, 9f), 90f, 2f);
        }

        /// <summary>Closed medical storage: a dark body, a white cap, one door per ~0.9 m with seams
        /// and handles, and a glowing strip above the doors.</summary>
        static void ClosetRun(Batch b, Vector3 pos, float yaw, float width)
        {
            // Gives one door per roughly 0.9 m, with at least one. A width of 3.6 gives 4 doors of
            // 0.9, 4.4 gives 5 of 0.88, 3.2 gives 4 of 0.8 and 2 gives 2 of 1.0. pit is the exact
            // pitch, so the doors fill the width.
            int n = Mathf.Max(1, Mathf.RoundToInt(width / 0.9f));
            float pit = width / n;
            using (b.Frame(pos, yaw))
            {
                b.Box(LookKit.MedCabinetDark, new Vector3(0, 1.15f, 0), new Vector3(width, 2.3f, 0.52f), true);
                b.Box(LookKit.MedWhite, new Vector3(0, 2.32f, 0), new Vector3(width + 0.04f, 0.04f, 0.56f), false);
                for (int i = 0; i < n; i++)
                {
                    // This is the door centre. The seam goes on the door's -x edge and the handle
                    // 0.35 pitch toward +x from the centre.
                    float cx = -width * 0.5f + pit * (i + 0.5f);
                    b.Box(LookKit.MedCabinet, new Vector3(cx, 1.0f, -0.266f), new Vector3(pit - 0.03f, 1.95f, 0.014f), false);
                    b.Box(LookKit.MedSeam, new Vector3(cx - pit * 0.5f, 1.0f, -0.262f), new Vector3(0.008f, 2.0f, DecorZ), false);
                    b.Box(LookKit.Chrome, new Vector3(cx + pit * 0.35f, 1.1f, -0.285f), new Vector3(DecorZ, 0.4f, DecorZ), false);
                }
                b.noShadow = true;
                // The strip at 2.0 spans the run less 5 cm at each end, just in front of the door
                // faces.
                b.Box(LookKit.MedBlueGlow, new Vector3(0f, 2.0f, -0.275f),
                    new Vector3(width - 0.1f, DecorZ, 0.004f), false);
                b.noShadow = false;
            }
        }

        /// <summary>Open shelving: uprights, five shelves and seeded random jars and boxes on the
        /// lower four.</summary>
        static void ShelfRun(Batch b, Vector3 pos, float yaw, float width, int seed)
        {
            // The fixed seed makes the item layout come out the same each time the run is built
            // with that seed.
            var r = new System.Random(seed);
            using (b.Frame(pos, yaw))
            {
                // Places uprights roughly 1.15 m apart including both ends, with at least two. A
                // width of 8 gives round(6.96) + 1 = 8 uprights, 8/7 ≈ 1.14 m apart.
                int cols = Mathf.Max(2, Mathf.RoundToInt(width / 1.15f) + 1);
                for (int i = 0; i < cols; i++)
                    b.Box(LookKit.MedWhite, new Vector3(-width * 0.5f + width * i / (cols - 1), 1.2f, 0), new Vector3(0.04f, 2.4f, 0.4f), false);
                for (int lv = 0; lv < 5; lv++)
                {
                    // The five shelves are at 0.35, 0.85, 1.35, 1.85 and 2.35. The break after
                    // drawing the fifth shelf leaves the top shelf empty.
                    float y = 0.35f + lv * 0.5f;
                    b.Box(LookKit.MedWhite, new Vector3(0f, y, 0f), new Vector3(width, 0.03f, 0.4f), false);
                    if (lv == 4) break;
                    // Items fill each shelf from 0.2 m in from its -x end. A new item starts only
                    // while its position is more than 0.2 m from the +x end. Each step is at least
                    // 0.08 x 1.8 + 0.1 = 0.244 m, so the loop always ends.
                    for (float xx = -width * 0.5f + 0.2f; xx < width * 0.5f - 0.2f; )
                    {
                        int kind = r.Next(5);
                        // h falls in the range 0.08 to 0.18 and scales the item, while kind picks
                        // one of five shapes. Each item is centred half its height above y +
                        // 0.015, the shelf's top face, so it rests on it. For example, kind 0 is a
                        // tube 2h tall centred h up.
                        float h = 0.08f + (float)r.NextDouble() * 0.1f;
                        if (kind == 0)
                            b.Cyl(LookKit.MedSpecimen, new Vector3(xx, y + 0.015f + h, 0), h * 0.5f, h * 2f, 10, true, true, -1f);
                        else if (kind == 1)
                            b.Cyl(LookKit.MedSpecimenAmber, new Vector3(xx, y + 0.015f + h * 0.9f, 0), h * 0.45f, h * 1.8f, 10, true, true, -1f);
                        else if (kind == 2)
                            b.Box(LookKit.MedWhite, new Vector3(xx, y + 0.015f + h * 0.6f, 0),
                                new Vector3(h * 1.6f, h * 1.2f, 0.22f), false);
                        else if (kind == 3)
                            b.Box(LookKit.Steel, new Vector3(xx, y + 0.015f + h * 0.4f, 0),
                                new Vector3(h * 1.8f, h * 0.8f, 0.2f), false);
                        else
                            b.Box(LookKit.MedSeam, new Vector3(xx, y + 0.015f + h * 0.5f, 0),
                                new Vector3(h * 1.2f, h, 0.2f), false);
                        // Advances by 1.8h, the widest box's width, plus a gap of 0.1 to 0.22 m.
                        xx += h * 1.8f + 0.1f + (float)r.NextDouble() * 0.12f;
                    }
                }
                // One collider covers the rear 0.2 m of the run's depth at full height.
                b.Solid(new Vector3(0f, 1.2f, 0.1f), new Vector3(width, 2.4f, 0.2f));
            }
        }
        static void WallScreen(Batch b, Vector3 pos, float yaw, float w, float h)
        {
            // The screen faces local -z, with a dark backing and a larger white border behind it.
            // The quad sits 2 mm in front with normal Vector3.back. Its u coordinate runs from 1
            // at -x to 0 at +x, so the image reads the right way when seen from -z.
            using (b.Frame(pos, yaw))
            {
                b.Box(LookKit.Dark, new Vector3(0f, 0, 0.015f), new Vector3(w + 0.05f, h + 0.05f, 0.03f), false);
                b.Box(LookKit.MedWhite, new Vector3(0f, 0, 0.03f), new Vector3(w + 0.09f, h + 0.09f, 0.02f), false);
                b.QuadUV(LookKit.MedScreen, new Vector3(-w * 0.5f, -h * 0.5f, -0.002f), new Vector3(w * 0.5f, -h * 0.5f, -0.002f),
                         new Vector3(w * 0.5f, h * 0.5f, -0.002f), new Vector3(-w * 0.5f, h * 0.5f, -0.002f), Vector3.back,
                         new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1));
            }
        }

        /// <summary>A wall niche: white rim, dark back, a glowing inner ring, a small shelf with a
        /// specimen tube and two specimen shapes.</summary>
        static void Niche(Batch b, Vector3 pos, float yaw)
        {
            using (b.Frame(pos, yaw))
            {
                // There are three rounded outlines: the front, 0.58 x 0.86 (the back plus an 8 cm
                // rim), the back, 0.5 x 0.78, and the mouth, 0.46 x 0.74. The rim is extruded
                // between front and back over 7 cm, the back outline is filled dark, and the glow
                // is the 2 cm band between the back and mouth outlines.
                var front = LookKit.RoundRect(0.5f + 0.08f, 0.78f + 0.08f, 0.2f, 4);
                var back = LookKit.RoundRect(0.5f, 0.78f, 0.16f, 4);
                var mouth = LookKit.RoundRect(0.46f, 0.74f, 0.14f, 4);
                b.Frame3D(LookKit.MedWhite, front, back, 0f, -0.07f, true);
                b.Poly(LookKit.Dark, back, 0.004f, -1f);

                b.noShadow = true;
                b.Ring(LookKit.MedAmberGlow, back, mouth, 0f, -1f, true);
                b.noShadow = false;
                // The shelf and the specimens sit 4 cm from the front plane, within the 7 cm rim
                // depth.
                b.Box(LookKit.MedWhite, new Vector3(0f, -0.12f, 0f) - new Vector3(0, 0, 0.04f),
                    new Vector3(0.44f, 0.02f, 0.08f), false);

                b.Cyl(LookKit.MedSpecimen, new Vector3(-0.10f, -0.01f, 0f) - new Vector3(0, 0, 0.04f), 0.055f, 0.20f, 12, true, true, -1f);
                // The tube is 0.2 tall and centred at -0.01, so its top is at 0.09. The steel cap,
                // 0.03 tall and centred at 0.105, sits on it.
                b.Cyl(LookKit.Steel, new Vector3(-0.10f, 0.105f, 0f) - new Vector3(0, 0, 0.04f), 0.035f, 0.03f, 12, true, true, -1f);
                b.Ellipsoid(LookKit.MedSpecimenAmber, new Vector3(0.1f, -0.05f, -0.04f), 0.07f, 0.09f, 0.07f, 10, 4, false);
                b.Ellipsoid(LookKit.MedSpecimen, new Vector3(0.09f, 0.12f, -0.04f), 0.05f, 0.05f, 0.05f, 10, 4, false);
            }
        }

        /// <summary>
        /// Every piece is placed at z = DecorZ on the front wall's inner face and turned 180, so
        /// local -z faces into the room. The pieces are on the east segment of the front wall:
        /// screens at x 2.95 and 6.2 and niches at 2.15 and 6.95 flank the 2 m panel at 4.6, which
        /// spans 3.6 to 5.6.
        /// </summary>
        public static void FrontWallDecor(Batch b)
        {
            // framed panel: gold rings, a cross and a set of bars
            using (b.Frame(new Vector3(4.6f, 1.75f, DecorZ), 180))
            {
                b.Box(LookKit.Dark, new Vector3(0, 0, 0.02f), new Vector3(2.0f, 1.2f, 0.04f), false);
                b.Box(LookKit.Bronze, new Vector3(0f, 0.61f, 0f), new Vector3(2.06f, 0.03f, 0.04f), false);
                b.Box(LookKit.Bronze, new Vector3(0f, -0.61f, 0f), new Vector3(2.06f, 0.03f, 0.04f), false);
                b.Box(LookKit.Bronze, new Vector3(-1.015f, 0, 0), new Vector3(0.03f, 1.2f, 0.04f), false);
                b.Box(LookKit.Bronze, new Vector3(1.015f, 0, 0), new Vector3(0.03f, 1.2f, 0.04f), false);
                b.noShadow = true;
                // The ring motif is centred at c, left of the panel centre. Its three rings, of
                // radius 0.46, 0.36 and 0.24, are each a band DecorZ wide.
                var c = new Vector2(-0.50f, -0.020f);
                foreach (float r in new[] { 0.46f, 0.36f, 0.24f })
                    b.Ring(LookKit.MedGold, Circle(r, 48, c),
                           Circle(r - DecorZ, 48, c), -0.012f, -1f, true);
                b.Box(LookKit.MedGoldDim, new Vector3(c.x, c.y, -0.01f),
                    new Vector3(0.94f, 0.006f, 0.004f), false);
                b.Box(LookKit.MedGoldDim, new Vector3(c.x, c.y, -0.01f),
                    new Vector3(0.006f, 0.94f, 0.004f), false);
                // A gold needle runs 0.33 in both x and y from the motif centre, a 45 degree line
                // about 0.47 long, starting from a small gold hub.
                b.Bar(LookKit.MedGold, new Vector3(c.x, c.y, -0.014f),
                    new Vector3(c.x + 0.330f, c.y + 0.330f, -0.014f), DecorZ);
                b.Disc(LookKit.MedGold, new Vector3(c.x, c.y, -0.014f), Vector3.back, 0.04f, 14);
                b.Box(LookKit.MedGold, new Vector3(0f, 0.5f, -0.012f), new Vector3(1.8f, DecorZ, 0.004f), false);
                // segs are the bar lengths of a left-aligned chart. Each row has a dim 0.8 m track
                // from x 0.12 to 0.92 and a bright bar from 0.12 to 0.12 + seg; 0.62, for example,
                // reaches 0.74. The rows step down by 0.15, from 0.32 to -0.43.
                var segs = new[] { 0.62f, 0.38f, 0.55f, 0.28f, 0.5f, 0.42f };
                for (int i = 0; i < segs.Length; i++)
                {
                    float dy = 0.32f - i * 0.15f;
                    b.Box(LookKit.MedGoldDim, new Vector3(0.52f, dy, -0.008f), new Vector3(0.8f, 0.045f, 0.004f), false);
                    b.Box(LookKit.MedGold, new Vector3(0.12f + segs[i] * 0.5f, dy, -0.012f), new Vector3(segs[i], 0.045f, 0.004f), false);
                }
                b.noShadow = false;
            }
            WallScreen(b, new Vector3(2.95f, 1.85f, DecorZ), 180f, 0.5f, 0.36f);
            WallScreen(b, new Vector3(6.2f, 1.85f, DecorZ), 180f, 0.5f, 0.36f);
            Niche(b, new Vector3(2.15f, 1.8f, DecorZ), 180f);
            Niche(b, new Vector3(6.95f, 1.8f, DecorZ), 180f);
        }
    }
}
