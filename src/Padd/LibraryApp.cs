/*
 * Builds a scrolling text page that lists each body the ship link knows, with its distance rounded
 * to whole units. For a scanned body it adds the report fields from SensorSystem; for an unscanned
 * one it adds a prompt to scan it instead. Tick rebuilds the whole text every frame from ShipLink,
 * after it has applied the scroll wheel.
 */
using System.Text;
using UnityEngine;
using Enterprise.Missions;
using Enterprise.Ship;

namespace Enterprise.Padd
{
    /// <summary>
    /// The ship's library: every body the computer knows, with distance, and the sensor report of
    /// each one that has been scanned. The start app of the Science PADD.
    /// </summary>
    public class LibraryApp : PaddApp
    {
        private ScrollText view;

        public override string Id { get { return "library"; } }
        public override string Title { get { return "Library"; } }
        public override string Code { get { return "13-M"; } }
        public override Color Tint { get { return UiKit.Blue; } }
        public override bool Tall { get { return true; } }

        protected override void Build()
        {
            view = new ScrollText(Root, "View", 0f, 0f, AreaW, AreaH, 21);
        }

        public override void Tick(PaddFrame f)
        {
            view.Wheel(f);
            // Nothing is read from ShipLink while it is not ready, so the page shows only the
            // offline line until it is.
            if (!ShipLink.Ready) { view.SetText(UiKit.Dm("The library computer is offline.")); return; }
            var sb = new StringBuilder(UiKit.H("LIBRARY COMPUTER")).Append("\n\n");
            for (int i = 0; i < ShipLink.BodyCount; i++)
            {
                sb.Append("<b>").Append(UiKit.Esc(ShipLink.Describe(i))).Append("</b>\n")
                  .Append(UiKit.Dm(Mathf.RoundToInt(ShipLink.DistanceTo(i)) + " units")).Append('\n');
                if (!ShipLink.IsScanned(i))
                {
                    sb.Append(UiKit.Dm("No sensor record. Scan it from the science station.")).Append("\n\n");
                    continue;
                }
                // Only scanned bodies reach this line, so the report always belongs to a body that
                // the science station has already scanned.
                BodyReport r = SensorSystem.ReportFor(ShipLink.Body(i));
                sb.Append(r.classification).Append('\n')
                  .Append("Radius ").Append(r.radius).Append("   Gravity ").Append(r.gravity).Append('\n')
                  .Append("Atmosphere ").Append(r.atmosphere).Append('\n')
                  .Append("Temperature ").Append(r.temperature).Append("   Life ").Append(r.life).Append('\n')
                  .Append(r.notes).Append("\n\n");
            }
            // With no bodies the loop adds nothing, so the page holds only the heading and this
            // note.
            if (ShipLink.BodyCount == 0) sb.Append(UiKit.Dm("No bodies on record."));
            view.SetText(sb.ToString());
        }
    }
}
