/*
 * Builds small world-space control screens: Create lays out a bezel, a dark slab and glow strips
 * as cube boxes, then adds a 1600 by 800 canvas scaled down to the requested width. AddText and
 * AddButton place UI elements on that canvas. Each button also gets a BoxCollider outside the
 * canvas, so it can be aimed at even while the canvas is off. Every frame Update turns the canvas
 * on or off by camera distance and, while it is on, repaints each button from its look and text
 * delegates. The two aimed objects are static, so whatever SetAimed stores highlights the matching
 * button on any panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    // A small world-space screen in the ship's SNW style: a dark slab in a raised
    // bezel with glowing edges, the shared frame and pill buttons. Each button
    // gets a collider so it can be aimed at, and the one reported through
    // SetAimed is highlighted. The canvas only runs while the camera is near.
    public class PanelButton
    {
        public RectTransform rt;
        /// <summary>
        /// bg is the pill background and fill the overlay; Paint recolours both every frame while
        /// the canvas is active.
        /// </summary>
        public Image bg, fill;
        public Text label;
        /// <summary>
        /// The collider object, compared by reference against the aimed lift and door objects to
        /// decide the hover state.
        /// </summary>
        public GameObject hit;
        /// <summary>
        /// Called on every repaint, so it should be cheap; null gives the default look.
        /// </summary>
        public Func<PanelLook> look;
        public Func<string> text;
    }

    public class DeckPanel : MonoBehaviour
    {
        public bool animate = true;
        const float Near = 10f;
        static Font font;
        /// <summary>
        /// Shared by all panels; a button is drawn as aimed if its hit object equals either one.
        /// </summary>
        static GameObject aimedLift, aimedDoor;
        GameObject canvasGo;
        Canvas canvas;
        RectTransform root;
        SnwDecor decor;
        float scale;

        public static void SetAimed(int slot, GameObject hit)
        {
            // Slot 0 stores the lift target; any other slot, not only 1, overwrites the door
            // target.
            if (slot == 0) aimedLift = hit; else aimedDoor = hit;
        }

        public static GameObject AimedDoor { get { return aimedDoor; } }

        static Font F
        {
            get
            {
                if (!font) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return font;
            }
        }

        // width in meters; panels are always a 2:1 rectangle
        public static DeckPanel Create(Transform parent, string name, Vector3 pos, float yaw,
                                       float width, string code, string title, string subtitle)
        {
            Transform n = DeckKit.Node(name, parent, pos, yaw);
            DeckPanel p = n.gameObject.AddComponent<DeckPanel>();
            // Meters per canvas unit; for example, width 0.8 gives 0.0005, so the 1600 by 800
            // canvas spans 0.8 by 0.4 m, matching h.
            p.scale = width / 1600f;
            float h = width * 0.5f;
            // Raised bezel around a dark slab, with a glowing strip top and bottom.
            Material bez = DeckKit.Mat(new Color(0.30f, 0.32f, 0.36f), 0.6f, 0.2f);
            Material slab = DeckKit.Mat(new Color(0.030f, 0.030f, 0.040f), 0.8f, 0.2f);
            Material glow = DeckKit.Glow(SnwStyle.EdgeGlow);
            // Everything sits at negative z, in front of the node: the slab face is at -0.032 and
            // the bezel's front at -0.056, so the bezel stands out past the slab.
            DeckKit.Box("Slab", n, new Vector3(0, 0, -0.016f), new Vector3(width + 0.02f, h + 0.02f, 0.032f), slab, false);
            DeckKit.Box("BezelTop", n, new Vector3(0, h * 0.5f + 0.02f, -0.028f), new Vector3(width + 0.08f, 0.04f, 0.056f), bez, false);
            DeckKit.Box("BezelBottom", n, new Vector3(0, -h * 0.5f - 0.02f, -0.028f), new Vector3(width + 0.08f, 0.04f, 0.056f), bez, false);
            foreach (float s in new[] { -1f, 1f })
                DeckKit.Box("BezelSide", n, new Vector3(s * (width * 0.5f + 0.02f), 0, -0.028f), new Vector3(0.04f, h, 0.056f), bez, false);
            DeckKit.Box("GlowTop", n, new Vector3(0, h * 0.5f - 0.008f, -0.037f), new Vector3(width - 0.02f, 0.006f, 0.008f), glow, false);
            DeckKit.Box("GlowBottom", n, new Vector3(0, -h * 0.5f + 0.008f, -0.037f), new Vector3(width - 0.02f, 0.006f, 0.008f), glow, false);
            p.canvasGo = new GameObject("Screen", typeof(RectTransform));
            p.canvasGo.transform.SetParent(n, false);
            // The canvas lies at -0.034, just in front of the slab face at -0.032, so it is not
            // hidden inside the slab, and behind the glow strips, which reach -0.041.
            p.canvasGo.transform.localPosition = new Vector3(0, 0, -0.034f);
            p.canvas = p.canvasGo.AddComponent<Canvas>();
            p.canvas.renderMode = RenderMode.WorldSpace;
            // A higher dynamic pixels-per-unit gives text on the tiny world-space scale more
            // resolution.
            p.canvasGo.AddComponent<CanvasScaler>().dynamicPixelsPerUnit = 2f;
            p.root = (RectTransform)p.canvasGo.transform;
            p.root.sizeDelta = new Vector2(1600, 800);
            p.root.localScale = Vector3.one * p.scale;
            p.decor = SnwStyle.Frame(p.root, code, title, subtitle);
            // Created inactive; the first Update runs its distance check at once, because the
            // timer starts at zero.
            p.canvasGo.SetActive(false);
            return p;
        }

        public Text AddText(string s, int size, Color c, TextAnchor anchor, Vector2 pos, Vector2 box)
        {
            RectTransform r = NewRect("Text", root, pos, box);
            Text t = r.gameObject.AddComponent<Text>();
            t.font = F; t.fontSize = size; t.color = c; t.alignment = anchor;
            // Overflow on both axes means text is never wrapped or clipped by its box, which only
            // sets the centre.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = s;
            return t;
        }

        public PanelButton AddButton(string text, Vector2 pos, Vector2 size, int fontSize,
                                     Func<PanelLook> look, Func<string> dynamicText = null)
        {
            RectTransform r = NewRect("Button", root, pos, size);
            Image bg = SnwStyle.Img(r, SnwStyle.ButtonSprite, SnwStyle.ButtonIdle, true);
            Image fill = SnwStyle.AddButtonFill(r);
            // Built on the root and then moved under the button; SetParent with false keeps the
            // anchored position, so it has to be reset to zero to centre the label on the button.
            Text t = AddText(text, fontSize, SnwStyle.Text, TextAnchor.MiddleCenter, pos, size);
            t.transform.SetParent(r, false);
            t.rectTransform.anchoredPosition = Vector2.zero;
            GameObject h = new GameObject("Hit");
            h.transform.SetParent(transform, false);
            // The collider hangs on the panel node, not on the canvas, so it stays active when the
            // canvas is off; canvas units times scale give metres, for example pos (400, -200) at
            // scale 0.0005 lands at (0.2, -0.1).
            h.transform.localPosition = new Vector3(pos.x * scale, pos.y * scale, -0.05f);
            // 0.06 deep around z -0.05, spanning -0.08 to -0.02, so it covers the screen and bezel
            // front.
            h.AddComponent<BoxCollider>().size = new Vector3(size.x * scale, size.y * scale, 0.06f);
            PanelButton b = new PanelButton { rt = r, bg = bg, fill = fill, label = t,
                                              hit = h, look = look, text = dynamicText };
            buttons.Add(b);
            return b;
        }

        static RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            GameObject g = new GameObject(name, typeof(RectTransform));
            RectTransform r = (RectTransform)g.transform;
            r.SetParent(parent, false);
            // Centre pivot and anchors make pos an offset from the canvas centre, which the hit
            // collider placement relies on.
            r.pivot = r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return r;
        }

        readonly List<PanelButton> buttons = new List<PanelButton>();
        float timer;

        void Update()
        {
            timer -= Time.unscaledDeltaTime;
            if (timer <= 0f)
            {
                // jittered so panels do not all check on the same frame; beyond
                // Near the canvas is switched off
                timer = 0.25f + UnityEngine.Random.value * 0.05f;
                Camera cam = Camera.main;
                // Compared squared, so the test is against 100 and no square root is taken.
                bool near = cam && (cam.transform.position - transform.position).sqrMagnitude < Near * Near;
                if (near != canvasGo.activeSelf)
                {
                    canvasGo.SetActive(near);
                    // The world camera is set only when the canvas turns on, taking whichever
                    // camera is main at that moment.
                    if (near) canvas.worldCamera = cam;
                }
            }
            // Beyond Near nothing is painted or animated, so distant panels cost only the
            // countdown.
            if (!canvasGo.activeSelf) return;
            if (animate && decor != null) decor.Tick();
            for (int i = 0; i < buttons.Count; i++) Paint(buttons[i]);
        }

        static void Paint(PanelButton b)
        {
            // a null look paints the idle state, a null text leaves the label as
            // it is
            PanelLook lk = b.look != null ? b.look() : default(PanelLook);
            // On and RedOn both count as pressed, and Red and RedOn both use the red palette;
            // pressed wins over aimed, and aimed wins over idle.
            bool on = lk == PanelLook.On || lk == PanelLook.RedOn;
            bool red = lk == PanelLook.Red || lk == PanelLook.RedOn;
            bool aimed = b.hit == aimedLift || b.hit == aimedDoor;
            Color idle = red ? SnwStyle.RedIdle : SnwStyle.ButtonIdle;
            Color hover = red ? SnwStyle.RedHover : SnwStyle.ButtonHover;
            // For example, RedOn while aimed gives bg RedHover, fill FillRedOn and label DarkText;
            // the aim has no effect once the button is pressed.
            b.bg.color = on ? (red ? SnwStyle.RedHover : SnwStyle.ButtonOn) : aimed ? hover : idle;
            b.fill.color = on
                ? (red ? SnwStyle.FillRedOn : SnwStyle.FillOn)
                : aimed ? SnwStyle.FillHover : new Color(0f, 0f, 0f, 0f);
            b.label.color = on ? SnwStyle.DarkText
                : aimed ? Color.white
                : red ? new Color(1f, 0.72f, 0.68f) : SnwStyle.Text;
            if (b.text != null)
            {
                string s = b.text();
                // The label is only assigned when the string differs, so an unchanged label is not
                // re-set every frame.
                if (b.label.text != s) b.label.text = s;
            }
        }
    }
}
