/*
 * Holds a fixed set of text manuals and shows them as two pages: a list with one button per guide,
 * and a scrollable detail page with a back button. Only one page is active at a time, tracked by
 * inDetail. ShowList and Select are the only places that change inDetail and the page visibility,
 * and they always change them together. Back and Escape first return from a guide to the list, and
 * report the press as unhandled only when the list is already showing. Opening the app always
 * starts on the list, while the last opened guide stays highlighted.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Padd
{
    /// <summary>Manuals for each station. Tap a guide to open it.</summary>
    public class GuidesApp : PaddApp
    {
        /// <summary>
        /// Pairs a button caption with the full rich-text body shown on the detail page.
        /// </summary>
        private class Guide
        {
            public string name;
            public string body;
            public Guide(string n, string b) { name = n; body = b; }
        }
        /// <summary>
        /// Appends a newline so the text after a heading starts on the next line. Section breaks
        /// inside the bodies add their own blank lines.
        /// </summary>
        private static string H(string s) { return UiKit.H(s) + "\n"; }

        /// <summary>
        /// The order here sets both the button order and the index passed to Select. Adding a guide
        /// adds a button automatically, and each one takes 64 more units of list height.
        /// </summary>
        private static readonly Guide[] Guides = new Guide[]
        {
            new Guide("Helm", H("HELM GUIDE") + "The helm flies the ship. Set a heading, choose "
                + "impulse for sublight speed or warp 1 to 9 for faster than light.\n\n"
                + H("Navigation target") + "Pick a planet or moon as the navigation target, then turn "
                + "toward it. The autopilot flies to the target and keeps the ship clear of planets, "
                + "stopping at a safe standoff distance.\n\n"
                + H("Tips") + "- All stop cancels every speed setting at once.\n"
                + "- Drop out of warp well before a planet. Warp near a planet is dangerous and strains the engines.\n"
                + "- High warp factors heat the warp core. Ask engineering how the core is doing before pushing past warp 6.\n"
                + "- Level out brings the nose back to the horizontal."),

            new Guide("Science", H("SCIENCE GUIDE") + "Science runs the sensors. The sensor map shows the sector. "
                + "Select a planet or moon, then start a scan. Scanning takes time and has a progress bar.\n\n"
                + H("Range") + "Sensor range comes in steps. A body must be inside range to be scanned. "
                + "Fly closer if the scan will not start.\n\n"
                + H("Tips") + "- Scanned bodies stay scanned, but missions can ask for a fresh scan of a target.\n"
                + "- Send to helm sets the selected body as the navigation target.\n"
                + "- Anomalies and unknown contacts are worth scanning before you get close."),

            new Guide("Engineering", H("ENGINEERING GUIDE") + "Engineering keeps the ship alive. "
                + "It is the hardest station and it will get much more detailed over time.\n\n"
                + H("Power") + "The power grid has a fixed capacity. Each system has a power slider. "
                + "When the total you allocate is more than the capacity, the grid browns out and every "
                + "system suffers. Rebalance the sliders or reset power to the default.\n\n"
                + H("Damage and repairs") + "Systems can be damaged by events or fail at random. "
                + "Repair teams fix damaged systems one at a time. A damaged system works poorly until "
                + "it is repaired. Limit what you ask of it.\n\n"
                + H("Warp core") + "The core heats up with warp speed and with the power you draw. "
                + "If it overheats it can overload. Lower the warp factor and cut non-essential power "
                + "to cool it down.\n\n"
                + H("Auto engineer") + "The auto engineer stands in for a human engineer and balances "
                + "power and repairs on its own. Your crew engineer turns it on whenever they are on duty "
                + "and you are not at the station. It is good, but it cannot think ahead.\n\n"
                + H("Tips") + "- Brownout during an event: drag the biggest sliders down first.\n"
                + "- Before a long warp trip, check the core and the repair teams.\n"
                + "- Random failures are normal. A calm engineer keeps one repair team free."),

            new Guide("Operations", H("OPERATIONS GUIDE")
                + "Operations keeps the ship running: resources, status reports and coordination between stations.\n\n"
                + "This station is not active yet. Your ops officer gives status reports on request. "
                + "Later it will manage shuttles, supplies and crew assignments."),

            new Guide("Communications", H("COMMUNICATIONS GUIDE")
                + "Communications handles hails, distress calls and messages from Starfleet.\n\n"
                + "This station is not active yet. Starfleet orders arrive on your PADD in the ORDERS app. "
                + "Later your comms officer will hail ships and stations and translate."),

            new Guide("Tactical", H("TACTICAL GUIDE")
                + "Tactical handles shields, weapons and threat watch.\n\n"
                + "This station is not active yet. Your tactical officer reports on contacts and carries out "
                + "alert orders. Yellow and red alert call alpha shift to the bridge."),

            new Guide("PADD and keys", H("YOUR PADD") + "Sit in the captain's chair and press P. "
                + "Tap an app on the home screen. HOME (or H) goes back, Esc closes.\n\n"
                + H("Shortcuts") + "P  open or close the PADD\nC  crew app\nO  commands app (crew orders)\n"
                + "T  type an order on the quick line\nV  voice order\nH  home\n\n"
                + H("Decisions") + "Time never stops. Urgent decisions have a countdown. If you do nothing, "
                + "the crew follows standing orders."),

            new Guide("Crew and shifts", H("CREW AND SHIFTS") + "The bridge runs three shifts: alpha, "
                + "beta and gamma. One ship day is about an hour of real time, so each shift lasts about "
                + "20 minutes. Each station has a relief officer who covers rest days: three days on, one day off.\n\n"
                + "Yellow alert calls alpha shift. Red alert calls all of alpha, even from their rest day.\n\n"
                + H("Your powers") + "In the CREW app you can protect, mark, dismiss, rename and edit crew, "
                + "and take a shift yourself. A crew member marked to die is locked in once the next "
                + "mission starts. Protected crew cannot die. Choose carefully."),
        };

        private UiBtn[] buttons;
        private UiBtn backBtn;
        private ScrollText body;
        private RectTransform listPage;
        private RectTransform detailPage;
        /// <summary>
        /// Index of the last opened guide, used only for highlighting. It starts at 0, so the first
        /// guide is highlighted before any has been opened, and it keeps its value when the app
        /// closes.
        /// </summary>
        private int selected;
        /// <summary>
        /// True while the detail page is visible. Tick, OnBack and OnEscape all branch on it.
        /// </summary>
        private bool inDetail;

        public override string Id { get { return "guides"; } }
        public override string Title { get { return "Guides"; } }
        public override string Code { get { return "05-E"; } }
        public override Color Tint { get { return UiKit.Teal; } }
        public override bool Tall { get { return true; } }

        protected override void Build()
        {
            listPage = UiKit.Rect(Root, "ListPage", 0, 0, AreaW, AreaH);
            buttons = new UiBtn[Guides.Length];
            for (int i = 0; i < Guides.Length; i++)
                buttons[i] = UiKit.Btn(listPage, "G" + i, 0, i * 64, AreaW, 56, Guides[i].name, 22);
            detailPage = UiKit.Rect(Root, "DetailPage", 0, 0, AreaW, AreaH);
            backBtn = UiKit.Btn(detailPage, "Back", 0, 0, AreaW, 50, "<  GUIDES", 21);
            // The body starts 58 units down, just below the 50-unit back button, and fills the
            // rest of AreaH.
            body = new ScrollText(detailPage, "Body", 0f, 58f, AreaW, AreaH - 58f, 20);
            // Starting on the list means only one page is active once Build finishes.
            ShowList();
        }

        /// <summary>
        /// Reopening the app returns to the list even if a guide was open when it closed.
        /// </summary>
        public override void OnOpen() { ShowList(); }

        public override bool OnBack()
        {
            // Returning false on the list tells the caller the back press was not consumed here.
            if (!inDetail) return false;
            ShowList();
            return true;
        }

        /// <summary>
        /// Escape behaves like back: it closes an open guide first, and on the list it returns
        /// false.
        /// </summary>
        public override bool OnEscape() { return OnBack(); }

        private void ShowList()
        {
            inDetail = false;
            listPage.gameObject.SetActive(true);
            detailPage.gameObject.SetActive(false);
        }

        private void Select(int i)
        {
            selected = i;
            inDetail = true;
            listPage.gameObject.SetActive(false);
            detailPage.gameObject.SetActive(true);
            // Reset runs before SetText so each guide opens at the top rather than where the
            // previous one was scrolled.
            body.Reset();
            body.SetText(Guides[i].body, false, false);
        }

        public override void Tick(PaddFrame f)
        {
            // Detail mode handles only scrolling and the back button. The list buttons are hidden
            // then and are neither painted nor hit-tested.
            if (inDetail)
            {
                body.Wheel(f);
                UiKit.Paint(backBtn, f.mouse, false);
                if (f.click && UiKit.Hot(backBtn, f.mouse)) ShowList();
                return;
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                // The last opened guide is drawn highlighted.
                UiKit.Paint(buttons[i], f.mouse, i == selected);
                // Returning after Select stops later buttons in the same frame from also reacting
                // to the click.
                if (f.click && UiKit.Hot(buttons[i], f.mouse)) { Select(i); return; }
            }
        }
    }
}
