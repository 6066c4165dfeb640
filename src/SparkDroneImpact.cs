/*
 * Forwards trigger contacts with objects that have a SparkGunSightTarget in their parents to the
 * bound drone agent. Bind turns every collider into a trigger and adds a 0.9-radius trigger sphere
 * when there are none, so OnTriggerEnter has a collider to fire from.
 */
using UnityEngine;

/// <summary>
/// Marks spark drone geometry as a hitter; Rigidbody lives on the same root as the agent.
/// </summary>
public class SparkDroneImpact : MonoBehaviour
{
    SparkDroneAgent _agent;

    public void Bind(SparkDroneAgent agent)
    {
        _agent = agent;
        var cols = GetComponentsInChildren<Collider>(true);
        bool any = false;
        foreach (var c in cols)
        {
            if (c == null)
            {
                continue;
            }
            c.isTrigger = true;
            any = true;
        }
        if (!any)
        {
            var s = gameObject.AddComponent<SphereCollider>();
            s.isTrigger = true;
            s.radius = 0.9f;
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (_agent == null || other == null)
        {
            return;
        }
        var target = other.GetComponentInParent<SparkGunSightTarget>();
        if (target == null)
        {
            return;
        }
        // Phase filtering is left to the agent, which ignores hits outside its strike phase.
        _agent.OnHitTarget(target);
    }
}
