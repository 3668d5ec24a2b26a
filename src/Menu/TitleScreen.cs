/*
 * Builds a full-screen title menu in code, keeps the game frozen while it is up, and turns clicks
 * into continue, new save, load, join, update and exit actions. Boot makes one instance after the
 * scene loads, Awake builds the canvas and hides it, and Start opens it unless the launch asks to
 * skip. While closed, Update only watches for Escape to reopen it. While open, Update keeps the
 * freeze ticking, calls Refresh to show the buttons for the current mode, repaints them and hands
 * clicks to Click. Open and Close pair GameFreeze.Push with Pop through IsOpen, and OnDestroy pops
 * if still open so every push is matched.
 */
using System;
using System.Collections.Generic;
using Enterprise.Data;
using Enterprise.Missions;
using Enterprise.Net;
using Enterprise.Padd;
using Enterprise.Ship;
using Enterprise.Update;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Menu
{
    // Opens on every launch with the ship sat behind it, so the stars come up while you
    // decide. Freezes the clock while it is up, and goes away once you press Continue.
    // Escape opens it again from play.
    public class TitleScreen : MonoBehaviour
    {
        /// <summary>
        /// Set only by Open, Close and OnDestroy, so it tracks whether this menu holds a freeze.
        /// </summary>
        public static bool IsOpen { get; private set; }

        // True while anything else the player could be doing behind it should be ignored.
        public static bool Blocking => IsOpen || UpdateGate.IsShown;

        /// <summary>
        /// Runs once after the first scene loads; the lookup keeps a scene-placed menu from getting
        /// a twin.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<TitleScreen>() == null)
                new GameObject("TitleScreen").AddComponent<TitleScreen>();
        }

        // A co-op host/join launch, or an operator who set the env var or run with -notitle.
        private static bool Skip()
        {
            // Arguments must match exactly, and the variable must be exactly "1".
            foreach (string a in Environment.GetCommandLineArgs())
                if (a == "-nethost" || a == "-netjoin" || a == "-notitle") return true;
            return Environment.GetEnvironmentVariable("ST_NOTITLE") == "1";
        }

        private void Awake()
        {
            // The font has to be ready before the UiKit.Txt calls below create text.
            UiKit.InitFont();

            GameObject go = new GameObject("TitleCanvas");
            go.transform.SetParent(transform, false);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 150 draws this canvas above screen-space overlay canvases with a lower order.
            canvas.sortingOrder = 150;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match of 0.5 weighs width and height equally, so a 3840x2160 screen scales
            // everything by 2.
            scaler.matchWidthOrHeight = 0.5f;

            // A dark cover over the whole screen. The ship is right behind it, so the title
            // is never a flat colour with nothing going on.
            GameObject cover = new GameObject("Cover", typeof(RectTransform));
            cover.transform.SetParent(go.transform, false);
            RectTransform coverRt = (RectTransform)cover.transform;
            coverRt.anchorMin = Vector2.zero;
            coverRt.anchorMax = Vector2.one;
            coverRt.offsetMin = coverRt.offsetMax = Vector2.zero;
            Image dim = cover.AddComponent<Image>();
            dim.color = new Color(0, 0, 0, 0.9f);
            dim.raycastTarget = false;

            // The cover is the panel, so switching it on or off shows or hides the whole menu at
            // once.
            panel = coverRt;

            RectTransform box = UiKit.Rect(cover.transform, "Box", 0, 0, 620, 760);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;
            UiKit.Img(box, UiKit.Dark);

            RectTransform bar = UiKit.Rect(box, "Bar", 0, 0, 620, 64);
            UiKit.Img(bar, UiKit.Orange);
            Text title = UiKit.Txt(bar, "Title", 24, 0, 560, 64, 32, UiKit.Dark, TextAnchor.MiddleLeft);
            title.text = "ENTERPRISE";

            subtitle = UiKit.Txt(box, "Subtitle", 30, 78, 560, 30, 20, UiKit.Dim, TextAnchor.MiddleLeft);

            // Main rows sit at y = 130 + row × 74, from 130 for CONTINUE down to 500 for EXIT.
            btnContinue = Main(box, "CONTINUE GAME", 0);
            btnNew = Main(box, "NEW SAVE", 1);
            btnLoad = Main(box, "LOAD SAVE", 2);
            btnJoin = Main(box, "JOIN GAME", 3);
            btnUpdate = Main(box, "CHECK FOR UPDATES", 4);
            btnExit = Main(box, "EXIT", 5);

            // Six rows for the save list, one page at a time.
            for (int i = 0; i < SlotsPerPage; i++)
            {
                // Slot rows take y 130 to 440 in the same area as the main buttons; Refresh shows
                // only one set at a time.
                slotBtns[i] = UiKit.Btn(box, "Slot" + i, 70, 130 + i * 62, 480, 52, "", 22);
                slotBtns[i].label.alignment = TextAnchor.MiddleCenter;
            }
            // PREV and NEXT sit at 506, just under the last slot row, which ends at 492.
            btnPrev = Small(box, "PREV", 70, 506);
            btnNext = Small(box, "NEXT", 320, 506);
            btnBack = Small(box, "BACK", 70, 564);
            // BACK is widened to 480 so it spans both the PREV and NEXT columns.
            btnBack.rt.sizeDelta = new Vector2(480, 52);
            btnBack.label.rectTransform.sizeDelta = new Vector2(456, 52);

            statusLine = UiKit.Txt(box, "Status", 70, 640, 480, 70, 20, UiKit.Blue, TextAnchor.UpperCenter);

            // Anchored to the bottom-right corner of the cover and placed 16 px in and 12 px up.
            buildLabel = UiKit.Txt(cover.transform, "Build", 0, 0, 300, 28, 18, UiKit.Dim, TextAnchor.LowerRight);
            buildLabel.rectTransform.pivot = new Vector2(1, 0);
            buildLabel.rectTransform.anchorMax = buildLabel.rectTransform.anchorMin = new Vector2(1, 0);
            buildLabel.rectTransform.anchoredPosition = new Vector2(-16, 12);

            // Stays hidden until Open; OnDestroy removes the handler again.
            panel.gameObject.SetActive(false);
            UpdateChecker.Changed += OnUpdateState;
        }

        private UiBtn Main(RectTransform box, string text, int row)
        {
            // Adding to mainBtns lets Refresh and Update show, hide and paint all six as one
            // group.
            UiBtn b = UiKit.Btn(box, "Main" + row, 70, 130 + row * 74, 480, 60, text, 24);
            b.label.alignment = TextAnchor.MiddleCenter;
            mainBtns.Add(b);
            return b;
        }

        private UiBtn Small(RectTransform box, string text, float x, float y)
        {
            // Every small button gets the same object name, so the code reaches them only through
            // their fields.
            UiBtn b = UiKit.Btn(box, "Small", x, y, 230, 52, text, 20);
            b.label.alignment = TextAnchor.MiddleCenter;
            return b;
        }

        private void Start()
        {
            // A skipped launch still counts as started, so Escape can bring the menu up later from
            // play.
            if (Skip()) { started = true; return; }
            Open();
        }

        private void OnDestroy()
        {
            UpdateChecker.Changed -= OnUpdateState;
            if (IsOpen)
            {
                IsOpen = false;
                // Without this pop, destroying the menu while open would leave the game frozen.
                GameFreeze.Pop();
            }
        }

        private void Open()
        {
            // The guard keeps a second Open from pushing a second freeze.
            if (IsOpen) return;
            IsOpen = true;
            mode = Mode.Main;
            // Clears the armed new-save press and any old note from an earlier opening.
            confirmNewUntil = 0;
            note = "";
            GameFreeze.Push();
            panel.gameObject.SetActive(true);
        }

        private void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            // From here the first button reads CONTINUE GAME and Escape is allowed to reopen the
            // menu.
            started = true;
            panel.gameObject.SetActive(false);
            GameFreeze.Pop();
        }

        private void OnUpdateState()
        {
            // Only these two outcomes get a timed note; Refresh shows Newer and Checking on its
            // own.
            if (UpdateChecker.State == UpdateState.Failed)
                Note("Couldn't check for updates.", 6);
            else if (UpdateChecker.State == UpdateState.UpToDate)
                Note("You have the newest version.", 6);
        }

        private void Note(string s, float seconds)
        {
            note = s;
            // Unscaled time keeps advancing whatever Time.timeScale is, so notes expire while the
            // game is frozen.
            noteUntil = Time.unscaledTime + seconds;
        }

        private void Update()
        {
            if (!IsOpen)
            {
                // Escape pauses from play. Stay out of the way while a padd, the lobby,
                // a keypad or the chat box has the keys.
                PaddHost host = PaddHost.Instance;
                bool busy = (host != null && host.IsBusy) || NetLobby.IsOpen
                    || PadInput.KeysCaptured || NetChat.IsTyping;
                // Requiring no capture in the previous frame as well stops the Escape that closed
                // a padd, keypad or chat from also opening the menu.
                if (started && PadInput.EscapePressed && !busy
                    && !busyLastFrame && !UpdateGate.IsShown)
                    Open();
                busyLastFrame = busy;
                return;
            }

            // Keep the clock stopped while the menu is up.
            GameFreeze.Tick();

            // While the mandatory update gate is up the menu stays open and frozen but hidden, and
            // ignores all input.
            bool mandatory = UpdateGate.IsShown;
            panel.gameObject.SetActive(!mandatory);
            if (mandatory) return;

            // Before the first close, Escape does nothing; in Load mode it steps back to the main
            // buttons instead of closing.
            if (PadInput.EscapePressed && started)
            {
                if (mode == Mode.Load) mode = Mode.Main;
                else Close();
                return;
            }

            // Refresh runs every frame before painting so labels and visibility match the current
            // mode and time.
            Refresh();

            Vector2 mp = PadInput.MousePosition;
            foreach (UiBtn b in mainBtns) UiKit.Paint(b, mp, false);
            foreach (UiBtn b in slotBtns) UiKit.Paint(b, mp, false);
            UiKit.Paint(btnPrev, mp, false);
            UiKit.Paint(btnNext, mp, false);
            UiKit.Paint(btnBack, mp, false);

            if (PadInput.ClickDown) Click(mp);
        }

        private void Refresh()
        {
            bool main = mode == Mode.Main;
            foreach (UiBtn b in mainBtns) b.rt.gameObject.SetActive(main);

            subtitle.text = main ? UiKit.Esc("Version " + BuildInfo.Version)
                                 : "LOAD A SAVE  (your current ship is kept as a save first)";
            buildLabel.text = BuildInfo.Label;

            if (main)
            {
                btnContinue.label.text = started ? "CONTINUE GAME" : "START GAME";
                // The label stays changed for the four seconds the first press armed.
                btnNew.label.text = Time.unscaledTime < confirmNewUntil
                    ? "SURE?  CLICK AGAIN" : "NEW SAVE";
                bool newer = UpdateChecker.State == UpdateState.Newer;
                // Shows build 0 when the state is Newer but no build info is held.
                btnUpdate.label.text = newer
                    ? "UPDATE TO BUILD " + (UpdateChecker.Info != null ? UpdateChecker.Info.build : 0)
                    : UpdateChecker.State == UpdateState.Checking ? "CHECKING..." : "CHECK FOR UPDATES";
                btnExit.label.text = "EXIT";
            }

            // Page count rounds up and is at least one: 13 saves gives (13 + 5) / 6 = 3 pages, 0
            // saves gives 1.
            int pages = Mathf.Max(1, (slots.Count + SlotsPerPage - 1) / SlotsPerPage);
            // Pulls page back into range after PREV or NEXT or after the list shrinks.
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < SlotsPerPage; i++)
            {
                // Row 1 on page 2 shows save 2 × 6 + 1 = 13.
                int item = page * SlotsPerPage + i;
                bool on = !main && item < slots.Count;
                slotBtns[i].rt.gameObject.SetActive(on);
                if (on) slotBtns[i].label.text = SlotText(slots[item]);
            }
            btnPrev.rt.gameObject.SetActive(!main && page > 0);
            btnNext.rt.gameObject.SetActive(!main && page < pages - 1);
            btnBack.rt.gameObject.SetActive(!main);

            // The first non-empty source wins: a live note, then the last update failure, then a
            // newer build, then an empty save list.
            string line = Time.unscaledTime < noteUntil ? note : "";
            if (line.Length == 0 && UpdateReport.LastFailure.Length > 0) line = UpdateReport.LastFailure;
            if (line.Length == 0 && UpdateChecker.State == UpdateState.Newer) line = "A new build is available.";
            if (line.Length == 0 && !main && slots.Count == 0) line = "No saves yet.";
            statusLine.text = UiKit.Esc(line);
        }

        private static string SlotText(SaveSlotInfo s)
        {
            string when = s.savedAt.ToString("yyyy-MM-dd  HH:mm");
            // The autosave slot is labelled as the current ship; every other slot is a plain save
            // with its time.
            return (s.slot == SaveSystem.AutosaveSlot ? "CURRENT SHIP   " : "SAVE   ") + when;
        }

        private void Click(Vector2 mp)
        {
            if (mode == Mode.Load)
            {
                if (UiKit.Hot(btnBack, mp)) { mode = Mode.Main; return; }
                // Refresh clamps the page back into range on the next frame.
                if (UiKit.Hot(btnPrev, mp)) { page--; return; }
                if (UiKit.Hot(btnNext, mp)) { page++; return; }
                for (int i = 0; i < SlotsPerPage; i++)
                {
                    int item = page * SlotsPerPage + i;
                    // Rows past the end of the list are skipped even if the pointer is over them.
                    if (item >= slots.Count || !UiKit.Hot(slotBtns[i], mp)) continue;
                    ShipManager mgr = ShipManager.Instance;
                    // The menu closes only when the load succeeds; otherwise the note depends on
                    // whether this game is a client.
                    if (mgr != null && mgr.LoadSlot(slots[item].slot)) Close();
                    else Note(NetGate.IsClient
                        ? "Not while you are in someone else's game."
                        : "Could not load that save.", 5);
                    return;
                }
                return;
            }

            if (UiKit.Hot(btnContinue, mp)) { Close(); return; }

            if (UiKit.Hot(btnNew, mp))
            {
                if (NetGate.IsClient) { Note("Not while you are in someone else's game.", 5); return; }
                // A second press within four seconds of the first goes ahead; a later one just
                // arms it again.
                if (Time.unscaledTime >= confirmNewUntil)
                {
                    // The first press only arms it, so nobody starts a new ship by accident.
                    confirmNewUntil = Time.unscaledTime + 4f;
                    Note("A new ship starts. Your old one is kept as a save.", 4);
                    return;
                }
                // The menu closes even when there is no ship manager to start a new game.
                if (ShipManager.Instance != null) ShipManager.Instance.NewGame();
                confirmNewUntil = 0;
                Close();
                return;
            }

            if (UiKit.Hot(btnLoad, mp))
            {
                // The save list is read fresh each time Load is entered, and paging starts from
                // the first page.
                slots = SaveSystem.ListSlots();
                page = 0;
                mode = Mode.Load;
                return;
            }

            if (UiKit.Hot(btnJoin, mp))
            {
                // The lobby draws itself, so the menu closes before it opens.
                Close();
                NetLobby.Show();
                return;
            }

            if (UiKit.Hot(btnUpdate, mp))
            {
                // With a newer build known, the button opens the update gate; otherwise it starts
                // a fresh check.
                if (UpdateChecker.State == UpdateState.Newer && UpdateGate.Instance != null)
                {
                    UpdateGate.Instance.Show();
                    return;
                }
                UpdateChecker.CheckNow(true);
                Note("Checking for updates...", 8);
                return;
            }

            if (UiKit.Hot(btnExit, mp)) Exit();
        }

        private static void Exit()
        {
            Application.Quit();
        }

        private enum Mode { Main, Load }

        /// <summary>
        /// Sets both the slot button count and the paging arithmetic in Refresh and Click.
        /// </summary>
        private const int SlotsPerPage = 6;

        private RectTransform panel;
        private Text subtitle;
        private Text statusLine;
        private Text buildLabel;
        private UiBtn btnContinue;
        private UiBtn btnNew;
        private UiBtn btnLoad;
        private UiBtn btnJoin;
        private UiBtn btnUpdate;
        private UiBtn btnExit;
        private UiBtn btnBack;
        private UiBtn btnPrev;
        private UiBtn btnNext;
        private Mode mode;
        /// <summary>
        /// False until the menu first closes, or from the start when the launch skips the title.
        /// </summary>
        private bool started;
        /// <summary>
        /// Whether a padd, lobby, keypad or chat had the keys in the previous frame.
        /// </summary>
        private bool busyLastFrame;
        private int page;
        /// <summary>
        /// Unscaled time until which a second NEW SAVE press starts a new ship; 0 means disarmed.
        /// </summary>
        private float confirmNewUntil;
        private float noteUntil;

        private readonly UiBtn[] slotBtns = new UiBtn[SlotsPerPage];
        private readonly List<UiBtn> mainBtns = new List<UiBtn>();
        /// <summary>
        /// Replaced whenever LOAD SAVE is pressed; empty until then.
        /// </summary>
        private List<SaveSlotInfo> slots = new List<SaveSlotInfo>();
        private string note = "";
    }
}
