// Stand-in for the Unity engine: Canvas, CanvasGroup and CanvasRenderer (the data the UI layout and raycasts read).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float _scaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public int sortingLayerID { get; set; }

        public bool pixelPerfect { get; set; }

        public float planeDistance { get; set; } = 100f;

        public float referencePixelsPerUnit { get; set; } = 100f;

        public Camera worldCamera { get; set; }

        // Only positive values are taken, as in Unity.
        public float scaleFactor
        {
            get { return _scaleFactor; }
            set
            {
                if (value > 0f)
                    _scaleFactor = value;
            }
        }

        public bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Transform t = transform.parent;
                while (t != null)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                        root = c;
                    t = t.parent;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return blocksRaycasts;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        Color _color = Color.white;

        public bool cull { get; set; }

        public int absoluteDepth { get; internal set; } = -1;

        public void SetColor(Color color)
        {
            // Only the stored color changes in this stub. In Unity the color tints what the
            // renderer draws.
            _color = color;
        }
    }
}
