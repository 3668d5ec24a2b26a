using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Enterprise.Carry;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Co-op through the relay stand-in: a host and players who join, each a Player of its own.</summary>
    public class CoopTests
    {
        // From the start spot: to the spare PADD's table (looking down at the PADD), and to just behind someone standing there.
        const string ToTable = "look -470 0\nwait 2\ndown w\nwait 70\nup w\nwait 10\nlook 0 -400\nwait 3";
        const string BehindTable = "look -470 0\nwait 2\ndown w\nwait 45\nup w\nwait 10\nlook 0 -240\nwait 3";
        // From the start spot to the helm's chair, and from the table to it; then seated, at FULL IMPULSE.
        const string ToHelm = "look -255 0\nwait 2\ndown w\nwait 60\nup w\nwait 5";
        const string TableToHelm = "look 1230 400\nwait 2\ndown w\nwait 20\nup w\nwait 5\nlook -1015 0\nwait 5";
        const string FullImpulse = "key e\nwait 1s\nlook -246 -122\nwait 2\nclick";
        // The lobby (F10) and its LEAVE THE GAME button.
        const string LeaveTheGame = "key f10\nwait 5\nclick 710 494";

        [Fact]
        public void TheHostKicksAClientOfAnotherBuildAndTheClientChecksForUpdates()
        {
            using var relay = GameRun.StartRelay(out string at);
            string build2 = Path.Combine(Path.GetTempPath(), "enterprise-build2-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The host runs build 2: a copy of the Player with its own BuildInfo.
                string from = Path.GetDirectoryName(GameRun.Built("Player"));
                foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(build2, Path.GetRelativePath(from, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(f, to);
                }
                File.WriteAllText(Path.Combine(build2, "Resources", "BuildInfo.json"), "{\"build\":2,\"version\":\"0.2.0\"}");
                using GameRun alice = new GameRun(), bob = new GameRun().WithUpdateServer(1, 2);
                using var host = new GameRun.Live(GameRun.Dotnet(Path.Combine(build2, "Player.dll"), "--data", alice.Data, "-nethost", "-netname", "Alice", "-netrelay", at));
                string code = host.WaitFor("[Net] Hosting room ").Split(' ')[3];

                // Build 1 finds itself up to date, then joins from the lobby (code box, JOIN).
                using var join = bob.Start("-notitle", "-netname", "Bob", "-netrelay", at);
                join.WaitFor("[Update] Server has build 1, this is build 1 -> UpToDate");
                join.Send($"key f10\nwait 5\nclick 630 398\nwait 2\ntype {code}\nwait 2\nclick 855 398");
                join.WaitFor("[Net] Joined room " + code);
                join.WaitFor("[Update] Server has build 2, this is build 1 -> Newer");
                string screen = ScreenWith(join, "UPDATE REQUIRED");
                Assert.Contains("Your game version does not match the host's.", screen);
            }
            finally { try { Directory.Delete(build2, true); } catch (Exception) { } }
        }

        [Fact]
        public void AClientsCommandsRunOnTheHostWithinItsRightsAndTheHostsShipReachesIt()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            // The host remembers Bob as a helmsman of clearance 2 with a grant for the helm.
            Directory.CreateDirectory(Path.Combine(alice.Data, "persistent", "Saves"));
            File.WriteAllText(Path.Combine(alice.Data, "persistent", "Saves", "profiles.json"),
                "{\"list\":[{\"name\":\"Bob\",\"role\":3,\"rank\":4,\"clr\":2,\"grants\":[\"Helm\"]}]}");
            using var host = alice.Host(at, out string code);
            host.Send("down leftCtrl\nkey f3\nup leftCtrl");   // docked (the test starbase) before Bob comes
            using var join = bob.Join(at, code, "Bob");
            join.WaitFor("[Net] Roster: 2 aboard");

            // Bob takes the spare PADD: its DOCKING app has the host's dock.
            join.Send(ToTable + "\nkey e\nwait 10\nkey p\nwait 20\nclick 930 632");
            ScreenWith(join, "Docked at Test Starbase.");

            // Orders need clearance 3: the ORDERS app asks the host, which refuses.
            join.Send("click 693 393\nwait 10\nclick 930 818\nwait 10\nclick 868 147");
            host.WaitFor("[Net] Refused Mission.");
            ScreenWith(join, "The host refused that: you have no access (Mission.");

            // The helm is granted: FULL IMPULSE runs on the host, and the host's ship moves on the client's screen.
            join.Send("key escape\nwait 10\n" + TableToHelm + "\n" + FullImpulse);
            host.WaitFor("[Net] Lt. Bob: Ship.SetImpulse 1");
            ScreenWith(join, "Speed ", s => !s.Contains("Speed 0.0 "));
        }

        [Fact]
        public void EachSeesTheOtherWalkAndSitAndChatGoesNearbyAsABubbleOrToTheShip()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            using var host = alice.Host(at, out string code);
            host.Send(ToHelm + "\nkey e");
            ScreenWith(host, "E: stand");
            using var join = bob.Join(at, code, "Bob");
            join.WaitFor("[Net] Showing Alice");

            // Bob walks to the helm: Alice is in its chair.
            join.Send(ToHelm);
            string screen = ScreenWith(join, "Seat taken - Capt. Alice");
            Assert.Contains("Capt. Alice  (TextMesh \"Name\")", screen);

            // Enter, a line, Tab to SHIP, Enter.
            join.Send("key enter\nwait 2\ntype Hello ship\nwait 2\nkey tab\nwait 2");
            ScreenWith(join, "[SHIP]  Hello ship");
            join.Send("key enter");
            host.WaitFor("[Net] Chat from 1 [SHIP]: Hello ship");
            Assert.Contains("[SHIP] Guest Bob: Hello ship", ScreenWith(host, "Hello ship"));

            // A NEARBY line from the chair shows over Alice's head.
            host.Send("key enter\nwait 2\ntype Hi Bob\nwait 2\nkey enter");
            join.WaitFor("[Net] Chat from 0: Hi Bob");
            ScreenWith(join, "Hi Bob  (TextMesh \"Text\")");
        }

        [Fact]
        public void ItemsAreTakenPlacedAndHandedOverBothWaysAndAJoinerGetsTheirState()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            using var host = alice.Host(at, out string code);
            host.Send(ToTable);
            ScreenWith(host, "Press E to take PADD");
            host.Send("key e");
            ScreenWith(host, "Press G to put it down here");

            // Bob joins while Alice holds the PADD, and stands behind her aiming at its spot on the table.
            using var join = bob.Join(at, code, "Bob");
            join.WaitFor("[Net] Showing Alice");
            join.Send(BehindTable);
            Assert.DoesNotContain("Press E to take PADD", ScreenWith(join, "at (-1.40, 1.78, -1.69)"));

            // Alice puts it down; Bob takes it.
            host.Send("key g");
            ScreenWith(join, "Press E to take PADD");
            join.Send("key e");
            ScreenWith(host, "Camera.main", s => !s.Contains("Press E to take PADD"));

            // Bob hands it to Alice, and Alice hands it back.
            join.Send("look 0 -60\nwait 3");
            ScreenWith(join, "Press E to hand PADD to Alice");
            join.Send("key e");
            Assert.Contains("Guest Bob handed you", ScreenWith(host, "[HAND]"));
            ScreenWith(join, "[HAND] You handed Capt. Alice");
            host.Send("look 1800 100\nwait 3");
            ScreenWith(host, "Press E to hand PADD to Bob");
            host.Send("key e");
            ScreenWith(join, "Capt. Alice handed you");
            ScreenWith(host, "[HAND] You handed Guest Bob");
        }

        [Fact]
        public void TheHostRelaysAClientsLineOnceToEachOtherClientWithATestPlayerAboard()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun(), carol = new GameRun();
            using var host = alice.Host(at, out string code);
            using var b = bob.Join(at, code, "Bob");
            b.WaitFor("[Net] Roster: 2 aboard");   // Bob is peer 1
            using var c = carol.Join(at, code, "Carol");
            c.WaitFor("[Net] Roster: 3 aboard");
            host.Send("down leftCtrl\nkey f11\nup leftCtrl");   // a test player, peer -1
            c.WaitFor("[Net] Roster: 4 aboard");
            b.WaitFor("[Net] Roster: 4 aboard");
            b.Send("key enter\nwait 2\ntype one\nwait 2\nkey enter\nwait 5\nkey enter\nwait 2\ntype two\nwait 2\nkey enter");
            c.WaitFor("[Net] Chat from 1: two");
            Assert.Single(Regex.Matches(c.Output.ToString(), @"\[Net\] Chat from 1: one"));
        }

        [Fact]
        public void AJoinerWhoLeavesIsToldSoAndTheHostSeesThemGo()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            using var host = alice.Host(at, out string code);
            using var join = bob.Join(at, code, "Bob");
            host.WaitFor("[Net] Roster: 2 aboard");
            join.Send(LeaveTheGame);
            ScreenWith(join, "You left the game.");
            ScreenWith(host, "Bob left the ship.");
        }

        [Fact]
        public void WhenTheHostLeavesAJoinerIsToldSo()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            using var host = alice.Host(at, out string code);
            using var join = bob.Join(at, code, "Bob");
            join.WaitFor("[Net] Roster: 2 aboard");
            host.Send(LeaveTheGame);
            join.Send("key f10");
            ScreenWith(join, "The host left the game.");
        }

        [Fact]
        public void BitingAHeldDishIsAnnounced()
        {
            EngineHost.DataFolder = Path.Combine(Path.GetTempPath(), "enterprise-bite-" + Guid.NewGuid().ToString("N"));
            CarryItem eaten = null;
            var was = CarryNet.Eaten;
            CarryNet.Eaten = it => eaten = it;
            try
            {
                var apple = ReplicaItem.Create(Replicables.Find("apple"));
                apple.OnHeld(HandSlot.Right);
                Assert.True(apple.Bite());
                Assert.Same(apple, eaten);
                UnityEngine.Object.Destroy(apple.gameObject);
            }
            finally { CarryNet.Eaten = was; }
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Takes screens until one contains the text (and passes the check), for 30 s at most; returns it.</summary>
        static string ScreenWith(GameRun.Live game, string text, Func<string, bool> check = null)
        {
            string s = "";
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(200))
            {
                s = game.Screen();
                if (s.Contains(text) && (check == null || check(s))) return s;
            }
            throw new TimeoutException("no screen with \"" + text + "\"; the last:\n" + s);
        }
    }
}
