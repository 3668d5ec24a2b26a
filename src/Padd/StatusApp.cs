/*
 * PADD app that shows ship vitals, navigation and science as one scrolling block of rich text.
 * Tick handles the scroll wheel every frame but rebuilds the text at most every quarter second,
 * and OnOpen forces an immediate rebuild. Refresh only reads values from ShipLink and puts them
 * into three builders: vitals, navigation and science, plus the sections other systems add. These
 * are joined with blank lines.
 */
using System;
using System.Text;
using UnityEngine;
using Enterprise.Missions;

namespace Enterprise.Padd
{
    // Read-only view of the ship. Polled, never recalculated — reads
    // ShipLink's already-derived values.
    public class StatusApp : PaddApp
    {
        public override string Id { get { return "status"; } }
        public override string Title { get { return "Ship Status"; } }
        public override string Code { get { return "03-C"; } }
        public override Color Tint { get { return UiKit.Blue; } }
        public override bool Tall { get { return true; } }

        // Other systems append sections here without this app's ship-vitals
        // code knowing them.
        public static readonly System.Collections.Generic.List<Func<string>> ExtraSections =
            new System.Collections.Generic.List<Func<string>>();

        /// <summary>
        /// Scrolling text area that fills the whole app area at font size 19.
        /// </summary>
        private ScrollText view;
        /// <summary>
        /// Unscaled time of the next allowed refresh; zero means refresh on the next tick.
        /// </summary>
        private float next;

        protected override void Build()
        {
            view = new ScrollText(Root, "View", 0, 0, AreaW, AreaH, 19);
        }

        public override void OnOpen() { next = 0; }

        public override void Tick(PaddFrame f)
        {
            // Scrolling runs before the throttle so it stays responsive between refreshes.
            view.Wheel(f);
            // Unscaled time keeps the readout updating while timeScale is zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            Refresh();
        }

        static string Pct(float v, float max)
        {
            // The ratio is clamped before both the gauge and the percentage: 45 of 60 gives 0.75,
            // eight marks in the gauge and "75%".
            var a = max > 0 ? Mathf.Clamp01(v / max) : 0f;
            return UiKit.Bar(a, 1f) + "  " + Mathf.RoundToInt(a * 100f) + "%";
        }

        void Refresh()
        {
            // Without ship data only this one dim line is shown and every section is skipped.
            if (!ShipLink.Ready) { view.SetText(UiKit.Dm("Ship systems offline.")); return; }
            var s = new StringBuilder();
            s.Append(UiKit.H("HULL")).Append('\n').Append(Pct(ShipLink.Hull, ShipLink.RefHull)).Append("\n\n");
            s.Append(UiKit.H("SHIELDS")).Append('\n').Append(Pct(ShipLink.Shields, ShipLink.RefShields)).Append("\n\n");

            float brown = ShipLink.Brownout;
            s.Append(UiKit.H("POWER")).Append('\n');
            s.Append("Capacity ").Append(ShipLink.PowerCapacity.ToString("0.0"))
                .Append("   Allocated ").Append(ShipLink.PowerAllocated.ToString("0.0")).Append('\n');
            // Brownout above 0.02 shows in red with two decimals; anything lower reads as a stable
            // grid.
            s.Append(brown > 0.02f ? "<color=#FF8A8A>BROWNOUT " + brown.ToString("0.00") + "</color>"
                                  : "<color=#7CE39A>Grid stable</color>").Append("\n\n");

            s.Append(UiKit.H("WARP CORE")).Append('\n');
            // There is no trailing newline here; the join below adds the gap before navigation.
            s.Append("Temperature ").Append(ShipLink.CoreTemp.ToString("0.0"));

            // Navigation — where the ship is, where it's headed.
            var nav = new StringBuilder();
            var pos = ShipLink.Position;
            nav.Append(UiKit.H("NAVIGATION")).Append('\n');
            nav.Append("Position ").Append(pos.x.ToString("0")).Append(", ")
               .Append(pos.y.ToString("0")).Append(", ").Append(pos.z.ToString("0")).Append('\n');
            nav.Append("Heading ").Append(ShipLink.Yaw.ToString("0")).Append("   Pitch ")
               .Append(ShipLink.Pitch.ToString("0")).Append('\n');
            nav.Append("Warp ").Append(ShipLink.Warp).Append("   Impulse ")
               .Append(ShipLink.Impulse.ToString("0.00")).Append("   Speed ")
               .Append(ShipLink.Speed.ToString("0.0")).Append('\n');
            string ap = ShipLink.AutopilotStatus;
            nav.Append("Autopilot ").Append(ShipLink.Autopilot ? "ON" : "off")
               .Append(string.IsNullOrEmpty(ap) ? "" : "  (" + UiKit.Esc(ap) + ")").Append('\n');
            int tgt = ShipLink.NavTarget;
            // The target line appears only when the target index resolves to a body.
            if (ShipLink.Body(tgt) != null)
                nav.Append("Target ").Append(UiKit.Esc(ShipLink.BodyName(tgt)))
                   .Append("   ").Append(ShipLink.DistanceTo(tgt).ToString("0"))
                   .Append(" units\n");
            else
                nav.Append("Target none\n");
            float nd;
            int near = ShipLink.NearestBody(out nd);
            // A negative index means there is no nearest body, and the line is omitted.
            if (near >= 0)
                nav.Append("Nearest ").Append(UiKit.Esc(ShipLink.BodyName(near)))
                   .Append("   ").Append(nd.ToString("0")).Append(" units\n");

            // Science.
            ShipLink.ScanCounts(out int scannedCount, out int totalCount);
            nav.Append('\n').Append(UiKit.H("SCIENCE")).Append('\n');
            nav.Append("Bodies scanned ").Append(scannedCount).Append(" of ").Append(totalCount);

            // Append sections contributed by other systems, in the order
            // they subscribed.
            var extra = new StringBuilder();
            for (int ei = 0; ei < ExtraSections.Count; ei++)
            {
                string block = null;
                // Exceptions from a contributor are swallowed so one failing section cannot stop
                // the refresh; null or empty blocks are skipped.
                try { block = ExtraSections[ei](); } catch (Exception) { }
                if (!string.IsNullOrEmpty(block)) extra.Append(block).Append("\n\n");
            }
            // Trimming removes the trailing blank lines left by the last block.
            string extraText = extra.ToString().TrimEnd();

            // Extra sections get a separating gap only when there are any.
            string desc = s + "\n\n" + nav + (extraText.Length > 0 ? "\n\n" + extraText : "");
            view.SetText(desc);
        }
    }
}
