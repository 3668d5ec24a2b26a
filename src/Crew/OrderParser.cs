/*
 * Turns a typed or heard order into a ParsedOrder. It first normalises the text to lowercase words
 * joined by single spaces. It then strips an optional leading addressee ("computer", a station
 * word or "number one") and tests the remainder against keyword groups in a fixed order, where the
 * first group that matches sets the kind and returns. Phrases match only as whole words, numbers
 * may be digits or English or Dutch number words, and destinations resolve against the caller's
 * name array through FindBody. Because of the order, "red alert status" becomes an Alert, never a
 * Report.
 */
using System;
using System.Text;

namespace Enterprise.Crew
{
    public enum OrderKind
    {
        Unknown, Yes, No, Hail, Report, Status, CourseTo, Warp, Impulse, Heading,
        Dock, Autopilot, Engage, Alert, Query, AllStop, Scan, AutoEngineer, ResetPower
    }

    public enum QueryKind { None, Location, Time, OnDuty, Nearest, Status }

    public class ParsedOrder
    {
        public OrderKind kind;
        /// <summary>
        /// Derived from kind, so every path that returns without setting kind reports false.
        /// </summary>
        public bool understood { get { return kind != OrderKind.Unknown; } }
        public string raw;
        public string normalized;
        public string language = "en";

        public bool addressedComputer;
        public bool hasStation;
        public CrewStation station;

        /// <summary>
        /// Impulse stores a fraction here (full = 1, half = 0.5, or a stated number), and Heading
        /// stores degrees from 0 to 360.
        /// </summary>
        public float amount;
        public int number = -1;       // warp factor: -1 not stated, 0 = drop out of warp
        /// <summary>
        /// Defaults to true, so only Dock, Autopilot and AutoEngineer orders ever carry false.
        /// </summary>
        public bool on = true;
        public bool engage;
        public int bodyIndex = -1;    // index into the names array given to Parse; -2 = nearest; -3 = unnamed
        public ShipAlert alert;
        public QueryKind query;
    }

    /// <summary>
    /// Turns typed text (or a heard phrase) into an order the ship can act on. A keyword parser that
    /// recognises English and Dutch phrasing, such as "Ops, set course for Mars".
    /// </summary>
    public static class OrderParser
    {
        static readonly string[] EnNum = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine" };
        static readonly string[] NlNum = { "nul", "een", "twee", "drie", "vier", "vijf", "zes", "zeven", "acht", "negen" };
        /// <summary>
        /// Words that FindBody's single-word pass ignores, so "course" or "planet" never selects a
        /// name.
        /// </summary>
        static readonly string[] Filler = { "the", "to", "for", "set", "course", "scan", "planet", "moon", "star", "naar", "de", "het", "een", "and", "koers", "us" };

        /// <summary>
        /// Keeps only letters and digits and collapses each run of other characters into one space,
        /// so "Ops, set course -- for Mars!" becomes "ops set course for mars" and "who's" becomes
        /// "who s".
        /// </summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder();
            // Starting as true drops any leading punctuation, but trailing punctuation still
            // leaves one space for Trim to remove.
            bool space = true;
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (char.IsLetterOrDigit(c)) { b.Append(c); space = false; }
                else if (!space) { b.Append(' '); space = true; }
            }
            return b.ToString().Trim();
        }

        static bool Has(string n, string phrase)
        {
            // Padding both sides with spaces makes only whole words match: "no" is found in "no
            // sir" but not in "now".
            return (" " + n + " ").IndexOf(" " + phrase + " ", StringComparison.Ordinal) >= 0;
        }

        static bool HasAny(string n, params string[] phrases)
        {
            for (int i = 0; i < phrases.Length; i++) if (Has(n, phrases[i])) return true;
            return false;
        }

        static bool TryNum(string tok, out int v)
        {
            // Digits are tried first, then English, then Dutch words, and the array index is the
            // value, so "drie" gives 3.
            if (int.TryParse(tok, out v)) return true;
            int e = Array.IndexOf(EnNum, tok);
            if (e < 0) e = Array.IndexOf(NlNum, tok);
            v = e;
            return e >= 0;
        }

        static int NumberAfter(string[] tok, int from, int maxSkip)
        {
            // Checks tok[from] through tok[from + maxSkip] inclusive. With maxSkip 3, "warp factor
            // five" skips "factor" and returns 5, and the result is -1 when nothing numeric is
            // found.
            for (int i = from; i < tok.Length && i <= from + maxSkip; i++)
                if (TryNum(tok[i], out int v)) return v;
            return -1;
        }

        static int IndexOfAny(string[] tok, params string[] words)
        {
            // Returns the earliest matching token position, whichever listed word it is.
            for (int i = 0; i < tok.Length; i++)
                for (int w = 0; w < words.Length; w++)
                    if (tok[i] == words[w]) return i;
            return -1;
        }

        static bool LooksDutch(string n)
        {
            // Any single hint word marks the order as Dutch; this sets only o.language and never
            // affects the kind.
            return HasAny(n, "naar", "koers", "alles", "alarm", "rood", "rode", "geel", "gele", "wie", "waar", "hoe", "onze", "ga", "vlieg",
                "uit", "aan", "nee", "ja", "doe", "stop alle", "breng", "dichtstbijzijnde", "rapport", "statusrapport");
        }

        static bool ParseOn(string r)
        {
            // Reads as "on" unless an off-word appears, so "autopilot" alone turns it on and
            // "autopilot off" turns it off.
            return !HasAny(r, "off", "disengage", "disable", "stop", "deactivate", "uit", "deactiveer", "uitschakelen", "annuleer");
        }

        // ---- stations -----------------------------------------------------

        static bool StationWord(string w, out CrewStation st)
        {
            // An out value must be assigned; it means nothing when the method returns false.
            st = CrewStation.Helm;
            switch (w)
            {
                case "helm": case "roerganger": case "roer": st = CrewStation.Helm; return true;
                case "ops": case "operations": case "operaties": st = CrewStation.Ops; return true;
                case "comms": case "communications": case "communicatie": st = CrewStation.Comms; return true;
                case "science": case "wetenschap": case "wetenschappen": st = CrewStation.Science; return true;
                case "engineering": case "engineer": case "techniek": case "machinekamer": st = CrewStation.Engineering; return true;
                case "tactical": case "tactiek": case "tactisch": st = CrewStation.Tactical; return true;
                case "xo": st = CrewStation.Command; return true;
            }
            return false;
        }

        // ---- bodies -------------------------------------------------------

        /// <summary>Returns an index into names, -2 for "nearest", -1 if none was named.</summary>
        static int FindBody(string r, string[] names)
        {
            // "Nearest" is checked before any name, so it wins even when a name is also present.
            if (HasAny(r, "nearest planet", "closest planet", "nearest body", "nearest moon", "dichtstbijzijnde planeet", "dichtstbijzijnde maan",
                "dichtstbijzijnde"))
                return -2;

            // Names are compared ordinally against normalised text, so a name matches only if it
            // is itself lowercase and single-spaced. The longest full match wins: with "mars" and
            // "mars base", "go to mars base" picks "mars base".
            int best = -1, bestLen = 0;
            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i];
                if (string.IsNullOrEmpty(nm)) continue;
                if (Has(r, nm) && nm.Length > bestLen) { best = i; bestLen = nm.Length; }
            }
            if (best >= 0) return best;

            // a single word of a name counts, but only if exactly one name matches
            string[] tok = r.Split(' ');
            // With names "alpha centauri" and "alpha prime", "go to alpha" hits both, partialCount
            // becomes 2 and the result is -1.
            int partial = -1, partialCount = 0;
            for (int i = 0; i < names.Length; i++)
            {
                if (string.IsNullOrEmpty(names[i])) continue;
                string[] name = names[i].Split(' ');
                bool hit = false;
                for (int t = 0; t < tok.Length && !hit; t++)
                    if (tok[t].Length >= 3 && Array.IndexOf(Filler, tok[t]) < 0 && Array.IndexOf(name, tok[t]) >= 0) hit = true;
                if (hit) { partial = i; partialCount++; }
            }
            return partialCount == 1 ? partial : -1;
        }

        // ---- the parse ----------------------------------------------------

        public static ParsedOrder Parse(string text, string[] bodyNames)
        {
            var o = new ParsedOrder();
            // Null text becomes empty, and an empty normalised string returns kind Unknown with
            // language left at "en".
            o.raw = text ?? "";
            string n = Normalize(o.raw);
            o.normalized = n;
            if (n.Length == 0) return o;
            o.language = LooksDutch(n) ? "nl" : "en";

            // A null name list becomes empty, so FindBody finds only "nearest" phrases.
            if (bodyNames == null) bodyNames = new string[0];

            // who is being addressed
            string[] tok = n.Split(' ');
            int start = 0;
            // An addressee is recognised only as the very first word.
            if (tok[0] == "computer")
            {
                o.addressedComputer = true;
                start = 1;
            }
            else if (StationWord(tok[0], out CrewStation st))
            {
                o.hasStation = true;
                o.station = st;
                start = 1;
            }
            else if (tok.Length > 1 && ((tok[0] == "number" && tok[1] == "one") || (tok[0] == "nummer" && tok[1] == "een")))
            {
                o.hasStation = true;
                o.station = CrewStation.Command;
                start = 2;
            }

            // The remainder after the addressee drives all the later keyword tests.
            string rest = start < tok.Length ? string.Join(" ", tok, start, tok.Length - start) : "";

            if (rest.Length == 0)
            {
                // A bare station name such as "helm" is a Hail, while a bare "computer" stays
                // Unknown with addressedComputer set.
                if (o.hasStation) o.kind = OrderKind.Hail;
                return o;
            }
            string[] t = rest.Split(' ');
            // Short answers count only in remainders of four words or fewer, so "we have no time
            // for this" is never read as No.
            bool isVeryShort = t.Length <= 4;

            // ---- the small answers, on their own
            if (isVeryShort && HasAny(rest, "yes", "aye", "affirmative", "proceed", "go ahead", "do it", "ja", "akkoord", "doe maar", "bevestigd")
                && !(Has(rest, "proceed to") && FindBody(rest, bodyNames) != -1)) { o.kind = OrderKind.Yes; return o; }
            if (isVeryShort && HasAny(rest, "no", "negative", "belay that", "belay", "nee", "negatief", "niet doen", "laat maar")) { o.kind = OrderKind.No; return o; }

            // ---- alerts
            if (HasAny(rest, "red alert", "rode alarm", "rood alarm", "alarm rood", "code rood")) { o.kind = OrderKind.Alert; o.alert = ShipAlert.Red; return o; }
            if (HasAny(rest, "yellow alert", "geel alarm", "gele alarm", "alarm geel", "code geel")) { o.kind = OrderKind.Alert; o.alert = ShipAlert.Yellow; return o; }
            if (HasAny(rest, "cancel alert", "stand down", "all clear", "condition green", "alert off", "stop alert",
                "annuleer alarm", "alarm annuleren", "alarm opheffen", "alarm uit", "geen alarm"))
            { o.kind = OrderKind.Alert; o.alert = ShipAlert.Green; return o; }

            // ---- all stop
            if (HasAny(rest, "all stop", "full stop", "alles stop", "alles stoppen", "volledig stoppen", "volle stop", "stop alle motoren",
                "stop engines", "stop alles") || rest == "stop")
            { o.kind = OrderKind.AllStop; return o; }

            // Undock words are tested first, so a phrase holding both undock and dock words yields
            // on = false.
            if (HasAny(rest, "undock", "depart", "cast off", "leave the starbase", "ontkoppel", "ontkoppelen", "vertrek"))
            { o.kind = OrderKind.Dock; o.on = false; return o; }
            if (HasAny(rest, "dock", "docking", "dock with the starbase", "dock at the starbase", "dokken", "aanmeren"))
            { o.kind = OrderKind.Dock; o.on = true; return o; }

            // Computed once and reused by the course, heading and scan checks.
            int body = FindBody(rest, bodyNames);
            bool scanWord = HasAny(rest, "scan", "scannen", "scan de");
            bool executeWord = HasAny(rest, "engage", "make it so", "voer uit", "activeer", "execute");

            int warpWord = IndexOfAny(t, "warp", "warpsnelheid", "warpfactor");
            // "warp factor 7" gives 7, while "warp" with no number within three words gives -1.
            int warpNumber = warpWord >= 0 ? NumberAfter(t, warpWord + 1, 3) : -1;

            // ---- course: needs a destination
            if (HasAny(rest, "course", "take us to", "take us", "go to", "head to", "head for", "proceed to", "fly to", "navigate to",
                "lay in", "koers", "vlieg naar", "ga naar", "breng ons naar", "varen naar", "naar") && body != -1 && !scanWord)
            {
                o.kind = OrderKind.CourseTo;
                o.bodyIndex = body;
                // "course for mars warp 5 engage" gives number 5 and engage true.
                o.number = warpNumber;
                o.engage = executeWord;
                return o;
            }

            // ---- warp
            if (warpWord >= 0)
            {
                o.kind = OrderKind.Warp;
                // A drop-out phrase forces 0 and ignores any stated number.
                if (HasAny(rest, "drop out of warp", "disengage warp", "stop warp", "exit warp", "leave warp", "verlaat warp", "uit warp",
                    "warp uit", "naar impuls", "drop to impulse"))
                    o.number = 0;
                else
                    o.number = warpNumber;
                return o;
            }

            // ---- impulse
            if (HasAny(rest, "impulse", "impuls", "impulsaandrijving"))
            {
                o.kind = OrderKind.Impulse;
                if (HasAny(rest, "full", "volle", "volledige", "max", "maximum")) o.amount = 1f;
                else if (HasAny(rest, "half", "halve")) o.amount = 0.5f;
                else if (HasAny(rest, "quarter", "kwart")) o.amount = 0.25f;
                else
                {
                    // If only "impulsaandrijving" is present, iw is -1 and the number search
                    // starts at the first token.
                    int iw = IndexOfAny(t, "impulse", "impuls");
                    int p = NumberAfter(t, iw + 1, 2);
                    if (p < 0) { o.kind = OrderKind.Unknown; return o; }
                    // Numbers above 1 are read as percentages ("impulse 50" gives 0.5), and 0 or 1
                    // are taken as is. With no number the order becomes Unknown.
                    o.amount = p > 1 ? p / 100f : p;
                }
                return o;
            }

            if (HasAny(rest, "autopilot", "autopiloot", "automatische piloot")) { o.kind = OrderKind.Autopilot; o.on = ParseOn(rest); return o; }

            if (HasAny(rest, "heading", "bearing", "koers", "richting", "course") && body == -1)
            {
                int iw = IndexOfAny(t, "heading", "bearing", "koers", "richting", "course");
                int n2 = NumberAfter(t, iw + 1, 2);
                // A number outside 0 to 360, or none at all, lets parsing continue to the later
                // checks.
                if (n2 >= 0 && n2 <= 360) { o.kind = OrderKind.Heading; o.amount = n2; return o; }
            }

            if (executeWord && !scanWord) { o.kind = OrderKind.Engage; return o; }

            // -3 marks a scan with no named or nearest target.
            if (scanWord) { o.kind = OrderKind.Scan; o.bodyIndex = body != -1 ? body : -3; return o; }

            // ---- engineering
            if (HasAny(rest, "auto engineer", "automatic engineer", "automatic engineering", "auto engineering", "automatische technicus", "automatische ingenieur"))
            { o.kind = OrderKind.AutoEngineer; o.on = ParseOn(rest); return o; }
            if (HasAny(rest, "reset power", "reset the power", "default power", "power reset", "reset stroom", "reset vermogen", "herstel stroom"))
            { o.kind = OrderKind.ResetPower; return o; }

            // ---- questions to the computer
            if (HasAny(rest, "where are we", "our position", "waar zijn we", "onze positie", "wat is onze positie"))
            { o.kind = OrderKind.Query; o.query = QueryKind.Location; return o; }
            if (HasAny(rest, "what time", "time is it", "ship time", "hoe laat", "wat is de tijd", "scheepstijd"))
            { o.kind = OrderKind.Query; o.query = QueryKind.Time; return o; }
            // "who s" is how Normalize renders "who's".
            if (HasAny(rest, "who is on duty", "who s on duty", "who is on the bridge", "wie heeft dienst", "wie is er op de brug", "wie is op de brug"))
            { o.kind = OrderKind.Query; o.query = QueryKind.OnDuty; return o; }
            // Reached only when no earlier course or scan word claimed the phrase, as in a bare
            // "nearest planet".
            if (HasAny(rest, "nearest planet", "closest planet", "dichtstbijzijnde planeet"))
            { o.kind = OrderKind.Query; o.query = QueryKind.Nearest; return o; }

            // These broad words are tested last so that the specific queries above take
            // precedence.
            if (HasAny(rest, "status report", "sitrep", "report", "status", "rapport", "statusrapport", "rapporteer", "give me a report", "give me a status"))
            { o.kind = OrderKind.Report; return o; }

            return o; // Unknown
        }
    }
}
