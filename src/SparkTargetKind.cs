/// <summary>
/// What a targetable is. Unknown is the default (0) and tells SparkTargetable to infer the kind
/// from the object name.
/// </summary>
public enum SparkTargetKind
{
    Unknown,
    Ship,
    Station,
    Asteroid,
    Loot
}
