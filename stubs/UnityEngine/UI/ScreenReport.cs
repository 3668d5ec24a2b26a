// Stand-in for Unity (UnityEngine): ScreenReport, the stand-in's text description of what the screen shows.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ScreenReport
    {
        const float WorldRange = 50f;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Text lines: the overlay canvases' visible Texts (topmost canvas first, each top to bottom then left
        /// to right), world-space Texts and TextMeshes in front of Camera.main, then what OnGUI drew last frame.
        /// </summary>
        public static string Describe()
        {
            int w = Screen.width, h = Screen.height;
            var sb = new StringBuilder();
            sb.Append("Screen ").Append(w).Append('x').Append(h).Append("; rects are [x,y wxh] in pixels from the bottom-left\n");
            Overlay(sb, w, h);
            World(sb, w, h);
            Gui(sb, h);
            return sb.ToString();
        }

        // ---- what a graphic is drawn under ----

        struct Chain
        {
            public Canvas root;
            public float alpha;
            public bool clipped;
            public Rect clip; // screen space, overlay only
        }

        static bool Drawn(Component g, out Chain chain)
        {
            chain = new Chain { alpha = 1f };
            if (g == null || !g.gameObject.activeInHierarchy) return false;
            if (g is Behaviour b && !b.enabled) return false;
            var masks = new List<RectTransform>();
            for (Transform t = g.transform; (object)t != null; t = t.m_Parent)
            {
                var comps = t.m_GameObject.m_Components;
                for (int i = 0; i < comps.Count; i++)
                {
                    Component c = comps[i];
                    if ((object)c == null || c.m_Destroyed) continue;
                    if (c is Canvas cv) { if (!cv.enabled) return false; chain.root = cv; }
                    else if (c is CanvasGroup cg) { if (cg.enabled) chain.alpha *= cg.alpha; }
                    else if (c is RectMask2D m && m.enabled && (object)t != (object)g.transform && t is RectTransform mrt) masks.Add(mrt);
                }
            }
            if ((object)chain.root == null) return false;
            if (chain.root.renderMode != RenderMode.WorldSpace)
                foreach (RectTransform m in masks)
                {
                    Rect r = m.ScreenRectInternal(null);
                    chain.clip = chain.clipped ? Intersect(chain.clip, r) : r;
                    chain.clipped = true;
                }
            return true;
        }

        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin),
                            Mathf.Min(a.xMax, b.xMax), Mathf.Max(Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.yMax, b.yMax)));

        // Depth-first order of the transforms under a root canvas: later is drawn on top.
        static Dictionary<Transform, int> DrawOrder(Canvas root)
        {
            var order = new Dictionary<Transform, int>();
            var stack = new Stack<Transform>();
            stack.Push(root.transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                order[t] = order.Count;
                for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
            }
            return order;
        }

        // The text's lines after best fit, wrapping and vertical truncation.
        static List<string> TextLines(Text t, out float lineHeight)
        {
            int size = t.DrawnSizeInternal;
            var lines = t.LinesAt(size, true);
            lineHeight = TextLayoutInternal.LineHeightOf(size, t.lineSpacing);
            if (t.verticalOverflow == VerticalWrapMode.Truncate && lineHeight > 0f)
            {
                int fit = Mathf.FloorToInt((t.rectTransform.RectInternal.height + 0.01f) / lineHeight);
                if (lines.Count > fit) lines.RemoveRange(Mathf.Max(0, fit), lines.Count - Mathf.Max(0, fit));
            }
            return lines;
        }

        static string Join(List<string> lines)
        {
            var parts = new List<string>();
            foreach (string l in lines) if (l.Trim().Length > 0) parts.Add(l.Trim());
            return string.Join(" | ", parts);
        }

        static string R(Rect r) =>
            "[" + Mathf.RoundToInt(r.x) + "," + Mathf.RoundToInt(r.y) + " " + Mathf.RoundToInt(r.width) + "x" + Mathf.RoundToInt(r.height) + "]";

        static string F(float v, string fmt = "0.00") => v.ToString(fmt, Inv);

        // ---- overlay ----

        class Entry
        {
            public Rect rect;
            public string text;
            public float alpha;
            public int order;
            public string behind;
        }

        class Cover
        {
            public Canvas canvas;
            public int order;
            public string name;
            public float alpha;
        }

        static void Overlay(StringBuilder sb, int w, int h)
        {
            Rect screen = new Rect(0, 0, w, h);
            var canvases = new List<Canvas>();
            var orders = new Dictionary<Canvas, Dictionary<Transform, int>>();
            var texts = new Dictionary<Canvas, List<Entry>>();
            var covers = new List<Cover>();

            foreach (Graphic g in Object.LiveComponents<Graphic>())
            {
                if (!Drawn(g, out Chain chain) || chain.root.renderMode == RenderMode.WorldSpace) continue;
                Canvas root = chain.root;
                if (!orders.TryGetValue(root, out var order))
                {
                    order = DrawOrder(root);
                    orders[root] = order;
                    canvases.Add(root);
                    texts[root] = new List<Entry>();
                }
                RectTransform rt = g.rectTransform;
                if (rt == null) continue;
                Rect sr = rt.ScreenRectInternal(null);
                float alpha = g.color.a * chain.alpha;
                order.TryGetValue(g.transform, out int index);

                if ((g is Image || g is RawImage) && alpha >= 0.85f && !chain.clipped &&
                    sr.xMin <= 0.5f && sr.yMin <= 0.5f && sr.xMax >= w - 0.5f && sr.yMax >= h - 0.5f)
                    covers.Add(new Cover { canvas = root, order = index, name = g.name, alpha = alpha });

                if (!(g is Text t) || t.font == null || alpha <= 0.01f) continue;
                Rect clip = chain.clipped ? Intersect(chain.clip, screen) : screen;
                if (!sr.Overlaps(clip)) continue;

                var lines = TextLines(t, out float lh);
                Rect local = rt.RectInternal;
                float scale = local.height > 0f ? sr.height / local.height : rt.lossyScale.y;
                float lhS = lh * scale, total = lines.Count * lhS;
                int v = (int)t.alignment / 3;
                float top = v == 0 ? sr.yMax : v == 1 ? sr.center.y + total * 0.5f : sr.yMin + total;
                var kept = new List<string>();
                for (int i = 0; i < lines.Count; i++)
                {
                    float cy = top - (i + 0.5f) * lhS;
                    if (cy >= clip.yMin && cy <= clip.yMax) kept.Add(lines[i]);
                }
                string shown = Join(kept);
                if (shown.Length == 0) continue;
                texts[root].Add(new Entry { rect = sr, text = shown, alpha = alpha, order = index });
            }

            // Topmost canvas first.
            var sorted = new List<Canvas>(canvases);
            sorted.Sort((a, b) => b.sortingOrder != a.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder)
                                                                   : canvases.IndexOf(a).CompareTo(canvases.IndexOf(b)));
            bool any = false;
            foreach (Canvas c in sorted)
            {
                var list = texts[c];
                if (list.Count == 0) continue;
                any = true;
                sb.Append("Overlay canvas \"").Append(c.name).Append("\" (order ").Append(c.sortingOrder)
                  .Append(", scale ").Append(F(c.scaleFactor, "0.###")).Append(')');
                Cover above = null;
                foreach (Cover cv in covers)
                    if (cv.canvas.sortingOrder > c.sortingOrder && (above == null || cv.canvas.sortingOrder > above.canvas.sortingOrder)) above = cv;
                if (above != null)
                    sb.Append(", behind full-screen \"").Append(above.name).Append("\" of \"").Append(above.canvas.name)
                      .Append("\" (alpha ").Append(F(above.alpha)).Append(')');
                sb.Append(":\n");
                foreach (Entry e in list)
                    foreach (Cover cv in covers)
                        if ((object)cv.canvas == (object)c && cv.order > e.order) { e.behind = cv.name; break; }
                list.Sort((a, b) =>
                {
                    float ta = Mathf.Round(a.rect.yMax), tb = Mathf.Round(b.rect.yMax);
                    if (ta != tb) return tb.CompareTo(ta);
                    return a.rect.xMin.CompareTo(b.rect.xMin);
                });
                foreach (Entry e in list)
                {
                    sb.Append("  ").Append(R(e.rect)).Append(' ').Append(e.text);
                    if (e.alpha < 0.95f) sb.Append("  (alpha ").Append(F(e.alpha)).Append(')');
                    if (e.behind != null) sb.Append("  (behind full-screen \"").Append(e.behind).Append("\")");
                    sb.Append('\n');
                }
            }
            if (!any) sb.Append("Overlay text: none\n");
        }

        // ---- world space ----

        class WorldEntry
        {
            public float dist;
            public string line;
        }

        static void World(StringBuilder sb, int w, int h)
        {
            Camera cam = Camera.main;
            if (cam == null) { sb.Append("World-space text: no Camera.main\n"); return; }
            Vector3 eye = cam.transform.position, look = cam.transform.forward;
            var list = new List<WorldEntry>();

            foreach (Text t in Object.LiveComponents<Text>())
            {
                if (!Drawn(t, out Chain chain) || chain.root.renderMode != RenderMode.WorldSpace) continue;
                float alpha = t.color.a * chain.alpha;
                if (t.font == null || alpha <= 0.01f) continue;
                RectTransform rt = t.rectTransform;
                Rect local = rt.RectInternal;
                Vector3 centre = rt.TransformPoint(new Vector3(local.center.x, local.center.y, 0f));
                if (!InView(cam, centre, w, h, out Vector3 sp, out float dist)) continue;
                string shown = Join(TextLines(t, out _));
                if (shown.Length == 0) continue;
                var corners = new Vector3[4];
                rt.WorldCornersInternal(corners);
                string where = "(" + Mathf.RoundToInt(sp.x) + "," + Mathf.RoundToInt(sp.y) + ")";
                bool allFront = true;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                foreach (Vector3 c in corners)
                {
                    Vector3 s = cam.WorldToScreenPoint(c);
                    if (s.z <= 0f) allFront = false;
                    x0 = Mathf.Min(x0, s.x); y0 = Mathf.Min(y0, s.y); x1 = Mathf.Max(x1, s.x); y1 = Mathf.Max(y1, s.y);
                }
                if (allFront) where = R(Rect.MinMaxRect(x0, y0, x1, y1));
                string line = "  " + where + " " + F(dist, "0.0") + " m  " + shown + "  (canvas \"" + chain.root.name + "\"";
                if (Vector3.Dot(rt.forward, centre - eye) < 0f) line += ", seen from behind";
                if (alpha < 0.95f) line += ", alpha " + F(alpha);
                list.Add(new WorldEntry { dist = dist, line = line + ")" });
            }

            foreach (TextMesh tm in Object.LiveComponents<TextMesh>())
            {
                if (!tm.gameObject.activeInHierarchy || tm.color.a <= 0.01f) continue;
                var rend = tm.GetComponent<MeshRenderer>();
                if (rend == null || !rend.enabled) continue;
                string shown = TextLayoutInternal.Visible(tm.text, true).Replace("\r\n", "\n");
                var parts = new List<string>(shown.Split('\n'));
                shown = Join(parts);
                if (shown.Length == 0) continue;
                Vector3 pos = tm.transform.position;
                if (!InView(cam, pos, w, h, out Vector3 sp, out float dist)) continue;
                string line = "  (" + Mathf.RoundToInt(sp.x) + "," + Mathf.RoundToInt(sp.y) + ") " + F(dist, "0.0") + " m  " + shown
                              + "  (TextMesh \"" + tm.name + "\"";
                if (Vector3.Dot(tm.transform.forward, pos - eye) < 0f) line += ", seen from behind";
                if (tm.color.a < 0.95f) line += ", alpha " + F(tm.color.a);
                list.Add(new WorldEntry { dist = dist, line = line + ")" });
            }

            sb.Append("World-space text within ").Append(F(WorldRange, "0")).Append(" m of Camera.main \"").Append(cam.name)
              .Append("\" at (").Append(F(eye.x)).Append(", ").Append(F(eye.y)).Append(", ").Append(F(eye.z))
              .Append(") looking (").Append(F(look.x)).Append(", ").Append(F(look.y)).Append(", ").Append(F(look.z))
              .Append("), nearest first, walls not tested:");
            if (list.Count == 0) { sb.Append(" none\n"); return; }
            sb.Append('\n');
            list.Sort((a, b) => a.dist.CompareTo(b.dist));
            foreach (WorldEntry e in list) sb.Append(e.line).Append('\n');
        }

        static bool InView(Camera cam, Vector3 p, int w, int h, out Vector3 sp, out float dist)
        {
            sp = cam.WorldToScreenPoint(p);
            dist = Vector3.Distance(cam.transform.position, p);
            return dist <= WorldRange && sp.z >= cam.nearClipPlane && sp.x >= 0f && sp.x <= w && sp.y >= 0f && sp.y <= h;
        }

        // ---- IMGUI ----

        static void Gui(StringBuilder sb, int h)
        {
            var drawn = GUI.DrawnThisFrameInternal;
            var lines = new List<string>();
            foreach (GUI.DrawnInternal d in drawn)
            {
                if (d.color.a <= 0.01f) continue;
                Rect r = new Rect(d.rect.x, h - d.rect.yMax, d.rect.width, d.rect.height);
                string line = "  " + d.kind + " " + R(r);
                if (d.kind == "Label")
                {
                    string text = Join(new List<string>(d.text.Replace("\r\n", "\n").Split('\n')));
                    if (text.Length == 0) continue;
                    line += " " + text;
                    if (d.color.a < 0.95f) line += "  (alpha " + F(d.color.a) + ")";
                }
                else
                    line += " " + d.text + " RGBA(" + F(d.color.r) + ", " + F(d.color.g) + ", " + F(d.color.b) + ", " + F(d.color.a) + ")";
                if (d.depth != 0) line += "  (depth " + d.depth + ")";
                lines.Add(line);
            }
            if (lines.Count == 0) { sb.Append("OnGUI: nothing drawn\n"); return; }
            sb.Append("OnGUI (last frame, in draw order):\n");
            foreach (string l in lines) sb.Append(l).Append('\n');
        }
    }
}
