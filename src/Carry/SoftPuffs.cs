/*
 * Animates small sphere effects for steam, bubbles and stink under a parent transform. Create
 * spawns a child object, and Build fills it with a fixed number of collider-less spheres that
 * share one cached transparent material per colour. Update recomputes every sphere's local
 * position, size and alpha each frame from time and a per-sphere seed. Alpha goes through a
 * MaterialPropertyBlock, so the shared material is never edited. Effects with a lifetime destroy
 * themselves once it passes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Carry
{
    /// <summary>Tiny soft puffs: steam rising off a hot drink, bubbles in a
    /// fizzy one, and a stink around a person. Small spheres, one material per
    /// colour, positions and alpha changing per frame.</summary>
    public class SoftPuffs : MonoBehaviour
    {
        /// <summary>
        /// Keyed by opaque colour: Build passes alpha 1, so puffs of one colour share a material
        /// and get their alpha from property blocks.
        /// </summary>
        static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();

        static Material Mat(Color c)
        {
            // A cached material that was destroyed fails the null check and is recreated.
            if (mats.TryGetValue(c, out var m) && m != null) return m;
            // Transparent unlit surface, with fallbacks.
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            m = new Material(sh);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            // Each property is set only if the chosen shader has it, so one path serves URP and
            // Standard. _Surface 1 selects a transparent surface, and blend factors 5 and 10 are
            // Unity's SrcAlpha and OneMinusSrcAlpha.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            mats[c] = m;
            return m;
        }

        public enum Kind { Steam, Bubbles, Stink }

        /// <summary>
        /// Parallel arrays, one entry per puff, sized by Build.
        /// </summary>
        Transform[] puff;
        MeshRenderer[] rend;
        float[] seed;
        MaterialPropertyBlock block;
        Kind kind;
        Color color;
        float baseY;
        float radius;
        /// <summary>
        /// startAt drives the stink fade-in; endAt below zero means no expiry.
        /// </summary>
        float startAt;
        float endAt = -1f;
        int count;

        /// <summary>
        /// A negative life never expires; baseY and radius are in the parent's local space, because
        /// the child keeps its local pose when parented.
        /// </summary>
        public static SoftPuffs Create(Transform parent, Kind kind,
            float baseY, float radius, float life)
        {
            var go = new GameObject(kind + "Fx");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<SoftPuffs>();
            s.kind = kind;
            s.baseY = baseY;
            s.radius = radius;
            s.startAt = Time.time;
            s.endAt = life < 0f ? -1f : Time.time + life;
            s.Build();
            return s;
        }

        /// <summary>One per person; a second stink extends the life rather
        /// than stacking a second ring.</summary>
        public static void Stink(Transform person, float seconds)
        {
            if (person == null) return;
            // Looks only at direct children; the name set below is what lets later calls find this
            // ring.
            var existing = person.Find("StinkFx");
            if (existing != null)
            {
                var s0 = existing.GetComponent<SoftPuffs>();
                if (s0 != null)
                {
                    // Only moves the end later, never sooner.
                    s0.endAt = Mathf.Max(s0.endAt, Time.time + seconds);
                    return;
                }
            }
            var s = Create(person, Kind.Stink, 0.3f, 0.55f, seconds);
            s.gameObject.name = "StinkFx";
        }

        void Build()
        {
            switch (kind)
            {
                // Steam has 4 white puffs, bubbles 6 pale blue ones, stink 9 green ones; each
                // alpha here is that kind's peak.
                case Kind.Steam: count = 4; color = new Color(1f, 1f, 1f, 0.2f); break;
                case Kind.Bubbles: count = 6; color = new Color(0.9f, 0.97f, 1f, 0.35f); break;
                default: count = 9; color = new Color(0.35f, 0.75f, 0.15f, 0.2f); break;
            }
            block = new MaterialPropertyBlock();
            puff = new Transform[count];
            rend = new MeshRenderer[count];
            seed = new float[count];
            for (int i = 0; i < count; i++)
            {
                var p = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                var col = p.GetComponent<Collider>();
                // The collider is removed so puffs take no part in physics or raycasts.
                if (col != null) Object.Destroy(col);
                p.transform.SetParent(transform, false);
                var mr = p.GetComponent<MeshRenderer>();
                mr.sharedMaterial = Mat(new Color(color.r, color.g, color.b, 1f));
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                puff[i] = p.transform;
                rend[i] = mr;
                // Seeds 0, 1.618, 3.236 and so on offset each puff's motion.
                seed[i] = i * 1.618f;
            }
        }

        void Update()
        {
            // Past its end time the effect destroys itself along with its puffs.
            if (endAt >= 0f && Time.time > endAt)
            {
                Destroy(gameObject);
                return;
            }

            // The stink swells in and drains out.
            float k = 1f;
            if (kind == Kind.Stink)
            {
                // Stink alpha fades in over 1.5 s and out over its last 2 s, so k is 0.5 at 0.75 s
                // after start. No other kind uses k.
                k = Mathf.Clamp01((Time.time - startAt) / 1.5f);
                if (endAt >= 0f) k *= Mathf.Clamp01((endAt - Time.time) / 2f);
            }

            float now = Time.time;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos;
                float scale, alpha;
                if (kind == Kind.Steam)
                {
                    // Each puff climbs, swells and sways.
                    float life = Mathf.Repeat(now * 0.45f + (float)i / count, 1f);
                    pos = new Vector3(
                        Mathf.Sin(now * 2.1f + seed[i]) * 0.01f * life + (i - 1.5f) * 0.004f,
                        baseY + life * 0.12f,
                        Mathf.Cos(now * 1.7f + i) * 0.006f * life);
                    scale = Mathf.Lerp(0.012f, 0.04f, life);
                    // Alpha is 0 at birth and at the end of each cycle, hiding the jump back to
                    // the bottom.
                    alpha = color.a * Mathf.Sin(Mathf.PI * life);
                }
                else if (kind == Kind.Bubbles)
                {
                    // Bubbles rise in the glass.
                    float life = Mathf.Repeat(now * 0.8f + seed[i], 1f);
                    float ang = seed[i] * 2.4f;
                    // Fixed per bubble: between 30% and 100% of radius, at an angle set by its
                    // seed.
                    float r = radius * (0.3f + 0.7f
                        * Mathf.Sin(seed[i] + 1f) * Mathf.Sin(seed[i] + 1f));
                    pos = new Vector3(Mathf.Cos(ang) * r,
                        baseY - 0.07f + life * 0.08f, Mathf.Sin(ang) * r);
                    scale = Mathf.Lerp(0.004f, 0.009f, life);
                    alpha = color.a * Mathf.Sin(Mathf.PI * life);
                }
                else
                {
                    // The stink is a ring of wisps around the person, stacked
                    // upward and bobbing.
                    float ang = now * 0.5f + seed[i] * 1.9f;
                    // Each wisp's distance sways between 40% and 100% of radius.
                    float r = radius * (0.7f + 0.3f * Mathf.Sin(now * 0.8f + seed[i]));
                    pos = new Vector3(Mathf.Cos(ang) * r,
                        baseY + (float)i / count * 1.5f
                            + Mathf.Sin(now * 1.1f + seed[i]) * 0.08f,
                        Mathf.Sin(ang) * r);
                    scale = 0.26f + 0.06f * Mathf.Sin(now * 1.7f + seed[i]);
                    alpha = color.a * k;
                }

                puff[i].localPosition = pos;
                puff[i].localScale = Vector3.one * scale;
                // Both colour names are set because URP shaders read _BaseColor and Standard reads
                // _Color; one block is reused for every puff.
                block.SetColor("_BaseColor", new Color(color.r, color.g, color.b, alpha));
                block.SetColor("_Color", new Color(color.r, color.g, color.b, alpha));
                rend[i].SetPropertyBlock(block);
            }
        }
    }
}
