// Stand-in for Unity (UnityEngine): Resources (files shipped next to the player under Resources/) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] content;

        public TextAsset() : this("") { }
        public TextAsset(string text) { content = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { content = bytes ?? Array.Empty<byte>(); }

        public string text
        {
            get
            {
                int bom = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(content, bom, content.Length - bom);
            }
        }

        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly string[] ImageExtensions = { ".png" };

        // Unity hands back the same object for the same asset while it is alive.
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        static readonly Dictionary<Type, Object> builtin = new Dictionary<Type, Object>();

        static string Find(string path, string[] extensions)
        {
            // Assets are looked up as loose files in a Resources folder beside the executable,
            // whereas Unity packs Resources assets into the built player data.
            string baseName = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('\\', '/'));
            foreach (var ext in extensions)
                if (File.Exists(baseName + ext)) return baseName + ext;
            return null;
        }

        /// <summary>
        /// Only TextAsset and Texture2D are loaded here, and any other asset type gives null,
        /// unlike Unity, which loads every asset type it imports.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path)) return null;
            string file = null;
            bool wantText = typeof(T).IsAssignableFrom(typeof(TextAsset));
            bool wantImage = typeof(T).IsAssignableFrom(typeof(Texture2D));
            if (wantText) file = Find(path, TextExtensions);
            if (file == null && wantImage) file = Find(path, ImageExtensions);
            if (file == null) return null;

            string key = typeof(T).FullName + "|" + file;
            if (loaded.TryGetValue(key, out var cached) && cached != null) return (T)cached;

            Object asset;
            try
            {
                if (Array.IndexOf(TextExtensions, Path.GetExtension(file)) >= 0) asset = new TextAsset(File.ReadAllBytes(file));
                else asset = Png.Decode(File.ReadAllBytes(file));
            }
            catch (Exception e) { Debug.LogError("Resources.Load(\"" + path + "\"): " + e.Message); return null; }
            if (asset == null) return null;
            asset.name = Path.GetFileNameWithoutExtension(file);
            loaded[key] = asset;
            return (T)asset;
        }

        // Unity's built-in resource file holds the legacy runtime font, "LegacyRuntime.ttf".
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any path ending in .ttf gives the one cached font, whereas Unity looks the path up
            // by its exact name in the built-in resource file and logs an error for unknown names.
            if (typeof(T) == typeof(Font) && path != null && path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
            {
                if (builtin.TryGetValue(typeof(T), out var f) && f != null) return (T)f;
                var font = new Font("LegacyRuntime");
                builtin[typeof(T)] = font;
                return (T)(Object)font;
            }
            Debug.LogError("The resource " + path + " could not be loaded from the resource file!");
            return null;
        }

        // PNG (8-bit grey, grey+alpha, RGB, RGBA, palette; not interlaced) into a Texture2D, rows bottom-up as Unity stores them.
        static class Png
        {
            static int Be(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

            public static Texture2D Decode(byte[] b)
            {
                if (b.Length < 8 || b[0] != 0x89 || b[1] != (byte)'P' || b[2] != (byte)'N' || b[3] != (byte)'G')
                    throw new InvalidDataException("not a PNG file");
                int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                for (int p = 8; p + 8 <= b.Length;)
                {
                    int len = Be(b, p);
                    string kind = Encoding.ASCII.GetString(b, p + 4, 4);
                    int d = p + 8;
                    if (kind == "IHDR") { w = Be(b, d); h = Be(b, d + 4); depth = b[d + 8]; type = b[d + 9]; interlace = b[d + 12]; }
                    else if (kind == "PLTE") { palette = new byte[len]; Buffer.BlockCopy(b, d, palette, 0, len); }
                    else if (kind == "tRNS") { trns = new byte[len]; Buffer.BlockCopy(b, d, trns, 0, len); }
                    else if (kind == "IDAT") idat.Write(b, d, len);
                    else if (kind == "IEND") break;
                    p = d + len + 4;
                }
                if (depth != 8 || interlace != 0) throw new NotSupportedException("PNG with bit depth " + depth + (interlace != 0 ? ", interlaced" : "") + " is not supported");
                int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("bad PNG colour type") };
                int stride = w * channels;
                var raw = new byte[(stride + 1) * h];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int got = 0, n;
                    while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                }
                var px = new Color32[w * h];
                var prev = new byte[stride];
                var cur = new byte[stride];
                for (int y = 0; y < h; y++)
                {
                    int filter = raw[y * (stride + 1)];
                    Buffer.BlockCopy(raw, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? cur[i - channels] : 0, up = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int add = filter switch
                        {
                            1 => a,
                            2 => up,
                            3 => (a + up) / 2,
                            4 => Paeth(a, up, c),
                            _ => 0,
                        };
                        cur[i] = (byte)(cur[i] + add);
                    }
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * channels;
                        Color32 col;
                        switch (type)
                        {
                            case 0: col = new Color32(cur[o], cur[o], cur[o], trns != null && trns.Length >= 2 && trns[1] == cur[o] ? (byte)0 : (byte)255); break;
                            case 2: col = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                            case 3:
                                int k = cur[o];
                                col = palette != null && k * 3 + 2 < palette.Length
                                    ? new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255)
                                    : new Color32(0, 0, 0, 255);
                                break;
                            case 4: col = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: col = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        px[row + x] = col;
                    }
                    var t = prev; prev = cur; cur = t;
                }
                // The texture is always uncompressed RGBA32 without mipmaps, while Unity returns
                // it as its import settings define, which by default means compressed with
                // mipmaps.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.SetPixels32(px);
                tex.Apply();
                return tex;
            }

            static int Paeth(int a, int b, int c)
            {
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
            }
        }
    }
}
