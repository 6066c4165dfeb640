// Stand-in for a third-party asset-kit script: Walkyrie_SwitchEngine_01 (engine and afterburner switches of a demo ship).
using UnityEngine;

public class Walkyrie_SwitchEngine_01 : MonoBehaviour
{
    /// <summary>1 while the afterburner is on, 0 when off.</summary>
    public int walkyrieAfterburnerOn;

    /// <summary>1 while the engine is on, 0 when off.</summary>
    public int walkyrieEngineOn;
}
