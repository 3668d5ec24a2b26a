using System;
using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>
    /// One row of the status board.
    /// </summary>
    public class PatientRow
    {
        public int bed;
        public string name;
        public string status;
        /// <summary>
        /// A recovery fraction, shown on the status board.
        /// </summary>
        public float recovery;
        public bool player;

        /// <summary>The id of this row's occupant.</summary>
        public string crewId;
    }

    /// <summary>
    /// One biobed: its index, its seat and its path in the bay.
    /// </summary>
    public class BiobedInfo
    {
        public int index;
        public Transform seat;
        public string path;
    }

    /// <summary>
    /// Privacy touch panel beside a ward bed.
    /// </summary>
    public class PrivacyButton : MonoBehaviour
    {
        public Renderer lamp;
    }

    /// <summary>
    /// Serializable, so a privacy on/off message can be sent as data.
    /// </summary>
    [Serializable]
    class PrivacyMsg
    {
        public bool on;
    }
}
