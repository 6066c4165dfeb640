// Stand-in for the Unity engine: Texture, Texture2D, Sprite and Font (pixel and setting stores).
namespace UnityEngine
{
    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public virtual int height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public TextureWrapMode wrapModeU
        {
            get { return wrapMode; }
            set { wrapMode = value; }
        }

        public TextureWrapMode wrapModeV
        {
            get { return wrapMode; }
            set { wrapMode = value; }
        }

        public int anisoLevel { get; set; } = 1;

        public float mipMapBias { get; set; }

        public virtual int mipmapCount
        {
            get { return 1; }
        }

        public virtual bool isReadable
        {
            get { return true; }
        }

        public Vector2 texelSize
        {
            get { return new Vector2(m_Width > 0 ? 1f / m_Width : 0f, m_Height > 0 ? 1f / m_Height : 0f); }
        }
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        bool m_Readable = true;
        readonly bool m_MipChain;
        readonly bool m_Linear;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Mathf.Max(1, width);
            m_Height = Mathf.Max(1, height);
            format = textureFormat;
            m_MipChain = mipChain;
            m_Linear = linear;
            m_Pixels = new Color[m_Width * m_Height];
            name = string.Empty;
        }

        public TextureFormat format { get; private set; }

        public override int mipmapCount
        {
            get
            {
                if (!m_MipChain)
                    return 1;
                int n = 1, s = Mathf.Max(m_Width, m_Height);
                while (s > 1)
                {
                    s /= 2;
                    n++;
                }
                return n;
            }
        }

        public override bool isReadable
        {
            get { return m_Readable; }
        }

        public bool isLinear
        {
            get { return m_Linear; }
        }

        public static Texture2D whiteTexture
        {
            get
            {
                var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                t.Fill(Color.white);
                return t;
            }
        }

        public static Texture2D blackTexture
        {
            get
            {
                var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" };
                t.Fill(new Color(0f, 0f, 0f, 0f));
                return t;
            }
        }

        void Fill(Color c)
        {
            for (int i = 0; i < m_Pixels.Length; i++)
                m_Pixels[i] = c;
        }

        void CheckReadable()
        {
            if (!m_Readable)
                throw new System.InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
                return;
            m_Pixels[y * m_Width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            x = Mathf.Clamp(x, 0, m_Width - 1);
            y = Mathf.Clamp(y, 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            return GetPixel(Mathf.FloorToInt(u * m_Width), Mathf.FloorToInt(v * m_Height));
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new System.ArgumentException("SetPixels: array size does not match the texture.");
            System.Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new System.ArgumentException("SetPixels32: array size does not match the texture.");
            for (int i = 0; i < m_Pixels.Length; i++)
                m_Pixels[i] = colors[i];
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_Pixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < m_Pixels.Length; i++)
                result[i] = m_Pixels[i];
            return result;
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
                m_Readable = false;
        }

        public bool Reinitialize(int width, int height)
        {
            m_Width = Mathf.Max(1, width);
            m_Height = Mathf.Max(1, height);
            m_Pixels = new Color[m_Width * m_Height];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit = 100f;
        Vector4 m_Border;

        Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
                return null;
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit,
                m_Border = border,
                name = texture.name
            };
        }

        public Texture2D texture
        {
            get { return m_Texture; }
        }

        public Rect rect
        {
            get { return m_Rect; }
        }

        public Rect textureRect
        {
            get { return m_Rect; }
        }

        // In pixels from the rect's bottom-left corner, as in Unity.
        public Vector2 pivot
        {
            get { return m_Pivot; }
        }

        public float pixelsPerUnit
        {
            get { return m_PixelsPerUnit; }
        }

        public Vector4 border
        {
            get { return m_Border; }
        }

        public Bounds bounds
        {
            get
            {
                float ppu = m_PixelsPerUnit > 0f ? m_PixelsPerUnit : 100f;
                Vector3 size = new Vector3(m_Rect.width / ppu, m_Rect.height / ppu, 0f);
                Vector3 center = new Vector3((m_Rect.width * 0.5f - m_Pivot.x) / ppu, (m_Rect.height * 0.5f - m_Pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname) { fontSize = size, dynamic = true, fontNames = new[] { fontname } };
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            string first = fontnames != null && fontnames.Length > 0 ? fontnames[0] : string.Empty;
            return new Font(first) { fontSize = size, dynamic = true, fontNames = fontnames };
        }

        public static string[] GetOSInstalledFontNames()
        {
            return new[] { "Arial", "Segoe UI" };
        }

        public int fontSize { get; private set; } = 16;

        public bool dynamic { get; private set; } = true;

        public string[] fontNames { get; set; } = new string[0];

        public Material material { get; set; }

        public int lineHeight
        {
            get { return Mathf.RoundToInt(fontSize * 1.15f); }
        }
    }
}
