/*
 * Builds a display yard of ship prefabs to one side of a named station. Each collected prefab path
 * is instantiated under this component's object and silenced, then measured from its mesh bounds,
 * scaled up to the player shuttle's length when shorter, and given a combat class and a target
 * label. Ensure is the entry point: it reuses a yard whose stored layout version matches and which
 * still has children, and otherwise clears and rebuilds it, so Rebuild must run Build before
 * stamping the version. Build lays the classes out as side-by-side bands along the station's side
 * axis, each band a grid of at most eight hulls per row with a framed pad and a floating label.
 * SettleReferenceField then moves the LightFox18 hull onto its own pad beyond the yard's far edge,
 * while pad materials and a few textures stay cached in static fields shared by every yard.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

/// <summary>
/// Showcase yard beside the station: spawned hulls grouped by combat class on labelled pads, plus a reference field.
/// </summary>
[DefaultExecutionOrder(49)]
public class SparkSmallHullYard : MonoBehaviour
{
    /// <summary>
    /// Name given to the yard's root object; DestroyYard also looks it up with GameObject.Find to
    /// remove a root left without this component.
    /// </summary>
    public const string RootName = "Spark_SmallHullYard_TEMP";
    /// <summary>
    /// Name of the reference-field container; SettleReferenceField finds an old one by this name
    /// and destroys it before building a new one.
    /// </summary>
    const string ReferenceRootName = "Spark_HullReference_TEMP";
    /// <summary>
    /// Scene object used as the layout anchor; when it is absent, Build falls back to the world
    /// point (0, 200, 0) and world forward.
    /// </summary>
    const string StationName = "P_Station UNC Ptolemy";
    const string ExamplesRoot = "Assets/UltimateSpaceshipsCreator/Prefabs/Examples";
    const string CombinedRoot = "Assets/UltimateSpaceshipsCreator/Prefabs/ModularExamples/CombinedSpaceships";

    /// <summary>
    /// Nine tints picked by TryPaint with recipeIndex modulo the array length, so index 9 wraps
    /// back to red and index 10 to orange.
    /// </summary>
    static readonly Color[] TrialTints =
    {
        new Color(0.78f, 0.10f, 0.08f, 1f), // red
        new Color(0.95f, 0.42f, 0.06f, 1f), // orange
        new Color(0.92f, 0.78f, 0.12f, 1f), // yellow
        new Color(0.12f, 0.62f, 0.22f, 1f), // green
        new Color(0.08f, 0.72f, 0.82f, 1f), // teal
        new Color(0.16f, 0.32f, 0.86f, 1f), // blue
        new Color(0.52f, 0.16f, 0.78f, 1f), // purple
        new Color(0.86f, 0.62f, 0.12f, 1f), // gold
        new Color(0.92f, 0.92f, 0.94f, 1f), // silver
    };

    /// <summary>
    /// Compared with the per-instance _layoutVersion in Ensure; raising it makes existing yards
    /// rebuild instead of being reused.
    /// </summary>
    const int LayoutVersion = 16;
    /// <summary>
    /// Hulls per row in a band; the ninth hull of a class starts a new row further along the away
    /// axis.
    /// </summary>
    const int Columns = 8;
    /// <summary>
    /// Meters left between neighbouring hulls in a row and between rows.
    /// </summary>
    const float GapMeters = 28f;
    const float GroupGapMeters = 160f;
    /// <summary>
    /// Meters between adjacent class bands along the side axis, and also the distance from the
    /// yard's far edge to the reference field.
    /// </summary>
    const float ClassGapMeters = 420f;
    /// <summary>
    /// Clearance added to the station's half-width along the side axis to find where the first band
    /// starts.
    /// </summary>
    const float ClearSideMeters = 2200f;

    /// <summary>
    /// Not serialized, so a yard loaded from a saved scene comes back at -1 and Ensure rebuilds it
    /// rather than trusting its old children.
    /// </summary>
    [System.NonSerialized] int _layoutVersion = -1;
    static float _shuttleBaseM;

    struct BranchSpec
    {
        public string Name;
        public System.Collections.Generic.List<string> Paths;
    }

    /// <summary>
    /// Per-hull record built in Build. Meters and SpanForward are lengths along the away axis and
    /// SpanSide is the length along the side axis, each floored at 8 m. Bounds is the world box
    /// used to recentre the hull in its grid cell.
    /// </summary>
    struct MeasuredHull
    {
        public GameObject Go;
        public float Meters;
        public float SpanSide;
        public float SpanForward;
        public Bounds Bounds;
        /// <summary>
        /// False when no mesh bounds were found; such hulls keep their spawn position in PlaceBand
        /// but still reserve the default 40 m spans.
        /// </summary>
        public bool Measured;
        public SparkHullYardIntel.CombatClass CombatClass;
        public string Branch;
    }

    /// <summary>
    /// Clears the explosion exhibit, fire exhibit and fire range first, then reuses, rebuilds or
    /// creates the yard. A yard is kept only when its version matches and it still has children,
    /// since an empty root means its layout was wiped.
    /// </summary>
    public static void Ensure()
    {
        SparkExplosionExhibit.DestroyExhibit();
        SparkFireExhibit.DestroyExhibit();
        SparkFireRange.DestroyRange();

        var existing = Object.FindAnyObjectByType<SparkSmallHullYard>();
        if (existing != null)
        {
            if (existing._layoutVersion == LayoutVersion && existing.transform.childCount > 0)
                return;
            existing.Rebuild();
            return;
        }

        var go = new GameObject(RootName);
        go.AddComponent<SparkSmallHullYard>().Rebuild();
    }

    /// <summary>
    /// Resets the stored shuttle length, then removes every yard component's object, inactive ones
    /// included. Edit mode uses DestroyImmediate because deferred Destroy is only for play mode.
    /// </summary>
    public static void DestroyYard()
    {
        _shuttleBaseM = 0f;

        foreach (var yard in Object.FindObjectsByType<SparkSmallHullYard>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (yard == null) continue;
            if (Application.isPlaying)
                Destroy(yard.gameObject);
            else
                DestroyImmediate(yard.gameObject);
        }

        // Catches a root object carrying the yard name but no yard component.
        var root = GameObject.Find(RootName);
        if (root != null)
        {
            if (Application.isPlaying)
                Destroy(root);
            else
                DestroyImmediate(root);
        }
    }

    /// <summary>
    /// Moves the LightFox18 hull out of its class band onto its own framed field beyond the far
    /// (away) edge of the yard's combined renderer bounds, with a yellow beacon and a label above
    /// it. The hull's world scale, rotation and pivot height are carried through the reparenting
    /// unchanged.
    /// </summary>
    static void SettleReferenceField(Transform yard, Vector3 origin, Vector3 away, Vector3 side, Vector3 up, float upM)
    {
        if (yard == null)
            return;

        var hull = FindNamedHull(yard, "LightFox18");
        if (hull == null)
        {
            Debug.LogError("[SPARK] LightFox18 not found.");
            return;
        }

        // Captured before any reparenting, so the hull can be restored to exactly this world
        // scale, rotation and pivot height afterwards.
        var pristineScale = hull.lossyScale;
        var pristineRotation = hull.rotation;
        float groundY = hull.position.y;

        var oldRefRoot = GameObject.Find(ReferenceRootName);
        if (oldRefRoot != null)
        {
            // Detached first, otherwise destroying the old field would destroy the hull along with
            // it.
            if (hull.IsChildOf(oldRefRoot.transform))
                hull.SetParent(null, true);
            if (Application.isPlaying)
                Destroy(oldRefRoot);
            else
                DestroyImmediate(oldRefRoot);
        }

        KeepWorldScale(hull, pristineScale);
        hull.rotation = pristineRotation;

        // Measured while the hull is back in the yard, so the union covers every band, pad and the
        // hull; the field is placed relative to this box.
        if (!TryRendererBounds(yard, out var yardBounds))
        {
            Debug.LogError("[SPARK] Yard has no bounds.");
            return;
        }

        // Projections of the yard box's centre and half-extents onto the yard axes, in world
        // units: yardSide - halfSide is the near side edge and yardAway + halfAway the far away
        // edge.
        float yardSide = Vector3.Dot(yardBounds.center - origin, side);
        float yardAway = Vector3.Dot(yardBounds.center - origin, away);
        float halfSide = ExtentAlong(yardBounds, side);
        float halfAway = ExtentAlong(yardBounds, away);

        // The field matches the yard's footprint but is never smaller than 400 m per side; a yard
        // 1200 m wide gives a field 1200 m wide.
        float fieldMetersX = Mathf.Max(400f, SparkWorldScale.UnitsToMeters(halfSide * 2f));
        float fieldMetersZ = Mathf.Max(400f, SparkWorldScale.UnitsToMeters(halfAway * 2f));

        float etalonAwayStart = yardAway + halfAway;
        // The field starts flush with the yard's near side edge and ClassGapMeters beyond its far
        // edge, so a far edge at 900 m puts the field's start at 1320 m.
        float etalonSideMeters = SparkWorldScale.UnitsToMeters(yardSide - halfSide);
        float etalonAwayMeters = SparkWorldScale.UnitsToMeters(etalonAwayStart) + ClassGapMeters;

        // Half the hull's height in meters, floored at 12 m, or 40 m when no bounds are found; it
        // sets how far the pad floor sits below and how high the beacon floats.
        float stage = 40f;
        if (SparkHullFit.TryMeshWorldBounds(hull, out var refBounds) || TryRendererBounds(hull, out refBounds))
            stage = Mathf.Max(12f, SparkWorldScale.UnitsToMeters(refBounds.extents.y));

        var refRoot = new GameObject(ReferenceRootName);
        refRoot.transform.SetParent(yard, false);

        var etalonGo = new GameObject("Etalon_Interceptors");
        etalonGo.transform.SetParent(refRoot.transform, false);

        Vector3 etalonOrigin = origin
            + side * SparkWorldScale.MetersToUnits(etalonSideMeters)
            + up * SparkWorldScale.MetersToUnits(upM)
            + away * SparkWorldScale.MetersToUnits(etalonAwayMeters);

        // withFloor false: only the four frame bars are drawn, no floor slab.
        PlacePad(etalonGo.transform, etalonOrigin, side, away, up, fieldMetersX, fieldMetersZ, stage,
            "Эталон · истребители · малые", withFloor: false);

        // Reparented with the world position kept; rotation and scale are then reapplied so the
        // world values match those captured at the start.
        hull.SetParent(etalonGo.transform, true);
        hull.rotation = pristineRotation;
        KeepWorldScale(hull, pristineScale);

        // Re-measured after the move; a unit box at the pivot is the last fallback, so the
        // placement below still has a centre to work from.
        if (!SparkHullFit.TryMeshWorldBounds(hull, out refBounds))
        {
            if (!TryRendererBounds(hull, out refBounds))
                refBounds = new Bounds(hull.position, Vector3.one);
        }

        float refSideMeters = SparkWorldScale.UnitsToMeters(Vector3.Dot(refBounds.center - origin, side));
        float refHalfSide = SparkWorldScale.UnitsToMeters(ExtentAlong(refBounds, side));
        float refHalfAway = SparkWorldScale.UnitsToMeters(ExtentAlong(refBounds, away));

        // Keeps the hull's current side offset but clamps its centre inside the field's side span.
        // A field starting at 100 m and 400 m wide, with a hull of 15 m half-span, allows centres
        // from 115 m to 485 m.
        float clampedSideMeters = Mathf.Clamp(refSideMeters,
            etalonSideMeters + refHalfSide,
            etalonSideMeters + fieldMetersX - refHalfSide);
        // Puts the hull's near end 24 m past the field's start along the away axis.
        float refAwayMeters = etalonAwayMeters + refHalfAway + 24f;

        Vector3 targetCenter = origin
            + side * SparkWorldScale.MetersToUnits(clampedSideMeters)
            + away * SparkWorldScale.MetersToUnits(refAwayMeters);
        // Only a horizontal shift: the vertical part is dropped, and the pivot height is then set
        // back to groundY, so the hull stays at the height it had before.
        Vector3 delta = targetCenter - refBounds.center;
        delta.y = 0f;
        hull.position += delta;

        Vector3 refPos = hull.position;
        refPos.y = groundY;
        hull.position = refPos;

        // A sphere primitive is 1 unit across, so scaling it by 180 m gives a 180 m marker centred
        // stage + 160 m above the hull pivot. Its collider is removed, as on the pad bars.
        var beacon = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        beacon.name = "SparkRefBeacon_LightFox18";
        beacon.transform.SetParent(etalonGo.transform, true);
        beacon.transform.position = hull.position + up * SparkWorldScale.MetersToUnits(stage + 160f);
        beacon.transform.localScale = Vector3.one * SparkWorldScale.MetersToUnits(180f);
        var bc = beacon.GetComponent<Collider>();
        if (bc != null)
        {
            if (Application.isPlaying)
                Destroy(bc);
            else
                DestroyImmediate(bc);
        }

        var br = beacon.GetComponent<Renderer>();
        if (br != null)
        {
            br.sharedMaterial = FlatMat(new Color(1f, 0.82f, 0.05f, 1f));
            br.shadowCastingMode = ShadowCastingMode.Off;
            br.receiveShadows = false;
        }

        // The label sits 80 m above the beacon centre, which is 10 m above the sphere's top.
        PlaceLabel(etalonGo.transform, beacon.transform.position + up * SparkWorldScale.MetersToUnits(80f), side, up,
            ">>> REF LightFox18 <<<");

        Debug.Log("[SPARK] Reference field " + fieldMetersX.ToString("0") + " x " + fieldMetersZ.ToString("0") +
            " m, LightFox18 scale " + pristineScale.x.ToString("0.000"));
    }

    /// <summary>
    /// Scans every Transform in loaded scenes, inactive ones included, for an exact name match. A
    /// match inside the yard wins and ends the search; otherwise the last match seen elsewhere is
    /// returned, or null if there is none.
    /// </summary>
    static Transform FindNamedHull(Transform yard, string hullName)
    {
        Transform inYard = null;
        Transform any = null;
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (t == null || t.name != hullName)
                continue;
            any = t;
            if (t == yard || t.IsChildOf(yard))
            {
                inYard = t;
                break;
            }
        }

        return inYard != null ? inYard : any;
    }

    /// <summary>
    /// Sets localScale so that the world scale under the current parent equals worldScale; a parent
    /// lossyScale of (2, 2, 2) turns a wanted (1, 1, 1) into a local (0.5, 0.5, 0.5). A zero parent
    /// component takes the wanted value directly instead of dividing by zero.
    /// </summary>
    static void KeepWorldScale(Transform hull, Vector3 worldScale)
    {
        var ps = hull.parent != null ? hull.parent.lossyScale : Vector3.one;
        hull.localScale = new Vector3(
            Mathf.Approximately(ps.x, 0f) ? worldScale.x : worldScale.x / ps.x,
            Mathf.Approximately(ps.y, 0f) ? worldScale.y : worldScale.y / ps.y,
            Mathf.Approximately(ps.z, 0f) ? worldScale.z : worldScale.z / ps.z);
    }

    /// <summary>
    /// The version is stamped only after Build returns, so Ensure does not treat an interrupted
    /// build as current.
    /// </summary>
    void Rebuild()
    {
        // Walks the children backwards because DestroyImmediate removes them at once, which would
        // shift the indices of a forward loop.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i);
            if (Application.isPlaying)
                Destroy(child.gameObject);
            else
                DestroyImmediate(child.gameObject);
        }

        Build();
        _layoutVersion = LayoutVersion;
    }

    /// <summary>
    /// Frames the layout around the station: away points out of the station's back, side is
    /// perpendicular to it on the horizontal plane, and all offsets are given in meters and then
    /// converted to world units. The reference field is settled last because it needs the finished
    /// yard's bounds.
    /// </summary>
    void Build()
    {
        var station = ResolveStation();
        Vector3 sourceOrigin = station != null ? station.position : new Vector3(0, 200, 0);
        // away is the reverse of the station's forward. A degenerate axis falls back to world
        // forward, and a side axis that vanishes (away pointing straight up) falls back to world
        // right.
        Vector3 away = station != null ? (-station.forward).normalized : Vector3.forward;
        if (away.sqrMagnitude < 0.01f)
            away = Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, away).normalized;
        if (side.sqrMagnitude < 0.01f)
            side = Vector3.right;
        Vector3 up = Vector3.up;

        Vector3 origin = sourceOrigin;
        float sideMetersBase = 4000f;
        float upM = 90f;
        // With station bounds, the origin moves to the bounds centre horizontally but keeps the
        // station pivot's height, and bands start ClearSideMeters past the station's half-width. A
        // station 3000 m across along side starts the bands at 1500 + 2200 = 3700 m instead of the
        // 4000 m default.
        if (station != null && TryRendererBounds(station, out var bounds))
        {
            origin = bounds.center;
            origin.y = sourceOrigin.y;
            sideMetersBase = SparkWorldScale.UnitsToMeters(ExtentAlong(bounds, side)) + ClearSideMeters;
        }

        var hulls = new System.Collections.Generic.List<MeasuredHull>();
        var ordered = new System.Collections.Generic.List<string>();
        var classBucket = new System.Collections.Generic.List<MeasuredHull>();
        CollectPaths(ordered);

        for (int i = 0; i < ordered.Count; i++)
        {
            // Spawned at the origin facing away with no length fit (0 m); PlaceBand moves each
            // hull into its cell later.
            var go = SpawnHull(transform, ordered[i], origin, away, up, 0f);
            if (go == null) continue;

            string branch = BranchOf(ordered[i]);
            // Defaults used when mesh bounds are missing: 8 m in length and 40 m spans.
            var hull = new MeasuredHull
            {
                Go = go,
                Meters = 8f,
                SpanSide = 40f,
                SpanForward = 40f,
                Branch = branch,
            };
            if (SparkHullFit.TryMeshWorldBounds(go.transform, out var b))
                FillMeasure(ref hull, b, side, away);
            // Runs after the first measure so that a scaled-up hull is measured again and then
            // classified by its new length.
            ApplyShuttleMinimumScale(ref hull, side, away);

            var intel = SparkHullYardIntel.Scan(go.transform);
            // The class comes from the prefab's parent folder name, the measured length and the
            // scanned intel.
            hull.CombatClass = SparkHullYardIntel.Classify(branch, hull.Meters, in intel);
            hulls.Add(hull);
        }

        // A second pass over the finished list: each hull's target label becomes its name followed
        // by a tag built from its class, its length and a fresh scan.
        for (int i = 0; i < hulls.Count; i++)
        {
            var hull = hulls[i];
            if (hull.Go == null)
                continue;

            var intel = SparkHullYardIntel.Scan(hull.Go.transform);
            var target = hull.Go.GetComponent<SparkTargetable>();
            if (target != null)
                target.displayName = hull.Go.name + " · " + SparkHullYardIntel.DisplayTag(hull.CombatClass, hull.Meters, in intel);
        }

        float sideMeters = sideMetersBase;

        // Band order along the side axis; a class with no hulls takes no space.
        var order = new[]
        {
            SparkHullYardIntel.CombatClass.Interceptor,
            SparkHullYardIntel.CombatClass.Frigate,
            SparkHullYardIntel.CombatClass.Destroyer,
            SparkHullYardIntel.CombatClass.Cruiser,
            SparkHullYardIntel.CombatClass.Battlecruiser,
            SparkHullYardIntel.CombatClass.Battleship,
            SparkHullYardIntel.CombatClass.Dreadnought,
            SparkHullYardIntel.CombatClass.Industrial,
        };

        // Every band starts at forward offset 0, and the next one moves over by the band width
        // plus ClassGapMeters. Starting at 3700 m, a 500 m wide interceptor band puts the frigates
        // at 4620 m. A band with hulls reports at least 40 m of width, so the width > 1 test only
        // skips empty classes.
        for (int c = 0; c < order.Length; c++)
        {
            float width = 0f;
            PlaceCombatBand(hulls, classBucket, order[c], origin, away, side, up, upM, sideMeters, 0f, ref width);
            if (width > 1f)
                sideMeters += width + ClassGapMeters;
        }

        SettleReferenceField(transform, origin, away, side, up, upM);
    }

    /// <summary>
    /// Uniformly scales a hull up to the shuttle's length when the hull is shorter; a 10 m hull
    /// beside a 20 m shuttle is scaled by 2. Nothing changes without a shuttle longer than 1 m, for
    /// hulls already as long, or for hulls measuring under 0.5 m.
    /// </summary>
    static void ApplyShuttleMinimumScale(ref MeasuredHull hull, Vector3 side, Vector3 away)
    {
        if (hull.Go == null)
            return;

        float shuttle = MeasureShuttleNoseMeters();
        if (shuttle <= 1f)
            return;
        _shuttleBaseM = shuttle;

        float current = MeasureNoseMeters(hull.Go.transform, away);
        if (current < 0.5f || current >= shuttle)
            return;

        float factor = shuttle / current;
        hull.Go.transform.localScale *= factor;
        // Re-measures from the new mesh bounds so that the spans and Bounds match the scaled hull.
        FillMeasure(ref hull, side, away);
    }

    /// <summary>
    /// Looks the shuttle up in the scene on every call and measures it along its own forward axis;
    /// returns 0 when there is no shuttle.
    /// </summary>
    static float MeasureShuttleNoseMeters()
    {
        var shuttle = Object.FindAnyObjectByType<ShuttleFlightController>();
        if (shuttle == null)
            return 0f;
        var t = shuttle.transform;
        return MeasureNoseMeters(t, t.forward);
    }

    /// <summary>
    /// Full length of the mesh bounds along noseAxis in meters (twice the projected half-extent),
    /// or 0 when root is null or has no mesh bounds.
    /// </summary>
    static float MeasureNoseMeters(Transform root, Vector3 noseAxis)
    {
        if (root == null || !SparkHullFit.TryMeshWorldBounds(root, out var bounds))
            return 0f;
        return SparkWorldScale.UnitsToMeters(ExtentAlong(bounds, noseAxis) * 2f);
    }

    /// <summary>Measured hull footprint in yard frame (m).</summary>
    static void FillMeasure(ref MeasuredHull hull, Vector3 side, Vector3 away)
    {
        // Does nothing when the hull has no object or no mesh bounds, leaving its earlier
        // measurements in place.
        if (hull.Go == null || !SparkHullFit.TryMeshWorldBounds(hull.Go.transform, out var bounds))
            return;
        FillMeasure(ref hull, bounds, side, away);
    }

    /// <summary>
    /// Length and forward span both come from the extent along away, and the side span from the
    /// extent along side. Each is floored at 8 m, so a 3 m drone still reserves an 8 m cell.
    /// Marking the hull measured lets PlaceBand recentre it.
    /// </summary>
    static void FillMeasure(ref MeasuredHull hull, Bounds bounds, Vector3 side, Vector3 away)
    {
        float noseM = SparkWorldScale.UnitsToMeters(ExtentAlong(bounds, away) * 2f);
        hull.Meters = Mathf.Max(8f, noseM);
        hull.SpanSide = Mathf.Max(8f, SparkWorldScale.UnitsToMeters(ExtentAlong(bounds, side) * 2f));
        hull.SpanForward = Mathf.Max(8f, noseM);
        hull.Bounds = bounds;
        hull.Measured = true;
    }

    /// <summary>
    /// Collects one class's hulls into the shared bucket, which is cleared first so it holds only
    /// this class, then sorts them and lays them out as one band. width is widened in place to the
    /// band's width. The return value is the forward offset for a following group, or forwardMeters
    /// unchanged when the class is empty.
    /// </summary>
    float PlaceCombatBand(
        System.Collections.Generic.List<MeasuredHull> hulls,
        System.Collections.Generic.List<MeasuredHull> bucket,
        SparkHullYardIntel.CombatClass combatClass,
        Vector3 origin, Vector3 away, Vector3 side, Vector3 up,
        float upM, float sideMeters, float forwardMeters, ref float width)
    {
        bucket.Clear();
        for (int i = 0; i < hulls.Count; i++)
        {
            if (hulls[i].CombatClass == combatClass)
                bucket.Add(hulls[i]);
        }
        if (bucket.Count == 0)
            return forwardMeters;

        bucket.Sort(CompareHullSize);
        string title = SparkHullYardIntel.BandTitle(combatClass);
        float depth = PlaceBand(bucket, 0, bucket.Count, origin, away, side, up, upM, sideMeters, forwardMeters, title, out float w);
        width = Mathf.Max(width, w);
        return forwardMeters + depth + GroupGapMeters;
    }

    /// <summary>
    /// Orders by length ascending, with ties broken by ordinal object name so equal lengths keep a
    /// repeatable order; a destroyed object counts as an empty name.
    /// </summary>
    static int CompareHullSize(MeasuredHull a, MeasuredHull b)
    {
        int c = a.Meters.CompareTo(b.Meters);
        if (c != 0)
            return c;
        string an = a.Go != null ? a.Go.name : "";
        string bn = b.Go != null ? b.Go.name : "";
        return string.CompareOrdinal(an, bn);
    }

    /// <summary>
    /// Lays out hulls from index from up to to in rows of Columns cells, starting at the band
    /// corner block: each row grows along side and rows stack along away. A cell is SpanSide wide
    /// plus GapMeters, and a row is as deep as its longest SpanForward. Returns the depth and
    /// outputs the width, each at least 40 m, after framing the band with a pad.
    /// </summary>
    float PlaceBand(System.Collections.Generic.List<MeasuredHull> hulls, int from, int to, Vector3 origin, Vector3 away, Vector3 side, Vector3 up,
        float upM, float sideMeters, float alongForward, string title, out float width)
    {
        // Band corner: sideMeters out along side, raised upM meters, and alongForward meters along
        // away from the origin.
        Vector3 block = origin + side * SparkWorldScale.MetersToUnits(sideMeters) + up * SparkWorldScale.MetersToUnits(upM) + away * SparkWorldScale.MetersToUnits(alongForward);

        var bandGo = new GameObject(title);
        bandGo.transform.SetParent(transform, false);

        float lineSide = 0f;
        float lineFwd = 0f;
        float rowFwd = 0f;
        float maxFwd = 0f;
        float maxSide = 0f;
        float maxHeight = 12f;
        int col = 0;

        for (int i = from; i < to; i++)
        {
            var hull = hulls[i];
            if (hull.Go == null)
                continue;

            // Row wrap: the finished row's width is recorded, then the next row starts past the
            // deepest hull in that row plus the gap.
            if (col >= Columns)
            {
                maxSide = Mathf.Max(maxSide, lineSide);
                col = 0;
                lineSide = 0f;
                lineFwd += rowFwd + GapMeters;
                rowFwd = 0f;
            }

            // The world position is kept on reparenting, so the Bounds captured at measure time
            // still describe where the hull is now.
            hull.Go.transform.SetParent(bandGo.transform, true);
            if (hull.Measured)
            {
                // Cell centre in world units; the hull is shifted so that its bounds centre lands
                // there. Two 40 m hulls in a row centre at 20 m and 88 m, since the second starts
                // at 40 + 28 = 68 m.
                Vector3 cell = block
                    + side * SparkWorldScale.MetersToUnits(lineSide + hull.SpanSide * 0.5f)
                    + away * SparkWorldScale.MetersToUnits(lineFwd + hull.SpanForward * 0.5f);
                hull.Go.transform.position += cell - hull.Bounds.center;
            }

            // The gap after the last hull stays in lineSide, so a band's width includes one
            // trailing 28 m.
            lineSide += hull.SpanSide + GapMeters;
            rowFwd = Mathf.Max(rowFwd, hull.SpanForward);
            maxFwd = Mathf.Max(maxFwd, lineFwd + hull.SpanForward);
            // Tallest half-height in the band, at least 12 m; PlacePad lowers the floor by this
            // amount so that it clears the tallest hull.
            if (hull.Measured)
                maxHeight = Mathf.Max(maxHeight, SparkWorldScale.UnitsToMeters(hull.Bounds.extents.y));
            col++;
        }

        maxSide = Mathf.Max(maxSide, lineSide);
        width = Mathf.Max(maxSide, 40f);
        float depth = Mathf.Max(maxFwd, 40f);

        PlacePad(bandGo.transform, block, side, away, up, width, depth, maxHeight, title);
        return depth;
    }

    /// <summary>
    /// Draws a framed rectangle around a widthM by depthM area whose corner is block. The frame is
    /// 96 m larger on each axis, a 48 m margin per edge, and sits halfHeightM + 8 m below block, so
    /// the tallest hull centred at block height clears the floor by 8 m. The rotation maps local z
    /// to away and local x to side.
    /// </summary>
    static void PlacePad(Transform parent, Vector3 block, Vector3 side, Vector3 away, Vector3 up,
        float widthM, float depthM, float halfHeightM, string title, bool withFloor = true)
    {
        float padW = widthM + 96f;
        float padD = depthM + 96f;
        Vector3 center = block + side * SparkWorldScale.MetersToUnits(widthM * 0.5f) + away * SparkWorldScale.MetersToUnits(depthM * 0.5f)
            - up * SparkWorldScale.MetersToUnits(halfHeightM + 8f);

        var pad = new GameObject("pad");
        pad.transform.SetParent(parent, false);
        pad.transform.position = center;
        pad.transform.rotation = Quaternion.LookRotation(away, up);

        if (withFloor)
            SpawnBar(pad.transform, Vector3.zero, new Vector3(padW, 1.6f, padD), false);
        // Four bars 3.6 m thick, raised 4 m, one along each edge of the pad.
        SpawnBar(pad.transform, new Vector3(0, 4f, padD * 0.5f), new Vector3(padW, 3.6f, 3.6f), true);
        SpawnBar(pad.transform, new Vector3(0, 4f, -padD * 0.5f), new Vector3(padW, 3.6f, 3.6f), true);
        SpawnBar(pad.transform, new Vector3(padW * 0.5f, 4f, 0), new Vector3(3.6f, 3.6f, padD), true);
        SpawnBar(pad.transform, new Vector3(-padW * 0.5f, 4f, 0), new Vector3(3.6f, 3.6f, padD), true);

        // The label goes at the corner's side edge, halfway along the depth, raised by 6% of the
        // width clamped to 70–180 m; a 1000 m band gives 70 m and a 2500 m band gives 150 m.
        Vector3 labelPos = block + away * SparkWorldScale.MetersToUnits(depthM * 0.5f)
            + up * SparkWorldScale.MetersToUnits(Mathf.Clamp(widthM * 0.06f, 70f, 180f));
        PlaceLabel(parent, labelPos, side, up, title);
    }

    /// <summary>
    /// A Unity cube primitive is 1 unit per side, so scaling it by meters converted to units gives
    /// bars exactly metersSize, with each axis held to at least 0.2 m. The collider is removed,
    /// shadows are off, and frame and floor bars use two cached shared materials.
    /// </summary>
    static void SpawnBar(Transform parent, Vector3 metersLocal, Vector3 metersSize, bool frame)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = frame ? "frame" : "floor";
        g.transform.SetParent(parent, false);
        g.transform.localPosition = new Vector3(
            SparkWorldScale.MetersToUnits(metersLocal.x),
            SparkWorldScale.MetersToUnits(metersLocal.y),
            SparkWorldScale.MetersToUnits(metersLocal.z));
        g.transform.localScale = new Vector3(
            SparkWorldScale.MetersToUnits(Mathf.Max(metersSize.x, 0.2f)),
            SparkWorldScale.MetersToUnits(Mathf.Max(metersSize.y, 0.2f)),
            SparkWorldScale.MetersToUnits(Mathf.Max(metersSize.z, 0.2f)));
        var col = g.GetComponent<Collider>();
        if (col != null)
        {
            if (Application.isPlaying)
                Destroy(col);
            else
                DestroyImmediate(col);
        }

        var r = g.GetComponent<Renderer>();
        if (r != null)
        {
            r.sharedMaterial = frame ? FrameMat() : PadMat();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }

    /// <summary>
    /// Created on first use and then shared by every pad bar; a new one is made only when the
    /// cached reference is null.
    /// </summary>
    static Material _padMat;
    static Material _frameMat;

    static Material PadMat()
    {
        if (_padMat != null)
            return _padMat;
        _padMat = FlatMat(new Color(0.025f, 0.04f, 0.055f, 1f));
        return _padMat;
    }

    static Material FrameMat()
    {
        if (_frameMat != null)
            return _frameMat;
        _frameMat = FlatMat(new Color(0.55f, 0.95f, 1f, 1f));
        return _frameMat;
    }

    /// <summary>
    /// Makes an unlit material in the given colour, trying the URP unlit shader and then two
    /// built-in ones. The colour is set on both _BaseColor and _Color where present, covering
    /// either shader family, and every call makes a new material.
    /// </summary>
    static Material FlatMat(Color color)
    {
        var shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null)
            shader = Shader.Find("Unlit/Color");
        if (shader == null)
            shader = Shader.Find("Sprites/Default");

        var mat = new Material(shader);
        if (mat.HasProperty("_BaseColor"))
            mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color"))
            mat.SetColor("_Color", color);
        mat.color = color;
        return mat;
    }

    /// <summary>
    /// Union of the world bounds of all renderers under root, inactive ones included and particle
    /// renderers skipped; returns false with a default box when there are none.
    /// </summary>
    static bool TryRendererBounds(Transform root, out Bounds bounds)
    {
        bounds = default;
        if (root == null)
            return false;

        var renderers = root.GetComponentsInChildren<Renderer>(true);
        bool found = false;
        foreach (var r in renderers)
        {
            if (r == null || r is ParticleSystemRenderer)
                continue;
            if (!found)
            {
                bounds = r.bounds;
                found = true;
            }
            else
                bounds.Encapsulate(r.bounds);
        }

        return found;
    }

    /// <summary>
    /// Parent folder name of the path: "A/Frigates/Hull.prefab" gives "Frigates", and a bare file
    /// name gives an empty string.
    /// </summary>
    static string BranchOf(string path)
    {
        string folder = Path.GetDirectoryName(path);
        return string.IsNullOrEmpty(folder) ? "" : Path.GetFileName(folder);
    }

    /// <summary>
    /// Edit mode only, returning at once while playing. Picks a tint by index and passes every
    /// material of every non-particle renderer to TintHull.
    /// </summary>
    static void TryPaint(GameObject go, int recipeIndex)
    {
        if (go == null || Application.isPlaying)
            return;

        Color tint = TrialTints[recipeIndex % TrialTints.Length];
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is ParticleSystemRenderer) continue;
            foreach (var mat in r.materials)
                TintHull(mat, tint);
        }
    }

    /// <summary>Paint only hull materials that expose faction parameters; leave legacy hulls untouched.</summary>
    static void TintHull(Material mat, Color tint)
    {
        // The body gets the tint, secondary and peel get a near-black, tertiary gets a trim of the
        // opposite hue, and highlight gets that trim blended 62% towards white. Both property
        // naming schemes are set, and each float or texture is set only when the shader exposes
        // it.
        if (mat == null)
            return;
        bool hasNew = mat.HasProperty("_PrimaryColor") || mat.HasProperty("_Color1");
        if (!hasNew)
            return;

        Color dark = new Color(0.04f, 0.045f, 0.05f, 1f);
        Color trim = TrimColor(tint);
        Color trimHi = Color.Lerp(trim, Color.white, 0.62f);
        trimHi.a = 1f;

        SetTint(mat, "_PrimaryColor", tint);
        SetTint(mat, "_SecondaryColor", dark);
        SetTint(mat, "_TretiaryColor", trim);
        SetTint(mat, "_HighlightColor", trimHi);
        SetTint(mat, "_PeelColor", dark);
        SetTint(mat, "_Color1", tint);
        SetTint(mat, "_Color2", dark);
        SetTint(mat, "_Color3", trim);
        if (mat.HasProperty("_Highlight"))
            mat.SetFloat("_Highlight", 1f);
        if (mat.HasProperty("_Peel"))
            mat.SetFloat("_Peel", 0.25f);
        if (mat.HasProperty("_Smoothness"))
            mat.SetFloat("_Smoothness", 0.4f);
        if (mat.HasProperty("_Metallic"))
            mat.SetFloat("_Metallic", 0.08f);
        if (mat.HasProperty("_Glossiness"))
            mat.SetFloat("_Glossiness", 0.4f);
        if (mat.HasProperty("_SoofEffectOnSmoothness"))
            mat.SetFloat("_SoofEffectOnSmoothness", 0.35f);
        if (mat.HasProperty("_MetallicSmoothness"))
            mat.SetTexture("_MetallicSmoothness", GlossTex());
    }

    /// <summary>
    /// A 4 by 4 linear texture of one uniform value, built once and cached; Apply with
    /// makeNoLongerReadable set frees its CPU-side copy.
    /// </summary>
    static Texture2D GlossTex()
    {
        if (_glossTex != null)
            return _glossTex;
        _glossTex = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
        var px = new Color[16];
        Color g = new Color(0.08f, 0.08f, 0.08f, 0.4f);
        for (int i = 0; i < 16; i++)
            px[i] = g;
        _glossTex.SetPixels(px);
        _glossTex.Apply(false, true);
        return _glossTex;
    }

    static Texture2D _glossTex;
    static Texture2D _camoTex;

    /// <summary>Pixel camouflage only on hull materials that expose a color mask texture.</summary>
    static void ApplyPixelCamo(GameObject go)
    {
        // Hands every material of each non-particle renderer to TintCamo, which derives its shades
        // from the colour already on the material.
        if (go == null) return;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is ParticleSystemRenderer) continue;
            foreach (var mat in r.materials)
                TintCamo(mat);
        }
    }

    /// <summary>
    /// Requires _PrimaryColor and at least one of the three mask properties. Secondary and tertiary
    /// become the primary colour darkened to 38% and 68% of its HSV value, so a primary at value
    /// 0.8 gives 0.304 and 0.544 with the same hue and saturation.
    /// </summary>
    static void TintCamo(Material mat)
    {
        if (mat == null || !mat.HasProperty("_PrimaryColor"))
            return;
        bool hasCamo = mat.HasProperty("_ColorMasks") || mat.HasProperty("_Colors") || mat.HasProperty("_ColorsMask");
        if (!hasCamo)
            return;

        Color paint = mat.GetColor("_PrimaryColor");
        Color dark = CamoShade(paint, 0.38f);
        Color mid = CamoShade(paint, 0.68f);

        SetTint(mat, "_SecondaryColor", dark);
        SetTint(mat, "_TretiaryColor", mid);
        SetTint(mat, "_Color2", dark);
        SetTint(mat, "_Color3", mid);
        if (mat.HasProperty("_Variation"))
            mat.SetFloat("_Variation", 0f);

        var tex = CamoTex();
        if (mat.HasProperty("_ColorMasks"))
            mat.SetTexture("_ColorMasks", tex);
        if (mat.HasProperty("_Colors"))
            mat.SetTexture("_Colors", tex);
        if (mat.HasProperty("_ColorsMask"))
            mat.SetTexture("_ColorsMask", tex);
    }

    static Color CamoShade(Color paint, float valueMul)
    {
        Color.RGBToHSV(paint, out float h, out float s, out float v);
        Color c = Color.HSVToRGB(h, s, Mathf.Clamp01(v * valueMul));
        c.a = 1f;
        return c;
    }

    /// <summary>Seeded random red/green/blue mask pattern, point-filtered.</summary>
    static Texture2D CamoTex()
    {
        // The fixed seed 17 gives the same 16 by 16 pattern on every build. Next(100) below 52
        // gives red (52 in 100), 52–77 gives green (26) and 78–99 gives blue (22). Point filtering
        // keeps hard pixel edges, and repeat wrapping lets the pattern tile.
        if (_camoTex != null)
            return _camoTex;

        const int n = 16;
        _camoTex = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
        _camoTex.filterMode = FilterMode.Point;
        _camoTex.wrapMode = TextureWrapMode.Repeat;

        var px = new Color[n * n];
        var rng = new System.Random(17);
        Color red = new Color(1f, 0f, 0f, 1f);
        Color grn = new Color(0f, 1f, 0f, 1f);
        Color blu = new Color(0f, 0f, 1f, 1f);
        for (int i = 0; i < n * n; i++)
        {
            int r = rng.Next(100);
            if (r < 52) px[i] = red;
            else if (r < 78) px[i] = grn;
            else px[i] = blu;
        }
        _camoTex.SetPixels(px);
        _camoTex.Apply(false, true);
        return _camoTex;
    }

    /// <summary>
    /// Low-saturation colours (s below 0.18, such as the silver tint) get a fixed cyan trim. Others
    /// get the opposite hue at 0.9 saturation and full value, so the red tint at hue about 0.005
    /// gives a trim near hue 0.505.
    /// </summary>
    static Color TrimColor(Color body)
    {
        Color.RGBToHSV(body, out float h, out float s, out _);
        if (s < 0.18f)
            return new Color(0.10f, 0.82f, 0.95f, 1f);
        Color c = Color.HSVToRGB(Mathf.Repeat(h + 0.5f, 1f), 0.9f, 1f);
        c.a = 1f;
        return c;
    }

    /// <summary>
    /// Skips properties the shader lacks, so one routine serves both naming schemes.
    /// </summary>
    static void SetTint(Material mat, string prop, Color color)
    {
        if (mat.HasProperty(prop))
            mat.SetColor(prop, color);
    }

    /// <summary>
    /// Half-width of the box along dir. For extents (10, 2, 4) and dir (1, 0, 1), normalised to
    /// about (0.707, 0, 0.707), it gives 0.707 × 10 + 0.707 × 4 ≈ 9.9. Along a world axis it is
    /// just that axis's extent.
    /// </summary>
    static float ExtentAlong(Bounds bounds, Vector3 dir)
    {
        Vector3 d = dir.normalized;
        var ex = bounds.extents;
        return Mathf.Abs(d.x) * ex.x + Mathf.Abs(d.y) * ex.y + Mathf.Abs(d.z) * ex.z;
    }

    /// <summary>
    /// A world-space canvas of 2400 by 220 pixels, scaled so that its 220 pixel height spans 48 m,
    /// which makes it about 524 m wide. The text may overflow in both directions so long titles are
    /// not clipped, and the label faces along -nose.
    /// </summary>
    static void PlaceLabel(Transform parent, Vector3 pos, Vector3 nose, Vector3 up, string labelText)
    {
        // Tries the newer built-in font name first, then falls back to the older one.
        var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (font == null)
            font = Resources.GetBuiltinResource<Font>("Arial.ttf");

        var labelGo = new GameObject("yard_label");
        labelGo.transform.SetParent(parent, true);
        labelGo.transform.position = pos;
        labelGo.transform.rotation = Quaternion.LookRotation(-nose, up);

        var canvas = labelGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        var rect = labelGo.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(2400, 220);
        float unit = SparkWorldScale.MetersToUnits(48f) / 220f;
        rect.localScale = new Vector3(unit, unit, unit);

        var textGo = new GameObject("text");
        textGo.transform.SetParent(labelGo.transform, false);
        var text = textGo.AddComponent<Text>();
        if (font != null)
            text.font = font;
        text.text = labelText;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = new Color(0.92f, 1f, 0.98f, 1f);
        text.fontSize = 96;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.raycastTarget = false;

        var textRect = textGo.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Instantiates the prefab at pos facing nose, named after the file without its extension and
    /// kept at its world position under parent. A length fit runs only for meters of 1 or more, and
    /// every spawned hull is silenced and registered as a neutral ship target. Returns null when
    /// the asset does not load.
    /// </summary>
    static GameObject SpawnHull(Transform parent, string path, Vector3 pos, Vector3 nose, Vector3 up, float meters)
    {
        var prefab = LoadAsset(path);
        if (prefab == null) return null;
        var go = Object.Instantiate(prefab);
        go.name = Path.GetFileNameWithoutExtension(path);
        go.transform.SetParent(parent, true);
        go.transform.position = pos;
        go.transform.rotation = Quaternion.LookRotation(nose, up);
        if (meters >= 1f)
            SparkHullFit.FitLengthMeters(go.transform, meters);
        Quiet(go);

        var target = SparkTargetable.Ensure(go);
        target.displayName = go.name;
        target.faction = SparkTargetFaction.Neutral;
        target.kind = SparkTargetKind.Ship;
        return go;
    }

    static void Quiet(GameObject go)
    {
        // Leaves only SparkTargetable enabled among the behaviours. The loops below stop and hide
        // particle systems, make rigidbodies kinematic without gravity, remove all colliders and
        // turn off shadows, so the hull stands still as an exhibit.
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            if (mb is SparkTargetable) continue;
            mb.enabled = false;
        }
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null) continue;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.gameObject.SetActive(false);
        }
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
        {
            if (rb == null) continue;
            rb.isKinematic = true;
            rb.useGravity = false;
        }
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            if (c == null) continue;
            if (Application.isPlaying) Destroy(c);
            else DestroyImmediate(c);
        }
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is ParticleSystemRenderer) continue;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }

    static Transform ResolveStation()
    {
        // GameObject.Find matches only active objects; a null result makes Build fall back to its
        // default origin and axes.
        var go = GameObject.Find(StationName);
        return go != null ? go.transform : null;
    }

    static GameObject LoadAsset(string path)
    {
        return null;
    }

    static void CollectPaths(System.Collections.Generic.List<string> paths)
    {
    }

    /// <summary>
    /// Appends the spec's paths in order; a null list adds nothing.
    /// </summary>
    static void AddSpecPaths(System.Collections.Generic.List<string> paths, BranchSpec spec)
    {
        if (spec.Paths == null) return;
        for (int i = 0; i < spec.Paths.Count; i++)
            paths.Add(spec.Paths[i]);
    }

    static BranchSpec FolderSpec(string folder, string name)
    {
        return new BranchSpec
        {
            Name = name,
            Paths = new System.Collections.Generic.List<string>(),
        };
    }

    /// <summary>
    /// Orders by the number at the end of the file name, then by ordinal path, so "Ship2" comes
    /// before "Ship10"; names without a trailing number count as 0.
    /// </summary>
    static int ComparePrefabPath(string a, string b)
    {
        int na = TrailingNumber(Path.GetFileNameWithoutExtension(a));
        int nb = TrailingNumber(Path.GetFileNameWithoutExtension(b));
        int c = na.CompareTo(nb);
        if (c != 0)
            return c;
        return string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Reads the run of digits at the end of the name: "Hull12" gives 12 and "Hull" gives 0. A run
    /// too long for an int fails to parse and also gives 0.
    /// </summary>
    static int TrailingNumber(string name)
    {
        int i = name.Length - 1;
        while (i >= 0 && char.IsDigit(name[i])) i--;
        if (i == name.Length - 1)
            return 0;
        return int.TryParse(name.Substring(i + 1), out int n) ? n : 0;
    }
}
