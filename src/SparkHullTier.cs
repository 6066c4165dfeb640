/// <summary>
/// Damage tiers a strike leaves on the player hull, mildest first; the order matters because
/// SparkShipHull.SetTierAtLeast only ever moves to a later value.
/// </summary>
public enum SparkHullTier
{
    Light,
    Medium,
    Heavy,
    /// <summary>Kills the hull outright.</summary>
    Dead
}
