/*
 * Checks the crew system in two ways. Whole game runs are driven by scripted input and their
 * screen dumps are checked. In-process tests build the crew components on one GameObject and step
 * frames. Both load a crew.json from WriteCrew: the seed 7 roster, each member named after their
 * station and shift and given fixed stats, so lines like "Lt. HelmAlpha (Helm): ..." can be
 * asserted word for word. In the scripted runs each "screen" line adds the next entry of
 * GameRun.Screens, so the indexes s[0], s[1], ... follow the order of those lines in the script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Enterprise.Crew;
using Enterprise.Data;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    public class CrewTests
    {
        // Takes the captain's PADD from the chair in front of the start; with it in hand C opens the crew app.
        const string TakePadd = "look 147 -255\nwait 2\nkey e\nwait 10\n";
        // Spots in the crew app (04-D): its rows go by station and shift, so Science / Alpha is the 13th.
        const string ScienceAlphaRow = "860 646", Protect = "1050 652", Kill = "1160 652", Dismiss = "1050 629", Rename = "1160 629",
                     Cover = "1100 605", Edit = "950 837", RankUp = "1208 815";

        /// <summary>A known crew on disk: the roster of seed 7, each named after their post ("Kim HelmAlpha",
        /// shown as "Lt. HelmAlpha"), rested, skilled, Warm and Curious, with the given initiative.</summary>
        static CrewSave WriteCrew(string data, int initiative, Action<CrewSave> change = null)
        {
            // At 150 s a ship hour a day is 3600 s, so 3900 is day index 1 (Day 2) plus 300 s,
            // which is two ship hours: the clock starts at 02:00 in the Alpha watch.
            var s = new CrewSave { seed = 7, roster = CrewGenerator.BuildRoster(7), shipSeconds = 3900 };
            foreach (var c in s.roster)
            {
                // The enum names give e.g. Helm + Alpha = "Kim HelmAlpha"; assertions match on the
                // "HelmAlpha" part.
                c.name = "Kim " + c.station + c.shift;
                c.rank = "Lt.";
                // Fixed stats leave initiative as the only input that varies between tests; the
                // fatigue rule test counts from this fatigue of 10.
                c.competence = 90; c.fatigue = 10; c.morale = 60; c.initiative = initiative;
                c.traitA = CrewTrait.Warm; c.traitB = CrewTrait.Curious;
            }
            // Runs after the defaults, so it can override any of them, and before the write, so
            // the change is what the game loads.
            change?.Invoke(s);
            // The Saves folder is found under Application.persistentDataPath only after this
            // points the engine at the run's data, the same order the tests use when reading saves
            // back.
            EngineHost.DataFolder = data;
            string dir = Path.Combine(Application.persistentDataPath, "Saves");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "crew.json"), JsonUtility.ToJson(s));
            return s;
        }

        /// <summary>
        /// First throws if no member has that station and shift.
        /// </summary>
        static CrewMember At(CrewSave s, CrewStation st, CrewShift sh) => s.roster.First(c => c.station == st && c.shift == sh);

        /// <summary>
        /// T opens the order box. The text is typed and sent with Enter. The "screen" line at the
        /// end gives each order exactly one screen, in the order the orders are chained.
        /// </summary>
        static string Order(string text, string wait = "3s") => "key t\ntype " + text + "\nkey enter\nwait " + wait + "\nscreen\n";

        // ---------------------------------------------------------------- through the game, one a job

        [Fact]
        public void TheRosterIsGeneratedSavedAndLoadedAndThePaddShowsShipTimeAndShift()
        {
            using var run = new GameRun();
            // There is no crew.json yet, so this first run has to generate and save a roster
            // itself.
            var first = GameRun.Screens(run.Play("wait 1s\n" + TakePadd + "key c\nwait 10\nscreen\nquit\n", "-notitle"));
            Assert.Contains("02:00  ALPHA", first[0]);
            Assert.Contains("Ship time 02:00   Day 2   Alpha shift   Alert: GREEN", first[0]);

            // Points this process at the run's folder so the saved crew can be read back
            // in-process.
            EngineHost.DataFolder = run.Data;
            var saved = JsonUtility.FromJson<CrewSave>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "Saves", "crew.json")));
            Assert.Equal(36, saved.roster.Count);
            // The saved names equal a fresh roster built from the saved seed, so the roster
            // follows from the seed alone.
            Assert.Equal(CrewGenerator.BuildRoster(saved.seed).Select(c => c.name), saved.roster.Select(c => c.name));
            // More than 3900 s shows the clock ran on during play and was saved.
            Assert.True(saved.shipSeconds > 3900);
            var helm = At(saved, CrewStation.Helm, CrewShift.Alpha);
            Assert.Contains(helm.rank + " " + helm.name + "  Helm / Alpha  OnDuty", first[0]);

            // The second start loads that crew, renamed on disk, and goes on from its clock.
            helm.name = "Renamed Helmsman";
            // 3600 s starts day 2, and Beta begins 1200 s (eight ship hours) later. The extra 60 s
            // is 0.4 of an hour, so the clock reads "08:" and Helm / Alpha is OffShift.
            saved.shipSeconds = 3600 + 1200 + 60;   // day 2, just into the Beta shift
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "Saves", "crew.json"), JsonUtility.ToJson(saved));
            var second = GameRun.Screens(run.Play("wait 1s\n" + TakePadd + "key c\nwait 10\nscreen\n", "-notitle"));
            Assert.Contains("Renamed Helmsman  Helm / Alpha  OffShift", second[0]);
            Assert.Contains("08:", second[0]);
            Assert.Contains("BETA", second[0]);
        }

        [Fact]
        public void TypedOrdersAreAnsweredAndCarriedOut()
        {
            using var run = new GameRun();
            WriteCrew(run.Data, 10);
            // Nine orders give nine screens, s[0] to s[8], one per order in this sequence.
            string output = run.Play("wait 5s\n" + Order("helm, full impulse") + Order("all stop") + Order("course to ALPHA II")
                + Order("red alert") + Order("computer, where are we", "10") + Order("who is on duty", "10") + Order("yes", "10")
                + Order("report") + Order("flibber the gronk", "10"), "-notitle");
            var s = GameRun.Screens(output);
            Assert.Contains("Captain: helm, full impulse", s[0]);
            Assert.Contains("Lt. HelmAlpha (Helm): ", s[0]);
            Assert.Contains("Impulse at 100 percent.", s[0]);
            // A non-zero speed shows the full impulse order actually moved the ship, not just the
            // reply.
            Assert.Matches(@"Speed [1-9]\d*\.\d", s[0]);
            Assert.Contains("All stop.", s[1]);
            Assert.Contains("Course laid in for ALPHA II. Ready to engage.", s[2]);
            Assert.Contains("COURSE SET: ALPHA II", s[2]);   // the helm console
            Assert.Contains("Lt. TacticalAlpha (Tactical): Red alert acknowledged. All hands to battle stations.", s[3]);
            Assert.Matches(@"Computer: We are \d+ units from ALPHA I, heading \d+\.", s[4]);
            Assert.Contains("Computer: On duty: Helm Lt. HelmAlpha; Ops Lt. OpsAlpha;", s[5]);
            // Science asked to scan the contact when the game began; the answer is theirs.
            Assert.Contains("Lt. ScienceAlpha (Science): Aye, Captain.", s[6]);
            Assert.Contains("Lt. CommandAlpha (Command (XO)): ", s[7]);
            Assert.Contains("alert red.", s[7]);
            // Text the parser cannot place gets the computer's refusal, not a crew reply.
            Assert.Contains("Computer: Unable to comply. Please rephrase the order.", s[8]);
        }

        [Fact]
        public void TheCrewDoTheirDutiesActingAloneOrAskingFirst()
        {
            using var run = new GameRun();
            // Helm acts on its own, science asks first; the engineering board starts in the captain's hands.
            WriteCrew(run.Data, 20, s => At(s, CrewStation.Helm, CrewShift.Alpha).initiative = 90);
            var ship = ShipState.CreateDefault();
            ship.autoEngineer = false;
            // Comes after WriteCrew, which has already pointed EngineHost.DataFolder at run.Data,
            // so this autosave lands in the same data folder the run loads.
            SaveSystem.Save(SaveSystem.AutosaveSlot, new SaveData { ship = ship });

            // The script ends on the PADD's transcript page (crew app, H, then the button at 930
            // 446); the last screen holds the whole transcript.
            string output = run.Play("wait 5s\n" + Order("helm, warp 2", "12s") + Order("yellow alert", "2s")
                + Order("engineering, reset power", "2s") + Order("helm, course to alpha i and engage", "40s") + TakePadd + "key c\nwait 10\nkey h\nwait 5\nclick 930 446\nwait 30\nscreen\n", "-notitle");
            string t = GameRun.Screens(output).Last();
            // An ordinal search; a failure prints the missing line and the full transcript.
            void Seen(string line) { Assert.True(t.Contains(line, StringComparison.Ordinal), "not in the transcript: " + line + "\n" + t); }

            Seen("Lt. EngineeringAlpha (Engineering): Engineering has the board, Captain. Auto control engaged.");
            Seen("Lt. HelmAlpha (Helm): Captain, dropping out of warp. We're too close to ALPHA I.");
            Seen("Lt. EngineeringAlpha (Engineering): Captain, power reset to default settings");   // the console's notice, voiced
            Seen("Lt. TacticalAlpha (Tactical): Yellow alert acknowledged. Standing by.");
            Seen("Lt. CommandAlpha (Command (XO)): Alpha shift is on the bridge, Captain.");
            Seen("Lt. HelmAlpha (Helm): We've arrived at ALPHA I. Holding position.");
            Seen("Lt. ScienceAlpha (Science): Captain, unidentified contact: ALPHA I. Permission to scan?");
        }

        [Fact]
        public void LinesShowAsSubtitlesForAWhileAndStayInTheTranscript()
        {
            using var run = new GameRun();
            WriteCrew(run.Data, 90);
            var s = GameRun.Screens(run.Play("wait 5s\n" + Order("helm, full impulse", "2s") + "wait 10s\nscreen\n"
                + TakePadd + "key c\nwait 10\nkey h\nwait 5\nclick 930 446\nwait 30\nscreen\n", "-notitle"));
            // Takes the first text row under the ChatCanvas overlay's [260,24 1400x150] box, the
            // subtitle strip.
            var subtitle = new Regex(@"Overlay canvas ""ChatCanvas"" \(order 49[^\n]*\n  \[260,24 1400x150\] ([^\n]*)");
            string shown = subtitle.Match(s[0]).Groups[1].Value;
            Assert.Contains("Captain: helm, full impulse", shown);
            Assert.Contains("Lt. HelmAlpha (Helm): ", shown);
            // s[1] is taken ten seconds later; the captain's line no longer appears anywhere on
            // screen.
            Assert.DoesNotContain("Captain: helm, full impulse", s[1]);
            // The transcript keeps both lines, each stamped with a stardate and joined by " | ".
            Assert.Matches(@"TRANSCRIPT[\s\S]*Stardate [\d.]+  Captain: helm, full impulse \| Stardate [\d.]+  Lt. HelmAlpha \(Helm\): \w", s[2]);
        }

        [Fact]
        public void FiguresWalkInAndOutOnAShiftChangeAndFallWhenTheyDie()
        {
            using var run = new GameRun();
            // Day 2 rests the Beta shift, so the relief crew come up; the relief XO is doomed.
            WriteCrew(run.Data, 90, s => At(s, CrewStation.Command, CrewShift.Relief).doomed = true);
            string walk = "";
            // Ten screens a second apart, all taken while facing the lift.
            for (int i = 0; i < 10; i++) walk += "wait 1s\nscreen\n";
            // Ctrl+F6 starts the shift change while facing the lift. The camera then turns back
            // with the same look before s[11]. Ctrl+F5 brings the major event before s[12].
            var s = GameRun.Screens(run.Play("wait 4s\nscreen\nlook 1800 0\nwait 2\ndown leftCtrl\nkey f6\nup leftCtrl\n" + walk
                + "wait 10s\nlook 1800 0\nwait 2\nscreen\ndown leftCtrl\nkey f5\nup leftCtrl\nwait 1s\nscreen\n", "-notitle"));
            // Each label line on screen follows a distance, so "2.3 " + Label ties a figure to one
            // seat's spot.
            string Label(string name) => "m  Lt. " + name + "  (TextMesh \"Label\")";
            Assert.Contains("2.3 " + Label("CommandAlpha"), s[0]);
            Assert.Contains("4.7 " + Label("HelmAlpha"), s[0]);
            // Facing the lift: the relief crew come out of it and the Alpha shift go into it.
            string lift = string.Join("", s.Skip(1).Take(10));
            Assert.Contains(Label("HelmRelief"), lift);
            Assert.Contains(Label("HelmAlpha"), lift);
            // By the tenth screen the Alpha helmsman has left through the lift.
            Assert.DoesNotContain(Label("HelmAlpha"), s[10]);
            // Facing the stations again, the relief crew are in the seats.
            Assert.Contains("2.3 " + Label("CommandRelief"), s[11]);
            Assert.Contains("4.7 " + Label("HelmRelief"), s[11]);
            Assert.DoesNotContain(Label("HelmAlpha"), s[11]);
            // The doomed XO falls at the major event; a fallen figure shows no name.
            Assert.DoesNotContain(Label("CommandRelief"), s[12]);
        }

        [Fact]
        public void TheCrewCommandsAndStarbaseAppsDoWhatTheirButtonsSay()
        {
            using var run = new GameRun();
            WriteCrew(run.Data, 90);
            // A click followed by a five-tick wait, so each button has time to act before the
            // next.
            string C(string at) => "click " + at + "\nwait 5\n";
            // Starfleet may send nobody: turn the round down and ask again (the DECLINE spot is empty otherwise).
            string hire = "";
            for (int i = 0; i < 3; i++) hire += C("985 809") + C("956 618") + C("985 591");
            // Eight "screen" lines in order. s[0] after PROTECT; s[1] after KILL and COVER; s[2]
            // after uncover, rename, rank up and dismiss. s[3] comes from the ON DUTY list, s[4]
            // after docking and hiring, and s[5] to s[7] from the order menu.
            var s = GameRun.Screens(run.Play("wait 5s\n" + TakePadd + "key c\nwait 10\n" + C(ScienceAlphaRow) + C(Protect) + "screen\n"
                + C(Kill) + C(Cover) + "screen\n" + C(Cover) + C(Rename) + "key backspace\nwait 2\ntype ZZ\nwait 2\nkey enter\nwait 5\n"
                + C(Edit) + C(RankUp) + C(Edit) + C(Dismiss) + "screen\n" + C("785 837") + "screen\n"
                + "down leftCtrl\nkey f3\nup leftCtrl\nwait 10\nkey h\nwait 5\n" + C("930 322") + C("810 815") + hire + "key c\nwait 10\n" + C("870 837") + "screen\n"
                + "key o\nwait 10\n" + C("920 691") + C("1040 811") + "wait 3s\nscreen\n"
                + "key o\nwait 10\n" + C("790 650") + C("790 759") + "screen\n" + C("1160 831") + "wait 3s\nscreen\n", "-notitle"));

            Assert.Contains("Lt. Kim ScienceAlpha  Science / Alpha  OnDuty [PROTECTED]", s[0]);
            Assert.Contains("Protected: cannot die.", s[0]);
            Assert.Contains("Lt. Kim ScienceAlpha  Science / Alpha  Replaced [KILL]", s[1]);
            Assert.Contains("CANCEL: I'LL NO LONGER COVER THEIR SHIFT", s[1]);
            // BACKSPACE drops the last letter, so "ScienceAlpha" becomes "ScienceAlph" and then
            // "ScienceAlphZZ"; RankUp turns "Lt." into "Lt. Cdr.".
            Assert.Contains("Lt. Cdr. Kim ScienceAlphZZ  Science / Alpha  Dismissed [KILL]", s[2]);
            Assert.Contains("REINSTATE", s[2]);
            // The ON DUTY list leaves out the dismissed Science / Alpha officer, and the relief
            // holds that post.
            Assert.DoesNotContain("Science / Alpha", s[3]);   // ON DUTY
            Assert.Contains("Lt. Kim ScienceRelief  Science / Relief  OnDuty", s[3]);
            // The hire takes the dismissed officer's post.
            var post = Regex.Match(s[4], @"\[748,640 232x13\] (.+)  Science / Alpha  (\w+)");
            Assert.True(post.Success, s[4]);
            Assert.DoesNotContain("ScienceAl", post.Groups[1].Value);
            Assert.Equal("OnDuty", post.Groups[2].Value);
            // The body picker, nearest first, and the order menu.
            Assert.Contains("Captain: helm, set course for ALPHA I", s[5]);
            Assert.Contains("Course laid in for ALPHA I.", s[5]);
            Assert.Contains("CHATTER: QUIET", s[6]);   // from CHATTY
            Assert.Contains("Red alert", s[6]);
            Assert.Contains("Captain: red alert", s[7]);
            Assert.Contains("Lt. TacticalAlpha (Tactical): Red alert acknowledged.", s[7]);
        }

        [Fact]
        public void DebugChordsRaiseTheAlertStrikeTheShipAndSkipAShift()
        {
            using var run = new GameRun();
            // Only the Alpha science officer is doomed, so only that one dies when Ctrl+F5 strikes
            // the ship.
            WriteCrew(run.Data, 90, s => At(s, CrewStation.Science, CrewShift.Alpha).doomed = true);
            // Holds left Ctrl around the F key, then waits a second so the reply is on screen.
            string Chord(string f) => "down leftCtrl\nkey " + f + "\nup leftCtrl\nwait 1s\n";
            // Three Ctrl+F4 presses step yellow, red, then cancelled (s[0] to s[2]). Ctrl+F5 and
            // Ctrl+F6 follow, and s[3] is the crew app afterwards.
            var s = GameRun.Screens(run.Play("wait 5s\n" + Chord("f4") + "screen\n" + Chord("f4") + "screen\n" + Chord("f4") + "screen\n"
                + Chord("f5") + Chord("f6") + TakePadd + "key c\nwait 10\nscreen\n", "-notitle"));
            Assert.Contains("Lt. TacticalAlpha (Tactical): Yellow alert acknowledged. Standing by.", s[0]);
            Assert.Contains("Lt. TacticalAlpha (Tactical): Red alert acknowledged. All hands to battle stations.", s[1]);
            Assert.Contains("Lt. TacticalAlpha (Tactical): Alert cancelled. Standing down.", s[2]);
            Assert.Contains("Lt. Kim ScienceAlpha  Science / Alpha  Dead", s[3]);
            // Skipping from Alpha on day 2 brings the Beta shift, and the alert reads GREEN after
            // the third F4.
            Assert.Contains("Beta shift   Alert: GREEN", s[3]);
            Assert.Contains("BETA", s[3]);
        }

        // ---------------------------------------------------------------- in-process: the rules

        /// <summary>The crew objects in this process on a data folder of its own, stepped a frame at a time.</summary>
        sealed class Crew : IDisposable
        {
            /// <summary>
            /// A fresh folder per fixture keeps each test's crew.json apart; Dispose deletes it.
            /// </summary>
            readonly string data = Path.Combine(Path.GetTempPath(), "enterprise-crew-" + Guid.NewGuid().ToString("N"));
            readonly GameObject go;

            public Crew(Action<CrewSave> change = null)
            {
                WriteCrew(data, 20, change);
                // The four crew components share one GameObject. Run(1f) steps a second of frames
                // before any test reads their state.
                go = new GameObject("Crew", typeof(CrewManager), typeof(CrewChat), typeof(CrewOrders), typeof(CrewQuestions));
                Run(1f);
            }

            public CrewManager M => CrewManager.Instance;
            /// <summary>
            /// Looks the member up through the manager rather than the saved roster, so tests see
            /// the live objects.
            /// </summary>
            public CrewMember this[CrewStation st, CrewShift sh] => M.Find(st, sh);
            /// <summary>
            /// Flattens the transcript to "speaker: text" so tests compare whole lines.
            /// </summary>
            public List<string> Said => CrewChat.Instance.Transcript.Select(l => l.speaker + ": " + l.text).ToList();
            /// <summary>
            /// Assumes 60 frames a second: Run(150f) steps 9000 frames and Run(0.1f) steps 6.
            /// </summary>
            public void Run(float seconds) { for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++) EngineHost.Frame(); }

            public void Dispose()
            {
                // Destroyed at once, because this fixture steps no further frame that would carry
                // out a deferred Destroy.
                UnityEngine.Object.DestroyImmediate(go);
                try { Directory.Delete(data, true); } catch (Exception) { }
            }
        }

        [Fact]
        public void OrderParserReadsEachKindOfOrder()
        {
            // The index of each name is what bodyIndex reports: "alpha i" is 1, "alpha ii" 2,
            // "alpha i moon" 3.
            string[] bodies = { "alpha star", "alpha i", "alpha ii", "alpha i moon", "starbase 1" };
            ParsedOrder P(string text) => OrderParser.Parse(text, bodies);
            // A branch each; the typed orders through the game take the others (impulse, all stop, a course by the
            // longer name, red alert, where are we, who is on duty, yes, report, not understood).

            var hail = P("Helm!");
            Assert.Equal((OrderKind.Hail, true, CrewStation.Helm), (hail.kind, hail.hasStation, hail.station));
            Assert.Equal((OrderKind.Warp, 5), (P("warp factor five").kind, P("warp factor five").number));
            // Dropping out of warp reads as factor 0, and a warp order with no factor gives -1.
            Assert.Equal(0, P("drop out of warp 5").number);
            Assert.Equal(-1, P("go to warp").number);
            Assert.Equal((OrderKind.CourseTo, 2), (P("proceed to ALPHA II").kind, P("proceed to ALPHA II").bodyIndex));   // not a "yes"
            // An impulse percentage becomes a fraction: 50 gives 0.5. Bare "impulse" has no amount
            // and is Unknown.
            Assert.Equal(0.5f, P("impulse 50").amount);
            Assert.Equal(OrderKind.Unknown, P("impulse").kind);
            var course = P("set course for ALPHA I MOON, warp 3, engage");
            // The longer "ALPHA I MOON" wins over "ALPHA I", so the index is 3, not 1.
            Assert.Equal((OrderKind.CourseTo, 3, 3, true), (course.kind, course.bodyIndex, course.number, course.engage));
            Assert.Equal((OrderKind.Heading, 90f), (P("heading 090").kind, P("heading 090").amount));
            Assert.Equal((OrderKind.Scan, 1), (P("Science, scan ALPHA I").kind, P("Science, scan ALPHA I").bodyIndex));
            // With no body named, the nearest planet reads as -2 and a bare scan as -3.
            Assert.Equal(-2, P("scan the nearest planet").bodyIndex);
            Assert.Equal(-3, P("scan").bodyIndex);
            Assert.Equal((OrderKind.Alert, ShipAlert.Green), (P("stand down").kind, P("stand down").alert));
            Assert.Equal((OrderKind.Dock, true), (P("dock").kind, P("dock").on));
            Assert.Equal((OrderKind.Dock, false), (P("undock").kind, P("undock").on));
            Assert.Equal((OrderKind.Autopilot, false), (P("autopilot off").kind, P("autopilot off").on));
            Assert.Equal(OrderKind.No, P("no").kind);
            Assert.Equal(OrderKind.Warp, P("no, warp 2 right now").kind);   // longer than an answer
            var time = P("computer, what time is it");
            Assert.Equal((OrderKind.Query, QueryKind.Time, true), (time.kind, time.query, time.addressedComputer));
            var report = P("Number one, report");
            Assert.Equal((OrderKind.Report, CrewStation.Command), (report.kind, report.station));
            // Also recognised when typed in Dutch, and the language is reported.
            Assert.Equal((OrderKind.AllStop, "nl"), (P("alles stop").kind, P("alles stop").language));
        }

        [Fact]
        public void TheTranscriptPageKeepsShowingNewLinesOnceItIsFull()
        {
            using var crew = new Crew();
            var app = new TranscriptApp();
            app.Attach(null, new GameObject("Page", typeof(RectTransform)).GetComponent<RectTransform>());
            app.OnOpen();
            for (int i = 0; i <= CrewChat.Instance.maxTranscript; i++) CrewChat.Instance.SayComputer("Line " + i + ".");
            // A first Tick with the page full; the page must still take the line added after half
            // a second of frames.
            app.Tick(new Enterprise.Padd.PaddFrame());
            crew.Run(0.5f);
            CrewChat.Instance.SayComputer("The newest line.");
            app.Tick(new Enterprise.Padd.PaddFrame());
            string shown = app.Root.GetComponentInChildren<UnityEngine.UI.Text>().text;
            Assert.Contains("The newest line.", shown);
            Assert.DoesNotContain("Line 1.", shown);
        }

        [Fact]
        public void TheStationEditStepsThroughEveryStationUpToMedicalAndNurse()
        {
            using var crew = new Crew();
            var c = crew[CrewStation.Tactical, CrewShift.Alpha];
            var seen = new List<CrewStation>();
            // Four steps of +1 from Tactical pass Command, Medical and Nurse, then wrap round to
            // Helm.
            for (int i = 0; i < 4; i++) { crew.M.CycleStation(c.id, 1); seen.Add(c.station); }
            Assert.Equal(new[] { CrewStation.Command, CrewStation.Medical, CrewStation.Nurse, CrewStation.Helm }, seen);
        }

        [Fact]
        public void ShiftsFatigueMoraleInjuriesAlertsAndDeathsFollowTheRules()
        {
            using var c = new Crew(s =>
            {
                At(s, CrewStation.Helm, CrewShift.Beta).fatigue = 50f;
                At(s, CrewStation.Helm, CrewShift.Gamma).fatigue = 50f;
                // Relations are cleared so the only bond is Ops / Alpha toward Helm / Alpha at 50;
                // the death below relies on that.
                foreach (var m in s.roster) m.relations.Clear();
                At(s, CrewStation.Ops, CrewShift.Alpha).relations.Add(new CrewRelation { otherId = At(s, CrewStation.Helm, CrewShift.Alpha).id, value = 50 });
            });
            var m = c.M;
            CrewMember alpha = c[CrewStation.Helm, CrewShift.Alpha], beta = c[CrewStation.Helm, CrewShift.Beta],
                       gamma = c[CrewStation.Helm, CrewShift.Gamma], relief = c[CrewStation.Helm, CrewShift.Relief];
            // Day 2 (index 1) of the four-day block rests the Beta shift.
            Assert.Equal((CrewShift.Alpha, 1), (m.CurrentShift, m.Day));
            Assert.Same(alpha, m.GetOccupant(CrewStation.Helm));
            Assert.Equal((CrewStatus.OnDuty, CrewStatus.Weekend, CrewStatus.OffShift), (alpha.status, beta.status, gamma.status));

            // One ship hour (150 s of a 60 minute day): +6 fatigue on duty, -20 on a rest day, -12 off shift;
            // morale closes 4% of the gap to 62, or to 70 on a rest day.
            c.Run(150f);
            // Alpha on duty: 10 + 6 = 16. Beta resting: 50 - 20 = 30. Gamma off shift: 50 - 12 =
            // 38.
            Assert.InRange(alpha.fatigue, 15.8f, 16.2f);
            Assert.InRange(beta.fatigue, 29.6f, 30.4f);
            Assert.InRange(gamma.fatigue, 37.7f, 38.3f);
            // Beta: 60 + 4% of (70 - 60) = 60.4. Alpha: 60 + 4% of (62 - 60) = 60.08.
            Assert.InRange(beta.morale, 60.38f, 60.42f);
            Assert.InRange(alpha.morale, 60.07f, 60.09f);

            // Injured for two ship hours: the relief takes the seat; a staffed sickbay halves the time.
            m.Injure(alpha, 2f);
            c.Run(1f);
            Assert.Equal(CrewStatus.Injured, alpha.status);
            Assert.Same(relief, m.GetOccupant(CrewStation.Helm));
            Assert.Equal(2f, m.RecoveryBoost);
            c.Run(140f);
            Assert.Equal(CrewStatus.Injured, alpha.status);
            c.Run(12f);
            Assert.Equal(CrewStatus.OnDuty, alpha.status);
            Assert.Same(alpha, m.GetOccupant(CrewStation.Helm));

            // Covering a post empties the seat for that watch only.
            var science = c[CrewStation.Science, CrewShift.Alpha];
            // True here means the cover was turned on.
            Assert.True(m.ToggleCover(science.id));
            c.Run(1f);
            Assert.Null(m.GetOccupant(CrewStation.Science));
            Assert.Equal(CrewStatus.Replaced, science.status);
            // Jumps the clock straight to the Beta watch. Beta is resting today, so the relief
            // keeps the helm and the cover keys are cleared.
            m.Data.shipSeconds = 3600 + 1200 + 0.5;   // the Beta watch begins
            c.Run(1f);
            Assert.Equal(CrewShift.Beta, m.CurrentShift);
            Assert.Empty(m.Data.coverKeys);
            Assert.Same(relief, m.GetOccupant(CrewStation.Helm));
            Assert.Equal(CrewStatus.OffShift, alpha.status);

            // A red alert calls the Alpha shift back to their posts.
            m.SetAlert(ShipAlert.Red);
            c.Run(1f);
            Assert.Same(alpha, m.GetOccupant(CrewStation.Helm));

            // A death costs everyone 3 morale, and 15 to those close to the dead.
            var ops = c[CrewStation.Ops, CrewShift.Alpha];
            // Ops is bonded to the dead at 50 and loses 15; Gamma has no bond and loses only the
            // shared 3.
            float opsMorale = ops.morale, gammaMorale = gamma.morale;
            m.Die(alpha, "test");
            c.Run(1f);
            Assert.Equal(CrewStatus.Dead, alpha.status);
            Assert.InRange(opsMorale - ops.morale, 14.9f, 15.1f);
            Assert.InRange(gammaMorale - gamma.morale, 2.9f, 3.1f);
            Assert.NotSame(alpha, m.GetOccupant(CrewStation.Helm));
        }

        [Fact]
        public void AQuestionIsAskedAgainThenDecidedAloneAndAnAnswerSettlesIt()
        {
            using var c = new Crew();
            var q = CrewQuestions.Instance;
            var helm = c[CrewStation.Helm, CrewShift.Alpha];
            string ran = null;
            // A new topic is accepted. The line is said within a second, repeated with "Captain?"
            // between 24 and 26 s, and between 49 and 51 s with no answer the yes action runs.
            Assert.True(q.Ask(helm, "t1", "Shall I?", () => ran = "yes", () => ran = "no", who => true));
            Assert.False(q.Ask(helm, "t1", "Shall I?", null, null, null));   // the same topic again
            c.Run(1f);
            Assert.Contains("Lt. HelmAlpha (Helm): Shall I?", c.Said);
            c.Run(23f);
            Assert.DoesNotContain("Lt. HelmAlpha (Helm): Captain? Shall I?", c.Said);
            c.Run(2f);
            Assert.Contains("Lt. HelmAlpha (Helm): Captain? Shall I?", c.Said);
            c.Run(23f);
            Assert.Null(ran);
            c.Run(2f);
            Assert.Equal("yes", ran);
            Assert.Equal("Lt. HelmAlpha (Helm): No answer, Captain. Using my judgment: going ahead.", c.Said.Last());

            // Two at once: the second waits for the answer to the first.
            Assert.True(q.Ask(helm, "t2", "First?", () => ran = "first yes", () => ran = "first no", null));
            Assert.True(q.Ask(helm, "t3", "Second?", () => ran = "second yes", null, null));
            c.Run(1f);
            Assert.DoesNotContain("Lt. HelmAlpha (Helm): Second?", c.Said);
            // "No" in any case answers the first question and runs its no action at once.
            CrewOrders.Instance.Submit("No", "typed");
            Assert.Equal("first no", ran);
            Assert.Equal("Lt. HelmAlpha (Helm): Understood, standing by.", c.Said.Last());
            // Six frames later the queued second question is asked.
            c.Run(0.1f);
            Assert.Equal("Lt. HelmAlpha (Helm): Second?", c.Said.Last());
            CrewOrders.Instance.Submit("yes", "typed");
            // The first "yes" settles the second question; the repeat finds nothing waiting and
            // the computer says so.
            CrewOrders.Instance.Submit("yes", "typed");
            Assert.Equal("second yes", ran);
            Assert.Equal("Computer: Nothing is waiting for an answer, Captain.", c.Said.Last());
        }
    }
}
