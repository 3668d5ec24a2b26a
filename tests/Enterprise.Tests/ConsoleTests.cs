/*
 * These tests check the engineering and science consoles, the engineering model, scans and the
 * ship's sounds in two ways. The scripted tests pass a command script to GameRun.Play and check,
 * in order, the screens captured at each "screen" command, so each look and wait in the script
 * affects every later click. The in-process tests build the ship's components on one GameObject
 * through the Ship helper, set ShipState fields directly, and step EngineHost frames. Ship points
 * the process-wide EngineHost.DataFolder at a fresh temp folder before any component exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Enterprise.Audio;
using Enterprise.Data;
using Enterprise.Ship;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The engineering and science consoles at their seats, the engineering model, scans, and the ship's sounds.</summary>
    public class ConsoleTests
    {
        // From the player's start: face the station, walk, sit (E). Each console look is relative to the last,
        // worked out from the console's placement (ConsolePanel: radius 6.78, height 0.81, tilt 32) and the seated eye.
        const string Title = "wait 1s\nclick 960 760\nwait 10\n";
        /// <summary>
        /// The seat each test reaches depends on the turn and on how long w is held between "down
        /// w" and "up w". If either changes, the player sits elsewhere, and every Press offset that
        /// follows misses its button.
        /// </summary>
        const string SitEngineering = Title + "look -583 0\nwait 2\ndown w\nwait 2s\nup w\nwait 5\nkey e\nwait 1s\n";
        const string SitScience = Title + "look 746 0\nwait 2\ndown w\nwait 96\nup w\nwait 5\nkey e\nwait 1s\n";

        /// <summary>
        /// After the turn it waits before clicking, and after the click it waits again, so the
        /// console has frames to act on the click before the next turn. Each offset is measured
        /// from the previous button's view, not from a fixed pose.
        /// </summary>
        static string Press(int dx, int dy) { return "look " + dx + " " + dy + "\nwait 2\nclick\nwait 5\n"; }

        [Fact]
        public void EngineeringConsoleButtonsDoWhatTheySay()
        {
            using var run = new GameRun();
            string output = run.Play(SitEngineering
                + Press(-131, -55) + "screen\n"                      // the warp power bar, at its middle: 75
                + Press(334, -31) + "screen\n"                       // AUTO ENGINEER (sitting down took the board: on again)
                + Press(0, 0) + Press(19, -41) + "screen\n"           // AUTO ENGINEER off, RESET POWER
                + Press(-304, -35) + Press(-140, 10) + "screen\n"     // RANDOM FAILURES, TEST: DAMAGE A SYSTEM
                + Press(309, 109) + Press(3, -13) + Press(3, -13)     // REPAIR on each powered row
                + Press(3, -15) + Press(3, -15) + Press(4, -16) + "screen\nwait 17s\nscreen\n");
            var s = GameRun.Screens(output);
            // The script has six "screen" commands. Checking the count first makes a lost capture
            // fail here rather than as an index error further down.
            Assert.Equal(6, s.Length);
            // The line must report 75 about 1.x m away on the Station_Engineering canvas, which
            // ties the first click to this console's warp bar.
            Assert.Matches(@"\] 1\.\d m  75  \(canvas ""Station_Engineering Canvas", s[0]);
            Assert.Contains("AUTO ENGINEER OFF - MANUAL POWER CONTROL", s[0]);
            Assert.Contains("AUTO ENGINEER: ON", s[1]);
            Assert.Contains("POWER RESET TO DEFAULT SETTINGS", s[2]);
            Assert.Contains("AUTO ENGINEER: OFF", s[2]);
            // After RESET POWER, the 75 set by the first click no longer appears.
            Assert.DoesNotContain("  75  ", s[2]);
            Assert.Contains("RANDOM FAILURES: OFF", s[3]);
            Assert.Contains("TEST DAMAGE: ", s[3]);
            Assert.Contains("DAMAGED", s[3]);
            Assert.Contains("REPAIRING", s[4]);
            // After the REPAIR presses, one repair team is busy.
            Assert.Contains("REPAIR TEAMS  1 / 2 BUSY", s[4]);
            Assert.Contains("REPAIRS COMPLETE: ", s[5]);
            // After 17 s the repair has finished and both teams are free again.
            Assert.Contains("REPAIR TEAMS  0 / 2 BUSY", s[5]);
        }

        [Fact]
        public void ScienceConsoleScansAContactAndSendsItToTheHelm()
        {
            using var run = new GameRun();
            string output = run.Play(SitScience
                + Press(35, -43) + Press(47, -105) + "screen\n"       // the ALPHA I row, RANGE +
                + Press(-76, -2) + Press(165, 18) + "screen\n"        // RANGE -, SCAN
                + "wait 10s\nscreen\n" + Press(23, -19) + "screen\n"); // SEND TO HELM
            var s = GameRun.Screens(output);
            Assert.Equal(4, s.Length);
            Assert.Contains("SENSOR RANGE  100,000", s[0]);
            Assert.Contains("READY TO SCAN", s[0]);
            Assert.Contains("SENSOR RANGE  50,000", s[1]);
            Assert.Contains("SCANNING ALPHA I", s[1]);
            Assert.Contains("SCAN COMPLETE: ALPHA I", s[2]);
            Assert.Contains("CLASS M PLANET", s[2]);
            Assert.Contains("SCANNED", s[2]);
            Assert.Contains("SENT TO HELM: ALPHA I", s[3]);
            // Pointing the data folder at the run's folder makes SaveSystem read what the game
            // wrote on quitting. A scannedMask of 1 means only bit 0 is set, the same contact
            // index as navTarget 0.
            EngineHost.DataFolder = run.Data;            // the ship as saved on quitting
            var ship = SaveSystem.Load(SaveSystem.AutosaveSlot).ship;
            Assert.Equal(0, ship.navTarget);
            Assert.Equal(1, ship.scannedMask);
        }

        // ---------------------------------------------------------------- in-process: the game's own classes

        /// <summary>The ship's objects in this process on a data folder of its own, stepped a frame at a time.</summary>
        sealed class Ship : IDisposable
        {
            /// <summary>
            /// The "N" format gives 32 hex digits with no hyphens, so each Ship gets its own
            /// folder.
            /// </summary>
            readonly string data = Path.Combine(Path.GetTempPath(), "enterprise-console-" + Guid.NewGuid().ToString("N"));
            readonly GameObject go;

            public Ship(params Type[] components)
            {
                // The folder is set before the GameObject is built. Whatever the components load
                // or save from their first frame then uses this folder, not an earlier test's.
                EngineHost.DataFolder = data;
                go = new GameObject("Ship", components);
                // This runs 6 frames, so the components have updated and their Instance properties
                // are in use before the test reads them.
                Run(0.1f);
            }

            public ShipState S { get { return ShipManager.Instance.State; } }
            public EngineeringSystem Eng { get { return EngineeringSystem.Instance; } }

            /// <summary>
            /// Seconds are converted at 60 frames each and rounded. For example, 7.3 s gives 438
            /// frames and 0.4 s gives 24.
            /// </summary>
            public void Run(float seconds) { for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++) EngineHost.Frame(); }

            /// <summary>Frames until the condition holds, a minute of game time at most.</summary>
            public void RunUntil(Func<bool> done) { for (int i = 0; i < 3600 && !done(); i++) EngineHost.Frame(); }

            public void Dispose()
            {
                UnityEngine.Object.DestroyImmediate(go);
                // The object is destroyed before the folder is deleted. A failed delete is
                // ignored, so a leftover temp folder never fails a test.
                try { Directory.Delete(data, true); } catch (Exception) { }
            }
        }

        [Fact]
        public void DrawBeyondTheCoreRatingBrownsOutAndOverheatingBreachesTheCore()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(EngineeringSystem));
            var s = ship.S;
            s.autoEngineer = false;
            ship.Eng.ResetPower();
            s.GetSystem("core").integrity = 0.5f;
            ship.Run(0.1f);
            // Worked numbers: after ResetPower, 480 is allocated against a capacity of 336, so
            // Brownout is 336 / 480 = 0.7.
            Assert.Equal(480f * 0.7f, ship.Eng.Capacity, 1);
            Assert.Equal(480f, ship.Eng.Allocated, 1);
            Assert.Equal(0.7f, ship.Eng.Brownout, 2);
            Assert.Equal(0.7f * 0.8f, ship.Eng.Factor("sensors"), 2);

            // With allocation already over capacity, weapons stays at 0 after this call.
            ship.Eng.SetPower("weapons", 150f);     // no headroom left
            Assert.Equal(0f, s.GetSystem("weapons").power);

            // Warp 9 at speed 5000 with warp power 150, starting from a core temperature of 0.7.
            // After 1 s this shows the warning; after 10 s more it breaches, drops to warp 0, and
            // leaves core integrity at 0.2 and warp at 0.5.
            s.warpFactor = 9; s.speed = 5000f; s.GetSystem("warp").power = 150f;
            s.coreTemp = 0.7f;
            ship.Run(1f);
            Assert.Equal("WARP CORE TEMPERATURE HIGH", ship.Eng.Message);
            ship.Run(10f);
            Assert.Equal("WARP CORE BREACH - EMERGENCY DROP FROM WARP", ship.Eng.Message);
            Assert.Equal(0, s.warpFactor);
            Assert.Equal(0.5f, s.GetSystem("warp").integrity, 2);
            Assert.Equal(0.2f, s.GetSystem("core").integrity, 2);
        }

        [Fact]
        public void FailuresComeOnlyUnderWayAndNameTheSystemHit()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(EngineeringSystem));
            var s = ship.S;
            s.autoEngineer = false;
            // The failure interval is one second, yet 5 s at speed 0 leaves every system whole.
            // Failures start only once the ship moves.
            ship.Eng.failureIntervalSeconds = 1f;
            ship.Run(5f);
            Assert.All(s.systems, x => Assert.Equal(1f, x.integrity));

            s.speed = 100f;
            // If no system is ever hit within the minute, hit is null and the NotNull check below
            // fails.
            ship.RunUntil(() => s.systems.Exists(x => x.integrity < 1f));
            var hit = s.systems.Find(x => x.integrity < 1f);
            Assert.NotNull(hit);
            Assert.EndsWith(" IN " + hit.displayName.ToUpper(), ship.Eng.Message);
        }

        [Fact]
        public void AWreckedSystemDrawsNothingUntilRepairedPastAQuarterAndTwoTeamsAreAllThereAre()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(EngineeringSystem));
            var s = ship.S;
            s.autoEngineer = false;
            ship.Eng.ResetPower();
            var weapons = s.GetSystem("weapons");
            weapons.integrity = 0.05f;
            s.GetSystem("shields").integrity = 0.5f;
            s.GetSystem("sensors").integrity = 0.5f;
            ship.Run(0.1f);
            Assert.Equal("WEAPONS OFFLINE", ship.Eng.Message);
            Assert.Equal(0f, ship.Eng.Factor("weapons"));
            // Weapons at 0.05 integrity are offline. Their draw is left out of the total, so
            // Allocated is 440 here against 480 in the test above.
            Assert.Equal(440f, ship.Eng.Allocated, 1);

            ship.Eng.ToggleRepair("weapons");
            ship.Eng.ToggleRepair("shields");
            ship.Eng.ToggleRepair("sensors");
            // The third request is refused because two teams are already repairing weapons and
            // shields.
            Assert.Equal("ALL REPAIR TEAMS ARE BUSY", ship.Eng.Message);
            ship.Run(7.4f);                            // 0.05 + 7.4 s at 0.025 a second: 0.235
            Assert.False(weapons.online);
            ship.Run(1f);
            // One more second brings weapons to 0.235 + 0.025 = 0.26, past the quarter, so the
            // system comes back online.
            Assert.True(weapons.online);
            Assert.Equal("WEAPONS BACK ONLINE", ship.Eng.Message);
        }

        [Fact]
        public void TheAutoEngineerFitsTheDrawToTheCoreRepairsTheWorstFirstAndDropsAHotCoreFromWarp()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(EngineeringSystem));
            var s = ship.S;
            s.GetSystem("core").integrity = 0.5f;
            s.GetSystem("weapons").integrity = 0.3f;
            s.GetSystem("shields").integrity = 0.6f;
            ship.Run(5f);
            // Allocation may exceed Capacity by up to 0.5 to allow for float rounding.
            Assert.InRange(ship.Eng.Allocated, 0f, ship.Eng.Capacity + 0.5f);
            Assert.Equal(1f, ship.Eng.Brownout);
            Assert.Equal(100f, s.GetSystem("lifesupport").power);
            Assert.True(s.GetSystem("weapons").repairing && s.GetSystem("core").repairing);
            Assert.False(s.GetSystem("shields").repairing);

            // With a core temperature of 0.99 under warp, the auto engineer must drop to warp 0
            // within 1.1 s.
            s.warpFactor = 5; s.coreTemp = 0.99f;
            ship.Run(1.1f);
            Assert.Equal(0, s.warpFactor);
            Assert.Equal("ENGINEERING: EMERGENCY DROP FROM WARP - CORE TEMPERATURE", ship.Eng.Message);
        }

        [Fact]
        public void AScanRunsAtSensorPowerToItsReportAndRefusesWhatItCannotDo()
        {
            // SpaceBodies.All is a shared static list. It is copied here and restored in finally,
            // so later tests see the real bodies even if this one fails.
            var bodies = new List<SpaceBody>(SpaceBodies.All);
            SpaceBodies.All.Clear();
            SpaceBodies.All.Add(new SpaceBody { name = "ALPHA I", basePos = new Vector3(0f, 0f, 9000f), radius = 1500f });
            SpaceBodies.All.Add(new SpaceBody { name = "ALPHA II", basePos = new Vector3(0f, 0f, 90000f), radius = 3200f });
            try
            {
                using var ship = new Ship(typeof(ShipManager), typeof(EngineeringSystem), typeof(SensorSystem));
                var sens = SensorSystem.Instance;
                ship.S.autoEngineer = false;
                ship.Eng.ResetPower();                   // sensors at 80: a 6 s scan takes 7.5 s
                // Contact 1, ALPHA II at z 90000, is out of scan range from the ship's starting
                // position.
                sens.Select(1);
                sens.StartScan();
                Assert.Equal("CONTACT OUT OF SCAN RANGE", sens.Message);
                sens.Select(0);
                sens.StartScan();
                Assert.Equal("SCANNING ALPHA I", sens.Message);
                // At 7.3 s (438 frames) the scan is still short of 7.5 s. Running 0.4 s more (462
                // frames in all) passes 450.
                ship.Run(7.3f);
                Assert.False(sens.IsScanned(0));
                ship.Run(0.4f);
                Assert.True(sens.IsScanned(0));
                Assert.Equal("SCAN COMPLETE: ALPHA I", sens.Message);
                Assert.Equal("CLASS M PLANET", SensorSystem.ReportFor(SpaceBodies.Get(0)).classification);
                sens.StartScan();
                Assert.Equal("ALREADY SCANNED: ALPHA I", sens.Message);

                // At z 60000, ALPHA II is 30000 away and in range. Setting warp while the scan
                // runs makes the scan fail on the next frames.
                ship.S.posZ = 60000f;                    // ALPHA II in range; a jump to warp fails the scan
                sens.Select(1);
                sens.StartScan();
                ship.S.warpFactor = 1;
                ship.Run(0.1f);
                Assert.Equal("SCAN FAILED: SENSORS DEGRADED AT WARP", sens.Message);
                Assert.False(sens.IsScanned(1));
            }
            finally
            {
                SpaceBodies.All.Clear();
                SpaceBodies.All.AddRange(bodies);
            }
        }

        [Fact]
        public void ShipSoundsAreMadeAndPlayOnTheirEvents()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(ShipController), typeof(EngineeringSystem),
                                      typeof(SensorSystem), typeof(HelmAudio));
            // It finds a child source by name. If none matches, Array.Find gives null and the next
            // line throws.
            AudioSource Source(string name) { return Array.Find(HelmAudio.Instance.GetComponentsInChildren<AudioSource>(), a => a.name == name); }
            AudioSource hum = Source("EngineHum"), whine = Source("WarpWhine"), sfx = Source("Effects");
            Assert.True(hum.isPlaying && hum.loop && hum.clip.name == "hum" && hum.clip.length == 4f);
            Assert.True(whine.isPlaying && whine.loop && whine.clip.name == "whine");
            // It reads the first 4410 samples of the hum clip. At least one above 0.1 in size
            // shows the clip holds sound, not silence.
            var samples = new float[4410];
            hum.clip.GetData(samples, 0);
            Assert.Contains(samples, x => Math.Abs(x) > 0.1f);
            float idle = hum.volume;
            Assert.Equal(0f, whine.volume);

            ShipController.Instance.SetImpulse(1f);
            ship.Run(10f);
            Assert.True(hum.volume > idle && hum.pitch > 1.2f);

            ShipController.Instance.SetWarp(3);          // engage: 1.8 s, over the alert's 0.24 s cue
            ship.Run(1.5f);
            Assert.True(sfx.isPlaying);
            ship.Run(0.5f);
            Assert.False(sfx.isPlaying);
            ship.Run(10f);
            Assert.True(whine.volume > 0f);

            ShipController.Instance.SetWarp(0);          // drop: 1.2 s
            ship.Run(1f);
            Assert.True(sfx.isPlaying);
            ship.Run(0.4f);
            Assert.False(sfx.isPlaying);

            // Click starts the effect at once with no frame stepped, and 0.2 s is well past its
            // 0.09 s length.
            HelmAudio.Instance.Click();                  // a panel blip: 0.09 s
            Assert.True(sfx.isPlaying);
            ship.Run(0.2f);
            Assert.False(sfx.isPlaying);
        }
    }
}
