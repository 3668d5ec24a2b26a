/*
 * Talks to the Gemini text service without ever blocking the game: settings come from an
 * environment variable and small config files, and every feature goes through one private request
 * path. Before it sends anything, that path counts the call against a per-session budget and
 * stamps the time. After the request, a coroutine takes the first text part of the reply, strips
 * any code fence around it, and hands it to a callback. The callers (story text, order fallback,
 * bridge banter and mess-hall talk) first check a shared gate, then parse the JSON reply into
 * their own small types. Awake must load the config before any caller runs; until then Available
 * is false and every Try or Request method returns false.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Enterprise.Missions;

namespace Enterprise.Crew
{
    /// <summary>
    /// Optional Gemini integration, off until you give it a key.
    ///
    /// The ship never waits on the network to run. What it adds:
    ///  - a fallback that turns an order nobody could parse into an action, using the
    ///    list of bodies in the sector;
    ///  - rare banter between crew members on the bridge and small talk in the mess hall;
    ///  - story text for episodes through the shared Story hook.
    ///
    /// Get a key in Google AI Studio and put it in Config/gemini_key.txt under the
    /// persistent data path (the file is created on first start), or set the
    /// GEMINI_API_KEY environment variable. Config/gemini_model.txt names another model, and
    /// Config/gemini_url.txt another server (the address up to "models/").
    ///
    /// Calls are limited per session and spaced out; a rate limit error pauses them.
    /// </summary>
    public class GeminiClient : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so any later instance replaces the earlier one.
        /// </summary>
        public static GeminiClient Instance { get; private set; }

        [Header("Setup")]
        [Tooltip("Can be overridden by Config/gemini_model.txt. Model names change over time: check Google AI Studio.")]
        public string model = "gemini-2.5-flash";
        public bool enableOrderFallback = true;
        public bool enableBanter = true;

        [Header("Limits (the free tier is small)")]
        public float minSecondsBetweenCalls = 4f;
        /// <summary>
        /// Counts every request sent, including ones that fail, because the count goes up before
        /// sending.
        /// </summary>
        public int maxCallsPerSession = 120;
        /// <summary>
        /// Banter is also held back by minSecondsBetweenCalls; both gaps must have passed.
        /// </summary>
        public float banterMinSeconds = 150f;
        public int maxBanterPerSession = 25;
        [Tooltip("After a rate limit error (HTTP 429) wait this long before calling again.")]
        public float backoffSeconds = 600f;

        private string key;
        // Where the models are asked, up to "models/". Config/gemini_url.txt can point it elsewhere (a server on this machine).
        private string baseUrl = "https://generativelanguage.googleapis.com/v1beta/models/";
        /// <summary>
        /// Starts far in the past so the first call is not held back: at time 0, 0 - (-100) = 100
        /// seconds, which is more than the 4-second gap.
        /// </summary>
        private float lastCall = -100f;
        /// <summary>
        /// Zero means no pause is in force.
        /// </summary>
        private float blockedUntil;
        private int calls;
        /// <summary>
        /// Starts far in the past so the first banter passes the 150-second gap right away.
        /// </summary>
        private float lastBanter = -1000f;
        private int banterCalls;
        /// <summary>
        /// Keeps the missing-key hint to one log line per instance.
        /// </summary>
        private bool hintShown;

        public bool Available { get { return !string.IsNullOrEmpty(key); } }

        private static string ConfigDir { get { return System.IO.Path.Combine(Application.persistentDataPath, "Config"); } }

        void Awake()
        {
            Instance = this;
            LoadConfig();
        }

        private void LoadConfig()
        {
            // The environment variable wins; the key file is read only when the variable is empty.
            key = Environment.GetEnvironmentVariable("GEMINI_API_KEY");
            try
            {
                // Does nothing if the folder already exists, so it is safe on every start.
                System.IO.Directory.CreateDirectory(ConfigDir);
                string file = System.IO.Path.Combine(ConfigDir, "gemini_key.txt");
                // The template's only line starts with #, so FirstValue finds no key in it until
                // the user adds a line.
                if (!System.IO.File.Exists(file))
                    System.IO.File.WriteAllText(file,
                        "# Paste your Gemini API key on the next line (get one free in Google AI Studio). Lines starting with # are ignored.\n");
                if (string.IsNullOrEmpty(key)) key = FirstValue(file);
                string mf = System.IO.Path.Combine(ConfigDir, "gemini_model.txt");
                string m = System.IO.File.Exists(mf) ? FirstValue(mf) : null;
                if (!string.IsNullOrEmpty(m)) model = m;
                string uf = System.IO.Path.Combine(ConfigDir, "gemini_url.txt");
                string u = System.IO.File.Exists(uf) ? FirstValue(uf) : null;
                // Adds a trailing slash when missing, so that adding the model name gives a
                // separate path segment.
                if (!string.IsNullOrEmpty(u)) baseUrl = u.EndsWith("/") ? u : u + "/";
            }
            catch (Exception e) { Debug.LogWarning("[Gemini] Config problem: " + e.Message); }
            if (!string.IsNullOrEmpty(key)) key = key.Trim();
            Debug.Log(Available
                ? "[Gemini] Key found, model " + model + ". Order fallback and banter lines are on."
                : "[Gemini] No key yet. To enable it, paste your key into " + System.IO.Path.Combine(ConfigDir, "gemini_key.txt"));
        }

        /// <summary>
        /// Returns the first trimmed line that is neither blank nor a # comment, or null if there
        /// is none. Example: lines "# note", "", "  abc " give "abc".
        /// </summary>
        private static string FirstValue(string path)
        {
            foreach (string ln in System.IO.File.ReadAllLines(path))
            {
                string t = ln.Trim();
                if (t.Length > 0 && !t.StartsWith("#")) return t;
            }
            return null;
        }

        private bool CanCall
        {
            // Four gates: a key is present, no 429 pause is running, the session budget is not
            // used up, and the minimum gap since the last request has passed.
            get { return Available && Time.time >= blockedUntil && calls < maxCallsPerSession && Time.time - lastCall >= minSecondsBetweenCalls; }
        }
        public bool CanBanter
        {
            get
            {
                // The same gates as CanCall, plus the banter switch, the banter budget and the
                // longer banter gap.
                return enableBanter && Available && Time.time >= blockedUntil && calls < maxCallsPerSession
                    && banterCalls < maxBanterPerSession && Time.time - lastBanter >= banterMinSeconds
                    && Time.time - lastCall >= minSecondsBetweenCalls;
            }
        }

        // -------- calls -------------------------------------------------------

        [Serializable]
        private class RPart
        {
            public string text;
        }

        [Serializable]
        private class RContent
        {
            public RPart[] parts;
        }

        [Serializable]
        private class RCand
        {
            public RContent content;
        }

        [Serializable]
        private class RResp
        {
            public RCand[] candidates;
        }

        private static string J(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\r': break;
                    default:
                        if (c < 32) sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Does no gating of its own, so callers must check CanCall or CanBanter first. Stamping
        /// lastCall right away makes the gap check fail for any further request in the same frame.
        /// </summary>
        private void Ask(string system, string user, float temperature, int maxTokens, Action<bool, string> done, int timeoutSeconds = 20)
        {
            calls++;
            lastCall = Time.time;
            StartCoroutine(Post(system, user, temperature, maxTokens, done, timeoutSeconds));
        }

        private IEnumerator Post(string system, string user, float temperature, int maxTokens, Action<bool, string> done, int timeoutSeconds)
        {
            string url = baseUrl + model + ":generateContent";
            // The body is built by hand, so every piece of caller text must go through J. The
            // temperature is written with one decimal place and the invariant culture, so a locale
            // that uses a decimal comma cannot break the JSON.
            string body =
                "{\"systemInstruction\":{\"parts\":[{\"text\":\"" + J(system) + "\"}]}," +
                "\"contents\":[{\"role\":\"user\",\"parts\":[{\"text\":\"" + J(user) + "\"}]}]," +
                "\"generationConfig\":{\"temperature\":" + temperature.ToString("0.0", CultureInfo.InvariantCulture) +
                ",\"maxOutputTokens\":" + maxTokens + ",\"responseMimeType\":\"application/json\"}}";
            using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // The key goes in a request header, not in the URL.
                req.SetRequestHeader("x-goog-api-key", key);
                // The timeout is in seconds: story calls pass 6 and the other calls use the
                // default of 20.
                req.timeout = timeoutSeconds;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    if (req.responseCode == 429) blockedUntil = Time.time + backoffSeconds;
                    Debug.LogWarning("[Gemini] Request failed (" + req.responseCode + "): " + req.error);
                    done(false, null);
                    yield break;
                }
                string text = null;
                try
                {
                    // Only the nested fields declared in the R classes are read; only the first
                    // part of the first candidate is used.
                    RResp r = JsonUtility.FromJson<RResp>(req.downloadHandler.text);
                    if (r != null && r.candidates != null && r.candidates.Length > 0 && r.candidates[0].content != null &&
                        r.candidates[0].content.parts != null && r.candidates[0].content.parts.Length > 0)
                        text = r.candidates[0].content.parts[0].text;
                }
                catch (Exception e) { Debug.LogWarning("[Gemini] Could not read the answer: " + e.Message); }
                // An empty or unreadable reply counts as a failure for the caller, the same as a
                // network error.
                if (string.IsNullOrEmpty(text)) { done(false, null); yield break; }
                text = text.Trim();
                // Strips a markdown fence: the first line (such as ```json) is dropped, and so is
                // everything from the last ``` on. Example: "```json\n{...}\n```" becomes "{...}".
                // If there is no newline, or no closing fence after it, the text is kept as it is.
                if (text.StartsWith("```"))
                {
                    int nl = text.IndexOf('\n');
                    int end = text.LastIndexOf("```", StringComparison.Ordinal);
                    if (nl >= 0 && end > nl) text = text.Substring(nl + 1, end - nl - 1).Trim();
                }
                done(true, text);
            }
        }

        // -------- routed-episode hook (shared "Story" delegate) ---------------

        /// <summary>Story text for an episode (Enterprise.Missions.EpisodeHooks.Story). done gets null on failure.</summary>
        public bool TryStory(string system, string user, Action<string> done)
        {
            if (!Available || !CanCall) return false;
            // Failures reach done as null. Exceptions thrown by the episode callback are logged
            // here so they do not escape into the coroutine.
            Ask(system, user, 0.9f, 900, (ok, reply) => { try { done(ok ? reply : null); } catch (Exception e) { Debug.LogWarning("[Gemini] Story callback failed: " + e.Message); } }, 6);
            return true;
        }

        // -------- order fallback ----------------------------------------------

        [Serializable]
        private class OrderJson
        {
            public string intent;
            /// <summary>
            /// -1 stands for "no warp factor", matching what OrderSystem asks the model to send.
            /// </summary>
            public int number = -1;
            public float amount;
            public bool on = true;
            public bool engage;
            public string body;
            public string station;
            public string alert;
            public string query;
        }

        /// <summary>
        /// The list of bodies in the sector is added to this prompt at call time, in TryParseOrder.
        /// </summary>
        private const string OrderSystem =
            "You turn a spoken or typed command from a starship captain into JSON for a game. The captain may write English or Dutch. " +
            "Reply with JSON only, with these fields: intent (one of: all_stop, warp, impulse, autopilot, engage, heading, course_to, scan, " +
            "auto_engineer, reset_power, alert, report, query, yes, no, unknown), number (warp factor 0 to 9, 0 means drop out of warp, -1 if none), " +
            "amount (impulse as 0 to 1, or heading in degrees), on (true or false for autopilot and auto_engineer), engage (true if the captain also says " +
            "engage or make it so), body (the destination or scan target exactly as written in the list below, or nearest, or empty), station " +
            "(helm, science, engineering, ops, comms, tactical, computer, or empty), alert (red, yellow or green), query (location, time, onduty or nearest). " +
            "Use unknown if the text is not a command for the ship. Never invent a body that is not in the list.";

        /// <summary>
        /// Ask Gemini to interpret a command nobody could parse. Returns false if it cannot be
        /// asked (off, no key, budget used). Otherwise done is called with a result either way.
        /// </summary>
        public bool TryParseOrder(string text, Action<ParsedOrder> done)
        {
            if (!enableOrderFallback) return false;
            if (!Available)
            {
                if (!hintShown) { hintShown = true; Debug.Log("[Gemini] An order was not understood. Add a Gemini key to understand free-form orders: " + System.IO.Path.Combine(ConfigDir, "gemini_key.txt")); }
                return false;
            }
            if (!CanCall) return false;

            // Normalized names are kept for matching in Body, while the model is shown the names
            // as displayed.
            string[] names = new string[ShipLink.BodyCount];
            StringBuilder list = new StringBuilder();
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = OrderParser.Normalize(ShipLink.BodyName(i));
                if (i > 0) list.Append(", ");
                list.Append(ShipLink.BodyName(i));
            }
            // Shown before the request, so the captain sees that something is happening during the
            // network delay.
            if (CrewChat.Instance != null) CrewChat.Instance.SayComputer("Interpreting that order...");
            string raw = text;
            Ask(OrderSystem + " Bodies in this sector: " + list + ".", "Captain's command: " + text, 0.1f, 600, (ok, reply) =>
            {
                ParsedOrder p = new ParsedOrder();
                p.raw = raw;
                // raw and normalized are set whatever the outcome; on failure Fill is not called.
                p.normalized = OrderParser.Normalize(raw);
                if (ok)
                {
                    // Malformed JSON marks the order Unknown instead of passing a half-filled
                    // order on.
                    try { Fill(p, JsonUtility.FromJson<OrderJson>(reply), names); }
                    catch (Exception e) { Debug.LogWarning("[Gemini] Bad order JSON: " + e.Message); p.kind = OrderKind.Unknown; }
                }
                done(p);
            });
            return true;
        }

        private static void Fill(ParsedOrder o, OrderJson j, string[] names)
        {
            // Any intent not listed below, including "unknown", leaves the order Unknown.
            o.kind = OrderKind.Unknown;
            if (j == null || string.IsNullOrEmpty(j.intent)) return;
            string it = j.intent.Trim().ToLowerInvariant();
            switch (it)
            {
                case "all_stop": o.kind = OrderKind.AllStop; break;
                case "warp": o.kind = OrderKind.Warp; o.number = j.number; break;
                // Impulse is clamped to 0..1; a heading at the next case is passed on without a
                // clamp.
                case "impulse": o.kind = OrderKind.Impulse; o.amount = Mathf.Clamp01(j.amount); break;
                case "autopilot": o.kind = OrderKind.Autopilot; o.on = j.on; break;
                case "engage": o.kind = OrderKind.Engage; break;
                case "heading": o.kind = OrderKind.Heading; o.amount = j.amount; break;
                case "course_to": o.kind = OrderKind.CourseTo; o.number = j.number; o.engage = j.engage;
                    // Fallback -1 means no body was matched; the check after the switch then turns
                    // the order into Unknown.
                    o.bodyIndex = Body(j.body, names, -1); break;
                // Fallback -3 keeps a scan with no matching target as a Scan order, unlike
                // course_to.
                case "scan": o.kind = OrderKind.Scan; o.bodyIndex = Body(j.body, names, -3); break;
                case "auto_engineer": o.kind = OrderKind.AutoEngineer; o.on = j.on; break;
                case "reset_power": o.kind = OrderKind.ResetPower; break;
                case "report": o.kind = OrderKind.Report; break;
                case "yes": o.kind = OrderKind.Yes; break;
                case "no": o.kind = OrderKind.No; break;
                case "alert":
                    o.kind = OrderKind.Alert;
                    string a = (j.alert ?? "").ToLowerInvariant();
                    // Any value other than red or yellow, including a missing one, becomes Green.
                    o.alert = a == "red" ? ShipAlert.Red : a == "yellow" ? ShipAlert.Yellow : ShipAlert.Green;
                    break;
                case "query":
                    o.kind = OrderKind.Query;
                    string q = (j.query ?? "").ToLowerInvariant();
                    // An unrecognized or missing query becomes Location.
                    o.query = q == "time" ? QueryKind.Time : q == "onduty" ? QueryKind.OnDuty : q == "nearest" ? QueryKind.Nearest : QueryKind.Location;
                    break;
            }
            if (o.kind == OrderKind.CourseTo && o.bodyIndex == -1) o.kind = OrderKind.Unknown;
            // The station is read for every intent. An unrecognized station leaves hasStation and
            // addressedComputer untouched.
            string st = (j.station ?? "").ToLowerInvariant();
            if (st == "computer") o.addressedComputer = true;
            else if (st == "helm") { o.hasStation = true; o.station = CrewStation.Helm; }
            else if (st == "science") { o.hasStation = true; o.station = CrewStation.Science; }
            else if (st == "engineering") { o.hasStation = true; o.station = CrewStation.Engineering; }
            else if (st == "ops") { o.hasStation = true; o.station = CrewStation.Ops; }
            else if (st == "comms") { o.hasStation = true; o.station = CrewStation.Comms; }
            else if (st == "tactical") { o.hasStation = true; o.station = CrewStation.Tactical; }
        }

        /// <summary>
        /// Returns -2 for "nearest", the index of an exact match, or else the first name that
        /// contains the normalized text or is contained in it. Otherwise it returns the fallback.
        /// Example: with names {"kappa", "kappa ii"}, "kappa ii" matches index 1 exactly, while
        /// "kappa i" has no exact match and returns 0 because it contains "kappa".
        /// </summary>
        private static int Body(string name, string[] names, int fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            string n = OrderParser.Normalize(name);
            // Compared after Normalize, so the model's capitalization and spacing have the same
            // effect here as they do on body names.
            if (n == "nearest" || n == "nearest planet") return -2;
            for (int i = 0; i < names.Length; i++) if (names[i] == n) return i;
            for (int i = 0; i < names.Length; i++)
                if (names[i].Length > 0 && (names[i].Contains(n) || n.Contains(names[i]))) return i;
            return fallback;
        }

        // -------- banter --------------------------------------------------------

        [Serializable]
        private class BanterJson
        {
            /// <summary>
            /// a is the first speaker's line and b the reply, matching the JSON shape the prompts
            /// ask for.
            /// </summary>
            public string a;
            public string b;
        }

        private const string BanterSystem =
            "You write short banter between two Starfleet bridge officers in the warm, witty style of Star Trek: Strange New Worlds. " +
            "Reply with JSON only: {\"a\":\"first officer's line\",\"b\":\"second officer's reply\"}. " +
            "Each line is under 110 characters, spoken aloud, no stage directions. The tone must match the relationship and mood given. No profanity, no real people, never mention being an AI.";

        private const string MessSystem =
            "You write short, warm, witty small talk in the mess hall of a starship in the style of Star Trek: Strange New Worlds. " +
            "Reply with JSON only: {\"a\":\"first speaker's line\",\"b\":\"second speaker's reply\"}. " +
            "Each line is under 110 characters, spoken aloud, no stage directions. The tone must match the people and the mood given. No profanity, no real people, never mention being an AI.";

        /// <summary>Mess-hall small talk between two people having dinner (Enterprise.Missions.EpisodeHooks.MessTalk).</summary>
        public bool RequestMessBanter(string context, Action<string, string> done)
        {
            // The banter budget is charged before the request, so a failed or rejected reply still
            // uses a slot and resets the gap.
            if (!CanBanter) return false;
            banterCalls++;
            lastBanter = Time.time;
            Ask(MessSystem, context, 0.95f, 300, (ok, reply) =>
            {
                if (!ok) { done(null, null); return; }
                try
                {
                    BanterJson b = JsonUtility.FromJson<BanterJson>(reply);
                    // Lines over 180 characters are rejected as a whole pair, which leaves room
                    // above the 110 characters the prompt asks for.
                    if (b == null || string.IsNullOrWhiteSpace(b.a) || string.IsNullOrWhiteSpace(b.b) || b.a.Length > 180 || b.b.Length > 180) { done(null, null); return; }
                    done(b.a.Trim(), b.b.Trim());
                }
                catch (Exception) { done(null, null); }
            });
            return true;
        }

        /// <summary>
        /// Ask for two crew lines to overhear. Returns false if banter is off or the budget is used;
        /// otherwise done gets the two lines, or (null, null) after a failed or bad answer.
        /// </summary>
        public bool RequestBanter(string context, Action<string, string> done)
        {
            // Shares banterCalls and lastBanter with mess talk, so both draw on one banter budget
            // and one gap.
            if (!CanBanter) return false;
            banterCalls++;
            lastBanter = Time.time;
            Ask(BanterSystem, context, 0.9f, 300, (ok, reply) =>
            {
                if (!ok) { done(null, null); return; }
                try
                {
                    BanterJson b = JsonUtility.FromJson<BanterJson>(reply);
                    // A missing, blank or overlong line gives (null, null); the caller gets both
                    // lines or neither.
                    if (b == null || string.IsNullOrWhiteSpace(b.a) || string.IsNullOrWhiteSpace(b.b) || b.a.Length > 180 || b.b.Length > 180) { done(null, null); return; }
                    done(b.a.Trim(), b.b.Trim());
                }
                catch (Exception) { done(null, null); }
            });
            return true;
        }
    }
}
