// Stand-in for Unity (UnityEngine): IMGUI (GUI, GUIStyle, GUIStyleState, GUISkin); draws are recorded for ScreenReport.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        GUIStyleState m_Normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            m_Normal = new GUIStyleState { textColor = other.m_Normal.textColor };
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            m_RichText = other.m_RichText;
        }

        internal bool m_RichText = true;

        public GUIStyleState normal
        {
            get => m_Normal;
            set => m_Normal = value ?? new GUIStyleState();
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        GUIStyle m_Label;

        public GUISkin() { }

        // The built-in game skin's label: light grey, word-wrapped, rich text.
        public GUIStyle label
        {
            get
            {
                if (m_Label == null)
                {
                    m_Label = new GUIStyle { wordWrap = true };
                    m_Label.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
                }
                return m_Label;
            }
            set => m_Label = value;
        }
    }

    public static class GUI
    {
        internal struct DrawnInternal
        {
            public string kind;   // "Label" or "DrawTexture"
            public Rect rect;     // GUI space: pixels from the top-left
            public string text;   // label text, or the texture's name
            public Color color;
            public int depth;
        }

        static GUISkin s_Skin;
        static readonly List<DrawnInternal> s_Drawn = new List<DrawnInternal>();

        public static Color color { get; set; } = Color.white;

        public static int depth { get; set; }

        /// <summary>
        /// Unity's GUI.skin can also be assigned; this stub has only a getter, which makes a
        /// GUISkin on first use and keeps it.
        /// </summary>
        public static GUISkin skin
        {
            get
            {
                if (s_Skin == null) s_Skin = ScriptableObject.CreateInstance<GUISkin>();
                return s_Skin;
            }
        }

        internal static List<DrawnInternal> DrawnThisFrameInternal => s_Drawn;

        /// <summary>Called by the frame loop before the OnGUI pass: forgets the last frame's draws and resets the GUI state.</summary>
        internal static void BeginFrameInternal()
        {
            s_Drawn.Clear();
            color = Color.white;
            depth = 0;
        }

        /// <summary>
        /// This stub adds the label to the frame's draw list wherever it is called, while Unity
        /// throws when a GUI function is called outside OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (style == null) style = skin.label;
            string shown = TextLayoutInternal.Visible(text, style.m_RichText);
            s_Drawn.Add(new DrawnInternal
            {
                kind = "Label", rect = position, text = shown, color = color * style.normal.textColor,
                depth = depth
            });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTexture"); return; }
            s_Drawn.Add(new DrawnInternal { kind = "DrawTexture", rect = position, text = image.name, color = color, depth = depth });
        }
    }
}
