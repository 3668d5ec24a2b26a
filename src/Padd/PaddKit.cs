/*
 * Static helpers that build uGUI controls in code: a shared palette, a lazily loaded font,
 * top-left-anchored rects, images, text, buttons, rich-text wrappers and a text gauge. Rect is the
 * base every other builder goes through, so all coordinates are parent-local pixels measured down
 * from the parent's top-left corner. Txt and Btn read the static font as it stands, so InitFont
 * has to run before any text is built. Buttons are not event-driven: callers poll Hot and Paint
 * each tick with the mouse position.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Padd
{
    // Dark-orange palette with contrasting accent hues; no embedded art.
    public static class UiKit
    {
        public static readonly Color Orange = new Color(.95f, .66f, .23f, 1f);
        public static readonly Color Gold = new Color(1f, .8f, .4f, 1f);
        public static readonly Color Blue = new Color(.62f, .82f, .95f, 1f);    // nav / status
        public static readonly Color Purple = new Color(.78f, .66f, .95f, 1f); // comms
        public static readonly Color Teal = new Color(.50f, .85f, .82f, 1f);   // engineering
        public static readonly Color Rose = new Color(.92f, .55f, .58f, 1f);   // mission
        public static readonly Color Dark = new Color(.02f, .02f, .02f, .98f);
        public static readonly Color Panel2 = new Color(.17f, .12f, .05f, 1f);
        public static readonly Color Light = new Color(1f, .89f, .66f, 1f);
        public static readonly Color Dim = new Color(.72f, .58f, .34f, 1f);
        public static readonly Color Red = new Color(1f, .42f, .38f, 1f);
        public static readonly Color Green = new Color(.55f, .92f, .6f, 1f);
        public static readonly Color Hover = new Color(.36f, .25f, .08f, 1f);
        public static readonly Color Selected = new Color(.62f, .43f, .12f, 1f);

        public static Font font;

        public static void InitFont()
        {
            // Returns early once a font is loaded, so repeated calls cost nothing; the built-in
            // legacy font is tried first, with the OS Arial as the fallback.
            if (font) return;
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (!font) font = Font.CreateDynamicFontFromOSFont("Arial", 16);
        }

        // Rect under a parent, anchored top-left, pivot top-left, in parent-local pixels.
        public static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Top-left anchor and pivot make x and y offsets from the parent's top-left corner.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            // Unity's y axis grows upward, so y is negated: y = 30 places the rect 30 px below the
            // parent's top edge.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        public static Image Img(RectTransform rt, Color c)
        {
            var i = rt.gameObject.AddComponent<Image>();
            // Images never catch raycasts; hits are decided by Hot and HotRect instead.
            i.color = c; i.raycastTarget = false;
            return i;
        }

        public static Text Txt(Transform parent, string name, float x, float y, float w, float h,
                               int size, Color c, TextAnchor a = TextAnchor.UpperLeft)
        {
            var rt = Rect(parent, name, x, y, w, h);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = font; t.fontSize = size; t.color = c; t.alignment = a;
            // Text runs past the rect's width without wrapping and is clipped at its height.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.supportRichText = true;
            t.raycastTarget = false;
            return t;
        }

        public static UiBtn Btn(Transform parent, string name, float x, float y, float w, float h,
                                string text, int size)
        {
            var rt = Rect(parent, name, x, y, w, h);
            // Both colours are kept on the button so Paint can swap between them every tick.
            var b = new UiBtn { rt = rt, normal = Panel2, hover = Hover };
            b.bg = Img(rt, b.normal);
            PaddStyle.Rounded(b.bg, 10);
            // The label is inset 12 px with width w - 24, floored at 10: a 30 px button gets a 10
            // px label instead of 6.
            b.label = Txt(rt, "Label", 12, 0, Mathf.Max(10, w - 24), h, size, Light, TextAnchor.MiddleLeft);
            b.label.text = text;
            return b;
        }

        public static bool Hot(UiBtn b, Vector2 mp)
        {
            // Inactive buttons never register a hit; the null camera is what
            // RectangleContainsScreenPoint expects for a screen-space overlay canvas.
            return b != null && b.rt.gameObject.activeInHierarchy &&
                   RectTransformUtility.RectangleContainsScreenPoint(b.rt, mp, null);
        }

        // Same hit test for a bare RectTransform, for controls that aren't a UiBtn.
        public static bool HotRect(RectTransform rt, Vector2 mp)
        {
            return rt != null && rt.gameObject.activeInHierarchy &&
                   RectTransformUtility.RectangleContainsScreenPoint(rt, mp, null);
        }

        // Hover wash every tick.
        public static void Paint(UiBtn b, Vector2 mp, bool selected = false)
        {
            if (b == null) return;
            bool hot = Hot(b, mp);
            // Selected wins over hover, so a selected button keeps its colour under the cursor.
            b.bg.color = selected ? Selected : (hot ? b.hover : b.normal);
        }

        // Strip anything that could be read as markup.
        public static string Esc(string s)
        {
            // Angle brackets become single guillemets so text from elsewhere cannot open rich-text
            // tags; null or empty input yields "".
            return string.IsNullOrEmpty(s) ? "" : s.Replace('<', '‹').Replace('>', '›');
        }

        /// <summary>
        /// Neither wrapper escapes its argument, so outside text should go through Esc first.
        /// </summary>
        public static string H(string s) { return "<b><color=#F2A93B>" + s + "</color></b>"; }
        public static string Dm(string s) { return "<color=#B89456>" + s + "</color>"; }

        public static string Bar(float v, float max)
        {
            // Ten-character gauge: v = 7, max = 10 gives "#######---"; max <= 0 gives all dashes
            // and overfull values stay at ten.
            int n = Mathf.Clamp(Mathf.RoundToInt(max > 0 ? v / max * 10f : 0), 0, 10);
            return new string('#', n) + new string('-', 10 - n);
        }
    }

    public class UiBtn { public RectTransform rt; public Image bg; public Text label; public Color normal, hover; }
}
