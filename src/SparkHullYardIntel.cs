/*
 * Classifies a ship hull from keyword matches in its transform names plus its nose length, and
 * builds Russian-language display labels. Scan counts names in five keyword groups, and one
 * transform can count in several groups. LoadoutScore sums the three weapon counts, Classify tests
 * the industrial rules first and otherwise picks a length band, and the title methods format the
 * results.
 */
using UnityEngine;

public static class SparkHullYardIntel
{
    public enum CombatClass
    {
        Interceptor,
        Frigate,
        Destroyer,
        Cruiser,
        Battlecruiser,
        Battleship,
        Dreadnought,
        Industrial
    }

    public struct Signals
    {
        public int Turrets;
        public int Guns;
        public int Rockets;
        public int Containers;
        public int Thrusters;
    }

    public static Signals Scan(Transform root)
    {
        Signals s = default;
        if (root == null)
            return s;

        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == null)
                continue;
            string n = t.name;
            if (n.IndexOf("Turret", System.StringComparison.OrdinalIgnoreCase) >= 0)
                s.Turrets++;
            // A name adds at most one gun: Gatling always counts, and "Gun" counts only without
            // Gatling.
            if (n.IndexOf("Gatling", System.StringComparison.OrdinalIgnoreCase) >= 0
                || (n.IndexOf("Gun", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && n.IndexOf("Gatling", System.StringComparison.OrdinalIgnoreCase) < 0))
                s.Guns++;
            if (n.IndexOf("Rocket", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Missile", System.StringComparison.OrdinalIgnoreCase) >= 0)
                s.Rockets++;
            // "Deck" must match the whole name, while the other keywords match as substrings.
            if (n.IndexOf("Container", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Cargo", System.StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(n, "Deck", System.StringComparison.OrdinalIgnoreCase))
                s.Containers++;
            if (n.IndexOf("Engine", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Thruster", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Nozzle", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Jet", System.StringComparison.OrdinalIgnoreCase) >= 0)
                s.Thrusters++;
        }

        return s;
    }

    /// <summary>
    /// Containers and thrusters are excluded from the score.
    /// </summary>
    public static int LoadoutScore(in Signals sig)
    {
        return sig.Turrets + sig.Guns + sig.Rockets;
    }

    /// <summary>
    /// The industrial test overrides any length band.
    /// </summary>
    public static CombatClass Classify(string branch, float noseLengthMeters, in Signals sig)
    {
        if (IsIndustrial(branch, noseLengthMeters, sig))
            return CombatClass.Industrial;

        return ClassFromLength(noseLengthMeters);
    }

    public static string ClassTitleRu(CombatClass c)
    {
        switch (c)
        {
            case CombatClass.Interceptor:
                return "перехватчики и корветы";
            case CombatClass.Frigate:
                return "фрегаты";
            case CombatClass.Destroyer:
                return "эсминцы";
            case CombatClass.Cruiser:
                return "крейсеры";
            case CombatClass.Battlecruiser:
                return "линейные крейсера";
            case CombatClass.Battleship:
                return "линкоры";
            case CombatClass.Dreadnought:
                return "дредноуты и носители";
            case CombatClass.Industrial:
                return "промышленные и грузовые";
            default:
                return "корпуса";
        }
    }

    /// <summary>
    /// Score bands: 0 to 1, 2 to 4, and 5 or more.
    /// </summary>
    public static string LoadoutTitleRu(in Signals sig)
    {
        int score = LoadoutScore(sig);
        if (score <= 1)
            return "обвес минимальный";
        if (score <= 4)
            return "обвес средний";
        return "обвес полный";
    }

    public static string BandTitle(CombatClass combatClass)
    {
        return ClassTitleRu(combatClass);
    }

    public static string DisplayTag(CombatClass combatClass, float lengthMeters, in Signals sig)
    {
        // The length is rounded to whole meters, so 72.5 becomes 72 under Unity's
        // round-half-to-even.
        string len = Mathf.RoundToInt(lengthMeters).ToString();
        return ClassTitleRu(combatClass) + " · " + len + " м · " + LoadoutTitleRu(sig);
    }

    private static bool IsIndustrial(string branch, float noseLengthMeters, in Signals sig)
    {
        // Any container with a score of 4 or less makes the hull industrial, whatever its branch.
        if (sig.Containers > 0 && LoadoutScore(sig) <= 4)
            return true;

        // The length rules apply only to these two branches, and a score of 5 or more rules them
        // out.
        bool logisticsHull = branch == "GalacticLeopard" || branch == "VoidWhale";
        if (!logisticsHull)
            return false;

        int score = LoadoutScore(sig);
        if (score >= 5)
            return false;

        // Example: 120 m with score 2 is industrial; 160 m with score 3 passes the second test;
        // 100 m with score 3 needs at most one turret and one gun.
        if (noseLengthMeters >= 110f && score <= 2)
            return true;
        if (noseLengthMeters >= 150f && score <= 3)
            return true;
        return sig.Turrets <= 1 && sig.Guns <= 1 && noseLengthMeters >= 95f;
    }

    /// <summary>
    /// Bands are half-open, so exactly 95 m is a Cruiser and 72.5 m a Destroyer.
    /// </summary>
    private static CombatClass ClassFromLength(float m)
    {
        if (m < 48f)
            return CombatClass.Interceptor;
        if (m < 72.5f)
            return CombatClass.Frigate;
        if (m < 95f)
            return CombatClass.Destroyer;
        if (m < 130f)
            return CombatClass.Cruiser;
        if (m < 180f)
            return CombatClass.Battlecruiser;
        if (m < 245f)
            return CombatClass.Battleship;
        return CombatClass.Dreadnought;
    }
}
