// Stand-in for the Unity engine: AssetBundle (a text file listing asset names; GameObject assets are blank placeholders).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<string> m_Names = new List<string>();
        readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        bool m_Unloaded;

        AssetBundle()
        {
        }

        // One asset name a line; blank lines are skipped.
        internal static AssetBundle FromText(string bundleName, string text)
        {
            AssetBundle b = new AssetBundle();
            b.name = bundleName ?? "";
            foreach (string line in (text ?? "").Split('\n'))
            {
                string n = line.Trim();
                if (n.Length > 0 && !b.m_Names.Contains(n))
                    b.m_Names.Add(n);
            }
            return b;
        }

        // Asset names match without regard to case, as Unity's bundle lookups do.
        string Listed(string assetName)
        {
            if (assetName == null)
                return null;
            foreach (string n in m_Names)
            {
                if (string.Equals(n, assetName, StringComparison.OrdinalIgnoreCase))
                    return n;
            }
            return null;
        }

        // A listed name gives the same asset each time: for a GameObject, a blank placeholder object of
        // that name kept outside the scene like a prefab (Instantiate makes the live copy).
        Object Load(string listedName, Type type)
        {
            if (m_Unloaded || listedName == null)
                return null;
            if (type != typeof(GameObject) && type != typeof(Object))
                return null;
            Object asset;
            if (m_Loaded.TryGetValue(listedName, out asset) && asset != null)
                return asset;
            GameObject go = new GameObject(listedName);
            EngineHost.MakeAsset(go);
            m_Loaded[listedName] = go;
            return go;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return Load(Listed(name), typeof(T)) as T;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> all = new List<T>();
            foreach (string n in m_Names)
            {
                T a = Load(n, typeof(T)) as T;
                if (a != null)
                    all.Add(a);
            }
            return all.ToArray();
        }
    }
}
