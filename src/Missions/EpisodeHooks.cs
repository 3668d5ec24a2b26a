using System;
using System.Collections.Generic;

namespace Enterprise.Missions
{
    /// <summary>
    /// Hooks registered at startup for the episode beats: a named NPC
    /// speaking, crew competence, morale and story threads.
    /// Null = no-op / fallback.
    /// </summary>
    public static class EpisodeHooks
    {
        /// <summary>
        /// A plain delegate field, so a later registration overwrites rather than adds to the
        /// earlier one.
        /// </summary>
        public static Action<string, string> NpcSay;

        public static Func<string, string> NpcName;

        public static Func<string, float> Competence;

        public static Action<List<string>, float> Morale;

        /// <summary>
        /// Null means fallback, so callers must test it before invoking and use the bool result
        /// only when set.
        /// </summary>
        public static Func<string, string, Action<string>, bool> Story;
    }
}
