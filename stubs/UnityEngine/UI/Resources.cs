// Stand-in for the Unity engine: Resources (the game ships no Resources art; built-in fonts exist).
using System;

namespace UnityEngine
{
    public sealed class Resources
    {
        // Nothing lives in a Resources folder here, so every load misses and the callers' fallbacks run.
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }

        public static Object Load(string path)
        {
            return null;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            return new T[0];
        }

        // The engine's built-in font is there (a named placeholder); other built-in resources are not.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font))
            {
                Font f = new Font();
                f.name = path;
                return f as T;
            }
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation();
        }
    }
}
