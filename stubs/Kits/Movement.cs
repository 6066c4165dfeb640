// Stand-in for a third-party asset-kit script: MimicSpace.Movement (the crawler's own demo steering, which the game switches off).
using UnityEngine;

namespace MimicSpace
{
    /// <summary>The game only disables it (SparkMimicHullDriver.Begin), so it does nothing of its own.</summary>
    public class Movement : MonoBehaviour
    {
    }
}
