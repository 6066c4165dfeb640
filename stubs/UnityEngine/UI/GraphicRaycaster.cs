// Stand-in for the Unity engine: GraphicRaycaster and the graphic hit test the EventSystem uses.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects
        {
            None = 0,
            TwoD = 1,
            ThreeD = 2,
            All = 3
        }

        /// <summary>
        /// Both settings are kept, but nothing here reads them. Unity's raycaster drops back-facing
        /// graphics and hits that lie behind blocking 2D or 3D colliders.
        /// </summary>
        public bool ignoreReversedGraphics { get; set; } = true;

        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;

        public override Camera eventCamera
        {
            get
            {
                Canvas c = GetComponent<Canvas>();
                return c != null ? UiRaycast.EventCamera(c) : null;
            }
        }

        public override int sortOrderPriority
        {
            get
            {
                Canvas c = GetComponent<Canvas>();
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : base.sortOrderPriority;
            }
        }
    }

    // Finds the raycast-target graphics under a screen point, top first: overlay canvases before the
    // others, higher sorting order first, then later in hierarchy order (drawn on top) first.
    internal static class UiRaycast
    {
        struct Hit
        {
            public Graphic graphic;
            public bool overlay;
            public int order;
            public int index;
            public Camera cam;
            public Vector3 world;
        }

        internal static Camera EventCamera(Canvas canvas)
        {
            Canvas root = canvas.rootCanvas;
            if (root.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;
            if (root.renderMode == RenderMode.ScreenSpaceCamera)
                return root.worldCamera;
            return root.worldCamera != null ? root.worldCamera : Camera.main;
        }

        // The canvas whose sorting decides the graphic's place: the nearest one that overrides
        // sorting, else the root canvas.
        static Canvas SortingCanvas(Graphic g, out Canvas root)
        {
            root = null;
            Canvas sorting = null;
            for (Transform t = g.transform; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c == null || !c.enabled)
                    continue;
                root = c;
                if (sorting == null && c.overrideSorting)
                    sorting = c;
            }
            return sorting != null ? sorting : root;
        }

        internal static List<RaycastResult> All(Vector2 screenPoint)
        {
            List<Hit> hits = new List<Hit>();
            int index = 0;
            foreach (Graphic g in EngineHost.Live<Graphic>(false))
            {
                index++;
                if (g == null || !g.enabled || !g.raycastTarget)
                    continue;
                Canvas root;
                Canvas sorting = SortingCanvas(g, out root);
                if (root == null)
                    continue;
                // Screen-space canvases are laid out in screen pixels here, camera or not.
                bool overlay = root.renderMode != RenderMode.WorldSpace;
                Camera cam = overlay ? null : EventCamera(root);
                if (!overlay && cam == null)
                    continue;
                RectTransform rt = g.rectTransform;
                if (rt == null || !RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, cam))
                    continue;
                if (!g.Raycast(screenPoint, cam))
                    continue;
                Vector3 world;
                RectTransformUtility.ScreenPointToWorldPointInRectangle(rt, screenPoint, cam, out world);
                hits.Add(new Hit
                {
                    graphic = g,
                    overlay = overlay,
                    order = sorting.sortingOrder,
                    index = index,
                    cam = cam,
                    world = world
                });
            }
            // Sorting layers are not compared here, unlike Unity's event system, which orders
            // results by sorting layer before sorting order.
            hits.Sort((a, b) =>
            {
                if (a.overlay != b.overlay)
                    return a.overlay ? -1 : 1;
                if (a.order != b.order)
                    return b.order.CompareTo(a.order);
                return b.index.CompareTo(a.index);
            });

            List<RaycastResult> results = new List<RaycastResult>(hits.Count);
            for (int i = 0; i < hits.Count; i++)
            {
                Hit h = hits[i];
                Canvas c = h.graphic.canvas;
                RaycastResult r = new RaycastResult();
                r.gameObject = h.graphic.gameObject;
                r.module = c != null ? c.rootCanvas.GetComponent<GraphicRaycaster>() : null;
                r.distance = h.cam != null ? Vector3.Distance(h.cam.transform.position, h.world) : 0f;
                r.index = i;
                // Unity stores the graphic's canvas-renderer depth here. This value is the rank
                // from the bottom instead, so with three hits the top one gets 3.
                r.depth = hits.Count - i;
                r.sortingOrder = h.order;
                r.worldPosition = h.world;
                r.worldNormal = -h.graphic.transform.forward;
                r.screenPosition = screenPoint;
                results.Add(r);
            }
            return results;
        }
    }
}
