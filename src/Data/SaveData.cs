using System;

namespace Enterprise.Data
{
    /// <summary>
    /// Everything written to one save slot, as one JSON file (plain text).
    /// </summary>
    [Serializable]
    public class SaveData
    {
        public ShipState ship;
        /// <summary>
        /// ListSlots reads this to order the slots.
        /// </summary>
        public string savedAtUtc;   // round-trip ISO 8601 UTC time of the save
        public int version = 1;
    }

    /// <summary>One entry in an Open / Save As list.</summary>
    public class SaveSlotInfo
    {
        public string slot;           // file name, no extension
        public DateTime savedAt;      // local time, for display
    }
}
