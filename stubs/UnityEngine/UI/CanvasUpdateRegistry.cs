// Stand-in for the Unity engine: the canvas update at the frame's end (scalers, size fitters, graphic meshes).
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class CanvasUpdateRegistry
    {
        static bool s_Updating;

        // Called by the player loop after LateUpdate: scale factors first, then layout, then every dirty
        // graphic rebuilds its mesh (OnPopulateMesh, then its mesh modifiers).
        internal static void PerformUpdate()
        {
            if (s_Updating)
                return;
            s_Updating = true;
            try
            {
                foreach (CanvasScaler s in Snapshot<CanvasScaler>())
                    Guard(s.UpdateForCanvas);
                foreach (ContentSizeFitter f in Snapshot<ContentSizeFitter>())
                {
                    if (f != null && f.isActiveAndEnabled)
                        Guard(f.Apply);
                }
                foreach (Graphic g in Snapshot<Graphic>())
                {
                    if (g != null && g.isActiveAndEnabled)
                        Guard(g.UpdateForCanvas);
                }
            }
            finally
            {
                s_Updating = false;
            }
        }

        static List<T> Snapshot<T>() where T : Component
        {
            return new List<T>(EngineHost.Live<T>(false));
        }

        static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
