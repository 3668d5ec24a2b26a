using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests
{
    public class LanguageModelTests
    {
        const string Order = "Helm, bring us up to factor three";   // OrderParser knows "warp", not "factor"
        // The helm may voice a concern before acting, so the screen is read every 2 s for 10 s.
        static readonly string Script = "wait 2s\nkey t\nwait 5\ntype " + Order + "\nkey enter\n" + string.Concat(Enumerable.Repeat("wait 2s\nscreen\n", 5));

        [Fact]
        public void AnOrderTheParserMissesGoesToTheModelWithAKeyAndIsNotUnderstoodWithout()
        {
            int port = GameRun.FreePort();
            using var model = new GameRun.Live(GameRun.Dotnet(GameRun.Built("LanguageModel"), "--port", port.ToString()));
            model.WaitFor("listening on");
            using (var run = new GameRun { RealTime = true })
            {
                File.WriteAllText(Path.Combine(Config(run, port), "gemini_key.txt"), "test-key\n");
                string output = run.Play(Script, "-notitle");
                Assert.Contains("[Gemini] Key found", output);
                Assert.Contains("\"intent\":\"warp\",\"number\":3,", model.WaitFor(Order));
                var s = GameRun.Screens(output);
                Assert.Contains("Computer: Interpreting that order...", s[0]);
                Assert.Contains(s, x => Regex.IsMatch(x, @"\(Helm\): [^|\n]*Warp 3, engaging\."));
            }
            using (var run = new GameRun { RealTime = true })
            {
                Config(run, port);
                string output = run.Play(Script, "-notitle");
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
