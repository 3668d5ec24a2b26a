/*
 * Makes a carried food or drink look drained as its portions go. Attach adds the component to a
 * model, takes counts and info from Consumables, and has Collect measure every child mesh once.
 * Collect sorts each mesh into the food, liquid or surface list, with heights in the holder's
 * local space. Apply clamps a new count and calls Refresh, which places and scales each part from
 * its saved original pose, so results never compound across calls. Update changes anything only
 * for wriggly food, and only scale, reusing the factor Refresh last chose.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>Shows a carried food or drink draining as portions are consumed.
    ///
    /// Parts named "liq" sink from the base up, parts named "surf" drop, "dish"
    /// parts stay, and everything else is food that shrinks about its base.
    /// Hot drinks get a steam ring, fizzy ones a bubble ring; wriggly food
    /// squirms while any is left.
    /// </summary>
    public class ConsumeVisual : MonoBehaviour
    {
        /// <summary>
        /// Snapshot taken by Collect; Refresh and Update always compute from pos and scale here,
        /// not from the transform's current state.
        /// </summary>
        class Part
        {
            public Transform t;
            public Vector3 pos;   // local to this holder
            public Vector3 scale;
            public float rank;    // 0..1 in sort order
            /// <summary>
            /// True when the mesh bounds times world scale exceed 0.00012 cubic units, a cube about
            /// 4.9 cm a side; big food pieces are never hidden one by one.
            /// </summary>
            public bool big;
        }

        readonly List<Part> food = new List<Part>();
        readonly List<Part> liq = new List<Part>();
        readonly List<Part> surf = new List<Part>();

        public string Id { get; private set; }
        public ConsumableInfo Info { get; private set; }
        public int Total { get; private set; }
        public int Left { get; private set; }
        public bool Drink { get; private set; }
        public bool Hot => Info != null && Info.Has(FoodTag.Hot);
        public bool Empty => Left <= 0;

        /// <summary>
        /// Count of parts named dish; when it is zero, an emptied item keeps its core piece as a
        /// stub.
        /// </summary>
        int dishCount;
        float pivotY, liqBottom, liqDepth, surfDepth, topY;
        /// <summary>
        /// Food scale last chosen by Refresh, shared with Update so the squirm stays at the current
        /// size.
        /// </summary>
        float foodK = 1f;
        Part core;
        SoftPuffs steam, bubbles;
        bool wriggly;

        /// <summary>
        /// Returns null for a missing model or a non-consumable. Collect must run before the
        /// effects are created, since they are placed from topY; their negative life keeps them for
        /// the model's lifetime.
        /// </summary>
        public static ConsumeVisual Attach(GameObject model, Replicables.Def d)
        {
            if (model == null || !Consumables.IsConsumable(d)) return null;
            var v = model.AddComponent<ConsumeVisual>();
            v.Id = d.id;
            v.Info = Consumables.Info(d);
            v.Total = Consumables.Portions(d);
            v.Left = v.Total;
            v.Drink = Consumables.IsDrink(d);
            v.Collect();

            if (v.Hot)
                v.steam = SoftPuffs.Create(model.transform, SoftPuffs.Kind.Steam,
                    v.topY + 0.01f, 0.03f, -1f);
            if (v.Info.Has(FoodTag.Fizzy))
                v.bubbles = SoftPuffs.Create(model.transform, SoftPuffs.Kind.Bubbles,
                    v.topY - 0.03f, 0.03f, -1f);

            // Only wriggly food needs Update.
            v.wriggly = v.Info.Has(FoodTag.Wriggly);
            v.enabled = v.wriggly;
            return v;
        }

        void Collect()
        {
            Transform root = transform;
            float liqLo = float.MaxValue, liqHi = float.MinValue,
                  surfTop = float.MinValue, dish = float.MaxValue,
                  pivot = float.MaxValue, top = 0f;

            // Includes inactive children; renderers without a mesh are left out and never change.
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;

                float lo = float.MaxValue, hi = float.MinValue;
                var s = b.size;
                // Visits the eight corners of the mesh bounds, each bit of i picking a side on one
                // axis. Mapping the corners into holder space gives the part's true lowest and
                // highest y even when it is rotated.
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + new Vector3(
                        (i & 1) == 0 ? -s.x : s.x,
                        (i & 2) == 0 ? -s.y : s.y,
                        (i & 4) == 0 ? -s.z : s.z) * 0.5f;
                    float y = root.InverseTransformPoint(
                        r.transform.TransformPoint(c)).y;
                    lo = Mathf.Min(lo, y);
                    hi = Mathf.Max(hi, y);
                }
                var ls = r.transform.lossyScale;
                bool big = Mathf.Abs(s.x * s.y * s.z * ls.x * ls.y * ls.z) > 0.00012f;
                // top starts at 0, so topY is never below the holder's origin.
                top = Mathf.Max(top, hi);

                var p = new Part
                {
                    t = r.transform,
                    pos = root.InverseTransformPoint(r.transform.position),
                    scale = r.transform.localScale,
                    big = big,
                };

                // Roles come from the object's exact name, and anything else is food; dish parts
                // are only measured and never moved.
                switch (r.gameObject.name)
                {
                    case "dish":
                        dishCount++;
                        dish = Mathf.Min(dish, lo);
                        break;
                    case "liq":
                        liq.Add(p);
                        liqLo = Mathf.Min(liqLo, lo);
                        liqHi = Mathf.Max(liqHi, hi);
                        break;
                    case "surf":
                        surf.Add(p);
                        surfTop = Mathf.Max(surfTop, hi);
                        break;
                    default:
                        food.Add(p);
                        pivot = Mathf.Min(pivot, lo);
                        break;
                }
            }

            topY = top;
            pivotY = pivot == float.MaxValue ? 0f : pivot;
            liqBottom = liqLo;
            liqDepth = liq.Count > 0 ? Mathf.Max(0.01f, liqHi - liqLo) : 0f;
            float floorY = dish == float.MaxValue ? 0f : dish + 0.018f;
            // With liquid, the surface falls by the full liquid depth. Without it, the surface
            // falls from its top to 0.018 above the dish bottom, or to 0.018 with no dish: a top
            // of 0.06 over a dish at 0 gives 0.042.
            surfDepth = liq.Count > 0 ? liqDepth
                : Mathf.Max(0.01f, surfTop - floorY);

            // Sorted along the diagonal x + 0.6 z, so pieces vanish in a sweep across the plate; 5
            // pieces get ranks 0.2, 0.4, 0.6, 0.8, 1.0.
            food.Sort((a, b) => (a.pos.x + a.pos.z * 0.6f)
                .CompareTo(b.pos.x + b.pos.z * 0.6f));
            for (int i = 0; i < food.Count; i++) food[i].rank = (i + 1f) / food.Count;

            // Core: biggest piece by scale volume.
            float best = -1f;
            // Uses local scale, not mesh size; a tie keeps the earlier piece.
            for (int i = 0; i < food.Count; i++)
            {
                var s = food[i].scale;
                float v = s.x * s.y * s.z;
                if (v > best) { best = v; core = food[i]; }
            }
        }

        /// <summary>Sets how many portions are left, and plays the sound if any
        /// were eaten.</summary>
        public void Apply(int left, bool sound)
        {
            // Out-of-range counts are clamped, and an unchanged count does nothing; a rise, such
            // as a refill, refreshes without sound.
            left = Mathf.Clamp(left, 0, Total);
            if (left == Left) return;
            bool eaten = left < Left;
            Left = left;
            Refresh();
            if (sound && eaten) Consumables.PlaySound(Drink, transform.position);
        }

        void Refresh()
        {
            Transform root = transform;
            float frac = Total > 0 ? (float)Left / Total : 0f;
            float eaten = 1f - frac;
            bool gone = Left <= 0;

            // Remaining food shrinks linearly to 40% by the end: half eaten gives 0.7.
            foodK = Mathf.Lerp(1f, 0.4f, eaten);
            // Pieces vanish one by one only when there are more than four food parts.
            bool oneByOne = food.Count > 4;
            for (int i = 0; i < food.Count; i++)
            {
                var p = food[i];
                bool stub = gone && dishCount == 0 && p == core;
                // When empty, everything hides except the dishless core stub at 28% size. Before
                // that, a small piece hides once eaten reaches 90% of its rank: 5 pieces with
                // Total 6 and Left 4 give eaten 0.33, hiding the rank-0.2 piece (0.18) but not the
                // rank-0.4 one (0.36).
                bool hidden = gone ? !stub
                    : oneByOne && !p.big && eaten >= p.rank * 0.9f;
                p.t.gameObject.SetActive(!hidden);
                if (hidden) continue;

                float k = stub ? 0.28f : foodK;
                // Scaled about the pivot.
                var lp = new Vector3(p.pos.x * k,
                    pivotY + (p.pos.y - pivotY) * k, p.pos.z * k);
                // x and z shrink toward the holder's origin and y toward pivotY, so pieces draw
                // inward as well as down.
                p.t.position = root.TransformPoint(lp);
                p.t.localScale = p.scale * k;
            }

            for (int i = 0; i < liq.Count; i++)
            {
                var p = liq[i];
                p.t.gameObject.SetActive(!gone);
                if (gone) continue;
                // Height scales from the base up; 0.05 is the floor.
                float hk = Mathf.Max(frac, 0.05f);
                // Anchored at liqBottom so only the top comes down: Left 1 of 4 leaves a quarter
                // of the height.
                p.t.position = root.TransformPoint(new Vector3(p.pos.x,
                    liqBottom + (p.pos.y - liqBottom) * hk, p.pos.z));
                p.t.localScale = new Vector3(p.scale.x, p.scale.y * hk, p.scale.z);
            }

            for (int i = 0; i < surf.Count; i++)
            {
                var p = surf[i];
                p.t.gameObject.SetActive(!gone);
                if (gone) continue;
                // The surface sinks by the eaten share of surfDepth: with 3 of 4 portions gone it
                // sits 0.75 × surfDepth lower.
                p.t.position = root.TransformPoint(new Vector3(p.pos.x,
                    p.pos.y - eaten * surfDepth, p.pos.z));
            }

            // Effects are hidden rather than destroyed, so they return if the count rises again.
            if (steam != null) steam.gameObject.SetActive(!gone);
            if (bubbles != null) bubbles.gameObject.SetActive(!gone);
            // Empty: stop moving things that are not drawn.
            if (gone) enabled = false;
        }

        void Update()
        {
            if (!wriggly || Left <= 0) return;
            // Per-piece phase so the pieces do not pulse as one.
            float t = Time.time;
            for (int i = 0; i < food.Count; i++)
            {
                var p = food[i];
                // Pieces hidden by Refresh are skipped.
                if (!p.t.gameObject.activeSelf) continue;
                // Each piece pulses up to 7% around the current food size, about 1.3 times a
                // second.
                float w = 1f + 0.07f * Mathf.Sin(t * 8f + i * 1.3f);
                p.t.localScale = p.scale * (foodK * w);
            }
        }
    }
}
