using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests
{
    public class CrewVoiceTests
    {
        [Fact]
        public void HeardCrewLinesAreSpokenByPiperAndPlayedOneAfterAnother()
        {
            using var run = new GameRun { RealTime = true };
            // The voice model is missing art: a blank file of the size the game accepts, with its config and genders.
            string voices = Path.Combine(run.Data, "data", "StreamingAssets", "Piper", "voices");
            Directory.CreateDirectory(voices);
            using (var f = File.Create(Path.Combine(voices, "en_US-test-medium.onnx"))) f.SetLength(1000000);
            File.WriteAllText(Path.Combine(voices, "en_US-test-medium.onnx.json"), "{\"num_speakers\":2,\"espeak\":{\"voice\":\"en-us\"}}");
            File.WriteAllText(Path.Combine(voices, "voice_genders.json"), "{\"voices\":[{\"name\":\"en_US-test-medium\",\"male\":[0],\"female\":[1]}]}");
            string piper = Path.Combine(GameRun.Root, "stubs", "Piper", "piper");
            Directory.CreateDirectory(Path.Combine(run.Data, "persistent", "Config"));
            File.WriteAllText(Path.Combine(run.Data, "persistent", "Config", "piper_path.txt"), piper + "\n");

            string output = run.Play("wait 2s\nkey t\nwait 5\ntype Helm, full impulse\nkey enter\nkey t\nwait 5\ntype Science, scan Alpha\nkey enter\nwait 10s\n", "-notitle");
            Assert.Contains("[Crew voices] Voices ready: 1 voice file(s). Piper: " + piper, output);
            // "[Crew voices] At <game time> s, <speaker> for <seconds> s: <line>", one a clip played.
            var spoken = Regex.Matches(output, @"\[Crew voices\] At ([\d.]+) s, (.+?) for ([\d.]+) s: (.*)").Select(m => new
            {
                at = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), who = m.Groups[2].Value,
                secs = float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), text = m.Groups[4].Value,
            }).ToList();
            Assert.True(spoken.Count >= 2, output);
            Assert.Contains(spoken, x => x.who.EndsWith("(Helm)") && x.text.Contains("Impulse at 100 percent.") && x.secs > 1f);
            Assert.Contains(spoken, x => x.who.EndsWith("(Science)") && x.secs > 0.5f);
            for (int i = 1; i < spoken.Count; i++)
                Assert.True(spoken[i].at >= spoken[i - 1].at + spoken[i - 1].secs - 0.02f, "played over the line before:\n" + output);
        }
    }
}
