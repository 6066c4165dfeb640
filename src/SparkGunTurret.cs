/*
 * Aims a wing gun mount by turning separate yaw and pitch transforms toward a world point, within
 * angle caps and a turn rate, without rotating the ship. TryLay and the static WithinArc share
 * TryAngles to decide whether a point lies inside an arc, and AimAt steps stored angles toward it
 * each frame. EnsureHierarchy finds or builds a Yaw → Pitch → FirePoint chain under a mount, moves
 * loose children under the pitch node, and sets this component's references; FindNamed is the
 * depth-first name search it relies on.
 */
using UnityEngine;

/// <summary>Yaw/pitch mount per wing — does not rotate the ship.</summary>
public class SparkGunTurret : MonoBehaviour
{
    public Transform yaw;
    public Transform pitch;
    public Transform firePoint;
    public float maxYawDeg   = DefaultMaxYawDeg;
    public float maxPitchDeg = DefaultMaxPitchDeg;
    /// <summary>
    /// Degrees per second, multiplied by Time.deltaTime in AimAt.
    /// </summary>
    public float turnSpeedDeg = 220f;
    public const float DefaultMaxYawDeg   = 42f;
    public const float DefaultMaxPitchDeg = 28f;

    /// <summary>Right wing mirrors yaw so both turrets track symmetrically.</summary>
    public bool mirrorYaw;

    /// <summary>
    /// Current angles start at 0 regardless of the bones' starting rotation.
    /// </summary>
    float _yaw;
    float _pitch;

    public Transform FirePoint =>
        firePoint != null ? firePoint : (pitch != null ? pitch : transform);

    public bool TryLay(Vector3 worldPoint, out float angleDeg)
    {
        // Angles are measured from the mount, not the barrel; local point (10, 0, 10) gives yaw
        // 45, beyond 42, so it fails.
        if (!TryAngles(transform, worldPoint, mirrorYaw, out float yawDeg, out float pitchDeg, out angleDeg))
            return false;
        return Mathf.Abs(yawDeg) <= maxYawDeg &&
               Mathf.Abs(pitchDeg) <= maxPitchDeg;
    }

    /// <summary>Arc check against an explicit bore (e.g. pitch cannons FirePoint).</summary>
    public static bool WithinArc(
        Transform bore, Vector3 worldPoint,
        float maxYaw, float maxPitch, out float angleDeg)
    {
        // Mirroring is not applied here; a null bore returns false with angle 180.
        if (!TryAngles(bore, worldPoint, false, out float yawDeg, out float pitchDeg, out angleDeg))
            return false;
        return Mathf.Abs(yawDeg) <= maxYaw && Mathf.Abs(pitchDeg) <= maxPitch;
    }

    static bool TryAngles(
        Transform bore, Vector3 worldPoint, bool mirror,
        out float yaw, out float pitch, out float angleDeg)
    {
        yaw = pitch = 0f;
        angleDeg = 180f;
        if (bore == null) return false;

        Vector3 to = worldPoint - bore.position;
        // A point at the bore counts as dead ahead and passes.
        if (to.sqrMagnitude < 1e-4f) { angleDeg = 0f; return true; }

        Vector3 localPoint = bore.InverseTransformPoint(worldPoint);
        yaw = Mathf.Atan2(localPoint.x, localPoint.z) * Mathf.Rad2Deg;
        if (mirror) yaw = -yaw;

        float horiz = new Vector2(localPoint.x, localPoint.z).magnitude;
        // The sign is flipped because a positive X rotation tilts down in Unity; local (0, -1, 1)
        // gives pitch +45. The 0.001 floor avoids a zero divisor when the point is straight above
        // or below.
        pitch = -Mathf.Atan2(localPoint.y, Mathf.Max(0.001f, horiz)) * Mathf.Rad2Deg;
        angleDeg = Vector3.Angle(bore.forward, to);
        return true;
    }

    public void AimAt(Vector3 worldPoint)
    {
        if (yaw == null || pitch == null) return;
        // Uses the same angle math as TryAngles, relative to the mount.
        Vector3 localLook = transform.InverseTransformPoint(worldPoint);
        if (localLook.sqrMagnitude < 1e-4f) return;

        float targetYaw = Mathf.Atan2(localLook.x, localLook.z) * Mathf.Rad2Deg;
        // The stored yaw is in mirrored terms; the rotation line negates it back, so the yaw bone
        // still turns toward the point.
        if (mirrorYaw) targetYaw = -targetYaw;

        float horiz = new Vector2(localLook.x, localLook.z).magnitude;
        float targetPitch = -Mathf.Atan2(localLook.y, Mathf.Max(0.001f, horiz)) * Mathf.Rad2Deg;

        targetYaw   = Mathf.Clamp(targetYaw,   -maxYawDeg,   maxYawDeg);
        targetPitch = Mathf.Clamp(targetPitch, -maxPitchDeg, maxPitchDeg);

        // At 220 degrees per second and a 60 fps frame, each angle moves at most about 3.7 degrees
        // per frame.
        float max = turnSpeedDeg * Time.deltaTime;
        _yaw   = Mathf.MoveTowardsAngle(_yaw,   targetYaw,   max);
        _pitch = Mathf.MoveTowardsAngle(_pitch, targetPitch, max);

        yaw.localRotation   = Quaternion.Euler(0, mirrorYaw ? -_yaw : _yaw, 0);
        pitch.localRotation = Quaternion.Euler(_pitch, 0, 0);
    }

    /// <summary>
    /// Safety net: ensure a mount has Yaw → Pitch → FirePoint. Safe to call multiple times.
    /// </summary>
    public static SparkGunTurret EnsureHierarchy(Transform mount, bool mirror)
    {
        if (mount == null) return null;

        var turret = mount.GetComponent<SparkGunTurret>();
        // An already wired turret only has its mirror flag updated; its fire point is left as it
        // is.
        if (turret != null && turret.yaw != null && turret.pitch != null)
        {
            turret.mirrorYaw = mirror;
            return turret;
        }

        Transform yawTf   = mount.Find("Yaw");
        // FindNamed also checks the mount itself, so a mount named Turret can become its own yaw
        // node.
        if (yawTf == null) yawTf = FindNamed(mount, "Turret");

        Transform pitchTf = yawTf != null ? yawTf.Find("Pitch") : null;
        if (pitchTf == null && yawTf != null) pitchTf = yawTf.Find("Cannons");

        // When yaw and pitch were both found and yaw is not the mount, the hierarchy is kept as is
        // and nothing is moved.
        bool nested = yawTf != null && pitchTf != null && yawTf != mount;
        if (!nested)
        {
            if (yawTf == null)
            {
                var yawGo = new GameObject("Yaw");
                yawGo.transform.SetParent(mount, false);
                yawTf = yawGo.transform;
            }
            if (pitchTf == null)
            {
                var pitchGo = new GameObject("Pitch");
                pitchGo.transform.SetParent(yawTf, false);
                pitchTf = pitchGo.transform;
            }

            // Iterates backwards because reparenting removes children from the mount; world poses
            // are kept.
            for (int i = mount.childCount - 1; i >= 0; i--)
            {
                var c = mount.GetChild(i);
                // A child holding the pitch bone (the Turret itself, or a parent of a nested one) stays.
                if (c == yawTf || pitchTf.IsChildOf(c) || c.name == "FirePoint" || c.name == "TurretBase") continue;
                c.SetParent(pitchTf, true);
            }
        }

        Transform fp = mount.Find("FirePoint");
        // Search order: a direct child of the mount, then a child of pitch, then anywhere below
        // the mount.
        if (fp == null) fp = pitchTf.Find("FirePoint");
        if (fp == null) fp = FindNamed(mount, "FirePoint");
        if (fp == null)
        {
            var fpGo = new GameObject("FirePoint");
            fpGo.transform.SetParent(pitchTf, false);
            // A new fire point sits 1.2 forward and 0.1 up in pitch space.
            fpGo.transform.localPosition = new Vector3(0f, 0.1f, 1.2f);
            fp = fpGo.transform;
        }
        else if (!nested && fp.parent != pitchTf)
        {
            fp.SetParent(pitchTf, true);
        }

        // Fetched again so a component that existed without bones is reused instead of duplicated.
        turret = mount.GetComponent<SparkGunTurret>();
        if (turret == null) turret = mount.gameObject.AddComponent<SparkGunTurret>();
        turret.yaw         = yawTf;
        turret.pitch       = pitchTf;
        turret.firePoint   = fp;
        turret.mirrorYaw   = mirror;
        return turret;
    }

    public static Transform FindNamed(Transform root, string name)
    {
        // Depth-first, checking the root before its children and returning the first match; a null
        // root or an empty name gives null.
        if (root == null || string.IsNullOrEmpty(name)) return null;
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            var hit = FindNamed(root.GetChild(i), name);
            if (hit != null) return hit;
        }
        return null;
    }
}
