/*
 * Builds a tilted world-space console beside a named station at runtime and runs its gaze-driven
 * controls. Start runs Setup, which finds the station by name, collects its SitPoint children,
 * generates sprites, builds the wedge, slab and bezels with a canvas on top, and then passes that
 * canvas to the subclass's BuildPanel. Each frame, Update waits for ShipManager and a main camera,
 * then UpdateAim resolves the camera's forward ray into canvas units, hit-tests the widgets list
 * and handles clicks, auto-repeat and drags. A press only starts if StationGate accepts it.
 * UpdatePanel is throttled by ReadoutDue. Any setup failure sets the failed flag, which stops
 * Update, and OnGUI then shows the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Enterprise.Access;
using Enterprise.Audio;
using Enterprise.Data;
using Enterprise.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Enterprise.Ship
{
    /// Owns everything a seated console shares: the tilted display, the canvas, click
    /// handling, drag sliders and the readout refresh. Subclasses supply only content.
    /// Widgets are hit by where the gaze ray meets the screen.
    public abstract class ConsolePanel : MonoBehaviour
    {
        /// World size of one design unit of the panel.
        public float scale = 0.00075f;
        public float reach = 2.8f;
        /// <summary>
        /// Distance from the station origin, in its local XZ plane, to the display, measured along
        /// the seats' outward bearing.
        /// </summary>
        public float mountRadius = 6.78f;
        /// <summary>
        /// Local height of the display base above the station origin.
        /// </summary>
        public float mountHeight = 0.81f;
        /// Forward lean of the screen face away from the seat (degrees).
        public float tiltDegrees = 32f;

        /// <summary>
        /// Palette aliases for subclasses; every value comes from SnwStyle.
        /// </summary>
        protected static readonly Color Orange = SnwStyle.Accent;
        protected static readonly Color Amber = SnwStyle.Text;
        protected static readonly Color Blue = SnwStyle.Data;
        protected static readonly Color Red = SnwStyle.Alarm;
        protected static readonly Color Warn = SnwStyle.Warn;
        protected static readonly Color Hot = SnwStyle.Hot;
        protected static readonly Color Track = SnwStyle.Track;
        protected static readonly Color TextDim = SnwStyle.TextDim;

        protected static readonly Color Dim = SnwStyle.ButtonIdle;
        protected static readonly Color HoverFill = SnwStyle.ButtonHover;
        protected static readonly Color Dark = SnwStyle.Glass;
        protected static readonly Color DarkText = SnwStyle.DarkText;
        protected static readonly Color LineColor = SnwStyle.LineColor;
        /// <summary>
        /// Invariant culture keeps readouts such as Deg and Signed formatted the same on any system
        /// locale.
        /// </summary>
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Assigned by Frame; Update ticks it only when it is non-null.
        /// </summary>
        protected SnwDecor decor;

        protected Canvas canvas;
        protected RectTransform canvasRT;
        protected Camera cam;
        protected Font font;
        protected Sprite pill;
        protected Sprite ring;
        protected Sprite disc;
        /// <summary>
        /// UpdateAim scans this list from the end, so where bounds overlap the widget added last
        /// wins.
        /// </summary>
        protected readonly List<Widget> widgets = new List<Widget>();

        /// <summary>
        /// Stays set from the press until the button is released, even if the crosshair leaves the
        /// widget, so a drag keeps its target.
        /// </summary>
        Widget pressed;
        Widget lastHover;
        /// <summary>
        /// heldTime counts scaled seconds since the press; nextRepeat is the heldTime at which the
        /// next auto-repeat fires.
        /// </summary>
        float heldTime;
        float nextRepeat;
        /// <summary>
        /// Set only by Fail; once true, Update does nothing for the rest of this component's life.
        /// </summary>
        bool failed;
        string problem = "";
        /// <summary>
        /// Countdown in unscaled seconds; UpdatePanel runs only when ReadoutDue finds it at or
        /// below zero.
        /// </summary>
        float readoutTimer;

        DeniedBanner deniedBanner;

        /// <summary>
        /// Used to find the station object, to prefix created object names, and as the identity
        /// passed to StationGate.
        /// </summary>
        protected abstract string StationName { get; }
        protected abstract void BuildPanel(RectTransform root);
        protected abstract void UpdatePanel();

        void Start()
        {
            // A thrown exception becomes a Fail, so Update stops instead of running on a
            // half-built console.
            try { Setup(); }
            catch (Exception e)
            {
                Fail("Setup error: " + e.Message);
                Debug.LogException(e);
            }
        }

        void Setup()
        {
            // Every AddText label uses this built-in font.
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            // GameObject.Find returns only active objects, and null when no match exists.
            GameObject station = GameObject.Find(StationName);
            if (station == null)
            {
                Fail("Could not find " + StationName + ". Run Enterprise > Rebuild Entire Bridge.");
                return;
            }

            List<Transform> seats = new List<Transform>();
            // Searches inactive children too; only an exact "SitPoint" name counts as a seat.
            foreach (Transform tr in station.GetComponentsInChildren<Transform>(true))
                if (tr.name == "SitPoint") seats.Add(tr);
            if (seats.Count == 0)
            {
                Fail(StationName + " has no seats. Run Enterprise > Rebuild Entire Bridge.");
                return;
            }

            // The pill's radius is also its nine-slice border, so stretched panels keep their
            // corners; the ring is a 7-pixel band (119 to 126) and the disc is filled.
            pill = MakeRounded(64, 8);
            ring = MakeDisc(256, 126f, 119f);
            disc = MakeDisc(256, 126f, 0f);

            // Base: wedge, top slab and thin framing bezel, with the canvas on the slab.
            BuildConsole(station.transform, seats);
            // BuildConsole must run first because it creates canvasRT. The banner is created after
            // the panel content, so it is a later sibling and draws over it.
            BuildPanel(canvasRT);
            deniedBanner = new DeniedBanner(canvasRT, font, StationName,
                new Vector2(0f, 20f), 1500f);

            Debug.Log("[" + GetType().Name +
                "] Ready. Aim the crosshair at the console and click. Hold the right mouse button while sitting to lean in.");
        }

        void BuildConsole(Transform station, List<Transform> seats)
        {
            Material metal = RuntimeMat(new Color(0.30f, 0.32f, 0.36f), false, 0.6f, 0.2f);
            Material glass = RuntimeMat(new Color(0.03f, 0.03f, 0.04f), false, 0.8f, 0.2f);
            Material accent = RuntimeMat(SnwStyle.EdgeGlow, true, 0.5f, 0f);

            // Worked numbers at the defaults: w = 1.2, h = 0.6, ew = 1.26, ed = 0.66; with 32
            // degrees, lean is about 0.56 and rise about 0.35, so the slanted top is exactly ed
            // long.
            float w = 1600f * scale;         // 1600 x 800 design units, scaled to world
            float h = 800f * scale;
            float ew = w + 0.06f;            // wedge slightly wider than the screen
            float ed = h + 0.06f;
            float ang = tiltDegrees * Mathf.Deg2Rad;
            float lean = ed * Mathf.Cos(ang);
            float rise = ed * Mathf.Sin(ang);

            // Outward bearing: straight out from the ring centre through the seats.
            Vector3 centroid = Vector3.zero;
            // Seat height is ignored by the bearing. For example, a centroid at local (1, y, 1)
            // gives atan2(1, 1), which is 45 degrees from +Z toward +X.
            foreach (Transform sp in seats) centroid += station.InverseTransformPoint(sp.position);
            centroid /= seats.Count;
            float bearing = Mathf.Atan2(centroid.x, centroid.z);

            GameObject display = new GameObject(StationName + " Display");
            display.transform.SetParent(station, false);
            display.transform.localPosition = new Vector3(
                Mathf.Sin(bearing) * mountRadius, mountHeight, Mathf.Cos(bearing) * mountRadius);
            // The yaw points the display's +Z along the bearing, away from the station centre.
            display.transform.localRotation = Quaternion.Euler(0f, bearing * Mathf.Rad2Deg, 0f);

            GameObject wedge = new GameObject("Wedge");
            wedge.transform.SetParent(display.transform, false);
            // The wedge's front bottom edge sits at the display origin and its top rises over lean
            // metres to rise metres at the back.
            wedge.AddComponent<MeshFilter>().sharedMesh = MakeWedge(ew, lean, rise);
            wedge.AddComponent<MeshRenderer>().sharedMaterial = metal;

            Transform tilt = new GameObject("Tilt").transform;
            tilt.SetParent(display.transform, false);
            // The pivot is the midpoint of the wedge's slope. Pitching by -tiltDegrees turns local
            // +Z into (0, sin, cos), which lies along that slope, so the slab of depth ed covers
            // it.
            tilt.localPosition = new Vector3(0f, rise * 0.5f, lean * 0.5f);
            tilt.localRotation = Quaternion.Euler(-tiltDegrees, 0f, 0f);

            // The slab is 0.03 thick and centred on the pivot, so its top face is at 0.015. The
            // bezels stand 0.012 higher to frame it.
            Block("Slab", tilt, Vector3.zero, new Vector3(ew, 0.03f, ed), glass);
            Block("BezelLeft", tilt, new Vector3(-ew * 0.5f, 0.012f, 0f), new Vector3(0.04f, 0.05f, ed + 0.04f), metal);
            Block("BezelRight", tilt, new Vector3(ew * 0.5f, 0.012f, 0f), new Vector3(0.04f, 0.05f, ed + 0.04f), metal);
            Block("BezelFar", tilt, new Vector3(0f, 0.012f, ed * 0.5f), new Vector3(ew + 0.04f, 0.05f, 0.04f), metal);
            Block("BezelNear", tilt, new Vector3(0f, 0.012f, -ed * 0.5f), new Vector3(ew + 0.04f, 0.05f, 0.05f), metal);
            Block("GlowNear", tilt, new Vector3(0f, 0.040f, -ed * 0.5f + 0.012f), new Vector3(ew - 0.02f, 0.006f, 0.008f), accent);
            Block("GlowFar", tilt, new Vector3(0f, 0.040f, ed * 0.5f - 0.012f), new Vector3(ew - 0.02f, 0.006f, 0.008f), accent);

            // Canvas face-down onto the slab, flipped so a seated viewer reads it naturally.
            GameObject surfaceObj = new GameObject(StationName + " Canvas", typeof(RectTransform));
            surfaceObj.transform.SetParent(tilt, false);
            // 0.0165 is just above the slab's top face at 0.015, so the canvas does not z-fight
            // with the glass.
            surfaceObj.transform.localPosition = new Vector3(0f, 0.5f * 0.033f, 0f);
            // The canvas forward becomes the tilt's -Y and its up becomes the tilt's +Z. The
            // readable side therefore faces out of the slab, with the top of the text toward the
            // far edge.
            surfaceObj.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            canvas = surfaceObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // This may still be null here; Update keeps retrying until a main camera exists.
            cam = Camera.main;
            canvas.worldCamera = cam;
            CanvasScaler scaler = surfaceObj.AddComponent<CanvasScaler>();
            scaler.dynamicPixelsPerUnit = 2f;
            canvasRT = (RectTransform)surfaceObj.transform;
            // 1600 by 800 canvas units times scale equals the w by h slab area. Canvas-local
            // coordinates run from -800 to 800 and from -400 to 400 around the centre, which
            // UpdateAim relies on.
            canvasRT.sizeDelta = new Vector2(1600f, 800f);
            canvasRT.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Default code shown by Frame; subclasses override it to label their station.
        /// </summary>
        protected virtual string StationCode { get { return "00-X"; } }
        /// <summary>
        /// Call this from BuildPanel; otherwise decor stays null and is never ticked.
        /// </summary>
        protected void Frame(RectTransform root, string title, string subtitle)
        {
            decor = SnwStyle.Frame(root, StationCode, title, subtitle);
        }

        protected void Heading(RectTransform root, string text, Vector2 pos, float width)
        {
            SnwStyle.Heading(root, text, pos, width);
        }

        void Update()
        {
            // canvas stays null when setup failed before BuildConsole.
            if (canvas == null || failed) return;

            // Nothing to do until the ship exists and a main camera is available.
            if (ShipManager.Instance == null) return;
            if (cam == null)
            {
                cam = Camera.main;
                if (cam == null) return;
                canvas.worldCamera = cam;
            }

            UpdateAim();
            // The distance check uses the canvas position.
            if (ReadoutDue(canvasRT)) UpdatePanel();
            if (decor != null) decor.Tick();
            if (deniedBanner != null) deniedBanner.Tick();
        }

        // Readouts refresh every 0.05s, or every 0.25s when the viewer is more than 6m
        // away. A press or a hovered control is never rate-limited.
        bool ReadoutDue(Transform display)
        {
            if (pressed != null || lastHover != null)
            {
                // Resetting to zero means the first frame after hover or press ends also
                // refreshes, then the normal interval resumes.
                readoutTimer = 0f;
                return true;
            }
            readoutTimer -= Time.unscaledDeltaTime;
            if (readoutTimer > 0f) return false;

            // Without a camera the distance counts as zero, so the fast 0.05s rate applies.
            float dist = cam != null && display != null
                ? Vector3.Distance(cam.transform.position, display.position) : 0f;
            readoutTimer = dist > 6f ? 0.25f : 0.05f;
            return true;
        }

        // Identity a write is rejected by.
        string GateStation { get { return StationName; } }

        /// Gaze picking. The crosshair sits screen-centre in the head camera, so its ray
        /// is the camera's forward ray. Resolving where that ray meets the canvas plane
        /// gives a point in canvas units that widget bounds can be tested against
        /// directly - no world-space colliders. The ray is clipped at 2m and must start
        /// in front of the plane.
        void UpdateAim()
        {
            Widget hovered = null;
            bool onScreen = false;
            Vector2 localPoint = Vector2.zero;

            Transform head = cam.transform;
            // The normal is the canvas's readable side. GetSide is true only when the head is on
            // that side, so a gaze from behind the console never hits.
            Plane plane = new Plane(-canvasRT.forward, canvasRT.position);
            Ray gaze = new Ray(head.position, head.forward);
            // The length limit here comes from ConsoleAim.Reach.
            if (plane.GetSide(head.position) && plane.Raycast(gaze, out float along) && along <= ConsoleAim.Reach)
            {
                // Geometry between the camera and the plane owns this crosshair.
                if (!ConsoleAim.Blocked(gaze, along, cam))
                {
                    // The canvas scale is scale, so the inverse transform yields canvas units
                    // directly; local z is about zero on the plane and is dropped.
                    Vector3 local = canvasRT.InverseTransformPoint(gaze.GetPoint(along));
                    localPoint = new Vector2(local.x, local.y);
                    // These limits are half of the 1600 by 800 sizeDelta.
                    onScreen = Mathf.Abs(localPoint.x) <= 800f
                                && Mathf.Abs(localPoint.y) <= 400f;
                }
            }

            if (onScreen)
            {
                for (int i = widgets.Count - 1; i >= 0; i--)
                {
                    Widget w = widgets[i];
                    Vector2 c = w.rt.anchoredPosition;
                    Vector2 half = w.rt.sizeDelta * 0.5f;
                    // Bounds use anchoredPosition and sizeDelta, which are relative to the
                    // parent's centre. A widget therefore matches correctly only where its parent
                    // sits at the canvas centre without scale.
                    if (Mathf.Abs(localPoint.x - c.x) <= half.x && Mathf.Abs(localPoint.y - c.y) <= half.y)
                    { hovered = w; break; }
                }
            }

            // Raises the crosshair highlight whenever any widget is under it.
            if (hovered != null) PlayerController.CrosshairHot = true;
            if (hovered != lastHover)
            {
                // The sound plays only when the hover moves onto a widget with a background, not
                // when it leaves one.
                if (hovered != null && hovered.bg != null && HelmAudio.Instance != null)
                    HelmAudio.Instance.Hover();
                lastHover = hovered;
            }

            bool down = MouseDown(0);
            bool held = MouseHeld(0);

            // A rejected press does nothing and says so.
            if (down && hovered != null && !StationGate.TryUse(GateStation))
            {
                if (HelmAudio.Instance != null) HelmAudio.Instance.Error();
                down = false;
            }

            if (down && hovered != null)
            {
                // A widget without onClick can still become pressed, so drag-only widgets capture
                // the button too.
                pressed = hovered;
                heldTime = 0f;
                nextRepeat = 0.4f;     // first repeat after 0.4s held, then every 0.1s
                if (pressed.onClick != null)
                {
                    pressed.onClick();
                    if (HelmAudio.Instance != null && pressed.bg != null) HelmAudio.Instance.Click();
                }
            }
            // Releasing the button anywhere ends the press.
            if (!held) pressed = null;

            if (pressed != null)
            {
                // Scaled time is used here, unlike the readout timer, so auto-repeat stops while
                // timeScale is zero.
                heldTime += Time.deltaTime;
                if (pressed.repeat && pressed.onClick != null && heldTime >= nextRepeat)
                {
                    // Timeline: click at 0, repeats at about 0.4, 0.5, 0.6 seconds. Each next time
                    // is measured from the frame that fired, so frame length adds a small drift.
                    nextRepeat = heldTime + 0.1f;
                    pressed.onClick();
                }
                // Drag: plot where the crosshair is, and slow the look while dragging.
                if (pressed.onDrag != null && onScreen)
                {
                    // The drag gets the offset from the widget's centre. For example, a widget at
                    // (200, 0) with the crosshair at (260, -10) gives (60, -10). Drags pause while
                    // the crosshair is off the screen.
                    pressed.onDrag(localPoint - pressed.rt.anchoredPosition);
                    PlayerController.LookScale = 0.35f;
                }
            }

            // Recoloured every frame in priority order active, then hovered, then idle; the
            // pressed widget is lightened toward white on top of that.
            foreach (Widget w in widgets)
            {
                // Widgets without a background are invisible hit areas and keep no colour state.
                if (w.bg == null) continue;
                bool active = w.isActive != null && w.isActive();
                bool hot = w == hovered;
                Color c = active ? w.active : (hot ? w.hover : w.idle);
                if (w == pressed) c = Color.Lerp(c, Color.white, 0.2f);
                w.bg.color = c;
                if (w.fill != null)
                {
                    // The fill layer is transparent unless the widget is active or hovered.
                    Color f = active ? w.fillOn : (hot ? SnwStyle.FillHover : Color.clear);
                    if (w == pressed) f = Color.Lerp(f, Color.white, 0.25f);
                    w.fill.color = f;
                }
                if (w.label != null)
                    w.label.color = active ? w.textActive : (hot ? Color.white : w.textIdle);
                if (w.info != null)
                    w.info.color = active ? w.textActive : (hot ? Color.white : Blue);
            }
        }

        // ------------------------------------------------------------------
        // Shared content helpers

        protected static ShipState S()
        {
            // Returns null until the ShipManager exists, so callers must handle null.
            ShipManager mgr = ShipManager.Instance;
            return mgr != null ? mgr.State : null;
        }

        protected RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            GameObject p = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)p.transform;
            rt.SetParent(parent, false);
            // Centred pivot and anchors make anchoredPosition an offset from the parent's centre,
            // which is the form the hit test in UpdateAim expects.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        protected Image AddImage(RectTransform rt, Sprite sprite, Color c, bool sliced)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            img.color = c;
            // Unity UI raycasts are not used; UpdateAim does all picking, so images never
            // intercept input.
            img.raycastTarget = false;
            return img;
        }

        protected RectTransform Panel(Transform parent, string name, Vector2 pos, Vector2 size, Color c)
        {
            RectTransform rt = NewRect(name, parent, pos, size);
            AddImage(rt, pill, c, true);
            return rt;
        }

        protected RectTransform Bar(Transform parent, string name, Vector2 pos, Vector2 size, Color c)
        {
            RectTransform rt = NewRect(name, parent, pos, size);
            AddImage(rt, null, c, false);
            return rt;
        }

        protected Text AddText(Transform parent, string s, int size, Color c, TextAnchor anchor, Vector2 pos, Vector2 box)
        {
            RectTransform rt = NewRect("Text", parent, pos, box);
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.color = c;
            t.alignment = anchor;
            // Overflow in both directions means text is never wrapped or clipped to its box.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = s;
            return t;
        }

        /// Button: dark plate, a fill layer that lights when active or hovered, and an
        /// amber centred legend.
        protected Widget AddButton(Transform parent, string text, Vector2 pos, Vector2 size, int fontSize,
                                   Action click, Func<bool> active = null)
        {
            RectTransform rt = NewRect("Button", parent, pos, size);
            Image bg = AddImage(rt, SnwStyle.ButtonSprite, Dim, true);
            // The fill is added before the label, so the legend draws above it.
            Image fill = SnwStyle.AddButtonFill(rt);
            Text label = AddText(rt, text, fontSize, Amber, TextAnchor.MiddleCenter,
                                 Vector2.zero, size);
            // Colours come from Widget's field initialisers. Callers can change those colours, and
            // set repeat or onDrag, on the returned widget.
            Widget w = new Widget { rt = rt, bg = bg, fill = fill, label = label,
                                    onClick = click, isActive = active };
            widgets.Add(w);
            return w;
        }

        /// One line of a selection list: the legend left, a live value right.
        protected Widget AddRow(Transform parent, string name, Vector2 pos, Vector2 size, int fontSize,
                                Action click, Func<bool> active)
        {
            Widget w = AddButton(parent, name, pos, size, fontSize, click, active);
            // The box is 24 units narrower than the row and centred, leaving a 12-unit inset at
            // each end for both texts.
            Vector2 box = new Vector2(size.x - 24f, size.y);
            w.label.alignment = TextAnchor.MiddleLeft;
            w.label.rectTransform.sizeDelta = box;
            // The value text is 4 points smaller than the legend, in blue, and right-aligned in
            // the same box; UpdateAim recolours it.
            w.info = AddText(w.rt, "", fontSize - 4, Blue, TextAnchor.MiddleRight,
                             Vector2.zero, box);
            return w;
        }

        /// <summary>
        /// Wraps into 0 to 360 before rounding. For example, -5 gives "355°" and 7.2 gives "007°",
        /// while 359.6 rounds up to "360°".
        /// </summary>
        protected static string Deg(float d) { return Mathf.RoundToInt(Mathf.Repeat(d, 360f)).ToString("000", Inv) + "°"; }
        protected static string Signed(float d)
        {
            // Rounds before the sign is chosen. For example, -0.4 gives "+00°", -3.4 gives "-03°"
            // and 123 gives "+123°".
            int r = Mathf.RoundToInt(d);
            return (r >= 0 ? "+" : "-") + Mathf.Abs(r).ToString("00", Inv) + "°";
        }

        // ------------------------------------------------------------------
        // Runtime sprites

        protected static Sprite MakeRounded(int size, int radius)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Signed distance to a rounded square. With size 64 and radius 8, the straight
                    // part reaches 24 from the centre and the corners add 8, so the shape meets
                    // the texture edge.
                    float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                    float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                    float d = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                            + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // Alpha ramps across about one pixel around distance zero, which antialiases
                    // the edge.
                    byte a = (byte)(Mathf.Clamp01(0.5f - d) * 255f);
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The radius is passed as the sprite border, so sliced images stretch only the middle.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                                 SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
        }

        protected static Sprite MakeDisc(int size, float outer, float inner)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is the product of an outer falloff and an inner falloff, each about
                    // one pixel wide. With inner set to 0 every pixel centre passes the inner
                    // test, so the shape is a solid disc.
                    float a = Mathf.Clamp01(outer - r + 0.5f) * Mathf.Clamp01(r - inner + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // With size 256 the centre is 128, so an outer radius of 126 leaves a two-pixel
            // margin.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        // ------------------------------------------------------------------
        // Runtime geometry

        static void Block(string name, Transform parent, Vector3 pos, Vector3 size, Material mat)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            // The cube's collider is removed, so the console adds no physics shape; Destroy takes
            // effect at the end of the frame.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.GetComponent<Renderer>().sharedMaterial = mat;
        }

        static Material RuntimeMat(Color c, bool emissive, float smooth, float metal)
        {
            // Tries the URP Lit shader first and falls back to Standard. Each property is set only
            // if the chosen shader has it.
            Shader sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            Material m = new Material(sh);
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            // Emission is 1.5 times the base colour, so the glow strips read brighter than their
            // albedo.
            if (emissive) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 1.5f); }
            return m;
        }

        /// Triangular prism under the display, height rising front to back so the glass top
        /// faces the seat. Local space: width along X, run along Z, peak rise at the back.
        static Mesh MakeWedge(float width, float run, float rise)
        {
            // The corners are: two at the front on the ground, two at the back on the ground, and
            // two at the back at full rise.
            float hw = width * 0.5f;
            Vector3 bf = new Vector3(-hw, 0f, 0f), bb = new Vector3(hw, 0f, 0f);
            Vector3 tf = new Vector3(-hw, 0f, run), tb = new Vector3(hw, 0f, run);
            Vector3 kf = new Vector3(-hw, rise, run), kb = new Vector3(hw, rise, run);

            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            // Five faces in total: two triangular ends, the bottom, the back, and the slope. Each
            // face gets its own vertices so RecalculateNormals shades them flat.
            AddFace(v, t, new Vector3(-1, 0, 0), bf, tf, kf);
            AddFace(v, t, new Vector3(1, 0, 0), bb, tb, kb);
            AddFace(v, t, new Vector3(0, -1, 0), bf, tf, tb, bb);
            AddFace(v, t, new Vector3(0, 0, 1), tf, kf, kb, tb);
            // (0, run, -rise) is perpendicular to the slope direction (0, rise, run) and points up
            // and forward, toward the seat.
            AddFace(v, t, new Vector3(0, run, -rise), bf, kf, kb, bb);

            Mesh mesh = new Mesh { name = "ConsoleWedge" };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void AddFace(List<Vector3> v, List<int> t, Vector3 facing, params Vector3[] corners)
        {
            // Compares the first triangle's normal with the requested facing and reverses the
            // winding if they disagree. Corners must be coplanar and given in order around a
            // convex outline.
            bool flip = Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), facing) < 0f;
            int sv = v.Count;
            for (int i = 0; i < corners.Length; i++) v.Add(corners[i]);
            // Fan from the first corner: a triangle becomes one triangle and a quad becomes two.
            for (int k = 1; k < corners.Length - 1; k++)
            {
                if (!flip) { t.Add(sv); t.Add(sv + k); t.Add(sv + k + 1); }
                else { t.Add(sv); t.Add(sv + k + 1); t.Add(sv + k); }
            }
        }

        // A touch click counts as the left button.
        static bool MouseDown(int button)
        {
            if (button == 0 && TouchState.ClickDown) return true;
            Mouse m = Mouse.current;
            if (m == null) return false;
            // Button 0 reads the left button and any other value reads the right; with no mouse
            // the result is false.
            return button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame;
        }
        static bool MouseHeld(int button)
        {
            if (button == 0 && TouchState.ClickHeld) return true;
            Mouse m = Mouse.current;
            if (m == null) return false;
            return button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed;
        }

        protected void Fail(string msg)
        {
            // Update checks this flag first, so it stops all picking and refreshing; OnGUI then
            // shows problem.
            failed = true;
            problem = msg;
            Debug.LogError("[" + GetType().Name + "] " + msg);
        }

        void OnGUI()
        {
            // Draws nothing until Fail has stored a message.
            if (string.IsNullOrEmpty(problem)) return;
            GUIStyle st = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
            st.normal.textColor = new Color(1f, 0.35f, 0.30f);
            // The message is drawn in red at the left of the screen, 300 pixels down, and spans
            // 60% of the screen width.
            GUI.Label(new Rect(12f, 300f, Screen.width * 0.6f, 120f), GetType().Name + ": " + problem, st);
        }

        /// <summary>
        /// One pickable control. Its rt bounds drive hit-testing, and its optional images and texts
        /// are recoloured each frame from the colour fields.
        /// </summary>
        protected class Widget
        {
            public RectTransform rt;
            public Image bg;
            public Text label;
            public Text info;
            /// <summary>
            /// Called once on press, and again on each auto-repeat when repeat is true.
            /// </summary>
            public Action onClick;
            /// <summary>
            /// Receives the crosshair's offset from rt's centre in canvas units while held and on
            /// screen.
            /// </summary>
            public Action<Vector2> onDrag;
            /// <summary>
            /// When it returns true, the widget uses its active colours in preference to hover.
            /// </summary>
            public Func<bool> isActive;
            public bool repeat;
            public Image fill;
            public Color idle = Dim;
            public Color hover = HoverFill;
            public Color active = SnwStyle.ButtonOn;
            public Color fillOn = SnwStyle.FillOn;
            public Color textIdle = Amber;
            public Color textActive = DarkText;
        }
    }
}
