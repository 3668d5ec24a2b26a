using UnityEngine;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    /// <summary>
    /// Which room a position is in, and its deck - read from position alone.
    /// </summary>
    public static class Rooms
    {
        public const int Bridge = 0;
        public const int Medbay = 1;
        public const int Office = 2;
        public const int Corridor = 3;
        public const int Hallway = 4;
        public const int Mess = 5;

        /// <summary>
        /// Crew cabins: 100 + the cabin's index in CabinList.
        /// </summary>
        public const int CabinBase = 100;

        public static int Of(Vector3 world)
        {
            // Checks are in order of priority: sickbay, then mess rooms, then crew deck, and
            // anything else counts as the bridge.
            if (Sickbay.Instance != null && Sickbay.IsInside(world))
            {
                // The office is its own room inside the sickbay.
                return Sickbay.InOffice(world) ? Office : Medbay;
            }
            int m = MessDeck.RoomOf(world);
            // MessDeck.RoomOf gives a negative number outside the mess rooms, and otherwise the
            // room id itself.
            if (m >= 0) return m;
            if (CrewDeck.IsOnDeck(world))
            {
                var q = Quarters.Instance;
                var cabin = q != null ? q.CabinAt(world) : null;
                // On the crew deck but in no cabin is the corridor.
                return cabin != null ? CabinBase + System.Array.IndexOf(CabinList.All, cabin.def) : Corridor;
            }
            return Bridge;
        }

        /// <summary>
        /// Which deck the position is on: 2 for the sickbay and the mess
        /// rooms, 1 for the crew deck, 0 otherwise.
        /// </summary>
        public static int DeckOf(Vector3 world)
        {
            // Must keep the same order as Of, so a position's room and its deck agree.
            if (Sickbay.Instance != null && Sickbay.IsInside(world)) return 2;
            if (MessDeck.RoomOf(world) >= 0) return 2;
            return CrewDeck.IsOnDeck(world) ? 1 : 0;
        }
    }
}
