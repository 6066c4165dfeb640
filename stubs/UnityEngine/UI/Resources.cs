// Stand-in for the Unity engine: Resources (holds only the placeholders the host adds for the build's Resources assets; built-in fonts exist).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Resources
    {
        static readonly Dictionary<string, Object> built = new Dictionary<string, Object>();

        // Stand-in only: an asset the player build holds in a Resources folder (the host puts a placeholder here).
        public static void Add(string path, Object asset)
        {
            built[path] = asset;
        }

        // Only what was added is found, so other loads miss and the callers' fallbacks run.
        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            return path != null && built.TryGetValue(path, out asset) && asset != null ? asset as T : null;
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
    }
}
