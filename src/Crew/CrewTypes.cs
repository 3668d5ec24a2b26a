/*
 * Defines the serializable crew data: a member with stats, status and relations, a relation
 * pointing to another member by id, and the save record holding the roster, covered shifts and
 * ship time. CrewInfo turns a station into a display title, a division and lowercase keyword
 * fragments.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.Crew
{
    /// <summary>
    /// Points at another member by id. The value is signed, and the crew screen shows negative
    /// values in a separate color.
    /// </summary>
    [Serializable]
    public class CrewRelation
    {
        public string otherId;
        public int value;
    }

    [Serializable]
    public class CrewMember
    {
        public string id;
        public string name;
        public string rank;        // user can edit
        /// <summary>
        /// Joins rank and name with a space, so an empty rank leaves a leading space.
        /// </summary>
        public string DisplayName => rank + " " + name;
        public CrewSpecies species;
        public CrewStation station;
        public CrewShift shift;
        public CrewTrait traitA, traitB;

        public int competence;
        public int composure;
        public int initiative;

        public CrewStatus status;
        public double injuredUntil;     // ship seconds, only while Injured
        public double injuredFrom;      // ship seconds, only while Injured
        public int bedPlus1;            // 0 = none, else SickbayBed index + 1
        public bool protectedFlag;
        public bool killMarked;
        public bool doomed;             // committed for the current mission
        public string causeOfDeath;

        /// <summary>
        /// New members start at morale 60 and fatigue 10, which the crew screen draws against a
        /// scale of 100.
        /// </summary>
        public float morale = 60f;
        public float fatigue = 10f;

        public List<CrewRelation> relations = new List<CrewRelation>();

        public bool retired;
        public bool isReserve;          // true for the reserve officers
        public string job;

        public int voiceSeed;
        public int modelSeed;
    }

    /// <summary>Save data. Covered shifts are keyed by station + shift, never by index.</summary>
    [Serializable]
    public class CrewSave
    {
        public int version = 1;
        public int seed;
        public double shipSeconds;
        public int lastShiftIndex = -1;
        public ShipAlert alert;
        /// <summary>
        /// New crew ids are numbered from here, after the generated c0-c35.
        /// </summary>
        public int nextCrewId = 36;
        /// <summary>
        /// Each key is a station name and a shift name joined by a colon, as the crew screen builds
        /// them.
        /// </summary>
        public List<string> coverKeys = new List<string>();   // "Engineering:A"
        public List<CrewMember> roster = new List<CrewMember>();
    }

    /// <summary>Static metadata about crew stations.</summary>
    public static class CrewInfo
    {
        /// <summary>
        /// The crew screen walks stations by casting 0 through this count minus one to CrewStation.
        /// </summary>
        public const int StationCount = 9;

        public static string Title(CrewStation s)
        {
            switch (s)
            {
                case CrewStation.Command: return "Command (XO)";
                case CrewStation.Medical: return "Medical (Doctor)";
                case CrewStation.Nurse: return "Sickbay (Nurse)";
                case CrewStation.Ops: return "Operations";
                case CrewStation.Comms: return "Communications";
                // Stations not listed use their enum name as the title.
                default: return s.ToString();
            }
        }

        /// <summary>
        /// Helm joins Command in the Command division, and Science, Medical and Nurse form
        /// Sciences. Every other station falls to Operations.
        /// </summary>
        public static CrewDivision DivisionOf(CrewStation s)
        {
            switch (s)
            {
                case CrewStation.Helm:
                case CrewStation.Command: return CrewDivision.Command;
                case CrewStation.Science:
                case CrewStation.Medical:
                case CrewStation.Nurse: return CrewDivision.Sciences;
                default: return CrewDivision.Operations;
            }
        }

        /// <summary>
        /// Returns lowercase fragments for a station, building a new array on each call. Command
        /// gets an empty array.
        /// </summary>
        public static string[] Keywords(CrewStation s)
        {
            switch (s)
            {
                case CrewStation.Helm: return new[] { "helm" };
                case CrewStation.Ops: return new[] { "ops", "operations" };
                case CrewStation.Comms: return new[] { "comm" };
                case CrewStation.Science: return new[] { "scien" };
                case CrewStation.Engineering: return new[] { "engineer" };
                case CrewStation.Tactical: return new[] { "tactic" };
                case CrewStation.Medical: return new[] { "medical", "doctor", "sickbay" };
                case CrewStation.Nurse: return new[] { "nurse" };
                default: return new string[0];   // Command
            }
        }
    }
}
