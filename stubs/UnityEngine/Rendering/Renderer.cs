// Stand-in for the Unity engine: Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter (settings kept; bounds from mesh and transform).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = new Material[0];
        bool m_HasWorldBoundsOverride;
        Bounds m_WorldBoundsOverride;
        bool m_HasLocalBoundsOverride;
        Bounds m_LocalBoundsOverride;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isVisible
        {
            // Unity sets isVisible from whether any camera renders the object. This stub reports
            // only that the renderer is enabled and its GameObject is active, so it stays true
            // even off screen.
            get { return m_Enabled && gameObject != null && gameObject.activeInHierarchy; }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public bool staticShadowCaster { get; set; }

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>
        /// In Unity, sortingLayerID and sortingLayerName name the same layer, and setting one
        /// changes the other. Here they are two separate values that never affect each other.
        /// </summary>
        public int sortingLayerID { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public uint renderingLayerMask { get; set; } = 1;

        public int rendererPriority { get; set; }

        public int lightmapIndex { get; set; } = -1;

        // ---- Materials (Unity semantics: material/materials make per-renderer copies on first get) ----

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0)
                    m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null)
                    return null;
                m_Materials[0] = OwnCopy(m_Materials[0]);
                return m_Materials[0];
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    if (m_Materials[i] != null)
                        m_Materials[i] = OwnCopy(m_Materials[i]);
                }
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; }
        }

        Material OwnCopy(Material shared)
        {
            if (ReferenceEquals(shared.instanceOwner, this))
                return shared;
            string baseName = shared.name ?? string.Empty;
            if (!baseName.EndsWith(" (Instance)"))
                baseName += " (Instance)";
            return new Material(shared) { name = baseName, instanceOwner = this };
        }

        // ---- Bounds ----------------------------------------------------------------------------

        // The renderer's geometry bounds in its own space; false when it has none.
        internal virtual bool TryGetGeometryBounds(out Bounds local)
        {
            local = new Bounds();
            return false;
        }

        // True when TryGetGeometryBounds gives world-space bounds (e.g. a line in world space).
        internal virtual bool GeometryIsWorldSpace
        {
            get { return false; }
        }

        // World-space axis-aligned bounds: the local bounds' corners through localToWorldMatrix.
        public Bounds bounds
        {
            get
            {
                if (m_HasWorldBoundsOverride)
                    return m_WorldBoundsOverride;
                Transform t = transform;
                Bounds local;
                bool has;
                if (m_HasLocalBoundsOverride)
                {
                    local = m_LocalBoundsOverride;
                    has = true;
                }
                else
                {
                    has = TryGetGeometryBounds(out local);
                    if (has && GeometryIsWorldSpace)
                        return local;
                }
                if (!has)
                    return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
                return t != null ? TransformBounds(t.localToWorldMatrix, local) : local;
            }
            set
            {
                // Unity has ResetBounds and ResetLocalBounds to drop these overrides. This stub
                // has neither, so once a bounds override is set, the renderer keeps it from then
                // on.
                m_WorldBoundsOverride = value;
                m_HasWorldBoundsOverride = true;
            }
        }

        public Bounds localBounds
        {
            get
            {
                if (m_HasLocalBoundsOverride)
                    return m_LocalBoundsOverride;
                Bounds local;
                if (!TryGetGeometryBounds(out local))
                    return new Bounds();
                if (GeometryIsWorldSpace && transform != null)
                    return TransformBounds(transform.worldToLocalMatrix, local);
                return local;
            }
            set
            {
                m_LocalBoundsOverride = value;
                m_HasLocalBoundsOverride = true;
            }
        }

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            Vector3 first = m.MultiplyPoint3x4(c - e);
            Vector3 min = first, max = first;
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z);
                Vector3 p = m.MultiplyPoint3x4(c + corner);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var result = new Bounds();
            result.SetMinMax(min, max);
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool TryGetGeometryBounds(out Bounds local)
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                local = mf.sharedMesh.bounds;
                return true;
            }
            local = new Bounds();
            return false;
        }
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public SkinQuality quality { get; set; } = SkinQuality.Auto;

        public bool updateWhenOffscreen { get; set; }

        public bool skinnedMotionVectors { get; set; } = true;

        internal override bool TryGetGeometryBounds(out Bounds local)
        {
            if (sharedMesh != null)
            {
                local = sharedMesh.bounds;
                return true;
            }
            local = new Bounds();
            return false;
        }
    }

    /// <summary>
    /// Unity's MeshFilter also has mesh, which makes a per-object copy on first get. This stub has
    /// only sharedMesh.
    /// </summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
