using System;
using UnityEngine;
using Enterprise.Ship;

namespace Enterprise.Missions
{
    /// <summary>
    /// Starbase docking: fly close to a starbase, slow down, and dock. Drifting
    /// away or going to warp undocks the ship again.
    /// </summary>
    public class StarbaseDock : MonoBehaviour
    {
        [Tooltip("Docking range = the body's standoff distance x this.")]
        public float dockRangeFactor = 1.3f;
        [Tooltip("You must be slower than this (game units per second).")]
        public float maxDockSpeed = 150f;
        [Tooltip("Drifting farther than standoff x this undocks you.")]
        public float undockRangeFactor = 2.5f;

        public static StarbaseDock Instance { get; private set; }
        public event Action Changed;

        public bool Docked { get; private set; }
        public string StarbaseName { get; private set; }
        public bool InRange { get; private set; }
        public int NearestIndex { get; private set; }
        public float Distance { get; private set; }
        public float DockRange { get; private set; }

        /// <summary>True when the dock was made by the debug test rather than by
        /// proximity; drifting away does not undock a test dock.</summary>
        public bool Testing { get; private set; }

        float next;

        void Awake()
        {
            Instance = this;
            NearestIndex = -1;
        }

        void Update()
        {
            // Only the host or a single-player game toggles the test dock; a client waits for
            // ApplyRemote.
            if (PadInput.DebugPressed(3) && !NetGate.IsClient)  // starbaseTest
            {
                if (Docked) Undock();
                else { Testing = true; SetDocked(true, "Test Starbase"); }
            }

            if (Time.time < next || !ShipLink.Ready) return;
            next = Time.time + 0.4f;

            int nearest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < ShipLink.BodyCount; i++)
            {
                if (!ShipLink.IsStarbase(i)) continue;
                float d = ShipLink.DistanceTo(i);
                if (d < best) { best = d; nearest = i; }
            }

            // Changed fires once per tick, only when the nearest starbase or the in-range state
            // differs.
            bool stateChanged = nearest != NearestIndex;
            NearestIndex = nearest;
            Distance = nearest >= 0 ? best : 0f;
            DockRange = nearest >= 0 ? ShipLink.Standoff(nearest) * dockRangeFactor : 0f;

            // In range means close enough, out of warp and slow enough.
            bool inRange = nearest >= 0 && best <= DockRange && ShipLink.Warp == 0 &&
                           ShipLink.Speed < maxDockSpeed;
            if (inRange != InRange) { InRange = inRange; stateChanged = true; }

            // Going to warp or drifting off undocks — a test dock only by warp.
            if (Docked && !NetGate.IsClient &&
                (ShipLink.Warp > 0 || (!Testing && (nearest < 0 || best > ShipLink.Standoff(nearest) * undockRangeFactor))))
            {
                // Return here because Undock has already raised Changed through SetDocked.
                Undock();
                return;
            }

            if (stateChanged && Changed != null) Changed();
        }

        public bool Dock()
        {
            // A client hands the request to the network and reports failure locally.
            if (NetGate.Intercept("Dock.Dock")) return false;
            if (Docked || !InRange || NearestIndex < 0) return false;
            ShipLink.AllStop();
            Testing = false;
            SetDocked(true, ShipLink.BodyName(NearestIndex));
            return true;
        }

        /// <summary>Applies a dock state received from the network without
        /// re-running the guards or the local side effects.</summary>
        public void ApplyRemote(bool docked, string name)
        {
            if (Docked == docked && StarbaseName == name) return;
            Docked = docked;
            StarbaseName = docked ? name : null;
            if (Changed != null) Changed();
        }

        public void Undock()
        {
            if (NetGate.Intercept("Dock.Undock")) return;
            if (!Docked) return;
            Testing = false;
            SetDocked(false, null);
        }

        void SetDocked(bool docked, string name)
        {
            // Repeated calls with the same state do nothing, so no duplicate log lines or events
            // appear.
            if (Docked == docked) return;
            Docked = docked;
            StarbaseName = docked ? name : null;
            if (LogBook.Instance != null)
                LogBook.Instance.AddShip(docked ? $"Docked at {name}." : "Undocked from the starbase.", false);
            if (Changed != null) Changed();
        }
    }
}
