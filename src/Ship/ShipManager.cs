using Enterprise.Crew;
using Enterprise.Data;
using Enterprise.Missions;
using UnityEngine;

namespace Enterprise.Ship
{
    /// Owns the ship's state. ONE ship for everyone: the hull, the crew, the duty rosters,
    /// the autosave: all one, and the game is the same one whoever is on the bridge.
    public class ShipManager : MonoBehaviour
    {
        public float autosaveSeconds = 60f;
        public static ShipManager Instance { get; private set; }

        public ShipState State { get; private set; }
        private float nextAutosave;

        void Awake()
        {
            // A duplicate manager destroys itself, so the first one keeps the single shared ship.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            var loaded = SaveSystem.Load(SaveSystem.AutosaveSlot);
            if (loaded != null && loaded.ship != null)
            {
                State = loaded.ship;
                Debug.Log("[ShipManager] Continued from autosave.");
            }
            else
            {
                State = ShipState.CreateDefault();
                Debug.Log("[ShipManager] New ship created.");
            }
            Debug.Log($"[ShipManager] Saves folder: {SaveSystem.FolderPath}");
            // Autosave timing uses unscaled time, so pausing with timeScale 0 does not stop it.
            nextAutosave = Time.unscaledTime + autosaveSeconds;
        }

        void Update()
        {
            if (Time.unscaledTime >= nextAutosave)
            {
                nextAutosave = Time.unscaledTime + autosaveSeconds;
                SaveNow();
            }
        }

        public void SaveNow()
        {
            // Only the host saves the ship; a client takes what it is given.
            if (NetGate.IsClient) return;
            SaveSystem.Save(SaveSystem.AutosaveSlot, new SaveData { ship = State });
        }

        public void NewGame()
        {
            if (NetGate.IsClient) return;
            // Saved and archived before the state is replaced and saved, so the old game survives
            // when the new ship overwrites the autosave.
            SaveNow();
            SaveSystem.ArchiveAutosave();
            State = ShipState.CreateDefault();
            SaveNow();
            // The static resets come after the new state exists and is saved.
            MissionManager.ResetAllStatic();
            CrewManager.ResetAllStatic();
            Debug.Log("[ShipManager] New game started. Old autosave kept.");
        }

        /// Load a save slot and make it the ship. Returns false if missing.
        public bool LoadSlot(string slot)
        {
            // On a client this returns false like a missing slot, so the caller cannot tell the
            // two apart.
            if (NetGate.IsClient) return false;
            var loaded = SaveSystem.Load(slot);
            if (loaded == null || loaded.ship == null) return false;
            if (slot != SaveSystem.AutosaveSlot)
            {
                // Keep what we had, then become the loaded ship (it will also be re-saved as autosave).
                SaveNow();
                SaveSystem.ArchiveAutosave();
                State = loaded.ship;
                SaveNow();
            }
            else
            {
                State = loaded.ship;
            }
            Debug.Log($"[ShipManager] Loaded save {slot}.");
            return true;
        }

        /// Back to your own ship (the autosave).
        public void ReloadOwn()
        {
            // Runs on clients too and reads the local autosave, with a default ship when none is
            // found. Unlike LoadSlot, it does not save.
            var l = SaveSystem.Load(SaveSystem.AutosaveSlot);
            State = (l != null && l.ship != null) ? l.ship : ShipState.CreateDefault();
            Debug.Log("[ShipManager] Back to your own ship.");
        }

        void OnApplicationQuit() => SaveNow();
    }
}
