using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Enterprise.Carry;
using Enterprise.Crew;
using Enterprise.Deck;
using UnityEngine;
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
            using var model = Model(out int port);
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

        [Fact]
        public void WithAKeyBridgeBanterComesFromTheModel()
        {
            using var model = Model(out int port);
            using var run = new GameRun();
            File.WriteAllText(Path.Combine(Config(run, port), "gemini_key.txt"), "test-key\n");
            EngineHost.DataFolder = run.Data;
            var go = new GameObject("Crew", typeof(CrewManager), typeof(CrewChat), typeof(GeminiClient), typeof(CrewBanter));
            go.GetComponent<CrewBanter>().geminiChance = 1f;   // every exchange asked of the model, not one in four
            try
            {
                string[] Banter() => CrewChat.Instance.Transcript.Where(l => l.kind == ChatKind.Banter).Select(l => l.text).ToArray();
                // The first exchange comes within a minute of play; the model answers in real time.
                for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until && Banter().Length < 2; Thread.Sleep(1))
                    EngineHost.Frame();
                var said = Banter();
                Assert.Equal(2, said.Length);   // one speaks, the other answers
                // The model's lines are made from the situation it is given; the game's own have no alert in them.
                Assert.Contains(said, l => l.Contains(" shift on green alert"));
            }
            finally { UnityEngine.Object.DestroyImmediate(go); }
        }

        [Fact]
        public void DinersComeToTheMessHallAreServedEatAndTalkAtTheirTableThroughTheModelAboutTheirFood()
        {
            using var model = Model(out int port);
            using var run = new GameRun();
            File.WriteAllText(Path.Combine(Config(run, port), "gemini_key.txt"), "test-key\n");
            EngineHost.DataFolder = run.Data;
            var sickbay = new GameObject("Sickbay");
            MessDeck.Create(sickbay.transform);
            var crew = new GameObject("Crew", typeof(CrewManager), typeof(CrewChat), typeof(GeminiClient));
            crew.GetComponent<GeminiClient>().banterMinSeconds = 0f;   // every table talk asked of the model
            var life = new GameObject("MessLife").AddComponent<MessLife>();
            var said = new List<string>();
            CrewChat.Instance.LineSpoken += l => said.Add(l.speaker + ": " + l.text);
            int bites = 0;
            System.Action<string, string, float, ConsumableInfo> eat = (who, item, part, info) => bites++;
            Consumables.OnConsumed += eat;
            try
            {
                // "[model] MODEL: Diner A: NAME, ... | Diner B: NAME, ... | Food mood: Speaker ... -> {"a":"...","b":"..."}"
                var exchange = new Regex(@"Diner A: (.+?), .*Diner B: (.+?), .*\| Food mood: Speaker .* -> \{""a"":""(.*)"",""b"":""(.*)""\}");
                Match m = Match.Empty;
                // Where in what was said the diner (1 or 2) says the model's line (3 or 4); -1 until then.
                int At(int who, int line) => m.Success ? said.FindIndex(x => x.StartsWith(m.Groups[who].Value + " (") && x.EndsWith("): " + m.Groups[line].Value)) : -1;
                for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until && At(2, 4) < 0; )
                {
                    EngineHost.Frame();
                    if (!m.Success) try { m = exchange.Match(model.WaitFor("| Food mood: Speaker ", 0)); } catch (TimeoutException) { }
                }
                Assert.Contains(said, l => l.StartsWith("Mess Bot (Cook): "));   // the cook serves them at the replicators
                Assert.True(bites > 0);                                          // they eat at their table
                // One says the model's first line, the other answers with its second.
                Assert.True(At(1, 3) >= 0 && At(2, 4) > At(1, 3), model.Output + "\n" + string.Join("\n", said));
            }
            finally
            {
                Consumables.OnConsumed -= eat;
                UnityEngine.Object.DestroyImmediate(life.gameObject);
                UnityEngine.Object.DestroyImmediate(crew);
                UnityEngine.Object.DestroyImmediate(sickbay);
                MessFurniture.Clear();
            }
        }

        [Fact]
        public void WithAKeyAnEpisodesStoryComesFromTheModel()
        {
            using var model = Model(out int port);
            using var run = new GameRun { RealTime = true };
            File.WriteAllText(Path.Combine(Config(run, port), "gemini_key.txt"), "test-key\n");
            // Ctrl+F1 starts an episode, which asks for its story first; Ctrl+F8 skips its steps to the debrief.
            string skip = string.Concat(Enumerable.Repeat("down leftCtrl\nkey f8\nup leftCtrl\nwait 10\n", 25));
            var s = GameRun.Screens(run.Play(PaddPlay.Start + PaddPlay.TakeChairPadd + "down leftCtrl\nkey f1\nup leftCtrl\nwait 1s\n" + skip
                                             + $"key p\nwait 3\nclick {PaddPlay.Orders}\nwait 3\nscreen\n"));
            // The model's debrief, made from the episode's title, place and type; the game's own are none of these.
            Assert.Matches(@"Debrief: ([^|]+) \| \1 at [^|]+: the [^|]+ is logged and the crew stand down\.", s[0]);
        }

        // The language model stand-in on a free port.
        static GameRun.Live Model(out int port)
        {
            port = GameRun.FreePort();
            var model = new GameRun.Live(GameRun.Dotnet(GameRun.Built("LanguageModel"), "--port", port.ToString()));
            model.WaitFor("listening on");
            return model;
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
