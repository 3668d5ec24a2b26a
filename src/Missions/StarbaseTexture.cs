using UnityEngine;

namespace Enterprise.Missions
{
    /// <summary>
    /// Procedural starbase hull texture: plating with panel seams, a bright
    /// centre band with dark grooves either side, and a few dim running lights.
    /// </summary>
    public static class StarbaseTexture
    {
        public static Texture2D Make()
        {
            const int w = 512, h = 256;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // rim runs from 0 at the centre row to 1 at the edges, so the base brightness
                // falls from 165 to 110.
                float rim = Mathf.Abs(y - h / 2f) / (h / 2f);   // top/bottom edges run dimmer
                for (int x = 0; x < w; x++)
                {
                    int b = Mathf.RoundToInt(165 - rim * 55);
                    // The highest value is 165+18=183, so the blue channel cannot overflow a byte.
                    var c = new Color32((byte)b, (byte)(b + 6), (byte)(b + 18), 255);
                    if (x % 32 == 0 || y % 32 == 0)             // panel seams, cold blue-gray
                        c = new Color32((byte)(c.r * 0.55f), (byte)(c.g * 0.55f), (byte)(c.b * 0.55f), 255);
                    int mid = Mathf.Abs(y - h / 2);
                    // The centre band covers 11 rows around h/2, with 3-row grooves on each side,
                    // and it paints over the seams.
                    if (mid < 6)
                        c = new Color32(205, 210, 222, 255);    // bright centre band
                    else if (mid < 9)
                        c = new Color32(30, 34, 46, 255);       // deep maintenance groove either side
                    // The hash is taken per 8x8 cell, so each lit cell shows one 4x3 light,
                    // roughly 24 out of 256 cells.
                    int hash = ((x / 8) * 73856093) ^ ((y / 8) * 19349663);
                    if (((hash & 0xff) < 24) && (x % 8) < 4 && (y % 8) < 3 && mid > 9)
                        c = new Color32(255, 220, 140, 255);    // dim running lights
                    px[y * w + x] = c;
                }
            }
            // Mipmaps are on and Apply(true) builds them and then makes the texture non-readable,
            // so SetPixels cannot be used on it afterwards.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.name = "StarbaseHull";
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply(true);
            return tex;
        }
    }
}
