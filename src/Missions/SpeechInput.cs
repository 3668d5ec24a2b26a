/*
 * Holds the speech settings and a Transcribed event, but Setup and Toggle only set a status
 * message. Available stays false, so callers can check it and fall back to typed input.
 */
using System;
using UnityEngine;

namespace Enterprise.Missions
{
    /// <summary>Push-to-talk speech input. In this build voice is not installed:
    /// Toggle only reports that typing is the way in.</summary>
    public class SpeechInput : MonoBehaviour
    {
        [Tooltip("auto, en or nl")]
        public string language = "auto";

        [Tooltip("Leave empty for the default microphone.")]
        public string microphoneDevice = "";
        public int maxRecordSeconds = 30;

        public static SpeechInput Instance { get; private set; }

        public event Action<string> Transcribed;
        public bool Available { get; private set; }
        public bool Listening { get; private set; }
        public string Status { get; private set; }

        void Awake()
        {
            // The last instance to wake becomes Instance.
            Instance = this;
            Setup();
        }

        void Raise(string text)
        {
            // The null check avoids a NullReferenceException when no handler is subscribed.
            if (Transcribed != null) Transcribed(text);
        }

        void Setup()
        {
            Available = false;
            Status = "Speech not installed (typing only). See README.";
        }

        public void Toggle()
        {
            Status = "Speech not installed (typing only). See README.";
        }
    }
}
