using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Net;

namespace Enterprise.Crew
{
    /// <summary>
    /// The crew speak, and what they say is what they already said on the intercom.
    /// Voice and subtitle come from the same line, so there is no guessing and no
    /// machine text to zoom on. Silence loses nothing but the audio. Existing line
    /// cues play on top of this, separately: those are environment, not speech.
    /// </summary>
    public class CrewVoices : MonoBehaviour
    {
        public static CrewVoices Instance { get; private set; }

        [Header("Speech")]
        public bool voicesEnabled = true;
        [Range(0f, 1f)] public float volume = 0.9f;
        [Range(0f, 1f)] public float spatial = 0.6f;
        public bool voiceBanter = true;
        public bool voiceRoutineReports = true;

        [Tooltip("Optional: full path to the piper program. Normally leave empty.")]
        public string piperPathOverride = "";

        readonly PiperEngine engine = new PiperEngine();
        readonly List<Item> queue = new List<Item>();
        readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
        readonly List<string> cacheOrder = new List<string>();
        AudioSource source;
        GameObject sourceObject;

        class Item
        {
            public ChatLine line;
            public PiperVoiceInfo voice;
            public int speaker;
            public float length;
            public float pitch;
            public string key;
            public PiperJob job;
            public AudioClip clip;
        }

        void Awake() { Instance = this; }

        void Start()
        {
            // A blank override leaves finding the program to Discover. The status is logged either
            // way, so a silent crew can be traced.
            engine.Discover(piperPathOverride);
            Debug.Log("[Crew voices] " + engine.Status);
            sourceObject = new GameObject("CrewVoiceSource");
            source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            if (engine.Ready)
            {
                PiperVoiceInfo v; int sp;
                ComputerVoice(out v, out sp);
                // Warming the computer voice early means the first line should not have to wait
                // for the model to load.
                engine.Warm(v);
            }
        }

        /// <summary>
        /// The synthesiser can run outside Unity, so it is shut down on quit as well as on destroy.
        /// </summary>
        void OnApplicationQuit() { engine.Shutdown(); }

        void OnDestroy()
        {
            if (hooked && CrewChat.Instance != null) CrewChat.Instance.LineSpoken -= OnLine;
            engine.Shutdown();
            if (sourceObject != null) Destroy(sourceObject);
            foreach (var c in cache.Values) if (c != null) Destroy(c);
            cache.Clear();
            cacheOrder.Clear();
        }

        bool hooked;

        void Update()
        {
            if (!hooked && CrewChat.Instance != null)
            {
                CrewChat.Instance.LineSpoken += OnLine;
                hooked = true;
            }
            if (source == null) return;
            source.volume = volume;
            source.spatialBlend = spatial;
            // Lines play one at a time, in the order they arrived; nothing new starts while a clip
            // is playing.
            if (queue.Count == 0 || source.isPlaying) return;

            var it = queue[0];
            if (it.clip == null && it.job != null)
            {
                // The head of the queue blocks everything behind it until its job finishes, so
                // lines are never spoken out of order.
                if (!it.job.done) return;   // wait, do not skip ahead
                if (it.job.wav != null) it.clip = WavReader.ToClip(it.job.wav, "crewline");
                if (it.clip == null)
                {
                    // Failed synthesis, or still warming. If it is the missing program,
                    // stop asking with it: the line is silent either way and the next
                    // attempt would just fail the same way and wedge the queue.
                    if (it.job.error != null && it.job.error != "voices not available")
                        engine.MarkBroken(it.job.error);
                    queue.RemoveAt(0);
                    return;
                }
                AudioClip dup;
                // Two queued copies of the same line can both be made; the second is thrown away
                // and the cached clip is reused.
                if (cache.TryGetValue(it.key, out dup) && dup != null) { Destroy(it.clip); it.clip = dup; }
                else Store(it.key, it.clip);
            }
            if (it.clip == null) { queue.RemoveAt(0); return; }

            // The item leaves the queue before Play, so a line that is out of earshot by now is
            // dropped, not retried.
            queue.RemoveAt(0);
            Play(it);
        }

        void Play(Item it)
        {
            // Standing in CrewQuarters you should not be hearing three decks away.
            if (!CrewHearing.Audible(it.line)) return;
            var p = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            Vector3 at;
            if (it.line.crew != null && CrewAvatars.Instance != null
                && CrewAvatars.Instance.TryGetPosition(it.line.crew, out at))
                p = at + Vector3.up * 1.5f;
            source.transform.position = p;
            source.pitch = it.pitch;
            source.clip = it.clip;
            source.Play();
            // The time reported is real play time: a 3 s clip at pitch 1.2 lasts 2.5 s. The pitch
            // is floored at 0.5 to keep the division sane.
            float secs = it.clip.length / Mathf.Max(0.5f, it.pitch);
            if (ClipStarted != null) ClipStarted(it.line, secs);
        }

        /// <summary>Fires as a spoken clip begins, with how long the clip is. A caller
        /// can then wait and show the line itself, line for line, instead of printing
        /// everything the moment the crew open their mouth.</summary>
        public event Action<ChatLine, float> ClipStarted;

        public string Status { get { return engine.Status; } }
        public bool Ready { get { return engine.Ready; } }

        static readonly System.Text.RegularExpressions.Regex Markup =
            new System.Text.RegularExpressions.Regex("<[^>]+>", System.Text.RegularExpressions.RegexOptions.Compiled);

        // ----- from the radio -----

        void OnLine(ChatLine l)
        {
            if (!voicesEnabled || !engine.Ready) return;
            if (l.kind == ChatKind.Captain) return;          // their own words, already heard in screen
            if (string.IsNullOrEmpty(l.text)) return;
            if (!CrewHearing.Audible(l)) return;
            if (l.kind == ChatKind.Banter && !voiceBanter) return;
            // Routine reports can repeat often; with routine voicing off, skip them
            // while anything else is still waiting to be spoken.
            if (l.kind == ChatKind.Report && l.crew != null && !voiceRoutineReports && queue.Count > 0) return;

            // Under load, shed the least important voices rather than falling
            // ever further behind: small talk first, ordinary reports after.
            bool urgent = l.kind == ChatKind.Concern || l.kind == ChatKind.Question;
            // The shedding limits get stricter step by step: banter stops at 3 waiting, non-urgent
            // lines at 6, and everything at 10.
            if (queue.Count >= 3 && (l.kind == ChatKind.Banter)) return;
            if (queue.Count >= 6 && !urgent) return;
            if (queue.Count >= 10) return;

            // Markup tags are stripped so the synthesiser does not read them aloud. A line made
            // only of tags is dropped.
            string say = Markup.Replace(l.text, "").Trim();
            if (say.Length == 0) return;
            if (say.Length > 220) say = say.Substring(0, 220);   // keep the wait before a line sounds sensible

            var it = new Item();
            it.line = l;
            Profile(l.crew, it);
            // The key includes voice, speaker, pace and text, so the cache only reuses a clip that
            // would sound the same. Pitch is left out because it is applied during playback.
            it.key = it.voice.name + "|" + it.speaker + "|" + it.length.ToString("0.00") + "|" + say;
            AudioClip wav;
            if (cache.TryGetValue(it.key, out wav)) it.clip = wav;
            else it.job = engine.Request(say, it.voice, it.speaker, it.length);
            queue.Add(it);
        }

        /// <summary>Their own voice, the right sex for them, and a little their own
        /// pace and timbre. Stable per person, so they stay themselves on every line.</summary>
        void Profile(CrewMember c, Item it)
        {
            // A line with no crew member is spoken in the computer voice at normal pace and
            // slightly lower pitch.
            if (c == null) { ComputerVoice(out it.voice, out it.speaker); it.length = 1f; it.pitch = 0.97f; return; }

            engine.Pick(CrewGenerator.IsFemale(c), c.voiceSeed, out it.voice, out it.speaker);

            // The seed is mixed with a constant so pace and pitch do not follow the voice choice
            // made from the same seed. It is stable for each person.
            var r = new System.Random(c.voiceSeed ^ 0x5bd1e995);
            // Pace starts in 0.92 to 1.08 and pitch in 0.94 to 1.06. After the species changes,
            // only the pace is clamped.
            it.length = 0.92f + (float)r.NextDouble() * 0.16f;
            it.pitch = 0.94f + (float)r.NextDouble() * 0.12f;

            switch (c.species)
            {
                case CrewSpecies.Vulcan: it.length *= 1.12f; it.pitch *= 0.97f; break;
                case CrewSpecies.Tellarite: it.pitch *= 0.92f; it.length *= 0.96f; break;
                case CrewSpecies.Denobulan: it.pitch *= 1.05f; it.length *= 0.94f; break;
            }
            it.length = Mathf.Clamp(it.length, 0.8f, 1.35f);
        }

        /// <summary>The ship's own voice: a clear single-speaker female voice. A story
        /// line does not have to be read by a crew member at all.</summary>
        void ComputerVoice(out PiperVoiceInfo voice, out int speaker)
        {
            for (int i = 0; i < engine.Voices.Count; i++)
            {
                var v = engine.Voices[i];
                if (v.speakers == 1 && v.female.Count > 0 && v.name.Contains("lessac")) { voice = v; speaker = 0; return; }
            }
            for (int i = 0; i < engine.Voices.Count; i++)
            {
                var v = engine.Voices[i];
                if (v.female.Count > 0) { voice = v; speaker = v.female[0]; return; }
            }
            // If no voice has a female speaker, the first voice is used; this assumes at least one
            // voice is present.
            voice = engine.Voices[0]; speaker = 0;
        }

        void Store(string key, AudioClip clip)
        {
            // A clip already stored under this key is kept, so the one passed in is not stored
            // twice.
            if (cache.ContainsKey(key)) return;
            cache[key] = clip;
            cacheOrder.Add(key);
            // A few minutes of speech is comfortable to replay; keep the last 120.
            while (cacheOrder.Count > 120)
            {
                // The oldest clips are destroyed as well as dropped, because AudioClips made at
                // runtime are not freed on their own.
                var oldest = cacheOrder[0]; cacheOrder.RemoveAt(0);
                AudioClip c;
                if (cache.TryGetValue(oldest, out c)) { cache.Remove(oldest); Destroy(c); }
            }
        }
    }
}
