// Stand-in for Unity (UnityEngine): Screen (a 1920x1080 display; resolution changes land at the end of the frame, as in Unity).
namespace UnityEngine
{
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }

    public enum ScreenOrientation { LandscapeLeft = 3, AutoRotation = 5 }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        /// <summary>
        /// The display is fixed at 1920x1080 here, whereas Unity reports the real monitor through
        /// currentResolution and the screen size.
        /// </summary>
        const int DisplayWidth = 1920, DisplayHeight = 1080;

        static int curWidth = DisplayWidth, curHeight = DisplayHeight;
        static FullScreenMode curMode = FullScreenMode.FullScreenWindow;

        // A requested change, applied once the frame it was asked in has finished.
        static bool pending;
        static int pendingFrame, pendingWidth, pendingHeight;
        static FullScreenMode pendingMode;

        static void Settle()
        {
            if (pending && Time.frameCount > pendingFrame)
            {
                pending = false;
                curWidth = pendingWidth; curHeight = pendingHeight; curMode = pendingMode;
            }
        }

        static void Request(int width, int height, FullScreenMode mode)
        {
            Settle();
            pending = true; pendingFrame = Time.frameCount;
            pendingWidth = width; pendingHeight = height; pendingMode = mode;
        }

        public static int width { get { Settle(); return curWidth; } }
        public static int height { get { Settle(); return curHeight; } }

        public static Resolution currentResolution => new Resolution { width = DisplayWidth, height = DisplayHeight };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0) return;
            Request(width, height, fullscreenMode);
        }

        public static FullScreenMode fullScreenMode
        {
            get { Settle(); return curMode; }
            set { Settle(); if (pending) pendingMode = value; else Request(curWidth, curHeight, value); }
        }

        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
    }
}
