/*
 * Moves and scales a ceiling plane so it covers the same XZ area as the room's floor plane, placed
 * at the height of the wall tops. FitCeilingToFloor finds the room, picks floor, ceiling and
 * height from its direct children, then writes only the ceiling's local position and scale.
 * Children are sorted by name and X rotation: planes tilted near 90 degrees count as walls, the
 * rest as floor or ceiling candidates.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Stretches PlanE (ceiling) over Fake_Room floor — same XZ extent, height at the top of the walls.
/// </summary>
[ExecuteAlways]
public class FitCeiling : MonoBehaviour
{
    /// <summary>
    /// Serves both as the fallback ceiling height and as half the plane mesh's side length when
    /// measuring walls.
    /// </summary>
    const float DefaultCeilingY = 5f;

    [ContextMenu("Fit Ceiling To Floor")]
    public void FitCeilingToFloor()
    {
        Transform room = ResolveRoom();
        if (room == null)
        {
            Debug.LogWarning("[FitCeiling] Fake_Room not found.");
            return;
        }

        Transform floor = ResolveFloor(room);
        Transform ceiling = ResolveCeiling(room, floor);
        // ResolveCeiling runs even with no floor; this check keeps ResolveCeilingY from reading a
        // null floor.
        if (floor == null || ceiling == null)
        {
            Debug.LogWarning("[FitCeiling] Need both floor and ceiling Planes under Fake_Room.");
            return;
        }

        float ceilingY = ResolveCeilingY(room, floor);
        Vector3 floorPos = floor.localPosition;
        Vector3 floorScale = floor.localScale;

        // Same XZ footprint as floor; raise to top of boundary walls (not under them).
        Vector3 pos = new Vector3(floorPos.x, ceilingY, floorPos.z);
        Vector3 scale = new Vector3(floorScale.x, floorScale.y, floorScale.z);

        ceiling.localPosition = pos;
        ceiling.localScale = scale;

        Debug.Log($"[FitCeiling] Ceiling '{ceiling.name}' fitted to floor '{floor.name}': " +
                  $"pos=({pos.x:0.####}, {pos.y:0.####}, {pos.z:0.####}), " +
                  $"scale=({scale.x:0.####}, {scale.y:0.####}, {scale.z:0.####}).");
    }

    Transform ResolveRoom()
    {
        if (gameObject.name == "Fake_Room")
            return transform;

        // Search order: this object itself, its direct child, a direct child of the scene root,
        // then any active object in the scene with that name.
        Transform nested = transform.Find("Fake_Room") ?? transform.root.Find("Fake_Room");
        if (nested != null)
            return nested;

        GameObject named = GameObject.Find("Fake_Room");
        return named != null ? named.transform : null;
    }

    static Transform ResolveFloor(Transform room)
    {
        Transform floor = null;
        float lowestY = float.PositiveInfinity;

        for (int i = 0; i < room.childCount; i++)
        {
            Transform child = room.GetChild(i);
            if (!IsPlaneName(child.name) || IsLikelyWall(child))
                continue;

            // Strict less-than means that among planes at the same height the first child wins.
            if (child.localPosition.y < lowestY)
            {
                lowestY = child.localPosition.y;
                floor = child;
            }
        }

        return floor;
    }

    static Transform ResolveCeiling(Transform room, Transform floor)
    {
        Transform named = null;
        Transform flipped = null;
        Transform highest = null;
        float highestY = float.NegativeInfinity;

        for (int i = 0; i < room.childCount; i++)
        {
            Transform child = room.GetChild(i);
            bool ceilingName = child.name.Equals("Ceiling", System.StringComparison.OrdinalIgnoreCase);
            if ((!IsPlaneName(child.name) && !ceilingName) || child == floor || IsLikelyWall(child))
                continue;

            // An exact-case "PlanE" or a "Ceiling" in any case beats the flipped and highest
            // checks, and among several matches the last child wins; "Ceiling" passes the filter
            // above even without "plane" in its name.
            if (child.name == "PlanE" || ceilingName)
                named = child;

            // Flipped means the plane's up points within 5 degrees of straight down.
            if ((child.localRotation * Vector3.up).y < -0.996f)
                flipped = child;

            if (child.localPosition.y > highestY)
            {
                highestY = child.localPosition.y;
                highest = child;
            }
        }

        if (named != null)
            return named;
        if (flipped != null)
            return flipped;
        return highest;
    }

    static float ResolveCeilingY(Transform room, Transform floor)
    {
        float wallTopY = float.NegativeInfinity;
        bool hasWalls = false;

        for (int i = 0; i < room.childCount; i++)
        {
            Transform child = room.GetChild(i);
            if (!IsPlaneName(child.name) || child == floor || !IsLikelyWall(child))
                continue;

            hasWalls = true;
            // Plane mesh is 10×10 local; half the wall height is 5 × scale.z (after X rotation).
            float halfWallHeight = DefaultCeilingY * Mathf.Abs(child.localScale.z);
            // For example, a wall at y 2.5 with scale.z 0.5 reaches 2.5 + 2.5 = 5.
            wallTopY = Mathf.Max(wallTopY, child.localPosition.y + halfWallHeight);
        }

        // No walls, or wall tops no more than 0.01 above the floor, fall back to the default
        // height of 5.
        if (hasWalls && wallTopY > floor.localPosition.y + 0.01f)
            return wallTopY;

        return DefaultCeilingY;
    }

    static bool IsPlaneName(string name)
    {
        return name.IndexOf("plane", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static bool IsLikelyWall(Transform t)
    {
        // DeltaAngle handles wraparound, so an X angle of 270 is 0 away from -90 and counts as a
        // wall.
        float rotX = t.localEulerAngles.x;
        return Mathf.Abs(Mathf.DeltaAngle(rotX, 90f)) < 15f ||
               Mathf.Abs(Mathf.DeltaAngle(rotX, -90f)) < 15f;
    }
}
