/*
 * Builds replicator food and drink models, plus a PADD entry, from scaled Unity primitives, and
 * keeps the catalog that maps each item id to a display name, category and model factory. The
 * static constructor fills All with sixteen hand-written entries and then the MoreDefs list. Find
 * looks ids up, Make turns an entry into a carried item, and Build returns a loose model with
 * ConsumeVisual attached. Every factory starts at Root and adds parts through Part. Part labels
 * each part from the shared static role field and takes a material from a per-colour cache, so the
 * order in which builders set and clear role decides the labels.
 */
using System;
using System.Collections.Generic;
using Enterprise.Padd;
using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>
    /// Procedural food/drink/gift models and the replicable-item registry.
    /// Parts are named by the current "role" so the consume visual can tell
    /// them apart: surf/liq (thin disc / liquid body) and dish.
    /// </summary>
    public static class Replicables
    {
        /// <summary>
        /// Catalog entry. id is the lookup key used by Find and by the padd special case in Make
        /// and Build; name is the display text and category groups the item. build is a factory
        /// that returns a new model on each call, since Build hands its result out as a
        /// free-standing copy.
        /// </summary>
        public class Def
        {
            public string id;
            public string name;
            public ReplicaCategory category;
            public Func<GameObject> build;
        }

        /// <summary>
        /// Catalog in registration order, filled once by the static constructor: the hand-written
        /// entries first, with padd at index 0, then everything from MoreDefs. The list is public
        /// and mutable, so anything added to it later is also seen by Find.
        /// </summary>
        public static readonly List<Def> All = new List<Def>();
        /// <summary>
        /// Linear scan with case-sensitive ordinal string comparison that returns the first entry
        /// whose id matches. If two entries shared an id, only the earlier one could be found. An
        /// unknown id, or a null id, matches nothing and yields null.
        /// </summary>
        public static Def Find(string id)
        {
            for (int i = 0; i < All.Count; i++) if (All[i].id == id) return All[i];
            return null;
        }

        // --------------------------------------------------------------
        // Item construction
        // --------------------------------------------------------------

        /// <summary>Fresh GameObject for a catalog entry (PADD uses the 3D PADD).</summary>
        public static CarryItem Make(Def d)
        {
            CarryItem ci;
            // d must not be null, because its id is read first. The padd entry is built through
            // PaddModel rather than through its own build delegate. PaddModel.Build also returns a
            // material through its out parameter, and that material is passed to PaddItem.Setup.
            if (d.id == "padd")
            {
                var go = PaddModel.Build("PADD_Replicated", out var mat);
                var p = go.AddComponent<PaddItem>();
                p.Setup(mat);
                ci = p;
            }
            else ci = ReplicaItem.Create(d);
            // Both branches end here, so every item from Make, PADD or not, gets a Replicated
            // component before it is returned.
            ci.gameObject.AddComponent<Replicated>();
            return ci;
        }

        /// <summary>Free-standing copy of the model.</summary>
        public static GameObject Build(string id)
        {
            var d = Find(id);
            // Unknown ids and the padd id both return null, so callers must check the result
            // before using it.
            if (d == null || d.id == "padd") return null;
            // Each call produces a fresh object from the entry's factory. Every shown factory
            // starts from a new parentless GameObject, so the caller decides where the model goes
            // before ConsumeVisual.Attach receives it together with its Def.
            var go = d.build();
            ConsumeVisual.Attach(go, d);
            return go;
        }

        /// <summary>
        /// Material cache keyed by exact Color value. Two colours with identical components share
        /// one material, whether they come from the named palette or are built inline with C or new
        /// Color. Alpha is part of the key; new Color(r, g, b) sets alpha to 1, so every colour
        /// actually drawn here has alpha 1.
        /// </summary>
        private static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();
        /// <summary>
        /// Name given to each part Part creates while this is set; null leaves the primitive's
        /// default name. It is a single static field shared by all builders. Root clears it, and
        /// each helper that labels its own parts either sets it back to null or restores the value
        /// it found, so one builder's label does not spill into the next.
        /// </summary>
        private static string role;

        /// <summary>
        /// Named palette shared across builders. Reusing one of these, instead of a literal with
        /// slightly different numbers, keeps parts on the same cached material.
        /// </summary>
        private static readonly Color White = new Color(0.93f, 0.93f, 0.9f);
        private static readonly Color Tan = new Color(0.82f, 0.6f, 0.3f);
        private static readonly Color Red = new Color(0.75f, 0.15f, 0.1f);
        private static readonly Color Green = new Color(0.3f, 0.62f, 0.2f);
        private static readonly Color Yellow = new Color(0.97f, 0.82f, 0.35f);
        private static readonly Color Brown = new Color(0.35f, 0.2f, 0.1f);
        private static readonly Color GlassPale = new Color(0.82f, 0.9f, 0.95f);
        private static readonly Color Silver = new Color(0.72f, 0.74f, 0.78f);
        private static readonly Color Lemon = new Color(0.98f, 0.9f, 0.3f);
        private static readonly Color Leaf = new Color(0.25f, 0.55f, 0.2f);
        private static readonly Color Crust = new Color(0.86f, 0.62f, 0.3f);
        private static readonly Color Cheese = new Color(0.98f, 0.78f, 0.25f);
        private static readonly Color Meat = new Color(0.45f, 0.22f, 0.12f);
        private static readonly Color Rice = new Color(0.97f, 0.96f, 0.9f);
        private static readonly Color Dark = new Color(0.12f, 0.1f, 0.1f);

        /// <summary>
        /// Garnish kind codes that MugItem and GlassItem pass on to Garnish, whose switch picks the
        /// decoration. GNone, or any value without a case, adds nothing.
        /// </summary>
        private const int GNone = 0;
        private const int GCinnamon = 1;
        private const int GMint = 2;
        private const int GLemon = 3;
        private const int GMarsh = 4;
        private const int GCream = 5;
        private const int GTeabag = 6;
        private const int GApple = 7;
        private const int GOrange = 8;
        private const int GCherry = 9;
        private const int GCelery = 10;
        private const int GDust = 11;

        /// <summary>
        /// Returns the cached material for c. On the first request it creates one with
        /// PaddModel.Mat and stores it, so every later part of the same colour receives the same
        /// Material instance.
        /// </summary>
        private static Material M(Color c)
        {
            if (!mats.TryGetValue(c, out var m))
            {
                m = PaddModel.Mat(c);
                mats[c] = m;
            }
            return m;
        }

        /// <summary>
        /// Central part factory behind Cyl, Ball, Box, Rod, Strands, Bits and the durian spines.
        /// The role name is read once, at creation, so changing role afterwards does not rename
        /// parts that already exist.
        /// </summary>
        private static GameObject Part(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Color c)
        {
            var go = GameObject.CreatePrimitive(t);
            // With role null, the primitive keeps the name Unity gives it, such as Cylinder,
            // Sphere or Cube.
            if (role != null) go.name = role;
            // Unity primitives are created with a collider, and it is destroyed here so model
            // parts carry no colliders of their own. The null check covers a primitive that has
            // none.
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            // Passing false for worldPositionStays makes pos and scale below act in the parent's
            // local space. That is why a part inside a rotated child, such as the sandwich Stack,
            // follows the child's rotation.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            // sharedMaterial assigns the cached material itself instead of instancing a
            // per-renderer copy, so all parts of one colour keep sharing it.
            go.GetComponent<Renderer>().sharedMaterial = M(c);
            return go;
        }
        /// <summary>
        /// Unity's cylinder primitive is one unit wide and two units tall. Scaling x and z by 2r
        /// therefore gives radius r, and scaling y by h/2 gives height h, with (x, y, z) as the
        /// centre. For the pizza plate, r = 0.17 and h = 0.012 give scale (0.34, 0.006, 0.34), a
        /// disc from y 0 to 0.012.
        /// </summary>
        private static GameObject Cyl(Transform p, float x, float y, float z, float r, float h, Color c)
            => Part(PrimitiveType.Cylinder, p, new Vector3(x, y, z), new Vector3(2 * r, h * 0.5f, 2 * r), c);
        /// <summary>
        /// The sphere primitive has diameter one, so each scale axis is twice the given radius.
        /// Unequal radii make an ellipsoid, such as the apple body with rx 0.04 and ry 0.037.
        /// </summary>
        private static GameObject Ball(Transform p, float x, float y, float z, float rx, float ry, float rz, Color c)
            => Part(PrimitiveType.Sphere, p, new Vector3(x, y, z), new Vector3(2 * rx, 2 * ry, 2 * rz), c);
        /// <summary>
        /// The cube primitive is one unit per side, so sx, sy and sz are full edge lengths. This
        /// differs from the radii that Cyl and Ball take.
        /// </summary>
        private static GameObject Box(Transform p, float x, float y, float z, float sx, float sy, float sz, Color c)
            => Part(PrimitiveType.Cube, p, new Vector3(x, y, z), new Vector3(sx, sy, sz), c);

        /// <summary>
        /// Starts every model. It clears role so no label left over from an earlier build leaks
        /// into this one, and returns an empty parent at the origin named Replica_ plus the id,
        /// under which all parts are placed.
        /// </summary>
        private static GameObject Root(string name)
        {
            role = null;
            return new GameObject("Replica_" + name);
        }

        /// <summary>Flat ceramic dish (role "dish").</summary>
        private static void Plate(Transform p, float r)
        {
            // The disc is centred at y 0.006 with height 0.012, so it stands on y = 0 and its top
            // is at 0.012, where food on the plate begins. role is reset to null rather than
            // restored, so a caller must set any later role after this returns.
            role = "dish";
            Cyl(p, 0, 0.006f, 0, r, 0.012f, White);
            role = null;
        }

        // --------------------------------------------------------------
        // Builders (each returns an object centered on the tray top)
        // --------------------------------------------------------------

        private static GameObject BuildPadd()
        {
            // Factory for the padd entry; the out material is discarded. Make and Build in this
            // class never call it: Make builds the PADD through PaddModel directly, and Build
            // returns null for padd.
            return PaddModel.Build("Replica_padd", out _);
        }

        private static GameObject Pizza()
        {
            var r = Root("pizza");
            var t = r.transform;
            // Layers stack by centre height. The plate top is at 0.012 and the crust spans 0.012
            // to 0.030. Sauce (0.029 to 0.033) and cheese (0.032 to 0.036) are thin discs above
            // it, each narrower than the one below so that layer shows as a rim.
            Plate(t, 0.17f);
            Cyl(t, 0, 0.021f, 0, 0.15f, 0.018f, Tan);                                  // crust
            Cyl(t, 0, 0.031f, 0, 0.128f, 0.004f, Red);                                 // sauce
            Cyl(t, 0, 0.034f, 0, 0.122f, 0.004f, Yellow);                              // cheese
            for (int i = 0; i < 6; i++)                                                // pepperoni
            {
                // Six slices sit 60 degrees apart, turned by 0.3 rad, on a ring of radius 0.075.
                // For i = 0, a = 0.3 places the slice at about (0.072, 0.038, 0.022). A seventh
                // slice follows at the centre.
                float a = i * Mathf.PI / 3f + 0.3f;
                Cyl(t, Mathf.Cos(a) * 0.075f, 0.038f, Mathf.Sin(a) * 0.075f, 0.020f, 0.005f, new Color(0.6f, 0.12f, 0.08f));
            }
            Cyl(t, 0, 0.038f, 0, 0.020f, 0.005f, new Color(0.6f, 0.12f, 0.08f));
            Cyl(t, 0.03f, 0.039f, 0.05f, 0.012f, 0.004f, Green);
            return r;
        }

        private static GameObject Burger()
        {
            // There is no plate. The bun bottom, centred at 0.010 with height 0.02, stands
            // directly on y = 0.
            var r = Root("burger");
            var t = r.transform;
            Cyl(t, 0, 0.010f, 0, 0.060f, 0.02f, Tan);                                  // bun bottom
            Cyl(t, 0, 0.030f, 0, 0.065f, 0.02f, Brown);                                // patty
            // The 0.13 square cheese slice has its corners about 0.092 from the centre, beyond the
            // patty's 0.065 radius, so they show between the layers. The 45 degree turn sets the
            // directions the corners point in.
            Box(t, 0, 0.042f, 0, 0.13f, 0.006f, 0.13f, Yellow).transform.localRotation = Quaternion.Euler(0, 45, 0); // cheese slice
            Cyl(t, 0, 0.048f, 0, 0.070f, 0.008f, Green);                               // lettuce
            Cyl(t, 0, 0.057f, 0, 0.055f, 0.010f, Red);                                 // tomato
            // The bun top is a flattened sphere centred at 0.070 with vertical radius 0.04. It
            // reaches from 0.030 to 0.110, covering the tomato and lettuce below.
            Ball(t, 0, 0.070f, 0, 0.062f, 0.040f, 0.062f, Tan);     // bun top
            return r;
        }

        private static GameObject Sandwich()
        {
            var r = Root("sandwich");
            var t = r.transform;
            Plate(t, 0.15f);
            // All layers go under an empty Stack child turned 20 degrees about Y, so the whole
            // sandwich sits at an angle on the plate. The child is always named Stack because it
            // is not made through Part.
            var g = new GameObject("Stack");
            g.transform.SetParent(t, false);
            g.transform.localRotation = Quaternion.Euler(0, 20, 0);
            Box(g.transform, 0, 0.025f, 0, 0.15f, 0.025f, 0.10f, Tan);                 // bread
            Box(g.transform, 0, 0.043f, 0, 0.15f, 0.010f, 0.10f, Green);               // lettuce
            Box(g.transform, 0, 0.054f, 0, 0.14f, 0.012f, 0.09f, new Color(0.9f, 0.55f, 0.55f)); // ham
            Box(g.transform, 0, 0.064f, 0, 0.145f, 0.008f, 0.095f, Yellow);            // cheese
            Box(g.transform, 0, 0.080f, 0, 0.15f, 0.025f, 0.10f, Tan);                 // bread top
            return r;
        }

        private static GameObject Pasta()
        {
            var r = Root("pasta");
            var t = r.transform;
            Plate(t, 0.15f);
            // The noodle mound is a squashed sphere centred at 0.030 with vertical radius 0.05, so
            // its lower half dips below the plate top. The smaller sauce sphere above it leaves a
            // ring of noodles visible.
            Ball(t, 0, 0.030f, 0, 0.115f, 0.050f, 0.115f, new Color(0.95f, 0.85f, 0.5f));
            Ball(t, 0, 0.070f, 0, 0.075f, 0.030f, 0.075f, Red);                        // sauce
            Ball(t, 0.02f, 0.095f, 0.01f, 0.015f, 0.008f, 0.020f, Green);              // basil
            return r;
        }

        private static void Bowl(Transform t)
        {
            // Both parts are labelled dish. The white wall spans y 0 to 0.05 at radius 0.085, with
            // a grey foot of radius 0.05 inside it. Like Plate, this resets role to null
            // afterwards.
            role = "dish";
            Cyl(t, 0, 0.025f, 0, 0.085f, 0.05f, White);                                // cereal bowl
            Cyl(t, 0, 0.012f, 0, 0.05f, 0.024f, new Color(0.8f, 0.8f, 0.78f));
            role = null;
        }

        private static GameObject Soup()
        {
            var r = Root("soup");
            var t = r.transform;
            Bowl(t);
            // The broth is an unlabelled disc centred at 0.048, just below the bowl top at 0.05,
            // with radius 0.076 inside the 0.085 wall.
            Cyl(t, 0, 0.048f, 0, 0.076f, 0.006f, new Color(0.9f, 0.5f, 0.15f));        // broth surface
            Ball(t, 0.02f, 0.052f, 0.01f, 0.012f, 0.006f, 0.012f, Green);
            return r;
        }

        private static GameObject Salad()
        {
            var r = Root("salad");
            var t = r.transform;
            Bowl(t);
            // Fixed seed 5 gives the same leaf layout on every build; keeping the number and order
            // of NextDouble calls keeps that layout. Each leaf takes three draws: angle a in 0 to
            // 6.28, distance d up to 0.05, then a height jitter of up to 0.02 above 0.06.
            var rnd = new System.Random(5);
            for (int i = 0; i < 9; i++)                                                // lettuce leaves
            {
                float a = (float)rnd.NextDouble() * 6.28f, d = (float)rnd.NextDouble() * 0.05f;
                // Leaves where i is divisible by three (0, 3 and 6) use the darker green; the
                // others use Green.
                Ball(t, Mathf.Cos(a) * d, 0.06f + (float)rnd.NextDouble() * 0.02f, Mathf.Sin(a) * d,
                     0.03f, 0.015f, 0.03f, i % 3 == 0 ? new Color(0.2f, 0.5f, 0.15f) : Green);
            }
            Ball(t, 0.03f, 0.075f, -0.02f, 0.018f, 0.018f, 0.018f, Red);              // tomato
            Ball(t, -0.03f, 0.075f, 0.025f, 0.018f, 0.018f, 0.018f, Red);
            Cyl(t, 0, 0.078f, 0.01f, 0.02f, 0.006f, new Color(0.7f, 0.9f, 0.5f));      // dressing
            return r;
        }

        private static GameObject Apple()
        {
            var r = Root("apple");
            var t = r.transform;
            // The body, centred at 0.04 with vertical radius 0.037, tops out at 0.077. The stem,
            // centred at 0.085 with height 0.02, spans 0.075 to 0.095, so its base starts just
            // inside the body.
            Ball(t, 0, 0.040f, 0, 0.040f, 0.037f, 0.040f, new Color(0.78f, 0.1f, 0.08f));
            Cyl(t, 0, 0.085f, 0, 0.004f, 0.02f, Brown);                                // stem
            Box(t, 0.012f, 0.088f, 0, 0.025f, 0.004f, 0.012f, Green);                  // leaf
            return r;
        }

        private static GameObject Cake()
        {
            var r = Root("cake");
            var t = r.transform;
            // Heights run sponge 0.012 to 0.038, frosting 0.038 to 0.050, second sponge 0.045 to
            // 0.071, then icing 0.070 to 0.080. The icing measures 0.092 by 0.122, slightly larger
            // than the 0.09 by 0.12 layers, so it overhangs their sides.
            Plate(t, 0.13f);
            Box(t, 0, 0.025f, 0, 0.09f, 0.026f, 0.12f, new Color(0.88f, 0.72f, 0.45f)); // sponge
            Box(t, 0, 0.044f, 0, 0.09f, 0.012f, 0.12f, White);                          // frosting layer
            Box(t, 0, 0.058f, 0, 0.09f, 0.026f, 0.12f, new Color(0.88f, 0.72f, 0.45f));
            Box(t, 0, 0.075f, 0, 0.092f, 0.010f, 0.122f, new Color(0.95f, 0.5f, 0.6f)); // icing
            Ball(t, 0, 0.088f, -0.03f, 0.014f, 0.014f, 0.014f, Red);                   // cherry
            return r;
        }

        private static GameObject Cookies()
        {
            var r = Root("cookies");
            var t = r.transform;
            Plate(t, 0.10f);
            // Three cookie centres in the horizontal plane; the y of each Vector2 is used as the z
            // coordinate.
            var cc = new[] { new Vector2(-0.035f, -0.02f), new Vector2(0.04f, -0.015f), new Vector2(0, 0.04f) };
            for (int i = 0; i < cc.Length; i++)
            {
                Cyl(t, cc[i].x, 0.017f, cc[i].y, 0.034f, 0.011f, new Color(0.72f, 0.5f, 0.25f));
                // Each cookie gets four chips on a 0.017 ring at angles k times 1.7 rad (0, 1.7,
                // 3.4 and 5.1), an uneven spacing. On the first cookie, k = 1 lands near (-0.037,
                // 0.024, -0.003).
                for (int k = 0; k < 4; k++)
                    Box(t, cc[i].x + Mathf.Cos(k * 1.7f) * 0.017f, 0.024f, cc[i].y + Mathf.Sin(k * 1.7f) * 0.017f,
                        0.007f, 0.004f, 0.007f, new Color(0.2f, 0.1f, 0.05f));         // chips
            }
            return r;
        }

        private static GameObject Fries()
        {
            var r = Root("fries");
            var t = r.transform;
            // The carton and logo are labelled dish, and the fries after them are unlabelled. The
            // logo sits at z -0.0255, half a millimetre outside the carton's front face at -0.025,
            // so it shows on that face.
            role = "dish";
            Box(t, 0, 0.040f, 0, 0.08f, 0.08f, 0.05f, Red);                            // red carton
            Box(t, 0, 0.050f, -0.0255f, 0.04f, 0.03f, 0.004f, Yellow);                 // logo
            role = null;
            // Seed 9 fixes the layout. Each fry uses four draws in order: x offset within ±0.03, z
            // offset within ±0.015, then tilts about X and Z within ±12.5 degrees. C# evaluates
            // the Box call before the rotation on the right-hand side, which sets that order.
            var rnd = new System.Random(9);
            for (int i = 0; i < 14; i++)
                Box(t, (float)(rnd.NextDouble() - 0.5) * 0.06f, 0.10f,
                    (float)(rnd.NextDouble() - 0.5) * 0.03f, 0.009f, 0.075f, 0.009f, Yellow)
                    .transform.localRotation = Quaternion.Euler((float)(rnd.NextDouble() - 0.5) * 25f, 0,
                    (float)(rnd.NextDouble() - 0.5) * 25f);
            return r;
        }

        private static void Handle(Transform t, float x, float y, float h)
        {
            // Builds a C-shaped handle from three boxes labelled dish: a vertical bar of height h
            // centred at (x, y), and two arms at y ± h/2 centred 0.012 closer to the cup. role is
            // saved and restored, so the handle can be added mid-builder without changing the
            // label of later parts.
            var old = role;
            role = "dish";
            Box(t, x, y, 0, 0.010f, h, 0.012f, White);                                // C handle
            Box(t, x - 0.012f, y + h * 0.5f, 0, 0.03f, 0.010f, 0.012f, White);
            Box(t, x - 0.012f, y - h * 0.5f, 0, 0.03f, 0.010f, 0.012f, White);
            role = old;
        }

        private static void GlassFrame(Transform t, float r, float h)
        {
            // Adds only the glass base ring and rim ring, each 0.003 wider than r so they wrap the
            // liquid column. The rim is centred at h - 0.001, which puts its top at about h +
            // 0.0005. role is saved and restored like in Handle.
            var old = role;
            role = "dish";
            Cyl(t, 0, 0.004f, 0, r + 0.003f, 0.008f, GlassPale);                        // glass: base ring
            Cyl(t, 0, h - 0.001f, 0, r + 0.003f, 0.003f, GlassPale);                   // rim
            role = old;
        }

        private static GameObject Water()
        {
            var r = Root("water");
            var t = r.transform;
            // The liquid column spans y 0.008 to 0.110 and is labelled liq. The surf disc centred
            // at 0.108 sits at its top and is narrower, so the column's edge still shows. The
            // glass rings come last and are labelled dish inside GlassFrame.
            role = "liq";
            Cyl(t, 0, 0.0590f, 0, 0.033f, 0.102f, new Color(0.72f, 0.88f, 0.97f));    // water fill
            role = "surf";
            Cyl(t, 0, 0.108f, 0, 0.028f, 0.004f, new Color(0.35f, 0.65f, 0.95f));
            role = null;
            GlassFrame(t, 0.03f, 0.11f);
            return r;
        }

        private static GameObject Coffee()
        {
            var r = Root("coffee");
            var t = r.transform;
            // Here the cup body spanning y 0 to 0.09 is itself the dish part, and only the disc at
            // 0.089 carries surf. Unlike Water and Juice, this model has no liq part.
            role = "dish";
            Cyl(t, 0, 0.045f, 0, 0.040f, 0.09f, White);                               // take-out cup
            role = "surf";
            Cyl(t, 0, 0.089f, 0, 0.035f, 0.004f, new Color(0.15f, 0.08f, 0.04f));     // coffee surface
            role = null;
            Handle(t, 0.05f, 0.048f, 0.05f);
            return r;
        }

        private static GameObject Tea()
        {
            var r = Root("tea");
            var t = r.transform;
            // The saucer and cup are both dish. The cup spans 0.008 to 0.068 on top of the saucer,
            // and the tea disc at 0.067 sits just under its rim. The handle at x 0.056 lies beyond
            // the cup's 0.048 radius.
            role = "dish";
            Cyl(t, 0, 0.004f, 0, 0.08f, 0.008f, White);                                // saucer
            Cyl(t, 0, 0.038f, 0, 0.048f, 0.060f, White);
            role = "surf";
            Cyl(t, 0, 0.067f, 0, 0.043f, 0.004f, new Color(0.75f, 0.45f, 0.12f));     // tea surface
            role = null;
            Handle(t, 0.056f, 0.040f, 0.035f);
            return r;
        }

        private static GameObject Juice()
        {
            var r = Root("juice");
            var t = r.transform;
            // The liquid column spans 0.008 to 0.120 and is labelled liq. The straw, leaning 8
            // degrees about Z, is labelled dish. This model has no surf part.
            role = "liq";
            Cyl(t, 0, 0.0640f, 0, 0.036f, 0.112f, new Color(0.98f, 0.6f, 0.1f));      // juice
            role = "dish";
            Cyl(t, 0.012f, 0.100f, 0, 0.004f, 0.14f, new Color(0.9f, 0.2f, 0.2f)).transform.localRotation = Quaternion.Euler(0, 0, -8); // straw
            role = null;
            GlassFrame(t, 0.033f, 0.12f);
            return r;
        }

        private static GameObject Raktajino()
        {
            var r = Root("raktajino");
            var t = r.transform;
            // Built like Coffee: the dark red mug body is dish and the disc at 0.099 is surf. The
            // handle is added after role is cleared, and Handle labels its own parts as dish.
            role = "dish";
            Cyl(t, 0, 0.050f, 0, 0.042f, 0.100f, new Color(0.5f, 0.1f, 0.1f));        // Klingon mug
            role = "surf";
            Cyl(t, 0, 0.099f, 0, 0.037f, 0.005f, new Color(0.85f, 0.75f, 0.6f));
            role = null;
            Handle(t, 0.052f, 0.052f, 0.055f);
            return r;
        }

        /// <summary>
        /// Runs once, before any static member is first used, and after the static field
        /// initializers. All, the material cache and the palette therefore already exist here. It
        /// only stores factories; no model is built until a build delegate is invoked. The order of
        /// the Add calls is the order callers see in All.
        /// </summary>
        static Replicables()
        {
            All.Add(new Def { id = "padd",      name = "PADD",          category = ReplicaCategory.Padd,      build = BuildPadd });
            All.Add(new Def { id = "pizza",     name = "Pizza",         category = ReplicaCategory.Meal,      build = Pizza });
            All.Add(new Def { id = "burger",    name = "Burger",        category = ReplicaCategory.Meal,      build = Burger });
            All.Add(new Def { id = "sandwich",  name = "Sandwich",      category = ReplicaCategory.Meal,      build = Sandwich });
            All.Add(new Def { id = "pasta",     name = "Pasta",         category = ReplicaCategory.Meal,      build = Pasta });
            All.Add(new Def { id = "soup",      name = "Soup",          category = ReplicaCategory.Meal,      build = Soup });
            All.Add(new Def { id = "salad",     name = "Salad",         category = ReplicaCategory.Meal,      build = Salad });
            All.Add(new Def { id = "apple",     name = "Apple",         category = ReplicaCategory.Snack,     build = Apple });
            All.Add(new Def { id = "cake",      name = "Cake",          category = ReplicaCategory.Snack,     build = Cake });
            All.Add(new Def { id = "cookies",   name = "Cookies",       category = ReplicaCategory.Snack,     build = Cookies });
            All.Add(new Def { id = "fries",     name = "Fries",         category = ReplicaCategory.Meal,      build = Fries });
            All.Add(new Def { id = "water",     name = "Water",         category = ReplicaCategory.ColdDrink, build = Water });
            All.Add(new Def { id = "coffee",    name = "Coffee",        category = ReplicaCategory.HotDrink,  build = Coffee });
            All.Add(new Def { id = "tea",       name = "Earl Grey Tea", category = ReplicaCategory.HotDrink,  build = Tea });
            All.Add(new Def { id = "juice",     name = "Orange Juice",  category = ReplicaCategory.ColdDrink, build = Juice });
            All.Add(new Def { id = "raktajino", name = "Raktajino",     category = ReplicaCategory.HotDrink,  build = Raktajino });
            // MoreDefs only creates lambdas and method-group delegates, so none of the extended
            // builders run during construction.
            All.AddRange(MoreDefs());
        }

        // --------------------------------------------------------------
        // Extended catalog
        // --------------------------------------------------------------

        private static Def D(string id, string name, ReplicaCategory c, Func<GameObject> b)
            => new Def { id = id, name = name, category = c, build = b };

        /// <summary>
        /// Each entry is made with D. Most wrap a call to MugItem, GlassItem, WineItem or
        /// BottleItem in a lambda with fixed arguments; the rest point straight at a builder
        /// method. Each invocation builds a fresh model from those same arguments.
        /// </summary>
        private static List<Def> MoreDefs() => new List<Def>
        {
            // ---------------- hot drinks ----------------
            D("cocoa", "Hot Chocolate", ReplicaCategory.HotDrink,
                () => MugItem("cocoa", new Color(0.75f, 0.18f, 0.12f), new Color(0.32f, 0.16f, 0.09f), White, GMarsh, false, 0.09f, 0.042f, true)),
            D("chamomile", "Chamomile Tea", ReplicaCategory.HotDrink,
                () => MugItem("chamomile", White, new Color(0.9f, 0.78f, 0.38f), Color.clear, GTeabag, true, 0.06f, 0.045f, true)),
            D("mint", "Mint Tea", ReplicaCategory.HotDrink,
                () => GlassItem("mint", new Color(0.72f, 0.82f, 0.42f), 0.085f, 0.033f, GMint, false, false, Color.clear)),
            D("vulcantea", "Vulcan Spice Tea", ReplicaCategory.HotDrink,
                () => MugItem("vulcantea", new Color(0.68f, 0.42f, 0.14f), new Color(0.72f, 0.28f, 0.1f), Color.clear, GCinnamon, true, 0.06f, 0.042f, true)),
            D("cappuccino", "Cappuccino", ReplicaCategory.HotDrink,
                () => MugItem("cappuccino", White, new Color(0.45f, 0.28f, 0.16f), new Color(0.95f, 0.9f, 0.8f), GDust, true, 0.06f, 0.05f, true)),
            D("cider", "Hot Apple Cider", ReplicaCategory.HotDrink,
                () => MugItem("cider", new Color(0.45f, 0.28f, 0.16f), new Color(0.78f, 0.46f, 0.12f), Color.clear, GCinnamon, false, 0.09f, 0.042f, true)),
            D("chai", "Chai", ReplicaCategory.HotDrink,
                () => MugItem("chai", new Color(0.9f, 0.85f, 0.72f), new Color(0.7f, 0.5f, 0.3f), new Color(0.9f, 0.82f, 0.68f), GCinnamon, false, 0.09f, 0.040f, true)),
            D("greentea", "Green Tea", ReplicaCategory.HotDrink,
                () => MugItem("greentea", new Color(0.88f, 0.9f, 0.85f), new Color(0.58f, 0.72f, 0.3f), Color.clear, GNone, false, 0.07f, 0.036f, false)),
            D("espresso", "Espresso", ReplicaCategory.HotDrink,
                () => MugItem("espresso", White, new Color(0.16f, 0.09f, 0.05f), new Color(0.55f, 0.36f, 0.2f), GNone, true, 0.045f, 0.030f, true)),
            D("latte", "Latte", ReplicaCategory.HotDrink,
                () => GlassItem("latte", new Color(0.66f, 0.46f, 0.3f), 0.12f, 0.036f, GNone, false, false, new Color(0.96f, 0.92f, 0.84f))),
            D("mocha", "Mocha", ReplicaCategory.HotDrink,
                () => MugItem("mocha", new Color(0.3f, 0.3f, 0.34f), new Color(0.3f, 0.17f, 0.1f), White, GCream, false, 0.09f, 0.044f, true)),

            // ---------------- cold drinks ----------------
            D("lemonade", "Lemonade", ReplicaCategory.ColdDrink,
                () => GlassItem("lemonade", new Color(0.98f, 0.92f, 0.5f), 0.13f, 0.035f, GLemon, true, true, Color.clear)),
            D("icedtea", "Iced Tea", ReplicaCategory.ColdDrink,
                () => GlassItem("icedtea", new Color(0.62f, 0.34f, 0.1f), 0.13f, 0.035f, GLemon, true, true, Color.clear)),
            D("rootbeer", "Root Beer", ReplicaCategory.ColdDrink,
                () => MugItem("rootbeer", new Color(0.8f, 0.88f, 0.9f), new Color(0.22f, 0.1f, 0.05f), new Color(0.95f, 0.9f, 0.8f), GNone, false, 0.12f, 0.045f, true)),
            D("prune", "Prune Juice", ReplicaCategory.ColdDrink,
                () => GlassItem("prune", new Color(0.25f, 0.08f, 0.18f), 0.10f, 0.034f, GNone, false, false, Color.clear)),
            D("milkshake", "Milkshake", ReplicaCategory.ColdDrink,
                () => GlassItem("milkshake", new Color(0.96f, 0.66f, 0.76f), 0.16f, 0.038f, GCherry, true, false, White)),
            D("cola", "Cola", ReplicaCategory.ColdDrink,
                () => BottleItem("cola", new Color(0.2f, 0.1f, 0.06f), new Color(0.75f, 0.1f, 0.08f), new Color(0.8f, 0.8f, 0.82f), 0.22f, 0.032f, false)),
            D("synthehol", "Synthehol", ReplicaCategory.ColdDrink,
                () => WineItem("synthehol", new Color(0.7f, 0.5f, 0.88f), 1f, GlassPale)),
            D("milk", "Milk", ReplicaCategory.ColdDrink,
                () => GlassItem("milk", new Color(0.97f, 0.97f, 0.95f), 0.11f, 0.034f, GNone, false, false, Color.clear)),
            D("chocmilk", "Chocolate Milk", ReplicaCategory.ColdDrink,
                () => GlassItem("chocmilk", new Color(0.46f, 0.28f, 0.17f), 0.11f, 0.034f, GNone, true, false, Color.clear)),
            D("applejuice", "Apple Juice", ReplicaCategory.ColdDrink,
                () => GlassItem("applejuice", new Color(0.92f, 0.72f, 0.20f), 0.10f, 0.034f, GNone, false, false, Color.clear)),
            D("grapejuice", "Grape Juice", ReplicaCategory.ColdDrink,
                () => GlassItem("grapejuice", new Color(0.40f, 0.12f, 0.46f), 0.10f, 0.034f, GNone, false, false, Color.clear)),
            D("cranberry", "Cranberry Juice", ReplicaCategory.ColdDrink,
                () => GlassItem("cranberry", new Color(0.76f, 0.10f, 0.20f), 0.10f, 0.034f, GNone, false, false, Color.clear)),
            D("tomatojuice", "Tomato Juice", ReplicaCategory.ColdDrink,
                () => GlassItem("tomatojuice", new Color(0.82f, 0.20f, 0.10f), 0.12f, 0.035f, GCelery, false, false, Color.clear)),
            D("coconut", "Coconut Water", ReplicaCategory.ColdDrink, Coconut),
            D("gingerale", "Ginger Ale", ReplicaCategory.ColdDrink,
                () => GlassItem("gingerale", new Color(0.9f, 0.78f, 0.45f), 0.12f, 0.035f, GNone, false, true, Color.clear)),
            D("sparkling", "Sparkling Water", ReplicaCategory.ColdDrink,
                () => BottleItem("sparkling", new Color(0.72f, 0.9f, 0.95f), new Color(0.2f, 0.5f, 0.8f), new Color(0.2f, 0.5f, 0.8f), 0.24f, 0.03f, false)),
            D("icedcoffee", "Iced Coffee", ReplicaCategory.ColdDrink,
                () => GlassItem("icedcoffee", new Color(0.40f, 0.24f, 0.14f), 0.14f, 0.036f, GNone, true, true, Color.clear)),
            D("smoothie", "Smoothie", ReplicaCategory.ColdDrink,
                () => GlassItem("smoothie", new Color(0.50f, 0.76f, 0.30f), 0.16f, 0.038f, GNone, true, false, Color.clear)),
            D("fruitpunch", "Fruit Punch", ReplicaCategory.ColdDrink,
                () => GlassItem("fruitpunch", new Color(0.90f, 0.24f, 0.30f), 0.13f, 0.036f, GOrange, true, true, Color.clear)),
            D("synred", "Synthehol Red Wine", ReplicaCategory.ColdDrink,
                () => WineItem("synred", new Color(0.52f, 0.06f, 0.14f), 1f, GlassPale)),
            D("synwhite", "Synthehol White Wine", ReplicaCategory.ColdDrink,
                () => WineItem("synwhite", new Color(0.96f, 0.9f, 0.5f), 1f, GlassPale)),

            // ---------------- meals ----------------
            D("lasagna", "Lasagna", ReplicaCategory.Meal, Lasagna),
            D("pancakes", "Pancakes with Syrup", ReplicaCategory.Meal, Pancakes),
            D("omelette", "Omelette", ReplicaCategory.Meal, Omelette),
            D("grilledcheese", "Grilled Cheese", ReplicaCategory.Meal, GrilledCheese),
            D("curry", "Chicken Curry with Rice", ReplicaCategory.Meal, Curry),
            D("sushi", "Sushi Plate", ReplicaCategory.Meal, Sushi),
            D("ramen", "Ramen", ReplicaCategory.Meal, Ramen),
            D("macncheese", "Mac and Cheese", ReplicaCategory.Meal, MacAndCheese),
            D("roastchicken", "Roast Chicken Dinner", ReplicaCategory.Meal, RoastChicken),
            D("fishchips", "Fish and Chips", ReplicaCategory.Meal, FishAndChips),
            D("tacos", "Tacos", ReplicaCategory.Meal, Tacos),
            D("padthai", "Pad Thai", ReplicaCategory.Meal, PadThai),
            D("erwtensoep", "Erwtensoep", ReplicaCategory.Meal, Erwtensoep),
            D("stamppot", "Stamppot", ReplicaCategory.Meal, Stamppot),
            D("hagelslag", "Hagelslag Sandwich", ReplicaCategory.Meal, Hagelslag),

            // ---------------- snacks ----------------
            D("fruitbowl", "Fruit Bowl", ReplicaCategory.Snack, FruitBowl),
            D("grapes", "Grapes", ReplicaCategory.Snack, Grapes),
            D("strawberries", "Strawberries", ReplicaCategory.Snack, Strawberries),
            D("banana", "Banana", ReplicaCategory.Snack, Banana),
            D("brownie", "Brownie", ReplicaCategory.Snack, Brownie),
            D("cupcake", "Cupcake", ReplicaCategory.Snack, Cupcake),
            D("donut", "Donut", ReplicaCategory.Snack, Donut),
            D("icecream", "Ice Cream", ReplicaCategory.Snack, IceCream),
            D("popcorn", "Popcorn", ReplicaCategory.Snack, Popcorn),
            D("chips", "Chips", ReplicaCategory.Snack, Chips),
            D("nachos", "Nachos", ReplicaCategory.Snack, Nachos),
            D("cheesecrackers", "Cheese and Crackers", ReplicaCategory.Snack, CheeseCrackers),
            D("pretzel", "Pretzel", ReplicaCategory.Snack, Pretzel),
            D("applepie", "Apple Pie", ReplicaCategory.Snack, ApplePie),
            D("cheesecake", "Cheesecake", ReplicaCategory.Snack, Cheesecake),
            D("stroopwafel", "Stroopwafel", ReplicaCategory.Snack, Stroopwafel),
            D("bitterballen", "Bitterballen with Mustard", ReplicaCategory.Snack, Bitterballen),
            D("poffertjes", "Poffertjes", ReplicaCategory.Snack, Poffertjes),

            // ---------------- alien ----------------
            D("durian", "Durian", ReplicaCategory.Alien, Durian),
            D("gagh", "Gagh", ReplicaCategory.Alien, Gagh),
            D("rokeg", "Rokeg Blood Pie", ReplicaCategory.Alien, Rokeg),
            D("plomeek", "Plomeek Soup", ReplicaCategory.Alien, Plomeek),
            D("hasperat", "Bajoran Hasperat", ReplicaCategory.Alien, Hasperat),
            D("bluenoodles", "Andorian Blue Noodles", ReplicaCategory.Alien, BlueNoodles),
            D("orionstew", "Orion Spiced Stew", ReplicaCategory.Alien, OrionStew),
            D("gornomelette", "Gorn-Egg Omelette", ReplicaCategory.Alien, GornOmelette),
            D("betachoc", "Betazoid Chocolate", ReplicaCategory.Alien, BetazoidChocolate),
            D("leola", "Talaxian Leola Root Stew", ReplicaCategory.Alien, LeolaStew),
            D("denofish", "Denobulan Fish with Jam", ReplicaCategory.Alien, DenobulanFish),
            D("tribblefluff", "Tribble-Fluff Cotton Candy", ReplicaCategory.Alien, TribbleFluff),
            D("slugocola", "Ferengi Slug-o-Cola", ReplicaCategory.Alien, SlugOCola),
            D("bloodwine", "Bloodwine (synthehol)", ReplicaCategory.Alien,
                () => WineItem("bloodwine", new Color(0.42f, 0.02f, 0.05f), 1.15f, new Color(0.82f, 0.66f, 0.25f))),
            D("andorianale", "Andorian Ale (synthehol)", ReplicaCategory.Alien,
                () => GlassItem("andorianale", new Color(0.35f, 0.62f, 0.96f), 0.15f, 0.037f, GNone, false, false, new Color(0.9f, 0.95f, 1f))),
            D("kanar", "Kanar (synthehol)", ReplicaCategory.Alien,
                () => WineItem("kanar", new Color(0.88f, 0.5f, 0.14f), 0.8f, GlassPale)),
        };

        // --------------------------------------------------------------
        // Parametric builders for the extended catalog
        // --------------------------------------------------------------

        private static Color C(float r, float g, float b) => new Color(r, g, b);

        /// <summary>
        /// Draws a box with a square cross-section of side thick from a to b. The box is centred at
        /// the midpoint, its z scale is the distance, and LookRotation turns its local z along b -
        /// a. Segments shorter than 0.0001 (squared length under 1e-8) are skipped, since
        /// LookRotation needs a non-zero direction. Within about 11 degrees of vertical (|y| &gt;
        /// 0.98), forward replaces up as the up hint, because an up hint parallel to the direction
        /// leaves the roll undefined.
        /// </summary>
        private static void Rod(Transform p, Vector3 a, Vector3 b, float thick, Color c)
        {
            var d = b - a;
            if (d.sqrMagnitude < 1e-8f) return;
            Part(PrimitiveType.Cube, p, (a + b) * 0.5f, new Vector3(thick, thick, d.magnitude), c).transform.localRotation
                = Quaternion.LookRotation(d.normalized, Mathf.Abs(d.normalized.y) > 0.98f ? Vector3.forward : Vector3.up);
        }
        /// <summary>
        /// Replaces the part's local rotation with the given Euler angles rather than adding to it.
        /// It returns the same object, so it can wrap a Cyl, Ball or Box call inline.
        /// </summary>
        private static GameObject Tilted(GameObject g, float x, float y, float z)
        {
            g.transform.localRotation = Quaternion.Euler(x, y, z);
            return g;
        }
        /// <summary>
        /// Scatters n thin boxes over a disc of radius rad centred at (cx, cz), at heights cy to cy
        /// + 0.02. Lengths are len times 0.6 to 1.1, with random yaw and up to ±12.5 degrees of
        /// pitch and roll. The square root of a uniform draw spreads points evenly over the disc's
        /// area instead of bunching them at the centre. The seed fixes the layout, and each strand
        /// uses seven draws in a fixed order.
        /// </summary>
        private static void Strands(Transform t, int seed, int n, float cx, float cy, float cz, float rad, float len, float th, Color c)
        {
            var rnd = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                float a = (float)rnd.NextDouble() * 6.283f, d = Mathf.Sqrt((float)rnd.NextDouble()) * rad;
                var p = new Vector3(cx + Mathf.Cos(a) * d, cy + (float)rnd.NextDouble() * 0.02f, cz + Mathf.Sin(a) * d);
                Part(PrimitiveType.Cube, t, p, new Vector3(th, th, len * (0.6f + 0.5f * (float)rnd.NextDouble())), c)
                    .transform.localRotation = Quaternion.Euler(((float)rnd.NextDouble() - 0.5f) * 25f, (float)rnd.NextDouble() * 360f, ((float)rnd.NextDouble() - 0.5f) * 25f);
            }
        }
        /// <summary>
        /// Uses the same disc scatter as Strands, but for small pieces: heights run from cy to cy +
        /// 0.006 and sizes are scaled by 0.7 to 1.3. Round pieces are spheres of diameter v; the
        /// rest are flat cubes of 1.6v by 0.5v by 0.6v with a random yaw, so size 0.012 at factor 1
        /// gives 0.0192 by 0.006 by 0.0072. Only cubes take the extra yaw draw, so flipping round
        /// shifts every later piece for a given seed.
        /// </summary>
        private static void Bits(Transform t, int seed, int n, float cx, float cy, float cz, float rad, float size, Color c, bool round)
        {
            var rnd = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                float a = (float)rnd.NextDouble() * 6.283f, d = Mathf.Sqrt((float)rnd.NextDouble()) * rad;
                var p = new Vector3(cx + Mathf.Cos(a) * d, cy + (float)rnd.NextDouble() * 0.006f, cz + Mathf.Sin(a) * d);
                float v = size * (0.7f + 0.6f * (float)rnd.NextDouble());
                var g = Part(round ? PrimitiveType.Sphere : PrimitiveType.Cube, t, p,
                    round ? new Vector3(v, v, v) : new Vector3(v * 1.6f, v * 0.5f, v * 0.6f), c);
                if (!round) g.transform.localRotation = Quaternion.Euler(0, (float)rnd.NextDouble() * 360f, 0);
            }
        }
        /// <summary>
        /// Returns the i-th of n roughly evenly spread unit directions, a Fibonacci lattice. y =
        /// cos(ph) = 1 - 2u steps evenly from near 1 down to near -1 as i runs from 0 to n - 1,
        /// while the angle around Y advances π(1 + √5) rad per point. For i = 0 and n = 60, u is
        /// about 0.0083, giving about (0.18, 0.98, 0), near the top.
        /// </summary>
        private static Vector3 Sphere(int i, int n)
        {
            float u = (i + 0.5f) / n, ph = Mathf.Acos(1f - 2f * u), th = Mathf.PI * (1f + Mathf.Sqrt(5f)) * i;
            return new Vector3(Mathf.Cos(th) * Mathf.Sin(ph), Mathf.Cos(ph), Mathf.Sin(th) * Mathf.Sin(ph));
        }

        // --------------------------------------------------------------
        // Container items (tray-top center)
        // --------------------------------------------------------------

        private static GameObject BowlItem(string id, Color bowl, float r, float h, Color content, Action<Transform> extra)
        {
            // Bowl for the extended catalog. A foot of radius 0.55r spans y 0 to 0.016, and a wall
            // of radius r spans 0.012 to h + 0.012; both are labelled dish. The content disc,
            // radius 0.92r from h + 0.002 to h + 0.014, is unlabelled, and extra also runs with
            // role null. For ramen, r = 0.11 and h = 0.075 put the wall top at 0.087 and the broth
            // at 0.077 to 0.089.
            var go = Root(id);
            var t = go.transform;
            role = "dish";
            Cyl(t, 0, 0.008f, 0, r * 0.55f, 0.016f, bowl);                             // foot
            Cyl(t, 0, h * 0.5f + 0.012f, 0, r, h, bowl);                               // wall
            role = null;
            Cyl(t, 0, h + 0.008f, 0, r * 0.92f, 0.012f, content);                      // content surface
            // extra may be null; the ?. operator then skips it, leaving a bowl with only its
            // content surface.
            extra?.Invoke(t);
            return go;
        }

        private static GameObject PlateItem(string id, float radius, Action<Transform> food)
        {
            // A plate plus whatever the food callback adds. Plate leaves role null, so food parts
            // are unlabelled unless the callback sets role. A null callback gives a bare plate.
            var go = Root(id);
            var t = go.transform;
            Plate(t, radius);
            food?.Invoke(t);
            return go;
        }

        private static GameObject TrayItem(string id, Color tray, float w, float d, Action<Transform> food)
        {
            // A flat base spans y 0 to 0.016, with two low walls running along x at z = ±(d/2 -
            // 0.005), so each 0.01-thick wall sits flush with a base edge. There are no walls at
            // the x ends. For sushi, d = 0.15 puts the walls at z = ±0.07. Base and walls are
            // dish, and food parts are unlabelled.
            var go = Root(id);
            var t = go.transform;
            role = "dish";
            Box(t, 0, 0.008f, 0, w, 0.016f, d, tray);                                  // tray / carton base
            Box(t, 0, 0.020f, d * 0.5f - 0.005f, w, 0.012f, 0.010f, tray);            // front wall
            Box(t, 0, 0.020f, -d * 0.5f + 0.005f, w, 0.012f, 0.010f, tray);           // back wall
            role = null;
            food?.Invoke(t);
            return go;
        }

        /// <summary>
        /// Adds the decoration for kind around a container top at height topY with radius r; kinds
        /// without a case add nothing. Its parts take whatever role is current. MugItem and
        /// GlassItem clear role before calling it, so garnishes end up unlabelled.
        /// </summary>
        private static void Garnish(Transform t, int kind, float topY, float r)
        {
            switch (kind)
            {
                // The cinnamon stick is a thin cylinder 0.13 tall, leaning 14 degrees. It is
                // centred 0.3r off the axis and 0.02 above the top, so it sticks out of the drink.
                case GCinnamon: Tilted(Cyl(t, r * 0.30f, topY + 0.02f, 0, 0.006f, 0.13f, C(0.55f, 0.30f, 0.12f)), 0, 0, -14); break; // cinnamon
                case GMint: for (int i = 0; i < 3; i++)                                                                          // mint
                        Ball(t, Mathf.Cos(i * 2.1f) * r * 0.35f, topY + 0.006f, Mathf.Sin(i * 2.1f) * r * 0.35f, 0.020f, 0.005f, 0.012f, Leaf);
                        break;
                // A flat disc turned 90 degrees about Z stands on edge like a wheel. It is centred
                // at x 0.92r and 0.012 below the top, so it straddles the rim. For lemonade (r
                // 0.035, top 0.13) it sits at x 0.0322, y 0.118.
                case GLemon: Tilted(Cyl(t, r * 0.92f, topY - 0.012f, 0, 0.028f, 0.006f, Lemon), 0, 0, 90); break;                 // lemon slice
                case GOrange: Tilted(Cyl(t, r * 0.92f, topY - 0.012f, 0, 0.028f, 0.006f, C(0.97f, 0.6f, 0.15f)), 0, 0, 90); break;
                // Four marshmallow cubes sit at angles i times 1.7 rad on a ring of 0.45r. For
                // cocoa, r = 0.042 makes that ring about 0.019 from the centre.
                case GMarsh: for (int i = 0; i < 4; i++)                                                                          // marshmallows
                        Box(t, Mathf.Cos(i * 1.7f) * r * 0.45f, topY + 0.008f, Mathf.Sin(i * 1.7f) * r * 0.45f, 0.016f, 0.014f, 0.016f, White);
                        break;
                // Two stacked flattened spheres: a wide ring of 0.72r just above the top, then a
                // narrower 0.40r mound 0.018 higher.
                case GCream: Ball(t, 0, topY + 0.012f, 0, r * 0.72f, 0.020f, r * 0.72f, White);                           // cream ring
                        Ball(t, 0, topY + 0.030f, 0, r * 0.40f, 0.016f, r * 0.40f, White);
                        break;
                // A flat string lies across the top, and a red tag hangs just outside the wall at
                // r + 0.012, below the rim.
                case GTeabag: Box(t, r * 0.2f, topY + 0.004f, 0, 0.070f, 0.002f, 0.003f, White);                           // tea string
                        Box(t, r + 0.012f, topY - 0.012f, 0, 0.014f, 0.022f, 0.002f, C(0.85f, 0.3f, 0.25f));           // tag
                        break;
                case GApple: Box(t, r * 0.9f, topY - 0.004f, 0, 0.030f, 0.012f, 0.020f, C(0.85f, 0.15f, 0.12f));          // apple slice
                        break;
                // The cherry floats 0.03 above the top, with a thin stem pick centred above it.
                case GCherry: Ball(t, 0, topY + 0.030f, 0, 0.013f, 0.013f, 0.013f, Red);
                        Cyl(t, 0.004f, topY + 0.052f, 0, 0.0015f, 0.03f, Green);                                      // cherry + stem pick
                        break;
                case GCelery: Tilted(Cyl(t, r * 0.4f, topY + 0.04f, 0, 0.008f, 0.14f, C(0.5f, 0.75f, 0.3f)), 0, 0, -9);   // celery stick
                        break;
                // A thin disc of radius 0.55r sits 0.001 above the top, over the foam or liquid
                // surface.
                case GDust: Cyl(t, 0, topY + 0.001f, 0, r * 0.55f, 0.002f, C(0.25f, 0.13f, 0.08f));                     // cocoa dust
                        break;
            }
        }

        // shared element builders (roles: liq body, surf top, dish frame)

        private static GameObject MugItem(string id, Color mug, Color liquid, Color foam, int garnish, bool saucer, float h, float r, bool handle)
        {
            var go = Root(id);
            var t = go.transform;
            // y0 is the height the mug stands on: 0 without a saucer, 0.010 with one. The saucer
            // is a dish disc of radius 1.9r spanning y 0 to 0.010.
            float y0 = 0;
            role = "dish";
            if (saucer)
            {
                Cyl(t, 0, 0.005f, 0, r * 1.9f, 0.010f, White);
                y0 = 0.010f;
            }
            // The mug body spans y0 to y0 + h. The surf disc of radius 0.88r is centred 0.002
            // below the rim.
            Cyl(t, 0, y0 + h * 0.5f, 0, r, h, mug);
            role = "surf";
            Cyl(t, 0, y0 + h - 0.002f, 0, r * 0.88f, 0.005f, liquid);
            // Foam is drawn only when foam.a > 0.5. Callers pass Color.clear, whose alpha is 0,
            // for no foam, while new Color(r, g, b) has alpha 1. The foam ball is centred at rim
            // height and also carries surf.
            if (foam.a > 0.5f) Ball(t, 0, y0 + h, 0, r * 0.84f, 0.012f, r * 0.84f, foam);
            role = null;
            // Handle and garnish come after role is cleared. For cocoa (h 0.09, r 0.042, no
            // saucer), the handle bar is at x 0.054, centred at 0.045 with height 0.0495, and the
            // garnish top is 0.09.
            if (handle) Handle(t, r + 0.012f, y0 + h * 0.5f, h * 0.55f);
            Garnish(t, garnish, y0 + h, r);
            return go;
        }

        private static GameObject GlassItem(string id, Color liquid, float h, float r, int garnish, bool straw, bool ice, Color foam)
        {
            var go = Root(id);
            var t = go.transform;
            role = "dish";
            Cyl(t, 0, 0.006f, 0, r + 0.003f, 0.012f, GlassPale);                       // foot ring
            role = "liq";
            // The liquid fills 90 percent of the height above the 0.012 foot: fill = (h - 0.012) *
            // 0.9, so the column spans 0.012 to sy = 0.012 + fill. For lemonade, h = 0.13 gives
            // fill 0.1062 and sy 0.1182, leaving 0.0118 of empty glass below the rim.
            float fill = (h - 0.012f) * 0.9f;
            Cyl(t, 0, 0.012f + fill * 0.5f, 0, r, fill, liquid);                       // liquid surface Y = fill end
            float sy = 0.012f + fill;
            role = "surf";
            // The top is either a foam layer 0.016 thick resting on the liquid, or, when foam.a is
            // 0.5 or less, a thin disc tinted 30 percent toward White. Both are labelled surf.
            if (foam.a > 0.5f) Cyl(t, 0, sy + 0.008f, 0, r * 0.98f, 0.016f, foam);     // foam
            else Cyl(t, 0, sy + 0.001f, 0, r * 0.97f, 0.003f, Color.Lerp(liquid, White, 0.3f));
            role = "dish";
            // The rim ring is centred at h - 0.001 and is 0.003 wider than the liquid, matching
            // the foot ring.
            Cyl(t, 0, h - 0.001f, 0, r + 0.003f, 0.003f, GlassPale);                   // rim ring
            role = null;
            // Three ice cubes sit on a 0.45r ring at angles i times 2.3 rad, centred 0.004 above
            // the surface. Their tilts grow with i, so cube 0 gets only 8 degrees about Z.
            if (ice)
                for (int i = 0; i < 3; i++)                                                                     // ice cubes near surface
                    Tilted(Box(t, Mathf.Cos(i * 2.3f) * r * 0.45f, sy + 0.004f, Mathf.Sin(i * 2.3f) * r * 0.45f,
                        0.022f, 0.020f, 0.022f, C(0.9f, 0.96f, 1f)), 12 * i, 20 * i, 8);
            // The straw leans 9 degrees about Z from x 0.35r, with length 1.1h centred at 0.62h,
            // so it rises above the rim. It is labelled dish, and role is cleared again before
            // Garnish, which takes h as the top.
            if (straw)
            {
                role = "dish";
                Tilted(Cyl(t, r * 0.35f, h * 0.62f, 0, 0.0045f, h * 1.1f, C(0.92f, 0.25f, 0.25f)), 0, 0, -9);
                role = null;
            }
            Garnish(t, garnish, h, r);
            return go;
        }

        private static GameObject WineItem(string id, Color liquid, float s, Color stem)
        {
            var go = Root(id);
            var t = go.transform;
            role = "dish";
            // Every dimension is multiplied by s: 1 gives the base size, and 1.15 or 0.8 scale the
            // whole glass. For s = 1.15 the rim centre moves from 0.152 to 0.1748. The stem colour
            // tints the base and stem, while the rim always uses GlassPale.
            Cyl(t, 0, 0.004f * s, 0, 0.040f * s, 0.008f * s, stem);                    // base
            Cyl(t, 0, 0.050f * s, 0, 0.0045f * s, 0.090f * s, stem);                   // stem
            role = "liq";
            // The bowl is a single liquid-coloured ellipsoid centred at 0.12s and labelled liq.
            // There is no separate glass bowl and no surf part.
            Ball(t, 0, 0.120f * s, 0, 0.038f * s, 0.048f * s, 0.038f * s, liquid);     // bowl
            role = "dish";
            Cyl(t, 0, 0.152f * s, 0, 0.030f * s, 0.003f * s, GlassPale);               // rim
            role = null;
            return go;
        }

        private static GameObject BottleItem(string id, Color body, Color label, Color cap, float h, float r, bool can)
        {
            var go = Root(id);
            var t = go.transform;
            // The can branch returns before any role is set, so all three can parts keep the null
            // role left by Root.
            if (can)
            {
                Cyl(t, 0, h * 0.5f, 0, r, h, body);                                    // can body
                Cyl(t, 0, h * 0.5f, 0, r * 1.02f, h * 0.45f, label);                   // label band
                Cyl(t, 0, h + 0.002f, 0, r * 0.85f, 0.004f, Silver);                   // lid
                return go;
            }
            // The lower 66 percent of the bottle is the liq body, spanning y 0 to 0.66h; shoulder,
            // neck and cap are dish. For cola, h = 0.22 puts the neck centre at about 0.183 and
            // the cap centre at about 0.217.
            role = "liq";
            Cyl(t, 0, h * 0.33f, 0, r, h * 0.66f, body);                               // body
            role = "dish";
            Ball(t, 0, h * 0.68f, 0, r, h * 0.07f, r, body);                           // round shoulder
            Cyl(t, 0, h * 0.83f, 0, r * 0.38f, h * 0.28f, body);                       // narrow neck
            Cyl(t, 0, h * 0.985f, 0, r * 0.44f, h * 0.045f, cap);                      // cap
            // The label has radius 1.02r, so it sits just outside the body, and covers 0.18h to
            // 0.48h.
            Cyl(t, 0, h * 0.33f, 0, r * 1.02f, h * 0.30f, label);                      // label
            role = null;
            return go;
        }

        private static GameObject Coconut()
        {
            var go = Root("coconut");
            var t = go.transform;
            // The shell sphere has radius 0.075 and is centred at 0.075, so it rests on y = 0 and
            // tops out at 0.150. The water disc at 0.148 sits in its top and is the surf part; the
            // straw is dish.
            role = "dish";
            Ball(t, 0, 0.075f, 0, 0.075f, 0.075f, 0.075f, C(0.42f, 0.28f, 0.15f));    // shell
            role = "surf";
            Cyl(t, 0, 0.148f, 0, 0.035f, 0.004f, C(0.95f, 0.93f, 0.85f));             // water
            role = "dish";
            Tilted(Cyl(t, 0.012f, 0.19f, 0, 0.005f, 0.17f, C(0.35f, 0.7f, 0.4f)), 0, 0, -10); // straw
            role = null;
            return go;
        }

        // --------------------------------------------------------------
        // Meals on the tray
        // --------------------------------------------------------------

        private static GameObject Lasagna()
        {
            var go = Root("lasagna");
            var t = go.transform;
            // The baking dish is one box spanning y 0 to 0.06, with cheese from 0.053 to 0.063 on
            // top. Bits with seed 3 then scatters 14 cube meat pieces over it.
            Box(t, 0, 0.030f, 0, 0.22f, 0.06f, 0.15f, C(0.78f, 0.74f, 0.7f));         // baking dish with layers
            Box(t, 0, 0.058f, 0, 0.20f, 0.010f, 0.13f, Cheese);                       // melted cheese
            Bits(t, 3, 14, 0, 0.065f, 0, 0.07f, 0.020f, C(0.62f, 0.35f, 0.12f), false); // meat chunks
            Color[] band = { C(0.9f, 0.8f, 0.5f), Red, C(0.97f, 0.95f, 0.85f), C(0.9f, 0.8f, 0.5f), Red, C(0.97f, 0.95f, 0.85f) };
            // Six coloured strips, 0.008 apart from y 0.012, sit at z -0.0755, just outside the
            // dish's back face at -0.075, so the layers show on that side.
            for (int i = 0; i < band.Length; i++)                                      // layer end-caps
                Box(t, 0, 0.012f + i * 0.008f, -0.0755f, 0.2f, 0.007f, 0.003f, band[i]);
            Box(t, 0.15f, 0.045f, 0, 0.04f, 0.010f, 0.1f, C(0.6f, 0.6f, 0.62f));       // serving spatula
            return go;
        }

        private static GameObject Pancakes()
        {
            return PlateItem("pancakes", 0.16f, t =>
            {
                // Five pancakes sit 0.015 apart starting at 0.020. They are nudged 0.002 in x for
                // odd i and 0.002 times i mod 3 in z, so the stack looks uneven. The top one (i =
                // 4) reaches 0.087, under the syrup disc at 0.096 to 0.100.
                for (int i = 0; i < 5; i++)
                    Cyl(t, 0.002f * (i % 2), 0.020f + i * 0.015f, 0.002f * (i % 3), 0.090f, 0.014f, Crust);
                Cyl(t, 0, 0.098f, 0, 0.070f, 0.004f, C(0.65f, 0.3f, 0.06f));          // syrup pool
                Box(t, 0, 0.106f, 0, 0.030f, 0.014f, 0.030f, C(1f, 0.95f, 0.6f));     // butter pat
                Ball(t, 0.11f, 0.020f, 0.03f, 0.018f, 0.016f, 0.018f, Red);           // berries
                Ball(t, 0.11f, 0.020f, -0.02f, 0.018f, 0.016f, 0.018f, Red);
            });
        }

        private static GameObject Omelette()
        {
            return PlateItem("omelette", 0.16f, t =>
            {
                Ball(t, 0, 0.022f, 0, 0.115f, 0.026f, 0.075f, C(0.97f, 0.82f, 0.3f));  // folded egg
                Box(t, 0, 0.040f, 0, 0.20f, 0.004f, 0.006f, C(0.85f, 0.65f, 0.15f));   // fold line
                // Seed 5 scatters 16 herb flakes over a 0.08 disc, starting just below the egg top
                // at 0.048.
                Bits(t, 5, 16, 0, 0.045f, 0, 0.08f, 0.012f, Leaf, false);              // herbs
                Cyl(t, 0.09f, 0.017f, -0.08f, 0.025f, 0.008f, Red);                    // tomato slices
                Cyl(t, 0.115f, 0.017f, -0.06f, 0.025f, 0.008f, Red);
            });
        }

        private static GameObject GrilledCheese()
        {
            return PlateItem("grilledcheese", 0.15f, t =>
            {
                // Two halves for i = -1 and 1. Each is an empty Half child at x = 0.045i, turned
                // 12i degrees about Y, so the left half sits at -0.045 turned -12 degrees. Its
                // bread, cheese and bread boxes are placed in that child's space.
                for (int i = -1; i <= 1; i += 2)
                {
                    var g = new GameObject("Half");
                    g.transform.SetParent(t, false);
                    g.transform.localPosition = new Vector3(i * 0.045f, 0.02f, 0);
                    g.transform.localRotation = Quaternion.Euler(0, i * 12f, 0);
                    Box(g.transform, 0, 0, 0, 0.085f, 0.014f, 0.10f, C(0.8f, 0.55f, 0.22f));
                    Box(g.transform, 0, 0.014f, 0, 0.080f, 0.012f, 0.095f, Cheese);
                    Box(g.transform, 0, 0.028f, 0, 0.085f, 0.014f, 0.10f, C(0.8f, 0.55f, 0.22f));
                }
            });
        }

        private static GameObject Curry()
        {
            return PlateItem("curry", 0.17f, t =>
            {
                Ball(t, -0.05f, 0.030f, 0, 0.070f, 0.040f, 0.075f, Rice);              // rice mound
                Ball(t, 0.06f, 0.024f, 0, 0.070f, 0.030f, 0.070f, C(0.92f, 0.52f, 0.14f)); // curry
                // Four chicken cubes: x alternates between 0.04 and 0.06, and z steps 0.02 from
                // -0.03, over the curry mound.
                for (int i = 0; i < 4; i++)                                            // chicken bits
                    Box(t, 0.04f + 0.02f * (i % 2), 0.048f, -0.03f + 0.02f * i, 0.025f, 0.020f, 0.020f, C(0.85f, 0.65f, 0.4f));
                Bits(t, 9, 8, 0.06f, 0.050f, 0, 0.05f, 0.010f, Leaf, false);          // cilantro
            });
        }

        private static GameObject Sushi()
        {
            return TrayItem("sushi", C(0.35f, 0.2f, 0.1f), 0.34f, 0.15f, t =>
            {
                Color[] topping = { C(0.98f, 0.55f, 0.35f), C(0.8f, 0.15f, 0.2f), C(0.96f, 0.9f, 0.85f),
                                    C(0.98f, 0.55f, 0.35f), C(0.8f, 0.15f, 0.2f), C(0.96f, 0.9f, 0.85f) };
                // Six nigiri pieces sit 0.045 apart, from x -0.14 to 0.085, in the row at z 0.03.
                // Each is a rice block with a topping taken from the repeating three-colour array.
                for (int i = 0; i < topping.Length; i++)
                {
                    float x = -0.14f + i * 0.045f;
                    Box(t, x, 0.032f, 0.030f, 0.036f, 0.020f, 0.022f, Rice);           // rice blocks
                    Box(t, x, 0.047f, 0.030f, 0.042f, 0.009f, 0.026f, topping[i]);     // topping
                }
                // Four maki rolls sit 0.045 apart, from x -0.10 to 0.035, in the row at z -0.04.
                // Each is a nori cylinder with rice and salmon discs on top.
                for (int i = 0; i < 4; i++)                                            // maki
                {
                    float x = -0.10f + i * 0.045f;
                    Cyl(t, x, 0.036f, -0.040f, 0.020f, 0.024f, Dark);                  // nori
                    Cyl(t, x, 0.049f, -0.040f, 0.015f, 0.004f, Rice);                  // rice
                    Cyl(t, x, 0.0515f, -0.040f, 0.005f, 0.003f, C(0.98f, 0.5f, 0.3f)); // salmon
                }
                Ball(t, 0.14f, 0.030f, 0.030f, 0.012f, 0.010f, 0.012f, C(0.5f, 0.7f, 0.25f)); // wasabi
                Ball(t, 0.14f, 0.030f, -0.020f, 0.016f, 0.008f, 0.016f, C(0.98f, 0.7f, 0.7f));// ginger
                Cyl(t, 0.14f, 0.030f, -0.055f, 0.018f, 0.014f, Dark);                  // soy dish
            });
        }

        private static GameObject Ramen()
        {
            return BowlItem("ramen", C(0.55f, 0.1f, 0.08f), 0.110f, 0.075f, C(0.8f, 0.55f, 0.25f), t =>
            {
                // Seed 12 scatters 26 noodles over a 0.08 disc at heights 0.085 to 0.105, above
                // the broth surface.
                Strands(t, 12, 26, 0, 0.085f, 0, 0.080f, 0.090f, 0.008f, C(0.97f, 0.88f, 0.55f)); // noodles
                Ball(t, -0.03f, 0.090f, 0.03f, 0.024f, 0.012f, 0.030f, White);         // egg half
                Ball(t, -0.03f, 0.096f, 0.03f, 0.011f, 0.008f, 0.014f, C(1f, 0.75f, 0.15f)); // yolk
                Box(t, 0.05f, 0.100f, 0, 0.012f, 0.050f, 0.060f, C(0.1f, 0.2f, 0.12f)); // nori sheet
                Cyl(t, 0.02f, 0.092f, -0.045f, 0.02f, 0.006f, White);                  // narutomaki slice
                Bits(t, 4, 14, 0, 0.093f, 0, 0.080f, 0.010f, Leaf, false);             // scallions
                // Two chopsticks run as rods from about (0.12, 0.09) to (-0.10, 0.13), rising
                // across the bowl. The second is shifted slightly along x and z.
                Rod(t, new Vector3(0.12f, 0.09f, -0.07f), new Vector3(-0.1f, 0.13f, 0.07f), 0.006f, C(0.65f, 0.45f, 0.25f));
                Rod(t, new Vector3(0.13f, 0.09f, -0.055f), new Vector3(-0.09f, 0.13f, 0.085f), 0.006f, C(0.65f, 0.45f, 0.25f));
            });
        }

        private static GameObject MacAndCheese()
        {
            return BowlItem("macncheese", White, 0.090f, 0.06f, Cheese, t =>
            {
                Ball(t, 0, 0.080f, 0, 0.075f, 0.030f, 0.075f, C(0.97f, 0.7f, 0.2f));   // cheese sauce
                // Twelve macaroni cylinders sit on a 0.05 ring at angles i times 2.4 rad. Each is
                // 0.002 higher than the last, tilted 70 degrees, with a yaw of i times 40 degrees.
                for (int i = 0; i < 12; i++)                                            // macaroni elbows
                    Tilted(Cyl(t, Mathf.Cos(i * 2.4f) * 0.050f, 0.100f + 0.002f * i, Mathf.Sin(i * 2.4f) * 0.050f,
                        0.011f, 0.030f, C(0.98f, 0.8f, 0.3f)), 70, i * 40, 0);
                Bits(t, 6, 10, 0, 0.105f, 0, 0.05f, 0.008f, C(0.5f, 0.3f, 0.12f), false);
            });
        }

        private static GameObject RoastChicken()
        {
            return PlateItem("roastchicken", 0.19f, t =>
            {
                Ball(t, -0.05f, 0.05f, 0, 0.075f, 0.050f, 0.060f, C(0.75f, 0.45f, 0.18f)); // thigh
                // Tilted 78 degrees about Z, the drumstick cylinder lies almost flat along x. The
                // bone nub sphere is placed at x 0.105, at its outer end.
                Tilted(Cyl(t, 0.055f, 0.045f, 0, 0.016f, 0.100f, C(0.72f, 0.42f, 0.16f)), 0, 0, 78); // drumstick
                Ball(t, 0.105f, 0.04f, 0, 0.014f, 0.014f, 0.014f, C(0.95f, 0.92f, 0.85f)); // bone nub
                for (int i = 0; i < 3; i++)                                             // potatoes
                    Ball(t, 0f + 0.040f * i, 0.025f, 0.09f - 0.01f * i, 0.025f, 0.02f, 0.025f, C(0.95f, 0.8f, 0.4f));
                // Four bean rods run along x from -0.1 to -0.02, spaced 0.008 apart in z.
                for (int i = 0; i < 4; i++)                                             // green beans
                    Rod(t, new Vector3(-0.1f, 0.016f, -0.1f + i * 0.008f), new Vector3(-0.02f, 0.016f, -0.1f + i * 0.008f), 0.008f, Leaf);
                Cyl(t, -0.02f, 0.014f, -0.07f, 0.03f, 0.004f, Meat);                    // gravy splash
            });
        }

        private static GameObject FishAndChips()
        {
            return TrayItem("fishchips", C(0.88f, 0.87f, 0.8f), 0.26f, 0.17f, t =>
            {
                Ball(t, -0.05f, 0.040f, 0, 0.090f, 0.025f, 0.04f, C(0.9f, 0.62f, 0.25f)); // fillet portion
                Box(t, 0.08f, 0.027f, 0.03f, 0.04f, 0.012f, 0.04f, Lemon);             // lemon wedge
                // Seed 8. Each chip uses four draws: x 0.04 to 0.11, y 0.03 to 0.05, z -0.06 to
                // 0.04, then a yaw of ±20 degrees. The chips are long along z, so the yaw fans
                // them out.
                var rnd = new System.Random(8);
                for (int i = 0; i < 16; i++)                                            // chips
                    Tilted(Box(t, 0.04f + (float)rnd.NextDouble() * 0.07f, 0.03f + (float)rnd.NextDouble() * 0.02f,
                        -0.06f + (float)rnd.NextDouble() * 0.1f, 0.012f, 0.012f, 0.07f, C(0.97f, 0.8f, 0.35f)),
                        0, (float)rnd.NextDouble() * 40 - 20, 0);
                Cyl(t, 0.10f, 0.03f, -0.06f, 0.02f, 0.022f, White);                    // tartar sauce cup
            });
        }

        private static GameObject Tacos()
        {
            return PlateItem("tacos", 0.19f, t =>
            {
                for (int i = 0; i < 3; i++)
                {
                    // y here is passed as the z coordinate of each taco: -0.08, 0 and 0.08. Turned
                    // 90 degrees about Z, the shell cylinder lies along x. Seeds 20 + i and 30 + i
                    // give each taco its own tomato and cheese scatter.
                    float y = -0.08f + i * 0.08f;
                    Tilted(Cyl(t, 0, 0.040f, y, 0.032f, 0.11f, C(0.9f, 0.75f, 0.38f)), 0, 0, 90); // shell
                    Box(t, 0, 0.062f, y, 0.10f, 0.018f, 0.035f, Meat);                 // beef
                    Box(t, 0, 0.074f, y, 0.10f, 0.012f, 0.05f, C(0.45f, 0.75f, 0.25f)); // lettuce
                    Bits(t, 20 + i, 5, 0, 0.083f, y, 0.03f, 0.014f, Red, false);       // tomato
                    Bits(t, 30 + i, 4, 0, 0.083f, y, 0.03f, 0.012f, Cheese, false);    // cheese
                }
            });
        }

        private static GameObject PadThai()
        {
            return PlateItem("padthai", 0.17f, t =>
            {
                Ball(t, 0, 0.035f, 0, 0.090f, 0.045f, 0.090f, C(0.9f, 0.62f, 0.32f));  // noodles
                Strands(t, 15, 24, 0, 0.060f, 0, 0.070f, 0.080f, 0.008f, C(0.93f, 0.68f, 0.38f));
                for (int i = 0; i < 3; i++)                                            // shrimp
                    Ball(t, -0.03f + 0.03f * i, 0.075f, 0.03f - 0.02f * i, 0.018f, 0.014f, 0.025f, C(0.98f, 0.55f, 0.35f));
                Bits(t, 16, 14, 0, 0.075f, 0, 0.06f, 0.012f, C(0.8f, 0.6f, 0.35f), true); // peanuts
                Box(t, 0.12f, 0.020f, 0.05f, 0.05f, 0.025f, 0.025f, C(0.5f, 0.75f, 0.2f)); // lime half
                // A second Strands call, with seed 17, puts eight short white strands in a 0.03
                // disc at (-0.10, -0.06), off to one side of the noodles.
                Strands(t, 17, 8, -0.10f, 0.02f, -0.06f, 0.03f, 0.05f, 0.005f, White); // sprouts
            });
        }

        private static GameObject Erwtensoep()
        {
            return BowlItem("erwtensoep", White, 0.100f, 0.07f, C(0.5f, 0.58f, 0.22f), t =>
            {
                // Four sausage discs sit 0.027 apart from x -0.04, with z alternating between 0
                // and 0.01. They rest on the soup surface, which BowlItem places at 0.072 to 0.084
                // for h = 0.07.
                for (int i = 0; i < 4; i++)                                             // sausage slices
                    Cyl(t, -0.04f + i * 0.027f, 0.088f, 0.01f * (i % 2), 0.020f, 0.008f, C(0.58f, 0.22f, 0.12f));
                Bits(t, 18, 7, 0, 0.088f, 0, 0.07f, 0.014f, C(0.95f, 0.55f, 0.15f), false); // carrots
                Bits(t, 19, 6, 0, 0.088f, 0, 0.07f, 0.010f, C(0.3f, 0.55f, 0.2f), false);   // celery
            });
        }

        private static GameObject Stamppot()
        {
            return PlateItem("stamppot", 0.19f, t =>
            {
                Ball(t, 0, 0.040f, 0, 0.100f, 0.050f, 0.100f, C(0.88f, 0.9f, 0.62f));  // mashed potato
                Bits(t, 22, 22, 0, 0.075f, 0, 0.08f, 0.014f, C(0.22f, 0.42f, 0.15f), true); // shredded kale
                Cyl(t, 0, 0.088f, 0, 0.030f, 0.008f, C(0.38f, 0.2f, 0.08f));           // gravy dip
                // Two rods share the end point (0.02, 0.020, 0.13) and form one bent sausage
                // around the mash.
                Rod(t, new Vector3(-0.14f, 0.020f, 0.05f), new Vector3(0.02f, 0.020f, 0.13f), 0.035f, C(0.6f, 0.25f, 0.14f)); // sausage
                Rod(t, new Vector3(0.02f, 0.020f, 0.13f), new Vector3(0.12f, 0.020f, 0.06f), 0.035f, C(0.6f, 0.25f, 0.14f));
            });
        }

        private static GameObject Hagelslag()
        {
            return PlateItem("hagelslag", 0.15f, t =>
            {
                Box(t, 0, 0.020f, 0, 0.16f, 0.016f, 0.13f, C(0.85f, 0.62f, 0.32f));        // open sandwich
                Box(t, 0, 0.030f, 0, 0.15f, 0.005f, 0.12f, C(1f, 0.93f, 0.6f));            // butter
                // Ninety cube bits with seed 24 scatter over a 0.07 disc at heights 0.034 to
                // 0.040, just above the butter top at 0.0325.
                Bits(t, 24, 90, 0, 0.034f, 0, 0.07f, 0.007f, C(0.2f, 0.1f, 0.06f), false); // chocolate sprinkles
            });
        }

        // --------------------------------------------------------------
        // Snacks on the tray
        // --------------------------------------------------------------

        private static GameObject FruitBowl()
        {
            return BowlItem("fruitbowl", C(0.7f, 0.5f, 0.3f), 0.120f, 0.06f, C(0.6f, 0.42f, 0.25f), t =>
            {
                Ball(t, -0.04f, 0.100f, 0.02f, 0.040f, 0.038f, 0.040f, C(0.8f, 0.12f, 0.1f)); // apple
                Ball(t, 0.045f, 0.100f, -0.03f, 0.040f, 0.040f, 0.040f, C(0.97f, 0.6f, 0.1f)); // orange
                // The banana is two rods meeting at (0, 0.12, 0), sloping down to each end.
                Rod(t, new Vector3(-0.05f, 0.095f, -0.05f), new Vector3(0, 0.12f, 0), 0.030f, C(0.98f, 0.85f, 0.25f)); // banana
                Rod(t, new Vector3(0, 0.12f, 0), new Vector3(0.06f, 0.10f, 0.05f), 0.030f, C(0.98f, 0.85f, 0.25f));
                // Seven grapes sit on a 0.03 ring around x 0.02, z 0.05, spaced 1.5 rad apart,
                // each 0.004 higher than the last.
                for (int i = 0; i < 7; i++)                                            // grapes
                    Ball(t, 0.02f + Mathf.Cos(i * 1.5f) * 0.030f, 0.12f + 0.004f * i, 0.05f + Mathf.Sin(i * 1.5f) * 0.030f,
                        0.014f, 0.014f, 0.014f, C(0.4f, 0.15f, 0.5f));
            });
        }

        private static GameObject Grapes()
        {
            return PlateItem("grapes", 0.12f, t =>
            {
                for (int i = 0; i < 16; i++)
                {
                    // h = i/16 runs from 0 to 0.9375. The ring radius 0.04(1 - h) shrinks while y
                    // rises from 0.03 to about 0.072, and the 2.4 rad step turns the grapes into a
                    // spiral cone. For i = 8, h = 0.5 gives radius 0.02 at y 0.0525.
                    float h = i / 16f;
                    Ball(t, Mathf.Cos(i * 2.4f) * 0.04f * (1 - h), 0.03f + h * 0.045f, Mathf.Sin(i * 2.4f) * 0.04f * (1 - h), 0.018f, 0.018f, 0.018f, C(0.38f, 0.14f, 0.5f));
                }
                Cyl(t, 0, 0.100f, 0, 0.004f, 0.04f, Brown);                            // stem
            });
        }

        private static GameObject Strawberries()
        {
            return PlateItem("strawberries", 0.12f, t =>
            {
                for (int i = 0; i < 6; i++)
                {
                    // Six berries sit 1.05 rad apart on a 0.05 ring. Six times 1.05 is 6.3, just
                    // over a full turn, so the last gap is slightly shorter.
                    float a = i * 1.05f;
                    float x = Mathf.Cos(a) * 0.05f, z = Mathf.Sin(a) * 0.05f;
                    Ball(t, x, 0.030f, z, 0.022f, 0.028f, 0.022f, C(0.85f, 0.08f, 0.12f));
                    Ball(t, x, 0.056f, z, 0.016f, 0.005f, 0.016f, Leaf);               // hull
                }
                Ball(t, 0, 0.025f, 0, 0.025f, 0.020f, 0.025f, White);                  // cream dollop
            });
        }

        private static GameObject Banana()
        {
            var go = Root("banana");
            var t = go.transform;
            Color c = C(0.98f, 0.85f, 0.25f);
            // Four control points, lower in the middle. The loop joins each point to the next,
            // giving three rods of thickness 0.034.
            var pts = new[] { new Vector3(-0.09f, 0.040f, 0), new Vector3(-0.045f, 0.018f, 0.020f),
                              new Vector3(0.03f, 0.018f, 0.020f), new Vector3(0.09f, 0.040f, 0) };
            for (int i = 0; i + 1 < pts.Length; i++) Rod(t, pts[i], pts[i + 1], 0.034f, c);
            Box(t, -0.095f, 0.044f, 0, 0.016f, 0.016f, 0.016f, Brown);                 // peel nub
            Box(t, 0.095f, 0.044f, 0, 0.012f, 0.012f, 0.012f, Dark);                   // tip
            return go;
        }

        private static GameObject Brownie()
        {
            return PlateItem("brownie", 0.13f, t =>
            {
                Box(t, -0.02f, 0.025f, 0, 0.075f, 0.030f, 0.075f, C(0.26f, 0.13f, 0.08f)); // slab
                // The second slab is offset by 0.04 in x and 0.01 in z, so it sits askew on the
                // first. Nuts and white chips then scatter over its top with seeds 26 and 27.
                Box(t, 0.02f, 0.052f, 0.01f, 0.075f, 0.030f, 0.075f, C(0.28f, 0.14f, 0.09f)); // slab on top
                Bits(t, 26, 14, 0.02f, 0.068f, 0.01f, 0.030f, 0.012f, C(0.8f, 0.65f, 0.4f), false); // nuts
                Bits(t, 27, 25, 0.02f, 0.068f, 0.01f, 0.030f, 0.006f, White, true);    // white chocolate chips
            });
        }

        private static GameObject Cupcake()
        {
            var go = Root("cupcake");
            var t = go.transform;
            Cyl(t, 0, 0.020f, 0, 0.030f, 0.040f, C(0.85f, 0.35f, 0.5f));               // paper liner
            Cyl(t, 0, 0.042f, 0, 0.036f, 0.006f, C(0.97f, 0.6f, 0.7f));                // scalloped rim
            Ball(t, 0, 0.058f, 0, 0.034f, 0.025f, 0.034f, C(0.97f, 0.7f, 0.8f));       // batter
            Ball(t, 0, 0.080f, 0, 0.020f, 0.020f, 0.020f, C(0.97f, 0.7f, 0.8f));       // frosting swirl
            Ball(t, 0, 0.100f, 0, 0.012f, 0.012f, 0.012f, Red);                        // cherry
            Bits(t, 28, 12, 0, 0.070f, 0, 0.030f, 0.007f, Yellow, false);              // sprinkles
            return go;
        }

        private static GameObject Donut()
        {
            return PlateItem("donut", 0.13f, t =>
            {
                for (int i = 0; i < 14; i++)                                            // ring
                {
                    float a = i * 2f * Mathf.PI / 14f;
                    float x = Mathf.Cos(a) * 0.050f, z = Mathf.Sin(a) * 0.050f;
                    Ball(t, x, 0.028f, z, 0.024f, 0.022f, 0.024f, C(0.85f, 0.62f, 0.32f));
                    Ball(t, x, 0.036f, z, 0.022f, 0.016f, 0.022f, C(0.97f, 0.6f, 0.72f)); // glaze
                }
                Bits(t, 29, 24, 0, 0.052f, 0, 0.055f, 0.006f, Yellow, false);          // yellow + blue sprinkles
                Bits(t, 30, 18, 0, 0.052f, 0, 0.055f, 0.006f, C(0.3f, 0.7f, 0.95f), false);
            });
        }

        private static GameObject IceCream()
        {
            var go = Root("icecream");
            var t = go.transform;
            Cyl(t, 0, 0.020f, 0, 0.040f, 0.040f, C(0.9f, 0.88f, 0.9f));                // cup
            Cyl(t, 0, 0.015f, 0, 0.041f, 0.010f, C(0.85f, 0.2f, 0.25f));               // wrap band
            Ball(t, 0, 0.065f, 0, 0.050f, 0.040f, 0.050f, C(0.97f, 0.72f, 0.8f));      // scoop 1
            Ball(t, 0, 0.100f, 0, 0.045f, 0.040f, 0.045f, C(0.4f, 0.24f, 0.14f));      // scoop 2
            Cyl(t, 0, 0.140f, 0, 0.014f, 0.010f, C(0.85f, 0.1f, 0.1f));                // cherry
            Tilted(Box(t, 0.03f, 0.100f, 0, 0.012f, 0.100f, 0.004f, C(0.9f, 0.75f, 0.5f)), 0, 0, -12); // wafer stick
            return go;
        }

        private static GameObject Popcorn()
        {
            var go = Root("popcorn");
            var t = go.transform;
            Cyl(t, 0, 0.050f, 0, 0.052f, 0.100f, C(0.85f, 0.1f, 0.1f));                // striped tub (approx)
            for (int i = 0; i < 6; i++)
            {
                // Six white stripe boxes sit at 60 degree steps on radius 0.0525, just outside the
                // 0.052 tub wall. The yaw of 90 minus a in degrees turns each box's thin z side
                // outward, so its face lies tangent to the tub.
                float a = i * Mathf.PI / 3f;
                Box(t, Mathf.Cos(a) * 0.0525f, 0.050f, Mathf.Sin(a) * 0.0525f, 0.02f, 0.098f, 0.004f, White)
                    .transform.localRotation = Quaternion.Euler(0, -a * Mathf.Rad2Deg + 90, 0);
            }
            // Seed 31. Pieces pile higher toward the middle: y = 0.1 + (1 - d/0.05) * 0.03 plus up
            // to 0.015, so a piece at the centre starts at 0.13 and one at the edge at 0.10. The
            // fourth draw picks the lighter colour about 70 percent of the time.
            var rnd = new System.Random(31);
            for (int i = 0; i < 45; i++)                                               // popcorn pieces
            {
                float a = (float)rnd.NextDouble() * 6.283f, d = Mathf.Sqrt((float)rnd.NextDouble()) * 0.05f;
                Ball(t, Mathf.Cos(a) * d, 0.100f + (1f - d / 0.05f) * 0.03f + (float)rnd.NextDouble() * 0.015f,
                    Mathf.Sin(a) * d, 0.014f, 0.013f, 0.014f, rnd.NextDouble() < 0.7 ? C(1f, 0.97f, 0.85f) : C(0.98f, 0.88f, 0.5f));
            }
            return go;
        }

        private static GameObject Chips()
        {
            var go = Root("chips");
            var t = go.transform;                                                       // bag standing on the tray
            Box(t, 0, 0.070f, 0, 0.10f, 0.14f, 0.03f, C(0.95f, 0.55f, 0.12f));         // body
            Box(t, 0, 0.070f, 0.0155f, 0.09f, 0.05f, 0.002f, C(0.98f, 0.9f, 0.4f));    // label
            Box(t, 0, 0.140f, 0, 0.10f, 0.010f, 0.036f, C(0.9f, 0.9f, 0.92f));         // sealed top
            // Four chips lie beside the bag. x alternates between 0.09 and 0.11, z steps 0.03 down
            // from 0.04, and each chip is 0.004 higher, so they overlap like a fan.
            for (int i = 0; i < 4; i++)                                                // chips fanned out beside
                Cyl(t, 0.09f + 0.02f * (i % 2), 0.004f + 0.004f * i, 0.04f - 0.03f * i, 0.025f, 0.004f, C(0.98f, 0.85f, 0.4f));
            return go;
        }

        private static GameObject Nachos()
        {
            return PlateItem("nachos", 0.18f, t =>
            {
                // Seed 33. Each chip uses six draws: angle, distance up to 0.10, height jitter up
                // to 0.03, then pitch ±15, yaw 0 to 360 and roll ±15 degrees.
                var rnd = new System.Random(33);
                for (int i = 0; i < 16; i++)                                            // chips
                {
                    float a = (float)rnd.NextDouble() * 6.283f, d = Mathf.Sqrt((float)rnd.NextDouble()) * 0.10f;
                    Tilted(Box(t, Mathf.Cos(a) * d, 0.022f + (float)rnd.NextDouble() * 0.03f, Mathf.Sin(a) * d,
                        0.050f, 0.006f, 0.050f, C(0.97f, 0.8f, 0.38f)), (float)rnd.NextDouble() * 30 - 15,
                        (float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 30 - 15);
                }
                Ball(t, 0, 0.050f, 0, 0.07f, 0.02f, 0.07f, C(0.97f, 0.65f, 0.15f));     // cheese layer
                Bits(t, 34, 8, 0, 0.065f, 0, 0.07f, 0.012f, C(0.35f, 0.65f, 0.2f), false); // jalapenos
                Cyl(t, 0.13f, 0.030f, 0.05f, 0.025f, 0.020f, C(0.8f, 0.15f, 0.1f));    // salsa cup
                Cyl(t, 0.13f, 0.030f, -0.04f, 0.025f, 0.020f, C(0.5f, 0.75f, 0.25f));  // guacamole cup
            });
        }

        private static GameObject CheeseCrackers()
        {
            return PlateItem("cheesecrackers", 0.17f, t =>
            {
                // i % 3 picks the column (x -0.05, -0.005 or 0.04), and i / 3, as integer
                // division, picks the row. Row 1 sits 0.05 further in z and 0.005 higher, so six
                // crackers form two overlapping rows of three.
                for (int i = 0; i < 6; i++)                                             // fanned crackers
                    Box(t, -0.05f + 0.045f * (i % 3), 0.02f + 0.005f * (i / 3), -0.04f + 0.05f * (i / 3), 0.04f, 0.006f, 0.04f, C(0.88f, 0.7f, 0.4f));
                for (int i = 0; i < 4; i++)                                             // cheese squares
                    Box(t, -0.03f + 0.03f * i, 0.030f, 0.05f, 0.04f, 0.008f, 0.04f, Cheese);
                Tilted(Box(t, 0.09f, 0.040f, 0, 0.06f, 0.05f, 0.05f, C(0.98f, 0.82f, 0.3f)), 0, 25, 0); // cheese wedge
                for (int i = 0; i < 5; i++)                                             // grapes
                    Ball(t, 0.09f + Mathf.Cos(i * 1.3f) * 0.015f, 0.020f, -0.07f + Mathf.Sin(i * 1.3f) * 0.015f, 0.011f, 0.011f, 0.011f, C(0.45f, 0.18f, 0.5f));
            });
        }

        private static GameObject Pretzel()
        {
            var go = Root("pretzel");
            var t = go.transform;
            Color c = C(0.65f, 0.38f, 0.15f);
            for (int i = 0; i < 14; i++)                                               // loop outline
            {
                // Fourteen spheres trace an ellipse with semi-axes 0.05 in x and 0.04 in z,
                // shifted 0.02 toward +z. Two crossing rods from the ellipse's sides to points
                // near z -0.04 form the twist.
                float a = i * 2f * Mathf.PI / 14f;
                Ball(t, Mathf.Cos(a) * 0.05f, 0.020f, Mathf.Sin(a) * 0.040f + 0.02f, 0.015f, 0.014f, 0.015f, c);
            }
            Rod(t, new Vector3(-0.05f, 0.020f, 0), new Vector3(0.04f, 0.026f, -0.04f), 0.028f, c);
            Rod(t, new Vector3(0.05f, 0.020f, 0), new Vector3(-0.04f, 0.026f, -0.04f), 0.028f, c);
            Bits(t, 35, 22, 0, 0.034f, 0, 0.050f, 0.006f, White, false);                // salt crystals
            return go;
        }

        private static GameObject ApplePie()
        {
            var go = Root("applepie");
            var t = go.transform;
            Cyl(t, 0, 0.015f, 0, 0.105f, 0.030f, Silver);                              // tin
            Cyl(t, 0, 0.030f, 0, 0.100f, 0.030f, C(0.88f, 0.64f, 0.33f));              // filling
            // Five rods run each way, 0.03 apart. The crosswise set sits 0.001 higher than the
            // lengthwise set, so the two do not share a plane.
            for (int i = -2; i <= 2; i++)                                              // lattice crust
            {
                Rod(t, new Vector3(-0.08f, 0.048f, i * 0.03f), new Vector3(0.08f, 0.048f, i * 0.03f), 0.014f, C(0.78f, 0.52f, 0.22f));
                Rod(t, new Vector3(i * 0.03f, 0.049f, -0.08f), new Vector3(i * 0.03f, 0.049f, 0.08f), 0.014f, C(0.8f, 0.55f, 0.25f));
            }
            Bits(t, 36, 20, 0, 0.055f, 0, 0.070f, 0.006f, White, true);                // sugar
            return go;
        }

        private static GameObject Cheesecake()
        {
            return PlateItem("cheesecake", 0.14f, t =>
            {
                Box(t, 0, 0.016f, 0, 0.11f, 0.014f, 0.08f, C(0.4f, 0.22f, 0.12f));        // crust
                Box(t, 0, 0.042f, 0, 0.11f, 0.040f, 0.08f, C(0.97f, 0.93f, 0.78f));        // cream cheese filling
                Box(t, 0, 0.064f, 0, 0.11f, 0.006f, 0.08f, C(0.8f, 0.1f, 0.2f));           // cherry topping
                for (int i = 0; i < 3; i++)
                    Ball(t, -0.03f + 0.03f * i, 0.076f, 0, 0.014f, 0.014f, 0.014f, C(0.85f, 0.1f, 0.15f));
            });
        }

        private static GameObject Stroopwafel()
        {
            return PlateItem("stroopwafel", 0.10f, t =>
            {
                Cyl(t, 0, 0.016f, 0, 0.050f, 0.006f, C(0.78f, 0.52f, 0.25f));             // bottom wafer
                Cyl(t, 0, 0.021f, 0, 0.052f, 0.004f, C(0.5f, 0.28f, 0.1f));               // caramel
                Cyl(t, 0.003f, 0.028f, 0, 0.050f, 0.008f, C(0.82f, 0.56f, 0.28f));        // top wafer
                // Seven lines run each way, 0.012 apart. Each length is 0.09 - |i| * 0.012,
                // shrinking away from the middle so the grid roughly follows the round wafer: 0.09
                // at i = 0, down to 0.054 at i = ±3.
                for (int i = -3; i <= 3; i++)                                             // waffle lines
                {
                    Box(t, 0.003f + i * 0.012f, 0.033f, 0, 0.002f, 0.002f, 0.09f - Mathf.Abs(i) * 0.012f, C(0.55f, 0.35f, 0.16f));
                    Box(t, 0.003f, 0.033f, i * 0.012f, 0.09f - Mathf.Abs(i) * 0.012f, 0.002f, 0.002f, C(0.55f, 0.35f, 0.16f));
                }
            });
        }

        private static GameObject Bitterballen()
        {
            return PlateItem("bitterballen", 0.15f, t =>
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five balls sit 72 degrees apart on a 0.045 ring centred at x -0.03. Above
                    // each, a rod from y 0.040 to 0.060 at the same x and z stands up as a pick.
                    // These rods are vertical, so Rod uses its forward up hint for them.
                    float a = i * 2f * Mathf.PI / 5f;
                    Ball(t, Mathf.Cos(a) * 0.045f - 0.03f, 0.025f, Mathf.Sin(a) * 0.045f, 0.021f, 0.021f, 0.021f, C(0.82f, 0.55f, 0.2f));
                    Rod(t, new Vector3(Mathf.Cos(a) * 0.045f - 0.03f, 0.040f, Mathf.Sin(a) * 0.045f),
                        new Vector3(Mathf.Cos(a) * 0.045f - 0.03f, 0.060f, Mathf.Sin(a) * 0.045f), 0.003f, C(0.8f, 0.65f, 0.4f));
                }
                Cyl(t, 0.10f, 0.016f, 0, 0.028f, 0.020f, White);                          // mustard cup
                Cyl(t, 0.10f, 0.027f, 0, 0.024f, 0.004f, C(0.85f, 0.65f, 0.1f));
            });
        }

        private static GameObject Poffertjes()
        {
            return PlateItem("poffertjes", 0.15f, t =>
            {
                // Seed 37. Eighteen flattened balls lie within 0.08 of the centre, higher toward
                // the middle: y = 0.020 + (1 - d/0.08) * 0.02, from 0.04 at the centre down to
                // 0.02 at the edge.
                var rnd = new System.Random(37);
                for (int i = 0; i < 18; i++)
                {
                    float a = (float)rnd.NextDouble() * 6.283f, d = Mathf.Sqrt((float)rnd.NextDouble()) * 0.080f;
                    Ball(t, Mathf.Cos(a) * d, 0.020f + (1f - d / 0.08f) * 0.02f, Mathf.Sin(a) * d,
                        0.020f, 0.011f, 0.020f, C(0.78f, 0.52f, 0.26f));
                }
                Box(t, 0, 0.056f, 0, 0.025f, 0.015f, 0.025f, C(1f, 0.92f, 0.5f));         // butter pat
                Bits(t, 38, 45, 0, 0.05f, 0, 0.080f, 0.007f, White, true);                // powdered sugar
            });
        }

        // --------------------------------------------------------------
        // Alien and exotic dishes
        // --------------------------------------------------------------

        private static GameObject Durian()
        {
            var go = Root("durian");
            var t = go.transform;
            Ball(t, 0, 0.075f, 0, 0.090f, 0.075f, 0.075f, C(0.62f, 0.66f, 0.25f));    // body
            for (int i = 0; i < 60; i++)                                               // spines
            {
                // Sixty spines, one for each Sphere direction d. Scaling d by the body radii
                // (0.09, 0.075, 0.075) around its centre gives p on the body's surface. Each spine
                // is pushed 0.01 further out along d, and LookRotation(d) points its long 0.03 z
                // side outward.
                Vector3 d = Sphere(i, 60);
                Vector3 p = new Vector3(d.x * 0.090f, 0.075f + d.y * 0.075f, d.z * 0.075f);
                Part(PrimitiveType.Cube, t, p + d * 0.010f, new Vector3(0.016f, 0.016f, 0.03f), C(0.5f, 0.52f, 0.18f))
                    .transform.localRotation = Quaternion.LookRotation(d);
            }
            return go;
        }

        private static GameObject Gagh()
        {
            return BowlItem("gagh", C(0.15f, 0.1f, 0.1f), 0.090f, 0.05f, C(0.3f, 0.12f, 0.1f), t =>
            {
                // Seed 41. Each worm uses seven draws: angle, distance up to 0.06, tilts about X
                // and Z within ±25 degrees, then the ReplicaWiggle speed (3 to 7), phase (0 to
                // 6.28) and amount (18 to 36). Colours cycle through the three body entries by i %
                // 3.
                var rnd = new System.Random(41);
                Color[] body = { C(0.95f, 0.5f, 0.45f), C(0.9f, 0.35f, 0.25f), C(0.97f, 0.7f, 0.5f) };
                for (int i = 0; i < 16; i++)                                            // actively wriggling worms
                {
                    float a = (float)rnd.NextDouble() * 6.283f, d = Mathf.Sqrt((float)rnd.NextDouble()) * 0.06f;
                    var w = Cyl(t, Mathf.Cos(a) * d, 0.100f, Mathf.Sin(a) * d, 0.007f, 0.09f, body[i % 3]);
                    w.transform.localRotation = Quaternion.Euler(((float)rnd.NextDouble() - 0.5f) * 50f, 0, ((float)rnd.NextDouble() - 0.5f) * 50f);
                    var wig = w.AddComponent<ReplicaWiggle>();
                    wig.speed = 3f + (float)rnd.NextDouble() * 4f;
                    wig.phase = (float)rnd.NextDouble() * 6.28f;
                    wig.amount = 18f + (float)rnd.NextDouble() * 18f;
                }
            });
        }

        private static GameObject Rokeg()
        {
            var go = Root("rokeg");
            var t = go.transform;
            Cyl(t, 0, 0.016f, 0, 0.110f, 0.032f, C(0.2f, 0.18f, 0.18f));              // dark bottom crust
            Cyl(t, 0, 0.030f, 0, 0.105f, 0.030f, C(0.4f, 0.22f, 0.12f));              // filling
            Cyl(t, 0, 0.046f, 0, 0.075f, 0.006f, C(0.5f, 0.02f, 0.06f));              // blood syrup
            // Two sets of five bars, 0.025 apart. The second set at 0.055 lies above the first at
            // 0.052, so the two lattice layers do not coincide.
            for (int i = -2; i <= 2; i++)                                              // top crust bars
                Rod(t, new Vector3(-0.07f, 0.052f, i * 0.025f), new Vector3(0.07f, 0.052f, i * 0.025f), 0.012f, C(0.38f, 0.2f, 0.1f));
            for (int i = -2; i <= 2; i++)
                Rod(t, new Vector3(i * 0.025f, 0.055f, -0.07f), new Vector3(i * 0.025f, 0.055f, 0.07f), 0.012f, C(0.36f, 0.19f, 0.09f));
            Ball(t, 0.10f, 0.012f, 0.03f, 0.020f, 0.008f, 0.030f, C(0.55f, 0.02f, 0.06f)); // spilled syrup
            return go;
        }

        private static GameObject Plomeek()
        {
            return BowlItem("plomeek", C(0.7f, 0.4f, 0.2f), 0.095f, 0.06f, C(0.97f, 0.68f, 0.22f), t =>
            {
                Bits(t, 43, 10, 0, 0.075f, 0, 0.070f, 0.012f, C(0.35f, 0.65f, 0.2f), false); // chopped herbs
                Bits(t, 44, 8, 0, 0.075f, 0, 0.070f, 0.010f, C(0.9f, 0.4f, 0.1f), true);    // veg cubes
            });
        }

        private static GameObject Hasperat()
        {
            var go = Root("hasperat");
            var t = go.transform;
            // The cylinder, 0.17 long and turned 90 degrees about Z, lies along x. The two relish
            // ellipsoids sit at x ±0.085, its two ends.
            Tilted(Cyl(t, 0, 0.040f, 0, 0.040f, 0.17f, C(0.88f, 0.72f, 0.45f)), 0, 0, 90); // bread roll (cigar shape)
            Ball(t, 0.085f, 0.040f, 0, 0.012f, 0.030f, 0.030f, C(0.75f, 0.15f, 0.1f));     // red relish end
            Ball(t, -0.085f, 0.040f, 0, 0.012f, 0.030f, 0.030f, C(0.4f, 0.65f, 0.2f));     // green relish end
            Bits(t, 46, 10, 0, 0.082f, 0, 0.070f, 0.010f, C(0.6f, 0.1f, 0.1f), false);      // peppers
            Rod(t, new Vector3(-0.07f, 0.083f, 0), new Vector3(0.07f, 0.083f, 0.012f), 0.010f, C(0.95f, 0.85f, 0.3f)); // cheese shard
            Box(t, 0, 0.003f, 0, 0.22f, 0.006f, 0.12f, C(0.9f, 0.88f, 0.8f));              // napkin
            return go;
        }

        private static GameObject BlueNoodles()
        {
            return BowlItem("bluenoodles", Dark, 0.095f, 0.055f, C(0.3f, 0.5f, 0.95f), t =>
            {
                Strands(t, 47, 30, 0, 0.070f, 0, 0.070f, 0.090f, 0.008f, C(0.32f, 0.52f, 0.97f));
                Ball(t, 0, 0.090f, 0, 0.030f, 0.016f, 0.030f, C(0.95f, 0.95f, 1f));        // cream sauce
                Bits(t, 48, 8, 0, 0.090f, 0, 0.060f, 0.010f, Yellow, false);               // crawfish
            });
        }

        private static GameObject OrionStew()
        {
            return BowlItem("orionstew", C(0.35f, 0.4f, 0.15f), 0.100f, 0.065f, C(0.42f, 0.48f, 0.12f), t =>
            {
                Bits(t, 49, 9, 0, 0.085f, 0, 0.070f, 0.020f, C(0.9f, 0.5f, 0.1f), false);  // chunks
                Bits(t, 50, 6, 0, 0.085f, 0, 0.070f, 0.022f, Meat, false);                 // meat
                // Three pepper rings, each tilted 70 degrees, sit at x -0.03, 0 and 0.03 and z
                // -0.02, 0 and 0.02. Each ring's yaw is 50 degrees more than the last.
                for (int i = 0; i < 3; i++)                                                // pepper rings
                    Tilted(Cyl(t, -0.03f + i * 0.03f, 0.090f, 0.02f * (i - 1), 0.007f, 0.050f, C(0.85f, 0.1f, 0.08f)), 70, i * 50, 0);
            });
        }

        private static GameObject GornOmelette()
        {
            return PlateItem("gornomelette", 0.19f, t =>
            {
                Ball(t, 0, 0.025f, 0, 0.130f, 0.030f, 0.085f, C(0.65f, 0.76f, 0.2f));      // green billows
                Bits(t, 51, 26, 0, 0.050f, 0, 0.090f, 0.012f, C(0.2f, 0.4f, 0.15f), false); // herbs
                Bits(t, 52, 12, 0, 0.050f, 0, 0.090f, 0.010f, C(0.95f, 0.85f, 0.2f), true); // cheese crumbles
                Tilted(Box(t, 0.13f, 0.030f, -0.07f, 0.04f, 0.016f, 0.03f, C(0.9f, 0.92f, 0.85f)), 0, 20, 15); // eggshell pieces
                Tilted(Box(t, 0.15f, 0.030f, -0.04f, 0.03f, 0.014f, 0.03f, C(0.88f, 0.9f, 0.83f)), 0, -30, 10);
            });
        }

        private static GameObject BetazoidChocolate()
        {
            var go = Root("betachoc");
            var t = go.transform;
            Box(t, 0, 0.016f, 0, 0.13f, 0.032f, 0.13f, C(0.28f, 0.1f, 0.4f));          // foil box base
            Box(t, 0, 0.028f, 0, 0.115f, 0.010f, 0.115f, C(0.18f, 0.06f, 0.26f));      // box insert
            for (int i = 0; i < 4; i++)                                                // chocolates
            {
                // A two-by-two grid: i % 2 gives the column and integer i / 2 the row, each
                // shifted by -0.5 and scaled by 0.05. So i = 0 sits at (-0.025, -0.025) and i = 3
                // at (0.025, 0.025). Each chocolate gets its own sprinkle seed, 53 to 56.
                float x = (i % 2 - 0.5f) * 0.05f, z = (i / 2 - 0.5f) * 0.05f;
                Cyl(t, x, 0.040f, z, 0.022f, 0.012f, C(0.9f, 0.8f, 0.25f));           // gold foil cup
                Ball(t, x, 0.050f, z, 0.019f, 0.016f, 0.019f, C(0.25f, 0.12f, 0.07f)); // chocolate
                Bits(t, 53 + i, 4, x, 0.062f, z, 0.012f, 0.005f, C(0.95f, 0.8f, 0.3f), true); // gold sprinkles on top
            }
            Box(t, 0, 0.034f, 0, 0.130f, 0.005f, 0.012f, C(0.9f, 0.75f, 0.25f));       // ribbon across
            return go;
        }

        private static GameObject LeolaStew()
        {
            return BowlItem("leola", C(0.55f, 0.32f, 0.14f), 0.100f, 0.065f, C(0.78f, 0.42f, 0.10f), t =>
            {
                // Six purple root chunks sit on a 0.045 ring at 1.1 rad steps, just above the stew
                // surface.
                for (int i = 0; i < 6; i++)                                            // root chunks
                    Ball(t, Mathf.Cos(i * 1.1f) * 0.045f, 0.088f, Mathf.Sin(i * 1.1f) * 0.045f,
                        0.020f, 0.016f, 0.020f, C(0.55f, 0.25f, 0.6f));
                Bits(t, 59, 10, 0, 0.088f, 0, 0.070f, 0.014f, C(0.3f, 0.6f, 0.2f), false); // leola leaves
            });
        }

        private static GameObject DenobulanFish()
        {
            return PlateItem("denofish", 0.18f, t =>
            {
                // The body ellipsoid spans x -0.105 to 0.065. The 0.04-long tail box centred at
                // 0.085 therefore starts where the body ends, and the eye at -0.085 sits near the
                // front.
                Ball(t, -0.02f, 0.034f, 0, 0.085f, 0.026f, 0.036f, C(0.55f, 0.66f, 0.82f)); // body
                Box(t, 0.085f, 0.034f, 0, 0.04f, 0.012f, 0.05f, C(0.5f, 0.6f, 0.78f));       // tail fan
                Ball(t, -0.085f, 0.044f, 0.02f, 0.006f, 0.006f, 0.006f, Dark);               // eye
                Bits(t, 60, 7, -0.02f, 0.060f, 0, 0.06f, 0.010f, C(0.8f, 0.9f, 0.95f), false); // vegetable glaze
                Ball(t, 0, 0.020f, 0.11f, 0.030f, 0.020f, 0.030f, C(0.4f, 0.1f, 0.35f));     // dollop of jam
                Ball(t, 0.025f, 0.020f, 0.12f, 0.018f, 0.014f, 0.018f, C(0.5f, 0.14f, 0.42f));
            });
        }

        private static GameObject TribbleFluff()
        {
            var go = Root("tribblefluff");
            var t = go.transform;
                                                                                          // cone standing on the tray
            Cyl(t, 0, 0.050f, 0, 0.018f, 0.100f, C(0.95f, 0.9f, 0.92f));               // cone
            Cyl(t, 0, 0.025f, 0, 0.020f, 0.050f, C(0.95f, 0.5f, 0.65f));               // cone band
            Ball(t, 0, 0.160f, 0, 0.075f, 0.075f, 0.075f, C(0.78f, 0.64f, 0.5f));      // cotton-candy head shell
            // Forty tufts are centred 0.07 out along Sphere directions from the head centre at y
            // 0.16. That is inside the 0.075 shell, so each 0.024 tuft pokes about 0.019 past it.
            // Every third tuft uses the lighter colour.
            for (int i = 0; i < 40; i++)                                               // fluff tufts radiating outward
            {
                Vector3 d = Sphere(i, 40);
                Ball(t, d.x * 0.070f, 0.160f + d.y * 0.070f, d.z * 0.070f, 0.024f, 0.024f, 0.024f,
                    i % 3 == 0 ? C(0.85f, 0.72f, 0.58f) : C(0.7f, 0.56f, 0.42f));
            }
            return go;
        }

        private static GameObject SlugOCola()
        {
            // Starts from a BottleItem bottle, which leaves role null. The slug and label line are
            // then added as unlabelled parts at z about -0.034, just outside the 0.033 body radius
            // on the -z side.
            var go = BottleItem("slugocola", C(0.3f, 0.36f, 0.1f), C(0.95f, 0.55f, 0.1f), C(0.7f, 0.7f, 0.3f), 0.23f, 0.033f, false);
            var t = go.transform;
            Ball(t, 0, 0.075f, -0.034f, 0.014f, 0.012f, 0.030f, C(0.4f, 0.75f, 0.2f));     // the slug itself
            Ball(t, 0, 0.083f, -0.050f, 0.010f, 0.010f, 0.010f, C(0.4f, 0.75f, 0.2f));
            Box(t, 0, 0.100f, -0.034f, 0.05f, 0.004f, 0.002f, White);                      // label line
            return go;
        }
    }
}
