/*
 * Keeps a guest's copy of the ship in step with the host's, and routes station commands from
 * guests back to the host. On the host, Update drives HostTick: each newly seen roster peer gets
 * one FullSync, then the ship packet goes out every shipInterval, mission data when changed or
 * every missionInterval, dock state when changed, and log entries as they are written. On a guest,
 * the ship, mission, dock, log and logsync handlers accept messages only from peer 0 and apply
 * them to the local singletons, while SmoothShip eases position and heading between packets. Guest
 * actions arrive in SendCommand through NetGate.Sender, and the recurring ones are coalesced and
 * flushed every 0.1 s. The host's OnCmd checks Allowed before running the registered action, and
 * SetClientMode resets the guest-side state on each mode switch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Enterprise.Access;
using Enterprise.Crew;
using Enterprise.Data;
using Enterprise.Missions;
using Enterprise.Padd;
using Enterprise.Ship;

namespace Enterprise.Net
{
    /// <summary>
    /// Envelope for one live log entry; captain says which log it belongs to, and the guest passes
    /// both to LogBook.AddRemote.
    /// </summary>
    [Serializable]
    class LogMsg
    {
        public bool captain;
        public LogEntry entry;
    }

    // == The shared simulation. ==
    // The Host flies the one real ship; everyone else holds a smooth copy of it. Here we bridge
    // that copy to the live classes and send commands the other way.
    //
    // Command rights: captains (and clearance 5 and up) are masters. Everyone else needs the
    // station's access point; missions need clearance 3, the Captain's Log is the captain's alone.
    // The host checks this before anything runs.
    public class NetShip : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying a second instance leaves the live one in place.
        /// </summary>
        public static NetShip Instance { get; private set; }

        // The whole flight state travels at 8 Hz (cheap: one ShipState); mission changes are
        // pushed shortly after they happen, and at least every missionInterval seconds.
        public float shipInterval = 0.125f;
        /// <summary>
        /// A change marks the mission dirty, but HostTick still waits at least 0.4 s since the last
        /// mission send before pushing it.
        /// </summary>
        public float missionInterval = 4f;

        // Who we have already sent the full picture: they get it once at contact and ride the
        // regular updates after that.
        readonly HashSet<int> synced = new HashSet<int>();

        // -- Host: the commands a client may send, by name ("Ship.SetBearing").
        readonly Dictionary<string, Cmd> commands = new Dictionary<string, Cmd>();
        // The client's pending commands. The bearing, the impulse and each system's power are the
        // recurring ones, so only the newest of each is kept and flushed on a timer: dragging a
        // slider sends the latest value, not a hundred in between.
        readonly Dictionary<string, CmdMsg> pending = new Dictionary<string, CmdMsg>();
        /// <summary>
        /// Counts down in FlushPending and is reset to 0.1 s only after a send, so at most ten
        /// batches go out a second.
        /// </summary>
        float flushTimer;

        // Position and heading are smoothed towards the host's (SmoothShip) instead of snapped;
        // the systems are copied field by field. The rest of the ship state replaces the local
        // copy as it arrives, except the controls while a local change is fresh: the dial never
        // gets snatched away mid-drag.
        static FieldInfo[] stateFields;
        /// <summary>
        /// Public instance fields of ShipState and ShipSystemState, found by reflection on the
        /// first ship packet and reused for every later one.
        /// </summary>
        static FieldInfo[] systemFields;
        /// <summary>
        /// Fields the plain copy in OnShip skips: position and heading go through SmoothShip, and
        /// systems are merged element by element.
        /// </summary>
        static readonly HashSet<string> Smoothed = new HashSet<string>
            { "posX", "posY", "posZ", "yaw", "pitch", "systems" };
        /// <summary>
        /// Fields left alone while holdUntil lies in the future, so a value just set locally is not
        /// overwritten by an older host packet.
        /// </summary>
        static readonly HashSet<string> Controls = new HashSet<string>
            { "targetYaw", "targetPitch", "impulse", "warpFactor", "navTarget", "autopilot", "sciTarget", "sensorRange", "autoEngineer" };

        /// <summary>
        /// hooked: handlers and commands registered; subscribed: game events wired; wasClient: the
        /// last seen mode, compared each frame to catch a switch.
        /// </summary>
        bool hooked, subscribed, wasClient;
        /// <summary>
        /// Raised by the MissionManager and StarbaseDock Changed events, and cleared when HostTick
        /// sends the matching message.
        /// </summary>
        bool missionDirty, dockDirty;
        /// <summary>
        /// The timers add unscaled time, so a paused timeScale does not stop network updates;
        /// holdUntil is an unscaledTime deadline set by SendCommand.
        /// </summary>
        float shipTimer, missionTimer, holdUntil;

        // -- Guest: where the host's ship is heading, and the clock offset we have decided on.
        bool hasShip;
        /// <summary>
        /// Last host position and heading received, stamped with Time.time in hostAt; SmoothShip
        /// extrapolates from these.
        /// </summary>
        Vector3 hostPos;
        float hostYaw, hostPitch, hostSpeed, hostAt;
        /// <summary>
        /// False until the first ship packet after a mode switch, so the first clock offset is
        /// taken outright.
        /// </summary>
        bool clockSet;

        /// <summary>
        /// How one command is gated and run: access names an AccessPoint, minClearance and
        /// commandOnly restrict by rank, predict lets a guest also run it locally, and run takes
        /// the unpacked argument strings.
        /// </summary>
        class Cmd
        {
            public string access;
            public int minClearance;
            public bool commandOnly;
            public bool predict;
            public Action<string[]> run;
        }

        /// <summary>
        /// Checks in order: no player refused; captains and clearance 5 and up pass everything;
        /// commandOnly stops the rest; then the clearance floor; then the access point. For
        /// example, a clearance 3 player passes Mission.Choice, which has no access name, but is
        /// refused Log.Captain.
        /// </summary>
        static bool Allowed(NetPlayer p, Cmd cmd)
        {
            if (p == null)
                return false;
            if (Profiles.IsCaptain(p) || p.clr >= 5)
                return true;
            if (cmd.commandOnly)
                return false;
            if (cmd.minClearance > 0 && p.clr < cmd.minClearance)
                return false;
            if (cmd.access == null)
                return true;
            var point = AccessPoint.Find(cmd.access);
            // A missing point leaves the command open.
            return point == null || AccessCheck.Check(p, point).allowed;
        }

        /// <summary>
        /// Station commands: no clearance floor and not command-only. Adding a name again replaces
        /// the earlier entry.
        /// </summary>
        void Add(string name, string access, bool predict, Action<string[]> run)
        {
            commands[name] = new Cmd { access = access, predict = predict, run = run };
        }

        /// <summary>
        /// Numbers parse with the invariant culture, so "0.5" reads the same on every locale; a
        /// missing or malformed argument throws inside run, where OnCmd and SendCommand catch and
        /// log it.
        /// </summary>
        static float F(string[] a, int i) => float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture);
        static int N(string[] a, int i) => int.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Only "True" or "true" count as true; anything else, including null, is false.
        /// </summary>
        static bool B(string[] a, int i) => a[i] == "True" || a[i] == "true";

        /// <summary>
        /// Fills the table that OnCmd uses to check and run host commands and SendCommand uses for
        /// local prediction. Most helm, sensor and engineering actions are predicted, while
        /// docking, scanning, SendToHelm and everything registered below wait for the host.
        /// </summary>
        void RegisterCommands()
        {
            // Helm
            Add("Ship.SetImpulse", "Helm", true, a => ShipController.Instance.SetImpulse(F(a, 0)));
            Add("Ship.SetWarp", "Helm", true, a => ShipController.Instance.SetWarp(N(a, 0)));
            Add("Ship.AllStop", "Helm", true, a => ShipController.Instance.AllStop());
            Add("Ship.SetBearing", "Helm", true, a => ShipController.Instance.SetBearing(F(a, 0)));
            Add("Ship.TurnBy", "Helm", true, a => ShipController.Instance.TurnBy(F(a, 0)));
            Add("Ship.PitchBy", "Helm", true, a => ShipController.Instance.PitchBy(F(a, 0)));
            Add("Ship.LevelOut", "Helm", true, a => ShipController.Instance.LevelOut());
            Add("Ship.SetTarget", "Helm", true, a => ShipController.Instance.SetTarget(N(a, 0)));
            Add("Ship.AimAtTarget", "Helm", true, a => ShipController.Instance.AimAtTarget());
            Add("Ship.ToggleAutopilot", "Helm", true, a => ShipController.Instance.ToggleAutopilot());
            // Not predicted: the guest learns the outcome from the host's dock message.
            Add("Dock.Dock", "Helm", false, a => StarbaseDock.Instance.Dock());
            Add("Dock.Undock", "Helm", false, a => StarbaseDock.Instance.Undock());
            // Science
            Add("Sensor.Select", "Science", true, a => SensorSystem.Instance.Select(N(a, 0)));
            Add("Sensor.ChangeRange", "Science", true, a => SensorSystem.Instance.ChangeRange(N(a, 0)));
            Add("Sensor.StartScan", "Science", false, a => SensorSystem.Instance.StartScan());
            Add("Sensor.SendToHelm", "Science", false, a => SensorSystem.Instance.SendToHelm());
            // Engineering
            Add("Eng.SetPower", "Engineering", true, a => EngineeringSystem.Instance.SetPower(a[0], F(a, 1)));
            Add("Eng.ResetPower", "Engineering", true, a => EngineeringSystem.Instance.ResetPower());
            Add("Eng.ToggleAuto", "Engineering", true, a => EngineeringSystem.Instance.ToggleAuto());
            Add("Eng.ToggleRepair", "Engineering", true, a => EngineeringSystem.Instance.ToggleRepair(a[0]));
            // Missions: clearance 3 and up
            commands["Mission.Choice"] = new Cmd { minClearance = 3, run = a => MissionManager.Instance.RequestChoice(N(a, 0)) };
            commands["Mission.Accept"] = new Cmd { minClearance = 3, run = a => MissionManager.Instance.AcceptOffer() };
            commands["Mission.Later"] = new Cmd { minClearance = 3, run = a => MissionManager.Instance.DeclineOffer() };
            commands["Mission.Request"] = new Cmd { minClearance = 3, run = a => MissionManager.Instance.RequestOffer() };
            commands["Mission.Job"] = new Cmd { minClearance = 3, run = a => MissionManager.Instance.RequestJob(a[0], N(a, 1)) };
            // Captain's Log: the captain's alone.
            commands["Log.Captain"] = new Cmd { commandOnly = true, run = a => LogBook.Instance.AddCaptain(a[0], B(a, 1)) };
            // Crew edits: the captain's (and command clearance's), as on the crew app; orders: officers up.
            commands["Crew.ToggleCover"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.ToggleCover(a[0]) };
            commands["Crew.SetProtected"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.SetProtected(a[0], B(a, 1)) };
            commands["Crew.ToggleKillMark"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.ToggleKillMark(a[0]) };
            commands["Crew.Dismiss"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.Dismiss(a[0]) };
            commands["Crew.Reinstate"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.Reinstate(a[0]) };
            commands["Crew.Rename"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.Rename(a[0], a[1]) };
            // The alert travels as the enum member's name; an unknown name throws inside run and
            // is logged.
            commands["Crew.SetAlert"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.SetAlert((ShipAlert)Enum.Parse(typeof(ShipAlert), a[0])) };
            commands["Crew.CycleRank"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.CycleRank(a[0], N(a, 1)) };
            commands["Crew.ChangeSkill"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.ChangeSkill(a[0], N(a, 1), N(a, 2)) };
            commands["Crew.CycleTrait"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.CycleTrait(a[0], B(a, 1), N(a, 2)) };
            commands["Crew.CycleSpecies"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.CycleSpecies(a[0], N(a, 1)) };
            commands["Crew.CycleStation"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.CycleStation(a[0], N(a, 1)) };
            commands["Crew.CycleShift"] = new Cmd { commandOnly = true, run = a => CrewManager.Instance.CycleShift(a[0], N(a, 1)) };
            // The clearance floor is taken from NetCrew.OrderClearance.
            commands["Orders.Submit"] = new Cmd { minClearance = NetCrew.OrderClearance, run = a => CrewOrders.Instance.Submit(a[0], a[1]) };
        }

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Gives up the log sink only if it is still this object's, and clears NetGate so station
        /// actions stop being routed here.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            // Delegates made from the same method on the same object compare equal, so this tells
            // whether another component has replaced the sink since.
            if (subscribed && LogBook.NetSink == (Action<LogEntry, bool>)OnLogEntry)
                LogBook.NetSink = null;
            NetGate.IsClient = false;
            NetGate.Sender = null;
        }

        /// <summary>
        /// Runs once, from the first Update with a session: registers the message handlers, adds
        /// cmd, acc_req and crewcmd to the session's HostOnly set, then builds the command table.
        /// </summary>
        void Hook(NetSession ns)
        {
            hooked = true;
            ns.On("ship", OnShip);
            ns.On("mission", OnMission);
            ns.On("dock", OnDock);
            ns.On("log", OnLog);
            ns.On("logsync", OnLogSync);
            ns.On("cmd", OnCmd);
            ns.On("denied", OnDenied);
            ns.HostOnly.Add("cmd");
            ns.HostOnly.Add("acc_req");
            ns.HostOnly.Add("crewcmd");
            RegisterCommands();
        }

        /// <summary>
        /// Retried every frame until MissionManager, LogBook and StarbaseDock all exist, then wired
        /// once; the handlers only set flags for HostTick to act on.
        /// </summary>
        void TrySubscribe()
        {
            if (subscribed || MissionManager.Instance == null || LogBook.Instance == null || StarbaseDock.Instance == null)
                return;
            subscribed = true;
            MissionManager.Instance.Changed += () => missionDirty = true;
            StarbaseDock.Instance.Changed += () => dockDirty = true;
            LogBook.NetSink = OnLogEntry;
        }

        /// <summary>
        /// Called on each switch into or out of guest mode. Both ways drop the smoothing and clock
        /// state and any unsent pending commands; leaving reloads the player's own ship, missions
        /// and log, clears the dock display and resets the scan.
        /// </summary>
        void SetClientMode(bool on)
        {
            NetGate.IsClient = on;
            // Handing NetGate this sender is what sends station actions to SendCommand instead of
            // running them directly.
            NetGate.Sender = on ? (Action<string, string>)SendCommand : null;
            var mm = MissionManager.Instance;
            if (mm != null)
                mm.isHost = !on;
            hasShip = false;
            clockSet = false;
            pending.Clear();
            if (!on)
            {
                // With the offset at zero the space bodies run on local time again.
                SpaceBodies.ClockOffset = 0f;
                if (ShipManager.Instance != null)
                    ShipManager.Instance.ReloadOwn();
                if (mm != null)
                    mm.ReloadOwn();
                if (LogBook.Instance != null)
                    LogBook.Instance.ReloadOwn();
                if (StarbaseDock.Instance != null)
                    StarbaseDock.Instance.ApplyRemote(false, null);
                if (SensorSystem.Instance != null)
                {
                    SensorSystem.Instance.ScanTarget = -1;
                    SensorSystem.Instance.ScanProgress = 0f;
                }
            }
            Debug.Log(on ? "[Net] Joined: the host's ship is shown, your own ship waits in your save." : "[Net] Back to your own ship.");
        }

        /// <summary>
        /// Hooking and subscribing come before the mode check, and the mode change is applied
        /// before the guest or host path runs.
        /// </summary>
        void Update()
        {
            NetSession ns = NetSession.Instance;
            if (ns == null)
                return;
            if (!hooked)
                Hook(ns);
            TrySubscribe();

            bool c = ns.IsClient;
            if (c != wasClient)
            {
                wasClient = c;
                SetClientMode(c);
            }
            if (c)
            {
                SmoothShip();
                FlushPending(ns);
                return;
            }
            if (ns.IsHost)
            {
                HostTick(ns);
                return;
            }
            // Neither host nor guest: forget every synced peer, so hosting again sends everyone a
            // full picture.
            synced.Clear();
        }

        /// <summary>
        /// Departed peers leave synced first, so a peer that returns gets a full sync again; with
        /// no synced peer nothing else is broadcast.
        /// </summary>
        void HostTick(NetSession ns)
        {
            synced.RemoveWhere(p => ns.Find(p) == null);

            // New and returning guests get the current state once at first sight of their id.
            for (int i = 0; i < ns.Roster.Count; i++)
            {
                int peer = ns.Roster[i].peer;
                // Ids of 0 and below are skipped; 0 is the sender id every guest handler requires.
                if (peer <= 0 || synced.Contains(peer))
                    continue;
                synced.Add(peer);
                FullSync(ns, peer);
            }
            if (synced.Count == 0)
                return;

            // The timer resets to zero rather than subtracting the interval, so the real period
            // rounds up to whole frames: at 60 fps, 0.125 s becomes eight frames, about 0.133 s.
            shipTimer += Time.unscaledDeltaTime;
            if (shipTimer >= shipInterval)
            {
                shipTimer = 0f;
                string s = ShipJson();
                if (s != null)
                    ns.Send("ship", s);
            }

            missionTimer += Time.unscaledDeltaTime;
            // && binds tighter than ||: send when dirty and at least 0.4 s have passed, or once
            // missionInterval has passed in any case. A change 0.1 s after a send goes out about
            // 0.3 s later.
            if (missionDirty && missionTimer >= 0.4f || missionTimer >= missionInterval)
            {
                missionTimer = 0f;
                missionDirty = false;
                if (MissionManager.Instance != null && MissionManager.Instance.Data != null)
                    ns.Send("mission", JsonUtility.ToJson(MissionManager.Instance.Data));
            }
            if (dockDirty)
            {
                dockDirty = false;
                ns.Send("dock", DockJson());
            }
        }

        // Everything at once for one peer: ship, mission, dock and the recent log.
        void FullSync(NetSession ns, int peer)
        {
            // Each part goes only to this peer; the dock message is sent even without a
            // StarbaseDock, carrying default values.
            string s = ShipJson();
            if (s != null)
                ns.SendTo(peer, "ship", s);
            if (MissionManager.Instance != null && MissionManager.Instance.Data != null)
                ns.SendTo(peer, "mission", JsonUtility.ToJson(MissionManager.Instance.Data));
            ns.SendTo(peer, "dock", DockJson());
            if (LogBook.Instance != null && LogBook.Instance.Data != null)
            {
                // The last hundred ship entries and the whole captain's log.
                var log = new LogBookData();
                List<LogEntry> ship = LogBook.Instance.Data.ship;
                // The start index is clamped at 0: with 250 entries it copies indices 150 to 249;
                // with 40 it copies all of them.
                for (int i = Mathf.Max(0, ship.Count - 100); i < ship.Count; i++)
                    log.ship.Add(ship[i]);
                log.captain.AddRange(LogBook.Instance.Data.captain);
                ns.SendTo(peer, "logsync", JsonUtility.ToJson(log));
            }
        }

        /// <summary>
        /// Packs the shared ShipState with the space clock and the current sensor, helm and
        /// engineering messages; returns null without a state so callers skip the send, and absent
        /// systems leave their packet fields at defaults.
        /// </summary>
        string ShipJson()
        {
            ShipState s = ShipLink.State;
            if (s == null)
                return null;
            var packet = new ShipPacket
            {
                state = s,
                now = SpaceBodies.Now
            };
            SensorSystem sensors = SensorSystem.Instance;
            if (sensors != null)
            {
                packet.scanTarget = sensors.ScanTarget;
                packet.scanProgress = sensors.ScanProgress;
                packet.sciMsg = sensors.Message;
                packet.sciDanger = sensors.MessageDanger;
                packet.sciCount = sensors.MessageCount;
            }
            ShipController helm = ShipController.Instance;
            if (helm != null)
            {
                packet.alert = helm.Alert;
                packet.alertDanger = helm.AlertDanger;
                packet.alertCount = helm.AlertCount;
                packet.ap = helm.AutopilotStatus;
            }
            EngineeringSystem eng = EngineeringSystem.Instance;
            if (eng != null)
            {
                packet.engMsg = eng.Message;
                packet.engDanger = eng.MessageDanger;
                packet.engCount = eng.MessageCount;
            }
            return JsonUtility.ToJson(packet);
        }

        static string DockJson()
        {
            // With no StarbaseDock the message keeps its default values.
            var msg = new DockMsg();
            StarbaseDock dock = StarbaseDock.Instance;
            if (dock != null)
            {
                msg.docked = dock.Docked;
                msg.name = dock.StarbaseName;
            }
            return JsonUtility.ToJson(msg);
        }

        // -- Host: each new log entry goes out as it is written.
        void OnLogEntry(LogEntry e, bool captain)
        {
            // Installed as LogBook.NetSink; only a host with at least one synced guest broadcasts.
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsHost || synced.Count == 0)
                return;
            ns.Send("log", JsonUtility.ToJson(new LogMsg { captain = captain, entry = e }));
        }

        // -- Guest: the host's ship arrives.
        void OnShip(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            // Accepted only as a guest and only from peer 0.
            if (ns == null || !ns.IsClient || from != 0)
                return;
            ShipPacket packet = null;
            // Malformed JSON leaves packet null and the message is dropped.
            try { packet = JsonUtility.FromJson<ShipPacket>(json); } catch (Exception) { }
            ShipState local = ShipLink.State;
            if (packet == null || packet.state == null || local == null)
                return;
            ShipState remote = packet.state;
            if (stateFields == null)
            {
                stateFields = typeof(ShipState).GetFields(BindingFlags.Instance | BindingFlags.Public);
                systemFields = typeof(ShipSystemState).GetFields(BindingFlags.Instance | BindingFlags.Public);
            }

            // True for 0.6 s after a predicted local command, so the host's older control values
            // do not undo the one just set here.
            bool hold = Time.unscaledTime < holdUntil;
            foreach (FieldInfo f in stateFields)
            {
                if (Smoothed.Contains(f.Name))
                    continue;
                if (hold && Controls.Contains(f.Name))
                    continue;
                // A plain assignment: reference-typed fields end up holding the packet's objects.
                f.SetValue(local, f.GetValue(remote));
            }
            if (remote.systems != null)
            {
                // With matching counts the existing system objects are updated in place, keeping
                // power and repairing local while holding; otherwise the host's list replaces the
                // local one.
                if (local.systems != null && local.systems.Count == remote.systems.Count)
                {
                    for (int i = 0; i < remote.systems.Count; i++)
                        foreach (FieldInfo f in systemFields)
                        {
                            if (hold && (f.Name == "power" || f.Name == "repairing"))
                                continue;
                            f.SetValue(local.systems[i], f.GetValue(remote.systems[i]));
                        }
                }
                else
                    local.systems = remote.systems;
            }

            // Saved for SmoothShip; hostAt uses Time.time, the same clock SmoothShip measures age
            // with.
            hostPos = new Vector3(remote.posX, remote.posY, remote.posZ);
            hostYaw = remote.yaw;
            hostPitch = remote.pitch;
            hostSpeed = remote.speed;
            hostAt = Time.time;
            if (!hasShip)
            {
                // The first beat snaps: nothing to smooth from yet.
                local.posX = remote.posX;
                local.posY = remote.posY;
                local.posZ = remote.posZ;
                local.yaw = remote.yaw;
                local.pitch = remote.pitch;
            }
            hasShip = true;

            // The host's clock: jumps are taken at once, small drift is eased in.
            float offset = packet.now - Time.time;
            if (!clockSet || Mathf.Abs(offset - SpaceBodies.ClockOffset) > 2f)
                SpaceBodies.ClockOffset = offset;
            else
                SpaceBodies.ClockOffset = Mathf.Lerp(SpaceBodies.ClockOffset, offset, 0.1f);
            clockSet = true;

            // Scan progress and the station messages are taken exactly as the host reports them.
            SensorSystem sensors = SensorSystem.Instance;
            if (sensors != null)
            {
                sensors.ScanTarget = packet.scanTarget;
                sensors.ScanProgress = packet.scanProgress;
                sensors.ApplyRemoteMessage(packet.sciMsg, packet.sciDanger, packet.sciCount);
            }
            if (ShipController.Instance != null)
                ShipController.Instance.ApplyRemoteStatus(packet.alert, packet.alertDanger, packet.alertCount, packet.ap);
            if (EngineeringSystem.Instance != null)
                EngineeringSystem.Instance.ApplyRemoteMessage(packet.engMsg, packet.engDanger, packet.engCount);
        }

        // Between beats the copy flies on along the host's heading and eases towards it; a far
        // jump (over 4 km) is taken at once.
        void SmoothShip()
        {
            ShipState s = ShipLink.State;
            if (!hasShip || s == null)
                return;
            // Extrapolation stops at 0.5 s, so a stalled stream does not carry the copy on
            // forever. Speed 300 with a packet 0.2 s old puts the target 60 units ahead of
            // hostPos.
            float age = Mathf.Min(Time.time - hostAt, 0.5f);
            // Quaternion.Euler takes degrees; no roll is applied.
            Vector3 forward = Quaternion.Euler(hostPitch, hostYaw, 0f) * Vector3.forward;
            Vector3 target = hostPos + forward * (hostSpeed * age);
            Vector3 pos = new Vector3(s.posX, s.posY, s.posZ);
            // Easing independent of frame rate: at 60 fps k is about 0.18, so each frame closes
            // roughly 18% of the gap.
            float k = 1f - Mathf.Exp(-12f * Time.deltaTime);
            // 1.6e7 is 4000 squared, the snap distance compared without a square root.
            Vector3 next = (pos - target).sqrMagnitude > 1.6e+07f ? target : Vector3.Lerp(pos, target, k);
            s.posX = next.x;
            s.posY = next.y;
            s.posZ = next.z;
            // LerpAngle takes the short way round, and Repeat keeps yaw within 0 to 360; pitch is
            // not wrapped.
            s.yaw = Mathf.Repeat(Mathf.LerpAngle(s.yaw, hostYaw, k), 360f);
            s.pitch = Mathf.LerpAngle(s.pitch, hostPitch, k);
        }

        void OnMission(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            // The raw JSON goes to MissionManager.ApplyRemote unparsed.
            if (ns != null && ns.IsClient && from == 0 && MissionManager.Instance != null)
                MissionManager.Instance.ApplyRemote(json);
        }

        void OnDock(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsClient || from != 0 || StarbaseDock.Instance == null)
                return;
            DockMsg msg = null;
            // Bad JSON is dropped without a message.
            try { msg = JsonUtility.FromJson<DockMsg>(json); } catch (Exception) { }
            if (msg != null)
                StarbaseDock.Instance.ApplyRemote(msg.docked, msg.name);
        }

        void OnLog(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsClient || from != 0 || LogBook.Instance == null)
                return;
            LogMsg msg = null;
            try { msg = JsonUtility.FromJson<LogMsg>(json); } catch (Exception) { }
            // Both the entry and its log flag come straight from the host's LogMsg.
            if (msg != null)
                LogBook.Instance.AddRemote(msg.entry, msg.captain);
        }

        void OnLogSync(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsClient || from != 0 || LogBook.Instance == null)
                return;
            LogBookData data = null;
            try { data = JsonUtility.FromJson<LogBookData>(json); } catch (Exception) { }
            // Takes the snapshot FullSync sends: the last hundred ship entries and the whole
            // captain's log.
            if (data != null)
                LogBook.Instance.ApplyRemoteAll(data);
        }

        void OnDenied(int from, string json)
        {
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsClient || from != 0)
                return;
            NetChat chat = ns.GetComponent<NetChat>();
            if (chat != null)
                chat.AddLine(UiKit.Dm("The host refused that: you have no access (" + UiKit.Esc(json) + ")."));
        }

        // -- Guest: a station's action goes to the host. Predicted commands also run here at
        //    once, so the dial answers without waiting for the host's next beat.
        void SendCommand(string method, string args)
        {
            // Installed as NetGate.Sender only while a guest.
            NetSession ns = NetSession.Instance;
            if (ns == null || !ns.IsClient)
                return;
            var msg = new CmdMsg { m = method, a = args };
            string key = null;
            // Bearing and impulse get one slot each; SetPower gets one per system, so a first
            // argument of Warp gives the key "Eng.SetPowerWarp". Every other command is sent at
            // once, in call order.
            if (method == "Ship.SetBearing" || method == "Ship.SetImpulse")
                key = method;
            else if (method == "Eng.SetPower")
            {
                string[] parts = NetGate.Unpack(args);
                key = method + (parts.Length != 0 ? parts[0] : "");
            }
            if (key != null)
                pending[key] = msg;
            else
            {
                Debug.Log("[Net] To the host: " + method + " " + (args ?? "").Replace('\u001F', ' '));
                ns.Send("cmd", JsonUtility.ToJson(msg));
            }

            // Prediction runs even when the command is only queued, and it opens the 0.6 s hold
            // that OnShip honours.
            if (commands.TryGetValue(method, out var cmd) && cmd.predict)
            {
                holdUntil = Time.unscaledTime + 0.6f;
                // Executing is true only around the local run, and finally resets it even when the
                // action throws.
                NetGate.Executing = true;
                try
                {
                    cmd.run(NetGate.Unpack(args));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Net] Local " + method + " failed: " + e.Message);
                }
                finally
                {
                    NetGate.Executing = false;
                }
            }
        }

        /// <summary>
        /// Runs every guest frame. Since the timer is reset only when something is sent, the first
        /// change after a quiet spell goes out on the next frame and later ones wait 0.1 s.
        /// </summary>
        void FlushPending(NetSession ns)
        {
            flushTimer -= Time.unscaledDeltaTime;
            if (flushTimer > 0f || pending.Count == 0)
                return;
            flushTimer = 0.1f;
            foreach (CmdMsg msg in pending.Values)
                ns.Send("cmd", JsonUtility.ToJson(msg));
            pending.Clear();
        }

        // -- Host: a guest's command, checked against their rights before it runs.
        void OnCmd(int peer, string json)
        {
            NetSession ns = NetSession.Instance;
            // Commands run only on the host.
            if (ns == null || !ns.IsHost)
                return;
            CmdMsg msg = null;
            try { msg = JsonUtility.FromJson<CmdMsg>(json); } catch (Exception) { }
            if (msg == null || string.IsNullOrEmpty(msg.m))
                return;
            // Find may return null for an unknown peer, and Allowed then refuses.
            NetPlayer p = ns.Find(peer);
            if (!commands.TryGetValue(msg.m, out var cmd))
            {
                Debug.LogWarning("[Net] Unknown command " + msg.m + " from " + Profiles.Tag(p));
                return;
            }
            if (!Allowed(p, cmd))
            {
                Debug.Log("[Net] Refused " + msg.m + " from " + Profiles.Tag(p) + " (no access)");
                // The refusal goes only to the sender, whose OnDenied shows it in chat.
                ns.SendTo(peer, "denied", msg.m);
                return;
            }
            // The slider commands are left out of the log, since they arrive many times a second
            // while dragging.
            if (msg.m != "Ship.SetBearing" && msg.m != "Eng.SetPower")
                Debug.Log("[Net] " + Profiles.Tag(p) + ": " + msg.m + " " + msg.a.Replace('\u001F', ' '));
            // As on the guest, Executing is set only for the run and is reset even if it throws.
            NetGate.Executing = true;
            try
            {
                cmd.run(NetGate.Unpack(msg.a));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Net] Command " + msg.m + " from " + Profiles.Tag(p) + " failed: " + e.Message);
            }
            finally
            {
                NetGate.Executing = false;
            }
        }
    }

    /// <summary>
    /// Lookups by division index; an out-of-range index clamps to the nearest end, so -1 gives
    /// Command and 7 gives Sciences.
    /// </summary>
    public static class Divisions
    {
        public static readonly string[] Names = { "Command", "Operations", "Sciences" };
        public static readonly Color[] Colors =
        {
            new Color(0.93f, 0.74f, 0.25f),   // command
            new Color(0.80f, 0.16f, 0.14f),   // operations
            new Color(0.25f, 0.50f, 0.92f),   // sciences
        };
        public static Color Of(int d) => Colors[Mathf.Clamp(d, 0, Colors.Length - 1)];
        public static string Name(int d) => Names[Mathf.Clamp(d, 0, Names.Length - 1)];
        /// <summary>
        /// ColorUtility returns six hex digits without a leading '#'.
        /// </summary>
        public static string Hex(int d) => ColorUtility.ToHtmlStringRGB(Of(d));
    }
}
