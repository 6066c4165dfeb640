// Stand-in for a third-party asset-kit script: MouseLook (a demo mouse-look camera script the game switches off).
using UnityEngine;

/// <summary>The game only disables it (ShuttleFlightController.Start), so it does nothing of its own.</summary>
public class MouseLook : MonoBehaviour
{
}
