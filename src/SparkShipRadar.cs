using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cockpit holo radar: a small disc under the ship with a blip per target in the radar beam, by
/// bearing and range; the lock blip shows whether the lock is in the beam.
/// </summary>
[DefaultExecutionOrder(480)]
public class SparkShipRadar : MonoBehaviour
{
    const string RootName = "Spark_ShipRadar";
    const string CockpitAnchor = "Cockpit_Cam_Anchor";
    /// <summary>Disc radius in world units; the scope edge is the far lock distance.</summary>
    const float DiscRadius = 0.14f;
    const float BlipSize = 0.014f;
    const float LockBlipSize = 0.024f;

    static readonly Color DiscCol = new Color(0.2f, 0.75f, 1f, 0.22f);
    static readonly Color NoseCol = new Color(0.6f, 0.95f, 1f, 0.85f);
    static readonly Color LockOutCol = new Color(0.6f, 0.62f, 0.66f, 0.7f);

    ShuttleFlightController _flight;
    Transform _root;
    Renderer _lockBlip;
    readonly List<Renderer> _blips = new List<Renderer>();

    /// <summary>Adds the radar once to the ship and builds its display; a null flight does nothing.</summary>
    public static void Ensure(ShuttleFlightController flight)
    {
        if (flight == null)
            return;
        var radar = flight.GetComponent<SparkShipRadar>();
        if (radar == null)
            radar = flight.gameObject.AddComponent<SparkShipRadar>();
        radar._flight = flight;
        radar.BuildIfNeeded();
    }

    /// <summary>True for the radar display root and everything under it.</summary>
    public static bool IsUnderShipRadar(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            if (t.name == RootName)
                return true;
        }
        return false;
    }

    void LateUpdate()
    {
        BuildIfNeeded();
        Transform ship = transform;
        // The lock as the guns see it: hostile, alive and not part of this ship.
        Transform lk = SparkAim.LockedTarget(ship);

        int n = 0;
        var all = Object.FindObjectsByType<SparkTargetable>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null || t.transform == lk || t.IsDestroyed || !t.isActiveAndEnabled)
                continue;
            var tr = t.transform;
            if (tr == ship || tr.IsChildOf(ship) || ship.IsChildOf(tr))
                continue;
            Vector3 p = t.AimWorld;
            // Only contacts inside the beam and within the scope's far edge are drawn.
            if (!SparkRadar.InBeam(ship, p) || SparkWorldScale.DistanceMeters(ship.position, p) > SparkRadar.FarMeters)
                continue;
            if (n == _blips.Count)
                _blips.Add(MakePart("Holo_Target_" + n, PrimitiveType.Sphere, BlipSize));
            Place(_blips[n], p, SparkIff.MarkerColor(t));
            n++;
        }
        // Blips left over from a busier frame are hidden, not destroyed.
        for (int i = n; i < _blips.Count; i++)
            _blips[i].gameObject.SetActive(false);

        // The lock is shown wherever it is; its colour tells whether it is inside the beam.
        if (lk != null)
            Place(_lockBlip, lk.position, SparkRadar.InBeamToLock(ship) ? SparkLockStyle.ChosenColor : LockOutCol);
        else
            _lockBlip.gameObject.SetActive(false);
    }

    /// <summary>
    /// Bearing from the ship's local frame, range on a log scale from the near beam distance to
    /// the far lock distance, so close and distant contacts both stay readable.
    /// </summary>
    void Place(Renderer blip, Vector3 world, Color col)
    {
        Vector3 local = transform.InverseTransformDirection(world - transform.position);
        Vector2 flat = new Vector2(local.x, local.z);
        float rangeM = SparkWorldScale.DistanceMeters(transform.position, world);
        float r01 = Mathf.Clamp01(Mathf.Log(1f + rangeM / SparkRadar.NearMeters)
            / Mathf.Log(1f + SparkRadar.FarMeters / SparkRadar.NearMeters));
        Vector2 pos = flat.sqrMagnitude > 0.000001f ? flat.normalized * (r01 * DiscRadius) : Vector2.zero;
        blip.transform.localPosition = new Vector3(pos.x, 0.004f, pos.y);
        blip.material.color = col;
        blip.gameObject.SetActive(true);
    }

    void BuildIfNeeded()
    {
        if (_root != null && _lockBlip != null)
            return;
        Transform stale = transform.Find(RootName);
        if (stale != null)
            Destroy(stale.gameObject);
        _blips.Clear();

        var go = new GameObject(RootName);
        _root = go.transform;
        _root.SetParent(transform, false);
        // Sits low ahead of the pilot's seat, tilted up toward the eye; without a seat it floats
        // above the hull. Sizes are world units whatever the ship's scale.
        Transform seat = FindNamed(transform, CockpitAnchor);
        _root.position = seat != null
            ? seat.position + seat.forward * 0.6f - seat.up * 0.25f
            : transform.position + transform.up * 2f;
        _root.localRotation = Quaternion.Euler(-35f, 0f, 0f);
        float s = transform.lossyScale.x;
        _root.localScale = Vector3.one / Mathf.Max(0.0001f, Mathf.Abs(s));

        var disc = MakePart("Radar_Part_Disc", PrimitiveType.Cylinder, 1f);
        disc.transform.localScale = new Vector3(DiscRadius * 2f, 0.002f, DiscRadius * 2f);
        disc.material.color = DiscCol;
        var nose = MakePart("Radar_Part_Nose", PrimitiveType.Cube, 1f);
        nose.transform.localScale = new Vector3(0.004f, 0.003f, DiscRadius * 0.25f);
        nose.transform.localPosition = new Vector3(0f, 0.003f, DiscRadius * 0.875f);
        nose.material.color = NoseCol;
        _lockBlip = MakePart("Holo_Target_Lock", PrimitiveType.Sphere, LockBlipSize);
        _lockBlip.gameObject.SetActive(false);
    }

    Renderer MakePart(string partName, PrimitiveType shape, float size)
    {
        var go = GameObject.CreatePrimitive(shape);
        go.name = partName;
        // The display takes no hits and no clicks: its primitive collider is removed at once.
        var col = go.GetComponent<Collider>();
        if (col != null)
            DestroyImmediate(col);
        go.transform.SetParent(_root, false);
        go.transform.localScale = Vector3.one * size;
        var r = go.GetComponent<Renderer>();
        var sh = Shader.Find("Sprites/Default");
        if (sh != null)
            r.material = new Material(sh);
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return r;
    }

    static Transform FindNamed(Transform root, string name)
    {
        var all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && all[i].name == name)
                return all[i];
        }
        return null;
    }
}
