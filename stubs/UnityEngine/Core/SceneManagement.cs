// Stand-in for the Unity engine: the one loaded scene and its root objects.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (Transform t in EngineHost.RootTransforms)
                list.Add(t.gameObject);
            return list.ToArray();
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene();
        }
    }
}
