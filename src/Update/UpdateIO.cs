/*
 * Shared download and checksum steps, written as coroutines. Each takes an UpdateResult, first
 * sets it to not ok, and ends with ok or an error text, so a caller yields the enumerator and then
 * reads the result. Download writes straight to disk, aborts after 30 seconds without new bytes
 * and checks the size against the announced one. VerifySha256 hashes the file on a worker thread
 * and compares lowercase hex, deleting the file on a mismatch.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace Enterprise.Update
{
    public class UpdateResult { public bool ok; public string error = ""; }

    /// <summary>
    /// Common pieces of the per-platform logic: downloading a file and checking its sha256.
    /// </summary>
    public static class UpdateIO
    {
        public static string TempDir => Path.Combine(Path.GetTempPath(), "EnterpriseUpdate");

        /// <summary>Throws the previous attempt away and creates the folder anew.</summary>
        public static void CleanTempDir()
        {
            try { if (Directory.Exists(TempDir)) Directory.Delete(TempDir, true); }
            catch (Exception) { }
            // This call sits outside the try, so a folder that cannot be created throws to the
            // caller.
            Directory.CreateDirectory(TempDir);
        }

        /// <param name="progress">0..1 while something is being downloaded, and the byte count.</param>
        public static IEnumerator Download(string url, string path, long expectedSize,
                                           Action<float, long> progress, UpdateResult result)
        {
            result.ok = false;
            if (!UpdateChecker.IsAllowedUrl(url)) { result.error = "The download address must start with https://"; yield break; }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e) { result.error = "Cannot write to " + Path.GetDirectoryName(path) + ": " + e.Message; yield break; }

            using (var req = UnityWebRequest.Get(url))
            {
                // removeFileOnAbort drops the partial file when the stall check below aborts.
                req.downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true };
                var op = req.SendWebRequest();
                ulong last = 0;
                float lastChange = UnityEngine.Time.realtimeSinceStartup;
                while (!op.isDone)
                {
                    ulong now = req.downloadedBytes;
                    // The 30-second clock restarts whenever the byte count changes. A slow but
                    // moving download is never cut off; only one that stops completely is.
                    if (now != last) { last = now; lastChange = UnityEngine.Time.realtimeSinceStartup; }
                    else if (UnityEngine.Time.realtimeSinceStartup - lastChange > 30f) { req.Abort(); result.error = "The download stalled."; yield break; }
                    // Both the fraction and the byte count are passed, so callers can show either.
                    progress?.Invoke(req.downloadProgress, (long)now);
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                { result.error = "Download failed: " + req.error; TryDelete(path); yield break; }
            }

            long size = 0;
            // A failed length read leaves size at 0, which fails the check below whenever a size
            // was announced.
            try { size = new FileInfo(path).Length; } catch (Exception) { }
            // An announced size of 0 or less counts as unknown, and the size check is skipped.
            if (expectedSize > 0 && size != expectedSize)
            { result.error = "The downloaded file has the wrong size (" + size + " instead of " + expectedSize + " bytes)."; TryDelete(path); yield break; }
            result.ok = true;
        }

        public static IEnumerator VerifySha256(string path, string expected, UpdateResult result)
        {
            result.ok = false;
            var task = Task.Run(() =>
            {
                using (var fs = File.OpenRead(path))
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            });
            while (!task.IsCompleted) yield return null;
            if (task.IsFaulted) { result.error = "Could not check the download: " + task.Exception.GetBaseException().Message; yield break; }

            // Surrounding spaces and letter case in the announced hash do not affect the match.
            string want = (expected ?? "").Trim().ToLowerInvariant();
            if (task.Result != want)
            { result.error = "The download is damaged or not the one the server announced (checksum differs)."; TryDelete(path); yield break; }
            result.ok = true;
        }

        public static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>
        /// Divides by 1048576 and keeps one decimal in the current culture's format; for example,
        /// 5242880 bytes gives 5.0 MB.
        /// </summary>
        public static string Mb(long bytes) => (bytes / 1048576f).ToString("0.0") + " MB";
    }

    public static class UpdateReport
    {
        public static string LastFailure = "";
    }
}
