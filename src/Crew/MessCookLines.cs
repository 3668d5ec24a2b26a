/*
 * Loads and serves named groups of text lines for the mess cook and food commentary. On first use,
 * each of the two resources is parsed and then an optional same-named .txt file from the
 * persistent data directory is added to the same groups. Groups are lowercase names in square
 * brackets followed by one line per entry. Pick fills {name}, {rank}, {item} and {role}, skips
 * lines whose tokens cannot be filled, and keeps a per-key recent list so the same caller prefers
 * lines it has not drawn lately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Enterprise.Crew
{
    // The mess bot's lines: bundled resource files plus an optional override
    // file in the persistent data directory, owned by this class so the banter
    // pool stays untouched.
    public static class MessCookLines
    {
        /// <summary>
        /// Length of each key's recent list; once a key has drawn this many lines, the oldest one
        /// can come back as fresh.
        /// </summary>
        public const int Remember = 10;
        /// <summary>
        /// Null until the first access through Groups, which then loads everything once for the
        /// life of the process.
        /// </summary>
        static Dictionary<string, List<string>> groups;
        /// <summary>
        /// Per-key lists of recently picked lines, oldest first; shared by every group, so a key's
        /// history spans all groups it draws from.
        /// </summary>
        static readonly Dictionary<string, List<string>> recent = new Dictionary<string, List<string>>();

        static void Load()
        {
            groups = new Dictionary<string, List<string>>();
            // The cook lines and the food lines fill the same groups.
            foreach (var name in new[] { "MessCookLines", "FoodLines" })
            {
                // A missing resource is skipped, and the override file for the same name is still
                // read.
                var ta = Resources.Load<TextAsset>(name);
                if (ta != null) Parse(ta.text);
                try
                {
                    var override_ = Path.Combine(Application.persistentDataPath, name + ".txt");
                    // The override is parsed after the bundled text, so its lines add to the
                    // groups; lines already present are not added again. Any read error is
                    // swallowed and leaves the bundled lines in place.
                    if (File.Exists(override_)) Parse(File.ReadAllText(override_));
                }
                catch (Exception) { }
            }
            var n = 0; foreach (var l in groups.Values) n += l.Count;
            Debug.Log("[Mess] Cook lines: " + n + " in " + groups.Count + " groups.");
        }

        static void Parse(string text)
        {
            List<string> cur = null;
            // Trim also removes a trailing '\r', so files with Windows line endings parse the
            // same.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    // Header names are lowercased, so lookups must use lowercase names to match.
                    var name = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    if (!groups.TryGetValue(name, out cur)) groups[name] = cur = new List<string>();
                    continue;
                }
                // Text before the first header has no group and is dropped, as are duplicates
                // within a group.
                if (cur != null && !cur.Contains(line)) cur.Add(line);
            }
        }

        static Dictionary<string, List<string>> Groups
        {
            get { if (groups == null) Load(); return groups; }
        }

        public static bool Has(string group)
        {
            List<string> l;
            return Groups.TryGetValue(group, out l) && l.Count > 0;
        }

        public static int Count(string group)
        {
            List<string> l;
            return Groups.TryGetValue(group, out l) ? l.Count : 0;
        }

        // The first n lines of the style group.
        public static List<string> Style(int n)
        {
            var o = new List<string>();
            List<string> l;
            if (Groups.TryGetValue("style", out l))
                for (var i = 0; i < l.Count && o.Count < n; i++) o.Add(l[i]);
            return o;
        }

        static bool Fillable(string line, string name, string rank, string item, string role)
        {
            // A line is usable unless it uses a token whose value is empty: with an empty rank,
            // "{rank} {name}, sit down" is skipped.
            return (name.Length > 0 || line.IndexOf("{name}") < 0)
                && (rank.Length > 0 || line.IndexOf("{rank}") < 0)
                && (item.Length > 0 || line.IndexOf("{item}") < 0)
                && (role.Length > 0 || line.IndexOf("{role}") < 0);
        }

        // One line from a group, tokens filled in; null if nothing fits. Fresh
        // draws for the key first, least recently drawn past that.
        public static string Pick(string group, System.Random rng, string key,
                                  string name, string rank, string item, string role)
        {
            List<string> lines;
            if (!Groups.TryGetValue(group, out lines) || lines.Count == 0) return null;
            // Null arguments become empty strings, so Fillable and Replace never see null.
            name = name ?? ""; rank = rank ?? ""; item = item ?? ""; role = role ?? "";
            // Callers without a key share the "*" history.
            if (string.IsNullOrEmpty(key)) key = "*";
            List<string> recentList;
            if (!recent.TryGetValue(key, out recentList)) recent[key] = recentList = new List<string>();

            var fresh = new List<string>();
            var any = new List<string>();
            for (var i = 0; i < lines.Count; i++)
            {
                if (!Fillable(lines[i], name, rank, item, role)) continue;
                any.Add(lines[i]);
                if (!recentList.Contains(lines[i])) fresh.Add(lines[i]);
            }
            if (any.Count == 0) return null;
            string pick;
            if (fresh.Count > 0) pick = fresh[rng.Next(fresh.Count)];
            else
            {
                // Every fillable line is in the recent list here, and the lowest index is the
                // least recently drawn: with recent [A, B, C], A is picked and the list becomes
                // [B, C, A].
                pick = any[0];
                var best = int.MaxValue;
                foreach (var l in any)
                {
                    var idx = recentList.IndexOf(l);
                    if (idx < best) { best = idx; pick = l; }
                }
            }
            // Moving the pick to the end keeps the list ordered oldest first, and trimming from
            // the front keeps it at Remember entries.
            recentList.Remove(pick);
            recentList.Add(pick);
            while (recentList.Count > Remember) recentList.RemoveAt(0);

            // Tokens are substituted before Tidy, so a name that starts a sentence is capitalised
            // too.
            return Tidy(pick.Replace("{name}", name).Replace("{rank}", rank)
                .Replace("{item}", item).Replace("{role}", role));
        }

        // "Klingon hip steak (bloodied nostril)" reads better as "klingon hip
        // steak" when spoken.
        public static string Spoken(string dish)
        {
            if (string.IsNullOrEmpty(dish)) return "";
            // Only text before an opening bracket at position 1 or later is kept: "Raktajino
            // (iced)" becomes "raktajino", while a name that starts with '(' is kept whole.
            var p = dish.IndexOf('(');
            if (p > 0) dish = dish.Substring(0, p);
            return dish.Trim().ToLowerInvariant();
        }

        // Capitalise the first letter of each sentence; pack lines are written in
        // whatever case reads best.
        public static string Tidy(string s)
        {
            // Walks the characters with a flag meaning "next letter starts a sentence". Whitespace
            // and quotes keep the flag, and any other character clears it: "hi. \"ok\"" becomes
            // "Hi. \"Ok\"", but "3 apples" stays as it is.
            var chars = s.ToCharArray();
            var start = true;
            for (var i = 0; i < chars.Length; i++)
            {
                if (start && char.IsLetter(chars[i])) { chars[i] = char.ToUpperInvariant(chars[i]); start = false; }
                else if (chars[i] == '.' || chars[i] == '!' || chars[i] == '?') start = true;
                else if (!char.IsWhiteSpace(chars[i]) && chars[i] != '"') start = false;
            }
            return new string(chars);
        }
    }
}
