/*
 * Animates a two-leaf door whose leaves are found by name anywhere beneath this object. Bind
 * records each leaf's closed local pose once and derives an open pose by turning the leaves
 * opposite ways about their own Y axes and sliding them apart along the parent's X. The two public
 * coroutines call Bind themselves, so they work even before Awake, and both hand off to
 * AnimateRoutine. A missing leaf is skipped, and if both are missing the routines end at once.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Two-leaf door on VLS silo. Uses Iris_01 / Iris_02 only.
/// </summary>
public class SparkVlsSiloHatch : MonoBehaviour
{
    /// <summary>
    /// Leaf 1 opens +95° and +0.55 units; leaf 2 mirrors it with -95° and -0.55.
    /// </summary>
    private const float OpenYawDegrees = 95f;
    private const float OpenSlide = 0.55f;

    private Transform _iris1;
    private Transform _iris2;
    private Quaternion _closedRot1;
    private Quaternion _closedRot2;
    private Quaternion _openRot1;
    private Quaternion _openRot2;
    private Vector3 _closedPos1;
    private Vector3 _closedPos2;
    private Vector3 _openPos1;
    private Vector3 _openPos2;
    /// <summary>
    /// Guards Bind so closed poses are captured only once; a later capture could record an open
    /// pose as closed.
    /// </summary>
    private bool _bound;

    private void Awake()
    {
        Bind();
    }

    private void Bind()
    {
        if (_bound)
        {
            return;
        }

        _iris1 = FindDeep(transform, "Iris_01");
        _iris2 = FindDeep(transform, "Iris_02");
        if (_iris1 != null)
        {
            _closedRot1 = _iris1.localRotation;
            _closedPos1 = _iris1.localPosition;
            // Multiplying on the right turns the leaf about its own local Y axis.
            _openRot1 = _closedRot1 * Quaternion.Euler(0f, OpenYawDegrees, 0f);
            // localPosition is in parent space, so the slide runs along the parent's X axis.
            _openPos1 = _closedPos1 + Vector3.right * OpenSlide;
        }
        if (_iris2 != null)
        {
            _closedRot2 = _iris2.localRotation;
            _closedPos2 = _iris2.localPosition;
            _openRot2 = _closedRot2 * Quaternion.Euler(0f, -OpenYawDegrees, 0f);
            _openPos2 = _closedPos2 - Vector3.right * OpenSlide;
        }

        _bound = true;
    }

    /// <summary>
    /// Depth-first pre-order search; the first match wins, including the root itself.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        if (root == null)
        {
            return null;
        }

        if (root.name == name)
        {
            return root;
        }

        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindDeep(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    public IEnumerator OpenRoutine(float seconds)
    {
        Bind();
        if (_iris1 == null && _iris2 == null)
        {
            yield break;
        }

        // The 0.05 s floor keeps the division in AnimateRoutine finite for zero or negative
        // durations.
        yield return AnimateRoutine(true, Mathf.Max(0.05f, seconds));
    }

    public IEnumerator CloseAfterRoutine(float holdSeconds, float closeSeconds)
    {
        Bind();
        if (_iris1 == null && _iris2 == null)
        {
            yield break;
        }

        // With zero or negative hold the close starts at once.
        if (holdSeconds > 0f)
        {
            yield return new WaitForSeconds(holdSeconds);
        }

        yield return AnimateRoutine(false, Mathf.Max(0.05f, closeSeconds));
    }

    private IEnumerator AnimateRoutine(bool open, float seconds)
    {
        // Starts from the current pose, not the stored one, so a routine begun mid-motion
        // continues without snapping.
        var startRot1 = _iris1 != null ? _iris1.localRotation : Quaternion.identity;
        var startRot2 = _iris2 != null ? _iris2.localRotation : Quaternion.identity;
        var startPos1 = _iris1 != null ? _iris1.localPosition : Vector3.zero;
        var startPos2 = _iris2 != null ? _iris2.localPosition : Vector3.zero;
        var endRot1 = open ? _openRot1 : _closedRot1;
        var endRot2 = open ? _openRot2 : _closedRot2;
        var endPos1 = open ? _openPos1 : _closedPos1;
        var endPos2 = open ? _openPos2 : _closedPos2;

        var t = 0f;
        while (t < 1f)
        {
            // E.g. seconds = 2 at 60 fps takes about 120 frames; Clamp01 stops the last frame
            // overshooting, and SmoothStep eases both ends.
            t += Time.deltaTime / seconds;
            var eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
            if (_iris1 != null)
            {
                _iris1.localRotation = Quaternion.Slerp(startRot1, endRot1, eased);
                _iris1.localPosition = Vector3.Lerp(startPos1, endPos1, eased);
            }
            if (_iris2 != null)
            {
                _iris2.localRotation = Quaternion.Slerp(startRot2, endRot2, eased);
                _iris2.localPosition = Vector3.Lerp(startPos2, endPos2, eased);
            }

            yield return null;
        }

        // Exact final assignment removes any small leftover from the last interpolated frame.
        if (_iris1 != null)
        {
            _iris1.localRotation = endRot1;
            _iris1.localPosition = endPos1;
        }
        if (_iris2 != null)
        {
            _iris2.localRotation = endRot2;
            _iris2.localPosition = endPos2;
        }
    }
}
