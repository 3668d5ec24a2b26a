// Stand-in for Unity (UnityEngine, UnityEngine.UI): Text, Font, TextMesh and the text enums; text size is estimated.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Unity's FontStyle also has Italic and BoldAndItalic; this stub defines only Normal and Bold.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1 }

    public enum TextAnchor
    {
        /// <summary>
        /// Unity's TextAnchor also has UpperRight (2), which this stub leaves out, so the upper row
        /// here holds only two anchors.
        /// </summary>
        UpperLeft = 0, UpperCenter = 1,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    /// <summary>
    /// Unity's TextAlignment also has Right, which this stub lacks.
    /// </summary>
    public enum TextAlignment { Left = 0, Center = 1 }

    public sealed class Font : Object
    {
        Material m_Material;

        public Font() { }

        public Font(string name) { this.name = name; }

        /// <summary>
        /// The size argument is ignored and no OS font is loaded: this gives only an empty Font
        /// named fontname, whereas Unity builds a dynamic font from the installed OS font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);

        /// <summary>The material that draws the font's glyph texture.</summary>
        public Material material
        {
            get
            {
                if (m_Material == null) m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                return m_Material;
            }
            set => m_Material = value;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component, IRendererBoundsSourceInternal
    {
        string m_Text = "";

        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;

        // Its MeshRenderer's local bounds: the estimated text block (a line is about a tenth of
        // characterSize x fontSize high; font size 0 is the font's default, 13), placed by the anchor.
        Bounds IRendererBoundsSourceInternal.RendererLocalBoundsInternal()
        {
            string[] lines = TextLayoutInternal.Visible(m_Text, true).Split('\n');
            float unit = 0.1f * characterSize * (fontSize > 0 ? fontSize : 13), longest = 0f;
            foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            float w = longest * TextLayoutInternal.GlyphWidth * unit, h = lines.Length * TextLayoutInternal.LineHeight * unit;
            int a = (int)anchor;   // UpperLeft..LowerRight: row = a / 3, column = a % 3
            return new Bounds(new Vector3((1 - a % 3) * w * 0.5f, (a / 3 - 1) * h * 0.5f, 0f), new Vector3(w, h, 0f));
        }
    }

    // Text size estimates (no glyphs here): an average glyph is half the font size wide, a line is
    // 1.15 x font size x line spacing high; rich-text tags take no room.
    internal static class TextLayoutInternal
    {
        internal const float GlyphWidth = 0.5f, LineHeight = 1.15f;

        static readonly Regex s_Tags = new Regex(
            @"</?b>|</?i>|<size=[^<>]*>|</size>|<color=[^<>]*>|</color>|<material=[^<>]*>|</material>|<quad(\s[^<>]*)?/?>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static string Visible(string text, bool richText)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return richText ? s_Tags.Replace(text, "") : text;
        }

        internal static float Width(string line, int fontSize) => line.Length * GlyphWidth * fontSize;

        /// <summary>Splits the shown text into lines: at newlines, and at spaces when wrapping within width.</summary>
        internal static List<string> Lines(string shown, int fontSize, float width, bool wrap)
        {
            var lines = new List<string>();
            foreach (string para in shown.Replace("\r\n", "\n").Split('\n'))
            {
                if (!wrap || width <= 0f || Width(para, fontSize) <= width) { lines.Add(para); continue; }
                int perLine = Mathf.Max(1, Mathf.FloorToInt(width / (GlyphWidth * Mathf.Max(1, fontSize))));
                var cur = new StringBuilder();
                foreach (string word in para.Split(' '))
                {
                    string w = word;
                    if (cur.Length > 0 && cur.Length + 1 + w.Length > perLine) { lines.Add(cur.ToString()); cur.Clear(); }
                    while (w.Length > perLine)
                    {
                        if (cur.Length > 0) { lines.Add(cur.ToString()); cur.Clear(); }
                        lines.Add(w.Substring(0, perLine));
                        w = w.Substring(perLine);
                    }
                    if (cur.Length > 0) cur.Append(' ');
                    cur.Append(w);
                }
                lines.Add(cur.ToString());
            }
            return lines;
        }

        internal static float LineHeightOf(int fontSize, float lineSpacing) => LineHeight * fontSize * lineSpacing;
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        string m_Text = "";

        protected Text() { }

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>Height the whole text needs (no vertical truncation), wrapping within the rect width when set to wrap.</summary>
        public virtual float preferredHeight
        {
            get
            {
                if (font == null) return 0f;
                var lines = LinesAt(fontSize, true);
                if (lines.Count == 1 && lines[0].Length == 0) return 0f;
                return lines.Count * TextLayoutInternal.LineHeightOf(fontSize, lineSpacing);
            }
        }

        internal string ShownInternal => TextLayoutInternal.Visible(m_Text, supportRichText);

        internal float RectWidthInternal
        {
            get { var rt = rectTransform; return rt != null ? rt.RectInternal.width : 0f; }
        }

        internal List<string> LinesAt(int size, bool wrapAllowed)
        {
            return TextLayoutInternal.Lines(ShownInternal, size, RectWidthInternal,
                wrapAllowed && horizontalOverflow == HorizontalWrapMode.Wrap);
        }

        /// <summary>The size drawn: fontSize, or with best fit the largest size in range that fits the rect.</summary>
        internal int DrawnSizeInternal
        {
            get
            {
                if (!resizeTextForBestFit) return fontSize;
                var rt = rectTransform;
                if (rt == null) return fontSize;
                Rect r = rt.RectInternal;
                for (int s = resizeTextMaxSize; s > resizeTextMinSize; s--)
                {
                    var lines = TextLayoutInternal.Lines(ShownInternal, s, r.width, true);
                    float widest = 0f;
                    foreach (string l in lines) widest = Mathf.Max(widest, TextLayoutInternal.Width(l, s));
                    if (widest <= r.width && lines.Count * TextLayoutInternal.LineHeightOf(s, lineSpacing) <= r.height) return s;
                }
                return resizeTextMinSize;
            }
        }
    }
}
