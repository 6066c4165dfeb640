/// <summary>
/// Side of a targetable. Enemy is the default (0): a target counts as hostile unless its name marks
/// it Ally/Friend or Neutral.
/// </summary>
public enum SparkTargetFaction
{
    Enemy,
    Ally,
    Neutral
}
