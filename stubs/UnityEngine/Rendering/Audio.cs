// Stand-in for Unity (UnityEngine): AudioClip sample data, AudioSource playback state on scaled time (nothing is heard), AudioListener.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        int frames, chans, freq;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, frames = lengthSamples, chans = channels, freq = frequency,
                                   data = new float[(long)lengthSamples * channels] };
        }

        public float length => (float)frames / freq;
        public int samples => frames;

        // Interleaved samples from a frame offset; writing past the end wraps to the start, as in Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= frames) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            if (data.Length % chans != 0) { Debug.LogError("AudioClip.SetData failed; the data length must be a multiple of the channel count"); return false; }
            int total = this.data.Length, at = offsetSamples * chans;
            for (int i = 0; i < data.Length; i++) this.data[(at + i) % total] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= frames) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            int total = this.data.Length, at = offsetSamples * chans;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(at + i) % total];
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static bool paused;
        static float pausedAt, pausedTotal;

        // While paused, the sources stop advancing.
        public static bool pause
        {
            get => paused;
            set
            {
                if (value == paused) return;
                if (value) pausedAt = Time.time; else pausedTotal += Time.time - pausedAt;
                paused = value;
            }
        }

        // Scaled time less the time spent paused: the clock the sources play on.
        internal static float ClockInternal => (paused ? pausedAt : Time.time) - pausedTotal;
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip clipRef;
        float vol = 1f, pit = 1f;
        bool playing, paused;
        float pos;                                          // seconds into the clip
        readonly List<float> oneShots = new List<float>();  // seconds left of each PlayOneShot
        float stamp = float.NaN;

        public AudioClip clip { get => clipRef; set { Advance(); clipRef = value; } }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float pitch { get => pit; set { Advance(); pit = Mathf.Clamp(value, -3f, 3f); } }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        void Advance()
        {
            // Playback follows scaled game time, so Time.timeScale speeds up or slows how long
            // isPlaying stays true, unlike Unity, where clips play on the audio clock regardless
            // of timeScale.
            float now = AudioListener.ClockInternal;
            // Time.time reads the fixed clock inside FixedUpdate, which can lag the frame's: never step back.
            if (!float.IsNaN(stamp) && now <= stamp) return;
            float dt = float.IsNaN(stamp) ? 0f : (now - stamp) * Mathf.Abs(pit);
            stamp = now;
            if (dt <= 0f || paused) return;
            if (playing && clipRef != null)
            {
                pos += dt;
                float len = clipRef.length;
                if (pos >= len)
                {
                    if (loop) pos = len > 0f ? pos % len : 0f;
                    else { playing = false; pos = 0f; }
                }
            }
            for (int i = oneShots.Count - 1; i >= 0; i--)
            {
                oneShots[i] -= dt;
                if (oneShots[i] <= 0f) oneShots.RemoveAt(i);
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return !paused && ((playing && clipRef != null) || oneShots.Count > 0);
            }
        }

        public void Play()
        {
            Advance();
            if (clipRef == null) return;
            playing = true; paused = false; pos = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// The volumeScale argument is ignored here, while Unity multiplies the one-shot's volume
        /// by it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
            Advance();
            oneShots.Add(clip.length);
        }

        // Plays a clip from a temporary object at a point, destroyed once the clip has played.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }
    }
}
