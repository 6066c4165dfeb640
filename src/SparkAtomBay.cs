/*
 * Builds and animates a two-door bay under a ship's belly, made only of primitive cubes. Ensure
 * finds or creates the bay as a direct child of the ship, cancels the ship's scale, rebuilds the
 * well, rim and two doors with one material each, and snaps the doors shut. BeginOpen and
 * BeginClose record a start fraction, a target fraction and a start time. Update then eases toward
 * the target, and ApplyOpen slerps each door between its stored closed and open rotations. Ensure
 * must run first, because the doors and their rotations exist only after BuildVisual.
 */
using UnityEngine;

/// <summary>
/// Spark_AtomBay — clam-shell doors that flap open to launch/stow the nuke.
/// Simple arena geometry (no 3D model): two door meshes animate on the ship underbelly.
/// </summary>
public class SparkAtomBay : MonoBehaviour
{
    /// <summary>
    /// Ensure looks the bay up by this name with Transform.Find, which searches only the ship's
    /// direct children, so a second call reuses the bay instead of stacking another.
    /// </summary>
    private const string BayName = "Spark_AtomBay";
    /// <summary>
    /// Degrees each door turns about its local Z at full open; CurrentOpen also divides by it to
    /// turn an angle back into a 0–1 fraction.
    /// </summary>
    private const float DoorAngle = 112f;
    /// <summary>
    /// Bay length and width in meters; BuildVisual converts both through
    /// SparkWorldScale.MetersToUnits before sizing the well, rim and doors.
    /// </summary>
    private const float BayLenM = 8.4f;
    private const float BayWidM = 2.1f;
    /// <summary>Meters below ship root (under belly).</summary>
    private const float BayHangM = 1.15f;

    private Transform _doorL;
    private Transform _doorR;
    /// <summary>
    /// Rotations captured in BuildVisual; every door pose is a slerp between the closed and open
    /// pair for that side.
    /// </summary>
    private Quaternion _closedL;
    private Quaternion _closedR;
    private Quaternion _openL;
    private Quaternion _openR;
    /// <summary>
    /// Tween state: a start time, a duration, and the open fractions to move from and to, read by
    /// Update while _animating is true.
    /// </summary>
    private float _animT0;
    private float _animDur;
    private float _from;
    private float _to;
    private bool _animating;

    public static SparkAtomBay Ensure(Transform ship)
    {
        if (ship == null) return null;
        var existing = ship.Find(BayName);
        if (existing != null)
        {
            // Walks the children backwards; DestroyImmediate removes each child at once, so a
            // forward walk would skip indices.
            for (int i = existing.childCount - 1; i >= 0; i--)
            {
                var c = existing.GetChild(i);
                if (c == null) continue;
                // Tint made each child's material, so it goes with the child.
                var r = c.GetComponent<Renderer>();
                if (r != null && r.sharedMaterial != null) DestroyImmediate(r.sharedMaterial);
                DestroyImmediate(c.gameObject);
            }
            // A bare object that has the name but no SparkAtomBay still gets reused, with the
            // component added to it.
            var reuse = existing.GetComponent<SparkAtomBay>();
            if (reuse == null) reuse = existing.gameObject.AddComponent<SparkAtomBay>();
            reuse.PlaceOnShip(ship);
            reuse.BuildVisual();
            reuse.SnapClosed();
            return reuse;
        }

        var go = new GameObject(BayName);
        var bay = go.AddComponent<SparkAtomBay>();
        bay.PlaceOnShip(ship);
        bay.BuildVisual();
        bay.SnapClosed();
        return bay;
    }

    private void PlaceOnShip(Transform ship)
    {
        // The bay's world position and rotation are set explicitly below, so the false flag only
        // avoids an extra world-space conversion.
        transform.SetParent(ship, false);
        // Compensate ship scale so meter lengths are real.
        var s = ship.lossyScale;
        // A near-zero axis is treated as 1 so the reciprocal stays finite, and signs are kept so
        // mirroring is undone too. For a ship scale of (2, 2, 0.5), the bay gets (0.5, 0.5, 2).
        float sx = Mathf.Abs(s.x) < 0.0001f ? 1f : s.x;
        float sy = Mathf.Abs(s.y) < 0.0001f ? 1f : s.y;
        float sz = Mathf.Abs(s.z) < 0.0001f ? 1f : s.z;
        transform.localScale = new Vector3(1f / sx, 1f / sy, 1f / sz);

        // The hang distance and the 0.35 back offset are applied as plain world-space distances
        // along the ship's up and forward axes.
        transform.position = ship.position - ship.up * BayHangM - ship.forward * 0.35f;
        transform.rotation = Quaternion.LookRotation(ship.forward, ship.up);
    }

    /// <summary>World stow slot inside the bay well.</summary>
    public Vector3 StowWorldPoint()
    {
        // Lies 0.55 along the bay's up axis, inside the recess that BuildVisual raises above the
        // rim.
        return transform.position + transform.up * 0.55f;
    }

    public void SnapClosed()
    {
        // Stops any running tween first, so Update cannot overwrite the snapped pose on the next
        // frame.
        _animating = false;
        ApplyOpen(0f);
    }

    public void BeginOpen(float seconds)
    {
        // Starts from the doors' actual pose, so reversing mid-swing continues from there instead
        // of jumping.
        _from = CurrentOpen();
        _to = 1f;
        _animT0 = Time.time;
        // A 0.05 s floor keeps Update's division finite; zero or negative seconds give a 0.05 s
        // swing.
        _animDur = Mathf.Max(0.05f, seconds);
        _animating = true;
    }

    public void BeginClose(float seconds)
    {
        _from = CurrentOpen();
        _to = 0f;
        _animT0 = Time.time;
        _animDur = Mathf.Max(0.05f, seconds);
        _animating = true;
    }

    private float CurrentOpen()
    {
        if (_doorL == null) return 0f;
        // Quaternion.Angle returns 0–180°, and 112° fits inside that range. A door turned 56°
        // reads back as 0.5.
        float ang = Quaternion.Angle(_closedL, _doorL.localRotation);
        return ang / Mathf.Max(1f, DoorAngle);
    }

    private void Update()
    {
        if (!_animating) return;
        // Smoothstep easing: at t = 0.25 the eased value is 0.0625 × 2.5 = 0.156.
        float t = Mathf.Clamp01((Time.time - _animT0) / _animDur);
        float e = t * t * (3f - 2f * t);
        ApplyOpen(Mathf.Lerp(_from, _to, e));
        // The final pose is written before the flag clears, so the doors always land exactly on
        // the target.
        if (t >= 1f) _animating = false;
    }

    private void ApplyOpen(float open01)
    {
        open01 = Mathf.Clamp01(open01);
        if (_doorL != null) _doorL.localRotation = Quaternion.Slerp(_closedL, _openL, open01);
        if (_doorR != null) _doorR.localRotation = Quaternion.Slerp(_closedR, _openR, open01);
    }

    private void BuildVisual()
    {
        float lenU = SparkWorldScale.MetersToUnits(BayLenM);
        float widU = SparkWorldScale.MetersToUnits(BayWidM);
        float halfW = widU * 0.5f;

        // Well recess
        var well = GameObject.CreatePrimitive(PrimitiveType.Cube);
        well.name = "BayWell";
        well.transform.SetParent(transform, false);
        well.transform.localPosition = new Vector3(0f, 0.12f, 0f);
        well.transform.localRotation = Quaternion.identity;
        well.transform.localScale = new Vector3(widU * 0.92f, 0.22f, lenU * 0.92f);
        Destroy(well.GetComponent<Collider>());
        Tint(well, new Color(0.05f, 0.06f, 0.07f, 1f));

        // Sill / rim
        var rim = GameObject.CreatePrimitive(PrimitiveType.Cube);
        rim.name = "BayRim";
        rim.transform.SetParent(transform, false);
        rim.transform.localPosition = Vector3.zero;
        rim.transform.localRotation = Quaternion.identity;
        rim.transform.localScale = new Vector3(widU, 0.08f, lenU);
        Destroy(rim.GetComponent<Collider>());
        Tint(rim, new Color(0.16f, 0.18f, 0.2f, 1f));

        // Clam doors, one per side, swinging outward.
        _doorL = MakeDoor("Door_L", new Vector3(-halfW * 0.52f, -0.06f, 0f), new Vector3(widU * 0.48f, 0.07f, lenU * 0.96f));
        _doorR = MakeDoor("Door_R", new Vector3(halfW * 0.52f, -0.06f, 0f), new Vector3(widU * 0.48f, 0.07f, lenU * 0.96f));
        _closedL = _doorL.localRotation;
        _closedR = _doorR.localRotation;
        // The right door uses the opposite sign, so the two doors open as mirror images.
        _openL = _closedL * Quaternion.Euler(0f, 0f, DoorAngle);
        _openR = _closedR * Quaternion.Euler(0f, 0f, -DoorAngle);
        ApplyOpen(0f);
    }

    private Transform MakeDoor(string name, Vector3 localPos, Vector3 localScale)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(transform, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = localScale;
        Destroy(go.GetComponent<Collider>());
        Tint(go, new Color(0.28f, 0.32f, 0.36f, 1f));
        return go.transform;
    }

    private static void Tint(GameObject go, Color c)
    {
        var r = go.GetComponent<Renderer>();
        if (r == null) return;
        // Tries URP Lit, then Standard; if neither shader exists, the renderer keeps the material
        // it already has.
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Standard");
        if (shader == null) return;
        var mat = new Material(shader);
        // Both color names are set, because URP shaders read _BaseColor and Standard reads _Color.
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.35f);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.45f);
        // Each call makes a new material; sharedMaterial assigns that one directly rather than
        // cloning it, and Ensure destroys it with the part on a rebuild.
        r.sharedMaterial = mat;
    }
}
