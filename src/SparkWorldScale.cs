/*
 * Converts between Unity units and meters at a fixed ratio and formats distances and light-travel
 * times as display strings. Formatting uses the invariant culture, so the decimal separator is a
 * dot in every locale.
 */
using System.Globalization;
using UnityEngine;

/// <summary>
/// 1 Unity unit = 1.4 m.
/// </summary>
public static class SparkWorldScale
{
    public const float MetersPerUnit = 1.4f;
    public const float SpeedOfLightMps = 299_792_458f;

    public static float UnitsToMeters(float units)
    {
        return units * MetersPerUnit;
    }

    public static float MetersToUnits(float meters)
    {
        return meters / MetersPerUnit;
    }

    public static float DistanceMeters(Vector3 a, Vector3 b)
    {
        return Vector3.Distance(a, b) * MetersPerUnit;
    }

    public static float LightTimeSeconds(float meters)
    {
        return meters / SpeedOfLightMps;
    }

    public static string FormatRange(float meters)
    {
        // Negative input shows as 0 m. Rounding happens after the branch, so 999.6 prints "1000
        // m", while 1234.5 prints "1.23 km".
        var m = Mathf.Max(0f, meters);
        if (m < 1000f)
        {
            return m.ToString("0", CultureInfo.InvariantCulture) + " m";
        }
        if (m < 1_000_000f)
        {
            return (m / 1000f).ToString("0.##", CultureInfo.InvariantCulture) + " km";
        }
        return (m / 1_000_000f).ToString("0.###", CultureInfo.InvariantCulture) + " Mm";
    }

    public static string FormatLightTime(float meters)
    {
        // E.g. 1.5e6 m gives about 0.005 s, shown as "5 ms"; 299,792,458 m gives "1 s".
        var t = LightTimeSeconds(Mathf.Max(0f, meters));
        if (t < 0.000001f)
        {
            return "<1 µs";
        }
        if (t < 0.001f)
        {
            return (t * 1_000_000f).ToString("0.#", CultureInfo.InvariantCulture) + " µs";
        }
        if (t < 1f)
        {
            return (t * 1000f).ToString("0.##", CultureInfo.InvariantCulture) + " ms";
        }
        if (t < 60f)
        {
            return t.ToString("0.##", CultureInfo.InvariantCulture) + " s";
        }
        return (t / 60f).ToString("0.##", CultureInfo.InvariantCulture) + " min";
    }

    public static string FormatRangeWithLight(float meters)
    {
        // Joins the range and its one-way light time in one label.
        return FormatRange(meters) + " · Δt " + FormatLightTime(meters);
    }
}
