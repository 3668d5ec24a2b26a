/*
 * Tests the ship in two ways. The upper tests start the built Player as a separate process, drive
 * it with key, mouse and wait scripts, and read its screen dumps, its log output and the files
 * under the run's data folder, such as saves and the logbook. The lower tests build the ship's
 * components in this process inside a Ship fixture, which points EngineHost at a fresh data
 * folder, registers SpaceBody targets in the shared SpaceBodies.All list and advances EngineHost a
 * frame at a time. That list and the components' Instance properties are static, so the fixture
 * clears the list at both ends and destroys the scene objects it leaves behind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Enterprise.Data;
using Enterprise.Missions;
using Enterprise.Ship;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The ship's state and saves, walking and seats, the helm, the viewscreen, docking and the debug keys.</summary>
    public class ShipTests
    {
        /// <summary>
        /// From a fresh run, waits, clicks START GAME at its title centre 960 760 (the same point
        /// TitleScreenTests uses) and lets play settle.
        /// </summary>
        const string Start = "wait 1s\nclick 960 760\nwait 10\n";
        // From the player's start: face the helm, walk up to its seat.
        const string WalkToHelm = "look -255 0\nwait 2\ndown w\nwait 1s\nup w\nwait 5\n";
        /// <summary>
        /// Leaves the player seated at the helm, ready for the Press clicks on its panel.
        /// </summary>
        const string SitAtHelm = Start + WalkToHelm + "key e\nwait 1s\n";

        /// <summary>
        /// Turns the view by the given offset so the crosshair rests on a panel button, clicks,
        /// then waits for the press to take effect.
        /// </summary>
        static string Press(int dx, int dy) { return "look " + dx + " " + dy + "\nwait 2\nclick\nwait 5\n"; }

        /// <summary>A Player run with --fast that takes its commands as they are sent, so files can be read while it runs.</summary>
        static GameRun.Live Fast(GameRun run) { return new GameRun.Live(GameRun.Dotnet(GameRun.Built("Player"), "--fast", "--data", run.Data)); }

        /// <summary>
        /// Live takes one command per Send, so the script is split into lines; the empty piece
        /// after the final newline is skipped.
        /// </summary>
        static void Send(GameRun.Live game, string script) { foreach (var l in script.Split('\n')) if (l.Length > 0) game.Send(l); }

        /// <summary>
        /// Pulls the main camera's world position out of a screen dump. Invariant culture parses
        /// the '.' decimals, and the screen text is the failure message, so a missing match shows
        /// what was on screen.
        /// </summary>
        static Vector3 Eye(string screen)
        {
            var m = Regex.Match(screen, @"Camera\.main ""Main Camera"" at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            Assert.True(m.Success, screen);
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        /// <summary>
        /// The logbook is JSON under persistent/Saves in the run's data folder; the tests search
        /// its raw text for entries.
        /// </summary>
        static string LogBookText(GameRun run) { return File.ReadAllText(Path.Combine(run.Data, "persistent", "Saves", "logbook.json")); }

        [Fact]
        public void TheShipIsAutosavedEveryMinuteArchivedByNewSaveLoadedAndContinued()
        {
            using var run = new GameRun();
            // Points this process's SaveSystem at the run's folder, so the test reads the same
            // saves the Player writes.
            EngineHost.DataFolder = run.Data;
            // Ctrl+H is the debug key that takes hull off: one press leaves 0.9, as the autosave
            // check below shows.
            const string CtrlH = "down leftCtrl\nkey h\nwait 2\nup leftCtrl\n";
            using (var game = Fast(run))
            {
                // About 49 s of play after the first Ctrl+H is short of a minute, so no autosave
                // may exist yet.
                Send(game, Start + CtrlH + "wait 48s\n");
                game.Screen();
                Assert.Contains("[ShipManager] New ship created.", game.Output.ToString());
                Assert.False(SaveSystem.Exists(SaveSystem.AutosaveSlot));
                // Twelve more seconds carry the run past the minute mark, so the autosave then
                // holds the 0.9 hull.
                game.Send("wait 12s");
                game.Screen();
                Assert.Equal(0.9f, SaveSystem.Load(SaveSystem.AutosaveSlot).ship.hull, 3);   // by the minute, not at quit

                // NEW SAVE, twice: the ship as it is now is kept, not the minute-old autosave
                Send(game, CtrlH + "key escape\nwait 2\nclick 960 686\nwait 2\nclick 960 686\nwait 20\n");
                // The second Ctrl+H took the hull to 0.8 before NEW SAVE. The fresh ship starts at
                // 100 %, and a dated save_ slot keeps the 0.8 ship.
                Assert.Contains("Hull: 100 %", game.Screen());
                var archived = SaveSystem.ListSlots().Find(x => x.slot.StartsWith("save_"));
                Assert.Equal(0.8f, SaveSystem.Load(archived.slot).ship.hull, 3);

                Thread.Sleep(1100);   // archives are named to the second
                // Escape, then LOAD SAVE at 960 612 opens the list, with a CURRENT SHIP row and
                // the archived SAVE row.
                Send(game, "key escape\nwait 2\nclick 960 612\nwait 2\n");
                var list = game.Screen();
                Assert.Contains("CURRENT SHIP", list);
                Assert.Contains("SAVE   ", list);
                // The click at 960 702 picks the archived row; the log line asserted next names
                // the slot that was loaded.
                Send(game, "click 960 702\nwait 20\n");
                var loaded = game.Screen();
                Assert.Contains("[ShipManager] Loaded save " + archived.slot + ".", game.Output.ToString());
                Assert.Contains("Hull: 80 %", loaded);
                // With no title canvas left, loading went straight into play.
                Assert.DoesNotContain("TitleCanvas", loaded);
            }

            // A second Player on the same data folder. START GAME continues from the autosave,
            // which now holds the loaded 80 % ship rather than the 0.9 ship from the minute mark.
            var output = run.Play(Start + "screen\n");
            Assert.Contains("[ShipManager] Continued from autosave.", output);
            Assert.Contains("Hull: 80 %", GameRun.Screens(output)[0]);
        }

        [Fact]
        public void WalkingRunningJumpingCrouchingSittingAndTheStatusScreen()
        {
            using var run = new GameRun();
            // One script, nine screens in order: at the helm prompt, seated, stood up, after
            // backing off with S, after the same hold with Shift, after a jump, while crouched,
            // then after each of two Tab presses.
            var s = GameRun.Screens(run.Play(Start + WalkToHelm + "screen\nkey e\nwait 1s\nscreen\nkey e\nwait 1s\nscreen\n"
                + "down s\nwait 30\nup s\nwait 2\nscreen\ndown leftShift\ndown s\nwait 30\nup s\nup leftShift\nwait 2\nscreen\n"
                + "key space\nwait 8\nscreen\nwait 1s\ndown leftCtrl\nwait 30\nscreen\nup leftCtrl\nwait 30\n"
                + "key tab\nwait 2\nscreen\nkey tab\nwait 2\nscreen\n"));
            Assert.Equal(9, s.Length);
            Assert.Contains("Press E to sit - Helm", s[0]);
            Assert.Contains("E: stand", s[1]);
            Assert.Contains("DrawTexture [953,539 14x2]", s[1]);   // the crosshair
            // Seated, the eye drops below 1.3.
            Assert.True(Eye(s[1]).y < 1.3f);
            Assert.Contains("Press E to sit - Helm", s[2]);
            // Standing up returns the eye to its height before sitting, to two decimal places.
            Assert.Equal(Eye(s[0]).y, Eye(s[2]).y, 2);
            // Walking and running are held for the same time, so ran / walked is the speed ratio;
            // for example 1.2 walked and 2.2 ran gives 1.83, inside 1.6 to 2.
            float walked = Vector3.Distance(Eye(s[2]), Eye(s[3])), ran = Vector3.Distance(Eye(s[3]), Eye(s[4]));
            Assert.InRange(walked, 1.1f, 1.4f);
            Assert.InRange(ran / walked, 1.6f, 2f);
            Assert.True(Eye(s[5]).y > Eye(s[4]).y + 0.3f);          // jumped
            Assert.True(Eye(s[6]).y < Eye(s[4]).y - 0.5f);          // crouched
            Assert.DoesNotContain("SHIP STATUS", s[7]);
            Assert.Contains("SHIP STATUS", s[8]);
        }

        [Fact]
        public void TheHelmFliesTheShipOnAutopilotToItsTarget()
        {
            using var run = new GameRun();
            // FULL IMPULSE, ALPHA I, SET COURSE, AUTOPILOT
            var output = run.Play(SitAtHelm + Press(-246, -122) + Press(421, -1) + Press(15, -141) + Press(79, 13)
                + "screen\nwait 60s\nscreen\n");
            var s = GameRun.Screens(output);
            Assert.Equal(2, s.Length);
            Assert.Contains("AUTOPILOT ENGAGED: ALPHA I", s[0]);
            Assert.Contains("AUTOPILOT ON", s[0]);
            Assert.Contains("RGBA(1.00, 0.50, 0.10, 1.00)", s[0]);   // the crosshair lit on a button
            Assert.Contains("MANUAL CONTROL", s[1]);
            Assert.Contains("SPEED  0 U/S", s[1]);
            Assert.Matches(@"ALPHA I   DIST 3,(1[789]\d|200)  ", s[1]);   // at its standoff: 3 radii + 200 from the centre
            // The arrival is also written to the logbook with a Helm: prefix.
            Assert.Contains("Helm: ARRIVED AT ALPHA I", LogBookText(run));
        }

        [Fact]
        public void TheTestDockDocksAndWarpUndocks()
        {
            // Ctrl+F3 docks the ship at the test starbase; ENGAGE WARP at the helm must then
            // undock it, which the order of logbook entries checks.
            using var run = new GameRun();
            // Ctrl+F3, then ENGAGE WARP at the helm
            run.Play(Start + "down leftCtrl\nkey f3\nwait 2\nup leftCtrl\nwait 1s\n" + WalkToHelm + "key e\nwait 1s\n"
                + Press(38, -222) + "wait 1s\n");
            var log = LogBookText(run);
            // Both entries must be present with docking first; the whole log is the failure
            // message.
            int docked = log.IndexOf("Docked at Test Starbase."), undocked = log.IndexOf("Undocked from the starbase.");
            Assert.True(docked >= 0 && undocked > docked, log);
            Assert.Contains("Engaging warp 3.", log);
        }

        [Fact]
        public void CtrlHDamagesTheHullAndCtrlShiftNStartsANewShip()
        {
            using var run = new GameRun();
            // Two Ctrl+H presses take 10 points each off the hull (100 to 80); Ctrl+Shift+N then
            // replaces the ship with a new one at 100 %.
            var output = run.Play(Start + "down leftCtrl\nkey h\nwait 2\nkey h\nwait 2\nup leftCtrl\nwait 20\nscreen\n"
                + "down leftCtrl\ndown leftShift\nkey n\nwait 2\nup leftShift\nup leftCtrl\nwait 20\nscreen\n");
            var s = GameRun.Screens(output);
            Assert.Contains("Hull: 80 %", s[0]);
            Assert.Contains("[ShipManager] New game started.", output);
            Assert.Contains("Hull: 100 %", s[1]);
        }

        // ---------------------------------------------------------------- in-process: the game's own classes

        /// <summary>The ship's objects in this process on a data folder of its own, stepped a frame at a time.</summary>
        sealed class Ship : IDisposable
        {
            /// <summary>
            /// A new folder per fixture, so saves from one in-process test never reach another.
            /// </summary>
            readonly string data = Path.Combine(Path.GetTempPath(), "enterprise-ship-" + Guid.NewGuid().ToString("N"));
            readonly GameObject ship;

            /// <summary>
            /// The data folder is set and old bodies are cleared before the GameObject is built,
            /// because the components are added in that constructor and may read both from their
            /// first moment.
            /// </summary>
            public Ship(params Type[] components)
            {
                EngineHost.DataFolder = data;
                SpaceBodies.All.Clear();
                ship = new GameObject("Ship", components);
            }

            /// <summary>
            /// Reads the components' static Instance properties, so the fixture relies on only one
            /// ship being alive at a time.
            /// </summary>
            public ShipState S { get { return ShipManager.Instance.State; } }
            public ShipController Helm { get { return ShipController.Instance; } }
            /// <summary>
            /// The state keeps the position as three floats; this packs them for distance checks.
            /// </summary>
            public Vector3 Pos { get { return new Vector3(S.posX, S.posY, S.posZ); } }

            /// <summary>
            /// Adds the body to the shared list. Its index there is what SetTarget, SetCourse and
            /// StartScan take, so the first body added is 0.
            /// </summary>
            public static SpaceBody Body(string name, Vector3 pos, float radius)
            {
                var b = new SpaceBody { name = name, basePos = pos, radius = radius };
                SpaceBodies.All.Add(b);
                return b;
            }

            /// <summary>
            /// Sixty frames per second of game time, rounded: 0.1 s is 6 frames and 1/60 s is one.
            /// </summary>
            public void Run(float seconds) { for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++) EngineHost.Frame(); }

            /// <summary>Steps until the condition holds, for at most the given seconds.</summary>
            public void RunUntil(Func<bool> done, float seconds)
            {
                // The condition is checked before each frame, so a ship that is already done steps
                // no frames. The loop stops at seconds * 60 frames, and the assert then reports
                // the timeout.
                for (int i = 0; i < seconds * 60f && !done(); i++) EngineHost.Frame();
                Assert.True(done(), "not done after " + seconds + " s");
            }

            public void Dispose()
            {
                // SpaceRoot and Viewscreen sit at scene level, outside the ship object, so they
                // are found by name and destroyed; otherwise a later test's GameObject.Find would
                // return the old ones.
                foreach (var name in new[] { "SpaceRoot", "Viewscreen" })
                {
                    var o = GameObject.Find(name);
                    if (o != null) UnityEngine.Object.DestroyImmediate(o);
                }
                UnityEngine.Object.DestroyImmediate(ship);
                SpaceBodies.All.Clear();
                // Cleanup failures are ignored, so a file still in use does not fail a test that
                // passed.
                try { Directory.Delete(data, true); } catch (Exception) { }
            }
        }

        [Fact]
        public void TheAutopilotBrakesFromWarpToTheStandoffAndArrives()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(ShipController));
            // About 60,083 units from the origin, where the fixture's ship sits.
            var target = Ship.Body("ALPHA I", new Vector3(3000f, 1000f, 60000f), 1500f);
            // Index 0 is ALPHA I, the only body in the list.
            ship.Helm.SetTarget(0);
            ship.Helm.SetWarp(5);
            ship.Helm.ToggleAutopilot();
            // The autopilot switching itself off is the stop condition; 120 s is the limit.
            ship.RunUntil(() => !ship.S.autopilot, 120f);
            Assert.Equal("ARRIVED AT ALPHA I", ship.Helm.Alert);
            // The final distance minus the body's standoff must lie between 1 unit short and 30
            // units past it.
            Assert.InRange(Vector3.Distance(ship.Pos, target.basePos) - target.StandoffDistance, -1f, 30f);
            Assert.True(ship.S.speed < 20f);
            Assert.Equal(0, ship.S.warpFactor);
            Assert.Equal(0f, ship.S.impulse);
        }

        [Fact]
        public void ShipLinkReadsAHealthyGridAsNoBrownoutAndKeepsARepeatedCourseAndScan()
        {
            // With engineering and sensors present, ShipLink reports no brownout once six frames
            // have run.
            using var ship = new Ship(typeof(ShipManager), typeof(ShipController), typeof(EngineeringSystem), typeof(SensorSystem));
            Ship.Body("ALPHA I", new Vector3(0f, 0f, 20000f), 1500f);
            ship.Run(0.1f);
            Assert.Equal(0f, ShipLink.Brownout);
            // Each call is made twice: a repeated request for the same target still returns true
            // and leaves the target at index 0.
            Assert.True(ShipLink.SetCourse(0, false) && ShipLink.SetCourse(0, false));
            Assert.Equal(0, ship.S.navTarget);
            Assert.True(ShipLink.StartScan(0) && ShipLink.StartScan(0));
            Assert.Equal(0, ship.S.sciTarget);
        }

        [Fact]
        public void ProximityDropsTheShipFromWarpAndTheCollisionGuardStopsItAtTheSurface()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(ShipController));
            // Straight along +z from the origin, which is ahead at yaw 0 (the viewscreen test aims
            // with atan2(x, z)).
            var rock = Ship.Body("ROCK", new Vector3(0f, 0f, 30000f), 1000f);
            ship.Helm.SetWarp(9);
            // Warp 9 heads for the rock until proximity drops it out of warp, within 30 s.
            ship.RunUntil(() => ship.S.warpFactor == 0, 30f);
            Assert.Equal("DROPPED FROM WARP - PROXIMITY: ROCK", ship.Helm.Alert);
            Assert.True(ship.Helm.AlertDanger);
            // Leaving warp sets half impulse, which keeps the ship moving toward the rock.
            Assert.Equal(0.5f, ship.S.impulse);
            ship.RunUntil(() => ship.S.speed <= 50f, 10f);
            Assert.True(Vector3.Distance(ship.Pos, rock.basePos) > rock.radius * 1.2f);   // braked from warp clear of the body
            ship.RunUntil(() => ship.S.speed == 0f, 60f);   // and half impulse runs it into the guard
            Assert.Equal("COLLISION AVOIDED - ALL STOP: ROCK", ship.Helm.Alert);
            // The guard holds it at least 1.05 radii out, here 1050 units from the centre.
            Assert.True(Vector3.Distance(ship.Pos, rock.basePos) >= rock.radius * 1.05f);
        }

        [Fact]
        public void WarpIsCappedByWhatTheDriveDeliversAndALostDriveDropsToImpulse()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(ShipController), typeof(EngineeringSystem));
            ship.Run(0.1f);
            // Auto engineer and random failures are turned off so the integrity values set below
            // stay as set.
            ship.S.autoEngineer = false;
            EngineeringSystem.Instance.randomFailures = false;
            ship.S.GetSystem("warp").integrity = 0.5f;      // half the drive: warp 4 at most
            ship.Helm.SetWarp(9);
            Assert.Equal(4, ship.S.warpFactor);
            ship.Run(1f);                                   // under way at warp 4
            ship.S.GetSystem("warp").integrity = 0.05f;     // offline
            ship.Run(0.1f);
            // A lost drive leaves warp 0 and quarter impulse.
            Assert.Equal(0, ship.S.warpFactor);
            Assert.Equal(0.25f, ship.S.impulse);
            Assert.Equal("WARP DRIVE OFFLINE - DROPPED TO IMPULSE", ship.Helm.Alert);
        }

        [Fact]
        public void DockingNeedsTheStarbaseInRangeAndDistanceUndocks()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(ShipController), typeof(StarbaseDock));
            Ship.Body("ALPHA I", new Vector3(0f, 0f, -50000f), 1500f);
            Ship.Body("STARBASE 1", new Vector3(0f, 0f, 2000f), 350f);   // standoff 1250: docks within 1625, undocks past 3125
            var dock = StarbaseDock.Instance;
            // From the origin the starbase is 2000 away, beyond the 1625 docking range.
            ship.Run(0.5f);
            Assert.False(dock.InRange);
            Assert.False(dock.Dock());
            // 1500 from the starbase is inside 1625, so Dock succeeds.
            ship.S.posZ = 500f;
            ship.Run(0.5f);
            Assert.True(dock.Dock());
            Assert.Equal("STARBASE 1", dock.StarbaseName);
            // 3200 from the starbase is past 3125, so the ship undocks with no call.
            ship.S.posZ = -1200f;
            ship.Run(0.5f);
            Assert.False(dock.Docked);
        }

        [Fact]
        public void TheViewscreenShowsEachBodyAheadWhenTheShipTurnsToItAndWarpWidensTheView()
        {
            // Made before the ship, so a Viewscreen object is already in the scene when SpaceView
            // starts.
            GameObject.CreatePrimitive(PrimitiveType.Quad).name = "Viewscreen";
            using var ship = new Ship(typeof(ShipManager), typeof(SpaceView), typeof(WarpEffect));
            ship.Run(0.1f);
            var cam = SpaceView.Instance.Cam;
            var root = GameObject.Find("SpaceRoot").transform;
            // The fixture cleared the list, so these five bodies, in this order, come from
            // building the ship.
            Assert.Equal(new[] { "ALPHA I", "ALPHA I MOON", "ALPHA II", "ALPHA (STAR)", "STARBASE 1" },
                         SpaceBodies.All.ConvertAll(b => b.name).ToArray());
            foreach (var body in SpaceBodies.All)
            {
                // Aims the ship at each body: yaw from atan2(x, z), pitch from the vertical part,
                // negated; a body straight overhead gives pitch -90.
                Vector3 to = body.PositionAt(SpaceBodies.Now) - ship.Pos;
                ship.S.yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                ship.S.pitch = -Mathf.Asin(to.y / to.magnitude) * Mathf.Rad2Deg;
                ship.Run(1f / 60f);
                Vector3 v = cam.WorldToViewportPoint(root.Find(body.name).position);
                // One frame later the body must sit within 0.02 of the viewport centre and in
                // front of the camera.
                Assert.True(Mathf.Abs(v.x - 0.5f) < 0.02f && Mathf.Abs(v.y - 0.5f) < 0.02f && v.z > 0f, body.name + " at " + v);
                if (body.isStar)   // ALPHA II, a hundred degrees round, is out of the picture
                    Assert.True(cam.WorldToViewportPoint(root.Find("ALPHA II").position).x < 0f);
            }

            // A second at warp 4 and speed 2400 widens the field of view from 24 to 40; stopping
            // brings it back to 24.
            ship.S.warpFactor = 4;
            ship.S.speed = 2400f;
            ship.Run(1f);
            Assert.Equal(24f + 16f, cam.fieldOfView, 1);
            ship.S.warpFactor = 0;
            ship.S.speed = 0f;
            ship.Run(1f);
            Assert.Equal(24f, cam.fieldOfView, 1);
        }

        [Fact]
        public void WithoutAHelmPanelTheKeyboardFliesTheShip()
        {
            using var ship = new Ship(typeof(ShipManager), typeof(ShipController));
            // Each tap runs two frames, so the key's press and release fall in separate frames.
            void Tap(Key k) { InputFeed.Tap(k); ship.Run(2f / 60f); }
            // Each tap of = adds 0.25 impulse, reaching 0.5; Minus then takes one step back to
            // 0.25.
            Tap(Key.Equals);
            Tap(Key.Equals);
            Assert.Equal(0.5f, ship.S.impulse);
            Tap(Key.Minus);
            Assert.Equal(0.25f, ship.S.impulse);
            // Holding the right arrow for one second sets targetYaw to 45.
            InputFeed.Down(Key.RightArrow);
            ship.Run(1f);
            InputFeed.Up(Key.RightArrow);
            ship.Run(1f / 60f);
            Assert.Equal(45f, ship.S.targetYaw, 0);
            // V switches warp 3 on, and a second V switches it off.
            Tap(Key.V);
            Assert.Equal(3, ship.S.warpFactor);
            Tap(Key.V);
            Assert.Equal(0, ship.S.warpFactor);
            // Z is all stop: impulse goes to 0 and the ALL STOP alert shows.
            Tap(Key.Z);
            Assert.Equal(0f, ship.S.impulse);
            Assert.Equal("ALL STOP", ship.Helm.Alert);
        }
    }
}
