// Stand-in for a third-party asset-kit script: GuidedMissile (a missile that flies straight ahead, then expires).
using UnityEngine;

public class GuidedMissile : MonoBehaviour
{
    /// <summary>Forward speed in units a second.</summary>
    public float Speed = 60f;

    /// <summary>Seconds from launch until the missile destroys itself.</summary>
    public float LifeTime = 6f;

    float _age;

    void Update()
    {
        transform.position += transform.forward * (Speed * Time.deltaTime);
        _age += Time.deltaTime;
        if (_age >= LifeTime)
            Destroy(gameObject);
    }
}
