/*
 * Presents the state of the starbase docking controller with a single button that docks or
 * undocks. Tick rebuilds the page text every frame from the controller's Docked, InRange,
 * NearestIndex and distance values and picks one of three layouts. The button shows only when the
 * ship is docked or in range. Attention, Badge and HudNotice all come from the same
 * in-range-and-not-docked test, so the HUD prompt and the badge appear and vanish together.
 */
using UnityEngine;
using Enterprise.Missions;

namespace Enterprise.Padd
{
    /// <summary>Dock at a starbase when within range.</summary>
    public class DockingApp : PaddApp
    {
        private ScrollText info;
        private UiBtn dockBtn;

        public override string Id { get { return "docking"; } }
        public override string Title { get { return "Docking"; } }
        public override string Code { get { return "11-K"; } }
        public override Color Tint { get { return new Color(0.45f, 0.78f, 0.62f, 1f); } }
        public override bool Tall { get { return true; } }

        private StarbaseDock Dock { get { return StarbaseDock.Instance; } }

        public override bool Attention
        {
            get { var d = Dock; return d != null && d.InRange && !d.Docked; }
        }

        /// <summary>
        /// The badge count is 1 exactly when Attention holds, so it clears as soon as the ship
        /// docks or leaves range.
        /// </summary>
        public override int Badge { get { return Attention ? 1 : 0; } }

        public override string HudNotice
        {
            get
            {
                // Attention being true guarantees that Dock is non-null for the lines below.
                if (!Attention) return null;
                return "In docking range of " + ShipLink.BodyName(Dock.NearestIndex)
                    + ". Open the PADD: DOCKING   [P]";
            }
        }

        protected override void Build()
        {
            info = new ScrollText(Root, "Info", 0f, 0f, AreaW, 650f, 21);
            // The button sits just below the 650-unit info area, at y 666.
            dockBtn = UiKit.Btn(Root, "Dock", 0f, 666f, AreaW, 66f, "DOCK", 26);
            dockBtn.label.alignment = TextAnchor.MiddleCenter;
        }

        public override void Tick(PaddFrame f)
        {
            var d = Dock;
            // Wheel runs before the readiness check so the fallback message can still be scrolled.
            info.Wheel(f);
            if (d == null || !ShipLink.Ready)
            {
                info.SetText(UiKit.Dm("The docking system is not running. "
                    + "Run Enterprise > Setup Mission System."));
                dockBtn.rt.gameObject.SetActive(false);
                return;
            }
            string page = UiKit.H("DOCKING") + "\n\n";
            if (d.Docked)
            {
                page += "Docked at <b>" + UiKit.Esc(d.StarbaseName) + "</b>.\n\n"
                    + "The STARBASE app (if installed) lets you request crew. "
                    + "Undock when you are ready; flying off at warp also undocks.";
                dockBtn.label.text = "UNDOCK";
                dockBtn.rt.gameObject.SetActive(true);
            }
            else if (d.NearestIndex < 0)
            {
                // A negative index means no starbase is known, so the button stays hidden.
                page += "No starbase known in this sector.";
                dockBtn.rt.gameObject.SetActive(false);
            }
            else
            {
                page += "Nearest starbase: <b>" + UiKit.Esc(ShipLink.BodyName(d.NearestIndex)) + "</b>\n";
                page += "Distance: " + Mathf.RoundToInt(d.Distance) + " units.   "
                    + "Docking range: " + Mathf.RoundToInt(d.DockRange) + " units.\n\n";
                if (d.InRange)
                    page += "<color=#7CE39A>In docking range. Ready to dock.</color>";
                else
                    page += UiKit.Dm("Fly within docking range, drop out of warp and slow down. "
                        + "Set a course for it from the helm or say: helm, set course for "
                        + UiKit.Esc(ShipLink.BodyName(d.NearestIndex)) + ".");
                dockBtn.label.text = "DOCK";
                // The DOCK button appears only inside range. That means the click below can reach
                // Dock() only in range, or Undock() when already docked.
                dockBtn.rt.gameObject.SetActive(d.InRange);
            }
            page += "\n\n" + UiKit.Dm("Testing: Ctrl+F3 docks anywhere.");
            info.SetText(page);

            UiKit.Paint(dockBtn, f.mouse, false);
            if (f.click && UiKit.Hot(dockBtn, f.mouse))
            {
                // One button works in both directions, and its label was set above to match the
                // branch taken.
                if (d.Docked) d.Undock(); else d.Dock();
            }
        }
    }
}
