/*
 * Chooses the ship's active target each frame and exposes it through the static Current and Pinned
 * properties that other HUD parts read. A pin, set by a scene click or ForceLock, wins while it
 * lasts; otherwise the nearest hostile SparkTargetable within MarkRangeMeters that at least one
 * gun has a clear raycast to becomes Current. Clicks go through TryHandleSceneClick, which lets
 * the spec panel take the click first, then tries a physics ray, on-screen bounds boxes and screen
 * distance to marks, in that order, and clears the pin when all three miss. Ensure attaches this
 * component and the related HUD pieces, and known scene targets are refreshed every 1.5 seconds.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Tactical lock — a click on an object pins it as the active target.
/// Without a pin, the nearest hostile within range that a gun has line-of-sight to becomes the target.
/// </summary>
[DefaultExecutionOrder(45)]
public class SparkTargetLock : MonoBehaviour
{
    /// <summary>Range (m) for automatic hostile targeting.</summary>
    public const float MarkRangeMeters = 3000f;

    /// <summary>
    /// Length in world units of the click ray cast from the camera.
    /// </summary>
    const float MaxRayUnits = 50000f;

    /// <summary>Screen-space pick radius (px) for the last-resort click pick.</summary>
    const float ScreenPickPx = 120f;

    /// <summary>
    /// Seconds of unscaled time between target-component refreshes, so refreshing still happens
    /// while time is paused or scaled.
    /// </summary>
    const float EnsureInterval = 1.5f;

    ShuttleFlightController _flight;
    float _nextEnsureAt;

    /// <summary>
    /// Static and shared by every instance; the target HUD reads it in its own LateUpdate.
    /// </summary>
    public static SparkTargetable Current { get; private set; }

    /// <summary>Last object you clicked — null after empty-space click or when target is gone.</summary>
    public static SparkTargetable Pinned { get; private set; }

    /// <summary>
    /// True only while the active target is the pinned one.
    /// </summary>
    public static bool IsPinned => Pinned != null && Current == Pinned;

    /// <summary>Pins the given target directly — same lock as clicking it.</summary>
    public static void ForceLock(SparkTargetable target)
    {
        Pinned = target;
        Current = target;
    }

    /// <summary>Drops the pin and the active target.</summary>
    public static void ClearLock()
    {
        Pinned = null;
        Current = null;
    }

    /// <summary>
    /// Attaches the lock to the ship and then makes sure the HUD, marks, radar and scene helpers
    /// exist.
    /// </summary>
    public static void Ensure(ShuttleFlightController flight)
    {
        if (flight == null)
            return;
        var sel = flight.GetComponent<SparkTargetLock>();
        if (sel == null)
            sel = flight.gameObject.AddComponent<SparkTargetLock>();
        sel._flight = flight;
        sel.EnsureKnownTargets();
        SparkTargetHud.Ensure(flight);
        SparkContactMarks.Ensure(flight);
        SparkShipRadar.Ensure(flight);
        SparkTargetDrifters.Ensure();
        SparkSmallHullYard.Ensure();
        SparkSensorOpticsDemo.Retire();
    }

    /// <summary>Scene click: spec panel first, then target pick under the pointer.</summary>
    public static bool TryHandleSceneClick()
    {
        // The spec panel gets the click first. While a HUD element is being dragged, the method
        // returns false and leaves the lock unchanged.
        if (SparkSpecPanel.TryHandleSceneClick())
            return true;
        if (SparkHudDrag.AnyDragging)
            return false;

        var scene = Object.FindAnyObjectByType<SparkTargetLock>();
        if (scene == null)
            return false;

        return scene.TryLockUnderPointer();
    }

    void LateUpdate()
    {
        if (Current != null && !Current)
            Current = null;
        if (Pinned != null && !Pinned)
            Pinned = null;

        // Also refreshes once on the first frame, because _nextEnsureAt starts at 0.
        if (Time.unscaledTime >= _nextEnsureAt)
        {
            _nextEnsureAt = Time.unscaledTime + EnsureInterval;
            EnsureKnownTargets();
        }

        // Targets are only resolved in play mode; in the editor, only the known-target refresh
        // runs.
        if (Application.isPlaying)
            Resolve();
    }

    void Resolve()
    {
        // A pin is dropped when its target reports IsDestroyed or belongs to the ship itself, and
        // auto targeting then takes over in the same call.
        if (Pinned != null && (Pinned.IsDestroyed || IsSelf(Pinned)))
            Pinned = null;

        if (Pinned != null)
        {
            Current = Pinned;
            return;
        }

        Current = FindAuto();
        return;
    }

    SparkTargetable FindAuto()
    {
        Transform ship = _flight != null ? _flight.transform : null;
        var weapons = _flight != null ? _flight.GetComponent<SparkShipWeapons>() : null;
        // Without a ship transform or a SparkShipWeapons component, there is no auto target.
        if (ship == null || weapons == null)
            return null;

        SparkTargetable best = null;
        // The best distance starts at the range limit, so the first in-range hostile with a clear
        // line becomes a candidate.
        float bestD = MarkRangeMeters;
        var all = Object.FindObjectsByType<SparkTargetable>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null || IsSelf(t) || t.IsDestroyed || !t.CountsAsHostile)
                continue;
            Vector3 tAim = t.AimWorld;
            float d = SparkWorldScale.DistanceMeters(ship.position, tAim);
            if (d > MarkRangeMeters)
                continue;
            // Targets that are not strictly closer than the current best are skipped before the
            // raycasts; on a tie the one found first stays.
            if (best != null && d >= bestD)
                continue;
            // Fills the reusable eight-slot _lays buffer and returns the count; only each lay's
            // From position is used, as the origin of a line-of-sight ray.
            int n = weapons.CopyBearings(tAim, _lays);
            bool clear = false;
            for (int g = 0; g < n; g++)
            {
                if (HasLos(_lays[g].From, t, tAim))
                {
                    clear = true;
                    break;
                }
            }

            if (!clear)
                continue;

            bestD = d;
            best = t;
        }

        return best;
    }

    /// <summary>
    /// A line is clear when nothing but the ship or the target itself lies along the ray. Segments
    /// shorter than 0.5 units count as clear, and triggers are ignored. Any other hit must come
    /// before the last 0.35 units to block; e.g. with len = 100, a hit at 99.8 is ignored and one
    /// at 50 blocks.
    /// </summary>
    bool HasLos(Vector3 from, SparkTargetable t, Vector3 aim)
    {
        Vector3 d = aim - from;
        float len = d.magnitude;
        if (len < 0.5f)
            return true;
        int n = Physics.RaycastNonAlloc(from, d / len, LosHits, len, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var col = LosHits[i].collider;
            if (col == null || IsSelfCollider(col) || IsTargetCollider(col, t))
                continue;
            if (LosHits[i].distance <= len - 0.35f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A shared static buffer for RaycastNonAlloc; any hits beyond 32 are not reported.
    /// </summary>
    static readonly RaycastHit[] LosHits = new RaycastHit[32];
    readonly SparkShipWeapons.GunLay[] _lays = new SparkShipWeapons.GunLay[8];

    /// <summary>
    /// A collider counts as own ship when it sits on the flight root or any of its descendants.
    /// </summary>
    bool IsSelfCollider(Collider col)
    {
        if (_flight == null || col == null)
            return false;
        var root = _flight.transform;
        var t = col.transform;
        return t == root || t.IsChildOf(root);
    }

    static bool IsTargetCollider(Collider col, SparkTargetable t)
    {
        if (col == null || t == null)
            return false;
        var c = col.transform;
        var r = t.transform;
        return c == r || c.IsChildOf(r);
    }

    /// <summary>
    /// Rejects null or destroyed targets and the ship itself, so a click can never pin the player's
    /// own ship.
    /// </summary>
    void AcceptManual(SparkTargetable t)
    {
        if (t == null || t.IsDestroyed || IsSelf(t))
            return;
        Pinned = t;
        Current = t;
    }

    void ClearPin()
    {
        Pinned = null;
        Current = null;
    }

    /// <summary>Scene roots that always get a gun-sight target and a targetable.</summary>
    static readonly string[] KnownRoots =
    {
        "Spark_ScaleRef_Aquila",
        "Spark_ScaleRef_UscCapital",
    };

    /// <summary>
    /// Gives each named root a SparkGunSightTarget and a silhouette scaler, then makes sure every
    /// gun-sight target in the scene has a SparkTargetable.
    /// </summary>
    void EnsureKnownTargets()
    {
        for (int i = 0; i < KnownRoots.Length; i++)
        {
            var go = GameObject.Find(KnownRoots[i]);
            if (go == null)
                continue;
            var gs = go.GetComponent<SparkGunSightTarget>();
            if (gs == null)
                gs = go.AddComponent<SparkGunSightTarget>();
            SparkTargetable.Ensure(gs);
            SparkDistantSilhouetteScale.Ensure(go);
        }

        var sights = Object.FindObjectsByType<SparkGunSightTarget>(FindObjectsSortMode.None);
        for (int i = 0; i < sights.Length; i++)
        {
            if (sights[i] != null)
                SparkTargetable.Ensure(sights[i]);
        }

        SparkDistantSilhouetteScale.EnsureAllExternalHulls();
    }

    /// <summary>
    /// Physics ray is queried first, then visible mesh boxes, then screen-space marks;
    /// a click that hits nothing clears the lock.
    /// </summary>
    bool TryLockUnderPointer()
    {
        // Refreshes first, so objects spawned since the last timed refresh can be clicked.
        EnsureKnownTargets();
        Camera cam = Camera.main;
        if (cam == null)
            return false;

        Vector2 mouse = ReadMouseScreen();

        if (TryLockByRay(cam, mouse))
            return true;
        if (TryLockByBounds(cam, mouse))
            return true;
        if (TryLockByScreen(cam, mouse))
            return true;

        // A click that hits nothing clears the lock and still reports the click as handled.
        ClearPin();
        return true;
    }

    bool TryLockByRay(Camera cam, Vector2 mouse)
    {
        var ray = cam.ScreenPointToRay(new Vector3(mouse.x, mouse.y, 0f));
        // Triggers are included so trigger-only targets can be clicked. Hits are sorted because
        // RaycastAll returns them in no set order, which makes the nearest valid target win.
        RaycastHit[] hits = Physics.RaycastAll(ray, MaxRayUnits, ~0, QueryTriggerInteraction.Collide);
        if (hits == null || hits.Length == 0)
            return false;

        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        for (int i = 0; i < hits.Length; i++)
        {
            var col = hits[i].collider;
            if (col == null)
                continue;
            // Walks up the parents to a SparkTargetable; a gun-sight parent without one gets one
            // created on the spot.
            var t = ResolveTarget(col.transform);
            if (t == null || IsSelf(t) || t.IsDestroyed)
                continue;
            AcceptManual(t);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Among targets whose padded screen rectangle contains the pointer, picks the one whose
    /// nearest box corner is closest to the camera.
    /// </summary>
    bool TryLockByBounds(Camera cam, Vector2 mouse)
    {
        SparkTargetable best = null;
        float bestDepth = float.MaxValue;
        var all = Object.FindObjectsByType<SparkTargetable>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null || IsSelf(t) || t.IsDestroyed)
                continue;
            // Combines enabled renderers, including those on inactive children, and only falls
            // back to colliders when no renderer is enabled.
            if (!TryGetWorldBounds(t.transform, out var b))
                continue;
            if (!ScreenRectContains(cam, b, mouse, out float depth))
                continue;
            if (depth >= bestDepth)
                continue;
            bestDepth = depth;
            best = t;
        }

        if (best == null)
            return false;
        AcceptManual(best);
        return true;
    }

    bool TryLockByScreen(Camera cam, Vector2 mouse)
    {
        SparkTargetable best = null;
        float bestPx = ScreenPickPx;
        var all = Object.FindObjectsByType<SparkTargetable>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null || IsSelf(t) || t.IsDestroyed)
                continue;
            // The last resort picks the target whose WorldPosition is closest on screen to the
            // pointer, within 120 px; points behind or almost at the camera plane are skipped.
            Vector3 sp = cam.WorldToScreenPoint(t.WorldPosition);
            if (sp.z <= 0.05f)
                continue;
            float px = Vector2.Distance(mouse, new Vector2(sp.x, sp.y));
            if (px > bestPx)
                continue;
            bestPx = px;
            best = t;
        }

        if (best == null)
            return false;
        AcceptManual(best);
        return true;
    }

    static bool TryGetWorldBounds(Transform root, out Bounds bounds)
    {
        bounds = default;
        if (root == null)
            return false;
        var rends = root.GetComponentsInChildren<Renderer>(true);
        bool any = false;
        for (int i = 0; i < rends.Length; i++)
        {
            var r = rends[i];
            if (r == null || !r.enabled)
                continue;
            if (!any)
            {
                bounds = r.bounds;
                any = true;
                continue;
            }
            bounds.Encapsulate(r.bounds);
        }

        if (any)
            return true;

        var cols = root.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            var col = cols[i];
            if (col == null || !col.enabled)
                continue;
            if (!any)
            {
                bounds = col.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(col.bounds);
            }
        }

        return any;
    }

    static bool ScreenRectContains(Camera cam, Bounds worldBounds, Vector2 mouse, out float depth)
    {
        depth = 0f;
        Vector3 c = worldBounds.center;
        Vector3 e = worldBounds.extents;
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        float minZ = float.MaxValue;
        bool hit = false;
        // The three low bits of i choose the sign per axis; e.g. i = 5 (binary 101) gives +x, -y,
        // +z.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = c + new Vector3(
                (i & 1) == 0 ? -e.x : e.x,
                (i & 2) == 0 ? -e.y : e.y,
                (i & 4) == 0 ? -e.z : e.z);
            Vector3 sp = cam.WorldToScreenPoint(corner);
            // Corners behind the camera are skipped; if all eight are behind it, the box cannot be
            // picked.
            if (sp.z <= 0.05f)
                continue;
            hit = true;
            minX = Mathf.Min(minX, sp.x);
            minY = Mathf.Min(minY, sp.y);
            maxX = Mathf.Max(maxX, sp.x);
            maxY = Mathf.Max(maxY, sp.y);
            minZ = Mathf.Min(minZ, sp.z);
        }

        if (!hit)
            return false;

        // Pads the rectangle by 8 px on every side so small or thin hulls are easier to click.
        const float pad = 8f;
        minX -= pad;
        minY -= pad;
        maxX += pad;
        maxY += pad;
        if (mouse.x < minX || mouse.x > maxX || mouse.y < minY || mouse.y > maxY)
            return false;
        // The depth is the smallest camera-space z among the visible corners.
        depth = minZ;
        return true;
    }

    static SparkTargetable ResolveTarget(Transform tr)
    {
        if (tr == null)
            return null;
        var t = tr.GetComponentInParent<SparkTargetable>();
        if (t != null)
            return t;
        var gs = tr.GetComponentInParent<SparkGunSightTarget>();
        if (gs != null)
            return SparkTargetable.Ensure(gs);
        return null;
    }

    /// <summary>
    /// Also counts a target that is an ancestor of the ship as self, so a targetable on a parent of
    /// the ship is never locked.
    /// </summary>
    bool IsSelf(SparkTargetable target)
    {
        if (target == null || _flight == null)
            return false;
        var root = _flight.transform;
        var tr = target.transform;
        return tr == root || tr.IsChildOf(root) || root.IsChildOf(tr);
    }

    /// <summary>New Input System mouse, legacy Input as fallback.</summary>
    static Vector2 ReadMouseScreen()
    {
        // Uses the new Input System mouse when present, otherwise the legacy Input position.
        if (Mouse.current != null)
            return Mouse.current.position.ReadValue();
        return Input.mousePosition;
    }
}
