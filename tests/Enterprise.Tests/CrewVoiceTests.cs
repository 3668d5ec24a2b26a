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

            // The computer acknowledges at once; the science officer answers while the computer's line is still playing.
            string output = run.Play("wait 2s\nkey t\nwait 5\ntype Computer, full impulse\nkey enter\nkey t\nwait 5\ntype Science, scan Alpha\nkey enter\nwait 8s\n", "-notitle");
            Assert.Contains("[Crew voices] Voices ready: 1 voice file(s). Piper: " + piper, output);
            // "[Crew voices] At <game time> s, <speaker> for <seconds> s: <line>", one a clip played.
            var spoken = Regex.Matches(output, @"\[Crew voices\] At ([\d.]+) s, (.+?) for ([\d.]+) s: (.*)").Select(m => new
            {
                at = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), who = m.Groups[2].Value,
                end = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                text = m.Groups[4].Value,
            }).ToList();
            int ack = spoken.FindIndex(x => x.who == "Computer" && x.text == "Acknowledged. Impulse at 100 percent.");
            Assert.True(ack >= 0 && ack + 1 < spoken.Count && spoken[ack].end - spoken[ack].at > 1f, output);
            Assert.EndsWith(")", spoken[ack + 1].who);   // a crew member: "Lt. Name (Science)", as a rule
            // The queue moves when a clip ends: the next line waited for it and starts within a few frames.
            Assert.InRange(spoken[ack + 1].at - spoken[ack].end, -0.02f, 0.1f);
            for (int i = 1; i < spoken.Count; i++)
                Assert.True(spoken[i].at >= spoken[i - 1].end - 0.02f, "played over the line before:\n" + output);
        }
    }
}
