using System;
using System.Collections.Generic;

namespace Enterprise.Net
{
    /// <summary>What one player is allowed to do on the ship, kept between visits.</summary>
    [Serializable]
    public class SavedProfile
    {
        /// <summary>
        /// Stored by name, so a profile carries across visits.
        /// </summary>
        public string name;
        public int role;             // Role
        public int rank;             // Rank
        /// <summary>
        /// Clearance is kept in the range 1 to 5, matching the five console tiles.
        /// </summary>
        public int clr;              // 1..5
        public List<string> grants = new List<string>();
    }

    [Serializable]
    public class SavedProfiles
    {
        public List<SavedProfile> list = new List<SavedProfile>();
    }
}
