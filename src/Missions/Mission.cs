/*
 * Serializable data shapes for missions and their saved state. A Mission holds an ordered list of
 * MissionSteps, and each step carries choices and station jobs whose choices name an effect kind,
 * magnitude, duration and scoring values. MissionSave bundles the current mission and the offer,
 * past MissionRecords, counters, recent-history lists and pad messages along with play time. The
 * only behaviour here is Mission's HasStep and Step.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.Missions
{
    [Serializable]
    public class MissionChoice
    {
        public string label;              // decision-point button text
        public string result;             // shown as the crew line after the choice
        /// <summary>
        /// The effect kind, magnitude and seconds take the same form as the arguments of
        /// MissionEffects.Apply.
        /// </summary>
        public EffectKind effect;
        public float magnitude;
        public float seconds;
        public int dangerShift;
        public int discoveries;
        // scoring
        public int quality;
        public int style;
        public bool funny;
    }

    [Serializable]
    public class StationJob
    {
        public string station;
        public string title;
        public string text;
        public float seconds;
        public bool done;
        public string by;
        public float npcAt;
        public List<MissionChoice> choices = new List<MissionChoice>();
        /// <summary>
        /// Starts at -1, which is outside the index range of choices.
        /// </summary>
        public int chosen = -1;
    }

    [Serializable]
    public class MissionStep
    {
        public StepType type;
        public string title;
        public string text;
        public string bodyName;
        /// <summary>
        /// Starts at -1, which is outside any list's index range; bodyName sits beside it as text.
        /// </summary>
        public int bodyIndex = -1;
        public EffectKind effect;
        public float magnitude;
        public float seconds;
        public int defaultChoice;
        public string tag;
        public List<MissionChoice> choices = new List<MissionChoice>();
        public List<StationJob> jobs = new List<StationJob>();
    }

    [Serializable]
    public class Mission
    {
        public string id;
        public MissionKind kind;
        public string title;
        public string locationName;

        // ---- generation inputs
        public int seed;
        public string epType;
        public string teaser;
        public string recipe;

        // ---- progress
        public int stepIndex;
        public bool stepEntered;
        public float stepStartedAt;
        public float stepHold;
        public List<MissionStep> steps = new List<MissionStep>();

        // ---- consequences
        public int danger;
        public int discoveries;
        public float refHull;                // ship status at episode start
        public float refShields;
        public int pendingFunny;

        // ---- play style
        public int boldness;
        public int caution;
        public int kindness;

        // ---- deadline
        public float hurry;

        public List<string> stationsUsed = new List<string>();
        public List<string> crewLines = new List<string>();

        // ---- the ending
        public string endBold;
        public string endCareful;
        public string endKind;
        public string debrief;

        /// <summary>
        /// True only for 0 ≤ stepIndex &lt; steps.Count; with three steps, stepIndex 3 makes Step
        /// return null instead of throwing.
        /// </summary>
        public bool HasStep => stepIndex >= 0 && stepIndex < steps.Count;
        public MissionStep Step => HasStep ? steps[stepIndex] : null;
    }

    [Serializable]
    public class MissionRecord
    {
        public string title;
        public MissionKind kind;
        public string outcome;
        public int discoveries;
        public int danger;
        public string stardate;
    }

    // Notes that arrive on the pads.
    [Serializable]
    public class PadMessage
    {
        public string sender;            // who wrote it
        public string title;             // short subject line
        public string body;
        public string stardate;
        public float t;
        public bool read;
        public bool isOrders;
    }

    [Serializable]
    public class MissionSave
    {
        /// <summary>
        /// Defaults to 1 for a newly created save.
        /// </summary>
        public int version = 1;
        public float playSeconds;
        public float nextMissionAt = 20f;
        /// <summary>
        /// Starts as a fresh Mission rather than null; hasCurrent is kept as a separate flag next
        /// to it.
        /// </summary>
        public Mission current = new Mission();
        public List<MissionRecord> history = new List<MissionRecord>();
        public int missionCounter;

        public bool hasCurrent;
        public bool hasOffer;
        /// <summary>
        /// Like current, this is never null by default, and hasOffer is the separate flag for it.
        /// </summary>
        public Mission offer = new Mission();
        public int episodeCounter;
        /// <summary>
        /// Starts at -1, the same value Mission.bodyIndex starts with.
        /// </summary>
        public int lastBodyIndex = -1;
        public List<string> recentTypes = new List<string>();
        public List<string> recentPlaces = new List<string>();
        public List<string> recentProblems = new List<string>();
        public List<string> recentStations = new List<string>();
        public List<PadMessage> messages = new List<PadMessage>();
    }
}
