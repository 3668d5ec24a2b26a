using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace Enterprise.Deck
{
    /// <summary>
    /// The built environment of one cabin: walls, deck, ceiling with its inset
    /// lighting circles, the porthole ring, and fixed furniture.
    ///
    /// Coordinates are room-local: X across the cabin, Z from door (0) to back wall
    /// (depth), Y floor (0) up to ceiling (height).
    /// </summary>
    public sealed class CabinInterior
    {
        public const float DoorHalf = 0.55f;
        public const float DoorHeight = 2.3f;

        const float BarX = -2.6f;
        const float BarZ = 6.6f;
        const float BarArcZ = 4.2f;
        const float BarR = 2.2f;
        const float BarHalfArc = 75f;
        const float ClusterZ = 7f;
        const float RecessHalf = 1.2f;

        // The captain's suite: the fan's radius and where its side walls end.
        const float FanR = 46.6f;
        const float SideEndX = 9.6f;
        const float SideEndZ = 9f;
        const float ReplicatorAlong = 3.6f;

        readonly Batch b;
        readonly CabinDef d;
        readonly float W, D, H, hw, tw, doorX;
        bool Captn => d.type == CabinType.Captain;

        /// <summary>Porthole centres along the porthole wall; the captain's suite
        /// builds its own porthole facets instead.</summary>
        public float[] portholes = new float[0];

        public float portholeY0 = 1.2f;

        /// <summary>Each cabin owns its lights so they can be switched with it.</summary>
        public readonly List<Light> lights = new List<Light>();

        public readonly List<int> lightGroups = new List<int>();
        public readonly List<Replicator.Spec> replicators = new List<Replicator.Spec>();

        // Wall control panels; on the captain's suite the office monitor is one of them.
        public readonly List<CabinPanels.PanelSpec> panels = new List<CabinPanels.PanelSpec>();

        /// <summary>One straight facet of the captain's curved porthole wall.</summary>
        public struct Facet
        {
            public Vector3 pos;
            public float yaw;

            /// <summary>Half the facet's width.</summary>
            public float halfW;

            /// <summary>Porthole centres along the facet.</summary>
            public float[] xs;
        }

        public readonly List<Facet> facets = new List<Facet>();

        // Where the desk stands, reported out - the wall display mirrors it.
        public bool hasDesk;
        public Vector3 deskPos;
        public float deskYaw, deskLen;

        public CabinInterior(CabinDef def, Batch batch, float width, float depth, float height, float doorX)
        {
            d = def;
            b = batch;
            W = width;
            D = depth;
            H = height;
            hw = width * 0.5f;
            tw = width + 0.2f; // top plate covers the side-wall thickness
            this.doorX = doorX;
            switch (d.type)
            {
                // The bunk berth has two portholes.
                case CabinType.Bunk: portholes = new[] { 0.2f, 1f }; portholeY0 = 1.15f; break;
                // Standard cabins have three.
                case CabinType.Standard: portholes = new[] { -0.9f, 0f, 0.9f }; portholeY0 = 1.2f; break;
                // Large cabins have five.
                case CabinType.Large: portholes = new[] { -1.2f, -0.3f, 0.6f, 2.3f, 3.0f }; portholeY0 = 1.2f; break;
                // The captain's suite builds its own porthole facets.
                default: portholes = new float[0]; portholeY0 = 1.45f; break;
            }
        }

        // The accent wall alternates red and tan, decided from the cabin ID.
        bool AccentRed => ((d.id[0] + d.id[d.id.Length - 1]) & 1) == 0;

        // ------------------------------------------------------------------ shell

        public void Shell()
        {
            // The captain's suite has a fan-shaped outline and builds its whole shell in
            // CaptainShell. Everything below this line is only for the rectangular cabins.
            if (Captn) { CaptainShell(); return; }
            // Gloss floor with a carpet down the walking line.
            b.Quad(LookKit.Gloss, new Vector3(-hw, 0, 0), new Vector3(hw, 0, 0), new Vector3(hw, 0, D), new Vector3(-hw, 0, D), Vector3.up);
            // This is the floor's collider slab: 0.2 thick with its top at y = 0. It runs 0.2 past
            // D, so the player can't drop through at the back-wall joint.
            b.Solid(new Vector3(0, -0.1f, (D + 0.2f) * 0.5f), new Vector3(tw, 0.2f, D + 0.2f));
            if (Captn)
            {
                Rug(-3.2f, 5.9f, 5f, 5.4f, border: true);
                Rug(4.1f, 6f, 3.4f, 5.6f, border: true);
            }
            else
                Rug(0, ((0.7f + D - 0.55f) * 0.5f), W - 1.1f, D - 1.25f);

            bool warmCeiling = Captn;
            // Shadow casting is switched off while the ceiling and its lamps are built, and
            // switched back on after RoundLights. Anything added between these two lines casts no
            // shadow.
            b.noShadow = Captn;
            var slats = Captn ? new Vector4?(new Vector4(-3.8f, 5.8f, -1.4f, 8.2f)) : null;
            CabinFurniture.Ceiling(b, hw, D, H, Captn ? 1.15f : 1.35f, warmCeiling, slats);
            // This is the ceiling's collider slab, with its underside at H, mirroring the floor
            // slab.
            b.Solid(new Vector3(0, H + 0.1f, (D + 0.2f) * 0.5f), new Vector3(tw, 0.2f, D + 0.2f));
            RoundLights();
            if (Captn) LightCluster(-2.6f, 7f);
            b.noShadow = false;

            // Side walls.
            var mat = Captn ? LookKit.CabinWall : LookKit.Cream;
            // Each side wall sits at ±(tw/2 − 0.05), so its 0.1 thickness lies inside the top
            // plate's width. It is 0.4 longer than D so it closes both end corners.
            foreach (float sx in new[] { -1, 1 })
                b.Box(mat, new Vector3(sx * (tw * 0.5f - 0.05f), H * 0.5f, D * 0.5f), new Vector3(0.1f, H, D + 0.4f), withCollider: true);

            // The door wall: full-height wall either side of the opening, a lintel
            // from the door height to the ceiling.
            float hL = doorX - DoorHalf, hR = doorX + DoorHalf;
            // This is the door wall left of the opening, from −tw/2 to hL. For example, with tw =
            // 4.2 and doorX = 0, hL = −0.55, so the piece is 1.55 wide and centred at x = −1.325.
            b.Box(mat, new Vector3((-tw * 0.5f + hL) * 0.5f, H * 0.5f, -0.095f), new Vector3(hL + tw * 0.5f, H, 0.19f), withCollider: true);
            // This is the door wall right of the opening, from hR to +tw/2, mirroring the left
            // piece.
            b.Box(mat, new Vector3((hR + tw * 0.5f) * 0.5f, H * 0.5f, -0.095f), new Vector3(tw * 0.5f - hR, H, 0.19f), withCollider: true);
            // The lintel is 1.1 wide (twice DoorHalf) and fills from DoorHeight up to H. If H is
            // not above DoorHeight its height is zero or negative.
            b.Box(mat, new Vector3(doorX, (DoorHeight + H) * 0.5f, -0.095f), new Vector3(1.1f, H - DoorHeight, 0.19f), withCollider: true);
            foreach (float sx in new[] { -1, 1 })
                // A corner wedge in each inside corner, full height.
                foreach (float cz in new[] { 0f, D })
                {
                    // The wedge's third point steps 0.3 into the room: +z at the door wall and −z
                    // at the back wall.
                    float back = cz > 0 ? -1 : 1;
                    var pts = new[]
                    {
                        new Vector2(sx * hw, cz),
                        new Vector2(sx * (hw - 0.3f), cz),
                        new Vector2(sx * hw, cz + back * 0.3f),
                    };
                    // The points are (x, z) pairs, extruded from the floor to H.
                    b.PrismY(mat, pts, 0, H, withCollider: true);
                }
            var accentMat = AccentRed ? LookKit.RedWall : LookKit.TanWood;

            const float gap = 0.45f; // ends short of the corner wedges
            // The accent panel stops 0.45 short of each end so it clears the 0.3 corner wedges.
            // For example, D = 6 gives a panel from z = 0.45 to 5.55, 5.1 long.
            float nz0 = gap, nz1 = D - gap, nl = nz1 - nz0;
            // The panel sits 0.015 off the left wall, covering y from 0.15 to H − 0.15. The bronze
            // rails below cap its top and bottom edges.
            b.Box(accentMat, new Vector3(-hw + 0.015f, (H - 0.3f) * 0.5f + 0.15f, (nz0 + nz1) * 0.5f), new Vector3(0.03f, H - 0.3f, nl), withCollider: false);
            b.Box(LookKit.Bronze, new Vector3(-hw + 0.02f, H - 0.15f, (nz0 + nz1) * 0.5f), new Vector3(0.04f, 0.025f, nl), withCollider: false);
            b.Box(LookKit.Bronze, new Vector3(-hw + 0.02f, 0.15f, (nz0 + nz1) * 0.5f), new Vector3(0.04f, 0.025f, nl), withCollider: false);

            // The porthole wall takes the array chosen in the constructor. An empty array, as on
            // the suite, builds a wall with no portholes.
            CabinFurniture.PortholeWall(b, tw, H, D, portholeY0, portholes, mat, big: Captn);
        }

        void Rug(float cx, float cz, float w, float l, bool border = false)
        {
            if (border)
            {
                // A gloss border with a carpet field inset in the middle.
                b.Box(LookKit.Gloss, new Vector3(cx, 0.003f, cz), new Vector3(w, 0.006f, l));
                // The carpet field is 1.2 smaller in each direction, which leaves a 0.6 gloss
                // border on every side. It sits a little higher than the gloss so the two surfaces
                // don't fight for depth.
                b.Box(LookKit.Carpet, new Vector3(cx, 0.008f, cz), new Vector3(w - 1.2f, 0.012f, l - 1.2f));
                return;
            }
            b.Box(LookKit.Carpet, new Vector3(cx, 0.006f, cz), new Vector3(w, 0.012f, l));
        }

        /// <summary>
        /// Six pot lamps in a loose cluster on the ceiling: a pearl bowl with a warm
        /// inner disc.
        /// </summary>
        void LightCluster(float cx, float cz)
        {
            var lp = new[]
            {
                new Vector3(0f, 0f, 0.3f), new Vector3(-0.55f, 0f, 0.05f), new Vector3(0.5f, 0f, 0.1f),
                new Vector3(-0.25f, 0f, -0.35f), new Vector3(0.3f, 0f, -0.4f), new Vector3(0.05f, 0f, 0.75f),
            };
            var R = new[] { 0.33f, 0.28f, 0.30f, 0.27f, 0.26f, 0.20f };
            // lp and R are read by the same index and must stay the same length.
            for (int i = 0; i < lp.Length; i++)
            {
                // The bowl sits 0.012 below H so it is not hidden inside the ceiling surface.
                var p = new Vector3(cx + lp[i].x, H - 0.012f, cz + lp[i].z);
                b.Disc(LookKit.Cream, p, Vector3.down, R[i], 22); // the pearl bowl
                // The inner disc is 0.004 lower than the bowl and 78% of its radius, so it reads
                // as a warm ring inside the bowl.
                b.Disc(LookKit.WarmSoft, p + new Vector3(0, -0.004f, 0), Vector3.down, R[i] * 0.78f, 22);
            }
        }

        // Round lamps set in the ceiling on an even grid; how many depends on the cabin.
        void RoundLights()
        {
            int rows = d.type == CabinType.Captain ? 4 : d.type == CabinType.Large ? 2 : 1;
            int cols = d.type == CabinType.Captain ? 4 : d.type == CabinType.Large ? 2 : 1;
            for (int r = 0; r < rows; r++)
                for (int k = 0; k < cols; k++)
                {
                    // Lamps are centred in equal cells. For example, cols = 2 and W = 4 give x =
                    // −1 and 1, and rows = 2 and D = 6 give z = 1.5 and 4.5. With one row and one
                    // column the single lamp lands at x = 0, z = D/2.
                    float x = (k - (cols - 1) * 0.5f) * (W / cols), z = (r + 0.5f) * (D / rows);
                    // The suite skips the lamp under the light cluster.
                    if (Captn && Mathf.Abs(x - BarX) < RecessHalf + 0.2f && Mathf.Abs(z - ClusterZ) < RecessHalf + 0.2f) continue;
                    // A dark baffle with a warm glowing lamp in it.
                    b.Disc(LookKit.Dark, new Vector3(x, H - 0.006f, z), Vector3.down, 0.12f, 14);
                    // The glow sits 0.006 below the baffle so it draws in front of it.
                    b.Disc(LookKit.WarmGlow, new Vector3(x, H - 0.012f, z), Vector3.down, 0.08f, 14);
                }
        }

        // ------------------------------------------------------------- furniture

        public void Furnish()
        {
            switch (d.type)
            {
                case CabinType.Bunk: Bunk(); break;
                case CabinType.Standard: Standard(); break;
                case CabinType.Large: Large(); break;
                default: Captain(); break;
            }
        }

        // Each function places what it needs in cabin space via nested frames.
        void Place(Vector3 pos, float yaw, System.Action what)
        {
            // The frame is disposed as soon as what() returns, so later geometry is back in cabin
            // space.
            using (b.Frame(pos, yaw)) what();
        }

        void DeskAt(float x, float z, float yaw, float len, float depth)
        {
            hasDesk = true;
            // These fields report where the desk is to other code, and DeskAt always sets them
            // along with building it.
            deskPos = new Vector3(x, 0, z);
            deskYaw = yaw;
            deskLen = len;
            using (b.Frame(new Vector3(x, 0, z), yaw))
            {
                CabinFurniture.Desk(b, len, depth);
                // The chair's frame is nested in the desk's frame and set 0.35 beyond the desk's
                // front edge, so it turns with the desk.
                using (b.Frame(new Vector3(0, 0, -depth * 0.5f - 0.35f), 0)) CabinFurniture.DeskChair(b);
            }
            // Wall-mounted monitor above the desk.
            float wx = yaw > 0 ? hw : -hw, inx = yaw > 0 ? -1 : 1;
            // The monitor is at most 0.8 long and 0.4 shorter than the desk. For example, a desk
            // of len 1.0 gets a 0.6 monitor.
            b.Box(LookKit.Dark, new Vector3(wx + inx * 0.02f, 1.5f, z), new Vector3(0.04f, 0.40f, Mathf.Min(len - 0.4f, 0.8f)));
            // Screen lines, not a bar chart.
            float lw = Mathf.Min(len - 0.4f, 0.8f) - 0.1f;
            b.Box(LookKit.Screen, new Vector3(wx + inx * 0.043f, 1.62f, z), new Vector3(0.006f, 0.02f, lw));
            b.Box(LookKit.Screen, new Vector3(wx + inx * 0.043f, 1.52f, z - lw * 0.15f), new Vector3(0.006f, 0.02f, lw * 0.7f));
            b.Box(LookKit.Screen, new Vector3(wx + inx * 0.043f, 1.42f, z - lw * 0.25f), new Vector3(0.006f, 0.02f, lw * 0.5f));
        }

        void Bunk()
        {
            // The bunk bed along the wall, wardrobe and desk opposite.
            Place(new Vector3(-hw + 0.5f, 0, D - 1.05f - 0.1f), 0, () => CabinFurniture.BunkBed(b, 0.95f, 2.1f));
            Place(new Vector3(hw - 0.3f, 0, 1.5f), 90, () => CabinFurniture.Wardrobe(b, 1.1f, 0.6f, 2.1f));
            DeskAt(hw - 0.35f, 3.2f, 90, 1.5f, 0.7f);
        }

        void Standard()
        {
            Place(new Vector3(-hw + 0.13f + 1.05f, 0, 3.0f), -90, () => CabinFurniture.Bed(b, 1.6f, 2.1f, true));
            Place(new Vector3(-hw + 0.3f, 0, 1.8f), -90, () => CabinFurniture.BedsideTable(b));
            Place(new Vector3(-hw + 0.3f, 0, 4.2f), -90, () => CabinFurniture.BedsideTable(b));
            Place(new Vector3(0, 0, D - 0.275f), 0, () => CabinFurniture.Bench(b, 2.6f, 0.55f));
            DeskAt(hw - 0.325f, 0.85f, 90, 1.0f, 0.65f);
        }

        void Large()
        {
            DeskAt(-hw + 0.325f, 1.6f, -90, 1.3f, 0.65f); // desk on the left wall
            Place(new Vector3(-hw + 0.13f + 1.05f, 0, 3.55f), -90, () => CabinFurniture.Bed(b, 1.5f, 2.1f, true));
            Place(new Vector3(-hw + 0.3f, 0, 2.5f), -90, () => CabinFurniture.BedsideTable(b));
            Place(new Vector3(-hw + 0.3f, 0, 4.52f), -90, () => CabinFurniture.BedsideTable(b));
            Place(new Vector3(-0.3f, 0, D - 0.275f), 0, () => CabinFurniture.Bench(b, 2.6f, 0.55f));
            Place(new Vector3(0.8f, 0, 3.2f), 90, () => CabinFurniture.Armchair(b));
            Place(new Vector3(2.0f, 0, 4.4f), 180, () => CabinFurniture.Armchair(b));
            Place(new Vector3(2.0f, 0, 3.2f), 0, () => CabinFurniture.CoffeeTable(b, 0.4f, 0.46f));
            // A display wall on the right-hand wall.
            using (b.Frame(new Vector3(hw, 0, 2.8f), 90)) CabinFurniture.DisplayWall(b, 3.2f, 0.7f, 2.45f, true);
            // The counter in front of it.
            b.Box(LookKit.RedWood, new Vector3(hw - 0.2f, 0.35f, 2.8f), new Vector3(0.4f, 0.7f, 3.2f), withCollider: true);
            // The Large cabin's two point lights are at the quarter-width points, halfway down the
            // room.
            lights.Add(MakeLight(-W * 0.25f, D * 0.5f));
            lights.Add(MakeLight(W * 0.25f, D * 0.5f));
        }

        // --------------------------------------------------------- the captain's suite

        float ReplicatorWallZ =>
            // Along the side wall, where the replicator doorway sits.
            ReplicatorAlong - (SideEndX - hw <= 0 ? 0 :
                Mathf.Sqrt((SideEndX - hw) * (SideEndX - hw) + SideEndZ * SideEndZ) * 0.5f);

        /// <summary>The fan's back wall: the circle of radius FanR centred on the
        /// room's axis.</summary>
        float BackZ(float x) => D - FanR + Mathf.Sqrt(FanR * FanR - x * x);

        /// <summary>The fan's half-width at depth z: from the door wall's half-width
        /// out to the side walls' far ends.</summary>
        float FanHalfW(float z) => hw + (SideEndX - hw) * Mathf.Clamp01(z / SideEndZ);

        /// <summary>The yaw of the side walls.</summary>
        float SideYaw => Mathf.Atan2(SideEndX - hw, SideEndZ) * Mathf.Rad2Deg;

        /// <summary>The captain's floor outline: the door wall, then the fan's arc,
        /// points as (x, z).</summary>
        List<Vector2> FanOutline()
        {
            var pts = new List<Vector2>
            {
                new Vector2(-hw, 0),
                new Vector2(hw, 0),
            };
            // The fan's arc, thirteen points across it.
            float ang = Mathf.Asin(0.2060086f);
            for (int k = 0; k <= 12; k++)
            {
                // The angle runs from +ang down to −ang, so the arc is walked from the +x side to
                // the −x side and continues the outline after (hw, 0). Reversing the loop would
                // cross the polygon.
                float a = ang - 2f * ang * k / 12;
                // At a = 0 this gives (0, D), the deepest point of the back wall, on the same
                // circle as BackZ.
                pts.Add(new Vector2(FanR * Mathf.Sin(a), D - FanR + FanR * Mathf.Cos(a)));
            }
            return pts;
        }

        void CaptainShell()
        {
            var outline = FanOutline();
            // Dark floor over the whole outline, a gloss strip in from the door.
            b.PolyXZ(LookKit.Dark, outline, 0f, 1f);
            b.Box(LookKit.Gloss, new Vector3(0, 0.004f, 1.7f), new Vector3(2.8f, 0.008f, 3.4f));
            // The collider slab is a fixed 19.6 wide, covering the fan's full width and not just
            // the door wall's.
            b.Solid(new Vector3(0, -0.1f, (D + 0.2f) * 0.5f), new Vector3(19.6f, 0.2f, D + 0.2f));
            Rug(1.6f, 5.2f, 3.6f, 3.6f, border: true); // under the seating
            Rug(5.9f, 7f, 3.2f, 4.4f, border: true);
            b.noShadow = true;
            // Slatted ceiling over the same outline.
            b.PolyXZ(LookKit.Slats, outline, H, -1f);
            b.Solid(new Vector3(0, H + 0.1f, (D + 0.2f) * 0.5f), new Vector3(19.6f, 0.2f, D + 0.2f));
            // Nine bronze ceiling rails across the suite, alternately tilted.
            for (int k = 0; k < 9; k++)
            {
                // The rails run at z = 0.5, 1.6, … 9.3, and each is trimmed 0.1 in from the fan's
                // width at its own depth.
                float z = 0.5f + k * 1.1f;
                float halfW = FanHalfW(z) - 0.1f;
                // Even rails tilt +3.5° and odd ones −3.5°.
                using (b.Frame(new Vector3(0, H - 0.06f, z), (k % 2 == 0 ? 1 : -1) * 3.5f))
                {
                    b.Box(LookKit.Bronze, Vector3.zero, new Vector3(2 * halfW, 0.12f, 0.22f));
                    b.Box(LookKit.Steel, new Vector3(0, -0.065f, 0), new Vector3(2 * halfW, 0.012f, 0.1f));
                }
            }
            // Ceiling lamp clusters over the room's zones.
            LightCluster(-4.3f, 6f);
            LightCluster(-4.2f, 3f);
            LightCluster(1.6f, 5.2f);
            LightCluster(1.1f, 8.6f);
            LightCluster(6.2f, BarZ);
            b.noShadow = false;

            var mat = LookKit.CabinWall;
            // The door wall gets one gap: same frame as every other cabin.
            float hL = doorX - DoorHalf, hR = doorX + DoorHalf;
            b.Box(mat, new Vector3((-tw * 0.5f + hL) * 0.5f, H * 0.5f, -0.095f), new Vector3(hL + tw * 0.5f, H, 0.19f), withCollider: true);
            b.Box(mat, new Vector3((hR + tw * 0.5f) * 0.5f, H * 0.5f, -0.095f), new Vector3(tw * 0.5f - hR, H, 0.19f), withCollider: true);
            b.Box(mat, new Vector3(doorX, (DoorHeight + H) * 0.5f, -0.095f), new Vector3(1.1f, H - DoorHeight, 0.19f), withCollider: true);

            // The side walls run from the door wall's ends out to the fan.
            foreach (float sx in new[] { -1f, 1f })
            {
                var corners = new[]
                {
                    new Vector2(hw, 0),
                    new Vector2(SideEndX, SideEndZ),
                };
                var span = corners[1] - corners[0];
                // The 0.3 added to the length makes each side wall overlap the door wall and the
                // back facets at its ends.
                float len = span.magnitude + 0.3f;
                // The frame is centred on the wall's midpoint and turned by SideYaw, mirrored for
                // the port side. Local z then runs along the wall, from −len/2 to +len/2.
                using (b.Frame(new Vector3(sx * (corners[0].x + corners[1].x) * 0.5f,
                               0, (corners[0].y + corners[1].y) * 0.5f), sx * SideYaw))
                {
                    // sx < 0 is the port (−x) wall, the only one with the replicator doorway.
                    if (sx < 0)
                    {
                        // The port wall has the replicator doorway in it.
                        float wz = ReplicatorWallZ, half = DoorHalf;
                        // The two pieces run from each end of the wall to 2 × DoorHalf either side
                        // of wz, which leaves the doorway open.
                        float gapA = -len * 0.5f, gapB = len * 0.5f;
                        foreach (var gap in new[] {
                            new[] { gapA, wz - half },
                            new[] { wz + half, gapB } })
                        {
                            float l = gap[1] - gap[0], cz = (gap[0] + gap[1]) * 0.5f;
                            b.Box(mat, new Vector3(-0.1f, H * 0.5f, cz), new Vector3(0.2f, H, l));
                            b.SolidYaw(new Vector3(-0.1f, H * 0.5f, cz), new Vector3(0.2f, H, l), 0);
                            // The red wainscot is 0.15 shorter than its wall piece so it stops
                            // short of the doorway edges.
                            b.Box(LookKit.RedWood, new Vector3(+0.02f, 0.6f, cz), new Vector3(0.04f, 1.2f, l - 0.15f));
                            b.Box(LookKit.Bronze, new Vector3(+0.03f, 1.21f, cz), new Vector3(0.05f, 0.03f, l - 0.15f));
                        }
                        using (b.Frame(new Vector3(0, 0, wz), 0))
                        {
                            // This is built in a frame at the doorway's centre, so the surround
                            // lines up with the gap cut above.
                            ReplicatorGeometry.WallAround(b, mat, H);
                            ReplicatorGeometry.Niche(b);
                        }
                    }
                    else
                    {
                        b.Box(mat, new Vector3(sx * 0.1f, H * 0.5f, 0), new Vector3(0.2f, H, len));
                        b.SolidYaw(new Vector3(sx * 0.1f, H * 0.5f, 0), new Vector3(0.2f, H, len), 0);
                        b.Box(LookKit.RedWood, new Vector3(-sx * 0.02f, 0.6f, 0), new Vector3(0.04f, 1.2f, len - 0.3f));
                        b.Box(LookKit.Bronze, new Vector3(-sx * 0.03f, 1.21f, 0), new Vector3(0.05f, 0.03f, len - 0.3f));
                    }
                    // Structural posts along each wall, bent in under the ceiling.
                    foreach (float hz in sx < 0f ? new[] { 1.0f, 2.8f, 4.5f } : new[] { -3.6f, -2.0f, 2.3f, 3.9f })
                    {
                        // Each post rises straight to 0.9 below the ceiling. The bar then bends it
                        // 1.0 further into the room to meet the ceiling.
                        float ph = H - 0.9f;
                        b.Box(LookKit.White, new Vector3(-sx * 0.17f, ph * 0.5f, hz), new Vector3(0.30f, ph, 0.34f));
                        b.Bar(LookKit.White, new Vector3(-sx * 0.17f, ph, hz), new Vector3(-sx * 1.0f, H + 0.05f, hz), 0.30f);
                        b.SolidYaw(new Vector3(-sx * 0.17f, ph * 0.5f, hz), new Vector3(0.3f, ph, 0.34f), 0);
                    }
                }
            }

            // The back wall: six straight facets on the fan's arc, each with a band
            // of three portholes and sconces between them.
            float arcHalf = Mathf.Asin(0.2060086f);
            // The arc is split into six equal angles, one per facet.
            float step = 2f * arcHalf / 6f;
            // The chord of one step is 2·FanR·sin(step/2). The 0.15 extra makes neighbouring
            // facets overlap so no gap shows at the joins.
            float facetW = 2f * FanR * Mathf.Sin(step * 0.5f) + 0.15f;
            float[] wxs = { -0.9f, 0f, 0.9f };
            for (int fi = 0; fi < 6; fi++)
            {
                // This is the angle of the facet's centre. Its yaw is that same angle, so each
                // facet lies flat along its chord.
                float ang = -arcHalf + step * (fi + 0.5f);
                var pos = new Vector3(FanR * Mathf.Sin(ang), 0, D - FanR + FanR * Mathf.Cos(ang));
                float yaw = ang * Mathf.Rad2Deg;
                facets.Add(new Facet { pos = pos, yaw = yaw, halfW = facetW * 0.5f, xs = wxs });
                using (b.Frame(pos, yaw))
                {
                    // Each porthole slot is 0.41 wide (2 × slotHalf) and spans y from sillTop to
                    // lintelY.
                    const float sillTop = 1.5300001f, lintelY = 2.3200002f, slotHalf = 0.205f;
                    // Wall below and above the porthole band.
                    b.Box(mat, new Vector3(0, sillTop * 0.5f, 0.1f), new Vector3(facetW, sillTop, 0.2f));
                    b.Box(mat, new Vector3(0, (lintelY + H) * 0.5f, 0.1f), new Vector3(facetW, H - lintelY, 0.2f));
                    // The band itself, broken at each porthole slot.
                    float from = -facetW * 0.5f;
                    // The loop runs one step past the last porthole to build the band piece from
                    // the last slot to the facet's end.
                    for (int s = 0; s <= wxs.Length; s++)
                    {
                        float to = s < wxs.Length ? wxs[s] - slotHalf : facetW * 0.5f;
                        // Pieces thinner than 1 mm are skipped, so slots that touch or overlap
                        // leave no sliver.
                        if (to - from > 0.001f)
                            b.Box(mat, new Vector3((from + to) * 0.5f, (sillTop + lintelY) * 0.5f, 0.1f), new Vector3(to - from, lintelY - sillTop, 0.2f));
                        if (s < wxs.Length) from = wxs[s] + slotHalf;
                    }
                    // One collider covers the whole facet, slots included, so the portholes can't
                    // be walked through.
                    b.SolidYaw(new Vector3(0, H * 0.5f, 0.1f), new Vector3(facetW, H, 0.2f), 0);
                    for (int s = 0; s < wxs.Length; s++)
                        CabinFurniture.Porthole(b, wxs[s], 1.9250001f, true);
                    for (int s = 0; s + 1 < wxs.Length; s++)
                        CabinFurniture.Sconce(b, (wxs[s] + wxs[s + 1]) * 0.5f, 1.95f);
                }
            }
            // A warm light strip under the ceiling along each facet.
            b.noShadow = true;
            for (int k = 0; k < 6; k++)
            {
                float ang = -arcHalf + step * (k + 0.5f);
                // This uses the same angles as the facets, so each strip lines up with its facet.
                using (b.Frame(new Vector3(FanR * Mathf.Sin(ang), 0, D - FanR + FanR * Mathf.Cos(ang)), ang * Mathf.Rad2Deg))
                    b.Box(LookKit.WarmGlow, new Vector3(0, H - 0.17f, -0.05f), new Vector3(facetW - 0.2f, 0.014f, 0.07f));
            }
            b.noShadow = false;
        }

        /// <summary>A white strut from the floor at (x0, z0) to the ceiling at (x1, z1).</summary>
        void Strut(float x0, float z0, float x1, float z1)
        {
            // The bar runs from the floor at its first point to the ceiling at its second.
            b.Bar(LookKit.White, new Vector3(x0, 0, z0), new Vector3(x1, H, z1), 0.3f);
        }

        // Two crossed struts with a solid post between them.
        void XPillar(float x, float z, float spread)
        {
            // Two struts between the same two points in opposite directions make an X, crossing at
            // half height.
            Strut(x - spread, z, x + spread, z);
            Strut(x + spread, z, x - spread, z);
            b.Solid(new Vector3(x, H * 0.5f, z), new Vector3(0.55f, H, 0.45f));
        }

        void Captain()
        {
            float sinS = Mathf.Sin(SideYaw * Mathf.Deg2Rad), cosS = Mathf.Cos(SideYaw * Mathf.Deg2Rad);
            // Points along the port side wall, and along the starboard one at panel height.
            Vector3 Along(float along) => new Vector3(-(hw + sinS * along), 0, cosS * along);
            // This mirrors Along on the starboard wall at panel height, 1.45.
            Vector3 AlongStarboard(float along) => new Vector3(hw + sinS * along, 1.45f, cosS * along);
            // inward is a unit vector across the room, away from the port wall.
            var inward = new Vector3(cosS, 0, sinS);

            // The bed against the fan's back wall, a bedside table either side.
            float a = BackZ(6.2f) - 1.25f, yb = Mathf.Asin(0.13304721f) * Mathf.Rad2Deg;
            Place(new Vector3(6.2f, 0, a), yb, () => CabinFurniture.Bed(b, 2.0f, 2.3f, true));
            foreach (float sa in new[] { 4.75f, 7.7f })
            {
                // The yaw asin(x/FanR) is the back circle's tangent at x, so each table faces
                // square to the curved wall. The table stands 0.55 in front of the wall.
                float z = BackZ(sa) - 0.55f, yw = Mathf.Asin(sa / FanR) * Mathf.Rad2Deg;
                Place(new Vector3(sa, 0, z), yw, () => CabinFurniture.BedsideTable(b));
                // The dark plate is 0.03 off the wall and the glow a further 0.02, so the glow
                // draws in front of the plate.
                b.Box(LookKit.Dark, new Vector3(sa, 1.0f, BackZ(sa) - 0.03f), new Vector3(0.2f, 0.28f, 0.03f));
                b.noShadow = true;
                b.Box(LookKit.MedBlueGlow, new Vector3(sa, 1.0f, BackZ(sa) - 0.05f), new Vector3(0.17f, 0.24f, 0.01f));
                b.noShadow = false;
            }

            // The desk against the starboard side wall.
            float dz = 4.7f, deskHalf = FanHalfW(dz);
            var wallIn = new Vector3(cosS, 0, -sinS);
            // The desk is set 0.5 in from the starboard wall's line at z = 4.7.
            var dInw = new Vector3(deskHalf, 0, dz) - wallIn * 0.5f; // inward
            hasDesk = true;
            deskPos = dInw;
            deskYaw = 90;
            deskLen = 1.8f;
            using (b.Frame(dInw, 90 + SideYaw))
            {
                CabinFurniture.Desk(b, 1.8f, 0.8f);
                using (b.Frame(new Vector3(0, 0, -0.75f), 0)) CabinFurniture.DeskChair(b);
            }

            // A ribbed wall towards the back, and the end wall beside the replicator.
            Ribbed(3.8f, ReplicatorAlong, 3.8f, BackZ(3.8f) - 0.1f, H - 0.06f);
            // The end wall runs across the room at z = ReplicatorAlong, from x = 5 to just past
            // the fan's edge.
            float endwall = FanHalfW(ReplicatorAlong) + 0.1f;
            // The box is centred between x = 5 and endwall, and its width is their difference.
            b.Box(LookKit.CabinWall, new Vector3((5f + endwall) * 0.5f, H * 0.5f, ReplicatorAlong), new Vector3(endwall - 5f, H, 0.12f), withCollider: true);

            // The counter along the port side wall, with a raised white cabinet and
            // grooves at its end.
            float reN = 2.6f;
            var recab = Along(reN);
            // The frame turns with the port wall, so local +x points into the room and the counter
            // lies along the wall.
            using (b.Frame(recab, -SideYaw))
            {
                b.Box(LookKit.Dark, new Vector3(0.35f, 0.1f, 0), new Vector3(0.5f, 0.2f, 4.1f));
                b.Box(LookKit.RedWood, new Vector3(0.35f, 0.55f, 0), new Vector3(0.6f, 0.7f, 4.2f));
                b.Box(LookKit.Steel, new Vector3(0.35f, 0.915f, 0), new Vector3(0.62f, 0.012f, 4.2f));
                b.Box(LookKit.White, new Vector3(0.35f, 0.94f, 0), new Vector3(0.64f, 0.04f, 4.2f));
                b.noShadow = true;
                b.Box(LookKit.WarmGlow, new Vector3(0.66f, 0.2f, 0), new Vector3(0.008f, 0.014f, 4f));
                b.noShadow = false;
                // One collider spans the counter's full 4.2 length and 0.96 height.
                b.SolidYaw(new Vector3(0.35f, 0.48f, 0), new Vector3(0.6f, 0.96f, 4.2f), 0);
                b.Box(LookKit.White, new Vector3(0.22f, 2.15f, 1.35f), new Vector3(0.42f, 0.8f, 1.5f));
                for (int i = 0; i < 3; i++)
                    b.Box(LookKit.Groove, new Vector3(0.43f, 2.15f, 0.85f + i * 0.5f), new Vector3(0.006f, 0.76f, 0.012f));
                b.noShadow = true;
                b.Box(LookKit.WarmGlow, new Vector3(0.43f, 1.74f, 1.35f), new Vector3(0.012f, 0.012f, 1.4f));
                b.noShadow = false;
            }
            // The replicator is reported at the same yaw as the counter frame, at ReplicatorAlong
            // along the port wall.
            replicators.Add(new Replicator.Spec { pos = Along(ReplicatorAlong), yaw = -SideYaw });

            // The island in front of the counter, and the L-shaped bar.
            var isAt = recab + inward * 2.3f;
            Island(isAt.x, isAt.z, 90 - SideYaw);
            LBar2(-2.1f, 6.4f, 4.4f, 2.9f);

            // Seating.
            Sofa(1.8f, 6.3f, 180, 2.4f);
            Place(new Vector3(1.8f, 0, 4.9f), 0, () => CabinFurniture.CoffeeTable(b, 0.45f, 0.42f));
            Place(new Vector3(0.55f, 0, 4.9f), 90, () => CabinFurniture.Armchair(b, LookKit.GreyLeather));
            Place(new Vector3(1.8f, 0, 3.7f), 0, () => CabinFurniture.Armchair(b, LookKit.GreyLeather));
            Place(new Vector3(1.0f, 0, 8.4f), 0, () => CabinFurniture.CoffeeTable(b, 0.62f, 0.75f));
            Place(new Vector3(1.0f, 0, 7.35f), 0, () => CabinFurniture.Armchair(b, LookKit.GreyLeather));
            Place(new Vector3(1.0f, 0, 9.4f), 180, () => CabinFurniture.Armchair(b, LookKit.GreyLeather));
            Place(new Vector3(2.05f, 0, 8.4f), -90, () => CabinFurniture.Armchair(b, LookKit.GreyLeather));
            Place(new Vector3(-0.05f, 0, 8.4f), 90, () => CabinFurniture.Armchair(b, LookKit.GreyLeather));

            // Bookshelves on the port side wall, each on a low red cabinet.
            float shelfYaw = Mathf.Atan2(-inward.x, -inward.z) * Mathf.Rad2Deg;
            foreach (float pz in new[] { 6.9f, 8.65f })
                using (b.Frame(Along(pz), shelfYaw))
            {
                CabinFurniture.DisplayWall(b, 1.3f, 0.85f, 2.5f, true, lowPoly: true);
                b.Box(LookKit.RedWood, new Vector3(0, 0.425f, -0.22f), new Vector3(1.3f, 0.85f, 0.4f));
                b.SolidYaw(new Vector3(0, 0.425f, -0.22f), new Vector3(1.3f, 0.85f, 0.4f), 0);
            }

            // The office monitor and the three light switch panels.
            float pyaw = 90 + SideYaw;
            panels.Add(new CabinPanels.PanelSpec
            {
                pos = new Vector3(6f, 1.55f, 3.665f), yaw = 180,
                width = 1.2f, code = "OF-1", title = "OFFICE", subtitle = "SHIP OVERVIEW", office = true,
            });
            // The panel is taken from the port wall line and then lifted to panel height.
            var uL = Along(5.3f); uL.y = 1.45f;
            panels.Add(new CabinPanels.PanelSpec
            {
                pos = uL + inward * 0.005f, yaw = shelfYaw, code = "Q-C1", title = "LIVING AREA", subtitle = "SWITCHES",
                btns = new[] { new CabinPanels.Btn("LIVING", DoorControl.Lights, 0), new CabinPanels.Btn("COMMS", DoorControl.Comms, 0), new CabinPanels.Btn("ALL", DoorControl.Lights, CabinPanels.AllLights) },
            });
            panels.Add(new CabinPanels.PanelSpec
            {
                pos = new Vector3(5.5f, 1.45f, 3.54f), yaw = 0, code = "Q-C2", title = "BEDROOM", subtitle = "SWITCHES",
                btns = new[] { new CabinPanels.Btn("BED", DoorControl.Lights, 1), new CabinPanels.Btn("COMMS", DoorControl.Comms, 0), new CabinPanels.Btn("ALL", DoorControl.Lights, CabinPanels.AllLights) },
            });
            panels.Add(new CabinPanels.PanelSpec
            {
                pos = AlongStarboard(6.7f) - wallIn * 0.005f, yaw = pyaw, code = "Q-C3", title = "STUDY", subtitle = "SWITCHES",
                btns = new[] { new CabinPanels.Btn("STUDY", DoorControl.Lights, 2), new CabinPanels.Btn("COMMS", DoorControl.Comms, 0), new CabinPanels.Btn("DOOR", DoorControl.LockInside, 0) },
            });
            // Lights as (x, z, group): living 0, bedroom 1, study 2.
            foreach (var t in new[]
            {
                new Vector3(-6f, 3, 0), new Vector3(-5.5f, 7, 0), new Vector3(-2f, 3.5f, 0), new Vector3(-2f, 7.5f, 0),
                new Vector3(2f, 3, 0), new Vector3(1f, 8, 0), new Vector3(6.2f, 8.5f, 1), new Vector3(5f, 7, 1),
                new Vector3(4.6f, 5, 1), new Vector3(6f, 5, 2),
            })
            {
                // lights and lightGroups are filled in step, so the same index holds a light and
                // its group.
                lights.Add(MakeLight(t.x, t.y, 1.1f, 1.2f, 6.5f));
                lightGroups.Add((int)t.z);
            }
            // This one extra study light is added with its group straight after, which keeps the
            // two lists at equal length.
            lights.Add(MakeLight(6.9f, 4.6f, 0.9f, 1.6f, 3.5f));
            lightGroups.Add(2);
        }

        void LBar2(float cx, float cz, float lenX, float lenZ)
        {
            // The outer run reaches 0.35 past cx, over the inner leg. For example, cx = −2.1 and
            // lenX = 4.4 give a top 4.75 wide centred at −4.125, spanning −6.5 to −1.75.
            float aw = lenX + 0.35f;
            float xa = cx - lenX + aw * 0.5f;
            b.Box(LookKit.RedWood, new Vector3(xa, 1.02f, cz), new Vector3(aw, 0.06f, 0.7f));
            b.Box(LookKit.RedWood, new Vector3(xa, 0.53f, cz - 0.175f), new Vector3(aw - 0.05f, 0.95f, 0.35f));
            b.Box(LookKit.Steel, new Vector3(xa, 0.995f, cz + 0.345f), new Vector3(aw, 0.03f, 0.012f));
            b.Box(LookKit.Dark, new Vector3(xa, 0.04f, cz - 0.175f), new Vector3(aw - 0.2f, 0.08f, 0.3f));
            b.Solid(new Vector3(xa, 0.525f, cz - 0.1f), new Vector3(aw, 1.05f, 0.5f));
            // The inner leg's top starts 0.35 past cz, at the run's back edge, so the two tops
            // don't overlap. It reaches cz + lenZ.
            float ah = lenZ - 0.35f;
            float zh = cz + 0.35f + ah * 0.5f;
            b.Box(LookKit.RedWood, new Vector3(cx, 1.02f, zh), new Vector3(0.7f, 0.06f, ah));
            b.Box(LookKit.RedWood, new Vector3(cx + 0.175f, 0.53f, cz + lenZ * 0.5f), new Vector3(0.35f, 0.95f, lenZ - 0.05f));
            b.Box(LookKit.Steel, new Vector3(cx - 0.345f, 0.995f, zh), new Vector3(0.012f, 0.03f, ah));
            b.Box(LookKit.Dark, new Vector3(cx + 0.175f, 0.04f, cz + lenZ * 0.5f), new Vector3(0.3f, 0.08f, lenZ - 0.2f));
            b.Solid(new Vector3(cx + 0.1f, 0.525f, zh), new Vector3(0.5f, 1.05f, ah));
            b.noShadow = true; // the warm foot-rail strip
            b.Box(LookKit.WarmGlow, new Vector3(xa, 0.9f, cz - 0.352f), new Vector3(aw - 0.2f, 0.012f, 0.012f));
            b.Box(LookKit.WarmGlow, new Vector3(cx + 0.352f, 0.9f, zh), new Vector3(0.012f, 0.012f, ah - 0.2f));
            b.noShadow = false;
            for (int i = 0; i < 4; i++) // stools along the outer run
            {
                // Four stools run evenly from 0.5 inside the run's far end to 0.5 short of cx. For
                // lenX = 4.4 that is a 1.13 spacing.
                float x = cx - lenX + 0.5f + i * (lenX - 1f) / 3f;
                Stool(x, cz + 0.75f);
                b.Seat(new Vector3(x, 0.75f, cz + 0.75f), 180, "Bar stool");
            }
            for (int i = 0; i < 3; i++)
            {
                // The leg's stools sit 0.75 apart, starting 1.35 past cz so the first one clears
                // the corner.
                float z = cz + 1.35f + i * 0.75f;
                Stool(cx - 0.75f, z);
                b.Seat(new Vector3(cx - 0.75f, 0.75f, z), 90, "Bar stool");
            }
        }

        /// <summary>A straight bar counter with a row of stools in front of it.</summary>
        void Bar2(float cx, float cz, float len, int stools)
        {
            b.Box(LookKit.RedWood, new Vector3(cx, 1.02f, cz), new Vector3(len, 0.06f, 0.7f));
            b.Box(LookKit.RedWood, new Vector3(cx, 0.53f, cz - 0.175f), new Vector3(len - 0.1f, 0.95f, 0.35f));
            b.Box(LookKit.Steel, new Vector3(cx, 0.995f, cz + 0.345f), new Vector3(len, 0.03f, 0.012f));
            b.Box(LookKit.Dark, new Vector3(cx, 0.04f, cz - 0.175f), new Vector3(len - 0.2f, 0.08f, 0.3f));
            b.Solid(new Vector3(cx, 0.525f, cz - 0.1f), new Vector3(len, 1.05f, 0.5f));
            b.noShadow = true; // the warm foot-rail strip
            b.Box(LookKit.WarmGlow, new Vector3(cx, 0.9f, cz - 0.352f), new Vector3(len - 0.2f, 0.012f, 0.012f));
            b.noShadow = false;
            // The stools span the length less 0.45 at each end.
            float rim = len - 0.9f; // the span the stools cover
            for (int i = 0; i < stools; i++)
            {
                // A single stool sits at cx, which also avoids dividing by zero when stools is 1.
                // Zero stools builds the counter alone.
                float x = cx - rim * 0.5f + (stools > 1 ? rim * i / (stools - 1) : 0);
                Stool(x, cz + 0.75f);
                b.Seat(new Vector3(x, 0.75f, cz + 0.75f), 180, "Bar stool");
            }
        }

        /// <summary>An L-shaped bar of red wood with stools along both legs.</summary>
        void LBar(float cx, float cz, float lenA, float lenB)
        {
            // Outer run along the back corner, inner leg down the side.
            float xa = cx - 0.35f + (lenA + 0.7f) * 0.5f;
            b.Box(LookKit.RedWood, new Vector3(xa, 1.02f, cz), new Vector3(lenA + 0.7f, 0.06f, 0.7f));
            b.Box(LookKit.RedWood, new Vector3(xa, 0.53f, cz - 0.175f), new Vector3(lenA + 0.7f, 0.95f, 0.35f));
            b.Box(LookKit.Steel, new Vector3(xa, 0.995f, cz + 0.345f), new Vector3(lenA + 0.7f, 0.03f, 0.012f));
            b.Box(LookKit.Dark, new Vector3(xa, 0.04f, cz - 0.175f), new Vector3(lenA + 0.6f, 0.08f, 0.3f));
            b.Solid(new Vector3(xa, 0.525f, cz - 0.1f), new Vector3(lenA + 0.7f, 1.05f, 0.5f));
            float za = cz - 0.35f - (lenB - 0.7f) * 0.5f;
            b.Box(LookKit.RedWood, new Vector3(cx, 1.02f, za), new Vector3(0.7f, 0.06f, lenB - 0.7f));
            b.Box(LookKit.RedWood, new Vector3(cx + 0.175f, 0.53f, za), new Vector3(0.35f, 0.95f, lenB - 0.7f));
            b.Box(LookKit.Steel, new Vector3(cx - 0.345f, 0.995f, za), new Vector3(0.012f, 0.03f, lenB - 0.7f));
            b.Box(LookKit.Dark, new Vector3(cx + 0.175f, 0.04f, za), new Vector3(0.3f, 0.08f, lenB - 0.7f));
            b.Solid(new Vector3(cx + 0.1f, 0.525f, za), new Vector3(0.5f, 1.05f, lenB - 0.7f));
            b.noShadow = true; // the warm foot-rail strip runs under the front edge
            b.Box(LookKit.WarmGlow, new Vector3(xa, 0.9f, cz - 0.352f), new Vector3(lenA + 0.7f, 0.012f, 0.012f));
            b.noShadow = false;
            for (int i = 0; i < 4; i++)
            {
                float x = cx + 0.1f + i * (lenA - 0.4f) / 3f;
                Stool(x, cz + 0.75f);
                b.Seat(new Vector3(x, 0.75f, cz + 0.75f), 180, "Bar stool");
            }
            for (int i = 0; i < 3; i++)
            {
                // The stools go from 0.7 in front of cz toward −z and are spread over lenB − 1.2,
                // so lenB should be at least 1.2.
                float z = cz - 0.7f - i * ((lenB - 1.2f) / 2f);
                Stool(cx - 0.75f, z);
                b.Seat(new Vector3(cx - 0.75f, 0.75f, z), 90, "Bar stool");
            }
        }

        /// <summary>A white round column with a dark bowl and a blue accent at
        /// eye height.</summary>
        void Column(float x, float z)
        {
            b.Cyl(LookKit.White, new Vector3(x, H * 0.5f, z), 0.16f, H, 16);
            b.Cyl(LookKit.Dark, new Vector3(x, 1.6f, z), 0.22f, 0.7f, 16);
            b.noShadow = true; // accent plane
            b.Box(LookKit.MedBlueGlow, new Vector3(x, 1.6f, z - 0.222f), new Vector3(0.04f, 0.5f, 0.006f));
            b.noShadow = false;
            b.Solid(new Vector3(x, H * 0.5f, z), new Vector3(0.44f, H, 0.44f));
        }

        /// <summary>A wall section of thin dark ribs at 75 mm pitch, stretched along
        /// the wall, with a bronze top edge rail.</summary>
        void Ribbed(float xa, float za, float xb, float zb, float height = 2.2f)
        {
            // The ribs lie across whichever axis the run mostly follows, so a diagonal run still
            // gets axis-aligned ribs.
            bool aX = Mathf.Abs(xb - xa) >= Mathf.Abs(zb - za);
            float len = aX ? Mathf.Abs(xb - xa) : Mathf.Abs(zb - za);
            // There is one rib per 75 mm, and at least one. For example, len = 1.5 gives 20 ribs.
            int n = Mathf.Max(1, Mathf.RoundToInt(len / 0.075f));
            var size = aX ? new Vector3(0.05f, height, 0.07f) : new Vector3(0.07f, height, 0.05f);
            for (int i = 0; i < n; i++)
            {
                // Ribs sit at the centres of n equal cells, never at the very ends.
                float t = (i + 0.5f) / n;
                b.Box(LookKit.DarkFabric, new Vector3(Mathf.Lerp(xa, xb, t), height * 0.5f, Mathf.Lerp(za, zb, t)), size);
            }
            var c = new Vector3((xa + xb) * 0.5f, 0, (za + zb) * 0.5f);
            b.Box(LookKit.Bronze, new Vector3(c.x, height + 0.015f, c.z), aX ? new Vector3(len, 0.03f, 0.09f) : new Vector3(0.09f, 0.03f, len));
            // The collider is 0.1 thick and covers the whole run.
            b.Solid(new Vector3(c.x, height * 0.5f, c.z), aX ? new Vector3(len, height, 0.1f) : new Vector3(0.1f, height, len));
        }

        /// <summary>A warm point light hung below the ceiling.</summary>
        Light MakeLight(float x, float z, float intensity = 3f, float drop = 0.55f, float range = -1f)
        {
            var go = new GameObject("CabinLight");
            // localPosition is set on a new GameObject with no parent. The light hangs drop below
            // the ceiling.
            go.transform.localPosition = new Vector3(x, H - drop, z);
            var lt = go.AddComponent<Light>();
            lt.type = LightType.Point;
            // A range of zero or less picks the default: 7 in the suite and 5.2 elsewhere.
            lt.range = range > 0 ? range : (d.type == CabinType.Captain ? 7f : 5.2f);
            lt.intensity = intensity;
            // The light's shadows are off.
            lt.color = LookKit.WarmLight;
            lt.shadows = LightShadows.None;
            return lt;
        }

        /// <summary>A curved bar: wood top, white body and dark plinth on an arc,
        /// a glowing strip under the top's edge, stools round the outside.</summary>
        void Bar(float cx, float cz)
        {
            var c = new Vector2(cx, cz);
            float r = BarR;
            // The top is 0.7 wide (half-width 0.35) and 0.06 thick, with its top at 1.05.
            CurvedSlab(LookKit.Wood, LookKit.Wood, c, r, 0.35f, 0.99f, 1.05f, true, true);
            CurvedSlab(LookKit.White, LookKit.White, c, r - 0.175f, 0.175f, 0.1f, 0.99f, false, false);
            CurvedSlab(LookKit.Dark, LookKit.Dark, c, r - 0.175f, 0.135f, 0f, 0.1f, false, false);
            float a0 = -BarHalfArc * Mathf.Deg2Rad, a1 = BarHalfArc * Mathf.Deg2Rad;
            const int glowSegs = 48;
            for (int i = 0; i < glowSegs; i++)
            {
                float ta = Mathf.Lerp(a0, a1, (float)i / glowSegs);
                float tb = Mathf.Lerp(a0, a1, (float)(i + 1) / glowSegs);
                // The glow strip is a 0.03 band 0.2 to 0.23 outside the centre radius, just under
                // the top's outer edge.
                b.Quad(LookKit.WarmGlow, ArcPt(c, ta, r + 0.2f, 0.987f), ArcPt(c, tb, r + 0.2f, 0.987f), ArcPt(c, tb, r + 0.23f, 0.987f), ArcPt(c, ta, r + 0.23f, 0.987f), Vector3.down);
            }
            // Colliders: a ring of boxes along the arc and one at each end.
            const int solidSegs = 16;
            for (int i = 0; i < solidSegs; i++)
            {
                float t = Mathf.Lerp(a0, a1, (i + 0.5f) / solidSegs);
                // The chord of each of the 16 arc steps at the outer edge, enlarged 15% so
                // neighbouring boxes overlap.
                float segLen = 2f * (r + 0.35f) * Mathf.Sin((a1 - a0) / solidSegs * 0.5f) * 1.15f;
                var p = ArcPt(c, t, r, 0.525f);
                // The yaw 90° − θ turns each box along the arc at that point.
                b.SolidYaw(p, new Vector3(0.7f, 1.05f, segLen), 90f - t * Mathf.Rad2Deg);
            }
            foreach (float t in new[] { a0, a1 })
                b.Solid(ArcPt(c, t, r, 0.525f) + new Vector3(Mathf.Cos(t), 0, Mathf.Sin(t)) * (t > 0 ? 0.2f : -0.2f), new Vector3(0.7f, 1.05f, 0.7f));
            for (int s = 0; s < 7; s++)
            {
                // The seven stools cover ±60°, inside the ±75° bar, so none sits past the rounded
                // ends.
                float t = Mathf.Deg2Rad * Mathf.Lerp(-60f, 60f, s / 6f);
                var p = ArcPt(c, t, r + 0.5f, 0f);
                Stool(p.x, p.z);
                // Each stool's seat faces the arc's centre.
                b.Seat(new Vector3(p.x, 0.75f, p.z), Mathf.Atan2(c.x - p.x, c.y - p.z) * Mathf.Rad2Deg, "Bar stool");
            }
        }

        /// <summary>A curved slab of half-width hw about radius rc over a 150-degree
        /// arc, with round ends.</summary>
        void CurvedSlab(Material top, Material side, Vector2 c, float rc, float hw, float y0, float y1, bool withTop, bool withBottom)
        {
            const float arc = BarHalfArc * Mathf.Deg2Rad;
            // 49 points give the 48 segments the loops below walk over.
            var outer = new Vector3[49];
            var inner = new Vector3[49];
            for (int k = 0; k <= 48; k++)
            {
                float ang = Mathf.Lerp(-arc, arc, k / 48f);
                outer[k] = ArcPt(c, ang, rc + hw, 0f);
                inner[k] = ArcPt(c, ang, rc - hw, 0f);
            }
            var hs = new Vector3[15]; // the head: a half-disc round the arc's end
            var hs2 = new Vector3[15];
            var rtR = ArcPt(c, arc, rc, 0f);
            var rtL = ArcPt(c, -arc, rc, 0f);
            // The two vectors at the right-hand end are the outward radial and the tangent. The
            // cap's 15 points sweep 180° from one side of the slab to the other around the arc's
            // end.
            var rtRm = new Vector3(Mathf.Sin(arc), 0, -Mathf.Cos(arc));
            var rtRp = new Vector3(Mathf.Cos(arc), 0, Mathf.Sin(arc));
            var rtLu = new Vector3(Mathf.Sin(-arc), 0, -Mathf.Cos(-arc));
            var rtLp = new Vector3(Mathf.Cos(-arc), 0, Mathf.Sin(-arc));
            for (int i = 0; i <= 14; i++)
            {
                float ph = Mathf.PI * i / 14f;
                hs[i] = rtR + hw * (Mathf.Cos(ph) * rtRm + Mathf.Sin(ph) * rtRp);
                // The left cap uses negated vectors so it bulges outward past −arc.
                hs2[i] = rtL + hw * (-Mathf.Cos(ph) * rtLu - Mathf.Sin(ph) * rtLp);
            }
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 is the top at y1 facing up, and pass 1 the bottom at y0 facing down.
                // Either can be left out on its own.
                if (pass == 0 ? !withTop : !withBottom) continue;
                float y = pass == 0 ? y1 : y0;
                var nrm = pass == 0 ? Vector3.up : Vector3.down;
                for (int i = 0; i < 48; i++)
                    b.Quad(top, At(inner[i], y), At(inner[i + 1], y), At(outer[i + 1], y), At(outer[i], y), nrm);
                for (int i = 0; i < 14; i++)
                {
                    b.Tri(top, At(rtR, y), At(hs[i], y), At(hs[i + 1], y), nrm);
                    b.Tri(top, At(rtL, y), At(hs2[i], y), At(hs2[i + 1], y), nrm);
                }
            }
            // The outer wall faces away from the centre and the inner wall (next line) faces
            // toward it.
            for (int i = 0; i < 48; i++) Wall(side, outer[i], outer[i + 1], y0, y1, (outer[i] - ArcPt(c, 0, 0, 0)).normalized);
            for (int i = 0; i < 48; i++) Wall(side, inner[i], inner[i + 1], y0, y1, -(inner[i] - ArcPt(c, 0, 0, 0)).normalized);
            for (int i = 0; i < 14; i++)
            {
                // Each cap wall faces outward from its arc end.
                Wall(side, hs[i], hs[i + 1], y0, y1, (hs[i] + hs[i + 1]) * 0.5f - rtR);
                Wall(side, hs2[i], hs2[i + 1], y0, y1, (hs2[i] + hs2[i + 1]) * 0.5f - rtL);
            }
        }
        static Vector3 ArcPt(Vector2 c, float theta, float r, float y) =>
            new Vector3(c.x + r * Mathf.Sin(theta), y, c.y - r * Mathf.Cos(theta));
        static Vector3 At(Vector3 p, float y) => new Vector3(p.x, y, p.z);
        void Wall(Material m, Vector3 a, Vector3 bb, float y0, float y1, Vector3 facing)
        {
            // facing is flattened to the horizontal so each wall's normal stays level.
            facing.y = 0;
            b.Quad(m, At(a, y0), At(bb, y0), At(bb, y1), At(a, y1), facing);
        }

        void Stool(float x, float z)
        {
            // Bronze base, column and footrest, a black leather seat.
            b.Cyl(LookKit.Bronze, new Vector3(x, 0.01f, z), 0.2f, 0.02f, 14);
            b.Cyl(LookKit.Bronze, new Vector3(x, 0.36f, z), 0.022f, 0.68f, 8);
            b.Cyl(LookKit.Bronze, new Vector3(x, 0.25f, z), 0.12f, 0.012f, 12); // footrest
            b.Cyl(LookKit.BlackLeather, new Vector3(x, 0.725f, z), 0.19f, 0.05f, 16);
            b.Cyl(LookKit.Bronze, new Vector3(x, 0.697f, z), 0.17f, 0.01f, 16); // fitting band
        }

        /// <summary>The island counter: a stadium plinth and body, a half wood and half
        /// black gloss top with steel trim and discs, and a bronze ornament with
        /// jewels; pass its yaw to align with the room.</summary>
        void Island(float x, float z, float yaw = 0)
        {
            using (b.Frame(new Vector3(x, 0, z), yaw))
            {
                // These are the plinth, then the body above it, then the two top halves. Each
                // extrudes a stadium footprint between its y values.
                b.PrismY(LookKit.Dark, Stadium(2.1f, 0.7f), 0f, 0.1f);
                b.PrismY(LookKit.White, Stadium(2.3f, 0.8f), 0.1f, 0.87f);
                b.PrismY(LookKit.Wood, StadiumHalf(2.6f, 1.1f, -1), 0.87f, 0.92f, withCollider: true);
                b.PrismY(LookKit.BlackGloss, StadiumHalf(2.6f, 1.1f, 1), 0.87f, 0.92f, withCollider: true);
                // Steel trim line and two inset discs.
                b.Box(LookKit.Steel, new Vector3(0, 0.9205f, 0), new Vector3(0.006f, 0.002f, 1.0f));
                b.Cyl(LookKit.Steel, new Vector3(0.45f, 0.922f, -0.2f), 0.14f, 0.003f, 20);
                b.Cyl(LookKit.BlackGloss, new Vector3(0.45f, 0.9235f, -0.2f), 0.11f, 0.003f, 20);
                b.Cyl(LookKit.Steel, new Vector3(0.45f, 0.922f, 0.22f), 0.11f, 0.003f, 20);
                b.Cyl(LookKit.BlackGloss, new Vector3(0.45f, 0.9235f, 0.22f), 0.085f, 0.003f, 20);
                // Five steel strips on the top.
                for (int k = 0; k < 5; k++)
                    b.Box(LookKit.Steel, new Vector3(0.95f, 0.922f, -0.3f + k * 0.15f), new Vector3(0.3f, 0.004f, 0.02f));
                // The foot-rail strip.
                b.Box(LookKit.WarmGlow, new Vector3(0, 0.16f, -0.403f), new Vector3(1.4f, 0.014f, 0.008f));
                // A bronze base with a ring of jewels and one on top.
                b.Cyl(LookKit.Bronze, new Vector3(-0.7f, 0.945f, 0), 0.12f, 0.05f, 16, push: 0.19f);
                for (int k = 0; k < 5; k++)
                {
                    float a = k * 72 * Mathf.Deg2Rad;
                    b.Ellipsoid(k % 2 == 0 ? LookKit.Red : LookKit.TanWood,
                        new Vector3(-0.7f + Mathf.Sin(a) * 0.08f, 0.99f, Mathf.Cos(a) * 0.08f), 0.045f, 0.045f, 0.045f, 8, 4, withCollider: false);
                }
                b.Ellipsoid(LookKit.TanWood, new Vector3(-0.7f, 1.04f, 0), 0.05f, 0.05f, 0.05f, 8, 4, withCollider: false);
            }
            // The island's single collider is added outside the frame at the island's yaw. It
            // matches the 2.6 × 1.1 top.
            b.SolidYaw(new Vector3(x, 0.46f, z), new Vector3(2.6f, 0.92f, 1.1f), yaw);
        }

        /// <summary>A stadium footprint: long axis X, half-disc ends of the width's radius.</summary>
        static Vector2[] Stadium(float length, float width)
        {
            var p = new System.Collections.Generic.List<Vector2>();
            // straight is the half-length of the flat sides and needs length ≥ width. For example,
            // 2.1 × 0.7 gives R = 0.35 and straight = 0.7.
            float R = width * 0.5f, y = 0f, straight = length * 0.5f - R;
            for (int i = 0; i <= 20; i++) // right half-disc
            {
                float ph = -Mathf.PI / 2 + Mathf.PI * i / 20;
                p.Add(new Vector2(y + straight + R * Mathf.Cos(ph), R * Mathf.Sin(ph)));
            }
            for (int i = 0; i <= 20; i++) // left half-disc
            {
                float ph = Mathf.PI / 2 + Mathf.PI * i / 20;
                p.Add(new Vector2(y - straight + R * Mathf.Cos(ph), R * Mathf.Sin(ph)));
            }
            return p.ToArray();
        }
        /// <summary>Half a stadium, cut along the short axis; side picks the half.</summary>
        static Vector2[] StadiumHalf(float length, float width, int side)
        {
            var p = new System.Collections.Generic.List<Vector2>();
            float R = width * 0.5f, y = 0f, straight = length * 0.5f - R;
            // The cut edge is at x = 0, and the half-disc end is added from +R round to −R.
            p.Add(new Vector2(y, -R));
            p.Add(new Vector2(y, R));
            for (int i = 0; i <= 20; i++)
            {
                float ph = Mathf.PI / 2 - Mathf.PI * i / 20;
                p.Add(new Vector2(y + straight + R * Mathf.Cos(ph), R * Mathf.Sin(ph)));
            }
            // A negative side mirrors the half into −x. Any other value keeps +x.
            if (side < 0) for (int i = 0; i < p.Count; i++) p[i] = new Vector2(-p[i].x, p[i].y);
            return p.ToArray();
        }

        /// <summary>The kitchen end: a counter by the back wall and a tall wood unit.</summary>
        void Kitchen()
        {
            // Plinth, body and top, with a warm strip at the toe.
            b.Box(LookKit.Dark, new Vector3(-5f, 0.1f, D - 0.3f), new Vector3(3.3f, 0.2f, 0.5f));
            b.Box(LookKit.White, new Vector3(-5f, 0.55f, D - 0.3f), new Vector3(3.4f, 0.7f, 0.6f));
            b.Box(LookKit.Wood, new Vector3(-5f, 0.93f, D - 0.3f), new Vector3(3.4f, 0.05f, 0.62f));
            b.Box(LookKit.WarmGlow, new Vector3(-5f, 0.2f, D - 0.595f), new Vector3(3.2f, 0.014f, 0.008f));
            b.Solid(new Vector3(-5f, 0.5f, D - 0.3f), new Vector3(3.4f, 1.0f, 0.6f));

            // A tall wood unit against the side wall with a light strip on its face.
            b.Box(LookKit.Wood, new Vector3(-hw + 0.3f, 1.1f, 7.6f), new Vector3(0.6f, 2.2f, 1.4f), withCollider: true);
            b.Box(LookKit.WarmGlow, new Vector3(-hw + 0.605f, 1.1f, 7.6f), new Vector3(0.008f, 2f, 0.02f));
        }

        /// <summary>A round fireplace: a chimney from the door height to the ceiling,
        /// stacked dark drums, a warm glowing ring and twelve flame plates.</summary>
        void Fireplace(float x, float z)
        {
            var dark = LookKit.Dark;
            // The chimney fills from the door height up to the ceiling, so its length is H −
            // DoorHeight.
            b.Cyl(dark, new Vector3(x, (H + DoorHeight) * 0.5f, z), 0.10f, H - DoorHeight, 12); // chimney
            b.Cyl(dark, new Vector3(x, 2.0f, z), 0.50f, 0.6f, 20, push: 0.1f);
            b.Cyl(dark, new Vector3(x, 1.35f, z), 0.30f, 0.7f, 20, push: 0.5f);
            b.Cyl(dark, new Vector3(x, 0.80f, z), 0.65f, 0.4f, 20, push: 0.3f);
            b.Cyl(dark, new Vector3(x, 0.50f, z), 0.70f, 0.2f, 20, push: 0.65f);
            b.Cyl(LookKit.WarmGlow, new Vector3(x, 1.12f, z), 0.325f, 0.12f, 16, false, false, -1f);
            // The flames, as planes in a ring.
            for (int i = 0; i < 12; i++)
            {
                float ai = i * 30 * Mathf.Deg2Rad;
                var p = new Vector3(x + Mathf.Sin(ai) * 0.31f, 2f, z + Mathf.Cos(ai) * 0.31f);
                // Each flame plate is turned to match its angle round the ring.
                using (b.Frame(p, i * 30))
                    b.Box(LookKit.WarmGlow, Vector3.zero, new Vector3(0.03f, 0.3f, 0.02f));
            }
            b.Solid(new Vector3(x, 0.45f, z), new Vector3(1.3f, 0.9f, 1.3f));
        }

        void Sofa(float x, float z, float yaw, float len)
        {
            // A dark plinth, grey leather seat and back, wood arms.
            using (b.Frame(new Vector3(x, 0, z), yaw))
            {
                var plinth = LookKit.Dark;
                var fabric = LookKit.GreyLeather;
                float ex = len - 0.16f;
                b.Box(plinth, new Vector3(0, 0.06f, 0), new Vector3(len - 0.2f, 0.12f, 0.8f));
                b.Box(fabric, new Vector3(0, 0.285f, 0.1f), new Vector3(ex, 0.33f, 0.7f));
                b.Box(fabric, new Vector3(0, 0.485f, -0.35f), new Vector3(ex, 0.73f, 0.2f));
                foreach (float s in new[] { -1, 1 })
                    b.Box(LookKit.Wood, new Vector3(s * (len * 0.5f - 0.04f), 0.30f, 0), new Vector3(0.08f, 0.6f, 0.9f));
                b.Solid(new Vector3(0, 0.425f, 0), new Vector3(len, 0.85f, 0.9f));
                // There is one seat per 0.72 of cushion, and at least one. For example, len = 2.4
                // gives ex = 2.24 and 3 seats.
                int sn = Mathf.Max(1, Mathf.RoundToInt(ex / 0.72f)); // one seat per 0.72 m
                for (int i = 0; i < sn; i++)
                    b.Seat(new Vector3(((i + 0.5f) / sn - 0.5f) * ex, 0.45f, 0.1f), 0, "Sofa");
            }
        }

        static Material Chromed => LookKit.Chrome;

        // A relief wall panel: a cream base, a grid of tiles at seeded random
        // depths in alternating cream and white, and a red skirting strip.
        void ReliefPanel(float x, float z, float len)
        {
            b.Box(LookKit.Cream, new Vector3(x, (H - 0.1f) * 0.5f, z), new Vector3(0.12f, H - 0.1f, len), withCollider: true);
            // A fixed seed gives the same tile depths every time the panel is built.
            var rng = new Random(77);
            int cols = 6, rows = 5;
            // The tile grid leaves a 0.15 margin at each end of the panel and starts 0.6 above the
            // floor.
            float cw = (len - 0.3f) / cols;
            float rh = (H - 0.9f) / rows;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    float depth = 0.006f + (float)rng.NextDouble() * 0.03f;
                    float tz = z - len * 0.5f + 0.15f + (c + 0.5f) * cw;
                    float ty = 0.6f + (r + 0.5f) * rh;
                    // Each tile stands off the panel's −x face by its own depth. The 0.06 gaps
                    // leave a grid of lines between tiles.
                    b.Box((r + c) % 2 == 0 ? LookKit.Cream : LookKit.White, new Vector3(x - 0.06f - depth * 0.5f, ty, tz), new Vector3(depth, rh - 0.06f, cw - 0.06f));
                }
            b.Box(LookKit.RedWood, new Vector3(x - 0.055f, 0.3f, z), new Vector3(0.012f, 0.6f, len));
        }
    }
}
