/*
 * Applies mission consequences to the ship. Hull, shield and core-temperature kinds change
 * ShipLink.State at once, and SystemDamage calls EngineeringSystem.DebugDamage. The three timed
 * kinds scale an EngineeringSystem setting and keep its earlier value in a static list. Tick
 * restores and removes each timed effect whose end time has passed, and RestoreAll undoes them
 * all. The "now" values passed to Apply and Tick are compared with each other, so they must come
 * from one clock.
 */
using System.Collections.Generic;
using Enterprise.Data;
using Enterprise.Ship;
using UnityEngine;

namespace Enterprise.Missions
{
    public static class MissionEffects
    {
        /// <summary>
        /// orig holds the engineering value before the change, and origBool holds randomFailures,
        /// used only by FailureStorm.
        /// </summary>
        class Timed { public EffectKind kind; public float endsAt; public float orig; public bool origBool; }
        static readonly List<Timed> active = new List<Timed>();

        public static bool IsActive(EffectKind k)
        {
            // Only the timed kinds are ever listed, so instant kinds always report false.
            for (int i = 0; i < active.Count; i++) if (active[i].kind == k) return true;
            return false;
        }

        public static string Describe(EffectKind k)
        {
            switch (k)
            {
                case EffectKind.HullDamage:       return "Hull damage";
                case EffectKind.ShieldDrain:      return "Shields drained";
                case EffectKind.SystemDamage:     return "Systems damaged";
                case EffectKind.CoreHeat:         return "Warp core heating";
                case EffectKind.PowerFluctuation: return "Power grid unstable";
                case EffectKind.SlowRepairs:      return "Repair teams slowed";
                case EffectKind.FailureStorm:     return "Cascading system faults";
                // Kinds without a label return an empty string.
                default: return "";
            }
        }

        public static void Apply(EffectKind kind, float magnitude, float seconds, float now)
        {
            var s = ShipLink.State;
            var eng = EngineeringSystem.Instance;
            switch (kind)
            {
                case EffectKind.HullDamage:
                    if (s != null && ShipLink.RefHull > 0f)
                    {
                        // With RefHull 1000, magnitude 0.3 and hull 500, the target is 200 and the
                        // floor is 150, so hull becomes 200; a hull already at 100 stays 100,
                        // because Min never raises it.
                        float floor = ShipLink.RefHull * 0.15f; // never below 15% from this alone
                        float target = s.hull - ShipLink.RefHull * magnitude;
                        s.hull = Mathf.Min(s.hull, Mathf.Max(target, floor));
                    }
                    break;
                case EffectKind.ShieldDrain:
                    if (s != null && ShipLink.RefShields > 0f)
                        s.shields = Mathf.Max(0f, s.shields - ShipLink.RefShields * magnitude);
                    break;
                case EffectKind.SystemDamage:
                    // Calls are counted with RoundToInt but never fewer than one: magnitude 2.6
                    // gives 3 calls, and 0.2 still gives 1.
                    if (eng != null) for (int i = 0; i < Mathf.Max(1, Mathf.RoundToInt(magnitude)); i++) eng.DebugDamage();
                    break;
                case EffectKind.CoreHeat:
                    // The 0.05 minimum base lets a zero temperature still rise: coreTemp 0 with
                    // magnitude 0.5 becomes 0.025.
                    if (s != null) s.coreTemp += Mathf.Max(0.05f, s.coreTemp) * magnitude;
                    break;
                case EffectKind.PowerFluctuation:
                case EffectKind.SlowRepairs:
                case EffectKind.FailureStorm:
                    StartTimed(kind, magnitude, seconds, now, eng);
                    break;
            }
        }

        static void StartTimed(EffectKind kind, float magnitude, float seconds, float now, EngineeringSystem eng)
        {
            // Without an EngineeringSystem nothing is changed or recorded, so IsActive stays
            // false.
            if (eng == null) return;
            // Extend an existing instance rather than stacking the modifier.
            for (int i = 0; i < active.Count; i++)
                if (active[i].kind == kind) { active[i].endsAt = Mathf.Max(active[i].endsAt, now + seconds); return; }
            // Only the first instance of a kind captures orig, so a later Restore returns the
            // value from before any effect.
            var t = new Timed { kind = kind, endsAt = now + seconds };
            switch (kind)
            {
                case EffectKind.PowerFluctuation:
                    t.orig = eng.baseCapacity;
                    // Magnitude is clamped to 0..1, so 0.4 leaves 60% of the original capacity.
                    eng.baseCapacity = t.orig * (1f - Mathf.Clamp01(magnitude));
                    break;
                case EffectKind.SlowRepairs:
                    t.orig = eng.repairRate;
                    eng.repairRate = t.orig * (1f - Mathf.Clamp01(magnitude));
                    break;
                case EffectKind.FailureStorm:
                    t.orig = eng.failureIntervalSeconds;
                    t.origBool = eng.randomFailures;
                    eng.randomFailures = true;
                    // Floored at 5 seconds: an original 60 with magnitude 0.95 would give 3, which
                    // is raised to 5.
                    eng.failureIntervalSeconds = Mathf.Max(5f, t.orig * (1f - Mathf.Clamp01(magnitude)));
                    break;
            }
            active.Add(t);
        }

        static void Restore(Timed t)
        {
            var eng = EngineeringSystem.Instance;
            // With no EngineeringSystem the values are not put back, though Tick and RestoreAll
            // still drop the entry.
            if (eng == null) return;
            switch (t.kind)
            {
                case EffectKind.PowerFluctuation: eng.baseCapacity = t.orig; break;
                case EffectKind.SlowRepairs:      eng.repairRate = t.orig; break;
                case EffectKind.FailureStorm:     eng.failureIntervalSeconds = t.orig; eng.randomFailures = t.origBool; break;
            }
        }

        public static void Tick(float now)
        {
            // Runs backwards so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (now >= active[i].endsAt) { Restore(active[i]); active.RemoveAt(i); }
            }
        }

        public static void RestoreAll()
        {
            // Restores every effect whatever its end time, then empties the list so later Ticks do
            // nothing.
            for (int i = active.Count - 1; i >= 0; i--) Restore(active[i]);
            active.Clear();
        }
    }
}
