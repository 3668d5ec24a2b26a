using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>
    /// the curved bar of the mess. it runs the length of the mess and bows out towards the middle, standing on the deck
    /// like everything else.
    /// </summary>
    public static class MessBar
    {
        public const float Z0 = -5.6f, Z1 = 4.4f;
        public const float Height = 1.05f;
        // the centre line sits at BaseX at both ends and bows out by Swell at the middle of the mess.
        private const float BaseX = 2.4f;
        private const float Swell = 0.4f;
        /// <summary>x of the bar's centre line at z: a gentle bow along the mess, widest halfway.</summary>
        public static float CenterX(float z)
        {
            // Maps z from the Z0..Z1 range onto -1..1, clamped, so the bow 1-u² is 0 at both ends
            // and 1 at the middle. For example, z = -0.6 gives u = 0 and x = 2.4 + 0.4 = 2.8,
            // while either end gives x = 2.4. Beyond the ends the bar stays at 2.4.
            float u = Mathf.Clamp01((z - Z0) / (Z1 - Z0)) * 2f - 1f;
            return BaseX + Swell * (1f - u * u);
        }
        public const int Stools = 6;

        // Cross-section, offset from the bar's centre line. Shaped so it reads as the edge of a raised bar:
        // a foot, a rise, a broad lit top, and a rim at the front. The shelf at the back end is just the foot again --
        // there is only one bar here, not a bench and a counter.
        static readonly Vector2[] Profile = {
            new(0.30f, 0.00f), // floor, wall end
            new(0.30f, 0.10f), // up the front to the foot
            new(0.38f, 0.16f), // foot top
            new(0.43f, 0.45f), // the rise
            new(0.42f, 0.80f), // breast
            new(0.47f, 0.98f), // rim
            new(0.47f, 1.05f), // over the top
            new(-0.30f, 1.05f), // the shelf
            new(-0.30f, 0.00f),
        };

        static Material body, top;
        /// <summary>
        /// The material is created on first use and cached. Unity's null test also rebuilds it if
        /// the cached one was destroyed.
        /// </summary>
        static Material Body => body ? body : body = LookKit.Mk(new Color(0.90f, 0.86f, 0.78f), 0.55f);
        static Material Top => top ? top : top = LookKit.Mk(new Color(0.94f, 0.91f, 0.85f), 0.75f);

        public static void Build(Batch b, Transform mess)
        {
            int sections = 24;
            // orient each quad's outward normal (away from the bar's interior) so an unlit white can't light one face and
            // leave its neighbour in shadow.
            Vector2 axis = Vector2.zero; foreach (var p in Profile) axis += p; axis /= Profile.Length;
            for (int s = 0; s < sections; s++)
            {
                float za = Mathf.Lerp(Z0, Z1, s / (float)sections), zb = Mathf.Lerp(Z0, Z1, (s + 1) / (float)sections);
                float xa = CenterX(za), xb = CenterX(zb);
                for (int i = 0; i + 1 < Profile.Length + 1; i++)
                {
                    // Stops before the closing edge from the last point back to the first, so the
                    // bottom of the profile along y = 0 is never drawn. Only the 8 edges i = 0..7
                    // get quads.
                    if (i == Profile.Length - 1) break;
                    var p0 = Profile[i]; var p1 = Profile[(i + 1) % Profile.Length];
                    Vector2 mid = (p0 + p1) * 0.5f; Vector2 e = p1 - p0;
                    Vector2 n = new Vector2(e.y, -e.x);
                    // Flips the normal so it points away from the profile's average point,
                    // whichever way the edge happens to wind.
                    if (Vector2.Dot(n, mid - axis) < 0f) n = -n;
                    // Index 0 is the low front edge up to the foot, which is drawn dark. Length-3
                    // is the edge across y = 1.05, which takes the top material. Reordering
                    // Profile moves both.
                    var mat = i == 0 ? LookKit.Dark : i == Profile.Length - 3 ? Top : Body;
                    b.Quad(mat,
                        new Vector3(xa + p0.x, p0.y, za), new Vector3(xb + p0.x, p0.y, zb),
                        new Vector3(xb + p1.x, p1.y, zb), new Vector3(xa + p1.x, p1.y, za),
                        new Vector3(n.x, n.y, 0f));
                }
            }
            var wall = new System.Collections.Generic.List<Vector2>(Profile);
            b.Poly(Body, Shift(wall, CenterX(Z0)), Z0, -1f);
            b.Poly(Body, Shift(wall, CenterX(Z1)), Z1, 1f);

            // The old flag is restored afterwards, so later batch calls keep whatever shadow
            // setting they had before.
            bool was = b.noShadow; b.noShadow = true; // strips and lamp tubes glow, they are not strongly shadowed
            // a thin glow strip along the bar's front, just under the rim.
            for (int s = 0; s < sections; s++)
            {
                float za = Mathf.Lerp(Z0, Z1, s / (float)sections), zb = Mathf.Lerp(Z0, Z1, (s + 1) / (float)sections);
                float xa = CenterX(za), xb = CenterX(zb);
                // At x 0.455 the strip sits between the breast (0.42) and the rim (0.47). It runs
                // at y 0.90..0.945, just below the rim's 0.98.
                b.Quad(MessLook.Strip,
                    new Vector3(xa + 0.455f, 0.90f, za), new Vector3(xb + 0.455f, 0.90f, zb),
                    new Vector3(xb + 0.455f, 0.945f, zb), new Vector3(xa + 0.455f, 0.945f, za), Vector3.right);
                // an emergency lamp chip near the deck line, on the front of the bar's foot -- a tiny
                // bead of light low down along its whole length.
                b.Quad(MessLook.Lamp,
                    new Vector3(xa + 0.298f, 0.03f, za), new Vector3(xb + 0.298f, 0.03f, zb),
                    new Vector3(xb + 0.298f, 0.07f, zb), new Vector3(xa + 0.298f, 0.07f, za), Vector3.right);
            }
            b.noShadow = was;

            // the bar's body as straight solids, one per stretch, each turned to follow the curve and a little longer
            // than its stretch so the joins overlap at the bends.
            int covers = 11;
            for (int c = 0; c < covers; c++)
            {
                float za = Mathf.Lerp(Z0, Z1, c / (float)covers), zb = Mathf.Lerp(Z0, Z1, (c + 1) / (float)covers);
                Vector2 a = new Vector2(CenterX(za), za), z = new Vector2(CenterX(zb), zb);
                Vector2 mid = (a + z) * 0.5f, e = z - a;
                // Yaw is measured from +z towards +x, in degrees, to match the stretch's direction
                // in the x-z plane.
                float yaw = Mathf.Atan2(e.x, e.y) * Mathf.Rad2Deg;
                // A centre at y = 0.525 puts the full Height (1.05) from the deck up. The 0.82
                // width offset by 0.085 spans about -0.325..0.495, which covers the profile's
                // -0.30..0.47. The extra 0.12 of length makes neighbouring solids overlap.
                b.SolidYaw(new Vector3(mid.x + 0.085f, 0.525f, mid.y), new Vector3(0.82f, Height, e.magnitude + 0.12f), yaw);
            }

            Stools_(b, mess);
        }

        static Vector2[] Shift(System.Collections.Generic.List<Vector2> p, float x)
        {
            var r = new Vector2[p.Count];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(p[i].x + x, p[i].y);
            return r;
        }

        static void Stools_(Batch b, Transform mess)
        {
            for (int i = 0; i < Stools; i++)
            {
                // Spreads the stools from -4.30 to 3.80, which is 1.62 apart with six of them. The
                // 1f keeps the division in floats. Stools must stay above 1, or this divides by
                // zero.
                float z = Mathf.Lerp(-4.30f, 3.80f, i / (Stools - 1f));
                // 0.47 is the rim's offset, and 0.46 more keeps the seat's 0.20 radius clear of
                // it.
                float x = CenterX(z) + 0.47f + 0.46f; // clears the top's edge
                b.Cyl(LookKit.Chrome, new Vector3(x, 0.015f, z), 0.22f, 0.03f, 18, shadow: true, solid: true); // foot ring
                b.Cyl(LookKit.Chrome, new Vector3(x, 0.37f, z), 0.035f, 0.68f, 10, shadow: true, solid: true); // pole
                b.Cyl(LookKit.Chrome, new Vector3(x, 0.30f, z), 0.15f, 0.025f, 14, shadow: true, solid: true); // foot ring, halfway up
                b.Cyl(MessLook.Booth, new Vector3(x, 0.705f, z), 0.20f, 0.09f, 18, shadow: true, solid: true); // seat
                // one stool, one seat: a "Bar stool" spot to sit on, facing the bar; moving gets you off it.
                var seat = CabinSeat.Create(mess, new Vector3(x, 0.75f, z), -90f, "Bar stool", false);
                seat.wasdGetsUp = true;
                MessFurniture.AddBarSeat(seat);
            }
        }
    }
}
