/*
 * Exposes a fixed lock-UI colour, parsed once from a hex string with alpha forced to 0.95.
 */
using UnityEngine;

/// <summary>Lock UI color.</summary>
public static class SparkLockStyle
{
    public const string ChosenHex = "#e32402";
    public static readonly Color ChosenColor = Parse(ChosenHex);

    static Color Parse(string hex)
    {
        ColorUtility.TryParseHtmlString(hex, out var c);
        c.a = 0.95f;
        return c;
    }
}
