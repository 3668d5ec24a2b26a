/*
 * Builds in code a screen-space overlay that stays hidden until UpdateChecker.MustUpdate turns
 * true. It then shows the current and the server's build, the release notes, a progress bar, a
 * status line and one button. While shown it holds one GameFreeze level, ticks it every frame, and
 * turns a click on the button into the UpdateClicked event. The platform updaters subscribe to
 * that event and drive the screen through SetBusy, SetStatus, SetProgress and SetButtonText. Once
 * shown, it stays up; only OnDestroy clears IsShown and pops the freeze.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Menu;
using Enterprise.Missions;
using Enterprise.Padd;

namespace Enterprise.Update
{
    /// <summary>
    /// The full-screen wall behind which the game does not go on while a newer build
    /// exists. It draws itself on top of everything and stops the world updating, exactly
    /// like pause does, so the player cannot walk past it.
    /// </summary>
    public class UpdateGate : MonoBehaviour
    {
        public static UpdateGate Instance { get; private set; }
        public static bool IsShown { get; private set; }

        /// <summary>Handled by the per-platform logic.</summary>
        public static event Action UpdateClicked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Instance != null) return;
            var g = new GameObject("UpdateGate");
            DontDestroyOnLoad(g);
            g.AddComponent<UpdateGate>();
        }

        // -------- UI

        private RectTransform panel, fill;
        private Text headline, versionLine, notes, statusLine;
        private UiBtn button;
        private bool busy;

        private void Awake()
        {
            Instance = this;
            UiKit.InitFont();

            var canvasGo = new GameObject("UpdateGateCanvas");
            canvasGo.transform.SetParent(transform, false);
            var c = canvasGo.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 200 draws the wall above overlay canvases with a lower order.
            c.sortingOrder = 200;
            var sc = canvasGo.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
            // All positions below are in the 1920x1080 reference space. A match of 0.5 scales
            // evenly between width and height.
            sc.matchWidthOrHeight = 0.5f;

            var cover = new GameObject("Cover", typeof(RectTransform));
            cover.transform.SetParent(canvasGo.transform, false);
            var cr = (RectTransform)cover.transform;
            cr.anchorMin = Vector2.zero; cr.anchorMax = Vector2.one;
            cr.offsetMin = cr.offsetMax = Vector2.zero;
            var coverImg = cover.AddComponent<Image>();
            coverImg.color    = new Color(0f, 0f, 0f, 0.94f);
            // The cover catches no raycasts; the button is driven by hand in Update through
            // PadInput and UiKit.Hot.
            coverImg.raycastTarget = false;
            // panel is the full-screen cover, so switching it on or off shows or hides the whole
            // wall.
            panel = cr;

            var box = UiKit.Rect(cover.transform, "Box", 0, 0, 1000, 640);
            box.pivot = box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;
            UiKit.Img(box, UiKit.Dark);

            var bar = UiKit.Rect(box, "Bar", 0, 0, 1000, 56);
            UiKit.Img(bar, UiKit.Orange);
            headline = UiKit.Txt(bar, "Title", 24, 0, 900, 56, 28, UiKit.Dark, TextAnchor.MiddleLeft);
            headline.text = "UPDATE REQUIRED";

            versionLine = UiKit.Txt(box, "Versions", 30, 84, 940, 60, 44, UiKit.Gold, TextAnchor.MiddleCenter);
            notes = UiKit.Txt(box, "Notes", 60, 160, 880, 200, 22, UiKit.Light, TextAnchor.UpperLeft);

            UiKit.Img(UiKit.Rect(box, "Track", 30, 400, 940, 22), UiKit.Panel2);
            // Fill starts at zero width on the same 940-unit track, and SetProgress widens it.
            fill = UiKit.Rect(box, "Fill", 30, 400, 0, 22);
            UiKit.Img(fill, UiKit.Orange);

            statusLine = UiKit.Txt(box, "Status", 30, 432, 940, 60, 22, UiKit.Blue, TextAnchor.UpperCenter);

            button = UiKit.Btn(box, "Update", 250, 520, 500, 80, "UPDATE", 36);
            button.label.alignment = TextAnchor.MiddleCenter;
            button.label.rectTransform.sizeDelta = new Vector2(500, 80);
            button.label.rectTransform.anchoredPosition = Vector2.zero;

            panel.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Pops only when Show has pushed, which keeps GameFreeze balanced if the gate is
            // destroyed while up.
            if (IsShown) { IsShown = false; GameFreeze.Pop(); }
        }

        public void SetProgress(float p)
        {
            p = Mathf.Clamp01(p);
            // Example: p = 0.5 gives a fill 470 wide; values outside 0..1 are clamped first.
            fill.sizeDelta = new Vector2(940f * p, 22f);
        }

        public void SetStatus(string text) { statusLine.text = UiKit.Esc(text); }
        /// <summary>
        /// Leaving busy resets the label to UPDATE, so callers that want other text set it after
        /// SetBusy(false), as the updaters do.
        /// </summary>
        public void SetBusy(bool b) { busy = b; button.label.text = b ? "WORKING..." : "UPDATE"; }
        public void SetButtonText(string text) { button.label.text = text; }

        // -------- show / hide

        public void Show()
        {
            // Keeps GameFreeze from being pushed twice.
            if (IsShown) return;
            var info = UpdateChecker.Info;
            IsShown = true;
            GameFreeze.Push();

            versionLine.text = BuildInfo.Label.ToUpperInvariant()
                               + "  ->  BUILD " + (info != null ? info.build : 0);
            string head = info != null && !string.IsNullOrEmpty(info.version) ? "Version " + info.version + "\n\n" : "";
            notes.text = UiKit.Esc(head + (info != null ? info.notes : ""));

            SetProgress(0f);
            SetStatus("A newer version is ready. Press Update to install it.");
            SetBusy(false);

            panel.gameObject.SetActive(true);
        }

        private void Update()
        {
            // Polling every frame catches a check that finishes after startup, or a later CheckNow
            // that finds a newer build.
            if (!IsShown)
            {
                // Re-check the situation in case the check finished after first frame.
                if (UpdateChecker.MustUpdate) Show();
                return;
            }

            GameFreeze.Tick();

            Vector2 mp = PadInput.MousePosition;
            UiKit.Paint(button, mp, busy);
            // Clicks are ignored while busy, so a running Android download cannot be started a
            // second time from here.
            if (!busy && PadInput.ClickDown && UiKit.Hot(button, mp))
            {
                // With no subscriber, the click only changes the status line.
                if (UpdateClicked != null) UpdateClicked();
                else SetStatus("The installer comes in the next step.");
            }
        }
    }
}
