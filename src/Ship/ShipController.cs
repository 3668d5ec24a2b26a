/*
 * Runs the ship's motion on the host each frame and exposes the helm commands that change it. All
 * state lives in the ShipState held by ShipManager. The commands write impulse, warp, heading
 * targets, the nav target and the autopilot flag, and Update reads them. Update then caps warp by
 * engineering and computes the commanded speed. The autopilot narrows that speed and steers, speed
 * and nose ease toward their targets, the ship moves along its nose, and every space body is
 * checked for collisions and proximity at warp. Each command first offers itself to
 * NetGate.Intercept and does nothing locally when that returns true.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Enterprise.Data;
using Enterprise.Missions;

namespace Enterprise.Ship
{
    /// <summary>Flies the ship: impulse/warp speed, heading, autopilot and the helm commands.</summary>
    public class ShipController : MonoBehaviour
    {
        [Header("Speeds (game units per second)")]
        public float fullImpulse = 100f;    // 1.0 impulse - 10 min to cross a 60,000 room
        public float warpUnit = 600f;       // warp 1 - 100s to cross a 60,000 room
        [Header("Handling")]
        public float turnImpulse = 25f;     // degrees per second at impulse
        public float turnWarp = 8f;         // degrees per second at warp speeds
        /// <summary>
        /// This rate and the two below are in units per second per second and feed
        /// Mathf.MoveTowards. warpAccel also serves as the deceleration above 105% of full impulse,
        /// both in Update and in the braking math.
        /// </summary>
        public float impulseAccel = 40f;
        public float impulseBrake = 80f;
        public float warpAccel = 4000f;
        [Header("Temporary keyboard steering (the helm panel switches this off)")]
        public bool debugKeys = true;

        // --- status for displays -------------------------------------------
        public static ShipController Instance { get; private set; }
        /// <summary>
        /// Alert, AlertDanger, AlertTime and AlertCount are written together by Notice or
        /// ApplyRemoteStatus. AlertCount rises on every notice, so a display can tell when the same
        /// text has been posted again.
        /// </summary>
        public string Alert { get; private set; }
        public bool AlertDanger { get; private set; }
        public float AlertTime { get; private set; }
        public int AlertCount { get; private set; }
        public string AutopilotStatus { get; private set; }

        public ShipState State
        {
            // Read afresh on each access, so it is null until a ShipManager exists. Every command
            // and Update stop when it is null.
            get { ShipManager m = ShipManager.Instance; return m != null ? m.State : null; }
        }

        void Awake()
        {
            // The most recent Awake wins. OnDestroy clears the instance only if it still points
            // here, so a newer controller is not unset.
            Instance = this;
            Alert = "";
            AutopilotStatus = "";
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            ShipState s = State;
            if (s == null) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // A zero delta (for example a paused game) or a client role skips the whole step.
            // Clients only receive status through ApplyRemoteStatus.
            if (NetGate.IsClient) return;

            // Keyboard input runs before the physics so its heading and throttle changes apply in
            // this same frame.
            if (debugKeys) DebugInput(s, dt);

            float now = SpaceBodies.Now;
            Vector3 p = new Vector3(s.posX, s.posY, s.posZ);

            // warp can never exceed what the engines can deliver
            LimitWarp(s);

            // --- what the current commands call for --------------------------
            float commanded = CommandedSpeed(s);
            float limit = float.MaxValue;
            AutopilotStatus = "";

            if (s.autopilot)
            {
                // If the target lookup fails, the autopilot switches itself off, and speed then
                // follows the plain command.
                SpaceBody nav = SpaceBodies.Get(s.navTarget);
                if (nav == null)
                {
                    s.autopilot = false;
                }
                else
                {
                    Vector3 to = nav.PositionAt(now) - p;
                    float dist = to.magnitude;
                    float remaining = dist - nav.StandoffDistance;

                    // steer the nose (a ship flies where it points)
                    if (dist > 1f)
                    {
                        // Yaw is measured from +Z toward +X, so a target straight along +X gives
                        // 90. Pitch is negated because a positive Euler pitch tips the nose down,
                        // so a target above gives a negative pitch.
                        s.targetYaw = Mathf.Repeat(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 360f);
                        s.targetPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(to.y / dist, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f);
                    }

                    // Arrival needs both conditions. Being within 30 units of the standoff while
                    // still above 20 units/s keeps braking instead of stopping.
                    if (remaining <= 30f && s.speed < 20f)
                    {
                        // standoff reached - put the ship on a full stop without overshooting
                        s.autopilot = false;
                        s.impulse = 0f;
                        s.warpFactor = 0;
                        commanded = 0f;
                        Notice("ARRIVED AT " + nav.name);
                    }
                    else
                    {
                        // slow down while turning, and always so we can stop at arrival
                        float error = Mathf.Abs(Mathf.DeltaAngle(s.yaw, s.targetYaw)) + Mathf.Abs(s.pitch - s.targetPitch);
                        // Error sums the yaw and pitch gaps in degrees. With fullImpulse 100, an
                        // error above 30 caps speed at 25 units/s, and above 6 it caps at 60, with
                        // the stop-speed cap applied as well.
                        float stopSpeed = StopSpeed(remaining);
                        limit = stopSpeed;
                        AutopilotStatus = "CRUISING";
                        if (stopSpeed < commanded - 1f) AutopilotStatus = "BRAKING";
                        if (error > 30f)
                        {
                            limit = Mathf.Min(limit, fullImpulse * 0.25f);
                            AutopilotStatus = "TURNING";
                        }
                        else if (error > 6f)
                        {
                            limit = Mathf.Min(limit, fullImpulse * 0.6f);
                            AutopilotStatus = "ALIGNING";
                        }
                    }
                }
            }

            // With no autopilot the limit stays at float.MaxValue, so the target is just the
            // commanded speed.
            float target = Mathf.Min(commanded, limit);

            // --- speed control: warp rates above full impulse, impulse rates below it
            float accelRate;
            // Speeding up uses warpAccel only when warp is engaged and the target exceeds 105
            // units/s. Slowing down uses warpAccel while the current speed is still above 105 and
            // impulseBrake below that.
            if (target > s.speed)
                accelRate = (s.warpFactor > 0 && target > fullImpulse * 1.05f) ? warpAccel : impulseAccel;
            else
                accelRate = (s.speed > fullImpulse * 1.05f) ? warpAccel : impulseBrake;
            s.speed = Mathf.MoveTowards(s.speed, target, accelRate * dt);

            // --- heading follows the nose: quick turns at impulse, big arcs at warp
            float turnFactor = Mathf.Lerp(turnImpulse, turnWarp, Mathf.InverseLerp(fullImpulse, warpUnit * 2f, s.speed));
            float turnRate = turnFactor * dt;
            // MoveTowardsAngle takes the short way around. Repeat keeps yaw in 0..360. Pitch uses
            // a plain MoveTowards, since it stays within ±80.
            s.yaw = Mathf.Repeat(Mathf.MoveTowardsAngle(s.yaw, s.targetYaw, turnRate), 360f);
            s.pitch = Mathf.MoveTowards(s.pitch, s.targetPitch, turnRate);

            // --- move the ship forward (the ship flies where the nose points) -----
            Vector3 forward = Quaternion.Euler(s.pitch, s.yaw, 0f) * Vector3.forward;
            p += forward * (s.speed * dt);

            // --- collision guard and straight-line safety at warp ----------------
            for (int i = 0; i < SpaceBodies.All.Count; i++)
            {
                SpaceBody b = SpaceBodies.All[i];
                Vector3 bp = b.PositionAt(now);
                Vector3 delta = p - bp;
                float dist = delta.magnitude;
                // Example: a body of radius 1000 has a clear distance of 1050. An embedded ship is
                // pushed out to 1061.5 from its centre, a little beyond the clear distance so it
                // is not caught again next frame.
                float clear = b.radius * 1.05f;     // 5% margin over the radius
                if (dist < clear)
                {
                    // embedded - push back to the surface
                    Vector3 nrm = dist > 0.001f ? delta / dist : Vector3.up;
                    p = bp + nrm * (clear * 1.01f + 1f);
                    // heading straight in is a crash - all stop, drop from warp
                    if (Vector3.Dot(forward, nrm) < 0.2f)
                    {
                        // The alert is posted only above 20 units/s, so resting against a surface
                        // does not repeat it every frame.
                        if (s.speed > 20f) Notice("COLLISION AVOIDED - ALL STOP: " + b.name, true);
                        s.speed = 0f;
                        s.impulse = 0f;
                        s.warpFactor = 0;
                        s.autopilot = false;
                    }
                }
                else if (s.warpFactor > 0 && s.speed > fullImpulse * 1.2f && dist > 0.001f)
                {
                    // drop to impulse before closing in
                    bool heading = Vector3.Dot(forward, -delta / dist) > 0.2f;
                    // Example at warp 3 (1800 units/s) near a radius 1000 body: 1200 plus about
                    // 472.5 braking plus 200 gives about 1872.5. The check only applies when the
                    // body lies within roughly 78 degrees of the nose.
                    float safe = b.radius * 1.2f + BrakingDistance(s.speed) + 200f;
                    if (heading && dist < safe)
                    {
                        s.warpFactor = 0;
                        s.impulse = 0.5f;
                        Notice("DROPPED FROM WARP - PROXIMITY: " + b.name, true);
                    }
                }
            }

            // The new position is written back only after every body has had its chance to push
            // it.
            s.posX = p.x;
            s.posY = p.y;
            s.posZ = p.z;
        }

        /// <summary>The highest warp the drive can currently deliver, as engineering allows.</summary>
        int MaxWarp()
        {
            EngineeringSystem e = EngineeringSystem.Instance;
            if (e == null) return 9;
            // Example: a warp factor of 0.5 gives floor(4.5) = 4. Factors above 1 still cap at 9.
            // The 0.001 lets a factor that should yield a whole number reach it despite rounding.
            return Mathf.Clamp(Mathf.FloorToInt(9f * Mathf.Min(1f, e.Factor("warp")) + 0.001f), 0, 9);
        }

        /// <summary>Caps the warp setting by engineering; falls to impulse if the drive is gone.</summary>
        void LimitWarp(ShipState s)
        {
            // Called every frame, so a drop in engineering output cuts the warp of a ship already
            // in flight.
            if (s.warpFactor <= 0) return;
            int max = MaxWarp();
            if (s.warpFactor <= max) return;
            if (max <= 0)
            {
                s.warpFactor = 0;
                // Leaving warp with no impulse set would bring the ship to a halt, so a quarter
                // impulse is guaranteed.
                if (s.impulse < 0.25f) s.impulse = 0.25f;
                Notice("WARP DRIVE OFFLINE - DROPPED TO IMPULSE", true);
            }
            else
            {
                s.warpFactor = max;
                Notice("WARP LIMITED TO " + max + " BY POWER AND DAMAGE", true);
            }
        }

        float CommandedSpeed(ShipState s)
        {
            EngineeringSystem e = EngineeringSystem.Instance;
            if (s.warpFactor > 0)
                return s.warpFactor * warpUnit * (e != null ? Mathf.Max(1f, e.Factor("warp")) : 1f);
            float eff = e != null ? e.Factor("impulse") : 1f;
            return s.impulse * fullImpulse * eff;
        }

        /// <summary>Distance needed to stop from this speed, whatever mix of impulse and warp it is.</summary>
        float BrakingDistance(float v)
        {
            float imp = fullImpulse * 1.05f;
            float atImp = imp * imp / (2f * impulseBrake);
            // Below 105 units/s only impulse braking applies. Example: 50 gives 2500/160 = 15.625.
            // Above it, the part above 105 is braked at warpAccel and about 68.9 units of impulse
            // braking is added.
            if (v <= imp) return v * v / (2f * impulseBrake);
            return atImp + (v * v - imp * imp) / (2f * warpAccel);
        }

        /// <summary>Highest speed that still leaves a margin for a full stop at arrival.</summary>
        float StopSpeed(float remaining)
        {
            if (remaining <= 0f) return 0f;
            float imp = fullImpulse * 1.05f;
            float atImp = imp * imp / (2f * impulseBrake);
            // This inverts BrakingDistance and keeps 90% of the result as margin. Example: 50
            // units left gives sqrt(8000) * 0.9 ≈ 80.5. 1000 left gives sqrt(11025 + 8000 * 931.1)
            // * 0.9 ≈ 2458.
            if (remaining <= atImp) return Mathf.Sqrt(2f * impulseBrake * remaining) * 0.9f;
            return Mathf.Sqrt(imp * imp + 2f * warpAccel * (remaining - atImp)) * 0.9f;
        }

        /// <summary>Clients take the alert text from the host; the autopilot status is cosmetic and informational.</summary>
        public void ApplyRemoteStatus(string alert, bool danger, int count, string autopilot)
        {
            // AlertTime is reset only when the count or text changes, so repeated status messages
            // do not restart an alert's timing. A null alert is treated as empty.
            if (count != AlertCount || (alert ?? "") != Alert)
            {
                Alert = alert ?? "";
                AlertDanger = danger;
                AlertTime = Time.time;
                AlertCount = count;
            }
            AutopilotStatus = autopilot ?? "";
        }

        void Notice(string message, bool danger = false)
        {
            Alert = message;
            AlertDanger = danger;
            AlertTime = Time.time;
            AlertCount++;
        }

        /// <summary>
        /// Any manual heading input cancels the autopilot, which would otherwise overwrite the
        /// targets on the next frame.
        /// </summary>
        void ManualOverride(ShipState s)
        {
            if (!s.autopilot) return;
            s.autopilot = false;
            Notice("AUTOPILOT OFF - MANUAL HEADING");
        }

        // --- command interface used by the helm panel -----------------------

        public void SetImpulse(float level)
        {
            if (NetGate.Intercept("Ship.SetImpulse", level)) return;
            ShipState s = State;
            if (s == null) return;
            // Setting impulse always leaves warp. A level near zero also ends the autopilot, since
            // there is no speed left to fly it with.
            s.impulse = Mathf.Clamp01(level);
            s.warpFactor = 0;
            if (s.impulse < 0.001f) s.autopilot = false;
        }

        public void SetWarp(int factor)
        {
            if (NetGate.Intercept("Ship.SetWarp", factor)) return;
            ShipState s = State;
            if (s == null) return;
            int before = s.warpFactor;
            // Example: a request for warp 7 with MaxWarp returning 4 engages warp 4 and posts a
            // danger notice.
            int capped = Mathf.Clamp(factor, 0, 9);
            int limit = MaxWarp();
            if (capped > limit)
            {
                capped = limit;
                Notice(limit <= 0 ? "WARP DRIVE OFFLINE" : "WARP LIMITED TO " + limit + " BY POWER AND DAMAGE", true);
            }
            s.warpFactor = capped;
            if (s.warpFactor > 0 && before == 0) Notice("WARP " + s.warpFactor + " ENGAGED");
            else if (s.warpFactor == 0 && before > 0)
            {
                if (s.impulse < 0.01f) s.impulse = 0.25f;     // dropping out - leave it at quarter impulse
                Notice("DROPPED TO IMPULSE");
            }
        }

        public void AllStop()
        {
            if (NetGate.Intercept("Ship.AllStop")) return;
            ShipState s = State;
            if (s == null) return;
            s.impulse = 0f;
            s.warpFactor = 0;
            s.autopilot = false;
            Notice("ALL STOP");
        }

        public void SetBearing(float degrees)
        {
            if (NetGate.Intercept("Ship.SetBearing", degrees)) return;
            ShipState s = State;
            if (s == null) return;
            ManualOverride(s);
            // Only the target changes. Update turns the nose toward it at the current turn rate.
            s.targetYaw = Mathf.Repeat(degrees, 360f);
        }

        public void TurnBy(float degrees)
        {
            if (NetGate.Intercept("Ship.TurnBy", degrees)) return;
            ShipState s = State;
            if (s == null) return;
            ManualOverride(s);
            s.targetYaw = Mathf.Repeat(s.targetYaw + degrees, 360f);
        }

        public void PitchBy(float degreesUp)
        {
            if (NetGate.Intercept("Ship.PitchBy", degreesUp)) return;
            ShipState s = State;
            if (s == null) return;
            ManualOverride(s);
            // degreesUp is subtracted because a positive pitch points the nose down.
            s.targetPitch = Mathf.Clamp(s.targetPitch - degreesUp, -80f, 80f);
        }

        public void LevelOut()
        {
            if (NetGate.Intercept("Ship.LevelOut")) return;
            ShipState s = State;
            if (s == null) return;
            ManualOverride(s);
            s.targetPitch = 0f;
        }

        public void SetTarget(int index)
        {
            if (NetGate.Intercept("Ship.SetTarget", index)) return;
            ShipState s = State;
            if (s == null) return;
            // Choosing the already-selected index acts as a toggle and clears it. Any other index
            // just replaces the target and leaves the autopilot running.
            if (s.navTarget == index)
            {
                // clearing the target cancels the run - there is nothing to fly at
                s.navTarget = -1;
                s.autopilot = false;
                return;
            }
            s.navTarget = index;
        }

        public void AimAtTarget()
        {
            if (NetGate.Intercept("Ship.AimAtTarget")) return;
            ShipState s = State;
            if (s == null) return;
            SpaceBody nav = SpaceBodies.Get(s.navTarget);
            if (nav == null) { Notice("NO TARGET SELECTED", true); return; }
            Vector3 to = nav.PositionAt(SpaceBodies.Now) - new Vector3(s.posX, s.posY, s.posZ);
            float dist = to.magnitude;
            // Within one unit of the target's centre the direction is undefined, so the heading is
            // left as it is.
            if (dist < 1f) return;
            s.autopilot = false;
            s.targetYaw = Mathf.Repeat(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 360f);
            s.targetPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(to.y / dist, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f);
            Notice("COURSE SET: " + nav.name);
        }

        public void ToggleAutopilot()
        {
            if (NetGate.Intercept("Ship.ToggleAutopilot")) return;
            ShipState s = State;
            if (s == null) return;
            if (s.autopilot) { s.autopilot = false; Notice("AUTOPILOT OFF"); return; }
            SpaceBody nav = SpaceBodies.Get(s.navTarget);
            if (nav == null) { Notice("NO TARGET SELECTED", true); return; }
            // The autopilot only limits speed and never raises it. A ship with no command would
            // never move, so full impulse is set.
            if (s.warpFactor == 0 && s.impulse < 0.01f) s.impulse = 1f;      // give it a command to follow
            s.autopilot = true;
            Notice("AUTOPILOT ENGAGED: " + nav.name);
        }

        /// <summary>Distance, bearing, elevation and ETA to the selected target.</summary>
        public bool GetTargetInfo(out SpaceBody body, out float distance, out float bearing, out float elevation, out float eta)
        {
            // Every out value is set first so a false return still leaves defined values. eta
            // stays -1 when it cannot be computed.
            body = null; distance = 0f; bearing = 0f; elevation = 0f; eta = -1f;
            ShipState s = State;
            if (s == null) return false;
            body = SpaceBodies.Get(s.navTarget);
            if (body == null) return false;
            Vector3 to = body.PositionAt(SpaceBodies.Now) - new Vector3(s.posX, s.posY, s.posZ);
            float d = to.magnitude;
            // distance is measured to the surface (never below zero), while ETA is measured to the
            // standoff point.
            distance = Mathf.Max(0f, d - body.radius);
            if (d > 0.001f)
            {
                bearing = Mathf.Repeat(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 360f);
                // Unlike the steering code, elevation is not negated, so a positive value means
                // the target is above.
                elevation = Mathf.Asin(Mathf.Clamp(to.y / d, -1f, 1f)) * Mathf.Rad2Deg;
            }
            float cmd = CommandedSpeed(s);
            // The larger of actual and commanded speed is used, so a ship still accelerating shows
            // the ETA it will have at full speed.
            float closing = Mathf.Max(s.speed, cmd);
            if (closing > 1f) eta = Mathf.Max(0f, d - body.StandoffDistance) / closing;
            return true;
        }

        // --- temporary keyboard steering/throttle ---------------------------
        void DebugInput(ShipState s, float dt)
        {
            // Left and right arrows turn at 45 deg/s. Up and down arrows change pitch at 30 deg/s.
            int turn = (Held(1) ? 1 : 0) - (Held(0) ? 1 : 0);
            int pitch = (Held(3) ? 1 : 0) - (Held(2) ? 1 : 0);
            if (turn != 0 || pitch != 0)
            {
                ManualOverride(s);
                s.targetYaw = Mathf.Repeat(s.targetYaw + turn * 45f * dt, 360f);
                s.targetPitch = Mathf.Clamp(s.targetPitch + pitch * 30f * dt, -80f, 80f);
            }
            // The throttle snaps to quarter steps. Example: from 0.3, plus gives round(2.2)/4 =
            // 0.5 and minus gives round(0.2)/4 = 0.
            if (Pressed(0)) SetImpulse(Mathf.Min(1f, Mathf.Round(s.impulse * 4f + 1f) / 4f));
            if (Pressed(1)) SetImpulse(Mathf.Max(0f, Mathf.Round(s.impulse * 4f - 1f) / 4f));
            if (Pressed(2)) AllStop();
            // V toggles between warp 3 and impulse. Z triggers all stop.
            if (Pressed(3)) SetWarp(s.warpFactor == 0 ? 3 : 0);
        }

        static bool Held(int k)
        {
            Keyboard kb = Keyboard.current;
            // With no keyboard attached, no key reads as held or pressed.
            if (kb == null) return false;
            switch (k)
            {
                case 0: return kb.leftArrowKey.isPressed;
                case 1: return kb.rightArrowKey.isPressed;
                case 2: return kb.upArrowKey.isPressed;
                default: return kb.downArrowKey.isPressed;
            }
        }

        static bool Pressed(int k)
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return false;
            switch (k)
            {
                case 0: return kb.equalsKey.wasPressedThisFrame || kb.numpadPlusKey.wasPressedThisFrame;
                case 1: return kb.minusKey.wasPressedThisFrame || kb.numpadMinusKey.wasPressedThisFrame;
                case 2: return kb.zKey.wasPressedThisFrame;
                default: return kb.vKey.wasPressedThisFrame;
            }
        }
    }
}
