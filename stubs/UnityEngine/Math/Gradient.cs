// Stand-in for Unity (UnityEngine): Gradient, GradientColorKey, GradientAlphaKey, GradientMode.
using System;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set { m_Color = Sorted(value ?? new GradientColorKey[0], k => k.time); }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set { m_Alpha = Sorted(value ?? new GradientAlphaKey[0], k => k.time); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            if (keys.Length > 8) throw new ArgumentException("Gradient can have at most 8 keys");
            var copy = (T[])keys.Clone();
            // stable sort by time
            for (int i = 1; i < copy.Length; i++)
            {
                T k = copy[i]; int j = i - 1;
                while (j >= 0 && time(copy[j]) > time(k)) { copy[j + 1] = copy[j]; j--; }
                copy[j + 1] = k;
            }
            return copy;
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            if (m_Color.Length > 0)
            {
                int i = 0;
                while (i < m_Color.Length && m_Color[i].time < time) i++;
                if (i == 0) c = m_Color[0].color;
                else if (i == m_Color.Length) c = m_Color[m_Color.Length - 1].color;
                else if (mode == GradientMode.Fixed) c = m_Color[i].color;
                else
                {
                    GradientColorKey a = m_Color[i - 1], b = m_Color[i];
                    float span = b.time - a.time;
                    c = Color.LerpUnclamped(a.color, b.color, span > 0f ? (time - a.time) / span : 0f);
                }
            }
            float alpha = 1f;
            if (m_Alpha.Length > 0)
            {
                int i = 0;
                while (i < m_Alpha.Length && m_Alpha[i].time < time) i++;
                if (i == 0) alpha = m_Alpha[0].alpha;
                else if (i == m_Alpha.Length) alpha = m_Alpha[m_Alpha.Length - 1].alpha;
                else if (mode == GradientMode.Fixed) alpha = m_Alpha[i].alpha;
                else
                {
                    GradientAlphaKey a = m_Alpha[i - 1], b = m_Alpha[i];
                    float span = b.time - a.time;
                    alpha = a.alpha + (b.alpha - a.alpha) * (span > 0f ? (time - a.time) / span : 0f);
                }
            }
            c.a = alpha;
            return c;
        }

        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public bool Equals(Gradient other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }
}
