// Stand-in for Unity (UnityEngine): Application (paths under EngineHost.DataFolder, platform, quit) and RuntimePlatform.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        Android = 11,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        static string Root => Path.GetFullPath(EngineHost.DataFolder ?? AppContext.BaseDirectory);

        static string Folder(params string[] parts)
        {
            string path = Root;
            foreach (var p in parts) path = Path.Combine(path, p);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string persistentDataPath => Folder("persistent");
        public static string dataPath => Folder("data");
        public static string streamingAssetsPath => Folder("data", "StreamingAssets");

        /// <summary>
        /// Fixed at LinuxPlayer and not mobile whatever the host is; Unity reports the platform
        /// actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;

        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static void Quit() { EngineHost.QuitRequested = true; }

        public static void OpenURL(string url) { Debug.WriteInternal("OpenURL: " + url); }
    }
}
