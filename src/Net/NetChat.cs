/*
 * Runs the crew text chat: a bottom-left log of up to eight lines, a typing box, and speech
 * bubbles over nearby avatars. Start builds the UI and Hook subscribes to NetSession's "chat"
 * messages and Changed event. Each Update either feeds keys into the typing box or watches for
 * Enter, then redraws the log. Incoming lines, local sends and session or roster changes all go
 * through AddLine. While typing, PadInput keys are captured and the player Behaviour is disabled;
 * EndTyping restores both.
 */
using System.Collections.Generic;
using Enterprise.Missions;
using Enterprise.Padd;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Net
{
    /// <summary>Crew chat: bubbles over nearby avatars plus a scrolling log in the bottom-left.
    /// Enter starts typing (Enter again sends, Esc cancels, Tab switches between NEARBY and SHIP); while
    /// typing, the keys are grabbed through PadInput so letters reach the text box rather than the
    /// player controls.</summary>
    public class NetChat : MonoBehaviour
    {
        /// <summary>
        /// With no local avatar, OnChat skips the distance check and shows every NEARBY line.
        /// </summary>
        public float nearbyRange = 12f;     // metres: who sees a NEARBY line, and whether a head gets a bubble
        public float bubbleSeconds = 6f;
        public float lineSeconds = 12f;     // how long a log line stays fully visible before fading
        /// <summary>
        /// Set only by StartTyping and EndTyping; static so other components can test it without a
        /// reference.
        /// </summary>
        public static bool IsTyping { get; private set; }

        /// <summary>
        /// Caps both the lines list and the fixed slot arrays; AddLine drops the oldest line beyond
        /// this.
        /// </summary>
        const int MaxLines = 8;
        /// <summary>
        /// Applied to both typed input and received text, so both sides truncate the same way.
        /// </summary>
        const int MaxChars = 160;

        readonly List<Line> lines = new List<Line>();
        Text[] lineTexts = new Text[MaxLines];
        CanvasGroup[] lineGroups = new CanvasGroup[MaxLines];
        RectTransform inputRoot;
        Text inputText, inputHint;
        /// <summary>
        /// Raw typed text; it is escaped only when drawn, so trimming and truncation work on real
        /// characters.
        /// </summary>
        string buf = "";
        /// <summary>
        /// Channel flag toggled by Tab; StartTyping does not reset it, so the last channel carries
        /// over to the next message.
        /// </summary>
        bool ship;
        /// <summary>
        /// Countdown for backspace auto-repeat while the key is held.
        /// </summary>
        float bsTimer;
        /// <summary>
        /// Enter is ignored for one frame after the pad stops being busy, because both this frame
        /// and the last must be free.
        /// </summary>
        bool paddBusyLastFrame;

        // roster diff for the "came aboard" / "left the ship" lines
        bool hooked;
        /// <summary>
        /// Peer id to player, as of the last roster seen; diffed against the next roster.
        /// </summary>
        readonly Dictionary<int, NetPlayer> known = new Dictionary<int, NetPlayer>();

        Behaviour player;             // switched off while typing
        bool playerWasEnabled;
        NetSession.Mode lastMode;
        bool firstRoster;             // suppress "came aboard" lines for the roster a session starts with
        string myProfile;             // the local NetPlayer's profile as last logged ("role|rank|clr")
        List<string> myGrants;        // the grant ids it had, to tell grants from revocations

        void Start()
        {
            UiKit.InitFont();

            // Everything is built in code under a child of this object, so destroying the
            // component tears the canvas down with it.
            var go = new GameObject("ChatCanvas");
            go.transform.SetParent(transform, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var area = new GameObject("ChatArea", typeof(RectTransform)).GetComponent<RectTransform>();
            area.SetParent(go.transform, false);
            // Anchored and pivoted at the bottom-left corner, inset 24px, in the 1920x1080
            // reference space.
            area.anchorMin = area.anchorMax = area.pivot = new Vector2(0, 0);
            area.anchoredPosition = new Vector2(24, 24);
            area.sizeDelta = new Vector2(820, 330);

            for (int i = 0; i < MaxLines; i++)   // fixed 34px slots; unused slots stay empty
            {
                var t = UiKit.Txt(area, "Line" + i, 0, i * 34, 820, 34, 22, Color.white, TextAnchor.MiddleLeft);
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                var o = t.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0, 0, 0, 0.85f);
                o.effectDistance = new Vector2(1.5f, -1.5f);
                lineTexts[i] = t;
                lineGroups[i] = t.gameObject.AddComponent<CanvasGroup>();
            }

            // The box starts at 278, just past the eight 34px slots (8 × 34 = 272); the hint sits
            // at 324, after the 44px box (278 + 44 = 322).
            inputRoot = UiKit.Rect(area, "Input", 0, 278, 820, 44);
            UiKit.Img(inputRoot, new Color(0, 0, 0, 0.7f));
            inputText = UiKit.Txt(inputRoot, "Text", 12, 0, 796, 44, 22, Color.white, TextAnchor.MiddleLeft);
            inputText.horizontalOverflow = HorizontalWrapMode.Overflow;
            inputHint = UiKit.Txt(area, "Hint", 0, 324, 820, 24, 16, UiKit.Dim, TextAnchor.UpperLeft);
            inputHint.text = "Tab: NEARBY / SHIP     Enter: send     Esc: cancel";

            // Hidden until StartTyping shows them.
            inputRoot.gameObject.SetActive(false);
            inputHint.gameObject.SetActive(false);
            // Hooked here, before any Update: a session the command line starts in NetSession's Start
            // changes mode in its first Update, and that change must be seen against the mode it left.
            if (NetSession.Instance != null) Hook(NetSession.Instance);
        }

        /// <summary>
        /// Registers the chat handler and the Changed listener and records the current mode, so the
        /// first change is compared against a real starting mode. The hooked flag keeps Update from
        /// subscribing twice.
        /// </summary>
        void Hook(NetSession ns)
        {
            ns.On("chat", OnChat);
            ns.Changed += OnSessionChanged;
            lastMode = ns.Current;
            hooked = true;
        }

        void OnDestroy()
        {
            // never leave keys grabbed or the player Behaviour switched off, whatever happened mid-typing
            if (IsTyping) EndTyping();
        }

        void Update()
        {
            var ns = NetSession.Instance;
            // inputRoot is null until Start has built the UI, so nothing runs before then.
            if (ns == null || inputRoot == null) return;

            if (!hooked) Hook(ns);

            // the pad counts as busy too, so Enter opens one thing at a time
            var host = PaddHost.Instance;
            // A missing PaddHost counts as not busy.
            bool padBusy = host != null && host.IsBusy;

            if (IsTyping)
            {
                if (!ns.IsOnline) EndTyping();   // link dropped or lobby left mid-message
                else HandleTyping(ns);
            }
            else if (PadInput.EnterPressed && !PadInput.KeysCaptured && !NetLobby.IsOpen
                     && !padBusy && !paddBusyLastFrame)
            {
                // Offline, Enter only adds a hint line and does not open the box.
                if (ns.IsOnline) StartTyping();
                else AddLine(UiKit.Dm("Not in a game. Press F10 to host or join."));
            }
            paddBusyLastFrame = padBusy;

            // Runs every frame, typing or not, so fades keep advancing.
            RefreshLog();
        }

        void StartTyping()
        {
            IsTyping = true;
            PadInput.KeysCaptured = true;
            PadInput.DrainText();       // discard typing that happened while the keys weren't ours
            buf = "";

            // The previous enabled state is remembered so EndTyping re-enables the player only if
            // it was on before.
            player = ShipLink.Player();
            playerWasEnabled = player != null && player.enabled;
            if (player != null) player.enabled = false;

            inputRoot.gameObject.SetActive(true);
            inputHint.gameObject.SetActive(true);
        }

        /// <summary>
        /// Also called from OnDestroy and on link loss, hence the null checks on the UI objects.
        /// </summary>
        void EndTyping()
        {
            IsTyping = false;
            PadInput.KeysCaptured = false;
            if (player != null && playerWasEnabled) player.enabled = true;
            player = null;
            if (inputRoot != null) inputRoot.gameObject.SetActive(false);
            if (inputHint != null) inputHint.gameObject.SetActive(false);
        }

        void HandleTyping(NetSession ns)
        {
            string typed = PadInput.DrainText();   // keys arriving this frame
            // Example: with 158 chars buffered, typing "abc" gives 161 > 160, so only the first
            // 160 are kept and the "c" is dropped.
            if (typed.Length > 0) buf = (buf + typed).Length > MaxChars ? (buf + typed).Substring(0, MaxChars) : buf + typed;

            // First press deletes one character and arms a 0.4s delay; while held, one more goes
            // every 0.04s. Unscaled time keeps the repeat working when timeScale is 0.
            if (PadInput.BackspaceDown) { Backspace(); bsTimer = 0.4f; }
            else if (PadInput.BackspaceHeld)
            {
                bsTimer -= Time.unscaledDeltaTime;
                if (bsTimer <= 0f) { Backspace(); bsTimer = 0.04f; }
            }

            // Tab is handled before Enter, so a Tab and Enter in the same frame send on the new
            // channel.
            if (PadInput.TabPressed) ship = !ship;
            // Cancelling discards the buffer; StartTyping clears it next time.
            if (PadInput.EscapePressed) { EndTyping(); return; }
            if (PadInput.EnterPressed)
            {
                // A message of only spaces trims to empty and sends nothing, though the box still
                // closes.
                string text = buf.Trim();
                EndTyping();
                if (text.Length > 0) SendChat(ns, text);
                return;
            }

            // The caret blinks every half second: at t = 1.3, 1.3 × 2 = 2.6 → 2, which is even, so
            // "|" is shown.
            bool on = (int)(Time.unscaledTime * 2f) % 2 == 0;
            string label = ship ? "<color=#F2A93B>[SHIP]</color>" : "<color=#9FD0F2>[NEARBY]</color>";
            inputText.text = label + "  " + UiKit.Esc(buf) + (on ? "|" : " ");
        }

        void Backspace() { if (buf.Length > 0) buf = buf.Substring(0, buf.Length - 1); }

        /// <summary>
        /// The sender's avatar position is attached so receivers can apply their NEARBY range; with
        /// no local avatar, x/y/z keep their defaults. The sender's own log gets the line directly.
        /// </summary>
        void SendChat(NetSession ns, string text)
        {
            var msg = new ChatMsg { text = text, ship = ship };
            var hero = NetAvatars.Instance != null ? NetAvatars.Instance.LocalPlayer : null;
            if (hero != null) { msg.x = hero.position.x; msg.y = hero.position.y; msg.z = hero.position.z; }
            ns.Send("chat", JsonUtility.ToJson(msg));
            AddLine(Format(Profiles.Tag(Profiles.Local), ns.LocalDivision, text, ship));
        }

        /// <summary>Sends a SHIP line without the typing box; everyone connected sees it.</summary>
        public void SendShip(string text)
        {
            // ship is forced true, so receivers skip the distance filter and show no bubble.
            NetSession ns = NetSession.Instance;
            if (ns == null || string.IsNullOrEmpty(text)) return;
            ns.Send("chat", JsonUtility.ToJson(new ChatMsg { text = text, ship = true }));
            AddLine(Format(Profiles.Tag(Profiles.Local), ns.LocalDivision, text, true));
        }

        void OnChat(int from, string json)
        {
            var ns = NetSession.Instance;
            if (ns == null) return;
            ChatMsg msg = null;
            // Malformed JSON is swallowed and ends as null, which the next line drops together
            // with empty text.
            try { msg = JsonUtility.FromJson<ChatMsg>(json); } catch (System.Exception) { }
            if (msg == null || string.IsNullOrEmpty(msg.text)) return;

            string text = msg.text.Length > MaxChars ? msg.text.Substring(0, MaxChars) : msg.text;
            Debug.Log("[Net] Chat from " + from + (msg.ship ? " [SHIP]: " : ": ") + text);
            // The sender may not be in the roster; the division then falls back to 0 for
            // colouring.
            NetPlayer p = ns.Find(from);
            string name = Profiles.Tag(p);
            int div = p != null ? Profiles.DivOf(p) : 0;

            if (!msg.ship)
            {
                var hero = NetAvatars.Instance != null ? NetAvatars.Instance.LocalPlayer : null;
                // Out-of-range NEARBY lines are dropped entirely: no bubble and no log line.
                if (hero != null && Vector3.Distance(hero.position, new Vector3(msg.x, msg.y, msg.z)) > nearbyRange) return;
                var av = NetAvatars.Instance != null ? NetAvatars.Instance.Get(from) : null;
                if (av != null) av.Say(text, bubbleSeconds);
            }
            AddLine(Format(name, div, text, msg.ship));
        }

        static string Format(string name, int div, string text, bool ship)
        {
            return (ship ? "<color=#F2A93B>[SHIP]</color> " : "") + "<b><color=#" + Divisions.Hex(div) + ">"
                 + UiKit.Esc(name) + "</color></b>: " + UiKit.Esc(text);
        }

        /// <summary>
        /// Handles two cases. A mode change logs connect or disconnect lines and re-seeds the
        /// roster baseline. Otherwise, while online, it diffs the roster to log arrivals,
        /// departures and changes to the local player's own profile.
        /// </summary>
        void OnSessionChanged()
        {
            var ns = NetSession.Instance;
            if (ns == null) return;

            if (ns.Current != lastMode)
            {
                // Example: Connecting → Online as host logs the join code. Online → Offline logs
                // ns.Status. Connecting → Offline logs nothing here.
                if (ns.IsOnline && lastMode == NetSession.Mode.Connecting)
                    AddLine(UiKit.Dm(ns.IsHost
                        ? "You are hosting. Join code: " + ns.RoomCode
                        : "You joined the game."));
                else if (ns.Current == NetSession.Mode.Offline && lastMode != NetSession.Mode.Connecting
                         && lastMode != NetSession.Mode.Offline)
                    AddLine(UiKit.Dm(ns.Status));
                lastMode = ns.Current;
                // A host starts with this false, so its first joiners are announced; a client
                // suppresses its first non-empty roster.
                firstRoster = ns.IsClient;   // the roster we arrive to is not "coming aboard"
                known.Clear();
                // Seeding known with the current roster means these players are not reported as
                // arriving later.
                foreach (var p in ns.Roster) known[p.peer] = p;
                return;
            }

            if (!ns.IsOnline) return;
            NoticeMyProfile(ns);
            var now = new Dictionary<int, NetPlayer>();
            foreach (var p in ns.Roster)
            {
                now[p.peer] = p;
                // The local peer is never announced as coming aboard.
                if (!firstRoster && !known.ContainsKey(p.peer) && p.peer != ns.MyPeer)
                    AddLine(Who(p) + UiKit.Dm(" came aboard."));
            }
            foreach (var kv in known)
                if (!now.ContainsKey(kv.Key)) AddLine(Who(kv.Value) + UiKit.Dm(" left the ship."));
            // Cleared only once a non-empty roster has been processed, so an empty first update
            // does not use up the suppression.
            if (ns.Roster.Count > 0) firstRoster = false;
            known.Clear();
            foreach (var kv in now) known[kv.Key] = kv.Value;
        }

        // a host's role or grant change arrives as a new roster; log it only on change
        void NoticeMyProfile(NetSession ns)
        {
            var me = ns.IsClient ? ns.Find(ns.MyPeer) : null;
            if (me == null) { myProfile = null; myGrants = null; return; }

            // A null grant list counts as empty, so nothing is logged as revoked just because the
            // list is absent.
            var grants = me.grants ?? new List<string>();
            if (myGrants != null)
            {
                foreach (var id in grants)
                    if (!myGrants.Contains(id)) AddLine(UiKit.Dm("Access granted: ") + UiKit.Esc(PointName(id)));
                foreach (var id in myGrants)
                    if (!grants.Contains(id)) AddLine(UiKit.Dm("Access revoked: ") + UiKit.Esc(PointName(id)));
            }
            myGrants = new List<string>(grants);

            // Role, rank and clearance are packed into one string, so a change to any of them
            // triggers one line.
            string profile = me.role + "|" + me.rank + "|" + me.clr;
            if (myProfile != null && profile != myProfile)
                AddLine(UiKit.Dm("You are now ") + Who(me) + UiKit.Dm(", " + Profiles.RoleName(me.role)
                        + ", " + Profiles.ClearanceName(me.clr) + " clearance (" + me.clr + ")."));
            myProfile = profile;
        }

        static string PointName(string id)
        {
            var ap = Enterprise.Access.AccessPoint.Find(id);
            // Unknown access points are shown by their raw id.
            return ap != null ? ap.DisplayName : id;
        }

        static string Who(NetPlayer p) { return "<color=#" + Divisions.Hex(Profiles.DivOf(p)) + ">" + UiKit.Esc(Profiles.Tag(p)) + "</color>"; }

        /// <summary>
        /// Public so other components can post system lines. Lines are timestamped with unscaled
        /// time, matching RefreshLog's fade.
        /// </summary>
        public void AddLine(string richText)
        {
            lines.Add(new Line { text = richText, time = Time.unscaledTime });
            while (lines.Count > MaxLines) lines.RemoveAt(0);
        }

        void RefreshLog()
        {
            int offset = MaxLines - lines.Count;
            for (int s = 0; s < MaxLines; s++)
            {
                int li = s - offset;
                if (li < 0) { lineTexts[s].text = ""; continue; }
                var l = lines[li];
                lineTexts[s].text = l.text;
                // Alpha stays 1 until age reaches lineSeconds, then falls to 0 over 2 seconds.
                // With lineSeconds 12 and age 13, 1 − (13 − 12) / 2 = 0.5.
                float age = Time.unscaledTime - l.time;
                // while typing, every line shows at full strength
                lineGroups[s].alpha = IsTyping ? 1f : Mathf.Clamp01(1f - (age - lineSeconds) / 2f);
            }
        }

        class Line
        {
            public string text;
            public float time;
        }
    }
}
