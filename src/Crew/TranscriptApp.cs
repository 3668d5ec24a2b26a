/*
 * Shows the crew chat transcript as a pad page, registered under "transcript" at subsystem
 * registration so the pad can create it by id. Tick applies scrolling every frame but rebuilds the
 * text at most every 0.4 s. It rebuilds only when the line count or the newest line object has
 * changed, writing each line as stardate, coloured bold speaker and escaped text.
 */
using System.Collections.Generic;
using System.Text;
using Enterprise.Padd;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Crew
{
    public class ChatLine
    {
        public string speaker;
        public string text;
        public ChatKind kind;
        public CrewMember crew;
        public float time;          // Time.unscaledTime
        public string stardate;
    }

    /// <summary>A pad page that lists everything said in the crew chat so far.</summary>
    public class TranscriptApp : PaddApp
    {
        ScrollText list;
        float next;
        /// <summary>
        /// -1 means nothing has been drawn yet, which forces the first refresh and sets first to
        /// true.
        /// </summary>
        int shownCount = -1;
        ChatLine shownLast;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() { PaddRegistry.Register("transcript", () => new TranscriptApp()); }

        public override string Id { get { return "transcript"; } }
        public override string Title { get { return "Transcript"; } }
        public override string Code { get { return "06-G"; } }
        public override Color Tint { get { return new Color(0.60f, 0.66f, 0.82f, 1f); } }

        protected override void Build()
        {
            list = new ScrollText(Root, "List", 0, 0, 1140, 640, 22);
        }

        /// <summary>
        /// Resetting here makes reopening the page redraw at once.
        /// </summary>
        public override void OnOpen() { shownCount = -1; next = 0f; }

        public override void Tick(PaddFrame f)
        {
            // Scrolling is handled before the throttle so it responds every frame.
            list.Wheel(f.wheel, f.mouse);
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.4f;

            CrewChat c = CrewChat.Instance;
            // shownCount is left untouched here, so the transcript draws as soon as the chat
            // appears.
            if (c == null) { list.SetText(UiKit.Dm("The crew chat is not running."), false, false); return; }
            // Only a change in count or in the newest line triggers a redraw. Lines edited in place
            // would not show until a new line arrives.
            ChatLine last = c.Transcript.Count > 0 ? c.Transcript[c.Transcript.Count - 1] : null;
            // The last line is compared by reference, not by text.
            if (c.Transcript.Count == shownCount && last == shownLast) return;

            bool first = shownCount < 0;
            shownCount = c.Transcript.Count;
            shownLast = last;
            if (shownCount == 0) { list.SetText(UiKit.Dm("Nothing has been said yet. Give an order with O, T or V."), true, true); return; }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < c.Transcript.Count; i++)
            {
                ChatLine l = c.Transcript[i];
                sb.Append(UiKit.Dm(l.stardate)).Append("  <b><color=").Append(CrewChat.ColorHex(l)).Append(">")
                    .Append(UiKit.Esc(l.speaker)).Append(":</color></b> ").Append(UiKit.Esc(l.text)).Append('\n');
            }
            list.SetText(sb.ToString(), true, first);
        }
    }
}
