using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Enterprise.Player
{
    // One tuning point for the Android build. A lower render scale, no antialiasing or
    // anisotropic filtering, a shorter shadow distance and a frame rate capped at thirty.
    // The screen never sleeps and rotates between both landscape sides only.
    public static class MobileTuning
    {
        public const float RenderScale = 0.75f;
        public const int TargetFps = 30;
        public const float ShadowDistance = 20f;

        /// <summary>
        /// Before the first scene loads, so the first frame is already drawn with these settings.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            if (Application.platform != RuntimePlatform.Android)
            {
                return;
            }
            // vSync must be off or the target frame rate is ignored.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = TargetFps;
            QualitySettings.antiAliasing = 0;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
            QualitySettings.shadowDistance = ShadowDistance;
            // Lowers the pixel light count to at most two but never raises it.
            QualitySettings.pixelLightCount = Mathf.Min(QualitySettings.pixelLightCount, 2);
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Screen.orientation = ScreenOrientation.AutoRotation;
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;

            // Only a URP asset carries render scale and MSAA; without one the quality settings
            // above still apply.
            var rp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (rp == null)
            {
                return;
            }
            rp.renderScale = RenderScale;
            rp.msaaSampleCount = 1;
            rp.shadowDistance = ShadowDistance;
            Debug.Log("[Mobile] Android graphics: render scale " + RenderScale + ", " + TargetFps
                + " fps, shadows to " + ShadowDistance + " m.");
        }
    }
}
