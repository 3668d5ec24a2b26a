// Stand-in for Unity (UnityEngine): Light, ReflectionProbe, RenderSettings, QualitySettings, GraphicsSettings as data.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, ViaScripting = 2 }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, NoTimeSlicing = 2 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset asset;
        // The game is built with the Universal Render Pipeline, so its asset is the one in use.
        public static RenderPipelineAsset defaultRenderPipeline
        {
            // This getter never returns null. A null set here is replaced by a fresh Universal
            // asset on the next read, whereas Unity returns null for the built-in pipeline.
            get
            {
                if (asset == null) asset = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
                return asset;
            }
            set => asset = value;
        }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float scale = 1f, shadowDist = 50f;
        int msaa = 1;
        public float renderScale { get => scale; set => scale = Mathf.Clamp(value, 0.1f, 2f); }
        // 1, 2, 4 or 8 samples, as URP accepts.
        public int msaaSampleCount
        {
            get => msaa;
            set => msaa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1;
        }
        public float shadowDistance { get => shadowDist; set => shadowDist = Mathf.Max(0f, value); }
    }
}

namespace UnityEngine
{
    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public sealed class ReflectionProbe : Behaviour
    {
        static int nextRender;
        RenderTexture realtime;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public bool boxProjection { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int importance { get; set; } = 1;
        public Texture customBakedTexture { get; set; }

        // Unity renders the six faces into the probe's cubemap and returns the render's id; here the
        // cubemap target is made and the render counts as finished at once.
        public int RenderProbe() => RenderProbe(null);
        public int RenderProbe(RenderTexture targetTexture)
        {
            if (targetTexture != null) realtime = targetTexture;
            else if (realtime == null || realtime.width != resolution)
            {
                realtime = new RenderTexture(resolution, resolution, 16, hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32);
                realtime.dimension = TextureDimension.Cube;
                realtime.useMipMap = true;
                realtime.Create();
            }
            return ++nextRender;
        }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        // ambientLight is another name for the sky colour, as in Unity.
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}
