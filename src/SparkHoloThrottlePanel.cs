using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holo throttle box on the pilot HUD: throttle bar, gear, neutral gate lock, speed and boost.
/// </summary>
public static class SparkHoloThrottlePanel
{
    const string PanelName = "Spark_HoloThrottle";

    /// <summary>Builds the panel under the HUD and returns it; the caller makes it draggable.</summary>
    public static RectTransform BuildHud(RectTransform host)
    {
        if (host == null) return null;
        // Rebuilding replaces any earlier panel of the same name rather than stacking a second one.
        var existing = host.Find(PanelName);
        if (existing != null)
            Object.Destroy(existing.gameObject);

        var go = new GameObject(PanelName, typeof(RectTransform));
        go.transform.SetParent(host, false);
        var rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(150f, 96f);
        var bg = go.AddComponent<Image>();
        bg.color = new Color(0.08f, 0.1f, 0.12f, 0.85f);
        bg.raycastTarget = false;

        // Throttle: a vertical track on the left whose fill grows from the bottom.
        var track = Box(rt, "Track", new Vector2(0f, 0f), new Vector2(0f, 1f), new Color(0.2f, 0.26f, 0.3f, 0.9f));
        track.offsetMin = new Vector2(8f, 8f);
        track.offsetMax = new Vector2(22f, -8f);
        var fill = Box(track, "Fill", Vector2.zero, Vector2.one, new Color(0.25f, 0.85f, 1f, 0.9f));

        var gear = Label(rt, "Gear", 20, new Vector2(32f, -34f), new Vector2(-8f, -6f));
        var speed = Label(rt, "Speed", 14, new Vector2(32f, -56f), new Vector2(-8f, -36f));

        // Neutral gate lock: a thin bar that fills as the wheel winds back toward reverse.
        var gateTrack = Box(rt, "Gate", new Vector2(0f, 1f), new Vector2(1f, 1f), new Color(0.2f, 0.26f, 0.3f, 0.9f));
        gateTrack.offsetMin = new Vector2(32f, -66f);
        gateTrack.offsetMax = new Vector2(-8f, -62f);
        var gateFill = Box(gateTrack, "Fill", Vector2.zero, Vector2.one, new Color(1f, 0.78f, 0.22f, 0.95f));

        var boost = Label(rt, "Boost", 12, new Vector2(32f, -90f), new Vector2(-8f, -70f));
        boost.text = "BOOST";
        boost.color = new Color(0.2f, 0.95f, 0.35f, 1f);
        boost.enabled = false;

        var view = go.AddComponent<SparkHoloThrottleView>();
        view.Bind(fill, gateFill, gear, speed, boost);
        return rt;
    }

    static RectTransform Box(RectTransform parent, string name, Vector2 aMin, Vector2 aMax, Color col)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = aMin;
        rt.anchorMax = aMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var img = go.AddComponent<Image>();
        img.color = col;
        img.raycastTarget = false;
        return rt;
    }

    /// <summary>A text row stretched across the panel, placed by offsets from its top edge.</summary>
    static Text Label(RectTransform parent, string name, int size, Vector2 offsetMin, Vector2 offsetMax)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
        var txt = go.AddComponent<Text>();
        var f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        // Falls back to the older built-in font where the newer one is absent.
        if (f == null) f = Resources.GetBuiltinResource<Font>("Arial.ttf");
        txt.font = f;
        txt.fontSize = size;
        txt.alignment = TextAnchor.MiddleLeft;
        txt.color = new Color(0.75f, 0.95f, 1f, 1f);
        txt.raycastTarget = false;
        txt.horizontalOverflow = HorizontalWrapMode.Overflow;
        return txt;
    }
}

public class SparkHoloThrottleView : MonoBehaviour
{
    static readonly Color FwdCol = new Color(0.75f, 0.95f, 1f, 1f);
    static readonly Color NeutralCol = new Color(0.86f, 0.88f, 0.92f, 0.85f);
    static readonly Color RevCol = new Color(1f, 0.55f, 0.45f, 1f);

    ShuttleFlightController _flight;
    RectTransform _fill;
    Image _fillImg;
    RectTransform _gateFill;
    Text _gear;
    Text _speed;
    Text _boost;

    public void Bind(RectTransform fill, RectTransform gateFill, Text gear, Text speed, Text boost)
    {
        _fill = fill;
        _fillImg = fill != null ? fill.GetComponent<Image>() : null;
        _gateFill = gateFill;
        _gear = gear;
        _speed = speed;
        _boost = boost;
    }

    void LateUpdate()
    {
        // The HUD outlives scenes, so the ship is looked up again whenever it is gone.
        if (_flight == null) _flight = Object.FindFirstObjectByType<ShuttleFlightController>();
        if (_flight == null) return;

        float signed = _flight.ThrottleSigned;
        bool rev = signed < 0f;
        if (_fill != null)
        {
            _fill.anchorMax = new Vector2(1f, _flight.Throttle01);
            if (_fillImg != null) _fillImg.color = rev ? RevCol : FwdCol;
        }
        if (_gateFill != null)
            _gateFill.anchorMax = new Vector2(_flight.GateFill01, 1f);
        if (_gear != null)
        {
            // Neutral reads whatever throttle holds, as ThrottleSigned is 0 there.
            _gear.text = signed > 0f ? "FWD" : rev ? "REV" : "N";
            _gear.color = signed > 0f ? FwdCol : rev ? RevCol : NeutralCol;
        }
        if (_speed != null)
            _speed.text = SparkWorldScale.FormatRange(SparkWorldScale.UnitsToMeters(_flight.CurrentSpeed)) + "/s";
        if (_boost != null && _boost.enabled != _flight.IsBoosting)
            _boost.enabled = _flight.IsBoosting;
    }
}
