using System.Collections.Generic;
using UnityEngine;
using Enterprise.Data;
using Enterprise.Missions;

namespace Enterprise.Ship
{
    /// <summary>
    /// Power, damage, and repairs.
    ///
    /// POWER MODEL. Every powered system has a reactor draw
    /// and a desired output. The warp core has a power RATING - the most power
    /// it can supply, which falls as the core takes damage. When the sum of
    /// allocations exceeds that rating, every powered system is scaled down
    /// (brownout) and the core runs hotter.
    ///
    /// DAMAGE MODEL
    ///  - A damaged system performs proportionally worse.
    ///  - A damaged system draws extra power (a struggling conduit).
    ///  - Sitting above rating while hot drives the core toward breach.
    ///  - Random failures are weighted toward high-draw systems, mirroring
    ///    Star Trek 2 where the transporter and shields were the usual targets.
    ///
    /// AUTO ENGINEER is a simple priority allocator and is toggled
    /// on by default. Manual allocation turns it off.
    /// </summary>
    public class EngineeringSystem : MonoBehaviour
    {
        public static EngineeringSystem Instance { get; private set; }

        public const float NominalPower = 100f;
        public const float MaxPower = 150f;

        [Header("Reactor")]
        public float baseCapacity = 480f;

        [Header("Repairs")]
        public int repairTeams = 2;
        public float repairRate = 0.025f;  // integrity restored per second per team

        [Header("Failures")]
        public bool randomFailures = true;
        public float failureIntervalSeconds = 120f;

        public ShipState State => ShipManager.Instance != null ? ShipManager.Instance.State : null;

        /// <summary>Warp core capacity after damage - the ceiling on total draw.</summary>
        public float Capacity { get; private set; }
        /// <summary>Total power the powered systems are asking for.</summary>
        public float Allocated { get; private set; }
        /// <summary>How much of their request the systems are actually getting.</summary>
        public float Brownout { get; private set; } = 1f;

        public string Message { get; private set; } = "";
        public bool MessageDanger { get; private set; }
        public float MessageTime { get; private set; }
        public int MessageCount { get; private set; }

        float autoTimer;            // Auto engineer re-evaluates once a second.
        float failureClock;
        float nextFailure;

        public int TeamsBusy
        {
            get
            {
                var s = State;
                if (s == null) return 0;
                int n = 0;
                foreach (var sys in s.systems) if (sys.repairing) n++;
                return n;
            }
        }

        private void Awake() { Instance = this; Message = ""; Brownout = 1f; Capacity = baseCapacity; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            var s = State;
            if (s == null) return;

            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // Clients skip setup and simulation but still derive Capacity, Allocated and Brownout
            // locally, so Factor reads the same on every machine.
            if (!NetGate.IsClient) Prepare(s);

            Capacity = CalcCapacity(s);
            Allocated = CalcAllocated(s);
            // Brownout is the fraction of its request each powered system gets. Example: Allocated
            // 600 against Capacity 480 gives 0.8. Max(1, Allocated) is only a divide guard.
            Brownout = Allocated > Capacity ? Capacity / Mathf.Max(1f, Allocated) : 1f;

            // Everything below changes shared ship state, so only the non-client side runs it.
            if (NetGate.IsClient) return;

            if (s.autoEngineer) RunAuto(s, dt);

            UpdateCore(s, dt);
            UpdateFailures(s, dt);
            UpdateRepairs(s, dt);
            UpdateOnline(s);
        }

        // -------------------------------------------------------------------- setup

        void Prepare(ShipState s)
        {
            // The core is added on demand because CalcCapacity and CoreBreach look it up by id.
            if (s.GetSystem("core") == null)
                s.systems.Add(new ShipSystemState("core", "Warp Core"));

            // Defaults are applied once per ShipState, so a resumed state keeps its own
            // allocation.
            if (!s.engineeringInit)
            {
                ApplyDefaults(s);
                s.engineeringInit = true;
            }
        }

        /// <summary>Nominal allocation: everything warp drive needs, nothing spare.</summary>
        static void ApplyDefaults(ShipState s)
        {
            foreach (var id in PoweredIds)
            {
                var sys = s.GetSystem(id);
                if (sys != null) sys.power = DefaultPower(id);
            }
        }

        static float DefaultPower(string id)
        {
            switch (id)
            {
                case "impulse":     return 100f;
                case "warp":        return 100f;
                case "sensors":     return 80f;
                case "shields":     return 60f;
                case "weapons":     return 40f;
                case "lifesupport": return 100f;
                // Ids without a case, such as the core, get no allocation.
                default:            return 0f;  
            }
        }

        /// <summary>
        /// The order here must match the index slots in AutoTargets (t[0]..t[5]).
        /// </summary>
        public static readonly string[] PoweredIds =
        {
            "impulse", "warp", "sensors", "shields", "weapons", "lifesupport"
        };

        // ------------------------------------------------------------- reactor math

        float CalcCapacity(ShipState s)
        {
            var core = s.GetSystem("core");
            float integrity = core != null ? Mathf.Clamp01(core.integrity) : 1f;
            // A wrecked core still owes something for life support and shields.
            return baseCapacity * (0.4f + 0.6f * integrity);
        }

        float CalcAllocated(ShipState s)
        {
            float total = 0f;
            foreach (var id in PoweredIds)
            {
                var sys = s.GetSystem(id);
                // Offline systems draw nothing. Each allocation is clamped to 0..MaxPower, so one
                // value cannot exceed 150 of the total.
                if (sys != null && sys.online) total += Mathf.Clamp(sys.power, 0f, MaxPower);
            }
            return total;
        }

        // ---------------------------------------------------------- system factors

        /// <summary>
        /// Combined performance of a system: 1.0 nominal, lower when starved of
        /// power or damaged. Used for thrust, sensor range, shield strength,
        /// phaser damage, and so on.
        /// </summary>
        public float Factor(string id)
        {
            var s = State;
            if (s == null) return 1f;
            var sys = s.GetSystem(id);
            if (sys == null) return 1f;
            // An offline system gives zero output whatever its power. A missing system or missing
            // state counts as nominal (1).
            if (!sys.online) return 0f;

            // 100 power is nominal; over-volting buys a little more output.
            float fromPower = Mathf.Clamp(sys.power, 0f, MaxPower) * Brownout / NominalPower;
            // Capped at 1.25. Example: 150 power at full brownout and full integrity gives 1.5,
            // which is held to 1.25. 100 power at 0.5 integrity gives 0.5.
            return Mathf.Min(1.25f, fromPower * Mathf.Clamp01(sys.integrity));
        }

        public void SetPower(string id, float value)
        {
            if (NetGate.Intercept("Eng.SetPower", id, value)) return;

            var s = State;
            if (s == null) return;
            var sys = s.GetSystem(id);
            if (sys == null) return;

            // Any manual change hands control back to the player. Otherwise RunAuto would drift
            // the value away again on the next frame.
            if (s.autoEngineer)
            {
                s.autoEngineer = false;
                Notice("AUTO ENGINEER OFF - MANUAL POWER CONTROL", false);
            }

            // Only the other online systems count against the rating, so a request is cut to
            // whatever headroom is left. With no headroom the system is set to 0.
            float others = 0f;
            foreach (var other in PoweredIds)
            {
                var o = s.GetSystem(other);
                if (o != null && o != sys && o.online) others += Mathf.Clamp(o.power, 0f, MaxPower);
            }
            float available = Mathf.Max(0f, Capacity - others);
            // The result is always within 0..MaxPower, even when value is negative or Capacity is
            // already exceeded.
            sys.power = Mathf.Clamp(Mathf.Min(value, available), 0f, MaxPower);
        }

        public void ResetPower()
        {
            if (NetGate.Intercept("Eng.ResetPower")) return;
            var s = State;
            if (s == null) return;
            ApplyDefaults(s);
            Notice("POWER RESET TO DEFAULT SETTINGS", false);
        }

        public void ToggleAuto()
        {
            if (NetGate.Intercept("Eng.ToggleAuto")) return;
            var s = State;
            if (s == null) return;
            s.autoEngineer = !s.autoEngineer;
            Notice(s.autoEngineer ? "AUTO ENGINEER ON" : "AUTO ENGINEER OFF - MANUAL POWER CONTROL", false);
        }

        public void ToggleRepair(string id)
        {
            if (NetGate.Intercept("Eng.ToggleRepair", id)) return;
            var s = State;
            if (s == null) return;
            var sys = s.GetSystem(id);
            if (sys == null) return;

            string name = sys.displayName.ToUpper();

            if (sys.repairing)
            {
                sys.repairing = false;
                Notice("REPAIRS STOPPED: " + name, false);
                return;
            }

            // The 0.999 threshold matches the repair completion test, so a system that has just
            // been repaired cannot be sent a team again.
            if (sys.integrity >= 0.999f)
            {
                Notice(name + " IS UNDAMAGED", false);
                return;
            }

            if (TeamsBusy >= repairTeams)
            {
                Notice("ALL REPAIR TEAMS ARE BUSY", true);
                return;
            }

            sys.repairing = true;
            Notice("REPAIR TEAM SENT TO " + name, false);
        }

        public void DebugDamage()
        {
            var s = State;
            if (s == null) return;

            var candidates = new List<ShipSystemState>();
            foreach (var id in PoweredIds)
            {
                var sys = s.GetSystem(id);
                if (sys != null && sys.integrity > 0.15f) candidates.Add(sys);
            }
            if (candidates.Count == 0) { Notice("NOTHING LEFT TO DAMAGE", false); return; }

            var victim = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // Damage never takes integrity below 0.02. Only systems above 0.15 are chosen, so
            // repeated tests run out of candidates.
            victim.integrity = Mathf.Max(0.02f, victim.integrity - 0.4f);
            Notice("TEST DAMAGE: " + victim.displayName.ToUpper(), true);
        }

        // ---------------------------------------------------------------- core

        /// <summary>
        /// The warp core heats when it is over-drawing, since waste plasma cannot
        /// be vented fast enough. Past the breach temperature the core breaches:
        /// warp and the core take damage and the ship drops out of warp.
        /// </summary>
        void UpdateCore(ShipState s, float dt)
        {
            var ctrl = ShipController.Instance;
            float nominal = ctrl != null ? ctrl.fullImpulse : 100f;

            float warpCap = s.GetSystem("warp") != null
                ? Mathf.Clamp(s.GetSystem("warp").power, 0f, MaxPower) / NominalPower
                : 1f;

            float heat = 0f;

            // Heavy use of the reactor at warp raises temperatures, more so
            // the higher the warp factor and the warp allocation.
            if (s.warpFactor > 0 && s.speed > nominal * 1.5f)
                heat += (s.warpFactor / 9f) * warpCap * warpCap * 0.025f;

            // Demand approaching rating shows up as heat too, so ignoring
            // the power graph is not free.
            float loadRatio = Capacity > 1f ? Allocated / Capacity : 0f;
            // Load heat starts only above 97% of rating. Example: a load ratio of 1.25 adds 0.28 *
            // 0.05 = 0.014 per second.
            heat += Mathf.Max(0f, loadRatio - 0.97f) * 0.05f;

            // Plasma venting drags the temperature back down, more slowly under
            // warp because the nacelles will not vent at speed.
            float cool = 0.03f * (s.warpFactor > 0 ? 0.5f : 1f);

            float before = s.coreTemp;
            // Temperature is clamped to 0..1, so a breach triggers exactly when 1 is reached.
            s.coreTemp = Mathf.Clamp01(s.coreTemp + (heat - cool) * dt);

            // The before and after comparison sends each warning once per upward crossing, not
            // once every frame.
            if (before < 0.75f && s.coreTemp >= 0.75f) Notice("WARP CORE TEMPERATURE HIGH", false);
            if (before < 0.9f && s.coreTemp >= 0.9f) Notice("WARP CORE OVERLOAD IMMINENT", true);
            if (s.coreTemp >= 1f) CoreBreach(s);
        }

        void CoreBreach(ShipState s)
        {
            // Resetting to 0.5 takes the core out of breach range, so the next frame does not
            // breach again.
            s.coreTemp = 0.5f;
            Damage(s.GetSystem("warp"), 0.5f);
            Damage(s.GetSystem("core"), 0.3f);
            s.warpFactor = 0;
            // After a breach the ship keeps at least a quarter impulse.
            if (s.impulse < 0.25f) s.impulse = 0.25f;
            Notice("WARP CORE BREACH - EMERGENCY DROP FROM WARP", true);
        }

        static void Damage(ShipSystemState sys, float amount)
        {
            if (sys == null) return;
            sys.integrity = Mathf.Max(0.02f, sys.integrity - amount);
        }

        // ------------------------------------------------------------- failures

        static readonly string[] Faults =
        {
            "PLASMA LEAK IN ", "POWER SURGE IN ", "COOLANT FAULT IN ",
            "CONDUIT RUPTURE IN ", "FIELD COLLAPSE IN "
        };

        void UpdateFailures(ShipState s, float dt)
        {
            // The failure clock only advances while the ship is moving at speed 5 or more.
            if (!randomFailures || s.speed < 5f) return;

            // Failures come faster at warp. Example: at warp 4 the rate is 1.2, so a 120 s
            // interval passes in about 100 s of real time.
            float rate = 0.6f + 0.15f * s.warpFactor;
            failureClock += dt * rate;

            // A zero nextFailure means no deadline is set. Each new deadline is 0.6 to 1.4 times
            // the interval.
            if (nextFailure <= 0f) nextFailure = Random.Range(0.6f, 1.4f) * failureIntervalSeconds;
            if (failureClock < nextFailure) return;

            failureClock = 0f;
            nextFailure = 0f;
            TriggerFailure(s);
        }

        void TriggerFailure(ShipState s)
        {
            // Weight the dice toward power hogs and systems already running,
            // matching the Star Trek II tendency to take down the transporter
            // and the shields rather than something unused.
            float total = 0f;
            foreach (var id in PoweredIds)
            {
                var sys = s.GetSystem(id);
                if (sys == null || !sys.online) continue;
                // Each online system weighs 0.3 plus its power over 100. A system at 0 power can
                // still fail.
                total += 0.3f + sys.power / NominalPower;
            }
            if (total <= 0f) return;

            float roll = Random.value * total;
            foreach (var id in PoweredIds)
            {
                var sys = s.GetSystem(id);
                if (sys == null || !sys.online) continue;
                roll -= 0.3f + sys.power / NominalPower;
                // The second pass subtracts the same weights, so the system whose slice the roll
                // lands in is hit.
                if (roll > 0f) continue;

                // A fault takes 0.25 to 0.55 integrity but never goes below 0.02.
                sys.integrity = Mathf.Max(0.02f, sys.integrity - Random.Range(0.25f, 0.55f));
                Notice(Faults[Random.Range(0, Faults.Length)] + sys.displayName.ToUpper(), true);
                return;
            }
        }

        // -------------------------------------------------------------- repairs

        void UpdateRepairs(ShipState s, float dt)
        {
            foreach (var sys in s.systems)
            {
                if (!sys.repairing) continue;
                sys.integrity = Mathf.Min(1f, sys.integrity + repairRate * dt);
                // Completion sets integrity to exactly 1 and frees the team.
                if (sys.integrity >= 0.999f)
                {
                    sys.integrity = 1f;
                    sys.repairing = false;
                    Notice("REPAIRS COMPLETE: " + sys.displayName.ToUpper(), false);
                }
            }
        }

        void UpdateOnline(ShipState s)
        {
            foreach (var sys in s.systems)
            {
                // There is hysteresis: a system goes offline below 0.10 and returns only at 0.25,
                // so it cannot flicker around one threshold.
                if (sys.online && sys.integrity < 0.10f)
                {
                    sys.online = false;
                    Notice(sys.displayName.ToUpper() + " OFFLINE", true);
                }
                else if (!sys.online && sys.integrity >= 0.25f)
                {
                    sys.online = true;
                    Notice(sys.displayName.ToUpper() + " BACK ONLINE", false);
                }
            }
        }

        // ---------------------------------------------------------- auto engineer

        /// <summary>
        /// Shift power toward what the situation calls for, respecting the core
        /// rating. Weapons during combat, shields if one is depleted, sensors
        /// during a scan, warp drive when travelling fast, impulse when at rest.
        /// </summary>
        void RunAuto(ShipState s, float dt)
        {
            var targets = AutoTargets(s);

            // Drift slowly toward the target rather than stepping, so the graph
            // reads like a machine instead of a light switch.
            for (int i = 0; i < PoweredIds.Length; i++)
            {
                var sys = s.GetSystem(PoweredIds[i]);
                if (sys == null) continue;
                // Power drifts at up to 60 units per second toward its target.
                sys.power = Mathf.MoveTowards(sys.power, targets[i], 60f * dt);
            }

            // Repairs restart automatically, free teams going to the worst damage first.
            autoTimer -= dt;
            // Repair dispatch and the emergency warp drop run once a second, not every frame.
            if (autoTimer > 0f) return;
            autoTimer = 1.0f;

            AutoRepairs(s);

            // Auto drops out of warp at 0.95, before a breach at 1.0.
            if (s.warpFactor > 0 && s.coreTemp >= 0.95f)
            {
                var ctrl = ShipController.Instance;
                if (ctrl != null) ctrl.SetWarp(0);
                else s.warpFactor = 0;
                Notice("ENGINEERING: EMERGENCY DROP FROM WARP - CORE TEMPERATURE", true);
            }
        }

        float[] AutoTargets(ShipState s)
        {
            var sensors = SensorSystem.Instance;
            bool scanning = sensors != null && sensors.ScanTarget >= 0;

            var t = new float[PoweredIds.Length];
            t[0] = NominalPower;                    // impulse
            t[1] = s.warpFactor > 0 ? 110f : 80f;   // warp
            t[2] = scanning ? 120f : 80f;           // sensors
            t[3] = 60f;                             // shields
            t[4] = 40f;                             // weapons
            t[5] = NominalPower;                    // life support

            // At high temperature warp is held at 80, which cuts the warp term of UpdateCore.
            if (s.coreTemp > 0.8f) t[1] = 80f;      // run warp cooler when hot

            // Offline systems get nothing; total up the rest.
            float sum = 0f;
            for (int i = 0; i < t.Length; i++)
            {
                var sys = s.GetSystem(PoweredIds[i]);
                if (sys == null || !sys.online) { t[i] = 0f; continue; }
                sum += t[i];
            }

            // Reduce in order when over capacity.
            var order = new string[] { "weapons", "shields", "sensors", "warp", "impulse" };
            // Floors pair with the order above. Life support is never shaved in this pass.
            var floor = new float[] { 10f, 20f, 40f, 40f, 60f };
            float cap = Capacity;
            for (int i = 0; i < order.Length && sum > cap; i++)
            {
                int idx = System.Array.IndexOf(PoweredIds, order[i]);
                // Each cut is limited to the remaining excess and to the system's headroom above
                // its floor.
                float shave = Mathf.Min(sum - cap, Mathf.Max(0f, t[idx] - floor[i]));
                t[idx] -= shave;
                sum -= shave;
            }

            // Still over? Then everything scales proportionally.
            if (sum > cap && sum > 0f)
            {
                float k = cap / sum;
                for (int i = 0; i < t.Length; i++) t[i] *= k;
            }

            return t;
        }

        void AutoRepairs(ShipState s)
        {
            // Teams go to the lowest integrity first. The loop ends when teams run out or nothing
            // is left to repair.
            while (TeamsBusy < repairTeams)
            {
                ShipSystemState worst = null;
                foreach (var sys in s.systems)
                {
                    if (sys.repairing || sys.integrity >= 0.999f) continue;
                    if (worst == null || sys.integrity < worst.integrity) worst = sys;
                }
                if (worst == null) break;
                worst.repairing = true;
                Notice("ENGINEERING: REPAIRING " + worst.displayName.ToUpper(), false);
            }
        }

        // ------------------------------------------------------------- messages

        public void ApplyRemoteMessage(string message, bool danger, int count)
        {
            // Remote copies are matched on count and text, so a repeat does not reset MessageTime.
            if (count == MessageCount && message == Message) return;
            Message = message;
            MessageDanger = danger;
            MessageTime = Time.time;
            MessageCount = count;
        }

        void Notice(string message, bool danger)
        {
            Message = message;
            MessageDanger = danger;
            MessageTime = Time.time;
            // MessageCount rises on every notice. Listeners compare against it to spot new
            // messages.
            MessageCount++;
        }
    }
}
