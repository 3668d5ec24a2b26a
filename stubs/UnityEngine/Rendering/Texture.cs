// Stand-in for Unity (UnityEngine): textures as pixel data (Texture2D, Cubemap, RenderTexture) and Sprite.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        R8 = 63, RG16 = 62
    }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16
    }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => throw new NotImplementedException("Cannot set the width of this texture type."); }
        public virtual int height { get => h; set => throw new NotImplementedException("Cannot set the height of this texture type."); }
        public virtual TextureDimension dimension { get => TextureDimension.Tex2D; set => throw new NotImplementedException(); }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public uint updateCount { get; protected set; }

        protected static int Mips(int w, int h, bool mipChain)
        {
            if (!mipChain) return 1;
            int n = 1, s = Math.Max(w, h);
            while (s > 1) { s >>= 1; n++; }
            return n;
        }
    }

    public class Texture2D : Texture
    {
        Color[] px;
        int mips;
        TextureFormat fmt;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be non-negative.");
            w = width; h = height; fmt = textureFormat;
            mips = Mips(width, height, mipChain);
            name = "";
            // A new texture's pixels are undefined in Unity; they start as opaque white here.
            px = new Color[width * height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(1f, 1f, 1f, 1f);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount != 1, linear) { if (mipCount > 0) mips = mipCount; }

        public TextureFormat format => fmt;
        public override int mipmapCount => mips;
        public override bool isReadable => readable;

        static Texture2D white, black;
        static Texture2D Solid(ref Texture2D t, string n, Color c)
        {
            if (t == null) { t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n }; for (int i = 0; i < t.px.Length; i++) t.px[i] = c; }
            return t;
        }
        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", new Color(1f, 1f, 1f, 1f));
        public static Texture2D blackTexture => Solid(ref black, "UnityBlack", new Color(0f, 0f, 0f, 0f));

        void CheckReadable()
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        static int Wrap(int v, int n, TextureWrapMode m)
        {
            if (m == TextureWrapMode.Clamp) return Mathf.Clamp(v, 0, n - 1);
            if (m == TextureWrapMode.Mirror)
            {
                int p = ((v % (2 * n)) + 2 * n) % (2 * n);
                return p < n ? p : 2 * n - 1 - p;
            }
            if (m == TextureWrapMode.MirrorOnce) { int a = v < 0 ? -v - 1 : v; return Mathf.Clamp(a, 0, n - 1); }
            return ((v % n) + n) % n;
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (w == 0 || h == 0) return;
            px[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)] = color;
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (w == 0 || h == 0) return new Color(0f, 0f, 0f, 0f);
            return px[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)];
        }
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int tx = x + i, ty = y + j;
                    if (tx >= 0 && tx < w && ty >= 0 && ty < h) px[ty * w + tx] = colors[j * blockWidth + i];
                }
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, w, h, colors);
        public void SetPixels32(Color32[] colors, int miplevel) { if (miplevel == 0) SetPixels32(colors); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            var c = new Color[colors.Length];
            for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(x, y, blockWidth, blockHeight, c);
        }

        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = px[Mathf.Clamp(y + j, 0, h - 1) * w + Mathf.Clamp(x + i, 0, w - 1)];
            return r;
        }
        public Color32[] GetPixels32() { var c = GetPixels(); var r = new Color32[c.Length]; for (int i = 0; i < c.Length; i++) r[i] = c[i]; return r; }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        // Uploads to the GPU in Unity; here the pixels are already where readers find them.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable) readable = false;
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        readonly TextureFormat fmt;
        readonly int mips;

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            w = h = width; fmt = textureFormat; mips = Mips(width, width, mipChain);
            name = "";
            for (int f = 0; f < 6; f++) faces[f] = new Color[width * width];
        }

        public override TextureDimension dimension { get => TextureDimension.Cube; set => throw new NotImplementedException(); }
        public TextureFormat format => fmt;
        public override int mipmapCount => mips;

        Color[] Face(CubemapFace face)
        {
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Invalid cubemap face");
            return faces[(int)face];
        }

        public void SetPixel(CubemapFace face, int x, int y, Color color) { if (x >= 0 && x < w && y >= 0 && y < h) Face(face)[y * w + x] = color; }
        public Color GetPixel(CubemapFace face, int x, int y) => Face(face)[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixels(Color[] colors, CubemapFace face) => SetPixels(colors, face, 0);
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            var f = Face(face);
            if (colors.Length < f.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, f, f.Length);
        }
        public Color[] GetPixels(CubemapFace face) => (Color[])Face(face).Clone();
        public Color[] GetPixels(CubemapFace face, int miplevel) => GetPixels(face);
        public void Apply() => updateCount++;
        public void Apply(bool updateMipmaps) => updateCount++;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => updateCount++;
    }

    public class RenderTexture : Texture
    {
        bool created;
        TextureDimension dim = TextureDimension.Tex2D;
        int aa = 1;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height; this.depth = depth; this.format = format;
            name = "";
        }
        public RenderTexture(RenderTexture textureToCopy)
            : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format)
        {
            dim = textureToCopy.dim; aa = textureToCopy.aa; useMipMap = textureToCopy.useMipMap;
            autoGenerateMips = textureToCopy.autoGenerateMips;
        }

        void Unlocked(string what)
        {
            if (created) throw new InvalidOperationException("Setting " + what + " of already created render texture is not supported!");
        }

        public override int width { get => w; set { Unlocked("width"); w = value; } }
        public override int height { get => h; set { Unlocked("height"); h = value; } }
        public override TextureDimension dimension { get => dim; set { Unlocked("dimension"); dim = value; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get => aa; set { Unlocked("anti-aliasing"); aa = Math.Max(1, value); } }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public override int mipmapCount => useMipMap ? Mips(w, h, true) : 1;

        public static RenderTexture active { get; set; }

        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public bool IsCreated() => created;
        public void GenerateMips()
        {
            if (!useMipMap) throw new InvalidOperationException("Cannot generate mips for a render texture without mipmaps.");
            if (autoGenerateMips) throw new InvalidOperationException("Cannot generate mips manually when auto-generation is on.");
            if (!created) Create();
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D tex;
        Rect r;
        Vector2 piv;
        float ppu;
        Vector4 brd;
        SpriteMeshType meshType;

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", "
                    + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            if (pixelsPerUnit <= 0f) throw new ArgumentException("Sprite pixelsPerUnit must be positive.");
            return new Sprite
            {
                tex = texture, r = rect, piv = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                ppu = pixelsPerUnit, brd = border, meshType = meshType, name = ""
            };
        }

        public Texture2D texture => tex;
        public Rect rect => r;
        public Rect textureRect => r;
        // In pixels from the rect's bottom-left corner, as in Unity.
        public Vector2 pivot => piv;
        public float pixelsPerUnit => ppu;
        public Vector4 border => brd;
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(r.width / ppu, r.height / ppu, 0f);
                var center = new Vector3((r.width * 0.5f - piv.x) / ppu, (r.height * 0.5f - piv.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
