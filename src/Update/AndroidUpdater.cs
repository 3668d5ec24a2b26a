/*
 * Installs a newer Android build in place once the update gate's button is clicked. It checks that
 * the server entry has an allowed address and a checksum, then asks the Java installer plugin
 * whether this app may install packages. It then downloads the apk into the persistent updates
 * folder through UpdateIO, verifies its sha256 and hands it to the system installer. Three flags
 * carry the state between clicks and returns to the app: running blocks a second start,
 * waitingForPermission makes a return re-check the permission, and installOpened makes a return
 * report an unfinished install. A verified apkPath lets a later click reopen the installer without
 * downloading again.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Enterprise.Update
{
    /// <summary>
    /// Android logic. The apk has to be downloaded into the app's own storage first and
    /// then opened for install: the file:// URI Unity itself uses is refused by the
    /// package installer on Android 7 and later (FileUriExposedException), and a content://
    /// URI can only be served from our own process.
    /// </summary>
    public class AndroidUpdater : MonoBehaviour
    {
        private const string Plugin = "com.enterprise.update.ApkInstaller";
        private bool running, waitingForPermission, installOpened;
        private string apkPath = "";
        /// <summary>
        /// Build number of the apk in apkPath, used only in the status text shown once the
        /// installer is open.
        /// </summary>
        private int apkBuild;

        private static string UpdatesDir => Path.Combine(Application.persistentDataPath, "updates");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Application.platform != RuntimePlatform.Android) return;
            if (FindFirstObjectByType<AndroidUpdater>() != null) return;
            // Only on Android, and only once; the object survives scene loads, so its
            // UpdateClicked subscription from Awake stays in place.
            DontDestroyOnLoad(new GameObject("AndroidUpdater").AddComponent<AndroidUpdater>().gameObject);
        }

        private void Awake()
        {
            UpdateGate.UpdateClicked += OnClick;
            // Apks left over from earlier runs are thrown away.
            try
            {
                // apkPath also starts empty, so a file from an earlier run is never offered.
                // Delete errors are swallowed, so a locked file does not stop startup.
                if (Directory.Exists(UpdatesDir))
                    foreach (var f in Directory.GetFiles(UpdatesDir, "*.apk")) File.Delete(f);
            }
            catch (Exception) { }
        }

        private void OnDestroy() { UpdateGate.UpdateClicked -= OnClick; }

        private static AndroidJavaObject Activity()
        {
            using var up = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            return up.GetStatic<AndroidJavaObject>("currentActivity");
        }

        /// <summary>Null when the plugin is missing (a build made before it was added).</summary>
        private static bool? CanInstall()
        {
            try
            {
                using var act = Activity();
                using var p = new AndroidJavaClass(Plugin);
                // Any exception turns into null, not only a missing class, and Run reports null as
                // a build without the plugin.
                return p.CallStatic<bool>("canInstall", act);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Update] Installer plugin: " + e.Message);
                return null;
            }
        }

        private static void OpenInstallSettings()
        {
            using var act = Activity();
            using var p = new AndroidJavaClass(Plugin);
            p.CallStatic("openInstallSettings", act);
        }

        private static string OpenInstaller(string path)
        {
            try
            {
                using var act = Activity();
                using var p = new AndroidJavaClass(Plugin);
                // OpenSystemInstaller treats a null or empty return as success and anything else
                // as error text. Returning an exception's message sends a missing plugin down that
                // same path.
                return p.CallStatic<string>("install", act, path);
            }
            catch (Exception e) { return e.Message; }
        }

        // -------- Flow

        private void OnClick()
        {
            if (running) return;
            // A verified apk from an earlier click is reopened instead of being downloaded again.
            // File.Exists covers the file having been removed since.
            if (apkPath.Length > 0 && File.Exists(apkPath)) { OpenSystemInstaller(); return; }
            StartCoroutine(Run());
        }

        private void Fail(string why)
        {
            // Clearing running lets the next click start over.
            running = false;
            Debug.LogWarning("[Update] " + why);
            var g = UpdateGate.Instance;
            if (g == null) return;
            g.SetBusy(false);
            g.SetButtonText("TRY AGAIN");
            g.SetStatus("Update failed: " + why);
            g.SetProgress(0f);
        }

        /// <summary>Came back after switching the setting on. Check again and carry on.</summary>
        private void OnApplicationFocus(bool focus)
        {
            // A return to the app matters only while the gate is up and no download is running.
            if (!focus || running) return;
            var g = UpdateGate.Instance;
            if (g == null || !UpdateGate.IsShown) return;

            if (waitingForPermission)
            {
                // Once the permission is granted, the download starts straight away without
                // another click.
                if (CanInstall() == true) { waitingForPermission = false; StartCoroutine(Run()); }
                else
                {
                    g.SetStatus("The switch is still off. Press the button to open the page again and turn on " +
                                "\"Allow from this source\" for this game.");
                    g.SetButtonText("TRY AGAIN");
                }
                return;
            }

            // Back here after the installer came up without the installation being finished.
            if (installOpened)
            {
                // Cleared so the message appears once per trip to the installer.
                installOpened = false;
                g.SetStatus("The installation was not finished. Press the button to open the installer again.");
                g.SetButtonText("INSTALL AGAIN");
            }
        }

        private IEnumerator Run()
        {
            var g = UpdateGate.Instance;
            var info = UpdateChecker.Info;
            if (g == null || info == null) yield break;

            if (Application.platform != RuntimePlatform.Android)
            {
                g.SetStatus("Updating itself only works on the phone.");
                yield break;
            }

            var f = info.android;
            if (f == null || string.IsNullOrEmpty(f.url)) { Fail("The server has no Android download for this build."); yield break; }
            if (!UpdateChecker.IsAllowedUrl(f.url)) { Fail("The download address must start with https://"); yield break; }
            if (string.IsNullOrEmpty(f.sha256))
            { Fail("The server gave no checksum, so the download could not be checked."); yield break; }

            // The permission check comes before running is set. Because of this, leaving for the
            // settings page does not block OnApplicationFocus, which ignores returns while
            // running.
            bool? can = CanInstall();
            if (can == null)
            { Fail("This build has no installer plugin. Install the new version by hand from the download page."); yield break; }
            if (can == false)
            {
                waitingForPermission = true;
                g.SetBusy(false);
                g.SetButtonText("I TURNED IT ON");
                g.SetStatus("Android asks for your OK once. On the page that opens, turn on " +
                            "\"Allow from this source\", then press back to return here.");
                OpenInstallSettings();
                yield break;
            }
            waitingForPermission = false;

            running = true;
            // Cleared first, so a failed or half-finished download is never handed to the
            // installer.
            apkPath = "";
            g.SetBusy(true); g.SetProgress(0f); g.SetStatus("Starting the download...");

            // The file name carries the server's build; for example, build 42 gives
            // Enterprise_42.apk in the updates folder.
            string path = Path.Combine(UpdatesDir, "Enterprise_" + info.build + ".apk");
            var r = new UpdateResult();
            // The same result object serves both steps, since each one resets ok before filling
            // it.
            yield return UpdateIO.Download(f.url, path, f.size, (p, bytes) =>
            {
                g.SetProgress(p);
                g.SetStatus("Downloading... " + UpdateIO.Mb(bytes) + (f.size > 0 ? " of " + UpdateIO.Mb(f.size) : ""));
            }, r);
            if (!r.ok) { Fail(r.error); yield break; }

            g.SetProgress(1f);
            g.SetStatus("Checking the download...");
            yield return UpdateIO.VerifySha256(path, f.sha256, r);
            if (!r.ok) { Fail(r.error); yield break; }

            apkPath = path;
            apkBuild = info.build;
            // running is cleared before the installer opens, so the return from it can show the
            // unfinished-install message.
            running = false;
            OpenSystemInstaller();
        }

        /// <summary>Hands the downloaded file to the package installer.</summary>
        private void OpenSystemInstaller()
        {
            var g = UpdateGate.Instance;
            string err = OpenInstaller(apkPath);
            if (!string.IsNullOrEmpty(err))
            {
                apkPath = "";
                Fail(err);
                return;
            }
            // Set even without a gate, because OnApplicationFocus reads it when the player comes
            // back from the installer.
            installOpened = true;
            if (g == null) return;
            g.SetBusy(false);
            g.SetButtonText("INSTALL AGAIN");
            g.SetProgress(1f);
            g.SetStatus("The Android installer is open. Tap Install, then Open to start build " + apkBuild + ".");
        }
    }
}
