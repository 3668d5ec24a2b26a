/*
 * Runs the science console: a top-down sensor map, a contact list and a scan readout, with buttons
 * that forward requests to the sensor system. SciencePanel builds its fixed layout once in
 * BuildPanel and adds contact markers on the first UpdatePanel after bodies exist. Each later
 * update places the markers relative to the ship and refreshes the text from ShipState and
 * SensorSystem. SensorSystem holds the running scan (target index, progress, duration) and a
 * counted message, and writes its results into ShipState fields: sciTarget, sensorRange, navTarget
 * and the scannedMask bit set. Each of its actions returns early when NetGate.Intercept returns
 * true, and its Update does nothing on a client. BodyReport carries the display strings and scan
 * length, filled in by a lookup on the body name.
 */
using System.Collections.Generic;
using Enterprise.Audio;
using Enterprise.Data;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Ship
{
    public class SciencePanel : ConsolePanel
    {
        /// <summary>
        /// Every ring, label, marker and the heading needle is positioned from this point in panel
        /// coordinates.
        /// </summary>
        static readonly Vector2 MapCenter = new Vector2(-440f, -10f);
        /// <summary>
        /// Pixel radius that stands for the current sensor range. At range 50,000 the scale is
        /// 290/50000 = 0.0058 px per unit, so a body 25,000 away is drawn 145 px from the centre.
        /// </summary>
        const float MapRadius = 290f;
        /// <summary>
        /// Only the first six entries of SpaceBodies.All get a marker and a list row.
        /// </summary>
        const int MaxContacts = 6;

        /// <summary>
        /// Filled once by BuildContacts and walked on every UpdatePanel.
        /// </summary>
        readonly List<Contact> contacts = new List<Contact>();
        /// <summary>
        /// Slot order matches the names array in BuildScanColumn and the BodyReport field order
        /// used in UpdatePanel.
        /// </summary>
        readonly Text[] values = new Text[7];
        /// <summary>
        /// Set at the start of BuildContacts so that markers and rows are created only once.
        /// </summary>
        bool contactsBuilt;
        Sprite thinRing;
        Sprite selRing;

        RectTransform needle;
        RectTransform scanFill;
        Text rangeText;
        Text shipText;
        Text selName;
        Text liveText;
        Text scanStatus;
        Text scanLabel;
        Text msgText;
        Text posText;

        protected override string StationName { get { return "Station_Science"; } }
        protected override string StationCode { get { return "05-S"; } }

        protected override void BuildPanel(RectTransform root)
        {
            // With no sensor system nothing is built, and UpdatePanel keeps returning early
            // because needle stays null.
            if (SensorSystem.Instance == null)
            {
                Fail("No SensorSystem found. Run Enterprise > Setup Helm System.");
                return;
            }

            // The sprites are made before the layout because BuildMap uses thinRing and
            // BuildContacts later uses selRing.
            thinRing = MakeDisc(512, 254f, 251f);
            selRing = MakeDisc(256, 126f, 112f);

            Frame(root, "SCIENCE", "SENSOR ARRAY   USS ENTERPRISE NCC-1701");
            BuildMap(root);
            BuildContactColumn(root);
            BuildScanColumn(root);

            // Footer lines, left empty here and written on every update.
            msgText = AddText(root, "", 30, Amber, TextAnchor.MiddleLeft, new Vector2(-260f, -358f), new Vector2(1000f, 50f));
            posText = AddText(root, "", 24, Amber, TextAnchor.MiddleRight, new Vector2(480f, -358f), new Vector2(560f, 50f));
        }

        void BuildMap(RectTransform root)
        {
            RectTransform backdrop = NewRect("MapBackdrop", root, MapCenter, new Vector2(580f, 580f));
            AddImage(backdrop, disc, new Color(0.015f, 0.055f, 0.085f, 0.95f), false);

            // Rings at full, two-thirds and one-third of the 580 px diameter; only the outer ring
            // (f > 0.99) is drawn at 0.9 alpha, the inner ones at 0.35.
            foreach (float f in new float[] { 1f, 0.667f, 0.333f })
            {
                RectTransform ring = NewRect("Ring", root, MapCenter, new Vector2(580f * f, 580f * f));
                AddImage(ring, thinRing, new Color(Blue.r, Blue.g, Blue.b, f > 0.99f ? 0.9f : 0.35f), false);
            }

            Bar(root, "CrossH", MapCenter, new Vector2(580f, 2f), new Color(Blue.r, Blue.g, Blue.b, 0.2f));
            Bar(root, "CrossV", MapCenter, new Vector2(2f, 580f), new Color(Blue.r, Blue.g, Blue.b, 0.2f));

            // The sweep is added only when decor is present.
            if (decor != null)
                SnwStyle.RadarSweep(decor, root, MapCenter, MapRadius - 4f, 60f);

            // The bearing labels put 000 at the top and 090 at the right, which matches the needle
            // rotation of -yaw and the Atan2(x, z) bearing in UpdatePanel.
            AddText(root, "000", 22, Amber, TextAnchor.MiddleCenter, MapCenter + new Vector2(0f, 268f), new Vector2(80f, 30f));
            AddText(root, "090", 22, Amber, TextAnchor.MiddleCenter, MapCenter + new Vector2(262f, 0f), new Vector2(80f, 30f));
            AddText(root, "180", 22, Amber, TextAnchor.MiddleCenter, MapCenter + new Vector2(0f, -268f), new Vector2(80f, 30f));
            AddText(root, "270", 22, Amber, TextAnchor.MiddleCenter, MapCenter + new Vector2(-262f, 0f), new Vector2(80f, 30f));

            needle = NewRect("ShipHeading", root, MapCenter, new Vector2(5f, 46f));
            // A bottom-centre pivot makes the needle turn about its base at the map centre and
            // point straight up at yaw 0.
            needle.pivot = new Vector2(0.5f, 0f);
            AddImage(needle, null, Orange, false);
            RectTransform hub = NewRect("ShipHub", root, MapCenter, new Vector2(16f, 16f));
            AddImage(hub, disc, Amber, false);
        }

        void BuildContactColumn(RectTransform root)
        {
            // Contact rows are added later by BuildContacts under this heading, at y = 235 - i *
            // 62.
            Heading(root, "CONTACTS", new Vector2(105f, 278f), 370f);

            rangeText = AddText(root, "", 28, Blue, TextAnchor.MiddleCenter, new Vector2(105f, -150f), new Vector2(380f, 40f));
            // The buttons only ask for a step; ChangeRange clamps the index to the length of
            // RangeSteps.
            AddButton(root, "RANGE -", new Vector2(15f, -205f), new Vector2(150f, 56f), 24, delegate
            {
                if (SensorSystem.Instance != null) SensorSystem.Instance.ChangeRange(-1);
            });
            AddButton(root, "RANGE +", new Vector2(195f, -205f), new Vector2(150f, 56f), 24, delegate
            {
                if (SensorSystem.Instance != null) SensorSystem.Instance.ChangeRange(1);
            });
            shipText = AddText(root, "", 26, Blue, TextAnchor.MiddleCenter, new Vector2(105f, -270f), new Vector2(380f, 40f));
        }

        void BuildScanColumn(RectTransform root)
        {
            Heading(root, "SCAN", new Vector2(555f, 278f), 420f);

            selName = AddText(root, "", 38, Orange, TextAnchor.MiddleLeft, new Vector2(555f, 238f), new Vector2(430f, 50f));
            liveText = AddText(root, "", 24, Blue, TextAnchor.MiddleLeft, new Vector2(555f, 198f), new Vector2(430f, 36f));

            // This order must stay in step with the values assignments in UpdatePanel, where index
            // 0 is the class and index 6 is the notes.
            string[] names = { "CLASS", "RADIUS", "GRAVITY", "ATMOSPHERE", "TEMPERATURE", "LIFE SIGNS", "NOTES" };
            for (int i = 0; i < names.Length; i++)
            {
                // Rows sit 40 px apart: 150, 110, 70 and so on down to -90 for the seventh.
                float y = 150f - i * 40f;
                AddText(root, names[i], 22, Amber, TextAnchor.MiddleLeft, new Vector2(420f, y), new Vector2(160f, 36f));
                values[i] = AddText(root, "", 22, Blue, TextAnchor.MiddleLeft, new Vector2(645f, y), new Vector2(280f, 36f));
            }

            // The second delegate is true only while a scan is running and its target is the
            // contact currently selected.
            Widget scan = AddButton(root, "SCAN", new Vector2(430f, -165f), new Vector2(180f, 64f), 30, delegate
            {
                if (SensorSystem.Instance != null) SensorSystem.Instance.StartScan();
            },
            delegate
            {
                SensorSystem sys = SensorSystem.Instance;
                ShipState s = S();
                return sys != null && s != null && sys.ScanTarget >= 0 && sys.ScanTarget == s.sciTarget;
            });
            // The button label is kept so UpdatePanel can switch it between SCAN, SCANNING and
            // SCANNED.
            scanLabel = scan.label;

            RectTransform bar = NewRect("ScanBar", root, new Vector2(640f, -165f), new Vector2(240f, 28f));
            AddImage(bar, null, Track, false);
            // The left edge sits at -118 inside the 240 px bar and the pivot is at x = 0, so a
            // wider rect grows to the right. UpdatePanel sets the width to 236 times the fill.
            scanFill = NewRect("ScanFill", bar, new Vector2(-118f, 0f), new Vector2(0f, 20f));
            scanFill.pivot = new Vector2(0f, 0.5f);
            AddImage(scanFill, null, Blue, false);

            AddButton(root, "SEND TO HELM", new Vector2(470f, -240f), new Vector2(280f, 64f), 26, delegate
            {
                if (SensorSystem.Instance != null) SensorSystem.Instance.SendToHelm();
            });

            scanStatus = AddText(root, "", 24, Amber, TextAnchor.MiddleLeft, new Vector2(555f, -292f), new Vector2(430f, 34f));
        }

        void BuildContacts()
        {
            contactsBuilt = true;
            // Rows and markers are parented to canvasRT, not to the root that was passed to
            // BuildPanel.
            RectTransform mapRoot = canvasRT;
            int count = Mathf.Min(SpaceBodies.All.Count, MaxContacts);
            for (int i = 0; i < count; i++)
            {
                // The index is copied so that each delegate captures its own value; the for-loop
                // variable i is shared across iterations.
                int index = i;
                SpaceBody body = SpaceBodies.All[i];
                Contact c = new Contact();
                c.body = body;
                c.index = i;

                // The first delegate selects this body; the second marks the row while this body
                // is the science target.
                c.row = AddRow(mapRoot, body.name, new Vector2(105f, 235f - i * 62f), new Vector2(380f, 54f), 26, delegate { Select(index); },
                    delegate
                    {
                        ShipState s = S();
                        return s != null && s.sciTarget == index;
                    });

                // The holder is at least 44 px square so that small dots still have a usable click
                // area. The dot, selection ring and name label are its children.
                c.holder = NewRect("Contact " + body.name, mapRoot, MapCenter, new Vector2(44f, 44f));
                RectTransform dot = NewRect("Dot", c.holder, Vector2.zero, new Vector2(18f, 18f));
                c.dot = AddImage(dot, disc, ContactColor(body), false);
                RectTransform sel = NewRect("Selected", c.holder, Vector2.zero, new Vector2(40f, 40f));
                c.selected = AddImage(sel, selRing, Orange, false);
                c.label = AddText(c.holder, body.name, 20, Amber, TextAnchor.MiddleCenter, new Vector2(0f, -26f), new Vector2(240f, 26f));

                // Registering the holder as a widget lets a click on a map marker select the body,
                // the same as its list row.
                widgets.Add(new Widget { rt = c.holder, onClick = delegate { Select(index); } });
                contacts.Add(c);
            }
        }

        static void Select(int index)
        {
            // SensorSystem.Select toggles the choice, so clicking the selected contact again
            // clears it.
            if (SensorSystem.Instance != null) SensorSystem.Instance.Select(index);
        }

        /// <summary>
        /// The first matching rule wins: star, then any body with a parent, then radius above 2500,
        /// then the default blue. A parentless body with radius 3000 comes out orange.
        /// </summary>
        static Color ContactColor(SpaceBody b)
        {
            if (b.isStar) return new Color(1f, 0.9f, 0.5f);
            if (b.parent != null) return new Color(0.75f, 0.8f, 0.85f);
            if (b.radius > 2500f) return new Color(1f, 0.62f, 0.3f);
            return new Color(0.4f, 0.8f, 1f);
        }

        protected override void UpdatePanel()
        {
            ShipState s = S();
            SensorSystem sys = SensorSystem.Instance;
            // needle is null when BuildPanel stopped early or has not run.
            if (s == null || sys == null || needle == null) return;

            // Bodies may not exist yet when the panel is built, so markers are created on the
            // first update that finds at least one.
            if (!contactsBuilt && SpaceBodies.All.Count > 0) BuildContacts();

            // The index is clamped so a bad sensorRange in the state cannot read outside
            // RangeSteps.
            int range = Mathf.Clamp(s.sensorRange, 0, SensorSystem.RangeSteps.Length - 1);
            float sensorRange = SensorSystem.RangeSteps[range];
            float scale = MapRadius / sensorRange;
            float now = SpaceBodies.Now;
            Vector3 pos = new Vector3(s.posX, s.posY, s.posZ);

            // Negated because a positive UI z rotation turns counter-clockwise. Yaw 90 therefore
            // swings the needle to the right, onto the 090 label.
            needle.localRotation = Quaternion.Euler(0f, 0f, -s.yaw);

            rangeText.text = "SENSOR RANGE  " + sensorRange.ToString("N0", Inv);
            shipText.text = "HDG " + Deg(s.yaw) + "   SPD " + s.speed.ToString("N0", Inv);
            posText.text = "POS " + s.posX.ToString("N0", Inv) + " / " + s.posY.ToString("N0", Inv) + " / " + s.posZ.ToString("N0", Inv);

            foreach (Contact c in contacts)
            {
                // The map is top-down: world x goes right and world z goes up, and the y offset is
                // dropped.
                Vector3 rel = c.body.PositionAt(now) - pos;
                Vector2 offset = new Vector2(rel.x, rel.z) * scale;
                // Contacts beyond 274 px are pinned to that radius along the same direction, then
                // dimmed to 0.45 alpha with a TextDim label.
                float cap = MapRadius - 16f;
                bool far = offset.magnitude > cap;
                if (far) offset = offset.normalized * cap;

                // Dot diameter is the body diameter in pixels, clamped to 14 to 70. At range
                // 20,000 (scale 0.0145), radius 1740 gives about 50 px.
                float size = Mathf.Clamp(c.body.radius * scale * 2f, 14f, 70f);
                c.holder.anchoredPosition = MapCenter + offset;
                c.holder.sizeDelta = new Vector2(Mathf.Max(44f, size), Mathf.Max(44f, size));
                c.dot.rectTransform.sizeDelta = new Vector2(size, size);
                Color col = ContactColor(c.body);
                col.a = far ? 0.45f : 1f;
                c.dot.color = col;

                // The selection ring is kept 18 px wider than the dot whatever the dot's size.
                c.selected.rectTransform.sizeDelta = new Vector2(size + 18f, size + 18f);
                c.selected.enabled = s.sciTarget == c.index;

                bool done = sys.IsScanned(c.index);
                c.label.text = done ? c.body.name + " *" : c.body.name;
                // The name sits 20 px below the dot's lower edge, so it moves down as the dot
                // grows.
                c.label.rectTransform.anchoredPosition = new Vector2(0f, -(size * 0.5f + 20f));
                c.label.color = far ? TextDim : Amber;

                // This is distance to the surface rather than the centre, floored at 0 when the
                // ship is inside the radius.
                float dist = Mathf.Max(0f, rel.magnitude - c.body.radius);
                c.row.info.text = dist.ToString("N0", Inv) + (done ? "  SCANNED" : "");
            }

            SpaceBody target = SpaceBodies.Get(s.sciTarget);
            bool scanning = sys.ScanTarget >= 0;
            bool scanned = false;
            bool scanningThis = false;

            // With no body for sciTarget, the fields show placeholders, and the scan flags stay
            // false so the button and bar fall back to SCAN and empty.
            if (target == null)
            {
                selName.text = "NO CONTACT SELECTED";
                liveText.text = "PICK ONE ON THE MAP OR THE LIST";
                for (int i = 0; i < values.Length; i++) values[i].text = "--";
                scanStatus.text = "";
            }
            else
            {
                Vector3 d = target.PositionAt(now) - pos;
                float dist = d.magnitude;
                // Atan2(x, z) gives 0 for +z and 90 for +x. Repeat folds negative angles into
                // 0–360, so -90 becomes 270.
                float bearing = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f);
                // Mark is the elevation above the x–z plane. The clamp keeps Asin inside its
                // domain against rounding, and distances at or under 0.01 give 0 to avoid dividing
                // by almost zero.
                float mark = dist > 0.01f ? Mathf.Asin(Mathf.Clamp(d.y / dist, -1f, 1f)) * Mathf.Rad2Deg : 0f;

                selName.text = target.name;
                liveText.text = "DIST " + Mathf.Max(0f, dist - target.radius).ToString("N0", Inv) +
                                "   BRG " + Deg(bearing) + "   MARK " + Signed(mark);

                scanned = sys.IsScanned(s.sciTarget);
                scanningThis = scanning && sys.ScanTarget == s.sciTarget;

                // Report details appear only once the body's bit is set in scannedMask.
                if (scanned)
                {
                    BodyReport r = SensorSystem.ReportFor(target);
                    values[0].text = r.classification;
                    values[1].text = r.radius;
                    values[2].text = r.gravity;
                    values[3].text = r.atmosphere;
                    values[4].text = r.temperature;
                    values[5].text = r.life;
                    values[6].text = r.notes;
                }
                else
                {
                    values[0].text = "UNKNOWN";
                    for (int i = 1; i < values.Length; i++) values[i].text = "-- NOT SCANNED --";
                }

                // Status priority: this scan running, done, at warp, out of range, ready. The
                // range test uses distance to the centre (d.magnitude), the same measure StartScan
                // and Update apply.
                if (scanningThis)
                    scanStatus.text = "SCANNING  " + Mathf.RoundToInt(sys.ScanProgress * 100f) + "%";
                else if (scanned)
                    scanStatus.text = "ANALYSIS COMPLETE";
                else if (s.warpFactor > 0)
                    scanStatus.text = "SENSORS DEGRADED AT WARP";
                else if (dist > sys.scanRange)
                    scanStatus.text = "OUT OF SCAN RANGE (" + sys.scanRange.ToString("N0", Inv) + ")";
                else
                    scanStatus.text = "READY TO SCAN";
            }

            scanLabel.text = scanningThis ? "SCANNING" : scanned ? "SCANNED" : "SCAN";
            float fill = scanningThis ? sys.ScanProgress : scanned ? 1f : 0f;
            // The fill width follows the 236 px inner width, so half progress draws 118 px.
            scanFill.sizeDelta = new Vector2(236f * Mathf.Clamp01(fill), 20f);

            // A message shows for 6 seconds from MessageTime. (int)(Time.time * 3) changes parity
            // every third of a second, so danger messages alternate between Red and Warn.
            if (!string.IsNullOrEmpty(sys.Message) && Time.time - sys.MessageTime < 6f)
            {
                msgText.text = sys.Message;
                bool flash = !sys.MessageDanger || (int)(Time.time * 3f) % 2 == 0;
                msgText.color = sys.MessageDanger ? (flash ? Red : Warn) : Blue;
            }
            else
            {
                msgText.text = "SENSORS NOMINAL";
                msgText.color = TextDim;
            }
        }

        /// <summary>
        /// UI handles for one body. index is its position in SpaceBodies.All, the same number used
        /// for sciTarget and the scannedMask bit.
        /// </summary>
        class Contact
        {
            public SpaceBody body;
            public int index;
            public RectTransform holder;
            public Image dot;
            public Image selected;
            public Text label;
            public Widget row;
        }
    }

    /// <summary>
    /// The defaults are what ReportFor returns for null or unlisted bodies. scanSeconds becomes the
    /// scan duration in StartScan.
    /// </summary>
    public class BodyReport
    {
        public string classification = "UNKNOWN BODY";
        public string radius = "--";
        public string gravity = "--";
        public string atmosphere = "--";
        public string temperature = "--";
        public string life = "--";
        public string notes = "--";
        public float scanSeconds = 6f;
    }

    public class SensorSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static SensorSystem Instance { get; private set; }
        /// <summary>
        /// Indexed by ShipState.sensorRange, which ChangeRange keeps between 0 and 3.
        /// </summary>
        public static readonly float[] RangeSteps = { 20000f, 50000f, 100000f, 200000f };

        /// <summary>
        /// Compared with the distance to the body centre, both before a scan and on each frame of
        /// one.
        /// </summary>
        public float scanRange = 40000f;

        /// <summary>
        /// -1 means no scan is running; Awake, Stop and scan completion all set it to -1.
        /// </summary>
        public int ScanTarget { get; set; }
        public float ScanProgress { get; set; }
        public string Message { get; set; }
        public bool MessageDanger { get; set; }
        public float MessageTime { get; private set; }
        public int MessageCount { get; set; }

        /// <summary>
        /// Taken from the body's report when a scan starts, and read in Update to set the progress
        /// rate.
        /// </summary>
        float scanDuration;
        /// <summary>
        /// Counts down to the next sensor sound; reset to 0.4 s after each one.
        /// </summary>
        float tickTimer;

        public ShipState State
        {
            get { ShipManager m = ShipManager.Instance; return m != null ? m.State : null; }
        }

        void Awake()
        {
            Instance = this;
            ScanTarget = -1;
            Message = "";
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            // The client never runs body scans; the host ticks them.
            if (Enterprise.Missions.NetGate.IsClient) return;

            ShipState s = State;
            if (s == null || ScanTarget < 0) return;

            SpaceBody body = SpaceBodies.Get(ScanTarget);
            // If the body is gone or the selection has moved away, the scan is cancelled quietly
            // rather than failed.
            if (body == null || s.sciTarget != ScanTarget)
            {
                Stop("SCAN CANCELLED", false);
                return;
            }

            if (s.warpFactor > 0)
            {
                Stop("SCAN FAILED: SENSORS DEGRADED AT WARP", true);
                return;
            }

            if (DistanceTo(s, body) > scanRange)
            {
                Stop("SCAN FAILED: CONTACT OUT OF RANGE", true);
                return;
            }

            float power = SensorPower();
            if (power <= 0.01f)
            {
                Stop("SCAN FAILED: SENSORS OFFLINE", true);
                return;
            }

            // Progress runs at power / duration per second, with power floored at 0.25 and
            // duration at 0.5. Duration 6 at full power takes 6 s, half power takes 12 s, and
            // power 0.1 is lifted to 0.25 and takes 24 s.
            ScanProgress += Time.deltaTime * Mathf.Max(0.25f, power) / Mathf.Max(0.5f, scanDuration);

            tickTimer -= Time.deltaTime;
            if (tickTimer <= 0f)
            {
                // StartScan sets tickTimer to 0, so the first sound plays on the first frame of a
                // scan.
                tickTimer = 0.4f;
                if (HelmAudio.Instance != null) HelmAudio.Instance.Hover();
            }

            if (ScanProgress >= 1f)
            {
                // Sets bit ScanTarget in scannedMask. IsScanned reads only bits 0 to 30.
                s.scannedMask |= (1 << ScanTarget);
                ScanTarget = -1;
                ScanProgress = 0f;
                Notice("SCAN COMPLETE: " + body.name, false);
            }
        }

        public void Select(int index)
        {
            if (Enterprise.Missions.NetGate.Intercept("Sensor.Select", index)) return;
            ShipState s = State;
            if (s == null) return;
            // Choosing the already selected index clears the selection to -1.
            s.sciTarget = s.sciTarget == index ? -1 : index;
        }

        public void ChangeRange(int delta)
        {
            if (Enterprise.Missions.NetGate.Intercept("Sensor.ChangeRange", delta)) return;
            ShipState s = State;
            if (s == null) return;
            s.sensorRange = Mathf.Clamp(s.sensorRange + delta, 0, RangeSteps.Length - 1);
        }

        public void StartScan()
        {
            // Checks run in order: selection, already scanned, scan in progress, warp, power,
            // range. Each failure posts its own notice and starts nothing.
            if (Enterprise.Missions.NetGate.Intercept("Sensor.StartScan")) return;
            ShipState s = State;
            if (s == null) return;

            SpaceBody body = SpaceBodies.Get(s.sciTarget);
            if (body == null)
            {
                Notice("SELECT A CONTACT FIRST", true);
                return;
            }
            if (IsScanned(s.sciTarget))
            {
                Notice("ALREADY SCANNED: " + body.name, false);
                return;
            }
            if (ScanTarget >= 0)
            {
                Notice("A SCAN IS ALREADY IN PROGRESS", true);
                return;
            }
            if (s.warpFactor > 0)
            {
                Notice("SENSORS DEGRADED AT WARP - DROP TO IMPULSE", true);
                return;
            }
            if (SensorPower() <= 0.01f)
            {
                Notice("SENSORS ARE OFFLINE", true);
                return;
            }
            if (DistanceTo(s, body) > scanRange)
            {
                Notice("CONTACT OUT OF SCAN RANGE", true);
                return;
            }

            // The target is copied from sciTarget; Update cancels the scan if the two later
            // differ.
            ScanTarget = s.sciTarget;
            ScanProgress = 0f;
            scanDuration = ReportFor(body).scanSeconds;
            tickTimer = 0f;
            Notice("SCANNING " + body.name, false);
        }

        public void SendToHelm()
        {
            if (Enterprise.Missions.NetGate.Intercept("Sensor.SendToHelm")) return;
            ShipState s = State;
            if (s == null) return;
            SpaceBody body = SpaceBodies.Get(s.sciTarget);
            if (body == null)
            {
                Notice("SELECT A CONTACT FIRST", true);
                return;
            }
            // Helm receives the same body index as the science selection.
            s.navTarget = s.sciTarget;
            Notice("SENT TO HELM: " + body.name, false);
        }

        public bool IsScanned(int index)
        {
            ShipState s = State;
            // The index < 31 bound keeps 1 << index a positive int bit.
            return s != null && index >= 0 && index < 31 && (s.scannedMask & (1 << index)) != 0;
        }

        public static float DistanceTo(ShipState s, SpaceBody body)
        {
            // Measured to the body centre at SpaceBodies.Now, not to its surface.
            return Vector3.Distance(body.PositionAt(SpaceBodies.Now), new Vector3(s.posX, s.posY, s.posZ));
        }

        static float SensorPower()
        {
            EngineeringSystem eng = EngineeringSystem.Instance;
            // With no EngineeringSystem the sensors count as full power, 1.
            return eng != null ? eng.Factor("sensors") : 1f;
        }

        void Stop(string message, bool danger)
        {
            ScanTarget = -1;
            ScanProgress = 0f;
            Notice(message, danger);
        }

        /// <summary>
        /// Skips the update when both text and count are unchanged, so re-receiving the same
        /// message does not restart the 6-second display window. The count is copied rather than
        /// incremented.
        /// </summary>
        public void ApplyRemoteMessage(string message, bool danger, int count)
        {
            if (count == MessageCount && message == Message) return;
            Message = message;
            MessageDanger = danger;
            MessageTime = Time.time;
            MessageCount = count;
        }

        void Notice(string message, bool danger)
        {
            Message = message;
            MessageDanger = danger;
            MessageTime = Time.time;
            // Each notice raises the count, so two identical messages in a row still differ by
            // their count.
            MessageCount++;
        }

        /// <summary>
        /// Matched by exact body name; names not in the switch keep the BodyReport defaults.
        /// </summary>
        public static BodyReport ReportFor(SpaceBody body)
        {
            BodyReport r = new BodyReport();
            if (body == null) return r;

            switch (body.name)
            {
                case "ALPHA I":
                    r.classification = "CLASS M PLANET";
                    r.radius = "6,420 KM";
                    r.gravity = "1.04 G";
                    r.atmosphere = "N2 78%  O2 20%";
                    r.temperature = "17°C";
                    r.life = "ABUNDANT";
                    r.notes = "OCEANS, MILD CLIMATE";
                    r.scanSeconds = 6f;
                    break;
                case "ALPHA I MOON":
                    r.classification = "CLASS D MOON";
                    r.radius = "1,740 KM";
                    r.gravity = "0.16 G";
                    r.atmosphere = "NONE";
                    r.temperature = "-53°C";
                    r.life = "NONE DETECTED";
                    r.notes = "TRACE DILITHIUM";
                    r.scanSeconds = 5f;
                    break;
                case "ALPHA II":
                    r.classification = "CLASS J GAS GIANT";
                    r.radius = "71,000 KM";
                    r.gravity = "2.4 G";
                    r.atmosphere = "H2 89%  HE 10%";
                    r.temperature = "-110°C";
                    r.life = "NONE DETECTED";
                    r.notes = "VIOLENT STORMS";
                    r.scanSeconds = 8f;
                    break;
                case "ALPHA (STAR)":
                    r.classification = "G-TYPE STAR";
                    r.radius = "696,000 KM";
                    r.gravity = "28 G";
                    r.atmosphere = "PLASMA";
                    r.temperature = "5,780 K";
                    r.life = "NONE";
                    r.notes = "STABLE, NO FLARES";
                    r.scanSeconds = 8f;
                    break;
            }

            return r;
        }
    }
}
