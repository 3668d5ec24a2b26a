using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Data;
using Enterprise.Deck;
using Enterprise.Missions;
using Enterprise.Ship;

namespace Enterprise.Crew
{
    /// <summary>
    /// Initiative + chat barks. This is the "my crew should talk to me, and
    /// should try to anticipate my needs" layer, built only from signals
    /// ShipLink mirrors already.
    ///
    ///   * Initiative barks for states the controls do not announce: arriving
    ///     at a pinned body, finding a new contact, finishing a scan, taking
    ///     the engineering board, engineering messages, and the alert and
    ///     brownout changes.
    ///   * Duty acts. Helm drops out of warp near a body. Science starts a
    ///     scan of the nearest unscanned body when one comes within range.
    ///     Engineering takes the engineering board when an officer is at
    ///     the desk, and hands it back when you take the station.
    ///   * Asked, don't commit: when an officer's initiative is below
    ///     initiativeToAct, the act is framed as a question. A declined
    ///     science scan is not re-asked for 5 minutes.
    ///
    /// It also drives the ROUTINE traffic with no player input: per-officer
    /// status reports on a timer, with only the chatty setting letting them
    /// talk much.
    /// </summary>
    public class CrewDuties : MonoBehaviour
    {
        public static CrewDuties Instance { get; private set; }

        public bool dutiesEnabled = true;
        public float tickSeconds = 0.5f;

        [Tooltip("Crew stay out of the way this long after you give an order.")]
        public float orderQuietSeconds = 4f;

        [Tooltip("Initiative at or above this: the officer just does it. Below: asks you first.")]
        public int initiativeToAct = 50;

        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Time of the next duty tick; starting at zero means the first tick runs at once.
        /// </summary>
        private float next;
        private float nextAutoScan;
        /// <summary>
        /// One timer per station, indexed by the CrewStation value cast to int, so Routine assumes
        /// stations 0 to 8. Zero means not yet scheduled.
        /// </summary>
        private readonly float[] nextRoutine = new float[CrewInfo.StationCount];
        /// <summary>
        /// Starts far in the past so the first routine report is not held back by the gap.
        /// </summary>
        private float lastRoutineLine = -999f;

        private CrewManager Crew { get { return CrewManager.Instance; } }
        private CrewChat Chat { get { return CrewChat.Instance; } }

        // ---------- state mirrors: only NOTICE transitions ----------
        // Bodies currently inside scan range. A contact that moves away is
        // dropped, so it is a new contact again when it returns.
        private readonly HashSet<int> contacts = new HashSet<int>();
        /// <summary>
        /// False until the first contact sweep, so bodies already in range at start, or when
        /// science is staffed again, are recorded without being announced.
        /// </summary>
        private bool contactsInit;
        // Scanned-body mask last seen (the first read only sets the baseline,
        // so a restore is silent).
        private int lastScanMask = -1;
        // When each body's scan was declined.
        private readonly Dictionary<int, float> declinedScan = new Dictionary<int, float>();
        /// <summary>
        /// Pending delayed actions with their due time; each runs once from Update and is then
        /// removed.
        /// </summary>
        private readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();

        private int lastEngMsg = -1;
        private bool engInit;
        private bool lastEngWanted;
        private bool lastBrown;
        /// <summary>
        /// -2 means nothing reported.
        /// </summary>
        private int arrivedAt = -2;        // body the helm last reported on arrival at

        private bool hooked;

        private void Awake() { Instance = this; }

        // Drop the alert hook with this component.
        private void OnDestroy()
        {
            if (hooked && Crew != null) Crew.AlertChanged -= OnAlert;
        }

        private void Update()
        {
            // Duties run only where the crew is local.
            if (CrewManager.Instance != null && CrewManager.Instance.isRemote) return;
            // Subscribes on the first local frame where the manager exists, since
            // CrewManager.Instance may not be set yet in Awake.
            if (!hooked && Crew != null) { Crew.AlertChanged += OnAlert; hooked = true; }

            // Runs backwards so RemoveAt does not shift entries still to be visited. Delayed
            // actions still fire when duties are disabled or ShipLink is not ready.
            for (int i = later.Count - 1; i >= 0; i--)
                if (Time.time >= later[i].Key) { var a = later[i].Value; later.RemoveAt(i); a(); }

            if (!dutiesEnabled || Crew == null || !ShipLink.Ready) return;
            if (Time.time < next) return;
            next = Time.time + tickSeconds;

            // Quiet window: for example, with orderQuietSeconds 4, an order at t=10 blocks helm
            // and science acts until t=14. Engineering and routine still run.
            bool quiet = CrewOrders.Instance != null &&
                         (Time.time - CrewOrders.Instance.LastOrderTime) < orderQuietSeconds;

            DutyHelm(quiet);
            DutyScience(quiet);
            DutyEngineering();
            Routine();
        }

        private CrewMember Officer(CrewStation s)
        {
            // A station the player holds has no officer, so every duty, bark and report for it
            // goes silent.
            return Crew.PlayerHolds(s) ? null : Crew.GetOccupant(s);
        }

        private void Say(CrewMember c, string text, ChatKind kind)
        {
            if (Chat != null) Chat.Say(c, text, kind, false);
        }

        // Whether discretionary chat (barks, routine) is on at all. The
        // setting is global, not per officer.
        private bool Talkative { get { return Chat != null && Chat.chattiness != Chattiness.Quiet; } }

        // ---------- helm ----------
        private void DutyHelm(bool quiet)
        {
            CrewMember helm = Officer(CrewStation.Helm);
            if (helm == null) return;
            ShipController sc = ShipController.Instance;

            // Arrival at the pinned body: report once; forget it when we
            // drift well off or the body is gone.
            int target = ShipLink.NavTarget;
            // Arrival uses the fixed factor 1.6 passed to IsNear; the reset below needs a much
            // larger distance, so a ship hovering near the edge does not report arrival over and
            // over.
            if (ShipLink.Body(target) != null && ShipLink.IsNear(target, 1.6f))
            {
                if (arrivedAt != target)
                {
                    arrivedAt = target;
                    Say(helm, "We've arrived at " + ShipLink.BodyName(target) + ". Holding position.",
                        ChatKind.Report);
                }
            }
            else if (arrivedAt != -2 &&
                     (ShipLink.Body(arrivedAt) == null ||
                      ShipLink.DistanceTo(arrivedAt) > ShipLink.Standoff(arrivedAt) * 3f + 5f))
                arrivedAt = -2;

            // Arrival is still tracked during the quiet window; only the warp-drop acts are held
            // back.
            if (quiet || sc == null) return;
            if (ShipLink.Warp <= 0) return;

            float dist;
            int near = ShipLink.NearestBody(out dist);
            if (near < 0) return;
            if (ShipLink.Autopilot && near == target) return; // yours, deliberately
            float standoff = ShipLink.Standoff(near);
            string name = ShipLink.BodyName(near);

            // Too close to even ask: stop first, tell the captain after.
            if (dist < standoff * 0.80f)
            {
                sc.SetWarp(0);
                Say(helm, "Dropping out of warp! We're far too close to " + name + ".", ChatKind.Concern);
                return;
            }

            // Inside the hazard envelope, outside the standoff: drop on your
            // own initiative if confident, otherwise ask first.
            if (dist < standoff * 1.50f)
            {
                if (helm.initiative >= initiativeToAct)
                {
                    sc.SetWarp(0);
                    Say(helm, "Captain, dropping out of warp. We're too close to " + name + ".", ChatKind.Report);
                }
                else if (CrewQuestions.Instance != null)
                {
                    // The key includes the body index, so each body gets its own question. The
                    // always-true last delegate lets any crew member's answer count.
                    CrewQuestions.Instance.Ask(helm, "helm-hazard-" + near,
                        "Captain, we're approaching " + name + " at warp. Shall I drop to impulse?",
                        delegate { if (ShipController.Instance != null) ShipController.Instance.SetWarp(0); },
                        null,
                        delegate (CrewMember who) { return true; });
                }
            }
        }

        // ---------- science ----------
        private void DutyScience(bool quiet)
        {
            CrewMember sci = Officer(CrewStation.Science);
            SensorSystem sensors = SensorSystem.Instance;
            int mask = ShipLink.ScannedMask;
            if (sci == null || sensors == null)
            {
                // Keeps the baseline current while nobody is at science, so scans finished
                // meanwhile are not announced when an officer returns.
                lastScanMask = mask;
                contactsInit = false;
                return;
            }

            // Scans that finished since the last look.
            if (lastScanMask < 0) lastScanMask = mask;
            else if (mask != lastScanMask)
            {
                // Bits 0..30 only, matching the i <= 30 bounds below; bit 31 would be the int sign
                // bit.
                for (int i = 0; i <= 30; i++)
                    if ((mask & (1 << i)) != 0 && (lastScanMask & (1 << i)) == 0 && Talkative)
                        Say(sci, "Scan of " + ShipLink.BodyName(i) + " complete.", ChatKind.Report);
                lastScanMask = mask;
            }

            // New contacts, once each.
            for (int i = 0; i < ShipLink.BodyCount && i <= 30; i++)
            {
                SpaceBody b = ShipLink.Body(i);
                if (b.isStar) continue;
                if (ShipLink.DistanceTo(i) <= sensors.scanRange)
                {
                    // HashSet.Add returns false for a known body, so each contact is announced
                    // once until it leaves range.
                    if (contacts.Add(i) && contactsInit && Talkative)
                        Say(sci, "New contact: " + ShipLink.BodyName(i) + ", " +
                                 Mathf.RoundToInt(ShipLink.DistanceTo(i)) + " units.", ChatKind.Report);
                }
                else contacts.Remove(i);
            }
            contactsInit = true;

            // Anticipation: an unscanned body is close and the console is
            // idle. Ask first unless science is confident.
            if (quiet || sensors.ScanTarget >= 0 || Time.time < nextAutoScan) return;
            // Searches at most every 8 seconds, whether or not a body is found.
            nextAutoScan = Time.time + 8f;

            int pick = -1;
            float best = float.MaxValue;
            for (int i = 0; i < ShipLink.BodyCount && i <= 30; i++)
            {
                SpaceBody b = ShipLink.Body(i);
                if (b.isStar || ShipLink.IsStarbase(i) || ShipLink.IsScanned(i)) continue;
                float d = ShipLink.DistanceTo(i);
                if (d > sensors.scanRange || d >= best) continue;
                float when;
                // A declined body is skipped for 300 seconds (5 minutes) from the moment it was
                // declined.
                if (declinedScan.TryGetValue(i, out when) && Time.time - when < 300f) continue;
                pick = i;
                best = d;
            }
            if (pick < 0) return;
            // Copied into its own local so the delegate keeps this body even after later ticks.
            int target = pick;
            string name = ShipLink.BodyName(target);
            Action doIt = delegate
            {
                SensorSystem s = SensorSystem.Instance;
                // Checked again when it runs, because an asked question can be answered long after
                // the console has gone busy.
                if (s == null || s.ScanTarget >= 0) return; // console already busy
                s.Select(target);
                s.StartScan();
            };
            if (sci.initiative >= initiativeToAct)
            {
                doIt();
                Say(sci, "Starting a scan of " + name + ".", ChatKind.Report);
            }
            else if (CrewQuestions.Instance != null)
            {
                CrewQuestions.Instance.Ask(sci, "sci-scan-" + target,
                    "Captain, unidentified contact: " + name + ". Permission to scan?",
                    doIt,
                    delegate { declinedScan[target] = Time.time; },
                    null);
            }
        }

        // ---------- engineering: procedure for the non-engineer ----------
        private void DutyEngineering()
        {
            CrewMember eng = Officer(CrewStation.Engineering);
            EngineeringSystem es = EngineeringSystem.Instance;
            ShipState state = ShipLink.State;
            bool wanted = eng != null && es != null;

            // Start from "not wanted", so an officer already at the desk
            // takes the board on the first tick.
            if (!engInit) { engInit = true; lastEngWanted = false; }
            // Acts only when staffing changes, so a player who turns auto off by hand while the
            // officer stays is not overridden every tick.
            if (wanted != lastEngWanted && es != null && state != null)
            {
                lastEngWanted = wanted;
                if (wanted && !state.autoEngineer)
                {
                    es.ToggleAuto();
                    Say(eng, "Engineering has the board, Captain. Auto control engaged.", ChatKind.Report);
                }
                else if (!wanted && state.autoEngineer && Crew.PlayerHolds(CrewStation.Engineering))
                    es.ToggleAuto(); // board is yours again
            }

            // New engineering messages and brownout changes, voiced by the
            // officer at the desk.
            int count = ShipLink.EngMessageCount;
            bool low = ShipLink.Brownout > 0.05f;
            // Keeps the baselines current while the desk is empty, so older messages are not
            // replayed later.
            if (eng == null) { lastEngMsg = count; lastBrown = low; return; }

            if (lastEngMsg < 0) lastEngMsg = count;
            else if (count != lastEngMsg)
            {
                lastEngMsg = count;
                string m = ShipLink.EngMessage;
                if (!string.IsNullOrEmpty(m))
                    Say(eng, "Captain, " + m.ToLowerInvariant(),
                        ShipLink.EngMessageDanger ? ChatKind.Concern : ChatKind.Report);
            }
            if (low != lastBrown)
            {
                lastBrown = low;
                Say(eng, low ? "Brownout! Rebalancing the grid." : "Power grid is stable again.",
                    low ? ChatKind.Concern : ChatKind.Report);
            }
        }

        // ---------- alert: the change is the talk ----------
        private void OnAlert(ShipAlert level)
        {
            // Uses GetOccupant directly rather than Officer, so the alert is acknowledged even if
            // the player holds Tactical.
            CrewMember tac = Crew.GetOccupant(CrewStation.Tactical);
            if (tac != null)
            {
                string line = level == ShipAlert.Red ? "Red alert acknowledged. All hands to battle stations."
                    : level == ShipAlert.Yellow ? "Yellow alert acknowledged. Standing by."
                    : "Alert cancelled. Standing down.";
                Say(tac, line, ChatKind.Report);
            }
            // Only raising an alert schedules the Command line, 3 seconds later; standing down
            // does not.
            if (level != ShipAlert.Green)
                later.Add(new KeyValuePair<float, Action>(Time.time + 3f, delegate
                {
                    // The manager is looked up again, since it may be gone by the time this runs.
                    CrewMember cmd = Crew != null ? Crew.GetOccupant(CrewStation.Command) : null;
                    if (cmd != null) Say(cmd, "Alpha shift is on the bridge, Captain.", ChatKind.Report);
                }));
        }

        // ---------- routine traffic ----------
        // A steady ship chatter with no player input: each officer files a
        // short status report on an interval. With chat set to None none of
        // this is said at all.
        // Seconds between this officer's own reports.
        private float Interval(bool chatty)
        {
            // Chatty gives 70 to 140 seconds, otherwise 240 to 420 seconds.
            return (chatty ? 70f : 240f) + (float)rng.NextDouble() * (chatty ? 70f : 180f);
        }

        private string Pick(params string[] options)
        {
            return options[rng.Next(options.Length)];
        }

        // Status lines reading ShipLink the way the barks above do.
        private string RoutineLine(CrewStation st, CrewMember c)
        {
            var sb = new System.Text.StringBuilder();
            switch (st)
            {
                case CrewStation.Helm:
                    if (ShipLink.Warp > 0)
                        sb.Append(Pick("Steady at warp ", "Holding warp ", "Cruising at warp "))
                          .Append(ShipLink.Warp).Append(", heading ")
                          .Append(Mathf.RoundToInt(ShipLink.Yaw)).Append('.');
                    else if (ShipLink.Impulse > 0.01f)
                        sb.Append("Holding ").Append(Mathf.RoundToInt(ShipLink.Impulse * 100f))
                          .Append(" percent impulse, heading ").Append(Mathf.RoundToInt(ShipLink.Yaw)).Append('.');
                    else sb.Append(Pick("All stop. Holding position.", "Drifting quietly, Captain.",
                                        "Helm is ready when you are."));
                    break;
                case CrewStation.Science:
                    int done, total;
                    ShipLink.ScanCounts(out done, out total);
                    sb.Append(Pick("Sensors nominal. ", "Long range sensors are clear. ",
                                   "Nothing unusual on the scanners. "))
                      .Append(done).Append(" of ").Append(total).Append(" bodies scanned.");
                    break;
                case CrewStation.Engineering:
                    if (ShipLink.Brownout > 0.02f)
                        sb.Append("Still balancing the grid, Captain.");
                    else
                        sb.Append(Pick("Power is stable. ", "All systems in the green. ",
                                       "Warp core is holding. "))
                          .Append("Core temperature ").Append(ShipLink.CoreTemp.ToString("0.0")).Append('.');
                    break;
                case CrewStation.Ops:
                    // A non-positive reference reads as 100 percent, which also avoids dividing by
                    // zero.
                    float hull = ShipLink.RefHull > 0f ? ShipLink.Hull / ShipLink.RefHull : 1f;
                    float shields = ShipLink.RefShields > 0f ? ShipLink.Shields / ShipLink.RefShields : 1f;
                    sb.Append("Hull at ").Append(Mathf.RoundToInt(hull * 100f))
                      .Append(" percent, shields at ").Append(Mathf.RoundToInt(shields * 100f)).Append('.');
                    break;
                case CrewStation.Comms:
                    sb.Append(Pick("No incoming transmissions.", "Subspace is quiet, Captain.",
                                   "Nothing on any frequency."));
                    break;
                case CrewStation.Tactical:
                    sb.Append(Pick("No hostile contacts. ", "Tactical is quiet. ", "Scanning for threats, nothing yet. "))
                      .Append("Alert level ").Append(Crew.Data.alert.ToString().ToLowerInvariant()).Append('.');
                    break;
                case CrewStation.Medical:
                case CrewStation.Nurse:
                    int npc = 0;
                    foreach (PatientRow row in Sickbay.Rows())
                        if (!row.player) npc++;
                    if (npc == 0)
                        sb.Append(Pick("Sickbay is quiet, Captain. No patients.",
                                       "All biobeds are free, Captain.",
                                       "Nothing to treat at the moment."));
                    else
                        sb.Append(Pick("Sickbay has ", "We are treating ", "Sickbay reports "))
                          .Append(npc).Append(npc == 1
                              ? " patient, recovering well."
                              : " patients, recovering well.");
                    break;
                default:
                    sb.Append(Pick("All stations report ready, Captain.",
                                   "The bridge is quiet.",
                                   "Nothing to report from the watch."));
                    break;
            }

            // Occasional human note tied to the officer's state.
            if (c.fatigue > 75f && rng.NextDouble() < 0.4)
                sb.Append(Pick(" Long shift.", " ...Sorry, Captain, long day.", " I could use a coffee."));
            else if (c.morale < 30f && rng.NextDouble() < 0.4)
                sb.Append(c.traitA == CrewTrait.Sardonic || c.traitB == CrewTrait.Sardonic
                    ? " Not that anyone's asking."
                    : " Morale is low, Captain.");

            return sb.ToString();
        }

        private void Routine()
        {
            if (Chat == null || Chat.chattiness == Chattiness.Quiet) return;
            bool chatty = Chat.chattiness == Chattiness.Chatty;
            float gap = chatty ? 10f : 30f;
            // Global gap between any two reports: 10 seconds when chatty, 30 otherwise.
            if (Time.time - lastRoutineLine < gap) return;

            for (int i = 0; i < CrewInfo.StationCount; i++)
            {
                // First roll never fires immediately; stagger so nine bridge
                // officers don't file at the same instant.
                if (nextRoutine[i] <= 0f)
                {
                    // First delay is the interval scaled by 0.3 to 1.3, e.g. a 100 second interval
                    // gives 30 to 130 seconds.
                    nextRoutine[i] = Time.time + Interval(chatty) * (0.3f + (float)rng.NextDouble());
                    continue;
                }
                if (Time.time < nextRoutine[i]) continue;
                CrewStation st = (CrewStation)i;
                // The station is rescheduled even when it is empty or has nothing to say, so an
                // empty station does not check again every tick.
                nextRoutine[i] = Time.time + Interval(chatty);

                CrewMember c = Officer(st);
                if (c == null) continue;
                string line = RoutineLine(st, c);
                if (string.IsNullOrEmpty(line)) continue;
                Say(c, line, ChatKind.Report);
                lastRoutineLine = Time.time;
                break; // one report per cycle keeps the bridge from flooding
            }
        }
    }
}
