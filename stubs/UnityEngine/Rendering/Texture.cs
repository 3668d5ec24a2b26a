// Stand-in for Unity (UnityEngine): textures as pixel data (Texture2D, Cubemap, RenderTexture) and Sprite.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D = 2, Cube = 4 }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum CubemapFace { PositiveX = 0, NegativeZ = 5 }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, ARGBHalf = 2
    }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1 }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => throw new NotImplementedException("Cannot set the width of this texture type."); }
        public virtual int height { get => h; set => throw new NotImplementedException("Cannot set the height of this texture type."); }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public uint updateCount { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] px;
        bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Ignores textureFormat, mipChain and linear, and keeps a single level of Color values;
        /// Unity's texture records its format and color space and, with mipChain, holds a full mip
        /// chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be non-negative.");
            w = width; h = height;
            name = "";
            // A new texture's pixels are undefined in Unity; they start as opaque white here.
            px = new Color[width * height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(1f, 1f, 1f, 1f);
        }

        static Texture2D white;
        static Texture2D Solid(ref Texture2D t, string n, Color c)
        {
            if (t == null) { t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n }; for (int i = 0; i < t.px.Length; i++) t.px[i] = c; }
            return t;
        }
        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", new Color(1f, 1f, 1f, 1f));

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
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            var c = new Color[colors.Length];
            for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(x, y, blockWidth, blockHeight, c);
        }

        // Uploads to the GPU in Unity; here the pixels are already where readers find them.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// updateMipmaps is ignored because only one level of pixels is kept, whereas Unity
        /// rebuilds the lower mip levels from level 0 when it is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable) readable = false;
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            w = h = width;
            name = "";
            for (int f = 0; f < 6; f++) faces[f] = new Color[width * width];
        }

        Color[] Face(CubemapFace face)
        {
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Invalid cubemap face");
            return faces[(int)face];
        }

        public void SetPixels(Color[] colors, CubemapFace face) => SetPixels(colors, face, 0);
        /// <summary>
        /// A write to any mip level other than 0 is silently dropped, since each face keeps only
        /// level 0; Unity writes the given level when the cubemap has it.
        /// </summary>
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            var f = Face(face);
            if (colors.Length < f.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, f, f.Length);
        }
        /// <summary>
        /// Only counts the call; Unity uploads the changed faces to the GPU.
        /// </summary>
        public void Apply() => updateCount++;
    }

    public class RenderTexture : Texture
    {
        bool created;
        TextureDimension dim = TextureDimension.Tex2D;
        int aa = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height; this.depth = depth; this.format = format;
            name = "";
        }

        void Unlocked(string what)
        {
            if (created) throw new InvalidOperationException("Setting " + what + " of already created render texture is not supported!");
        }

        public override int width { get => w; set { Unlocked("width"); w = value; } }
        public override int height { get => h; set { Unlocked("height"); h = value; } }
        public TextureDimension dimension { get => dim; set { Unlocked("dimension"); dim = value; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get => aa; set { Unlocked("anti-aliasing"); aa = Math.Max(1, value); } }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// Only sets a flag, so no GPU memory is allocated and the call always returns true; Unity
        /// allocates the texture and can return false.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public bool IsCreated() => created;
        /// <summary>
        /// No mip data exists here, so the checks and the creation flag are its only effect; Unity
        /// fills the lower mip levels from level 0.
        /// </summary>
        public void GenerateMips()
        {
            if (!useMipMap) throw new InvalidOperationException("Cannot generate mips for a render texture without mipmaps.");
            if (autoGenerateMips) throw new InvalidOperationException("Cannot generate mips manually when auto-generation is on.");
            if (!created) Create();
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", "
                    + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            if (pixelsPerUnit <= 0f) throw new ArgumentException("Sprite pixelsPerUnit must be positive.");
            // The new sprite keeps neither the texture nor the rect, pivot or pixels per unit,
            // unlike Unity's sprite, which exposes them.
            return new Sprite { name = "" };
        }
    }
}
