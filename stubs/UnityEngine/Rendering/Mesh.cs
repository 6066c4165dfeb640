// Stand-in for the Unity engine: meshes (placeholder; the rendering part owns this file).
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal static Mesh Primitive(PrimitiveType type)
        {
            return new Mesh();
        }
    }
}
