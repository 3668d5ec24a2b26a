/*
 * Creates one object after the first scene loads that keeps living across scenes. Each time
 * PadInput reports the fullscreen key, it switches the window between full screen at the desktop
 * resolution and a window three quarters that size, and saves the choice under a PlayerPrefs key.
 */
using UnityEngine;
using Enterprise.Missions;

namespace Enterprise
{
    /// <summary>Full-screen window; three-quarter-size window instead. Saved between launches.</summary>
    public class FullscreenToggle : MonoBehaviour
    {
        private const string Key = "fullscreen";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<FullscreenToggle>() != null) return;
            var g = new GameObject("FullscreenToggle");
            DontDestroyOnLoad(g);
            g.AddComponent<FullscreenToggle>();
            // Only a saved choice is reapplied. On a first launch nothing is changed and the
            // window keeps the mode Unity started with.
            if (PlayerPrefs.HasKey(Key)) Apply(PlayerPrefs.GetInt(Key) == 1);
        }

        private static void Apply(bool full)
        {
            if (full)
            {
                var r = Screen.currentResolution;
                Screen.SetResolution(r.width, r.height, FullScreenMode.FullScreenWindow);
            }
            else
            {
                // Example: a 1920x1080 desktop gives a 1440x810 window.
                Screen.SetResolution(
                    Mathf.RoundToInt(Screen.currentResolution.width  * 0.75f),
                    Mathf.RoundToInt(Screen.currentResolution.height * 0.75f),
                    FullScreenMode.Windowed);
            }
        }

        private void Update()
        {
            if (!PadInput.FullscreenKey) return;
            // Only a windowed screen switches to full. Any other mode, such as exclusive full
            // screen or a maximized window, switches to windowed.
            bool full = Screen.fullScreenMode == FullScreenMode.Windowed;
            Apply(full);
            PlayerPrefs.SetInt(Key, full ? 1 : 0);
        }
    }
}
