using UnityEngine;

/// <summary>
/// Exhibition combat balance tables per ship class.
/// </summary>
public static class SparkCombatCanon
{
    /// <summary>Six exhibition hull classes.</summary>
    public const int ClassCount = 6;

    public const float PlayerMaxHp = 300f;
    public const float PlayerGunDamage = 2.2f;
    public const float PlayerRocketDamage = 14f;

    /// <summary>0-based class index from which a class counts as large.</summary>
    public const int LargeClassFromIndex = 3;

    // Campaign canon hull depth by class index (0–5).
    public static readonly float[] HullHp = { 480f, 690f, 960f, 1290f, 1680f, 2160f };

    /// <summary>
    /// Hull Hp for a class index, clamped to the known classes.
    /// </summary>
    public static float HullHpForClass(int classIndex)
    {
        // Any index outside 0 to 5 maps to the nearest end, so -1 yields 480 and 9 yields 2160.
        int i = Mathf.Clamp(classIndex, 0, 5);
        return HullHp[i];
    }

    /// <summary>
    /// True for the large classes.
    /// </summary>
    public static bool IsExhibitionLargeClass(int classIndex) { return classIndex >= LargeClassFromIndex; }

    /// <summary>Campaign canon length by class (metres).</summary>
    public static readonly float[] LengthMeters = { 55f, 80f, 110f, 150f, 210f, 280f };

    /// <summary>
    /// Every array below has one entry per class, indexed 0 to 5, and must keep ClassCount entries.
    /// </summary>
    public static readonly float[] MobGunDamage = { 0.95f, 1.10f, 1.25f, 1.45f, 1.70f, 2.00f };
    public static readonly float[] MobGunInterval = { 0.30f, 0.32f, 0.36f, 0.40f, 0.46f, 0.54f };
    public static readonly float[] MobRocketDamage = { 0f, 0f, 9f, 12f, 16f, 22f };
    /// <summary>
    /// Classes 0 and 1 fire no rockets: their damage and salvo are 0, and the interval is 99
    /// seconds.
    /// </summary>
    public static readonly float[] MobRocketInterval = { 99f, 99f, 8.5f, 6.5f, 4.5f, 3.6f };
    public static readonly int[] MobRocketSalvo = { 0, 0, 1, 1, 2, 3 };
    public static readonly float[] MobRocketScale = { 1.0f, 1.0f, 1.6f, 2.0f, 2.8f, 3.4f };

    /// <summary>
    /// PreferMinM and PreferMaxM give the preferred engagement distance band in metres, with the
    /// minimum always below the maximum for the same class.
    /// </summary>
    public static readonly float[] PreferMinM = { 180f, 220f, 380f, 480f, 520f, 560f };
    public static readonly float[] PreferMaxM = { 520f, 600f, 850f, 1000f, 1100f, 1200f };
    public static readonly float[] VisionRangeM = { 1600f, 1750f, 1900f, 2100f, 2300f, 2500f };
}
