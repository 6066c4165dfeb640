// Stand-in for the Unity engine: EventSystem (mouse press, release, click, hover, drag and scroll on uGUI graphics).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        // One pointer record a mouse button, as Unity's input modules keep them (ids -1, -2, -3).
        readonly PointerEventData[] _pointers = new PointerEventData[3];
        readonly bool[] _held = new bool[3];
        GameObject _selected;
        Vector2 _lastPosition;
        bool _havePosition;
        bool _selecting;

        const float ScrollPerNotch = 120f;
        const float ScrollDeltaPerTick = 6f;
        const float DoubleClickTime = 0.3f;

        /// <summary>
        /// Only stored here, and no navigation events are sent. Unity's input module sends move,
        /// submit and cancel events while this is true.
        /// </summary>
        public bool sendNavigationEvents { get; set; } = true;

        public int pixelDragThreshold { get; set; } = 10;

        public GameObject currentSelectedGameObject
        {
            get { return _selected; }
        }

        public bool alreadySelecting
        {
            get { return _selecting; }
        }

        // The most recently enabled EventSystem is the current one.
        public static EventSystem current
        {
            get
            {
                // Destroyed systems (a scene reset, say) drop out here.
                for (int i = s_Systems.Count - 1; i >= 0; i--)
                {
                    if (s_Systems[i] == null)
                        s_Systems.RemoveAt(i);
                    else
                        return s_Systems[i];
                }
                return null;
            }
            set
            {
                // A system that is not yet in the list is added here even if it is disabled.
                // Unity's setter only moves a system that is already in its list to the front.
                if (value == null)
                    return;
                s_Systems.Remove(value);
                s_Systems.Add(value);
            }
        }

        /// <summary>
        /// Unity also appends a system to its list on enable, but it treats the first entry, the
        /// earliest-enabled system still alive, as current. This stub uses the last entry.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            s_Systems.Remove(this);
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            ReleaseAll();
            s_Systems.Remove(this);
            base.OnDisable();
        }

        internal override void OnDetach()
        {
            s_Systems.Remove(this);
            base.OnDetach();
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call returns silently here. Unity logs an error when a selection is made
            // while another one is under way.
            if (_selecting || selected == _selected)
                return;
            _selecting = true;
            ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
            _selected = selected;
            ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            _selecting = false;
        }

        protected virtual void Update()
        {
            if (current != this)
                return;
            // Mouse input is read here even when no input module is attached. In Unity the
            // EventSystem passes each frame to its current input module, so without a module no
            // pointer events are sent.
            InputSystem.Mouse mouse = InputSystem.Mouse.current;
            if (mouse == null)
                return;
            Vector2 pos = mouse.position.ReadValue();
            Vector2 scroll = mouse.scroll.ReadValue() / ScrollPerNotch * ScrollDeltaPerTick;
            ProcessPointer(pos, scroll,
                mouse.leftButton.wasPressedThisFrame, mouse.leftButton.wasReleasedThisFrame,
                mouse.rightButton.wasPressedThisFrame, mouse.rightButton.wasReleasedThisFrame,
                mouse.middleButton.wasPressedThisFrame, mouse.middleButton.wasReleasedThisFrame);
        }

        PointerEventData Pointer(PointerEventData.InputButton button)
        {
            int i = (int)button;
            if (_pointers[i] == null)
            {
                _pointers[i] = new PointerEventData(this);
                _pointers[i].pointerId = -1 - i;
                _pointers[i].button = button;
            }
            return _pointers[i];
        }

        // One frame of mouse input: presses and releases of each button, hover, drag, then scroll
        // (the order of Unity's pointer input modules). The stand-in's Update feeds it from Mouse.current.
        internal void ProcessPointer(Vector2 position, Vector2 scrollDelta, bool leftDown, bool leftUp,
            bool rightDown, bool rightUp, bool middleDown, bool middleUp)
        {
            Vector2 delta = _havePosition ? position - _lastPosition : Vector2.zero;
            bool first = !_havePosition;
            _lastPosition = position;
            _havePosition = true;

            // The graphics under the pointer are looked up when something happens: a move, a button
            // change, a wheel turn, or while a button is held.
            bool active = first || delta.sqrMagnitude > 0f || leftDown || leftUp || rightDown || rightUp ||
                middleDown || middleUp || scrollDelta.sqrMagnitude > 0f || _held[0] || _held[1] || _held[2];
            if (!active)
                return;
            RaycastResult hit = RaycastTop(position);
            GameObject over = hit.gameObject;

            for (int i = 0; i < 3; i++)
            {
                PointerEventData data = Pointer((PointerEventData.InputButton)i);
                data.Reset();
                data.position = position;
                data.delta = delta;
                data.scrollDelta = Vector2.zero;
                data.pointerCurrentRaycast = hit;
                bool down = i == 0 ? leftDown : i == 1 ? rightDown : middleDown;
                bool up = i == 0 ? leftUp : i == 1 ? rightUp : middleUp;
                if (down)
                    _held[i] = true;
                ProcessPress(data, over, down, up);
                if (up)
                    _held[i] = false;
                if (i == 0)
                    ProcessMove(data, over);
                ProcessDrag(data, _held[i]);
            }

            if (scrollDelta.sqrMagnitude > 0f)
            {
                PointerEventData left = Pointer(PointerEventData.InputButton.Left);
                left.scrollDelta = scrollDelta;
                GameObject scrollHandler = ExecuteEvents.GetEventHandler<IScrollHandler>(over);
                ExecuteEvents.ExecuteHierarchy(scrollHandler, left, ExecuteEvents.scrollHandler);
            }
        }

        void ProcessPress(PointerEventData data, GameObject over, bool pressed, bool released)
        {
            if (pressed)
            {
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.useDragThreshold = true;
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;

                // Pressing elsewhere deselects what no longer sits under the pointer.
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != _selected)
                    SetSelectedGameObject(null, data);

                GameObject newPressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
                GameObject newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (newPressed == null)
                    newPressed = newClick;

                float time = Time.unscaledTime;
                if (newPressed != null && newPressed == data.lastPress && time - data.clickTime < DoubleClickTime)
                    data.clickCount++;
                else
                    data.clickCount = 1;
                data.clickTime = time;

                data.pointerPress = newPressed;
                data.rawPointerPress = over;
                data.pointerClick = newClick;

                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                if (data.pointerDrag != null)
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            }

            if (released)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);

                GameObject upHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (data.pointerClick != null && data.pointerClick == upHandler && data.eligibleForClick)
                    ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
                if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.dropHandler);

                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
                data.pointerClick = null;

                if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                data.dragging = false;
                data.pointerDrag = null;
            }
        }

        void ProcessMove(PointerEventData data, GameObject over)
        {
            if (data.pointerEnter == over)
                return;
            // Exit the old chain up to the common parent, then enter the new chain.
            GameObject common = null;
            if (data.pointerEnter != null && over != null)
            {
                for (Transform t = over.transform; t != null && common == null; t = t.parent)
                {
                    if (data.pointerEnter.transform == t || data.pointerEnter.transform.IsChildOf(t))
                        common = t.gameObject;
                }
            }
            if (data.pointerEnter != null)
            {
                for (Transform t = data.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (common != null && t.gameObject == common)
                        break;
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = over;
            if (over != null)
            {
                for (Transform t = over.transform; t != null; t = t.parent)
                {
                    if (common != null && t.gameObject == common)
                        break;
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                    data.hovered.Add(t.gameObject);
                }
            }
        }

        void ProcessDrag(PointerEventData data, bool held)
        {
            if (data.pointerDrag == null || !held)
                return;
            if (!data.dragging)
            {
                float threshold = pixelDragThreshold;
                if (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= threshold * threshold)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
            }
            if (data.dragging && data.delta.sqrMagnitude > 0f)
            {
                // A drag that starts cancels the pending press and click.
                if (data.pointerPress != data.pointerDrag && data.pointerPress != null)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                    data.rawPointerPress = null;
                }
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
        }

        void ReleaseAll()
        {
            for (int i = 0; i < _pointers.Length; i++)
            {
                PointerEventData data = _pointers[i];
                if (data == null)
                    continue;
                if (data.pointerEnter != null)
                {
                    for (Transform t = data.pointerEnter.transform; t != null; t = t.parent)
                        ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                }
                data.pointerEnter = null;
                data.hovered.Clear();
                data.pointerPress = null;
                data.pointerDrag = null;
                data.dragging = false;
                data.eligibleForClick = false;
                _held[i] = false;
            }
        }

        static RaycastResult RaycastTop(Vector2 position)
        {
            List<RaycastResult> all = UiRaycast.All(position);
            return all.Count > 0 ? all[0] : new RaycastResult();
        }

        public override string ToString()
        {
            return "<b>Selected:</b>" + currentSelectedGameObject;
        }
    }

    /// <summary>
    /// Empty in this stub. Unity's BaseInputModule declares an abstract Process method, which the
    /// EventSystem calls each frame to send input events.
    /// </summary>
    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }

        public virtual int sortOrderPriority
        {
            get { return int.MinValue; }
        }

        public virtual int renderOrderPriority
        {
            get { return int.MinValue; }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // The pointer work is done by the EventSystem's own Update in this stand-in; the module marks the setup.
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
        /// <summary>
        /// The EventSystem scales wheel input by its own constant, so this value has no effect in
        /// this stub. In the Input System package the module uses it to scale scroll deltas.
        /// </summary>
        public float scrollDeltaPerTick { get; set; } = 6f;
    }
}
