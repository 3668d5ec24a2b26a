using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Co-op crew, quarters and personnel through the relay stand-in: a host and a client, each a Player of its own.</summary>
    public class CoopCrewTests
    {
        // From the start spot: to the spare PADD's table, take it and open its crew app (C).
        const string TableCrewApp = "look -470 0\nwait 2\ndown w\nwait 70\nup w\nwait 10\nlook 0 -400\nwait 3\nkey e\nwait 10\nkey p\nwait 20\nkey c\nwait 10";
        // From the start spot: into the bridge lift, to the crew deck, down the corridor to the first door panel on the right, aiming at its LOCK.
        const string ToCabinLock = "look 1800 0\nwait 2\ndown w\nwait 2s\nup w\nwait 1s\ndown w\nwait 2s\nup w\nwait 10\nlook 1370 -140\nwait 3\nkey e\nwait 2s\n"
            + "look 0 -100\nwait 3\ndown w\nwait 2s\nup w\nwait 10\ndown w\nwait 40\nup w\nwait 10\nlook 500 0\nwait 3";
        // From the start spot: to the helm's chair and sit; and to the chair's PADD, raised.
        const string SitAtHelm = "look -255 0\nwait 2\ndown w\nwait 60\nup w\nwait 5\nkey e\nwait 1s";
        const string ChairPadd = "look 147 -230\nwait 5\nkey e\nwait 5\nrclick\nwait 5";

        [Fact]
        public void TheHostsCrewReachesAClientWhoseOrdersAndCrewEditsRunOnTheHost()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            Remember(alice, "{\"name\":\"Bob\",\"role\":9,\"rank\":6,\"clr\":5,\"grants\":[]}");   // a first officer
            using var host = alice.Host(at, out string code);
            using var join = bob.Join(at, code, "Bob");
            join.WaitFor("[Net] Got the host's crew (36)");

            // A typed order goes to the host, whose crew line comes back.
            join.Send("key t\nwait 5\ntype helm, report\nwait 5\nkey enter");
            host.WaitFor("[Net] Order from Cdr. Bob: helm, report");
            join.WaitFor("[Net] Crew line from the host: Cdr. Bob: helm, report");

            // PROTECT in the crew app runs on the host, and the host's crew comes back protected.
            join.Send(TableCrewApp);
            join.Send("click " + Centre(ScreenWith(join, "PROTECT"), "PROTECT"));
            host.WaitFor("[Net] Cdr. Bob: Crew.SetProtected ");
            ScreenWith(join, "PROTECTED (click to remove)");
        }

        [Fact]
        public void AClientsDoorPanelActionRunsOnTheHostAndTheStateComesBack()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            // A lieutenant commander of officer clearance: Large Cabin 1 is his, and its door only opens to him by that.
            Remember(alice, "{\"name\":\"Bob\",\"role\":3,\"rank\":5,\"clr\":4,\"grants\":[]}");
            using var host = alice.Host(at, out string code);
            using var join = bob.Join(at, code, "Bob");
            join.WaitFor("[Net] Roster: 2 aboard");
            join.Send(ToCabinLock);
            ScreenWith(join, "Press E - lock the door (unlocked)");
            join.Send("key e");
            ScreenWith(join, "Press E - unlock the door (locked)");
            Assert.Contains("\"L1\"", File.ReadAllText(Path.Combine(alice.Data, "persistent", "Saves", "quarters.json")));
        }

        [Fact]
        public void AClientRefusedAtAStationAsksAndTheCaptainAnswersInPersonnelWhichIsRemembered()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun();
            using var host = alice.Host(at, out string code);
            using (var join = bob.Join(at, code, "Bob"))
            {
                join.WaitFor("[Net] Roster: 2 aboard");
                join.Send(SitAtHelm);
                ScreenWith(join, "Access denied: needs Officer clearance");
                host.WaitFor("[Access] Request: Guest Bob asks for Helm (1 open)");

                // The captain opens Personnel (14-N) and approves.
                host.Send(ChairPadd);
                host.Send("click " + Centre(ScreenWith(host, "PERSONNEL"), "PERSONNEL"));
                host.Send("click " + Centre(ScreenWith(host, "Guest Bob asks for Helm"), "APPROVE"));
                // A test player (Ctrl+F11) asks through the test tools, and is denied.
                host.Send("down leftCtrl\nkey f11\nup leftCtrl");
                host.Send("click " + Centre(ScreenWith(host, "ASK FOR HELM"), "ASK FOR HELM"));
                host.Send("click " + Centre(ScreenWith(host, "Guest Test1 asks for Helm"), "DENY"));
                // Bob's page: clearance 4.
                string list = ScreenWith(host, "No open requests.");
                Assert.Contains("Guest Bob | Guest   Guest (1)   +1 access", list);
                host.Send("click " + Centre(list, "Guest Bob | Guest   Guest (1)   +1 access") + "\nwait 5\nmouse 975 500\nscroll -10\nwait 5");
                host.Send("click " + Centre(ScreenWith(host, "4 | Officer"), "4 | Officer") + "\nwait 5\nscroll 10");
                ScreenWith(host, "Guest, Guest, Officer (4)");
            }
            string saved = File.ReadAllText(Path.Combine(alice.Data, "persistent", "Saves", "profiles.json"));
            Assert.Matches("\"clr\": 4,\\s*\"grants\": \\[\\s*\"Helm\"\\s*\\]", saved);
            Assert.DoesNotContain("Test1", saved);
            using var back = bob.Join(at, code, "Bob");
            host.WaitFor("[Net] Restored profile: Guest Bob, Guest, clearance 4");
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>The host's Saves/profiles.json with one remembered player.</summary>
        static void Remember(GameRun host, string profile)
        {
            Directory.CreateDirectory(Path.Combine(host.Data, "persistent", "Saves"));
            File.WriteAllText(Path.Combine(host.Data, "persistent", "Saves", "profiles.json"), "{\"list\":[" + profile + "]}");
        }

        /// <summary>Takes screens until one contains the text, for 30 s at most; returns it.</summary>
        static string ScreenWith(GameRun.Live game, string text)
        {
            string s = "";
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(200))
                if ((s = game.Screen()).Contains(text)) return s;
            throw new TimeoutException("no screen with \"" + text + "\"; the last:\n" + s);
        }

        /// <summary>The centre of the first overlay text that reads exactly the label.</summary>
        static string Centre(string screen, string label)
        {
            var m = Regex.Match(screen, @"\[(\d+),(\d+) (\d+)x(\d+)\] " + Regex.Escape(label) + @"(\r?\n|  \()");
            Assert.True(m.Success, label + " is not on the screen:\n" + screen);
            return (int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value) / 2) + " " + (int.Parse(m.Groups[2].Value) + int.Parse(m.Groups[4].Value) / 2);
        }
    }
}
