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
        // Picking up the captain's PADD from the chair in front of the start, then C opens the crew app.
        const string TakePadd = "look 147 -255\nwait 2\nkey e\nwait 10\n";
        // Rows of the crew app (04-D): one per station and shift, in order; Science / Alpha is the 13th.
        const string ScienceAlphaRow = "860 646", Protect = "1050 652", Kill = "1160 652", Dismiss = "1050 629", Rename = "1160 629",
                     Cover = "1100 605", Edit = "950 837", RankUp = "1208 815";

        /// <summary>A known crew on disk: the roster of seed 7, each named after their post ("Kim HelmAlpha",
        /// shown as "Lt. HelmAlpha"), rested, skilled, Warm and Curious, with the given initiative.</summary>
        static CrewSave WriteCrew(string data, int initiative, Action<CrewSave> change = null)
        {
            var s = new CrewSave { seed = 7, roster = CrewGenerator.BuildRoster(7), shipSeconds = 3900 };
            foreach (var c in s.roster)
            {
                c.name = "Kim " + c.station + c.shift;
                c.rank = "Lt.";
                c.competence = 90; c.fatigue = 10; c.morale = 60; c.initiative = initiative;
                c.traitA = CrewTrait.Warm; c.traitB = CrewTrait.Curious;
            }
            change?.Invoke(s);
            EngineHost.DataFolder = data;
            string dir = Path.Combine(Application.persistentDataPath, "Saves");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "crew.json"), JsonUtility.ToJson(s));
            return s;
        }

        static CrewMember At(CrewSave s, CrewStation st, CrewShift sh) => s.roster.First(c => c.station == st && c.shift == sh);

        static string Order(string text, string wait = "3s") => "key t\ntype " + text + "\nkey enter\nwait " + wait + "\nscreen\n";

        // ---------------------------------------------------------------- through the game, one a job

        [Fact]
        public void TheRosterIsGeneratedSavedAndLoadedAndThePaddShowsShipTimeAndShift()
        {
            using var run = new GameRun();
            var first = GameRun.Screens(run.Play("wait 1s\n" + TakePadd + "key c\nwait 10\nscreen\nquit\n", "-notitle"));
            Assert.Contains("02:00  ALPHA", first[0]);
            Assert.Contains("Ship time 02:00   Day 2   Alpha shift   Alert: GREEN", first[0]);

            EngineHost.DataFolder = run.Data;
            var saved = JsonUtility.FromJson<CrewSave>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "Saves", "crew.json")));
            Assert.Equal(36, saved.roster.Count);
            Assert.Equal(CrewGenerator.BuildRoster(saved.seed).Select(c => c.name), saved.roster.Select(c => c.name));
            Assert.True(saved.shipSeconds > 3900);
            var helm = At(saved, CrewStation.Helm, CrewShift.Alpha);
            Assert.Contains(helm.rank + " " + helm.name + "  Helm / Alpha  OnDuty", first[0]);

            // The second start loads that crew, renamed on disk, and goes on from its clock.
            helm.name = "Renamed Helmsman";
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
            string output = run.Play("wait 5s\n" + Order("helm, full impulse") + Order("all stop") + Order("course to ALPHA II")
                + Order("red alert") + Order("computer, where are we", "10") + Order("who is on duty", "10") + Order("yes", "10")
                + Order("report") + Order("flibber the gronk", "10") + Order("helm, flibber", "3s"), "-notitle");
            var s = GameRun.Screens(output);
            Assert.Contains("Captain: helm, full impulse", s[0]);
            Assert.Contains("Lt. HelmAlpha (Helm): ", s[0]);
            Assert.Contains("Impulse at 100 percent.", s[0]);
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
            Assert.Contains("Computer: Unable to comply. Please rephrase the order.", s[8]);
            Assert.Contains("[Gemini] An order was not understood.", output);
            Assert.Contains("Lt. HelmAlpha (Helm): Captain, I didn't understand that order.", s[9]);
        }

        [Fact]
        public void TheCrewDoTheirDutiesAndAskBeforeDecidingAlone()
        {
            using var run = new GameRun();
            // Helm acts on its own, science asks first; the engineering board starts in the captain's hands.
            WriteCrew(run.Data, 20, s => At(s, CrewStation.Helm, CrewShift.Alpha).initiative = 90);
            var ship = ShipState.CreateDefault();
            ship.autoEngineer = false;
            SaveSystem.Save(SaveSystem.AutosaveSlot, new SaveData { ship = ship });

            string output = run.Play("wait 5s\n" + Order("helm, warp 2", "12s") + Order("yellow alert", "2s")
                + Order("helm, course to alpha i and engage", "40s") + TakePadd + "key c\nwait 10\nkey h\nwait 5\nclick 930 446\nwait 30\nscreen\n", "-notitle");
            string t = GameRun.Screens(output).Last();
            int Seen(string line) { int at = t.IndexOf(line, StringComparison.Ordinal); Assert.True(at >= 0, "not in the transcript: " + line + "\n" + t); return at; }

            Seen("Lt. EngineeringAlpha (Engineering): Engineering has the board, Captain. Auto control engaged.");
            Seen("Lt. HelmAlpha (Helm): Captain, dropping out of warp. We're too close to ALPHA I.");
            Seen("Lt. TacticalAlpha (Tactical): Yellow alert acknowledged. Standing by.");
            Seen("Lt. CommandAlpha (Command (XO)): Alpha shift is on the bridge, Captain.");
            Seen("Lt. HelmAlpha (Helm): We've arrived at ALPHA I. Holding position.");
            // Asked, asked again 25 s on, then decided alone 25 s after that.
            int asked = Seen("Lt. ScienceAlpha (Science): Captain, unidentified contact: ALPHA I. Permission to scan?");
            int again = Seen("Lt. ScienceAlpha (Science): Captain? Captain, unidentified contact: ALPHA I. Permission to scan?");
            int alone = Seen("Lt. ScienceAlpha (Science): No answer, Captain. Using my judgment: ");
            Assert.True(asked < again && again < alone);
        }

        [Fact]
        public void LinesShowAsSubtitlesForAWhileAndStayInTheTranscript()
        {
            using var run = new GameRun();
            WriteCrew(run.Data, 90);
            var s = GameRun.Screens(run.Play("wait 5s\n" + Order("helm, full impulse", "2s") + "wait 10s\nscreen\n"
                + TakePadd + "key c\nwait 10\nkey h\nwait 5\nclick 930 446\nwait 30\nscreen\n", "-notitle"));
            var subtitle = new Regex(@"Overlay canvas ""ChatCanvas"" \(order 49[^\n]*\n  \[260,24 1400x150\] ([^\n]*)");
            string shown = subtitle.Match(s[0]).Groups[1].Value;
            Assert.Contains("Captain: helm, full impulse", shown);
            Assert.Contains("Lt. HelmAlpha (Helm): ", shown);
            Assert.DoesNotContain("Captain: helm, full impulse", s[1]);
            Assert.Matches(@"TRANSCRIPT[\s\S]*Stardate [\d.]+  Captain: helm, full impulse \| Stardate [\d.]+  Lt. HelmAlpha \(Helm\): \w", s[2]);
        }

        [Fact]
        public void FiguresWalkInAndOutOnAShiftChangeAndFallWhenTheyDie()
        {
            using var run = new GameRun();
            // Day 2 rests the Beta shift, so the relief crew come up; the relief XO is doomed.
            WriteCrew(run.Data, 90, s => At(s, CrewStation.Command, CrewShift.Relief).doomed = true);
            string walk = "";
            for (int i = 0; i < 10; i++) walk += "wait 1s\nscreen\n";
            var s = GameRun.Screens(run.Play("wait 4s\nscreen\nlook 1800 0\nwait 2\ndown leftCtrl\nkey f6\nup leftCtrl\n" + walk
                + "wait 10s\nlook 1800 0\nwait 2\nscreen\ndown leftCtrl\nkey f5\nup leftCtrl\nwait 1s\nscreen\n", "-notitle"));
            string Label(string name) => "m  Lt. " + name + "  (TextMesh \"Label\")";
            Assert.Contains("2.3 " + Label("CommandAlpha"), s[0]);
            Assert.Contains("4.7 " + Label("HelmAlpha"), s[0]);
            // Facing the lift: the relief crew come out of it and the Alpha shift go into it.
            string lift = string.Join("", s.Skip(1).Take(10));
            Assert.Contains(Label("HelmRelief"), lift);
            Assert.Contains(Label("HelmAlpha"), lift);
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
            string C(string at) => "click " + at + "\nwait 5\n";
            // Starfleet may send nobody: turn the round down and ask again (the DECLINE spot is empty otherwise).
            string hire = "";
            for (int i = 0; i < 3; i++) hire += C("985 809") + C("956 618") + C("985 591");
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
            Assert.Contains("Lt. Cdr. Kim ScienceAlphZZ  Science / Alpha  Dismissed [KILL]", s[2]);
            Assert.Contains("REINSTATE", s[2]);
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
            WriteCrew(run.Data, 90, s => At(s, CrewStation.Science, CrewShift.Alpha).doomed = true);
            string Chord(string f) => "down leftCtrl\nkey " + f + "\nup leftCtrl\nwait 1s\n";
            var s = GameRun.Screens(run.Play("wait 5s\n" + Chord("f4") + "screen\n" + Chord("f4") + "screen\n" + Chord("f4") + "screen\n"
                + Chord("f5") + Chord("f6") + TakePadd + "key c\nwait 10\nscreen\n", "-notitle"));
            Assert.Contains("Lt. TacticalAlpha (Tactical): Yellow alert acknowledged. Standing by.", s[0]);
            Assert.Contains("Lt. TacticalAlpha (Tactical): Red alert acknowledged. All hands to battle stations.", s[1]);
            Assert.Contains("Lt. TacticalAlpha (Tactical): Alert cancelled. Standing down.", s[2]);
            Assert.Contains("Lt. Kim ScienceAlpha  Science / Alpha  Dead", s[3]);
            Assert.Contains("Beta shift   Alert: GREEN", s[3]);
            Assert.Contains("BETA", s[3]);
        }
    }
}
