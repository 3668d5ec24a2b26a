/*
 * Builds the ship screens' interface entirely from code. Lazily generated sprites and the built-in
 * legacy font feed small factories that create centre-anchored RectTransforms carrying Image or
 * Text components. Frame dresses a root with a backdrop, grid, edges, header and moving parts, and
 * stores the moving parts in an SnwDecor whose Tick, called each frame, animates them; RadarSweep
 * adds rotating arms to the same decor. SpaceBody places a body by adding circular orbits along
 * its chain of parents, and SpaceBodies keeps a shared static list and a clock offset for orbital
 * time.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

// Shared look for the ship's screens: deep glass panels, electric cyan on dark
// glass, warning gold, and red alarm, with chamfered button frames. Everything is
// assembled at runtime, so no art assets are needed.
namespace Enterprise.Ship
{
    public static class SnwStyle
    {
        public static readonly Color Accent = new Color(0.36f, 0.84f, 1f, 1f);
        public static readonly Color Text = new Color(0.80f, 0.91f, 1f, 1f);
        public static readonly Color TextDim = new Color(0.55f, 0.70f, 0.82f, 0.75f);
        public static readonly Color Data = new Color(0.62f, 1f, 0.90f, 1f);
        public static readonly Color Warn = new Color(1f, 0.80f, 0.32f, 1f);
        public static readonly Color Hot = new Color(1f, 0.52f, 0.18f, 1f);
        public static readonly Color Alarm = new Color(1f, 0.30f, 0.27f, 1f);
        public static readonly Color Glass = new Color(0.012f, 0.035f, 0.055f, 0.97f);
        public static readonly Color Track = new Color(0.05f, 0.13f, 0.19f, 1f);
        public static readonly Color LineColor = new Color(0.36f, 0.84f, 1f, 0.45f);
        public static readonly Color DarkText = new Color(0.01f, 0.05f, 0.08f, 1f);
        public static readonly Color ButtonIdle = new Color(0.32f, 0.62f, 0.82f, 0.85f);
        public static readonly Color ButtonHover = new Color(0.62f, 0.92f, 1f, 1f);
        public static readonly Color ButtonOn = new Color(0.62f, 0.95f, 1f, 1f);
        public static readonly Color RedIdle = new Color(0.85f, 0.28f, 0.25f, 0.85f);
        public static readonly Color RedHover = new Color(1f, 0.45f, 0.4f, 1f);

        public static readonly Color FillOn = new Color(0.36f, 0.84f, 1f, 0.92f);
        public static readonly Color FillHover = new Color(0.36f, 0.84f, 1f, 0.16f);
        public static readonly Color FillRedOn = new Color(1f, 0.30f, 0.27f, 0.92f);
        public static readonly Color EdgeGlow = new Color(0.30f, 0.80f, 1f);

        /// <summary>
        /// Each sprite is built on first access and cached in these static fields, so every screen
        /// shares the same textures.
        /// </summary>
        static Sprite button, solid, gradient, white;
        static Font font;

        /// <summary>The chamfered panel sprite: a crisp frame with a quiet inside.</summary>
        public static Sprite ButtonSprite
        {
            // 64 px texture with a 3 px opaque border and a 9 px corner cut; the inside keeps
            // alpha 0.13, so only the frame reads strongly.
            get { if (button == null) button = MakeButton(64, 3f, 9f, 0.13f); return button; }
        }

        /// <summary>A solid chamfered plate, used for click flashes and as the active fill.</summary>
        public static Sprite SolidSprite
        {
            // An inside alpha of 1 makes the whole chamfered shape opaque; the cut is smaller (7
            // px) so it fits inside the button frame.
            get { if (solid == null) solid = MakeButton(64, 3f, 7f, 1f); return solid; }
        }

        static Font F
        {
            get
            {
                // The built-in legacy font is loaded once and reused for every Text made by Txt.
                if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return font;
            }
        }

        /// <summary>A 4px white square.</summary>
        static Sprite White
        {
            get
            {
                if (white == null)
                {
                    // All 16 pixels are opaque white, so an Image's color alone decides the tint.
                    var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var px = new Color32[16];
                    for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
                    tex.SetPixels32(px);
                    tex.Apply();
                    white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
                }
                return white;
            }
        }

        /// <summary>The 1x64 backdrop: a dark pane, brighter toward the top.</summary>
        static Sprite Gradient
        {
            get
            {
                if (gradient != null) return gradient;
                var tex = new Texture2D(1, 64, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[64];
                for (int y = 0; y < 64; y++)
                {
                    // t runs from 0 on the bottom row to 1 on the top row and is squared, so the
                    // brightening gathers near the top: row 32 gives t≈0.508, t²≈0.258, only a
                    // quarter of the way to the top colour.
                    float t = y / 63f;
                    Color c = Color.Lerp(new Color(0.006f, 0.016f, 0.03f, 0.98f),
                        new Color(0.03f, 0.085f, 0.125f, 0.98f), t * t);
                    px[y] = c;
                }
                tex.SetPixels32(px);
                tex.Apply();
                gradient = Sprite.Create(tex, new Rect(0, 0, 1, 64), new Vector2(0.5f, 0.5f), 100f);
                return gradient;
            }
        }

        static Sprite MakeButton(int size, float border, float chamfer, float insideAlpha)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Per pixel, d becomes the distance from the pixel centre to the nearest edge
                    // of the chamfered outline, and it is negative outside.
                    float centreX = x + 0.5f;
                    float centreY = y + 0.5f;
                    float dx = Mathf.Min(centreX, size - centreX);
                    float dy = Mathf.Min(centreY, size - centreY);
                    float d = Mathf.Min(dx, dy);
                    // Signed distance to the 45° corner cut x+y=chamfer, scaled by 1/√2; with
                    // chamfer 9, pixel (0,0) gives (1−9)×0.7071≈−5.66 (transparent), while pixel
                    // (10,10) gives 8.49, beyond the 3 px border, so it takes insideAlpha.
                    float cut = (dx + dy - chamfer) * 0.7071f;
                    d = Mathf.Min(d, cut);
                    float a;
                    if (d < 0f) a = 0f;
                    else if (d < border) a = 1f;
                    else a = insideAlpha;
                    // Anti-aliasing: pixels within one unit of the outline fade in proportion to
                    // d, so an outer-edge pixel with centre 0.5 gets half alpha.
                    if (d >= 0f && d < 1f) a *= d;
                    // Colour is always white; only alpha carries the shape, so tinting happens
                    // through Image.color.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The 9-slice border covers the chamfer plus the frame plus one pixel of fade; for
            // ButtonSprite that is 9+3+1=13 px per side, leaving the middle 38 px to stretch
            // without distorting the corners.
            float b = chamfer + border + 1f;
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.Tight, new Vector4(b, b, b, b));
        }

        /// <summary>
        /// Anchors and pivot are centred, so pos is an offset from the parent's centre and size is
        /// in absolute units; SetParent with false keeps these local values.
        /// </summary>
        static RectTransform R(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// Every decorative Image is excluded from raycasts, so it never blocks clicks on controls
        /// beneath it.
        /// </summary>
        public static Image Img(RectTransform rt, Sprite s, Color c, bool sliced)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = s;
            img.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>A thin hairline.</summary>
        public static RectTransform Line(Transform parent, string name, Vector2 pos, Vector2 size, Color c)
        {
            var rt = R(name, parent, pos, size);
            // With a null sprite the Image draws a plain rectangle in the given colour.
            Img(rt, null, c, false);
            return rt;
        }

        static Text Txt(Transform parent, string s, int size, Color c, TextAnchor a, Vector2 pos, Vector2 box)
        {
            var rt = R("Text", parent, pos, box);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = F;
            t.fontSize = size;
            t.color = c;
            t.alignment = a;
            // Overflow in both directions means the box never wraps or clips the text; it only
            // fixes the anchor point that alignment works from.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = s;
            return t;
        }

        // Letter-spaced type: a blank between glyphs, two where a word breaks.
        public static string Spaced(string s)
        {
            // The separator goes before each character after the first, and spaces themselves are
            // dropped: "AB C" becomes "A B   C", with one blank between letters and three at the
            // word break. An empty string returns empty.
            var sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0) sb.Append(s[i] == ' ' ? "  " : " ");
                if (s[i] != ' ') sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>A solid plate behind a chamfered button; flashed briefly on press.</summary>
        public static Image AddButtonFill(RectTransform button)
        {
            // The plate is inset 5 px on each side from the button's size at call time, starts
            // fully clear, and is moved to first sibling so it draws beneath the frame and any
            // label.
            var fill = Img(R("Fill", button, Vector2.zero, button.sizeDelta - new Vector2(10f, 10f)), SolidSprite, Color.clear, true);
            fill.transform.SetAsFirstSibling();
            return fill;
        }

        /// <summary>A section heading with an underline and a tick.</summary>
        public static void Heading(Transform parent, string text, Vector2 pos, float width)
        {
            // Text is raised 4 px above pos and the underline sits 16 px below it.
            Txt(parent, Spaced(text), 24, Accent, TextAnchor.MiddleLeft,
                pos + new Vector2(0f, 4f), new Vector2(width, 34));
            Line(parent, "HeadLine", pos + new Vector2(0f, -16f), new Vector2(width, 2f), LineColor);
            // Centred at −width/2+14 with a width of 28, the tick starts exactly at the
            // underline's left end.
            Line(parent, "HeadTick", pos + new Vector2(-width * 0.5f + 14f, -16f),
                new Vector2(28f, 4f), Accent);
        }

        /// <summary>
        /// Dresses a screen: a glass backdrop, a faint grid, an accented frame with corner
        /// brackets, a header with a read-only code tag, activity bars, and a scanning sweep.
        /// The returned decorations animate through their Tick.
        /// </summary>
        public static SnwDecor Frame(RectTransform root, string code, string title, string subtitle)
        {
            var d = new SnwDecor();
            // The layout assumes a 1600×800 root, and the glass covers all of it.
            Img(R("Glass", root, Vector2.zero, new Vector2(1600f, 800f)), Gradient, Color.white, false);
            // 15 vertical and 7 horizontal lines at 100 px spacing; alpha 0.035 keeps the grid
            // barely visible.
            for (int x = -700; x <= 700; x += 100)
                Line(root, "GridV", new Vector2(x, 0f), new Vector2(1f, 760f),
                    new Color(Accent.r, Accent.g, Accent.b, 0.035f));
            for (int y = -300; y <= 300; y += 100)
                Line(root, "GridH", new Vector2(0f, y), new Vector2(1560f, 1f),
                    new Color(Accent.r, Accent.g, Accent.b, 0.035f));

            var edge = new Color(Accent.r, Accent.g, Accent.b, 0.30f);
            Line(root, "EdgeTop", new Vector2(0f, 396f), new Vector2(1592f, 2f), edge);
            Line(root, "EdgeBottom", new Vector2(0f, -396f), new Vector2(1592f, 2f), edge);
            Line(root, "EdgeLeft", new Vector2(-796f, 0f), new Vector2(2f, 792f), edge);
            Line(root, "EdgeRight", new Vector2(796f, 0f), new Vector2(2f, 792f), edge);
            // One pass per corner: a 64×5 bar and a 5×58 bar meet near the corner to form an L
            // bracket just inside the edge lines.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    Line(root, "Corner", new Vector2(sx * 766f, sy * 395f), new Vector2(64f, 5f), Accent);
                    Line(root, "Corner", new Vector2(sx * 795f, sy * 368f), new Vector2(5f, 58f), Accent);
                }

            // Header: read-only code tag, title, activity bars.
            var tag = R("CodeTag", root, new Vector2(-700f, 352f), new Vector2(130f, 48f));
            Img(tag, ButtonSprite, Accent, true);
            Img(R("Fill", tag, Vector2.zero, new Vector2(120f, 38f)), SolidSprite, FillOn, true);
            Txt(tag, code, 28, DarkText, TextAnchor.MiddleCenter, Vector2.zero, new Vector2(130, 48));

            Txt(root, Spaced(title), 40, Color.white, TextAnchor.MiddleLeft,
                new Vector2(-200f, 352f), new Vector2(840f, 60));
            Txt(root, subtitle, 22, TextDim, TextAnchor.MiddleRight,
                new Vector2(250f, 352f), new Vector2(760f, 40));
            for (int i = 0; i < 8; i++)
            {
                // After the pivot moves to the bottom, the bar's base rests at y 336, and Tick's
                // height changes grow it upward only.
                var bar = Line(root, "Activity", new Vector2(680f + i * 12f, 336f), new Vector2(7f, 20f),
                    new Color(Accent.r, Accent.g, Accent.b, 0.8f));
                bar.pivot = new Vector2(0.5f, 0f);
                d.bars.Add(bar);
            }

            Line(root, "Divider", new Vector2(0f, 318f), new Vector2(1540f, 2f), LineColor);
            for (int i = 0; i < 24; i++)
                Line(root, "Tick", new Vector2(-750f + i * 65f, 312f), new Vector2(2f, 8f),
                    new Color(Accent.r, Accent.g, Accent.b, 0.35f));
            // The sweep starts at the divider's left end; only Tick moves it.
            d.sweep = Line(root, "Sweep", new Vector2(-760f, 318f), new Vector2(140f, 4f),
                new Color(0.85f, 0.97f, 1f, 0.9f));

            // A live telemetry code + a slow drifting scan band.
            Line(root, "BottomLine", new Vector2(0f, -320f), new Vector2(1540f, 2f), LineColor);
            // Starts empty; Tick writes the code line on its first call because codeTimer starts
            // at zero.
            d.codeText = Txt(root, "", 14, new Color(Accent.r, Accent.g, Accent.b, 0.5f),
                TextAnchor.MiddleRight, new Vector2(560f, -384f), new Vector2(400f, 18f));
            d.band = Line(root, "ScanBand", new Vector2(0f, 300f), new Vector2(1580f, 70f),
                new Color(Accent.r, Accent.g, Accent.b, 0.025f));
            // Deriving the seed from the title's hash offsets the phases of the band and the bars,
            // so screens with different titles do not move in step.
            d.seed = Mathf.Abs(title.GetHashCode()) % 997;
            return d;
        }

        /// <summary>36 ticks around a round dial, every third one major.</summary>
        public static void DialTicks(RectTransform dial, float radius)
        {
            // Stepping by 10° gives 36 ticks; multiples of 30° are major, which makes 12 major
            // ticks.
            for (int deg = 0; deg < 360; deg += 10)
            {
                bool major = (deg % 30) == 0;
                // Each tick gets a 1×1 holder at the dial centre that is rotated by −deg
                // (clockwise). The line sits on the holder's local up axis, centred at
                // radius−len/2−6, so its outer end stops 6 px inside the radius.
                var tk = R("Tick" + deg, dial, Vector2.zero, Vector2.one);
                tk.localRotation = Quaternion.Euler(0f, 0f, -deg);
                float len = major ? 16f : 8f;
                Line(tk, "T", new Vector2(0f, radius - len * 0.5f - 6f), new Vector2(major ? 3f : 2f, len),
                    new Color(Accent.r, Accent.g, Accent.b, major ? 0.9f : 0.45f));
            }
        }

        /// <summary>
        /// A radar sweep: a rotating arm with a fading wake, for a read-out that should feel
        /// alive even when nothing else is moving.
        /// </summary>
        public static void RadarSweep(SnwDecor d, Transform parent, Vector2 center, float radius, float degreesPerSecond)
        {
            // Ten slices fan out 2.2° apart, about 20° in all, at positive angles behind an arm
            // that Tick turns clockwise for a positive speed, so they trail it. Slice 0 is the
            // bright 3 px leading line; the wake fades from alpha 0.09 at slice 1 to 0.01 at slice
            // 9.
            var arm = R("Sweep", parent, center, Vector2.one);
            for (int i = 0; i < 10; i++)
            {
                var slice = R("Trail", arm, Vector2.zero, Vector2.one);
                slice.localRotation = Quaternion.Euler(0f, 0f, i * 2.2f);
                // A line of height radius centred at radius/2 spans from the centre out to the
                // radius.
                Line(slice, "L", new Vector2(0f, radius * 0.5f), new Vector2(i == 0 ? 3f : 6f, radius),
                    new Color(Accent.r, Accent.g, Accent.b, i == 0 ? 0.75f : 0.10f * (1f - i / 10f)));
            }
            // spinners and spinSpeeds are appended together and Tick pairs them by index, so the
            // two lists must stay the same length.
            d.spinners.Add(arm);
            d.spinSpeeds.Add(degreesPerSecond);
        }
    }

    /// <summary>Holds a screen's decorations so they can animate.</summary>
    public class SnwDecor
    {
        public RectTransform sweep, band;
        public Text codeText;
        public int seed;
        /// <summary>
        /// Starts at zero, so the first Tick fills the code line at once.
        /// </summary>
        float codeTimer;
        static readonly char[] Hex = "0123456789ABCDEF".ToCharArray();
        public readonly System.Collections.Generic.List<RectTransform> bars = new System.Collections.Generic.List<RectTransform>();
        public readonly System.Collections.Generic.List<RectTransform> spinners = new System.Collections.Generic.List<RectTransform>();
        public readonly System.Collections.Generic.List<float> spinSpeeds = new System.Collections.Generic.List<float>();
        /// <summary>
        /// A reused 34-character buffer; the text is rebuilt from it on each refresh.
        /// </summary>
        readonly char[] code = new char[34];

        /// <summary>Drives the sweep, band, bars, spinners, and the live code line.</summary>
        public void Tick()
        {
            float t = Time.time;
            // Moves 380 px per second from x −760 to 760, then wraps, about 4 s per pass.
            if (sweep != null) sweep.anchoredPosition = new Vector2(-760f + Mathf.Repeat(t * 380f, 1520f), 318f);
            // Drifts down 45 px per second from y 330 to −370, then wraps; the seed shifts where
            // in that cycle the band starts.
            if (band != null) band.anchoredPosition = new Vector2(0f, 330f - Mathf.Repeat(t * 45f + seed, 700f));
            for (int i = 0; i < bars.Count; i++)
            {
                // Heights stay between 6 and 26 px; each bar has its own frequency (1.3+0.37i) and
                // phase so the bars never move together.
                float h = 6f + 20f * Mathf.Abs(Mathf.Sin(t * (1.3f + i * 0.37f) + i * 1.7f + seed));
                bars[i].sizeDelta = new Vector2(7f, h);
            }
            for (int i = 0; i < spinners.Count; i++)
                spinners[i].localRotation = Quaternion.Euler(0f, 0f, -Mathf.Repeat(t * spinSpeeds[i], 360f));

            codeTimer -= Time.deltaTime;
            if (codeText != null && codeTimer <= 0f)
            {
                // The code line refreshes every 0.35 s, not every frame.
                codeTimer = 0.35f;
                // The hash advances three times per second, so consecutive refreshes usually show
                // a new pattern.
                int seedHash = (int)(t * 3f) + seed;
                for (int i = 0; i < code.Length; i++)
                {
                    // With 34 characters the result is four "XX-XXX " groups followed by a final
                    // "XX-XXX".
                    if (i % 7 == 6) { code[i] = ' '; continue; }
                    if (i % 7 == 2) { code[i] = '-'; continue; }
                    // "& 15" keeps the index between 0 and 15 even when the product overflows to a
                    // negative number.
                    code[i] = Hex[(seedHash * (i + 3) * 7919 + i * 104729) & 15];
                }
                codeText.text = new string(code);
            }
        }
    }

    /// <summary>
    /// A body wheeling around a parent body, so the route can read as a trip between worlds.
    /// </summary>
    public class SpaceBody
    {
        public string name;
        public float radius;
        public Vector3 basePos;       // position of a body without a parent
        /// <summary>
        /// Time units per full revolution; PositionAt treats any value below 1 as 1.
        /// </summary>
        public float orbitPeriod = 100f;

        /// <summary>The body this one orbits; null for a fixed body.</summary>
        public SpaceBody parent;
        public float orbitRadius;      // horizontal distance from the parent's position
        /// <summary>
        /// Starting angle in radians, added to the angle swept since time zero.
        /// </summary>
        public float orbitPhase;
        public bool isStar;

        /// <summary>Where the body is at a given time, following its orbital chain.</summary>
        public Vector3 PositionAt(float time)
        {
            if (parent == null) return basePos;
            // 6.2832 ≈ 2π, so one revolution takes orbitPeriod. With a period of 100 and time 25,
            // phase advances by about 1.57, a quarter orbit.
            float phase = orbitPhase + 6.2832f * time / Mathf.Max(1f, orbitPeriod);
            // Orbits lie flat in the XZ plane around the parent's position at the same time. The
            // recursion only ends if the parent chain reaches a body with no parent.
            return parent.PositionAt(time) + new Vector3(Mathf.Cos(phase), 0f, Mathf.Sin(phase)) * orbitRadius;
        }

        /// <summary>The closest the ship may approach.</summary>
        public float StandoffDistance { get { return radius * 3f + 200f; } }
    }

    /// <summary>
    /// A static registry of bodies plus the shared orbital clock.
    /// </summary>
    public static class SpaceBodies
    {
        /// <summary>
        /// A body's index in this list is the key Get uses.
        /// </summary>
        public static readonly System.Collections.Generic.List<SpaceBody> All = new System.Collections.Generic.List<SpaceBody>();

        /// <summary>A negative offset winds the orbital clock back, so a body can already be mid-orbit.</summary>
        public static float ClockOffset;
        /// <summary>
        /// The time to pass to PositionAt so that every body reads from the same shifted clock.
        /// </summary>
        public static float Now { get { return Time.time + ClockOffset; } }

        /// <summary>The body at the given index in All, or null when the index is out of range.</summary>
        public static SpaceBody Get(int index)
        {
            // Negative or too-large indexes return null rather than throwing.
            return index >= 0 && index < All.Count ? All[index] : null;
        }
    }
}
