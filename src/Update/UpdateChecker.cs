using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Enterprise.Net;

namespace Enterprise.Update
{
    public enum UpdateState { Unchecked, Checking, UpToDate, Newer, Failed }

    [Serializable]
    public class UpdateFile
    {
        public string url = "";
        public long   size;
        public string sha256 = "";
    }

    /// <summary>
    /// What the server says about the newest build. Field names match the json, so
    /// JsonUtility needs no attributes. Platform entries that are missing stay harmless.
    /// </summary>
    [Serializable]
    public class VersionInfo
    {
        public int    build;
        public string version = "";
        public string notes   = "";
        public string page    = "";
        public UpdateFile windows = new UpdateFile();
        public UpdateFile android = new UpdateFile();
        public UpdateFile mac     = new UpdateFile();

        public UpdateFile ForThisPlatform()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                // Null entries from the json fall back to an empty file, so callers never get
                // null.
                case RuntimePlatform.OSXEditor:          return mac     ?? new UpdateFile();
                case RuntimePlatform.Android:            return android ?? new UpdateFile();
                default:                                 return windows ?? new UpdateFile();
            }
        }
    }

    /// <summary>
    /// Asks the server for the newest build and compares it with the one running.
    /// The address is read from a small text file so it can be changed without
    /// installing anything.
    /// </summary>
    public class UpdateChecker : MonoBehaviour
    {
        public static UpdateChecker Instance { get; private set; }
        public static UpdateState   State    { get; private set; } = UpdateState.Unchecked;
        public static VersionInfo   Info     { get; private set; }
        public static string        Error    { get; private set; }
        public static event Action  Changed;

        public const string DefaultBase = "https://updates.example.com/enterprise/";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Instance == null)
            {
                var g = new GameObject("UpdateChecker");
                DontDestroyOnLoad(g);
                g.AddComponent<UpdateChecker>();
            }
            // Runs even when an instance already exists, so every scene load checks again.
            CheckNow(true);
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>File that carries the address: one line, the folder of the build. Kept next to the relay file.</summary>
        public static string ConfigFile =>
            Path.Combine(Path.GetDirectoryName(NetSession.RelayFile), "update.txt");

        /// <summary>The address from the file, or the built-in one if there is none.</summary>
        public static string BaseUrl
        {
            get
            {
                string addr = DefaultBase;
                try
                {
                    // The first line that is not blank and not a # comment wins; an unreadable
                    // file falls back to the default.
                    if (File.Exists(ConfigFile))
                        foreach (var raw in File.ReadAllLines(ConfigFile))
                        {
                            string t = raw.Trim();
                            if (t.Length == 0 || t.StartsWith("#")) continue;
                            addr = t;
                            break;
                        }
                }
                catch (Exception) { }
                // A trailing slash is added so "version.json" appends as a file inside the folder.
                return addr.EndsWith("/") ? addr : addr + "/";
            }
        }

        public static bool IsAllowedUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
            // Plain http is accepted only for local testing on this machine.
            return u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && (u.Host == "localhost" || u.Host == "127.0.0.1"));
        }

        /// <summary>
        /// Always true: the gate is shown whenever the server has a newer build.
        /// </summary>
        public static bool GateAllowed => true;

        public static bool MustUpdate => State == UpdateState.Newer && GateAllowed;

        /// <summary>Asks the server again. Checks within five seconds of the last one are skipped unless forced.</summary>
        public static void CheckNow(bool force)
        {
            // A check already running is never doubled, even when forced.
            if (Instance == null || State == UpdateState.Checking) return;
            if (!force && Time.unscaledTime - lastCheck < 5f) return;
            Instance.StartCoroutine(Instance.Check());
        }

        /// <summary>
        /// Starts far in the past so the first unforced check is never throttled.
        /// </summary>
        private static float lastCheck = -100f;

        private IEnumerator Check()
        {
            State = UpdateState.Checking;
            Error = "";
            lastCheck = Time.unscaledTime;
            Raise();

            string baseUrl = BaseUrl;
            if (!IsAllowedUrl(baseUrl)) { Fail("The update address must start with https://"); yield break; }
            // The tick count makes each address unique, so caches cannot serve an old
            // version.json.
            string url = baseUrl + "version.json?cb=" + DateTime.UtcNow.Ticks;

            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 6;
                req.SetRequestHeader("Cache-Control", "no-cache");
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Fail(req.error); yield break; }

                VersionInfo info = null;
                try { info = JsonUtility.FromJson<VersionInfo>(req.downloadHandler.text); }
                catch (Exception) { }
                // A build of zero or less means the json lacked the field or failed to parse,
                // since build defaults to 0.
                if (info == null || info.build <= 0) { Fail("version.json is not valid"); yield break; }

                Info  = info;
                // An equal or lower server build counts as up to date, so rolling back never shows
                // the gate.
                State = info.build > BuildInfo.Number ? UpdateState.Newer : UpdateState.UpToDate;
            }
            Debug.Log("[Update] Server has build " + Info.build + ", this is build " + BuildInfo.Number + " -> " + State);
            Raise();
        }

        private void Fail(string why)
        {
            State = UpdateState.Failed;
            Error = why ?? "";
            Debug.LogWarning("[Update] Could not check for updates: " + Error);
            Raise();
        }

        private static void Raise() { Changed?.Invoke(); }
    }
}
