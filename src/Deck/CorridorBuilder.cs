using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Net;
using Enterprise.Player;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    // One deck's corridor: eleven ribbed bays with their wall, ceiling and chamfer decor, a wider
    // lobby at each end, the colliders, and the reflection probe volumes.
    public static class CorridorBuilder
    {
        public const float WallH = 2.7f;
        public const float ChX = 0.8f;
        public const float ChY = 0.9f;
        public const float Top = 3.6f;
        // Rib width and depth, and half the length a rib takes out of the run.
        public const float RibW = 0.5f;
        public const float RibD = 0.4f;
        public const float StepT = 0.25f;
        /// <summary>
        /// Rounding segment count passed to LookKit.Rounded; ribOuter repeats corners to match it.
        /// </summary>
        const int Seg = 5;

        // A reflection probe volume: centre and size.
        public sealed class ProbeSpec { public Vector3 pos; public Vector3 size; }

        // Cross-section shapes of the octagonal corridor, relative to its centre line.
        internal sealed class Prof
        {
            public float half;
            public Vector2[] upper;
            public Vector2[] ribOuter;
            public Vector2[] ribInner;
            public Vector2[] ribStrip;
            public float flatHalf;
            public Prof(float half)
            {
                this.half = half;
                flatHalf = half - ChX;
                // ocb holds six points: floor corners at 0 and 5, the wall tops and ceiling
                // corners between.
                Vector2[] ocb = LookKit.OctagonProfile(half, WallH, ChX, ChY);
                // the upper course: the chamfers and the ceiling between the two mid corners
                upper = new[] { ocb[1], ocb[2], ocb[3], ocb[4] };
                // One inset depth per point of the octagon profile used by LookKit.Offset.
                var dd = new float[5];
                for (int i = 0; i < 5; i++) dd[i] = RibD;
                ribInner = LookKit.Rounded(LookKit.Offset(ocb, dd), 0.28f, 5).ToArray();
                // the lit strip, a little deeper than the rib's inner face
                for (int i = 0; i < 5; i++) dd[i] = 0.414f;
                ribStrip = LookKit.Rounded(LookKit.Offset(ocb, dd), 0.27f, 5).ToArray();
                // the outer course: the octagon's corners, each repeated to match the rounded inner course
                var c = new List<Vector2>();
                c.Add(ocb[0]);
                // Each of the four inner corners is repeated six times (k 0..5), so outer and
                // inner courses have equal point counts and Ring can pair them.
                for (int i = 1; i < 5; i++) for (int k = 0; k <= 5; k++) c.Add(ocb[i]);
                c.Add(ocb[5]);
                ribOuter = c.ToArray();
            }
        }

        // Build the corridor for one deck onto root: each bay is its own Batch, then the two lobbies
        // and the colliders. Returns the reflection probe volumes for the caller to place.
        public static List<ProbeSpec> Build(Transform root)
        {
            float zLen = CrewDeck.CorridorLength;
            Prof narrow = new Prof(1.8f);
            Prof wide = new Prof(3.5f);
            var probes = new List<ProbeSpec>();

            for (int bay = 0; bay < 11; bay++)
            {
                Batch b = new Batch();
                // Bays step by 3.5, the slot pitch, so bay n spans n*3.5 to (n+1)*3.5 and eleven
                // bays end at CorridorLength.
                float z0 = bay * CrewDeck.Pitch, z1 = z0 + CrewDeck.Pitch;
                Rib(b, narrow, z0);
                // Only the last bay closes its far end; every other far rib is the next bay's
                // first.
                if (bay == 10) Rib(b, narrow, zLen);   // the run's seam to the lobby

                Floor(b, narrow, z0, z1);
                // Walls start and end StepT inside the bay so they meet the ribs' faces rather
                // than run through them.
                Section(b, narrow, z0 + StepT, z1 - StepT, bay,
                        CabinList.IsDoorSlot(-1, bay), CabinList.IsDoorSlot(1, bay), bay % 2 == 0);

                b.Build(root, "Bay_" + bay);
                // A point light over every other bay, at wall-top height in the bay's centre; odd
                // bays rely on their neighbours.
                if (bay % 2 == 0)
                    DeckKit.PointLight(root, new Vector3(0f, WallH, z0 + CrewDeck.Pitch * 0.5f), 7f, 4.2f, LookKit.WarmLight);
            }

            // The aft lobby stops at -0.25, one StepT short of the first rib's face at z=0.
            Lobby(root, wide, -6f, -0.25f, "LobbyA", -1f);
            Lobby(root, wide, zLen + StepT, zLen + 6f, "LobbyB", 1f);

            Colliders(root);

            // One probe per lobby plus the run split in thirds, each third widened 1 m along Z so
            // the volumes overlap.
            probes.Add(new ProbeSpec { pos = new Vector3(0f, 1.8f, -3f), size = new Vector3(7.4f, 3.7f, 6.6f) });
            for (int i = 0; i < 3; i++)
                probes.Add(new ProbeSpec { pos = new Vector3(0f, 1.8f, zLen * (i + 0.5f) / 3), size = new Vector3(3.8f, 3.7f, zLen / 3 + 1f) });
            probes.Add(new ProbeSpec { pos = new Vector3(0f, 1.8f, zLen + 3f), size = new Vector3(7.4f, 3.7f, 6.6f) });
            return probes;
        }

        // ---- Rib ----
        // A cream frame round the section at z, its lit strip, and a solid block inside each wall.
        internal static void Rib(Batch b, Prof p, float z)
        {
            // Rib spans z±StepT; the two rings cap its ends and face outward along Z.
            float z0 = z - StepT, z1 = z + StepT;
            b.Ring(LookKit.Cream, p.ribOuter, p.ribInner, z0, -1f, false);
            b.Ring(LookKit.Cream, p.ribOuter, p.ribInner, z1, 1f, false);
            b.Tube(LookKit.Cream, p.ribInner, z0, z1, true, false);
            b.Tube(LookKit.WarmGlow, p.ribStrip, z - 0.022f, z + 0.022f, true, false);
            // Each wall block sits 0.2 inside the side wall, inside the rib's outer frame.
            float x = p.half - 0.2f;
            b.Solid(new Vector3(-x, 1.35f, z), new Vector3(RibD, WallH, 0.5f));
            b.Solid(new Vector3(x, 1.35f, z), new Vector3(RibD, WallH, 0.5f));
        }

        // ---- Floor ----
        // The carpeted centre channel and a grey band along each wall.
        internal static void Floor(Batch b, Prof p, float z0, float z1)
        {
            float outer = p.half;
            // The grey bands are 0.7 wide at each wall; the carpet fills the rest.
            float inner = p.half - 0.7f;
            Vector3 up = Vector3.up;
            // Carpet UVs use world X offset by 1.2 and world Z, so the pattern stays continuous
            // from bay to bay.
            b.QuadUV(LookKit.Floor,
                new Vector3(-inner, 0f, z0), new Vector3(inner, 0f, z0), new Vector3(inner, 0f, z1), new Vector3(-inner, 0f, z1), up,
                new Vector2(-inner + 1.2f, z0), new Vector2(inner + 1.2f, z0), new Vector2(inner + 1.2f, z1), new Vector2(-inner + 1.2f, z1));
            b.QuadUV(LookKit.GreyBand,
                new Vector3(-outer, 0f, z0), new Vector3(-inner, 0f, z0), new Vector3(-inner, 0f, z1), new Vector3(-outer, 0f, z1), up,
                new Vector2(0f, z0), new Vector2(0.7f, z0), new Vector2(0.7f, z1), new Vector2(0f, z1));
            b.QuadUV(LookKit.GreyBand,
                new Vector3(inner, 0f, z0), new Vector3(outer, 0f, z0), new Vector3(outer, 0f, z1), new Vector3(inner, 0f, z1), up,
                new Vector2(0.7f, z0), new Vector2(0f, z0), new Vector2(0f, z1), new Vector2(0.7f, z1));
        }

        // ---- Section ----
        // The stretch between two ribs: the upper course, a wall on each side that has no cabin door
        // with its decor, then the chamfer lights and the ceiling.
        internal static void Section(Batch b, Prof p, float z0, float z1, int k, bool doorL, bool doorR, bool redCeiling)
        {
            float zc = (z0 + z1) * 0.5f;
            float len = z1 - z0;
            b.Tube(LookKit.Cream, p.upper, z0, z1, true, false);
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                // A wall is left out where a cabin door fills that side of the bay.
                if (side < 0f ? doorL : doorR) continue;
                b.Quad(LookKit.Cream,
                    new Vector3(side * p.half, 0f, z0), new Vector3(side * p.half, WallH, z0),
                    new Vector3(side * p.half, WallH, z1), new Vector3(side * p.half, 0f, z1),
                    new Vector3(-side, 0f, 0f));
                using (b.Frame(new Vector3(side * p.half, 0f, zc), side * 90f))
                {
                    // (k+s) % 2 alternates layouts along the run and across the corridor, so
                    // facing walls differ.
                    WallDecor(b, len, (k + s) % 2 == 0, k);
                }
            }
            ChamferLights(b, p, zc, len);
            CeilingDecor(b, p, zc, len, redCeiling);
        }

        // ---- Wall decor ----
        // Two alternating layouts: a full-width door unit under a raised panel (with a small screen
        // every fourth bay), or a narrow door unit and panel beside a drawer panel.
        static void WallDecor(Batch b, float len, bool variantA, int k)
        {
            if (variantA)
            {
                // Door width shrinks in short sections, keeping 0.25 clear at each end.
                float doorW = Mathf.Min(2.2f, len - 0.5f);
                DoorLook.Unit(b, doorW, 0.5f, true);
                RaisedPanel(b, 0f, 1.5f, Mathf.Min(2.3f, len - 0.4f), 0.95f, 0.18f);
                // Screen only every fourth bay and only where the section is long enough to fit it
                // beside the door.
                if (k % 4 == 0 && len > 2.9f)
                    SmallScreen(b, len * 0.5f - 0.2f, 1.2f);
            }
            else
            {
                float doorW = Mathf.Min(1.5f, len * 0.5f - 0.1f);
                // Places the door flush with the section's start, 0.1 in from its end.
                float doorX = -len * 0.5f + 0.1f + doorW * 0.5f;
                using (b.Frame(new Vector3(doorX, 0f, 0f), 0f))
                {
                    DoorLook.Unit(b, doorW, 0.5f, true);
                }
                RaisedPanel(b, doorX, 1.5f, doorW - 0.2f, 0.8f, 0.14f);
                float drawerW = 0.8f;
                // Drawer panel sits 0.15 from the far end, opposite the door.
                DrawerPanel(b, len * 0.5f - 0.15f - drawerW * 0.5f, 0.2f, drawerW, 1.75f);
            }
        }

        // ---- Raised panel ----
        // A groove ring round a rounded cream plate standing proud of the wall.
        internal static void RaisedPanel(Batch b, float x, float y, float w, float h, float r)
        {
            Vector2[] ext = LookKit.Shift(LookKit.RoundRect(w + 0.07f, h + 0.07f, r + 0.035f, 4), new Vector2(x, y));
            Vector2[] inn = LookKit.Shift(LookKit.RoundRect(w, h, r, 4), new Vector2(x, y));
            b.Ring(LookKit.Groove, ext, inn, -0.003f, -1f, true);
            b.Prism(LookKit.Cream, inn, -0.014f, 0f, true);
        }

        // ---- Small screen ----
        internal static void SmallScreen(Batch b, float x, float y)
        {
            const float wx = 0.26f, wy = 0.34f, bz = -0.013f;
            b.Box(LookKit.Dark, new Vector3(x, y, bz), new Vector3(wx, wy, 0.026f));
            b.Box(LookKit.Screen, new Vector3(x, y + 0.04f, bz - 0.0145f), new Vector3(0.19f, 0.12f, 0.003f));
            b.Box(LookKit.CoolGlow, new Vector3(x, y - 0.10f, bz - 0.0145f), new Vector3(0.10f, 0.012f, 0.003f));
        }

        // ---- Drawer panel ----
        // A tall cream plate with a row of drawer fronts down it, each with a groove above and a chrome pull.
        internal static void DrawerPanel(Batch b, float x, float y0, float w, float h)
        {
            const int drawers = 6;
            b.Prism(LookKit.Cream, LookKit.Shift(LookKit.RoundRect(w, h, 0.060f, 3), new Vector2(x, y0 + h * 0.5f)),
                    -0.022f, 0f, true);
            for (int d = 0; d < drawers; d++)
            {
                float k = y0 + h * (d + 0.5f) / drawers;
                // The groove is 80% of the plate width.
                b.Box(LookKit.Groove, new Vector3(x, k + h / drawers * 0.28f, -0.0225f), new Vector3(w * 0.8f, 0.012f, 0.004f));
                b.Box(LookKit.Chrome, new Vector3(x, k, -0.026f), new Vector3(w * 0.28f, 0.012f, 0.012f));
            }
        }

        // ---- Chamfer lights ----
        // A pair of recessed lights in each upper chamfer: a dark socket with a warm lens.
        static void ChamferLights(Batch b, Prof p, float zc, float len)
        {
            float off = Mathf.Min(1.15f, len * 0.5f - 0.3f);
            var n = new Vector2(-ChX, ChY).normalized;
            // Lights sit RibD in from the chamfer's top corner along its inward normal, level with
            // the rib's inner face.
            var cp = new Vector2(p.half, WallH) + n * RibD;  // a point on the chamfer plane, ring centre
            var to = new Vector2(-0.9f, -0.8f).normalized;  // the lights' facing
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                var onorm = new Vector3(side * to.x, to.y, 0f);
                for (int f = -1; f <= 1; f += 2)
                {
                    // Nudged 6 mm off the surface, and the lens a further 3 mm, so the layers do
                    // not z-fight.
                    Vector3 mouth = new Vector3(side * cp.x, cp.y, zc + f * off) + onorm * 0.006f;
                    b.Disc(LookKit.Dark, mouth, onorm, 0.058f, 12);
                    b.Disc(LookKit.WarmGlow, mouth + onorm * 0.003f, onorm, 0.040f, 12);
                }
            }
        }

        // ---- Ceiling decor ----
        // A red ceiling plate with vent grilles either side, or elsewhere a lit trough along the
        // axis with a downlight at its far end.
        static void CeilingDecor(Batch b, Prof p, float zc, float len, bool red)
        {
            float top = Top;
            // The plate stays inside the flat ceiling less a rib width, capped at 3.2 in the
            // lobbies and 1.5 in the corridor.
            float flat = Mathf.Min(p.flatHalf * 2f - RibW, p.half > 2f ? 3.2f : 1.5f);
            if (red)
            {
                float rh = Mathf.Min(2.3f, len - 0.7f);
                Vector2[] ext = LookKit.Shift(LookKit.RoundRect(flat, rh, 0.09f, 3), new Vector2(0f, zc));
                Vector2[] inn = LookKit.Shift(LookKit.RoundRect(flat - 0.16f, rh - 0.16f, 0.05f, 3), new Vector2(0f, zc));
                b.RingXZ(LookKit.Cream, ext, inn, top - 0.045f, -1f);
                b.SideY(LookKit.Cream, ext, top - 0.045f, top, true);
                b.SideY(LookKit.Cream, inn, top - 0.045f, top, false);
                b.PolyXZ(LookKit.Red, inn, top - 0.010f, -1f);
                // vent grilles either side of the plate, in the gap to each rib
                float ribFace = len * 0.5f;
                float plateEnd = rh * 0.5f + 0.03f;
                // Grilles only in the narrow corridor, and only where at least 0.20 of ceiling
                // lies between plate and rib.
                if (ribFace - plateEnd > 0.20f && p.half < 2f)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float wGrille = flat - 0.06f;
                        float nearHW = flat - 0.34f;
                        Vector2[] quad =
                        {
                            new Vector2(-wGrille * 0.5f, zc + side * (ribFace - 0.02f)),
                            new Vector2( wGrille * 0.5f, zc + side * (ribFace - 0.02f)),
                            new Vector2( nearHW  * 0.5f, zc + side * (plateEnd + 0.02f)),
                            new Vector2(-nearHW  * 0.5f, zc + side * (plateEnd + 0.02f))
                        };
                        b.PolyXZ(LookKit.Vent, quad, top - 0.004f, -1f);
                    }
                }
            }
            else
            {
                float pw = RibW;
                float rw = Mathf.Min(1.9f, len - ChX);
                // The trough is shifted back by StepT, leaving the far end clear for the
                // downlight.
                float zr = zc - StepT;
                Vector2[] ext = LookKit.Shift(LookKit.RoundRect(pw + 0.06f, rw + 0.06f, 0.14f, 3), new Vector2(0f, zr));
                Vector2[] inn = LookKit.Shift(LookKit.RoundRect(pw, rw, 0.12f, 3), new Vector2(0f, zr));
                b.RingXZ(LookKit.Groove, ext, inn, top - 0.003f, -1f);
                b.PolyXZ(LookKit.WarmSoft, inn, top - 0.006f, -1f);
                // a small downlight at the far end: dark socket, warm lens
                float zd = zc + len * 0.5f - 0.35f;
                b.Disc(LookKit.Dark, new Vector3(0f, top - 0.004f, zd), Vector3.down, 0.120f, 14);
                b.Disc(LookKit.WarmGlow, new Vector3(0f, top - 0.008f, zd), Vector3.down, 0.075f, 14);
            }
        }

        static void Lobby(Transform root, Prof p, float z0, float z1, string name, float dir)
        { Lobby(root, p, z0, z1, name, dir, CrewDeck.CorridorLength); }

        // corridorLength: where the run ends, for the far lobby's floor and its seam wall.
        internal static void Lobby(Transform root, Prof p, float z0, float z1, string name,
                                           float dir, float corridorLength)
        {
            Batch b = new Batch();
            float zc = (z0 + z1) * 0.5f;
            // The floor runs from the corridor's end to the lobby mouth, so it also covers the
            // seam strip between them.
            float zRun = dir < 0f ? z0 : corridorLength;
            float zMouth = dir < 0f ? 0f : z1;
            Floor(b, p, zRun, zMouth);
            Rib(b, p, zc);
            // Both halves use red ceilings, and indexes 0 and 1 give the two walls different
            // decor.
            Section(b, p, z0, zc - StepT, 0, false, false, true);
            Section(b, p, zc + StepT, z1, 1, false, false, true);
            // the seam wall where the wide lobby meets the narrower corridor
            float zSeam = dir < 0f ? -0.25f : corridorLength + StepT;
            float seamDir = dir < 0f ? -1f : 1f;
            // The seam wall fills from the corridor half-width 1.8 out to the lobby's wall, below
            // and above WallH.
            float fl = 1.8f;
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                b.Poly(LookKit.Cream, new[] { new Vector2(side * fl, 0f), new Vector2(side * p.half, 0f),
                    new Vector2(side * p.half, WallH), new Vector2(side * fl, WallH) }, zSeam, seamDir);
                b.Poly(LookKit.Cream, new[] { new Vector2(side * fl, WallH),
                    new Vector2(side * p.half, WallH), new Vector2(side * (p.half - ChX), Top),
                    new Vector2(side * (fl - ChX), Top) }, zSeam, seamDir);
            }
            b.Build(root, name);
            DeckKit.PointLight(root, new Vector3(0f, WallH, zc + (dir < 0f ? -1.2f : 1.2f)), 7f, 4.4f, LookKit.WarmLight);
        }

        static void Colliders(Transform root)
        {
            Batch b = new Batch();
            float zLen = CrewDeck.CorridorLength, top = Top;
            const float t = 0.2f;
            // Corridor floor and ceiling: the run's width in X, slab thickness in Y, its length in Z.
            float co = 1.8f + t, lo = 3.5f + t, deep = 6f;
            b.Solid(new Vector3(0f, -t * 0.5f, zLen * 0.5f), new Vector3(2f * co, t, zLen));
            b.Solid(new Vector3(0f, top + t * 0.5f, zLen * 0.5f), new Vector3(2f * co, t, zLen));
            // Lobby floors and ceilings: lobby width in X, the slab's thickness, lobby depth in Z.
            b.Solid(new Vector3(0f, -t * 0.5f, -(deep + t) * 0.5f), new Vector3(2f * lo, t, deep + t));
            b.Solid(new Vector3(0f, top + t * 0.5f, -(deep + t) * 0.5f), new Vector3(2f * lo, t, deep + t));
            b.Solid(new Vector3(0f, -t * 0.5f, zLen + (deep + t) * 0.5f), new Vector3(2f * lo, t, deep + t));
            b.Solid(new Vector3(0f, top + t * 0.5f, zLen + (deep + t) * 0.5f), new Vector3(2f * lo, t, deep + t));
            for (int e = 0; e < 2; e++)
            {
                float zEnd = e == 0 ? -deep * 0.5f : zLen + deep * 0.5f;
                for (int s = 0; s < 2; s++)
                {
                    float side = s == 0 ? -1f : 1f;
                    // the lobby's side walls, and the seam wall either side of the corridor mouth
                    b.Solid(new Vector3(side * (lo - t * 0.5f), top * 0.5f, zEnd),
                            new Vector3(t, top, deep + t));
                    // Seam slabs are centred at ±2.75, midway between the corridor and lobby
                    // walls, and lo-1.8 wide.
                    float wx = side * (5.3f + t) * 0.5f;
                    float wz = e == 0 ? -StepT * 0.5f : zLen + StepT * 0.5f;
                    b.Solid(new Vector3(wx, top * 0.5f, wz),
                            new Vector3(lo - 1.8f, top, StepT));
                }
            }
            for (int s = 0; s < 2; s++)
            {
                int side = s == 0 ? -1 : 1;
                // A corridor side wall collider is added only for slots no cabin claims; claimed
                // slots are left open for the cabin's own.
                for (int k = 0; k < 11; k++) if (!CabinList.Claims(side, k))
                {
                    float zb = CrewDeck.SlotZ(k);
                    b.Solid(new Vector3(side * (co - t * 0.5f), top * 0.5f, zb),
                            new Vector3(t, top, CrewDeck.Pitch));
                }
            }
            b.Build(root, "Colliders");
        }
    }
}
