using UnityEngine;
using UnityEngine.UI;

/// <summary>Debug stub for monitor grid buttons — logs on click.</summary>
public class WallMonitorClickStub : MonoBehaviour
{
    public string logMessage = "Нажата кнопка";

    void Awake()
    {
        Button b = GetComponent<Button>();
        // Does nothing when there is no Button, so the stub is harmless on other objects.
        if (b != null)
            b.onClick.AddListener(OnClicked);
    }

    public void OnClicked()
    {
        Debug.Log(logMessage);
    }
}
