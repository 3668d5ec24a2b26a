/*
 * Builds a hidden co-op window on an overlay canvas in Start, then drives it each frame from
 * Update. Open and Close hand control back and forth: Open records the cursor state and whether
 * the PADD and the player behaviour were enabled, then disables them; Close restores exactly what
 * was recorded. While the window is open and the session is offline, typed text goes to whichever
 * of the name, relay and join-code boxes has focus. Clicks on the boxes and buttons call
 * NetSession's StartHost, StartJoin and Leave, and the labels repaint each frame from the
 * session's state.
 */
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Data;
using Enterprise.Padd;

namespace Enterprise.Net
{
    // The desktop window for co-op. It shares the PADD's look (UiKit) and takes over
    // from it while open: the player cannot move, the cursor is free, typing goes here.
    public class NetLobby : MonoBehaviour
    {
        /// <summary>
        /// Set in Start, so Show does nothing until Start has run.
        /// </summary>
        static NetLobby instance;
        public static bool IsOpen { get; private set; }
        public static void Show() { if (instance != null) instance.Open(); }

        RectTransform panel;
        Text status, codeText, crewText;
        UiBtn nameBox, relayBox, codeBox, hostBtn, joinBtn, leaveBtn;
        /// <summary>
        /// Index d matches NetSession.LocalDivision, which NetSession clamps to 0..2.
        /// </summary>
        readonly UiBtn[] divBtns = new UiBtn[3];
        /// <summary>
        /// Which box receives typing: 0 name, 1 relay, 2 join code.
        /// </summary>
        int focus;
        /// <summary>
        /// Countdown in unscaled seconds until the next repeated backspace while the key is held.
        /// </summary>
        float bsTimer;
        /// <summary>
        /// The join code lives only here, not in NetSession, until it is passed to StartJoin.
        /// </summary>
        string codeInput = "";

        /// <summary>
        /// Captured in Open and put back in Close.
        /// </summary>
        CursorLockMode prevLock;
        bool prevVisible, paddWasEnabled, playerWasEnabled;
        Behaviour player;

        void Start()
        {
            instance = this;
            UiKit.InitFont();
            var cgo = new GameObject("NetLobbyCanvas");
            cgo.transform.SetParent(transform, false);
            var cv = cgo.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sorting order.
            cv.sortingOrder = 60;
            var scaler = cgo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var go = new GameObject("Panel", typeof(RectTransform));
            go.transform.SetParent(cgo.transform, false);
            panel = (RectTransform)go.transform;
            // Centred on screen, 1000 by 640 in units of the 1920x1080 reference.
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(1000, 640);
            UiKit.Img(panel, UiKit.Dark);

            var bar = UiKit.Rect(panel, "Bar", 0, 0, 1000, 56);
            UiKit.Img(bar, UiKit.Orange);
            UiKit.Txt(bar, "Title", 24, 0, 900, 56, 28, UiKit.Dark, TextAnchor.MiddleLeft).text =
                "CREW NETWORK  //  PLAY TOGETHER";

            // Left column: who you are and how you join.
            Label("YOUR NAME", 30, 76);
            nameBox = UiKit.Btn(panel, "Name", 30, 104, 440, 44, "", 24);
            Label("YOUR DIVISION", 30, 160);
            for (int d = 0; d < 3; d++)
            {
                divBtns[d] = UiKit.Btn(panel, "Div" + d, 30 + d * 150, 188, 140, 44,
                    Divisions.Name(d).ToUpperInvariant(), 19);
                divBtns[d].label.alignment = TextAnchor.MiddleCenter;
            }
            Label("RELAY SERVER  (host:port, saved in Config/relay.txt)", 30, 244);
            relayBox = UiKit.Btn(panel, "Relay", 30, 272, 440, 44, "", 22);

            // Shares its rectangle with leaveBtn; Update shows only one of the two at a time.
            hostBtn = Center(UiKit.Btn(panel, "Host", 30, 340, 440, 52, "HOST A GAME", 22));
            Label("JOIN CODE  (from the host)", 30, 408);
            codeBox = UiKit.Btn(panel, "Code", 30, 436, 280, 52, "", 28);
            joinBtn = Center(UiKit.Btn(panel, "Join", 320, 436, 150, 52, "JOIN", 22));
            leaveBtn = Center(UiKit.Btn(panel, "Leave", 30, 340, 440, 52, "LEAVE THE GAME", 22));

            // Sits over the join-code row, which Update hides whenever codeText has content to
            // show.
            codeText = UiKit.Txt(panel, "CodeText", 30, 410, 440, 80, 44, UiKit.Gold, TextAnchor.MiddleLeft);
            status = UiKit.Txt(panel, "Status", 30, 508, 440, 90, 20, UiKit.Light, TextAnchor.UpperLeft);

            // Right column: the roster.
            UiKit.Txt(panel, "CrewHeader", 520, 76, 450, 30, 22, UiKit.Orange, TextAnchor.MiddleLeft).text = "ON BOARD";
            crewText = UiKit.Txt(panel, "Crew", 520, 112, 450, 460, 22, UiKit.Light, TextAnchor.UpperLeft);

            UiKit.Txt(panel, "Hint", 30, 604, 760, 26, 17, UiKit.Dim, TextAnchor.MiddleLeft).text =
                "F10 or Esc closes this window. Click a box to type in it.";
            UiKit.Txt(panel, "Build", 800, 604, 170, 26, 17, UiKit.Dim, TextAnchor.MiddleRight).text =
                Enterprise.Update.BuildInfo.Label;
            // Update returns early while panel is null, so nothing runs before this setup.
            panel.gameObject.SetActive(false);
        }

        UiBtn Center(UiBtn b) { b.label.alignment = TextAnchor.MiddleCenter; return b; }

        void Label(string s, float x, float y)
        {
            UiKit.Txt(panel, "L_" + s, x, y, 460, 26, 18, UiKit.Blue, TextAnchor.MiddleLeft).text = s;
        }

        // ------------------------------------------------------------- open/close

        void Open()
        {
            // The PADD steps aside, and comes back the moment the lobby closes.
            var padd = Padd.PaddHost.Instance;
            // Opening is refused outright; no state has been captured yet, so there is nothing to
            // undo.
            if (padd != null && padd.IsBusy) return;
            // The title/opening screen owns the screen at startup: no lobby over it.
            if (Menu.TitleScreen.Blocking) return;
            Enterprise.Update.UpdateChecker.CheckNow(false);
            IsOpen = true;
            Missions.PadInput.KeysCaptured = true;
            // The drained text is discarded, so keys typed before the window opened never land in
            // a box.
            Missions.PadInput.DrainText();
            prevLock = Cursor.lockState;
            prevVisible = Cursor.visible;
            // Only what was enabled is re-enabled by Close, so a PADD or player that was already
            // off stays off.
            paddWasEnabled = padd != null && padd.enabled;
            if (padd != null) padd.enabled = false;
            player = Missions.ShipLink.Player();
            playerWasEnabled = player != null && player.enabled;
            if (player != null) player.enabled = false;
            var s = NetSession.Instance;
            // The default name is cleared so you type your own.
            bool testName = s != null && s.LocalName == "Crewman";
            // Online, the name is left alone because it is already in use. If the box is left
            // empty, SaveSettings passes the name through Clean, which turns blank back into
            // "Crewman".
            if (testName && !s.IsOnline) s.LocalName = "";
            // With the default name, typing starts in the name box; otherwise it starts on the
            // join code.
            focus = testName ? 0 : 2; // start in the name box, or on the join code if named
            panel.gameObject.SetActive(true);
        }

        void Close()
        {
            IsOpen = false;
            Missions.PadInput.KeysCaptured = false;
            if (panel != null) panel.gameObject.SetActive(false);
            // Instance is read again here, because the PADD may have gone away while the window
            // was open.
            if (Padd.PaddHost.Instance != null && paddWasEnabled) Padd.PaddHost.Instance.enabled = true;
            if (player != null && playerWasEnabled) player.enabled = true;
            Cursor.lockState = prevLock;
            Cursor.visible = prevVisible;
            // Online, the settings were already saved by Begin before it connected.
            if (NetSession.Instance != null && !NetSession.Instance.IsOnline)
                NetSession.Instance.SaveSettings();
        }

        /// <summary>
        /// Without this, a destroyed window could leave the player disabled and the keys captured.
        /// </summary>
        void OnDestroy() { if (IsOpen) Close(); }

        // --------------------------------------------------------------- per frame

        void Update()
        {
            var ns = NetSession.Instance;
            // Update can run before Start has built the panel.
            if (ns == null || panel == null) return;

            if (!IsOpen)
            {
                // Do not open over the title/opening screen.
                if (Missions.PadInput.NetKey && !Menu.TitleScreen.Blocking) Open();
                return;
            }

            // Text is drained every frame even while online, so it cannot pile up and spill into a
            // box later.
            string typed = Missions.PadInput.DrainText();
            if (Missions.PadInput.NetKey || Missions.PadInput.EscapePressed) { Close(); return; }

            // The pause menu can steal the cursor from under us; every frame says who owns it.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Vector2 m = Missions.PadInput.MousePosition;
            bool offline = ns.Current == NetSession.Mode.Offline;
            bool connecting = ns.Current == NetSession.Mode.Connecting;

            // Text entry. The focused box gets the typed text; Enter moves on (or joins
            // from the code box), clicks do the rest.
            if (offline)
            {
                if (typed.Length > 0) Type(ns, typed);
                // A fresh press deletes one character and waits 0.4 s; holding the key then
                // deletes one every 0.04 s, about 25 per second.
                if (Missions.PadInput.BackspaceDown) { Backspace(ns); bsTimer = 0.4f; }
                else if (Missions.PadInput.BackspaceHeld)
                {
                    bsTimer -= Time.unscaledDeltaTime;
                    if (bsTimer <= 0f) { Backspace(ns); bsTimer = 0.04f; }
                }
                if (Missions.PadInput.EnterPressed)
                {
                    // Enter in a non-empty code box joins. Otherwise focus cycles 0, 1, 2, 0, so
                    // Enter on an empty code box wraps back to the name.
                    if (focus == 2 && codeInput.Length > 0) ns.StartJoin(codeInput);
                    else focus = (focus + 1) % 3;
                }
            }

            // Blinks at 1 Hz. At t = 1.3, floor(2.6) = 2, which is even, so the caret is shown; at
            // t = 1.6, floor(3.2) = 3, so it is hidden.
            bool caret = offline && ((int)(Time.unscaledTime * 2f) % 2 == 0);
            nameBox.label.text = UiKit.Esc(ns.LocalName) + (caret && focus == 0 ? "|" : "");
            relayBox.label.text = UiKit.Esc(ns.RelayAddress) + (caret && focus == 1 ? "|" : "");
            // The code is shown as typed; Type lets only letters and digits into it.
            codeBox.label.text = codeInput + (caret && focus == 2 ? "|" : "");

            // While connecting, offline is false, so Leave is already offered and can abandon the
            // attempt.
            hostBtn.rt.gameObject.SetActive(offline);
            codeBox.rt.gameObject.SetActive(offline);
            joinBtn.rt.gameObject.SetActive(offline);
            leaveBtn.rt.gameObject.SetActive(!offline);

            codeText.text = (ns.IsOnline && !string.IsNullOrEmpty(ns.RoomCode)) ? "CODE  " + ns.RoomCode
                : connecting ? "..." : "";
            status.text = UiKit.Esc(ns.Status ?? "");
            crewText.text = CrewList(ns);

            // Division buttons always show the choice; clicks on them count only while offline.
            for (int d = 0; d < 3; d++)
            {
                bool sel = ns.LocalDivision == d;
                // The selected division is 10% toward black and the others 70%; hover is 45%.
                divBtns[d].normal = Color.Lerp(Divisions.Of(d), Color.black, sel ? 0.10f : 0.70f);
                divBtns[d].hover = Color.Lerp(Divisions.Of(d), Color.black, 0.45f);
                // A selected button keeps its own colour; the hover colour appears only while
                // offline.
                divBtns[d].bg.color = sel ? divBtns[d].normal
                    : (offline && UiKit.Hot(divBtns[d], m)) ? divBtns[d].hover : divBtns[d].normal;
                divBtns[d].label.color = sel ? Color.white : UiKit.Light;
            }

            UiKit.Paint(nameBox, m, offline && focus == 0);
            UiKit.Paint(relayBox, m, offline && focus == 1);
            UiKit.Paint(codeBox, m, offline && focus == 2);
            // The buttons never take focus, so they are always painted as unfocused.
            UiKit.Paint(hostBtn, m, false);
            UiKit.Paint(joinBtn, m, false);
            UiKit.Paint(leaveBtn, m, false);

            // Only the frame the click goes down acts, so holding the mouse button does not
            // repeat.
            if (!Missions.PadInput.ClickDown) return;
            if (offline)
            {
                // Each hit returns, so a single click triggers at most one action.
                if (UiKit.Hot(nameBox, m)) { focus = 0; return; }
                if (UiKit.Hot(relayBox, m)) { focus = 1; return; }
                if (UiKit.Hot(codeBox, m)) { focus = 2; return; }
                if (UiKit.Hot(hostBtn, m)) { ns.StartHost(); return; }
                // An empty code still reaches Begin, which sets the status "Type the join code
                // first." and stays offline.
                if (UiKit.Hot(joinBtn, m)) { ns.StartJoin(codeInput); return; }
                for (int d = 0; d < 3; d++)
                    if (UiKit.Hot(divBtns[d], m)) ns.LocalDivision = d;
            }
            else if (UiKit.Hot(leaveBtn, m)) ns.Leave("You left the game.");
        }

        static string CrewList(NetSession ns)
        {
            // Also shown while connecting, because IsOnline covers only Host and Client.
            if (!ns.IsOnline) return UiKit.Dm("Not in a game.");
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < ns.Roster.Count; i++)
            {
                var p = ns.Roster[i];
                // Unity rich-text colour tags tint each entry by its player's division.
                sb.Append("<color=#").Append(Divisions.Hex(Profiles.DivOf(p))).Append(">■ ")
                  .Append(UiKit.Esc(Profiles.Tag(p))).Append("</color>");
                sb.Append(UiKit.Dm("  " + Profiles.RoleName(p.role) + ", " + Profiles.ClearanceName(p.clr) + " ("
                    + p.clr + ")"));
                // Peer 0 is the host's seat; Receive in NetSession relies on the same rule.
                if (p.peer == 0) sb.Append(UiKit.Dm("  (host)"));
                if (p.peer == ns.MyPeer) sb.Append(UiKit.Dm("  (you)"));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        void Type(NetSession ns, string s)
        {
            // The limit is checked before appending, so a multi-character chunk can go past 20;
            // Clean cuts the name to 20 when it is saved.
            if (focus == 0 && ns.LocalName.Length < 20) ns.LocalName += s;
            else if (focus == 1 && ns.RelayAddress.Length < 60) ns.RelayAddress += s.Trim();
            else if (focus == 2)
            {
                // Letters and digits only, upper case, at most six.
                string up = s.ToUpperInvariant();
                // Each character is checked on its own, so stray symbols are dropped while the
                // letters around them are kept. For example, "ab-1" becomes "AB1", and nothing
                // past the sixth character is kept.
                for (int i = 0; i < up.Length; i++)
                {
                    char c = up[i];
                    if (char.IsLetterOrDigit(c) && codeInput.Length < 6) codeInput += c;
                }
            }
        }

        void Backspace(NetSession ns)
        {
            // Removes one character from the focused field and does nothing when that field is
            // empty.
            if (focus == 0 && ns.LocalName.Length > 0) ns.LocalName = ns.LocalName.Substring(0, ns.LocalName.Length - 1);
            else if (focus == 1 && ns.RelayAddress.Length > 0) ns.RelayAddress = ns.RelayAddress.Substring(0, ns.RelayAddress.Length - 1);
            else if (focus == 2 && codeInput.Length > 0) codeInput = codeInput.Substring(0, codeInput.Length - 1);
        }
    }
}
