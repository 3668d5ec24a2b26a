using System;
using System.Collections.Generic;

namespace Enterprise.Data
{
    /// <summary>
    /// The ship as saved: its absolute place and attitude, how fast it is
    /// going, warp factor, and what state its systems are in.
    /// </summary>
    [Serializable]
    public class ShipState
    {
        // Absolute position (metres) and heading (degrees).
        public float posX, posY, posZ;
        public float speed;             // metres per second
        public float yaw, pitch;        // the ship's own heading, degrees
        public float targetYaw, targetPitch;
        public float impulse;           // throttle
        public int warpFactor;          // 0 = impulse
        public bool autopilot;
        public bool engineeringInit;

        public string shipName = "USS Enterprise";
        public float hull = 1f;         // 0..1
        public float shields = 1f;      // 0..1
        public float coreTemp;          // warp core temperature
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        public int navTarget = -1;
        public int sciTarget = -1;
        public int sensorRange = 1;     // 0 Close, 1 Normal, 2 Long
        public bool autoEngineer = true;
        // which objects the player has already scanned, as a bitmask
        public int scannedMask;

        public int version = 4;

        /// <summary>
        /// Saved as a list, so a lookup is a linear search by id; with duplicate ids, GetSystem
        /// returns the first.
        /// </summary>
        public List<ShipSystemState> systems = new List<ShipSystemState>();

        /// <summary>
        /// What a brand-new ship comes up as: every field at its default, and
        /// the ship's systems listed.
        /// </summary>
        public static ShipState CreateDefault()
        {
            var s = new ShipState();  // position, speed and heading are already whatever these fields default to
            s.systems.Add(new ShipSystemState("impulse", "Impulse Engines"));
            s.systems.Add(new ShipSystemState("warp", "Warp Drive"));
            s.systems.Add(new ShipSystemState("sensors", "Sensors"));
            s.systems.Add(new ShipSystemState("shields", "Shield Generators"));
            s.systems.Add(new ShipSystemState("weapons", "Weapons"));
            s.systems.Add(new ShipSystemState("lifesupport", "Life Support"));
            s.systems.Add(new ShipSystemState("core", "Warp Core"));
            return s;
        }

        public ShipSystemState GetSystem(string id)
        {
            for (int i = 0; i < systems.Count; i++)
                if (systems[i].id == id) return systems[i];
            return null;
        }
    }

    [Serializable]
    public class ShipSystemState
    {
        public string id;           // "impulse", "warp", "shields", ...
        public string displayName;
        public float integrity = 1f; // 0..1
        public bool online = true;
        public float power = 100f;
        public bool repairing;       // a repair is in progress

        /// <summary>
        /// The serializer needs a parameterless constructor to build entries when loading.
        /// </summary>
        public ShipSystemState() { }
        public ShipSystemState(string id, string displayName)
        {
            this.id = id; this.displayName = displayName;
        }
    }
}
