/*
 * Ensure removes any existing sight root, both under the HUD and anywhere in the scene, then
 * records the visual version in PlayerPrefs without building anything. BuildBracket and PlaceTicks
 * lay out pieces of the sight as child bars, each made by MakeBar as a centre-anchored grey Image.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fixed split free-aim sight (two brackets, gap down the middle).
/// Color matches LCROSS cockpit front-sight grey.
/// </summary>
public static class SparkFrontSight
{
    const string RootName = "Spark_FrontSight";
    const int VisualVersion = 2;
    const string PrefVersion = "spark.hud.frontSight.v";

    readonly static Color SightGrey = new Color(0.5803922f, 0.6392157f, 0.72156864f, 0.88f);
    const float HalfGap = 16f;
    const float BracketH = 20f;
    const float WingLen = 78f;
    const float Line = 1.35f;
    const float Stub = 9f;

    public static void Ensure(RectTransform hudRoot)
    {
        // A null HUD root returns before the PlayerPrefs write, so the version is not recorded.
        if (hudRoot == null) return;

        // Remove an old sight root if present
        var old = hudRoot.Find(RootName);
        if (old != null) GameObject.Destroy(old.gameObject);
        // The scene-wide lookup catches an active root with the same name that is not under
        // hudRoot.
        var orphan = GameObject.Find(RootName);
        if (orphan != null) GameObject.Destroy(orphan);

        PlayerPrefs.SetInt(PrefVersion, VisualVersion);
        PlayerPrefs.Save();
    }

    static void PlaceTicks(RectTransform parent, float wingCenterX, float sideSign)
    {
        float tickSpan = 39f;
        // Ticks sit at fractions of tickSpan from the wing centre, e.g. -0.72 × 39 = -28.08.
        float[] ts = { -0.72f, -0.36f, 0.36f, 0.72f };
        for (int i = 0; i < ts.Length; i++)
        {
            float x = wingCenterX + ts[i] * tickSpan;
            // The outer two ticks (i = 0 and 3) are 5.5 tall. The inner two are 3.8.
            float h = (i == 0 || i == ts.Length - 1) ? 5.5f : 3.8f;
            MakeBar(parent, "Tick" + (sideSign < 0f ? "L" : "R") + i, new Vector2(Line, h), new Vector2(x, 0f));
        }
    }

    static void BuildBracket(RectTransform parent, string name, float x, bool left)
    {
        var root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(parent, false);
        var rt = root.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(14f, BracketH);
        rt.anchoredPosition = new Vector2(x, 0f);

        // The left bracket's arms are shifted +3.2 on x and the right bracket's -3.2.
        float hook = left ? 1f : -1f;

        // The spine is 20 - 9.6 = 10.4 tall.
        MakeBar(rt, "V", new Vector2(Line, BracketH - 9.6f), Vector2.zero);          // spine
        var top = MakeBar(rt, "T", new Vector2(8.5f, Line), new Vector2(hook * 3.2f, BracketH * 0.36f));
        // The top and bottom arms sit at ±7.2 (20 × 0.36) and tilt by opposite 30° angles, so each
        // bracket mirrors the other.
        top.localRotation = Quaternion.Euler(0f, 0f, left ? -30f : 30f);
        var bot = MakeBar(rt, "B", new Vector2(8.5f, Line), new Vector2(hook * 3.2f, -(BracketH * 0.36f)));
        bot.localRotation = Quaternion.Euler(0f, 0f, left ? 30f : -30f);
    }

    static RectTransform MakeBar(RectTransform parent, string name, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        var img = go.AddComponent<Image>();
        img.color = SightGrey;
        // The bars do not take UI raycasts.
        img.raycastTarget = false;
        return rt;
    }
}
