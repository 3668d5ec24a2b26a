using System.IO;
using System.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class LanguageModelTests
    {
        const string Order = "Helm, bring us up to factor three";   // OrderParser knows "warp", not "factor"
        const string Script = "wait 2s\nkey t\nwait 5\ntype " + Order + "\nkey enter\nwait 2s\nscreen\nwait 2s\nscreen\n";

        [Fact]
        public void AnOrderTheParserMissesGoesToTheModelWithAKeyAndIsNotUnderstoodWithout()
        {
            int port = GameRun.FreePort();
            using var model = new GameRun.Live(GameRun.Dotnet(GameRun.Built("LanguageModel"), "--port", port.ToString()));
            model.WaitFor("listening on");
            using (var run = new GameRun { RealTime = true })
            {
                string config = Path.Combine(run.Data, "persistent", "Config");
                Directory.CreateDirectory(config);
                File.WriteAllText(Path.Combine(config, "gemini_key.txt"), "test-key\n");
                File.WriteAllText(Path.Combine(config, "gemini_url.txt"), "http://127.0.0.1:" + port + "/v1beta/models/\n");
                string output = run.Play(Script, "-notitle");
                Assert.Contains("[Gemini] Key found", output);
                Assert.Contains("\"intent\":\"warp\",\"number\":3,", model.WaitFor(Order));
                var s = GameRun.Screens(output);
                Assert.Contains("Computer: Interpreting that order...", s[0]);
                Assert.Contains(s, x => x.Contains("(Helm): ") && x.Contains("Warp 3, engaging."));
            }
            using (var run = new GameRun { RealTime = true })
            {
                string output = run.Play(Script, "-notitle");
                Assert.Contains("[Gemini] An order was not understood. Add a Gemini key", output);
                Assert.Contains("(Helm): Captain, I didn't understand that order.", GameRun.Screens(output)[0]);
                Assert.DoesNotContain(Order, model.Output.ToString());   // nothing more reached the model
            }
        }
    }
}
