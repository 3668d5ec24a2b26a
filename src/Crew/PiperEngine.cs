using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Enterprise.Crew
{
    /// <summary>
    /// Text to speech with Piper, running locally and offline. One exe, one
    /// voice model per voice.
    ///
    /// Piper has to be there before you press play: an exe plus at least one
    /// voice model, in StreamingAssets/Piper. Nothing is ever downloaded
    /// while you play.
    ///
    /// One job at a time (piper does not cope with two at once on the same
    /// voice) and the process is kept warm, because loading a model is the
    /// whole gap between a line and its audio.
    /// </summary>
    public class PiperEngine
    {
        /// <summary>
        /// Real voices we will read. Anything smaller is a failed download and
        /// is skipped loudly rather than handed to piper.
        /// </summary>
        public readonly List<PiperVoiceInfo> Voices = new List<PiperVoiceInfo>();

        public string Status = "Voices not set up (subtitles only). See README.";
        public string ExePath;

        /// <summary>
        /// Serialises every piper job, warm-up and shutdown, so the process pool and useCounter are
        /// only touched by one thread at a time.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly List<Proc> procs = new List<Proc>();
        /// <summary>
        /// Set from MarkBroken and read on the calling thread before a job is queued; volatile so a
        /// worker-side flag is seen without a lock.
        /// </summary>
        private volatile bool broken;

        /// <summary>
        /// How many piper processes we keep warm, each holding one model.
        /// They are started on demand, and the least recently used one goes
        /// when the pool is full.
        /// </summary>
        public const int MaxProcesses = 3;

        /// <summary>
        /// Logical clock for least-recently-used eviction: bumped once per GetProc call, so the
        /// smallest lastUsed is the oldest.
        /// </summary>
        int useCounter;

        /// <summary>True when there is something to speak with.</summary>
        public bool Ready => ExePath != null && Voices.Count > 0;

        static string Platform
        {
            get
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXEditor:
                    case RuntimePlatform.OSXPlayer: return "mac";
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor: return "win";
                    default: return "linux";
                }
            }
        }

        /// <summary>Find the exe and the voices. Called once at start-up.</summary>
        public void Discover(string overridePath)
        {
            Voices.Clear();
            ExePath = null;

            string root = Path.Combine(Application.streamingAssetsPath, "Piper");
            string exe = Platform == "win" ? "piper.exe" : "piper";

            // A text file in Config/ naming the exe, so a piper kept outside
            // StreamingAssets can be used. Blank lines and lines starting
            // with # are ignored.
            string pointFile = Path.Combine(Application.persistentDataPath,
                Path.Combine("Config", "piper_path.txt"));
            string pointed = null;
            try
            {
                if (File.Exists(pointFile))
                    foreach (string l in File.ReadAllLines(pointFile))
                    {
                        string t = l.Trim();
                        if (t.Length > 0 && !t.StartsWith("#")) { pointed = t; break; }
                    }
            }
            catch (Exception) { }

            string[] candidates = new string[]
            {
                overridePath,
                pointed,
                Environment.GetEnvironmentVariable("PIPER_PATH"),
                Path.Combine(root, Path.Combine(Platform, Path.Combine("piper", exe))),
                Path.Combine(root, Path.Combine(Platform, Path.Combine("piper", Path.Combine("piper", exe)))),
                Path.Combine(root, Path.Combine(Platform, exe)),
            };
            // First existing path wins, in this order: the caller's override, the Config file,
            // PIPER_PATH, then three StreamingAssets layouts.
            for (int i = 0; i < candidates.Length && ExePath == null; i++)
            {
                if (!string.IsNullOrEmpty(candidates[i]) && File.Exists(candidates[i]))
                    ExePath = candidates[i];
            }
            // Piper is never placed as an executable, so on macOS and Linux
            // the exec bit has to go on from inside the game or every line
            // fails with "Permission denied" and silence.
            if (ExePath == null) ExePath = "piper";
            else MakeExecutable(ExePath);

            string voicesDir = Path.Combine(root, "voices");
            if (Directory.Exists(voicesDir))
            {
                string[] files = Directory.GetFiles(voicesDir, "*.onnx");
                // Ordinal sort makes the voice order the same on every platform, which keeps
                // Pick's seeded choice stable across machines.
                Array.Sort(files, StringComparer.Ordinal);
                List<PiperVoiceInfo> english = new List<PiperVoiceInfo>();
                for (int i = 0; i < files.Length; i++)
                {
                    long size = 0;
                    try { size = new FileInfo(files[i]).Length; } catch (Exception) { }
                    // A model under 1,000,000 bytes is treated as a broken file; an unreadable
                    // file reports size 0 and is skipped the same way.
                    if (size < 1000000L)
                    {
                        Debug.LogWarning("[Crew voices] Skipping " + Path.GetFileName(files[i])
                            + ": only " + size + " bytes, not a real voice model. Download it again.");
                        continue;
                    }
                    PiperVoiceInfo v = new PiperVoiceInfo();
                    v.name = Path.GetFileNameWithoutExtension(files[i]);
                    v.modelPath = files[i];
                    try
                    {
                        string cfgPath = files[i] + ".json";
                        if (File.Exists(cfgPath))
                        {
                            PiperConfig cfg = JsonUtility.FromJson<PiperConfig>(File.ReadAllText(cfgPath));
                            // speakers keeps its default when the .json is missing, unreadable or
                            // reports zero speakers.
                            if (cfg != null && cfg.num_speakers > 0) v.speakers = cfg.num_speakers;
                        }
                    }
                    catch (Exception) { }
                    Voices.Add(v);
                    // English voices are picked out by their "en_" file name prefix; the rest are
                    // dropped below when at least one English voice exists.
                    if (v.name.StartsWith("en_")) english.Add(v);
                }

                // If there are English voices, only those are used.
                if (english.Count > 0)
                {
                    Voices.Clear();
                    Voices.AddRange(english);
                }

                // Loaded after the English filter, so genders listed for dropped voices are
                // ignored.
                LoadGenders(Path.Combine(voicesDir, "voice_genders.json"));
            }

            if (Voices.Count == 0)
            {
                Status = "No voices found in StreamingAssets/Piper/voices (subtitles only). See README.";
                return;
            }
            Status = "Voices ready: " + Voices.Count + " voice file(s). Piper: " + ExePath;
        }

        void LoadGenders(string file)
        {
            try
            {
                if (!File.Exists(file)) return;
                GenderFile g = JsonUtility.FromJson<GenderFile>(File.ReadAllText(file));
                if (g == null || g.voices == null) return;
                // Each entry is matched by voice name; a speaker id is only kept if it is below
                // that voice's speaker count, so an id of 5 on a 4-speaker voice is dropped.
                for (int e = 0; e < g.voices.Length; e++)
                    for (int i = 0; i < Voices.Count; i++)
                        if (Voices[i].name != g.voices[e].name) continue;
                        else
                        {
                            if (g.voices[e].male != null)
                                for (int s = 0; s < g.voices[e].male.Length; s++)
                                    if (g.voices[e].male[s] < Voices[i].speakers) Voices[i].male.Add(g.voices[e].male[s]);
                            if (g.voices[e].female != null)
                                for (int s = 0; s < g.voices[e].female.Length; s++)
                                    if (g.voices[e].female[s] < Voices[i].speakers) Voices[i].female.Add(g.voices[e].female[s]);
                        }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Crew voices] Could not read voice_genders.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Pick a voice and speaker for one line, deterministically from the
        /// seed so the same speaker always sounds the same. Single-speaker
        /// voices are weighted up so the many speakers of one multi-speaker
        /// model do not crowd them out.
        /// </summary>
        public void Pick(bool female, int seed, out PiperVoiceInfo voice, out int speaker)
        {
            List<KeyValuePair<PiperVoiceInfo, int>> pool = new List<KeyValuePair<PiperVoiceInfo, int>>();
            foreach (PiperVoiceInfo v in Voices)
            {
                List<int> ids = female ? v.female : v.male;
                // A single-speaker voice goes in three times, so one such voice against a model
                // with 9 matching speakers is drawn 3 times in 12 rather than 1 in 10.
                int copies = v.speakers == 1 ? 3 : 1;
                for (int i = 0; i < ids.Count; i++)
                    for (int c = 0; c < copies; c++)
                        pool.Add(new KeyValuePair<PiperVoiceInfo, int>(v, ids[i]));
            }
            // Seeded before the pool check so the fallback path is as repeatable as the pooled one
            // for the same seed.
            System.Random r = new System.Random(seed);
            if (pool.Count > 0)
            {
                KeyValuePair<PiperVoiceInfo, int> pick = pool[r.Next(pool.Count)];
                voice = pick.Key;
                speaker = pick.Value;
                return;
            }
            // Used when no voice has a speaker listed for this gender; assumes Voices is not
            // empty, which Request callers get by checking Ready.
            voice = Voices[r.Next(Voices.Count)];
            speaker = voice.speakers > 1 ? r.Next(voice.speakers) : 0;
        }

        static void MakeExecutable(string path)
        {
            if (Application.platform == RuntimePlatform.WindowsPlayer ||
                Application.platform == RuntimePlatform.WindowsEditor) return;
            try
            {
                Process p = Process.Start("chmod", "+x \"" + path + "\"");
                if (p != null) p.WaitForExit(2000);
            }
            catch (Exception) { }
        }

        /// <summary>Synthesise a line. The job carries the result; the caller polls it in a coroutine.</summary>
        public PiperJob Request(string text, PiperVoiceInfo voice, int speaker, float lengthScale)
        {
            PiperJob job = new PiperJob();
            job.text = text;
            job.voice = voice;
            job.speaker = speaker;
            job.lengthScale = lengthScale;

            // A job that cannot run is returned already done with an error, so the polling caller
            // needs no separate failure path.
            if (broken || !Ready) { job.error = "voices not available"; job.done = true; return job; }

            string exe = ExePath;
            System.Threading.Tasks.Task.Run(delegate
            {
                gate.Wait();
                try
                {
                    Run(exe, job);
                }
                catch (Exception ex)
                {
                    job.error = ex.Message;
                }
                finally
                {
                    gate.Release();
                    // done is set after the gate is released and on every path, including
                    // exceptions, so a polling caller never waits forever.
                    job.done = true;
                }
            });
            return job;
        }

        void Run(string exe, PiperJob job)
        {
            // A fresh GUID name per line, so a late or leftover file from another job can never be
            // mistaken for this one's output.
            string outFile = Path.Combine(Path.GetTempPath(), "crewvoice_" + Guid.NewGuid().ToString("N") + ".wav");
            Proc pr;
            try { pr = GetProc(exe, job.voice); }
            catch (Exception e) { job.error = "could not start piper: " + e.Message; return; }
            if (pr == null) { job.error = "could not start piper"; return; }

            string msg = "{\"text\":" + Json(job.text) + ",\"output_file\":" + Json(outFile)
                + (job.voice.speakers > 1 ? ",\"speaker_id\":" + job.speaker.ToString(CultureInfo.InvariantCulture) : "") + "}";
            try
            {
                pr.p.StandardInput.WriteLine(msg);
                pr.p.StandardInput.Flush();
                var reading = pr.p.StandardOutput.ReadLineAsync();
                // Piper prints a line when a job finishes; 20 seconds with no line, or end of
                // stream, is taken as a hung or dead process.
                if (!reading.Wait(20000) || reading.Result == null)
                { job.error = "piper timed out"; Drop(pr); return; }
            }
            catch (Exception e) { job.error = "piper stopped: " + e.Message; Drop(pr); return; }

            if (File.Exists(outFile))
            {
                job.wav = File.ReadAllBytes(outFile);
                try { File.Delete(outFile); } catch (Exception) { }
            }
            else job.error = "piper wrote no audio";
        }

        static string Json(string s)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            b.Append('"');
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Only quotes and backslashes are escaped; control characters, newlines included,
                // become spaces because one message must stay on one input line.
                if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
                else if (c < 32) b.Append(' ');   // keep the line valid
                else b.Append(c);
            }
            b.Append('"');
            return b.ToString();
        }

        Proc GetProc(string exe, PiperVoiceInfo voice)
        {
            useCounter++;
            // Walks backwards so RemoveAt on a dead process does not skip the next entry.
            for (int i = procs.Count - 1; i >= 0; i--)
            {
                bool alive;
                try { alive = procs[i].p != null && !procs[i].p.HasExited; }
                catch (Exception) { alive = false; }
                if (!alive) { Kill(procs[i]); procs.RemoveAt(i); continue; }
                if (procs[i].model == voice.modelPath) { procs[i].lastUsed = useCounter; return procs[i]; }
            }
            // Keep one running per voice in play rather than reloading the
            // model every time a line changes voice. Old ones go when the
            // pool is full.
            while (procs.Count >= MaxProcesses)
            {
                int k = 0;
                // Picks the entry with the smallest lastUsed, the least recently used warm
                // process.
                for (int i = 1; i < procs.Count; i++) if (procs[i].lastUsed < procs[k].lastUsed) k = i;
                Kill(procs[k]);
                procs.RemoveAt(k);
            }

            ProcessStartInfo psi = new ProcessStartInfo(exe,
                "--model \"" + voice.modelPath + "\" --json-input --quiet");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            string dir = Path.GetDirectoryName(exe);
            // Run from the exe's own folder when there is one, so files shipped beside it resolve.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;

            Process p = Process.Start(psi);
            if (p == null) return null;
            // Stderr is read and discarded; an unread redirected pipe can fill and stall the
            // process.
            p.ErrorDataReceived += delegate { };   // piper is chatty; keep its pipe drained
            p.BeginErrorReadLine();

            Proc pr = new Proc();
            pr.p = p;
            pr.model = voice.modelPath;
            pr.lastUsed = useCounter;
            procs.Add(pr);
            return pr;
        }

        /// <summary>
        /// Used after a failed job so the broken process is not handed out again by GetProc.
        /// </summary>
        void Drop(Proc pr) { Kill(pr); procs.Remove(pr); }

        static void Kill(Proc pr)
        {
            try
            {
                if (pr.p != null && !pr.p.HasExited)
                {
                    // Closing stdin lets piper exit by itself; it is only killed if still running
                    // after 500 ms.
                    pr.p.StandardInput.Close();
                    if (!pr.p.WaitForExit(500)) pr.p.Kill();
                }
            }
            catch (Exception) { }
            try { if (pr.p != null) pr.p.Dispose(); } catch (Exception) { }
        }

        /// <summary>Start the process for a voice before anyone has asked for it, so the first line does not wait on a model load.</summary>
        public void Warm(PiperVoiceInfo voice)
        {
            if (broken || !Ready || voice == null) return;
            string exe = ExePath;
            System.Threading.Tasks.Task.Run(delegate
            {
                gate.Wait();
                try { GetProc(exe, voice); }
                catch (Exception) { }
                finally { gate.Release(); }
            });
        }

        public void Shutdown()
        {
            // Gives up after 3 seconds rather than block on a job still in progress; the processes
            // are then left running.
            if (!gate.Wait(3000)) return;
            try
            {
                foreach (Proc pr in procs) Kill(pr);
                procs.Clear();
            }
            finally { gate.Release(); }
        }

        public void MarkBroken(string why)
        {
            // Only stops new jobs and warm-ups; jobs already queued still run.
            broken = true;
            Status = "Voices disabled: " + why;
        }

        class Proc
        {
            public Process p;
            public string model;
            public int lastUsed;
        }
    }
}
