/*
 * Runs a sequential mission storyline and its message inbox. Each frame, Update advances play
 * time. On the host, it then either offers a new mission once nextMissionAt has passed, or runs
 * the current step. A step is entered once through EnterStep and then polled by RunStep until
 * Advance moves stepIndex forward or FinishMission records the outcome. All state lives in one
 * MissionSave; the host writes it to a JSON file after most changes and every 30 seconds, and
 * followers replace it wholesale through ApplyRemote while keeping their own read marks. Episode
 * offers may wait up to seven real-time seconds for an optional story callback to rewrite their
 * text before they are posted or started.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Access;

namespace Enterprise.Missions
{
    // Explore-a-planet style missions: a guided, sequential storyline with
    // objectives, arrival/scan checks, decisions and consequences that carry
    // into later steps. Runs on the host; clients forward their requests
    // through NetGate.
    public class MissionManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened instance wins. ResetAllStatic falls back to
        /// deleting the save file when this is null.
        /// </summary>
        public static MissionManager Instance { get; private set; }

        /// <summary>
        /// All delays are in play seconds measured by Data.playSeconds. firstMissionDelay seeds
        /// nextMissionAt for a fresh save, and the min/max pair bounds the random gap chosen after
        /// a mission finishes.
        /// </summary>
        [Header("Scheduling")]
        public bool autoStartMissions = true;
        public float firstMissionDelay = 20f;
        public float minDelayBetween = 60f;
        public float maxDelayBetween = 120f;

        [Header("Rules")]
        [Tooltip("Arrival counts when distance <= body standoff distance x this (+1).")]
        public float arrivalSlack = 1.6f;
        /// <summary>
        /// Only honoured on the host; Update skips the debug handlers otherwise.
        /// </summary>
        public bool debugKeys = true;

        [Header("Multiplayer seam")]
        public bool isHost = true;

        /// <summary>
        /// Replaced outright by Load, ResetAll and ApplyRemote, so callers should re-read it rather
        /// than keep the reference.
        /// </summary>
        public MissionSave Data { get; private set; }

        /// <summary>
        /// Raised after nearly every state change, including remote applies and read marks, as the
        /// single refresh signal for listeners.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// On the host, raised for each new message. On a follower, ApplyRemote raises it only when
        /// the newest message's timestamp changes after the first sync.
        /// </summary>
        public event Action<PadMessage> MessagePosted;
        // Something worth marking in the captain's log.
        public event Action<string, float> MajorEvent;

        /// <summary>
        /// Reset by each successful Save; Update saves once this passes 30 seconds.
        /// </summary>
        float autosaveTimer;

        void RaiseMajor(string description, float severity)
        {
            // The null check avoids invoking the event when nothing is subscribed.
            if (MajorEvent != null) MajorEvent(description, severity);
        }

        /// <summary>
        /// Maps an effect and its unscaled magnitude to a 0..1 severity for MajorEvent. For
        /// example, HullDamage 0.1 gives 0.5, SystemDamage 1 gives 0.35, and ShieldDrain 1.4 clamps
        /// to 1. Timed nuisances get a flat 0.2, and anything else gets 0.
        /// </summary>
        static float Severity(EffectKind e, float mag)
        {
            switch (e)
            {
                case EffectKind.HullDamage: return Mathf.Clamp01(mag * 5f);
                case EffectKind.SystemDamage: return Mathf.Clamp01(mag * 0.35f);
                case EffectKind.CoreHeat: return Mathf.Clamp01(mag * 3f);
                case EffectKind.ShieldDrain: return Mathf.Clamp01(mag);
                case EffectKind.PowerFluctuation:
                case EffectKind.SlowRepairs:
                case EffectKind.FailureStorm: return 0.2f;
                default: return 0f;
            }
        }

        // ---- queries ----

        static string FilePath
        {
            // Shared by Load, Save and ResetAllStatic, so all three touch the same file under the
            // platform's persistent data folder.
            get { return System.IO.Path.Combine(Application.persistentDataPath, "Saves", "mission.json"); }
        }

        public Mission Current
        {
            // Only the hasCurrent flag is checked. An aborted or finished mission object can
            // remain in Data.current but is hidden here.
            get { return Data != null && Data.hasCurrent ? Data.current : null; }
        }

        public MissionStep PendingDecision
        {
            get
            {
                var m = Current;
                // The step must already be entered, so a decision is never reported before
                // EnterStep has posted its message.
                if (m == null || !m.HasStep || !m.stepEntered) return null;
                return m.Step.type == StepType.Decision ? m.Step : null;
            }
        }

        public float DecisionSecondsLeft
        {
            get
            {
                var m = Current;
                var step = PendingDecision;
                if (m == null || step == null || step.seconds <= 0f) return -1f;
                // Remaining time is the step's limit minus play seconds since entry, floored at
                // zero. For example, a 30 s limit entered at 100 and read at 112 gives 18. The
                // value -1 means there is no decision or it has no time limit.
                return Mathf.Max(0f, step.seconds - (Data.playSeconds - m.stepStartedAt));
            }
        }

        public string ObjectiveText
        {
            get
            {
                var m = Current;
                if (m == null || !m.HasStep) return "No active mission. Starfleet will contact you.";
                var s = m.Step;
                switch (s.type)
                {
                    case StepType.Orders: return "Read your orders";
                    case StepType.Decision: return "Decision required: " + s.title;
                    case StepType.Wrapup: return "File your mission report";
                    case StepType.Beat: return "Stand by";
                    case StepType.Effort: return "The crew are working at their stations";
                    // Travel, Scan and Engineering steps fall back to the step's own title.
                    default: return s.title;
                }
            }
        }

        public int UnreadCount
        {
            get
            {
                int n = 0;
                // Counts unread messages in the inbox, which Post caps at 40.
                if (Data == null) return 0;
                for (int i = 0; i < Data.messages.Count; i++)
                    if (!Data.messages[i].read) n++;
                return n;
            }
        }

        // ---- lifecycle ----

        void Awake()
        {
            // Loading in Awake makes Data ready before the first Update runs.
            Instance = this;
            Load();
        }

        void OnDisable()
        {
            // Effects are undone before saving; Load later re-enters an Engineering step so its
            // effect is applied again.
            MissionEffects.RestoreAll();
            Save();
        }

        void OnApplicationQuit() { Save(); }

        void Update()
        {
            if (Data == null) return;
            // Time.deltaTime is scaled time, so a zero time scale also freezes every mission timer
            // that reads playSeconds.
            float dt = Time.deltaTime;
            Data.playSeconds += dt;
            // Keeps the shared clock in step with the saved play time.
            GameClock.PlaySeconds = Data.playSeconds;

            // Everything below, including followers' effect ticks, waits until the ship link is
            // ready.
            if (!ShipLink.Ready) return;

            ShipLink.TrackReference();
            MissionEffects.Tick(Data.playSeconds);

            if (debugKeys && isHost) HandleDebugKeys();
            // Followers stop here; the host alone schedules and runs missions.
            if (!isHost) return;

            // Current is read before TickEpisodes, so a mission started by a finishing pending
            // offer is first run on the next frame.
            var m = Current;
            TickEpisodes();
            if (m == null) TryOffer();
            else RunStep(m, dt);

            autosaveTimer += dt;
            // Periodic autosave; Save resets the timer on success.
            if (autosaveTimer > 30f) Save();
        }

        void HandleDebugKeys()
        {
            // Debug key 7 abandons the current mission and starts a template mission of kind 0, 1
            // or 2, seeded by the tick count.
            if (PadInput.DebugPressed(7))
            {
                AbortCurrent();
                StartMission((MissionKind)UnityEngine.Random.Range(0, 3),
                             Environment.TickCount);
            }
            HandleEpisodeKeys();
            // Key 8 force-advances the current step; key 9 wipes all mission and log state.
            if (PadInput.DebugPressed(8) && Current != null && Current.HasStep)
                Advance(Current);
            if (PadInput.DebugPressed(9)) ResetAllStatic();
        }

        void TryStartNext()
        {
            if (!autoStartMissions) return;
            if (Data.playSeconds < Data.nextMissionAt) return;
            // The first mission is always kind 0; later ones are random among the three kinds.
            var kind = (MissionKind)(Data.missionCounter == 0 ? 0 : UnityEngine.Random.Range(0, 3));
            // Keep consecutive missions different.
            if (Data.history.Count > 0 && Data.history[Data.history.Count - 1].kind == kind && Data.missionCounter > 0)
                kind = (MissionKind)(((int)kind + 1) % 3);
            // XOR with the counter times 7919 keeps seeds apart when two starts happen at the same
            // tick count.
            int seed = Environment.TickCount ^ (Data.missionCounter * 7919);
            if (!StartMission(kind, seed))
                Data.nextMissionAt = Data.playSeconds + 30f; // retry later
        }

        // ---- lifecycle of a mission ----

        public bool StartMission(MissionKind kind, int seed)
        {
            // Returns false on followers or before the ship link is ready, leaving state
            // untouched.
            if (!isHost || !ShipLink.Ready) return false;
            // The last used body index is passed to the generator, then updated below from the
            // first step that names a body.
            var m = MissionTemplates.Generate(kind, seed, Data.lastBodyIndex);
            if (m == null)
            {
                Debug.LogWarning("[Missions] Could not generate a mission (no suitable bodies).");
                return false;
            }
            // Reference hull and shield values are stored with the mission so Load can restore
            // them after a restart.
            m.refHull = ShipLink.RefHull;
            m.refShields = ShipLink.RefShields;
            for (int i = 0; i < m.steps.Count; i++)
            {
                if (m.steps[i].bodyIndex >= 0) { Data.lastBodyIndex = m.steps[i].bodyIndex; break; }
            }
            Data.current = m;
            Data.hasCurrent = true;
            Data.missionCounter++;
            // Saved at once, so a new mission survives a crash before the next autosave.
            Save();
            RaiseChanged();
            return true;
        }

        void AbortCurrent()
        {
            // Only the flag is cleared. No history record is written, and the old object stays in
            // Data.current, hidden by Current.
            MissionEffects.RestoreAll();
            Data.hasCurrent = false;
            RaiseChanged();
        }

        void RunStep(Mission m, float dt)
        {
            var step = m.Step;
            // A null step means stepIndex has run past the last step, so the mission is finished.
            if (step == null) { FinishMission(m); return; }

            // Entry runs once per step. Advance clears stepEntered for the next step, and Load
            // clears it for an Engineering step so that step is re-entered.
            if (!m.stepEntered)
            {
                m.stepEntered = true;
                m.stepStartedAt = Data.playSeconds;
                m.stepHold = 0f;
                EnterStep(m, step);
                RaiseChanged();
            }

            // Elapsed is measured in play seconds from entry and drives every timed step type
            // below.
            float elapsed = Data.playSeconds - m.stepStartedAt;
            switch (step.type)
            {
                case StepType.Orders:
                    // Orders advance two seconds after entry; their message was already posted by
                    // EnterStep.
                    if (elapsed > 2f) Advance(m);
                    break;

                case StepType.Travel:
                    if (ShipLink.IsNear(step.bodyIndex, arrivalSlack))
                    {
                        Log("Objective complete: reached " + step.bodyName + ".", false);
                        Advance(m);
                    }
                    break;

                case StepType.Scan:
                    // EnterStep cleared this body's scan, so only a scan made during this step
                    // counts.
                    if (ShipLink.IsScanned(step.bodyIndex))
                    {
                        Log("Objective complete: scan of " + step.bodyName + " finished.", false);
                        Advance(m);
                    }
                    break;

                case StepType.Decision:
                    // On timeout, the default choice resolves with auto=true. A limit of zero or
                    // less waits for RequestChoice indefinitely.
                    if (step.seconds > 0f && elapsed >= step.seconds)
                        ResolveChoice(m, step.defaultChoice, true);
                    break;

                case StepType.Engineering:
                    RunEngineering(m, step, elapsed, dt);
                    break;

                case StepType.Wrapup:
                    // Wrapup lets its report post, then finishes the mission one second later.
                    if (elapsed > 1f) FinishMission(m);
                    break;

                case StepType.Beat:
                    RunBeat(m, step, elapsed);
                    break;

                case StepType.Effort:
                    RunEffort(m, step, elapsed);
                    break;
            }
        }

        void RunEngineering(Mission m, MissionStep step, float elapsed, float dt)
        {
            // Power fluctuation is the only effect with a win condition. Other engineering effects
            // just run out their time.
            if (step.effect == EffectKind.PowerFluctuation)
            {
                // The crew can stop a power swing by balancing the systems in
                // time. If they never do, an unmanaged surge damages a system.
                if (elapsed > 4f)
                {
                    // Hold time only builds after a four-second grace period and while brownout
                    // stays under 0.02. Any frame above that resets it. For example, balanced from
                    // 4 s to 9 s gives a hold of 5, which succeeds at about 9 s.
                    if (ShipLink.Brownout < 0.02f) m.stepHold += dt;
                    else m.stepHold = 0f;
                }
                // Success is checked before the timeout, so a hold that reaches five seconds on
                // the final frame still counts.
                if (m.stepHold >= 5f)
                {
                    Post("Engineering", "Power stabilized",
                        "The grid is balanced and holding. Good work.", false);
                    Log("Engineering: power grid stabilized.", false);
                    Advance(m);
                    return;
                }
                if (elapsed >= step.seconds)
                {
                    // The failure penalty is an unscaled system damage of magnitude 1 with zero
                    // duration, independent of the mission's danger.
                    MissionEffects.Apply(EffectKind.SystemDamage, 1f, 0f, Data.playSeconds);
                    Post("Engineering", "Power surge damage",
                        "The unbalanced grid damaged a system before it settled on its own.", false);
                    Log("Engineering: an unmanaged power surge damaged a system.", true);
                    RaiseMajor("Unmanaged power surge", 0.4f);
                    Advance(m);
                }
            }
            else if (elapsed >= step.seconds)
            {
                Post("Engineering", "Systems settling", "The faults have run their course and the ship is steadying.", false);
                Log("Engineering: systems have settled.", false);
                Advance(m);
            }
        }

        float Scaled(Mission m, float magnitude)
        {
            // Only positive danger raises effects: 0 or below gives ×1, 2 gives ×1.5, and the cap
            // of 3 gives ×1.75.
            return magnitude * (1f + 0.25f * Mathf.Max(0, m.danger));
        }

        void EnterStep(Mission m, MissionStep step)
        {
            switch (step.type)
            {
                case StepType.Orders:
                    Post("Starfleet Command", step.title, step.text, true);
                    Log("New orders received: " + step.title + ".", false);
                    break;

                case StepType.Travel:
                    Log("Objective: " + step.title + ".", false);
                    break;

                case StepType.Scan:
                    // Clears any earlier scan of the body so the Scan step needs a fresh one.
                    ShipLink.ClearScan(step.bodyIndex);
                    Log("Objective: " + step.title + ".", false);
                    break;

                case StepType.Decision:
                    Post("Bridge", "DECISION: " + step.title, step.text, false);
                    Log("Decision required: " + step.title + ".", false);
                    break;

                case StepType.Engineering:
                    // The effect runs for the step's seconds at a magnitude scaled by the current
                    // danger.
                    MissionEffects.Apply(step.effect, Scaled(m, step.magnitude),
                                          step.seconds, Data.playSeconds);
                    Post("Engineering", step.title, step.text, false);
                    Log("Engineering: " + MissionEffects.Describe(step.effect) + ".", true);
                    break;

                case StepType.Wrapup:
                    // Episodes get a debrief built from their own text instead of the generated
                    // report.
                    if (m.kind == MissionKind.Episode)
                    {
                        EnterDebrief(m, step);
                        break;
                    }
                    // The report is stored in step.text so it persists with the save.
                    step.text = BuildReport(m);
                    Post("Starfleet Command", "Mission report: " + m.title, step.text, true);
                    break;

                case StepType.Beat:
                    EnterBeat(m, step);
                    break;

                case StepType.Effort:
                    EnterEffort(m, step);
                    break;
            }
        }

        // Single entry point for answering a pending decision.
        public void RequestChoice(int index)
        {
            // Followers forward the index. The host acts only on an entered Decision step, so
            // stale or early answers are ignored.
            if (!isHost) { NetGate.Intercept("Mission.Choice", index); return; }
            var m = Current;
            if (m == null || !m.HasStep || !m.stepEntered
                || m.Step.type != StepType.Decision) return;
            ResolveChoice(m, index, false);
        }

        void ResolveChoice(Mission m, int index, bool auto)
        {
            var step = m.Step;
            if (step == null || step.type != StepType.Decision || step.choices.Count == 0) return;
            // Out-of-range indices clamp to the nearest choice; for example, 5 with three choices
            // picks index 2.
            index = Mathf.Clamp(index, 0, step.choices.Count - 1);
            var c = step.choices[index];

            // Danger stays within -2..3. It is updated before the effect, so a choice's own
            // dangerShift already scales its effect.
            m.danger = Mathf.Clamp(m.danger + c.dangerShift, -2, 3);
            m.discoveries += c.discoveries;
            if (c.effect != EffectKind.None)
                MissionEffects.Apply(c.effect, Scaled(m, c.magnitude), c.seconds, Data.playSeconds);

            if (c.effect != EffectKind.None)
                RaiseMajor(c.label, Severity(c.effect, c.magnitude));
            // This may raise pendingFunny, which the Advance call below turns into complication
            // beats.
            NoteEpisodeChoice(m, c);
            string how = auto
                ? "No order was given in time. Standing orders followed: " + c.label + "."
                : "Orders given: " + c.label + ".";
            Post("Bridge", auto ? "Standing orders followed" : "Orders carried out", c.result, false);
            Log(how + " " + c.result, c.effect != EffectKind.None);
            Advance(m);
        }

        void Advance(Mission m)
        {
            // Beats are inserted at stepIndex+1 before the increment, so they become the very next
            // steps.
            InsertComplications(m);
            m.stepIndex++;
            m.stepEntered = false;
            // Every step change is saved, so a restart resumes at the same step.
            Save();
            RaiseChanged();
        }

        void FinishMission(Mission m)
        {
            // The record snapshots the title, kind, tallies and assessment; only the flag is
            // cleared afterwards.
            var rec = new MissionRecord
            {
                title = m.title,
                kind = m.kind,
                discoveries = m.discoveries,
                danger = m.danger,
                outcome = Assessment(m),
                stardate = GameClock.Stardate()
            };
            Data.history.Add(rec);
            Data.hasCurrent = false;
            // The next offer or start waits a random gap between the two delays.
            Data.nextMissionAt = Data.playSeconds + UnityEngine.Random.Range(minDelayBetween, maxDelayBetween);
            Log("Mission complete: " + m.title + ". Assessment: " + rec.outcome + ".", false);
            Save();
            RaiseChanged();
        }

        static string Assessment(Mission m)
        {
            // Thresholds: 7+ findings is Exemplary, 4–6 is Successful, fewer is Limited, and
            // danger 2+ appends a risk note. For example, 5 findings at danger 2 gives "Successful
            // (high risk taken)".
            string a = m.discoveries >= 7 ? "Exemplary"
                : m.discoveries >= 4 ? "Successful" : "Limited";
            if (m.danger >= 2) a += " (high risk taken)";
            return a;
        }

        static string BuildReport(Mission m)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Mission: " + m.title);
            sb.AppendLine("Location: " + m.locationName);
            sb.AppendLine("Findings recorded: " + m.discoveries);
            // Danger maps to a word: 0 or below is low, 1 is moderate, 2 and up is high.
            sb.AppendLine("Risk taken: " + (m.danger <= 0 ? "low" : (m.danger == 1 ? "moderate" : "high")));
            sb.AppendLine("Assessment: " + Assessment(m));
            sb.AppendLine();
            sb.Append("Well done, Captain. You may record a captain's log entry in the CAPTAIN'S LOG app on your PADD. Starfleet will be in touch with new orders.");
            return sb.ToString();
        }

        // ---- messages ----

        public void Post(string sender, string title, string body, bool isOrders)
        {
            // The play-seconds stamp t also forms the read key and the follower's new-message
            // check.
            var msg = new PadMessage
            {
                sender = sender,
                title = title,
                body = body,
                stardate = GameClock.Stardate(),
                t = Data.playSeconds,
                isOrders = isOrders
            };
            Data.messages.Add(msg);
            while (Data.messages.Count > 40) Data.messages.RemoveAt(0);
            if (MessagePosted != null) MessagePosted(msg);
            RaiseChanged();
        }

        public void MarkAllRead()
        {
            bool any = false;
            for (int i = 0; i < Data.messages.Count; i++)
                if (!Data.messages[i].read)
                {
                    Data.messages[i].read = true;
                    // Read marks are also stored by key so ApplyRemote can restore them after the
                    // host's copy replaces Data.
                    readKeys.Add(MsgKey(Data.messages[i]));
                    any = true;
                }
            if (any) RaiseChanged();
        }

        static void Log(string text, bool danger)
        {
            // Log entries are dropped when no LogBook exists.
            if (LogBook.Instance != null) LogBook.Instance.AddShip(text, danger);
        }

        void RaiseChanged()
        {
            if (Changed != null) Changed();
        }

        // The follower's own read marks are kept across a sync.
        readonly HashSet<string> readKeys = new HashSet<string>();
        /// <summary>
        /// A value of -1 means no remote copy has been applied yet, so the first sync is not
        /// announced as a new message.
        /// </summary>
        float lastMessageStamp = -1f;

        static string MsgKey(PadMessage m)
        {
            // The key is the time to two decimals plus the title, for example "12.50|Power
            // stabilized". Messages sharing both share a read mark.
            return m.t.ToString("F2") + "|" + m.title;
        }

        public void ReloadOwn()
        {
            // Discards this follower's read marks and sync stamp, then reloads from the local
            // file.
            readKeys.Clear();
            lastMessageStamp = -1f;
            Load();
            RaiseChanged();
        }

        // Adopt the host's copy of the missions, keeping our read marks.
        public void ApplyRemote(string json)
        {
            MissionSave m = null;
            // Unparsable JSON is ignored, and the existing Data stays in place.
            try { m = JsonUtility.FromJson<MissionSave>(json); }
            catch (Exception) { }
            if (m == null) return;
            // Null lists are replaced so later loops and Post need no null checks.
            if (m.messages == null) m.messages = new List<PadMessage>();
            if (m.history == null) m.history = new List<MissionRecord>();
            for (int i = 0; i < m.messages.Count; i++)
                if (readKeys.Contains(MsgKey(m.messages[i]))) m.messages[i].read = true;
            Data = m;
            GameClock.PlaySeconds = m.playSeconds;
            if (m.messages.Count > 0)
            {
                var latest = m.messages[m.messages.Count - 1];
                // Only a change in the newest timestamp is announced, and never on the first sync
                // after start or ReloadOwn.
                if (!Mathf.Approximately(latest.t, lastMessageStamp))
                {
                    bool first = lastMessageStamp < 0f;
                    lastMessageStamp = latest.t;
                    if (!first && MessagePosted != null) MessagePosted(latest);
                }
            }
            RaiseChanged();
        }

        public void ResetAll()
        {
            MissionEffects.RestoreAll();
            // A fresh save restarts the first-mission countdown and clears the ship's reference
            // values.
            Data = new MissionSave();
            Data.nextMissionAt = firstMissionDelay;
            GameClock.PlaySeconds = 0f;
            ShipLink.RefHull = 0f;
            ShipLink.RefShields = 0f;
            Save();
            RaiseChanged();
        }

        public static void ResetAllStatic()
        {
            if (Instance != null) Instance.ResetAll();
            else
            {
                // Without a live instance, only the file is removed; delete failures are ignored.
                try { if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath); }
                catch (Exception) { }
            }
            // The log book is reset in both cases.
            LogBook.ResetAllStatic();
        }

        // ---- persistence ----

        void Load()
        {
            Data = null;
            try
            {
                // A missing file or failed read falls through to a fresh save below, with the
                // failure logged.
                if (System.IO.File.Exists(FilePath))
                    Data = JsonUtility.FromJson<MissionSave>(System.IO.File.ReadAllText(FilePath));
            }
            catch (Exception e) { Debug.LogWarning("[Missions] Could not load missions: " + e.Message); }
            if (Data == null)
            {
                Data = new MissionSave();
                Data.nextMissionAt = firstMissionDelay;
            }
            // Null lists are patched so an older or partial file still loads.
            if (Data.messages == null) Data.messages = new List<PadMessage>();
            if (Data.history == null) Data.history = new List<MissionRecord>();
            if (Data.hasCurrent)
            {
                // A stored mission with no step left is dropped instead of resumed.
                if (Data.current == null || !Data.current.HasStep) Data.hasCurrent = false;
                else
                {
                    // effects do not survive a restart; re-enter an engineering step
                    if (Data.current.Step.type == StepType.Engineering)
                        Data.current.stepEntered = false;
                    // The larger of the live and stored reference values is kept, so reloading
                    // never lowers them.
                    ShipLink.RefHull = Mathf.Max(ShipLink.RefHull, Data.current.refHull);
                    ShipLink.RefShields = Mathf.Max(ShipLink.RefShields, Data.current.refShields);
                }
            }
            // Also publishes the restored play time to the shared clock.
            GameClock.PlaySeconds = Data.playSeconds;
        }

        public void Save()
        {
            // Followers never write the file; their Data is the host's copy.
            if (Data == null || NetGate.IsClient) return;
            try
            {
                // Creates the Saves folder on first write.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(Data, true));
                // The autosave countdown restarts only when the write succeeds.
                autosaveTimer = 0f;
            }
            catch (Exception e) { Debug.LogWarning("[Missions] Could not save missions: " + e.Message); }
        }

        public bool HasOffer
        {
            get { return Data != null && Data.hasOffer; }
        }

        public Mission Offer
        {
            get { return HasOffer ? Data.offer : null; }
        }

        public bool CanRequestOrders
        {
            // Orders can be requested only when there is no mission, no posted offer and no offer
            // waiting on its story.
            get { return Data != null && !Data.hasCurrent && !Data.hasOffer && pendingOffer == null; }
        }

        // ---- small LAN multiplayer ----
        // A player operating a station handles its tasks; otherwise a crew
        // member stands in.

        static string StationKeyOf(AccessPoint ap)
        {
            // Uses the access point's station id when set, otherwise its own Id, normalized
            // through EpisodeGen.StationKey.
            return EpisodeGen.StationKey(string.IsNullOrEmpty(ap.stationId) ? ap.Id : ap.stationId);
        }

        static bool PlayerAt(string station)
        {
            var mine = StationGate.MyPoint;
            // A station counts as staffed if this player operates it or any remote player does.
            if (mine != null && StationGate.LocalOperates && StationKeyOf(mine) == station) return true;
            var list = StationGate.RemoteOperated();
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && StationKeyOf(list[i]) == station) return true;
            return false;
        }

        public StationJob JobForMe
        {
            get
            {
                var m = Current;
                // Only during an entered Effort step, and only if this player operates a station.
                if (m == null || !m.HasStep || !m.stepEntered
                    || m.Step.type != StepType.Effort) return null;
                var mine = StationGate.MyPoint;
                if (mine == null || !StationGate.LocalOperates) return null;
                string key = StationKeyOf(mine);
                var jobs = m.Step.jobs;
                // Returns the first unfinished job whose station key matches this player's
                // station.
                for (int i = 0; i < jobs.Count; i++)
                    if (!jobs[i].done && jobs[i].station == key) return jobs[i];
                return null;
            }
        }

        // Either this station's job or the pending decision.
        public object PendingForMe
        {
            get
            {
                object j = JobForMe;
                // A station job takes priority over a pending decision; callers distinguish the
                // two by type.
                return j != null ? j : PendingDecision;
            }
        }

        public float JobSecondsLeft(StationJob j)
        {
            var m = Current;
            // Timed from step entry, not from when the job was seen, and -1 means untimed.
            if (m == null || j == null || j.seconds <= 0f) return -1f;
            return Mathf.Max(0f, j.seconds - (Data.playSeconds - m.stepStartedAt));
        }

        void TryOffer()
        {
            if (!autoStartMissions) return;
            // Nothing is offered while an offer is posted or still waiting on its story.
            if (Data.hasOffer || pendingOffer != null) return;
            if (Data.playSeconds < Data.nextMissionAt) return;
            if (!MakeOffer(-1, false))
                Data.nextMissionAt = Data.playSeconds + 30f;
        }

        // An episode is built at once; the offer waits a few seconds for the
        // storyline model to rewrite its text before it is posted.
        Mission pendingOffer;
        /// <summary>
        /// When true, the finished offer starts immediately instead of being posted.
        /// </summary>
        bool pendingAuto;
        /// <summary>
        /// The deadline is in real time, so time scale cannot stretch the wait for story text.
        /// </summary>
        float pendingDeadline;
        /// <summary>
        /// Limits story requests per mission id; cached recipes do not count.
        /// </summary>
        const int MaxStoryCallsPerEpisode = 4;

        void TickEpisodes()
        {
            // Once the deadline passes, the offer goes out with whatever text it has.
            if (pendingOffer != null && Time.realtimeSinceStartup > pendingDeadline)
                FinishOffer();
        }

        bool MakeOffer(int type, bool auto)
        {
            // Mixes both counters into the seed so successive episodes differ even at the same
            // tick count.
            int seed = Environment.TickCount ^ (Data.episodeCounter * 7919 + Data.missionCounter * 31);
            Mission m = null;
            // A thrown build is logged and treated like a null result.
            try { m = EpisodeGen.Build(type, seed, Data); }
            catch (Exception e) { Debug.LogWarning("[Episode] Could not build an episode: " + e.Message); }
            if (m == null) return false;
            Debug.Log("[Episode] " + m.recipe);

            pendingOffer = m;
            pendingAuto = auto;
            pendingDeadline = Time.realtimeSinceStartup + 7f;
            bool waiting = false;
            // A true result means a callback is outstanding. False or a thrown request finishes
            // the offer at once.
            try { waiting = AskStory(m); }
            catch (Exception e) { Debug.LogWarning("[Episode] Story request failed: " + e.Message); }
            if (!waiting) FinishOffer();
            return true;
        }

        void FinishOffer()
        {
            // Guards against double finishing by the deadline and the story callback.
            if (pendingOffer == null) return;
            var m = pendingOffer;
            pendingOffer = null;
            if (pendingAuto)
            {
                // An auto offer replaces any running mission and starts directly.
                if (Data.hasCurrent) AbortCurrent();
                StartEpisode(m);
                return;
            }
            Data.offer = m;
            Data.hasOffer = true;
            Post("Starfleet Command", "Incoming orders: " + m.title,
                m.teaser + "\n\nOpen ORDERS on your PADD to accept, or answer later.", true);
            Log("Starfleet offers an assignment: " + m.title + ".", false);
            Save();
            RaiseChanged();
        }

        void StartEpisode(Mission m)
        {
            // Same bookkeeping as StartMission, and it also clears the offer and counts the
            // episode.
            m.refHull = ShipLink.RefHull;
            m.refShields = ShipLink.RefShields;
            Data.current = m;
            Data.hasCurrent = true;
            Data.hasOffer = false;
            Data.missionCounter++;
            Data.episodeCounter++;
            Save();
            RaiseChanged();
        }

        public void RequestOffer()
        {
            if (!isHost) { NetGate.Intercept("Mission.Request"); return; }
            // The host builds a non-auto offer of random type only when CanRequestOrders allows
            // it.
            if (CanRequestOrders) MakeOffer(-1, false);
        }

        public void AcceptOffer()
        {
            if (!isHost) { NetGate.Intercept("Mission.Accept"); return; }
            // An offer can be accepted only while no mission is running.
            if (Data.hasOffer && !Data.hasCurrent) StartEpisode(Data.offer);
        }

        public void DeclineOffer()
        {
            if (!isHost) { NetGate.Intercept("Mission.Later"); return; }
            if (!Data.hasOffer) return;
            Data.hasOffer = false;
            // Declining postpones the next offer by three to five play minutes.
            Data.nextMissionAt = Data.playSeconds + UnityEngine.Random.Range(180f, 300f);
            Save();
            RaiseChanged();
        }

        // ---- debug controls for episodes ----

        void HandleEpisodeKeys()
        {
            // Key 2 starts an episode of random type; key 1 steps through the types in order.
            if (PadInput.DebugPressed(2))
                DebugStartEpisode(-1);
            if (PadInput.DebugPressed(1))
            {
                debugTypeCycle = (debugTypeCycle + 1) % EpisodeGen.TypeNames.Length;
                DebugStartEpisode(debugTypeCycle);
            }
        }

        /// <summary>
        /// Starting at -1 means the first key-1 press gives type 0. With three types, presses give
        /// 0, 1, 2, 0.
        /// </summary>
        static int debugTypeCycle = -1;

        public void DebugStartEpisode(int type)
        {
            if (!isHost || Data == null) return;
            // Discards any waiting or posted offer before building a new one.
            pendingOffer = null;
            Data.hasOffer = false;
            if (Data.hasCurrent) AbortCurrent();
            MakeOffer(type, true);
        }

        public void DebugSkipBeat()
        {
            // Advances whatever step is current, not only beats.
            if (!isHost || Current == null || !Current.HasStep) return;
            Advance(Current);
        }

        // ---- microgame steps ----

        void EnterBeat(Mission m, MissionStep step)
        {
            // "@END" marks an ending beat whose text is computed from the mission's tallies at
            // entry time.
            if (step.bodyName == "@END")
                step.text = EpisodeGen.Ending(m);
            Post("Bridge", step.title, step.text, false);
            // Beats tagged wrong or twist are logged as danger entries.
            Log(step.title + ": " + step.text, step.tag == "wrong" || step.tag == "twist");
        }

        void RunBeat(Mission m, MissionStep step, float elapsed)
        {
            // Hurry from good job results shortens the beat. For example, a 30 s beat with 25 s of
            // hurry advances 5 s after entry, and the hurry is then spent.
            if (elapsed + m.hurry >= step.seconds)
            {
                m.hurry = 0f;
                Advance(m);
            }
        }

        void EnterEffort(Mission m, MissionStep step)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < step.jobs.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(EpisodeGen.StationTitle(step.jobs[i].station));
                // Zero marks each job as not yet scheduled for the crew.
                step.jobs[i].npcAt = 0f;
            }
            Post("Bridge", "All hands", "Tasks for: " + sb + ". A player at a station sees the task on the PADD; otherwise the crew handle it.", false);
            Log("All hands: " + sb + " at work.", false);
        }

        void RunEffort(Mission m, MissionStep step, float elapsed)
        {
            bool allDone = true;
            for (int i = 0; i < step.jobs.Count; i++)
            {
                var j = step.jobs[i];
                if (j.done) continue;
                allDone = false;
                if (PlayerAt(j.station))
                {
                    // A player is there: the crew only step in when time runs out.
                    j.npcAt = 0f;
                    // Timed jobs at a staffed station are handled by the crew once their time runs
                    // out.
                    if (j.seconds > 0f && elapsed >= j.seconds) NpcDo(m, j);
                    continue;
                }
                // Unstaffed jobs are scheduled 8–20 s out and handled once play time reaches that
                // mark. Staffing resets the schedule, so a player leaving starts a new wait.
                if (j.npcAt <= 0f)
                    j.npcAt = Data.playSeconds + UnityEngine.Random.Range(8f, 20f);
                else if (Data.playSeconds >= j.npcAt)
                    NpcDo(m, j);
            }
            // A job resolved during this pass still counts as pending, so the step advances on a
            // later frame and never within its first second.
            if (allDone && elapsed > 1f) Advance(m);
        }

        /// <summary>
        /// One unseeded generator is shared by crew rolls and voice-line picks.
        /// </summary>
        readonly System.Random erng = new System.Random();

        void NpcDo(Mission m, StationJob j)
        {
            float c = EpisodeHooks.Competence != null ? EpisodeHooks.Competence(j.station) : -1f;
            // Competence is on a 0–100 scale and defaults to 55 when the hook is missing or
            // returns a negative value.
            if (c < 0f) c = 55f;
            // At 55, good is 0.575 and mishap is 0.131. A roll under 0.575 aims for a good choice,
            // a roll over 0.869 aims for a mishap, and anything else aims for an adequate one.
            float good = 0.30f + 0.50f * c / 100f;
            float mishap = 0.05f + 0.18f * (1f - c / 100f);
            float roll = (float)erng.NextDouble();
            int prefer = roll < good ? 1 : (roll > 1f - mishap ? -1 : 0); // 1 good, -1 mishap, 0 adequate
            int pick = 0;
            int best = int.MaxValue;
            var cand = new List<int>();
            // Picks the choice whose quality is nearest the preferred one, breaking ties at
            // random.
            for (int i = 0; i < j.choices.Count; i++)
            {
                int d = Mathf.Abs(j.choices[i].quality - prefer);
                if (d < best) { best = d; cand.Clear(); }
                if (d == best) cand.Add(i);
            }
            if (cand.Count > 0) pick = cand[erng.Next(cand.Count)];
            string who = EpisodeHooks.NpcName != null ? EpisodeHooks.NpcName(j.station) : null;
            // Falls back to the station's title when no crew name is provided.
            if (string.IsNullOrEmpty(who)) who = EpisodeGen.StationTitle(j.station) + " officer";
            ResolveJob(m, j, pick, who, true);
        }

        public void RequestJob(string station, int index)
        {
            // Followers forward the request. The host resolves the first unfinished job at that
            // station with choices, clamping the index.
            if (!isHost) { NetGate.Intercept("Mission.Job", station, index); return; }
            var m = Current;
            if (m == null || !m.HasStep || !m.stepEntered || m.Step.type != StepType.Effort) return;
            for (int i = 0; i < m.Step.jobs.Count; i++)
            {
                var j = m.Step.jobs[i];
                if (j.station != station || j.done || j.choices.Count == 0) continue;
                ResolveJob(m, j, Mathf.Clamp(index, 0, j.choices.Count - 1), "Station crew", false);
                break;
            }
        }

        void ResolveJob(Mission m, StationJob j, int idx, string who, bool npc)
        {
            var c = j.choices[idx];
            j.done = true;
            j.chosen = idx;
            j.by = who;
            // A good result adds a finding and 25 s of hurry. A bad one raises danger by one,
            // capped at 3, and queues a complication.
            if (c.quality > 0)
            {
                m.discoveries++;
                m.hurry += 25f; // room still left; time back on the clock
            }
            else if (c.quality < 0)
            {
                m.danger = Mathf.Min(3, m.danger + 1);
                m.pendingFunny++;
            }
            Post(EpisodeGen.StationTitle(j.station), j.title,
                who + ": " + c.label + ". " + c.result, false);
            Log(EpisodeGen.StationTitle(j.station) + " - " + c.label + ". " + c.result, c.quality < 0);
            // In-world voice line from the crew member who handled it.
            if (npc && EpisodeHooks.NpcSay != null)
            {
                string line = c.label + ".";
                // Half the time, when story lines exist, the crew member speaks one of them
                // instead of the choice label.
                if (m.crewLines != null && m.crewLines.Count > 0 && erng.Next(2) == 0)
                    line = m.crewLines[erng.Next(m.crewLines.Count)];
                EpisodeHooks.NpcSay(j.station, "Aye, Captain. " + line);
            }
            RaiseChanged();
        }

        // Tally the captain's style over the episode.
        void NoteEpisodeChoice(Mission m, MissionChoice c)
        {
            // Style tallies count for episodes only; they presumably feed EpisodeGen.Ending.
            if (m.kind != MissionKind.Episode) return;
            if (c.style == 1) m.boldness++;
            else if (c.style == 2) m.caution++;
            else if (c.style == 3) m.kindness++;
            if (c.funny) m.pendingFunny++;
        }

        // Mishaps earn funny complication beats right after the current step.
        void InsertComplications(Mission m)
        {
            if (m.pendingFunny <= 0) return;
            // At most two beats are inserted per advance. The counter is cleared even for
            // non-episode missions, which get none.
            int n = Mathf.Min(2, m.pendingFunny);
            m.pendingFunny = 0;
            if (m.kind != MissionKind.Episode) return;
            // Seeding from the mission seed and step index makes the same mission and step yield
            // the same lines and lengths.
            var rng = new System.Random(m.seed + m.stepIndex * 13);
            for (int i = 0; i < n; i++)
            {
                var b = new MissionStep();
                b.type = StepType.Beat;
                b.title = "Complication";
                b.text = EpisodeGen.FunnyLine(rng);
                // Beat length is 15 to 39 seconds, since the upper bound is exclusive.
                b.seconds = rng.Next(15, 40);
                b.tag = "funny";
                // Each insert lands at the same index, pushing the previous one back; both beats
                // run before the old next step.
                m.steps.Insert(m.stepIndex + 1, b);
            }
        }

        void EnterDebrief(Mission m, MissionStep step)
        {
            step.text = m.debrief + "\n\nThe ship's log has been updated.";
            Post("Starfleet Command", "Debrief: " + m.title, step.text, true);
            Log("Episode complete: " + m.title + ". " + EpisodeGen.Ending(m), false);
            // Raises morale for the stations used, if a morale hook is set.
            if (EpisodeHooks.Morale != null) EpisodeHooks.Morale(m.stationsUsed, 6f);
        }

        // ---- chat-model storyline (optional, cached per recipe) ----

        static readonly System.Collections.Generic.Dictionary<string, StoryJson> storyCache
            = new System.Collections.Generic.Dictionary<string, StoryJson>();
        /// <summary>
        /// Counts requests per mission id across the session.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> storyCalls
            = new System.Collections.Generic.Dictionary<string, int>();

        static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Strips angle brackets and line breaks, then rejects anything shorter than 8
            // characters and cuts anything longer than max.
            s = s.Replace('<', ' ').Replace('>', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (s.Length < 8) return null;
            if (s.Length > max) s = s.Substring(0, max).Trim();
            return s;
        }

        static bool Editable(Mission m, int i)
        {
            // Only steps not yet shown may be rewritten: later steps, or the current one before
            // entry.
            return i > m.stepIndex || (i == m.stepIndex && !m.stepEntered);
        }

        static MissionStep ByTag(Mission m, string tag, out int index)
        {
            // Returns the first step with the tag, or null with index -1.
            for (int i = 0; i < m.steps.Count; i++)
                if (m.steps[i].tag == tag) { index = i; return m.steps[i]; }
            index = -1;
            return null;
        }

        // True when a storyline request was actually made.
        bool AskStory(Mission m)
        {
            if (EpisodeHooks.Story == null) return false;
            string key = m.recipe;
            StoryJson cached;
            // A cached reply is applied at once, and the false result makes the offer finish
            // immediately.
            if (storyCache.TryGetValue(key, out cached))
            {
                ApplyStory(m, cached);
                return false;
            }
            int used;
            storyCalls.TryGetValue(m.id, out used);
            // Past the cap, the episode keeps its generated text.
            if (used >= MaxStoryCallsPerEpisode) return false;
            storyCalls[m.id] = used + 1;

            int index;
            // Only the steps' text is used here; the out index is discarded.
            var wrong = ByTag(m, "wrong", out index);
            var twist = ByTag(m, "twist", out index);
            // The requested JSON field names match those ApplyStory reads from StoryJson.
            string system = "You write short story text for a family-friendly Star Trek style roleplay game. English only, warm and a little funny, no violence, no real brands. Reply with JSON only: {\"hook\":\"1-2 sentences\",\"wrong\":\"1-2 sentences\",\"endBold\":\"1-2 sentences\",\"endCareful\":\"1-2 sentences\",\"endKind\":\"1-2 sentences\",\"debrief\":\"1 sentence\",\"lines\":[\"short in-character reply\",\"another\",\"another\"]}. Keep every name from the notes. Do not invent rules, numbers or game mechanics.";
            string user = "Episode type: " + m.epType + ". Title: " + m.title + ". Place: " + m.locationName
                + ". Hook: " + m.teaser + " Complication: " + (wrong != null ? wrong.text : "")
                + " Late twist: " + (twist != null ? twist.text : "none") + ".";
            // The hook's own return value tells MakeOffer whether to wait for the callback.
            return EpisodeHooks.Story(system, user, delegate (string json)
            {
                StoryJson parsed = null;
                if (!string.IsNullOrEmpty(json))
                    try { parsed = JsonUtility.FromJson<StoryJson>(json); }
                    catch (Exception) { parsed = null; }
                if (parsed != null)
                {
                    // Only successfully parsed replies are cached; a failed or empty reply leaves
                    // the generated text.
                    storyCache[key] = parsed;
                    ApplyStory(m, parsed);
                }
                // The offer finishes here only if this mission is still the one waiting. A late
                // reply still edits the mission object, limited by Editable.
                if (pendingOffer == m) FinishOffer();
            });
        }

        void ApplyStory(Mission m, StoryJson s)
        {
            int index;
            string v;
            v = Clean(s.hook, 320);
            if (v != null)
            {
                // The hook rewrites both the offer teaser and the hook step's text, if that step
                // has not been shown.
                m.teaser = v;
                var st = ByTag(m, "hook", out index);
                if (st != null && Editable(m, index))
                    st.text = v + "\n\nLocation: " + m.locationName
                        + ".\n\nStand by, Captain. The bridge crew are at their stations.";
            }
            v = Clean(s.wrong, 320);
            if (v != null)
            {
                var st = ByTag(m, "wrong", out index);
                if (st != null && Editable(m, index)) st.text = v;
            }
            // Each ending and the debrief are replaced only when their cleaned text is usable.
            v = Clean(s.endBold, 320); if (v != null) m.endBold = v;
            v = Clean(s.endCareful, 320); if (v != null) m.endCareful = v;
            v = Clean(s.endKind, 320); if (v != null) m.endKind = v;
            v = Clean(s.debrief, 200); if (v != null) m.debrief = v;
            if (s.lines != null)
            {
                // Existing crew lines are replaced by up to four cleaned lines from the reply.
                m.crewLines.Clear();
                for (int i = 0; i < s.lines.Length && i < 4; i++)
                {
                    string l = Clean(s.lines[i], 140);
                    if (l != null) m.crewLines.Add(l);
                }
            }
        }
    }
}
