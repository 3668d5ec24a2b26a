using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Padd
{
    // ScrollBar
    //
    // A slim vertical scrollbar, hidden until the content runs off the end, like
    // a modern application. The thumb is sized as content/view, so it is a true
    // proportional scrollbar rather than a fixed nub.
    public class ScrollBar
    {
        readonly RectTransform track;
        readonly RectTransform thumb;
        float h;

        public ScrollBar(Transform parent, float x, float y, float height)
        {
            h = height;
            track = UiKit.Rect(parent, "Bar", x, y, 4f, height);
            UiKit.Img(track, new Color(UiKit.Orange.r, UiKit.Orange.g, UiKit.Orange.b, 0.18f));
            thumb = UiKit.Rect(track, "Thumb", 0f, 0f, 4f, 30f);
            UiKit.Img(thumb, new Color(UiKit.Orange.r, UiKit.Orange.g, UiKit.Orange.b, 0.85f));
            track.gameObject.SetActive(false);
        }

        public void SetHeight(float height)
        {
            h = height;
            track.sizeDelta = new Vector2(4f, height);
        }

        public void Set(float pos, float max, float view)
        {
            // Content under half a pixel past the view counts as fitting, so rounding does not
            // show the bar.
            bool show = max > 0.5f;
            if (track.gameObject.activeSelf != show) track.gameObject.SetActive(show);
            if (!show) return;

            float total = view + max;
            // For h = 300 with a 300 view and 600 max, the thumb is 100 px; it is never under 24
            // px nor over the track.
            float size = Mathf.Clamp(h * view / total, 24f, h);
            // The thumb travels only the track length left after its own size, so it stops flush
            // with the bottom.
            float travel = (h - size) * Mathf.Clamp01(pos / max);
            thumb.sizeDelta = new Vector2(4f, size);
            // Negative y moves the thumb down from the track's top, assuming UiKit.Rect anchors
            // top-left.
            thumb.anchoredPosition = new Vector2(0f, -travel);
        }
    }

    // ScrollPanel
    //
    // A masked window of actual UI elements - buttons, labels, headers - that
    // scrolls when it overflows. This is the proper widget-based scrolling:
    // the items are real, laid out top down, and the whole block moves.
    //
    // Build pass: Clear, Space/Text/Button/Row, End. Ticking: call Tick once a
    // frame for wheel scrolling and to restyle the buttons (selected vs normal).
    public class ScrollPanel
    {
        public readonly RectTransform view;
        public float scroll;

        readonly RectTransform content;
        readonly ScrollBar bar;
        readonly float w;
        readonly float h;
        float y;
        float max;

        public float Width { get { return w; } }

        class Item { public UiBtn btn; public Action click; public Func<bool> selected; }
        readonly List<Item> items = new List<Item>();

        public ScrollPanel(Transform parent, string name, float x, float yPos, float width, float height)
        {
            // 12 px are kept on the right for the 4 px bar set 6 px in from the edge.
            w = width - 12f;
            h = height;
            view = UiKit.Rect(parent, name, x, yPos, width, height);
            view.gameObject.AddComponent<RectMask2D>();
            content = UiKit.Rect(view, "Content", 0f, 0f, w, height);
            bar = new ScrollBar(view, width - 6f, 0f, height);
        }

        // content ----------------------------------------------------------

        public void Clear()
        {
            // Destroy is deferred, so children stay until frame end; walking backwards keeps
            // indices valid either way.
            for (int i = content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
            items.Clear();
            y = 0f;
        }

        /// <summary>
        /// px is added to the layout cursor y, which grows downward.
        /// </summary>
        public void Space(float px) { y += px; }

        public Text Text(string s, int size, Color c)
        {
            Text t = UiKit.Txt(content, "T", 0f, y, w, 10f, size, c, TextAnchor.UpperLeft);
            t.text = s;
            // Ceil to a whole pixel, since fractional heights blur and the next
            // line would not tile cleanly.
            float th = Mathf.Ceil(t.preferredHeight);
            t.rectTransform.sizeDelta = new Vector2(w, th);
            y += th + 6f;
            return t;
        }

        public UiBtn Button(string label, int size, float height, Action click, Func<bool> selected = null)
        {
            UiBtn b = Add(0f, w, height, label, size, click, selected);
            y += height + 6f;
            return b;
        }

        public UiBtn[] Row(string[] labels, int size, float height, Action[] clicks, Func<bool>[] selected = null)
        {
            int n = labels.Length;
            float g = 6f;
            // For a width w of 288 and three cells, each cell is 92 px with 6 px gaps.
            float width = (w - g * (n - 1)) / n;
            UiBtn[] btns = new UiBtn[n];
            for (int i = 0; i < n; i++)
            {
                btns[i] = Add(i * (width + g), width, height, labels[i], size,
                    clicks != null ? clicks[i] : null, selected != null ? selected[i] : null);
                btns[i].label.alignment = TextAnchor.MiddleCenter;  // row cells read centred
            }
            y += height + g;
            return btns;
        }

        UiBtn Add(float x, float width, float height, string label, int size, Action click, Func<bool> selected)
        {
            UiBtn b = UiKit.Btn(content, "B", x, y, width, height, label, size);
            if (click == null)
            {
                // Not a control, just a value read on the button. It should not
                // light up under the cursor when nothing happens.
                b.normal = b.hover = new Color(UiKit.Panel2.r, UiKit.Panel2.g, UiKit.Panel2.b, 0.55f);
            }
            items.Add(new Item { btn = b, click = click, selected = selected });
            return b;
        }

        // drive ------------------------------------------------------------

        public void End()
        {
            // Content is never shorter than the view, so short lists still fill the mask.
            content.sizeDelta = new Vector2(w, Mathf.Max(y, h));
            max = Mathf.Max(0f, y - h);
            Apply();
        }

        public void Top() { scroll = 0f; Apply(); }

        public void Tick(PaddFrame f)
        {
            float wheel = 0f;
            // Wheel counts only over the view; pad input applies to any visible panel, which may
            // then take it with another under the cursor.
            if (f.wheel != 0f && UiKit.HotRect(view, f.mouse)) wheel += f.wheel;
            if (f.pad != 0f && view.gameObject.activeInHierarchy) wheel += f.pad;
            // One wheel notch scrolls 60 px; positive wheel means up, toward the top.
            if (wheel != 0f) { scroll -= wheel * 60f; Apply(); }

            bool over = UiKit.HotRect(view, f.mouse);
            Action clicked = null;

            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                bool active = it.selected != null && it.selected();
                if (it.click == null)
                {
                    // Display only, keeps the neutral colour every frame.
                    it.btn.bg.color = active ? UiKit.Selected : it.btn.normal;
                    continue;
                }
                bool hot = over && UiKit.Hot(it.btn, f.mouse);
                it.btn.bg.color = active ? UiKit.Selected : (hot ? it.btn.hover : it.btn.normal);
                // Deferred, so nothing rebuilds the list while it is being walked.
                if (hot && f.click && clicked == null) clicked = it.click;
            }

            // Only the first hot item's action runs, and only after the loop, since the action may
            // Clear and rebuild items.
            if (clicked != null) clicked();
        }

        void Apply()
        {
            // scroll is public and may be set from outside, so it is clamped on every apply.
            scroll = Mathf.Clamp(scroll, 0f, max);
            content.anchoredPosition = new Vector2(0f, scroll);
            bar.Set(scroll, max, h);
        }
    }

    // ScrollText
    //
    // One masked block of rich text that scrolls with the wheel, and can
    // follow the bottom as new lines arrive.
    public class ScrollText
    {
        public RectTransform view;
        public Text text;
        public float scroll;
        public float max;

        float w;
        float h;
        string last;
        readonly ScrollBar bar;

        public ScrollText(Transform parent, string name, float x, float y, float width, float height, int size)
        {
            w = width - 12f;
            h = height;
            view = UiKit.Rect(parent, name, x, y, width, height);
            view.gameObject.AddComponent<RectMask2D>();
            text = UiKit.Txt(view, "Text", 0f, 0f, w, height, size, UiKit.Light, TextAnchor.UpperLeft);
            bar = new ScrollBar(view, width - 6f, 0f, height);
        }

        public void Resize(float height)
        {
            h = height;
            // Forgets the cached text, so the next SetText relayouts at the new height even when
            // its text is unchanged.
            last = null;
            view.sizeDelta = new Vector2(w + 12f, height);
            bar.SetHeight(height);
        }

        public void SetText(string s, bool toBottom = false, bool forceBottom = false)
        {
            // Identical text is skipped unless forceBottom asks to jump to the end again.
            if (s == last && !forceBottom) return;

            // Only follow the bottom if the reader was already there.
            bool atBottom = scroll >= max - 8f;
            last = s;
            text.text = s;
            float th = text.preferredHeight;
            text.rectTransform.sizeDelta = new Vector2(w, Mathf.Max(th, h));
            max = Mathf.Max(0f, th - h);
            if (toBottom && (atBottom || forceBottom)) scroll = max;
            Apply();
        }

        public void Reset()
        {
            scroll = 0f;
            Apply();
        }

        public void Wheel(float wheel, Vector2 mouse)
        {
            if (wheel == 0f || !UiKit.HotRect(view, mouse)) return;
            scroll = Mathf.Clamp(scroll - wheel * 60f, 0f, max);
            Apply();
        }

        public void Wheel(PaddFrame f)
        {
            float wheel = 0f;
            if (f.wheel != 0f && UiKit.HotRect(view, f.mouse)) wheel += f.wheel;
            if (f.pad != 0f && view.gameObject.activeInHierarchy) wheel += f.pad;
            if (wheel == 0f) return;
            scroll = Mathf.Clamp(scroll - wheel * 60f, 0f, max);
            Apply();
        }

        void Apply()
        {
            scroll = Mathf.Clamp(scroll, 0f, max);
            text.rectTransform.anchoredPosition = new Vector2(0f, scroll);
            bar.Set(scroll, max, h);
        }
    }
}
