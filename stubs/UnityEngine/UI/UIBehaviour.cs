// Stand-in for the Unity engine: UIBehaviour (base of the uGUI components, with overridable lifecycle).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour()
        {
        }

        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
        }

        public bool IsDestroyed()
        {
            return this == null;
        }

        internal void NotifyRectTransformDimensionsChange()
        {
            OnRectTransformDimensionsChange();
        }
    }
}
