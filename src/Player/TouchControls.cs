/*
 * Provides on-screen touch input on mobile platforms. On desktop, ST_TOUCH=1 turns mouse input
 * into simulated touches. Each frame the results are written into the static TouchState. Boot
 * creates one persistent instance after the first scene loads, and Awake builds an overlay canvas
 * with a stick ring, a knob and ten buttons. Update runs in this order: scale and Screen.safeArea
 * insets, Decide for button visibility and rectangles, ReadTouches to route each finger by what it
 * first landed on, UpdateKeyboard to turn system keyboard edits into typing, then Draw. LateUpdate
 * calls TouchState.EndFrame after every Update has run.
 */
using System.Collections.Generic;
using Enterprise.Carry;
using Enterprise.Menu;
using Enterprise.Missions;
using Enterprise.Padd;
using Enterprise.Ship;
using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UI;

namespace Enterprise.Player
{
    // Runs on a touchscreen device, or anywhere with ST_TOUCH=1, where touches are
    // simulated with the mouse. It feeds TouchState from an on-screen stick, a look area
    // and buttons.
    [DefaultExecutionOrder(-200)]
    public class TouchControls : MonoBehaviour
    {
        /// <summary>
        /// Button ids: Press maps each one to a TouchState flag, and Decide uses them to choose
        /// visibility and labels.
        /// </summary>
        enum B { Use, Jump, Duck, Raise, Eat, Drop, Padd, Net, Chat, Talk }
        /// <summary>
        /// Gives the role a finger took when it landed; it keeps that role until it lifts, even if
        /// it slides into another region.
        /// </summary>
        enum Kind { Stick, Look, Button, Pointer }
        /// <summary>
        /// dx is measured in from the right edge, and dy up from the bottom (or down from the top
        /// when top is set). Decide recomputes rect every frame in canvas units.
        /// </summary>
        class Btn
        {
            public B id;
            public string label;
            public bool top;
            public float dx, dy, w, h;
            public bool visible, down, on;
            public Rect rect;
            public RectTransform rt;
            public Image outline, fill;
            public Text text;
        }
        /// <summary>
        /// center is the landing point in screen pixels and acts as the stick origin. travel sums
        /// the per-frame delta lengths so a tap can be told from a drag.
        /// </summary>
        class Finger
        {
            public Kind kind;
            public int btn;
            public Vector2 start, center, now;
            public float startTime, travel;
        }

        /// <summary>
        /// Given in canvas units; it is multiplied by scale wherever it is compared with pixel
        /// offsets.
        /// </summary>
        const float StickRadius = 110f;
        /// <summary>
        /// Multiplies each frame's pixel delta before it is added to TouchState.Look.
        /// </summary>
        const float LookSpeed = 0.08f;

        readonly List<Btn> buttons = new List<Btn>();
        /// <summary>
        /// Keyed by touchId so a finger keeps its role between frames; an entry is removed when its
        /// touch ends or is canceled.
        /// </summary>
        readonly Dictionary<int, Finger> fingers = new Dictionary<int, Finger>();
        RectTransform ring, knob;
        Image ringImage, knobImage;
        Canvas canvas;
        /// <summary>
        /// scale turns screen pixels into the 1080-high canvas units, and width is the canvas width
        /// in those units. A 2400x1080 screen gives scale 1 and width 2400.
        /// </summary>
        float scale = 1f, width = 1920f;
        /// <summary>
        /// Margins of Screen.safeArea, in canvas units.
        /// </summary>
        float insetL, insetR, insetT, insetB;

        bool pointerMode;
        bool stickActive;
        Vector2 stickCenter, stickVec;

        /// <summary>
        /// Built once on first use and shared through these static fields.
        /// </summary>
        static Sprite ringSprite, knobSprite;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Creates at most one instance; on desktop it exits unless the variable is exactly
            // "1".
            bool forced = System.Environment.GetEnvironmentVariable("ST_TOUCH") == "1";
            if (!Application.isMobilePlatform && !forced) return;
            if (FindFirstObjectByType<TouchControls>() != null) return;

            // A desktop build has no touchscreen. Simulation turns mouse input into touches.
            if (!Application.isMobilePlatform) TouchSimulation.Enable();

            new GameObject("TouchControls").AddComponent<TouchControls>();
        }

        void Awake()
        {
            // OnDestroy clears this flag again, along with Move, Run and Crouch.
            TouchState.Active = true;
            DontDestroyOnLoad(gameObject);
            UiKit.InitFont();

            var go = new GameObject("TouchCanvas");
            go.transform.SetParent(transform, false);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 60 draws this overlay above canvases with a lower order.
            canvas.sortingOrder = 60;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matching height fully keeps the canvas 1080 units tall, which is what Update's scale
            // and width formulas assume.
            scaler.matchWidthOrHeight = 1f;

            // The ring is 220 units wide, so its radius equals StickRadius.
            ring = MakeImage(go.transform, "StickRing", Circle(false), out ringImage, 220f);
            knob = MakeImage(go.transform, "StickKnob", Circle(true), out knobImage, 92f);

            // Arguments are dx, dy, width and height in canvas units. Bottom buttons form a grid
            // from the lower-right corner, and top buttons line the upper-right edge.
            Add(B.Use, "USE", false, 50, 60, 170, 110);
            Add(B.Jump, "JUMP", false, 50, 190, 170, 80);
            Add(B.Duck, "DUCK", false, 240, 60, 110, 80);
            Add(B.Raise, "RAISE", false, 240, 160, 110, 80);
            Add(B.Drop, "DROP", false, 370, 60, 110, 80);
            Add(B.Eat, "EAT", false, 370, 160, 110, 80);
            Add(B.Padd, "PADD", true, 40, 40, 110, 62);
            Add(B.Net, "NET", true, 165, 40, 90, 62);
            Add(B.Chat, "CHAT", true, 270, 40, 100, 62);
            Add(B.Talk, "TALK", true, 385, 40, 100, 62);
        }

        void OnDestroy()
        {
            TouchState.Active = false;
            TouchState.Move = Vector2.zero;
            TouchState.Run = TouchState.Crouch = false;
        }

        /// <summary>
        /// Anchored at the bottom-left corner with a centred pivot, so anchoredPosition is the
        /// image centre in canvas units.
        /// </summary>
        RectTransform MakeImage(Transform parent, string name, Sprite sprite, out Image img, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            return rt;
        }

        /// <summary>
        /// Builds a button from an outline image, a fill child and a label child, both children
        /// stretched over the button. The pivot and anchors sit at the bottom-left, so Decide's
        /// rect.position can be used directly as anchoredPosition.
        /// </summary>
        void Add(B id, string label, bool top, float dx, float dy, float w, float h)
        {
            var b = new Btn { id = id, label = label, top = top, dx = dx, dy = dy, w = w, h = h };
            var go = new GameObject("Btn_" + label, typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            b.rt = (RectTransform)go.transform;
            b.rt.anchorMin = b.rt.anchorMax = Vector2.zero;
            b.rt.pivot = Vector2.zero;
            b.rt.sizeDelta = new Vector2(w, h);

            b.outline = go.AddComponent<Image>();
            b.outline.sprite = SnwStyle.ButtonSprite;
            b.outline.type = Image.Type.Sliced;
            b.outline.raycastTarget = false;

            var fillGo = new GameObject("Fill", typeof(RectTransform));
            fillGo.transform.SetParent(go.transform, false);
            var fillRt = (RectTransform)fillGo.transform;
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            b.fill = fillGo.AddComponent<Image>();
            b.fill.sprite = SnwStyle.SolidSprite;
            b.fill.type = Image.Type.Sliced;
            b.fill.raycastTarget = false;

            var txtGo = new GameObject("Label", typeof(RectTransform));
            txtGo.transform.SetParent(go.transform, false);
            var txtRt = (RectTransform)txtGo.transform;
            txtRt.anchorMin = Vector2.zero;
            txtRt.anchorMax = Vector2.one;
            txtRt.offsetMin = txtRt.offsetMax = Vector2.zero;
            b.text = txtGo.AddComponent<Text>();
            b.text.font = UiKit.font;
            // USE, at 110 units, is the only button tall enough for the larger font.
            b.text.fontSize = h > 100f ? 40 : 28;
            b.text.alignment = TextAnchor.MiddleCenter;
            b.text.horizontalOverflow = HorizontalWrapMode.Overflow;
            b.text.raycastTarget = false;
            b.text.text = label;
            buttons.Add(b);
        }

        /// <summary>
        /// Draws a 128-pixel disc once for each kind and caches it. Alpha fades across the
        /// outermost pixel through c - r clamped to 0..1. The knob uses 55% alpha throughout, and
        /// the ring is full strength in its outer 3.5 pixels and 7% inside. For a centre pixel r is
        /// about 0.71, edge is 1, and ring alpha is 0.07.
        /// </summary>
        static Sprite Circle(bool solid)
        {
            var s = solid ? knobSprite : ringSprite;
            if (s != null) return s;
            var d = 128;
            var tex = new Texture2D(d, d, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[d * d];
            float c = d / 2f;
            for (int y = 0; y < d; y++)
                for (int x = 0; x < d; x++)
                {
                    float r = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                    float edge = Mathf.Clamp01(c - r);
                    float a;
                    if (solid) a = edge * 0.55f;
                    else a = edge * (r > c - 3.5f ? 1f : 0.07f);
                    // Pixels are white so the Image colours set in Draw tint them.
                    px[y * d + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            tex.SetPixels32(px);
            tex.Apply();
            // The on-screen size comes from MakeImage's sizeDelta, not from the 100 pixels per
            // unit.
            s = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), 100f);
            if (solid) knobSprite = s; else ringSprite = s;
            return s;
        }

        void Update()
        {
            // Virtual canvas width equals the physical width divided by the scale factor.
            scale = Mathf.Max(0.01f, Screen.height / 1080f);
            width = Screen.width / scale;

            // Screen.safeArea is in pixels from the bottom-left. A 96-pixel left notch at scale
            // 1.333 gives insetL 72.
            var safe = Screen.safeArea;
            insetL = safe.xMin / scale;
            insetR = (Screen.width - safe.xMax) / scale;
            insetB = safe.yMin / scale;
            insetT = (Screen.height - safe.yMax) / scale;

            // An unlocked cursor means a menu or the PADD is on screen.
            pointerMode = Cursor.lockState != CursorLockMode.Locked;
            // Decide runs before ReadTouches so a new finger is tested against this frame's
            // visible buttons and rectangles.
            Decide();
            ReadTouches();
            UpdateKeyboard();
            Draw();
        }

        /// <summary>
        /// Holds the keyboard text from the last check, which the next check compares against.
        /// </summary>
        string keyboardText = "";
        TouchScreenKeyboard keyboard;
        /// <summary>
        /// Sets the earliest unscaled time at which the keyboard may reopen after closing.
        /// </summary>
        float keyboardReopenAt;

        // The on-screen keyboard is open while the game wants typed text: captured keys,
        // or the PADD asking for text, and the game not frozen.
        void UpdateKeyboard()
        {
            var padd = PaddHost.Instance;
            bool wants = !GameFreeze.Frozen
                && (PadInput.KeysCaptured || (padd != null && padd.WantsText));
            if (!wants)
            {
                // Closing on this path raises neither Enter nor Escape.
                if (keyboard != null) { keyboard.active = false; keyboard = null; }
                return;
            }

            if (keyboard == null)
            {
                // Not straight away after it closed, so the closing tap does not reopen it.
                if (Time.unscaledTime < keyboardReopenAt) return;
                // The keyboard opens empty, so keyboardText is reset to match, and the diff only
                // sees text typed from now on.
                keyboard = TouchScreenKeyboard.Open("", TouchScreenKeyboardType.Default, false);
                keyboardText = "";
                return;
            }

            // Compare with the previous text: everything after the common prefix that was
            // removed becomes backspaces, and everything new after it is typed.
            string text = keyboard.text ?? "";
            if (text != keyboardText)
            {
                int same = 0;
                // Example: from "warp" to "wand" the common prefix is 2, so 2 backspaces are
                // queued and "nd" is typed.
                while (same < keyboardText.Length && same < text.Length && keyboardText[same] == text[same])
                    same++;
                TouchState.Backspaces += keyboardText.Length - same;
                if (text.Length > same) TouchState.Type(text.Substring(same));
                keyboardText = text;
            }

            var st = keyboard.status;
            // Done sends Enter and drops the keyboard. A new one opens after the wait if text is
            // still wanted.
            if (st == TouchScreenKeyboard.Status.Done)
            {
                TouchState.Enter = true;
                keyboard = null;
                keyboardReopenAt = Time.unscaledTime + 0.25f;
            }
            else if (st == TouchScreenKeyboard.Status.Canceled || st == TouchScreenKeyboard.Status.LostFocus)
            {
                // Dismissing the keyboard counts as escape.
                TouchState.Escape = true;
                keyboard = null;
                keyboardReopenAt = Time.unscaledTime + 0.5f;
            }
        }

        /// <summary>
        /// LateUpdate follows every Update, so flags set this frame are visible to other scripts'
        /// Update before EndFrame is called.
        /// </summary>
        void LateUpdate()
        {
            TouchState.EndFrame();
        }

        /// <summary>
        /// Sets each button's visibility, label, rectangle and toggle state from the carried items
        /// and pointer mode.
        /// </summary>
        void Decide()
        {
            var cm = CarryManager.Instance;
            var left = cm != null ? cm.LeftItem : null;
            var right = cm != null ? cm.RightItem : null;
            bool holding = left != null || right != null;
            // Prefers the right item if it is raised, then the left one. EAT appears only when
            // that raised item is a ReplicaItem that can be bitten.
            var raised = right != null && right.Raised ? right : left != null && left.Raised ? left : null;
            var bite = raised as ReplicaItem;
            bool canBite = bite != null && bite.CanBite;

            foreach (var b in buttons)
            {
                switch (b.id)
                {
                    // Hidden while a menu or the PADD takes the pointer.
                    case B.Use:
                    case B.Jump:
                    case B.Duck:
                    case B.Chat:
                    case B.Talk:
                        b.visible = !pointerMode;
                        break;
                    // The carrying buttons only exist while there is something to carry.
                    case B.Raise:
                        b.visible = !pointerMode && holding;
                        b.label = raised != null ? "LOWER" : "RAISE";
                        break;
                    case B.Drop:
                        b.visible = !pointerMode && holding;
                        break;
                    case B.Eat:
                        b.visible = !pointerMode && canBite;
                        b.label = bite != null && bite.IsDrink ? "SIP" : "EAT";
                        break;
                    // PADD and NET reach this case, so they stay visible even in pointer mode.
                    default:
                        b.visible = true;
                        break;
                }

                // Layout is in canvas units from the bottom-left, measured from the inset edges.
                // With width 2400 and no insets, USE lands at x 2180, y 60, and PADD at y 1080 -
                // 40 - 62 = 978.
                float right0 = width - insetR;
                float bottom = insetB, top = 1080f - insetT;
                float x = b.top ? right0 - b.dx - b.w : right0 - b.dx - b.w;
                float y = b.top ? top - b.dy - b.h : bottom + b.dy;
                b.rect = new Rect(x, y, b.w, b.h);
                // DUCK is the only toggle; it stays lit while TouchState.Crouch is on, and Press
                // flips that flag.
                b.on = b.id == B.Duck && TouchState.Crouch;
            }
        }

        /// <summary>
        /// Resets the continuous outputs each frame, then rebuilds them from the fingers that are
        /// down. Look and ClickDown are only added to or set here, never cleared.
        /// </summary>
        void ReadTouches()
        {
            TouchState.Move = Vector2.zero;
            TouchState.Run = false;
            TouchState.ClickHeld = false;
            stickActive = false;
            foreach (var b in buttons) b.down = false;

            var screen = UnityEngine.InputSystem.Touchscreen.current;
            // With no touchscreen, Move, Run and ClickHeld keep the reset values above.
            if (screen == null) return;

            for (int i = 0; i < screen.touches.Count; i++)
            {
                var t = screen.touches[i];
                var phase = t.phase.ReadValue();
                if (phase == UnityEngine.InputSystem.TouchPhase.None) continue;

                int id = t.touchId.ReadValue();
                Vector2 pos = t.position.ReadValue();

                Finger f;
                // A role is assigned only at Began; later phases for ids not in fingers are
                // skipped.
                if (phase == UnityEngine.InputSystem.TouchPhase.Began)
                {
                    f = Assign(pos);
                    fingers[id] = f;
                }
                else if (!fingers.TryGetValue(id, out f)) continue;

                f.now = pos;
                bool up = phase == UnityEngine.InputSystem.TouchPhase.Ended
                       || phase == UnityEngine.InputSystem.TouchPhase.Canceled;

                switch (f.kind)
                {
                    case Kind.Stick:
                        if (!up)
                        {
                            stickActive = true;
                            // The stick origin stays where the finger landed, converted to canvas
                            // units for Draw.
                            stickCenter = f.center / scale;
                            // Offset from where the finger landed, clamped to the ring.
                            var rel = (pos - f.center) / (StickRadius * scale);
                            stickVec = Vector2.ClampMagnitude(rel, 1f);

                            // Example: a 66-unit offset gives m 0.6 and a Move length of (0.6 -
                            // 0.15) / 0.85, about 0.53. Below 0.15 nothing moves.
                            float m = stickVec.magnitude;
                            // A dead zone, then a linear ramp; pushing well past the ring runs.
                            TouchState.Move = m < 0.15f ? Vector2.zero
                                : stickVec.normalized * Mathf.Clamp01((m - 0.15f) / 0.85f);
                            // Run uses the unclamped offset: more than 1.2 ring radii, which is
                            // 132 units from the landing point.
                            TouchState.Run = rel.magnitude > 1.2f;
                        }
                        break;

                    case Kind.Look:
                        // travel adds up across frames for the same finger, and the 30-unit tap
                        // limit is scaled to pixels.
                        f.travel += t.delta.ReadValue().magnitude;
                        TouchState.Look += t.delta.ReadValue() * LookSpeed;
                        TouchState.ClickHeld = true;
                        // A short, nearly stationary tap on the play area counts as a click.
                        if (up && f.travel < 30f * scale && Time.unscaledTime - f.startTime < 0.3f)
                            TouchState.ClickDown = true;
                        break;

                    case Kind.Button:
                        // The button's action already fired in Assign; here the button only stays
                        // highlighted while held.
                        if (!up) buttons[f.btn].down = true;
                        break;

                    case Kind.Pointer:
                        // Pointer stays in screen pixels, unlike the canvas units used for layout.
                        TouchState.Pointer = pos;
                        if (!up) TouchState.ClickHeld = true;
                        break;
                }

                // The finger is removed only after its role has handled the final phase, so a Look
                // tap still registers on release.
                if (up) fingers.Remove(id);
            }
        }

        /// <summary>
        /// Picks a role once for each new finger: a visible button under it comes first, then
        /// pointer mode, then the screen region.
        /// </summary>
        Finger Assign(Vector2 pos)
        {
            var f = new Finger { start = pos, center = pos, now = pos, startTime = Time.unscaledTime };
            // Converts pixels to canvas units so the point can be compared with the button
            // rectangles.
            var glass = pos / scale;
            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                if (!b.visible || !b.rect.Contains(glass)) continue;
                f.kind = Kind.Button;
                f.btn = i;
                // A button's action fires once, when the finger lands.
                Press(b);
                return f;
            }

            // Behind a menu the whole glass is a pointer, because those menus are mouse
            // driven.
            if (pointerMode)
            {
                f.kind = Kind.Pointer;
                TouchState.Pointer = pos;
                TouchState.ClickDown = true;
                return f;
            }

            // Otherwise: the lower left part of the screen is the stick, the rest looks.
            if (glass.x < width * 0.42f && glass.y < 820f)
               f.kind = Kind.Stick;
            else
                f.kind = Kind.Look;
            return f;
        }

        /// <summary>
        /// Sets the single TouchState flag that belongs to the pressed button.
        /// </summary>
        static void Press(Btn b)
        {
            switch (b.id)
            {
                case B.Use: TouchState.Interact = true; break;
                case B.Jump: TouchState.Jump = true; break;
                // Each DUCK press flips crouch instead of holding it.
                case B.Duck: TouchState.Crouch = !TouchState.Crouch; break;
                case B.Raise: TouchState.Raise = true; break;
                case B.Drop: TouchState.Drop = true; break;
                case B.Eat: TouchState.Bite = true; break;
                case B.Padd: TouchState.Padd = true; break;
                case B.Net: TouchState.Net = true; break;
                // CHAT raises Enter as well as Chat.
                case B.Chat: TouchState.Chat = true; TouchState.Enter = true; break;
                case B.Talk: TouchState.Talk = true; break;
            }
        }

        /// <summary>
        /// Positions and tints the stick and buttons from the state that Decide and ReadTouches
        /// left.
        /// </summary>
        void Draw()
        {
            bool wantStick = !pointerMode;
            ring.gameObject.SetActive(wantStick);
            knob.gameObject.SetActive(wantStick);
            if (wantStick)
            {
                // When idle, the ring rests 230 units in from the bottom-left inset corner,
                // dimmed.
                Vector2 c = stickActive ? stickCenter : new Vector2(insetL + 230f, insetB + 230f);
                ring.anchoredPosition = c;
                // stickVec has length at most 1, so the knob stays within StickRadius of the ring
                // centre.
                knob.anchoredPosition = c + (stickActive ? stickVec * StickRadius : Vector2.zero);
                Color glow = SnwStyle.Accent;
                ringImage.color = new Color(glow.r, glow.g, glow.b, stickActive ? 0.5f : 0.16f);
                knobImage.color = new Color(glow.r, glow.g, glow.b, stickActive ? 0.85f : 0.10f);
            }

            foreach (var b in buttons)
            {
                b.rt.gameObject.SetActive(b.visible);
                if (!b.visible) continue;
                b.rt.anchoredPosition = b.rect.position;

                // Lit while a finger is on it, or while its toggle (crouch) is on.
                bool lit = b.down || b.on;
                // A button is lit while a finger holds it or while its toggle is on.
                var glow = lit ? SnwStyle.ButtonOn : SnwStyle.ButtonIdle;
                b.outline.color = new Color(glow.r, glow.g, glow.b, lit ? 1f : 0.55f);
                b.fill.color = lit ? SnwStyle.FillOn : new Color(0, 0, 0, 0);
                b.text.color = lit ? SnwStyle.DarkText : new Color(SnwStyle.Text.r, SnwStyle.Text.g, SnwStyle.Text.b, 0.85f);
                // The label is rewritten every frame because Decide switches between RAISE and
                // LOWER, and between EAT and SIP.
                b.text.text = b.label;
            }
        }
    }
}
