using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck {
    /// <summary>
    /// The mess's seating. Two kinds:
    /// 
    /// 1. Tables in the room. Each round one is a plinth, a pedestal and a round top with a
    ///    frosted glow disc, with chairs around it; one larger oval table seats a group. Every
    ///    chair is a CabinSeat, so a click walks the characters to it and sits them down.
    /// 
    /// 2. Booth seats lining each bay, one CabinSeat per spot, each tied to its nearest
    ///    round table.
    /// </summary>
    public static class MessFurniture {
        // The materials are static, so they survive rebuilds.

        public const float TopY = 0.74f;
        public const float SeatY = 0.47f; // seat surface height
        public const float ChairRing = 0.86f; // chair centre distance from a table's centre
        static Material top, edge, baseMat, glow, halo, glass;

        public static readonly List<MessTable> Tables = new List<MessTable>();
        public static readonly List<MessSeatInfo> Seats = new List<MessSeatInfo>();

        static Material Top { get {
            if (top == null) top = LookKit.Mk(new Color(0.88f, 0.84f, 0.76f), 0.5f);
            return top; } }
        static Material Edge { get {
            if (edge == null) edge = LookKit.Mk(new Color(0.7f, 0.66f, 0.58f), 0.5f);
            return edge; } }
        static Material BaseMat { get {
            if (baseMat == null) baseMat = LookKit.Mk(new Color(0.8f, 0.77f, 0.7f), 0.45f);
            return baseMat; } }
        // The glow disc on a table top.
        static Material Glow { get {
            if (glow == null) glow = LookKit.MkGlow(new Color(1f, 0.97f, 0.9f), 2.6f, 0.6f);
            return glow; } }
        static Material Halo { get { // the soft ring around it
            if (halo == null) halo = LookKit.MkGlow(new Color(1f, 0.9f, 0.75f), 0.55f, 0.5f);
            return halo; } }
        static Material Glass { get { // glass caps
            if (glass == null) glass = LookKit.Mk(new Color(0.72f, 0.84f, 0.9f), 0.95f);
            return glass; } }

        /// <summary>Drop the whole seating layout, so the mess can be rebuilt.</summary>
        public static void Clear() { Tables.Clear(); Seats.Clear(); }

        public static void Build(Transform mess) {
            // Rebuilding without clearing would stack a second set of tables and seats onto the
            // static lists.
            Clear();
            Batch b = new Batch();
            // The round tables, one per bay, and chairs around each.
            float cy = MessLook.BoothBack - 2.7f; // the table line, a little inboard of the benches
            // tw counts the bay tables.
            int tw = 0;
            foreach (Vector2 bay in MessLook.BoothArcs) {
                float tmid = (bay.x + bay.y) * 0.5f;
                Vector3 c = MessLook.P(tmid, cy, 0);
                Vector3 dir = MessLook.In(tmid);
                // Three chairs at this table, fanned around the inward direction.
                AddRound(b, mess, c, Mathf.Atan2(dir.x, dir.z), new float[] { -65f, 0f, 65f });
                tw++;
            }
            // Four more little tables, off to the sides so there's room to move about between them.
            AddRound(b, mess, new Vector3(5.2f, 0f, -8.4f), 0.4f, new float[] { 0f, 90f, 180f, 270f });
            AddRound(b, mess, new Vector3(5.2f, 0f, 8.4f), 0.9f, new float[] { 0f, 90f, 180f, 270f });
            AddRound(b, mess, new Vector3(2.8f, 0f, -9.3f), 0.3f, new float[] { 0f, 120f, 240f });
            AddRound(b, mess, new Vector3(2.8f, 0f, 9.3f), 1.2f, new float[] { 0f, 120f, 240f });
            // A bigger oval table, for a group, in the free middle of the room.
            AddOval(b, mess, new Vector3(6.3f, 0f, 0f));
            BoothSeats(mess);
            // The batched meshes are only built here, once every table and chair has added its
            // pieces.
            b.Build(mess, "Furniture");
            // Sort every booth seat to its nearest round table (chairs already have theirs).
            foreach (MessSeatInfo s in Seats) {
                if (!s.booth) continue;
                MessTable best = null; float d = float.MaxValue;
                Vector3 sp = s.seat.transform.localPosition;
                foreach (MessTable t in Tables) {
                    // The oval table never takes booth seats; they only go to round ones.
                    if (t.oval) continue;
                    // Squared distance on the floor plane only, which ranks the same as true
                    // distance and skips the square root; table height is left out.
                    float dd = new Vector2(t.pos.x - sp.x, t.pos.z - sp.z).sqrMagnitude;
                    if (dd < d) { d = dd; best = t; }
                }
                s.table = best;
                // If there are no round tables, best stays null and the booth seat keeps no table.
                if (best != null) best.seats.Add(s);
            }
        }

        static MessTable NewTable(Vector3 floorPos, bool oval) {
            // The id is the table's index in Tables, which holds only while tables are only ever
            // added after a Clear.
            MessTable t = new MessTable { id = Tables.Count, pos = new Vector3(floorPos.x, TopY, floorPos.z), oval = oval };
            Tables.Add(t);
            return t;
        }

        /// <summary>A round table: plinth, pedestal, round top with the glow, and chairs around.</summary>
        static void AddRound(Batch b, Transform mess, Vector3 c, float lookRad, float[] chairAngles) {
            MessTable t = NewTable(c, false);
            // Round top and its rim, a hair fatter.
            b.Cyl(Top, new Vector3(c.x, TopY - 0.02f, c.z), 0.55f, 0.04f, 28);
            b.Cyl(Edge, new Vector3(c.x, TopY - 0.022f, c.z), 0.565f, 0.03f, 28);
            // Base and pedestal.
            b.Cyl(BaseMat, new Vector3(c.x, 0.013f, c.z), 0.27f, 0.026f, 24);
            b.Cyl(BaseMat, new Vector3(c.x, 0.196f, c.z), 0.24f, 0.34f, 20, true, false, 0.055f);
            b.Cyl(BaseMat, new Vector3(c.x, TopY - 0.22f, c.z), 0.055f, 0.42f, 12);
            Disc(b, c.x, c.z, 0.25f);
            // One box covering the base and top, 1 across and 0.8 high, centred at 0.4 so it
            // reaches from the floor to just above the top.
            b.Solid(new Vector3(c.x, 0.40f, c.z), new Vector3(1f, 0.8f, 1f));

            for (int i = 0; i < chairAngles.Length; i++) {
                // The chair angles are degrees around lookRad, which is in radians; with sin on x
                // and cos on z, an angle of 0 puts the chair along the look direction.
                float th = lookRad + chairAngles[i] * Mathf.Deg2Rad;
                Vector3 p = new Vector3(c.x + Mathf.Sin(th) * ChairRing, 0, c.z + Mathf.Cos(th) * ChairRing);
                // Each chair faces across the table, toward its centre.
                AddChair(b, mess, p, t, th + Mathf.PI);
            }
        }

        /// <summary>A longer oval table; three chairs along each long side, one at each end.</summary>
        static void AddOval(Batch b, Transform mess, Vector3 c) {
            MessTable t = NewTable(c, true);
            float rx = 0.8f, rz = 1.6f;
            // The inner outline is 0.09 in from the outer on both axes; the band between them
            // makes the raised rim.
            List<Vector2> cap = Ellipse(c.x, c.z, rx, rz, 56), cap2 = Ellipse(c.x, c.z, rx - 0.09f, rz - 0.09f, 56);
            b.PrismY(Top, cap, 0.7f, TopY);
            b.RingXZ(Edge, cap.ToArray(), cap2.ToArray(), TopY + 0.035f, 1f);
            b.SideY(Edge, cap, TopY, TopY + 0.035f, true);
            b.SideY(Edge, cap2, TopY, TopY + 0.035f, false);
            foreach (float lo in new float[] { -0.75f, 0.75f }) { // two pedestals along the middle line
                b.Cyl(BaseMat, new Vector3(c.x, 0.013f, c.z + lo), 0.30f, 0.026f, 24);
                b.Cyl(BaseMat, new Vector3(c.x, 0.20f, c.z + lo), 0.27f, 0.34f, 20, true, false, 0.07f);
                b.Cyl(BaseMat, new Vector3(c.x, TopY - 0.22f, c.z + lo), 0.07f, 0.42f, 12);
            }
            Disc(b, c.x, c.z, 0.30f);
            foreach (float lo in new float[] { -0.95f, 0.95f }) // two more glass caps
                b.Cyl(Glass, new Vector3(c.x, TopY + 0.045f, c.z + lo), 0.03f, 0.09f, 12);
            // This box is wider than the oval itself (1.6 by 3.2) so it covers the top with a
            // small margin.
            b.Solid(new Vector3(c.x, 0.40f, c.z), new Vector3(1.8f, 0.8f, 3.3f));

            // Chairs along the two long sides, three a side, and one at each end.
            foreach (float lo in new float[] { -0.90f, 0f, 0.90f }) {
                // Side chairs sit 0.34 out from the table edge, the same gap as the end chairs.
                AddChair(b, mess, new Vector3(c.x + rx + 0.34f, 0f, c.z + lo), t, -Mathf.PI * 0.5f); // +x side, facing -x
                AddChair(b, mess, new Vector3(c.x - rx - 0.34f, 0f, c.z + lo), t, Mathf.PI * 0.5f);   // -x side, facing +x
            }
            AddChair(b, mess, new Vector3(c.x, 0f, c.z + rz + 0.34f), t, Mathf.PI);    // +z end, facing -z
            AddChair(b, mess, new Vector3(c.x, 0f, c.z - rz - 0.34f), t, 0f);          // -z end, facing +z
        }

        static List<Vector2> Ellipse(float cx, float cz, float rx, float rz, int n) {
            List<Vector2> l = new List<Vector2>();
            for (int i = 0; i < n; i++) {
                float a = i * 2 * Mathf.PI / n;
                l.Add(new Vector2(cx + rx * Mathf.Cos(a), cz + rz * Mathf.Sin(a)));
            }
            return l;
        }

        /// <summary>
        /// The table's glow disc with a soft halo around it, both without shadows, and a glass
        /// cap in the middle.
        /// </summary>
        static void Disc(Batch b, float x, float z, float r) {
            // Only the glow and halo go without shadows; the earlier setting comes back before the
            // glass cap, so later pieces aren't changed.
            bool noShade = b.noShadow;
            b.noShadow = true;
            // The halo sits just under the glow and reaches 0.09 wider, so it shows as a ring
            // around it.
            b.Cyl(Halo, new Vector3(x, TopY + 0.0025f, z), r + 0.09f, 0.005f, 28);
            b.Cyl(Glow, new Vector3(x, TopY + 0.006f, z), r, 0.006f, 28);
            b.noShadow = noShade;
            b.Cyl(Glass, new Vector3(x, TopY + 0.054f, z), 0.03f, 0.09f, 12);
        }

        /// <summary>One chair: a foot, a post, a half-ellipsoid seat and a tilted back.</summary>
        static void AddChair(Batch b, Transform mess, Vector3 p, MessTable table, float facingRad) {
            float rotY = facingRad * Mathf.Rad2Deg;
            // Chair parts are placed in the chair's own frame at p, turned by the facing, so their
            // offsets hold for any direction.
            using (b.Frame(p, rotY)) {
                Material m = LookKit.White;
                b.Cyl(m, new Vector3(0, 0.012f, 0), 0.21f, 0.024f, 18);
                b.Cyl(m, new Vector3(0, 0.13f, 0), 0.18f, 0.20f, 16, true, false, 0.04f);
                b.Cyl(m, new Vector3(0, 0.33f, 0), 0.04f, 0.24f, 10);
                b.Ellipsoid(m, new Vector3(0, TopY - 0.32f, 0), 0.235f, 0.065f, 0.235f, 14, 5, false);
                // The back sits behind the seat at -z local and leans back by 12 degrees.
                using (b.Frame(new Vector3(0, TopY - 0.11f, -0.21f), Quaternion.Euler(-12, 0, 0)))
                    b.Ellipsoid(m, Vector3.zero, 0.2f, 0.17f, 0.04f, 14, 6, false);
            }
            // The seat is made at seat height, not at floor level like the chair mesh.
            CabinSeat seat = CabinSeat.Create(mess, new Vector3(p.x, SeatY, p.z), rotY, "Chair", false);
            seat.wasdGetsUp = true;
            AddSeat(seat, table, false);
        }

        /// <summary>Registers a bar seat, which belongs to no table.</summary>
        public static void AddBarSeat(CabinSeat s) {
            // Bar seats go into Seats with booth false, so the booth-to-table sort leaves them
            // with no table.
            MessSeatInfo info = new MessSeatInfo { seat = s, table = null, booth = false, bar = true, index = Seats.Count };
            Seats.Add(info);
        }

        static void AddSeat(CabinSeat s, MessTable table, bool booth) {
            MessSeatInfo info = new MessSeatInfo { seat = s, table = table, booth = booth, index = Seats.Count };
            Seats.Add(info);
            // Chairs join their table here; booth seats come through with no table and are added
            // later in Build.
            if (table != null) table.seats.Add(info);
        }

        /// <summary>
        /// The booth seats: spots spread evenly along each bay, a little in from the booth back
        /// at seat height, each a separate CabinSeat you click-walk to.
        /// </summary>
        static void BoothSeats(Transform mess) {
            float backC = MessLook.BoothBack - 0.5f;
            foreach (Vector2 bay in MessLook.BoothArcs) {
                // One seat per 0.6 of arc length at the seat radius, never fewer than one; e.g. a
                // 0.5 rad bay at radius 5.5 gives 2.75 / 0.6, floored to 4 seats.
                int n = Mathf.Max(1, Mathf.FloorToInt((bay.y - bay.x) * backC / 0.6f));
                for (int i = 0; i < n; i++) {
                    // Each seat sits at the middle of its share of the bay, so the two ends keep
                    // half a spacing clear.
                    float th = Mathf.Lerp(bay.x, bay.y, (i + 0.5f) / n);
                    Vector3 p = MessLook.P(th, backC, MessLook.BoothSeatHeight);
                    Vector3 dir = MessLook.In(th);
                    // Faces inward, toward the middle of the hall.
                    CabinSeat s = CabinSeat.Create(mess, p, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg,
                        "Booth seat", false);
                    s.wasdGetsUp = true;
                    AddSeat(s, null, true);
                }
            }
        }
    }
}
