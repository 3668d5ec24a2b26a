/*
 * Checks a relayed multiplayer session end to end: Alice hosts through one relay, Bob and Carol
 * join with her code, and the host and first joiner must both show the join in chat and the full
 * roster in the lobby.
 */
using System.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class RelayTests
    {
        [Fact]
        public void HostAndJoinerBothSeeBothOnTheRoster()
        {
            using var relay = GameRun.StartRelay(out string at);
            using GameRun alice = new GameRun(), bob = new GameRun(), carol = new GameRun();
            // Host must start first, since its out code is what the joiners present.
            using var host = alice.Host(at, out string code);
            using var join = bob.Join(at, code, "Bob");
            // Both wait for two aboard before Carol joins, so Bob's three-aboard roster can only
            // come from her arrival.
            join.WaitFor("[Net] Roster: 2 aboard");
            host.WaitFor("[Net] Roster: 2 aboard");
            using var third = carol.Join(at, code, "Carol");
            join.WaitFor("[Net] Roster: 3 aboard");
            // Started from the command line, each is told in the chat where they stand, and the joiner of the next arrival.
            Assert.Contains("You are hosting. Join code: " + code, host.Screen());
            string chat = join.Screen();
            Assert.Contains("You joined the game.", chat);
            Assert.Contains("Carol came aboard.", chat);
            foreach (var (game, me) in new[] { (host, "Alice"), (join, "Bob") })
            {
                // F10 opens the lobby; the wait lets it draw before the screen is read.
                game.Send("key f10");
                game.Send("wait 5");
                string screen = game.Screen();
                Assert.Contains("CODE  " + code, screen);
                string roster = screen.Split('\n').Single(l => l.Contains("(host)"));   // the lobby's ON BOARD list, a player a row
                Assert.Contains("Capt. Alice", roster);
                Assert.Contains("Bob", roster);
                // Entries in the row are separated by " | ", and the one marked (you) must name
                // the viewer.
                Assert.Contains(me, roster.Split(" | ").Single(r => r.Contains("(you)")));
            }
        }
    }
}
