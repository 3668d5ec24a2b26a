// Stand-in for Unity (UnityEngine): Time. Game time advances 1/60 s per frame, so runs are repeatable.
namespace UnityEngine
{
    public static class Time
    {
        internal const double FrameSeconds = 1.0 / 60.0;
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_Realtime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        static float s_TimeScale = 1f;
        static float s_FixedDeltaTime = 0.02f;

        // Inside FixedUpdate Unity reports the fixed clock through time and deltaTime.
        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;
        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static int frameCount => s_FrameCount;
        /// <summary>
        /// Here this is the frame count times 1/60 s, the same as unscaledTime, not wall-clock time
        /// as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Realtime;

        public static float fixedDeltaTime
        {
            get => s_FixedDeltaTime;
            set => s_FixedDeltaTime = value < 0.0001f ? 0.0001f : value;
        }

        public static float timeScale
        {
            get => s_TimeScale;
            set
            {
                if (value < 0f || value > 100f || float.IsNaN(value))
                {
                    Debug.LogError("Time.timeScale is out of range. Needs to be between 0 and 100.");
                    return;
                }
                s_TimeScale = value;
            }
        }

        internal static void BeginFrame()
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = (float)FrameSeconds;
            s_UnscaledTime = s_FrameCount * FrameSeconds;
            s_Realtime = s_UnscaledTime;
            double dt = FrameSeconds * s_TimeScale;
            s_DeltaTime = (float)dt;
            s_Time += dt;
        }
    }
}
