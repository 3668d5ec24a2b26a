using System.IO;
using Xunit;

namespace Enterprise.Tests
{
    public class LanguageModelTests
    {
        // OrderParser knows "warp", not "factor". Addressed to the computer the order is carried out at once, with no
        // crew member's skill roll or concern in between; addressed to the helm it is answered by the officer there.
        const string Order = "bring us up to factor three";
        static string Script(string to) => "wait 2s\nkey t\nwait 5\ntype " + to + ", " + Order + "\nkey enter\nwait 2s\nscreen\n";

        [Fact]
        public void AnOrderTheParserMissesGoesToTheModelWithAKeyAndIsNotUnderstoodWithout()
        {
            int port = GameRun.FreePort();
            using var model = new GameRun.Live(GameRun.Dotnet(GameRun.Built("LanguageModel"), "--port", port.ToString()));
            model.WaitFor("listening on");
            using (var run = new GameRun { RealTime = true })
            {
                File.WriteAllText(Path.Combine(Config(run, port), "gemini_key.txt"), "test-key\n");
                string output = run.Play(Script("Computer"), "-notitle");
                Assert.Contains("[Gemini] Key found", output);
                Assert.Contains("Computer: Interpreting that order... | Computer: Acknowledged. Warp 3, engaging.", GameRun.Screens(output)[0]);
            }
            using (var run = new GameRun { RealTime = true })
            {
                Config(run, port);
                string output = run.Play(Script("Helm"), "-notitle");
                Assert.Contains("[Gemini] An order was not understood. Add a Gemini key", output);
                Assert.Contains("(Helm): Captain, I didn't understand that order.", GameRun.Screens(output)[0]);
            }
        }

        // The game's Config folder with the model's address in it (Config/gemini_url.txt), so no run asks off this machine.
        static string Config(GameRun run, int port)
        {
            string config = Path.Combine(run.Data, "persistent", "Config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "gemini_url.txt"), "http://127.0.0.1:" + port + "/v1beta/models/\n");
            return config;
        }
    }
}
