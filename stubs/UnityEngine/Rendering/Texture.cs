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

        public int anisoLevel { get; set; } = 1;

        public float mipMapBias { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        bool m_Readable = true;
        readonly bool m_MipChain;
        readonly bool m_Linear;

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

        void CheckReadable()
        {
            if (!m_Readable)
                throw new System.InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new System.ArgumentException("SetPixels: array size does not match the texture.");
            System.Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new System.ArgumentException("SetPixels32: array size does not match the texture.");
            for (int i = 0; i < m_Pixels.Length; i++)
                m_Pixels[i] = colors[i];
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only the readable flag changes in this stub. Unity's Apply also uploads the changed
            // pixels to the GPU and, when updateMipmaps is true, rebuilds the mip levels.
            if (makeNoLongerReadable)
                m_Readable = false;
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

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4(0f, 0f, 0f, 0f));
        }

        /// <summary>
        /// extrude and meshType are accepted but never stored. In Unity they shape the mesh
        /// generated for the sprite.
        /// </summary>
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
            // Nothing is loaded from the operating system here; the font only records the name and
            // size. Unity builds the font from an installed OS font.
            return new Font(fontname) { fontSize = size, dynamic = true, fontNames = new[] { fontname } };
        }

        public int fontSize { get; private set; } = 16;

        public bool dynamic { get; private set; } = true;

        public string[] fontNames { get; set; } = new string[0];
    }
}
