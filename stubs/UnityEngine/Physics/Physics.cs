// Stand-in for the Unity engine: physics queries and the fixed step (placeholder; the physics part owns this file).
namespace UnityEngine
{
    public static class Physics
    {
        internal static void Simulate(float dt)
        {
        }
    }
}
