// Stand-in for Unity (UnityEngine): Shader, Material and MaterialPropertyBlock as property data.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Background = 1000, Geometry = 2000, Transparent = 3000 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive = 1, EmissiveIsBlack = 4
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        // The properties each built-in shader declares: name -> (type, default value).
        internal readonly Dictionary<string, (ShaderPropertyType type, object value)> props =
            new Dictionary<string, (ShaderPropertyType, object)>();
        internal string mainColor = "_Color", mainTex = "_MainTex";
        internal int queue = (int)RenderQueue.Geometry;

        Shader(string n) { name = n; Declare(n); }

        // Every shader the game names is built into its player (URP, legacy and sprite shaders).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any name that is not null gives a shader here. An unknown name falls to the legacy
            // default with _MainTex and _Color. Unity's Shader.Find returns null for a shader it
            // cannot find, so a null check after Find never fires in this stub.
            if (!loaded.TryGetValue(name, out var s) || s == null) { s = new Shader(name); loaded[name] = s; }
            return s;
        }

        static readonly Color White = new Color(1f, 1f, 1f, 1f), Black = new Color(0f, 0f, 0f, 1f);

        void C(string n, Color c) => props[n] = (ShaderPropertyType.Color, c);
        void F(string n, float f) => props[n] = (ShaderPropertyType.Float, f);
        void T(string n) => props[n] = (ShaderPropertyType.Texture, null);
        void V(string n, Vector4 v) => props[n] = (ShaderPropertyType.Vector, v);

        void Declare(string n)
        {
            switch (n)
            {
                case "Universal Render Pipeline/Lit":
                case "Universal Render Pipeline/Simple Lit":
                case "Universal Render Pipeline/Complex Lit":
                    mainColor = "_BaseColor"; mainTex = "_BaseMap";
                    T("_BaseMap"); C("_BaseColor", White); F("_Cutoff", 0.5f); F("_Smoothness", 0.5f);
                    F("_SmoothnessTextureChannel", 0f); F("_Metallic", 0f); T("_MetallicGlossMap");
                    C("_SpecColor", new Color(0.2f, 0.2f, 0.2f, 1f)); T("_SpecGlossMap");
                    F("_SpecularHighlights", 1f); F("_EnvironmentReflections", 1f);
                    F("_BumpScale", 1f); T("_BumpMap"); F("_Parallax", 0.005f); T("_ParallaxMap");
                    F("_OcclusionStrength", 1f); T("_OcclusionMap"); C("_EmissionColor", Black); T("_EmissionMap");
                    T("_DetailMask"); F("_DetailAlbedoMapScale", 1f); T("_DetailAlbedoMap");
                    F("_DetailNormalMapScale", 1f); T("_DetailNormalMap");
                    F("_ClearCoatMask", 0f); F("_ClearCoatSmoothness", 0f);
                    F("_WorkflowMode", 1f); F("_Surface", 0f); F("_Blend", 0f); F("_AlphaClip", 0f);
                    F("_SrcBlend", 1f); F("_DstBlend", 0f); F("_SrcBlendAlpha", 1f); F("_DstBlendAlpha", 0f);
                    F("_ZWrite", 1f); F("_Cull", 2f); F("_AlphaToMask", 0f); F("_ReceiveShadows", 1f);
                    F("_QueueOffset", 0f);
                    // Legacy names URP Lit keeps for upgraded materials.
                    T("_MainTex"); C("_Color", White); F("_GlossMapScale", 0f); F("_Glossiness", 0f);
                    F("_GlossyReflections", 0f);
                    break;
                case "Universal Render Pipeline/Unlit":
                    mainColor = "_BaseColor"; mainTex = "_BaseMap";
                    T("_BaseMap"); C("_BaseColor", White); F("_Cutoff", 0.5f);
                    F("_Surface", 0f); F("_Blend", 0f); F("_AlphaClip", 0f); F("_SrcBlend", 1f); F("_DstBlend", 0f);
                    F("_SrcBlendAlpha", 1f); F("_DstBlendAlpha", 0f); F("_ZWrite", 1f); F("_Cull", 2f);
                    F("_AlphaToMask", 0f); F("_QueueOffset", 0f);
                    T("_MainTex"); C("_Color", White); F("_SampleGI", 0f);
                    break;
                case "Universal Render Pipeline/Particles/Unlit":
                case "Universal Render Pipeline/Particles/Lit":
                case "Universal Render Pipeline/Particles/Simple Lit":
                    mainColor = "_BaseColor"; mainTex = "_BaseMap";
                    T("_BaseMap"); C("_BaseColor", White); F("_Cutoff", 0.5f); T("_BumpMap");
                    C("_EmissionColor", Black); T("_EmissionMap");
                    F("_Surface", 0f); F("_Blend", 0f); F("_AlphaClip", 0f); F("_SrcBlend", 1f); F("_DstBlend", 0f);
                    F("_ZWrite", 1f); F("_Cull", 2f); F("_QueueOffset", 0f);
                    F("_SoftParticlesEnabled", 0f); F("_CameraFadingEnabled", 0f); F("_DistortionEnabled", 0f);
                    T("_MainTex"); C("_Color", White);
                    break;
                case "Standard":
                case "Standard (Specular setup)":
                    C("_Color", White); T("_MainTex"); F("_Cutoff", 0.5f); F("_Glossiness", 0.5f);
                    F("_GlossMapScale", 1f); F("_SmoothnessTextureChannel", 0f); F("_Metallic", 0f);
                    T("_MetallicGlossMap"); F("_SpecularHighlights", 1f); F("_GlossyReflections", 1f);
                    F("_BumpScale", 1f); T("_BumpMap"); F("_Parallax", 0.02f); T("_ParallaxMap");
                    F("_OcclusionStrength", 1f); T("_OcclusionMap"); C("_EmissionColor", Black); T("_EmissionMap");
                    T("_DetailMask"); T("_DetailAlbedoMap"); F("_DetailNormalMapScale", 1f); T("_DetailNormalMap");
                    F("_UVSec", 0f); F("_Mode", 0f); F("_SrcBlend", 1f); F("_DstBlend", 0f); F("_ZWrite", 1f);
                    break;
                case "Sprites/Default":
                    T("_MainTex"); C("_Color", White); F("PixelSnap", 0f); C("_RendererColor", White);
                    V("_Flip", new Vector4(1f, 1f, 1f, 1f)); T("_AlphaTex"); F("_EnableExternalAlpha", 0f);
                    queue = (int)RenderQueue.Transparent;
                    break;
                case "Skybox/Panoramic":
                    C("_Tint", new Color(0.5f, 0.5f, 0.5f, 0.5f)); F("_Exposure", 1f); F("_Rotation", 0f);
                    T("_MainTex"); F("_Mapping", 1f); F("_ImageType", 0f); F("_MirrorOnBack", 0f); F("_Layout", 0f);
                    mainColor = "_Tint"; queue = (int)RenderQueue.Background;
                    break;
                case "Skybox/Cubemap":
                    C("_Tint", new Color(0.5f, 0.5f, 0.5f, 0.5f)); F("_Exposure", 1f); F("_Rotation", 0f); T("_Tex");
                    mainColor = "_Tint"; mainTex = "_Tex"; queue = (int)RenderQueue.Background;
                    break;
                case "GUI/Text Shader":
                    T("_MainTex"); C("_Color", White);
                    queue = (int)RenderQueue.Transparent;
                    break;
                default:
                    // Legacy shaders such as Unlit/Color, Unlit/Texture or UI/Default.
                    T("_MainTex"); C("_Color", White);
                    if (n.StartsWith("UI/") || n.Contains("Transparent")) queue = (int)RenderQueue.Transparent;
                    break;
            }
        }
    }

    public class Material : Object
    {
        Shader sh;
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, Vector2> texScale = new Dictionary<string, Vector2>();
        internal readonly Dictionary<string, Vector2> texOffset = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            name = "";
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyFrom(source);
        }

        void CopyFrom(Material s)
        {
            sh = s.sh;
            Copy(s.colors, colors); Copy(s.floats, floats); Copy(s.vectors, vectors);
            Copy(s.textures, textures); Copy(s.texScale, texScale); Copy(s.texOffset, texOffset);
            keywords.Clear(); keywords.UnionWith(s.keywords);
            Copy(s.tags, tags);
            queue = s.queue;
            globalIlluminationFlags = s.globalIlluminationFlags;
        }

        static void Copy<T>(Dictionary<string, T> from, Dictionary<string, T> to) { to.Clear(); foreach (var kv in from) to[kv.Key] = kv.Value; }

        public Shader shader
        {
            get => sh;
            set
            {
                if (value == null) return;
                sh = value;
                // Properties the new shader declares and the material does not have yet get their defaults.
                foreach (var kv in value.props)
                {
                    string n = kv.Key;
                    switch (kv.Value.type)
                    {
                        case ShaderPropertyType.Color: if (!colors.ContainsKey(n)) colors[n] = (Color)kv.Value.value; break;
                        case ShaderPropertyType.Float: case ShaderPropertyType.Range: if (!floats.ContainsKey(n)) floats[n] = (float)kv.Value.value; break;
                        case ShaderPropertyType.Int: if (!floats.ContainsKey(n)) floats[n] = (int)kv.Value.value; break;
                        case ShaderPropertyType.Vector: if (!vectors.ContainsKey(n)) vectors[n] = (Vector4)kv.Value.value; break;
                        case ShaderPropertyType.Texture:
                            if (!textures.ContainsKey(n)) textures[n] = null;
                            if (!texScale.ContainsKey(n)) texScale[n] = new Vector2(1f, 1f);
                            if (!texOffset.ContainsKey(n)) texOffset[n] = new Vector2(0f, 0f);
                            break;
                    }
                }
            }
        }

        public bool HasProperty(string name) => sh != null && name != null && sh.props.ContainsKey(name);

        // Material.color / mainTexture use the shader's [MainColor] / [MainTexture] property:
        // _BaseColor / _BaseMap in URP shaders, _Color / _MainTex in legacy ones.
        string MainColor => sh != null ? sh.mainColor : "_Color";
        string MainTex => sh != null ? sh.mainTex : "_MainTex";

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name)
        {
            if (colors.TryGetValue(name, out var c)) return c;
            if (vectors.TryGetValue(name, out var v)) return new Color(v.x, v.y, v.z, v.w);
            return new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name)
        {
            return floats.TryGetValue(name, out var f) ? f : 0f;
        }

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => texScale[name] = value;
        public Vector2 GetTextureScale(string name) => texScale.TryGetValue(name, out var v) ? v : new Vector2(1f, 1f);

        public void EnableKeyword(string keyword) { if (keyword != null) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { if (keyword != null) keywords.Remove(keyword); }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val;
        }

        // -1 means "from the shader", as in Unity.
        public int renderQueue
        {
            get => queue >= 0 ? queue : (sh != null ? sh.queue : (int)RenderQueue.Geometry);
            set => queue = value < -1 ? -1 : value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void Clear() { colors.Clear(); floats.Clear(); vectors.Clear(); textures.Clear(); }

        /// <summary>
        /// SetColor is the only public setter here. Unity's MaterialPropertyBlock also has
        /// SetFloat, SetVector, SetTexture and matching getters. In this stub the float, vector and
        /// texture maps are reachable only through internal access.
        /// </summary>
        public void SetColor(string name, Color value) => colors[name] = value;

        internal void CopyTo(MaterialPropertyBlock d)
        {
            d.Clear();
            foreach (var kv in colors) d.colors[kv.Key] = kv.Value;
            foreach (var kv in floats) d.floats[kv.Key] = kv.Value;
            foreach (var kv in vectors) d.vectors[kv.Key] = kv.Value;
            foreach (var kv in textures) d.textures[kv.Key] = kv.Value;
        }
    }
}
