using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck
{
    /// <summary>
    /// Sickbay hooks, registered by whoever owns the crew model.
    /// Null = not registered.
    /// </summary>
    public static class SickbayHooks
    {
        /// <summary>
        /// Each hook is a static field; assigning replaces any earlier registration.
        /// </summary>
        public static Func<List<PatientRow>> Patients;

        public static Func<string> Doctor;

        public static Func<string> Nurse;

        public static Func<float> RecoveryBoost;

        /// <summary>
        /// Callers must check for null before invoking.
        /// </summary>
        public static Action<int> InjureRandom;
    }
}
