/// <summary>
/// Which gun bank fires toward the aim point. Both is the default (0), so a sight that has not
/// resolved a bank yet leaves both banks active.
/// </summary>
public enum SparkFireBank
{
    Both,
    Left,
    Right
}
