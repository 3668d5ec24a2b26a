/*
 * Runs the captain's handheld screen as a Unity overlay with a scrolling home list of apps, plus a
 * separate one-line order prompt. Start builds the canvas shell and adds the built-in and registry
 * apps, and only then builds the home rows, because the list is sized from the number of apps at
 * that moment. Each frame, Update tracks the pending mission item, keeps the chair prop placed and
 * refreshes the closed-state HUD. It then sends input to one of three places: the order line, the
 * open shortcuts while closed, or a PaddFrame snapshot for the current app's Tick or the home
 * list. Open saves the cursor state and disables the player behaviour, and Close restores them;
 * `current`, `IsOpen`, `typingLine` and `player` are shared by every path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Missions;
using Enterprise.Carry;

namespace Enterprise.Padd
{
    /// <summary>
    /// The captain's PADD: a handheld screen of apps that opens while the
    /// PADD is held, plus a typed order line for the crew.
    /// </summary>
    public class PaddHost : MonoBehaviour
    {
        /// <summary>
        /// Called once per frame while the PADD is open; a non-empty result is appended after the
        /// stardate with three spaces, and null or empty adds nothing.
        /// </summary>
        public static Func<string> HeaderExtra;

        // Screen area the apps draw into
        public const float AreaW = 476f;
        /// <summary>
        /// Tall apps get a root of exactly this size; other apps are laid out at 1140 by 640 and
        /// scaled down uniformly to this width.
        /// </summary>
        public const float AreaH = 736f;

        // Device frame and screen layout
        private const float DevW = 600f, DevH = 1030f;
        /// <summary>
        /// Bd is the gold rim width; the black glass is inset by it on every side, giving 504 by
        /// 912.
        /// </summary>
        private const float ScrX = 66f, ScrY = 56f, ScrW = 510f, ScrH = 918f, Bd = 3f;
        /// <summary>
        /// Offset of the app area inside the glass, placing it just below the title rule at 138.
        /// </summary>
        private const float AreaX = 14f, AreaY = 150f;
        /// <summary>
        /// Home rows repeat every 62 units: a 56-unit row plus a 6-unit gap.
        /// </summary>
        private const float RowH = 56f, RowGap = 6f;

        public static PaddHost Instance { get; private set; }
        public bool IsOpen { get; private set; }
        public bool Typing => typingLine;
        /// <summary>
        /// True while either the PADD is open or the order line is taking text.
        /// </summary>
        public bool IsBusy => IsOpen || typingLine;
        /// <summary>The selected app, or null at home.</summary>
        public PaddApp Current => current;

        /// <summary>
        /// True when typed characters should go to text entry rather than to shortcut keys: the
        /// order line, or an open app that captures typing.
        /// </summary>
        public bool WantsText => typingLine || (IsOpen && current != null && current.CapturesTyping);

        /// <summary>
        /// Anything typed on the order line.
        /// The crew order module subscribes and routes it to the crew.
        /// </summary>
        public event Action<string, string> OrderSubmitted;

        /// <summary>
        /// Keeps the order in which apps were added; this order fixes the home rows, the
        /// GetApp&lt;T&gt; search order and the HUD notice priority.
        /// </summary>
        private readonly List<PaddApp> apps = new List<PaddApp>();
        /// <summary>
        /// Lookup by app id; because AddApp skips ids already present, the first app added with a
        /// given id is the one kept.
        /// </summary>
        private readonly Dictionary<string, PaddApp> byId = new Dictionary<string, PaddApp>();
        private PaddApp current;

        // Shell UI
        private RectTransform canvasRt;
        private RectTransform panel, screen, appArea, home, homeContent, hud, lineRoot;
        private Text titleText, clockText, hintText, hudText, lineText;
        /// <summary>
        /// Index 0 is HOME, 1 is BACK, 2 is the up arrow and 3 is the down arrow.
        /// </summary>
        private readonly SideBtn[] side = new SideBtn[4];
        /// <summary>
        /// Index of the arrow button currently held for auto-repeat, or -1 when none is held.
        /// </summary>
        private int heldSide = -1;
        /// <summary>
        /// Seconds left until the next auto-repeat step of the held arrow.
        /// </summary>
        private float sideRepeat;

        /// <summary>
        /// Widgets of one home row; their colours and badge are rewritten every frame in
        /// UpdateHome.
        /// </summary>
        private class Tile
        {
            public PaddApp app;
            public RectTransform rt;
            public Image bg, icon;
            public Text label, code;
            public RectTransform badge;
            public Text badgeText;
        }
        private class SideBtn
        {
            public RectTransform rt;
            public Image bg;
            public Text label;
            public int dir; // +1 up, -1 down, 0 fixed
        }
        private readonly List<Tile> tiles = new List<Tile>();
        private ScrollBar homeBar;
        /// <summary>
        /// homeScroll is how far the list content is shifted up; homeMax is its limit and is
        /// computed once in BuildHome.
        /// </summary>
        private float homeScroll, homeMax;

        // Virtual order entry line
        private bool typingLine;
        /// <summary>
        /// Capped at 140 characters by HandleTypingLine.
        /// </summary>
        private string lineBuf = "";
        /// <summary>
        /// Countdown before the next repeated backspace while the key is held.
        /// </summary>
        private float bsTimer;

        // Pickup
        private object lastPending;
        private CursorLockMode prevLock;
        /// <summary>
        /// prevLock and prevVisible are restored by Close; playerWasEnabled makes UnlockPlayer
        /// re-enable the player only if it was enabled when locked.
        /// </summary>
        private bool prevVisible, playerWasEnabled;
        private Behaviour player;
        private string hintMsg;
        /// <summary>
        /// hintMsg appears on the HUD while hintTimer is above zero.
        /// </summary>
        private float hintTimer;

        // Prop of the PADD on the captain's chair
        [Header("PADD prop on the captain's chair")]
        public bool spawnChairProp = true;

        /// <summary>
        /// Local offset and rotation relative to the chair, applied only when the prop is spawned;
        /// editing them afterwards does not move a prop that already exists.
        /// </summary>
        public Vector3 paddLocalOffset = new Vector3(0.55f, 0.75f, 0.10f);
        public Vector3 paddLocalEuler = new Vector3(0f, 0f, 0f);

        private GameObject prop;
        /// <summary>
        /// Seconds until the next spawn attempt; starting at zero means the first attempt happens
        /// on the first frame.
        /// </summary>
        private float propRetry;

        [Header("Sound")]
        public bool beep = true;
        private AudioSource audioSrc;
        private AudioClip beepClip;

        /// <summary>
        /// Instance is set first so other code can reach the host while apps attach. BuildShell
        /// must run before any AddApp because each app root is parented under appArea. BuildHome
        /// must run after the last AddApp, since it creates one row per app already in the list.
        /// </summary>
        private void Start()
        {
            Instance = this;
            UiKit.InitFont();
            BuildShell();

            AddApp(new OrdersApp());
            AddApp(new DecisionsApp());
            AddApp(new StatusApp());
            AddApp(new DockingApp());
            AddApp(new StarMapApp());

            // Apps added by optional modules. Each builds its own widgets
            // inside the app area.
            for (int i = 0; i < PaddRegistry.Ids.Count; i++)
            {
                string id = PaddRegistry.Ids[i];
                // A throwing factory, or an id with no factory entry, is logged and skipped, and
                // the remaining registry apps are still added.
                try { AddApp(PaddRegistry.Factories[id]()); }
                catch (Exception e) { Debug.LogWarning($"[PADD] Could not add app {id}: {e.Message}"); }
            }

            AddApp(new LibraryApp());
            AddApp(new GuidesApp());
            AddApp(new SnakeApp());
            AddApp(new CaptainLogApp());
            AddApp(new ShipLogApp());

            BuildHome();

            audioSrc = gameObject.AddComponent<AudioSource>();
            audioSrc.playOnAwake = false;
            // A spatial blend of zero plays the beep as flat 2D sound, so it does not depend on
            // where the listener stands.
            audioSrc.spatialBlend = 0f;
            beepClip = MakeBeep();

            if (MissionManager.Instance != null) MissionManager.Instance.MessagePosted += OnMessage;
            if (SpeechInput.Instance != null) SpeechInput.Instance.Transcribed += OnSpeech;

            // Everything starts hidden; Open shows the panel, UpdateHud shows the HUD, and
            // StartTypingLine shows the order line.
            panel.gameObject.SetActive(false);
            hud.gameObject.SetActive(false);
            lineRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Closing and ending typing before unsubscribing restores the cursor and re-enables the
        /// player if the host is destroyed while in use.
        /// </summary>
        private void OnDestroy()
        {
            if (IsOpen) Close();
            if (typingLine) EndTypingLine();
            if (MissionManager.Instance != null) MissionManager.Instance.MessagePosted -= OnMessage;
            if (SpeechInput.Instance != null) SpeechInput.Instance.Transcribed -= OnSpeech;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Every posted mission message beeps at 0.4 volume when beeping is on and the clip was
        /// built.
        /// </summary>
        private void OnMessage(PadMessage m)
        {
            if (beep && audioSrc != null && beepClip != null)
                audioSrc.PlayOneShot(beepClip, 0.4f);
        }

        /// <summary>
        /// Speech reaches an app only while the PADD is open with an app selected; at home or while
        /// closed it is dropped.
        /// </summary>
        private void OnSpeech(string text)
        {
            if (IsOpen && current != null) current.OnSpeech(text);
        }

        /// <summary>
        /// Builds a 0.24-second mono clip at 44100 Hz, which is 10584 samples. The first 0.1 s is
        /// 880 Hz and the rest is 1320 Hz, both at amplitude 0.28. The envelope is 1 until the last
        /// 0.05 s (2205 samples), then falls linearly toward zero; 1102 samples before the end it
        /// is about 0.5.
        /// </summary>
        private AudioClip MakeBeep()
        {
            int rate = 44100;
            int n = (int)(rate * 0.24f);
            var s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float f = t < 0.10f ? 880f : 1320f;
                float env = Mathf.Clamp01((n - i) / (rate * 0.05f));
                s[i] = Mathf.Sin(2f * Mathf.PI * f * t) * 0.28f * env;
            }
            var c = AudioClip.Create("padd_beep", n, 1, rate, false);
            c.SetData(s, 0);
            return c;
        }

        // ---------------------------------------------------------------
        #region Apps
        private void AddApp(PaddApp app)
        {
            // Null apps and duplicate ids are ignored without any message.
            if (app == null || byId.ContainsKey(app.Id)) return;

            // For a non-tall app the scale is 476 / 1140 ≈ 0.4175, so its 640-unit height shows as
            // about 267 units inside the area.
            var rt = app.Tall
                ? UiKit.Rect(appArea, app.Id, 0, 0, AreaW, AreaH)
                : UiKit.Rect(appArea, app.Id, 0, 0, 1140f, 640f);

            if (!app.Tall)
            {
                float s = AreaW / 1140f;
                rt.localScale = new Vector3(s, s, 1f);
            }

            // App roots stay hidden until OpenApp selects them.
            rt.gameObject.SetActive(false);
            // Attach runs before the app is listed, so the app has its host and root before any
            // lookup can return it.
            app.Attach(this, rt);

            apps.Add(app);
            byId[app.Id] = app;
        }

        public bool HasApp(string id) => byId.ContainsKey(id);
        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public PaddApp GetApp(string id) { byId.TryGetValue(id, out var a); return a; }

        /// <summary>
        /// Returns the first app, in add order, that is a T or derives from it.
        /// </summary>
        public T GetApp<T>() where T : PaddApp
        {
            for (int i = 0; i < apps.Count; i++) if (apps[i] is T) return (T)apps[i];
            return null;
        }

        /// <summary>
        /// Ignores unknown ids and leaves the current app as it is. The previous app gets OnClose
        /// before it is hidden. Asking for the app already showing closes it and then reopens it.
        /// OnOpen runs last, after the root is visible and the title and hints are set.
        /// </summary>
        public void OpenApp(string id)
        {
            var app = GetApp(id);
            if (app == null) return;

            if (current != null) { current.OnClose(); current.Root.gameObject.SetActive(false); }
            current = app;

            home.gameObject.SetActive(false);
            current.Root.gameObject.SetActive(true);
            titleText.text = current.Title.ToUpperInvariant();
            hintText.text = current.CapturesTyping
                ? "Type your text\nEnter: record it\nEsc: close PADD\n\nGame time keeps running"
                : "H or HOME: home\nBACK: step back\nWheel or side buttons: scroll\nRight mouse or Esc: close PADD\n\nGame time keeps running";
            current.OnOpen();
        }

        /// <summary>
        /// Does not reset homeScroll, so the list reopens at its last position.
        /// </summary>
        public void GoHome()
        {
            if (current != null) { current.OnClose(); current.Root.gameObject.SetActive(false); }
            current = null;
            home.gameObject.SetActive(true);
            titleText.text = "STARFLEET DATABASE";
            hintText.text = "Click an app\nWheel or side buttons: scroll\n\nRight mouse or Esc: close\nC: crew     O: commands\nT: type an order";
        }

        /// <summary>
        /// The hint appears only while the PADD is closed and no app has a HUD notice; UpdateHud
        /// counts the timer down.
        /// </summary>
        public void ShowHint(string msg, float seconds) { hintMsg = msg; hintTimer = seconds; }
        #endregion

        // ---------------------------------------------------------------
        #region Shell UI
        private void BuildShell()
        {
            // A screen-space overlay canvas at sorting order 50. With match set to 1 it scales by
            // screen height against 1080, so every size below is in 1080-high reference units.
            var cgo = new GameObject("PaddCanvas");
            cgo.transform.SetParent(transform, false);
            var c = cgo.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 50;
            var sc = cgo.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
            sc.matchWidthOrHeight = 1f;
            canvasRt = (RectTransform)cgo.transform;

            // Hint shown while closed
            var hgo = new GameObject("Hud", typeof(RectTransform));
            hgo.transform.SetParent(canvasRt, false);
            hud = (RectTransform)hgo.transform;
            // Anchored to the bottom-right corner, 30 units in from each edge.
            hud.anchorMin = hud.anchorMax = hud.pivot = new Vector2(1, 0);
            hud.anchoredPosition = new Vector2(-30, 30);
            hud.sizeDelta = new Vector2(560, 60);
            PaddStyle.RImg(hud, new Color(0.02f, 0.02f, 0.02f, 0.9f), 12);
            hudText = UiKit.Txt(hud, "Text", 16, 0, 528, 60, 26, UiKit.Orange, TextAnchor.MiddleLeft);

            // Order line near the bottom of the screen
            var lgo = new GameObject("OrderLine", typeof(RectTransform));
            lgo.transform.SetParent(canvasRt, false);
            lineRoot = (RectTransform)lgo.transform;
            // Anchored at bottom centre, 190 units up.
            lineRoot.anchorMin = lineRoot.anchorMax = lineRoot.pivot = new Vector2(0.5f, 0);
            lineRoot.anchoredPosition = new Vector2(0, 190);
            lineRoot.sizeDelta = new Vector2(1000, 60);
            PaddStyle.RImg(lineRoot, new Color(0.02f, 0.02f, 0.02f, 0.92f), 12);
            lineText = UiKit.Txt(lineRoot, "Text", 18, 0, 964, 60, 28, UiKit.Light, TextAnchor.MiddleLeft);
            lineText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Rich text is off so that typed angle brackets show as text and are not read as
            // markup.
            lineText.supportRichText = false;

            // The device frame, centred on the screen
            var pgo = new GameObject("Panel", typeof(RectTransform));
            pgo.transform.SetParent(canvasRt, false);
            panel = (RectTransform)pgo.transform;
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(DevW, DevH);
            panel.anchoredPosition = Vector2.zero;
            PaddStyle.RImg(panel, PaddStyle.FrameEdge, 46);
            PaddStyle.RImg(UiKit.Rect(panel, "Body", 4, 4, DevW - 8, DevH - 8), PaddStyle.FrameBody, 42);

            // Slots at top and bottom, and the four side buttons
            PaddStyle.RImg(UiKit.Rect(panel, "TopSlot", 150, 16, 300, 26), PaddStyle.FrameDark, 8);
            PaddStyle.RImg(UiKit.Rect(panel, "TopSlotLine", 166, 24, 268, 4), new Color(0.55f, 0.58f, 0.62f, 1f), 2);
            PaddStyle.RImg(UiKit.Rect(panel, "LowerPanel", 245, 996, 110, 18), PaddStyle.FrameDark, 6);
            string[] labels = { "HOME", "BACK", "▲", "▼" };
            int[] sizes = { 11, 11, 18, 18 };
            // Places the buttons down the left edge at y 640, 700, 760 and 820. Only the two
            // arrows get a non-zero dir, which becomes the scroll step.
            for (int i = 0; i < 4; i++)
            {
                var b = new SideBtn();
                b.rt = UiKit.Rect(panel, "Side" + i, 11, 640 + i * 60, 44, 44);
                b.bg = PaddStyle.RImg(b.rt, PaddStyle.BtnBase, 8);
                b.label = UiKit.Txt(b.rt, "L", 0, 0, 44, 44, sizes[i], UiKit.Orange, TextAnchor.MiddleCenter);
                b.label.text = labels[i];
                b.label.horizontalOverflow = HorizontalWrapMode.Wrap;
                b.dir = i == 2 ? 1 : i == 3 ? -1 : 0;
                side[i] = b;
            }

            // Screen: a gold rim with the black glass inset by the border
            PaddStyle.RImg(UiKit.Rect(panel, "ScreenGold", ScrX, ScrY, ScrW, ScrH), UiKit.Orange, 30);
            // Glass size after the rim: 510 − 6 = 504 wide and 918 − 6 = 912 high.
            float sw = ScrW - 2 * Bd, sh = ScrH - 2 * Bd;
            screen = UiKit.Rect(panel, "Screen", ScrX + Bd, ScrY + Bd, sw, sh);
            PaddStyle.RImg(screen, PaddStyle.ScreenBlack, 27);

            // Logo at the top of the screen
            PaddStyle.Delta(screen, "Logo", sw / 2 - 28, 14, 56, UiKit.Orange, ring: false);
            clockText = UiKit.Txt(screen, "Clock", 0, 74, sw, 22, 15, UiKit.Dim, TextAnchor.MiddleCenter);
            titleText = UiKit.Txt(screen, "Title", 10, 98, sw - 20, 34, 25, UiKit.Orange, TextAnchor.MiddleCenter);
            titleText.fontStyle = FontStyle.Bold;

            // Gold rule under the title, so the logo and the list read as 2
            // separate areas
            var rule = UiKit.Orange; rule.a = 0.9f;
            UiKit.Img(UiKit.Rect(screen, "Line", 24, 138, sw - 48, 2), rule);

            appArea = UiKit.Rect(screen, "AppArea", AreaX, AreaY, AreaW, AreaH);
            // The mask clips every app's widgets to the 476 by 736 area.
            appArea.gameObject.AddComponent<RectMask2D>();

            // Key hints beside the device, up top
            var hints = UiKit.Rect(panel, "Hints", 630, 60, 340, 300);
            PaddStyle.RImg(hints, new Color(0.02f, 0.02f, 0.02f, 0.8f), 14);
            hintText = UiKit.Txt(hints, "Text", 16, 14, 308, 272, 19, UiKit.Dim, TextAnchor.UpperLeft);
        }

        /// <summary>
        /// Content height is the app count times 62. The scroll limit drops the trailing 6-unit
        /// gap. With 10 apps: 620 − 6 − 736 &lt; 0, so homeMax is 0 and the list cannot scroll.
        /// With 14 apps: 868 − 6 − 736 = 126.
        /// </summary>
        private void BuildHome()
        {
            float viewW = AreaW - 12f;
            float contentH = apps.Count * (RowH + RowGap);
            home = UiKit.Rect(appArea, "Home", 0, 0, AreaW, AreaH);
            home.gameObject.AddComponent<RectMask2D>();
            // Kept at least 10 high, so an empty app list still gets a content rect.
            homeContent = UiKit.Rect(home, "Content", 0, 0, viewW, Mathf.Max(contentH, 10f));
            homeMax = Mathf.Max(0, contentH - RowGap - AreaH);

            for (int i = 0; i < apps.Count; i++)
            {
                var app = apps[i];
                var t = new Tile();
                t.app = app;
                // Row i sits 62 × i units down the content.
                t.rt = UiKit.Rect(homeContent, "Row_" + app.Id, 0, i * (RowH + RowGap), viewW, RowH);
                // The row background starts fully transparent; UpdateHome raises its alpha on
                // hover or attention.
                var bgc = UiKit.Orange; bgc.a = 0f;
                t.bg = PaddStyle.RImg(t.rt, bgc, 14);

                var igo = UiKit.Rect(t.rt, "Icon", 8, 8, RowH - 16, RowH - 16);
                t.icon = PaddStyle.RImg(igo, UiKit.Orange, 9);
                PaddStyle.Delta(igo, "D", 7, 7, RowH - 30, PaddStyle.ScreenBlack);

                // Single line, bold and vertically centred on the row
                t.label = UiKit.Txt(t.rt, "Label", RowH + 6, 0, 250, RowH,
                    21, UiKit.Orange, TextAnchor.MiddleLeft);
                t.label.text = app.Title.ToUpperInvariant();
                t.label.fontStyle = FontStyle.Bold;
                t.label.verticalOverflow = VerticalWrapMode.Truncate;

                // The app code is right-aligned in a 92-unit column after the 250-unit label.
                t.code = UiKit.Txt(t.rt, "Code", RowH + 6 + 254, 0, 92, RowH, 14, UiKit.Dim, TextAnchor.MiddleRight);
                t.code.text = app.Code;

                // Red count badge near the right edge; it stays hidden until the app reports a
                // badge above zero.
                t.badge = UiKit.Rect(t.rt, "Badge", viewW - 48, 13, 40, 30);
                PaddStyle.RImg(t.badge, new Color(0.78f, 0.14f, 0.12f, 1f), 10);
                t.badgeText = UiKit.Txt(t.badge, "N", 0, 0, 40, 30, 19, Color.white, TextAnchor.MiddleCenter);
                t.badge.gameObject.SetActive(false);

                tiles.Add(t);
            }

            // The scrollbar sits 6 units right of the rows, in the strip left by the
            // 12-unit-narrower view width.
            homeBar = new ScrollBar(home, viewW + 6, 0, AreaH);
            // Home is hidden here; GoHome shows it.
            home.gameObject.SetActive(false);
        }
        #endregion

        // ---------------------------------------------------------------
        #region Pickup
        private bool CanOpen()
        {
            // Needs the PADD in hand
            return HoldingPadd;
        }

        /// <summary>
        /// False when there is no carry manager or the held item is not the "padd".
        /// </summary>
        private bool HoldingPadd => CarryManager.Instance != null &&
                                   CarryManager.Instance.IsHolding("padd");

        /// <summary>
        /// Does nothing unless the PADD is in hand. Open runs before choosing an app, so the panel
        /// is active. Priority: a pending StationJob opens decisions; otherwise the requested app;
        /// otherwise any other pending item opens decisions; otherwise home. Example: a pending
        /// item that is not a StationJob, with "crew" requested, opens crew.
        /// </summary>
        private void TryOpen(string appId)
        {
            if (!CanOpen()) return;
            Open();

            // Something to decide opens that first, otherwise whatever you
            // asked for, otherwise fall back.
            object pending = MissionManager.Instance != null ? MissionManager.Instance.PendingForMe : null;

            if (pending is StationJob && HasApp("decisions")) { OpenApp("decisions"); return; }
            if (appId != null && HasApp(appId)) { OpenApp(appId); return; }
            if (pending != null && HasApp("decisions")) { OpenApp("decisions"); return; }
            GoHome();
        }

        /// <summary>
        /// Returns true at once if already open, and false while the order line is active.
        /// Otherwise the result depends on whether TryOpen managed to open. A null item opens with
        /// no requested app.
        /// </summary>
        public bool OpenForItem(PaddItem item)
        {
            if (IsOpen) return true;
            if (typingLine) return false;
            TryOpen(item != null ? item.startApp : null);
            return IsOpen;
        }

        private void Open()
        {
            IsOpen = true;

            // Raise the PADD while it is in use
            if (CarryManager.Instance != null) CarryManager.Instance.SetRaised("padd", true);

            // The cursor state is saved before it is changed, so Close can put back whatever state
            // it had.
            prevLock = Cursor.lockState;
            prevVisible = Cursor.visible;
            LockPlayer();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Clears any arrow hold left over from the last session, so scrolling does not resume
            // on its own.
            heldSide = -1;
            panel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Does nothing when already closed. The current app is closed and cleared, so the next
        /// open picks its app again through TryOpen.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            if (current != null) { current.OnClose(); current.Root.gameObject.SetActive(false); current = null; }
            IsOpen = false;
            if (panel != null) panel.gameObject.SetActive(false);
            UnlockPlayer();
            Cursor.lockState = prevLock;
            Cursor.visible = prevVisible;

            if (CarryManager.Instance != null) CarryManager.Instance.SetRaised("padd", false);
        }

        /// <summary>
        /// Replaces any stored player reference with a fresh lookup, and disables it only if one is
        /// found.
        /// </summary>
        private void LockPlayer()
        {
            player = ShipLink.Player();
            playerWasEnabled = player != null && player.enabled;
            if (player != null) player.enabled = false;
        }

        /// <summary>
        /// Clearing the reference means a second unlock without a lock does nothing.
        /// </summary>
        private void UnlockPlayer()
        {
            if (player != null && playerWasEnabled) player.enabled = true;
            player = null;
        }

        /// <summary>
        /// Starts with an empty buffer; text from earlier attempts is not kept.
        /// </summary>
        private void StartTypingLine()
        {
            typingLine = true;
            lineBuf = "";
            LockPlayer();   // the player stays put while typing
            lineRoot.gameObject.SetActive(true);
            RefreshLine();
        }

        private void EndTypingLine()
        {
            typingLine = false;
            if (lineRoot != null) lineRoot.gameObject.SetActive(false);
            UnlockPlayer();
        }

        private void RefreshLine()
        {
            // Blinks every half second of unscaled time: at t = 1.3, (int)(2.6) = 2 is even, so
            // the bar shows; at t = 1.6, 3 is odd, so it hides.
            bool CursorOn = (int)(Time.unscaledTime * 2f) % 2 == 0;
            lineText.text = "ORDER >  " + lineBuf + (CursorOn ? "|" : " ");
        }

        private void HandleTypingLine(string typed)
        {
            // The length check happens before appending, so a frame's text is added whole whenever
            // the buffer holds under 140 characters.
            if (typed.Length > 0 && lineBuf.Length < 140) lineBuf += typed;

            // One delete on press, then a 0.4 s wait, then one delete every 0.04 s while held;
            // holding for 0.6 s removes about 7 characters, depending on frame timing.
            if (PadInput.BackspaceDown) { Backspace(); bsTimer = 0.4f; }
            else if (PadInput.BackspaceHeld)
            {
                bsTimer -= Time.unscaledDeltaTime;
                if (bsTimer <= 0f) { Backspace(); bsTimer = 0.04f; }
            }

            // Esc throws away the buffer without sending anything.
            if (PadInput.EscapePressed) { EndTypingLine(); return; }

            if (PadInput.EnterPressed)
            {
                // The line is closed before the event fires, so subscribers already see typing
                // ended and the player unlocked. Text that is empty after trimming sends nothing
                // and shows no hint. Orders go out with the source tag "typed".
                string orderText = lineBuf.Trim();
                EndTypingLine();
                if (orderText.Length > 0)
                {
                    if (OrderSubmitted != null) OrderSubmitted(orderText, "typed");
                    else ShowHint("Nobody is listening yet: the crew orders module is not installed.", 3f);
                }
                return;
            }

            RefreshLine();
        }

        private void Backspace() { if (lineBuf.Length > 0) lineBuf = lineBuf.Substring(0, lineBuf.Length - 1); }
        #endregion

        // ---------------------------------------------------------------
        #region Update
        private void Update()
        {
            // Read before any early return, so lastPending stays current even while closed or
            // typing. A change seen during that time is used up then and not acted on later; a
            // pending item clearing also counts as a change.
            object pending = MissionManager.Instance != null ? MissionManager.Instance.PendingForMe : null;
            bool justArrived = !ReferenceEquals(pending, lastPending);
            lastPending = pending;

            // Place the PADD prop on the captain's chair
            UpdateProp();

            // Notices from the apps while closed
            UpdateHud();

            // While another system holds the keys, only the prop and HUD update this frame; no
            // text is drained and no app ticks.
            if (PadInput.KeysCaptured) return;

            // The order line keeps first claim on the keys when it is open
            string typed = PadInput.DrainText();

            if (typingLine) { HandleTypingLine(typed); return; }

            // The toggle key opens with no requested app; C and O also require that app to exist.
            // T starts the order line whether or not the PADD is held.
            if (!IsOpen)
            {
                // P, C and O only open the PADD when it is in hand
                if (PadInput.TogglePressed && HoldingPadd) { TryOpen(null); return; }
                if (PadInput.CrewKey && HasApp("crew") && HoldingPadd) { TryOpen("crew"); return; }
                if (PadInput.OrdersKey && HasApp("commands") && HoldingPadd) { TryOpen("commands"); return; }

                // T starts typing an order
                if (PadInput.TalkKey) StartTypingLine();
                return;
            }

            var app = current;
            bool appTyping = app != null && app.CapturesTyping;

            // An app returns true from OnEscape to keep Esc for itself and leave the PADD open.
            if (PadInput.EscapePressed)
            {
                // Some apps keep Esc for themselves and leave the PADD open.
                if (app == null || !app.OnEscape()) { Close(); return; }
            }
            else if (!appTyping)
            {
                // At home the Home key does nothing here and falls through to the other checks.
                if (PadInput.HomeKey && app != null) { GoHome(); app = null; }
                else if (PadInput.TogglePressed) { Close(); return; }
                // C and O toggle their app
                else if (PadInput.CrewKey && HasApp("crew"))
                {
                    // Pressing C while crew is showing closes the PADD; otherwise it switches to
                    // crew.
                    if (app != null && app.Id == "crew") { Close(); return; }
                    OpenApp("crew"); app = current;
                }
                else if (PadInput.OrdersKey && HasApp("commands"))
                {
                    if (app != null && app.Id == "commands") { Close(); return; }
                    OpenApp("commands"); app = current;
                }
            }

            // Another system may have handed the cursor straight back
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // When the pending item changes, a new item forces the decisions app over whatever is
            // open, and a cleared item sends the decisions app back home.
            if (justArrived && HasApp("decisions"))
            {
                if (pending != null) { OpenApp("decisions"); app = current; }
                else if (app != null && app.Id == "decisions") { GoHome(); app = null; }
            }

            // pad stays 0 unless an arrow acts: it is ±1 on an arrow click and ±0.5 on each
            // repeat.
            var f = new PaddFrame();
            f.mouse          = PadInput.MousePosition;
            f.click          = PadInput.ClickDown;
            f.held           = PadInput.ClickHeld;
            f.wheel          = PadInput.Scroll;
            f.pad            = 0f;
            f.typed          = typed;
            f.enter          = PadInput.EnterPressed;
            f.backspaceDown  = PadInput.BackspaceDown;
            f.backspaceHeld  = PadInput.BackspaceHeld;
            f.dt             = Time.unscaledDeltaTime;

            // The 4 side buttons: HOME and BACK act on click, the arrows repeat while held
            int clickSlot = -1;
            for (int i = 0; i < side.Length; i++)
            {
                bool over = UiKit.HotRect(side[i].rt, f.mouse);
                side[i].bg.color = over ? (f.held ? PaddStyle.BtnDown : PaddStyle.BtnHover) : PaddStyle.BtnBase;
                if (f.click && over) clickSlot = i;
            }

            if (clickSlot >= 0)
            {
                // The click is consumed so the app or home list does not also react to it.
                f.click = false;
                // HOME does nothing at home. BACK goes home when the app's OnBack returns false.
                if (clickSlot == 0)                       { if (app != null) { GoHome(); app = null; } }
                else if (clickSlot == 1)                  { if (app != null && !app.OnBack()) { GoHome(); app = null; } }
                else
                {
                    // An arrow click scrolls one full step at once, then waits 0.4 s before
                    // repeating.
                    heldSide = clickSlot; sideRepeat = 0.4f;
                    f.pad = side[clickSlot].dir;
                }
            }
            else if (heldSide >= 0)
            {
                // Repeats every 0.05 s at half steps while the button stays held over the same
                // arrow; releasing it or moving off it ends the hold. Holding for 1 s gives 1 + 12
                // × 0.5 = 7 steps.
                if (f.held && UiKit.HotRect(side[heldSide].rt, f.mouse))
                {
                    sideRepeat -= f.dt;
                    if (sideRepeat <= 0f) { sideRepeat = 0.05f; f.pad = side[heldSide].dir * 0.5f; }
                }
                else heldSide = -1;
            }

            string extra = HeaderExtra != null ? HeaderExtra() : null;
            // Only updated while the PADD is open, because the closed path returns earlier.
            clockText.text = GameClock.Stardate() + (string.IsNullOrEmpty(extra) ? "" : "   " + extra);

            // Whichever app is current after this frame's switches gets the frame, including the
            // mouse click unless a side button consumed it.
            if (app == null) { UpdateHome(f); return; }
            app.Tick(f);
        }

        /// <summary>
        /// The wheel scrolls only while the pointer is over the list, but the arrows scroll
        /// regardless. Each step moves 60 units, and a positive step moves toward the top. Example:
        /// homeScroll 100 with an up-arrow click (pad +1) gives 40.
        /// </summary>
        private void UpdateHome(PaddFrame f)
        {
            bool over = UiKit.HotRect(home, f.mouse);

            float scroll = f.pad;   // the side arrows scroll the list
            if (f.wheel != 0f && over) scroll += f.wheel;
            if (scroll != 0f) homeScroll = Mathf.Clamp(homeScroll - scroll * 60f, 0, homeMax);
            // Clamped again each frame even with no input.
            homeScroll = Mathf.Clamp(homeScroll, 0, homeMax);
            homeContent.anchoredPosition = new Vector2(0, homeScroll);
            homeBar.Set(homeScroll, homeMax, AreaH);

            // Runs from 0 to 1 and back at 5 radians per second, a period of about 1.26 s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            for (int i = 0; i < tiles.Count; i++)
            {
                var t = tiles[i];
                bool hover = over && UiKit.HotRect(t.rt, f.mouse);
                var bgc = UiKit.Orange; bgc.a = hover ? 0.22f : 0f;
                var iconc = UiKit.Orange;
                // Apps that want attention pulse: the icon shifts 15% to 60% toward white, and the
                // background keeps at least 0.12 × pulse alpha.
                if (t.app.Attention)
                {
                    iconc = Color.Lerp(UiKit.Orange, Color.white, 0.15f + 0.45f * pulse);
                    bgc.a = Mathf.Max(bgc.a, 0.12f * pulse);
                }
                t.bg.color = bgc;
                t.icon.color = iconc;
                t.label.color = hover ? UiKit.Gold : UiKit.Orange;

                int badge = t.app.Badge;
                t.badge.gameObject.SetActive(badge > 0);
                // Counts above 99 show as "99+".
                if (badge > 0) t.badgeText.text = badge > 99 ? "99+" : badge.ToString();

                // A click opens the app and returns at once, so rows after it are not recoloured
                // this frame.
                if (f.click && hover) { OpenApp(t.app.Id); return; }
            }
        }

        private void UpdateHud()
        {
            if (hud == null) return;
            string show = null;
            Color col = UiKit.Orange;

            // Pass 0 looks only at danger notices and pass 1 at ordinary ones; within a pass, the
            // first app in add order wins. Example: app 1 has an ordinary notice and app 3 a
            // danger one, so app 3's shows in red.
            if (!IsOpen && !typingLine)
            {
                // Danger notices first, then anything pending
                for (int pass = 0; pass < 2 && show == null; pass++)
                    for (int i = 0; i < apps.Count && show == null; i++)
                    {
                        string n = apps[i].HudNotice;
                        if (n != null && (pass == 0) == apps[i].HudDanger)
                        { show = n; col = apps[i].HudDanger ? UiKit.Red : UiKit.Orange; }
                    }
            }

            // The hint timer runs down even while the PADD is open, and the hint appears in blue
            // only when no app notice is showing.
            if (hintTimer > 0f)
            {
                hintTimer -= Time.unscaledDeltaTime;
                if (show == null && !IsOpen) { show = hintMsg; col = UiKit.Blue; }
            }

            // The HUD hides whenever there is nothing to show, the PADD is open, or the order line
            // is active.
            hud.gameObject.SetActive(show != null && !IsOpen && !typingLine);
            if (show != null)
            {
                // Alpha pulses between 0.4 and 1.0.
                col.a = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 5f);
                hudText.text = show;
                hudText.color = col;
            }
        }

        /// <summary>True when any app wants attention.</summary>
        public bool AnyAttention()
        {
            for (int i = 0; i < apps.Count; i++) if (apps[i].Attention) return true;
            return false;
        }

        /// <summary>
        /// While no prop exists, a spawn is tried every 3 unscaled seconds, so the prop appears
        /// once the chair becomes available. If the prop is destroyed, Unity's null check starts
        /// the retries again.
        /// </summary>
        private void UpdateProp()
        {
            if (!spawnChairProp) return;

            if (prop == null)
            {
                propRetry -= Time.unscaledDeltaTime;
                if (propRetry <= 0f) { propRetry = 3f; SpawnProp(); }
                return;
            }
        }

        /// <summary>
        /// Without a chair nothing is created, and UpdateProp tries again later. The parent is set
        /// without keeping world position, so the offset and angles are in chair space.
        /// StoreWorldPose runs after placement so the stored pose is the spot on the chair.
        /// </summary>
        private void SpawnProp()
        {
            var chair = ShipLink.CaptainChair();
            if (chair == null) return;

            prop = PaddModel.Build("CaptainPADD", out var mat);
            var item = prop.AddComponent<PaddItem>();
            item.Setup(mat);

            prop.transform.SetParent(chair, false);
            prop.transform.localPosition = paddLocalOffset;
            prop.transform.localEulerAngles = paddLocalEuler;
            item.StoreWorldPose();
            item.SetKey("CaptainPADD");
        }
        #endregion
    }
}
