/*
 * Builds every clip in Start and creates three child sources: two looping beds and one channel for
 * one-shots. After that, each frame maps ship speed to the volume and pitch of the beds. One-shot
 * cues come from comparing the warp factor and the alert and message counters on the controller,
 * engineering and sensor singletons with the values seen last frame, so each change plays once.
 * Hover, Click and Error are meant for UI callers, and they do nothing until the ready flag is set
 * at the end of Start.
 */
using UnityEngine;
using Enterprise.Missions;
using Enterprise.Ship;

namespace Enterprise.Audio
{
    /// <summary>
    /// All sound is synthesised at startup from maths rather than imported, so
    /// there are no clips to source or licence and the package stays small. The
    /// engine hum is low-passed noise over an octave pair; the warp whine is
    /// detuned partials with a slow wobble; UI blips are short decaying bursts.
    ///
    /// Nothing here plays speech or triggers from game logic - it only reads
    /// state, so it cannot desynchronise multiplayer.
    /// </summary>
    public class HelmAudio : MonoBehaviour
    {
        /// <summary>
        /// Sample rate for every clip: Synth's time argument and the phase steps in the sweeps both
        /// divide by it, so pitch and length stay the same if it changes.
        /// </summary>
        const int Rate = 44100;
        const float TwoPi = 6.2832f;

        public static HelmAudio Instance { get; private set; }

        [Range(0f, 1f)] public float master = 0.7f;
        [Range(0f, 0.5f)] public float ambientHum = 0.08f;

        AudioSource hum;
        AudioSource whine;
        AudioSource sfx;

        AudioClip hoverClip;
        AudioClip clickClip;
        AudioClip confirmClip;
        AudioClip errorClip;
        AudioClip engageClip;
        AudioClip dropClip;

        /// <summary>
        /// Values from the previous frame start at zero, so a counter that is already non-zero on
        /// the first ready frame plays one cue.
        /// </summary>
        int lastWarp;
        int lastAlert;
        int lastSensor;
        int lastEngineering;

        bool ready;

        private void Awake() { Instance = this; }

        private void Start()
        {
            // The main camera carries no listener of its own, so hang one off it.
            if (FindFirstObjectByType<AudioListener>() == null && Camera.main != null)
                Camera.main.gameObject.AddComponent<AudioListener>();

            hoverClip = Synth("hover", 0.05f, (i, t) =>
            {
                // The envelope falls quadratically from full to silence; halfway through, at 0.025
                // s, the gain is 0.22 × 0.25 = 0.055.
                float env = t / 0.05f;
                return Mathf.Sin(TwoPi * 1500f * t) * 0.22f * (1 - env) * (1 - env);
            });
            clickClip = Synth("click", 0.09f, (i, t) =>
            {
                float env = t / 0.09f;
                float e = (1 - env) * (1 - env);
                return (Mathf.Sin(TwoPi * 1900f * t) * 0.3f +
                        Mathf.Sin(TwoPi * 950f * t) * 0.15f) * e;
            });
            confirmClip = Synth("confirm", 0.24f, (i, t) =>
            {
                // Two tones: 880 Hz for 0.11 s, then 1320 Hz. Each decays to 20%, and the second
                // starts back at full level.
                float f = t < 0.11f ? 880f : 1320f;
                float phase = t < 0.11f ? t / 0.11f : (t - 0.11f) / 0.13f;
                float e = Mathf.Clamp01(phase);
                return Mathf.Sin(TwoPi * f * t) * 0.25f * (1 - e * 0.8f);
            });
            errorClip = Synth("error", 0.36f, (i, t) =>
            {
                // A 190 Hz square wave made from the sign of a sine, gated into two 0.15 s pulses
                // with a 0.05 s gap.
                bool on = t < 0.15f || (t > 0.2f && t < 0.35f);
                return (Mathf.Sign(Mathf.Sin(TwoPi * 190f * t))) * 0.14f * (on ? 1f : 0f);
            });

            // Warp engage: thrust windup rising in pitch under a noisy wash.
            var rngUp = new System.Random(3);
            // These are captured by the lambda and changed on every sample. That relies on Synth
            // calling the generator once per index in rising order, and the fixed seeds make each
            // run produce identical clips.
            float lpUp = 0f, phaseUp = 0f;
            engageClip = Synth("engage", 1.8f, (i, t) =>
            {
                float u = t / 1.8f;
                float noise = (float)(rngUp.NextDouble() * 2 - 1);
                // A one-pole low-pass whose coefficient rises from 0.03 to 0.45, so the noise
                // brightens as the clip goes on.
                lpUp += Mathf.Lerp(0.03f, 0.45f, u) * (noise - lpUp);
                // Phase is accumulated because the frequency changes over time. Following u², the
                // pitch rises slowly at first: at u = 0.5 it is 110 + 0.25 × 840 = 320 Hz.
                phaseUp += TwoPi * Mathf.Lerp(110f, 950f, u * u) / Rate;
                // Attack over the first 10% (0.18 s), then a power-1.3 decay reaching zero at the
                // end.
                float env = u < 0.1f ? u / 0.1f : Mathf.Pow(1 - (u - 0.1f) / 0.9f, 1.3f);
                return Mathf.Clamp((lpUp * 1.6f + Mathf.Sin(phaseUp) * 0.25f) * env * 0.5f, -1f, 1f);
            });

            // Drop to impulse: the reverse, falling and decaying.
            var rngDown = new System.Random(4);
            float lpDown = 0f, phaseDown = 0f;
            dropClip = Synth("drop", 1.2f, (i, t) =>
            {
                float u = t / 1.2f;
                float noise = (float)(rngDown.NextDouble() * 2 - 1);
                // Mirror of the engage sweep: the filter darkens from 0.4 to 0.03 and the pitch
                // falls linearly from 800 Hz to 90 Hz after a 0.06 s attack.
                lpDown += Mathf.Lerp(0.4f, 0.03f, u) * (noise - lpDown);
                phaseDown += TwoPi * Mathf.Lerp(800f, 90f, u) / Rate;
                float env = u < 0.05f ? u / 0.05f : Mathf.Pow(1 - (u - 0.05f) / 0.95f, 1.2f);
                return Mathf.Clamp((lpDown * 1.4f + Mathf.Sin(phaseDown) * 0.22f) * env * 0.5f, -1f, 1f);
            });

            // MakeSource starts the loops at volume zero, so they stay silent until Update sets
            // their levels.
            hum = MakeSource("EngineHum", MakeHum(), true);
            whine = MakeSource("WarpWhine", MakeWhine(), true);
            sfx = MakeSource("Effects", null, false);
            // Set back to 1 after MakeSource zeroed it, because the PlayOneShot scale multiplies
            // the source volume.
            sfx.volume = 1f;

            ready = true;
        }

        private void Update()
        {
            var mgr = ShipManager.Instance;
            if (mgr == null || !ready) return;

            var s = mgr.State;
            var ctrl = ShipController.Instance;
            // Fallback speeds for when no controller exists.
            float full = ctrl != null ? ctrl.fullImpulse : 100f;
            float unit = ctrl != null ? ctrl.warpUnit : 600f;

            // Impulse level reaches 1 at 105% of full impulse. Warp level covers the next five
            // warp units: with 100 and 600, a speed of 1605 gives (1605 − 105) / 3000 = 0.5.
            float impulseLevel = Mathf.Clamp01(s.speed / (full * 1.05f));
            float warpLevel = Mathf.Clamp01((s.speed - full * 1.05f) / (unit * 5f));

            hum.volume = master * Mathf.Lerp(ambientHum, 0.35f, impulseLevel);
            hum.pitch = Mathf.Lerp(0.75f, 1.35f, impulseLevel) + warpLevel * 0.2f;

            // The whine reaches full level at warp level 0.5, while its pitch keeps rising from
            // 0.8 to 1.5.
            whine.volume = master * 0.22f * Mathf.Clamp01(warpLevel * 2f);
            whine.pitch = 0.8f + warpLevel * 0.7f;

            if (s.warpFactor != lastWarp)
            {
                // Only crossings to or from zero play a sound; a change from warp 3 to 5 just
                // updates the stored value.
                if (s.warpFactor > 0 && lastWarp == 0) sfx.PlayOneShot(engageClip, master);
                else if (s.warpFactor == 0 && lastWarp > 0) sfx.PlayOneShot(dropClip, master);
                lastWarp = s.warpFactor;
            }

            if (ctrl != null && ctrl.AlertCount != lastAlert)
            {
                lastAlert = ctrl.AlertCount;
                // The danger flag chooses the buzz; other notices get the rising chirp.
                sfx.PlayOneShot(ctrl.AlertDanger ? errorClip : confirmClip, master * 0.8f);
            }

            var eng = EngineeringSystem.Instance;
            if (eng != null && eng.MessageCount != lastEngineering)
            {
                lastEngineering = eng.MessageCount;
                sfx.PlayOneShot(eng.MessageDanger ? errorClip : confirmClip, master * 0.8f);
            }

            var sens = SensorSystem.Instance;
            if (sens != null && sens.MessageCount != lastSensor)
            {
                lastSensor = sens.MessageCount;
                sfx.PlayOneShot(sens.MessageDanger ? errorClip : confirmClip, master * 0.8f);
            }
        }

        /// <summary>
        /// Hover plays at half volume so it sits under clicks.
        /// </summary>
        public void Hover() { if (ready) sfx.PlayOneShot(hoverClip, master * 0.5f); }
        public void Click() { if (ready) sfx.PlayOneShot(clickClip, master * 0.8f); }
        public void Error() { if (ready) sfx.PlayOneShot(errorClip, master * 0.8f); }

        // -------------------------------------------------------------- synthesis

        static AudioClip Synth(string name, float seconds,
            System.Func<int, float, float> gen)
        {
            // Rounded up so the clip never falls short of the requested length; for example, 0.09
            // s gives 3969 samples.
            int n = Mathf.CeilToInt(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++) data[i] = gen(i, i / (float)Rate);

            // Mono and fully loaded, not streamed.
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static AudioClip MakeHum()
        {
            // Four seconds of filtered noise with two low partials. The tail is
            // crossfaded into the start so the loop point is inaudible.
            int total = Mathf.RoundToInt(Rate * 4f);
            // The buffer runs 0.2 s (8820 samples) past the loop length so there is a tail to
            // crossfade.
            int fade = Rate / 5;
            var buf = new float[total + fade];
            var rng = new System.Random(9);

            float low = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // A leaky average that works as a one-pole low-pass; its small output is boosted
                // fivefold below.
                low = (low + 0.04f * noise) / 1.04f;
                buf[i] = Mathf.Clamp(
                    low * 5f +
                    Mathf.Sin(TwoPi * 52f * t) * 0.22f +
                    Mathf.Sin(TwoPi * 104f * t) * 0.10f,
                    -1f, 1f);
            }

            var data = new float[total];
            for (int i = 0; i < total; i++)
            {
                // Sample 0 takes buf[total], the value generated right after the loop's last
                // sample, then blends into the fresh start over 0.2 s, so the wrap continues
                // smoothly.
                if (i < fade)
                    data[i] = Mathf.Lerp(buf[total + i], buf[i], i / (float)fade);
                else
                    data[i] = buf[i];
            }

            var clip = AudioClip.Create("hum", total, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static AudioClip MakeWhine()
        {
            // A detuned set of partials with a slow wobble. Nothing harsh.
            return Synth("whine", 2f, (i, t) =>
            {
                // The amplitude swings between 0.5 and 1.0 at 3 Hz. In 2 s the 3, 220, 330 and 495
                // Hz terms each complete a whole number of cycles, so the loop joins cleanly.
                float wobble = 0.75f + 0.25f * Mathf.Sin(TwoPi * 3f * t);
                return (Mathf.Sin(TwoPi * 330f * t) * 0.12f +
                        Mathf.Sin(TwoPi * 495f * t) * 0.08f +
                        Mathf.Sin(TwoPi * 220f * t) * 0.10f) * wobble;
            });
        }

        AudioSource MakeSource(string name, AudioClip clip, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = loop;
            src.playOnAwake = false;
            // Fully 2D, so the child position has no effect.
            src.spatialBlend = 0f;
            src.volume = 0f;
            if (loop) src.Play();
            return src;
        }

        /// <summary>
        /// Cleared only while it still points here, so a newer instance is kept.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
