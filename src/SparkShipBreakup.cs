/*
 * Breaks a ship up for its end of life. It first spawns a drifting field of scrap copies made from
 * the ship's meshes, and from module prefabs when the cache holds any. It then groups the mesh
 * renderers into fore and aft halves by which side of the ship's forward plane their bounds centre
 * lies on, detaches the halves and pushes each away with an impulse; if one side is empty it spins
 * the whole ship instead. ClearWreckLeaveLoot later destroys the ship and halves and leaves a ring
 * of large burning hull-part copies. Each scrap copy goes through the same steps: instantiate,
 * scale, strip scripts, repaint with hull materials, disable physics and add spin.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// End-of-life breakup: debris mix + loot field + visual split / wreck roll.
/// Design: blast half-hulls, stream module + skin scraps, then leave hull parts at the break.
/// </summary>
public static class SparkShipBreakup
{
    /// <summary>
    /// Seconds until the SpawnDebrisMix field is destroyed, which takes every scrap parented to it.
    /// </summary>
    const float FieldLife = 120f;
    /// <summary>
    /// Upper bound only: null prefabs are skipped without a retry, so fewer module scraps can
    /// appear.
    /// </summary>
    const int ModuleScrapCount = 6;
    /// <summary>
    /// Capped again by the number of visual parts in SpawnHullScraps.
    /// </summary>
    const int HullScrapCount = 5;
    /// <summary>
    /// Random scale range; the upper end is lowered further by a hull-size cap in SpawnScrap and
    /// SpawnHullScraps.
    /// </summary>
    const float ScrapScaleMin = 0.18f;
    const float ScrapScaleMax = 0.65f;

    /// <summary>
    /// Lifetime in seconds of the loot field created by ClearWreckLeaveLoot.
    /// </summary>
    const float DebrisFieldLife = 20f;
    /// <summary>
    /// Random.Range on ints excludes the maximum, so the caller adds one and gets 2 or 3 parts.
    /// </summary>
    const int LootPartCountMin = 2;
    const int LootPartCountMax = 3;
    /// <summary>
    /// Factor applied to the source part's lossy scale; it is lowered if the part's largest axis
    /// would exceed 12% of hull size.
    /// </summary>
    const float LootPartScaleMin = 0.18f;
    const float LootPartScaleMax = 0.38f;
    /// <summary>
    /// Ring radius is hullSize*0.38 clamped to [14, 55], so hull 100 gives 38.
    /// </summary>
    const float LootFieldSpreadHullFrac = 0.38f;
    /// <summary>
    /// Largest accepted part extent is max(4, hullSize*0.26), so hull 100 gives 26.
    /// </summary>
    const float LootPartMaxHullFrac = 0.26f;
    /// <summary>
    /// Burn duration passed to SparkCombatFx.AttachDebrisBurn for each loot part.
    /// </summary>
    const float DebrisBurnSec = 7f;

    /// <summary>
    /// Spawns the drifting debris mix, then splits the hull (or rolls it whole).
    /// </summary>
    public static void BreakApart(Transform ship)
    {
        if (ship == null) return;
        // Debris is spawned before the split, so scrap copies are made from the intact hierarchy.
        SpawnDebrisMix(ship);
        // Both out halves are discarded here.
        SplitAndRoll(ship, out var _, out var _);
    }

    /// <summary>Spawns a drifting field of module and hull scraps around the ship.</summary>
    public static void SpawnDebrisMix(Transform ship)
    {
        if (ship == null) return;

        Vector3 center = ship.position;
        Quaternion rot = ship.rotation;
        // World-unit hull size; it drives spread, scale caps and drift jitter.
        float hullSize = SparkCombatFx.EstimateHullSize(ship);
        Vector3 drift = Vector3.zero;
        var body = ship.GetComponentInChildren<Rigidbody>();
        // The field inherits 35% of the ship's velocity, so (0,0,20) gives drift (0,0,7).
        // GetComponentInChildren also checks the ship itself.
        if (body != null) drift = body.linearVelocity * 0.35f;

        // Collected once, so every scrap is repainted with the ship's own materials.
        Material[] hullMats = CollectHullMaterials(ship);

        // Not parented to the ship, so the field outlives the ship and moves on its own through
        // SparkWreckField.
        var field = new GameObject("Spark_WreckField");
        field.transform.SetPositionAndRotation(center, rot);
        field.AddComponent<SparkWreckField>().Begin(hullSize, drift);

        // hullSize*0.12 clamped to [6, 28]: hull 100 gives 12, and hull 30 gives 3.6, raised to 6.
        float spread = Mathf.Clamp(hullSize * 0.12f, 6f, 28f);

        EnsureModuleCache();
        // The cache count is part of the condition, so an empty cache skips module scraps
        // entirely.
        for (int i = 0; i < ModuleScrapCount && ModulePrefabCache.Count > 0; i++)
        {
            var prefab = ModulePrefabCache[Random.Range(0, ModulePrefabCache.Count)];
            if (prefab == null) continue;
            Vector3 lp = Random.insideUnitSphere * spread;
            // Flattens the sphere to 55% height along the field's local up, which matches the
            // ship's up.
            lp.y *= 0.55f;
            SpawnScrap(prefab, field.transform, lp, hullSize, hullMats, stripRb: true);
        }

        SpawnHullScraps(ship, field.transform, hullSize, hullMats, spread);

        // Destroying the field removes all module and hull scraps beneath it.
        Object.Destroy(field, FieldLife);
    }

    public static void SpawnWreckField(Transform ship) => SpawnDebrisMix(ship);

    /// <summary>
    /// Splits the ship's mesh into two halves along its forward axis and kicks them apart.
    /// </summary>
    public static bool SplitAndRoll(Transform ship, out GameObject foreHalf, out GameObject aftHalf)
    {
        // C# requires the out values to be set before any return; they stay null on failure and in
        // the whole-roll fallback.
        foreHalf = null;
        aftHalf = null;
        // Returns false only for a null ship or when no visual parts are found.
        if (ship == null) return false;

        var parts = CollectVisualParts(ship);
        if (parts.Count == 0) return false;

        Vector3 center = ship.position;
        // Falls back to world forward if the ship's forward is degenerate.
        Vector3 axis = ship.forward.sqrMagnitude > 0.01f ? ship.forward.normalized : Vector3.forward;
        float hullSize = SparkCombatFx.EstimateHullSize(ship);

        // Both containers sit exactly on the ship's pose, so parts reparented with world positions
        // kept do not jump and the halves start where the ship is.
        var forePart = new GameObject("HullHalf_Fore");
        forePart.transform.SetParent(ship, false);
        forePart.transform.localPosition = Vector3.zero;
        forePart.transform.localRotation = Quaternion.identity;
        forePart.transform.localScale = Vector3.one;

        var aftPart = new GameObject("HullHalf_Aft");
        aftPart.transform.SetParent(ship, false);
        aftPart.transform.localPosition = Vector3.zero;
        aftPart.transform.localRotation = Quaternion.identity;
        aftPart.transform.localScale = Vector3.one;

        int nFore = 0, nAft = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (part == null) continue;
            var mr = part.GetComponent<Renderer>();
            if (mr == null) continue;

            var b = mr.bounds;
            Vector3 delta = b.center - center;
            // Sign of the offset along the axis: with axis (0,0,1) and offset (0,1,-3) the dot is
            // -3, so the part goes aft. A dot of exactly zero counts as fore.
            float side = Vector3.Dot(delta, axis);

            if (side >= 0f)
            {
                part.SetParent(forePart.transform, true);
                nFore++;
            }
            else
            {
                part.SetParent(aftPart.transform, true);
                nAft++;
            }
        }

        // Degenerate split — discard and use whole-roll fallback.
        if (nFore == 0 || nAft == 0)
        {
            // Children go back to the ship before the containers are destroyed, because destroying
            // a GameObject also destroys its children.
            while (forePart.transform.childCount > 0)
                forePart.transform.GetChild(0).SetParent(ship, true);
            while (aftPart.transform.childCount > 0)
                aftPart.transform.GetChild(0).SetParent(ship, true);
            Object.Destroy(forePart);
            Object.Destroy(aftPart);
            RollWhole(ship, hullSize);
            // Still reports success; the null halves are what tells a split apart from a roll.
            return true;
        }

        // Fire sites are moved before the kick, because KickHalf detaches the halves from the ship
        // and sites left on the ship would not follow them.
        ReparentFires(ship, forePart.transform, aftPart.transform, center, axis);

        KickHalf(forePart, axis, hullSize, fore: true);
        KickHalf(aftPart, axis, hullSize, fore: false);

        foreHalf = forePart;
        aftHalf = aftPart;
        return true;
    }

    /// <summary>
    /// Removes the wreck and its halves, leaving a few burning hull parts that despawn after a while.
    /// </summary>
    public static void ClearWreckLeaveLoot(Transform ship, GameObject foreHalf, GameObject aftHalf, Vector3 lootPos, float hullSize)
    {
        // Order is fore, aft, ship; the material lookup takes the first source that has any, so
        // half materials win.
        var sources = new List<Transform>(3);
        if (foreHalf != null) sources.Add(foreHalf.transform);
        if (aftHalf != null) sources.Add(aftHalf.transform);
        if (ship != null) sources.Add(ship);

        // A live ship overrides the passed position, and hull size takes the larger value.
        // Otherwise a surviving half's position is used; with neither, the arguments stand.
        if (ship != null)
        {
            lootPos = ship.position;
            hullSize = Mathf.Max(hullSize, SparkCombatFx.EstimateHullSize(ship));
        }
        else if (foreHalf != null) lootPos = foreHalf.transform.position;
        else if (aftHalf != null) lootPos = aftHalf.transform.position;

        Material[] mats = CollectHullMaterialsFromSources(sources);

        // Yields 2 or 3.
        int partCount = Random.Range(LootPartCountMin, LootPartCountMax + 1);
        // Parts are picked and copied before any source is destroyed below.
        var parts = PickLootParts(sources, partCount, hullSize);

        // The object initializer sets the new field's world position.
        var field = new GameObject("Spark_DebrisField") { transform = { position = lootPos } };
        SpawnLootHullParts(field.transform, lootPos, hullSize, parts, mats);

        if (ship != null)
        {
            // Hull fires are cleared through their host before the ship object is destroyed.
            SparkHullFireHost.ClearAll(ship);
            Object.Destroy(ship.gameObject);
        }
        if (foreHalf != null) Object.Destroy(foreHalf);
        if (aftHalf != null) Object.Destroy(aftHalf);

        Object.Destroy(field, DebrisFieldLife);
    }

    public static void LeaveLootAt(Transform ship, Vector3 lootPos)
    {
        if (ship == null) return;

        // Spread is 46% of the hull length, converted from metres to world units.
        float hullM = SparkCombatFx.ResolveHullLengthMeters(ship);
        float spread = SparkWorldScale.MetersToUnits(hullM) * 0.46f;

        Vector3 axis = ship.forward.sqrMagnitude > 0.01f ? ship.forward.normalized : Vector3.forward;
        // Builds a right/up basis from the forward axis; a nearly vertical forward makes the cross
        // product tiny, so world right is used instead.
        Vector3 right = Vector3.Cross(axis, Vector3.up);
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        right.Normalize();
        Vector3 up = Vector3.Cross(right, axis);
        if (up.sqrMagnitude < 0.01f) up = Vector3.up;
        up.Normalize();

        EnsureModuleCache();
        // Returns before the field is created when there are no module prefabs.
        if (ModulePrefabCache.Count == 0) return;

        float hullSize = SparkCombatFx.EstimateHullSize(ship);
        Material[] mats = CollectHullMaterials(ship);

        var field = new GameObject("Spark_DebrisField");
        field.transform.position = lootPos;
        // The field has identity rotation; the ship's orientation comes only from the basis used
        // for offsets.
        field.transform.rotation = Quaternion.identity;

        // Integer range with an exclusive max gives 5 to 7 pieces.
        int nearCount = Random.Range(5, 8);
        int bigLeft = hullM > 150f ? Random.Range(1, 3) : 0; // 1-2 big pieces for large wrecks

        for (int i = 0; i < nearCount; i++)
        {
            var prefab = ModulePrefabCache[Random.Range(0, ModulePrefabCache.Count)];
            if (prefab == null) continue;

            Vector3 pos = Random.insideUnitSphere;
            // Ellipsoid offsets: 72% of spread along the hull, 55% across and 34% vertically.
            // Spread 50 gives half-lengths 36, 27.5 and 17.
            Vector3 lp = axis * (pos.x * spread * 0.72f) + right * (pos.y * spread * 0.55f) + up * (pos.z * spread * 0.34f);
            var go = SpawnScrap(prefab, field.transform, lp, hullSize, mats, stripRb: true);

            // The first one or two pieces of a large wreck get 10–18 m. The rest are small (1.5–3
            // m) 55% of the time and medium (4–8 m) otherwise.
            float targetM;
            if (bigLeft > 0)
            {
                bigLeft--;
                targetM = Random.Range(10f, 18f);
            }
            else
            {
                targetM = Random.value < 0.55f ? Random.Range(1.5f, 3f) : Random.Range(4f, 8f);
            }

            // Overrides the scale SpawnScrap set, fitting the piece to the target length in
            // metres.
            FitLootPiece(go, targetM);

            var spin = go.GetComponent<SparkWreckScrapSpin>();
            // Replaces the spin rate SpawnScrap assigned with 8–16.
            if (spin != null) spin.Angular = Random.insideUnitSphere * Random.Range(8f, 16f);
        }
    }

    static void FitLootPiece(GameObject go, float targetMeters)
    {
        if (go == null) return;
        // Includes inactive children; particle renderers are ignored so effects do not inflate the
        // size.
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        Renderer first = null;
        // The first valid renderer seeds the bounds; default Bounds would wrongly include the
        // world origin.
        for (int k = 0; k < renderers.Length; k++)
        {
            if (renderers[k] == null || renderers[k] is ParticleSystemRenderer) continue;
            first = renderers[k];
            break;
        }
        if (first == null) return;

        var b = first.bounds;
        for (int k = 0; k < renderers.Length; k++)
        {
            if (renderers[k] == null || renderers[k] is ParticleSystemRenderer) continue;
            b.Encapsulate(renderers[k].bounds);
        }

        // Longest world-space axis of the combined bounds.
        float longest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        // Avoids dividing by a near-zero size.
        if (longest < 0.01f) return;

        float desiredU = SparkWorldScale.MetersToUnits(Mathf.Max(1.5f, targetMeters));
        // Scales relative to the current scale: a longest side of 4 units with a target of 8 units
        // doubles it.
        go.transform.localScale *= desiredU / longest;
    }

    // ───────────────────────── helpers ─────────────────────────

    static void RollWhole(Transform ship, float hullSize)
    {
        // Uses a Rigidbody on the ship root itself and adds one if it is missing.
        var body = ship.GetComponent<Rigidbody>();
        if (body == null) body = ship.gameObject.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.isKinematic = false;
        body.linearDamping = 0.35f;
        body.angularDamping = 0.55f;
        // hullSize*0.08 clamped to [8, 40]; hull 200 gives 16.
        float torque = Mathf.Clamp(hullSize * 0.08f, 8f, 40f);
        // Rolls the ship about its forward axis and pushes it down and slightly right, both as
        // instant impulses.
        body.AddTorque(ship.forward * torque * 1.4f, ForceMode.Impulse);
        body.AddForce((-ship.up + ship.right * 0.25f) * torque * 0.35f, ForceMode.Impulse);
    }

    static void KickHalf(GameObject half, Vector3 axis, float hullSize, bool fore)
    {
        if (half == null) return;
        // Detaching from the ship lets each half move on its own and survive the ship's
        // destruction.
        half.transform.SetParent(null, worldPositionStays: true);
        var body = half.GetComponent<Rigidbody>();
        if (body == null) body = half.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.isKinematic = false;
        body.linearDamping = 0.28f;
        body.angularDamping = 0.5f;

        // Hull 200 gives a forward kick of 22 and a spin of 18; the clamps bound tiny and huge
        // hulls.
        float forwardKick = Mathf.Clamp(hullSize * 0.11f, 10f, 55f);
        float sideSpin = Mathf.Clamp(hullSize * 0.09f, 8f, 48f);
        Vector3 along = fore ? axis : -axis;
        // The fore half is pushed along the axis and the aft half against it, each with a 12%
        // world-up component.
        body.AddForce(along * forwardKick + Vector3.up * (forwardKick * 0.12f), ForceMode.Impulse);
        // The halves roll in opposite directions about the axis, the aft half at 85% strength,
        // plus a tumble about the half's right axis.
        body.AddTorque(axis * (fore ? sideSpin : -sideSpin * 0.85f) + half.transform.right * (sideSpin * 0.35f), ForceMode.Impulse);
    }

    static void ReparentFires(Transform ship, Transform fore, Transform aft, Vector3 center, Vector3 axis)
    {
        // Includes inactive sites.
        var sites = ship.GetComponentsInChildren<SparkHullFireSite>(true);
        for (int i = 0; i < sites.Length; i++)
        {
            var site = sites[i];
            if (site == null) continue;
            // Uses the same dot test as the mesh split, so each fire follows its hull side.
            float side = Vector3.Dot(site.transform.position - center, axis);
            var parent = side >= 0f ? fore : aft;
            if (parent == null) parent = ship;
            site.transform.SetParent(parent, true);
        }
    }

    static void SpawnHullScraps(Transform ship, Transform field, float hullSize, Material[] hullMats, float spread)
    {
        var parts = CollectVisualParts(ship);
        if (parts.Count == 0) return;

        // At most five copies. Picks are random with repetition, so one part can be copied twice.
        int n = Mathf.Min(HullScrapCount, parts.Count);
        for (int i = 0; i < n; i++)
        {
            var src = parts[Random.Range(0, parts.Count)];
            if (src == null) continue;

            var go = Object.Instantiate(src.gameObject, field);
            go.name = "Spark_HullScrap_" + src.name;
            // Jitter radius is 8% of spread, so a spread of 12 gives about 0.96 units.
            go.transform.position = src.position + Random.insideUnitSphere * (spread * 0.08f);
            go.transform.rotation = Random.rotationUniform;

            // The cap min(0.65, hullSize*0.007+0.45) reaches 0.65 at hull size of about 28.6; hull
            // 10 caps at 0.52.
            float scale = Mathf.Clamp(Random.Range(ScrapScaleMin, ScrapScaleMax), ScrapScaleMin, Mathf.Min(ScrapScaleMax, hullSize * 0.007f + 0.45f));
            // Scaled relative to the source's world scale; the new field has unit scale.
            go.transform.localScale = src.lossyScale * scale;
            StripGameplay(go);
            PaintScrap(go, hullMats);
            StripPhysics(go);
            // Added after StripGameplay collected its components, so this spin script is not
            // removed.
            go.AddComponent<SparkWreckScrapSpin>().Angular = Random.insideUnitSphere * Random.Range(10f, 34f);
        }
    }

    static GameObject SpawnScrap(GameObject prefab, Transform field, Vector3 localPos, float hullSize, Material[] hullMats, bool stripRb)
    {
        var go = Object.Instantiate(prefab, field);
        go.name = "Spark_Scrap_" + prefab.name;
        go.transform.localPosition = localPos;
        go.transform.localRotation = Random.rotationUniform;
        // The cap min(0.65, hullSize*0.008+0.5) reaches 0.65 at hull size 18.75.
        float scale = Mathf.Clamp(Random.Range(ScrapScaleMin, ScrapScaleMax), ScrapScaleMin, Mathf.Min(ScrapScaleMax, hullSize * 0.008f + 0.5f));
        // Uniform absolute scale that ignores the prefab's own scale.
        go.transform.localScale = Vector3.one * scale;
        StripGameplay(go);
        PaintScrap(go, hullMats);
        if (stripRb) StripPhysics(go);
        go.AddComponent<SparkWreckScrapSpin>().Angular = Random.insideUnitSphere * Random.Range(8f, 28f);
        // Returned so callers can refit or respin the piece.
        return go;
    }

    static void StripPhysics(GameObject go)
    {
        // Only the root Rigidbody is destroyed; colliders on all descendants are disabled rather
        // than removed.
        var body = go.GetComponent<Rigidbody>();
        if (body != null) Object.Destroy(body);
        var colliders = go.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
            if (colliders[i] != null) colliders[i].enabled = false;
    }

    static List<Transform> CollectVisualParts(Transform ship)
    {
        var list = new List<Transform>(48);
        var meshes = ship.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < meshes.Length; i++)
        {
            var m = meshes[i];
            // Skips meshes under particle systems, fire sites and wreck fields, and transforms
            // named HullHalf_, so effects and spawned debris are not treated as hull.
            if (m == null || m.GetComponentInParent<ParticleSystem>() != null) continue;
            if (m.GetComponentInParent<SparkHullFireSite>() != null) continue;
            if (m.GetComponentInParent<SparkWreckField>() != null) continue;
            if (m.transform.name.StartsWith("HullHalf_", System.StringComparison.Ordinal)) continue;
            list.Add(m.transform);
        }
        return list;
    }

    /// <summary>
    /// Distinct shared materials in hierarchy order, stopping at eight.
    /// </summary>
    static Material[] CollectHullMaterials(Transform ship)
    {
        var mats = new List<Material>(12);
        var meshes = ship.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < meshes.Length; i++)
        {
            var m = meshes[i];
            if (m == null || m.GetComponentInParent<ParticleSystem>() != null) continue;
            if (m.GetComponentInParent<SparkHullFireSite>() != null) continue;
            var shared = m.sharedMaterials;
            if (shared == null) continue;
            for (int j = 0; j < shared.Length; j++)
            {
                var mat = shared[j];
                if (mat == null || mats.Contains(mat)) continue;
                mats.Add(mat);
                if (mats.Count >= 8) return mats.ToArray();
            }
        }
        return mats.ToArray();
    }

    static void PaintScrap(GameObject go, Material[] hullMats)
    {
        if (go == null || hullMats == null || hullMats.Length == 0) return;
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r == null) continue;
            var slots = r.sharedMaterials;
            // Renderer i, slot j gets material (i+j) mod count: with three materials, renderer 1's
            // two slots get materials 1 and 2. Shared materials are assigned, so no per-renderer
            // copies are made.
            if (slots == null || slots.Length == 0) { r.sharedMaterial = hullMats[i % hullMats.Length]; continue; }
            var painted = new Material[slots.Length];
            for (int j = 0; j < slots.Length; j++)
                painted[j] = hullMats[(i + j) % hullMats.Length];
            r.sharedMaterials = painted;
        }
    }

    static void StripGameplay(GameObject go)
    {
        var behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
        {
            var b = behaviours[i];
            if (b == null) continue;
            // Destroys every script whose type name starts with "Spark", in the copy and all its
            // children.
            if (b.GetType().Name.StartsWith("Spark", System.StringComparison.Ordinal))
                Object.Destroy(b);
        }
        var sources = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i] == null) continue;
            // Audio is stopped and disabled, not removed.
            sources[i].Stop();
            sources[i].enabled = false;
        }
    }

    static readonly string[] ModuleDebrisPaths = {
        "Assets/UltimateSpaceshipsCreator/Prefabs/Modules/NightAye/NightAye_Missile.prefab",
        "Assets/UltimateSpaceshipsCreator/Prefabs/Modules/SpaceExcalibur/SpaceExcalibur_Missile.prefab",
        "Assets/UltimateSpaceshipsCreator/Prefabs/Modules/SpaceExcalibur/SpaceExcalibur_Missile_Launcher.prefab",
        "Assets/UltimateSpaceshipsCreator/Prefabs/Modules/CraizanStar/CraizanStar_MissileLauncher.prefab",
        "Assets/UltimateSpaceshipsCreator/Prefabs/Modules/GalacticLeopard/GalacticLeopard_Parts_Turret_Dual.prefab",
    };

    /// <summary>
    /// Shared by all calls; every consumer checks the count and skips null entries.
    /// </summary>
    static readonly List<GameObject> ModulePrefabCache = new List<GameObject>(8);

    static void SpawnLootHullParts(
        Transform field,
        Vector3 lootPos,
        float hullSize,
        List<Transform> parts,
        Material[] hullMats)
    {
        if (field == null || parts == null || parts.Count == 0) return;

        // Hull 100 gives a ring radius of 38.
        float spread = Mathf.Clamp(hullSize * LootFieldSpreadHullFrac, 14f, 55f);
        // One random rotation per field tilts the whole ring's plane.
        var rotBase = Random.rotationUniform;
        int n = parts.Count;

        for (int i = 0; i < n; i++)
        {
            var src = parts[i];
            if (src == null) continue;

            var go = Object.Instantiate(src.gameObject, field);
            go.name = "Spark_LootPart_" + src.name;
            // Removes child meshes and effects so only the root's own mesh remains.
            StripToSingleMesh(go);

            // Evenly spaced angles with ±0.2 rad jitter; n = 3 gives about 0, 2.09 and 4.19 rad.
            float angle = (float)i / n * Mathf.PI * 2f + Random.Range(-0.2f, 0.2f);
            // The vertical component is random in [-0.35, 0.45] before normalizing, lifting or
            // lowering each part off the ring plane.
            Vector3 ring = new Vector3(Mathf.Cos(angle), Random.Range(-0.35f, 0.45f), Mathf.Sin(angle));
            // Distance is 85–125% of spread.
            Vector3 offset = rotBase * ring.normalized * (spread * Random.Range(0.85f, 1.25f));
            go.transform.position = lootPos + offset;
            go.transform.rotation = Random.rotationUniform;

            float scale = Random.Range(LootPartScaleMin, LootPartScaleMax);
            Vector3 ls = src.lossyScale;
            float extent = Mathf.Max(ls.x, Mathf.Max(ls.y, ls.z));
            // Keeps the largest scaled axis within 12% of hull size: extent 40 at scale 0.35 gives
            // 14, over hull 100's 12, so scale becomes 0.3.
            if (extent > 0.01f && extent * scale > hullSize * 0.12f)
                scale = hullSize * 0.12f / extent;

            go.transform.localScale = ls * scale;
            StripGameplay(go);
            PaintScrap(go, hullMats);
            StripPhysics(go);

            // Copies of hidden source renderers would stay invisible, so all renderers are
            // switched on.
            var rs = go.GetComponentsInChildren<Renderer>(true);
            for (int k = 0; k < rs.Length; k++)
                if (rs[k] != null) rs[k].enabled = true;

            var spin = go.AddComponent<SparkWreckScrapSpin>();
            // Much slower spin than battle scrap.
            spin.Angular = Random.insideUnitSphere * Random.Range(0.2f, 1.1f);

            SparkCombatFx.AttachDebrisBurn(go.transform, hullSize, DebrisBurnSec);
        }

    }

    static void StripToSingleMesh(GameObject go)
    {
        if (go == null) return;
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            // The root's own renderer is kept; destroying a child GameObject also removes its
            // descendants.
            if (r == null || r.gameObject == go) continue;
            Object.Destroy(r.gameObject);
        }
        var ps = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < ps.Length; i++)
        {
            if (ps[i] == null || ps[i].gameObject == go) continue;
            Object.Destroy(ps[i].gameObject);
        }
    }

    /// <summary>Pick the largest visible hull-part meshes (spread across the ship).</summary>
    static List<Transform> PickLootParts(List<Transform> sources, int count, float hullSize)
    {
        // Hull 100 accepts extents between 4 and 26.
        float maxExtent = Mathf.Max(4f, hullSize * LootPartMaxHullFrac);
        float minExtent = Mathf.Max(1.2f, hullSize * 0.04f);
        var scored = new List<(Transform t, float area)>(32);
        for (int s = 0; s < sources.Count; s++)
        {
            if (sources[s] == null) continue;
            var parts = CollectVisualParts(sources[s]);
            for (int i = 0; i < parts.Count; i++)
            {
                var t = parts[i];
                if (t == null) continue;
                var mr = t.GetComponent<Renderer>();
                if (mr == null) continue;
                var size = mr.bounds.size;
                float extent = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (extent > maxExtent || extent < minExtent) continue;
                // Sum of three face areas of the bounds box, which is half its surface area.
                float area = size.x * size.y + size.y * size.z + size.z * size.x;
                scored.Add((t, area));
            }
        }
        // Largest first.
        scored.Sort((a, b) => b.area.CompareTo(a.area));

        var picked = new List<Transform>(count);
        // Minimum spacing max(6, hullSize*0.12): hull 100 gives 12.
        float minSep = Mathf.Max(6f, hullSize * 0.12f);
        float minSepSq = minSep * minSep;

        // A greedy pass keeps the largest parts that are far enough from those already picked.
        for (int i = 0; i < scored.Count && picked.Count < count; i++)
        {
            var t = scored[i].t;
            if (t == null || picked.Contains(t)) continue;
            bool farEnough = true;
            for (int j = 0; j < picked.Count; j++)
            {
                if (picked[j] == null) continue;
                if ((picked[j].position - t.position).sqrMagnitude < minSepSq)
                {
                    farEnough = false;
                    break;
                }
            }
            if (farEnough) picked.Add(t);
        }

        // A second pass fills any shortfall by size alone, ignoring spacing; the result can still
        // hold fewer than the count.
        if (picked.Count < count)
        {
            for (int i = 0; i < scored.Count && picked.Count < count; i++)
            {
                if (scored[i].t != null && !picked.Contains(scored[i].t))
                    picked.Add(scored[i].t);
            }
        }

        return picked;
    }

    static Material[] CollectHullMaterialsFromSources(List<Transform> sources)
    {
        // Returns the first source's materials; an empty array makes PaintScrap leave the copies
        // unpainted.
        for (int i = 0; i < sources.Count; i++)
        {
            if (sources[i] == null) continue;
            var mats = CollectHullMaterials(sources[i]);
            if (mats != null && mats.Length > 0) return mats;
        }
        return System.Array.Empty<Material>();
    }

    static void EnsureModuleCache()
    {
        if (ModulePrefabCache.Count > 0) return;
        // Not loaded; keep generic hull debris only.
    }
}

/// <summary>
/// Moves its GameObject each frame with a decaying drift and a constant spin, carrying its child
/// scraps with it.
/// </summary>
public class SparkWreckField : MonoBehaviour
{
    Vector3 _drift;
    Vector3 _spin;

    public void Begin(float hullSize, Vector3 drift)
    {
        // Adds random jitter to the drift of up to hullSize*0.004, clamped to [0.15, 1.2].
        _drift = drift + Random.insideUnitSphere * Mathf.Clamp(hullSize * 0.004f, 0.15f, 1.2f);
        // Spin rate in degrees per second for each axis.
        _spin = Random.insideUnitSphere * Random.Range(1.5f, 4.5f);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        // Does nothing while time is paused.
        if (dt <= 0f) return;
        transform.position += _drift * dt;
        transform.Rotate(_spin * dt, Space.World);
        // Eases the drift toward the same direction at speed 0.2, at 8% per second: speed 7 drops
        // to about 6.46 after one second. Zero drift stays zero.
        _drift = Vector3.Lerp(_drift, _drift.normalized * 0.2f, dt * 0.08f);
    }
}
