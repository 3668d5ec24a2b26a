/*
 * Samples ShipLink on a fixed unscaled interval and writes a ship entry to LogBook.Instance
 * whenever a watched value differs from the copy it kept last time. The first sample that finds
 * both LogBook.Instance and ShipLink.Ready only records the current values, so nothing is logged
 * for the starting state. After that, each check compares a fresh value with its stored copy, logs
 * the change and then stores the new value.
 */
using UnityEngine;
using Enterprise.Ship;

namespace Enterprise.Missions
{
    /// <summary>
    /// The Captain's Log captures the starship's own record: a passive observer
    /// that notices arrivals, scan completions, warp changes and damage, and files
    /// them under the starship. It owns no game state — it only watches ShipLink.
    /// </summary>
    public class ShipLogger : MonoBehaviour
    {
        /// <summary>How often to sample, in unscaled seconds.</summary>
        public float pollSeconds = 0.5f;

        /// <summary>How close counts as "arrived", as a multiple of the body's
        /// standoff distance.</summary>
        public float arrivalSlack = 1.6f;

        /// <summary>
        /// Last-seen values compared on each poll; Baseline overwrites all of them before the first
        /// comparison.
        /// </summary>
        int lastWarp;
        int lastNav = -2;
        int lastMask;
        int lastAlert;
        int lastEng;
        int lastSci;
        bool lastAuto;
        float lastHullRatio = 1f;
        bool inBrownout;
        /// <summary>
        /// -2 means "not arrived anywhere"; no nav index, not even the -1 for no target, can equal
        /// it.
        /// </summary>
        int arrivedAt = -2;
        float next;
        bool init;

        void Update()
        {
            if (LogBook.Instance == null || !ShipLink.Ready) return;
            // Unscaled time keeps sampling while GameFreeze holds timeScale at 0.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + pollSeconds;

            if (!init) { Baseline(); init = true; return; }  // start from actual state — no boot spam
            Poll();
        }

        /// <summary>
        /// RefHull is the highest hull seen, kept by TrackReference; until it is set the hull
        /// counts as full. Hull 60 with RefHull 80 gives 0.75.
        /// </summary>
        float HullRatio() => ShipLink.RefHull > 0 ? ShipLink.Hull / ShipLink.RefHull : 1f;

        void Baseline()
        {
            lastWarp = ShipLink.Warp;
            lastNav = ShipLink.NavTarget;
            lastMask = ShipLink.ScannedMask;
            lastAlert = ShipLink.AlertCount;
            lastEng = ShipLink.EngMessageCount;
            lastSci = ShipLink.SciMessageCount;
            lastAuto = ShipLink.Autopilot;
            lastHullRatio = HullRatio();
            inBrownout = ShipLink.Brownout > 0.05f;
        }

        void Poll()
        {
            var log = LogBook.Instance;

            int warp = ShipLink.Warp;
            if (warp != lastWarp)
            {
                // 0 to 3 logs "Engaging warp 3.", 3 to 0 logs "Dropped out of warp.", and 3 to 5
                // logs "Warp factor changed to 5.".
                if (lastWarp == 0 && warp > 0) log.AddShip($"Engaging warp {warp}.");
                else if (warp == 0) log.AddShip("Dropped out of warp.");
                else log.AddShip($"Warp factor changed to {warp}.");
                lastWarp = warp;
            }

            bool auto = ShipLink.Autopilot;
            if (auto != lastAuto)
            {
                log.AddShip(auto ? "Autopilot engaged." : "Autopilot disengaged.");
                lastAuto = auto;
            }

            int nav = ShipLink.NavTarget;
            if (nav != lastNav)
            {
                // A cleared course (-1) has no body, so it is stored without a log line.
                if (ShipLink.Body(nav) != null) log.AddShip($"Course laid in for {ShipLink.BodyName(nav)}.");
                lastNav = nav;
                arrivedAt = -2;  // re-arm arrival for the new destination
            }
            if (ShipLink.Body(nav) != null)
            {
                // Hysteresis stops repeated arrival lines. With standoff 10, arrival is logged
                // within 17 units (10 x 1.6 + 1) and re-armed only beyond 35 (10 x 3 + 5).
                if (arrivedAt != nav && ShipLink.IsNear(nav, arrivalSlack))
                {
                    log.AddShip($"Arrived at {ShipLink.BodyName(nav)}.");
                    arrivedAt = nav;
                }
                else if (arrivedAt == nav && ShipLink.DistanceTo(nav) > ShipLink.Standoff(nav) * 3f + 5f)
                {
                    arrivedAt = -2;
                }
            }

            int mask = ShipLink.ScannedMask;
            if (mask != lastMask)
            {
                // Bits 0 to 30 match IsScanned; only newly set bits are logged, and cleared bits
                // are just absorbed into lastMask.
                for (int i = 0; i <= 30; i++)
                {
                    bool now = (mask & (1 << i)) != 0, was = (lastMask & (1 << i)) != 0;
                    if (now && !was) log.AddShip($"Science: scan of {ShipLink.BodyName(i)} complete.");
                }
                lastMask = mask;
            }

            // Captured messages — written once each, by count, since bridge messages expire.
            int alert = ShipLink.AlertCount;
            // If several messages land within one interval, only the latest text is written. An
            // empty text still advances the count.
            if (alert != lastAlert)
            {
                var text = ShipLink.AlertText;
                if (!string.IsNullOrEmpty(text)) log.AddShip("Helm: " + text, ShipLink.AlertDanger);
                lastAlert = alert;
            }
            int eng = ShipLink.EngMessageCount;
            if (eng != lastEng)
            {
                var text = ShipLink.EngMessage;
                if (!string.IsNullOrEmpty(text)) log.AddShip("Engineering: " + text, ShipLink.EngMessageDanger);
                lastEng = eng;
            }
            int sci = ShipLink.SciMessageCount;
            if (sci != lastSci)
            {
                var text = ShipLink.SciMessage;
                if (!string.IsNullOrEmpty(text)) log.AddShip("Science: " + text, ShipLink.SciMessageDanger);
                lastSci = sci;
            }

            // A shortfall above 5% of power counts as brownout, and each edge in either direction
            // is logged once.
            bool brown = ShipLink.Brownout > 0.05f;
            if (brown != inBrownout)
            {
                log.AddShip(brown ? "Power brownout: systems are being throttled." : "Power balance restored.", brown);
                inBrownout = brown;
            }

            float ratio = HullRatio();
            // The mark moves only on a logged drop, so small losses add up. From 1.0, a ratio of
            // 0.97 is not logged, but 0.94 logs "94%" and becomes the new mark.
            if (ratio < lastHullRatio - 0.05f)
            {
                log.AddShip($"Hull integrity at {Mathf.RoundToInt(ratio * 100)}%.", true);
                lastHullRatio = ratio;
            }
            else if (ratio > lastHullRatio)
            {
                lastHullRatio = ratio;  // repairs raise the mark silently — track, don't log
            }
        }
    }
}
