using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the fire sites of one hull. It sits on the hull root, is added at the first ignition and
/// is the only place that lights SparkHullFireSites: a hit near a burning site feeds that site
/// instead of lighting another, and the host decides how many of its sites may burn at medium.
/// Missing fire prefabs are passed on as they are; the site copes with them.
/// </summary>
public class SparkHullFireHost : MonoBehaviour
{
    /// <summary>A hit closer to a site than this fraction of the hull size grows that site.</summary>
    const float MergeHullFrac = 0.12f;
    /// <summary>
    /// New sites are this fraction of the hull size in world units, clamped to 1–6. Example: a
    /// 120-unit hull gives 2.4.
    /// </summary>
    const float SiteHullFrac = 0.02f;
    const float SiteMinUnits = 1f;
    const float SiteMaxUnits = 6f;
    /// <summary>Once this many sites burn, further hits grow the nearest one.</summary>
    const int MaxSites = 6;
    /// <summary>Sites allowed at stage 2 or above at the same time.</summary>
    const int MaxMediumSites = 2;
    /// <summary>
    /// Extinguish amount for repairing the whole hull, enough to put out even an escalated site
    /// (intensity 2.8, soot 3.6 taken 1.15 times faster).
    /// </summary>
    const float ExtinguishPerFullRepair = 3.2f;

    readonly List<SparkHullFireSite> _sites = new List<SparkHullFireSite>(MaxSites);
    float _hullSize;

    void Awake()
    {
        // Measured once, before any fire adds particle renderers to the bounds.
        _hullSize = SparkCombatFx.EstimateHullSize(transform);
    }

    /// <summary>
    /// Lights a site at the hit point, or grows the site already burning near it. The caller has
    /// already decided the flame and grow permissions from its damage thresholds.
    /// </summary>
    public static void TryIgnite(Transform root, Vector3 pos, Vector3 normal, float hp, float maxHp,
        GameObject smokePrefab, GameObject small, GameObject med, GameObject grow,
        bool smokeFirst, bool fromRocket, bool allowFlame, bool allowGrow)
    {
        if (root == null)
        {
            return;
        }
        var host = GetOrAdd(root);
        float frac = DamageFrac(hp, maxHp);
        float dist;
        var near = host.Nearest(pos, out dist);
        if (near != null && (dist <= host.MergeRadius() || host._sites.Count >= MaxSites))
        {
            near.Grow(frac, allowFlame, allowGrow);
            return;
        }
        host.Light(pos, normal, frac, smokePrefab, small, med, grow, smokeFirst, fromRocket, allowFlame, allowGrow);
    }

    /// <summary>
    /// Always lights a new site, with flame allowed and growth allowed from the grow threshold
    /// (SparkCombatFx.GrowFireHullFrac) up.
    /// </summary>
    public static void ForceIgnite(Transform root, Vector3 pos, Vector3 normal, float hp, float maxHp,
        bool fromRocket, GameObject smokePrefab, GameObject small, GameObject med, GameObject grow)
    {
        if (root == null)
        {
            return;
        }
        float frac = DamageFrac(hp, maxHp);
        GetOrAdd(root).Light(pos, normal, frac, smokePrefab, small, med, grow, false, fromRocket,
            true, frac >= SparkCombatFx.GrowFireHullFrac);
    }

    public static void EscalateAll(Transform root)
    {
        var host = Find(root);
        if (host == null)
        {
            return;
        }
        host.Prune();
        for (int i = 0; i < host._sites.Count; i++)
        {
            host._sites[i].Escalate();
        }
    }

    public static void ClearAll(Transform root)
    {
        var host = Find(root);
        if (host == null)
        {
            return;
        }
        host.Prune();
        for (int i = 0; i < host._sites.Count; i++)
        {
            Destroy(host._sites[i].gameObject);
        }
        host._sites.Clear();
    }

    /// <summary>
    /// Damps every site by the repaired share of the hull: repairing all of maxHp puts out any
    /// fire, a tenth of it takes 0.32 off each site's intensity.
    /// </summary>
    public static void OnRepaired(Transform root, float healed, float maxHp)
    {
        var host = Find(root);
        if (host == null || healed <= 0f || maxHp <= 0.01f)
        {
            return;
        }
        float amount = Mathf.Clamp01(healed / maxHp) * ExtinguishPerFullRepair;
        host.Prune();
        for (int i = 0; i < host._sites.Count; i++)
        {
            host._sites[i].Extinguish(amount);
        }
    }

    /// <summary>Size multiplier of fire stages 1 (small), 2 (medium) and 3 (big).</summary>
    public static float ResolveStageScaleMul(int stage)
    {
        if (stage >= 3)
        {
            return 2.2f;
        }
        if (stage == 2)
        {
            return 1.5f;
        }
        return 1f;
    }

    /// <summary>
    /// A site already at medium or above keeps its stage; another may join only while fewer than
    /// MaxMediumSites of this hull's sites burn that big.
    /// </summary>
    public bool CanPromoteToMedium(SparkHullFireSite site)
    {
        if (site == null)
        {
            return false;
        }
        if (site.Stage >= 2)
        {
            return true;
        }
        int atMedium = 0;
        for (int i = 0; i < _sites.Count; i++)
        {
            var s = _sites[i];
            if (s != null && s != site && s.Stage >= 2)
            {
                atMedium++;
            }
        }
        return atMedium < MaxMediumSites;
    }

    void Light(Vector3 pos, Vector3 normal, float damageFrac, GameObject smokePrefab, GameObject small,
        GameObject med, GameObject grow, bool smokeFirst, bool fromRocket, bool allowFlame, bool allowGrow)
    {
        Prune();
        // The name keeps the site out of SparkTargetable's lock bounds.
        var go = new GameObject("Spark_HullFire");
        go.transform.SetParent(transform, false);
        go.transform.position = pos;
        // Init takes the local scale as the site's base size. Dividing by the hull's scale gives
        // the same world size on any hull scale; a near-zero scale counts as 1.
        float parentScale = Mathf.Abs(transform.lossyScale.x);
        if (parentScale < 0.001f)
        {
            parentScale = 1f;
        }
        float units = Mathf.Clamp(_hullSize * SiteHullFrac, SiteMinUnits, SiteMaxUnits);
        go.transform.localScale = Vector3.one * (units / parentScale);

        var site = go.AddComponent<SparkHullFireSite>();
        _sites.Add(site);
        site.Init(smokePrefab, small, med, grow, normal, damageFrac, smokeFirst, fromRocket, allowFlame, allowGrow);
    }

    SparkHullFireSite Nearest(Vector3 pos, out float dist)
    {
        Prune();
        SparkHullFireSite best = null;
        dist = float.PositiveInfinity;
        for (int i = 0; i < _sites.Count; i++)
        {
            float d = Vector3.Distance(_sites[i].transform.position, pos);
            if (d < dist)
            {
                dist = d;
                best = _sites[i];
            }
        }
        return best;
    }

    float MergeRadius()
    {
        return Mathf.Max(SiteMinUnits, _hullSize * MergeHullFrac);
    }

    /// <summary>Sites destroy themselves when they burn out; their entries are dropped here.</summary>
    void Prune()
    {
        for (int i = _sites.Count - 1; i >= 0; i--)
        {
            if (_sites[i] == null)
            {
                _sites.RemoveAt(i);
            }
        }
    }

    /// <summary>Same fraction as SparkCombatFx.TryIgniteHullFire: 0 at full hp, 1 at none.</summary>
    static float DamageFrac(float hp, float maxHp)
    {
        return maxHp > 0.01f ? 1f - Mathf.Clamp01(hp / maxHp) : 0f;
    }

    static SparkHullFireHost Find(Transform root)
    {
        return root != null ? root.GetComponent<SparkHullFireHost>() : null;
    }

    static SparkHullFireHost GetOrAdd(Transform root)
    {
        var host = root.GetComponent<SparkHullFireHost>();
        if (host == null)
        {
            host = root.gameObject.AddComponent<SparkHullFireHost>();
        }
        return host;
    }
}
