/*
 * Lets a user hold Ctrl and drag a screen-space UI box with the left mouse button, and remembers
 * where the box was left across sessions. Attach reuses or adds the component on a RectTransform,
 * reads the saved position from PlayerPrefs and places the box. Each enabled instance registers
 * itself in a shared list that IsPointerOverAny scans. Update starts a drag only on a left press
 * inside the box while no other box is dragging, moves the box with the mouse, and writes the
 * position back when the button or Ctrl is released. Input comes from Input System devices when
 * present, otherwise from legacy Input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Ctrl+LMB drag for bridge HUD boxes. Stores screen position as normalized (-1..1) in PlayerPrefs.
/// </summary>
public class SparkHudDrag : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance: OnEnable adds and OnDisable removes, so IsPointerOverAny hit-tests
    /// only enabled boxes.
    /// </summary>
    static readonly List<SparkHudDrag> Alive = new List<SparkHudDrag>(4);

    string _prefKey;
    RectTransform _rt;
    Canvas _canvas;
    Vector2 _norm = new Vector2(0.5f, 0.5f);
    bool _dragging;

    /// <summary>
    /// Shared across all boxes so a single Ctrl+click cannot start drags on overlapping boxes at
    /// once.
    /// </summary>
    public static bool AnyDragging { get; private set; }

    public static void Attach(RectTransform rt, string prefKey, Vector2 defaultNorm)
    {
        if (rt == null) return;
        var d = rt.GetComponent<SparkHudDrag>();
        if (d == null) d = rt.gameObject.AddComponent<SparkHudDrag>();
        d._rt = rt;
        d._prefKey = prefKey;
        // Position comes from the stored value for prefKey, or defaultNorm when nothing usable is
        // stored; calling Attach again on the same RectTransform reloads and reapplies it.
        d._norm = LoadNorm(prefKey, defaultNorm);
        d._canvas = rt.GetComponentInParent<Canvas>();
        d.ApplyNorm();
    }

    /// <summary>Pointer over any Attach()ed bridge HUD box (screen space).</summary>
    public static bool IsPointerOverAny()
    {
        Vector2 mp = ReadMouse();
        for (int i = 0; i < Alive.Count; i++)
        {
            SparkHudDrag d = Alive[i];
            if (d == null) continue;
            if (d.ContainsScreen(mp)) return true;
        }
        return false;
    }

    void OnEnable()
    {
        if (!Alive.Contains(this))
            Alive.Add(this);
    }

    void OnDisable()
    {
        Alive.Remove(this);
        if (_dragging)
        {
            _dragging = false;
            AnyDragging = false;
        }
    }

    void Update()
    {
        if (_rt == null) return;

        bool ctrl = IsCtrlHeld();
        bool lmb = IsLmbHeld();
        bool lmbDown = WasLmbDown();
        bool lmbUp = WasLmbUp();
        Vector2 mp = ReadMouse();

        // Releasing Ctrl ends a drag early and still saves the position reached.
        if (!ctrl)
        {
            if (_dragging)
            {
                SaveNorm(_prefKey, _norm);
                _dragging = false;
                AnyDragging = false;
            }
            return;
        }

        if (lmbDown && !AnyDragging && ContainsScreen(mp))
        {
            _dragging = true;
            AnyDragging = true;
        }

        if (_dragging && lmb)
        {
            // Mouse maps to -1..1 around the screen centre: on 1920x1080, (1440, 270) gives nx
            // 0.75 and ny 0.25, so norm is (0.5, -0.5). Max(1, ...) keeps a zero screen size from
            // dividing by zero.
            float nx = Mathf.Clamp01(mp.x / Mathf.Max(1f, Screen.width));
            float ny = Mathf.Clamp01(mp.y / Mathf.Max(1f, Screen.height));
            _norm = new Vector2(nx * 2f - 1f, ny * 2f - 1f);
            ApplyNorm();
        }

        // Also checks the held state, so a release missed between frames still ends the drag.
        if (_dragging && (lmbUp || !lmb))
        {
            SaveNorm(_prefKey, _norm);
            _dragging = false;
            AnyDragging = false;
        }
    }

    bool ContainsScreen(Vector2 screen)
    {
        if (_rt == null) return false;
        return RectTransformUtility.RectangleContainsScreenPoint(_rt, screen, null);
    }

    void ApplyNorm()
    {
        if (_rt == null) return;
        // Centring anchors and pivot makes anchoredPosition the offset of the box centre from its
        // parent's centre.
        _rt.anchorMin = new Vector2(0.5f, 0.5f);
        _rt.anchorMax = new Vector2(0.5f, 0.5f);
        _rt.pivot = new Vector2(0.5f, 0.5f);
        // Continuing the example, (0.5, -0.5) on 1920x1080 gives (480, -270) pixels, which a
        // canvas scale factor of 2 turns into (240, -135) canvas units.
        float px = _norm.x * 0.5f * Screen.width;
        float py = _norm.y * 0.5f * Screen.height;
        if (_canvas != null && _canvas.scaleFactor > 0.01f)
        {
            px /= _canvas.scaleFactor;
            py /= _canvas.scaleFactor;
        }
        _rt.anchoredPosition = new Vector2(px, py);
    }

    static Vector2 LoadNorm(string key, Vector2 fallback)
    {
        string s = PlayerPrefs.GetString(key, string.Empty);
        if (string.IsNullOrEmpty(s)) return fallback;
        string[] p = s.Split(',');
        // Expects the "x,y" text that SaveNorm writes in invariant culture; missing, short or
        // unparsable values give the fallback, which is returned unclamped.
        if (p.Length < 2) return fallback;
        if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
            !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            return fallback;
        return new Vector2(Mathf.Clamp(x, -1f, 1f), Mathf.Clamp(y, -1f, 1f));
    }

    static void SaveNorm(string key, Vector2 norm)
    {
        PlayerPrefs.SetString(key, norm.x.ToString(CultureInfo.InvariantCulture) + "," + norm.y.ToString(CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
    }

    static bool IsCtrlHeld()
    {
        if (UnityEngine.InputSystem.Keyboard.current != null)
            return UnityEngine.InputSystem.Keyboard.current.leftCtrlKey.isPressed
                || UnityEngine.InputSystem.Keyboard.current.rightCtrlKey.isPressed;
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    static bool IsLmbHeld()
    {
        if (UnityEngine.InputSystem.Mouse.current != null)
            return UnityEngine.InputSystem.Mouse.current.leftButton.isPressed;
        return Input.GetMouseButton(0);
    }

    static bool WasLmbDown()
    {
        if (UnityEngine.InputSystem.Mouse.current != null)
            return UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame;
        return Input.GetMouseButtonDown(0);
    }

    static bool WasLmbUp()
    {
        if (UnityEngine.InputSystem.Mouse.current != null)
            return UnityEngine.InputSystem.Mouse.current.leftButton.wasReleasedThisFrame;
        return Input.GetMouseButtonUp(0);
    }

    static Vector2 ReadMouse()
    {
        if (UnityEngine.InputSystem.Mouse.current != null)
            return UnityEngine.InputSystem.Mouse.current.position.ReadValue();
        return Input.mousePosition;
    }
}
