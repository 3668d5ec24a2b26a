using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Enterprise.Crew;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    public class CrewVoiceTests
    {
        [Fact]
        public void HeardCrewLinesAreSpokenByPiperAndPlayedOneAfterAnother()
        {
            string data = Path.Combine(Path.GetTempPath(), "enterprise-voices-" + Guid.NewGuid().ToString("N"));
            EngineHost.DataFolder = data;
            // The voice model is missing art: a blank file of the size the game accepts, with its config and genders.
            string voices = Path.Combine(Application.streamingAssetsPath, "Piper", "voices");
            Directory.CreateDirectory(voices);
            using (var f = File.Create(Path.Combine(voices, "en_US-test-medium.onnx"))) f.SetLength(1000000);
            File.WriteAllText(Path.Combine(voices, "en_US-test-medium.onnx.json"), "{\"num_speakers\":2,\"espeak\":{\"voice\":\"en-us\"}}");
            File.WriteAllText(Path.Combine(voices, "voice_genders.json"), "{\"voices\":[{\"name\":\"en_US-test-medium\",\"male\":[0],\"female\":[1]}]}");
            Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "Config"));
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "Config", "piper_path.txt"),
                              Path.Combine(GameRun.Root, "stubs", "Piper", "piper") + "\n");

            var go = new GameObject("Crew", typeof(CrewChat), typeof(CrewVoices));
            try
            {
                EngineHost.Frame();
                Assert.True(CrewVoices.Instance.Ready, CrewVoices.Instance.Status);
                var source = GameObject.Find("CrewVoiceSource").GetComponent<AudioSource>();
                var played = new List<(string text, float at, float secs, AudioClip clip)>();
                CrewVoices.Instance.ClipStarted += (line, secs) => played.Add((line.text, Time.time, secs, source.clip));
                EngineHost.Frame();

                // The computer acknowledges; the science officer answers at once, while the computer's line still plays.
                CrewChat.Instance.SayComputer("Acknowledged. Impulse at 100 percent.");
                CrewChat.Instance.Say(new CrewMember { id = "s1", name = "Ada Vell", rank = "Lt.", station = CrewStation.Science },
                                      "Aye, Captain. Scanning ALPHA I.", ChatKind.Ack, false);
                // Frames at the pace of real time, as piper speaks in real time, until both lines have played.
                for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until && (played.Count < 2 || source.isPlaying); Thread.Sleep(16))
                    EngineHost.Frame();

                Assert.Equal(new[] { "Acknowledged. Impulse at 100 percent.", "Aye, Captain. Scanning ALPHA I." },
                             played.ConvertAll(p => p.text).ToArray());
                var speech = new float[played[0].clip.samples];
                played[0].clip.GetData(speech, 0);
                Assert.True(played[0].secs > 1f && Array.Exists(speech, x => Math.Abs(x) > 0.05f));   // spoken, not silence
                // The queue moves when a clip ends: the next line waited for it and starts within a few frames.
                Assert.InRange(played[1].at - (played[0].at + played[0].secs), -0.02f, 0.1f);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                try { Directory.Delete(data, true); } catch (Exception) { }
            }
        }
    }
}
