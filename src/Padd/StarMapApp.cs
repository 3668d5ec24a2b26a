/*
 * Shows a top-down X/Z chart of up to 32 bodies reported by ShipLink, with a distance-sorted list
 * and a detail pane holding course, scan and undock commands. Build creates a fixed pool of marks,
 * labels, rings and buttons that later code only moves, recolours and toggles. Each Tick re-sorts
 * the list at most twice a second, applies zoom and scrolling, places every mark relative to
 * CenterPoint at the current scale, fills the list or the detail pane, then acts on at most one
 * click. The selected field switches between the two views: -1 shows the list, a body index shows
 * its detail. The order list maps list rows to body indices, and listOffset scrolls through it.
 */
using System.Collections.Generic;
using System.Text;
using Enterprise.Missions;
using Enterprise.Ship;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Padd
{
    /// <summary>
    /// Long-range chart: set course, scan, engage. Drawn top-down onto X/Z, centred on the ship,
    /// the navigation target or the midpoint of the sensed bodies. The scale runs from 0.005 to
    /// 0.8 px/unit.
    ///
    /// The body marks are created once in Build and only switched on and off while drawing.
    ///
    /// Below the chart sits a list of bodies, nearest first, seven rows at a time. Selecting a
    /// body swaps the list for its detail and the command buttons.
    /// </summary>
    public class StarMapApp : PaddApp
    {
        public override string Id { get { return "starmap"; } }
        public override string Title { get { return "Star Map"; } }
        public override string Code { get { return "12-L"; } }
        public override Color Tint { get { return new Color(0.62f, 0.6f, 0.95f, 1f); } }
        public override bool Tall { get { return true; } }

        /// <summary>
        /// Chart size in UI pixels; the centre point is drawn at its middle.
        /// </summary>
        private const float MapW = 476f;
        private const float MapH = 400f;
        /// <summary>Rows the list shows at a time.</summary>
        private const int Rows = 7;

        private RectTransform map;
        /// <summary>
        /// Pool size matches the 32-body cap applied to ShipLink.BodyCount in Tick and CenterPoint.
        /// </summary>
        private Image[] dots = new Image[32];
        private Image[] rings = new Image[32];
        private RectTransform shipDot;
        private RectTransform shipLine;
        private Image targetRing;
        private Image selectRing;
        private Text[] labels = new Text[32];

        private UiBtn zoomIn, zoomOut, centerBtn;

        // List view.
        private UiBtn[] rows = new UiBtn[Rows];
        private Text listLabel;
        private Text details;
        private UiBtn courseBtn, engageBtn, scanBtn, dockBtn, listBtn;

        /// <summary>
        /// ShipLink body index of the chosen body, or -1 for list view.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// UI pixels per world unit, kept between 0.005 and 0.8.
        /// </summary>
        private float scale = 0.05f;
        /// <summary>0 centered on ship, 1 centered on target, 2 sector midpoint.</summary>
        private int centerMode = 0;
        /// <summary>
        /// Index into order of the first visible list row.
        /// </summary>
        private int listOffset = 0;
        /// <summary>
        /// Unscaled time at which the list is next re-sorted.
        /// </summary>
        private float nextSort;
        /// <summary>
        /// Body indices sorted nearest first; rebuilt only on each re-sort.
        /// </summary>
        private readonly List<int> order = new List<int>();

        private static Sprite circle;
        /// <summary>
        /// Builds a 48 px white disc once and caches it in a static field shared by every instance.
        /// Alpha fades over 1.5 px at the rim: a pixel centre 23 px from the middle (radius 24)
        /// gets (24 - 23) * 255 / 1.5 = 170.
        /// </summary>
        private static Sprite Circle()
        {
            if (circle != null) return circle;
            const int s = 48;
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[s * s];
            float r = s / 2f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r));
                    byte a = (byte)Mathf.Clamp(Mathf.RoundToInt((r - d) * 255f / 1.5f), 0, 255);
                    px[y * s + x] = new Color32(255, 255, 255, a);
                }
            }
            t.SetPixels32(px);
            t.Apply();
            circle = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            return circle;
        }

        private Image MakeDot(Transform parent, string name, Color c)
        {
            // Centre pivot makes anchoredPosition the middle of the dot, so marks and rings centre
            // on the same point.
            RectTransform r = UiKit.Rect(parent, name, 0f, 0f, 10f, 10f);
            r.pivot = new Vector2(0.5f, 0.5f);
            Image im = r.gameObject.AddComponent<Image>();
            im.sprite = Circle();
            im.color = c;
            im.raycastTarget = false;
            return im;
        }

        protected override void Build()
        {
            map = UiKit.Rect(Root, "Map", 0, 0, MapW, MapH);
            UiKit.Img(map, new Color(0.03f, 0.04f, 0.08f, 1f));
            map.gameObject.AddComponent<RectMask2D>();

            // Seven faint lines each way split the chart into eighths.
            for (int p = 1; p < 8; p++)
            {
                UiKit.Img(UiKit.Rect(map, "GV" + p, p * MapW / 8f, 0, 1, MapH), new Color(1, 1, 1, 0.05f));
                UiKit.Img(UiKit.Rect(map, "GH" + p, 0, p * MapH / 8f, MapW, 1), new Color(1, 1, 1, 0.05f));
            }

            // Rings are created before the body marks, so as earlier siblings they render
            // underneath them.
            targetRing = MakeDot(map, "TargetRing", new Color(0.95f, 0.62f, 0.25f, 0.5f));
            selectRing = MakeDot(map, "SelectRing", new Color(1f, 1f, 1f, 0.35f));

            // One mark and label per body, built once and toggled while drawing. 32 is the most
            // the map shows.
            for (int i = 0; i < dots.Length; i++)
            {
                dots[i] = MakeDot(map, "Body" + i, Color.white);
                labels[i] = UiKit.Txt(map, "Label" + i, 0, 0, 220, 24, 14, UiKit.Light, TextAnchor.MiddleLeft);
                labels[i].horizontalOverflow = HorizontalWrapMode.Overflow;
                dots[i].gameObject.SetActive(false);
                labels[i].gameObject.SetActive(false);
            }

            // Ship marker: a dot plus a short line rotated to ship yaw.
            shipLine = UiKit.Rect(map, "ShipLine", 0f, 0f, 3f, 36f);
            // Pivot at the base so the line rotates around the ship position; made before the ship
            // dot, which then draws over its base.
            shipLine.pivot = new Vector2(0.5f, 0f);
            UiKit.Img(shipLine, new Color(0.5f, 0.9f, 0.6f, 1f));
            shipDot = MakeDot(map, "Ship", new Color(0.5f, 0.9f, 0.6f, 1f)).rectTransform;
            shipDot.sizeDelta = new Vector2(12f, 12f);

            // Controls start at y 406, just below the 400 px chart.
            zoomOut = UiKit.Btn(Root, "ZoomOut", 0, 406, 56, 42, "-", 26);
            zoomIn = UiKit.Btn(Root, "ZoomIn", 62, 406, 56, 42, "+", 26);
            centerBtn = UiKit.Btn(Root, "Center", 124, 406, MapW - 124f, 42, "CENTER: SHIP", 19);
            zoomOut.label.alignment = TextAnchor.MiddleCenter;
            zoomIn.label.alignment = TextAnchor.MiddleCenter;

            listLabel = UiKit.Txt(Root, "ListLabel", 0, 456, MapW, 26, 16, UiKit.Dim, TextAnchor.MiddleLeft);
            listLabel.text = "BODIES, NEAREST FIRST  (wheel or side buttons scroll)";
            // List rows are 33 px tall on a 35 px pitch, starting at y 486.
            for (int i = 0; i < Rows; i++)
                rows[i] = UiKit.Btn(Root, "Row" + i, 0, 486 + i * 35, MapW, 33, "", 16);

            // Detail panel shares the list's space; only one of the two is shown at a time.
            details = UiKit.Txt(Root, "Details", 0, 456, MapW, 128, 17, UiKit.Light, TextAnchor.UpperLeft);
            courseBtn = UiKit.Btn(Root, "Course", 0, 588, MapW / 2f - 4f, 44, "SET COURSE", 18);
            engageBtn = UiKit.Btn(Root, "Engage", MapW / 2f + 4f, 588, MapW / 2f - 4f, 44, "COURSE + ENGAGE", 16);
            scanBtn = UiKit.Btn(Root, "Scan", 0, 638, MapW / 2f - 4f, 44, "SCAN", 18);
            dockBtn = UiKit.Btn(Root, "Dock", MapW / 2f + 4f, 638, MapW / 2f - 4f, 44, "UNDOCK", 18);
            listBtn = UiKit.Btn(Root, "ListBtn", 0, 688, MapW, 44, "<  BACK TO LIST", 18);
            courseBtn.label.alignment = TextAnchor.MiddleCenter;
            engageBtn.label.alignment = TextAnchor.MiddleCenter;
            scanBtn.label.alignment = TextAnchor.MiddleCenter;
            dockBtn.label.alignment = TextAnchor.MiddleCenter;
            listBtn.label.alignment = TextAnchor.MiddleCenter;
        }

        public override void OnOpen()
        {
            // Zero is already past, so the list is re-sorted on the first tick after opening.
            nextSort = 0f;
        }

        /// <summary>
        /// Esc from the detail pane returns to the list instead of closing the window.
        /// </summary>
        public override bool OnBack()
        {
            // Returning true tells the caller the key was handled here; with nothing selected it
            // falls through to the default behaviour.
            if (selected < 0) return false;
            selected = -1;
            return true;
        }
        public override bool OnEscape() { return OnBack(); }

        private static string Time2(float seconds)
        {
            // Rounds to whole seconds and clamps negatives to 0; 125.4 becomes "2:05".
            int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        private Vector3 CenterPoint()
        {
            // Without a valid target, target mode falls back to the ship position, as does sector
            // mode with no bodies.
            if (centerMode == 1 && ShipLink.Body(ShipLink.NavTarget) != null)
                return ShipLink.BodyPos(ShipLink.NavTarget);
            if (centerMode == 2)
            {
                // geometric midpoint of the detected bodies
                Vector3 sum = Vector3.zero;
                int n = 0;
                for (int i = 0; i < ShipLink.BodyCount && i < 32; i++) { sum += ShipLink.BodyPos(i); n++; }
                if (n > 0) return sum / n;
            }
            return ShipLink.Position;
        }

        public override void Tick(PaddFrame f)
        {
            // With ship systems offline nothing else is updated, so the chart keeps its last drawn
            // state.
            if (!ShipLink.Ready)
            {
                details.text = UiKit.Dm("Ship systems offline.");
                return;
            }

            int count = Mathf.Min(ShipLink.BodyCount, 32);

            // re-sort the list nearest first twice a second
            if (Time.unscaledTime >= nextSort)
            {
                nextSort = Time.unscaledTime + 0.5f;
                order.Clear();
                for (int i = 0; i < count; i++) order.Add(i);
                // Nearest-first comparison; DistanceTo is re-evaluated for every compare.
                order.Sort((int a, int b) => ShipLink.DistanceTo(a).CompareTo(ShipLink.DistanceTo(b)));
            }
            // Drops the selection if the body count has shrunk below it.
            if (selected >= count) selected = -1;

            bool overMap = UiKit.HotRect(map, f.mouse);
            // Each wheel notch over the chart multiplies the scale by 1.25.
            if (f.wheel != 0f && overMap)
                scale = Mathf.Clamp(scale * Mathf.Pow(1.25f, f.wheel), 0.005f, 0.8f);

            // Wheel input off the chart is added to the side-button input and scrolls the list
            // instead; it only scrolls in list view.
            float scroll = f.pad + (overMap ? 0f : f.wheel);
            if (scroll != 0f && selected < 0)
                listOffset = Mathf.Clamp(listOffset - Mathf.RoundToInt(scroll * 2f), 0, Mathf.Max(0, order.Count - Rows));
            // Clamped again every frame because order can shrink after a re-sort.
            listOffset = Mathf.Clamp(listOffset, 0, Mathf.Max(0, order.Count - Rows));

            Vector3 center = CenterPoint();
            int target = ShipLink.NavTarget;
            for (int i = 0; i < dots.Length; i++)
            {
                bool on = i < count;
                dots[i].gameObject.SetActive(on);
                labels[i].gameObject.SetActive(on);
                if (!on) continue;

                SpaceBody b = ShipLink.Body(i);
                Vector3 p = ShipLink.BodyPos(i);
                // The centre point lands at (238, -200); a body 1000 units east at scale 0.05 sits
                // at x 288.
                float x = MapW / 2f + (p.x - center.x) * scale;
                float y = (p.z - center.z) * scale - MapH / 2f;
                // Mark diameter is the body's diameter times scale, at least 14 px for stars and 8
                // px otherwise, at most 80 px. A radius of 50 at scale 0.05 gives 5, raised to 8.
                float size = Mathf.Clamp(b.radius * 2f * scale, b.isStar ? 14f : 8f, 80f);
                dots[i].rectTransform.anchoredPosition = new Vector2(x, y);
                dots[i].rectTransform.sizeDelta = new Vector2(size, size);
                // Colour precedence: star, then starbase, then any body with a parent, then the
                // rest.
                dots[i].color = b.isStar ? new Color(1f, 0.8f, 0.4f)
                              : ShipLink.IsStarbase(i) ? new Color(0.5f, 0.95f, 0.7f)
                              : b.parent != null ? new Color(0.65f, 0.65f, 0.7f)
                              : new Color(0.35f, 0.6f, 1f);
                labels[i].rectTransform.anchoredPosition = new Vector2(x + size / 2f + 4f, y + 12f);
                // A trailing question mark flags bodies not yet scanned.
                labels[i].text = UiKit.Esc(b.name) + (ShipLink.IsScanned(i) ? "" : " ?");
                labels[i].color = i == selected ? Color.white : UiKit.Dim;
            }

            // Rings are 14 px (target) and 22 px (selection) wider than the body's mark, so both
            // can show at once.
            PlaceRing(targetRing, target, center, 14f);
            PlaceRing(selectRing, selected, center, 22f);

            Vector3 ship = ShipLink.Position;
            shipDot.anchoredPosition = new Vector2(MapW / 2f + (ship.x - center.x) * scale, (ship.z - center.z) * scale - MapH / 2f);
            shipLine.anchoredPosition = shipDot.anchoredPosition;
            // Positive UI z rotation turns counter-clockwise, so negating yaw turns the line
            // clockwise as yaw grows.
            shipLine.localRotation = Quaternion.Euler(0f, 0f, -ShipLink.Yaw);

            listLabel.gameObject.SetActive(selected < 0);
            for (int r = 0; r < Rows; r++)
            {
                int idx = listOffset + r;
                // All rows are hidden while a body is selected, which frees their space for the
                // detail pane.
                bool show = selected < 0 && idx < order.Count;
                rows[r].rt.gameObject.SetActive(show);
                if (!show) continue;

                int bodyIdx = order[idx];
                rows[r].label.text = UiKit.Esc(ShipLink.BodyName(bodyIdx)) + "   <color=#8FA0C0>" +
                                     Mathf.RoundToInt(ShipLink.DistanceTo(bodyIdx)) +
                                     (ShipLink.IsScanned(bodyIdx) ? "" : "  unscanned") + "</color>" +
                                     (bodyIdx == target ? "  <color=#F0A64A>TARGET</color>" : "");
                UiKit.Paint(rows[r], f.mouse, bodyIdx == selected);
            }

            UpdateDetails();
            centerBtn.label.text = "CENTER: " + (centerMode == 0 ? "SHIP" : centerMode == 1 ? "TARGET" : "SECTOR");

            bool hasSel = selected >= 0;
            details.gameObject.SetActive(hasSel);
            courseBtn.rt.gameObject.SetActive(hasSel);
            engageBtn.rt.gameObject.SetActive(hasSel);
            listBtn.rt.gameObject.SetActive(hasSel);
            // Scan is offered only for bodies not yet scanned.
            scanBtn.rt.gameObject.SetActive(hasSel && !ShipLink.IsScanned(selected));
            StarbaseDock dock = StarbaseDock.Instance;
            // Undock appears only with a body selected and while a StarbaseDock instance reports
            // docked.
            dockBtn.rt.gameObject.SetActive(hasSel && dock != null && dock.Docked);
            dockBtn.label.text = "UNDOCK";

            foreach (UiBtn b in new UiBtn[] { zoomIn, zoomOut, centerBtn, courseBtn, engageBtn, scanBtn, dockBtn, listBtn })
                UiKit.Paint(b, f.mouse, false);

            // Only one click action is taken per frame, in this order: zoom, centre mode, back to
            // list, list rows, chart pick, then the commands.
            if (!f.click) return;

            if (UiKit.Hot(zoomIn, f.mouse)) { scale = Mathf.Clamp(scale * 1.5f, 0.005f, 0.8f); return; }
            if (UiKit.Hot(zoomOut, f.mouse)) { scale = Mathf.Clamp(scale / 1.5f, 0.005f, 0.8f); return; }
            if (UiKit.Hot(centerBtn, f.mouse)) { centerMode = (centerMode + 1) % 3; return; }
            if (hasSel && UiKit.Hot(listBtn, f.mouse)) { selected = -1; return; }

            for (int r = 0; r < Rows; r++)
            {
                int idx = listOffset + r;
                if (idx < order.Count && UiKit.Hot(rows[r], f.mouse))
                {
                    selected = order[idx];
                    return;
                }
            }

            // Picks the mark nearest the click within 22 px, using positions set earlier in this
            // frame. A click on empty chart keeps the current selection and still ends handling. A
            // null camera suits a Screen Space Overlay canvas.
            if (UiKit.HotRect(map, f.mouse))
            {
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(map, f.mouse, null, out local);
                int hit = -1;
                float hitDist = 22f;
                for (int i = 0; i < count; i++)
                {
                    float d = Vector2.Distance(local, dots[i].rectTransform.anchoredPosition);
                    if (d < hitDist)
                    {
                        hitDist = d;
                        hit = i;
                    }
                }
                if (hit >= 0) selected = hit;
                return;
            }

            // Both buttons set course to the selected body; the second passes true, matching its
            // ENGAGE label.
            if (hasSel && UiKit.Hot(courseBtn, f.mouse)) { ShipLink.SetCourse(selected, false); return; }
            if (hasSel && UiKit.Hot(engageBtn, f.mouse)) { ShipLink.SetCourse(selected, true); return; }
            if (hasSel && UiKit.Hot(scanBtn, f.mouse)) { ShipLink.StartScan(selected); return; }
            if (dock != null && dock.Docked && UiKit.Hot(dockBtn, f.mouse)) { dock.Undock(); return; }
        }

        private void PlaceRing(Image ring, int body, Vector3 center, float size)
        {
            // Hides the ring when the index has no body, which covers -1 for no selection or no
            // target.
            bool on = ShipLink.Body(body) != null;
            ring.gameObject.SetActive(on);
            if (!on) return;

            Vector3 p = ShipLink.BodyPos(body);
            // Uses the same 8 to 80 px clamp as non-star marks, plus the padding passed in.
            float d = Mathf.Clamp(ShipLink.Body(body).radius * 2f * scale, 8f, 80f) + size;
            ring.rectTransform.anchoredPosition = new Vector2(MapW / 2f + (p.x - center.x) * scale, (p.z - center.z) * scale - MapH / 2f);
            ring.rectTransform.sizeDelta = new Vector2(d, d);
        }

        /// <summary>
        /// Runs every tick; the no-selection text is still written even though the pane is hidden
        /// in list view.
        /// </summary>
        private void UpdateDetails()
        {
            StringBuilder sb = new StringBuilder();
            if (selected < 0)
            {
                sb.Append(UiKit.Dm("Click a body on the map or in the list."));
            }
            else
            {
                float dist = ShipLink.DistanceTo(selected);
                sb.Append("<b>").Append(UiKit.Esc(ShipLink.BodyName(selected))).Append("</b>   ")
                  .Append(Mathf.RoundToInt(dist)).Append(" units\n");
                sb.Append(UiKit.Dm("Standoff " + Mathf.RoundToInt(ShipLink.Standoff(selected)) + " units. " +
                                   (ShipLink.IsScanned(selected) ? "Scanned." : "Not scanned."))).Append('\n');
                // Remaining distance stops at the standoff and never goes negative. For example,
                // 4800 units at a speed of 40 gives 120 seconds, shown as "2:00".
                float travel = Mathf.Max(0f, dist - ShipLink.Standoff(selected));
                sb.Append("Travel time (normal power):\n");
                sb.Append("Full impulse ").Append(Time2(travel / ShipLink.ImpulseSpeed));
                sb.Append("   Warp 3 ").Append(Time2(travel / ShipLink.WarpSpeed(3)));
                sb.Append("\nWarp 6 ").Append(Time2(travel / ShipLink.WarpSpeed(6)));
                sb.Append("   Warp 9 ").Append(Time2(travel / ShipLink.WarpSpeed(9)));
            }
            details.text = sb.ToString();
        }
    }
}
