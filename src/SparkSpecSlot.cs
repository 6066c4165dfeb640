using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// Sits on a spec slot's raycast target (the SparkSpecPanel root, beside its Image) and hands the
/// left click the EventSystem delivers there to that slot's panel (ActivateFromSlot).
/// </summary>
public class SparkSpecSlot : MonoBehaviour, IPointerClickHandler
{
    /// <summary>Each cell has its own panel, so the panel alone identifies the slot.</summary>
    SparkSpecPanel _panel;
    bool _activateOnClick;

    /// <param name="activateOnClick">
    /// False keeps the slot as a plain hit area: clicks land on it but fire nothing.
    /// </param>
    public void Bind(SparkSpecPanel panel, bool activateOnClick)
    {
        _panel = panel;
        _activateOnClick = activateOnClick;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!_activateOnClick || _panel == null)
        {
            return;
        }
        // Only the left button: a short right click over a slot already reaches the panel through
        // ShuttleFlightController (SparkSpecPanel.ActivateLiveSlot), so taking it here too would
        // fire twice (and switch Aquila on and off again).
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        // Ctrl+LMB moves the slot (SparkHudDrag); releasing that drag must not press the button,
        // the same rule SparkSpecPanel.TryHandleSceneClick keeps.
        if (SparkHudDrag.AnyDragging || IsCtrlHeld())
        {
            return;
        }
        _panel.ActivateFromSlot();
    }

    static bool IsCtrlHeld()
    {
        var kb = Keyboard.current;
        return kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
    }
}
