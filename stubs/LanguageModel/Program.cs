// Stands in for the Gemini language model (Google's generateContent API) behind src/Crew/GeminiClient.cs: on this machine it
// answers POST .../models/<model>:generateContent with JSON worked out from the request's own words (an order's intent and
// numbers, banter from the names, mood and food given, story fields from the episode notes). Usage: LanguageModel [--port N]
// (default 8791); the game is pointed at it by <persistent>/Config/gemini_url.txt = http://127.0.0.1:N/v1beta/models/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

static class Program
{
    static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static int Main(string[] args)
    {
        int port = 8791;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out int p) && p > 0 && p < 65536) port = p;
            else { Console.Error.WriteLine("usage: LanguageModel [--port N]"); return 2; }
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Log("listening on http://127.0.0.1:" + port + "/v1beta/models/");
        while (true)
        {
            var c = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(c));
        }
    }

    static void Log(string s) { Console.WriteLine("[model] " + s); }

    static void Serve(HttpListenerContext c)
    {
        int status = 200;
        string body;
        var m = Regex.Match(c.Request.Url.AbsolutePath, "/models/([^/:]+):generateContent$");
        if (c.Request.HttpMethod != "POST" || !m.Success)
            body = Error(status = 404, "NOT_FOUND", "Only POST .../models/<model>:generateContent is served here.");
        else if (string.IsNullOrEmpty(c.Request.Headers["x-goog-api-key"]) && string.IsNullOrEmpty(c.Request.QueryString["key"]))
            body = Error(status = 403, "PERMISSION_DENIED", "Method doesn't allow unregistered callers. Please use an API key.");
        else
            try
            {
                string system, user;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) Read(r.ReadToEnd(), out system, out user);
                // The reply comes from fixed rules applied to the prompt's words, with no
                // randomness, so the same request always gets the same text, unlike a sampled
                // model reply.
                string reply = Answer(system, user);
                Log(m.Groups[1].Value + ": " + user.Replace("\n", " | ") + " -> " + reply);
                var part = new JsonObject { ["text"] = reply };
                var content = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part) };
                // The response holds only candidates and modelVersion, which is the model name
                // echoed from the path. The real API also returns usageMetadata and reports its
                // own model version.
                body = new JsonObject
                {
                    ["candidates"] = new JsonArray(new JsonObject { ["content"] = content, ["finishReason"] = "STOP", ["index"] = 0 }),
                    ["modelVersion"] = m.Groups[1].Value,
                }.ToJsonString(Plain);
            }
            catch (Exception e) { body = Error(status = 400, "INVALID_ARGUMENT", "Invalid JSON payload received. " + e.Message); }
        byte[] b = Encoding.UTF8.GetBytes(body);
        try
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=UTF-8";
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
        catch (Exception) { }
    }

    static string Error(int code, string status, string message) =>
        new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } }.ToJsonString(Plain);

    // The system instruction and the user's turn, each the text of its parts.
    static void Read(string json, out string system, out string user)
    {
        var req = JsonNode.Parse(json);
        system = Text(req["systemInstruction"]);
        // Only the last turn whose role is not model is answered. Earlier turns and any
        // generationConfig are ignored, unlike the real generateContent, which reads the whole
        // conversation and applies the config.
        var turns = req["contents"].AsArray().Where(t => (string)t["role"] != "model").ToList();
        if (turns.Count == 0) throw new InvalidOperationException("contents has no user turn.");
        user = Text(turns[turns.Count - 1]);
    }

    static string Text(JsonNode content) =>
        content == null ? "" : string.Join("\n", content["parts"].AsArray().Select(p => (string)p["text"] ?? ""));

    // ---- the answer: the JSON the instruction asks for --------------------------------------

    static string Answer(string system, string user)
    {
        JsonObject reply;
        if (system.Contains("intent (one of:")) reply = Order(system, user);
        else
        {
            var shape = Shape(system) ?? new JsonObject();
            reply = shape.Count == 2 && shape.ContainsKey("a") && shape.ContainsKey("b") ? Banter(user) : Story(shape, user);
        }
        return reply.ToJsonString(Plain);
    }

    // The example object after "JSON only" in the instruction, e.g. {"a":"first officer's line","b":"..."}.
    static JsonObject Shape(string system)
    {
        int at = system.IndexOf('{', Math.Max(0, system.IndexOf("JSON only", StringComparison.OrdinalIgnoreCase)));
        if (at < 0) return null;
        int depth = 0;
        bool str = false;
        for (int i = at; i < system.Length; i++)
        {
            char ch = system[i];
            if (str) { if (ch == '\\') i++; else if (ch == '"') str = false; }
            else if (ch == '"') str = true;
            else if (ch == '{' || ch == '[') depth++;
            else if ((ch == '}' || ch == ']') && --depth == 0)
                try { return JsonNode.Parse(system.Substring(at, i - at + 1)) as JsonObject; } catch (JsonException) { return null; }
        }
        return null;
    }

    // Lower-case words between single spaces, so " word " finds whole words.
    static string Words(string s) => " " + Regex.Replace(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim() + " ";
    static bool Has(string n, params string[] phrases) => phrases.Any(p => n.Contains(" " + p + " "));
    static int Where(string n, string phrase) { int i = n.IndexOf(" " + phrase + " ", StringComparison.Ordinal); return i < 0 ? int.MaxValue : i; }

    // "a, b, or c" inside the instruction, after the given label.
    static List<string> Choices(string text, string pattern)
    {
        var m = Regex.Match(text, pattern);
        if (!m.Success) return new List<string>();
        return m.Groups[1].Value.Split(',').Select(x => Regex.Replace(x.Trim(), "^or ", "").Trim()).Where(x => x.Length > 0 && x != "empty").ToList();
    }

    static readonly string[] En = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
    static readonly string[] Nl = { "nul", "een", "twee", "drie", "vier", "vijf", "zes", "zeven", "acht", "negen", "tien" };

    // The first number in the words, written in digits or spelled out in English or Dutch; -1 if none.
    static int Number(string n, int from = 0)
    {
        foreach (var w in n.Substring(Math.Min(from, n.Length)).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(w, out int v)) return v;
            int e = Array.IndexOf(En, w);
            if (e < 0 && w != "een") e = Array.IndexOf(Nl, w);   // "een" is also Dutch for "a"
            if (e >= 0) return e;
        }
        return -1;
    }

    // ---- orders --------------------------------------------------------------------------

    static readonly string[][] StationWords =
    {
        new[] { "helm", "helm", "pilot", "navigator", "roer", "roerganger" },
        new[] { "science", "science", "sensors", "wetenschap" },
        new[] { "engineering", "engineering", "engineer", "engine room", "chief", "techniek", "machinekamer" },
        new[] { "ops", "ops", "operations" },
        new[] { "comms", "comms", "communications", "communicatie" },
        new[] { "tactical", "tactical", "security", "weapons", "tactisch" },
        new[] { "computer", "computer" },
    };
    static readonly string[] WarpWords = { "warp", "factor", "lightspeed", "light speed", "ftl", "faster than light", "hyperdrive", "warpsnelheid" };
    static readonly string[] LeaveWords = { "drop", "leave", "exit", "out of", "disengage", "stop", "uit", "verlaat" };
    static readonly string[] GoWords = { "go", "take", "fly", "head", "set", "plot", "lay", "bring", "move", "travel", "navigate", "course", "visit", "approach", "naar", "vlieg", "breng" };
    static readonly string[] ScanWords = { "scan", "sensor", "sensors", "analyze", "analyse", "examine", "study", "look at", "probe", "investigate", "scannen", "onderzoek" };
    static readonly string[] EngageWords = { "engage", "make it so", "punch it", "hit it", "let s go", "execute", "now", "voer uit" };
    static readonly string[] QuestionWords = { "where", "what", "who", "which", "when", "waar", "wat", "wie", "hoe" };
    static readonly string[] OffWords = { "off", "disengage", "disable", "stop", "deactivate", "cancel", "uit" };

    static JsonObject Order(string system, string user)
    {
        int c = user.IndexOf("command:", StringComparison.OrdinalIgnoreCase);
        string cmd = c >= 0 ? user.Substring(c + 8) : user;
        string n = Words(cmd);
        var intents = Choices(system, @"intent \(one of: ([^)]*)\)");
        var stations = Choices(system, @"station \(([^)]*)\)");
        var bodies = Choices(system, @"Bodies in this sector: (.*)\.");

        // The station named first, if the instruction offers it.
        string station = "";
        int first = int.MaxValue;
        foreach (var s in StationWords)
            foreach (var w in s.Skip(1))
                if (stations.Contains(s[0]) && Where(n, w) < first) { first = Where(n, w); station = s[0]; }

        // The body named with the most words, or the nearest one.
        string body = "";
        int bodyWords = 0;
        foreach (var name in bodies)
        {
            string bn = Words(name);
            int count = bn.Trim().Split(' ').Length;
            if (n.Contains(bn) && count > bodyWords) { body = name; bodyWords = count; }
        }
        if (body == "" && Has(n, "nearest", "closest", "dichtstbijzijnde")) body = "nearest";

        var o = new JsonObject { ["intent"] = "unknown", ["number"] = -1, ["amount"] = 0, ["on"] = true, ["engage"] = Has(n, EngageWords),
                                 ["body"] = body, ["station"] = station, ["alert"] = "", ["query"] = "" };
        bool question = cmd.Contains('?') || n.Trim().Split(' ').Take(2).Any(w => QuestionWords.Contains(w));
        int warpAt = WarpWords.Select(w => Where(n, w)).Min();
        int words = n.Trim().Split(' ').Length;
        string intent =
            Has(n, "alert", "alarm", "condition", "battle stations", "general quarters", "stand down", "at ease", "all clear") ? "alert"
            : question ? "query"
            : warpAt < int.MaxValue && Has(n, LeaveWords) ? "warp"
            : Has(n, "stop", "halt", "freeze", "brake", "hold position", "stoppen", "stil") ? "all_stop"
            : body != "" && Has(n, GoWords) && !Has(n, ScanWords) ? "course_to"
            : Has(n, ScanWords) ? "scan"
            : warpAt < int.MaxValue ? "warp"
            : Has(n, "impulse", "sublight", "impuls", "slow ahead") ? "impulse"
            : Has(n, "heading", "bearing", "turn", "steer", "come about", "richting") && Number(n) is >= 0 and <= 360 ? "heading"
            : Has(n, "autopilot", "auto pilot", "autopiloot") ? "autopilot"
            : Has(n, "engineer", "engineering") && Has(n, "auto", "automatic", "automatische") ? "auto_engineer"
            : Has(n, "power", "stroom", "vermogen") && Has(n, "reset", "default", "balance", "restore", "normal", "herstel") ? "reset_power"
            : Has(n, "report", "status", "sitrep", "update me", "how are", "how is", "rapport") ? "report"
            : Has(n, EngageWords) ? "engage"
            : words <= 4 && Has(n, "yes", "yeah", "aye", "affirmative", "sure", "ok", "okay", "ja") ? "yes"
            : words <= 4 && Has(n, "no", "nope", "negative", "cancel", "never mind", "nee") ? "no"
            : "unknown";
        if (!intents.Contains(intent)) intent = "unknown";
        o["intent"] = intent;
        switch (intent)
        {
            case "alert":
                o["alert"] = Has(n, "yellow", "geel", "gele", "caution") ? "yellow"
                    : Has(n, "stand down", "at ease", "all clear", "green", "groen", "cancel", "off") ? "green" : "red";
                break;
            case "query":
                o["query"] = Has(n, "time", "clock", "hour", "laat", "tijd") ? "time"
                    : Has(n, "who", "wie", "duty", "dienst") ? "onduty"
                    : Has(n, "nearest", "closest", "dichtstbijzijnde") ? "nearest" : "location";
                break;
            case "warp":
                o["number"] = Has(n, LeaveWords) ? 0 : Number(n, warpAt);
                break;
            case "course_to":
                o["number"] = warpAt < int.MaxValue ? Number(n, warpAt) : -1;
                break;
            case "impulse":
                int pct = Number(n);
                o["amount"] = Has(n, "full", "max", "maximum", "volle") ? 1f : Has(n, "three quarters") ? 0.75f
                    : Has(n, "half", "halve") ? 0.5f : Has(n, "quarter", "kwart", "slow") ? 0.25f
                    : pct > 1 ? Math.Min(pct, 100) / 100f : Math.Max(pct, 0);
                break;
            case "heading":
                o["amount"] = Number(n);
                break;
            case "autopilot":
            case "auto_engineer":
                o["on"] = !Has(n, OffWords);
                break;
        }
        return o;
    }

    // ---- banter ------------------------------------------------------------------------------

    // "Label: value" fields of the prompt, one a line or sentence; the value ends at the line's end.
    static Dictionary<string, string> Fields(string user)
    {
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(user, @"(?<!\S)([A-Z][A-Za-z ]{0,24}?): (.*?)(?=(?:\s+[A-Z][A-Za-z ]{0,24}?: )|\n|$)", RegexOptions.Multiline))
            f[m.Groups[1].Value.Trim()] = m.Groups[2].Value.Trim().TrimEnd('.');
        return f;
    }

    class Person { public string Name, Title = "", Trait = ""; }

    static JsonObject Banter(string user)
    {
        var f = Fields(user);
        // The two people: the names in the fields that name someone (Officer A: Name, species, title, traits X and Y.),
        // then any other capitalised name in the prompt that is not a field's label.
        var people = new List<Person>();
        var labels = new HashSet<string>(f.Keys.SelectMany(k => k.Split(' ')));
        foreach (var kv in f.Where(kv => Regex.IsMatch(kv.Key, "officer|person|speaker|diner|crew|people", RegexOptions.IgnoreCase)))
        {
            // One field, one person: the whole name before the first comma, rank and all ("Lt. zh'Lian").
            var parts = kv.Value.Split(',').Select(x => x.Trim()).ToArray();
            var trait = Regex.Match(kv.Value, @"traits? (\w+)");
            people.Add(new Person { Name = parts[0], Title = parts.Length > 2 && !parts[2].StartsWith("trait") ? parts[2] : "",
                                    Trait = trait.Success ? trait.Groups[1].Value.ToLowerInvariant() : "" });
        }
        foreach (Match m in Regex.Matches(user, @"\b[A-Z][\w'-]{2,}"))
            if (!labels.Contains(m.Value) && people.All(p => p.Name != m.Value)) people.Add(new Person { Name = m.Value });
        while (people.Count < 2) people.Add(new Person { Name = people.Count == 0 ? "Ensign" : "Lieutenant" });
        Person a = people[0], b = people[1];

        string rel = (Get(f, "Relationship") ?? "").ToLowerInvariant(), mood = (Get(f, "Mood on the bridge") ?? Get(f, "Mood") ?? "").ToLowerInvariant();
        string situation = Get(f, "Situation") ?? "";
        var shift = Regex.Match(situation, @"(\w+) shift");
        var alert = Regex.Match(situation, @"alert level (\w+)");
        var mission = Regex.Match(user, @"on a mission: ([^.\n]+)");
        string topic = mission.Success ? mission.Groups[1].Value
            : shift.Success ? shift.Groups[1].Value + " shift" + (alert.Success ? " on " + alert.Groups[1].Value + " alert" : "")
            : b.Title != "" ? "the " + b.Title + " board" : "this watch";
        // A diner's food, from the note on what it does to them ("Speaker NAME is eating FOOD, which ...").
        var food = Regex.Match(user, @"Speaker (.+?) is (?:eating|drinking) (.+?), which");
        string board = b.Title != "" ? "your " + b.Title.ToLowerInvariant() + " board" : "your station";

        string lineA, lineB;
        if (mood.StartsWith("tired")) { lineA = b.Name + ", how long have we been on " + topic + "?"; lineB = "Long enough that I'm counting rivets, " + a.Name + "."; }
        else if (mood.StartsWith("lowmorale")) { lineA = "Does " + topic + " feel heavy to you, " + b.Name + "?"; lineB = "A little, " + a.Name + ". We'll get through it."; }
        else if (rel.Contains("tense")) { lineA = b.Name + ", " + board + " was meant to be squared away before " + topic + "."; lineB = "It is squared away, " + a.Name + ". Check your own."; }
        else if (rel.Contains("friend")) { lineA = b.Name + ", " + topic + " again. Save me a seat at the mess?"; lineB = "Only if you stop being so " + (a.Trait != "" ? a.Trait : "modest") + ", " + a.Name + "."; }
        else if (food.Success && food.Groups[1].Value == a.Name) { lineA = "This " + food.Groups[2].Value + " is just what I needed, " + b.Name + "."; lineB = "Save me a bite, " + a.Name + "."; }
        else if (food.Success) { lineA = b.Name + ", how is the " + food.Groups[2].Value + "?"; lineB = "Better than it looks, " + a.Name + "."; }
        else { lineA = "Anything on " + board + ", " + b.Name + "?"; lineB = "Quiet so far, " + a.Name + ". " + Cap(topic) + " suits me."; }
        return new JsonObject { ["a"] = Fit(lineA, 108), ["b"] = Fit(lineB, 108) };
    }

    static string Get(Dictionary<string, string> f, string key) => f.TryGetValue(key, out var v) ? v : null;
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    static string Fit(string s, int max) => s.Length <= max ? s : s.Substring(0, max - 3).TrimEnd() + "...";

    // ---- story -------------------------------------------------------------------------------

    // Each field of the shape filled from the notes: a field named like a note takes that note, the rest are
    // sentences made of the title, the place and the notes; arrays get as many short lines as the shape shows.
    static JsonObject Story(JsonObject shape, string user)
    {
        var f = Fields(user);
        string title = Get(f, "Title") ?? "the mission", place = Get(f, "Place") ?? "our destination";
        string kind = (Get(f, "Episode type") ?? "mission").ToLowerInvariant();
        string trouble = Get(f, "Complication") ?? Get(f, "Problem") ?? "";
        string twist = Get(f, "Late twist") ?? Get(f, "Twist") ?? "";
        if (twist.Equals("none", StringComparison.OrdinalIgnoreCase)) twist = "";
        var reply = new JsonObject();
        foreach (var kv in shape)
        {
            string key = kv.Key, note = Get(f, key);
            if (kv.Value is JsonArray arr)
            {
                var said = new[]
                {
                    "On our way to " + place + ", Captain.",
                    Sentence(trouble != "" ? trouble : "Sensors are clear so far. Odd.", 130),
                    Sentence(twist != "" ? twist : "Ready when you are, Captain.", 130),
                    "For " + title + ", I'd keep the shields up.",
                };
                var lines = new JsonArray();
                for (int i = 0; i < Math.Max(1, arr.Count); i++) lines.Add(said[i % said.Length]);
                reply[key] = lines;
            }
            else if (note != null) reply[key] = Sentence(note, 250) + (note.Contains(place) ? "" : " It happens at " + place + ".");
            else if (key == "wrong") reply[key] = Sentence(trouble != "" ? trouble : "Nothing at " + place + " is what it seemed.", 300);
            else if (key.StartsWith("end") && key.Length > 3)
            {
                reply[key] = "The " + key.Substring(3).ToLowerInvariant() + " way pays off at " + place + ": " + title + " ends with the crew cheering.";
            }
            else if (key == "debrief") reply[key] = title + " at " + place + ": the " + kind + " is logged and the crew stand down.";
            else reply[key] = Cap(key) + " for " + title + " at " + place + ".";
        }
        return reply;
    }

    static string Sentence(string s, int max)
    {
        s = Regex.Replace(s.Trim(), @"\s+", " ");
        if (s.Length > max) { int cut = s.LastIndexOf(' ', max - 1); s = s.Substring(0, cut > 0 ? cut : max - 1).TrimEnd(',', ';') + "."; }
        return s.Length > 0 && ".!?".IndexOf(s[s.Length - 1]) < 0 ? s + "." : s;
    }
}
