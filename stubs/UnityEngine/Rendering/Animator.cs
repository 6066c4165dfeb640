// Stand-in for the Unity engine: Animator (a Behaviour that animates nothing; settings kept).
namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        Fixed = 1,
        UnscaledTime = 2
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;

        public bool applyRootMotion { get; set; }

        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;

        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
    }
}
