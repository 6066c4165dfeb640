// Stand-in for the Unity engine: canvas rebuild at the frame's end (placeholder; the UI part owns this file).
namespace UnityEngine.UI
{
    public class CanvasUpdateRegistry
    {
        internal static void PerformUpdate()
        {
        }
    }
}
