using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Padd
{
    // PaddStyle - the look of the PADD's controls panel.
    //
    // Rounded sprites are filled from a signed distance field, with a
    // transition across one pixel, so the edges come out smooth. The
    // emblem sprites are drawn by supersampling.
    public static class PaddStyle
    {
        // ---------- palette

        public static readonly Color FrameEdge = Hex(0x74787D);
        public static readonly Color FrameBody = Hex(0xCDD0D3);
        public static readonly Color FrameDark = Hex(0x3B3F44);
        public static readonly Color BtnBase = Hex(0x2E3033);
        public static readonly Color BtnHover = Hex(0x55595F);
        public static readonly Color BtnDown = Hex(0x7A5A1E);
        public static readonly Color ScreenBlack = Hex(0x050505);

        static Color Hex(int rgb)
        {
            // Takes 0xRRGGBB; bits above 24 are ignored and alpha is always 1.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f,
                             (rgb & 255) / 255f, 1f);
        }

        // ---------- rounded sprites

        static readonly Dictionary<int, Sprite> rounds = new Dictionary<int, Sprite>();

        // A white rounded square of radius r, cached per radius, with two
        // texels of padding round the edge and a border for slicing.
        public static Sprite Round(int r)
        {
            Sprite cached;
            // The null check catches a sprite destroyed elsewhere; the entry is then rebuilt and
            // replaced.
            if (rounds.TryGetValue(r, out cached) && cached != null) return cached;

            // For r = 8 the texture is 20 px: 8 for each corner and 2 px of padding on each side.
            int size = r * 2 + 4;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color32[] px = new Color32[size * size];
            float cx = size / 2f;
            // With size = 2r + 4, half is always 2, so the square's straight edges are only 4 px
            // long and the shape is nearly all corner.
            float half = cx - r;          // corner arc centres sit here, r in from the edge
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // signed distance to a rounded square
                float dx = Mathf.Abs(x + 0.5f - cx) - half;
                float dy = Mathf.Abs(y + 0.5f - cx) - half;
                float ox = Mathf.Max(dx, 0f), oy = Mathf.Max(dy, 0f);
                // Distance is negative inside and positive outside; outside the arc centres it
                // measures to the nearest corner circle.
                float d = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                // Alpha ramps over one texel: d = 0.5 gives 0, d = -0.5 gives 255, d = 0 gives
                // 128.
                byte a = (byte)Mathf.Clamp(Mathf.RoundToInt((0.5f - d) * 255f), 0, 255);
                px[y * size + x] = new Color32(255, 255, 255, a);
            }
            tex.SetPixels32(px);
            tex.Apply();

            // the border takes in the corner and one texel of padding
            Vector4 border = new Vector4(r + 1, r + 1, r + 1, r + 1);
            Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            rounds[r] = s;
            return s;
        }

        public static void Rounded(Image img, int r)
        {
            if (img == null) return;
            img.sprite = Round(r);
            // Sliced draws the corners at their native size, so a wide button keeps the same
            // radius.
            img.type = Image.Type.Sliced;  // corners keep their size
        }

        // As UiKit.Img but born with its sprite, so no quad ever renders plain.
        public static Image RImg(RectTransform rt, Color c, int r)
        {
            Image img = UiKit.Img(rt, c);
            Rounded(img, r);
            return img;
        }

        // ---------- the triangle

        // The triangle's outline, with a notch cut up into its base.
        static readonly Vector2[] DeltaPoly = new Vector2[] { new Vector2(0.50f, 0.97f), new Vector2(0.94f, 0.03f), new Vector2(0.50f, 0.34f), new Vector2(0.06f, 0.03f) };

        // Even odd point in polygon test against DeltaPoly.
        static bool InPoly(float u, float v)
        {
            bool inside = false;
            int n = DeltaPoly.Length;
            // j trails i by one, so each pass tests the edge from vertex j to vertex i, wrapping
            // from the last vertex to the first.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float xi = DeltaPoly[i].x, yi = DeltaPoly[i].y;
                float xj = DeltaPoly[j].x, yj = DeltaPoly[j].y;
                // This condition rules out horizontal edges, so the division below never divides
                // by zero.
                if ((yi > v) != (yj > v) &&
                    u < (xj - xi) * (v - yi) / (yj - yi) + xi)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        // Coverage by three by three supersampling, so the edge is smooth
        // however far the image gets stretched.
        static Sprite MakeEmblem(bool ring)
        {
            // Built once per variant by Delta and kept in a static field.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // Opaque white, coverage in the alpha, so the image colour tints it.
            Color32[] px = new Color32[128 * 128];

            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float hit = 0f;
                for (int sy = 0; sy < 3; sy++)
                for (int sx = 0; sx < 3; sx++)
                {
                    // y up, as the texture's rows run upwards from the bottom
                    float u = (x + (sx + 0.5f) / 3f) / 128f;
                    float v = (y + (sy + 0.5f) / 3f) / 128f;
                    bool inside;
                    if (ring)
                    {
                        float dx = u - 0.5f, dy = v - 0.5f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // the ring
                        bool banner = r <= 0.49f && r >= 0.43f;
                        // the triangle, scaled down to sit inside the ring
                        float du = (u - 0.5f) / 0.56f + 0.5f;
                        // The 0.52 offset shifts the triangle a little down inside the ring
                        // compared with centring it at 0.5.
                        float dv = (v - 0.5f) / 0.56f + 0.52f;
                        inside = banner || InPoly(du, dv);
                    }
                    else inside = InPoly(u, v);
                    if (inside) hit += 1f;
                }
                // Coverage is counted out of nine, so an edge texel with 4 of 9 hits gets alpha
                // 113.
                px[y * 128 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(hit / 9f * 255f));
            }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }

        static Sprite deltaSprite, badgeSprite;

        // The badge is a ring with the triangle inside it; without the ring
        // it is the plain triangle. In white so it takes the tint cleanly.
        public static Image Delta(Transform parent, string name, float x, float y, float size, Color c, bool ring = false)
        {
            Sprite s;
            if (ring)
            {
                if (badgeSprite == null) badgeSprite = MakeEmblem(true);
                s = badgeSprite;
            }
            else
            {
                if (deltaSprite == null) deltaSprite = MakeEmblem(false);
                s = deltaSprite;
            }

            RectTransform rt = UiKit.Rect(parent, name, x, y, size, size);
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = s;
            img.color = c;
            // Decoration only, so it never catches pointer events from the controls beneath.
            img.raycastTarget = false;
            return img;
        }
    }
}
