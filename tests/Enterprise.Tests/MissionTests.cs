/*
 * Tests missions by writing a MissionSave as JSON into the run's Saves folder before the game
 * starts, then playing a scripted input string and checking the captured screens and the save and
 * logbook files left behind. The small builders (Ch, Decision, Job, Episode) put missions together
 * in code. Each test's screens are indexed in the order its script's "screen" lines appear, and a
 * second Play on the same run sees what the first one saved.
 */
using System.IO;
using System.Text.RegularExpressions;
using Enterprise.Missions;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    public class MissionTests
    {
        // The Decisions app's first three choice buttons.
        const string Choice1 = "981 407", Choice2 = "981 323", Choice3 = "981 239";

        static MissionChoice Ch(string label, string result, int quality = 0, int style = 0)
        {
            // quality and style default to 0, so a choice built with only a label and result adds
            // nothing to the mission's outcome.
            return new MissionChoice { label = label, result = result, quality = quality, style = style };
        }

        static MissionStep Decision(string title, float seconds, int defaultChoice, params MissionChoice[] choices)
        {
            // The prompt is the title with "?" added, and defaultChoice counts from zero: the
            // second test's defaultChoice 2 shows "Send a probe", the third choice, and
            // defaultChoice 1 shows "Hold back", the second.
            var s = new MissionStep { type = StepType.Decision, title = title, text = title + "?", seconds = seconds, defaultChoice = defaultChoice };
            s.choices.AddRange(choices);
            return s;
        }

        static StationJob Job(string station, string title)
        {
            // Each job offers three choices of quality 0, 1 and -1, in that order; the first test
            // types 2 to take the clever one.
            var j = new StationJob { station = station, title = title, text = title + ", please.", seconds = 100f };
            j.choices.Add(Ch("Do it the long way", "Slow.", 0));
            j.choices.Add(Ch("Do it the clever way", "Perfect.", 1));
            j.choices.Add(Ch("Guess", "Oops.", -1));
            return j;
        }

        static Mission Episode(params MissionStep[] steps)
        {
            // The three endings differ so a test can tell which one the captain's style chose; the
            // first test expects "Bold end." after a call with style 1.
            var m = new Mission { id = "Episode-1", kind = MissionKind.Episode, title = "Test Run", locationName = "the test range",
                teaser = "Starfleet wants the test range tested.", endBold = "Bold end.", endCareful = "Careful end.", endKind = "Kind end.", debrief = "Well done." };
            m.steps.AddRange(steps);
            return m;
        }

        static string SavePath(GameRun run)
        {
            // The data folder is set before persistentDataPath is read, so the returned path
            // depends on which run was passed.
            EngineHost.DataFolder = run.Data;
            return Path.Combine(Application.persistentDataPath, "Saves", "mission.json");
        }

        static void Write(GameRun run, MissionSave save)
        {
            // File.WriteAllText does not create folders, so Saves is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath(run)));
            File.WriteAllText(SavePath(run), JsonUtility.ToJson(save, true));
        }

        [Fact]
        public void AnOfferAcceptedInOrdersRunsItsEpisodeToItsDebrief()
        {
            using var run = new GameRun();
            var effort = new MissionStep { type = StepType.Effort, title = "All hands" };
            effort.jobs.Add(Job("Helm", "Plot a course"));
            var ops = new StationJob { station = "Ops", title = "Shuttle traffic", seconds = 100f };
            // The Ops job has a single choice, which leaves the crew nothing to pick between.
            ops.choices.Add(Ch("Stagger them", "Neat."));      // one plain choice, so the crew's pick adds nothing
            effort.jobs.Add(ops);
            var bold = Ch("Close in", "The shields take it.", 0, 1);
            // The bold call drains shields at magnitude 0.5 and adds one discovery; both effects
            // are checked below.
            bold.effect = EffectKind.ShieldDrain; bold.magnitude = 0.5f; bold.discoveries = 1;
            // hasOffer places the episode as an offer that waits for ACCEPT, unlike the second
            // test's hasCurrent, which starts it at once.
            Write(run, new MissionSave
            {
                hasOffer = true,
                offer = Episode(new MissionStep { type = StepType.Orders, title = "Orders: Test Run", text = "Test the range." }, effort,
                    Decision("Captain's call", 150f, 1, bold, Ch("Hold back", "Safe.", 0, 2), Ch("Say hello", "Nice.", 0, 3)),
                    new MissionStep { type = StepType.Beat, title = "Everything comes right", seconds = 3f, bodyName = "@END" },
                    new MissionStep { type = StepType.Wrapup, title = "Debrief" }),
            });

            // At the helm with the chair's PADD: accept, answer the helm's job and the captain's call.
            var s = GameRun.Screens(run.Play(PaddPlay.Start + PaddPlay.TakeChairPadd + PaddPlay.SitAtHelm + $@"key p
wait 3
click {PaddPlay.Orders}
wait 3
screen
click {PaddPlay.Accept}
wait 3s
screen
type 2
wait 25s
screen
type 1
wait 6s
screen
click {PaddPlay.Orders}
wait 3
screen
key h
wait 3
click {PaddPlay.Status}
wait 5
screen
quit
"));
            Assert.Contains("NEW ORDERS: Test Run", s[0]);
            Assert.Contains("ACCEPT", s[0]);
            // s[1] comes after ACCEPT; "type 2" then answers the helm's job with its second
            // choice, the clever way.
            Assert.Contains("HELM: Plot a course", s[1]);              // the station job jumps to Decisions
            Assert.Contains("Respond within", s[1]);
            // s[2] comes after 25 s, and "type 1" then makes the bold call, which gives s[3].
            Assert.Contains("Captain's call", s[2]);                   // the crew did the Ops job meanwhile
            Assert.Contains("or the crew will: Hold back", s[2]);
            Assert.Contains("STARFLEET DATABASE", s[3]);               // nothing left to decide
            Assert.Contains("MESSAGES | Stardate 2259.1  Starfleet Command | Debrief: Test Run", s[4]);
            Assert.Contains("Bold end.", s[4]);                        // the ending follows the captain's style
            Assert.Contains("No active mission.", s[4]);
            // Reads the percentage after the SHIELDS label; any value below 100 shows the drain
            // took effect.
            var shields = Regex.Match(s[5], @"SHIELDS \| \S+  (\d+)%");
            Assert.True(shields.Success && int.Parse(shields.Groups[1].Value) < 100, s[5]);   // the choice's effect

            var save = JsonUtility.FromJson<MissionSave>(File.ReadAllText(SavePath(run)));
            Assert.False(save.hasCurrent);
            Assert.Single(save.history);
            Assert.Equal("Test Run", save.history[0].title);
            // One discovery comes from the clever job's quality and one from the bold call's
            // discoveries field.
            Assert.Equal(2, save.history[0].discoveries);              // the clever job and the bold call
            Assert.Contains(save.messages, x => x.body == "Station crew: Do it the clever way. Perfect.");   // the helm's, answered here
            Assert.Contains(save.messages, x => x.body.EndsWith(": Stagger them. Neat.") && !x.body.StartsWith("Station crew"));   // the crew's

            // The debug chords: Ctrl+F7 a legacy mission, Ctrl+F8 a step on, Ctrl+F2 and Ctrl+F1 episodes, Ctrl+F9 reset.
            string chord(string f) => "down leftCtrl\nkey " + f + "\nup leftCtrl\nwait 3\nscreen\n";
            // A fresh Play on the same run, which starts from what the first Play saved; each
            // chord takes one screen, s[0] to s[4].
            s = GameRun.Screens(run.Play(PaddPlay.Start + PaddPlay.TakeChairPadd + $"key p\nwait 3\nclick {PaddPlay.Orders}\nwait 3\n"
                + chord("f7") + chord("f8") + chord("f2") + chord("f1") + chord("f9")));
            Assert.Contains("Read your orders", s[0]);
            Assert.Matches("OBJECTIVE \\| (Proceed to|Respond to the distress call at) ", s[1]);
            Assert.Contains("Read your orders", s[2]);
            int orders(string screen) => Regex.Matches(screen, "Starfleet Command \\| Orders: ").Count;
            // Ctrl+F1 leaves exactly one more orders message than there was after Ctrl+F2.
            Assert.Equal(orders(s[2]) + 1, orders(s[3]));
            Assert.Contains("No active mission.", s[4]);
            Assert.Contains("No messages yet.", s[4]);
        }

        [Fact]
        public void TheDecisionsAppTakesAButtonAndTheDefaultFollowsWhenTimeRunsOut()
        {
            using var run = new GameRun();
            // The first decision gives 100 s, and the second only 5 s so it can time out within
            // the script.
            var m = Episode(Decision("Hail them?", 100f, 2, Ch("Hail them", "They answer."), Ch("Wait and watch", "Nothing."), Ch("Send a probe", "Data.")),
                Decision("Go in?", 5f, 1, Ch("Go in", "In."), Ch("Hold back", "Held."), Ch("Call home", "Called.")),
                new MissionStep { type = StepType.Beat, title = "Later", seconds = 300f });
            // hasCurrent starts the episode on load, so the Decisions app shows the first call
            // without any accept step.
            Write(run, new MissionSave { hasCurrent = true, current = m });

            // Choice1 takes "Hail them"; the later 6 s wait runs past the second decision's 5 s,
            // so its default is taken.
            var s = GameRun.Screens(run.Play(PaddPlay.Start + PaddPlay.TakeChairPadd + $@"key p
wait 3
screen
click {Choice1}
wait 3
screen
wait 6s
screen
quit
"));
            Assert.Contains("Respond within 100 s, or the crew will: Send a probe", s[0]);
            Assert.Contains("1.   Hail them", s[0]);
            Assert.Contains("3.   Send a probe", s[0]);
            Assert.Contains("Respond within 5 s, or the crew will: Hold back", s[1]);
            Assert.Contains("STARFLEET DATABASE", s[2]);
            // The logbook is written next to mission.json in the same Saves folder.
            string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(SavePath(run)), "logbook.json"));
            Assert.Contains("Orders given: Hail them. They answer.", log);
            Assert.Contains("No order was given in time. Standing orders followed: Hold back. Held.", log);
        }

        [Fact]
        public void TheCaptainsLogKeepsATypedEntryAndTheShipsLogItsAutomaticLines()
        {
            using var run = new GameRun();
            // The Captain's Log and Ship's Log tiles are reached only with the home list scrolled
            // down.
            string open = PaddPlay.Start + PaddPlay.TakeChairPadd + "key p\nwait 3\n" + PaddPlay.ScrollDown;
            // In the log app, 860 254 records the typed entry, 1162 254 clears the typed
            // "scratch", and 1042 254 presses the mic; on the Star Map, 900 343 picks a row and
            // 860 236 is SET COURSE.
            var s = GameRun.Screens(run.Play(open + $@"click {PaddPlay.CaptainsLog}
wait 3
type Arrived at the test range.
wait 2
click 860 254
wait 2
type scratch
wait 2
click 1162 254
wait 2
click 1042 254
wait 2
screen
click {PaddPlay.Home}
wait 2
mouse 900 500
scroll 5
wait 2
scroll 5
wait 2
click {PaddPlay.StarMap}
wait 3
click 900 343
wait 3
click 860 236
wait 1s
click {PaddPlay.Home}
wait 2
{PaddPlay.ScrollDown}click {PaddPlay.ShipsLog}
wait 3
screen
quit
"));
            Assert.Contains("Captain's log, Stardate 2259.1. | Arrived at the test range.", s[0]);   // RECORD ENTRY
            Assert.DoesNotContain("scratch", s[0]);                                                 // CLEAR
            Assert.Contains("Speech not installed (typing only)", s[0]);                            // MIC
            Assert.Contains("Course laid in for ALPHA I.", s[1]);                                  // from the Star Map's SET COURSE

            // A new Play with the log reopened shows that the recorded entry was kept from the
            // earlier Play.
            s = GameRun.Screens(run.Play(open + $"click {PaddPlay.CaptainsLog}\nwait 3\nscreen\n"));
            Assert.Contains("Arrived at the test range.", s[0]);
        }
    }
}
