/*
 * Steers a rigidbody toward target: once delay seconds pass after Awake, each physics step turns
 * the nose toward it at up to turnRateDeg and drives velocity along the new forward at speed.
 */
using UnityEngine;

/// <summary>Legacy hull rocket steer (disabled for Spark Gun bolts).</summary>
public class SparkRocketSeek : MonoBehaviour
{
    public Transform target;
    public float delay = 0.35f;
    public float turnRateDeg = 90f;
    public float speed = 240f;

    private Rigidbody _rb;
    private float _t0;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _t0 = Time.time;
    }

    private void FixedUpdate()
    {
        if (target == null || _rb == null)
            return;
        if (Time.time - _t0 < delay)
            return;

        Vector3 to = target.position - transform.position;
        // Within 0.1 units the direction is near zero, so steering stops rather than feed
        // LookRotation a degenerate vector.
        if (to.sqrMagnitude < 0.01f)
            return;

        Quaternion look = Quaternion.LookRotation(to.normalized, transform.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, look, turnRateDeg * Time.fixedDeltaTime);
        _rb.linearVelocity = transform.forward * speed;
    }
}
