using Enterprise.Carry;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Carrying as a player does it: taking, raising, putting down and dropping.</summary>
    public class CarryTests
    {
        // From the player's start: up to the spare PADD on its table by the bridge wall, looking down at it.
        const string AtSparePadd = "wait 1s\nclick 960 760\nwait 10\nlook -470 0\nwait 2\ndown w\nwait 1.1s\nup w\nwait 20\nlook 0 -380\nwait 3\n";

        [Fact]
        public void APaddIsTakenRaisedPutDownOnTheTableAndDropped()
        {
            using var run = new GameRun();
            string output = run.Play(AtSparePadd + "screen\nkey e\nwait 30\nscreen\n"
                                     + "rclick\nwait 30\nclick 930 384\nwait 30\nscreen\nrclick\nwait 30\n"   // raised: the PADD, its SICKBAY app
                                     + "key g\nwait 60\nscreen\n"                                             // down on the table
                                     + "key e\nwait 30\nlook 2270 380\nwait 3\nkey g\nwait 3s\n"              // taken again, dropped on the floor
                                     + "look 115 -584\nwait 3\nscreen\n");
            var s = GameRun.Screens(output);
            Assert.Contains("Press E to take PADD", s[0]);
            Assert.Contains("Press G to put it down here", s[1]);
            Assert.Contains("BIOBEDS", s[2]);                          // the PADD opened on raising
            Assert.Contains("of 8 in use", s[2]);
            Assert.Contains("Press E to take PADD", s[3]);             // resting on the table where it was put
            Assert.Contains("Press E to take PADD", s[4]);             // fallen and resting on the floor
        }

        [Fact]
        public void AReplicatedCoffeesColliderIsTheSizeOfTheCupNotOfItsSteam()
        {
            var coffee = Replicables.Make(Replicables.Find("coffee"));
            try
            {
                var size = ((BoxCollider)coffee.PickupCollider).size;
                Assert.InRange(Mathf.Max(size.x, Mathf.Max(size.y, size.z)), 0.05f, 0.25f);
            }
            finally { Object.Destroy(coffee.gameObject); EngineHost.Frame(); }
        }
    }
}
