/*
 * Builds and caches the materials and procedural textures used to dress the scenes, and supplies
 * 2D outline helpers for profiles. Each material property passes a key and a factory to Get: the
 * first read runs the factory, usually Mk or MkGlow, and stores the result in a static dictionary.
 * Later reads return that same instance. Textures follow the same pattern through Tex, filling
 * pixels from a per-pixel function that is often seeded by Hash for noise. Textured materials read
 * a texture property inside their factory, so building one can fill both caches. The outline
 * helpers return new arrays or lists and only read their inputs; Rounded and Offset are meant for
 * open polylines such as OctagonProfile's.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Deck
{
    public static class LookKit
    {
        public static readonly Color CreamColor = new Color(0.95f, 0.94f, 0.90f);
        public static readonly Color WarmColor = new Color(1.0f, 0.82f, 0.55f);
        public static readonly Color CoolColor = new Color(0.6f, 0.8f, 1.0f);

        /// <summary>
        /// Material cache keyed by the short strings passed to Get. Material and texture keys live
        /// in separate dictionaries, so "floor" may appear in both.
        /// </summary>
        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> texs = new Dictionary<string, Texture2D>();

        public static readonly Color AmberColor = new Color(1.0f, 0.6f, 0.2f);
        public static readonly Color PadColor = new Color(0.85f, 0.3f, 0.15f);
        public static readonly Color WarmLight = new Color(1.0f, 0.88f, 0.7f);

        /// <summary>
        /// Returns the cached material for key, or runs make, names the result "Look_" + key and
        /// stores it. The m != null test uses Unity's overloaded equality, so a material destroyed
        /// elsewhere is rebuilt rather than returned. Two properties sharing a key would both get
        /// whichever material was built first.
        /// </summary>
        private static Material Get(string key, System.Func<Material> make)
        {
            Material m;
            if (mats.TryGetValue(key, out m) && m != null) return m;
            m = make();
            m.name = "Look_" + key;
            mats[key] = m;
            return m;
        }

        /// <summary>
        /// Creates a new, uncached material on URP Lit, falling back to the built-in Standard
        /// shader. Colour and smoothness are written under both pipelines' property names, and each
        /// write is guarded by HasProperty. Tiling is applied only when a texture is also given.
        /// </summary>
        internal static Material Mk(Color c, float smooth, float metal = 0f, Texture2D tex = null, Vector2? tiling = null)
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            var m = new Material(sh);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (tex != null) { m.mainTexture = tex; if (tiling != null) m.mainTextureScale = tiling.Value; }
            return m;
        }
        /// <summary>
        /// Emissive material: albedo is c scaled by baseDim and emission is c scaled by intensity.
        /// For example, WarmGlow passes (1, 0.82, 0.55), 1.9 and 0.15, giving an albedo of (0.15,
        /// 0.123, 0.0825) and an emission of (1.9, 1.558, 1.045), which is above 1.
        /// RealtimeEmissive lets the emission feed realtime global illumination.
        /// </summary>
        internal static Material MkGlow(Color c, float intensity, float baseDim = 0.15f)
        {
            var m = Mk(c * baseDim, 0.4f, 0f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * intensity);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            return m;
        }

        /// <summary>
        /// Each property below is lazy and shared, so changing a returned material at runtime
        /// affects every renderer that uses it.
        /// </summary>
        public static Material Cream => Get("cream", () => Mk(CreamColor, 0.55f, 0f));
        /// <summary>
        /// Built inline rather than with MkGlow so the albedo stays at full CreamColor while the
        /// emission adds 0.32 of it on top.
        /// </summary>
        public static Material CabinWall => Get("cabinwall", () => {
            var m = Mk(CreamColor, 0.4f, 0f);
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", CreamColor * 0.32f);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; return m; });
        public static Material DarkFabric => Get("darkfabric", () => Mk(new Color(0.17f, 0.18f, 0.20f), 0.12f, 0f));
        public static Material Gloss => Get("gloss", () => Mk(new Color(0.90f, 0.90f, 0.88f), 0.92f, 0f));
        /// <summary>
        /// Reading Floor also builds FloorTex; the tiling is 5/12 ≈ 0.4167 on both axes.
        /// </summary>
        public static Material Floor => Get("floor", () => Mk(Color.white, 0.92f, 0f, FloorTex, new Vector2(5f / 12f, 5f / 12f)));
        public static Material GreyBand => Get("band", () => Mk(Color.white, 0.8f, 0f, BandTex, new Vector2(20f / 14f, 5f / 12f)));
        public static Material Groove => Get("groove", () => Mk(new Color(0.40f, 0.42f, 0.46f), 0.4f, 0f));
        public static Material Red => Get("red", () => Mk(new Color(0.55f, 0.07f, 0.06f), 0.85f, 0f));
        public static Material RedWall => Get("redwall", () => Mk(new Color(0.55f, 0.07f, 0.06f), 0.3f, 0f));
        public static Material WarmGlow => Get("warm", () => MkGlow(WarmColor, 1.9f, 0.15f));
        public static Material WarmSoft => Get("warmsoft", () => MkGlow(WarmColor, 0.9f, 0.5f));
        public static Material CoolGlow => Get("cool", () => MkGlow(CoolColor, 1.7f, 0.15f));
        public static Material BlueGlass => Get("glass", () => Mk(new Color(0.03f, 0.06f, 0.12f), 0.95f, 0f));
        public static Material Bronze => Get("bronze", () => Mk(new Color(0.6f, 0.42f, 0.22f), 0.65f, 0.9f));
        public static Material Wood => Get("wood", () => Mk(new Color(0.45f, 0.26f, 0.13f), 0.5f, 0f, WoodTex, new Vector2(1, 1)));
        public static Material TanWood => Get("tan", () => Mk(new Color(0.68f, 0.50f, 0.30f), 0.45f, 0f, WoodTex, new Vector2(1, 1)));
        public static Material Chrome => Get("chrome", () => Mk(new Color(0.85f, 0.85f, 0.88f), 0.9f, 1f));
        public static Material Steel => Get("steel", () => Mk(new Color(0.55f, 0.57f, 0.60f), 0.45f, 0.9f));
        public static Material BlackLeather => Get("bleather", () => Mk(new Color(0.04f, 0.04f, 0.045f), 0.55f, 0f));
        public static Material GreyLeather => Get("gleather", () => Mk(new Color(0.46f, 0.46f, 0.48f), 0.4f, 0f, QuiltTex, new Vector2(1, 5f)));
        public static Material GreyFabric => Get("gfabric", () => Mk(new Color(0.40f, 0.41f, 0.43f), 0.1f, 0f));
        public static Material Carpet => Get("carpet", () => Mk(new Color(0.34f, 0.34f, 0.37f), 0.05f, 0f, CarpetTex, new Vector2(2, 2)));
        public static Material TanPadded => Get("tanpad", () => Mk(new Color(0.78f, 0.58f, 0.38f), 0.35f, 0f, QuiltTex, new Vector2(1, 5f)));
        /// <summary>
        /// SlatTex is 96 pixels wide, so a tiling of 8.333 on x repeats its slat-and-gap pattern
        /// about eight times.
        /// </summary>
        public static Material Slats => Get("slats", () => Mk(Color.white, 0.4f, 0f, SlatTex, new Vector2(8.333333333333334f, 1f)));
        public static Material Vent => Get("vent", () => Mk(new Color(0.90f, 0.90f, 0.95f), 0.3f, 0f, LouvreTex, new Vector2(1, 20)));
        public static Material Dark => Get("dark", () => Mk(new Color(0.04f, 0.045f, 0.05f), 0.6f, 0f));
        public static Material BlackGloss => Get("bgloss", () => Mk(new Color(0.02f, 0.02f, 0.025f), 0.95f, 0f));
        public static Material White => Get("white", () => Mk(new Color(0.93f, 0.93f, 0.91f), 0.7f, 0f));
        public static Material Screen => Get("screen", () => MkGlow(new Color(0.3f, 0.9f, 1.0f), 0.9f, 0.1f));
        public static Material GreenLight => Get("green", () => MkGlow(new Color(0.2f, 1.0f, 0.4f), 1.7f, 0.15f));
        public static Material RedLight => Get("redlight", () => MkGlow(new Color(1.0f, 0.15f, 0.1f), 1.7f, 0.15f));
        public static Material SpaceDark => Get("space", () => Mk(new Color(0.01f, 0.012f, 0.03f), 0.1f, 0f));
        public static Material Curtain => Get("curtain", () => Mk(new Color(0.90f, 0.90f, 0.95f), 0.3f, 0f, RibTex, new Vector2(10, 1)));
        public static Material DisplayRed => Get("dispred", () => {
            var m = Mk(new Color(0.34f, 0.07f, 0.05f), 0.7f, 0f);
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.3f, 0.05f, 0.03f));
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; return m; });
        public static Material RedWood => Get("redwood", () => Mk(new Color(0.30f, 0.09f, 0.07f), 0.6f, 0f, WoodTex, new Vector2(1, 1)));
        public static Material Blanket => Get("blanket", () => Mk(new Color(0.50f, 0.50f, 0.52f), 0.1f, 0f));
        public static Material Pillow => Get("pillow", () => Mk(new Color(0.78f, 0.78f, 0.8f), 0.1f, 0f));
        public static Material LampShade => Get("shade", () => MkGlow(new Color(1.0f, 0.92f, 0.78f), 1.1f, 0.6f));
        public static Material Star => Get("star", () => MkGlow(new Color(0.95f, 0.97f, 1.0f), 1.8f, 0.15f));

        public static Material MedWhite => Get("medwhite", () => Mk(new Color(0.97f, 0.97f, 0.96f), 0.92f, 0f));
        /// <summary>
        /// Emission is (0.95, 0.92, 0.85) × 0.45 = (0.4275, 0.414, 0.3825) over a low-gloss base.
        /// </summary>
        public static Material MedCeiling => Get("medceil", () => { var m = Mk(new Color(0.95f, 0.94f, 0.91f), 0.25f, 0f); m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.95f, 0.92f, 0.85f) * 0.45f); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; return m; });
        public static Material MedRedLine => Get("medred", () => Mk(new Color(0.78f, 0.09f, 0.07f), 0.7f, 0f));
        public static Material MedMat => Get("medmat", () => Mk(new Color(0.46f, 0.47f, 0.50f), 0.15f, 0f));
        public static Material MedPad => Get("medpad", () => Mk(PadColor, 0.45f, 0f));
        public static Material MedCabinet => Get("medcab", () => { var m = Mk(new Color(0.95f, 0.92f, 0.85f), 0.45f, 0f); m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.95f, 0.92f, 0.85f) * 0.28f); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; return m; });
        public static Material MedPadSeam => Get("medseam", () => Mk(new Color(0.55f, 0.16f, 0.08f), 0.4f, 0f));
        public static Material MedSeam => Get("medseam2", () => Mk(new Color(0.42f, 0.38f, 0.32f), 0.3f, 0f));
        public static Material MedCabinetDark => Get("medcabd", () => Mk(new Color(0.80f, 0.75f, 0.66f), 0.4f, 0f));
        public static Material MedBlueGlow => Get("medblue", () => MkGlow(new Color(0.30f, 0.75f, 1.0f), 1.7f, 0.15f));
        public static Material MedGold => Get("medgold", () => MkGlow(new Color(1.0f, 0.72f, 0.25f), 1.3f, 0.15f));
        public static Material MedGoldDim => Get("medgold2", () => MkGlow(new Color(1.0f, 0.72f, 0.25f), 0.35f, 0.3f));
        public static Material MedPanelGlow => Get("medpanel", () => MkGlow(new Color(0.78f, 0.9f, 1.0f), 1.1f, 0.5f));
        public static Material MedAmberGlow => Get("medamber", () => MkGlow(AmberColor, 2.50f, 0.15f));
        public static Material MedWhiteGlow => Get("medwglow", () => MkGlow(new Color(1.0f, 0.97f, 0.92f), 2.0f, 0.15f));
        public static Material MedDrawerGlow => Get("meddrawer", () => MkGlow(new Color(1.0f, 0.74f, 0.42f), 0.75f, 0.45f));
        public static Material MedSpecimen => Get("medspec", () => MkGlow(new Color(0.45f, 1.0f, 0.78f), 1.5f, 0.15f));
        public static Material MedSpecimenAmber => Get("medspec2", () => MkGlow(new Color(1.0f, 0.70f, 0.25f), 1.4f, 0.15f));
        /// <summary>
        /// The albedo is near black and AnatomyTex is used as the emission map with a 1.5 tint, so
        /// the texture's colours glow at 1.5 times their value over a dark surface.
        /// </summary>
        public static Material MedScreen => Get("medscreen", () => { var m = Mk(new Color(0.05f, 0.03f, 0.02f), 0.6f, 0f); m.EnableKeyword("_EMISSION"); m.SetTexture("_EmissionMap", AnatomyTex); m.SetColor("_EmissionColor", new Color(1.5f, 1.5f, 1.5f)); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; return m; });
        public static Material MedFrost => Get("medfrost", () => { var m = Mk(new Color(0.9f, 0.94f, 0.97f), 0.55f, 0f); m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.8f, 0.88f, 0.95f) * 0.55f); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; return m; });
        /// <summary>
        /// Switches URP Lit to alpha-blended transparency. _Surface 1 selects transparent and
        /// _Blend 0 selects alpha. Blend factors 5 and 10 are SrcAlpha and OneMinusSrcAlpha, depth
        /// writes are off, and queue 3000 is the transparent queue. The 0.16 alpha then sets how
        /// much shows through. Properties the active shader lacks are skipped, but the tag,
        /// keywords and queue are always set.
        /// </summary>
        public static Material MedGlass => Get("medglass", () => { var m = Mk(new Color(0.72f, 0.88f, 0.92f, 0.16f), 0.95f, 0f); if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f); if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f); if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f); if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f); if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f); m.SetOverrideTag("RenderType", "Transparent"); m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.DisableKeyword("_ALPHATEST_ON"); m.renderQueue = 3000; return m; });

        /// <summary>
        /// Built at 128×256 without mipmaps. fx and fy map pixels to [-1, 1) around the centre, so
        /// x = 64 gives fx = 0 and y = 0 gives fy = -1. Shapes raise v with Mathf.Max, except the
        /// lines that assign v directly.
        /// </summary>
        public static Texture2D AnatomyTex => Tex("anatomy2", 128, 256, (x, y) => {
            float fx = (x - 64) / 64f, fy = (y - 128) / 128f; float v = 0f;
            float d = Mathf.Sqrt(fx * fx * 1.2f + (fy - 0.72f) * (fy - 0.72f) * 0.9f);
            // Ellipse around (0, 0.72): the ring between 0.14 and 0.17 is drawn at 0.95 and the
            // interior is filled at 0.35.
            if (d < 0.17f) v = Mathf.Max(v, d > 0.14f ? 0.95f : 0.35f);
            // half is 0.34 for fy ≥ 0.45 and narrows linearly to 0.24 for fy ≤ -0.15; InverseLerp
            // clamps outside that range.
            float half = Mathf.Lerp(0.34f, 0.24f, Mathf.InverseLerp(0.45f, -0.15f, fy));
            // Inside this fy range, pixels within 0.025 of |fx| = half get the 0.9 outline and
            // pixels inside it get a faint 0.18 fill.
            if (fy < 0.52f && fy > -0.15f) { float d3 = Mathf.Abs(Mathf.Abs(fx) - half); v = Mathf.Max(v, d3 < 0.025f ? 0.9f : (Mathf.Abs(fx) < half ? 0.18f : 0f)); }
            // The centre line is forced to 0.95. For fy > 0 inside the band, fy*18 % 1 near 0.5
            // draws horizontal stripes every 1/18 of fy at 0.7.
            if (fy < 0.55f && fy > -0.2f) { if (Mathf.Abs(fx) < 0.02f) v = 0.95f; if (Mathf.Abs(fx) < half - 0.04f && (Mathf.Abs((fy * 18) % 1 - 0.5f) < 0.07f) && fy > 0) v = Mathf.Max(v, 0.7f); }
            if (fy < 0.48f && fy > -0.55f && Mathf.Abs(Mathf.Abs(fx) - 0.52f) < 0.03f) v = Mathf.Max(v, 0.8f);
            if (fy < -0.15f && fy > -0.92f && Mathf.Abs(Mathf.Abs(fx) - 0.14f) < 0.035f) v = Mathf.Max(v, 0.85f);
            if (Mathf.Abs(fy - 0.20f) < 0.012f) v = 1f;
            // Every fourth row is dimmed by 20%. This runs after all the shapes, so it also dims
            // the fixed values.
            if (y % 4 == 0) v *= 0.80f;
            // Maps v onto a red-orange ramp: v = 0 gives (0.2, 0.02, 0.02) and v = 1 gives (1.0,
            // 0.44, 0.10).
            return new Color(0.2f + v * 0.8f, 0.02f + v * 0.42f, 0.02f + v * 0.08f, 1f);
        }, mips: false);

        /// <summary>
        /// Builds a w×h RGBA32 texture by calling px for every pixel and caches it under key. The
        /// array is filled left to right, bottom row first, matching SetPixels32's order. Each
        /// Color is converted to Color32, so channels are clamped to 0..1 and stored as bytes.
        /// </summary>
        private static Texture2D Tex(string key, int w, int h, System.Func<int, int, Color> px, bool mips = true)
        {
            Texture2D t;
            if (texs.TryGetValue(key, out t) && t != null) return t;
            t = new Texture2D(w, h, TextureFormat.RGBA32, mips);
            t.name = "LookTex_" + key;
            var pix = new Color32[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) pix[y * w + x] = px(x, y);
            t.SetPixels32(pix);
            // Repeat wrapping lets tiling values above 1 tile the pattern.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 4;
            // The second argument makes the texture non-readable after upload, so its pixels
            // cannot be read back on the CPU afterwards.
            t.Apply(mips, true);
            texs[key] = t;
            return t;
        }

        /// <summary>
        /// Deterministic hash of two integers to [0, 1]. It multiplies by large constants,
        /// xor-shifts, multiplies again and divides the low 16 bits by 65535. Overflow wraps in the
        /// default unchecked context as part of the mixing, and the uint casts make the shifts
        /// logical. The same inputs give the same value, so every texture is identical from run to
        /// run.
        /// </summary>
        private static float Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return ((h ^ (int)((uint)h >> 16)) & 0xFFFF) / 65535f;
        }
        private static Color G(float v) { return new Color(v, v, v, 1f); }

        /// <summary>
        /// Noise is sampled per 4×4 block (x &gt;&gt; 2) and varies by ±0.01 around 0.88. The first
        /// two rows and columns form a dark 0.42 line and the next two a 0.80 edge, so each repeat
        /// is bordered on its left and bottom.
        /// </summary>
        public static Texture2D FloorTex => Tex("floor", 256, 256, (x, y) => {
            float n = 0.88f + (Hash(x >> 2, y >> 2) - 0.5f) * 0.02f;
            if (x < 2 || y < 2) n = 0.42f;
            else if (x < 4 || y < 4) n = 0.80f;
            return G(n);
        });
        public static Texture2D BandTex => Tex("band", 128, 256, (x, y) => {
            float n = 0.46f + (Hash(x >> 1, y >> 1) - 0.5f) * 0.02f;
            int l1 = 20, l2 = 107;
            // With a 1.6 threshold, columns 19–21 and 106–108 become dark 0.18 lines; rows 0–1
            // below are 0.30.
            if (Mathf.Abs(x - l1) < 1.6f || Mathf.Abs(x - l2) < 1.6f) n = 0.18f;
            if (y < 2) n = 0.30f;
            return G(n);
        });
        /// <summary>
        /// Grain brightness follows a sine of x with a period of about 7.85 pixels. Its phase
        /// changes per group of four columns through Hash(x &gt;&gt; 2, 7), and ±0.02 per-pixel
        /// noise is added. Only the noise depends on y, so the grain runs along y.
        /// </summary>
        public static Texture2D WoodTex => Tex("wood", 128, 128, (x, y) => G(Mathf.Clamp01(0.88f + 0.07f * Mathf.Sin(x * 0.8f + Hash(x >> 2, 7) * 6.28f) + (Hash(x, y) - 0.5f) * 0.04f)));
        /// <summary>
        /// Columns 0–63 are brown slat with darker 3-pixel edges, and columns 64–95 are a
        /// near-black gap; y is ignored.
        /// </summary>
        public static Texture2D SlatTex => Tex("slats", 96, 8, (x, y) => {
            if (x >= 64) return new Color(0.02f, 0.015f, 0.01f, 1f);
            float shade = (x < 3 || x > 60) ? 0.8f : 1f;
            return new Color(0.5f * shade, 0.3f * shade, 0.15f * shade, 1f);
        });
        /// <summary>
        /// A half sine along y rises from 0.55 at the ends to 1.0 in the middle, with rows 0–1 and
        /// 62–63 set to a 0.30 seam. Tiling 5 on y repeats it five times.
        /// </summary>
        public static Texture2D QuiltTex => Tex("quilt", 8, 64, (x, y) => { float t = y / 63f; float n = 0.55f + 0.45f * Mathf.Sin(t * Mathf.PI); if (y < 2 || y > 61) n = 0.30f; return G(n); });
        public static Texture2D CarpetTex => Tex("carpet", 64, 64, (x, y) => G(0.85f + (Hash(x, y) - 0.5f) * 0.30f));
        /// <summary>
        /// Rows 0–5 are light at 0.45 and the remaining 26 rows are dark at 0.11.
        /// </summary>
        public static Texture2D LouvreTex => Tex("louvre", 8, 32, (x, y) => G((y % 32) < 6 ? 0.45f : 0.11f));
        /// <summary>
        /// Faint ridge across x, from 0.04 at the edges to 0.09 in the middle.
        /// </summary>
        public static Texture2D RibTex => Tex("ribs", 32, 8, (x, y) => { float t = x / 31f; return G(0.04f + 0.05f * Mathf.Sin(t * Mathf.PI)); });
        /// <summary>
        /// Six points of an open outline: up the left wall, across a chamfered top at height wallH
        /// + chamferY, and down the right wall, starting and ending at y = 0. The bottom edge is
        /// left open.
        /// </summary>
        public static Vector2[] OctagonProfile(float half, float wallH, float chamferX, float chamferY)
        {
            return new[] { new Vector2(-half, 0f), new Vector2(-half, wallH), new Vector2(-half + chamferX, wallH + chamferY), new Vector2(half - chamferX, wallH + chamferY), new Vector2(half, wallH), new Vector2(half, 0f) };
        }

        /// <summary>
        /// Replaces each interior corner with a quadratic Bézier from A to B, using the corner
        /// itself as the control point; the two endpoints are kept. A and B sit r back from the
        /// corner, capped at 45% of each adjacent edge, so curves meeting on a shared edge use at
        /// most 90% of it. The result has 2 + (n - 2)(seg + 1) points, with seg of 1 or more.
        /// </summary>
        public static List<Vector2> Rounded(IList<Vector2> p, float r, int seg)
        {
            var o = new List<Vector2>();
            o.Add(p[0]);
            for (int i = 1; i < p.Count - 1; i++)
            {
                var c = p[i]; var a = p[i - 1] - c; var b = p[i + 1] - c;
                float ra = Mathf.Min(r, a.magnitude * 0.45f), rb = Mathf.Min(r, b.magnitude * 0.45f);
                var A = c + a.normalized * ra; var B = c + b.normalized * rb;
                for (int s = 0; s <= seg; s++)
                {
                    float t = s / (float)seg;
                    o.Add((1 - t) * (1 - t) * A + 2 * (1 - t) * t * c + t * t * B);
                }
            }
            o.Add(p[p.Count - 1]);
            return o;
        }
        /// <summary>
        /// Moves each edge of an open polyline by its own distance dist[i] and rebuilds the
        /// vertices where neighbouring offset edges meet. dist needs n - 1 entries, one per edge.
        /// Positive distances move toward the vertex average and negative ones move away. The
        /// endpoints only move along their single edge's normal.
        /// </summary>
        public static Vector2[] Offset(IList<Vector2> p, float[] dist)
        {
            int n = p.Count;
            var center = Vector2.zero; for (int i = 0; i < n; i++) center += p[i]; center /= n;
            var dirs = new Vector2[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                var e = (p[i + 1] - p[i]).normalized;
                var nrm = new Vector2(-e.y, e.x);
                // The normal is flipped when it points away from the centre as seen from the edge
                // midpoint. For OctagonProfile(1, 2, 0.3, 0.3), the centre is about (0, 1.43), so
                // the left wall's normal (-1, 0) is flipped to (1, 0).
                if (Vector2.Dot(nrm, center - (p[i] + p[i + 1]) * 0.5f) < 0) nrm = -nrm;
                dirs[i] = nrm;
            }
            var q = new Vector2[n];
            q[0] = p[0] + dirs[0] * dist[0];
            q[n - 1] = p[n - 1] + dirs[n - 2] * dist[n - 2];
            for (int i = 1; i < n - 1; i++)
            {
                Vector2 l0 = p[i - 1] + dirs[i - 1] * dist[i - 1];
                Vector2 l1 = p[i] + dirs[i - 1] * dist[i - 1];
                Vector2 l2 = p[i] + dirs[i] * dist[i];
                Vector2 l3 = p[i + 1] + dirs[i] * dist[i];
                // q[i] is where the offset line of edge i-1 crosses the offset line of edge i.
                q[i] = Intersect(l0, l1, l2, l3);
            }
            return q;
        }
        /// <summary>
        /// Intersects the infinite lines through a0→a1 and b0→b1. den is the 2D cross product of
        /// their directions and t is the parameter along the first line. For nearly parallel lines
        /// (|den| &lt; 1e-6) it returns a1.
        /// </summary>
        private static Vector2 Intersect(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1)
        {
            var d1 = a1 - a0; var d2 = b1 - b0;
            float den = d1.x * d2.y - d1.y * d2.x;
            if (Mathf.Abs(den) < 1e-6f) return a1;
            float t = ((b0.x - a0.x) * d2.y - (b0.y - a0.y) * d2.x) / den;
            return a0 + d1 * t;
        }
        /// <summary>
        /// Closed rounded rectangle centred on the origin, built as 4(seg + 1) points
        /// counter-clockwise with no repeated closing point. r is clamped between 0.001 and half
        /// the shorter side. For w = 2, h = 1, r = 0.2 and seg = 2, it starts at (1.0, 0.3), passes
        /// about (0.94, 0.44) and reaches (0.8, 0.5).
        /// </summary>
        public static Vector2[] RoundRect(float w, float h, float r, int seg)
        {
            r = Mathf.Max(0.001f, Mathf.Min(r, Mathf.Min(w, h) * 0.5f));
            var pts = new List<Vector2>();
            var corners = new[] { new Vector2(w / 2 - r, h / 2 - r), new Vector2(-w / 2 + r, h / 2 - r), new Vector2(-w / 2 + r, -h / 2 + r), new Vector2(w / 2 - r, -h / 2 + r) };
            for (int c = 0; c < 4; c++)
                for (int s = 0; s <= seg; s++)
                {
                    float a = (c * 90f + s * 90f / seg) * Mathf.Deg2Rad;
                    pts.Add(corners[c] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
                }
            return pts.ToArray();
        }
        /// <summary>
        /// Open arch running from (-w/2, 0) up and over two quarter-circle corners topping out at
        /// height h, then down to (w/2, 0). r is capped only by half the width.
        /// </summary>
        public static Vector2[] ArchOpen(float w, float h, float r, int seg)
        {
            r = Mathf.Max(0.001f, Mathf.Min(r, w * 0.5f));
            var pts = new List<Vector2>();
            pts.Add(new Vector2(-w / 2, 0));
            var cL = new Vector2(-w / 2 + r, h - r);
            var cR = new Vector2(w / 2 - r, h - r);
            // The left arc sweeps 180°→90°, from (-w/2, h - r) to (-w/2 + r, h); the right arc
            // sweeps 90°→0°. The straight top between them comes from consecutive points.
            for (int s = 0; s <= seg; s++) { float a = (180f - s * 90f / seg) * Mathf.Deg2Rad; pts.Add(cL + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r); }
            for (int s = 0; s <= seg; s++) { float a = (90f - s * 90f / seg) * Mathf.Deg2Rad; pts.Add(cR + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r); }
            pts.Add(new Vector2(w / 2, 0));
            return pts.ToArray();
        }
        /// <summary>
        /// Returns a new array with every point translated by d.
        /// </summary>
        public static Vector2[] Shift(IList<Vector2> p, Vector2 d) { var o = new Vector2[p.Count]; for (int i = 0; i < o.Length; i++) o[i] = p[i] + d; return o; }
        /// <summary>
        /// Four corners in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1), which runs
        /// counter-clockwise when x0 &lt; x1 and y0 &lt; y1.
        /// </summary>
        public static Vector2[] Rect(float x0, float y0, float x1, float y1) { return new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) }; }

        /// <summary>
        /// Passes all arguments to DeckKit.PointLight and returns its light.
        /// </summary>
        public static Light PointLight(Transform parent, Vector3 localPos, float range, float intensity, Color color)
        {
            return DeckKit.PointLight(parent, localPos, range, intensity, color);
        }
    }
}
