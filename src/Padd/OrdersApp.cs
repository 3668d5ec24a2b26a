/*
 * Shows the mission objective, any pending offer and Starfleet's messages in a scroll list, with
 * ACCEPT and LATER while an offer waits, or REQUEST ORDERS when none waits and the mission manager
 * allows a request. Badge, Attention and HudNotice read the MissionManager singleton, so the host
 * can flag the app while it is closed. OnOpen and every Tick mark messages read, so the unread
 * count stays at zero while the app is open. Each read checks the singleton for null first, so the
 * app still draws when the mission system is absent.
 */
using System.Text;
using UnityEngine;
using Enterprise.Missions;

namespace Enterprise.Padd
{
    /// <summary>
    /// Starfleet's messages, the pending offer with ACCEPT and LATER, and a request for new orders
    /// when nothing is running.
    /// </summary>
    public class OrdersApp : PaddApp
    {
        private ScrollText list;
        private UiBtn acceptBtn, laterBtn, requestBtn;

        public override string Id { get { return "orders"; } }
        public override string Title { get { return "Orders"; } }
        public override string Code { get { return "01-A"; } }
        public override Color Tint { get { return UiKit.Rose; } }
        public override bool Tall { get { return true; } }

        private MissionManager Missions { get { return MissionManager.Instance; } }

        public override int Badge { get { return Missions != null ? Missions.UnreadCount : 0; } }
        public override bool Attention { get { return Missions != null && (Missions.HasOffer || Missions.UnreadCount > 0); } }

        public override string HudNotice
        {
            get
            {
                var m = Missions;
                if (m == null || !m.HasOffer) return null;
                // When there is no offer the notice is null, which leaves the HUD without a line
                // from this app.
                return "Incoming orders: " + m.Offer.title + ". Open the PADD: ORDERS   [P]";
            }
        }

        protected override void Build()
        {
            // The list stops at 650 so the button row below it, from 666 to 732, stays clear of
            // the text.
            list = new ScrollText(Root, "List", 0f, 0f, AreaW, 650f, 21);
            acceptBtn = UiKit.Btn(Root, "Accept", 0f, 666f, AreaW * 0.5f - 4f, 66f, "ACCEPT", 26);
            laterBtn = UiKit.Btn(Root, "Later", AreaW * 0.5f + 4f, 666f, AreaW * 0.5f - 4f, 66f, "LATER", 26);
            // Request takes the same row at full width as Accept and Later. Tick never shows it at
            // the same time as those two, so the buttons never overlap.
            requestBtn = UiKit.Btn(Root, "Request", 0f, 666f, AreaW, 66f, "REQUEST ORDERS", 26);
            acceptBtn.label.alignment = laterBtn.label.alignment = requestBtn.label.alignment = TextAnchor.MiddleCenter;
        }

        public override void OnOpen() { if (Missions != null) Missions.MarkAllRead(); }

        public override void Tick(PaddFrame f)
        {
            var m = Missions;
            list.Wheel(f);
            if (m == null || m.Data == null)
            {
                list.SetText(UiKit.Dm("The mission system is not running."));
                // All three buttons are hidden here, because otherwise the ones shown on the last
                // good frame would stay visible and clickable.
                acceptBtn.rt.gameObject.SetActive(false);
                laterBtn.rt.gameObject.SetActive(false);
                requestBtn.rt.gameObject.SetActive(false);
                return;
            }
            // Messages that arrive while the app is open are read at once.
            if (m.UnreadCount > 0) m.MarkAllRead();

            var sb = new StringBuilder();
            sb.Append(UiKit.H("OBJECTIVE")).Append('\n').Append(UiKit.Esc(m.ObjectiveText)).Append("\n\n");
            if (m.HasOffer)
                sb.Append(UiKit.H("NEW ORDERS: " + UiKit.Esc(m.Offer.title))).Append('\n')
                  .Append(UiKit.Esc(m.Offer.teaser)).Append("\n\n");
            sb.Append(UiKit.H("MESSAGES")).Append('\n');
            var msgs = m.Data.messages;
            if (msgs.Count == 0) sb.Append(UiKit.Dm("No messages yet."));
            // The list is walked from its last entry to its first, so the entry added last is
            // shown at the top.
            for (int i = msgs.Count - 1; i >= 0; i--)
            {
                var p = msgs[i];
                sb.Append(UiKit.Dm(p.stardate + "  " + UiKit.Esc(p.sender))).Append('\n')
                  .Append("<b>").Append(UiKit.Esc(p.title)).Append("</b>\n")
                  .Append(UiKit.Esc(p.body)).Append("\n\n");
            }
            list.SetText(sb.ToString());

            bool offer = m.HasOffer;
            // Requesting is offered only when there is no pending offer, so at most one set of
            // buttons is active.
            bool request = !offer && m.CanRequestOrders;
            acceptBtn.rt.gameObject.SetActive(offer);
            laterBtn.rt.gameObject.SetActive(offer);
            requestBtn.rt.gameObject.SetActive(request);
            if (offer)
            {
                UiKit.Paint(acceptBtn, f.mouse);
                UiKit.Paint(laterBtn, f.mouse);
                // The else makes one click fire at most one action, even though the two buttons
                // sit side by side.
                if (f.click && UiKit.Hot(acceptBtn, f.mouse)) m.AcceptOffer();
                else if (f.click && UiKit.Hot(laterBtn, f.mouse)) m.DeclineOffer();
            }
            else if (request)
            {
                UiKit.Paint(requestBtn, f.mouse);
                if (f.click && UiKit.Hot(requestBtn, f.mouse)) m.RequestOffer();
            }
        }
    }
}
