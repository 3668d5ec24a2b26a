/*
 * Updates a Windows build in place by handing the file copy to a batch script that runs after the
 * game exits. Boot makes one persistent instance, and Awake hooks UpdateGate's click event and
 * reports a failure marker left by an earlier run. A click starts Run, which checks the server
 * entry, probes write access, downloads and checks the SHA-256, then writes and starts the script
 * and polls its status file. The script writes "staged" before it waits on the game's process id,
 * so the game must quit before any copy begins.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Enterprise.Update
{
    // Updating on Windows. The game cannot overwrite its own program files while they
    // are in use. It downloads and checks the new build while it keeps running, then starts
    // a small helper script and closes. The helper unpacks into a side folder, waits until
    // the game has closed, copies the new files over, and starts the new game from the same
    // place. A failed update writes update_failed.txt, which is reported on the next start.
    public class WindowsUpdater : MonoBehaviour
    {
        /// <summary>
        /// The script's fail routine writes this file into the install folder and removes it after
        /// a successful copy; Awake reads it and then deletes it.
        /// </summary>
        const string FailMarker = "update_failed.txt";

        /// <summary>
        /// Blocks a second Run. It is set only once every check has passed and cleared only by
        /// Fail, since a successful update ends with the game quitting.
        /// </summary>
        bool running;

        /// <summary>
        /// Runs once after the first scene loads. The lookup keeps to a single instance, and
        /// DontDestroyOnLoad keeps it across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Application.platform != RuntimePlatform.WindowsPlayer
                && Application.platform != RuntimePlatform.WindowsEditor)
            {
                return;
            }

            if (FindFirstObjectByType<WindowsUpdater>() == null)
            {
                DontDestroyOnLoad(new GameObject("WindowsUpdater").AddComponent<WindowsUpdater>().gameObject);
            }
        }

        // The folder above the data folder, where the program lives in a built game.
        static string InstallDir
        {
            // In a Windows player, dataPath is the _Data folder beside the executable, so its
            // parent is the folder that holds the executable.
            get { return Path.GetFullPath(Path.Combine(Application.dataPath, "..")); }
        }

        void Awake()
        {
            // Subscribed in the editor as well, so Run can report there that updating needs the
            // built game; the marker check runs only in the player.
            UpdateGate.UpdateClicked += OnClick;

            // Picking up after a failed update: report it once and clear the marker.
            if (Application.platform != RuntimePlatform.WindowsPlayer)
            {
                return;
            }

            try
            {
                var marker = Path.Combine(InstallDir, FailMarker);
                if (File.Exists(marker))
                {
                    UpdateReport.LastFailure = "Last update failed, see update.log";
                    Debug.LogWarning("[Update] The last update failed: " + File.ReadAllText(marker).Trim());
                    File.Delete(marker);
                }
            }
            catch (Exception)
            {
            }
        }

        void OnDestroy()
        {
            UpdateGate.UpdateClicked -= OnClick;
        }

        void OnClick()
        {
            if (!running)
            {
                StartCoroutine(Run());
            }
        }

        /// <summary>
        /// Clearing running and relabelling the button lets the next click start Run again.
        /// </summary>
        void Fail(string why)
        {
            running = false;
            Debug.LogWarning("[Update] " + why);
            var g = UpdateGate.Instance;
            if (g != null)
            {
                g.SetBusy(false);
                g.SetButtonText("TRY AGAIN");
                g.SetStatus("Update failed: " + why);
                g.SetProgress(0f);
            }
        }

        IEnumerator Run()
        {
            var g = UpdateGate.Instance;
            var info = UpdateChecker.Info;
            // If the gate or the server info is missing, nothing is shown and running stays false.
            if (g == null || info == null)
            {
                yield break;
            }

            if (Application.platform != RuntimePlatform.WindowsPlayer)
            {
                g.SetStatus("Updating itself only works in the built game, not in the Unity Editor.");
                yield break;
            }

            var w = info.windows;
            if (w == null || string.IsNullOrEmpty(w.url))
            {
                Fail("The server has no Windows download for this build.");
                yield break;
            }
            if (!UpdateChecker.IsAllowedUrl(w.url))
            {
                Fail("The download address must start with https://");
                yield break;
            }
            if (string.IsNullOrEmpty(w.sha256))
            {
                Fail("The server gave no checksum, so the download could not be checked.");
                yield break;
            }

            var dest = InstallDir;
            // Checks the folder really is writable; never leaves anything behind.
            try
            {
                // The probe is written and removed at once, so a successful check leaves no file
                // behind.
                var probe = Path.Combine(dest, ".update_write_test");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (Exception)
            {
                Fail("The game folder cannot be written to. Move the game out of Program Files (for example to Documents) and try again.");
                yield break;
            }

            // The busy state starts only here, so every earlier return leaves the button usable.
            running = true;
            g.SetBusy(true);
            g.SetProgress(0f);
            g.SetStatus("Starting the download...");

            UpdateIO.CleanTempDir();
            var dir = UpdateIO.TempDir;
            var zip = Path.Combine(dir, "update_" + info.build + ".zip");

            // The download and the checksum step reuse one result object. The callback gets a 0..1
            // fraction and a byte count; a size of zero leaves out the total.
            var r = new UpdateResult();
            yield return UpdateIO.Download(w.url, zip, w.size, (p, bytes) =>
            {
                g.SetProgress(p);
                g.SetStatus("Downloading... " + UpdateIO.Mb(bytes)
                    + (w.size > 0 ? " of " + UpdateIO.Mb(w.size) : ""));
            }, r);
            if (!r.ok)
            {
                Fail(r.error);
                yield break;
            }

            g.SetProgress(1f);
            g.SetStatus("Checking the download...");
            yield return UpdateIO.VerifySha256(zip, w.sha256, r);
            if (!r.ok)
            {
                Fail(r.error);
                yield break;
            }

            string exe;
            try
            {
                // Path of the running executable. The script checks that its file name sits at the
                // top of the archive and relaunches this path.
                exe = Process.GetCurrentProcess().MainModule.FileName;
            }
            catch (Exception e)
            {
                Fail("Cannot find the game program: " + e.Message);
                yield break;
            }

            var script = Path.Combine(dir, "update.bat");
            var statusPath = Path.Combine(dir, "status.txt");
            Process proc;
            try
            {
                // Written as UTF-8 without a byte-order mark, since cmd would read the mark as
                // part of the first command.
                File.WriteAllText(script, Script(Process.GetCurrentProcess().Id, dest, exe,
                    zip, dir, info.build), new UTF8Encoding(false));
                // cmd /c strips one pair of outer quotes, so the doubled quotes keep the script
                // path quoted and paths with spaces still work.
                var psi = new ProcessStartInfo("cmd.exe", "/c \"\"" + script + "\"\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = dir
                };
                proc = Process.Start(psi);
            }
            catch (Exception e)
            {
                Fail("Could not start the updater: " + e.Message);
                yield break;
            }

            g.SetStatus("Unpacking the update... this can take a minute.");
            // Polls every 0.4 s of real time for up to 1200 s; leaving the loop, whether on
            // "staged" or at that limit, goes on to quit.
            const float maxWait = 1200f;
            var started = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - started < maxWait)
            {
                // Stays empty when the file is missing or cannot be read while the script is
                // writing it.
                var st = "";
                try
                {
                    if (File.Exists(statusPath))
                    {
                        st = File.ReadAllText(statusPath).Trim();
                    }
                }
                catch (Exception)
                {
                }

                // "staged" means the archive unpacked and holds the executable; the script is now
                // waiting up to 60 s for this process to end.
                if (st == "staged")
                {
                    break;
                }
                // Seven characters is the length of "failed:", so the substring is the script's
                // own message.
                if (st.StartsWith("failed:"))
                {
                    Fail(st.Substring(7));
                    // Only this branch removes the temp folder; the script writes this status just
                    // before it exits.
                    TryCleanup(dir);
                    yield break;
                }

                var died = false;
                try
                {
                    died = proc != null && proc.HasExited;
                }
                catch (Exception)
                {
                }
                // A script that exits without writing "staged" stopped early, because it writes
                // that status before its wait.
                if (died && st != "staged")
                {
                    Fail("The updater stopped before it finished. See update.log in the game folder.");
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.4f);
            }

            g.SetStatus("Restarting the game...");
            yield return new WaitForSecondsRealtime(0.6f);
            Debug.Log("[Update] Unpacked, quitting so the updater can install build " + info.build + ".");
            // Quitting ends the process the script is waiting on and frees the program files for
            // the copy.
            Application.Quit();
        }

        static void TryCleanup(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
            }
        }

        // Inside a .bat every literal % has to be doubled.
        static string Q(string s)
        {
            // For example, C:\100%\Game becomes C:\100%%\Game, so cmd does not read the percent
            // sign as the start of a variable.
            return s.Replace("%", "%%");
        }

        // The helper script. It unpacks into a side folder, waits for the game process to be
        // gone (never overwrites a running program), and only then copies. Files already in
        // the game's Config folder are never overwritten. Failures go to the log, the status
        // file and the failure marker.
        static string Script(int pid, string dest, string exe, string zip, string dir, int build)
        {
            // chcp 65001 lets cmd handle UTF-8 paths. tar is tried first, then Expand-Archive,
            // which reads its paths from environment variables. The wait exits 0 once the process
            // is gone and 1 if it is still running after 60 s. Robocopy exit codes of 8 or more
            // mean failure; /XC /XN /XO make the second copy add only files missing from Config. A
            // copy failure is recorded and still falls through to the relaunch. The (goto) line
            // stops cmd from reading the script before its own folder is deleted.
            var s = new[]
            {
                "@echo off",
                "chcp 65001 >nul",
                "set \"PID=" + pid + "\"",
                "set \"DEST=" + Q(dest.TrimEnd('\\')) + "\"",
                "set \"EXE=" + Q(exe) + "\"",
                "set \"EXENAME=" + Q(Path.GetFileName(exe)) + "\"",
                "set \"ZIP=" + Q(zip) + "\"",
                "set \"UPD=" + Q(dir) + "\"",
                "set \"STAGE=%UPD%\\stage\"",
                "set \"STATUS=%UPD%\\status.txt\"",
                "set \"LOG=%DEST%\\update.log\"",
                "set \"FAILFILE=%DEST%\\" + FailMarker + "\"",
                "call :log ---- Update to build " + build + " started",
                "if exist \"%STAGE%\" rd /s /q \"%STAGE%\"",
                "mkdir \"%STAGE%\"",
                ">\"%STATUS%\" echo extracting",
                "tar -xf \"%ZIP%\" -C \"%STAGE%\" >>\"%LOG%\" 2>&1",
                "if not errorlevel 1 goto :unpacked",
                "call :log tar failed, trying Expand-Archive",
                "rd /s /q \"%STAGE%\"",
                "mkdir \"%STAGE%\"",
                "powershell -NoProfile -ExecutionPolicy Bypass -Command " +
                    "\"Expand-Archive -LiteralPath $env:ZIP -DestinationPath $env:STAGE -Force\" >>\"%LOG%\" 2>&1",
                "if not errorlevel 1 goto :unpacked",
                "call :fail \"Could not unpack the download.\"",
                "goto :end_early",
                ":unpacked",
                "if exist \"%STAGE%\\%EXENAME%\" goto :has_exe",
                "call :fail \"The download does not contain %EXENAME% at its top level.\"",
                "goto :end_early",
                ":has_exe",
                "call :log Unpacked. Waiting for the game to close",
                ">\"%STATUS%\" echo staged",
                // Wait for the game. Never overwrite files that are still in use.
                "powershell -NoProfile -ExecutionPolicy Bypass -Command " +
                    "\"try { Wait-Process -Id %PID% -Timeout 60 -ErrorAction Stop; exit 0 } " +
                    "catch { if (Get-Process -Id %PID% -ErrorAction SilentlyContinue) { exit 1 } else { exit 0 } }\" >nul 2>&1",
                "if not errorlevel 1 goto :closed",
                "call :fail \"The game did not close within 60 seconds.\"",
                "goto :end_early",
                ":closed",
                "call :log Game closed. Copying files",
                // Config gets only missing files, never overwritten.
                "robocopy \"%STAGE%\" \"%DEST%\" /E /XD \"%STAGE%\\Config\" /R:5 /W:2 /NFL /NDL /NJH /NJS /NP >>\"%LOG%\" 2>&1",
                "if errorlevel 8 goto :copy_failed",
                "if not exist \"%STAGE%\\Config\" goto :copied",
                "robocopy \"%STAGE%\\Config\" \"%DEST%\\Config\" /E /XC /XN /XO /R:5 /W:2 /NFL /NDL /NJH /NJS /NP >>\"%LOG%\" 2>&1",
                "if errorlevel 8 goto :copy_failed",
                ":copied",
                "if exist \"%FAILFILE%\" del \"%FAILFILE%\"",
                "call :log Done. Starting the new version",
                "goto :end_relaunch",
                ":copy_failed",
                "call :fail \"Copying the new files failed (a file may be in use).\"",
                ":end_relaunch",
                "start \"\" /D \"%DEST%\" \"%EXE%\"",
                "rd /s /q \"%STAGE%\" 2>nul",
                "del \"%ZIP%\" 2>nul",
                "(goto) 2>nul & rd /s /q \"%UPD%\"",
                "exit /b 0",
                ":end_early",
                "exit /b 0",
                ":log",
                ">>\"%LOG%\" echo %date% %time% %*",
                "exit /b 0",
                ":fail",
                "call :log FAILED: %~1",
                ">\"%FAILFILE%\" echo %~1",
                ">\"%STATUS%\" echo failed:%~1",
                "exit /b 1"
            };
            return string.Join("\r\n", s) + "\r\n";
        }
    }
}
