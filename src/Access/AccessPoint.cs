using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Access
{
    /// <summary>Marks a terminal (or a lock, or a gate) as one that asks for credentials. Put it on the same object
    /// as whatever sits in the chair or presses the button; everything below answers to it.</summary>
    public class AccessPoint : MonoBehaviour
    {
        /// <summary>
        /// Only enabled points are listed; a disabled point can't be found by Find.
        /// </summary>
        public static readonly List<AccessPoint> All = new List<AccessPoint>();

        [Tooltip("Unique id, used by grants and requests. Empty = the object's name without \"Station_\".")]
        public string accessId = "";
        [Tooltip("Name shown in the PADD. Empty = the id.")]
        public string displayName = "";
        [Range(1, 5)]
        public int requiredClearance = 4;
        [Tooltip("Optional: this player (by name) always passes here, for example the owner of a quarters door.")]
        public string ownerName = "";
        [Tooltip("Optional: more players (by name) who always pass here, for example the second occupant of a bunk room.")]
        public List<string> extraOwners = new List<string>();
        [Tooltip("Optional: the station this point guards (Helm, Ops, Comms, Science, Engineering, Tactical, ...).")]
        public string stationId = "";
        [Tooltip("Optional: players with one of these roles (Role numbers, for example Doctor and Nurse) always pass here.")]
        public List<int> allowedRoles = new List<int>();

        public string Id
        {
            get
            {
                if (!string.IsNullOrEmpty(accessId)) return accessId;
                // With no accessId, for example "Station_Helm" gives "Helm"; renaming the object
                // changes the id that grants and requests point to.
                return gameObject.name.Replace("Station_", "");
            }
        }
        public string DisplayName
        {
            get { return !string.IsNullOrEmpty(displayName) ? displayName : Id; }
        }

        public bool IsOwner(string playerName)
        {
            // An empty or null name never counts as an owner, even when ownerName is also empty.
            if (string.IsNullOrEmpty(playerName)) return false;
            // Names are matched without regard to case.
            if (!string.IsNullOrEmpty(ownerName) && string.Equals(ownerName, playerName, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (extraOwners != null)
                for (int i = 0; i < extraOwners.Count; i++)
                    if (string.Equals(extraOwners[i], playerName, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public static AccessPoint Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // First match wins, so two points with the same Id hide the later one.
            for (int i = 0; i < All.Count; i++) if (All[i] != null && All[i].Id == id) return All[i];
            return null;
        }

        /// <summary>The access point a player is standing at - from the chair they sit in.</summary>
        public static AccessPoint Above(Transform t)
        {
            // Searches from the seat upward, so the point can sit on any ancestor of the chair.
            return t != null ? t.GetComponentInParent<AccessPoint>() : null;
        }

        /// <summary>Marks every station and the captain's chair as an access point with a default clearance, once the
        /// bridge is up. Anything already carrying an AccessPoint is left as the map modder set it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AddBridgeDefaults()
        {
            int added = 0;
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                // Matching goes by object name, so renaming a console in the scene drops it from
                // these defaults.
                bool station = t.name.StartsWith("Station_");
                bool chair = t.name == "CaptainChair";
                if (!station && !chair) continue;
                if (t.GetComponent<AccessPoint>() != null) continue;          // a map already graded this console
                var ap = t.gameObject.AddComponent<AccessPoint>();
                if (chair)
                {
                    ap.accessId = "CaptainChair"; ap.displayName = "Captain's chair";
                    // Only command clearance (5) passes the chair by clearance alone.
                    ap.requiredClearance = 5;
                }
                else
                {
                    ap.stationId = t.name.Replace("Station_", "");
                    ap.requiredClearance = 4;
                }
                added++;
            }
            // The log lists every registered point, not only the ones just added.
            if (added > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var ap in All) sb.Append(ap.Id).Append(" (").Append(ap.requiredClearance).Append(")  ");
                UnityEngine.Debug.Log("[Access] " + All.Count + " access points: " + sb);
            }
        }
    }
}
