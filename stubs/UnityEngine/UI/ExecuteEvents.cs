// Stand-in for the Unity engine: ExecuteEvents (sends an event to the handlers on an object or up its parents).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unlike Unity's class, there are no move, submit, cancel or update-selected functions here,
    /// so only pointer, drag, drop, scroll, select and deselect events can be sent.
    /// </summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        /// <summary>
        /// The event data is cast directly, so a null reaches the handler as null and a wrong type
        /// throws InvalidCastException. Unity checks the data first and throws ArgumentException in
        /// both cases. Execute logs either exception.
        /// </summary>
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } =
            (h, e) => h.OnPointerEnter((PointerEventData)e);

        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } =
            (h, e) => h.OnPointerExit((PointerEventData)e);

        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } =
            (h, e) => h.OnPointerDown((PointerEventData)e);

        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } =
            (h, e) => h.OnPointerUp((PointerEventData)e);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } =
            (h, e) => h.OnPointerClick((PointerEventData)e);

        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } =
            (h, e) => h.OnInitializePotentialDrag((PointerEventData)e);

        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } =
            (h, e) => h.OnBeginDrag((PointerEventData)e);

        public static EventFunction<IDragHandler> dragHandler { get; } =
            (h, e) => h.OnDrag((PointerEventData)e);

        public static EventFunction<IEndDragHandler> endDragHandler { get; } =
            (h, e) => h.OnEndDrag((PointerEventData)e);

        public static EventFunction<IDropHandler> dropHandler { get; } =
            (h, e) => h.OnDrop((PointerEventData)e);

        public static EventFunction<IScrollHandler> scrollHandler { get; } =
            (h, e) => h.OnScroll((PointerEventData)e);

        public static EventFunction<ISelectHandler> selectHandler { get; } =
            (h, e) => h.OnSelect(e);

        public static EventFunction<IDeselectHandler> deselectHandler { get; } =
            (h, e) => h.OnDeselect(e);

        // Handlers of T on the object: components that are active and enabled (plain components count).
        static void GetEventList<T>(GameObject go, List<T> results) where T : IEventSystemHandler
        {
            results.Clear();
            if (go == null || !go.activeInHierarchy)
                return;
            Component[] comps = go.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (c == null || !(c is T))
                    continue;
                Behaviour b = c as Behaviour;
                if (b != null && !b.isActiveAndEnabled)
                    continue;
                results.Add((T)(object)c);
            }
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : IEventSystemHandler
        {
            List<T> handlers = new List<T>();
            GetEventList(target, handlers);
            for (int i = 0; i < handlers.Count; i++)
            {
                try
                {
                    functor(handlers[i], eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction)
            where T : IEventSystemHandler
        {
            Transform t = root != null ? root.transform : null;
            while (t != null)
            {
                if (Execute(t.gameObject, eventData, callbackFunction))
                    return t.gameObject;
                t = t.parent;
            }
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            List<T> handlers = new List<T>();
            GetEventList(go, handlers);
            return handlers.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            Transform t = root != null ? root.transform : null;
            while (t != null)
            {
                if (CanHandleEvent<T>(t.gameObject))
                    return t.gameObject;
                t = t.parent;
            }
            return null;
        }
    }
}
