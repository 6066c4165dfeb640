using UnityEngine;

/// <summary>
/// Player ship hull points. Mob shots take Hp away, atom counter-strikes leave a damage tier that
/// caps Hp (Light, Medium, Heavy) or kills the hull (Dead), and the repair swarm heals back up to
/// the cap. Tiers only ever rise and repair does not clear them; a dead hull stays dead.
/// </summary>
public class SparkShipHull : MonoBehaviour
{
    /// <summary>Hp ceilings left by each tier, as fractions of the maximum.</summary>
    const float LightCapFrac = 0.75f;
    const float MediumCapFrac = 0.5f;
    const float HeavyCapFrac = 0.25f;

    bool _hasTier;
    SparkHullTier _tier;

    public float Hp { get; private set; } = SparkCombatCanon.PlayerMaxHp;
    public bool IsDead { get; private set; }

    /// <summary>Gets the hull on that very transform, adding it when missing; null for no ship.</summary>
    public static SparkShipHull Ensure(Transform ship)
    {
        if (ship == null)
        {
            return null;
        }
        var hull = ship.GetComponent<SparkShipHull>();
        if (hull == null)
        {
            hull = ship.gameObject.AddComponent<SparkShipHull>();
        }
        return hull;
    }

    /// <summary>
    /// True while repair could still add Hp: alive and below its tier's ceiling. A ship without a
    /// hull yet has taken no damage.
    /// </summary>
    public static bool ShipNeedsRepair(Transform ship)
    {
        if (ship == null)
        {
            return false;
        }
        var hull = ship.GetComponent<SparkShipHull>();
        return hull != null && !hull.IsDead && hull.Hp < hull.Ceiling();
    }

    public void ApplyDamageAmount(float amount)
    {
        if (IsDead || amount <= 0f)
        {
            return;
        }
        Hp = Mathf.Max(0f, Hp - amount);
        if (Hp <= 0f)
        {
            Die();
        }
    }

    /// <returns>True when some Hp was restored.</returns>
    public bool TryRepairStep(float amount)
    {
        if (IsDead || amount <= 0f)
        {
            return false;
        }
        float ceiling = Ceiling();
        if (Hp >= ceiling)
        {
            return false;
        }
        Hp = Mathf.Min(ceiling, Hp + amount);
        return true;
    }

    /// <summary>
    /// Raises the tier to at least the given one (a lower or equal one changes nothing) and drops
    /// Hp to the new ceiling; Dead kills the hull.
    /// </summary>
    public void SetTierAtLeast(SparkHullTier tier)
    {
        if (IsDead || (_hasTier && tier <= _tier))
        {
            return;
        }
        _hasTier = true;
        _tier = tier;
        if (tier == SparkHullTier.Dead)
        {
            Hp = 0f;
            Die();
            return;
        }
        Hp = Mathf.Min(Hp, Ceiling());
    }

    float Ceiling()
    {
        float max = SparkCombatCanon.PlayerMaxHp;
        if (!_hasTier)
        {
            return max;
        }
        if (_tier == SparkHullTier.Light)
        {
            return max * LightCapFrac;
        }
        if (_tier == SparkHullTier.Medium)
        {
            return max * MediumCapFrac;
        }
        if (_tier == SparkHullTier.Heavy)
        {
            return max * HeavyCapFrac;
        }
        return 0f;
    }

    void Die()
    {
        IsDead = true;
        Debug.Log("[SparkShipHull] Hull destroyed.");
    }
}
