/// <summary>
/// Gun sight state. Idle is the default (0); SparkGunSight casts -1 to this type to mean "not
/// applied yet", so no value may use -1.
/// </summary>
public enum SparkSightMode
{
    Idle,
    Lock
}
