using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Enterprise.Data
{
    /// <summary>
    /// Reads and writes SaveData as small JSON files in a "Saves" folder under
    /// Application.persistentDataPath, one per slot, plus a fixed "autosave" slot.
    /// </summary>
    public static class SaveSystem
    {
        public const string AutosaveSlot = "autosave";

        public static string FolderPath
        {
            get
            {
                // plain user data, kept out of the project's Assets folder
                string folder = Path.Combine(Application.persistentDataPath, "Saves");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        static string PathFor(string slot) => Path.Combine(FolderPath, slot + ".json");

        public static bool Exists(string slot) => File.Exists(PathFor(slot));

        public static void Save(string slot, SaveData data)
        {
            try
            {
                data.savedAtUtc = DateTime.UtcNow.ToString("o");
                string path = PathFor(slot);
                string tmp = path + ".tmp";
                // ToJson's second argument writes indented JSON.
                File.WriteAllText(tmp, JsonUtility.ToJson(data, true));  // pretty, diffable
                // File.Move will not overwrite, so an existing save is deleted first; a failure
                // between the delete and the move leaves only the .tmp file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);  // temp then rename: never leaves a half-written save
            }
            catch (Exception e)
            {
                Debug.LogError("[SaveSystem] Save failed: " + e.Message);
            }
        }

        public static SaveData Load(string slot)
        {
            try
            {
                // A missing slot returns null without logging; a file that cannot be read or
                // parsed also returns null, but logs an error.
                if (!Exists(slot)) return null;
                return JsonUtility.FromJson<SaveData>(File.ReadAllText(PathFor(slot)));
            }
            catch (Exception e)
            {
                Debug.LogError("[SaveSystem] Load failed: " + e.Message);
                return null;
            }
        }

        public static List<SaveSlotInfo> ListSlots()
        {
            var list = new List<SaveSlotInfo>();
            try
            {
                foreach (var file in Directory.GetFiles(FolderPath, "*.json"))
                {
                    // an unrelated .json in the folder would list as a slot and
                    // then fail to load: skip anything that is not a real save
                    string slot = Path.GetFileNameWithoutExtension(file);
                    var probe = Load(slot);
                    if (probe == null || probe.ship == null) continue;
                    DateTime when;
                    // RoundtripKind keeps the UTC kind from the "o" string, so ToLocalTime below
                    // converts correctly; a missing or bad stamp falls back to the file's own
                    // time.
                    if (!DateTime.TryParse(probe.savedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out when))
                        when = File.GetLastWriteTimeUtc(file);
                    list.Add(new SaveSlotInfo { slot = slot, savedAt = when.ToLocalTime() });
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[SaveSystem] Listing saves failed: " + e.Message);
            }
            list.Sort((a, b) => b.savedAt.CompareTo(a.savedAt));  // newest first
            return list;
        }

        /// <summary>
        /// Renames the current autosave to a time-stamped slot, so the next
        /// autosave does not overwrite it.
        /// </summary>
        public static void ArchiveAutosave()
        {
            if (!Exists(AutosaveSlot)) return;
            // Second resolution, so archiving twice within the same second makes the move throw
            // because the target exists; this method does not catch it.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            File.Move(PathFor(AutosaveSlot), PathFor("save_" + stamp));
        }
    }
}
