// Stand-in for Unity (UnityEngine): PlayerPrefs, kept in DataFolder/playerprefs.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's PlayerPrefs, this stub has no SetFloat, GetFloat, DeleteKey or DeleteAll,
    /// although float entries found in the JSON file are still loaded.
    /// </summary>
    public class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> prefs;  // int, float or string per key

        static string FilePath => Path.Combine(Path.GetFullPath(EngineHost.DataFolder ?? AppContext.BaseDirectory), "playerprefs.json");

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                string path = FilePath;
                if (!File.Exists(path)) return prefs;
                try
                {
                    using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        {
                            if (p.Value.ValueKind != JsonValueKind.Object) continue;
                            foreach (JsonProperty v in p.Value.EnumerateObject())
                            {
                                if (v.Name == "int" && v.Value.TryGetInt32(out int i)) prefs[p.Name] = i;
                                else if (v.Name == "float" && v.Value.TryGetSingle(out float f)) prefs[p.Name] = f;
                                else if (v.Name == "string" && v.Value.ValueKind == JsonValueKind.String) prefs[p.Name] = v.Value.GetString();
                            }
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message); }
                return prefs;
            }
        }

        static void Write()
        {
            string path = FilePath;
            if (prefs == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (var kv in prefs)
                    {
                        w.WriteStartObject(kv.Key);
                        if (kv.Value is int i) w.WriteNumber("int", i);
                        else if (kv.Value is float f) w.WriteNumber("float", f);
                        else w.WriteString("string", (string)kv.Value);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            // Each set rewrites the whole file at once, whereas Unity keeps changes in memory
            // until Save is called or the application quits.
            lock (gate) { Prefs[key] = value; Write(); }
        }
        static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return key != null && Prefs.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key) => Get(key, 0);
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static bool HasKey(string key) { lock (gate) return key != null && Prefs.ContainsKey(key); }
        public static void Save() { lock (gate) { if (prefs != null) Write(); } }
    }
}
