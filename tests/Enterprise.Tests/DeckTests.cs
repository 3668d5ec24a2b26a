using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Enterprise.Crew;
using Enterprise.Deck;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The decks as a player walks them: the turbolift, the crew deck and quarters, sickbay, the hallway and
    /// mess hall with its replicators, and what is said about food.</summary>
    public class DeckTests
    {
        const string Start = "wait 1s\nclick 960 760\nwait 10\n";
        // From the player's start: turn round, walk into the bridge lift, face its panel.
        const string IntoBridgeLift = "look 1800 0\nwait 2\ndown w\nwait 2.8s\nup w\nwait 30\nlook 900 0\nwait 2\n";
        // In a lift that was just arrived at (crew deck or hallway): face the panel on the left.
        const string FaceArrivalPanel = "look -900 0\nwait 2\n";
        const string Ride = "wait 3\nscreen\nkey e\nwait 2s\nscreen\n";

        static string Walk(string seconds) { return "down w\nwait " + seconds + "s\nup w\nwait 5\n"; }

        static Vector3 Eye(string screen)
        {
            var m = Regex.Match(screen, @"Camera\.main ""Main Camera"" at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            Assert.True(m.Success, screen);
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        [Fact]
        public void TheLiftsTakeThePlayerFromDeckToDeck()
        {
            using var run = new GameRun();
            string output = run.Play(Start + IntoBridgeLift + "look 40 -180\n" + Ride
                                     + FaceArrivalPanel + "look 300 -180\n" + Ride
                                     + FaceArrivalPanel + "look -20 -180\n" + Ride);
            Assert.Contains("[Deck] Bridge turbolift: doorway cut into the wall", output);
            var s = GameRun.Screens(output);
            Assert.Contains("Press E - turbolift to the Crew Deck", s[0]);
            Assert.Equal(250f, Eye(s[1]).x, 0.5f);                   // the crew deck's aft lift
            Assert.Contains("Press E - turbolift to the Mess Hall & Sickbay", s[2]);
            Assert.Equal(-42.9f, Eye(s[3]).z, 0.5f);                 // the hallway's lift, past sickbay
            Assert.Equal(-250f, Eye(s[3]).x, 0.5f);
            Assert.Contains("Press E - turbolift to the Bridge", s[4]);
            Assert.Equal(0f, Eye(s[5]).x, 0.5f);                     // back in the bridge lift
            Assert.True(Eye(s[5]).z < -9f, s[5]);
        }

        [Fact]
        public void ACabinDoorAnswersItsPanelAndTheLockIsKept()
        {
            using var run = new GameRun();
            // Down the corridor to the captain's door, then ENTER, LOCK and CALL on the panel beside it.
            string output = run.Play(Start + "screen\n" + IntoBridgeLift + "look 40 -180\nwait 3\nkey e\nwait 2s\n" + Walk("9.28")
                                     + "look 900 0\nwait 3\nscreen\nlook 272 -92\nwait 3\nscreen\nkey e\nwait 5\nscreen\n"
                                     + "look 0 -25\nwait 3\nkey e\nwait 5\nscreen\nlook 0 46\nwait 3\nkey e\nwait 5\nscreen\n"
                                     + "look -272 71\nwait 2\n" + Walk("2") + "wait 4s\nscreen\n");
            var s = GameRun.Screens(output);
            Assert.Contains("[QUARTERS] You are assigned to Captain's Quarters.", s[0]);
            Assert.Contains("CAPTAIN'S QRTRS", s[1]);                 // the nameplate and who lives there
            Assert.Contains("Capt. Crewman", s[1]);
            Assert.Contains("Press E - open the door (if you may enter)", s[2]);
            Assert.Contains("Door open", s[3]);
            Assert.Contains("Press E - unlock the door (locked)", s[4]);
            Assert.Contains("Press E - ring the doorbell (door is locked)", s[5]);
            Assert.Contains("Door locked", s[5]);                     // what the bell answers
            Assert.Contains("\"C1\"", File.ReadAllText(Path.Combine(run.Data, "persistent", "Saves", "quarters.json")));
            Assert.True(Eye(s[6]).x > 253f, s[6]);                    // the door slid open for its occupant
            Assert.Contains("[Deck] 60 fps average", output);         // DeckPerf came with the deck
            Assert.Matches(@"\[Deck\] Quarters restored: \d+ occupants, 1 locked doors\.", run.Play("wait 10\n"));
        }

        [Fact]
        public void EOnACabinPanelWithAChairInReachUsesThePanelAndLeavesThePlayerStanding()
        {
            using var run = new GameRun();
            // Into the captain's quarters, through the bedroom into the office, aimed at the STATUS REPORT button
            // with the desk chair in reach.
            var s = GameRun.Screens(run.Play(Start + IntoBridgeLift + "look 40 -180\nwait 3\nkey e\nwait 2s\n" + Walk("9.28")
                                             + "look 900 0\nwait 3\nlook 272 -92\nwait 3\nkey e\nwait 5\nlook -272 92\nwait 2\n" + Walk("2")
                                             + "wait 4s\nscreen\nlook 900 0\nwait 3\n" + Walk("1.71") + "look -900 0\nwait 3\n" + Walk("0.8")
                                             + "look 1358 -126\nwait 3\nscreen\nkey e\nwait 1s\nscreen\n"));
            Assert.DoesNotContain("Press E to sit", s[1]);                 // the panel has the key, not the chair
            Assert.Contains("Press E - send a status report to the ship channel", s[1]);
            Assert.Contains("Status report sent to the ship channel", s[2]);
            Assert.Equal(1.78f, Eye(s[2]).y, 0.1f);                   // still on their feet
        }

        [Fact]
        public void InjuredCrewAreInSickbayAndThePrivacyGlassSwitches()
        {
            using var run = new GameRun();
            // Ctrl+F5 five times: a major event hurts some of the crew on duty.
            string output = run.Play(Start + "down leftCtrl\n" + string.Concat(System.Linq.Enumerable.Repeat("key f5\nwait 2\n", 5))
                                     + "up leftCtrl\nwait 1s\n" + IntoBridgeLift + "look 200 -180\nwait 3\nkey e\nwait 2s\n"
                                     + Walk("18.12")
                                     // Left, along the ward; into the doctor's office, left again to the privacy switch.
                                     + "look -900 0\nwait 2\nscreen\n" + Walk("3.68") + "look -900 0\nwait 2\n" + Walk("0.48")
                                     + "look -13 -290\nwait 3\nscreen\nkey e\nwait 3\nscreen\n");
            var s = GameRun.Screens(output);
            // The first patient has biobed 1, in sight along the ward.
            Assert.True(LabelsOnBeds(s[0]) > 0, s[0]);
            Assert.Contains("Press E - office privacy glass on", s[1]);
            Assert.Contains("Press E - office privacy glass off", s[2]);
        }

        // The name labels in a screen's world text that hang where a patient lying on a biobed wears one: on the chest,
        // 1.08 m over the middle of the bed's pad. Each label is put back in the world from where it is drawn, how far
        // away it is and the player's camera (75 degrees high, on a 1920x1080 screen).
        static int LabelsOnBeds(string screen)
        {
            float F(Match m, int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            var cam = Regex.Match(screen, @"at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) looking \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            Assert.True(cam.Success, screen);
            Vector3 eye = new Vector3(F(cam, 1), F(cam, 2), F(cam, 3)), look = new Vector3(F(cam, 4), F(cam, 5), F(cam, 6)).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, look).normalized, up = Vector3.Cross(look, right);
            float perPixel = Mathf.Tan(37.5f * Mathf.Deg2Rad) / 540f;
            int n = 0;
            foreach (Match m in Regex.Matches(screen, @"\((\d+),(\d+)\) ([\d.]+) m  [^\n]+\(TextMesh ""Label"""))
            {
                var at = eye + (look + right * ((F(m, 1) - 960f) * perPixel) + up * ((F(m, 2) - 540f) * perPixel)).normalized * F(m, 3);
                for (int bed = 0; bed < 8; bed++)
                    if (Vector3.Distance(at, Sickbay.Origin + new Vector3(SickbayBuilder.BedX(bed), 0.75f + 1.08f, SickbayBuilder.BedZ(bed))) < 0.15f) n++;
            }
            return n;
        }

        [Fact]
        public void AReplicatorMakesACoffeeThatIsDrunkAndRecycled()
        {
            using var run = new GameRun();
            string output = run.Play(Start + IntoBridgeLift + "look 200 -180\nwait 3\nkey e\nwait 2s\n"
                                     // Up the hallway, left through the first mess door, left, and face the wall.
                                     + Walk("12.08") + "look -900 0\nwait 2\n" + Walk("1.28") + "look -900 0\nwait 2\n"
                                     + Walk("0.58") + "look -900 0\nwait 5\n"
                                     + "look -56 -115\nwait 3\nkey e\nwait 5\n"                         // HOT DRINKS
                                     + "look -126 -42\nwait 3\nscreen\nkey e\nwait 10\nscreen\nwait 2s\nscreen\n"  // COFFEE
                                     + "look 695 -113\nwait 3\nscreen\nkey e\nwait 30\nrclick\nwait 30\n"  // take it off the pad
                                     + "click\nwait 40\nclick\nwait 40\nclick\nwait 40\nclick\nwait 40\nclick\nwait 5\nscreen\n"
                                     + "look -695 113\nwait 3\nlook -70 -124\nwait 3\nscreen\nkey e\nwait 5\nscreen\n");   // RECYCLE
            var s = GameRun.Screens(output);
            Assert.Contains("Press E - replicate Coffee", s[0]);
            Assert.Contains("MAKING...", s[1]);
            Assert.Contains("READY", s[2]);
            Assert.Contains("Press E to take Coffee", s[3]);
            Assert.Contains("takes a sip of the coffee", s[4]);      // FoodFx tells of it
            Assert.Contains("Empty. Recycle the dish at a replicator", s[4]);
            Assert.Contains("Press E - recycle what you hold", s[5]);
            Assert.Contains("Recycled", s[6]);
            Assert.DoesNotContain("Press G", s[6]);                    // the hands are empty again
        }

        [Fact]
        public void TheFoodChordsLayOutFoodAndFeedTheMess()
        {
            using var run = new GameRun();
            string output = run.Play(Start + "down leftCtrl\nkey f12\nwait 3\nscreen\nup leftCtrl\nwait 30\nlook 110 -440\nwait 3\nscreen\nlook -110 440\nwait 3\n"
                                     + "rclick\nwait 30\nclick\nwait 30\nscreen\n"
                                     // Off-duty crew come down for a meal: within a minute and a half one has sat down to eat.
                                     + "wait 90s\ndown leftCtrl\ndown leftShift\nkey f12\nwait 3\nscreen\nup leftShift\nup leftCtrl\n");
            Assert.Matches(@"\[Mess\] Cook lines: [1-9]\d* in [1-9]\d* groups\.", output);
            var s = GameRun.Screens(output);
            Assert.Contains("Sample items: 6 made, 4 on the table", s[0]);
            Assert.Contains("Your hands are full", s[1]);              // coffee and water in hand, the rest laid out
            Assert.Matches(@"Crewman takes a sip of the \w+", s[2]);   // coffee or water, raised in the right hand
            Assert.Contains(" is served gagh", s[3]);
        }

        // ------------------------------------------------------------------ in-process

        [Fact]
        public void APatientGivenAFreedBedWalksToItBeforeLyingDown()
        {
            EngineHost.DataFolder = Path.Combine(Path.GetTempPath(), "enterprise-patient-" + System.Guid.NewGuid().ToString("N"));
            var seat = new GameObject("Biobed").transform;
            seat.SetPositionAndRotation(new Vector3(-254.7f, 0.75f, 3f), Quaternion.Euler(0f, 270f, 0f));
            Sickbay.Beds.Add(new BiobedInfo { index = 0, seat = seat });
            var f = PatientFigure.Create(new CrewMember { id = "p1", name = "Ada", rank = "Lt." }, null);
            try
            {
                var wait = new Vector3(-250.3f, 0f, 4f);
                f.Wait(wait, true);
                EngineHost.Frame();
                f.LieOn(0, false);
                EngineHost.Frame();
                Assert.True(Vector3.Distance(f.transform.position, wait) < 0.1f, "jumped to " + f.transform.position);
                for (int i = 0; i < 600; i++) EngineHost.Frame();
                var lying = seat.position + seat.forward * 0.92f + Vector3.up * 0.13f;
                Assert.True(Vector3.Distance(f.transform.position, lying) < 0.01f, "at " + f.transform.position);
            }
            finally
            {
                Sickbay.Beds.Clear();
                Object.Destroy(f.gameObject);
                Object.Destroy(seat.gameObject);
                EngineHost.Frame();
            }
        }
    }
}
