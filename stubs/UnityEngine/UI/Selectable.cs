// Stand-in for the Unity engine: Selectable, ColorBlock and Button (pointer state, interactable, onClick).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                ColorBlock c = new ColorBlock();
                c.normalColor = new Color32(255, 255, 255, 255);
                c.highlightedColor = new Color32(245, 245, 245, 255);
                c.pressedColor = new Color32(200, 200, 200, 255);
                c.selectedColor = new Color32(245, 245, 245, 255);
                c.disabledColor = new Color32(200, 200, 200, 128);
                c.colorMultiplier = 1f;
                c.fadeDuration = 0.1f;
                return c;
            }
        }

        public bool Equals(ColorBlock other)
        {
            return normalColor == other.normalColor && highlightedColor == other.highlightedColor &&
                pressedColor == other.pressedColor && selectedColor == other.selectedColor &&
                disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier &&
                fadeDuration == other.fadeDuration;
        }

        public override bool Equals(object obj)
        {
            return obj is ColorBlock other && Equals(other);
        }

        public override int GetHashCode()
        {
            return normalColor.GetHashCode() ^ highlightedColor.GetHashCode() ^ pressedColor.GetHashCode();
        }

        public static bool operator ==(ColorBlock a, ColorBlock b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ColorBlock a, ColorBlock b)
        {
            return !a.Equals(b);
        }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler,
        IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        protected enum SelectionState
        {
            Normal = 0,
            Highlighted = 1,
            Pressed = 2,
            Selected = 3,
            Disabled = 4
        }

        bool m_Interactable = true;
        Transition m_Transition = Transition.ColorTint;
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        Graphic m_TargetGraphic;
        bool m_PointerInside;
        bool m_PointerDown;
        bool m_HasSelection;

        protected Selectable()
        {
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                m_Interactable = value;
                ApplyState();
            }
        }

        public Transition transition
        {
            get { return m_Transition; }
            set
            {
                m_Transition = value;
                ApplyState();
            }
        }

        public ColorBlock colors
        {
            get { return m_Colors; }
            set
            {
                m_Colors = value;
                ApplyState();
            }
        }

        public Graphic targetGraphic
        {
            get { return m_TargetGraphic; }
            set
            {
                m_TargetGraphic = value;
                ApplyState();
            }
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable())
                    return SelectionState.Disabled;
                if (m_PointerDown && m_PointerInside)
                    return SelectionState.Pressed;
                if (m_HasSelection)
                    return SelectionState.Selected;
                if (m_PointerInside)
                    return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null)
                m_TargetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            ApplyState();
        }

        protected override void OnDisable()
        {
            // The flags are cleared, but the tint stays as it was, whereas Unity also resets the
            // target graphic's tint to white instantly when disabled.
            m_PointerDown = false;
            m_PointerInside = false;
            m_HasSelection = false;
            base.OnDisable();
        }

        // Interactable, and every canvas group above allows interaction (up to one that ignores its parents).
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
                return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled)
                    continue;
                if (!g.interactable)
                    return false;
                if (g.ignoreParentGroups)
                    break;
            }
            return true;
        }

        // The colour tint goes to the target graphic's canvas renderer, as in Unity (its `color` is untouched).
        void ApplyState()
        {
            // SpriteSwap and Animation transitions do nothing here, unlike Unity, which swaps the
            // Image sprite or sets Animator triggers; only ColorTint is carried out.
            if (m_Transition != Transition.ColorTint || m_TargetGraphic == null)
                return;
            Color tint;
            switch (currentSelectionState)
            {
                case SelectionState.Highlighted:
                    tint = m_Colors.highlightedColor;
                    break;
                case SelectionState.Pressed:
                    tint = m_Colors.pressedColor;
                    break;
                case SelectionState.Selected:
                    tint = m_Colors.selectedColor;
                    break;
                case SelectionState.Disabled:
                    tint = m_Colors.disabledColor;
                    break;
                default:
                    tint = m_Colors.normalColor;
                    break;
            }
            // This always fades over fadeDuration, including from OnEnable, where Unity applies
            // the state instantly.
            m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, m_Colors.fadeDuration, true, true);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            // There is no navigation here, so the object is selected whenever it is interactable,
            // while Unity skips selection when the navigation mode is None.
            if (IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_PointerDown = true;
            ApplyState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            m_PointerDown = false;
            ApplyState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            m_PointerInside = true;
            ApplyState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            m_PointerInside = false;
            ApplyState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            m_HasSelection = true;
            ApplyState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            m_HasSelection = false;
            ApplyState();
        }
    }

    /// <summary>
    /// Only left-button pointer clicks press this button, whereas Unity's Button also presses on
    /// submit events through ISubmitHandler.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        protected Button()
        {
        }

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        void Press()
        {
            if (!IsActive() || !IsInteractable())
                return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            Press();
        }
    }
}
