/*
 * Keeps a saved "all hostile" switch and uses it to colour target markers, with a HUD button that
 * flips it. The flag lives in a static property. EnsureLoaded reads it from PlayerPrefs, and
 * BuildHud calls EnsureLoaded first. SetAllHostile writes it back, and the button's click calls
 * SetAllHostile through ToggleAllHostile. SparkIffButtonView reads the flag every frame to restyle
 * the button. MarkerColor returns green only for an Ally target while the switch is off.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// IFF override: one HUD button forces every target to draw as Enemy (red).
/// </summary>
public static class SparkIff
{
    const string PrefAllHostile = "spark.iff.allHostile";
    const string BtnName = "Iff_AllHostile";

    public static bool AllHostile { get; private set; }

    public static void EnsureLoaded()
    {
        // A missing key reads as 0, which means off. Any nonzero stored value counts as on.
        AllHostile = PlayerPrefs.GetInt(PrefAllHostile, 0) != 0;
    }

    public static void SetAllHostile(bool on)
    {
        AllHostile = on;
        PlayerPrefs.SetInt(PrefAllHostile, on ? 1 : 0);
        // Save writes the preference to disk at once, so the choice persists across sessions
        // without relying on a later save.
        PlayerPrefs.Save();
    }

    public static void ToggleAllHostile() => SetAllHostile(!AllHostile);

    /// <summary>Marker colour: red unless the target is an ally and the override is off.</summary>
    public static Color MarkerColor(SparkTargetable target)
    {
        // A null target falls into the red branch, the same as an enemy.
        if (target == null || AllHostile || target.faction != SparkTargetFaction.Ally)
            return new Color(1f, 0.22f, 0.18f, 0.9f); // enemy red
        return new Color(0.55f, 0.95f, 0.35f, 0.85f); // ally green
    }
    const string PrefPos = "spark.hud.iff";

    public static void BuildHud(RectTransform parent)
    {
        EnsureLoaded();
        if (parent == null) return;
        // An earlier button with the same name is removed first, so repeated calls do not stack
        // buttons.
        var existing = parent.Find(BtnName);
        if (existing != null)
            Object.Destroy(existing.gameObject);

        var go = new GameObject(BtnName, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(88f, 40f);
        SparkHudDrag.Attach(rt, PrefPos, new Vector2(0.78f, -0.38f));
        var img = go.AddComponent<Image>();
        img.color = new Color(0.08f, 0.1f, 0.12f, 0.85f);
        img.raycastTarget = true;
        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(ToggleAllHostile);

        var lab = new GameObject("Label", typeof(RectTransform));
        lab.transform.SetParent(go.transform, false);
        var lr = lab.GetComponent<RectTransform>();
        lr.anchorMin = Vector2.zero;
        lr.anchorMax = Vector2.one;
        lr.offsetMin = Vector2.zero;
        lr.offsetMax = Vector2.zero;
        var txt = lab.AddComponent<Text>();
        var f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        // Falls back to the Arial built-in font if LegacyRuntime.ttf cannot be loaded.
        if (f == null) f = Resources.GetBuiltinResource<Font>("Arial.ttf");
        txt.font = f;
        txt.fontSize = 13;
        txt.alignment = TextAnchor.MiddleCenter;
        txt.color = Color.white;
        // The label ignores raycasts, so clicks pass through to the button image.
        txt.raycastTarget = false;
        txt.text = "IFF";

        var view = go.AddComponent<SparkIffButtonView>();
        // The view restyles the colour and text every frame, so the values set above only show
        // until its first LateUpdate.
        view.Bind(img, txt);
    }
}

public class SparkIffButtonView : MonoBehaviour
{
    Image _bg;
    Text _label;

    public void Bind(Image bg, Text label)
    {
        _bg = bg;
        _label = label;
    }

    /// <summary>
    /// Polls the static flag each frame, so the button reflects the switch however it was changed.
    /// </summary>
    void LateUpdate()
    {
        bool on = SparkIff.AllHostile;
        if (_bg != null)
            _bg.color = on
                ? new Color(0.55f, 0.08f, 0.06f, 0.92f)
                : new Color(0.08f, 0.1f, 0.12f, 0.85f);
        if (_label != null)
        {
            _label.text = on ? "IFF ALL" : "IFF";
            _label.color = on ? new Color(1f, 0.55f, 0.45f, 1f) : new Color(0.75f, 0.95f, 1f, 1f);
        }
    }
}
