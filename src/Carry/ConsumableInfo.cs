/*
 * Decides which replicator definitions count as food or drink and what one portion of each is
 * worth. Info builds a ConsumableInfo in stages and caches it per id: category defaults first,
 * then the alien-drink hydration override, the TagAdd and TagRemove tables, and finally the Tune
 * row. Portions and the two-handed and drink tests read the same definition. Raise hands each
 * consumption to any OnConsumed subscribers. Bite and sip sounds are synthesized in code on first
 * use and kept in static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>
    /// Set by Consumables.Info from the replicator category; any category other than HotDrink,
    /// ColdDrink, Meal and Snack becomes Alien.
    /// </summary>
    public enum ConsumeKind
    {
        HotDrink,
        ColdDrink,
        Meal,
        Snack,
        Alien,
    }

    /// <summary>Food/drink tags. One tag = one behaviour.</summary>
    [System.Flags]
    public enum FoodTag
    {
        /// <summary>
        /// One bit per tag, so an item's tags combine with | and are tested with Has; None means no
        /// tag at all.
        /// </summary>
        None         = 0,
        Hot          = 1 << 0,
        Caffeinated  = 1 << 1,
        Fizzy        = 1 << 2,
        Sweet        = 1 << 3,
        Spicy        = 1 << 4,
        Stinky       = 1 << 5,
        Wriggly      = 1 << 6,
        Comfort      = 1 << 7,
        Fancy        = 1 << 8,
        Sticky       = 1 << 9,
        Bitter       = 1 << 10,
        Alien        = 1 << 11,
    }

    /// <summary>
    /// Built once per id by Consumables.Info and cached, so all callers for that id share one
    /// instance and see any change to its fields.
    /// </summary>
    public class ConsumableInfo
    {
        public string id;
        public ConsumeKind kind;

        // What one portion is worth.
        public float nourishment;
        public float hydration;
        public float energy;
        public float mood;

        /// <summary>What this food is. See FoodTag.</summary>
        public FoodTag tags;

        /// <summary>
        /// True when any bit of t is present, so a combined mask matches if just one of its tags is
        /// set, and None never matches.
        /// </summary>
        public bool Has(FoodTag t) => (tags & t) != 0;
    }

    /// <summary>Classifies replicables as food or drink. Kind and defaults come
    /// from the category; the tables below override per item.</summary>
    public static class Consumables
    {
        /// <summary>Food that takes both hands to carry.</summary>
        static readonly HashSet<string> TwoHanded = new HashSet<string>
        {
            "pizza", "roastchicken", "cake", "cheesecake", "fruitbowl",
        };

        /// <summary>Drinks whose category does not say so.</summary>
        static readonly HashSet<string> AlienDrinks =
            new HashSet<string> {"bloodwine", "andorianale", "kanar", "slugocola"};

        /// <summary>
        /// Filled by Info, keyed by item id and never cleared, so the tables below shape an id only
        /// on its first lookup.
        /// </summary>
        static readonly Dictionary<string, ConsumableInfo> infos =
            new Dictionary<string, ConsumableInfo>();

        /// <summary>Tags added on top of the category defaults.</summary>
        static readonly Dictionary<string, FoodTag> TagAdd = BuildTags();

        /// <summary>Default tags that some items lose.</summary>
        static readonly Dictionary<string, FoodTag> TagRemove =
            new Dictionary<string, FoodTag>
            {
                {"chips", FoodTag.Sweet}, {"popcorn", FoodTag.Sweet},
                {"nachos", FoodTag.Sweet}, {"cheesecrackers", FoodTag.Sweet},
                {"pretzel", FoodTag.Sweet}, {"bitterballen", FoodTag.Sweet},
            };

        /// <summary>Per-item (nourishment, hydration, energy, mood), overriding
        /// the category row.</summary>
        static readonly Dictionary<string, float[]> Tune = new Dictionary<string, float[]>
        {
            {"water",       new[] {0f, 0.9f, 0f, 0f}},
            {"sparkling",   new[] {0f, 0.85f, 0f, 0.05f}},
            {"coffee",      new[] {0.02f, 0.4f, 0.5f, 0.15f}},
            {"espresso",    new[] {0.02f, 0.2f, 0.6f, 0.15f}},
            {"raktajino",   new[] {0.05f, 0.4f, 0.8f, 0.2f}},
            {"cola",        new[] {0.1f, 0.5f, 0.35f, 0.15f}},
            {"slugocola",   new[] {0.1f, 0.5f, 0.4f, 0.1f}},
            {"pizza",       new[] {0.9f, 0.05f, 0.35f, 0.3f}},
            {"roastchicken",new[] {1f, 0.1f, 0.4f, 0.3f}},
            {"salad",       new[] {0.5f, 0.2f, 0.2f, 0.05f}},
            {"soup",        new[] {0.5f, 0.4f, 0.2f, 0.25f}},
            {"apple",       new[] {0.2f, 0.1f, 0.2f, 0.1f}},
            {"cake",        new[] {0.4f, 0f, 0.35f, 0.35f}},
            {"betachoc",    new[] {0.2f, 0f, 0.3f, 0.4f}},
            {"durian",      new[] {0.5f, 0.1f, 0.3f, -0.1f}},
            {"gagh",        new[] {0.6f, 0.1f, 0.4f, 0.1f}},
            {"bloodwine",   new[] {0.05f, 0.4f, 0.2f, 0.3f}},
            {"synthehol",   new[] {0.05f, 0.4f, 0.1f, 0.25f}},
        };

        /// <summary>
        /// Every non-null definition counts as food or drink except the PADD, whatever its
        /// category.
        /// </summary>
        public static bool IsConsumable(Replicables.Def d)
        {
            return d != null && d.id != PaddItem.Id;
        }

        /// <summary>Two-handed food: a plate, or anything too big for one hand.</summary>
        public static bool IsTwoHanded(Replicables.Def d)
        {
            // Decided only by the TwoHanded id list; the category plays no part.
            return d != null && TwoHanded.Contains(d.id);
        }

        public static bool IsDrink(Replicables.Def d)
        {
            // A drink by category, or by id from AlienDrinks regardless of category.
            return d != null && (d.category == ReplicaCategory.HotDrink
                || d.category == ReplicaCategory.ColdDrink
                || AlienDrinks.Contains(d.id));
        }

        public static bool IsHot(Replicables.Def d)
        {
            // Only the HotDrink category counts; food tagged Hot, such as soup, still returns
            // false here.
            return d != null && d.category == ReplicaCategory.HotDrink;
        }

        /// <summary>Portions in one mug/bowl/plate.</summary>
        public static int Portions(Replicables.Def d)
        {
            // Null and the PADD have no portions.
            if (!IsConsumable(d)) return 0;
            // Checked before the category, so a two-handed item gets 6 portions even if its
            // category is Snack.
            if (IsTwoHanded(d)) return 6;
            switch (d.category)
            {
                case ReplicaCategory.HotDrink:
                // Drinks get 4 portions, snacks 3, meals and every other category 6.
                case ReplicaCategory.ColdDrink: return 4;
                case ReplicaCategory.Snack: return 3;
                default: return 6;
            }
        }

        /// <summary>
        /// Arguments are who consumed, the item id, the fraction consumed and the item's info, in
        /// the order Raise passes them.
        /// </summary>
        public static event System.Action<string, string, float, ConsumableInfo> OnConsumed;

        public static void Raise(string who, string itemId, float fractionConsumed, ConsumableInfo info)
        {
            OnConsumed?.Invoke(who, itemId, fractionConsumed, info);
        }

        /// <summary>
        /// With no session or offline this is "player:local"; online it is "player:" followed by
        /// the session's own peer as text.
        /// </summary>
        public static string LocalId
        {
            get
            {
                var session = Enterprise.Net.NetSession.Instance;
                if (session == null || !session.IsOnline) return "player:local";
                return "player:" + session.MyPeer.ToString();
            }
        }

        /// <summary>
        /// Each stage overrides the one before it. For example, bloodwine ends with the Tune values
        /// 0.05, 0.4, 0.2, 0.3 whatever its category gave, plus the Fancy tag. Mocha gains
        /// Caffeinated, Sweet and Comfort on top of its category tags.
        /// </summary>
        public static ConsumableInfo Info(Replicables.Def d)
        {
            if (!IsConsumable(d)) return null;
            if (infos.TryGetValue(d.id, out var info)) return info;

            info = new ConsumableInfo { id = d.id };
            switch (d.category)
            {
                case ReplicaCategory.HotDrink:
                    info.kind = ConsumeKind.HotDrink;
                    info.nourishment = 0.05f; info.hydration = 0.5f; info.energy = 0.1f; info.mood = 0.1f;
                    info.tags = FoodTag.Hot;
                    break;
                case ReplicaCategory.ColdDrink:
                    info.kind = ConsumeKind.ColdDrink;
                    info.nourishment = 0.05f; info.hydration = 0.6f; info.energy = 0.05f; info.mood = 0.05f;
                    break;
                case ReplicaCategory.Meal:
                    info.kind = ConsumeKind.Meal;
                    info.nourishment = 0.7f; info.hydration = 0.1f; info.energy = 0.3f; info.mood = 0.15f;
                    break;
                case ReplicaCategory.Snack:
                    info.kind = ConsumeKind.Snack;
                    info.nourishment = 0.25f; info.hydration = 0f; info.energy = 0.25f; info.mood = 0.2f;
                    info.tags = FoodTag.Sweet;
                    break;
                default:
                    info.kind = ConsumeKind.Alien;
                    info.nourishment = 0.5f; info.hydration = 0.2f; info.energy = 0.3f; info.mood = 0.1f;
                    info.tags = FoodTag.Alien;
                    break;
            }

            // Only nourishment and hydration are reset; kind, energy, mood and tags stay as the
            // category set them.
            if (AlienDrinks.Contains(d.id))
            {
                info.nourishment = 0.05f;
                info.hydration = 0.5f;
            }

            // Adds run before removals, so an id listed in both ends without that tag. A removal
            // can also strip a category default, such as the Sweet that snacks start with.
            if (TagAdd.TryGetValue(d.id, out var add)) info.tags |= add;
            if (TagRemove.TryGetValue(d.id, out var remove)) info.tags &= ~remove;

            // Hand-tuned per-item portions. Everything not listed uses the
            // category default above.
            if (Tune.TryGetValue(d.id, out var t))
            {
                // All four values are replaced, so a tuned alien drink loses the hydration
                // override above as well.
                info.nourishment = t[0];
                info.hydration = t[1];
                info.energy = t[2];
                info.mood = t[3];
            }
            return infos[d.id] = info;
        }

        public static ConsumableInfo Info(string itemId)
        {
            // A null definition yields null through IsConsumable.
            return Info(Replicables.Find(itemId));
        }

        /// <summary>Adds a tag to every space-separated id.</summary>
        static void Tag(Dictionary<string, FoodTag> d, FoodTag tag, string ids)
        {
            // Ids are split on single spaces. Each id's stored tags are ORed with the new one, so
            // an id found in several rows keeps them all: cola ends Caffeinated | Fizzy.
            foreach (var id in ids.Split(' '))
            {
                // On a miss, existing is left as None, so an id's first tag is stored as is.
                d.TryGetValue(id, out var existing);
                d[id] = existing | tag;
            }
        }

        /// <summary>Rows are tag, then space-separated ids.</summary>
        static Dictionary<string, FoodTag> BuildTags()
        {
            // Runs once, from the TagAdd static initializer; each row gives one tag to every id in
            // its string.
            var d = new Dictionary<string, FoodTag>();
            Tag(d, FoodTag.Hot, "soup ramen curry erwtensoep stamppot lasagna plomeek leola orionstew macncheese pasta");
            Tag(d, FoodTag.Caffeinated, "coffee raktajino espresso cappuccino latte mocha icedcoffee chai tea greentea cola slugocola");
            Tag(d, FoodTag.Fizzy, "cola rootbeer gingerale sparkling slugocola andorianale");
            Tag(d, FoodTag.Sweet, "juice applejuice grapejuice lemonade fruitpunch milkshake chocmilk smoothie cocoa cider mocha pancakes fruitbowl");
            Tag(d, FoodTag.Spicy, "curry tacos padthai nachos orionstew hasperat vulcantea plomeek chai");
            Tag(d, FoodTag.Stinky, "durian denofish gornomelette leola cheesecrackers");
            Tag(d, FoodTag.Wriggly, "gagh");
            Tag(d, FoodTag.Comfort, "soup macncheese grilledcheese pasta lasagna burger pizza fries pancakes erwtensoep stamppot ramen cocoa chamomile cider chai milk applepie mocha curry");
            Tag(d, FoodTag.Fancy, "sushi synthehol synred synwhite bloodwine kanar cheesecake betachoc roastchicken cappuccino mint");
            Tag(d, FoodTag.Sticky, "pancakes poffertjes stroopwafel donut icecream tribblefluff hagelslag brownie cupcake betachoc milkshake");
            Tag(d, FoodTag.Bitter, "coffee espresso greentea raktajino prune cappuccino icedcoffee");
            Tag(d, FoodTag.Alien, "vulcantea");
            return d;
        }

        // ------------------------------------------------------------------
        // Shared sound, generated once and memoized.

        static AudioClip biteClip;
        /// <summary>
        /// Both clips start null, are synthesized on the first PlaySound that needs them, and are
        /// then shared by every caller.
        /// </summary>
        static AudioClip sipClip;

        public static void PlaySound(bool drink, Vector3 at, float volume = 0.6f)
        {
            AudioClip clip;
            // Unity's null check also treats a destroyed clip as missing, so that clip is rebuilt
            // rather than played.
            if (drink) clip = sipClip != null ? sipClip : (sipClip = MakeSip());
            else clip = biteClip != null ? biteClip : (biteClip = MakeBite());
            AudioSource.PlayClipAtPoint(clip, at, volume);
        }

        /// <summary>A bite: filtered noise, decaying, with short crunches.</summary>
        static AudioClip MakeBite()
        {
            // 0.2 s of mono at 44.1 kHz is 8820 samples; the fixed seed 11 makes the clip
            // identical every time it is built.
            int rate = 44100;
            int n = (int)(rate * 0.2f);
            var samples = new float[n];
            var rng = new System.Random(11);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // One-pole low-pass: lp moves 35% of the way toward each new noise sample,
                // softening the hiss.
                lp += (noise - lp) * 0.35f;
                // Exponential fade; at t = 0.1 s the gain is e^-2.6, about 0.07.
                float decay = Mathf.Exp(-t * 26f);
                // A crunch is louder raw noise in the first 40 samples of every 1900, limited to
                // the first 0.12 s, which gives bursts starting at samples 0, 1900 and 3800.
                float crunch = i % 1900 < 40 && t < 0.12f
                    ? ((float)rng.NextDouble() * 2f - 1f) * 0.9f : 0f;
                samples[i] = (lp * 0.8f + crunch) * decay * 0.7f;
            }
            var clip = AudioClip.Create("Bite", n, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>A drink: a low glug with falling pitch.</summary>
        static AudioClip MakeSip()
        {
            // 0.34 s at 44.1 kHz is 14994 samples, with seed 12 fixing the noise.
            int rate = 44100;
            int n = (int)(rate * 0.34f);
            var samples = new float[n];
            var rng = new System.Random(12);
            float phase = 0f, lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // env runs from 0 to nearly 1 over the clip and drives both the pitch glide and
                // the envelope.
                float env = t / 0.34f;
                float freq = Mathf.Lerp(260f, 150f, env);
                // Phase is accumulated per sample, so the tone stays continuous while its
                // frequency glides from 260 Hz down to 150 Hz.
                phase += 2f * Mathf.PI * freq / rate;
                // Tremolo at 17 Hz swings the tone's gain between 0.1 and 1.
                float wobble = 0.55f + 0.45f * Mathf.Sin(t * 2f * Mathf.PI * 17f);
                // Half-sine envelope: silent at both ends, loudest at 0.17 s.
                float shape = Mathf.Sin(Mathf.PI * Mathf.Clamp01(env));
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // A slower low-pass than the bite (12% per sample) gives duller noise.
                lp += (noise - lp) * 0.12f;
                samples[i] = (Mathf.Sin(phase) * 0.35f * wobble + lp * 0.35f) * shape * 0.8f;
            }
            var clip = AudioClip.Create("Sip", n, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
