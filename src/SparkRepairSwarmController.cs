/*
 * Runs a timed repair show around a ship. TryLaunch removes any earlier session, makes sure the
 * hull component, VLS deck and silo hatch exist, and then spawns a host object whose Begin starts
 * one coroutine chain. After one frame that chain measures the ship into a HullMap, a
 * latitude/longitude grid of surface radii and normals. It then opens the hatch, flies two drones
 * to hover stations and drops three pods from each onto hull sectors chosen by pod kind. For
 * SessionSeconds, LateUpdate crawls the pods, draws their line effects and calls the hull's repair
 * step. Finally the pods are recalled, the drones retract, the hatch closes and the host destroys
 * itself, with OnDestroy clearing anything left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Full-ship contact inspection with 2 repair drones.</summary>
public class SparkRepairSwarmController : MonoBehaviour
{
    /// <summary>
    /// Length of the repair phase only. SessionRoutine starts this timer after DeployPodsRoutine
    /// returns, so emerge, landing, recall and retract all add time on top of it.
    /// </summary>
    public const float SessionSeconds = 15f;
    private const string PrefabPath =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Props/Update 1.06-Station Ptolemy/Spaceship/P_Oblivion_Drone_01.prefab";
    private const string SiloPrefabPath =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Props/Update 1.04-Mars Rover & DropShip/Props/P_Guided_Silo_Rocket.prefab";

    /// <summary>
    /// Ship-local bay position that ResolveBayLocal returns when the deck, or either of silos 4 and
    /// 5, cannot be found.
    /// </summary>
    private static readonly Vector3 BayLocalFallback = new Vector3(0f, 12.6f, -20f);
    /// <summary>
    /// These child names are how the bay is found again. EnsureBay and ResolveBay use them with
    /// Find, and SkipHull compares them by string, so renaming one breaks both the lookups and the
    /// hull filtering.
    /// </summary>
    private const string BayRootName = "Spark_Repair_Bay";
    private const string BaySiloName = "Spark_Repair_Hatch";
    private const string VlsDeckName = "Spark_Vls_Silos";
    private const string FxRootName = "Spark_RepairFx";
    /// <summary>
    /// Uniform local scale that PlaceHatch writes on every placement. It overwrites whatever scale
    /// the silo had before.
    /// </summary>
    private const float BayLocalScale = 1.05f;

    // ---------------------------------------------------------------- timing
    // Fixed inspection: 2 drones (top ship-level, bottom AI-level), 6 pods — each
    // drone docks 3 pods on its own hull; repairs always run together, never while retracted.
    private const float HatchOpenSeconds = 0.22f;          // slower doors, still snappy reaction
    private const float HatchCloseSeconds = 0.4f;
    private const float DroneEmergeSeconds = 1.1f;          // slower bay emerge
    private const float DroneDeploySeconds = 1.35f;         // slower drone travel to hover station
    private const float DroneReturnSeconds = 1.35f;         // slower recall; pods stow first
    private const float DroneSinkSeconds = 0.9f;            // slower descent into hatch
    /// <summary>
    /// Drone world diameter as a fraction of ship span. Begin and BeginRoutine halve it into
    /// _droneWorldR, so a 40-unit span gives a radius of 40 × 0.16 × 0.5 = 3.2.
    /// </summary>
    private const float DroneSpanFrac = 0.16f;              // bigger drone visuals
    private const float HatchScaleFrac = 0.35f;             // emerge from silo void (pre-scale)
    /// <summary>
    /// Pod world diameter as a fraction of ship span, halved into _podWorldR. A 40-unit span gives
    /// 40 × 0.07 × 0.5 = 1.4, and most pod effect sizes are multiples of that radius.
    /// </summary>
    private const float PodSpanFrac = 0.07f;                // bigger pods (~7% of ship span)
    /// <summary>
    /// DeployPodsRoutine fills _pods with nested loops over DroneCount and PodsPerDrone. PodCount
    /// must therefore equal their product, or the index either overruns the array or leaves
    /// trailing entries null.
    /// </summary>
    private const int PodsPerDrone = 3;
    private const int DroneTop = 0;
    private const int DroneBottom = 1;
    private const int DroneCount = 2;
    private const int PodCount = 6;                         // 3 per drone → full repair only with both
    private const float SecondDroneEmergeDelay = 0.45f;     // bottom drone slightly after top
    /// <summary>
    /// DeployPodsRoutine waits at most PodLandSeconds + PodLandStagger × PodCount + 1 = 0.9 + 1.08
    /// + 1 = 2.98 s. That covers the last pod, which starts at 5 × 0.18 = 0.9 s and flies for 0.9
    /// s.
    /// </summary>
    private const float PodLandSeconds = 0.9f;              // longer deposit flight per pod
    private const float PodLandStagger = 0.18f;             // more spread between pod drops
    /// <summary>
    /// RecallPodsRoutine waits at most 0.7 + 0.15 × 6 + 1 = 2.6 s. The last pod starts at 5 × 0.15
    /// = 0.75 s and needs 0.7 s more.
    /// </summary>
    private const float PodRecallSeconds = 0.7f;
    private const float PodRecallStagger = 0.15f;
    /// <summary>
    /// CrawlPod turns the pod's direction from the map centre by this many degrees per second, so a
    /// 90° move to a new target takes about 90 / 26 ≈ 3.5 s.
    /// </summary>
    private const float PodCrawlDegPerSec = 26f;            // slower surface crawl
    /// <summary>
    /// Multiplied by the frame's deltaTime and passed to the hull's TryRepairStep on every frame
    /// while pods are active.
    /// </summary>
    private const float HealPerSecond = 3f;
    /// <summary>
    /// LateUpdate raises _fxRefresh on frames where at least this much time has built up, and
    /// random jitter is rerolled only on those frames. The same value is also the minimum duration
    /// of each LerpLocal and LerpLocalPath segment.
    /// </summary>
    private const float FxRefreshSeconds = 0.05f;           // choppy-line jitter cadence
    /// <summary>
    /// Sets both the tether's positionCount and the length of Pod.Jit. UpdateTether writes exactly
    /// this many points into each.
    /// </summary>
    private const int TetherPoints = 16;
    private const int DroneSparkCount = 8;
    /// <summary>
    /// Upper bound on stored weld trail points. UpdateWeld drops the oldest point once the count
    /// goes past it.
    /// </summary>
    private const int TrailMax = 36;
    private const int RingPoints = 28;
    private const int VeinCount = 6;
    private const int BoltCount = 4;
    private const int WeldSparkCount = 5;

    // ---------------------------------------------------------- pod sectors
    // Each kind owns its own hull sector so kinds don't interleave:
    //   Weld: forward hull         Elec: flanks         Therm: rear
    private static readonly Color WeldColor = new Color(0.10f, 1.00f, 0.40f, 1f);   // ≈ #1AFF66
    private static readonly Color ElecColor = new Color(0.30f, 0.65f, 1.00f, 1f);   // ≈ #4DA6FF
    private static readonly Color ThermColor = new Color(1.00f, 0.55f, 0.10f, 1f);  // ≈ #FF8C1A
    private static readonly Color DroneSparkColor = new Color(0.70f, 1.00f, 1.00f, 1f);
    private static readonly Color DroneLightColor = new Color(0.45f, 1.00f, 0.95f, 1f);

    /// <summary>
    /// The declaration order matters. DeployPodsRoutine pairs each drone's k-th pod with the k-th
    /// kind, so every drone gets exactly one pod of each kind.
    /// </summary>
    private enum PodKind
    {
        Weld,   // anchored welding laser — one long bright beam + glowy surface sparks
        Elec,   // chain lightning — an arc darting across tile to tile
        Therm   // conduction — travelling ring waves + heat filaments
    }

    /// <summary>
    /// Per-pod state shared between the landing and recall coroutines and LateUpdate. Dir, Target,
    /// Normal, Tangent, Surface and LocalPos are all ship-local. Root is parented under the
    /// controller, which Begin places at the ship origin with identity rotation and unit scale, so
    /// Root.localPosition is also ship-local.
    /// </summary>
    private class Pod
    {
        public PodKind Kind;
        public Color Color;
        public Transform Root;
        public Material Mat;
        public Light Light;
        public LineRenderer Tether;
        public Vector3[] Jit;
        public LineRenderer[] Lines;
        /// <summary>
        /// Capacity is one over TrailMax because UpdateWeld adds a point before it removes the
        /// oldest.
        /// </summary>
        public List<Vector3> Trail = new List<Vector3>(TrailMax + 1);
        public float TrailTick;

        // crawl: ship-local normal direction this pod is streaming toward
        public Vector3 Dir = Vector3.up;
        /// <summary>
        /// A unit direction from the map centre, not a position. While the pod is not Working, Dir
        /// rotates toward it; once within 0.8°, Dir snaps to it and a work pause begins.
        /// </summary>
        public Vector3 Target = Vector3.up;
        public Vector3 Normal = Vector3.up;      // cached surface normal (ship up-ish)
        public Vector3 Tangent = Vector3.forward; // cached surface tangent
        public Vector3 Surface;                   // cached surface point (ship local)
        public Vector3 LocalPos;                  // fixed drone hover pos (ship local)
        /// <summary>
        /// Set only at the end of PodLandRoutine. LateUpdate crawls a pod and draws its kind
        /// effects only after this is true.
        /// </summary>
        public bool Landed;
        public bool Working;
        /// <summary>
        /// Seconds of the current work pause still to run. CrawlPod counts it down and picks a new
        /// Target when it reaches zero.
        /// </summary>
        public float WorkLeft;
        public float Phase;
        /// <summary>
        /// DroneForPod treats any out-of-range value as the top drone.
        /// </summary>
        public int DroneIdx;                      // owning drone: DroneTop / DroneBottom
        /// <summary>
        /// The scale MatchSpan produced for the pod. Landing grows toward it and recall shrinks
        /// from it.
        /// </summary>
        public Vector3 FullScale = Vector3.one;
    }

    // The repair team: two companion drones (ship-level top + AI-level bottom),
    // each carrying its own 3 repair pods.
    private class DroneSlot
    {
        /// <summary>
        /// Parented straight to the ship by SpawnDroneMesh, not to the controller, so localPosition
        /// is ship-local and OnDestroy has to destroy it explicitly.
        /// </summary>
        public Transform Root;
        /// <summary>
        /// Station the drone bobs around. It is set only after the deploy flight has arrived.
        /// </summary>
        public Vector3 HoverLocal;
        public Light Light;
        public LineRenderer[] Sparks; // electric arcs orbiting the drone
        /// <summary>
        /// True only from the end of EmergeDroneFromHatch until RetractRoutine starts. LateUpdate
        /// drives the drone's transform only while this is set, so the bobbing never fights
        /// coroutine motion.
        /// </summary>
        public bool Parked;
        /// <summary>
        /// A random offset in radians, so the two drones and their lights do not bob or pulse in
        /// step.
        /// </summary>
        public float Phase;
        public Vector3 FullScale = Vector3.one;
    }

    // ---------------------------------------------------------------- state

    private Transform _ship;
    /// <summary>
    /// Parent of every LineRenderer that MakeLine creates. The lines draw in world space, so this
    /// object's transform does not move them.
    /// </summary>
    private Transform _fxRoot;
    private SparkVlsSiloHatch _hatch;
    private Transform _hatchRoot;
    private Transform _muzzle;
    private SparkShipHull _hull;
    /// <summary>
    /// Null until BeginRoutine builds it one frame after Begin. HoverLocal, the waypoint helpers,
    /// SurfaceNear and CrawlPod each have a branch for null.
    /// </summary>
    private HullMap _map;
    private Material _fxMat;
    private Pod[] _pods;
    /// <summary>
    /// Gate for crawling, kind effects and healing. It turns on once landing completes or times
    /// out, and off as soon as recall starts.
    /// </summary>
    private bool _podsActive;
    private Bounds _shipBounds;
    /// <summary>
    /// Ship size in world units. It holds 40 until measured, and measurements below 1 are replaced
    /// by 40 as well.
    /// </summary>
    private float _shipSpan;
    /// <summary>
    /// One percent of the ship span in world units, used as the base unit for line widths, bobbing
    /// and small offsets.
    /// </summary>
    private float _u;
    /// <summary>
    /// World-space radii. Pass them through L before using them in ship-local positions.
    /// </summary>
    private float _podWorldR;
    private float _droneWorldR;
    /// <summary>
    /// The hatch-sized drone scale is computed once, from whichever drone emerges first, and is
    /// reused for every later emerge and retract.
    /// </summary>
    private bool _hatchScaleReady;
    private float _fxTick;
    /// <summary>
    /// True on frames where FxRefreshSeconds has built up. Random line jitter is rerolled only on
    /// those frames.
    /// </summary>
    private bool _fxRefresh;
    private readonly DroneSlot[] _drones = new DroneSlot[DroneCount];
    /// <summary>
    /// Positive infinity until the pods are deployed, so the session timer cannot expire early.
    /// </summary>
    private float _endsAt = float.PositiveInfinity;
    /// <summary>
    /// Absolute x of the ship's lossy scale. L divides world lengths by it to get ship-local
    /// lengths.
    /// </summary>
    private float _ls = 1f;
    private Vector3 _hatchScale = Vector3.one;

    /// <summary>
    /// A static cache of the resolved bay position, shared by every controller. It is reused only
    /// while the same ship transform is passed again and both reference silos are still found.
    /// </summary>
    private static Transform s_bayShip;
    private static Vector3 s_bayLocal;
    private static bool s_bayCached;

    // ---------------------------------------------------------- lifecycle

    public static bool TryLaunch(Transform ship)
    {
        if (ship == null) return false;
        try
        {
            // Hull component and VLS deck come first so EnsureBay can find the deck and place the
            // silo under it.
            SparkShipHull.Ensure(ship);
            SparkVlsSalvoController.EnsureDeck(ship);
            EnsureBay(ship);
            // Only one session exists at a time. Every controller in the scene, on any ship, is
            // destroyed before the new one is made, and their OnDestroy removes their drones.
            var all = FindObjectsByType<SparkRepairSwarmController>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null) Destroy(all[i].gameObject);

            // Remove any existing tagged copy.
            for (int i = ship.childCount - 1; i >= 0; i--)
            {
                var c = ship.GetChild(i);
                if (c == null) continue;
                // Drones are parented to the ship rather than to the controller, so earlier ones
                // are also removed by name here.
                if (c.name == "Spark_RepairSwarm" || c.name.StartsWith("Spark_RepairDrone_")
                    || c.name == "Spark_MimicHull")
                    Destroy(c.gameObject);
            }

            var go = new GameObject("Spark_RepairSwarm");
            // Begin runs right after AddComponent, before the new object sees its first frame.
            go.AddComponent<SparkRepairSwarmController>().Begin(ship);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception during setup is logged and reported as false. Objects already created
            // by then stay in the scene.
            Debug.LogException(ex);
            return false;
        }
    }

    /// <summary>Visible VLS silo at optimized layout position on the ship hull.</summary>
    public static void EnsureBay(Transform ship)
    {
        if (ship == null) return;
        SparkVlsSalvoController.EnsureDeck(ship);
        var deck = ship.Find(VlsDeckName);
        // The silo belongs under the VLS deck when one exists. Only without a deck does the bay
        // root serve as its parent, created at the ship origin if missing.
        var parent = deck != null ? deck : ship.Find(BayRootName);
        if (parent == null)
        {
            var bayGo = new GameObject(BayRootName);
            bayGo.transform.SetParent(ship, false);
            bayGo.transform.localPosition = Vector3.zero;
            bayGo.transform.localRotation = Quaternion.identity;
            bayGo.transform.localScale = Vector3.one;
            parent = bayGo.transform;
        }

        var silo = parent.Find(BaySiloName);
        // When a deck exists but holds no silo, a silo still sitting under the bay root is moved
        // onto the deck instead of a new one being built.
        if (silo == null && deck != null)
        {
            var oldBay = ship.Find(BayRootName);
            var moved = oldBay != null ? oldBay.Find(BaySiloName) : null;
            if (moved != null)
            {
                moved.SetParent(deck, false);
                silo = moved;
            }
        }

        // A silo with no renderer anywhere beneath it counts as stale. It is renamed so later Find
        // calls miss it, hidden, and destroyed at once outside play mode, where the deferred
        // Destroy cannot be used.
        if (silo != null && silo.GetComponentInChildren<Renderer>(true) == null)
        {
            silo.name = "Spark_Repair_Hatch_Stale";
            silo.gameObject.SetActive(false);
            if (Application.isPlaying) Destroy(silo.gameObject);
            else DestroyImmediate(silo.gameObject);
            silo = null;
        }

        if (silo == null)
        {
            GameObject prefab = null;
            GameObject clone;
            if (prefab != null)
            {
                clone = UnityEngine.Object.Instantiate(prefab);
            }
            else
            {
                // A cylinder primitive with its collider removed, so the hatch adds no physics to
                // the ship.
                clone = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                var col = clone.GetComponent<Collider>();
                if (col != null) Destroy(col);
            }
            clone.name = BaySiloName;
            clone.transform.SetParent(parent, false);
            silo = clone.transform;
        }

        // Position, rotation and scale are reapplied on every call, whether the silo was just
        // built or already existed.
        PlaceHatch(ship, silo);
        DisableKitLauncher(silo.gameObject);
        // The hatch component is added only once. Both DisableKitLauncher and ResolveBay rely on
        // finding it on the silo.
        if (silo.GetComponent<SparkVlsSiloHatch>() == null)
            silo.gameObject.AddComponent<SparkVlsSiloHatch>();
    }

    private static Vector3 ResolveBayLocal(Transform ship)
    {
        var deck = ship != null ? ship.Find(VlsDeckName) : null;
        if (deck != null)
        {
            var s4 = deck.Find("Spark_Vls_Silo_4");
            var s5 = deck.Find("Spark_Vls_Silo_5");
            if (s4 != null && s5 != null)
            {
                // The result sits on the ship's centreline at silo 4's height and depth. The
                // midpoint of the two silos is fully overwritten by the next three lines.
                var center = (s4.localPosition + s5.localPosition) * 0.5f;
                center.x = 0f;
                center.y = s4.localPosition.y;
                center.z = s4.localPosition.z;
                // The cache is read only after both silos are found. A ship that has lost its deck
                // therefore gets BayLocalFallback even while a cached value exists.
                if (s_bayShip == ship && s_bayCached) return s_bayLocal;
                float hullTop;
                // The hull height under the bay point raises it so it never sits below the hull
                // surface. For example, a silo y of 12 with a hull top of 12.6 gives 12.6.
                if (HullTopAt(ship, center.x, center.z, out hullTop))
                    center.y = Mathf.Max(center.y, hullTop);
                s_bayShip = ship;
                s_bayLocal = center;
                s_bayCached = true;
                return center;
            }
        }
        return BayLocalFallback;
    }

    /// <summary>
    /// Casts a vertical line at ship-local (x, z) through every hull triangle and returns the
    /// highest y it crosses, so the result is the top surface rather than the belly.
    /// </summary>
    private static bool HullTopAt(Transform ship, float x, float z, out float top)
    {
        top = float.NegativeInfinity;
        var meshes = ship.GetComponentsInChildren<MeshFilter>(true);
        var verts = new List<Vector3>();
        var indices = new List<int>();
        var localVerts = new List<Vector3>();
        // This is the world-to-ship-local matrix. Combined with each mesh's
        // local-to-world matrix, it puts every vertex in ship-local space.
        var w2l = ship.worldToLocalMatrix;
        for (int m = 0; m < meshes.Length; m++)
        {
            var mf = meshes[m];
            if (mf == null || !mf.gameObject.activeInHierarchy) continue;
            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null || !mr.enabled) continue;
            // keepDeck is false here, so the deck, the bay and every other Spark_ subtree are left
            // out and only hull meshes count.
            if (HullMap.SkipHull(mf.transform, ship, false)) continue;
            Mesh mesh = mf.sharedMesh;
            if (mesh == null) continue;
            // Unreadable meshes are skipped in builds. In the editor the read is attempted anyway,
            // and failures are caught just below.
            if (!mesh.isReadable && !Application.isEditor) continue;
            try { mesh.GetVertices(verts); }
            catch (Exception) { continue; }
            // Mesh space to ship space: the mesh's local-to-world matrix followed by the ship's
            // world-to-local matrix.
            var m2l = w2l * mf.transform.localToWorldMatrix;
            localVerts.Clear();
            for (int i = 0; i < verts.Count; i++) localVerts.Add(m2l.MultiplyPoint3x4(verts[i]));
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                try { mesh.GetTriangles(indices, sub); }
                catch (Exception) { continue; }
                for (int t = 0; t + 2 < indices.Count; t += 3)
                {
                    int ia = indices[t], ib = indices[t + 1], ic = indices[t + 2];
                    // Indices outside the vertex list are skipped rather than allowed to throw.
                    if (ia < 0 || ib < 0 || ic < 0 || ia >= localVerts.Count || ib >= localVerts.Count || ic >= localVerts.Count)
                        continue;
                    Vector3 a = localVerts[ia], b = localVerts[ib], c = localVerts[ic];
                    // Barycentric weights in the XZ plane. A near-zero denominator means the
                    // triangle is edge-on seen from above and cannot contain the point.
                    float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                    if (Mathf.Abs(den) < 1e-8f) continue;
                    // Example with a = (0, y 1, 0), b = (2, y 3, 0), c = (0, y 5, 2) and query
                    // (0.5, 0.5): den = 4, w1 = 0.5, w2 = 0.25, w3 = 0.25, so y = 0.5 + 0.75 +
                    // 1.25 = 2.5.
                    float w1 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / den;
                    float w2 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / den;
                    float w3 = 1f - w1 - w2;
                    // The small negative tolerance keeps points lying exactly on a shared edge
                    // from slipping between two triangles.
                    if (w1 < -1e-4f || w2 < -1e-4f || w3 < -1e-4f) continue;
                    float y = w1 * a.y + w2 * b.y + w3 * c.y;
                    if (y > top) top = y;
                }
            }
        }
        // False when no hull triangle covers the point, which leaves the bay at the silo height.
        return top > float.NegativeInfinity;
    }

    private static void PlaceHatch(Transform ship, Transform silo)
    {
        if (silo == null) return;
        silo.localPosition = ResolveBayLocal(ship);
        // A -90° turn about x points the silo's local +Z along the ship's up axis.
        silo.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        silo.localScale = Vector3.one * BayLocalScale;
        silo.gameObject.SetActive(true);
    }

    /// <summary>Kit launcher logic off — no rocket launch; visuals stay visible.</summary>
    private static void DisableKitLauncher(GameObject silo)
    {
        if (silo == null) return;
        // Components are matched by type name, so any behaviour whose name contains one of these
        // words is switched off, not only launcher scripts. The hatch component is exempt.
        foreach (var mb in silo.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null || mb is SparkVlsSiloHatch) continue;
            string n = mb.GetType().Name;
            if (n.Contains("Launch") || n.Contains("Rocket") || n.Contains("Missile")
                || n.Contains("Weapon") || n.IndexOf("Guided", StringComparison.Ordinal) >= 0)
                mb.enabled = false;
        }
        // Audio is stopped and disabled so the silo plays nothing on wake.
        foreach (var src in silo.GetComponentsInChildren<AudioSource>(true))
        {
            if (src == null) continue;
            src.playOnAwake = false;
            src.Stop();
            src.enabled = false;
        }
        // Rigidbodies are removed outright rather than made kinematic, and colliders are only
        // disabled.
        foreach (var rb in silo.GetComponentsInChildren<Rigidbody>(true))
        {
            if (rb == null) continue;
            if (Application.isPlaying) Destroy(rb);
            else DestroyImmediate(rb);
        }
        foreach (var col in silo.GetComponentsInChildren<Collider>(true))
            if (col != null) col.enabled = false;
    }

    private void Begin(Transform ship)
    {
        _ship = ship;
        // With a zero position, identity rotation and unit scale under the ship, the controller's
        // local space equals ship-local space. That is what lets pods parented here use ship-local
        // coordinates directly.
        transform.SetParent(ship, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
        _hull = ship.GetComponent<SparkShipHull>();

        // Provisional sizes based on a 40-unit span, so anything built before BeginRoutine
        // measures the ship still gets sane values.
        _ls = Mathf.Max(0.0001f, Mathf.Abs(ship.lossyScale.x));
        _shipSpan = 40f;
        _u = _shipSpan * 0.01f;
        _podWorldR = _shipSpan * PodSpanFrac * 0.5f;
        _droneWorldR = _shipSpan * DroneSpanFrac * 0.5f;

        _fxMat = MakeFxMaterial();
        _fxRoot = new GameObject(FxRootName).transform;
        _fxRoot.SetParent(transform, false);

        // The hatch is resolved synchronously so _hatch and _muzzle are ready before the first
        // emerge step.
        ResolveBay(ship);
        StartCoroutine(BeginRoutine());
    }

    private IEnumerator BeginRoutine()
    {
        // The existing comment explains this frame's wait.
        yield return null; // let spawned renderers init before measuring
        try
        {
            _shipBounds = EncapsulateShip(_ship);
            // _ls is re-read here, and near-zero scales fall back to 1 so L never divides by
            // almost nothing.
            float ls = Mathf.Abs(_ship.lossyScale.x);
            _ls = ls > 1e-4f ? ls : 1f;
            _map = HullMap.Build(_ship, _shipBounds, _ls);

            // Map sizes are ship-local, so they are multiplied by the lossy scale to get world
            // units; the bounds are already world-space. A map size of (10, 4, 30) on a ship
            // scaled by 2 gives a span of 60.
            _shipSpan = _map.Ok
                ? Mathf.Max(_map.Size.x, Mathf.Max(_map.Size.y, _map.Size.z)) * _ls
                : Mathf.Max(_shipBounds.size.x, Mathf.Max(_shipBounds.size.y, _shipBounds.size.z));
            if (_shipSpan < 1f) _shipSpan = 40f;
            _u = _shipSpan * 0.01f;
            _podWorldR = _shipSpan * PodSpanFrac * 0.5f;
            _droneWorldR = _shipSpan * DroneSpanFrac * 0.5f;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            // On failure the map is rebuilt with the current scale, and the span-derived values
            // keep whatever was last assigned to them.
            if (_shipBounds.size.sqrMagnitude < 0.01f)
                _shipBounds = EncapsulateShip(_ship);
            _map = HullMap.Build(_ship, _shipBounds, _ls);
        }
        // The session runs even when measuring failed.
        yield return SessionRoutine();
    }

    private void ResolveBay(Transform ship)
    {
        EnsureBay(ship);
        var deck = ship.Find(VlsDeckName);
        var bay = ship.Find(BayRootName);
        _hatchRoot = null;
        // The silo under the deck wins, and the bay root is checked only after it.
        if (deck != null) _hatchRoot = deck.Find(BaySiloName);
        if (_hatchRoot == null && bay != null) _hatchRoot = bay.Find(BaySiloName);
        // Without a silo, _hatch and _muzzle stay null. Emerging then skips the doors, and
        // MuzzleWorld falls back to the resolved bay point.
        if (_hatchRoot == null) return;
        PlaceHatch(ship, _hatchRoot);
        _hatch = _hatchRoot.GetComponent<SparkVlsSiloHatch>();
        if (_hatch == null) _hatch = _hatchRoot.gameObject.AddComponent<SparkVlsSiloHatch>();
        var launcher = _hatchRoot.Find("P_Guided_Launcher");
        // A child named P_Guided_Launcher serves as the muzzle when present; otherwise the silo
        // root itself does.
        _muzzle = launcher != null ? launcher : _hatchRoot;
    }

    private Vector3 MuzzleWorld()
    {
        if (_muzzle != null) return _muzzle.position;
        // Used when no silo was found: the resolved bay point converted to world space.
        return _ship.TransformPoint(ResolveBayLocal(_ship));
    }

    private Vector3 MuzzleLocal()
    {
        return _ship.InverseTransformPoint(MuzzleWorld());
    }

    /// <summary>
    /// Measures the silo's renderers in ship space and returns their middle extent in world units.
    /// </summary>
    private float HatchSpan()
    {
        if (_hatchRoot == null) return 0f;
        var meshes = _hatchRoot.GetComponentsInChildren<MeshFilter>(true);
        var w2l = _ship.worldToLocalMatrix;
        Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
        bool any = false;
        for (int m = 0; m < meshes.Length; m++)
        {
            var mf = meshes[m];
            if (mf == null || mf.sharedMesh == null) continue;
            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null || !mr.enabled) continue;
            // Each mesh's bounds corners are carried into ship-local space, so the box is aligned
            // to the ship rather than the world.
            var mtx = w2l * mf.transform.localToWorldMatrix;
            var b = mf.sharedMesh.bounds;
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = new Vector3(
                    (c & 1) == 0 ? b.min.x : b.max.x,
                    (c & 2) == 0 ? b.min.y : b.max.y,
                    (c & 4) == 0 ? b.min.z : b.max.z);
                Vector3 p = mtx.MultiplyPoint3x4(corner);
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
                any = true;
            }
        }
        if (!any) return 0f;
        // Scaled by the ship's lossy scale to turn ship-local extents back into world units.
        var ext = (hi - lo) * _ls;
        float max = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
        float min = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
        // The sum minus the largest and smallest extents leaves the middle one. For extents (1, 3,
        // 2) that is 6 − 3 − 1 = 2.
        return ext.x + ext.y + ext.z - max - min;
    }

    /// <summary>
    /// World length to ship-local length. For example, 3.2 world units on a ship scaled by 2
    /// becomes 1.6.
    /// </summary>
    private float L(float world) { return world / _ls; }
    /// <summary>
    /// Pods float 0.6 of their radius above the sampled surface, so 1.4 × 0.6 = 0.84 world units at
    /// a 40-unit span.
    /// </summary>
    private float PodHoverLocal() { return L(_podWorldR * 0.6f); }

    private Vector3 HoverLocal(int droneIdx)
    {
        float lift = L(_droneWorldR * 1.35f);
        if (droneIdx == DroneBottom)
        {
            if (_map == null)
                return ResolveBayLocal(_ship) - Vector3.up * L(_shipSpan * HatchOpenSeconds);
            // The bottom station sits below the map centre by the vertical half-extent plus lift,
            // nudged toward +x by 6% of the span. The top station mirrors it above, with a 10%
            // nudge. For example, centre y 2, ExtY 5, lift 4.32 and span 40 at unit scale put the
            // top drone at (4, 11.32, 0).
            return _map.Center - Vector3.up * (_map.ExtY + lift) + Vector3.right * L(_shipSpan * 0.06f);
        }
        if (_map == null)
            return ResolveBayLocal(_ship) + Vector3.up * L(_shipSpan * HatchOpenSeconds);
        return _map.Center + Vector3.up * (_map.ExtY + lift) + Vector3.right * L(_shipSpan * 0.10f);
    }

    private Vector3 DroneLocal(int droneIdx)
    {
        if (droneIdx < 0 || droneIdx >= DroneCount) return Vector3.zero;
        var slot = _drones[droneIdx];
        // Returns the drone's live position when it has been spawned, its hover station when only
        // the slot exists, and the origin otherwise.
        if (slot != null && slot.Root != null) return slot.Root.localPosition;
        return slot != null ? slot.HoverLocal : Vector3.zero;
    }

    private DroneSlot DroneForPod(Pod p)
    {
        if (p == null) return null;
        int di = p.DroneIdx;
        // Out-of-range indices fall back to the top drone rather than throwing.
        if (di < 0 || di >= DroneCount) di = DroneTop;
        return _drones[di];
    }

    // -------------------------------------------------------- main session

    private IEnumerator SessionRoutine()
    {
        yield return EmergeRoutine();
        yield return DeployPodsRoutine();
        // The session clock starts only once all pods have landed or their deadline has passed.
        _endsAt = Time.time + SessionSeconds;
        while (Time.time < _endsAt) yield return null;
        yield return RecallPodsRoutine();
        yield return RetractRoutine();
        // Destroying the host triggers OnDestroy, which clears anything the retract left behind.
        Destroy(gameObject);
    }

    //--- bay emerge + drone deploy down to hover out by the hull
    private IEnumerator EmergeRoutine()
    {
        if (_hatch != null)
            yield return _hatch.OpenRoutine(HatchOpenSeconds);
        // Each emerge call runs to completion, including its deploy flight, before the next step.
        // The top drone therefore leaves the hatch only after the bottom drone has reached its
        // station and the extra delay has passed.
        yield return EmergeDroneFromHatch(DroneBottom, true);
        yield return new WaitForSeconds(SecondDroneEmergeDelay);
        yield return EmergeDroneFromHatch(DroneTop, false);
        // The close is started as a separate coroutine, so EmergeRoutine returns at once and pods
        // start dropping while the doors shut.
        if (_hatch != null) StartCoroutine(_hatch.CloseAfterRoutine(PodRecallStagger, HatchCloseSeconds));
    }

    private IEnumerator EmergeDroneFromHatch(int droneIdx, bool deployDown)
    {
        var slot = new DroneSlot
        {
            Phase = UnityEngine.Random.value * Mathf.PI * 2f
        };
        // The slot is stored before the mesh exists, so DroneLocal and LateUpdate can see it
        // during the whole flight.
        _drones[droneIdx] = slot;
        string tag = droneIdx == DroneBottom ? "Bottom" : "Top";
        slot.Root = SpawnDroneMesh(_ship, tag);
        MatchSpan(slot.Root, _droneWorldR * 2f);
        // Records the full-size scale from MatchSpan before it is overwritten with the shrunken
        // hatch scale.
        slot.FullScale = slot.Root.localScale;

        if (!_hatchScaleReady)
        {
            float span = HatchSpan();
            // The hatch scale is 0.8 × the silo's middle extent over the drone diameter, clamped
            // to 0.06–1. A span of 2 with a 6.4 diameter gives 0.25. When the silo has no size,
            // HatchScaleFrac is used.
            float frac = span > 0.01f
                ? Mathf.Clamp((span * 0.8f / (_droneWorldR * 2f)), 0.06f, 1f)
                : HatchScaleFrac;
            _hatchScale = slot.FullScale * frac;
            _hatchScaleReady = true;
        }

        var muzzleL = MuzzleLocal();
        // Starts 1.5 units of _u below the muzzle, inside the shaft, so the drone rises out rather
        // than appearing on top.
        var bottomL = muzzleL - Vector3.up * L(_u * 1.5f);
        slot.Root.localPosition = bottomL;
        slot.Root.localRotation = Quaternion.identity;
        slot.Root.localScale = _hatchScale;

        // small rise so the drone clears the silo rim, then deploy down/outboard
        var riseL = muzzleL + Vector3.up * L(_droneWorldR * 2.2f);
        // The rise ends only half grown, and the deploy flight finishes the growth to full scale.
        yield return LerpLocal(slot.Root, bottomL, riseL, Quaternion.identity, Quaternion.identity,
            _hatchScale, Vector3.Lerp(_hatchScale, slot.FullScale, 0.5f), DroneEmergeSeconds);

        var hoverL = HoverLocal(droneIdx);
        // The bottom drone is pitched 8° and takes 1.35 × 1.15 ≈ 1.55 s. LateUpdate keeps the same
        // 8° nose while it bobs.
        var deployRot = deployDown ? Quaternion.Euler(8f, 0f, 0f) : Quaternion.identity;
        float deployTime = DroneDeploySeconds * (deployDown ? 1.15f : 1.0f);
        if (deployDown)
        {
            // The bottom drone takes a four-point path out to the side and under the hull rather
            // than flying straight through it.
            var mid = BottomDeployWaypoints(riseL, hoverL);
            yield return LerpLocalPath(slot.Root, mid, Quaternion.identity, deployRot,
                slot.Root.localScale, slot.FullScale, deployTime);
        }
        else
        {
            yield return LerpLocal(slot.Root, riseL, hoverL, Quaternion.identity, deployRot,
                slot.Root.localScale, slot.FullScale, deployTime);
        }
        slot.HoverLocal = hoverL;
        // Parking hands the transform over to LateUpdate's bobbing.
        slot.Parked = true;

        // Sparks and light are added only once parked, so they never trail behind a moving drone.
        BuildDroneFx(slot, droneIdx);
        SparkCombatFx.TuneDroneFlightAudio(slot.Root.gameObject);
    }

    private IEnumerator DeployPodsRoutine()
    {
        _pods = new Pod[PodCount];
        // The two arrays line up by index: the kind at k uses the colour at k.
        var order = new[] { PodKind.Weld, PodKind.Elec, PodKind.Therm };
        var colors = new[] { WeldColor, ElecColor, ThermColor };
        int idx = 0;
        // With DroneTop at 0, pods 0–2 belong to the top drone and pods 3–5 to the bottom one.
        for (int dr = 0; dr < DroneCount; dr++)
        {
            for (int k = 0; k < PodsPerDrone; k++)
            {
                _pods[idx] = MakePod(order[k], colors[k], idx);
                _pods[idx].DroneIdx = dr;
                idx++;
            }
        }
        // Pods release from their docking drone.
        for (int i = 0; i < _pods.Length; i++)
            StartCoroutine(PodLandRoutine(_pods[i], i * PodLandStagger));

        // Repairs only begin after all pods are deposited (see _podsActive).
        float deadline = Time.time + PodLandSeconds + PodLandStagger * PodCount + 1f;
        while (Time.time < deadline && !AllLanded()) yield return null;
        // This flips even if some pods have not landed by the deadline. LateUpdate still checks
        // each pod's Landed flag before crawling it or drawing its effects.
        _podsActive = true;
    }

    /// <summary>Pod drifts out of its docking drone's belly and settles onto that drone's tile.</summary>
    private IEnumerator PodLandRoutine(Pod p, float delay)
    {
        float t0 = Time.time;
        while (Time.time < t0 + delay) yield return null;
        // The pod may have been torn down during the stagger delay.
        if (p == null || p.Root == null) yield break;

        // Passing a zero origin skips PickTarget's minimum-angle check, so any direction in the
        // sector can be the first spot.
        p.Target = PickTarget(p.Kind, Vector3.zero, p.DroneIdx);
        p.Dir = p.Target;
        Vector3 cs; Vector3 cn;
        if (_map != null) _map.Sample(p.Dir, out cs, out cn);
        else { cs = p.Dir * (_shipSpan * 0.02f); cn = p.Dir.normalized; }
        p.Normal = cn;
        p.Surface = cs;
        // The tangent is ship forward flattened onto the surface. Where the normal is parallel to
        // forward, ship right is used instead.
        Vector3 tangent = Vector3.ProjectOnPlane(Vector3.forward, cn);
        if (tangent.sqrMagnitude < 1e-6f) tangent = Vector3.ProjectOnPlane(Vector3.right, cn);
        p.Tangent = tangent.normalized;
        Vector3 endL = cs + cn * PodHoverLocal();

        Vector3 startL = DroneLocal(p.DroneIdx);
        p.Root.localPosition = startL;
        // The pod starts at a small fraction of full size at the drone and grows to full size on
        // the way down.
        p.Root.localScale = p.FullScale * PodRecallStagger; // first lines up from the belly dock
        p.Root.localRotation = Quaternion.LookRotation(p.Tangent, cn);
        p.Root.gameObject.SetActive(true);
        // The tether is switched on for the flight, and LateUpdate redraws it every frame while it
        // stays enabled.
        p.Tether.enabled = true;

        float bulge = L(_shipSpan * 0.08f);
        float u = 0f;
        while (u < 1f)
        {
            if (p.Root == null) yield break;
            u += Time.deltaTime / PodLandSeconds;
            float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u));
            // The added arc follows sin(π·e), which is zero at both ends. Halfway through the
            // flight the pod is pushed out along the normal by the full bulge of 8% of the span.
            p.Root.localPosition = Vector3.Lerp(startL, endL, e) + cn * (bulge * Mathf.Sin(Mathf.PI * e));
            p.Root.localScale = p.FullScale * Mathf.Lerp(PodRecallStagger, 1f, e);
            yield return null;
        }
        p.Root.localPosition = endL;
        p.Root.localScale = p.FullScale;
        // LocalPos is the starting point that CrawlPod smooths away from.
        p.LocalPos = endL;
        p.Working = true;
        p.WorkLeft = UnityEngine.Random.Range(0.6f, DroneEmergeSeconds);
        // Landed is set last, after position, scale and work timer are final, so LateUpdate never
        // crawls a half-placed pod.
        p.Landed = true;
    }

    //--- recall pods back into the linked drone's belly
    private IEnumerator RecallPodsRoutine()
    {
        // With _podsActive off, LateUpdate stops crawling, drawing kind effects and healing, so
        // each pod holds its last surface pose.
        _podsActive = false; // stop repairs; crawl no longer advances targets
        if (_pods == null) yield break;
        for (int i = 0; i < _pods.Length; i++)
        {
            var p = _pods[i];
            if (p == null) continue;
            // Kind lines are turned off here because UpdatePodFx no longer runs and would
            // otherwise leave them frozen on screen.
            SetPodLines(p, false); // close the trail / powers before the recall
            StartCoroutine(PodRecallRoutine(p, i * PodRecallStagger));
        }
        float deadline = Time.time + PodRecallSeconds + PodRecallStagger * PodCount + 1f;
        while (Time.time < deadline && AnyPodAlive()) yield return null;
        // Most roots are already gone by now. Any left after the deadline are destroyed, along
        // with every pod's lines, tether and material.
        for (int i = 0; i < _pods.Length; i++)
        {
            var p = _pods[i];
            if (p == null) continue;
            if (p.Root != null) Destroy(p.Root.gameObject);
            DestroyPodFx(p);
        }
        // Clearing the array stops LateUpdate's pod loop.
        _pods = null;
    }

    private IEnumerator PodRecallRoutine(Pod p, float delay)
    {
        float t0 = Time.time;
        while (Time.time < t0 + delay) yield return null;
        if (p == null || p.Root == null) yield break;

        Vector3 startL = p.Root.localPosition;
        Vector3 normalL = p.Normal;
        float bulge = L(_shipSpan * 0.06f);
        float light0 = p.Light != null ? p.Light.intensity : 0f;
        float u = 0f;
        while (u < 1f)
        {
            if (p.Root == null) yield break;
            u += Time.deltaTime / PodRecallSeconds;
            float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u));
            // The drone position is re-read every frame because the drone keeps bobbing while pods
            // return.
            Vector3 b = DroneLocal(p.DroneIdx); // return to the drone carrying this pod
            p.Root.localPosition = Vector3.Lerp(startL, b, e) + normalL * (bulge * Mathf.Sin(Mathf.PI * e));
            // Shrinks to 10% of full size while the light fades to zero.
            p.Root.localScale = p.FullScale * Mathf.Lerp(1f, 0.1f, e);
            if (p.Light != null) p.Light.intensity = Mathf.Lerp(light0, 0f, e);
            yield return null;
        }
        if (p.Tether != null) p.Tether.enabled = false;
        Destroy(p.Root.gameObject);
        // Clearing Root is what lets AnyPodAlive see that this pod is gone.
        p.Root = null;
    }

    //--- both drones dock back in their bays, then doors shut
    private IEnumerator RetractRoutine()
    {
        // Unparking first stops LateUpdate from overriding the retract motion.
        for (int i = 0; i < DroneCount; i++)
            if (_drones[i] != null) _drones[i].Parked = false;
        // Only drone sparks and lights go here; pod tethers were already destroyed during recall.
        DestroyDroneFx();

        // The bottom drone never re-enters the hatch. It flies its belly-dock path and is
        // destroyed where that path ends.
        var bottom = _drones[DroneBottom];
        if (bottom != null && bottom.Root != null)
        {
            // stow first in belly-dock mode
            var bellyWaypoints = BottomBellyDockWaypoints(bottom.Root.localPosition, bottom.HoverLocal);
            // Shrinks 55% of the way toward the hatch scale, or to 55% of full size if no hatch
            // scale was ever set.
            var bellyScale = _hatchScaleReady
                ? Vector3.Lerp(bottom.FullScale, _hatchScale, 0.55f)
                : bottom.FullScale * 0.55f;
            yield return LerpLocalPath(bottom.Root, bellyWaypoints, bottom.Root.localRotation,
                Quaternion.Euler(32f, 0f, 0f), bottom.Root.localScale, bellyScale, DroneReturnSeconds);
            Destroy(bottom.Root.gameObject);
            bottom.Root = null;
        }

        var top = _drones[DroneTop];
        // Without a top drone the routine ends, and the hatch stays in whatever state it was left.
        if (top == null || top.Root == null) yield break;

        // doors open from the shut seal before the top drone climbs out
        if (_hatch != null)
            yield return _hatch.OpenRoutine(HatchOpenSeconds);

        // The top drone climbs to the same height above the muzzle as its emerge rise, then sinks
        // two units of _u below the muzzle.
        var muzzleL = MuzzleLocal();
        var liftL = muzzleL + Vector3.up * L(_droneWorldR * 2.2f);
        yield return LerpLocal(top.Root, top.Root.localPosition, liftL,
            top.Root.localRotation, Quaternion.identity,
            top.Root.localScale, Vector3.Lerp(top.FullScale, _hatchScale, 0.65f), DroneReturnSeconds);

        // slow sink back into the shaft
        var recessL = muzzleL - Vector3.up * L(_u * 2f);
        yield return LerpLocal(top.Root, top.Root.localPosition, recessL, Quaternion.identity,
            Quaternion.identity, top.Root.localScale, _hatchScale, DroneSinkSeconds);
        // The doors shut only after the drone has sunk into the shaft.
        if (_hatch != null)
            yield return _hatch.CloseAfterRoutine(FxRefreshSeconds, HatchCloseSeconds);

        if (top.Root != null)
        {
            Destroy(top.Root.gameObject);
            top.Root = null;
        }
    }

    /// <summary>Waypoints used while deploying the bottom (AI-level) drone downward from its bay.</summary>
    private Vector3[] BottomDeployWaypoints(Vector3 riseL, Vector3 hoverL)
    {
        // The sideways distance is half the map's width plus one drone diameter. The sign chooses
        // the side the hover station lies on. For example, width 10, radius 3.2 at unit scale and
        // hover x above rise x give a step of +11.4.
        float side = (_map != null ? _map.Size.x * 0.5f : L(_shipSpan * HatchCloseSeconds)) + L(_droneWorldR * 2f);
        float sign = hoverL.x - riseL.x >= 0f ? 1f : -1f;
        var sideStep = riseL + Vector3.right * (sign * side);
        // The third waypoint sits beside the hull, 1.2 drone radii above hover height and 55% of
        // the way toward the hover depth, so the last leg comes in under the hull.
        var belowStep = new Vector3(sideStep.x, hoverL.y + L(_droneWorldR * 1.2f), Mathf.Lerp(sideStep.z, hoverL.z, 0.55f));
        return new[] { riseL, sideStep, belowStep, hoverL };
    }

    /// <summary>Waypoints used while retracting the bottom (AI-level) drone back into its shaft under the hull.</summary>
    private Vector3[] BottomBellyDockWaypoints(Vector3 fromL, Vector3 hoverL)
    {
        var bellyCenter = _map != null ? _map.Center : hoverL + Vector3.up * L(_shipSpan * 0.2f);
        float ext = _map != null ? _map.ExtY : L(_shipSpan * HatchOpenSeconds);
        float dip = L(_droneWorldR * 0.5f);
        // The first leg stays at hover height while moving 80% of the way toward the belly centre
        // in x and z.
        var side = new Vector3(Mathf.Lerp(fromL.x, bellyCenter.x, 0.8f), hoverL.y, Mathf.Lerp(fromL.z, bellyCenter.z, 0.8f));
        // Just under the hull bottom, then up into it. For example, centre y 2, ExtY 5 and dip 1.6
        // give y −1.4, and the recess point is at 2 − 2.6 = −0.6.
        var belowBelly = new Vector3(bellyCenter.x, bellyCenter.y - ext + dip, bellyCenter.z);
        var recessL = new Vector3(bellyCenter.x, bellyCenter.y - ext * 0.52f, bellyCenter.z);
        return new[] { fromL, side, belowBelly, recessL };
    }

    /// <summary>Eased lerp along a multi-waypoint path, local-space only.</summary>
    private static IEnumerator LerpLocalPath(Transform t, Vector3[] points, Quaternion fromRot,
        Quaternion toRot, Vector3 fromScale, Vector3 toScale, float totalSeconds)
    {
        if (t == null || points == null || points.Length < 2) yield break;
        int segs = points.Length - 1;
        // The total time is split evenly across segments. Four points over 1.35 s make three
        // segments of 0.45 s each.
        float segDur = Mathf.Max(FxRefreshSeconds, totalSeconds / segs);
        for (int i = 0; i < segs; i++)
        {
            // Rotation and scale advance in equal steps per segment, while each segment eases on
            // its own, so motion slows at every waypoint.
            float r0 = (float)i / segs, r1 = (float)(i + 1) / segs;
            yield return LerpLocal(t, points[i], points[i + 1],
                Quaternion.Slerp(fromRot, toRot, r0), Quaternion.Slerp(fromRot, toRot, r1),
                Vector3.Lerp(fromScale, toScale, r0), Vector3.Lerp(fromScale, toScale, r1), segDur);
        }
    }

    /// <summary>Eased lerp of local position/rotation/scale — always in ship-local space.</summary>
    private static IEnumerator LerpLocal(Transform t, Vector3 fromPos, Vector3 toPos,
        Quaternion fromRot, Quaternion toRot, Vector3 fromScale, Vector3 toScale, float seconds)
    {
        if (t == null) yield break;
        // Durations are floored at FxRefreshSeconds, so a zero or negative time still moves
        // smoothly instead of dividing by zero.
        float dur = Mathf.Max(FxRefreshSeconds, seconds);
        float u = 0f;
        while (u < 1f)
        {
            // Stops quietly if the object is destroyed mid-flight.
            if (t == null) yield break;
            u += Time.deltaTime / dur;
            float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u));
            t.localPosition = Vector3.Lerp(fromPos, toPos, e);
            t.localRotation = Quaternion.Slerp(fromRot, toRot, e);
            t.localScale = Vector3.Lerp(fromScale, toScale, e);
            yield return null;
        }
        // Exact end values are written because the eased loop can stop a hair short.
        t.localPosition = toPos;
        t.localRotation = toRot;
        t.localScale = toScale;
    }

    private bool AllLanded()
    {
        if (_pods == null) return true;
        for (int i = 0; i < _pods.Length; i++)
            if (_pods[i] != null && _pods[i].Root != null && !_pods[i].Landed) return false;
        return true;
    }

    private bool AnyPodAlive()
    {
        if (_pods == null) return false;
        for (int i = 0; i < _pods.Length; i++)
            if (_pods[i] != null && _pods[i].Root != null) return true;
        return false;
    }

    private Pod MakePod(PodKind kind, Color color, int index)
    {
        var p = new Pod { Kind = kind, Color = color, Phase = UnityEngine.Random.value * Mathf.PI * 2f };
        var root = new GameObject("Spark_RepairPod_" + kind + "_" + index);
        // Pods are parented to the controller, so their local positions are ship-local, and they
        // go away with the controller.
        root.transform.SetParent(transform, false);
        p.Root = root.transform;

        // E-cell pod — wider than tall, so it reads as a flat alien device laid
        // against the hull rather than a sphere bobbing above it.
        var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        core.name = "Spark_RepairPod_Body";
        var col = core.GetComponent<Collider>();
        if (col != null) Destroy(col);
        core.transform.SetParent(root.transform, false);
        core.transform.localPosition = Vector3.zero;
        // The sphere is flattened to 60% height to make a disc-shaped body.
        core.transform.localScale = new Vector3(1f, 0.6f, 1f);
        // Each pod gets its own material so UpdatePodFx can pulse its emission independently.
        // DestroyPodFx and OnDestroy release it.
        p.Mat = MakePodMaterial(color);
        var cr = core.GetComponent<MeshRenderer>();
        if (cr != null)
        {
            cr.sharedMaterial = p.Mat;
            cr.shadowCastingMode = ShadowCastingMode.Off;
        }
        // Scaling happens after the body is attached, so the measured bounds include it.
        MatchSpan(root.transform, _podWorldR * 2f);
        p.FullScale = root.transform.localScale;

        // Light range is eight pod radii, and the light follows the pod as a child of its root.
        p.Light = MakeLight(root.transform, color, _podWorldR * 8f, 3f);
        p.Light.transform.localPosition = Vector3.up * 0.35f;

        // relay tether from this pod's own docking drone down to the pod
        p.Tether = MakeLine("Spark_RepairFx_Tether_" + kind + "_" + index, TetherPoints, _u * DroneEmergeSeconds, _u * 0.5f,
            Color.Lerp(color, Color.white, 0.5f), color, false);
        // One random offset per tether point, rerolled only on refresh frames so the tether
        // flickers at a fixed cadence.
        p.Jit = new Vector3[TetherPoints];

        BuildPodFx(p);
        // Pods stay hidden until they release at deploy.
        root.SetActive(false);
        return p;
    }

    //--- pod FX (one signature effect per kind) -------------------

    private void BuildPodFx(Pod p)
    {
        var c = p.Color;
        if (p.Kind == PodKind.Weld)
        {
            // Welding laser — one long bright beam + glowy surface sparks.
            p.Lines = new LineRenderer[1 + WeldSparkCount + 1];
            p.Lines[0] = MakeLine("Spark_RepairFx_WeldBeam", 2, _u * 0.35f, _u * 0.15f, Color.Lerp(c, Color.white, 0.75f), c, false);
            for (int i = 0; i < WeldSparkCount; i++)
                p.Lines[1 + i] = MakeLine("Spark_RepairFx_WeldSpark_" + i, 3, _u * 0.16f, _u * 0.02f, Color.white, c, false);
            var trail = MakeLine("Spark_RepairFx_WeldTrail", 2, _u * 0.7f, _u * 0.25f, c, c, false);
            var g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(c, 0f), new GradientColorKey(Color.Lerp(c, Color.white, 0.45f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 1f) });
            trail.colorGradient = g;
            p.Lines[p.Lines.Length - 1] = trail;
        }
        else if (p.Kind == PodKind.Elec)
        {
            p.Lines = new LineRenderer[BoltCount];
            for (int i = 0; i < BoltCount; i++)
                p.Lines[i] = MakeLine("Spark_RepairFx_Bolt_" + i, 6, _u * 0.28f, _u * 0.08f, Color.white, c, false);
        }
        else
        {
            // Conduction — two travelling ring waves + 6 heat filaments.
            p.Lines = new LineRenderer[VeinCount + 2];
            // The two rings are closed loops. Filaments follow from index 2 with three points
            // each, matching UpdateTherm.
            p.Lines[0] = MakeLine("Spark_RepairFx_Ring_0", RingPoints, _u * 0.5f, _u * 0.5f, c, c, true);
            p.Lines[1] = MakeLine("Spark_RepairFx_Ring_1", RingPoints, _u * 0.4f, _u * 0.4f, c, c, true);
            var filament = new Color(1f, 0.85f, 0.35f, 1f);
            for (int i = 0; i < VeinCount; i++)
                p.Lines[2 + i] = MakeLine("Spark_RepairFx_Vein_" + i, 3, _u * 0.4f, _u * 0.05f, filament, c, false);
        }
    }

    private void SetPodLines(Pod p, bool on)
    {
        if (p == null || p.Lines == null) return;
        for (int i = 0; i < p.Lines.Length; i++)
            if (p.Lines[i] != null) p.Lines[i].enabled = on;
    }

    private void DestroyPodFx(Pod p)
    {
        if (p == null) return;
        if (p.Lines != null)
        {
            for (int i = 0; i < p.Lines.Length; i++)
                if (p.Lines[i] != null) Destroy(p.Lines[i].gameObject);
            p.Lines = null;
        }
        if (p.Tether != null) { Destroy(p.Tether.gameObject); p.Tether = null; }
        // The material was created in code, so it is destroyed explicitly rather than with any
        // object.
        if (p.Mat != null) { Destroy(p.Mat); p.Mat = null; }
    }

    // ------------------------------------------------ drone-carried drone FX

    private void BuildDroneFx(DroneSlot slot, int droneIdx)
    {
        if (slot == null || slot.Root == null) return;
        slot.Sparks = new LineRenderer[DroneSparkCount];
        string tag = droneIdx == DroneBottom ? "Bottom" : "Top";
        for (int i = 0; i < DroneSparkCount; i++)
            slot.Sparks[i] = MakeLine("Spark_RepairFx_DroneSpark_" + tag + "_" + i, 4, _u * 0.35f, _u * 0.05f,
                Color.white, DroneSparkColor, false);
        // Range is seven drone radii. The light is a child of the drone and is removed separately
        // in DestroyDroneFx.
        slot.Light = MakeLight(slot.Root, DroneLightColor, _droneWorldR * 7f, 2.5f);
    }

    private void DestroyDroneFx()
    {
        for (int di = 0; di < DroneCount; di++)
        {
            var slot = _drones[di];
            if (slot == null) continue;
            if (slot.Sparks != null)
            {
                for (int i = 0; i < slot.Sparks.Length; i++)
                    if (slot.Sparks[i] != null) Destroy(slot.Sparks[i].gameObject);
                slot.Sparks = null;
            }
            if (slot.Light != null) { Destroy(slot.Light.gameObject); slot.Light = null; }
        }
    }

    // ----------------------------------------------------------- line prims

    private LineRenderer MakeLine(string name, int count, float w0, float w1, Color c0, Color c1, bool loop)
    {
        var go = new GameObject(name);
        // Lines draw in world space, so their parent only groups them for cleanup.
        go.transform.SetParent(_fxRoot, false);
        var lr = go.AddComponent<LineRenderer>();
        if (_fxMat != null) lr.sharedMaterial = _fxMat;
        lr.useWorldSpace = true;
        lr.loop = loop;
        lr.positionCount = count;
        // Width tapers linearly from w0 at the start to w1 at the end. The per-frame flicker
        // changes widthMultiplier, not this curve.
        lr.widthCurve = AnimationCurve.Linear(0f, w0, 1f, w1);
        lr.widthMultiplier = 1f;
        lr.startColor = c0;
        lr.endColor = c1;
        lr.numCapVertices = 2;
        lr.numCornerVertices = 2;
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.lightProbeUsage = LightProbeUsage.Off;
        lr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // Every line starts disabled, and the update code enables each one only when it has
        // positions to show.
        lr.enabled = false;
        return lr;
    }

    private static Light MakeLight(Transform parent, Color c, float range, float intensity)
    {
        var go = new GameObject("Spark_RepairFx_Light");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        return l;
    }

    private static Material MakeFxMaterial()
    {
        // Additive unlit particle material for every beam/arc/spark so thin lines
        // read as glowing energy rather than dark geometry.
        var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh != null)
        {
            var mat = new Material(sh);
            mat.SetFloat("_Surface", 1f);   // transparent
            mat.SetFloat("_Blend", 2f);     // additive
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)CullMode.Off);
            mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)BlendMode.One);
            if (mat.HasProperty("_SrcBlendAlpha")) mat.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
            if (mat.HasProperty("_DstBlendAlpha")) mat.SetFloat("_DstBlendAlpha", (float)BlendMode.One);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.DisableKeyword("_ALPHAMODULATE_ON");
            mat.renderQueue = 3000;
            // A base colour above 1 brightens the additive lines beyond their vertex colours.
            mat.SetColor("_BaseColor", new Color(1.4f, 1.4f, 1.4f, 1f));
            mat.SetShaderPassEnabled("ShadowCaster", false);
            return mat;
        }
        // Fallback shaders get default settings. A null result leaves every line on its default
        // material.
        sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        if (sh == null) return null;
        return new Material(sh);
    }

    /// <summary>Glossy emissive "e-cell" shell for the pods.</summary>
    private static Material MakePodMaterial(Color c)
    {
        var sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (sh == null) return null;
        var mat = new Material(sh);
        // The body is darkened 65% toward black, and the emission is set to twice the kind colour.
        var baseColor = Color.Lerp(c, Color.black, 0.65f);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", baseColor);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", baseColor);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.75f);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.6f);
        if (mat.HasProperty("_EmissionColor"))
        {
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            mat.SetColor("_EmissionColor", c * 2f);
        }
        return mat;
    }

    // ------------------------------------------------------------ sectors

    private static Vector3 PickTarget(PodKind kind, Vector3 from, int droneIdx)
    {
        bool top = droneIdx != DroneBottom;
        // Tries up to 40 random unit directions and returns the first one inside the kind's sector
        // for this drone's half that is also at least 18° from the current direction.
        for (int tries = 0; tries < 40; tries++)
        {
            var d = UnityEngine.Random.onUnitSphere;
            if (!InSector(kind, d, top)) continue;
            if (from.sqrMagnitude > 0.5f && Vector3.Angle(from, d) < 18f) continue;
            return d;
        }
        // After 40 misses, a fixed direction for each kind and half is returned, mirrored in y for
        // the bottom drone.
        if (kind == PodKind.Weld) return top ? new Vector3(0.2f, 0.8f, 0.6f).normalized : new Vector3(0.2f, -0.8f, 0.6f).normalized;
        if (kind == PodKind.Elec) return top ? new Vector3(1f, 0.15f, 0.1f).normalized : new Vector3(1f, -0.15f, 0.1f).normalized;
        return top ? new Vector3(0f, 0.5f, -1f).normalized : new Vector3(0f, -0.5f, -1f).normalized;
    }

    private static bool InSector(PodKind kind, Vector3 d, bool top)
    {
        // Weld takes the forward half (z > 0.05), Elec the flanks (|x| > 0.45) and Therm the rear
        // (z < −0.25), each split by y into the top or bottom drone's half. For example, (0.2,
        // 0.8, 0.56) passes only top Weld.
        if (kind == PodKind.Weld)
            return top ? (d.y > 0.35f && d.z > 0.05f) : (d.y < -0.35f && d.z > 0.05f);
        if (kind == PodKind.Elec)
            return top ? (Mathf.Abs(d.x) > 0.45f && d.y > -0.35f && d.y < 0.7f) : (Mathf.Abs(d.x) > 0.45f && d.y < 0.35f && d.y > -0.7f);
        return top ? (d.z < -0.25f && d.y > -0.2f && Mathf.Abs(d.x) < 0.7f) : (d.z < -0.25f && d.y < 0.2f && Mathf.Abs(d.x) < 0.7f);
    }

    /// <summary>Surface point+normal near a ship-local point.</summary>
    private void SurfaceNear(Vector3 approxLocal, out Vector3 pos, out Vector3 n)
    {
        if (_map == null)
        {
            pos = approxLocal;
            n = Vector3.up;
            return;
        }
        // Uses the direction from the map centre, so the result is where that ray meets the radius
        // grid, not the closest surface point.
        Vector3 d = approxLocal - _map.Center;
        if (d.sqrMagnitude < 1e-6f) d = Vector3.up;
        _map.Sample(d.normalized, out pos, out n);
    }

    // ------------------------------------------------------------ per frame

    private void LateUpdate()
    {
        // If the ship is destroyed, the whole session ends.
        if (_ship == null) { Destroy(gameObject); return; }
        float dt = Time.deltaTime;
        _fxTick += dt;
        // The timer resets to zero rather than subtracting the period, so refreshes come at least
        // FxRefreshSeconds apart.
        _fxRefresh = _fxTick >= FxRefreshSeconds;
        if (_fxRefresh) _fxTick = 0f;
        float t = Time.time;

        // Parked drones bob — they are props, no discovery steering.
        for (int di = 0; di < DroneCount; di++)
        {
            var slot = _drones[di];
            if (slot == null || !slot.Parked || slot.Root == null) continue;
            float ph = slot.Phase;
            // Bobs 1.5 units of _u vertically and 0.8 sideways around the hover station, with sine
            // speeds chosen so the two motions do not repeat together.
            slot.Root.localPosition = slot.HoverLocal
                + Vector3.up * (Mathf.Sin(t * 1.3f + ph) * L(_u * 1.5f))
                + Vector3.right * (Mathf.Sin(t * 0.9f + 1.7f + ph) * L(_u * 0.8f));
            float nose = di == DroneBottom ? 8f : 0f;
            slot.Root.localRotation = Quaternion.Euler(
                nose + Mathf.Sin(t * 1.1f + ph) * 3f,
                Mathf.Sin(t * 0.7f + ph) * 8f,
                Mathf.Sin(t * 1.6f + 0.5f + ph) * 4f);
            UpdateDroneFx(slot, t);
        }

        if (_pods != null)
        {
            for (int i = 0; i < _pods.Length; i++)
            {
                var p = _pods[i];
                if (p == null || p.Root == null) continue;
                // Crawling comes first so the tether and effects use this frame's pod pose.
                if (_podsActive && p.Landed) CrawlPod(p, dt);
                // Tethers are also drawn during the landing flight, before Landed is set, because
                // landing enables them.
                if (p.Tether != null && p.Tether.enabled) UpdateTether(p);
                if (_podsActive && p.Landed) UpdatePodFx(p);
            }
        }

        // Pods deposit repairs on the inspected hull.
        if (_podsActive && _hull != null) _hull.TryRepairStep(HealPerSecond * dt);
    }

    private void CrawlPod(Pod p, float dt)
    {
        // A pod alternates between a work pause at one spot and a turn toward the next. When the
        // pause ends, the new target must be at least 18° away.
        if (p.Working)
        {
            p.WorkLeft -= dt;
            if (p.WorkLeft <= 0f)
            {
                p.Working = false;
                p.Target = PickTarget(p.Kind, p.Dir, p.DroneIdx);
            }
        }
        else
        {
            // RotateTowards caps the turn at 26° × dt in radians; at 60 fps that is about 0.43°
            // per frame.
            p.Dir = Vector3.RotateTowards(p.Dir, p.Target, PodCrawlDegPerSec * Mathf.Deg2Rad * dt, 0f).normalized;
            if (Vector3.Angle(p.Dir, p.Target) < 0.8f)
            {
                p.Dir = p.Target;
                p.Working = true;
                p.WorkLeft = UnityEngine.Random.Range(0.7f, 1.4f);
            }
        }

        // Without a map the pod still changes direction but does not move over the surface.
        if (_map == null) return;
        Vector3 sP; Vector3 sN;
        _map.Sample(p.Dir, out sP, out sN);
        // The travel direction is the difference of the two directions flattened onto the surface.
        // Each fallback flattens the next axis if the previous one was degenerate.
        Vector3 desired = Vector3.ProjectOnPlane(p.Target - p.Dir, sN);
        if (desired.sqrMagnitude < 1e-6f) desired = Vector3.ProjectOnPlane(p.Tangent, sN);
        if (desired.sqrMagnitude < 1e-6f) desired = Vector3.ProjectOnPlane(Vector3.forward, sN);
        if (desired.sqrMagnitude < 1e-6f) desired = Vector3.ProjectOnPlane(Vector3.right, sN);
        desired.Normalize();
        p.Tangent = desired;
        p.Normal = sN;
        p.Surface = sP;

        Vector3 finalL = sP + sN * PodHoverLocal();
        // Exponential smoothing that does not depend on frame rate. At 60 fps it closes 1 −
        // e^(−14/60) ≈ 21% of the remaining gap each frame.
        p.LocalPos = Vector3.Lerp(p.LocalPos, finalL, 1f - Mathf.Exp(-14f * dt));
        p.Root.localPosition = p.LocalPos;
        // The pod faces its travel direction, with up along the surface normal, and is eased
        // toward that pose at rate 10.
        p.Root.localRotation = Quaternion.Slerp(p.Root.localRotation,
            Quaternion.LookRotation(desired, sN), 1f - Mathf.Exp(-10f * dt));
    }

    private void UpdateTether(Pod p)
    {
        var drone = DroneForPod(p);
        if (drone == null || drone.Root == null || p.Tether == null) return;
        Vector3 a = drone.Root.position;
        Vector3 shipN = _ship.TransformDirection(p.Normal);
        // The tether ends half a pod radius out along the surface normal, not at the pod's centre.
        Vector3 b = p.Root.position + shipN * (_podWorldR * 0.5f);
        float dist = Vector3.Distance(a, b);
        // Control point of a quadratic Bezier curve. It is the midpoint raised along the normal by
        // 22% of the distance, plus a side-to-side sway along ship right.
        Vector3 arc = (a + b) * 0.5f + shipN * (dist * 0.22f)
                      + _ship.right * (Mathf.Sin(Time.time * 2.3f + p.Phase) * _u * 1.5f);
        if (_fxRefresh)
        {
            for (int i = 0; i < TetherPoints; i++) p.Jit[i] = UnityEngine.Random.insideUnitSphere;
            p.Tether.widthMultiplier = UnityEngine.Random.Range(0.8f, 1.25f);
        }
        for (int i = 0; i < TetherPoints; i++)
        {
            float u = i / (float)(TetherPoints - 1);
            float iu = 1f - u;
            // Standard quadratic Bezier curve, running from the drone at u = 0 to the pod at u =
            // 1.
            Vector3 pos = iu * iu * a + 2f * iu * u * arc + u * u * b;
            // Jitter is weighted by sin(π·u), so both endpoints stay attached and the middle
            // shakes most.
            pos += p.Jit[i] * (_u * 0.45f * Mathf.Sin(Mathf.PI * u));
            p.Tether.SetPosition(i, pos);
        }
    }

    private void UpdateDroneFx(DroneSlot slot, float t)
    {
        if (slot == null || slot.Root == null) return;
        if (slot.Light != null)
            slot.Light.intensity = 2.2f + 1.2f * Mathf.Abs(Mathf.Sin(t * 5f + slot.Phase));
        // Sparks are redrawn only on refresh frames and hold still in between.
        if (slot.Sparks == null || !_fxRefresh) return;
        Vector3 center = slot.Root.position;
        for (int i = 0; i < slot.Sparks.Length; i++)
        {
            var lr = slot.Sparks[i];
            if (lr == null) continue;
            // Each spark is skipped 35% of the time on a refresh, so the number visible varies.
            if (UnityEngine.Random.value < 0.35f) { lr.enabled = false; continue; }
            lr.enabled = true;
            Vector3 dir = UnityEngine.Random.onUnitSphere;
            // Each spark starts on a shell at 55% of the drone radius and reaches 0.7–1.6 radii
            // outward, with two interior points pushed opposite ways to make a zigzag.
            Vector3 p0 = center + dir * (_droneWorldR * 0.55f);
            float reach = _droneWorldR * UnityEngine.Random.Range(0.7f, 1.6f);
            Vector3 side = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
            lr.SetPosition(0, p0);
            lr.SetPosition(1, p0 + dir * (reach * 0.35f) + side * (reach * 0.18f * (UnityEngine.Random.value - 0.5f)));
            lr.SetPosition(2, p0 + dir * (reach * 0.7f) - side * (reach * 0.18f * (UnityEngine.Random.value - 0.5f)));
            lr.SetPosition(3, p0 + dir * reach);
        }
    }

    private void UpdatePodFx(Pod p)
    {
        float t = Time.time;
        // Pulse runs from 0 to 1. Working pods get a brighter light and stronger emission than
        // moving ones.
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 6f + p.Phase);
        if (p.Light != null) p.Light.intensity = (p.Working ? 4.5f : 3f) * (0.7f + 0.3f * pulse);
        if (p.Mat != null && p.Mat.HasProperty("_EmissionColor"))
            p.Mat.SetColor("_EmissionColor", p.Color * ((p.Working ? 2.6f : 1.8f) * (0.8f + 0.2f * pulse)));

        if (p.Kind == PodKind.Weld) UpdateWeld(p, t);
        else if (p.Kind == PodKind.Elec) UpdateElec(p);
        else UpdateTherm(p, t, pulse);
    }

    private void UpdateWeld(Pod p, float t)
    {
        Vector3 podPos = p.Root.position;

        Vector3 aimApprox;
        if (p.Working)
        {
            // While working, the aim circles the pod's surface point at 1.1 pod radii, at 5 rad/s.
            // While moving, it leads 1.5 radii ahead along the tangent.
            float ang = t * 5f + p.Phase;
            aimApprox = p.Surface + (Mathf.Cos(ang) * p.Tangent + Mathf.Sin(ang) * Vector3.Cross(p.Normal, p.Tangent)) * L(_podWorldR * 1.1f);
        }
        else
        {
            aimApprox = p.Surface + p.Tangent * L(_podWorldR * 1.5f);
        }
        Vector3 aimSurf; Vector3 aimN;
        SurfaceNear(aimApprox, out aimSurf, out aimN);
        // The aim point is snapped to the hull surface and lifted slightly off it.
        Vector3 aimWorld = _ship.TransformPoint(aimSurf + aimN * L(_podWorldR * 0.08f));
        Vector3 shipAimN = _ship.TransformDirection(aimN);

        // Beam pod → aim point; its width flickers on each refresh.
        var beam = p.Lines[0];
        beam.enabled = true;
        beam.SetPosition(0, podPos);
        beam.SetPosition(1, aimWorld);

        if (_fxRefresh)
        {
            // The beam follows the aim every frame, but its width and sparks change only on
            // refresh frames.
            beam.widthMultiplier = UnityEngine.Random.Range(0.6f, 1.3f);

            // Glowy surface sparks — these actually READ (emissive, big, short-lived).
            for (int i = 0; i < WeldSparkCount; i++)
            {
                var sp = p.Lines[1 + i];
                // Sparks show 85% of the time while working and 35% while moving.
                bool spurt = UnityEngine.Random.value < (p.Working ? 0.85f : 0.35f);
                sp.enabled = spurt;
                if (!spurt) continue;
                Vector3 outward = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, shipAimN);
                if (outward.sqrMagnitude < 1e-6f) outward = _ship.TransformDirection(p.Tangent); // degenerate: spray along the hull
                // Sparks spray sideways along the surface, tipped 0.3–0.9 of the normal outward.
                outward = (outward.normalized + shipAimN * UnityEngine.Random.Range(0.3f, 0.9f)).normalized;
                float reach = _podWorldR * UnityEngine.Random.Range(0.6f, 1.8f);
                sp.SetPosition(0, aimWorld);
                sp.SetPosition(1, aimWorld + outward * (reach * 0.5f) + shipAimN * (reach * 0.15f));
                sp.SetPosition(2, aimWorld + outward * reach);
            }
        }

        // Scorch trail — only the live end of the stroke is drawn.
        p.TrailTick += Time.deltaTime;
        // Trail points are sampled every 0.07 s and added only after the pod has moved more than
        // 0.15 pod radii.
        if (p.TrailTick >= 0.07f)
        {
            p.TrailTick = 0f;
            Vector3 laid = p.Surface + p.Normal * L(_podWorldR * 0.12f);
            float minStep = L(_podWorldR * 0.15f);
            if (p.Trail.Count == 0 || (p.Trail[p.Trail.Count - 1] - laid).sqrMagnitude > minStep * minStep)
            {
                p.Trail.Add(laid);
                // Beyond TrailMax the oldest point drops off, so only the most recent stretch of
                // the stroke stays visible.
                if (p.Trail.Count > TrailMax) p.Trail.RemoveAt(0);
            }
        }
        var tr = p.Lines[p.Lines.Length - 1];
        if (p.Trail.Count >= 2)
        {
            tr.enabled = true;
            // positionCount is resized to the stored trail on every frame.
            tr.positionCount = p.Trail.Count;
            for (int i = 0; i < p.Trail.Count; i++)
                tr.SetPosition(i, _ship.TransformPoint(p.Trail[i]));
        }
        else tr.enabled = false;
    }

    private void UpdateElec(Pod p)
    {
        // Bolts are redrawn as a whole only on refresh frames.
        if (!_fxRefresh) return;
        Vector3 podPos = p.Root.position;
        Vector3 shipN = _ship.TransformDirection(p.Normal);
        // This side axis is ship-local, like Tangent, because the bolt targets are built in
        // ship-local space before conversion.
        Vector3 shipS = Vector3.Cross(p.Normal, p.Tangent);
        for (int k = 0; k < BoltCount; k++)
        {
            var lr = p.Lines[k];
            bool fire = UnityEngine.Random.value < (p.Working ? 0.85f : 0.55f);
            lr.enabled = fire;
            if (!fire) continue;
            // A random direction around the pod and a reach of 1.4–3.2 pod radii pick a target on
            // the surface near that spot.
            float deg = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 dirT = Mathf.Cos(deg) * p.Tangent + Mathf.Sin(deg) * shipS;
            float reach = _podWorldR * UnityEngine.Random.Range(1.4f, 3.2f);
            Vector3 targetSurf; Vector3 targetN;
            SurfaceNear(p.Surface + dirT * L(reach), out targetSurf, out targetN);
            Vector3 end = _ship.TransformPoint(targetSurf + targetN * L(_podWorldR * 0.1f));
            Vector3 start = podPos + shipN * (_podWorldR * 0.2f);
            Vector3 flat = end - start;
            if (flat.sqrMagnitude < 1e-6f) flat = shipN;
            flat.Normalize();
            Vector3 side = Vector3.Cross(flat, shipN);
            if (side.sqrMagnitude < 1e-6f) side = _ship.TransformDirection(shipS);
            side.Normalize();
            for (int i = 0; i < 6; i++)
            {
                float u = i / 5f;
                Vector3 pos = Vector3.Lerp(start, end, u);
                // Only points 1–4 are jittered, by a sin(π·u) envelope, so the bolt stays attached
                // at both ends.
                if (i > 0 && i < 5)
                    pos += (side * ((UnityEngine.Random.value - 0.5f) * 2f) + shipN * UnityEngine.Random.value)
                           * (_podWorldR * 0.35f * Mathf.Sin(Mathf.PI * u));
                lr.SetPosition(i, pos);
            }
            lr.widthMultiplier = UnityEngine.Random.Range(0.7f, 1.4f);
        }
    }

    private void UpdateTherm(Pod p, float t, float pulse)
    {
        Vector3 podPos = p.Root.position;
        Vector3 shipS = Vector3.Cross(p.Normal, p.Tangent);
        float lift = L(_podWorldR * 0.12f);

        // Ring 0 breathes around 1.5 pod radii and ring 1 around 2.5. Their alphas follow the
        // pulse in opposite directions, and they rotate in opposite senses.
        for (int k = 0; k < 2; k++)
        {
            var ring = p.Lines[k];
            ring.enabled = true;
            float maxR = k == 0
                ? _podWorldR * (1.5f + 0.45f * Mathf.Sin(t * 2.4f + p.Phase))
                : _podWorldR * (2.5f + 0.7f * Mathf.Sin(t * 1.7f + p.Phase + 1.3f));
            float a = k == 0 ? (0.55f + 0.45f * pulse) : (0.35f + 0.3f * (1f - pulse));
            var col = p.Color; col.a = a;
            ring.startColor = col; ring.endColor = col;
            float phase = k == 0 ? t * 0.6f : -t * 0.4f; // counter-rotating cool/hot waves

            for (int i = 0; i < RingPoints; i++)
            {
                float ag = i / (float)RingPoints * Mathf.PI * 2f + phase;
                Vector3 dirT = Mathf.Cos(ag) * p.Tangent + Mathf.Sin(ag) * shipS;
                Vector3 s; Vector3 n;
                // Each ring point is projected onto the hull and lifted slightly, so the ring
                // follows surface curvature.
                SurfaceNear(p.Surface + dirT * L(maxR), out s, out n);
                ring.SetPosition(i, _ship.TransformPoint(s + n * lift));
            }
        }

        for (int k = 0; k < VeinCount; k++)
        {
            var vein = p.Lines[2 + k];
            vein.enabled = true;
            // Filaments are spread evenly around the pod and slowly rotate. Each runs pod →
            // midpoint → tip, with its length pulsing between 1.8 and 2.7 pod radii.
            float ag = k / (float)VeinCount * Mathf.PI * 2f + t * 0.35f + p.Phase;
            float maxL = _podWorldR * (1.8f + 0.9f * (0.5f + 0.5f * Mathf.Sin(t * 3.1f + k * 1.1f + p.Phase)));
            Vector3 dirT = Mathf.Cos(ag) * p.Tangent + Mathf.Sin(ag) * shipS;
            Vector3 airS; Vector3 airN;
            SurfaceNear(p.Surface + dirT * L(maxL * 0.5f), out airS, out airN);
            Vector3 farS; Vector3 farN;
            SurfaceNear(p.Surface + dirT * L(maxL), out farS, out farN);
            vein.SetPosition(0, podPos);
            vein.SetPosition(1, _ship.TransformPoint(airS + airN * (lift * 1.25f)));
            vein.SetPosition(2, _ship.TransformPoint(farS + farN * lift));
        }
    }

    // --------------------------------------------------------------- misc

    private static Transform SpawnDroneMesh(Transform ship, string tag)
    {
        GameObject clone = null;
        if (clone == null)
        {
            // Tries the drone prefab from Resources, and if it is absent builds a primitive drone
            // instead.
            var prefab = Resources.Load<GameObject>("SPARK/P_Oblivion_Drone_01");
            if (prefab != null) clone = UnityEngine.Object.Instantiate(prefab);
        }
        if (clone == null) clone = BuildFallbackDrone();

        clone.name = "Spark_RepairDrone_" + tag;
        // The world position kept by this parenting is overwritten at once by
        // EmergeDroneFromHatch.
        clone.transform.SetParent(ship, true);
        StripCombat(clone);
        return clone.transform;
    }

    private static GameObject BuildFallbackDrone()
    {
        // Body: capsule laid along +Z; Wing: flat cube across it.
        var root = new GameObject("Spark_RepairDrone_Inspect");
        var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.name = "Body";
        UnityEngine.Object.Destroy(body.GetComponent<Collider>());
        body.transform.SetParent(root.transform, false);
        // A 90° turn about x lays the capsule's long axis along +Z.
        body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        body.transform.localScale = new Vector3(0.35f, 1f, 0.35f);
        var wing = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wing.name = "Wing";
        UnityEngine.Object.Destroy(wing.GetComponent<Collider>());
        wing.transform.SetParent(root.transform, false);
        wing.transform.localPosition = Vector3.zero;
        wing.transform.localScale = new Vector3(1.6f, 0.08f, 0.45f);

        var dark = new Color(0.25f, 0.70f, 0.45f, 1f);
        ApplyColor(body, dark);
        ApplyColor(wing, dark);
        return root;
    }

    // The fallback drones' parts are all one colour and share one material, so sessions do not
    // pile materials up.
    private static Material _fallbackMat;

    private static void ApplyColor(GameObject go, Color c)
    {
        var mr = go.GetComponent<MeshRenderer>();
        if (mr == null) return;
        var sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
        // The material is created once and shared. Setting its colour changes every renderer that
        // uses it.
        if (_fallbackMat == null) _fallbackMat = new Material(sh);
        var mat = _fallbackMat;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
    }

    private static void StripCombat(GameObject go)
    {
        foreach (var gst in go.GetComponentsInChildren<SparkGunSightTarget>(true))
            if (gst != null) UnityEngine.Object.Destroy(gst);
        // No collision/physics during the visual, but healing happens on the hull.
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            if (rb != null) UnityEngine.Object.Destroy(rb);
        // Colliders are disabled and rigidbodies removed, so the drone has no physics during the
        // visual.
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
            if (col != null) col.enabled = false;
        // Lights on the drone are turned off; BuildDroneFx adds the controller's own light after
        // parking.
        foreach (var l in go.GetComponentsInChildren<Light>(true))
            if (l != null) l.enabled = false;
    }

    private static Bounds EncapsulateShip(Transform ship)
    {
        var rends = ship.GetComponentsInChildren<MeshRenderer>(true);
        // With no usable renderers the result is a 2-unit box at the ship's position.
        Bounds b = new Bounds(ship.position, Vector3.one * 2f);
        bool has = false;
        for (int i = 0; i < rends.Length; i++)
        {
            var r = rends[i];
            if (r == null || !r.enabled) continue;
            string n = r.name;
            // The controller's own objects and hull effects are excluded by name prefix, so they
            // do not enlarge the measured ship.
            if (n.StartsWith("Spark_Repair") || n.StartsWith("HullScorch") || n.StartsWith("Spark_Mimic")) continue;
            if (!has) { b = r.bounds; has = true; }
            else b.Encapsulate(r.bounds);
        }
        return b;
    }

    private static void MatchSpan(Transform t, float worldSpan)
    {
        // Scale is reset first so the bounds are measured at unit scale and the ratio comes out
        // right.
        t.localScale = Vector3.one;
        var rends = t.GetComponentsInChildren<Renderer>(true);
        if (rends == null || rends.Length == 0) { t.localScale = Vector3.one * worldSpan; return; }
        Bounds b = rends[0].bounds;
        for (int i = 1; i < rends.Length; i++)
            if (rends[i] != null && rends[i].enabled) b.Encapsulate(rends[i].bounds);
        float max = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        if (max < 0.01f) max = 1f;
        // For example, a largest world size of 4 with a target of 6.4 gives a uniform scale of
        // 1.6.
        t.localScale = Vector3.one * (worldSpan / max);
    }

    private void OnDestroy()
    {
        // Drones sit under the ship, not the controller, so they must be destroyed explicitly.
        // Code-made materials are also released here.
        for (int i = 0; i < DroneCount; i++)
            if (_drones[i] != null && _drones[i].Root != null) Destroy(_drones[i].Root.gameObject);
        if (_fxRoot != null) Destroy(_fxRoot.gameObject);
        if (_fxMat != null) Destroy(_fxMat);
        if (_pods != null)
        {
            for (int i = 0; i < _pods.Length; i++)
            {
                if (_pods[i] != null && _pods[i].Mat != null) Destroy(_pods[i].Mat);
            }
        }
    }

    // -------- ship-surface map: where each kind is allowed to work -----------

    private class HullMap
    {
        /// <summary>
        /// A 24 × 48 grid of 1152 cells, each covering 7.5° of latitude and 7.5° of longitude
        /// around Center.
        /// </summary>
        private const int Lat = 24;
        private const int Lon = 48;
        /// <summary>
        /// Caps how many vertices are baked. Meshes past the cap are ignored.
        /// </summary>
        private const int MaxVerts = 32000;

        /// <summary>
        /// Center, Size and ExtY are ship-local, taken from the baked vertices, or from the world
        /// bounds when too few vertices are found.
        /// </summary>
        public Vector3 Center;
        public Vector3 Size;
        public float ExtY;
        /// <summary>
        /// Radius and normal arrays exist only in grid mode. In ellipsoid mode Sample uses _ext
        /// instead.
        /// </summary>
        private float[] _r;          // ship cap radius per direction cell
        private Vector3[] _n;        // outward ship normal per direction cell
        private Vector3 _ext = Vector3.one;
        private bool _ok;

        public bool Ok { get { return _ok; } }

        public static HullMap Build(Transform ship, Bounds worldBounds, float lossy)
        {
            var map = new HullMap();
            var bakedV = new List<Vector3>(8192);
            var bakedN = new List<Vector3>(65536);
            var tmpV = new List<Vector3>();
            var tmpN = new List<Vector3>();

            Matrix4x4 w2l = ship.worldToLocalMatrix;
            Vector3 glo = Vector3.positiveInfinity, ghi = Vector3.negativeInfinity;
            foreach (var mf in ship.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || !mf.gameObject.activeInHierarchy) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;
                // keepDeck is true here, so the deck and bay count as hull for the surface map,
                // unlike in HullTopAt.
                if (SkipHull(mf.transform, ship, true)) continue;
                Mesh mesh = mf.sharedMesh;
                if (mesh == null) continue;
                if (!mesh.isReadable && !Application.isEditor) continue;
                try { mesh.GetVertices(tmpV); mesh.GetNormals(tmpN); }
                catch (Exception) { continue; }
                Matrix4x4 m2l = w2l * mf.transform.localToWorldMatrix;
                // Normals are used only when the mesh supplies one per vertex; otherwise zero is
                // stored and the radial direction is used later.
                bool hasN = tmpN.Count == tmpV.Count;
                for (int i = 0; i < tmpV.Count && bakedV.Count < MaxVerts; i++)
                {
                    Vector3 p = m2l.MultiplyPoint3x4(tmpV[i]);
                    bakedV.Add(p);
                    bakedN.Add(hasN ? m2l.MultiplyVector(tmpN[i]) : Vector3.zero);
                    glo = Vector3.Min(glo, p);
                    ghi = Vector3.Max(ghi, p);
                }
                if (bakedV.Count >= MaxVerts) break;
            }

            // Fewer than 16 vertices puts the map in ellipsoid mode, built from world bounds
            // converted to ship-local extents.
            if (bakedV.Count < 16)
            {
                map.Center = ship.InverseTransformPoint(worldBounds.center);
                map._ext = worldBounds.extents / Mathf.Max(1e-4f, lossy);
                map._ext = Vector3.Max(map._ext, Vector3.one * 0.01f);
                map.Size = map._ext * 2f;
                map.ExtY = map._ext.y;
                map._ok = false;
                return map;
            }

            map.Center = (glo + ghi) * 0.5f;
            map._ext = Vector3.Max((ghi - glo) * 0.5f, Vector3.one * 0.01f);
            map.Size = map._ext * 2f;
            map.ExtY = map._ext.y;
            map._r = new float[Lat * Lon];
            map._n = new Vector3[Lat * Lon];
            bool[] has = new bool[Lat * Lon];

            for (int i = 0; i < bakedV.Count; i++)
            {
                Vector3 rel = bakedV[i] - map.Center;
                float rmag = rel.magnitude;
                if (rmag < 1e-4f) continue;
                Vector3 d = rel / rmag;
                int j = CellOf(d);
                // Each cell keeps its farthest vertex, so the grid traces the outer shell of the
                // ship.
                if (rmag > map._r[j])
                {
                    map._r[j] = rmag;
                    Vector3 vn = bakedN[i];
                    // A normal facing inward or missing falls back to the radial direction.
                    // Otherwise it is 70% mesh normal blended with 30% radial.
                    if (vn.sqrMagnitude < 1e-6f || Vector3.Dot(vn.normalized, d) < 0.05f) vn = d;
                    else vn = (vn.normalized * 0.7f + d * 0.3f).normalized;
                    map._n[j] = vn;
                    has[j] = true;
                }
            }

            // Spikes are removed before filling holes, so outliers do not spread into empty cells.
            map.Despike(has);
            map.Dilate(has);
            map._ok = true;
            return map;
        }

        /// <summary>Rebuild/hull VLS subtrees — not repair emitters.</summary>
        public static bool SkipHull(Transform t, Transform ship, bool keepDeck)
        {
            // Walks from the mesh up to the ship, skipping effect subtrees and every Spark_
            // subtree except the deck and bay when keepDeck is set.
            for (Transform p = t; p != null && p != ship; p = p.parent)
            {
                string n = p.name;
                if (n.StartsWith("HullScorch") || n.StartsWith("HullSmoke") || n.StartsWith("Mimic"))
                    return true;
                if (n.StartsWith("Spark_"))
                {
                    if (keepDeck && (n == VlsDeckName || n == BayRootName))
                        continue;
                    return true;
                }
            }
            return false;
        }

        private static int CellOf(Vector3 d)
        {
            float colat = Mathf.Acos(Mathf.Clamp(d.y, -1f, 1f));
            float lonv = Mathf.Atan2(d.z, d.x);
            // Colatitude is 0 at +y. For example, (0, 1, 0) maps to row 0, column 24, index 24,
            // and (1, 0, 0) maps to row 12, column 24, index 600.
            int j = Mathf.Clamp((int)(colat / Mathf.PI * Lat), 0, Lat - 1);
            int i = Mathf.Clamp((int)((lonv + Mathf.PI) / (2f * Mathf.PI) * Lon), 0, Lon - 1);
            return j * Lon + i;
        }

        private static Vector3 CellDir(int j, int i)
        {
            // The cell's centre direction, the inverse of CellOf.
            float colat = (j + 0.5f) / Lat * Mathf.PI;
            float lonv = (i + 0.5f) / Lon * 2f * Mathf.PI - Mathf.PI;
            float s = Mathf.Sin(colat);
            return new Vector3(s * Mathf.Cos(lonv), Mathf.Cos(colat), s * Mathf.Sin(lonv));
        }

        private void Despike(bool[] has)
        {
            // Reads come from _r while writes go to a copy, so one clamp cannot cascade into its
            // neighbours.
            var clean = (float[])_r.Clone();
            for (int j = 0; j < Lat; j++)
            {
                for (int i = 0; i < Lon; i++)
                {
                    int idx = j * Lon + i;
                    if (!has[idx]) continue;
                    float sum = 0f;
                    int cnt = 0;
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int jj = j + dj;
                        if (jj < 0 || jj >= Lat) continue;
                        for (int di = -1; di <= 1; di++)
                        {
                            if (dj == 0 && di == 0) continue;
                            // Longitude wraps around; latitude stops at the poles.
                            int ii = (i + di + Lon) % Lon;
                            int idx2 = jj * Lon + ii;
                            if (!has[idx2]) continue;
                            sum += _r[idx2];
                            cnt++;
                        }
                    }
                    if (cnt < 3) continue;
                    // Needs at least three filled neighbours. A cell above 1.3 × their mean is
                    // clamped, so neighbours averaging 10 clamp a 15 down to 13.
                    float thresh = (sum / cnt) * 1.3f;
                    if (_r[idx] > thresh) clean[idx] = thresh;
                }
            }
            _r = clean;
        }

        private void Dilate(bool[] has)
        {
            // Up to 32 passes. Each pass fills every empty cell that has filled neighbours with
            // their mean radius and normal, using only the previous pass's values, so fill grows
            // one ring per pass.
            for (int pass = 0; pass < 32; pass++)
            {
                bool any = false;
                var r = (float[])_r.Clone();
                var n = (Vector3[])_n.Clone();
                var h = (bool[])has.Clone();
                for (int j = 0; j < Lat; j++)
                {
                    for (int i = 0; i < Lon; i++)
                    {
                        int idx = j * Lon + i;
                        if (has[idx]) continue;
                        float sum = 0f;
                        Vector3 nsum = Vector3.zero;
                        int cnt = 0;
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int jj = j + dj;
                            if (jj < 0 || jj >= Lat) continue;
                            for (int di = -1; di <= 1; di++)
                            {
                                if (dj == 0 && di == 0) continue;
                                int ii = (i + di + Lon) % Lon;
                                int idx2 = jj * Lon + ii;
                                if (!has[idx2]) continue;
                                sum += _r[idx2];
                                nsum += _n[idx2];
                                cnt++;
                            }
                        }
                        if (cnt == 0) continue;
                        r[idx] = sum / cnt;
                        n[idx] = nsum.sqrMagnitude > 1e-6f ? nsum.normalized : CellDir(j, i);
                        h[idx] = true;
                        any = true;
                    }
                }
                _r = r;
                _n = n;
                has = h;
                if (!any) break;
            }

            // Cells still empty after dilation get half the extent vector's length. For example,
            // extents (5, 2, 10) give √129 / 2 ≈ 5.68.
            float fallbackR = _ext.magnitude * 0.5f;
            for (int j = 0; j < Lat; j++)
                for (int i = 0; i < Lon; i++)
                {
                    int idx = j * Lon + i;
                    if (!has[idx]) { _r[idx] = fallbackR; _n[idx] = CellDir(j, i); }
                }
        }

        public void Sample(Vector3 dir, out Vector3 pos, out Vector3 normal)
        {
            if (dir.sqrMagnitude < 1e-8f) dir = Vector3.up;
            dir.Normalize();
            if (!_ok)
            {
                const float eps = 1e-8f;
                float ax = _ext.x, ay = _ext.y, az = _ext.z;
                // Ellipsoid mode: the ray from the centre meets the ellipsoid with semi-axes _ext
                // at r = 1 / √(Σ d² / a²). For extents (2, 1, 4) and direction up, r = 1.
                float denom = dir.x * dir.x / (ax * ax) + dir.y * dir.y / (ay * ay) + dir.z * dir.z / (az * az);
                float rs = 1f / Mathf.Sqrt(Mathf.Max(eps, denom));
                pos = Center + dir * rs;
                normal = new Vector3(dir.x / (ax * ax), dir.y / (ay * ay), dir.z / (az * az)).normalized;
                return;
            }
            float colat = Mathf.Acos(Mathf.Clamp(dir.y, -1f, 1f));
            float lonv = Mathf.Atan2(dir.z, dir.x);
            // The half-cell shift makes interpolation run between cell centres rather than cell
            // edges.
            float jf = colat / Mathf.PI * Lat - 0.5f;
            float iff = (lonv + Mathf.PI) / (2f * Mathf.PI) * Lon - 0.5f;
            int j0 = Mathf.FloorToInt(jf);
            float fj = jf - j0;
            // Latitude neighbours are clamped at the poles, while longitude neighbours wrap
            // around.
            int j1 = Mathf.Clamp(j0 + 1, 0, Lat - 1);
            j0 = Mathf.Clamp(j0, 0, Lat - 1);
            int i0 = Mathf.FloorToInt(iff);
            float fi = iff - i0;
            // The double modulo handles negative indices, turning −1 into 47.
            int i1 = ((i0 + 1) % Lon + Lon) % Lon;
            i0 = ((i0 % Lon) + Lon) % Lon;
            int k00 = j0 * Lon + i0, k01 = j0 * Lon + i1, k10 = j1 * Lon + i0, k11 = j1 * Lon + i1;
            float r = Mathf.Lerp(Mathf.Lerp(_r[k00], _r[k01], fi), Mathf.Lerp(_r[k10], _r[k11], fi), fj);
            Vector3 nrm = Vector3.Lerp(Vector3.Lerp(_n[k00], _n[k01], fi), Vector3.Lerp(_n[k10], _n[k11], fi), fj);
            // Bilinear blending can cancel opposing normals, so the sampling direction is used
            // when the result is near zero.
            if (nrm.sqrMagnitude < 1e-6f) nrm = dir;
            pos = Center + dir * r;
            normal = nrm.normalized;
        }
    }
}
