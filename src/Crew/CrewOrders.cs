/*
 * Turns text from typed PADD input, push-to-talk speech or direct calls into ship actions and
 * spoken replies. SubmitAs echoes the text to chat and parses it locally. If that fails, it falls
 * back to a pluggable or Gemini parser. Handle then picks who answers: the station occupant, the
 * computer, or a canned reply. When an officer acts, their concern lines and the final action are
 * queued as timed Pending entries that Update runs once Time.time reaches each one. Execute
 * changes the ship through the scene singletons and returns the sentence to speak, which callers
 * prefix with an acknowledgement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Data;
using Enterprise.Missions;
using Enterprise.Padd;
using Enterprise.Ship;
using Enterprise.Net;

namespace Enterprise.Crew
{
    /// <summary>
    /// The single pathway for every order you give the ship — typed, spoken, or via Gemini.
    ///
    /// Order routing follows how the bridge actually works:
    ///   • An order (warp, course, scan, power, alert level…) is delivered to whoever is holding
    ///     its station. They acknowledge, voice any concern the situation warrants, then act.
    ///   • Addressing an officer at another station ("Chekov, scan the planet") has them
    ///     hand the order on to the station it belongs to.
    ///   • If nobody else holds that station, or you do, the computer executes it.
    /// Orders addressed to the computer are executed directly. Questions ("what's our position?")
    /// are answered by the computer.
    /// </summary>
    public class CrewOrders : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if several instances wake, the last one to do so wins.
        /// </summary>
        public static CrewOrders Instance { get; private set; }
        /// <summary>
        /// Raised at the start of Handle, so orders that were forwarded, intercepted or never
        /// understood do not raise it.
        /// </summary>
        public event Action<ParsedOrder> OrderIssued;
        /// <summary>
        /// The CrewMember is null when the computer carried out the order, and the acting officer
        /// otherwise; it fires only after Execute has run.
        /// </summary>
        public event Action<ParsedOrder, CrewMember> OrderExecuted;
        /// <summary>
        /// A bare yes or no is only consumed when something has subscribed; every subscriber
        /// receives the same answer.
        /// </summary>
        public event Action<bool> AnswerGiven;
        /// <summary>
        /// Stamped when Handle starts, not when the delayed execution happens.
        /// </summary>
        public float LastOrderTime { get; private set; }

        [Header("Behavior")]
        [Tooltip("Seconds an average officer needs to carry out an order. Skilled crew are faster.")]
        public float delayScale = 1f;
        [Tooltip("Very tired or unskilled crew sometimes ask you to repeat an order.")]
        public bool allowMisunderstanding = true;
        /// <summary>
        /// Turns off the V push-to-talk toggle without unhooking speech events.
        /// </summary>
        public bool voiceKey = true;
        /// <summary>Optional fallback interpreter; returns true if it parsed the text and will call its callback.
        /// When unset, Gemini is used if available.</summary>
        public Func<string, Action<ParsedOrder>, bool> FallbackParser;

        /// <summary>
        /// PADD and speech subscriptions are tracked separately because either host can appear on a
        /// different frame.
        /// </summary>
        private bool hooked;
        private bool speechHooked;
        /// <summary>
        /// Set when listening starts, so only the next transcription after pressing V becomes an
        /// order; later transcripts are ignored until V is pressed again.
        /// </summary>
        private bool awaitingVoice;
        /// <summary>
        /// Delayed crew lines and actions, each run once when Time.time reaches its due time.
        /// </summary>
        private readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Shared by the misunderstanding roll and CrewConcerns, which receives it to pick its
        /// lines.
        /// </summary>
        private readonly System.Random rng = new System.Random();

        /// <summary>
        /// These read the singletons on every access, so each use can see null and is checked where
        /// it matters.
        /// </summary>
        private CrewChat Chat => CrewChat.Instance;
        private CrewManager Crew => CrewManager.Instance;

        void Awake() { Instance = this; }

        void Update()
        {
            // The input hosts may appear after Awake, so subscription is retried every frame until
            // each of PaddHost and SpeechInput exists.
            if (!hooked || !speechHooked) TryHook();

            // pending crew responses
            for (int i = pending.Count - 1; i >= 0; i--)
                if (Time.time >= pending[i].at) { var act = pending[i].act; pending.RemoveAt(i); act(); }

            // voice push-to-talk: tap V to start, tap again to stop
            var host = PaddHost.Instance;
            // The toggle is skipped while PaddHost reports busy, and whenever no PaddHost exists.
            if (voiceKey && host != null && !host.IsBusy && PadInput.VoiceKey)
                ToggleVoice();
        }

        void TryHook()
        {
            // Speech is hooked before the PADD check so a missing PaddHost does not delay voice
            // input.
            if (!speechHooked && SpeechInput.Instance != null) { SpeechInput.Instance.Transcribed += OnSpeech; speechHooked = true; }
            if (hooked || PaddHost.Instance == null) return;
            PaddHost.Instance.OrderSubmitted += OnTyped;
            hooked = true;
        }

        void OnDestroy()
        {
            // Unsubscribes from whichever host instances exist at teardown.
            if (PaddHost.Instance != null) PaddHost.Instance.OrderSubmitted -= OnTyped;
            if (SpeechInput.Instance != null) SpeechInput.Instance.Transcribed -= OnSpeech;
        }

        void OnTyped(string text, string source) { Submit(text, source); }
        /// <summary>
        /// The flag is cleared before submitting, so one push-to-talk session yields at most one
        /// order.
        /// </summary>
        void OnSpeech(string text) { if (awaitingVoice) { awaitingVoice = false; Submit(text, "voice"); } }

        void ToggleVoice()
        {
            var sp = SpeechInput.Instance;
            if (sp == null || !sp.Available)
            {
                // Status is appended only when a SpeechInput exists but reports itself
                // unavailable.
                if (Chat != null) Chat.SayComputer("Voice input isn't set up yet, Captain. " + (sp != null ? sp.Status : ""));
                return;
            }
            // awaitingVoice is raised before starting the recogniser. The second press only stops
            // listening and leaves the flag set, so the transcript that follows is still accepted.
            if (!sp.Listening) { awaitingVoice = true; sp.Toggle(); if (Chat != null) Chat.SayComputer("Listening, Captain. Press V again when you're done."); }
            else sp.Toggle();
        }

        // ---------------------------------------------------------------

        /// <summary>All captain orders, typed or spoken, route through here.</summary>
        public void Submit(string text, string source)
        {
            SubmitAs(null, text, source);
        }

        /// <summary>Submit an order spoken by the named speaker; null means the captain.</summary>
        public void SubmitAs(string speaker, string text, string source)
        {
            // Empty or whitespace-only input is dropped silently, with no echo and no reply.
            if (string.IsNullOrWhiteSpace(text)) return;
            text = text.Trim();
            // Only captain orders may be forwarded; once NetCrew takes one, nothing local happens,
            // not even the chat echo.
            if (speaker == null && NetCrew.ForwardOrder(text, source)) return;
            // A true result from the gate means the order is handled elsewhere, so local
            // processing stops before the chat echo.
            if (NetGate.Intercept("Orders.Submit", new object[] { text, source })) return;
            if (Chat != null)
            {
                if (speaker == null) Chat.SayCaptain(text);
                else Chat.SayAs(speaker, text);
            }
            // Body names are rebuilt on every submit so the parser sees the current system, and
            // positions in the array match ShipLink body indices.
            var parsed = OrderParser.Parse(text, BodyNames());
            if (!parsed.understood)
            {
                var fallback = FallbackParser;
                // An explicitly assigned FallbackParser takes priority over Gemini.
                if (fallback == null && GeminiClient.Instance != null) fallback = GeminiClient.Instance.TryParseOrder;
                // The callback may run on a later frame. If the second parser also fails, the
                // reply is chosen from the original local parse, so a station it recognised still
                // decides who says they didn't understand.
                if (fallback != null && fallback(text, delegate(ParsedOrder p)
                    { if (p != null && p.understood) Handle(p); else NotUnderstood(parsed); }))
                    return;
                NotUnderstood(parsed);
                return;
            }
            Handle(parsed);
        }

        static string[] BodyNames()
        {
            var n = new string[ShipLink.BodyCount];
            // Names go through the same normalisation the parser applies, so matching compares
            // like with like.
            for (int i = 0; i < n.Length; i++) n[i] = OrderParser.Normalize(ShipLink.BodyName(i));
            return n;
        }

        void NotUnderstood(ParsedOrder o)
        {
            // An officer replies only if the unparsed text still named a station and someone
            // occupies it; otherwise the computer answers.
            var who = o.hasStation && Crew != null ? Crew.GetOccupant(o.station) : null;
            if (who != null) Say(who, "Captain, I didn't understand that order.", ChatKind.Ack, false);
            else if (Chat != null) Chat.SayComputer("Unable to comply. Please rephrase the order.");
        }

        // ---------------------------------------------------------------
        // Routing

        /// <summary>The natural home station for an order, ignoring who's sitting there.</summary>
        static CrewStation NaturalStation(ParsedOrder o)
        {
            switch (o.kind)
            {
                case OrderKind.AllStop: case OrderKind.Warp: case OrderKind.Impulse:
                case OrderKind.Autopilot: case OrderKind.Engage: case OrderKind.Heading:
                case OrderKind.CourseTo: case OrderKind.Dock:
                    return CrewStation.Helm;
                case OrderKind.Scan: return CrewStation.Science;
                case OrderKind.AutoEngineer: case OrderKind.ResetPower: return CrewStation.Engineering;
                case OrderKind.Alert: return CrewStation.Tactical;
                // A report goes to the station it names, or to Command when none is named.
                case OrderKind.Report: return o.hasStation ? o.station : CrewStation.Command;
                default: return CrewStation.Command;
            }
        }

        void Handle(ParsedOrder o)
        {
            LastOrderTime = Time.time;
            if (OrderIssued != null) OrderIssued(o);
            var crew = Crew;

            // greetings
            if (o.kind == OrderKind.Hail)
            {
                // Hail uses the station named in the order, not the natural station, so "Helm?"
                // gets the helm officer's answer.
                var at = crew != null ? crew.GetOccupant(o.station) : null;
                if (at != null) Say(at, "Yes, Captain?", ChatKind.Ack, false);
                else if (Chat != null) Chat.SayComputer("Nobody is at the " + CrewInfo.Title(o.station) + " station, Captain.");
                return;
            }

            // questions are answered by the computer
            if (o.kind == OrderKind.Query) { AnswerQuery(o); return; }

            // bare yes/no answers go to whoever is waiting for one
            if (o.kind == OrderKind.Yes || o.kind == OrderKind.No)
            {
                // The return sits inside the check, so the computer only speaks when nothing is
                // listening for an answer.
                if (AnswerGiven != null) { AnswerGiven(o.kind == OrderKind.Yes); return; }
                if (Chat != null) Chat.SayComputer("Nothing is waiting for an answer, Captain.");
                return;
            }

            // addressed to the computer, or no crew at all: execute directly
            if (o.addressedComputer || crew == null)
            {
                // A null result from Execute, meaning no action applies to this kind, suppresses
                // the acknowledgement but still raises OrderExecuted.
                var msg = Execute(o);
                if (Chat != null && msg != null) Chat.SayComputer("Acknowledged. " + msg);
                if (OrderExecuted != null) OrderExecuted(o, null);
                return;
            }

            var station = NaturalStation(o);
            var actor = crew.GetOccupant(station);

            if (actor == null)
            {
                // nobody there (maybe you): the computer or you do it
                var name = CrewInfo.Title(station);
                // PlayerHolds distinguishes a station the captain is manning from a truly empty
                // one; either way the computer executes immediately with no delay.
                string line = crew.PlayerHolds(station)
                    ? "You're at the " + name + " station, Captain. I'll handle it."
                    : "Nobody is at the " + name + " station. Computer executing.";
                var r = Execute(o);
                if (Chat != null) Chat.SayComputer(line + (r != null ? " " + r : ""));
                if (OrderExecuted != null) OrderExecuted(o, null);
                return;
            }

            float skill = crew.EffectiveSkill(actor);

            // low-skill / tired crew occasionally don't catch a spoken order
            if (allowMisunderstanding && skill < 35f && rng.NextDouble() < 0.2)
            {
                Say(actor, "Sorry, Captain, could you repeat that?", ChatKind.Ack, false);
                return;
            }

            // weight and reason feed CrewConcerns, which decides whether the officer voices a
            // concern before acting.
            AssessRisk(o, out var weight, out var reason);

            // if the order was addressed to an officer at another station,
            // they hand it on to the station it belongs to
            string hand = null;
            CrewMember handler = null;
            // Orders whose home is Command are never passed on. The addressed officer only speaks
            // the hand-off line, while the occupant of the natural station still carries out the
            // order.
            if (o.hasStation && o.station != station && station != CrewStation.Command)
            {
                handler = crew.GetOccupant(o.station);
                hand = "Captain, that's a " + CrewInfo.Title(station) + " order. Passing it to them.";
            }

            // The returned list can include the hand-off text itself, which is how the loop below
            // spots it by reference.
            var lines = CrewConcerns.Lines(actor, weight, reason, hand, rng);

            // stagger the exchange: each voice line has a little read/think time first
            float t = Time.time + Mathf.Lerp(2.4f, 0.6f, Mathf.Clamp01(skill / 100f)) * delayScale * 0.5f;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // the hand-off line is spoken by the officer who was addressed
                var speaker = (hand != null && line == hand && handler != null) ? handler : actor;
                // line and speaker are declared inside the loop body, so each queued lambda
                // captures its own values.
                Schedule(t, () => Say(speaker, line, ChatKind.Concern, true));
                // Each line holds the floor for 1.4 s plus 0.04 s per character; a 40-character
                // line pushes the next one back 3.0 s.
                t += 1.4f + line.Length * 0.04f;
            }

            // now act, and have the officer report back
            bool concerned = lines.Count > 0;
            // Adds a second think pause after the last line, so with no lines at skill 50 the
            // action lands 1.5 s after the order.
            float actAt = t + Mathf.Lerp(2.4f, 0.6f, Mathf.Clamp01(skill / 100f)) * delayScale * 0.5f;
            Schedule(actAt, () =>
            {
                // Execution runs inside the queued action, so ship state is read at that moment,
                // not when the order was given.
                var msg = Execute(o);
                var ack = CrewConcerns.Ack(actor, concerned, rng);
                // When Execute returns null, the officer gives only the acknowledgement.
                Say(actor, msg != null ? ack + " " + msg : ack, ChatKind.Ack, false);
                if (OrderExecuted != null) OrderExecuted(o, actor);
            });
        }

        void Schedule(float at, Action act) { pending.Add(new Pending { at = at, act = act }); }

        void Say(CrewMember c, string text, ChatKind kind, bool log)
        {
            // Without CrewChat the line goes to the Unity log only, so delayed exchanges still
            // leave a trace.
            if (Chat != null) Chat.Say(c, text, kind, log);
            else Debug.Log("[Crew] " + CrewChat.ShortName(c) + ": " + text);
        }

        // ---------------------------------------------------------------
        // Risk assessment: how carefully the actor is watching for danger.

        void AssessRisk(ParsedOrder o, out float weight, out string reason)
        {
            weight = 0; reason = null;
            // A non-positive reference hull reads as full health, so the damaged-hull check never
            // fires then.
            float hullFrac = ShipLink.RefHull > 0 ? ShipLink.Hull / ShipLink.RefHull : 1;

            // Each check raises weight to the larger value, but reason always takes the text of
            // the last check that matched. Warp 9 in a brownout near a planet gives weight 0.7
            // with the "too close" reason.
            if (o.kind == OrderKind.Warp && o.number >= 8)
            { weight = Mathf.Max(weight, 0.5f); reason = "Warp " + o.number + " puts a heavy strain on the engines."; }

            // Warp 0 and a course with no warp factor do not count as movement.
            bool movement = (o.kind == OrderKind.Warp && o.number >= 1) || (o.kind == OrderKind.CourseTo && o.number >= 1);
            // Above 0.05 counts as a brownout here; reports use 0.02, so a brownout between the
            // two is reported without prompting a concern.
            if (movement && ShipLink.Brownout > 0.05f)
            { weight = Mathf.Max(weight, 0.7f); reason = "The power grid is unstable."; }

            if ((movement || o.kind == OrderKind.Engage) && hullFrac < 0.4f)
            { weight = Mathf.Max(weight, 0.6f); reason = "The hull is badly damaged."; }

            // close to something with warp engaged is unsafe regardless of the dial
            if (o.kind == OrderKind.Warp && o.number >= 1)
            {
                float d;
                int i = ShipLink.NearestBody(out d);
                // Three times a body's standoff distance is the warp exclusion zone around it; no
                // body found yields index -1 and skips the check.
                if (i >= 0 && d < ShipLink.Standoff(i) * 3f)
                { weight = Mathf.Max(weight, 0.6f); reason = "We're too close to " + ShipLink.BodyName(i) + " for warp."; }
            }

            // shutting down the auto engineer in a brownout is the classic mistake
            if (o.kind == OrderKind.AutoEngineer && !o.on && ShipLink.Brownout > 0.05f)
            { weight = Mathf.Max(weight, 0.5f); reason = "We're in a brownout. Someone has to balance the grid."; }
        }

        // ---------------------------------------------------------------
        // Execution

        static string Fail() { return "I can't do that right now."; }

        /// <summary>Resolve which body an order is about: explicit, "nearest", target, or first unscanned.</summary>
        static int ResolveBody(ParsedOrder o)
        {
            var ship = ShipLink.State;
            // An index of -2 is the parser's marker for "nearest". Other negative values fall
            // through to the navigation target and then to the search.
            if (o.bodyIndex >= 0) return o.bodyIndex;
            if (o.bodyIndex == -2) { float d; return ShipLink.NearestBody(out d); }
            // The current navigation target wins only when it exists, is unscanned and is not a
            // star.
            if (ship != null && ShipLink.Body(ship.navTarget) != null && !ShipLink.IsScanned(ship.navTarget)
                && !ShipLink.Body(ship.navTarget).isStar)
                return ship.navTarget;
            // fall back to the nearest unscanned, non-star body
            int best = -1; float bd = float.MaxValue;
            // The search covers at most indices 0 to 30 and skips stars, starbases and scanned
            // bodies; with no candidate it returns -1, which callers catch through a null Body
            // lookup.
            for (int i = 0; i < ShipLink.BodyCount && i <= 30; i++)
            {
                if (ShipLink.Body(i).isStar || ShipLink.IsStarbase(i) || ShipLink.IsScanned(i)) continue;
                float d = ShipLink.DistanceTo(i);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        string Execute(ParsedOrder o)
        {
            var sc = ShipController.Instance;
            var ship = ShipLink.State;

            switch (o.kind)
            {
                case OrderKind.AllStop:
                    if (sc == null) return Fail();
                    sc.AllStop(); return "All stop.";

                case OrderKind.Warp:
                    if (sc == null) return Fail();
                    // A negative warp number means no factor was given, so the officer asks
                    // instead of acting.
                    if (o.number < 0) return "Which warp factor, Captain?";
                    if (o.number == 0) { sc.SetWarp(0); return "Dropping out of warp."; }
                    // Any positive factor is clamped into 1 to 9, so "warp 12" becomes warp 9.
                    int wf = Mathf.Clamp(o.number, 1, 9);
                    sc.SetWarp(wf); return "Warp " + wf + ", engaging.";

                case OrderKind.Impulse:
                    if (sc == null) return Fail();
                    // Amount is a 0 to 1 fraction; 0.75 reports 75 percent and 1.5 is clamped to
                    // 100.
                    sc.SetImpulse(Mathf.Clamp01(o.amount));
                    return "Impulse at " + Mathf.RoundToInt(Mathf.Clamp01(o.amount) * 100f) + " percent.";

                case OrderKind.Autopilot:
                    if (sc == null || ship == null) return Fail();
                    // Toggles only when the current state differs, so repeating "autopilot on"
                    // does not switch it off.
                    if (ship.autopilot != o.on) sc.ToggleAutopilot();
                    return o.on ? "Autopilot engaged." : "Autopilot disengaged.";

                case OrderKind.Engage:
                    if (sc == null || ship == null) return Fail();
                    // Engaging needs an existing navigation target; the target is not resolved or
                    // changed here.
                    if (ShipLink.Body(ship.navTarget) == null) return "No course is laid in, Captain.";
                    if (!ship.autopilot) sc.ToggleAutopilot();
                    return "Engaging.";

                case OrderKind.Heading:
                    if (sc == null) return Fail();
                    sc.SetBearing(o.amount);
                    return "Heading " + Mathf.RoundToInt(o.amount) + ".";

                case OrderKind.CourseTo:
                {
                    if (sc == null || ship == null) return Fail();
                    int idx = ResolveBody(o);
                    if (ShipLink.Body(idx) == null) return "I can't find that destination, Captain.";
                    sc.SetTarget(idx);
                    // The ship is turned toward the new target right away, whether or not
                    // autopilot is engaged.
                    sc.AimAtTarget();
                    string msg = "Course laid in for " + ShipLink.BodyName(idx) + ".";
                    // A warp factor given with the course is applied and clamped the same way as a
                    // plain warp order.
                    if (o.number >= 1)
                    {
                        int w = Mathf.Clamp(o.number, 1, 9);
                        sc.SetWarp(w);
                        msg += " Warp " + w + ".";
                    }
                    if (o.engage)
                    {
                        if (!ship.autopilot) sc.ToggleAutopilot();
                        msg += " Engaging.";
                    }
                    else msg += " Ready to engage.";
                    return msg;
                }

                case OrderKind.Scan:
                {
                    var ss = SensorSystem.Instance;
                    if (ss == null) return Fail();
                    int idx = ResolveBody(o);
                    if (ShipLink.Body(idx) == null) return "There is nothing left to scan, Captain.";
                    ss.Select(idx);
                    ss.StartScan();
                    return "Scanning " + ShipLink.BodyName(idx) + ".";
                }

                case OrderKind.AutoEngineer:
                {
                    var eng = EngineeringSystem.Instance;
                    if (eng == null || ship == null) return Fail();
                    // As with autopilot, the toggle fires only on a real state change.
                    if (ship.autoEngineer != o.on) eng.ToggleAuto();
                    return o.on ? "Auto engineer is on." : "Auto engineer is off. Engineering is manual.";
                }

                case OrderKind.ResetPower:
                {
                    var eng = EngineeringSystem.Instance;
                    if (eng == null) return Fail();
                    eng.ResetPower(); return "Power distribution reset to default.";
                }

                case OrderKind.Dock:
                {
                    var dock = StarbaseDock.Instance;
                    if (dock == null) return Fail();
                    // A Dock order with on false means undock.
                    if (!o.on)
                    {
                        if (!dock.Docked) return "We're not docked, Captain.";
                        dock.Undock();
                        return "Undocking. Clear of the starbase.";
                    }
                    if (dock.Docked) return "We're already docked, Captain.";
                    // Dock() returning false means no docking happened; NearestIndex then tells an
                    // out-of-range starbase apart from none at all.
                    if (dock.Dock()) return "Docking with " + dock.StarbaseName + ". Docking complete.";
                    if (dock.NearestIndex >= 0)
                        return "We're not in docking range of " + ShipLink.BodyName(dock.NearestIndex)
                            + ". Close in at low speed.";
                    return "I don't see a starbase in range.";
                }

                case OrderKind.Alert:
                    // Alert changes go through the crew manager, so without one the order fails
                    // even though it needs no ship systems.
                    if (Crew == null) return Fail();
                    Crew.SetAlert(o.alert);
                    if (o.alert == ShipAlert.Red) return "Red alert. All hands to battle stations.";
                    if (o.alert == ShipAlert.Yellow) return "Yellow alert. Alpha shift to the bridge.";
                    return "Alert cancelled. Standing down.";

                case OrderKind.Report:
                    return ReportFor(o.hasStation ? o.station : CrewStation.Command);
            }
            // Reached by order kinds with no action here; callers treat null as nothing to report.
            return null;
        }

        /// <summary>
        /// v is clamped to max, so 30 of 120 gives 25 percent and 150 of 120 gives 100; a
        /// non-positive max reads "unknown".
        /// </summary>
        static string Pct(float v, float max)
        { return max <= 0 ? "unknown" : Mathf.RoundToInt(Mathf.Clamp01(v / max) * 100f) + " percent"; }

        string ReportFor(CrewStation s)
        {
            // Every report depends on live ship data, so a single offline answer covers all
            // stations.
            if (!ShipLink.Ready) return "Ship systems are offline.";
            var b = new System.Text.StringBuilder();
            switch (s)
            {
                case CrewStation.Helm:
                    b.Append("Heading ").Append(Mathf.RoundToInt(ShipLink.Yaw))
                     .Append(", warp ").Append(ShipLink.Warp)
                     .Append(", impulse ").Append(Mathf.RoundToInt(ShipLink.Impulse * 100))
                     .Append(" percent, autopilot ").Append(ShipLink.Autopilot ? "on" : "off").Append('.');
                    // The target line is added only when the navigation target resolves to a body.
                    if (ShipLink.Body(ShipLink.NavTarget) != null)
                        b.Append(" Target ").Append(ShipLink.BodyName(ShipLink.NavTarget))
                         .Append(", ").Append(Mathf.RoundToInt(ShipLink.DistanceTo(ShipLink.NavTarget))).Append(" units.");
                    break;
                case CrewStation.Science:
                    int scanned, total; ShipLink.ScanCounts(out scanned, out total);
                    b.Append("Sensors nominal. ").Append(scanned).Append(" of ").Append(total).Append(" bodies scanned.");
                    if (SensorSystem.Instance != null && ShipLink.Body(SensorSystem.Instance.ScanTarget) != null)
                        b.Append(" Currently scanning ").Append(ShipLink.BodyName(SensorSystem.Instance.ScanTarget)).Append('.');
                    break;
                case CrewStation.Engineering:
                    b.Append("Power capacity ").Append(ShipLink.PowerCapacity.ToString("0.0"))
                     .Append(", allocated ").Append(ShipLink.PowerAllocated.ToString("0.0")).Append('.');
                    // Reports treat brownout above 0.02 as unstable, a lower bar than the 0.05
                    // used for risk.
                    b.Append(ShipLink.Brownout > 0.02f ? " We're in a brownout." : " The grid is stable.");
                    b.Append(" Core temperature ").Append(ShipLink.CoreTemp.ToString("0.0")).Append('.');
                    break;
                case CrewStation.Ops:
                    b.Append("Hull at ").Append(Pct(ShipLink.Hull, ShipLink.RefHull))
                     .Append(", shields at ").Append(Pct(ShipLink.Shields, ShipLink.RefShields)).Append('.');
                    if (Crew != null) b.Append(" ").Append(Crew.CurrentShift).Append(" shift, ship time ").Append(Crew.ClockString).Append('.');
                    break;
                case CrewStation.Comms:
                    b.Append("No incoming transmissions, Captain.");
                    break;
                case CrewStation.Tactical:
                    b.Append("No hostile contacts. Alert level ")
                     .Append(Crew != null ? Crew.Data.alert.ToString().ToLowerInvariant() : "green").Append('.');
                    break;
                // Command, and any station without its own case, gets a whole-ship summary of
                // hull, shields, power and alert.
                default:
                    b.Append("Hull at ").Append(Pct(ShipLink.Hull, ShipLink.RefHull))
                     .Append(", shields at ").Append(Pct(ShipLink.Shields, ShipLink.RefShields))
                     .Append(", ").Append(ShipLink.Brownout > 0.02f ? "power grid unstable" : "power stable")
                     .Append(", alert ").Append(Crew != null ? Crew.Data.alert.ToString().ToLowerInvariant() : "green").Append('.');
                    break;
            }
            return b.ToString();
        }

        // ---------------------------------------------------------------
        // Library queries

        void AnswerQuery(ParsedOrder o)
        {
            // With no chat there is nowhere to answer, so queries are dropped without side
            // effects.
            if (Chat == null) return;
            var crew = Crew;
            switch (o.query)
            {
                case QueryKind.Location:
                    float d; int i = ShipLink.NearestBody(out d);
                    Chat.SayComputer(i >= 0
                        ? "We are " + Mathf.RoundToInt(d) + " units from " + ShipLink.BodyName(i) + ", heading " + Mathf.RoundToInt(ShipLink.Yaw) + "."
                        : "Position unknown.");
                    break;
                case QueryKind.Time:
                    Chat.SayComputer(crew != null
                        ? "Ship time is " + crew.ClockString + ", day " + (crew.Day + 1) + ", " + crew.CurrentShift + " shift. " + GameClock.Stardate() + "."
                        : GameClock.Stardate() + ".");
                    break;
                case QueryKind.OnDuty:
                    if (crew == null) { Chat.SayComputer("Crew records are unavailable."); break; }
                    var sb = new System.Text.StringBuilder("On duty: ");
                    bool any = false;
                    // Stations are listed in enum declaration order, joined with semicolons; empty
                    // stations are skipped.
                    foreach (CrewStation s in Enum.GetValues(typeof(CrewStation)))
                    {
                        var m = crew.GetOccupant(s);
                        if (m == null) continue;
                        if (any) sb.Append("; ");
                        sb.Append(s).Append(' ').Append(CrewChat.ShortName(m));
                        any = true;
                    }
                    // any stays false only if every station is empty, which swaps in the
                    // empty-bridge sentence.
                    Chat.SayComputer(any ? sb + "." : "Nobody is on duty on the bridge.");
                    break;
                case QueryKind.Nearest:
                    float nd; int ni = ShipLink.NearestBody(out nd);
                    Chat.SayComputer(ni >= 0
                        ? "Nearest body: " + ShipLink.BodyName(ni) + ", " + Mathf.RoundToInt(nd) + " units."
                        : "No bodies in range.");
                    break;
            }
        }

        /// <summary>
        /// at is an absolute Time.time value in seconds; act runs once and is then removed.
        /// </summary>
        private class Pending { public float at; public Action act; }
    }
}
