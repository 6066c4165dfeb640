// Stand-in for the Unity engine: Graphic and MaskableGraphic (colour, raycast target, mesh rebuilt when dirty).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        bool m_VertsDirty = true;
        bool m_MaterialDirty = true;
        bool m_LayoutDirty = true;
        Rect m_LastRect;
        bool m_HaveRect;
        RectTransform m_RectTransform;

        // Stand-in only: the mesh the last rebuild produced (what the canvas would draw), for hosts and tests.
        public UIVertex[] LastMeshVertices { get; private set; } = new UIVertex[0];

        public int[] LastMeshIndices { get; private set; } = new int[0];

        public int MeshRebuildCount { get; private set; }

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value)
                    return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null)
                    m_RectTransform = GetComponent<RectTransform>();
                return m_RectTransform;
            }
        }

        // The nearest enabled canvas at or above this object.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled)
                        return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer cr = GetComponent<CanvasRenderer>();
                if (cr == null)
                    cr = gameObject.AddComponent<CanvasRenderer>();
                return cr;
            }
        }

        public int depth
        {
            get { return canvasRenderer.absoluteDepth; }
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Only a flag is set here. Unity also returns early on an inactive graphic, queues a
        /// layout or graphic rebuild with the canvas update registry, and fires the dirty
        /// callbacks.
        /// </summary>
        public virtual void SetLayoutDirty()
        {
            m_LayoutDirty = true;
        }

        public virtual void SetVerticesDirty()
        {
            m_VertsDirty = true;
        }

        public virtual void SetMaterialDirty()
        {
            m_MaterialDirty = true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        /// <summary>
        /// Unity also unregisters the graphic from its registries, clears its canvas renderer and
        /// marks layout dirty. Here only the base runs.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            // Unity also sets layout dirty here, unless a layout rebuild is already in progress.
            SetVerticesDirty();
        }

        // Called at the frame's end for live graphics: a changed rect marks the mesh dirty, a dirty
        // graphic rebuilds it.
        internal void UpdateForCanvas()
        {
            RectTransform rt = rectTransform;
            if (rt != null)
            {
                Rect r = rt.rect;
                if (!m_HaveRect || r != m_LastRect)
                {
                    bool had = m_HaveRect;
                    m_LastRect = r;
                    m_HaveRect = true;
                    if (had)
                        NotifyRectTransformDimensionsChange();
                    m_VertsDirty = true;
                }
            }
            if (m_LayoutDirty)
                m_LayoutDirty = false;
            if (m_MaterialDirty)
            {
                m_MaterialDirty = false;
                UpdateMaterial();
            }
            if (m_VertsDirty)
            {
                m_VertsDirty = false;
                UpdateGeometry();
            }
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender)
            {
                if (m_VertsDirty)
                {
                    m_VertsDirty = false;
                    UpdateGeometry();
                }
                if (m_MaterialDirty)
                {
                    m_MaterialDirty = false;
                    UpdateMaterial();
                }
            }
        }

        public virtual void LayoutComplete()
        {
        }

        public virtual void GraphicUpdateComplete()
        {
        }

        /// <summary>
        /// This is empty here, so no material or texture reaches the canvas renderer, unlike Unity.
        /// </summary>
        protected virtual void UpdateMaterial()
        {
        }

        protected virtual void UpdateGeometry()
        {
            using (VertexHelper vh = new VertexHelper())
            {
                if (rectTransform != null && rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f)
                    OnPopulateMesh(vh);
                else
                    vh.Clear();

                // Inactive or disabled modifier behaviours are skipped here. Unity calls every
                // IMeshModifier component and leaves that check to the modifier.
                List<Component> comps = new List<Component>();
                GetComponents(comps);
                for (int i = 0; i < comps.Count; i++)
                {
                    IMeshModifier mod = comps[i] as IMeshModifier;
                    if (mod == null)
                        continue;
                    Behaviour b = comps[i] as Behaviour;
                    if (b != null && !b.isActiveAndEnabled)
                        continue;
                    mod.ModifyMesh(vh);
                }

                // The mesh is kept in these properties rather than being set on the canvas
                // renderer, as Unity does.
                LastMeshVertices = vh.Vertices();
                LastMeshIndices = vh.Indices();
                MeshRebuildCount++;
            }
        }

        // The default mesh: one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public Rect GetPixelAdjustedRect()
        {
            // The rect is never pixel-snapped here. Unity rounds it to whole pixels on a
            // pixel-perfect screen-space canvas.
            return rectTransform != null ? rectTransform.rect : Rect.zero;
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            // The colour is applied at once, alpha included, and duration, ignoreTimeScale and
            // useAlpha are ignored. Unity tweens over the duration and keeps the current alpha
            // when useAlpha is false.
            canvasRenderer.SetColor(targetColor);
        }

        // True when no raycast filter above (canvas groups, masks, filters on the graphic) rejects the point.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
                return false;
            bool ignoreParentGroups = false;
            bool continueTraversal = true;
            List<Component> comps = new List<Component>();
            for (Transform t = transform; t != null && continueTraversal; t = t.parent)
            {
                comps.Clear();
                t.GetComponents(comps);
                for (int i = 0; i < comps.Count; i++)
                {
                    Component comp = comps[i];
                    Canvas cv = comp as Canvas;
                    if (cv != null && cv.overrideSorting)
                        continueTraversal = false;
                    ICanvasRaycastFilter filter = comp as ICanvasRaycastFilter;
                    if (filter == null)
                        continue;
                    Behaviour b = comp as Behaviour;
                    if (b != null && !b.enabled)
                        continue;
                    CanvasGroup group = comp as CanvasGroup;
                    if (group != null)
                    {
                        if (ignoreParentGroups)
                            continue;
                        if (group.ignoreParentGroups)
                            ignoreParentGroups = true;
                    }
                    if (!filter.IsRaycastLocationValid(sp, eventCamera))
                        return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }
    }

    public abstract class MaskableGraphic : Graphic, IMaskable, IClippable
    {
        public bool maskable { get; set; } = true;

        public bool isMaskingGraphic { get; set; }

        public virtual void RecalculateMasking()
        {
        }

        public virtual void RecalculateClipping()
        {
        }
    }

    public interface IMaskable
    {
        void RecalculateMasking();
    }

    public interface IClippable
    {
        void RecalculateClipping();
    }

    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);

        Transform transform { get; }

        void LayoutComplete();

        void GraphicUpdateComplete();

        bool IsDestroyed();
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        Graphic m_Graphic;

        protected Graphic graphic
        {
            get
            {
                if (m_Graphic == null)
                    m_Graphic = GetComponent<Graphic>();
                return m_Graphic;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (graphic != null)
                graphic.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            if (graphic != null)
                graphic.SetVerticesDirty();
            base.OnDisable();
        }

        public abstract void ModifyMesh(VertexHelper vh);
    }
}
