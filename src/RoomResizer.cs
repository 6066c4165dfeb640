/*
 * Lays out a box room from the child transforms whose names contain "plane", using a context-menu
 * command that also runs outside play mode. CollectPlanes gathers them in child order.
 * AutoResizeRoom sorts them by local height, puts the lowest at y 0 as the floor and the highest
 * at RoomHeight as the ceiling, and places up to four of the rest as walls at plus or minus
 * FloorHalf around the center. SetLocal writes position, rotation and scale together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class RoomResizer : MonoBehaviour
{
    private const float FloorHalf = 25f;
    private const float RoomHeight = 8f;
    private const float PlaneMeshSize = 10f;

    [ContextMenu("Auto Resize Room")]
    public void AutoResizeRoom()
    {
        var planes = CollectPlanes();
        if (planes.Count < 2)
        {
            Debug.LogWarning("[RoomResizer] Need at least floor + ceiling Planes under Fake_Room.");
            return;
        }

        // Wall slots follow this height order, and List.Sort is not stable, so planes at equal
        // heights can land in different wall slots from run to run.
        planes.Sort((a, b) => a.localPosition.y.CompareTo(b.localPosition.y));

        var floor = planes[0];
        var ceiling = planes[planes.Count - 1];
        SetLocal(floor, new Vector3(0f, 0f, 0f), Quaternion.identity,
            new Vector3(5f, 1f, 5f));
        SetLocal(ceiling, new Vector3(0f, RoomHeight, 0f), Quaternion.identity,
            new Vector3(5f, 1f, 5f));

        var walls = new List<Transform>();
        // With exactly two planes this list stays empty, so the warning below fires and no wall is
        // placed.
        for (int i = 1; i < planes.Count - 1; i++)
            walls.Add(planes[i]);

        var wallScale = new Vector3(5f, 1f, 0.8f);
        // Centers each wall vertically, 4 units up when RoomHeight is 8.
        float wallY = RoomHeight * 0.5f;

        if (walls.Count < 4)
            Debug.LogWarning("[RoomResizer] Missing wall Plane — expected 4 walls.");

        if (walls.Count >= 1)
            SetLocal(walls[0], new Vector3(0f, wallY, FloorHalf), Quaternion.Euler(90f, 0f, 0f), wallScale);
        if (walls.Count >= 2)
            SetLocal(walls[1], new Vector3(0f, wallY, -FloorHalf), Quaternion.Euler(90f, 180f, 0f), wallScale);
        if (walls.Count >= 3)
            SetLocal(walls[2], new Vector3(FloorHalf, wallY, 0f), Quaternion.Euler(90f, 90f, 0f), wallScale);
        if (walls.Count >= 4)
            SetLocal(walls[3], new Vector3(-FloorHalf, wallY, 0f), Quaternion.Euler(90f, -90f, 0f), wallScale);

        if (walls.Count > 4)
            Debug.LogWarning($"[RoomResizer] Extra Planes ({walls.Count - 4}) left untouched.");

        Debug.Log("Room resized successfully");
    }

    private List<Transform> CollectPlanes()
    {
        var list = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            var child = transform.GetChild(i);
            // The test is a case-insensitive substring match, so "Wall_Plane" and "PLANE2" both
            // qualify.
            if (child.name.IndexOf("plane", StringComparison.OrdinalIgnoreCase) >= 0)
                list.Add(child);
        }
        return list;
    }

    private static void SetLocal(Transform t, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        t.localPosition = pos;
        t.localRotation = rot;
        t.localScale = scale;
    }
}
