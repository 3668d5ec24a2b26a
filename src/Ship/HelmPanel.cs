/*
 * Builds a tilted helm console at runtime: a wedge mesh, a glass slab with bezel and glow strips,
 * and a world-space canvas laid on the glass. The panel is worked by casting the camera's view ray
 * onto the canvas plane every frame. Start runs Setup once, which finds the seat, makes the
 * sprites, builds the console and then the panel; a missing piece or an exception records a
 * problem that OnGUI shows, and Update then does nothing. Every clickable control is a Widget in
 * one list: UpdateAim hit-tests them in canvas units, fires their callbacks on ShipController and
 * recolours them from their isActive predicates. UpdateReadouts pulls text and needle angles from
 * ShipManager's state and from ShipController, throttled by distance while nothing is hovered or
 * pressed, and the navigation target buttons are added later, once SpaceBodies.All has entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Access;
using Enterprise.Audio;
using Enterprise.Data;
using Enterprise.Player;

namespace Enterprise.Ship
{
    /// <summary>
    /// The helm station: a tilted flight console standing on the left wing of the ops
    /// desk (or, without that desk, in front of the helm seat), carrying a world-space
    /// canvas in the SNW style. It is worked by aiming the crosshair at the glass and
    /// clicking.
    ///
    /// Layout: impulse on the left, the bearing dial next to it, warp selection and
    /// engage in the middle, and navigation targets with SET COURSE and AUTOPILOT on
    /// the right. Styling lives in SnwStyle.
    /// </summary>
    public class HelmPanel : MonoBehaviour
    {
        /// <summary>
        /// Metres per canvas unit. At the default 0.00075 the 1600×800 canvas becomes 1.2 × 0.6 m,
        /// and BuildConsole sizes the glass slab from the same value so the two match.
        /// </summary>
        public float scale = 0.00075f;
        /// <summary>
        /// The slope of the glass from horizontal. It feeds both the wedge's run and rise and the
        /// Tilt group's rotation, so the bed and the glass stay flush.
        /// </summary>
        public float tiltDegrees = 32f;
        public float reach = 2.8f;
        /// <summary>
        /// When true, Setup switches off ShipController's debugKeys after the panel is built.
        /// </summary>
        public bool disableDebugKeys = true;

        /// <summary>
        /// Used to find the seat object, as the key for StationGate.TryUse, and as the station for
        /// DeniedBanner, so the access check and the refusal banner name the same station.
        /// </summary>
        private const string GateStation = "Station_Helm";

        private static readonly Color Orange = SnwStyle.Accent;
        private static readonly Color Amber = SnwStyle.Text;
        private static readonly Color Blue = SnwStyle.Data;
        private static readonly Color Red = SnwStyle.Alarm;
        private static readonly Color Warn = SnwStyle.Warn;
        private static readonly Color Dim = SnwStyle.ButtonIdle;
        private static readonly Color HoverFill = SnwStyle.ButtonHover;
        private static readonly Color Dark = SnwStyle.Glass;
        private static readonly Color DarkText = SnwStyle.DarkText;
        private static readonly Color RedDim = SnwStyle.RedIdle;
        private static readonly Color RedHover = SnwStyle.RedHover;
        /// <summary>
        /// The invariant culture keeps the "N0" group separators and the "000"/"00" padding the
        /// same whatever the player's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One hit-testable control. UpdateAim tests it against its rect's centre and size, fires
        /// onClick once on press (and again while held when repeat is set), and feeds onDrag with
        /// the pointer relative to its centre. A widget without bg, such as the dial, is skipped
        /// when recolouring and plays no hover or click sound.
        /// </summary>
        private class Widget
        {
            public RectTransform rt;
            public Image bg;
            public Text label;
            public Action onClick;
            public Action<Vector2> onDrag;
            /// <summary>
            /// Polled every frame in UpdateAim to pick the active colours; null means the control
            /// never lights.
            /// </summary>
            public Func<bool> isActive;
            /// <summary>
            /// When set, holding the button repeats onClick: first after 0.4 s, then every 0.1 s.
            /// </summary>
            public bool repeat;
            public Image fill;
            /// <summary>
            /// Default colours. The ALL STOP button replaces idle, hover, active and fillOn with
            /// red variants.
            /// </summary>
            public Color idle = HelmPanel.Dim;
            public Color hover = HelmPanel.HoverFill;
            public Color active = SnwStyle.ButtonOn;
            public Color fillOn = SnwStyle.FillOn;
            public Color textIdle = HelmPanel.Amber;
            public Color textActive = HelmPanel.DarkText;
        }

        /// <summary>
        /// Returned by SnwStyle.Frame and ticked every frame in Update.
        /// </summary>
        private SnwDecor decor;
        private Canvas canvas;
        /// <summary>
        /// The canvas's own transform also serves as the plane and coordinate frame for the aim
        /// raycast; its local extent is ±800 by ±400 canvas units.
        /// </summary>
        private RectTransform canvasRT;
        /// <summary>
        /// Taken from Camera.main in BuildConsole; Update keeps retrying while it is null.
        /// </summary>
        private Camera cam;
        /// <summary>
        /// The "SitPoint" found under the helm station object; setup stops without it.
        /// </summary>
        private Transform helmSeat;

        // Rounded sprite for sliced panels.
        private Sprite pill;

        // A thin ring for the dial bands, a solid disc under the dial.
        private Sprite ring;
        private Sprite disc;

        private Font font;
        private readonly List<Widget> widgets = new List<Widget>();
        /// <summary>
        /// The widget that was under the crosshair when the button went down. It stays set while
        /// the button is held, even after the aim moves off it, and is cleared on release.
        /// </summary>
        private Widget pressed;
        /// <summary>
        /// The widget under the crosshair last frame. It gives the edge for the hover sound and
        /// keeps readouts refreshing every frame while set.
        /// </summary>
        private Widget lastHover;
        /// <summary>
        /// Seconds the current press has lasted, in scaled time; nextRepeat is the heldTime at
        /// which the next repeat fires.
        /// </summary>
        private float heldTime;
        private float nextRepeat;

        // Selected but not engaged - the warp selector.
        private int selectedWarp = 3;

        /// <summary>
        /// Set by BuildNavButtons so the target buttons are built once; bodies that appear after
        /// that get no button.
        /// </summary>
        private bool navBuilt;
        /// <summary>
        /// Set by Fail; Update returns at once while it is true.
        /// </summary>
        private bool failed;

        private Text warpText;
        private Text warpInfo;
        private Text speedText;
        private Text nowText;
        private Text ordText;
        private Text markText;
        private Text posText;
        private Text engageLabel;
        private Text navInfo1;
        private Text navInfo2;
        private Text alertText;
        private Text apLabel;
        private Text apStatus;
        private Text alertBig;
        /// <summary>
        /// Both needles pivot at their bottom centre, which sits on the dial's centre, so rotating
        /// them swings them around the hub.
        /// </summary>
        private RectTransform needleNow;
        private RectTransform needleOrd;
        private RectTransform alertOverlay;
        private DeniedBanner deniedBanner;
        /// <summary>
        /// Seconds left before the next idle readout refresh, counted down in unscaled time by
        /// ReadoutDue.
        /// </summary>
        private float readoutTimer;

        // -------------------------------------------------------------------

        private void Start()
        {
            // Catching here turns a setup exception into the on-screen problem and sets failed, so
            // Update never works on a partly built panel.
            try { Setup(); }
            catch (Exception e)
            {
                Fail("Setup error: " + e.Message);
                Debug.LogException(e);
            }
        }

        private void Setup()
        {
            // The built-in legacy font is used by every Text this panel creates.
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            GameObject station = GameObject.Find(GateStation);
            if (station != null)
            {
                // Inactive children are included, and the first "SitPoint" in hierarchy order
                // wins.
                foreach (Transform t in station.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "SitPoint")
                    {
                        helmSeat = t;
                        break;
                    }
                }
            }
            // Without a seat, setup ends before any console geometry or canvas exists, so canvas
            // stays null.
            if (helmSeat == null)
            {
                Fail("Could not find the helm seat (Station_Helm). Run Enterprise > Rebuild Entire Bridge.");
                return;
            }
            // Every button callback and the debugKeys switch go through ShipController.Instance,
            // so it must exist before anything is built.
            if (ShipController.Instance == null)
            {
                Fail("No ShipController found. Run Enterprise > Setup Helm System.");
                return;
            }

            // A 64 px rounded square with an 8 px corner used as its slice border; a 7 px ring
            // (radii 126 and 119) on a 256 px texture; and a full disc, since an inner radius of 0
            // leaves no hole.
            pill = MakeRounded(64, 8);
            ring = MakeDisc(256, 126f, 119f);
            disc = MakeDisc(256, 126f, 0f);

            // The console must come first, because it creates canvasRT, which BuildPanel draws
            // into.
            BuildConsole();
            BuildPanel();
            if (disableDebugKeys)
            {
                ShipController.Instance.debugKeys = false;
            }
            Debug.Log("[HelmPanel] Ready. Aim the crosshair at the helm console and click. " +
                      "Hold the right mouse button while sitting to lean in.");
        }

        // -------------------------------------------------------------------

        /// <summary>
        /// The left wing of the ops desk: of the desk's children named "Wing", the one
        /// with the lowest world x. Null when there is no desk.
        /// </summary>
        private static Transform FindLeftWing()
        {
            // GameObject.Find returns only active objects, so an inactive desk counts as no desk.
            GameObject deskGo = GameObject.Find("HelmOpsDesk");
            if (deskGo == null)
            {
                return null;
            }
            Transform best = null;
            for (int i = 0; i < deskGo.transform.childCount; i++)
            {
                Transform child = deskGo.transform.GetChild(i);
                // The strict comparison keeps the earlier child when two wings share the same x.
                if (child.name == "Wing" && (best == null || child.position.x < best.position.x))
                {
                    best = child;
                }
            }
            return best;
        }

        /// <summary>
        /// Build the console: a gunmetal wedge as the bed, a tilted group carrying the
        /// glass slab, its bezel strips and glow lines, and the world-space canvas on
        /// top of the glass.
        /// </summary>
        private void BuildConsole()
        {
            Material gunmetal = RuntimeMat(new Color(0.30f, 0.32f, 0.36f), false, 0.6f, 0.2f);
            Material glass = RuntimeMat(new Color(0.03f, 0.03f, 0.04f), false, 0.8f, 0.2f);
            Material edge = RuntimeMat(SnwStyle.EdgeGlow, true, 0.5f, 0f);

            // These match the canvas size times scale: 1.2 × 0.6 m at the default scale.
            float w = 1600f * scale;
            float h = 800f * scale;
            // The slab is larger than the glass so the bezel has room around it.
            float slabWidth = w + 0.06f;
            // The same 0.06 margin goes along the slope, 0.03 m at the near edge and 0.03 m at the
            // far edge.
            float slabDepth = h + 0.06f;
            float theta = tiltDegrees * Mathf.Deg2Rad;
            // slabDepth is the glass depth along the slope; with tilt 32°, a slabDepth of 0.66
            // gives depth about 0.56 and height about 0.35.
            float topZ = slabDepth * Mathf.Cos(theta);
            // topZ and topY are the horizontal run and vertical rise of the slope, so the wedge's
            // top and the tilted slab span the same distance.
            float topY = slabDepth * Mathf.Sin(theta);

            GameObject root = new GameObject("HelmConsole");
            Transform leftWing = FindLeftWing();
            if (leftWing != null)
            {
                // Stand on the top of the desk's left wing.
                root.transform.SetParent(leftWing, worldPositionStays: false);
                // The wing's "Top" child gives the surface: its top face is its centre y plus half
                // its height. Without it, 0.77 and 0.95 stand in for the height and depth.
                Transform top = leftWing.Find("Top");
                float wingTopY = top != null ? top.localPosition.y + top.localScale.y * 0.5f : 0.77f;
                float wingDepth = top != null ? top.localScale.z : 0.95f;
                // The wedge's front edge goes 7.5 cm behind the wing's near edge, and 5 cm along
                // local x. With a depth of 0.95 the z is -0.475 + 0.075 = -0.4.
                root.transform.localPosition = new Vector3(0.05f, wingTopY, -wingDepth * 0.5f + 0.075f);
                root.transform.localRotation = Quaternion.identity;
            }
            else
            {
                // No desk: stand in front of the helm seat, squared to its flat facing.
                root.transform.SetParent(transform, worldPositionStays: false);
                Vector3 flatFacing = helmSeat.forward;
                flatFacing.y = 0f;
                flatFacing.Normalize();
                // Cross(up, facing) points to the seat's right, so subtracting 0.08 of it moves
                // the console 8 cm to the seat's left; it also sits 0.75 m ahead and 17 cm up.
                Vector3 widthAxis = Vector3.Cross(Vector3.up, flatFacing);
                root.transform.position = helmSeat.position + flatFacing * 0.75f
                                          - widthAxis * 0.08f
                                          + Vector3.up * 0.17f;
                root.transform.rotation = Quaternion.LookRotation(flatFacing, Vector3.up);
            }

            // The gunmetal bed under the glass.
            GameObject deck = new GameObject("Wedge");
            deck.transform.SetParent(root.transform, worldPositionStays: false);
            // Built with run topZ and rise topY, the wedge's sloped top has length slabDepth and
            // lies under the tilted slab.
            deck.AddComponent<MeshFilter>().sharedMesh = MakeWedge(slabWidth, topZ, topY);
            deck.AddComponent<MeshRenderer>().sharedMaterial = gunmetal;

            Transform tilt = new GameObject("Tilt").transform;
            tilt.SetParent(root.transform, false);
            // Placing the Tilt group at half the run and half the rise puts its origin at the
            // middle of the wedge's slope.
            tilt.localPosition = new Vector3(0f, topY * 0.5f, topZ * 0.5f);
            // A negative rotation about x raises the far (+z) edge, which matches the wedge rising
            // toward its back face.
            tilt.localRotation = Quaternion.Euler(-tiltDegrees, 0f, 0f);

            // The slab is 3 cm thick and centred on the slope, so its top face is at local y
            // 0.015; the canvas sits 1.5 mm above that.
            Block("Slab", tilt, Vector3.zero, new Vector3(slabWidth, 0.03f, slabDepth), glass);
            // Bezel strips are 5 cm tall with their centre at 0.012, so they rise above the glass
            // to 0.037 and frame the canvas.
            Block("BezelLeft", tilt, new Vector3(-slabWidth * 0.5f, 0.012f, 0f), new Vector3(0.04f, 0.05f, slabDepth + 0.04f), gunmetal);
            Block("BezelRight", tilt, new Vector3(slabWidth * 0.5f, 0.012f, 0f), new Vector3(0.04f, 0.05f, slabDepth + 0.04f), gunmetal);
            Block("BezelFar", tilt, new Vector3(0f, 0.012f, slabDepth * 0.5f), new Vector3(slabWidth + 0.04f, 0.05f, 0.04f), gunmetal);
            Block("BezelNear", tilt, new Vector3(0f, 0.012f, -slabDepth * 0.5f), new Vector3(slabWidth + 0.04f, 0.05f, 0.05f), gunmetal);
            // The glow strips are inset 1.2 cm from the near and far edges and sit at 0.04, above
            // the bezel tops.
            Block("GlowNear", tilt, new Vector3(0f, 0.04f, -slabDepth * 0.5f + 0.012f), new Vector3(slabWidth - 0.02f, 0.006f, 0.008f), edge);
            Block("GlowFar", tilt, new Vector3(0f, 0.04f, slabDepth * 0.5f - 0.012f), new Vector3(slabWidth - 0.02f, 0.006f, 0.008f), edge);

            GameObject canvasObj = new GameObject("HelmPanelCanvas",
                new Type[] { typeof(RectTransform) });
            // It lives on the tilt group so it tilts up with the glass.
            canvasObj.transform.SetParent(tilt, false);
            canvasObj.transform.localPosition = new Vector3(0f, 0.0165f, 0f);
            // The glass's plane is its top face.
            canvasObj.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);

            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // Camera.main may be null this early; Update fills in cam and worldCamera once a
            // camera exists.
            cam = Camera.main;
            canvas.worldCamera = cam;

            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            // This raises the resolution at which dynamically generated text glyphs are rendered
            // on the world-space canvas.
            scaler.dynamicPixelsPerUnit = 2f;

            canvasRT = (RectTransform)canvasObj.transform;
            // This 1600×800 rect defines the canvas units used for all layout positions and for
            // UpdateAim's ±800 / ±400 bounds check.
            canvasRT.sizeDelta = new Vector2(1600f, 800f);
            // Draw in canvas units and shrink the canvas itself to metres.
            canvasRT.localScale = Vector3.one * scale;
        }

        /// <summary>A collider-less cube, used for the slab, bezel and glow strips.</summary>
        private static void Block(string name, Transform parent, Vector3 pos, Vector3 size, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // The collider is removed, so these pieces have no physics presence; Destroy takes
            // effect at the end of the frame.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }

        /// <summary>URP Lit material (Standard as a fallback), optionally emissive.</summary>
        private static Material RuntimeMat(Color c, bool emissive, float smooth, float metal)
        {
            // Shader.Find returns null when the shader is not available, which is why Standard is
            // tried next.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }
            Material m = new Material(shader);
            // Material.color writes _Color, which Standard uses; URP Lit reads _BaseColor, which
            // is set separately below when present.
            m.color = c;
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", c);
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", smooth);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", metal);
            }
            if (emissive)
            {
                // The _EMISSION keyword must be on for the emission colour to render; 1.5× the
                // colour makes the strips brighter than their base colour.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c * 1.5f);
            }
            return m;
        }

        /// <summary>
        /// A wedge: flat bottom, vertical back face at z = run, and a sloped top running
        /// from the front bottom edge up to the back top edge.
        /// </summary>
        private static Mesh MakeWedge(float width, float run, float rise)
        {
            // There is no front face: the slope meets the floor along the front edge at z 0.
            float half = width * 0.5f;
            Vector3 frontLeft = new Vector3(-half, 0f, 0f);
            Vector3 frontRight = new Vector3(half, 0f, 0f);
            Vector3 backLeft = new Vector3(-half, 0f, run);
            Vector3 backRight = new Vector3(half, 0f, run);
            Vector3 topLeft = new Vector3(-half, rise, run);
            Vector3 topRight = new Vector3(half, rise, run);

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            // Each of the five faces (two triangular sides, bottom, back and slope) gets its own
            // vertices, so RecalculateNormals gives flat, per-face shading.
            AddFace(verts, tris, new Vector3(-1f, 0f, 0f), frontLeft, backLeft, topLeft);
            AddFace(verts, tris, new Vector3(1f, 0f, 0f), frontRight, backRight, topRight);
            AddFace(verts, tris, new Vector3(0f, -1f, 0f), frontLeft, backLeft, backRight, frontRight);
            AddFace(verts, tris, new Vector3(0f, 0f, 1f), backLeft, topLeft, topRight, backRight);
            // (0, run, -rise) is perpendicular to the slope direction (0, rise, run), since
            // run·rise − rise·run = 0, and points up and toward the front.
            AddFace(verts, tris, new Vector3(0f, run, -rise), frontLeft, topLeft, topRight, frontRight);

            Mesh mesh = new Mesh();
            mesh.name = "HelmConsoleWedge";
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Add a convex face as a triangle fan, wound so that it faces along `facing`.
        /// </summary>
        private static void AddFace(List<Vector3> v, List<int> t, Vector3 facing, params Vector3[] corners)
        {
            // The fan's first triangle has the normal Cross(b−a, c−a), which is the side Unity
            // renders; flip reverses the winding when that normal points against facing.
            bool flip = Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), facing) < 0f;
            // Indices are offset by the vertices already added for earlier faces, because all
            // faces share one vertex list.
            int start = v.Count;
            for (int i = 0; i < corners.Length; i++)
            {
                v.Add(corners[i]);
            }
            // A fan of n corners gives n−2 triangles: 2 for a quad, 1 for a side triangle.
            for (int i = 1; i < corners.Length - 1; i++)
            {
                if (!flip)
                {
                    t.Add(start);
                    t.Add(start + i);
                    t.Add(start + i + 1);
                }
                else
                {
                    t.Add(start);
                    t.Add(start + i + 1);
                    t.Add(start + i);
                }
            }
        }

        // -------------------------------------------------------------------

        private void BuildPanel()
        {
            RectTransform root = canvasRT;

            // First thing built, so every control below draws over its face.
            decor = SnwStyle.Frame(root, "01-H", "HELM", "FLIGHT CONTROL   USS ENTERPRISE  NCC-1701");

            // Heading x values match the column centres used below (-600, -210, 190, 600); y 278
            // is near the top of the ±400 canvas.
            SnwStyle.Heading(root, "IMPULSE", new Vector2(-600f, 278f), 340f);
            SnwStyle.Heading(root, "BEARING", new Vector2(-210f, 278f), 360f);
            SnwStyle.Heading(root, "WARP", new Vector2(190f, 278f), 330f);
            SnwStyle.Heading(root, "NAVIGATION", new Vector2(600f, 278f), 360f);

            BuildImpulseColumn(root);
            BuildBearingColumn(root);
            BuildWarpColumn(root);
            BuildNavColumn(root);

            // The footer row at y −358 holds the alert line on the left and the position readout
            // on the right.
            alertText = AddText(root, "", 30, Amber, TextAnchor.MiddleLeft,
                new Vector2(-260f, -358f), new Vector2(1000f, 50f));
            posText = AddText(root, "", 22, SnwStyle.TextDim, TextAnchor.MiddleRight,
                new Vector2(480f, -358f), new Vector2(560f, 50f));

            // Built after the columns, so it draws over them. BuildNavButtons later moves it back
            // to the end, because the nav buttons are added after it.
            alertOverlay = NewRect("AlertOverlay", root, new Vector2(0f, 30f),
                new Vector2(1500f, 150f));
            // A null sprite with Simple type draws a plain tinted rectangle.
            AddImage(alertOverlay, null, new Color(0.45f, 0.04f, 0.03f, 0.75f), false);
            alertBig = AddText(alertOverlay, "", 84, Color.white, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(1500f, 150f));
            // It starts hidden; UpdateReadouts shows and hides it.
            alertOverlay.gameObject.SetActive(false);

            // Given the same station key as the gate check; Update ticks it every frame.
            deniedBanner = new DeniedBanner(root, font, GateStation,
                new Vector2(0f, 30f), 1500f);
        }

        /// <summary>Impulse switches: full impulse at the top, ALL STOP at the bottom.</summary>
        private void BuildImpulseColumn(RectTransform root)
        {
            // Names and levels are paired by index. Index 4 is ALL STOP, which calls AllStop
            // instead of SetImpulse(0).
            string[] names = { "FULL IMPULSE", "3/4 IMPULSE", "1/2 IMPULSE", "1/4 IMPULSE", "ALL STOP" };
            float[] levels = { 1f, 0.75f, 0.5f, 0.25f, 0f };
            for (int i = 0; i < 5; i++)
            {
                float level = levels[i];
                bool stop = i == 4;
                // Rows step 85 units down from y 215: 215, 130, 45, −40, −125.
                Widget w = AddButton(root, names[i],
                    new Vector2(-600f, 215f - i * 85f), new Vector2(340f, 70f), 32,
                    delegate
                    {
                        // level and stop are declared inside the loop body, so each delegate keeps
                        // its own values.
                        if (stop) ShipController.Instance.AllStop();
                        else ShipController.Instance.SetImpulse(level);
                    },
                    delegate
                    {
                        // A button lights only at impulse (warp factor 0) and within 0.01 of its
                        // level, so at warp no impulse button is lit.
                        ShipState s = S();
                        return s != null && s.warpFactor == 0 && Mathf.Abs(s.impulse - level) < 0.01f;
                    });

                if (stop)
                {
                    // Alarm-red. Hover deepens, active saturates.
                    w.idle = RedDim;
                    w.hover = RedHover;
                    w.active = Red;
                    w.fillOn = SnwStyle.FillRedOn;
                }
            }

            speedText = AddText(root, "", 36, Blue, TextAnchor.MiddleCenter,
                new Vector2(-600f, -215f), new Vector2(360f, 50f));
            apStatus = AddText(root, "", 28, Amber, TextAnchor.MiddleCenter,
                new Vector2(-600f, -265f), new Vector2(360f, 40f));
        }

        private void BuildBearingColumn(RectTransform root)
        {
            // The dial's hit area is this 300×300 square, not the circle.
            RectTransform dial = NewRect("Dial", root, new Vector2(-210f, 105f), new Vector2(300f, 300f));
            // Dark disc under the dial.
            AddImage(dial, disc, new Color(0.02f, 0.07f, 0.11f, 0.95f), false);
            RectTransform band = NewRect("Ring", dial, Vector2.zero, new Vector2(300f, 300f));
            AddImage(band, ring, Orange, false);
            RectTransform inner = NewRect("InnerRing", dial, Vector2.zero, new Vector2(190f, 190f));
            AddImage(inner, ring, new Color(Orange.r, Orange.g, Orange.b, 0.25f), false);
            SnwStyle.DialTicks(dial, 150f);
            // The cardinal labels sit at radius 122, inside the 150 ring, with 090 on the right,
            // so bearings run clockwise from the top.
            AddText(dial, "000", 22, Amber, TextAnchor.MiddleCenter, new Vector2(0f, 122f), new Vector2(80f, 30f));
            AddText(dial, "090", 22, Amber, TextAnchor.MiddleCenter, new Vector2(122f, 0f), new Vector2(80f, 30f));
            AddText(dial, "180", 22, Amber, TextAnchor.MiddleCenter, new Vector2(0f, -122f), new Vector2(80f, 30f));
            AddText(dial, "270", 22, Amber, TextAnchor.MiddleCenter, new Vector2(-122f, 0f), new Vector2(80f, 30f));

            // Ordered needle under the current-heading needle.
            needleOrd = NewRect("NeedleOrdered", dial, Vector2.zero, new Vector2(10f, 130f));
            // The bottom-centre pivot puts the rotation point at the dial's centre; this 130-unit
            // needle is longer than the 112-unit current-heading needle.
            needleOrd.pivot = new Vector2(0.5f, 0f);
            AddImage(needleOrd, null, Orange, false);

            // Drawn last, on top, so the heading the ship actually has never hides
            // behind the ordered one.
            needleNow = NewRect("NeedleNow", dial, Vector2.zero, new Vector2(5f, 112f));
            needleNow.pivot = new Vector2(0.5f, 0f);
            AddImage(needleNow, null, Blue, false);

            RectTransform hub = NewRect("Hub", dial, Vector2.zero, new Vector2(18f, 18f));
            AddImage(hub, disc, Amber, false);

            // Dragging on the dial sets the bearing directly.
            widgets.Add(new Widget
            {
                rt = dial,
                onDrag = DialDrag
            });

            // Current heading on the left under the dial, ordered heading on the right; markText
            // shows pitch below them.
            nowText = AddText(root, "", 30, Blue, TextAnchor.MiddleCenter,
                new Vector2(-300f, -80f), new Vector2(180f, 40f));
            ordText = AddText(root, "", 30, Orange, TextAnchor.MiddleCenter,
                new Vector2(-120f, -80f), new Vector2(180f, 40f));
            markText = AddText(root, "", 28, Amber, TextAnchor.MiddleCenter,
                new Vector2(-210f, -118f), new Vector2(380f, 36f));

            // amounts and labels are paired by index; the buttons sit at x −360, −260, −160, −60.
            float[] amounts = { -15f, -5f, 5f, 15f };
            string[] amountLabels = { "-15", "-5", "+5", "+15" };
            for (int i = 0; i < 4; i++)
            {
                // A for-loop variable is shared by all iterations, so without this copy every
                // delegate would read i after the loop ends (4) and index past the array.
                int k = i;
                Widget w = AddButton(root, amountLabels[i],
                    new Vector2(-360f + i * 100f, -175f), new Vector2(84f, 56f), 26,
                    delegate { ShipController.Instance.TurnBy(amounts[k]); });
                // Holding one of these turns the ship again every 0.1 s once 0.4 s have passed.
                w.repeat = true;
            }

            // The pitch row: −5 and +5 repeat while held, and LEVEL between them fires once.
            Widget dive = AddButton(root, "-5", new Vector2(-320f, -240f), new Vector2(84f, 56f), 26,
                delegate { ShipController.Instance.PitchBy(-5f); });
            dive.repeat = true;

            AddButton(root, "LEVEL", new Vector2(-210f, -240f), new Vector2(120f, 56f), 24,
                delegate { ShipController.Instance.LevelOut(); });

            Widget climb = AddButton(root, "+5", new Vector2(-100f, -240f), new Vector2(84f, 56f), 26,
                delegate { ShipController.Instance.PitchBy(5f); });
            climb.repeat = true;
        }

        /// <summary>
        /// Warp factor selector (1-9) and the engage / drop-to-impulse button. While at
        /// warp, picking a factor changes the warp level straight away.
        /// </summary>
        private void BuildWarpColumn(RectTransform root)
        {
            warpText = AddText(root, "", 48, Amber, TextAnchor.MiddleCenter,
                new Vector2(190f, 235f), new Vector2(340f, 60f));

            // Top row is warps 1-3, so 9 is the bottom of it.
            for (int i = 0; i < 9; i++)
            {
                // factor is per-iteration, so each closure keeps its own number. col = i % 3 and
                // row = i / 3: factor 5 (i = 4) lands at (190, 85), under the WARP heading.
                int factor = i + 1;
                int col = i % 3;
                int row = i / 3;
                AddButton(root, factor.ToString(),
                    new Vector2(80f + col * 110f, 160f - row * 75f),
                    new Vector2(100f, 64f), 32,
                    delegate
                    {
                        // The choice is always recorded, but only changes speed while already at
                        // warp; at impulse it waits for the engage button.
                        selectedWarp = factor;
                        ShipState s = S();
                        if (s != null && s.warpFactor > 0)
                        {
                            ShipController.Instance.SetWarp(factor);
                        }
                    },
                    delegate { return selectedWarp == factor; });
            }

            Widget engage = AddButton(root, "",
                new Vector2(190f, -85f), new Vector2(320f, 84f), 30,
                delegate
                {
                    ShipState s = S();
                    if (s == null) return;
                    // A toggle: at warp it drops to factor 0 (impulse); otherwise it engages the
                    // selected factor.
                    ShipController.Instance.SetWarp(s.warpFactor > 0 ? 0 : selectedWarp);
                },
                delegate
                {
                    ShipState s = S();
                    return s != null && s.warpFactor > 0;
                });
            // The label text depends on state, so UpdateReadouts fills it in rather than the
            // builder.
            engageLabel = engage.label;

            warpInfo = AddText(root, "", 28, Blue, TextAnchor.MiddleCenter,
                new Vector2(190f, -160f), new Vector2(340f, 40f));
        }

        private void BuildNavColumn(RectTransform root)
        {
            // The target buttons themselves are built lazily in Update: the space
            // system is created after this panel, so SpaceBodies.All is empty here.
            navInfo1 = AddText(root, "", 28, Blue, TextAnchor.MiddleCenter,
                new Vector2(600f, -150f), new Vector2(390f, 40f));
            navInfo2 = AddText(root, "", 26, Amber, TextAnchor.MiddleCenter,
                new Vector2(600f, -185f), new Vector2(390f, 40f));

            AddButton(root, "SET COURSE", new Vector2(505f, -240f), new Vector2(180f, 64f), 26,
                delegate { ShipController.Instance.AimAtTarget(); });

            Widget ap = AddButton(root, "AUTOPILOT", new Vector2(695f, -240f), new Vector2(180f, 64f), 26,
                delegate { ShipController.Instance.ToggleAutopilot(); },
                delegate
                {
                    ShipState s = S();
                    return s != null && s.autopilot;
                });
            apLabel = ap.label;
        }

        private void BuildNavButtons()
        {
            // At most six targets, in rows stepping 62 down from y 235 (235 … −75), which stays
            // above navInfo1 at −150.
            navBuilt = true;
            int n = Mathf.Min(SpaceBodies.All.Count, 6);
            for (int i = 0; i < n; i++)
            {
                int idx = i;
                // The label is the body's name at the moment the buttons are built.
                AddButton(canvasRT, SpaceBodies.All[i].name,
                    new Vector2(600f, 235f - i * 62f), new Vector2(360f, 54f), 28,
                    delegate { ShipController.Instance.SetTarget(idx); },
                    delegate
                    {
                        ShipState s = S();
                        return s != null && s.navTarget == idx;
                    });
            }

            if (alertOverlay != null)
            {
                // Moving the overlay to the end of the canvas's children draws it over the nav
                // buttons just added.
                alertOverlay.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Dragging the dial sets the bearing to the direction of the pointer from the
        /// dial's centre; a small dead zone around the centre is ignored.
        /// </summary>
        private void DialDrag(Vector2 local)
        {
            // Pointers within 30 canvas units of the centre are ignored, because the direction
            // near the hub swings wildly with tiny movements.
            if (local.magnitude < 30f)
            {
                return;
            }
            // Atan2(x, y) measures clockwise from straight up: (0, 50) gives 0°, (50, 0) gives
            // 90°, and (−50, 0) gives −90°, which lines up with the 270 label. The result lies in
            // −180…180.
            float yaw = Mathf.Atan2(local.x, local.y) * Mathf.Rad2Deg;
            ShipController.Instance.SetBearing(yaw);
        }

        /// <summary>
        /// Returns null when there is no ShipManager; the isActive delegates check for that.
        /// </summary>
        private static ShipState S()
        {
            ShipManager m = ShipManager.Instance;
            return m != null ? m.State : null;
        }

        // -------------------------------------------------------------------

        private void Update()
        {
            // canvas is null when setup failed before BuildConsole.
            if (canvas == null || failed)
            {
                return;
            }
            ShipManager man = ShipManager.Instance;
            ShipController ctrl = ShipController.Instance;
            if (man == null || ctrl == null)
            {
                return;
            }
            ShipState s = man.State;

            // The camera may not exist yet; retry until it does.
            if (cam == null)
            {
                cam = Camera.main;
                if (cam == null)
                {
                    return;
                }
                canvas.worldCamera = cam;
            }

            // Checked every frame until the first bodies exist, after which navBuilt stops further
            // builds.
            if (!navBuilt && SpaceBodies.All.Count > 0)
            {
                BuildNavButtons();
            }

            // Aim runs first, so this frame's hover and press state decides whether readouts
            // refresh at full rate.
            UpdateAim();
            // Input is never throttled; only the readouts are, and only at rest.
            if (ReadoutDue(canvasRT))
            {
                UpdateReadouts(s, ctrl);
            }
            if (decor != null)
            {
                decor.Tick();
            }
            if (deniedBanner != null)
            {
                deniedBanner.Tick();
            }
        }

        /// <summary>
        /// True when the readouts need to be pushed this frame. Any hover or press is
        /// due immediately; otherwise they refresh less often when the camera is far away.
        /// </summary>
        private bool ReadoutDue(Transform display)
        {
            // While a control is hovered or held, readouts refresh every frame. The timer is reset
            // so that, on the first idle frame, it goes negative and refreshes at once.
            if (pressed != null || lastHover != null)
            {
                readoutTimer = 0f;
                return true;
            }
            // Unscaled time keeps the throttle running when Time.timeScale is 0.
            readoutTimer -= Time.unscaledDeltaTime;
            if (readoutTimer > 0f)
            {
                return false;
            }
            float d = cam != null && display != null
                ? Vector3.Distance(cam.transform.position, display.position)
                : 0f;
            // Beyond 6 m from the canvas origin the readouts refresh every 0.25 s; closer, every
            // 0.05 s.
            readoutTimer = d > 6f ? 0.25f : 0.05f;
            return true;
        }

        /// <summary>
        /// Find what the crosshair is aimed at, and what the mouse button is doing.
        /// The view ray is cast against the glass from its front side, within 2 m.
        /// </summary>
        private void UpdateAim()
        {
            Widget hit = null;
            bool onGlass = false;
            Vector2 local = Vector2.zero;
            Transform eye = cam.transform;
            // The plane's normal is the canvas's readable side. GetSide fails for an eye behind
            // the glass, so the panel can't be worked from underneath.
            Plane plane = new Plane(-canvasRT.forward, canvasRT.position);
            // The ray runs along the camera's forward, which is where the screen-centre crosshair
            // points.
            Ray ray = new Ray(eye.position, eye.forward);
            float dist;
            if (plane.GetSide(eye.position) && plane.Raycast(ray, out dist) && dist <= ConsoleAim.Reach &&
                !ConsoleAim.Blocked(ray, dist, cam))
            {
                // InverseTransformPoint undoes the canvas scale, giving canvas units. That matches
                // anchoredPosition, because every widget is a direct child of the canvas, centred
                // by NewRect.
                Vector3 p3 = canvasRT.InverseTransformPoint(ray.GetPoint(dist));
                local = new Vector2(p3.x, p3.y);
                // The hit counts as on the glass only inside the 1600×800 canvas rectangle.
                onGlass = Mathf.Abs(local.x) <= 800f && Mathf.Abs(local.y) <= 400f;
            }
            if (onGlass)
            {
                // Going from the end of the list lets widgets built later win any overlap.
                for (int i = widgets.Count - 1; i >= 0; i--)
                {
                    Widget w = widgets[i];
                    Vector2 p = w.rt.anchoredPosition;
                    Vector2 half = w.rt.sizeDelta * 0.5f;
                    // A rectangular test with inclusive edges.
                    if (Mathf.Abs(local.x - p.x) <= half.x && Mathf.Abs(local.y - p.y) <= half.y)
                    {
                        hit = w;
                        break;
                    }
                }
            }

            // Tells the player controller whether the crosshair is over a control.
            PlayerController.CrosshairHot = hit != null;
            if (hit != lastHover)
            {
                // The hover sound plays only on entering a widget with a background; leaving a
                // control or moving onto the dial is silent.
                if (hit != null && hit.bg != null && HelmAudio.Instance != null)
                {
                    HelmAudio.Instance.Hover();
                }
                lastHover = hit;
            }

            bool click = MouseDown(0);
            bool hold = MouseHeld(0);

            // The gate is asked only when a click lands on a widget; clicks on empty glass never
            // reach StationGate.
            if (click && hit != null && !StationGate.TryUse(GateStation))
            {
                if (HelmAudio.Instance != null) HelmAudio.Instance.Error();
                // This press is consumed, so the refused control does not fire.
                click = false;
            }

            // Controls fire on press, not on release.
            if (click && hit != null)
            {
                pressed = hit;
                heldTime = 0f;
                nextRepeat = 0.4f;
                if (pressed.onClick != null)
                {
                    pressed.onClick();
                    // The dial has no background, so dragging it does not click.
                    if (HelmAudio.Instance != null && pressed.bg != null)
                    {
                        HelmAudio.Instance.Click();
                    }
                }
            }
            if (!hold)
            {
                // Releasing the button ends the press even if the crosshair has left the widget.
                pressed = null;
            }

            if (pressed != null)
            {
                // Scaled time, unlike the readout timer, so repeats stop while timeScale is 0.
                // With heldTime reaching 0.4 the first repeat fires and nextRepeat becomes 0.5.
                heldTime += Time.deltaTime;
                if (pressed.repeat && pressed.onClick != null && heldTime >= nextRepeat)
                {
                    // nextRepeat is measured from the current heldTime, so a slow frame gives one
                    // repeat rather than a burst of catch-up repeats.
                    nextRepeat = heldTime + 0.1f;
                    pressed.onClick();
                }
                if (pressed.onDrag != null && onGlass)
                {
                    // Drag positions are sent only while the aim is on the glass; subtracting the
                    // widget's centre gives DialDrag a vector from the dial's centre.
                    pressed.onDrag(local - pressed.rt.anchoredPosition);
                }
            }

            // Slow the look down while dragging the dial.
            PlayerController.LookScale =
                pressed != null && pressed.onDrag != null ? 0.35f : 1f;

            foreach (Widget w in widgets)
            {
                if (w.bg == null)
                {
                    continue;
                }
                // Active beats hover, which beats idle; the held widget is then lightened 20%
                // toward white.
                bool on = w.isActive != null && w.isActive();
                bool over = (w == hit);
                Color c = on ? w.active : (over ? w.hover : w.idle);
                if (w == pressed) c = Color.Lerp(c, Color.white, 0.2f);
                w.bg.color = c;
                // The inner fill makes "active" obvious even where the border stays dark.
                if (w.fill != null)
                {
                    // The fill is clear unless the control is active or hovered.
                    Color f = on ? w.fillOn : (over ? SnwStyle.FillHover : Color.clear);
                    if (w == pressed) f = Color.Lerp(f, Color.white, 0.25f);
                    w.fill.color = f;
                }
                if (w.label != null)
                {
                    // Dark text on active controls, white on hover, and the idle text colour
                    // otherwise.
                    w.label.color = on ? w.textActive : (over ? Color.white : w.textIdle);
                }
            }
        }

        private void UpdateReadouts(ShipState s, ShipController sc)
        {
            warpText.text = s.warpFactor > 0
                ? "WARP " + s.warpFactor
                : "WARP OFF";
            warpText.color = s.warpFactor > 0 ? Orange : Amber;

            engageLabel.text = s.warpFactor > 0
                ? "DROP TO IMPULSE"
                : "ENGAGE WARP " + selectedWarp;
            // The selected factor times sc.warpUnit: with a warpUnit of 250, warp 3 reads "WARP 3
            // = 750 U/S".
            warpInfo.text = "WARP " + selectedWarp + " = " + (selectedWarp * sc.warpUnit).ToString("N0", Inv) + " U/S";

            speedText.text = "SPEED  " + s.speed.ToString("N0", Inv) + " U/S";

            apStatus.text = s.autopilot ? "AUTOPILOT: " + sc.AutopilotStatus : "MANUAL CONTROL";
            apStatus.color = s.autopilot ? Orange : Amber;
            apLabel.text = s.autopilot ? "AUTOPILOT ON" : "AUTOPILOT";

            nowText.text = "NOW " + Deg(s.yaw);
            ordText.text = "ORD " + Deg(s.targetYaw);
            // Pitch is shown negated: a pitch of −10 reads "+10°".
            markText.text = "MARK " + Signed(-s.pitch) + "   ORD " + Signed(-s.targetPitch);
            // Positive z rotation on a canvas turns counter-clockwise, so negating the yaw turns
            // the needle clockwise: a yaw of 90 points it at the 090 label.
            needleNow.localRotation = Quaternion.Euler(0f, 0f, -s.yaw);
            needleOrd.localRotation = Quaternion.Euler(0f, 0f, -s.targetYaw);
            posText.text = "POS " + s.posX.ToString("N0", Inv) + " / " + s.posY.ToString("N0", Inv)
                           + " / " + s.posZ.ToString("N0", Inv);

            // When it returns false there is no target, and the placeholder text is shown instead.
            if (sc.GetTargetInfo(out SpaceBody tb, out float dist, out float bearing,
                                 out float mark, out float eta))
            {
                navInfo1.text = tb.name + "   DIST " + dist.ToString("N0", Inv);
                navInfo2.text = "BRG " + Deg(bearing) + "  MARK " + Signed(mark)
                                + "  ETA " + Eta(eta);
            }
            else
            {
                navInfo1.text = "NO TARGET SELECTED";
                navInfo2.text = "PICK A TARGET ABOVE";
            }

            // An alert shows for 6 s after sc.AlertTime; after that, or when the alert is empty,
            // the nominal message shows.
            bool fresh = !string.IsNullOrEmpty(sc.Alert) && Time.time - sc.AlertTime < 6f;
            if (fresh)
            {
                alertText.text = sc.Alert;
                // (int)(time × 3) % 2 changes every third of a second, so danger alerts alternate
                // red and warn colours; other alerts stay steadily blue.
                bool blink = !sc.AlertDanger || ((int)(Time.time * 3f) % 2 == 0);
                alertText.color = sc.AlertDanger ? (blink ? Red : Warn) : Blue;
            }
            else
            {
                alertText.text = "ALL SYSTEMS NOMINAL";
                alertText.color = SnwStyle.TextDim;
            }

            // The big overlay appears only for the first 3 s of a danger alert whose text contains
            // PROXIMITY or COLLISION; COLLISION wins when both appear.
            bool overlay = fresh && sc.AlertDanger && Time.time - sc.AlertTime < 3f &&
                           (sc.Alert.Contains("PROXIMITY") || sc.Alert.Contains("COLLISION"));
            // SetActive is called only when the state changes.
            if (overlay != alertOverlay.gameObject.activeSelf)
            {
                alertOverlay.gameObject.SetActive(overlay);
            }
            if (overlay)
            {
                alertBig.text = sc.Alert.Contains("COLLISION") ? "COLLISION ALERT" : "PROXIMITY ALERT";
                // Alpha pulses between 0.3 and 1.0 (0.65 ± 0.35) at 9 radians per second.
                alertBig.color = new Color(1f, 1f, 1f, 0.65f + 0.35f * Mathf.Sin(Time.time * 9f));
            }
        }

        // -------------------------------------------------------------------
        // Formatting.

        private static string Deg(float d)
        {
            // Wrapped into 0…360 before rounding: −90 becomes "270°", and 5.4 becomes "005°".
            int r = Mathf.RoundToInt(Mathf.Repeat(d, 360f));
            return r.ToString("000", Inv) + "°";
        }

        private static string Signed(float d)
        {
            int r = Mathf.RoundToInt(d);
            // −3.4 rounds to −3 and reads "−03°"; zero reads "+00°".
            return (r >= 0 ? "+" : "-") + Mathf.Abs(r).ToString("00", Inv) + "°";
        }

        /// <summary>Minutes:seconds, capped at 99:59; "--:--" when unknown.</summary>
        private static string Eta(float seconds)
        {
            if (seconds < 0f)
            {
                return "--:--";
            }
            // Capped at 5999 s, which is 99:59; 125.4 s rounds to 125 and reads "02:05".
            int total = Mathf.Min(5999, Mathf.RoundToInt(seconds));
            return (total / 60).ToString("00", Inv) + ":" + (total % 60).ToString("00", Inv);
        }

        // -------------------------------------------------------------------
        // Runtime UI construction.

        /// <summary>
        /// Create a GameObject with a RectTransform from the start, centred on its parent.
        /// </summary>
        private RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, new Type[] { typeof(RectTransform) });
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // With pivot and anchors at the centre, anchoredPosition is the rect's centre offset
            // from the parent's centre; UpdateAim's hit test relies on this.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        private Image AddImage(RectTransform rt, Sprite sprite, Color c, bool sliced)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            img.color = c;
            // The event system is not used; UpdateAim finds hits itself, so Unity UI raycasting
            // stays off.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Panel gives a sliced rounded pill background; Bar gives a plain unsliced rectangle.
        /// </summary>
        private RectTransform Panel(Transform parent, string name, Vector2 pos, Vector2 size, Color c)
        {
            RectTransform rt = NewRect(name, parent, pos, size);
            AddImage(rt, pill, c, true);
            return rt;
        }

        private RectTransform Bar(Transform parent, string name, Vector2 pos, Vector2 size, Color c)
        {
            RectTransform rt = NewRect(name, parent, pos, size);
            AddImage(rt, null, c, false);
            return rt;
        }

        private Text AddText(Transform parent, string s, int size, Color c, TextAnchor anchor, Vector2 pos, Vector2 box)
        {
            RectTransform rt = NewRect("Text", parent, pos, box);
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.color = c;
            t.alignment = anchor;
            // With both overflow modes set, text never wraps or clips to its box.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = s;
            return t;
        }

        private Widget AddButton(Transform parent, string text, Vector2 pos, Vector2 size,
                                 int fontSize, Action click, Func<bool> active = null)
        {
            RectTransform rt = NewRect("Button", parent, pos, size);
            // The background starts in the idle colour; UpdateAim recolours it, the fill and the
            // label every frame.
            Image bg = AddImage(rt, SnwStyle.ButtonSprite, Dim, true);
            Image fill = SnwStyle.AddButtonFill(rt);
            Text label = AddText(rt, text, fontSize, Amber, TextAnchor.MiddleCenter, Vector2.zero, size);
            Widget w = new Widget
            {
                rt = rt,
                bg = bg,
                fill = fill,
                label = label,
                onClick = click,
                isActive = active
            };
            // List order sets hit priority: later entries win in UpdateAim.
            widgets.Add(w);
            return w;
        }

        // -------------------------------------------------------------------

        /// <summary>
        /// Anti-aliased rounded square with the given corner radius, as a sprite whose
        /// border is the radius so it can be sliced.
        /// </summary>
        private static Sprite MakeRounded(int size, int radius)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // A signed distance to a rounded square. dx and dy measure how far the pixel
                    // lies past the inner square of half-extent half − radius, and dist is
                    // negative inside the shape.
                    float dx = Mathf.Abs(x + 0.5f - half) - (half - radius);
                    float dy = Mathf.Abs(y + 0.5f - half) - (half - radius);
                    float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude +
                                 Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // A one-pixel edge ramp. For size 64 and radius 8, the corner pixel has dx =
                    // dy = 7.5 and dist ≈ 10.6 − 8 = 2.6, so its alpha is 0.
                    byte a = (byte)(Mathf.Clamp01(0.5f - dist) * 255f);
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The border equals the radius on every side, so slicing keeps the corners unstretched
            // at any button size.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(radius, radius, radius, radius));
        }

        /// <summary>
        /// Anti-aliased ring or disc: alpha 1 between the two radii, a one-pixel ramp at
        /// each edge, alpha 0 outside.
        /// </summary>
        private static Sprite MakeDisc(int size, float outer, float inner)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            float half = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - half;
                    float dy = y + 0.5f - half;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // The product of an outer ramp and an inner ramp, each about one pixel wide.
                    // With inner 0 the second factor is 1 everywhere, giving a solid disc.
                    float a = Mathf.Clamp01(outer - dist + 0.5f) * Mathf.Clamp01(dist - inner + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f), 100f);
        }

        private static bool MouseDown(int button)
        {
            // Touch input counts as the left button, checked before the mouse.
            if (button == 0 && TouchState.ClickDown)
            {
                return true;
            }
            // Mouse.current is null when no mouse is present, which counts as not pressed.
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null)
            {
                return false;
            }
            return button == 0 ? mouse.leftButton.wasPressedThisFrame : mouse.rightButton.wasPressedThisFrame;
        }

        private static bool MouseHeld(int button)
        {
            if (button == 0 && TouchState.ClickHeld)
            {
                return true;
            }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null)
            {
                return false;
            }
            return button == 0 ? mouse.leftButton.isPressed : mouse.rightButton.isPressed;
        }

        private void Fail(string msg)
        {
            // failed stops Update; problem is what OnGUI shows.
            failed = true;
            problem = msg;
            Debug.LogError("[HelmPanel] " + msg);
        }

        private string problem = "";

        private void OnGUI()
        {
            if (!string.IsNullOrEmpty(problem))
            {
                // While problem is non-empty, a wrapped red label is drawn at (12, 140), 60% of
                // the screen wide, every GUI pass.
                GUIStyle warn = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
                warn.normal.textColor = new Color(1f, 0.35f, 0.3f);
                GUI.Label(new Rect(12f, 140f, Screen.width * 0.6f, 120f),
                          "HelmPanel: " + problem, warn);
            }
        }

        private void OnDestroy()
        {
            // Puts the player's static crosshair and look settings back, so a destroyed panel
            // doesn't leave the crosshair hot or looking slowed.
            PlayerController.CrosshairHot = false;
            PlayerController.LookScale = 1f;
        }
    }
}
