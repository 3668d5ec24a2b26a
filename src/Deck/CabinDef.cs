namespace Enterprise.Deck
{
    /// <summary>The designed tier of a cabin.</summary>
    public enum CabinType { Bunk, Standard, Large, Captain }

    /// <summary>
    /// One cabin, by id: which hull side, where along the main corridor, how many corridor
    /// slots the cabin spans, and its bed count.
    ///
    /// The main corridor is divided into eleven 3.5 m slots.
    /// </summary>
    public class CabinDef
    {
        public string id;     // routing / lookup key
        public string label;  // "Bunk Room 2", "Cabin 3" -- nameplate

        public CabinType type;
        public int side;      // +1 or -1: which hull side
        /// <summary>
        /// With span this keeps slot + span at or below 11, or the builder skips the cabin.
        /// </summary>
        public int slot;      // first occupied corridor slot (0..10, along the hull)
        public int span;      // slots occupied
        public int beds;

        public CabinDef(string id, string label, CabinType type, int side, int slot, int span, int beds)
        {
            this.id = id;
            this.label = label;
            this.type = type;
            this.side = side;
            this.slot = slot;
            this.span = span;
            this.beds = beds;
        }

        /// <summary>Depth of the room, by type.</summary>
        public float Depth
        {
            get
            {
                switch (type)
                {
                    case CabinType.Bunk:      return 4.5f;
                    case CabinType.Large:     return 5.0f;
                    case CabinType.Captain:   return 10.0f;
                    default:                  return 5.0f;
                }
            }
        }

        /// <summary>The room's height: 2.8 m, 3.4 m for the captain.</summary>
        public float Height => type == CabinType.Captain ? 3.4f : 2.8f;

        /// <summary>The corridor slot the door stands on: the middle of the span, rounded down.</summary>
        public int DoorSlot => slot + (span - 1) / 2;
    }

    /// <summary>The ship's cabins, and which cabin tier each rank is boarded in.</summary>
    public static class CabinList
    {
        public static readonly CabinDef[] All = new[]
        {
            // Bunk rooms.
            new CabinDef("B1", "Bunk Room 1", CabinType.Bunk, -1, 0, 1, 2),
            new CabinDef("B2", "Bunk Room 2", CabinType.Bunk, -1, 1, 1, 2),
            new CabinDef("B3", "Bunk Room 3", CabinType.Bunk, -1, 2, 1, 2),
            new CabinDef("B4", "Bunk Room 4", CabinType.Bunk, -1, 3, 1, 2),
            // Standard cabins.
            new CabinDef("S1", "Cabin 1", CabinType.Standard, -1, 4, 1, 1),
            new CabinDef("S2", "Cabin 2", CabinType.Standard, -1, 5, 1, 1),
            new CabinDef("S3", "Cabin 3", CabinType.Standard, -1, 6, 1, 1),
            new CabinDef("S4", "Cabin 4", CabinType.Standard, -1, 7, 1, 1),
            // The other side: captain's quarters over three slots and the two large cabins.
            new CabinDef("C1", "Captain's Quarters", CabinType.Captain, 1, 3, 3, 1),
            new CabinDef("L1", "Large Cabin 1", CabinType.Large, 1, 0, 2, 1),
            new CabinDef("L2", "Large Cabin 2", CabinType.Large, 1, 7, 2, 1),
        };

        public static CabinDef Find(string id)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].id == id) return All[i];
            return null;
        }

        /// <summary>Does a cabin's footprint cover this corridor slot on this side?</summary>
        public static bool Claims(int side, int slot)
        {
            for (int i = 0; i < All.Length; i++)
            {
                var d = All[i];
                if (d.side == side && slot >= d.slot && slot < d.slot + d.span) return true;
            }
            return false;
        }

        /// <summary>Is this the slot where some cabin's door stands?</summary>
        public static bool IsDoorSlot(int side, int slot)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].side == side && All[i].DoorSlot == slot) return true;
            return false;
        }

        public static string TypeName(int tier)
        {
            // Any tier but 0 to 2, -1 included, falls to captain's quarters.
            switch ((CabinType)tier)
            {
                case CabinType.Bunk:     return "bunk room";
                case CabinType.Standard: return "standard cabin";
                case CabinType.Large:    return "large cabin";
                default:                 return "captain's quarters";
            }
        }

        /// <summary>The tier a rank is boarded in: cadets and ensigns in bunk rooms, lieutenants
        /// in standard cabins, lieutenant commanders and commanders in large cabins, captains in
        /// the captain's quarters.</summary>
        public static int TierOfRank(int rank)
        {
            switch ((Enterprise.Net.Rank)rank)
            {
                case Enterprise.Net.Rank.Cadet:
                case Enterprise.Net.Rank.Ensign: return (int)CabinType.Bunk;
                case Enterprise.Net.Rank.LtJG:
                case Enterprise.Net.Rank.Lieutenant: return (int)CabinType.Standard;
                case Enterprise.Net.Rank.LtCommander:
                case Enterprise.Net.Rank.Commander: return (int)CabinType.Large;
                case Enterprise.Net.Rank.Captain: return (int)CabinType.Captain;
                // Any rank not listed gets -1, no tier.
                default: return -1;
            }
        }

        public static int TierOf(string cabinId)
        {
            var d = Find(cabinId);
            return d == null ? -1 : (int)d.type;
        }
    }
}
