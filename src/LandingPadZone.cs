/*
 * Accepts a landing once, when an object with ShuttleFlightController stays inside this trigger no
 * faster than maxLandingSpeed and tilted no more than maxTiltDegrees from upright.
 */
using UnityEngine;

/// <summary>
/// Простое правило посадки: корабль в зоне, скорость не выше порога
/// и стоит почти горизонтально → успех (без сложной физики).
/// </summary>
[RequireComponent(typeof(Collider))]
public class LandingPadZone : MonoBehaviour
{
    [Header("Success rules")]
    public float maxLandingSpeed = 6f;

    public float maxTiltDegrees = 25f;

    public string shuttleTag = "PlayerShuttle";

    private bool _done;

    private void Reset()
    {
        GetComponent<Collider>().isTrigger = true;
    }

    private void OnTriggerStay(Collider other)
    {
        if (_done) return;

        // The controller is looked up on the object owning the collider's Rigidbody, or up the
        // hierarchy when the collider has none.
        ShuttleFlightController flight = other.attachedRigidbody != null
            ? other.attachedRigidbody.GetComponent<ShuttleFlightController>()
            : other.GetComponentInParent<ShuttleFlightController>();

        if (flight == null) return;

        if (flight.CurrentSpeed > maxLandingSpeed) return;

        float tilt = Vector3.Angle(flight.transform.up, Vector3.up);
        if (tilt > maxTiltDegrees) return;

        _done = true;
        Debug.Log("[Tutorial-01] Посадка принята. Первые шаги пройдены.");
    }
}
