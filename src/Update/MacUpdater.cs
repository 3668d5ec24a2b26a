using UnityEngine;

namespace Enterprise.Update
{
    /// <summary>
    /// macOS logic: sends the player to the download page, where the new version is
    /// fetched and put in place by hand.
    /// </summary>
    public class MacUpdater : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Application.platform != RuntimePlatform.OSXPlayer) return;
            if (FindFirstObjectByType<MacUpdater>() != null) return;
            DontDestroyOnLoad(new GameObject("MacUpdater").AddComponent<MacUpdater>().gameObject);
        }

        private void Awake() { UpdateGate.UpdateClicked += OnClick; }
        private void OnDestroy() { UpdateGate.UpdateClicked -= OnClick; }

        /// <summary>
        /// Opens the download page in the browser instead of installing anything.
        /// </summary>
        private void OnClick()
        {
            var info = UpdateChecker.Info;
            var g = UpdateGate.Instance;
            // A missing answer falls through to IsAllowedUrl, which rejects the empty string.
            string page = info != null ? info.page : "";
            if (g == null) return;

            if (!UpdateChecker.IsAllowedUrl(page))
            {
                g.SetStatus("The server did not give a download page. Get the new version from the place you got this one.");
                return;
            }
            // Only https addresses, or http to localhost, reach the browser.
            Application.OpenURL(page);
            g.SetStatus("The download page is open in your browser. Download the new version and replace this app, then start it again.");
            g.SetButtonText("OPEN THE PAGE AGAIN");
        }
    }
}
