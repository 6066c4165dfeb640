using UnityEngine;

/// <summary>
/// Slow tumble for wreck scrap and loot parts. Angular is in degrees per second about the world
/// axes, like SparkWreckField's spin.
/// </summary>
public class SparkWreckScrapSpin : MonoBehaviour
{
    public Vector3 Angular { get; set; }

    void Update()
    {
        float dt = Time.deltaTime;
        // Paused frames (deltaTime zero) leave the part where it is.
        if (dt <= 0f)
        {
            return;
        }
        transform.Rotate(Angular * dt, Space.World);
    }
}
