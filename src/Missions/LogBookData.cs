/*
 * Serializable containers that LogBook writes to JSON: the ship and captain lists of entries, each
 * with stardate text, play seconds, text and two flags.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.Missions
{
    [Serializable]
    public class LogEntry
    {
        public string stardate;
        public float t;
        public string text;
        public bool danger;
        public bool spoken;
    }

    [Serializable]
    public class LogBookData
    {
        public List<LogEntry> ship = new List<LogEntry>();
        public List<LogEntry> captain = new List<LogEntry>();
    }
}
