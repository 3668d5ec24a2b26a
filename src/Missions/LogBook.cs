/*
 * Keeps two capped lists of log entries, ship events and captain entries, each stamped with
 * GameClock's stardate text and play seconds, and stores them as JSON under the persistent data
 * path. Awake sets the static Instance and loads the file. Every change goes through Touch, which
 * marks the book dirty and raises Changed. Update saves once more than five seconds of frame time
 * have built up while dirty, and disable and quit save as well. New local entries go out through
 * NetSink, while remote entries come in through AddRemote or ApplyRemoteAll and are not sent on
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Enterprise.Missions
{
    // The ship's deck log: "Stardate 2259.1 ..." entries accumulated while playing,
    // grouped into 'Ship's Log' and 'Captain's Log'. Saved locally so the log survives
    // between sessions.
    public class LogBook : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the LogBook that woke last is the one used; ResetAllStatic deletes the
        /// file directly when this is null.
        /// </summary>
        public static LogBook Instance { get; private set; }
        // Network hook: invoked for each new entry so it can be synchronised to other clients.
        public static Action<LogEntry, bool> NetSink;

        /// <summary>
        /// Replaced as a whole by Load, ResetAll and ApplyRemoteAll, each of which leaves both
        /// lists non-null.
        /// </summary>
        public LogBookData Data { get; private set; }
        public event System.Action Changed;

        /// <summary>
        /// Per-list cap enforced by Trim, which drops entries from the front, the oldest first.
        /// </summary>
        public int maxEntries = 300;

        /// <summary>
        /// Cleared only by a successful Save, so a failed write is retried on later frames.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Seconds of frame time summed since the book became dirty; reset only by a successful
        /// Save.
        /// </summary>
        private float saveTimer;
        private string lastShipText;
        private float lastShipAt = -100f;

        static string FilePath => Path.Combine(Application.persistentDataPath, "Saves", "logbook.json");

        void Awake()
        {
            Instance = this;
            Load();
        }

        void Update()
        {
            if (!dirty) return;
            saveTimer += Time.deltaTime;
            if (saveTimer > 5f) Save();
        }

        void OnDisable() { Save(); }
        void OnApplicationQuit() { Save(); }

        // ----- capture -----

        // A system event: mission outcome, cascade warning, station report.
        public void AddShip(string text, bool danger)
        {
            // Empty text is dropped, and no ship entry is created at all while NetGate.IsClient is
            // true.
            if (string.IsNullOrEmpty(text) || NetGate.IsClient) return;
            // collapse identical consecutive entries fired within a few seconds
            if (text == lastShipText && (GameClock.PlaySeconds - lastShipAt) < 4f) return;
            // The time is updated only when an entry is accepted: the same text at 10s, 13s and
            // 16s keeps 10s, drops 13s (3 < 4) and keeps 16s (6 ≥ 4).
            lastShipText = text;
            lastShipAt = GameClock.PlaySeconds;

            var e = new LogEntry { stardate = GameClock.Stardate(), t = GameClock.PlaySeconds, text = text, danger = danger };
            Data.ship.Add(e);
            Trim(Data.ship);
            Touch();

            // The second argument, false here and true in AddCaptain, tells receivers which list
            // the entry belongs in.
            NetSink?.Invoke(e, false);
        }
        public void AddShip(string text) => AddShip(text, false);

        // A first-person entry, typed or spoken.
        public void AddCaptain(string text, bool spoken)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // When Intercept returns true, the entry is not recorded locally.
            if (NetGate.Intercept("Log.Captain", text, spoken)) return;
            // Captain text is stored trimmed, while ship text is stored exactly as given.
            var e = new LogEntry { stardate = GameClock.Stardate(), t = GameClock.PlaySeconds, text = text.Trim(), spoken = spoken };
            Data.captain.Add(e);
            Trim(Data.captain);
            Touch();

            NetSink?.Invoke(e, true);
        }

        /// <summary>
        /// Rereads the file, so unsaved in-memory entries are lost; Changed is raised without
        /// marking the book dirty.
        /// </summary>
        public void ReloadOwn() { Load(); if (Changed != null) Changed(); }
        /// <summary>
        /// Unlike AddShip, a remote entry gets no duplicate check and no NetSink call.
        /// </summary>
        public void AddRemote(LogEntry e, bool captain)
        {
            if (e == null) return;
            if (captain) { Data.captain.Add(e); Trim(Data.captain); }
            else { Data.ship.Add(e); Trim(Data.ship); }
            Touch();
        }
        /// <summary>
        /// Missing lists are replaced with empty ones so later Add and Trim calls have a list to
        /// work on.
        /// </summary>
        public void ApplyRemoteAll(LogBookData d) { if (d != null) { Data = d; if (Data.ship == null) Data.ship = new List<LogEntry>(); if (Data.captain == null) Data.captain = new List<LogEntry>(); Touch(); } }

        void Trim(List<LogEntry> list) { while (list.Count > maxEntries) list.RemoveAt(0); }
        void Touch() { dirty = true; if (Changed != null) Changed(); }

        // Clears both logs and saves the empty book.
        public void ResetAll()
        {
            Data = new LogBookData();
            // Cleared so that a repeat of the last text right after a reset is still logged.
            lastShipText = null;
            Touch();
            // Written at once rather than waiting for the five-second timer in Update.
            Save();
        }

        public static void ResetAllStatic()
        {
            if (Instance != null) { Instance.ResetAll(); return; }
            // Without a live instance the saved file is deleted, and any file error is ignored.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { }
        }

        // ----- persistence -----

        void Load()
        {
            // Starts empty, so a missing, unreadable or null-parsing file leaves an empty book
            // rather than a stale one.
            Data = new LogBookData();
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonUtility.FromJson<LogBookData>(File.ReadAllText(FilePath));
                    if (loaded != null)
                    {
                        if (loaded.ship == null) loaded.ship = new List<LogEntry>();
                        if (loaded.captain == null) loaded.captain = new List<LogEntry>();
                        Data = loaded;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[LogBook] Could not load logs: " + e.Message); }
        }

        public void Save()
        {
            if (Data == null || NetGate.IsClient) return;
            try
            {
                // Creates the Saves folder if it does not exist yet; the call does nothing when it
                // is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonUtility.ToJson(Data, true));
                dirty = false;
                saveTimer = 0f;
            }
            catch (Exception e) { Debug.LogWarning("[LogBook] Could not save logs: " + e.Message); }
        }
    }
}
