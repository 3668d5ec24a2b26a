using UnityEngine;

namespace Enterprise.Ship
{
    /// <summary>
    /// The space outside the ship, as seen on the viewscreen.
    ///
    /// How it works: a little camera looks out at a handful of planet TEXTURES.
    /// Each body is a sphere wearing an image, placed along the line from the
    /// ship to where that body really is. As you turn the ship the camera turns
    /// with it and the worlds drift past. The camera's picture is drawn onto the
    /// viewscreen. A starfield skybox sits behind everything. Only the star glows
    /// by its own emission and is left un-spun.
    /// </summary>
    public class SpaceView : MonoBehaviour
    {
        public static SpaceView Instance { get; private set; }

        public float baseFov = 24f;       // a narrow lens
        [HideInInspector] public float fovBoost; // extra FOV while warping (WarpEffect)

        Transform root;
        Camera cam;
        RenderTexture rt;
        Light sunLight;

        class Visual
        {
            public SpaceBody body;
            public Transform t;
            public Transform halo;    // soft glow / atmosphere billboard
            public float spin;
        }
        readonly System.Collections.Generic.List<Visual> visuals
            = new System.Collections.Generic.List<Visual>();
        Visual sunVisual;

        // soft procedural textures for the sprite halos and the star's glow
        Texture2D glowTex, haloTex;

        /// <summary>
        /// Worked example: a body 9,000 m away is placed 9 units out, and a 1,500 m radius gives a
        /// sphere 3 units across.
        /// </summary>
        const float K = 0.001f;           // world (m) -> display uses 1 km = 1 unit
        string problem = "";

        public Camera Cam => cam;

        void Awake() { Instance = this; }

        void Start()
        {
            try { Setup(); }
            catch (System.Exception e)
            {
                Fail("Setup error: " + e.Message);
                Debug.LogException(e);
            }
        }

        void Setup()
        {
            var screen = FindViewscreen();
            if (screen == null)
            {
                Fail("Could not find the viewscreen. Run Enterprise > Rebuild Entire "
                     + "Bridge, then press Play again.");
                return;
            }

            var stars  = Resources.Load<Texture2D>("Space/Stars");
            var planet = Resources.Load<Texture2D>("Space/Planet");
            var gas    = Resources.Load<Texture2D>("Space/Gas");
            var moon   = Resources.Load<Texture2D>("Space/Moon");
            if (stars == null || planet == null || gas == null)
                Note("Some textures are missing in Assets/Resources/Space (run "
                     + "Enterprise > Generate Space Assets). Using plain colours for now.");

            // ---- root + camera, well away from everything else ---------------
            root = new GameObject("SpaceRoot").transform;
            // The space scene sits far from the bridge, so the main camera does not see its bodies
            // and the space camera does not see the bridge.
            root.position = new Vector3(5000f, 5000f, 5000f);

            var camGo = new GameObject("SpaceCamera");
            camGo.transform.SetParent(root, false);
            cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = baseFov;
            cam.nearClipPlane = 0.02f;
            // With K, the 400-unit far plane means bodies beyond 400 km of the ship are hidden;
            // LateUpdate uses this same value to switch bodies off.
            cam.farClipPlane = 400f;
            // A lower depth renders first, so the texture is filled before the main camera draws
            // the viewscreen that shows it.
            cam.depth = -100f;                       // render before the main camera
            // The 2048 by 384 target is about 5.3 to 1, so the viewscreen mesh should have a
            // similar shape or the picture stretches.
            rt = new RenderTexture(2048, 384, 24, RenderTextureFormat.ARGBHalf); // wide (much wider than tall)
            rt.antiAliasing = 4;
            cam.targetTexture = rt;

            // --- backdrop: the starfield image across the whole sky. The
            // Panoramic skybox material wraps a flat equirectangular image
            // around the camera.
            var starShader = Shader.Find("Skybox/Panoramic");
            if (stars != null && starShader != null)
            {
                var skyMat = new Material(starShader);
                skyMat.SetTexture("_MainTex", stars);
                skyMat.SetFloat("_Exposure", 1.5f);
                cam.clearFlags = CameraClearFlags.Skybox;
                var sky = camGo.AddComponent<Skybox>();
                sky.material = skyMat;
            }
            else
            {
                cam.clearFlags = CameraClearFlags.SolidColor;  // fallback: black
                cam.backgroundColor = Color.black;
            }

            // soft glows for sprite halos (a star's corona, a world's edge haze).
            glowTex = MakeGlowTexture(128, false);  // soft round glow
            haloTex = MakeGlowTexture(128, true);   // thin atmosphere ring

            // --- the worlds: two planets, a moon circling the first, and the star.
            SpaceBodies.All.Clear();              // positions get refilled from the system here
            var p1 = AddBody("ALPHA I", new Vector3(2600f, -900f, 9000f), 1500f, planet,
                new Color(0.2f, 0.45f, 0.9f), isStar: false, spin: 1.5f,
                haloColor: new Color(0.35f, 0.6f, 1f, 0.55f));
            // Its own position is left at zero because the orbit fields below give its place
            // around ALPHA I.
            var alphaMoon = AddBody("ALPHA I MOON", Vector3.zero, 420f, moon,
                new Color(0.55f, 0.55f, 0.55f), isStar: false, spin: 0.6f, haloColor: Color.clear);
            alphaMoon.parent = p1;       // circles ALPHA I
            alphaMoon.orbitRadius = 3800f;
            alphaMoon.orbitPeriod = 100f;
            alphaMoon.orbitPhase = 0.8f;
            AddBody("ALPHA II", new Vector3(16000f, 2500f, 26000f), 3200f, gas,
                new Color(0.85f, 0.55f, 0.3f), isStar: false, spin: 0.8f,
                haloColor: new Color(1f, 0.7f, 0.4f, 0.35f));
            AddBody("ALPHA (STAR)", new Vector3(-45000f, 6000f, 8000f), 5000f,
                null, Color.white, isStar: true, spin: 0f,
                haloColor: new Color(1f, 0.85f, 0.55f, 0.9f));

            // a Starbase, tinted steel and given a glow
            AddBody("STARBASE 1", new Vector3(7800f, -300f, 5500f), 350f,
                Enterprise.Missions.StarbaseTexture.Make(),
                new Color(0.75f, 0.8f, 0.9f), isStar: false, spin: 0.6f,
                haloColor: new Color(0.5f, 0.7f, 1f, 0.35f));

            // a point light that sits on the star
            var sunGo = new GameObject("SunLight");
            sunGo.transform.SetParent(root, false);
            sunLight = sunGo.AddComponent<Light>();
            sunLight.type = LightType.Point;
            // The range is in display units, about 150 km of space, so only bodies that close to
            // the star are lit by it.
            sunLight.range = 150f;
            sunLight.intensity = 3200f;
            sunLight.color = new Color(1f, 0.95f, 0.85f);
            sunLight.shadows = LightShadows.None;

            // ---- show the camera's picture on the viewscreen ------------------
            var mat = screen.material;
            // URP Lit reads _BaseMap instead of the main texture, so both are set to cover either
            // shader.
            mat.mainTexture = rt;
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", rt);
            Debug.Log("[SpaceView] Space is live on the viewscreen (" + SpaceBodies.All.Count + " bodies).");
        }

        // The viewscreen plane: found by its name "Viewscreen", or else by its
        // SpaceScreen material.
        static Renderer FindViewscreen()
        {
            // The name lookup only finds active objects; the material search after it also
            // includes inactive ones.
            var byName = GameObject.Find("Viewscreen");
            if (byName != null)
            {
                var r = byName.GetComponent<Renderer>();
                if (r != null) return r;
            }
            foreach (var r in Object.FindObjectsByType<Renderer>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (r.sharedMaterial != null && r.sharedMaterial.name == "SpaceScreen") return r;
            }
            return null;
        }

        SpaceBody AddBody(string name, Vector3 pos, float radius, Texture tex,
                          Color tint, bool isStar, float spin, Color haloColor)
        {
            var body = new SpaceBody { name = name, basePos = pos, radius = radius, isStar = isStar };
            SpaceBodies.All.Add(body);

            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            // Colliders are removed because these spheres are only for show and should never
            // collide.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(root, false);
            go.transform.localScale = Vector3.one * radius * 2f * K;   // radius is in metres

            var shader = Shader.Find("Universal Render Pipeline/Lit");
            // This fallback covers projects that are not running URP.
            if (shader == null) shader = Shader.Find("Standard");
            var mat = new Material(shader);
            if (isStar)
            {
                // The star's base colour is black so that its colour comes only from emission and
                // scene lighting cannot shade it.
                mat.color = Color.black;
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.black);
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", new Color(1f, 0.88f, 0.6f) * 6f);
            }
            else if (tex != null)
            {
                mat.mainTexture = tex;
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);
            }
            else
            {
                mat.color = tint;
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);
            }
            go.GetComponent<Renderer>().sharedMaterial = mat;

            var v = new Visual { body = body, t = go.transform, spin = spin };

            // a soft billboard around the body: the star's corona, and a world's
            // atmosphere glow
            if (haloColor.a > 0.01f)
            {
                // A star's corona is five times the star's width; a world's atmosphere ring is
                // 1.22 times, so the rim sits just outside the sphere.
                float haloSize = radius * 2f * K * (isStar ? 5f : 1.22f);
                v.halo = MakeBillboard(name + " glow", isStar ? glowTex : haloTex,
                                       haloColor, haloSize);
            }

            visuals.Add(v);
            if (isStar) sunVisual = v;
            return body;
        }

        /// <summary>A flat card that is turned to face the camera (a sprite we already have a shader for).</summary>
        Transform MakeBillboard(string name, Texture2D tex, Color color, float size)
        {
            var shader = Shader.Find("Sprites/Default");
            // With no sprite shader the body simply has no halo; callers check halo for null.
            if (shader == null) return null;

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(root, false);
            go.transform.localScale = Vector3.one * size;

            var mat = new Material(shader);
            mat.mainTexture = tex;
            mat.color = color;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// A soft circular glow (or, with ring=true, a glowing rim), as a white
        /// texture whose alpha carries the shape.
        /// </summary>
        static Texture2D MakeGlowTexture(int size, bool ring)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    // Sampling at pixel centres keeps the glow symmetric; d goes past 1 in the
                    // corners, where the alpha clamps to zero.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / c;  // 0 centre .. 1 edge
                    float a;
                    if (ring)
                    {
                        // The ring peaks at d = 0.84 and fades to zero 0.16 either side, e.g. d =
                        // 0.76 gives a = 0.5 before squaring, 0.25 after.
                        a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.84f) / 0.16f);
                        a *= a;                                  // squared: crisper rim
                    }
                    else
                    {
                        a = Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f);  // sharp centre falloff
                    }
                    // The colour is white so that the sprite material's colour alone sets the
                    // tint.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        void LateUpdate()
        {
            var mgr = ShipManager.Instance;
            // Exits until Setup has reached the star, so a failed setup leaves the view static
            // rather than throwing every frame.
            if (mgr == null || cam == null || sunVisual == null) return;
            var s = mgr.State;

            // look where the ship is looking (degrees, in the ship's local frame)
            cam.transform.localRotation = Quaternion.Euler(s.pitch, s.yaw, 0f);

            // narrow lens, widened while warping
            cam.fieldOfView = baseFov + fovBoost;

            float now = SpaceBodies.Now;
            Vector3 shipPos = new Vector3(s.posX, s.posY, s.posZ);

            foreach (var v in visuals)
            {
                // where the body really is, seen from the ship
                Vector3 offset = v.body.PositionAt(now) - shipPos;

                // only draw bodies that are within reach of the ship
                bool near = offset.magnitude * K < cam.farClipPlane;
                // SetActive is only called when the state changes, so a body is not toggled again
                // every frame.
                if (v.t.gameObject.activeSelf != near)
                    v.t.gameObject.SetActive(near);
                if (v.halo != null && v.halo.gameObject.activeSelf != near)
                    v.halo.gameObject.SetActive(near);
                if (!near) continue;

                v.t.localPosition = offset * K;   // out from the camera, scaled down
                // Spin is in degrees per second about the body's own up axis.
                if (v.spin != 0f) v.t.Rotate(Vector3.up, v.spin * Time.deltaTime, Space.Self);
                if (v.halo != null)
                {
                    // keep the halo on its body, always facing the camera
                    v.halo.localPosition = offset * K;
                    v.halo.rotation = cam.transform.rotation;   // face the eye
                }
            }

            // the sun's light comes from the star itself
            bool sunNear = sunVisual.t.gameObject.activeSelf;
            sunLight.enabled = sunNear;
            if (sunNear)
                sunLight.transform.localPosition = sunVisual.t.localPosition;
        }

        void Fail(string msg)
        {
            problem = msg;
            Debug.LogError("[SpaceView] " + msg);
        }
        void Note(string msg)
        {
            // A note overwrites any earlier problem text, so only the latest message is shown.
            problem = msg;
            Debug.LogWarning("[SpaceView] " + msg);
        }
        void OnGUI()
        {
            if (string.IsNullOrEmpty(problem)) return;
            var style = new GUIStyle(GUI.skin.label)
                { fontSize = 16, wordWrap = true };
            style.normal.textColor = new Color(1f, 0.35f, 0.3f);
            GUI.Label(new Rect(12f, 12f, Screen.width * 0.6f, 120f),
                      "SpaceView: " + problem, style);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Released so that GPU memory is freed when the view goes away.
            if (rt != null) rt.Release();
        }
    }
}
