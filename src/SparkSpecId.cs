/// <summary>
/// Spec bar abilities, in the order SparkSpecPanel.BuildHud lays the buttons out from left to
/// right.
/// </summary>
public enum SparkSpecId
{
    Aquila,
    Boost,
    Slide,
    Drone,
    Repair,
    Silo,
    Atom
}
