// Stand-in for the Unity engine: Material and Shader (property stores that keep what is set and give it back).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        // Returns the same shader object for the same name, so materials can compare shaders.
        public static Shader Find(string name)
        {
            // Unlike Unity's Shader.Find, which returns null when no shader has the name, this
            // stub makes and caches a new shader for any unknown name. A null check after Find
            // therefore never fires here.
            string key = name ?? string.Empty;
            Shader shader;
            if (!s_Found.TryGetValue(key, out shader) || shader == null)
            {
                shader = new Shader { name = key };
                s_Found[key] = shader;
            }
            return shader;
        }

        // Transparent-looking shaders default to the transparent queue, the rest to geometry.
        public int renderQueue
        {
            get
            {
                // The queue is guessed from words in the shader name, whereas Unity reads it from
                // the shader's Queue tag. For example, "Sprites/Default" gives 3000 here and
                // "Standard" gives 2000.
                string n = name ?? string.Empty;
                if (n.Contains("Sprites/") || n.Contains("Particles") || n.Contains("Transparent") || n.Contains("UI/"))
                    return 3000;
                return 2000;
            }
        }

        internal bool IsUniversal
        {
            get
            {
                string n = name ?? string.Empty;
                return n.StartsWith("Universal Render Pipeline") || n.StartsWith("URP");
            }
        }
    }

    public class Material : Object
    {
        Shader m_Shader;
        int m_RenderQueue = -1;
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> m_TextureOffsets = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> m_TextureScales = new Dictionary<string, Vector2>();
        readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        readonly HashSet<string> m_DisabledPasses = new HashSet<string>();

        // The renderer that made this material as its own copy (Renderer.material), if any.
        internal Renderer instanceOwner;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            if (source == null)
                return;
            name = source.name;
            hideFlags = source.hideFlags;
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            foreach (var p in source.m_Colors) m_Colors[p.Key] = p.Value;
            foreach (var p in source.m_Floats) m_Floats[p.Key] = p.Value;
            foreach (var p in source.m_Vectors) m_Vectors[p.Key] = p.Value;
            foreach (var p in source.m_Textures) m_Textures[p.Key] = p.Value;
            foreach (var p in source.m_TextureOffsets) m_TextureOffsets[p.Key] = p.Value;
            foreach (var p in source.m_TextureScales) m_TextureScales[p.Key] = p.Value;
            foreach (var p in source.m_Tags) m_Tags[p.Key] = p.Value;
            m_Keywords.UnionWith(source.m_Keywords);
            m_DisabledPasses.UnionWith(source.m_DisabledPasses);
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { m_Shader = value; }
        }

        // -1 means "from the shader", as in Unity.
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool enableInstancing { get; set; }

        public bool doubleSidedGI { get; set; }

        // URP shaders mark _BaseColor/_BaseMap as the main ones; other shaders use _Color/_MainTex.
        string MainColorName
        {
            get { return m_Shader != null && m_Shader.IsUniversal ? "_BaseColor" : "_Color"; }
        }

        string MainTextureName
        {
            get { return m_Shader != null && m_Shader.IsUniversal ? "_BaseMap" : "_MainTex"; }
        }

        public Color color
        {
            get
            {
                Color c;
                if (m_Colors.TryGetValue(MainColorName, out c))
                    return c;
                if (m_Colors.TryGetValue(MainColorName == "_Color" ? "_BaseColor" : "_Color", out c))
                    return c;
                return Color.white;
            }
            set
            {
                m_Colors["_Color"] = value;
                m_Colors["_BaseColor"] = value;
            }
        }

        public Texture mainTexture
        {
            get
            {
                Texture t;
                if (m_Textures.TryGetValue(MainTextureName, out t))
                    return t;
                if (m_Textures.TryGetValue(MainTextureName == "_MainTex" ? "_BaseMap" : "_MainTex", out t))
                    return t;
                return null;
            }
            set
            {
                m_Textures["_MainTex"] = value;
                m_Textures["_BaseMap"] = value;
            }
        }

        // The stand-in's shaders offer every property.
        public bool HasProperty(string name)
        {
            // Unity returns false for a name the shader does not declare. Here any code guarded by
            // HasProperty runs for every name.
            return true;
        }

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }

        public Color GetColor(string name)
        {
            Color c;
            if (m_Colors.TryGetValue(name, out c))
                return c;
            Vector4 v;
            if (m_Vectors.TryGetValue(name, out v))
                return v;
            if (name == "_Color" || name == "_BaseColor" || name == "_TintColor")
                return color;
            return new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value)
        {
            m_Floats[name] = value;
        }

        public void SetInt(string name, int value)
        {
            m_Floats[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            m_Textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            Texture t;
            return m_Textures.TryGetValue(name, out t) ? t : null;
        }

        public void EnableKeyword(string keyword)
        {
            m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            m_Keywords.Remove(keyword);
        }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val))
                m_Tags.Remove(tag);
            else
                m_Tags[tag] = val;
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled)
                m_DisabledPasses.Remove(passName);
            else
                m_DisabledPasses.Add(passName);
        }
    }
}
