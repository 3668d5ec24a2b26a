/*
 * A PADD tablet app for recruiting crew at a starbase. Build lays out a scrolling list of posts, a
 * status line, request and decline buttons and three candidate cards. Tick runs every frame: it
 * hides everything, shows only what the docking state and current requisition allow, rebuilds the
 * entry list when flagged or once a second, and handles wheel scrolling and clicks. Clicks become
 * StarbaseManager calls: Request, Decline and Hire. The manager's Changed and roster-change events
 * mark the list for rebuilding.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Padd;
using Enterprise.Missions;

namespace Enterprise.Crew
{
    /// <summary>
    /// The Starbase PADD app: dock, pick the posts that need filling, read the
    /// interviews of the candidates Starfleet sends and hire one.
    /// </summary>
    public class StarbaseApp : PaddApp
    {
        /// <summary>
        /// Runs before the first scene loads, so the registry already knows the app under
        /// "starbase".
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { PaddRegistry.Register("starbase", () => new StarbaseApp()); }

        /// <summary>
        /// One selectable row; reserve marks the extra-crew rows added after the open posts.
        /// </summary>
        class Entry
        {
            public string label;
            public CrewStation station;
            public CrewShift shift;
            public bool reserve;
        }

        /// <summary>
        /// Rows shown at once; longer lists scroll through offset.
        /// </summary>
        const int Rows = 14;
        UiBtn[] rows = new UiBtn[Rows];
        readonly List<Entry> entries = new List<Entry>();
        Text status;
        Text header;
        UiBtn requestBtn;
        UiBtn declineBtn;
        /// <summary>
        /// Three cards, so a requisition's candidates are drawn at most three at a time.
        /// </summary>
        RectTransform[] cards = new RectTransform[3];
        Text[] cardText = new Text[3];
        UiBtn[] hireBtn = new UiBtn[3];
        /// <summary>
        /// Index into entries; offset is the first entry shown in row 0.
        /// </summary>
        int selected;
        int offset;
        /// <summary>
        /// Starts true so the first docked Tick builds the list at once.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// Unscaled time of the next periodic rebuild.
        /// </summary>
        float next;

        public override string Id => "starbase";
        public override string Title => "Starbase";
        public override string Code => "10-J";
        public override Color Tint => new Color(0.5f, 0.75f, 0.9f);
        /// <summary>
        /// The open-post count only while docked, else 0; Attention follows it.
        /// </summary>
        public override int Badge
        {
            get
            {
                var sm = StarbaseManager.Instance;
                return sm != null && sm.Docked ? sm.OpenPosts().Count : 0;
            }
        }
        public override bool Attention => Badge > 0;

        protected override void Build()
        {
            header = UiKit.Txt(Root, "Header", 0, 0, 360, 50, 22, UiKit.Orange, TextAnchor.MiddleLeft);
            header.text = "POSTS TO FILL";
            // Rows are 41 apart from y 56, so row 13 sits at 56+13·41 = 589.
            for (int i = 0; i < Rows; i++) rows[i] = UiKit.Btn(Root, "Row" + i, 0, 56 + i * 41, 360, 38, "", 19);

            status = UiKit.Txt(Root, "Status", 390, 0, 750, 56, 22, UiKit.Light, TextAnchor.MiddleLeft);
            requestBtn = UiKit.Btn(Root, "Request", 390, 64, 380, 52, "REQUEST CREW FROM STARFLEET", 21);
            declineBtn = UiKit.Btn(Root, "Decline", 390, 584, 380, 50, "NO THANKS, TURN THEM ALL DOWN", 20);

            for (int c = 0; c < 3; c++)
            {
                // Cards are 240 wide at a 256 stride, at x 390, 646 and 902.
                cards[c] = UiKit.Rect(Root, "Card" + c, 390 + c * 256, 130, 240, 446);
                UiKit.Img(cards[c], UiKit.Panel2);
                cardText[c] = UiKit.Txt(cards[c], "Text", 10, 8, 220, 380, 16, UiKit.Light, TextAnchor.UpperLeft);
                hireBtn[c] = UiKit.Btn(cards[c], "Hire", 10, 392, 220, 46, "HIRE", 22);
                hireBtn[c].label.alignment = TextAnchor.MiddleCenter;
            }

            // Subscribes only if the managers exist when Build runs; otherwise OnOpen and the
            // one-second timer refresh the list.
            if (StarbaseManager.Instance != null) StarbaseManager.Instance.Changed += OnChanged;
            if (CrewManager.Instance != null) CrewManager.Instance.RosterChanged += OnChanged;
        }

        void OnChanged() { dirty = true; }
        public override void OnOpen() { dirty = true; }

        /// <summary>
        /// Lists open posts first, in the manager's order, then one Relief-shift reserve entry per
        /// station.
        /// </summary>
        void Rebuild(StarbaseManager sm)
        {
            entries.Clear();
            foreach (var o in sm.OpenPosts())
                entries.Add(new Entry { label = o.label, station = o.station, shift = o.shift });

            // Extra crew, so you can also staff up past the full complement
            for (int s = 0; s < CrewInfo.StationCount; s++)
                entries.Add(new Entry
                {
                    station = (CrewStation)s, shift = CrewShift.Relief, reserve = true,
                    label = "+ Extra crew: " + CrewInfo.Title((CrewStation)s),
                });

            selected = Mathf.Clamp(selected, 0, entries.Count - 1);
            // Keeps the scroll in range for the new list. For example, 20 entries allow offsets 0
            // to 6.
            offset = Mathf.Clamp(offset, 0, Mathf.Max(0, entries.Count - Rows));
        }

        public override void Tick(PaddFrame f)
        {
            var sm = StarbaseManager.Instance;
            var cm = CrewManager.Instance;
            // Usable only with both managers present and the ship docked.
            bool avail = sm != null && cm != null && sm.Docked;
            header.gameObject.SetActive(avail);
            requestBtn.rt.gameObject.SetActive(avail && sm.Current == null);
            declineBtn.rt.gameObject.SetActive(avail && sm.Current != null);

            // Everything starts hidden each frame; the early returns below leave the rows and
            // cards that way.
            foreach (var r in rows) r.rt.gameObject.SetActive(false);
            for (int c = 0; c < 3; c++) cards[c].gameObject.SetActive(false);

            // On a network client the app only shows a message and takes no input.
            if (NetGate.IsClient)
            {
                header.gameObject.SetActive(false);
                requestBtn.rt.gameObject.SetActive(false);
                declineBtn.rt.gameObject.SetActive(false);
                status.text = "Crew requests are handled on the host's computer for now.";
                return;
            }

            if (sm == null || cm == null)
            {
                status.text = UiKit.Dm("The crew system is not running. Add the CrewSystem object (Enterprise > Setup Crew System).");
                return;
            }
            if (!sm.Docked)
            {
                status.text = "Not docked.\nFly to a starbase, slow down and dock in the DOCKING app to request crew.\n"
                    + UiKit.Dm("(Testing: Ctrl+F3 docks anywhere.)");
                return;
            }

            // Unscaled time keeps the once-a-second refresh running while the game is paused.
            if (dirty || Time.unscaledTime > next)
            {
                dirty = false;
                next = Time.unscaledTime + 1f;
                Rebuild(sm);
            }

            var req = sm.Current;
            var selEntry = entries.Count > 0 ? entries[selected] : null;

            // Scrolls only with the pointer over the app. Each wheel unit moves two rows, and a
            // positive wheel decreases offset.
            if (f.wheel != 0f && UiKit.HotRect(Root, f.mouse))
                offset = Mathf.Clamp(offset - Mathf.RoundToInt(f.wheel * 2f), 0, Mathf.Max(0, entries.Count - Rows));
            for (int i = 0; i < Rows; i++)
            {
                int idx = offset + i;
                bool on = idx < entries.Count;
                rows[i].rt.gameObject.SetActive(on);
                if (!on) continue;
                rows[i].label.text = UiKit.Esc(entries[idx].label);
                // The selected row is painted highlighted.
                UiKit.Paint(rows[i], f.mouse, idx == selected);
            }

            if (req == null)
            {
                status.text = "Docked at " + UiKit.Esc(sm.StarbaseName) + ".   "
                    + (selEntry != null ? "Selected: " + UiKit.Esc(selEntry.label) : "")
                    + "\n" + UiKit.Dm("Starfleet decides who it sends and how many. Interviews can be misleading.");
                // The button text switches for reserve entries.
                requestBtn.label.text = selEntry != null && selEntry.reserve ? "REQUEST EXTRA CREW" : "REQUEST CREW FOR THIS POST";
                UiKit.Paint(requestBtn, f.mouse, false);
            }
            else
            {
                status.text = "<b>Starfleet:</b> " + UiKit.Esc(req.reply)
                    + "\n" + UiKit.Dm("For: " + UiKit.Esc(req.label));
                UiKit.Paint(declineBtn, f.mouse, false);
                for (int c = 0; c < 3; c++)
                {
                    // A card is shown only for an existing candidate.
                    bool on = c < req.candidates.Count;
                    cards[c].gameObject.SetActive(on);
                    if (!on) continue;
                    cardText[c].text = CardText(req, req.candidates[c]);
                    UiKit.Paint(hireBtn[c], f.mouse, false);
                }
            }

            // A click on a row only selects it and returns, so the same click can't also press a
            // button.
            if (!f.click) return;
            for (int i = 0; i < Rows; i++)
            {
                int idx = offset + i;
                if (idx < entries.Count && UiKit.Hot(rows[i], f.mouse)) { selected = idx; return; }
            }
            // Uses req as read at the top of Tick, so a click acts on what was drawn this frame.
            if (req == null)
            {
                if (selEntry != null && UiKit.Hot(requestBtn, f.mouse))
                    sm.Request(selEntry.station, selEntry.shift, selEntry.reserve, selEntry.label);
            }
            else
            {
                if (UiKit.Hot(declineBtn, f.mouse)) { sm.Decline(); return; }
                for (int c = 0; c < req.candidates.Count; c++)
                    if (UiKit.Hot(hireBtn[c], f.mouse)) { sm.Hire(c); return; }
            }
        }

        /// <summary>
        /// Builds rich text for one card: the name in orange, the species, the trained role (red
        /// with "not &lt;post&gt;" on a mismatch), the record, then the first three question and
        /// answer pairs. Text from the data goes through UiKit.Esc.
        /// </summary>
        static string CardText(StarbaseManager.Requisition r, StarbaseManager.Candidate c)
        {
            var b = new StringBuilder();
            b.Append("<b><color=#F0A64A>").Append(UiKit.Esc(c.crew.DisplayName)).Append("</color></b>\n");
            b.Append(c.crew.species).Append('\n');
            b.Append("Trained as: ").Append(c.mismatch ? "<color=#FF9A9A>" : "").Append(CrewInfo.Title(c.trainedFor))
                .Append(c.mismatch ? " (not " + CrewInfo.Title(r.station) + ")</color>" : "").Append('\n');
            b.Append("Record: <b>").Append(c.rating).Append("</b>\n\n");
            for (int i = 0; i < 3; i++)
            {
                b.Append(UiKit.Dm("Q: " + UiKit.Esc(r.questions[i]))).Append('\n');
                b.Append("A: ").Append(UiKit.Esc(c.answers[i])).Append("\n\n");
            }
            return b.ToString();
        }
    }
}
