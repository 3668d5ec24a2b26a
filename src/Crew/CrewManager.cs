/*
 * Runs the ship's crew simulation. It keeps a saved roster, a ship clock split into three shifts
 * with a four-day duty cycle, and a map of which crew member sits at each station. Update advances
 * ship time every frame. On the local or host side it runs Tick every half second, or sooner once
 * forceTick is set, and Tick resolves every seat from alert level, schedule, cover orders and
 * human-held seats, then updates status, fatigue, morale and sickbay recovery. Captain edits pass
 * through NetGate.Intercept, while mission events and hull loss injure or kill crew. A remote
 * screen only advances its clock and takes the host's state from ApplyRemote; the local side
 * writes crew.json every 30 seconds, on quit and on destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using Enterprise.Missions;
using Enterprise.Access;
using Enterprise.Player;
using Enterprise.Padd;

namespace Enterprise.Crew
{
    // =====================================================================
    //  THE SHIP'S CORE
    //  Single source of truth for crew, shifts, stations and ship status.
    //  Stations keep asking "who is sitting here?" instead of tracking NPCs
    //  themselves, so the bridge always shows one consistent picture. When
    //  a human player takes a seat, the NPC there steps aside.
    //
    //  Local: resolves occupants each tick and raises OccupantChanged.
    //  Remote (ship station screens): the host's full state arrives over
    //  the network.
    // =====================================================================
    public class CrewManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently woken manager is the one other code reaches.
        /// </summary>
        public static CrewManager Instance { get; private set; }

        /// <summary>
        /// Arguments are station, previous occupant, new occupant (either may be null) and a
        /// reason: "injury", "alert", "shift change", "sync" or "sync-instant".
        /// </summary>
        public event Action<CrewStation, CrewMember, CrewMember, string> OccupantChanged;
        public event Action<CrewMember> CrewChanged;
        public event Action<CrewMember, string> CrewDied;
        public event Action<CrewShift> ShiftChanged;
        public event Action<ShipAlert> AlertChanged;
        public event Action RosterChanged;

        /// <summary>
        /// One ship day is split evenly into three shifts, so a ship hour lasts
        /// realMinutesPerShipDay * 60 / 24 real seconds (150 s at the default 60).
        /// </summary>
        [Header("Time")]
        [Tooltip("Real minutes in one ship day (3 shifts). 60 = 20 minute shifts.")]
        public float realMinutesPerShipDay = 60f;
        /// <summary>
        /// Used only by NewRoster to place a fresh game part way into the first Alpha shift of day
        /// 1.
        /// </summary>
        [Range(0f, 1f)]
        public float startFractionOfAlpha = 0.25f;
        /// <summary>
        /// Holds the roster, ship clock, alert level, cover keys and last shift index that are
        /// saved and sent to remote screens; ApplyRemoteInner replaces it wholesale.
        /// </summary>
        public CrewSave Data { get; private set; }

        /// <summary>
        /// Rates are per ship hour and are scaled in Tick by the elapsed ship hours; the two
        /// recovery values are applied as negative wear.
        /// </summary>
        [Header("Fatigue and morale (per ship hour)")]
        public float fatigueOnDuty = 6f;
        public float recoverOffShift = 12f;
        public float recoverWeekend = 20f;

        /// <summary>
        /// Both chances are multiplied by event severity in OnMajorEvent, so at severity 0.8 an
        /// on-duty crew member dies with chance 0.024 or is injured with chance 0.2.
        /// </summary>
        [Header("Danger in major mission events")]
        public float randomInjuryChance = 0.25f;
        public float randomDeathChance = 0.03f;
        /// <summary>
        /// An injury length is drawn uniformly between these two values, in ship hours.
        /// </summary>
        public float injuryMinHours = 12f;
        public float injuryMaxHours = 36f;

        [Header("Rules")]
        [Tooltip("Multiplayer: only the captain may rename and edit crew.")]
        public bool captainCanRename = true;

        public bool debugKeys = true;

        /// <summary>
        /// When true, Update only advances the clock; seat resolution, saving and every roster
        /// mutation are skipped, and state comes from ApplyRemote.
        /// </summary>
        public bool isRemote;

        /// <summary>
        /// The seat the local player was last seen in, so DetectPlayerStation only calls
        /// PlayerTakesStation or PlayerLeavesStation when it changes.
        /// </summary>
        private CrewStation? detectedStation;
        private float tickTimer;
        private float detectTimer;
        private float saveTimer;
        /// <summary>
        /// Makes the next Update run Tick at once, so seat changes after an edit, alert or injury
        /// show up without waiting for the half-second timer.
        /// </summary>
        private bool forceTick;
        private bool missionHooked;
        /// <summary>
        /// Kept so OnDestroy can remove exactly the handler that HookMission added through
        /// reflection.
        /// </summary>
        private EventInfo majorEvent;
        private Action<string, float> majorHandler;
        /// <summary>
        /// Snapshots from the previous poll; PollMission compares against them to detect a mission
        /// starting or ending and hull loss between ticks.
        /// </summary>
        private bool lastMissionActive;
        private int lastMissionCounter;
        private float lastHull;
        private Func<string> statusSection;
        /// <summary>
        /// Both delegates are stored so OnDestroy can remove the same instances it registered in
        /// Awake.
        /// </summary>
        private Func<string> headerExtra;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "Saves", "crew.json"); }
        }

        /// <summary>
        /// Cached enum values, in declaration order, used by the keyword pass of StationOf, so an
        /// earlier station wins when a name matches several stations' keywords.
        /// </summary>
        private static readonly CrewStation[] AllStations =
            (CrewStation[])Enum.GetValues(typeof(CrewStation));
        /// <summary>
        /// Ordered lowest to highest; CycleRank steps through this array and wraps at both ends.
        /// </summary>
        private static readonly string[] Ranks = { "Ens.", "Lt. JG", "Lt.", "Lt. Cdr.", "Cmdr." };

        /// <summary>
        /// Seat map for every station; a null value means nobody sits there, and GetOccupant
        /// returns null for stations never assigned.
        /// </summary>
        private readonly Dictionary<CrewStation, CrewMember> occupants =
            new Dictionary<CrewStation, CrewMember>();
        /// <summary>
        /// Seats held by the local player (playerStations) and by players on remote screens
        /// (remoteStations); PlayerHolds checks both, and a held seat gets no NPC in Tick.
        /// </summary>
        private readonly HashSet<CrewStation> playerStations = new HashSet<CrewStation>();
        private readonly HashSet<CrewStation> remoteStations = new HashSet<CrewStation>();
        private readonly System.Random rng = new System.Random();
        // Crew that exist only as live in-game people (guests, mission contacts)
        // and are never saved.
        public readonly Dictionary<string, CrewMember> Extras = new Dictionary<string, CrewMember>();

        // ------------------------- time -------------------------

        public float DaySeconds
        {
            // Clamped to at least 60 real seconds so a zero or tiny setting can never make later
            // divisions by DaySeconds blow up; 60 minutes gives 3600.
            get { return Mathf.Max(60f, realMinutesPerShipDay * 60f); }
        }

        public int Day
        {
            // Whole ship days elapsed, e.g. 9000 ship seconds / 3600 = day 2.
            get { return (int)Math.Floor(Data.shipSeconds / DaySeconds); }
        }

        /// <summary>0..1 fraction of the current ship day.</summary>
        public float DayFraction
        {
            // Remainder of the clock within the current day, e.g. 9000 % 3600 = 1800, giving 0.5.
            get { return (float)((Data.shipSeconds % DaySeconds) / DaySeconds); }
        }

        public int DayInCycle
        {
            // Position within the four-day duty block that IsWeekend and Scheduled use to pick
            // each shift's rest day.
            get { return Day % 4; }
        }

        public CrewShift CurrentShift
        {
            get
            {
                // Thirds of the day map to the three shifts; a fraction of 0.5 is past 1/3 but
                // under 2/3, so Beta.
                float f = DayFraction;
                if (f < 1f / 3f) return CrewShift.Alpha;
                if (f < 2f / 3f) return CrewShift.Beta;
                return CrewShift.Gamma;
            }
        }

        public string ClockString
        {
            get
            {
                // Maps the day fraction onto a 24-hour clock, e.g. 0.3 * 24 = 7.2 hours, giving
                // hour 7 and (0.2 * 60) = 12 minutes, "07:12".
                float h = DayFraction * 24f;
                int hh = (int)h;
                int mm = (int)((h - hh) * 60f);
                return hh.ToString("00") + ":" + mm.ToString("00");
            }
        }

        public List<CrewMember> Roster
        {
            get { return Data.roster; }
        }

        // ------------------------- query -------------------------

        public CrewMember GetOccupant(CrewStation s)
        {
            CrewMember m;
            occupants.TryGetValue(s, out m);
            return m;
        }

        /// <summary>Roster member, or a live extra crew member (guest, mission contact).</summary>
        public CrewMember ByIdOrExtra(string id)
        {
            // Roster members win over extras that share an id; the null check is needed because
            // Dictionary.TryGetValue throws on a null key.
            CrewMember c = ById(id);
            if (c != null) return c;
            CrewMember extra;
            if (id != null && Extras.TryGetValue(id, out extra)) return extra;
            return null;
        }

        public CrewMember ById(string id)
        {
            // Linear search by id; if ids repeat, the first roster entry wins.
            for (int i = 0; i < Data.roster.Count; i++)
                if (Data.roster[i].id == id) return Data.roster[i];
            return null;
        }

        /// <summary>
        /// Returns the first active regular holder of a station and shift slot; retired and reserve
        /// members are skipped, so reserves are only found through FindReserve.
        /// </summary>
        public CrewMember Find(CrewStation st, CrewShift sh)
        {
            for (int i = 0; i < Data.roster.Count; i++)
            {
                CrewMember c = Data.roster[i];
                if (c.station == st && c.shift == sh && !c.retired && !c.isReserve) return c;
            }
            return null;
        }

        /// <summary>
        /// Off-shift, on-duty, weekend and replaced crew all count as available; only injured,
        /// dismissed and dead do not.
        /// </summary>
        public bool Available(CrewMember c)
        {
            return c != null && c.status != CrewStatus.Injured &&
                   c.status != CrewStatus.Dismissed && c.status != CrewStatus.Dead;
        }

        public bool PlayerHolds(CrewStation s)
        {
            return playerStations.Contains(s) || remoteStations.Contains(s);
        }

        private bool SickbayStaffed(CrewStation s)
        {
            // A player standing in for the doctor or nurse counts as staffing the post just like
            // an NPC occupant.
            return PlayerHolds(s) || GetOccupant(s) != null;
        }

        // Sickpod throughput: each staffed part of sickbay speeds recovery.
        public float RecoveryBoost
        {
            // A staffed Medical seat gives 2x recovery and takes precedence; only when it is empty
            // does a staffed Nurse seat give 1.5x.
            get
            {
                if (SickbayStaffed(CrewStation.Medical)) return 2f;
                if (SickbayStaffed(CrewStation.Nurse)) return 1.5f;
                return 1f;
            }
        }

        /// <summary>
        /// Lets outside code that edited roster entries directly notify listeners.
        /// </summary>
        public void Touch()
        {
            if (RosterChanged != null) RosterChanged();
        }

        /// <summary>Hurt N random crew (training / damage). Local only.</summary>
        public void InjureRandom(int count)
        {
            // Builds a pool of everyone who can still be hurt and removes each pick, so no one is
            // injured twice and a count larger than the pool stops when it runs out.
            if (isRemote) return;
            var pool = new List<CrewMember>();
            for (int i = 0; i < Data.roster.Count; i++)
            {
                var m = Data.roster[i];
                if (m.retired || m.status == CrewStatus.Dead || m.status == CrewStatus.Dismissed ||
                    m.status == CrewStatus.Injured) continue;
                pool.Add(m);
            }
            for (int k = 0; k < count && pool.Count > 0; k++)
            {
                int idx = rng.Next(pool.Count);
                Injure(pool[idx], Mathf.Lerp(injuryMinHours, injuryMaxHours, (float)rng.NextDouble()));
                pool.RemoveAt(idx);
            }
        }

        public float EffectiveSkill(CrewMember c)
        {
            // Fatigue removes up to 40% and low morale up to 20%; competence 80 with fatigue 50
            // and morale 50 gives 80 * 0.8 * 0.9 = 57.6.
            return c.competence * (1f - 0.4f * c.fatigue / 100f) * (0.8f + 0.2f * c.morale / 100f);
        }

        // ------------------------- life cycle -------------------------

        private void Awake()
        {
            // Load runs before the header and status delegates are registered, so Data is already
            // set when the PADD first calls them.
            Instance = this;
            Load();
            // Shows the ship clock and current shift in the PADD header, e.g. "07:12  ALPHA";
            // returns null while no data exists.
            headerExtra = () => Data == null ? null : ClockString + "  " + CurrentShift.ToString().ToUpperInvariant();
            PaddHost.HeaderExtra = headerExtra;
            statusSection = StatusSection;
            StatusApp.ExtraSections.Add(statusSection);
        }

        private string StatusSection()
        {
            if (Data == null) return null;
            var sb = new StringBuilder();
            // Builds a heading line with alert, ship time and shift, then lists each occupied seat
            // as "Station Name" separated by bars, or "nobody" when every seat is empty.
            sb.Append(UiKit.H("CREW")).Append("   Alert: ").Append(Data.alert.ToString().ToUpperInvariant())
              .Append("   Ship time ").Append(ClockString).Append("   ").Append(CurrentShift).Append(" shift\n");
            sb.Append(UiKit.Dm("On duty: "));
            bool any = false;
            foreach (CrewStation st in Enum.GetValues(typeof(CrewStation)))
            {
                CrewMember c = GetOccupant(st);
                if (c == null) continue;
                if (any) sb.Append("  |  ");
                sb.Append(st).Append(' ').Append(UiKit.Esc(c.DisplayName));
                any = true;
            }
            if (!any) sb.Append("nobody");
            return sb.ToString();
        }

        private void Start()
        {
            // Subscribes to mission events first, then runs one tick with zero elapsed time, so
            // seats are filled without applying any fatigue or recovery.
            HookMission();
            Tick(0f);
        }

        private void OnDestroy()
        {
            if (statusSection != null) StatusApp.ExtraSections.Remove(statusSection);
            // Only clears the PADD header hook if it still points at this manager's delegate,
            // leaving another owner's hook in place.
            if (PaddHost.HeaderExtra == headerExtra) PaddHost.HeaderExtra = null;
            // Unsubscribes the reflected MissionManager event so the destroyed manager is not
            // called after it is gone.
            if (majorEvent != null && majorHandler != null && MissionManager.Instance != null)
                majorEvent.RemoveEventHandler(MissionManager.Instance, majorHandler);
            Save();
        }

        private void OnApplicationQuit() { Save(); }

        private void Update()
        {
            if (Data == null) return;
            float dt = Time.deltaTime;
            // The clock advances on remote screens too, so their clock and shift keep moving
            // between host syncs.
            Data.shipSeconds += dt;
            if (isRemote) return; // a station screen never saves nor decides occupancy

            tickTimer += dt;
            if (forceTick || tickTimer >= 0.5f)
            {
                // A forced tick that comes before half a second has built up applies no wear and
                // restarts the count, so it only re-resolves seats and statuses.
                float step = forceTick && tickTimer < 0.5f ? 0f : tickTimer;
                forceTick = false;
                tickTimer = 0f;
                Tick(step);
            }

            detectTimer += dt;
            if (detectTimer >= 0.25f)
            {
                detectTimer = 0f;
                DetectPlayerStation();
            }

            saveTimer += dt;
            // Save resets saveTimer only when the write succeeds.
            if (saveTimer > 30f) Save();

            if (debugKeys) HandleDebugKeys();
        }

        private void HandleDebugKeys()
        {
            if (PadInput.DebugPressed(4))
                SetAlert(Data.alert == ShipAlert.Green ? ShipAlert.Yellow
                       : Data.alert == ShipAlert.Yellow ? ShipAlert.Red : ShipAlert.Green);
            if (PadInput.DebugPressed(5)) OnMajorEvent("debug event", 0.8f);
            if (PadInput.DebugPressed(6))
            {
                // forward one ship shift
                float shift = DaySeconds / 3f;
                // Jumps to the start of the next shift, e.g. shift length 1200 and clock 9000:
                // floor(7.5) + 1 = 8, so the target is 9600.
                double target = (Math.Floor(Data.shipSeconds / shift) + 1) * shift;
                // move a hair past the boundary so the shift actually flips
                Data.shipSeconds = target + 1.0;
                forceTick = true;
            }
        }

        // ------------------------- the squad -------------------------

        private void Tick(float step)
        {
            // Mission start, end and hull checks run first, so deaths and injuries they cause
            // change status before seats are resolved in this same tick.
            PollMission();

            // Converts real seconds into ship hours, e.g. a 0.5 s step with a 3600 s day is 0.5 *
            // 24 / 3600, about 0.0033 ship hours.
            float shipHours = step * 24f / DaySeconds;
            int day = Day;
            CrewShift shift = CurrentShift;
            // Counts shifts since the clock began, growing by one at each shift boundary, so any
            // difference from the stored index means at least one shift has passed.
            int shiftIndex = day * 3 + (int)shift;

            // Runs before the seat loop so cover orders for the shift that just ended are already
            // cleared when IsCovered is checked below.
            if (shiftIndex != Data.lastShiftIndex) OnShiftChange(shiftIndex, shift);

            // Stations: the human player always holds the seats they are sitting in.
            foreach (CrewStation st in Enum.GetValues(typeof(CrewStation)))
            {
                CrewMember want = null;
                // A seat gets an NPC only when no human holds it and the captain has not ordered
                // it covered; otherwise it is set to empty.
                if (!PlayerHolds(st) && !IsCovered(st, shift)) want = WantWithoutPlayer(st, shift, day);
                CrewMember old = GetOccupant(st);
                if (want != old) SetOccupant(st, old, want);
            }

            bool rosterTouched = false;
            for (int i = 0; i < Data.roster.Count; i++)
            {
                CrewMember c = Data.roster[i];
                if (c.status == CrewStatus.Dead || c.status == CrewStatus.Dismissed) continue;

                if (c.status == CrewStatus.Injured)
                {
                    // A staffed sickbay (Doctor / Chief Nurse) speeds recovery.
                    float rec = RecoveryBoost;
                    // While sickbay is staffed, the deadline itself is pulled closer as the clock
                    // moves forward, so with a 2x boost the remaining time shrinks twice as fast.
                    if (rec > 1f && step > 0f) c.injuredUntil -= step * (rec - 1f);
                    if (Data.shipSeconds >= c.injuredUntil)
                    {
                        c.status = CrewStatus.OffShift;
                        c.bedPlus1 = 0;
                        LogShip(c.DisplayName + " has recovered and is cleared for duty.", false);
                        rosterTouched = true;
                    }
                    else
                    {
                        // Sleeping it off.
                        c.fatigue = Mathf.Max(0f, c.fatigue - 6f * shipHours);
                        // Injured crew skip the status, fatigue and morale updates below for the
                        // rest of this tick.
                        continue;
                    }
                }

                CrewStatus ns;
                // Replaced marks a crew member who would have held the seat had the player not
                // held it or covered it; anyone else not seated rests on a weekend or is off
                // shift.
                if (GetOccupant(c.station) == c) ns = CrewStatus.OnDuty;
                else if ((PlayerHolds(c.station) || IsCovered(c.station, shift)) &&
                         WantWithoutPlayer(c.station, shift, day) == c) ns = CrewStatus.Replaced;
                else if (IsWeekend(c, day)) ns = CrewStatus.Weekend;
                else ns = CrewStatus.OffShift;

                if (ns != c.status)
                {
                    c.status = ns;
                    rosterTouched = true;
                    if (CrewChanged != null) CrewChanged(c);
                }

                // On duty adds fatigue; weekend and off-shift crew recover at their own rates.
                // E.g. 8 ship hours on duty at 6 per hour adds 48.
                float wear = ns == CrewStatus.OnDuty ? fatigueOnDuty
                           : ns == CrewStatus.Weekend ? -recoverWeekend : -recoverOffShift;
                c.fatigue = Mathf.Clamp(c.fatigue + wear * shipHours, 0f, 100f);

                // Morale drifts toward 62, or 70 on a weekend, lowered by half of any fatigue
                // above 70, e.g. fatigue 90 lowers the target by 10.
                float target = 62f + (ns == CrewStatus.Weekend ? 8f : 0f)
                             - (c.fatigue > 70f ? (c.fatigue - 70f) * 0.5f : 0f);
                // Closes 4% of the gap to the target per ship hour, clamped to 0..100.
                c.morale = Mathf.Clamp(c.morale + (target - c.morale) * 0.04f * shipHours, 0f, 100f);
            }
            if (rosterTouched && RosterChanged != null) RosterChanged();
        }

        /// <summary>Off-duty cycle: three on, one off per four-day block.</summary>
        private bool IsWeekend(CrewMember c, int day)
        {
            // Reserves have no fixed rest day; relief crew rest on the fourth day of each block,
            // and Alpha, Beta and Gamma holders rest on the day matching their shift's value.
            if (c.isReserve) return false;
            int block = day % 4;
            if (c.shift == CrewShift.Relief) return block == 3;
            return block == (int)c.shift;
        }

        /// <summary>The crew that should want a station, ignoring the human player.</summary>
        private CrewMember Scheduled(CrewStation st, CrewShift shift, int day)
        {
            CrewMember sched = Find(st, shift);
            CrewMember relief = Find(st, CrewShift.Relief);
            // Uses the same rest-day rule as IsWeekend for the slot's own shift.
            bool schedOff = (day % 4) == (int)shift;
            // Fallback order is the scheduled holder, then the station's relief, then the
            // least-tired reserve, then the least-tired other regular crew member of that station
            // who is available and not resting.
            if (sched != null && !schedOff && Available(sched)) return sched;
            if (relief != null && Available(relief)) return relief;
            CrewMember reserve = FindReserve(st);
            if (reserve != null) return reserve;
            CrewMember pick = null;
            for (int i = 0; i < Data.roster.Count; i++)
            {
                CrewMember c = Data.roster[i];
                if (c.station != st || c.retired || c.isReserve) continue;
                if (!Available(c)) continue;
                if (IsWeekend(c, day)) continue;
                if (pick == null || c.fatigue < pick.fatigue) pick = c;
            }
            return pick;
        }

        private CrewMember FindReserve(CrewStation st)
        {
            CrewMember best = null;
            for (int i = 0; i < Data.roster.Count; i++)
            {
                CrewMember c = Data.roster[i];
                if (!c.isReserve || c.retired || c.station != st || !Available(c)) continue;
                if (best == null || c.fatigue < best.fatigue) best = c;
            }
            return best;
        }

        private CrewMember AlertDesired(CrewStation st, int day)
        {
            // Under Green no one is summoned. Under Yellow the station's Alpha holder is summoned
            // unless it is Alpha's rest day; under Red they are summoned even on their rest day.
            if (Data.alert == ShipAlert.Green) return null;
            CrewMember alpha = Find(st, CrewShift.Alpha);
            if (alpha == null || !Available(alpha)) return null;
            bool alphaResting = (day % 4) == (int)CrewShift.Alpha;
            if (Data.alert == ShipAlert.Yellow && alphaResting) return null;
            return alpha;
        }

        private CrewMember WantWithoutPlayer(CrewStation st, CrewShift shift, int day)
        {
            CrewMember alert = AlertDesired(st, day);
            // An alert summons beat the normal schedule.
            return alert != null ? alert : Scheduled(st, shift, day);
        }

        private void SetOccupant(CrewStation st, CrewMember old, CrewMember now)
        {
            occupants[st] = now;
            // The reason is chosen in this order: the leaving occupant became unavailable, then
            // any non-Green alert, otherwise an ordinary shift change.
            string reason = old != null && !Available(old) ? "injury" :
                            Data.alert != ShipAlert.Green ? "alert" : "shift change";
            if (OccupantChanged != null) OccupantChanged(st, old, now, reason);
        }

        // ------------------------- events -------------------------

        private void OnShiftChange(int index, CrewShift shift)
        {
            // A negative stored index marks a fresh game; the index is recorded, but no log line
            // or ShiftChanged event fires for the first shift.
            bool first = Data.lastShiftIndex < 0;
            // Steps back one shift in the three-shift rotation; e.g. a shift with value 0 gives (0
            // + 2) % 3 = 2.
            CrewShift ended = (CrewShift)(((int)shift + 2) % 3);
            // Cover orders last only for the shift they were given in, so every key for the shift
            // that just ended is removed.
            Data.coverKeys.RemoveAll(k => k.EndsWith(":" + ended));
            Data.lastShiftIndex = index;
            if (first) return;
            LogShip("Shift change: " + shift + " shift takes the watch.", false);
            if (ShiftChanged != null) ShiftChanged(shift);
        }

        // ------------------------- cover orders -------------------------

        private static string CoverKey(CrewMember c) { return c.station + ":" + c.shift; }

        public bool IsCovered(CrewStation st, CrewShift shift)
        {
            return Data.coverKeys.Contains(st + ":" + shift);
        }

        public bool ToggleCover(string id)
        {
            // When NetGate.Intercept returns true, or this instance is remote, the call changes
            // nothing here and returns false.
            if (NetGate.Intercept("Crew.ToggleCover", id) || isRemote) return false;
            CrewMember c = ById(id);
            if (c == null) return false;
            string key = CoverKey(c);
            bool on;
            // The cover order is for the member's own station and shift slot, not for the member;
            // any other crew member sharing that slot shares the order.
            if (Data.coverKeys.Contains(key)) { Data.coverKeys.Remove(key); on = false; }
            else { Data.coverKeys.Add(key); on = true; }
            LogShip(on ? "The captain will cover the " + c.shift + " " + CrewInfo.Title(c.station) + " shift."
                       : "The captain no longer covers the " + c.shift + " " + CrewInfo.Title(c.station) + " shift.",
                    false);
            forceTick = true;
            return on;
        }

        // ------------------------- player seats -------------------------

        public void PlayerTakesStation(CrewStation s)
        {
            // HashSet.Add returns false for a seat already held, so repeated calls do not force
            // extra ticks.
            if (playerStations.Add(s)) forceTick = true;
        }

        public void PlayerLeavesStation(CrewStation s)
        {
            if (playerStations.Remove(s)) forceTick = true;
        }

        // Keywords must not match inside a bigger word: the keyword must
        // start the name, follow a non-letter, or start with a capital letter.
        private static bool NameHasKeyword(string name, string kw)
        {
            // Checks every occurrence, ignoring case. For keyword "ops": "Stops" fails (preceded
            // by a lowercase letter), while "Console_Ops" and "MainOps" both match.
            for (int at = name.IndexOf(kw, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = name.IndexOf(kw, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                if (at == 0 || !Char.IsLetter(name[at - 1]) || Char.IsUpper(name[at])) return true;
            }
            return false;
        }

        /// <summary>Which station a collider transform belongs to, if any.</summary>
        public static CrewStation? StationOf(Transform start)
        {
            for (Transform t = start; t != null; t = t.parent)
            {
                // The first ancestor named with the "Station_" prefix decides; an unrecognised
                // "Station_" name returns null at once, without the keyword pass.
                if (t.name.StartsWith("Station_"))
                {
                    switch (t.name)
                    {
                        case "Station_Helm": return CrewStation.Helm;
                        case "Station_Ops": return CrewStation.Ops;
                        case "Station_Comms": return CrewStation.Comms;
                        case "Station_Science": return CrewStation.Science;
                        case "Station_Engineering": return CrewStation.Engineering;
                        case "Station_Tactical": return CrewStation.Tactical;
                        case "Station_Medical": return CrewStation.Medical;
                        case "Station_Nurse": return CrewStation.Nurse;
                        default: return null;
                    }
                }
            }
            // Keyword fallback walks from the start transform upward, so a closer transform's
            // match beats an ancestor's.
            for (Transform t = start; t != null; t = t.parent)
            {
                foreach (CrewStation s in AllStations)
                {
                    foreach (string kw in CrewInfo.Keywords(s))
                    {
                        if (NameHasKeyword(t.name, kw)) return s;
                    }
                }
            }
            return null;
        }

        private void DetectPlayerStation()
        {
            // The local player's seat only counts while StationGate.LocalOperates is true;
            // otherwise the player is treated as seated nowhere.
            CrewStation? local = StationGate.LocalOperates
                ? StationOf(PlayerController.CurrentSeat) : (CrewStation?)null;

            List<int> remote = new List<int>();
            foreach (AccessPoint ap in StationGate.RemoteOperated())
            {
                CrewStation? s = StationOf(ap.transform);
                if (s != null) remote.Add((int)s.Value);
            }
            // Remote seats are rebuilt on every scan; SetRemotePlayerStations forces a tick only
            // if the set actually changed.
            SetRemotePlayerStations(remote);

            if (local == detectedStation) return;
            // The old seat is released before the new one is taken, so switching seats frees the
            // previous station in the same scan.
            if (detectedStation != null) PlayerLeavesStation(detectedStation.Value);
            detectedStation = local;
            if (local != null) PlayerTakesStation(local.Value);
        }

        // ------------------------- roster mutations -------------------------
        // These run locally and on the host. A remote station screen forwards
        // the change to the host.

        public void SetProtected(string id, bool on)
        {
            if (NetGate.Intercept("Crew.SetProtected", id, on) || isRemote) return;
            CrewMember c = ById(id);
            // Dead and doomed crew cannot be changed. Protection and the kill mark exclude each
            // other: setting one clears the other.
            if (c == null || c.status == CrewStatus.Dead || c.doomed) return;
            c.protectedFlag = on;
            if (on) c.killMarked = false;
            Changed(c);
        }

        public void ToggleKillMark(string id)
        {
            if (NetGate.Intercept("Crew.ToggleKillMark", id) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || c.status == CrewStatus.Dead || c.doomed) return;
            c.killMarked = !c.killMarked;
            if (c.killMarked) c.protectedFlag = false;
            Changed(c);
        }

        public void Dismiss(string id)
        {
            if (NetGate.Intercept("Crew.Dismiss", id) || isRemote) return;
            CrewMember c = ById(id);
            // Dismissed crew keep their roster slot; Available then fails for them, so Scheduled
            // passes over them until Reinstate.
            if (c == null || c.status == CrewStatus.Dead || c.status == CrewStatus.Dismissed) return;
            c.status = CrewStatus.Dismissed;
            LogShip(c.DisplayName + " has been relieved of duty by the captain.", false);
            Changed(c);
            forceTick = true;
        }

        public void Reinstate(string id)
        {
            if (NetGate.Intercept("Crew.Reinstate", id) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || c.status != CrewStatus.Dismissed) return;
            c.status = CrewStatus.OffShift;
            LogShip(c.DisplayName + " has been reinstated.", false);
            Changed(c);
            forceTick = true;
        }

        public bool Rename(string id, string newName)
        {
            // Returns true when the call is forwarded or this instance is remote, even though no
            // local change was made.
            if (NetGate.Intercept("Crew.Rename", id, newName) || isRemote) return true;
            if (!captainCanRename) return false;
            CrewMember c = ById(id);
            if (c == null || newName == null) return false;
            newName = newName.Trim();
            // The name is trimmed before the check, so names must be 1 to 24 characters after
            // trimming.
            if (newName.Length < 1 || newName.Length > 24) return false;
            c.name = newName;
            Changed(c);
            return true;
        }

        public void SetAlert(ShipAlert level)
        {
            if (NetGate.Intercept("Crew.SetAlert", level) || isRemote) return;
            // Setting the current level again is ignored, so no duplicate log line or event fires.
            if (Data.alert == level) return;
            Data.alert = level;
            LogShip(level == ShipAlert.Green
                        ? "Alert cancelled. Standing down."
                        : level + " alert. Alpha shift is being summoned.",
                    level != ShipAlert.Green);
            if (AlertChanged != null) AlertChanged(level);
            forceTick = true;
        }

        private static int Wrap(int v, int n)
        {
            // Wraps negative values too, e.g. Wrap(-1, 5) gives (-1 + 5) % 5 = 4.
            return (v % n + n) % n;
        }

        public void CycleRank(string id, int dir)
        {
            if (NetGate.Intercept("Crew.CycleRank", id, dir) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || !captainCanRename) return;
            int i = Array.IndexOf(Ranks, c.rank);
            // A rank not in the list is treated as "Lt." before stepping, so +1 gives "Lt. Cdr.";
            // stepping up from "Cmdr." wraps to "Ens.".
            if (i < 0) i = 2;
            c.rank = Ranks[Wrap(i + dir, Ranks.Length)];
            Changed(c);
        }

        public void ChangeSkill(string id, int which, int delta)
        {
            if (NetGate.Intercept("Crew.ChangeSkill", id, which, delta) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || !captainCanRename) return;
            // Index 0 is competence, 1 is composure, and any other value changes initiative; each
            // is clamped to 0..100.
            if (which == 0) c.competence = Mathf.Clamp(c.competence + delta, 0, 100);
            else if (which == 1) c.composure = Mathf.Clamp(c.composure + delta, 0, 100);
            else c.initiative = Mathf.Clamp(c.initiative + delta, 0, 100);
            Changed(c);
        }

        public void CycleTrait(string id, bool second, int dir)
        {
            if (NetGate.Intercept("Crew.CycleTrait", id, second, dir) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || !captainCanRename) return;
            // Eight trait values, skipping the value the other slot holds, e.g. traitA 2 and
            // traitB 3: stepping A by +1 lands on 3, so it moves on to 4. The loop bound of 8
            // guarantees it ends.
            CrewTrait other = second ? c.traitA : c.traitB;
            int cur = (int)(second ? c.traitB : c.traitA);
            for (int n = 0; n < 8; n++)
            {
                cur = Wrap(cur + dir, 8);
                if (cur != (int)other) break;
            }
            if (second) c.traitB = (CrewTrait)cur; else c.traitA = (CrewTrait)cur;
            Changed(c);
        }

        public void CycleSpecies(string id, int dir)
        {
            if (NetGate.Intercept("Crew.CycleSpecies", id, dir) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || !captainCanRename) return;
            // Species wrap over eight values.
            c.species = (CrewSpecies)Wrap((int)c.species + dir, 8);
            Changed(c);
        }

        /// <summary>Move the chosen person to another station. Swaps if occupied.</summary>
        public void CycleStation(string id, int dir)
        {
            if (NetGate.Intercept("Crew.CycleStation", id, dir) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || !captainCanRename) return;
            MoveToSlot(c, (CrewStation)Wrap((int)c.station + dir, CrewInfo.StationCount), c.shift);
        }

        public void CycleShift(string id, int dir)
        {
            if (NetGate.Intercept("Crew.CycleShift", id, dir) || isRemote) return;
            CrewMember c = ById(id);
            if (c == null || !captainCanRename) return;
            // Wraps over four shift values, so Relief is one of the slots cycled through.
            MoveToSlot(c, c.station, (CrewShift)Wrap((int)c.shift + dir, 4));
        }

        private void MoveToSlot(CrewMember c, CrewStation st, CrewShift sh)
        {
            // Swaps with the regular holder of the target slot. The displaced member takes the
            // mover's old station, shift and reserve flag, and the mover always becomes a regular.
            CrewMember other = Find(st, sh);
            if (other == c) return;
            CrewStation fs = c.station; CrewShift fsh = c.shift; bool fr = c.isReserve;
            if (other != null) { other.station = fs; other.shift = fsh; other.isReserve = fr; }
            c.station = st; c.shift = sh; c.isReserve = false;
            LogShip("The captain reassigned " + c.DisplayName + " to " + CrewInfo.Title(st) + ", "
                    + sh + " shift" + (other != null ? " (swapping with " + other.DisplayName + ")." : "."), false);
            Changed(c);
            if (other != null) Changed(other);
            forceTick = true;
        }

        /// <summary>Add a ready-made crew member and bring them into the roster.</summary>
        public CrewMember Hire(CrewMember c, CrewStation st, CrewShift sh, bool reserve)
        {
            if (c == null) return null;
            // Ids are "c" plus a counter that only grows, so ids are not reused after members
            // leave.
            c.id = "c" + (Data.nextCrewId++);
            c.station = st;
            // Reserve hires are always put on Relief, whatever shift was passed.
            c.shift = reserve ? CrewShift.Relief : sh;
            c.isReserve = reserve;
            c.retired = false;
            c.status = CrewStatus.OffShift;
            // The regular shift holder, if any, moves down to relief.
            if (!reserve)
            {
                CrewMember other = Find(st, sh);
                if (other != null)
                {
                    // A dead or dismissed holder is retired; anyone else is demoted to a reserve
                    // on Relief.
                    if (other.status == CrewStatus.Dead || other.status == CrewStatus.Dismissed)
                        other.retired = true;
                    else
                    {
                        other.isReserve = true;
                        other.shift = CrewShift.Relief;
                    }
                }
            }
            Data.roster.Add(c);
            // Start a few working relationships.
            for (int k = 0; k < 2; k++)
            {
                CrewMember o = Data.roster[rng.Next(Data.roster.Count)];
                if (o == c || o.retired || o.status == CrewStatus.Dead) continue;
                // Random.Next's upper bound is exclusive, so v is -20..40 and the other side's
                // value differs by -10..10.
                int v = rng.Next(-20, 41);
                AddRel(c, o.id, v);
                AddRel(o, c.id, v + rng.Next(-10, 11));
            }
            LogShip("New crew member: " + c.DisplayName + ", " + CrewInfo.Title(st)
                    + (reserve ? " (reserve)" : ", " + sh + " shift") + ".", false);
            Changed(c);
            forceTick = true;
            return c;
        }

        private static void AddRel(CrewMember c, string otherId, int v)
        {
            // An existing relation to the same id is kept unchanged; new values are clamped to
            // -100..100.
            for (int i = 0; i < c.relations.Count; i++)
                if (c.relations[i].otherId == otherId) return;
            CrewRelation r = new CrewRelation();
            r.otherId = otherId;
            r.value = Mathf.Clamp(v, -100, 100);
            c.relations.Add(r);
        }

        // ------------------------- mission integration -------------------------

        private void HookMission()
        {
            MissionManager mm = MissionManager.Instance;
            if (mm == null) return;
            // The event is found by reflection; when it exists, missionHooked turns off the
            // hull-damage fallback in PollMission.
            majorEvent = typeof(MissionManager).GetEvent("MajorEvent");
            if (majorEvent != null)
            {
                majorHandler = OnMajorEvent;
                majorEvent.AddEventHandler(mm, majorHandler);
                missionHooked = true;
            }
            // Snapshots the current mission state and hull so the first poll does not report a
            // start, an end or damage that happened before hooking.
            lastMissionActive = mm.Current != null;
            lastMissionCounter = mm.Data != null ? mm.Data.missionCounter : 0;
            lastHull = ShipLink.Hull;
        }

        private void PollMission()
        {
            MissionManager mm = MissionManager.Instance;
            if (mm == null || mm.Data == null) return;
            bool active = mm.Current != null;
            int counter = mm.Data.missionCounter;
            // A start needs an active mission with a new counter; an end needs an active mission
            // to have gone away. Both can never be true in the same poll.
            bool started = active && counter != lastMissionCounter;
            bool ended = lastMissionActive && !active;
            lastMissionActive = active;
            lastMissionCounter = counter;
            if (started) OnMissionStarted();
            if (ended) OnMissionEnded();

            // Hull-loss detection runs only when the MajorEvent hook is missing. Loss is measured
            // against RefHull, e.g. RefHull 1000 and hull 900 to 860 is 0.04, giving severity 0.2.
            if (!missionHooked && ShipLink.Ready)
            {
                float h = ShipLink.Hull;
                if (lastHull > 0f && ShipLink.RefHull > 0f)
                {
                    float lost = (lastHull - h) / ShipLink.RefHull;
                    if (lost >= 0.03f) OnMajorEvent("The ship took heavy damage", Mathf.Clamp01(lost * 5f));
                }
                lastHull = h;
            }
        }

        /// <summary>Marks do not outlive a mission.</summary>
        private void OnMissionStarted()
        {
            for (int i = 0; i < Data.roster.Count; i++)
            {
                CrewMember c = Data.roster[i];
                if (c.status == CrewStatus.Dead) continue;
                // A kill mark turns into doom when a mission starts; doomed crew die at the next
                // major event or when the mission ends.
                if (c.killMarked)
                {
                    c.killMarked = false;
                    c.doomed = true;
                    if (CrewChanged != null) CrewChanged(c);
                }
            }
        }

        private void OnMissionEnded()
        {
            for (int i = 0; i < Data.roster.Count; i++)
            {
                if (Data.roster[i].doomed && Data.roster[i].status != CrewStatus.Dead)
                    Die(Data.roster[i], "lost during the mission");
            }
        }

        public void OnMajorEvent(string description, float severity)
        {
            // Doomed crew die first. Then every on-duty occupant rolls: death needs no protection
            // and severity of at least 0.3, and an injury is rolled only when no death happens.
            if (severity <= 0f) return;

            for (int i = 0; i < Data.roster.Count; i++)
            {
                if (Data.roster[i].doomed && Data.roster[i].status != CrewStatus.Dead)
                    Die(Data.roster[i], "killed in action: " + description);
            }

            var candidates = new List<CrewMember>();
            // On-duty occupants are copied into a list first, so the rolls below cover exactly
            // those seated when the event began.
            foreach (var kv in occupants) if (kv.Value != null && kv.Value.status == CrewStatus.OnDuty) candidates.Add(kv.Value);
            for (int i = 0; i < candidates.Count; i++)
            {
                CrewMember c = candidates[i];
                if (c.status == CrewStatus.Dead) continue;
                if (!c.protectedFlag && severity >= 0.3f && rng.NextDouble() < randomDeathChance * severity)
                    Die(c, "killed in action: " + description);
                else if (rng.NextDouble() < randomInjuryChance * severity)
                    Injure(c, Mathf.Lerp(injuryMinHours, injuryMaxHours, (float)rng.NextDouble()));
            }
        }

        public void Injure(CrewMember c, float shipHours)
        {
            // Already-injured crew are not injured again, so a second hit does not extend their
            // recovery.
            if (c == null || c.status == CrewStatus.Dead || c.status == CrewStatus.Injured) return;
            c.status = CrewStatus.Injured;
            c.injuredFrom = Data.shipSeconds;
            c.bedPlus1 = 0;
            // Converts ship hours to ship seconds, e.g. 24 hours with a 3600 s day gives a
            // deadline 3600 ship seconds ahead.
            c.injuredUntil = Data.shipSeconds + shipHours * DaySeconds / 24f;
            LogShip(c.DisplayName + " was injured and is in sickbay (about "
                    + Mathf.RoundToInt(shipHours) + " ship hours).", true);
            Notify("Sickbay", c.DisplayName + " injured",
                   c.DisplayName + " is in sickbay and will be back on duty in about "
                   + Mathf.RoundToInt(shipHours) + " ship hours.");
            Changed(c);
            forceTick = true;
        }

        public void Die(CrewMember c, string cause)
        {
            if (c == null || c.status == CrewStatus.Dead) return;
            c.status = CrewStatus.Dead;
            c.causeOfDeath = cause;
            // Death clears protection, kill mark and doom, so no flag outlives the member.
            c.protectedFlag = false;
            c.killMarked = false;
            c.doomed = false;
            LogShip(c.DisplayName + " has died: " + cause + ".", true);
            Notify("Bridge", "We lost " + c.DisplayName, c.DisplayName + " (" + CrewInfo.Title(c.station)
                   + ", " + c.shift + " shift) has died: " + cause + ".");
            for (int i = 0; i < Data.roster.Count; i++)
            {
                CrewMember o = Data.roster[i];
                if (o == c || o.status == CrewStatus.Dead) continue;
                int rel = 0;
                // If a living member lists the dead one more than once, the last entry counts. A
                // relation above 20 costs 15 morale; anyone else loses 3.
                for (int k = 0; k < o.relations.Count; k++)
                    if (o.relations[k].otherId == c.id) rel = o.relations[k].value;
                o.morale = Mathf.Clamp(o.morale - (rel > 20 ? 15f : 3f), 0f, 100f);
            }
            if (CrewDied != null) CrewDied(c, cause);
            Changed(c);
            forceTick = true;
        }

        // ------------------------- net helpers -------------------------

        private void Changed(CrewMember c)
        {
            if (CrewChanged != null) CrewChanged(c);
            if (RosterChanged != null) RosterChanged();
        }

        private static void LogShip(string text, bool danger)
        {
            if (LogBook.Instance != null) LogBook.Instance.AddShip(text, danger);
        }

        private static void Notify(string from, string title, string body)
        {
            MissionManager mm = MissionManager.Instance;
            // Messages go out only while mission data exists; otherwise only the ship log records
            // the event.
            if (mm != null && mm.Data != null) mm.Post(from, title, body, false);
        }

        public string ExportNet()
        {
            RemoteCrew rc = new RemoteCrew();
            rc.data = Data;
            // Occupants are sent by station value in an array, with an empty string for an empty
            // seat, so the receiver can resolve them against the sent roster.
            rc.occ = new string[CrewInfo.StationCount];
            for (int i = 0; i < CrewInfo.StationCount; i++)
            {
                CrewMember c = GetOccupant((CrewStation)i);
                rc.occ[i] = c != null ? c.id : "";
            }
            return JsonUtility.ToJson(rc);
        }

        [Serializable]
        private class RemoteCrew
        {
            public CrewSave data;
            public string[] occ;
        }

        public void EndRemote()
        {
            // Clears every seat and reports each vacancy with "sync-instant", then reloads the
            // local save and forces a tick to rebuild seats.
            if (!isRemote) return;
            isRemote = false;
            foreach (CrewStation s in Enum.GetValues(typeof(CrewStation)))
            {
                CrewMember c = GetOccupant(s);
                occupants[s] = null;
                if (c != null && OccupantChanged != null)
                    OccupantChanged(s, c, null, "sync-instant");
            }
            Load();
            forceTick = true;
            if (RosterChanged != null) RosterChanged();
        }

        public void ApplyRemote(string json, bool first)
        {
            // Receiving any host state switches this manager into remote mode; the first sync is
            // reported as "sync-instant", later ones as "sync".
            isRemote = true;
            ApplyRemoteInner(json, first ? "sync-instant" : "sync");
        }

        public void ApplyRemote(string json)
        {
            ApplyRemote(json, false);
        }

        private void ApplyRemoteInner(string json, string reason)
        {
            RemoteCrew rc = null;
            // Unreadable or incomplete payloads are ignored and leave the current state untouched.
            try { rc = JsonUtility.FromJson<RemoteCrew>(json); }
            catch (Exception) { }
            if (rc == null || rc.data == null || rc.data.roster == null || rc.occ == null) return;

            // What the player already knows about deaths. The station markers
            // and the name cards compare against this, so it must hold the
            // state from BEFORE this sync, not the state after it.
            var previous = new Dictionary<string, CrewStatus>();
            if (Data != null)
                for (int i = 0; i < Data.roster.Count; i++)
                    previous[Data.roster[i].id] = Data.roster[i].status;
            ShipAlert oldAlert = Data != null ? Data.alert : ShipAlert.Green;
            if (rc.data.coverKeys == null) rc.data.coverKeys = new List<string>();
            // Data is swapped before seats are resolved, so ById below searches the host's roster.
            Data = rc.data;
            for (int i = 0; i < CrewInfo.StationCount && i < rc.occ.Length; i++)
            {
                CrewStation s = (CrewStation)i;
                CrewMember incoming = string.IsNullOrEmpty(rc.occ[i]) ? null : ById(rc.occ[i]);
                CrewMember before = GetOccupant(s);
                string beforeId = before != null ? before.id : "";
                string afterId = incoming != null ? incoming.id : "";
                // Passes the matching member from the new roster as the old occupant where one
                // exists, falling back to the previous object.
                CrewMember old = before != null ? ById(before.id) : null;
                occupants[s] = incoming;
                if (beforeId != afterId && OccupantChanged != null)
                    OccupantChanged(s, old != null ? old : before, incoming, reason);
            }
            // CrewDied fires only for members who were alive in the previous state; members seen
            // for the first time already dead raise no event.
            for (int i = 0; i < Data.roster.Count; i++)
            {
                CrewMember c = Data.roster[i];
                CrewStatus was;
                if (c.status == CrewStatus.Dead && previous.TryGetValue(c.id, out was)
                    && was != CrewStatus.Dead && CrewDied != null)
                    CrewDied(c, c.causeOfDeath);
            }
            if (Data.alert != oldAlert && AlertChanged != null)
                AlertChanged(Data.alert);
            if (RosterChanged != null) RosterChanged();
        }

        public void SetRemotePlayerStations(System.Collections.Generic.IEnumerable<int> stations)
        {
            var set = new HashSet<CrewStation>();
            foreach (int i in stations)
                if (i >= 0 && i < CrewInfo.StationCount) set.Add((CrewStation)i);
            if (set.SetEquals(remoteStations)) return;
            remoteStations.Clear();
            foreach (CrewStation s in set) remoteStations.Add(s);
            forceTick = true;
        }

        // ------------------------- persistence -------------------------

        private void NewRoster()
        {
            Data = new CrewSave();
            Data.seed = Environment.TickCount;
            Data.roster = CrewGenerator.BuildRoster(Data.seed);
            // Starts on day 1 inside Alpha, e.g. 3600 + 0.25 * 1200 = 3900 ship seconds, which
            // reads as 02:00.
            Data.shipSeconds = DaySeconds + startFractionOfAlpha * (DaySeconds / 3f);
            // Seats from the old roster would point at members that no longer exist, so they are
            // cleared.
            occupants.Clear();
        }

        public void ResetAll()
        {
            NewRoster();
            Save();
            forceTick = true;
            if (RosterChanged != null) RosterChanged();
        }

        public static void ResetAllStatic()
        {
            // Without a live manager, only the save file is deleted; any error while deleting is
            // ignored.
            if (Instance != null) { Instance.ResetAll(); return; }
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception) { }
        }

        private void Load()
        {
            Data = null;
            try
            {
                if (File.Exists(FilePath))
                    Data = JsonUtility.FromJson<CrewSave>(File.ReadAllText(FilePath));
            }
            catch (Exception e) { Debug.LogWarning("[Crew] Could not load crew: " + e.Message); }
            // A missing, unreadable or empty save starts a fresh roster.
            if (Data == null || Data.roster == null || Data.roster.Count == 0) NewRoster();
            // A save without cover keys gets an empty list so IsCovered and ToggleCover can use
            // it.
            if (Data.coverKeys == null) Data.coverKeys = new List<string>();
            // Saves made before the medical crew existed: give them a doctor and nurses.
            if (CrewGenerator.AddMissingMedical(Data))
                Debug.Log("[Crew] Added the sickbay crew (doctors and nurses) to the roster.");
        }

        public void Save()
        {
            // Remote screens never write, so host state received over the network never overwrites
            // the local save.
            if (Data == null || isRemote) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Writes pretty-printed JSON, creating the Saves folder first if needed.
                File.WriteAllText(FilePath, JsonUtility.ToJson(Data, true));
                saveTimer = 0f;
            }
            catch (Exception e) { Debug.LogWarning("[Crew] Could not save crew: " + e.Message); }
        }
    }
}
