using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Where things are, as the Player reaches them: the PADD's tiles and buttons on the
    /// 1920x1080 screen, and the walks from the player's start at (0,0,-3) facing +Z.</summary>
    static class PaddPlay
    {
        public const string Start = "wait 1s\nclick 960 760\nwait 10\n";
        // Aim at the PADD on the captain's chair and take it.
        public const string TakeChairPadd = "look 147 -230\nwait 5\nkey e\nwait 5\n";
        // With the chair's PADD in hand: walk to the helm and sit.
        public const string SitAtHelm = "look -147 230\nwait 2\nlook -255 0\nwait 2\ndown w\nwait 1s\nup w\nwait 5\nkey e\nwait 1s\n";
        // Home tiles with the list at the top, and the last four with it scrolled to the bottom.
        public const string Orders = "900 818", Status = "900 694", Docking = "900 632", StarMap = "900 570";
        public const string ScrollDown = "mouse 900 500\nscroll -5\nwait 2\nscroll -5\nwait 2\n";
        public const string Guides = "900 324", Snake = "900 262", CaptainsLog = "900 200", ShipsLog = "900 138";
        // The side buttons, and the wide button along the bottom of the Orders and Docking apps.
        public const string Home = "693 393", Back = "693 333", Down = "693 213";
        public const string Accept = "860 147", Later = "1100 147", BottomButton = "980 147";

        /// <summary>The centre of the first text on the screen that reads exactly the label.</summary>
        public static string Centre(string screen, string label)
        {
            var m = Regex.Match(screen, @"\[(\d+),(\d+) (\d+)x(\d+)\] " + Regex.Escape(label) + @"(\r?\n|  \()");
            Assert.True(m.Success, label + " is not on the screen:\n" + screen);
            int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value);
            return (x + int.Parse(m.Groups[3].Value) / 2) + " " + (y + int.Parse(m.Groups[4].Value) / 2);
        }
    }

    public class PaddTests
    {
        [Fact]
        public void TheChairsPaddOpensWhenRaisedAndWithPAndItsShellWorks()
        {
            using var run = new GameRun();
            var s = GameRun.Screens(run.Play(PaddPlay.Start + "key p\nwait 3\nscreen\n" + PaddPlay.TakeChairPadd + $@"rclick
wait 3
screen
click {PaddPlay.Orders}
wait 3
screen
click {PaddPlay.Home}
wait 3
mouse 900 500
scroll -3
wait 2
click {PaddPlay.Down}
wait 3
screen
rclick
wait 3
screen
key p
wait 3
screen
key p
wait 3
key t
wait 2
type hello
wait 2
screen
key escape
wait 20s
screen
key p
wait 3
screen
mouse 900 500
scroll 5
wait 2
scroll 5
wait 2
click {PaddPlay.Orders}
wait 3
click {PaddPlay.Later}
wait 3
screen
click {PaddPlay.BottomButton}
wait 3
screen
key escape
wait 3
screen
"));
            Assert.DoesNotContain("STARFLEET DATABASE", s[0]);            // P with empty hands does nothing
            Assert.Contains("STARFLEET DATABASE", s[1]);                  // raised: the home list
            Assert.Contains("Stardate 2259.1", s[1]);
            Assert.Contains("OBJECTIVE", s[2]);                           // a tile opens its app
            Assert.Contains("SHIP'S LOG", s[3]);                          // HOME, then the wheel and ▼ scroll
            Assert.DoesNotContain("SHIP'S LOG", s[1]);
            Assert.DoesNotContain("STARFLEET DATABASE", s[4]);            // lowered: closed
            Assert.Contains("STARFLEET DATABASE", s[5]);                  // P opens it
            Assert.Contains("ORDER >  hello", s[6]);                      // P closed it; T types an order
            Assert.DoesNotContain("STARFLEET DATABASE", s[6]);
            Assert.Contains("Incoming orders: ", s[7]);                   // the HUD notice while closed
            Assert.Contains("[P]", s[7]);
            Assert.Contains("STARFLEET DATABASE", s[8]);
            Assert.DoesNotContain("Incoming orders: ", s[8]);
            Assert.Contains("REQUEST ORDERS", s[9]);                      // LATER puts the offer off
            Assert.DoesNotContain("NEW ORDERS: ", s[9]);
            Assert.Contains("NEW ORDERS: ", s[10]);                       // REQUEST ORDERS brings one
            Assert.DoesNotContain("STARFLEET DATABASE", s[11]);           // Esc closes
        }

        [Fact]
        public void EachAppDoesWhatItsButtonsSay()
        {
            using var run = new GameRun();
            EngineHost.DataFolder = run.Data;
            PlayerPrefs.SetInt("padd_snake_best", 7);
            PlayerPrefs.Save();
            // The Science PADD lies beside the science console, to the right of the start.
            string science = "look 900 0\nwait 2\ndown w\nwait 2s\nup w\nwait 30\nlook -183 -487\nwait 3\nkey e\nwait 5\nrclick\nwait 5\n";
            var s = GameRun.Screens(run.Play(PaddPlay.Start + science + $@"screen
key h
wait 3
screen
click {PaddPlay.Status}
wait 5
screen
key h
wait 3
click {PaddPlay.StarMap}
wait 5
screen
"));
            Assert.Contains("LIBRARY COMPUTER", s[0]);                   // the Science PADD's start app
            Assert.Contains("ALPHA I MOON, in orbit of ALPHA I", s[0]);
            Assert.Contains("HULL", s[2]);
            Assert.Contains("On duty:", s[2]);                            // the crew block
            string sickbay = PaddPlay.Centre(s[1], "SICKBAY"), starbase = "900 308";   // the list's second row
            Assert.Contains("[755,292 452x33] STARBASE 1", s[3]);

            // Star Map: pick the starbase, lay in a course and engage; dock there; undock.
            s = GameRun.Screens(run.Play(PaddPlay.Start + science + $@"key h
wait 3
click {PaddPlay.StarMap}
wait 5
click {starbase}
wait 3
screen
click 860 236
wait 3
click {PaddPlay.Back}
wait 3
screen
click {starbase}
wait 3
click 1100 236
wait 100s
key h
wait 3
click {PaddPlay.Docking}
wait 5
screen
click {PaddPlay.BottomButton}
wait 5
screen
click {PaddPlay.BottomButton}
wait 5
screen
key h
wait 3
click {sickbay}
wait 5
screen
key h
wait 3
{PaddPlay.ScrollDown}click {PaddPlay.Guides}
wait 3
click 900 818
wait 3
screen
click {PaddPlay.Back}
wait 3
screen
key h
wait 3
{PaddPlay.ScrollDown}click {PaddPlay.Snake}
wait 3
screen
key d
wait 3s
screen
"));
            Assert.Contains("SET COURSE", s[0]);
            Assert.Contains("COURSE + ENGAGE", s[0]);
            Assert.Contains("STARBASE 1   9549  unscanned  TARGET", s[1]);   // SET COURSE, then BACK to the list
            Assert.Contains("In docking range. Ready to dock.", s[2]);         // COURSE + ENGAGE flew it there
            Assert.Contains("Docked at STARBASE 1", s[3]);                     // DOCK
            Assert.Contains("UNDOCK", s[3]);
            Assert.Contains("Ready to dock.", s[4]);                           // UNDOCK
            Assert.Contains("BIOBEDS   0 of 8 in use", s[5]);
            Assert.Contains("HELM GUIDE", s[6]);
            Assert.Contains("PADD and keys", s[7]);                            // BACK: the list again
            Assert.Contains("Best 7", s[8]);                                   // the best score is kept
            Assert.Contains("Arrow keys or WASD to start.", s[8]);
            Assert.Contains("Game over.", s[9]);                               // D ran it into the wall
        }

        [Fact]
        public void VReportsThatSpeechIsNotInstalled()
        {
            using var run = new GameRun();
            var s = GameRun.Screens(run.Play(PaddPlay.Start + "key v\nwait 5\nscreen\n"));
            Assert.Contains("Speech not installed (typing only)", s[0]);
        }
    }
}
