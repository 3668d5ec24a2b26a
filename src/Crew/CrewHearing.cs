using Enterprise.Deck;

namespace Enterprise.Crew
{
    /// <summary>
    /// Who hears the ship, and where. If it is said in one room and the
    /// captain is standing elsewhere, the captain should NOT hear it; same
    /// room = they should. The voice line and the on-bridge log are
    /// different things and this is about the voice.
    /// </summary>
    public static class CrewHearing
    {
        /// <summary>1 for the sickbay stations (Medical and Nurse), 0 for
        /// every other station.</summary>
        public static int DeckGroup(CrewStation s)
        {
            // A two-way grouping that differs from the room numbers below, where Medical and Nurse
            // are in separate rooms.
            return s == CrewStation.Medical || s == CrewStation.Nurse ? 1 : 0;
        }

        /// <summary>The room a station belongs to when the officer's position
        /// is not known: Medical and Nurse have their own rooms, every other
        /// station is on room 0.</summary>
        private static int RoomOfStation(CrewStation s)
        {
            // Used as a fallback only. The room numbers must match what Rooms.Of returns for those
            // spaces, or the camera comparison in CanHear fails.
            if (s == CrewStation.Medical) return 2;
            if (s == CrewStation.Nurse) return 1;
            return 0;
        }

        /// <summary>
        /// Lookup installed from outside to find where an officer stands.
        /// Where it is unset, or finds nothing, the station's own room is
        /// the answer.
        /// </summary>
        public static PositionFinder FindPosition;

        public static int RoomOf(CrewMember c)
        {
            UnityEngine.Vector3 pos;
            // When FindPosition returns false, the station's room is used even if pos was written.
            return FindPosition != null && FindPosition(c, out pos)
                ? Rooms.Of(pos)
                : RoomOfStation(c.station);
        }

        /// <summary>Where a crew member PHYSICALLY is, if known.</summary>
        public delegate bool PositionFinder(CrewMember c, out UnityEngine.Vector3 pos);

        /// <summary>Whether a line is worth speaking AT all: lines with no
        /// officer and ship-wide lines always are; otherwise the listener
        /// has to be able to hear the officer.</summary>
        public static bool Audible(ChatLine l)
        {
            // A crewless line is always audible, so CanHear is not reached with null from here.
            return l.crew == null || IsShipWide(l.kind) || CanHear(l.crew);
        }

        /// <summary>Ship-wide lines - heard whoever and wherever the speaker
        /// is: acknowledgements, concerns, questions, computer and captain
        /// lines.</summary>
        public static bool IsShipWide(ChatKind k)
        {
            return k == ChatKind.Ack || k == ChatKind.Concern
                || k == ChatKind.Question || k == ChatKind.Computer || k == ChatKind.Captain;
        }

        /// <summary>Can the listener hear this officer speak? Same room as
        /// the main camera -> yes; different room -> no.</summary>
        public static bool CanHear(CrewMember c)
        {
            // Without an officer or a main camera nobody can be placed, so the line is heard
            // rather than dropped.
            if (c == null) return true;
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return true;
            return Rooms.Of(cam.transform.position) == RoomOf(c);
        }
    }
}
