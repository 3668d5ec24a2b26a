/*
 * Runs the captain's log page of the PADD. Typed keys and dictated phrases build up in one compose
 * buffer. Submitting hands the buffer to LogBook, and LogBook's Changed event sets dirty so the
 * next Tick rebuilds the entry list. Build creates the widgets once. After that, each Tick applies
 * typing, backspace repeat, Enter and button clicks, then repaints the compose box, caret and mic
 * state. OnSpeech, Submit, the CLEAR button and Tick all share the compose string and the
 * composeSpoken flag.
 */
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Missions;

namespace Enterprise.Padd
{
    // Captain's log: type an entry or dictate it, press ENTER or RECORD ENTRY to save it.
    // The newest entries are listed above the text box.
    public class CaptainLogApp : PaddApp
    {
        private ScrollText list;
        private Text composeText;
        private Text speechStatus;
        private UiBtn recBtn, micBtn, clearBtn;
        /// <summary>
        /// Holds the text not yet submitted; Submit and the CLEAR button both empty it.
        /// </summary>
        private string compose = "";
        /// <summary>
        /// Becomes true when any dictated phrase arrives and stays true if typing follows, so an
        /// entry is marked dictated if any part of it was spoken.
        /// </summary>
        private bool composeSpoken;
        /// <summary>
        /// Starts true so the first Tick draws the list even if LogBook never raises Changed.
        /// </summary>
        private bool dirty = true;

        public override string Id { get { return "captainlog"; } }
        public override string Title { get { return "Captain's Log"; } }
        public override string Code { get { return "07-G"; } }
        public override Color Tint { get { return UiKit.Gold; } }
        public override bool Tall { get { return true; } }
        public override bool CapturesTyping { get { return true; } }

        protected override void Build()
        {
            // The layout runs down the tall area in fixed units: list 0 to 350, hint label at 356,
            // compose box 404 to 554, buttons at 566, speech status at 626.
            list = new ScrollText(Root, "List", 0, 0, AreaW, 350f, 20);
            UiKit.Txt(Root, "Label", 0, 356, AreaW, 44f, 16, UiKit.Blue, TextAnchor.UpperLeft).text =
                "NEW ENTRY: type, or click MIC to dictate. Enter records it.";

            var box = UiKit.Rect(Root, "Box", 0, 404, AreaW, 150f);
            PaddStyle.RImg(box, UiKit.Panel2, 10);
            // The mask clips compose text that grows past the 150-unit box, and Tick then
            // bottom-aligns it.
            box.gameObject.AddComponent<RectMask2D>();
            composeText = UiKit.Txt(box, "Text", 12, 8, AreaW - 24f, 134f, 21, UiKit.Light, TextAnchor.UpperLeft);
            // Rich text is off so characters such as < that are typed into an entry show literally
            // instead of being read as tags.
            composeText.supportRichText = false;

            recBtn = UiKit.Btn(Root, "Record", 0, 566f, 236f, 52f, "RECORD ENTRY", 21);
            micBtn = UiKit.Btn(Root, "Mic", 244f, 566f, 110f, 52f, "MIC", 21);
            clearBtn = UiKit.Btn(Root, "Clear", 362f, 566f, 114f, 52f, "CLEAR", 21);
            speechStatus = UiKit.Txt(Root, "Speech", 0, 626f, AreaW, 100f, 16, UiKit.Blue, TextAnchor.UpperLeft);

            // Subscribes only if a LogBook exists when Build runs; later additions then set dirty
            // through OnChanged.
            if (LogBook.Instance != null) LogBook.Instance.Changed += OnChanged;
        }

        private void OnChanged() { dirty = true; }
        public override void OnOpen() { Refresh(true); }
        public override bool OnEscape() { return false; } // let PADD close it

        public override void OnSpeech(string text)
        {
            // Adds a space only between existing text and the new phrase, so "warp" plus "engaged"
            // gives "warp engaged". This path is not held to the 800-character typing cap.
            if (compose.Length > 0 && !compose.EndsWith(" ")) compose += " ";
            compose += text;
            composeSpoken = true;
        }

        /// <summary>
        /// Clears dirty first, then renders at most the last 100 captain entries, oldest first.
        /// With 130 entries the loop runs i from 30 to 129.
        /// </summary>
        private void Refresh(bool force)
        {
            dirty = false;
            var c = LogBook.Instance != null ? LogBook.Instance.Data.captain : null;
            if (c == null || c.Count == 0) { list.SetText(UiKit.Dm("No captain's log entries yet. Record the first one below."), true, force); return; }
            var sb = new System.Text.StringBuilder();
            for (int i = Mathf.Max(0, c.Count - 100); i < c.Count; i++)
            {
                var e = c[i];
                sb.Append("<b><color=#F0A64A>Captain's log, ").Append(e.stardate).Append(".</color></b>")
                  .Append(e.spoken ? UiKit.Dm("  (dictated)") : "").Append('\n');
                // The entry text goes through UiKit.Esc while the header keeps its markup, so only
                // the header formatting is interpreted.
                sb.Append(UiKit.Esc(e.text)).Append("\n\n");
            }
            list.SetText(sb.ToString(), true, force);
        }

        private void Submit()
        {
            // A whitespace-only buffer is left in place, and so is any buffer when there is no
            // LogBook.
            if (string.IsNullOrWhiteSpace(compose) || LogBook.Instance == null) return;
            LogBook.Instance.AddCaptain(compose, composeSpoken);
            // Setting dirty here refreshes the list on the next Tick even without the Changed
            // subscription.
            compose = ""; composeSpoken = false; dirty = true;
        }

        /// <summary>
        /// Countdown for backspace auto-repeat: 0.4 s before the first repeat, then one character
        /// every 0.04 s.
        /// </summary>
        private float bsTimer;
        private void DeleteChar() { if (compose.Length > 0) compose = compose.Substring(0, compose.Length - 1); }

        public override void Tick(PaddFrame f)
        {
            if (dirty) Refresh(true);
            // Typing goes in. Capped; an entry is not a novel.
            if (f.typed.Length > 0 && compose.Length < 800) compose += f.typed;
            if (f.backspaceDown) { DeleteChar(); bsTimer = 0.4f; }
            else if (f.backspaceHeld)
            {
                bsTimer -= f.dt;
                // Once the 0.4 s delay has run out, a held backspace removes about 25 characters a
                // second.
                if (bsTimer <= 0f) { DeleteChar(); bsTimer = 0.04f; }
            }
            // Enter is handled after this frame's typed text is appended, so characters from the
            // same frame go into the entry.
            if (f.enter) Submit();
            list.Wheel(f);
            if (f.click)
            {
                // Only the first button under the cursor acts, so a single click triggers one
                // action at most.
                if (UiKit.Hot(recBtn, f.mouse)) Submit();
                else if (UiKit.Hot(clearBtn, f.mouse)) { compose = ""; composeSpoken = false; }
                else if (UiKit.Hot(micBtn, f.mouse) && SpeechInput.Instance != null) SpeechInput.Instance.Toggle();
            }

            // The caret blinks once a second. It shows "|" for half a second, then a space that
            // keeps the text width steady.
            bool caret = (int)(Time.unscaledTime * 2f) % 2 == 0;
            composeText.text = compose + (caret ? "|" : " ");
            // Once it overflows the box, show the newest line instead of the first.
            composeText.alignment = composeText.preferredHeight > 134f ? TextAnchor.LowerLeft : TextAnchor.UpperLeft;
            var sp = SpeechInput.Instance;
            bool on = sp != null && sp.Listening;
            micBtn.label.text = on ? "STOP" : "MIC";
            // Without a SpeechInput the status line reports typing only, and clicking MIC does
            // nothing.
            speechStatus.text = sp != null ? sp.Status : "Speech: not set up (typing only).";
            UiKit.Paint(recBtn, f.mouse, false);
            UiKit.Paint(clearBtn, f.mouse, false);
            // The mic background is painted by hand instead of through UiKit.Paint so it can turn
            // red while listening.
            micBtn.bg.color = on ? new Color(0.75f, 0.2f, 0.2f, 1f) : (UiKit.Hot(micBtn, f.mouse) ? micBtn.hover : micBtn.normal);
        }
    }
}
