using System.Globalization;
using UnityEngine;

namespace Enterprise.Missions
{
    public static class GameClock
    {
        // Accumulated gameplay time.
        public static float PlaySeconds;

        // Fictional stardate: base stardate + units derived from play time. Cosmetic only.
        public static float stardateBase = 2259.1f;
        public static float minutesPerStardateUnit = 60f;

        public static string Stardate()
        {
            // Play seconds become minutes, then units: 3600 s is 60 min, 1 unit, giving "Stardate
            // 2260.1". Invariant culture keeps the dot on every locale.
            float sd = stardateBase + (PlaySeconds / 60f) / minutesPerStardateUnit;
            return "Stardate " + sd.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
