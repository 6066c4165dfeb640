// Stand-in for the Unity engine: Cursor (lock state and visibility, kept as set).
namespace UnityEngine
{
    public class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        public static bool visible { get; set; } = true;
    }
}
