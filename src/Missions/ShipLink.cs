using System.Collections.Generic;
using UnityEngine;
using Enterprise.Data;
using Enterprise.Player;
using Enterprise.Ship;

namespace Enterprise.Missions
{
    /// <summary>
    /// One place where the mission layer reads the shared mutable state of the
    /// ship, its sensors and the space bodies.
    /// </summary>
    public static class ShipLink
    {
        /// <summary>
        /// Null whenever no ShipManager exists, so every helper below treats a missing ship state
        /// as "nothing present" rather than failing.
        /// </summary>
        public static ShipState State =>
            ShipManager.Instance != null ? ShipManager.Instance.State : null;

        public static bool Ready => State != null;

        public static int BodyCount => SpaceBodies.All.Count;

        /// <summary>Starbases are the bodies whose name starts with this prefix.</summary>
        public const string StarbasePrefix = "STARBASE";

        /// <summary>
        /// Out-of-range indexes, negative ones included, give null instead of throwing, which is
        /// why callers can pass -1 or a stale index.
        /// </summary>
        public static SpaceBody Body(int i) =>
            i >= 0 && i < SpaceBodies.All.Count ? SpaceBodies.All[i] : null;

        public static string BodyName(int i)
        {
            var b = Body(i);
            return b != null ? b.name : "unknown";
        }

        /// <summary>“Kronos III, in orbit of Kronos”, or “Excalbia”.</summary>
        public static string Describe(int i)
        {
            var b = Body(i);
            if (b == null) return "unknown";
            if (b.parent != null)
                return b.name + ", in orbit of " + b.parent.name;
            return b.name;
        }

        // Looks a body up by name; the fallback when there is none.
        public static int FindBody(string name, int fallback)
        {
            // The first body with a matching name wins, so with duplicate names later bodies are
            // never found.
            for (int i = 0; i < SpaceBodies.All.Count; i++)
                if (SpaceBodies.All[i].name == name) return i;
            return fallback;
        }

        public static Vector3 BodyPos(int i)
        {
            var b = Body(i);
            return b != null ? b.PositionAt(SpaceBodies.Now) : Vector3.zero;
        }

        // Lays the course to a body and points the ship at it; with engage, also
        // turns the autopilot on if it isn't already.
        public static bool SetCourse(int i, bool engage)
        {
            var ship = ShipController.Instance;
            // Fails without touching the helm when there is no controller or the index names no
            // body.
            if (ship == null || Body(i) == null) return false;
            // SetTarget clears a body that is already the target, so it is only called for a new one.
            if (State == null || State.navTarget != i) ship.SetTarget(i);
            ship.AimAtTarget();
            // Only toggles when the autopilot is off, because calling toggle while it is on would
            // switch it off.
            if (engage && State != null && !State.autopilot)
                ship.ToggleAutopilot();
            return true;
        }

        public static bool StartScan(int i)
        {
            var sensors = SensorSystem.Instance;
            // Returns false without selecting anything when sensors are missing or the index is
            // invalid.
            if (sensors == null || Body(i) == null) return false;
            // Select clears a body that is already selected, so it is only called for a new one.
            if (State == null || State.sciTarget != i) sensors.Select(i);
            sensors.StartScan();
            return true;
        }

        /// <summary>The helm's full impulse speed, or 100 when there is no helm.</summary>
        public static float ImpulseSpeed =>
            ShipController.Instance != null ? ShipController.Instance.fullImpulse : 100f;

        /// <summary>A warp factor's speed: the helm's warp unit times the factor.</summary>
        public static float WarpSpeed(int factor) =>
            (ShipController.Instance != null ? ShipController.Instance.warpUnit : 600f) * factor;

        /// <summary>The sensors' current detection radius in game units.</summary>
        public static float SensorRange =>
            SensorSystem.Instance != null ? SensorSystem.Instance.scanRange : 0f;

        /// <summary>Which body the active scan holds, or -1 without sensors.</summary>
        public static int ScanTargetIndex =>
            SensorSystem.Instance != null ? SensorSystem.Instance.ScanTarget : -1;

        public static float ScanProgress =>
            SensorSystem.Instance != null ? SensorSystem.Instance.ScanProgress : 0f;
        public static float[] SensorRangeSteps => SensorSystem.RangeSteps;

        public static bool IsStarbase(int i)
        {
            var b = Body(i);
            return b != null && b.name != null && b.name.StartsWith(StarbasePrefix);
        }

        public static void AllStop()
        {
            if (ShipController.Instance != null) ShipController.Instance.AllStop();
        }

        // Distance helpers shared by the tasks that pick bodies by distance.
        public static float DistanceTo(int index)
        {
            var s = State;
            var b = Body(index);
            // An unknown body or a missing ship state reads as float.MaxValue, so such bodies sort
            // last and never count as near.
            return s == null || b == null ? float.MaxValue : SensorSystem.DistanceTo(s, b);
        }

        /// <summary>The body's standoff distance, or 0 for an unknown index.</summary>
        public static float Standoff(int index)
        {
            var b = Body(index);
            return b != null ? b.StandoffDistance : 0f;
        }

        /// <summary>
        /// The extra unit keeps a body with zero standoff reachable: standoff 10 with slack 1.6
        /// gives a threshold of 17.
        /// </summary>
        public static bool IsNear(int index, float slack) =>
            DistanceTo(index) <= Standoff(index) * slack + 1f;

        /// <summary>Random index from the nearest <paramref name="minPct"/>..<paramref name="maxPct"/>
        /// slice of the bodies (sorted by distance), skipping <paramref name="avoid"/>.
        /// Stars and starbases are left out.</summary>
        public static int PickBody(System.Random rng, int avoid, float minPct, float maxPct)
        {
            var all = new List<int>();
            // Only indexes 0 to 30 are considered, matching the 31 bits of the scan mask.
            for (int i = 0; i < SpaceBodies.All.Count && i <= 30; i++)
                if (!SpaceBodies.All[i].isStar && !IsStarbase(i)) all.Add(i);
            if (all.Count == 0) return -1;

            all.Sort((a, b) => DistanceTo(a).CompareTo(DistanceTo(b)));
            // Floor for the lower bound and ceiling for the upper one, clamped so the slice always
            // holds at least one body. With 10 bodies, 0.2 to 0.45 gives indexes 2 to 4.
            int min = Mathf.Clamp(Mathf.FloorToInt(minPct * all.Count), 0, all.Count - 1);
            int max = Mathf.Clamp(Mathf.CeilToInt(maxPct * all.Count), min + 1, all.Count);

            var pool = new List<int>();
            for (int k = min; k < max; k++) if (all[k] != avoid) pool.Add(all[k]);
            // When avoid was the only candidate in the slice, the pick falls back to every
            // eligible body, so it may return avoid after all.
            if (pool.Count == 0) pool.AddRange(all);
            return pool[rng.Next(pool.Count)];
        }

        // Scan state is one bit per body index in the ship state.
        public static bool IsScanned(int i)
        {
            var s = State;
            // Indexes above 30 are refused because shifting 1 by 31 or more would reach the sign
            // bit or wrap around.
            return s != null && i >= 0 && i <= 30 && (s.scannedMask & (1 << i)) != 0;
        }

        public static void ClearScan(int i)
        {
            var s = State;
            if (s != null && i >= 0 && i <= 30) s.scannedMask &= ~(1 << i);
        }

        // Shield/hull normalisation: “full” is the highest level seen so far.
        public static float RefHull, RefShields;

        public static void TrackReference()
        {
            var s = State;
            if (s == null) return;
            // The reference values only ever rise, so a ship that starts damaged treats its best
            // level seen so far as full.
            if (s.hull > RefHull) RefHull = s.hull;
            if (s.shields > RefShields) RefShields = s.shields;
        }

        // Read helpers shared by the task widgets, so a panel never has to reach
        // into a task class for its live numbers. Empty/zero when nothing present.
        public static int Warp => State?.warpFactor ?? 0;
        public static bool Autopilot => State != null && State.autopilot;
        public static int NavTarget => State?.navTarget ?? -1;
        public static int ScannedMask => State?.scannedMask ?? 0;
        public static float Hull => State?.hull ?? 0;

        // Bridge messages are each a count plus the latest text.
        public static int AlertCount => ShipController.Instance != null ? ShipController.Instance.AlertCount : 0;
        public static string AlertText => ShipController.Instance != null ? ShipController.Instance.Alert : null;
        public static bool AlertDanger => ShipController.Instance != null && ShipController.Instance.AlertDanger;
        public static int EngMessageCount => EngineeringSystem.Instance != null ? EngineeringSystem.Instance.MessageCount : 0;
        public static string EngMessage => EngineeringSystem.Instance != null ? EngineeringSystem.Instance.Message : null;
        public static bool EngMessageDanger => EngineeringSystem.Instance != null && EngineeringSystem.Instance.MessageDanger;
        public static int SciMessageCount => SensorSystem.Instance != null ? SensorSystem.Instance.MessageCount : 0;
        public static string SciMessage => SensorSystem.Instance != null ? SensorSystem.Instance.Message : null;
        public static bool SciMessageDanger => SensorSystem.Instance != null && SensorSystem.Instance.MessageDanger;
        // EngineeringSystem.Brownout is the fraction of power delivered (1 = healthy); readers want the shortfall.
        public static float Brownout => EngineeringSystem.Instance != null ? 1f - EngineeringSystem.Instance.Brownout : 0f;
        public static float Shields => State?.shields ?? 0;
        public static float CoreTemp => State?.coreTemp ?? 0f;
        public static float Speed => State?.speed ?? 0f;
        public static float Yaw => State?.yaw ?? 0f;
        public static float Pitch => State?.pitch ?? 0f;
        public static float Impulse => State?.impulse ?? 0f;
        public static Vector3 Position => State != null ? new Vector3(State.posX, State.posY, State.posZ) : Vector3.zero;
        public static string AutopilotStatus => ShipController.Instance != null ? ShipController.Instance.AutopilotStatus : null;
        public static float PowerCapacity => EngineeringSystem.Instance != null ? EngineeringSystem.Instance.Capacity : 0f;
        public static float PowerAllocated => EngineeringSystem.Instance != null ? EngineeringSystem.Instance.Allocated : 0f;

        /// <summary>How many of the non-star bodies have been scanned so far.</summary>
        public static void ScanCounts(out int scanned, out int total)
        {
            scanned = 0; total = 0;
            // Counts only indexes 0 to 30, the ones the scan mask can hold.
            for (int i = 0; i < SpaceBodies.All.Count && i <= 30; i++)
            {
                if (SpaceBodies.All[i].isStar) continue;
                total++;
                if (IsScanned(i)) scanned++;
            }
        }

        /// <summary>Index + distance of the closest non-star body, or -1 with no bodies.</summary>
        public static int NearestBody(out float distance)
        {
            int best = -1;
            distance = float.MaxValue;
            // Unlike PickBody, this scans every body, starbases and indexes past 30 included.
            for (int i = 0; i < SpaceBodies.All.Count; i++)
            {
                if (SpaceBodies.All[i].isStar) continue;
                float d = DistanceTo(i);
                if (d < distance) { distance = d; best = i; }
            }
            return best;
        }

        // ---- seated-at-a-station guard (shared) ----
        public static bool Seated => PlayerController.CurrentSeat != null;

        public static bool SeatedInCaptainChair()
        {
            var seat = PlayerController.CurrentSeat;
            if (seat == null) return false;
            // Walks up the parents as well, so a seat nested under the chair object still counts.
            for (var t = seat; t != null; t = t.parent)
                if (t.name.Contains("CaptainChair")) return true;
            return false;
        }

        public static Transform CaptainChair()
        {
            var chair = GameObject.Find("CaptainChair");
            return chair != null ? chair.transform : null;
        }

        public static PlayerController Player() =>
            Object.FindFirstObjectByType<PlayerController>();
    }
}
