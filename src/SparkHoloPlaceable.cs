/*
 * Lets the player reposition the ship's cabin fixtures and saves their layout to a JSON file.
 * Chosen fixtures get a trigger BoxCollider and this component. One shared Tick per frame does the
 * work: with Ctrl held, a left click picks the smallest fixture under the cursor and arms it
 * (highlighted), mouse movement drags it in the camera plane, and the wheel pushes it along the
 * camera's forward axis. Releasing the drag or letting go of Ctrl writes every fixture's local
 * pose, the stored camera frames and the ship pose to two copies of the file. EnsureCabinFurniture
 * reapplies a saved layout by sibling-indexed path, with a fallback lookup by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

/// <summary>Cabin design: glow-outline armed holo panels; drag + wheel; layout is saved to disk.</summary>
[DefaultExecutionOrder(-20)]
[SelectionBase]
public class SparkHoloPlaceable : MonoBehaviour
{
    /// <summary>True while the player is dragging a fixture left/right or up/down.</summary>
    public static bool IsDragging { get; private set; }

    /// <summary>True while Ctrl-grab is active; the ship must not bind the wheel here.</summary>
    public static bool BlocksWheel => IsDragging || (_armed != null && IsCtrlHeld());

    /// <summary>
    /// Static frame stamp shared by all instances, so only the first Update in a frame runs Tick.
    /// It starts at -1 so it cannot match a real frame count before the first tick.
    /// </summary>
    private static int _tickFrame = -1;
    /// <summary>
    /// Shared buffer for RaycastNonAlloc in Pick. A ray that crosses more than 16 colliders keeps
    /// only the hits that fit.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    private const string CockpitDash = "P_Cockpit_Tech_02";
    private const string SwivelChair = "P_Chair_07";
    private const string LeftMonitor = "Spark_Holo_Left";
    private const string RightMonitor = "Spark_Holo_Right";
    private const string LeftSceneMonitor = "Spark_Scene_Holo_Left";
    private const string RightSceneMonitor = "Spark_Scene_Holo_Right";
    /// <summary>
    /// The same file name is written under Application.dataPath/SPARK/Flight and under
    /// Application.persistentDataPath, and both copies are read back.
    /// </summary>
    private const string LayoutFile = "spark_cabin_layout.json";

    /// <summary>
    /// The order matters. The dash must be found before the chairs, because chairs are chosen
    /// relative to it. Wiring comes before LoadLayout so the placeable components already exist
    /// when LoadLayout refreshes their _baseScale. RescueDash runs after the load, so a saved dash
    /// pose that is far off is replaced.
    /// </summary>
    public static void EnsureCabinFurniture(Transform ship)
    {
        if (ship == null) return;
        var dash = FindNamed(ship, CockpitDash);
        WirePlaceable(dash);
        Transform left, right;
        PickPilotChairs(ship, dash, out left, out right);
        WirePlaceable(left);
        WirePlaceable(right);
        LoadLayout(ship);
        RescueDash(ship);
        DestroySideMonitors(ship);
        HideHoloRadarDecor(ship);
    }

    /// <summary>Holo scan-target decor stays off unless it belongs to the ship radar.</summary>
    private static void HideHoloRadarDecor(Transform ship)
    {
        if (ship == null) return;
        // Walks the whole hierarchy, inactive objects included, and matches name substrings
        // without regard to case.
        var all = ship.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var t = all[i];
            if (t == null || t == ship) continue;
            string n = t.name;
            bool decor = n.IndexOf("Radar_Part", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("FlashRed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("Holo_Target", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!decor) continue;
            // Decor under the ship radar is left alone. Only the rest is switched off.
            if (SparkShipRadar.IsUnderShipRadar(t)) continue;
            // Checks activeSelf first so objects that are already inactive are not touched again.
            if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Layout paths with this prefix belong to panels parented to the main camera, not to the ship.
    /// ApplySceneSensorLayout strips the prefix and looks up the remainder under the camera.
    /// </summary>
    private const string SceneSensorPrefix = "@cam/";

    private static void DestroySideMonitors(Transform ship)
    {
        SparkSceneSensorPanels.DestroySensors(Camera.main, ship);
    }

    /// <summary>If only the dash spawned (side panels on the hull), snap it back under the windows.</summary>
    private static void RescueDash(Transform ship)
    {
        var dash = FindNamed(ship, CockpitDash);
        if (dash == null) return;
        // Fixed local pose the dash is snapped back to.
        var want = new Vector3(-0.079833984f, 5.6309996f, -33.56897f);
        // Dashes within 10 units of that pose (sqrMagnitude at most 100) are kept. For example, a
        // dash 6 units off stays where it is, while one 11 units off is reset in position,
        // rotation and uniform scale.
        if ((dash.localPosition - want).sqrMagnitude <= 100f) return;
        dash.localPosition = want;
        dash.localRotation = Quaternion.identity;
        dash.localScale = new Vector3(1.1027218f, 1.1027218f, 1.1027218f);
    }

    private static void SnapSideMonitors(Transform ship)
    {
        // Positions are expressed in _Props space when that object exists, otherwise in ship
        // space.
        var sceneRoot = FindNamed(ship, "_Props");
        if (sceneRoot == null) sceneRoot = ship;
        var dash = FindNamed(ship, CockpitDash);
        Transform chairL, chairR;
        PickPilotChairs(ship, dash, out chairL, out chairR);
        ApplySideMonitor(ship, sceneRoot, LeftMonitor, -1f, chairL);
        ApplySideMonitor(ship, sceneRoot, RightMonitor, 1f, chairR);
    }

    private static void ApplySideMonitor(Transform ship, Transform sceneRoot, string name, float xSign, Transform chair)
    {
        var pivot = FindNamed(ship, name);
        if (pivot == null) return;

        // Default flank position; coordinates in prop space.
        var local = new Vector3(xSign * 2.85f, 6.55f, -31.15f);
        // With a chair, the monitor sits 1.75 units outward on the xSign side, 1.2 up and 0.2
        // back. For a left chair (xSign -1) at (-2, 5, -31), that gives (-3.75, 6.2, -31.2).
        if (chair != null)
        {
            var c = sceneRoot.InverseTransformPoint(chair.position);
            local = new Vector3(c.x + xSign * 1.75f, c.y + 1.2f, c.z - 0.2f);
        }

        // The yaw is mirrored by xSign: the left monitor gets +75 degrees and the right one -75.
        var localRot = Quaternion.Euler(90f, -xSign * 75f, 0f);
        var localScale = new Vector3(1.6f, 0.32f, 2.4f);
        // When the pivot is not a direct child of sceneRoot, the pose is converted to world space
        // through sceneRoot so it lands in the same place. The scale is still applied locally.
        if (pivot.parent == sceneRoot)
        {
            pivot.localPosition = local;
            pivot.localRotation = localRot;
            pivot.localScale = localScale;
        }
        else
        {
            pivot.SetPositionAndRotation(sceneRoot.TransformPoint(local), sceneRoot.rotation * localRot);
            pivot.localScale = localScale;
        }

        WirePlaceable(pivot);
        EnsureMonitorRim(pivot);
        var col = pivot.GetComponent<BoxCollider>();
        var placeable = pivot.GetComponent<SparkHoloPlaceable>();
        // The collider is refitted after the new scale so its box matches the resized renderers.
        if (col != null && placeable != null) placeable.FitBoxToRenderers(col);
    }

    /// <summary>Cyan corner bracket on the outer corner of each side monitor so it reads as a screen.</summary>
    public static void EnsureMonitorRim(Transform root)
    {
        if (root == null) return;
        // Only the four named monitor objects get a rim; any other root returns at once.
        if (root.name != LeftMonitor && root.name != RightMonitor
            && root.name != LeftSceneMonitor && root.name != RightSceneMonitor) return;

        var screen = root.Find("Holo_Screen_01");
        // An earlier rim may sit under the root or under the screen. DestroyImmediate removes it
        // now, so repeated calls leave exactly one rim.
        var oldRim = root.Find("Spark_Holo_Rim");
        if (oldRim == null && screen != null) oldRim = screen.Find("Spark_Holo_Rim");
        if (oldRim != null) UnityEngine.Object.DestroyImmediate(oldRim.gameObject);

        Transform parent = screen != null ? screen : root;
        var go = new GameObject("Spark_Holo_Rim");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        // Default half extents, used when the screen has no mesh. The rim lies in the local XZ
        // plane, so the mesh's x and z extents are used, scaled by 0.9 and floored. For example,
        // extents.x of 1 gives halfW 0.9, and extents.x of 0.3 gives 0.27, which is raised to
        // 0.35.
        float halfW = 0.72f, halfH = 0.48f;
        if (screen != null)
        {
            var mf = screen.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                var b = mf.sharedMesh.bounds;
                halfW = Mathf.Max(0.35f, b.extents.x * 0.9f);
                halfH = Mathf.Max(0.3f, b.extents.z * 0.9f);
            }
        }

        // Only the cabin pair looks up a chair; the scene monitors keep chair as null.
        Transform chair = null;
        if (root.name == LeftMonitor || root.name == RightMonitor)
        {
            var ship = root.root;
            var dash = FindNamed(ship, CockpitDash);
            Transform left, right;
            PickPilotChairs(ship, dash, out left, out right);
            chair = root.name == LeftMonitor ? left : right;
        }

        // The anchor is the chair when there is one. Otherwise it is the point on the parent's x =
        // 0 line at the root's own height and depth, or the root position when there is no parent.
        var anchorWp = chair != null ? chair.position : root.parent != null
            ? root.parent.TransformPoint(new Vector3(0f, root.localPosition.y, root.localPosition.z))
            : root.position;

        var corners = new[]
        {
            new Vector3(halfW, 0.03f,  halfH),
            new Vector3(halfW, 0.03f, -halfH),
            new Vector3(-halfW, 0.03f,  halfH),
            new Vector3(-halfW, 0.03f, -halfH)
        };
        // The bracket goes on whichever of the four corners lies closest to the anchor in world
        // space.
        int outer = 0;
        float bestAnchorD = float.MaxValue;
        for (int c = 0; c < corners.Length; c++)
        {
            float ad = (parent.TransformPoint(corners[c]) - anchorWp).sqrMagnitude;
            if (ad < bestAnchorD) { bestAnchorD = ad; outer = c; }
        }

        var outerLocal = corners[outer];
        // The arm is 28% of the shorter half extent; the defaults 0.72 and 0.48 give 0.1344. inX
        // and inZ point from the chosen corner back toward the center.
        float arm = Mathf.Min(halfW, halfH) * 0.28f;
        var inX = new Vector3(Mathf.Sign(-outerLocal.x) * arm, 0f, 0f);
        var inZ = new Vector3(0f, 0f, Mathf.Sign(-outerLocal.z) * arm);

        // Three local-space points draw an L shape: the end of the x arm, the corner, then the end
        // of the z arm. Because the points are local, the bracket follows the screen when it
        // moves.
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = false;
        lr.loop = false;
        lr.positionCount = 3;
        lr.numCornerVertices = 2;
        lr.numCapVertices = 2;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.allowOcclusionWhenDynamic = false;
        lr.sharedMaterial = RimMaterial();
        var rimColor = new Color(0.25f, 1f, 0.95f, 0.85f);
        lr.startColor = rimColor;
        lr.endColor = rimColor;
        lr.widthMultiplier = 0.005f;
        lr.SetPosition(0, outerLocal + inX);
        lr.SetPosition(1, outerLocal);
        lr.SetPosition(2, outerLocal + inZ);
    }

    /// <summary>
    /// One material is built on first use and shared by every rim. The shader falls back through
    /// three names in turn, and each color or surface property is set only if the shader has it.
    /// </summary>
    private static Material RimMaterial()
    {
        if (_rimMat != null) return _rimMat;
        var sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        _rimMat = new Material(sh);
        var c = new Color(0.25f, 1f, 0.95f, 0.85f);
        if (_rimMat.HasProperty("_BaseColor")) _rimMat.SetColor("_BaseColor", c);
        if (_rimMat.HasProperty("_Color")) _rimMat.SetColor("_Color", c);
        if (_rimMat.HasProperty("_Surface")) _rimMat.SetFloat("_Surface", 1f);
        return _rimMat;
    }

    private static Material _rimMat;

    /// <summary>Camera frame stored with the saved layout.</summary>
    public static void SetCameraFrame(Vector3 localPos, Quaternion localRot)
    {
        // Held only in static fields until SaveLayout writes it to the file. LoadLayout fills it
        // from the file.
        _camSaved = true;
        _camPos = localPos;
        _camRot = localRot;
    }

    /// <summary>
    /// Only the flag is cleared; the stored values stay but are no longer reported.
    /// </summary>
    public static void ClearCameraFrame() { _camSaved = false; }

    /// <summary>
    /// Both out values are always assigned, even when the method returns false, so callers must
    /// check the return value.
    /// </summary>
    public static bool TryGetCameraFrame(out Vector3 localPos, out Quaternion localRot)
    {
        localPos = _camPos;
        localRot = _camRot;
        return _camSaved;
    }

    private static bool _camSaved;
    private static Vector3 _camPos;
    private static Quaternion _camRot = Quaternion.identity;

    /// <summary>
    /// Chase-camera frame. It follows the same save and load path as the camera frame above, but
    /// SaveLayout's clearCamera option does not reset it.
    /// </summary>
    private static bool _chaseCamSaved;
    private static Vector3 _chaseCamPos;
    private static Quaternion _chaseCamRot = Quaternion.identity;

    /// <summary>Chase camera frame stored with the saved layout.</summary>
    public static void SetChaseCameraFrame(Vector3 localPos, Quaternion localRot)
    {
        _chaseCamSaved = true;
        _chaseCamPos = localPos;
        _chaseCamRot = localRot;
    }

    public static void ClearChaseCameraFrame() { _chaseCamSaved = false; }

    public static bool TryGetChaseCameraFrame(out Vector3 localPos, out Quaternion localRot)
    {
        localPos = _chaseCamPos;
        localRot = _chaseCamRot;
        return _chaseCamSaved;
    }

    /// <summary>
    /// The collider is made a trigger so it produces no collisions. Pick's raycast still hits it
    /// because it includes triggers. An existing BoxCollider is reused rather than duplicated.
    /// </summary>
    private static void WirePlaceable(Transform t)
    {
        if (t == null) return;
        var col = t.GetComponent<BoxCollider>();
        if (col == null) col = t.gameObject.AddComponent<BoxCollider>();
        col.isTrigger = true;
        if (t.GetComponent<SparkHoloPlaceable>() == null) t.gameObject.AddComponent<SparkHoloPlaceable>();
    }

    /// <summary>
    /// Checks the root itself first, then returns the first match in GetComponentsInChildren order,
    /// inactive objects included.
    /// </summary>
    private static Transform FindNamed(Transform root, string name)
    {
        if (root == null) return null;
        if (root.name == name) return root;
        var all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
            if (all[i] != null && all[i].name == name) return all[i];
        return null;
    }

    /// <summary>Left/right consoles = nearest P_Chair_07 to either side of the dash, not scene-wide extremes.</summary>
    private static void PickPilotChairs(Transform ship, Transform dash, out Transform left, out Transform right)
    {
        left = null;
        right = null;
        if (ship == null) return;
        var anchor = dash != null ? dash : ship;
        float bestL = float.MaxValue;
        float bestR = float.MaxValue;
        foreach (var t in ship.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || t.name != SwivelChair) continue;
            var p = anchor.InverseTransformPoint(t.position);
            float d = p.sqrMagnitude;
            if (p.x < 0f && d < bestL) { bestL = d; left = t; }
            else if (p.x > 0f && d < bestR) { bestR = d; right = t; }
        }
    }

    /// <summary>
    /// Combines the world-axis bounds of the active renderers, then turns that size into local
    /// units by dividing by lossyScale. The divisor is floored at 0.0001 to avoid dividing by zero.
    /// Finally 0.2 is added, which is 0.1 on each side.
    /// </summary>
    public void FitBoxToRenderers(BoxCollider box)
    {
        var rs = GetComponentsInChildren<Renderer>();
        if (rs == null || rs.Length == 0) return;
        var b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) if (rs[i] != null) b.Encapsulate(rs[i].bounds);
        var ls = transform.lossyScale;
        box.center = transform.InverseTransformPoint(b.center);
        box.size = new Vector3(
            Mathf.Abs(b.size.x / Mathf.Max(0.0001f, Mathf.Abs(ls.x))),
            Mathf.Abs(b.size.y / Mathf.Max(0.0001f, Mathf.Abs(ls.y))),
            Mathf.Abs(b.size.z / Mathf.Max(0.0001f, Mathf.Abs(ls.z))));
        box.size += Vector3.one * 0.2f;
    }

    /// <summary>
    /// The one fixture currently selected. It is static, so at most one fixture is armed at a time
    /// across all instances.
    /// </summary>
    private static SparkHoloPlaceable _armed;

    /// <summary>True while Ctrl-grab may take the click.</summary>
    public static bool BlocksClick() => IsCtrlHeld() || IsDragging || _armed != null;

    /// <summary>
    /// Reads the Input System keyboard when one exists and also falls back to the legacy Input
    /// class.
    /// </summary>
    public static bool IsCtrlHeld()
    {
        if (Keyboard.current != null)
        {
            if (Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed)
                return true;
        }
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    /// <summary>
    /// Fits any existing box and caches the renderers, base colors and scale before any highlight
    /// can change them. It also removes a leftover outline child.
    /// </summary>
    private void Awake()
    {
        var col = GetComponent<BoxCollider>();
        if (col != null) FitBoxToRenderers(col);
        CacheRenderers();
        var old = transform.Find("Spark_Place_Outline");
        if (old != null) Destroy(old.gameObject);
    }

    private Camera _cam;
    private bool _lit;
    private Vector3 _baseScale;
    private Renderer[] _renderers;
    private Color[] _baseColors;
    private string[] _colorProps;

    /// <summary>
    /// Disarming here means a disabled fixture cannot stay armed. Release also saves if a drag was
    /// in progress.
    /// </summary>
    private void OnDisable()
    {
        if (_armed == this) Release();
    }

    /// <summary>
    /// Play mode only. Every instance calls this, but the shared stamp limits Tick to one run per
    /// frame.
    /// </summary>
    private void Update()
    {
        if (!Application.isPlaying) return;
        if (Time.frameCount == _tickFrame) return;
        _tickFrame = Time.frameCount;
        Tick();
    }

    /// <summary>
    /// Releasing Ctrl, or the pilot help being open, disarms the fixture. A locked cursor returns
    /// without releasing, so the armed fixture stays armed. HUD hover or HUD dragging also
    /// releases.
    /// </summary>
    private static void Tick()
    {
        if (!IsCtrlHeld() || SparkPilotHelp.IsOpen) { Release(); return; }
        // Hull hover must be released before Ctrl+LMB can grab cabin fixtures.
        if (Cursor.lockState == CursorLockMode.Locked) return;
        if (SparkPilotHud.IsPointerOverHud() || SparkPilotHud.IsHudDragging()) { Release(); return; }
        var cam = Camera.main;
        if (cam == null) return;

        // When a click hits nothing, the fixture armed earlier still begins a new drag.
        if (WasMouseDown())
        {
            var hit = Pick(cam);
            if (hit != null) Arm(hit, cam);
            if (_armed != null) _armed.BeginDrag(cam);
        }

        // The drag continues while the left button is held. The first frame after it stops saves
        // the layout once and clears the flag.
        if (IsDragging && _armed != null && MouseHeld()) _armed.Drag();
        else
        {
            if (IsDragging) SaveLayout();
            IsDragging = false;
        }
        // The wheel acts every frame while a fixture is armed, whether or not it is being dragged.
        if (_armed != null) _armed.ApplyScroll(cam);
    }

    /// <summary>
    /// Re-arming the same fixture keeps its highlight, because SetHighlight returns early when the
    /// state is unchanged.
    /// </summary>
    private static void Arm(SparkHoloPlaceable next, Camera cam)
    {
        if (_armed != null && _armed != next) _armed.SetHighlight(false);
        _armed = next;
        _armed._cam = cam;
        _armed.SetHighlight(true);
    }

    /// <summary>
    /// An active drag is saved before the state is cleared, so the last move is not lost.
    /// </summary>
    private static void Release()
    {
        if (IsDragging) SaveLayout();
        IsDragging = false;
        if (_armed == null) return;
        _armed.SetHighlight(false);
        _armed = null;
    }

    /// <summary>
    /// Every placeable instance runs this, so the layout can be written several times at quit.
    /// </summary>
    private void OnApplicationQuit()
    {
        SaveLayout();
    }

    private void BeginDrag(Camera cam)
    {
        _cam = cam;
        IsDragging = true;
    }

    /// <summary>
    /// Mouse delta times 0.004 moves the fixture along the camera's right and up axes, with each
    /// step capped at length 0.4 (0.16 is 0.4 squared). A delta of (50, 0) moves 0.2 to the right;
    /// a delta of (200, 0) would be 0.8 and is capped at 0.4.
    /// </summary>
    private void Drag()
    {
        if (_cam == null) return;
        var md = ReadMouseDelta();
        var move = (_cam.transform.right * md.x + _cam.transform.up * md.y) * 0.004f;
        if (move.sqrMagnitude > 0.16f) move = move.normalized * 0.4f;
        transform.position += move;
    }

    /// <summary>
    /// Values below 0.01 are ignored. The rest are clamped to ±1 and scaled by 0.04, so one frame
    /// moves the fixture at most 0.04 along the camera's forward axis.
    /// </summary>
    private void ApplyScroll(Camera cam)
    {
        if (cam == null) return;
        float raw = ReadScroll();
        if (Mathf.Abs(raw) < 0.01f) return;
        float push = Mathf.Clamp(raw, -1f, 1f) * 0.04f;
        transform.position += cam.transform.forward * push;
    }

    /// <summary>
    /// The ray starts 4 units behind the camera so colliders around the camera are still hit. It
    /// runs 90 units, across all layers, and includes triggers.
    /// </summary>
    private static SparkHoloPlaceable Pick(Camera cam)
    {
        var mouse = MousePos();
        var ray = cam.ScreenPointToRay(mouse);
        int n = Physics.RaycastNonAlloc(ray.origin - ray.direction * 4f, ray.direction, Hits, 90f, ~0, QueryTriggerInteraction.Collide);
        SparkHoloPlaceable best = null;
        float bestScore = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var p = Hits[i].collider != null ? Hits[i].collider.GetComponentInParent<SparkHoloPlaceable>() : null;
            if (p == null) continue;
            float sizeSq = Hits[i].collider.bounds.size.sqrMagnitude;
            // The score favors small colliders over near ones. A 1×1×1 box at distance 5 scores
            // 3×8+5 = 29, and beats a 4×2×2 box at distance 2, which scores 24×8+2 = 194.
            float score = sizeSq * 8f + Hits[i].distance;
            if (score < bestScore) { bestScore = score; best = p; }
        }
        if (best != null) return best;
        // When no collider is hit, the fallback picks the active placeable whose screen rectangle
        // contains the cursor and has the smallest area.
        float bestArea = float.MaxValue;
        var all = UnityEngine.Object.FindObjectsByType<SparkHoloPlaceable>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            float area;
            if (!ScreenContains(all[i], cam, mouse, out area)) continue;
            if (area >= bestArea) continue;
            best = all[i];
            bestArea = area;
        }
        return best;
    }

    /// <summary>
    /// Projects the eight corners of the bounds to the screen and skips those behind the camera.
    /// The cursor may fall up to 12 pixels outside the resulting rectangle. The reported area is
    /// floored at 1.
    /// </summary>
    private static bool ScreenContains(SparkHoloPlaceable p, Camera cam, Vector3 mouse, out float area)
    {
        area = float.MaxValue;
        var b = WorldBounds(p);
        if (cam.WorldToScreenPoint(b.center).z <= 0f) return false;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        var e = b.extents;
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            var s = cam.WorldToScreenPoint(corner);
            if (s.z <= 0f) continue;
            if (s.x < minX) minX = s.x;
            if (s.y < minY) minY = s.y;
            if (s.x > maxX) maxX = s.x;
            if (s.y > maxY) maxY = s.y;
        }
        const float pad = 12f;
        if (mouse.x < minX - pad || mouse.x > maxX + pad || mouse.y < minY - pad || mouse.y > maxY + pad) return false;
        area = Mathf.Max(1f, (maxX - minX) * (maxY - minY));
        return true;
    }

    /// <summary>
    /// Uses only the first renderer that GetComponentInChildren finds. Otherwise it uses the box
    /// collider, and as a last resort a unit box at the fixture's position.
    /// </summary>
    private static Bounds WorldBounds(SparkHoloPlaceable p)
    {
        var rs = p.GetComponentInChildren<Renderer>();
        if (rs != null) return rs.bounds;
        var col = p.GetComponent<BoxCollider>();
        if (col != null) return col.bounds;
        return new Bounds(p.transform.position, Vector3.one);
    }

    /// <summary>
    /// Includes inactive renderers. The base color is read from each sharedMaterial, preferring
    /// _BaseColor over _Color. A null entry in _colorProps marks a renderer that the highlight
    /// skips.
    /// </summary>
    private void CacheRenderers()
    {
        _renderers = GetComponentsInChildren<Renderer>(true);
        _baseColors = new Color[_renderers.Length];
        _colorProps = new string[_renderers.Length];
        for (int i = 0; i < _renderers.Length; i++)
        {
            var m = _renderers[i] != null ? _renderers[i].sharedMaterial : null;
            if (m != null && m.HasProperty("_BaseColor")) _colorProps[i] = "_BaseColor";
            else if (m != null && m.HasProperty("_Color")) _colorProps[i] = "_Color";
            else _colorProps[i] = null;
            _baseColors[i] = _colorProps[i] != null ? m.GetColor(_colorProps[i]) : Color.white;
        }
        _baseScale = transform.localScale;
    }

    /// <summary>Brightens the colors and scales up slightly while armed; restores both when released.</summary>
    private void SetHighlight(bool on)
    {
        if (on == _lit) return;
        if (on) _baseScale = transform.localScale;
        _lit = on;
        transform.localScale = on ? _baseScale * 1.08f : _baseScale;
        for (int i = 0; i < _renderers.Length; i++)
        {
            if (_renderers[i] == null || string.IsNullOrEmpty(_colorProps[i])) continue;
            var mat = _renderers[i].material;
            if (on)
            {
                var c = _baseColors[i];
                // For example, a base color of (0.2, 0.3, 0.4, 0.5) becomes (0.6, 0.88, 0.99,
                // 1.0), because each channel is capped at 1.
                mat.SetColor(_colorProps[i], new Color(
                    Mathf.Min(1f, c.r * 2.4f + 0.12f),
                    Mathf.Min(1f, c.g * 2.1f + 0.25f),
                    Mathf.Min(1f, c.b * 1.6f + 0.35f),
                    Mathf.Min(1f, Mathf.Max(c.a, 0.2f) * 2.2f)));
            }
            else mat.SetColor(_colorProps[i], _baseColors[i]);
        }
    }

    /// <summary>
    /// Legacy axis values are multiplied by 20 before Drag applies its own scaling.
    /// </summary>
    private static Vector2 ReadMouseDelta()
    {
        if (Mouse.current != null) return Mouse.current.delta.ReadValue();
        return new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 20f;
    }

    private static Vector3 MousePos()
    {
        if (Mouse.current != null) return Mouse.current.position.ReadValue();
        return Input.mousePosition;
    }

    private static bool WasMouseDown()
    {
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) return true;
        return Input.GetMouseButtonDown(0);
    }

    private static bool MouseHeld()
    {
        if (Mouse.current != null && Mouse.current.leftButton.isPressed) return true;
        return Input.GetMouseButton(0);
    }

    /// <summary>
    /// The legacy scroll value is multiplied by 120, so one notch of 1 becomes 120 and then clamps
    /// to 1 in ApplyScroll.
    /// </summary>
    private static float ReadScroll()
    {
        if (Mouse.current != null) return Mouse.current.scroll.ReadValue().y;
        return Input.mouseScrollDelta.y * 120f;
    }

    /// <summary>Save where the whole ship root sits (helm flight, dock preview/apply/release).</summary>
    public static void SaveShipPose(Transform ship)
    {
        if (ship == null) return;
        var wrap = ReadLayoutObject() ?? new SparkCabinLayout();
        if (wrap.items == null) wrap.items = new SparkCabinPose[0];
        if (!wrap.hasCam) TryCopyCameraFromDisk(wrap);
        if (!wrap.hasChaseCam) TryCopyChaseCameraFromDisk(wrap);
        wrap.hasShip = true;
        var p = ship.position;
        var r = ship.rotation;
        wrap.spx = p.x; wrap.spy = p.y; wrap.spz = p.z;
        wrap.sprx = r.x; wrap.spry = r.y; wrap.sprz = r.z; wrap.sprw = r.w;
        WriteLayoutFiles(wrap);
    }

    /// <summary>Restore last saved ship pose; false if none stored yet (caller keeps prefab placement).</summary>
    public static bool TryRestoreShipPose(Transform ship)
    {
        if (ship == null) return false;
        var wrap = ReadLayoutObject();
        if (wrap == null || !wrap.hasShip) return false;
        var rot = new Quaternion(wrap.sprx, wrap.spry, wrap.sprz, wrap.sprw);
        if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f) return false;
        ship.SetPositionAndRotation(new Vector3(wrap.spx, wrap.spy, wrap.spz), rot);
        return true;
    }

    /// <summary>
    /// The ship is the first ShuttleFlightController found; without one nothing is written.
    /// clearCamera resets the camera frame to an identity rotation and clears its flag. Otherwise
    /// the static frame is written only when one is set, and the file's existing value is kept. The
    /// item list is fully replaced on every save.
    /// </summary>
    public static void SaveLayout(bool clearCamera = false)
    {
        var fc = UnityEngine.Object.FindAnyObjectByType<ShuttleFlightController>();
        if (fc == null) return;
        var ship = fc.transform;
        var wrap = ReadLayoutObject() ?? new SparkCabinLayout();
        if (wrap.items == null) wrap.items = new SparkCabinPose[0];
        if (clearCamera)
        {
            wrap.hasCam = false;
            wrap.cx = wrap.cy = wrap.cz = 0f;
            wrap.crx = wrap.cry = wrap.crz = 0f;
            wrap.crw = 1f;
        }
        else if (_camSaved)
        {
            wrap.hasCam = true;
            wrap.cx = _camPos.x;
            wrap.cy = _camPos.y;
            wrap.cz = _camPos.z;
            wrap.crx = _camRot.x;
            wrap.cry = _camRot.y;
            wrap.crz = _camRot.z;
            wrap.crw = _camRot.w;
        }
        if (_chaseCamSaved)
        {
            wrap.hasChaseCam = true;
            wrap.chx = _chaseCamPos.x;
            wrap.chy = _chaseCamPos.y;
            wrap.chz = _chaseCamPos.z;
            wrap.chrx = _chaseCamRot.x;
            wrap.chry = _chaseCamRot.y;
            wrap.chrz = _chaseCamRot.z;
            wrap.chrw = _chaseCamRot.w;
        }
        var list = new List<SparkCabinPose>(32);
        CollectShipPlaceables(ship, list);
        CollectSceneSensorPlaceables(list);
        wrap.items = list.ToArray();
        WriteLayoutFiles(wrap);
    }

    /// <summary>
    /// Scene sensors and the two cabin monitors are left out by name. While a fixture is
    /// highlighted, its pre-highlight scale is saved, so a base scale of 1 is stored as 1, not
    /// 1.08.
    /// </summary>
    private static void CollectShipPlaceables(Transform ship, List<SparkCabinPose> list)
    {
        var all = ship.GetComponentsInChildren<SparkHoloPlaceable>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var p = all[i];
            if (p == null) continue;
            if (SparkSceneSensorPanels.IsSceneSensor(p)) continue;
            if (IsCabinSensorLeaf(p.name)) continue;
            var local = p.transform.localPosition;
            var localRot = p.transform.localRotation;
            var localScale = p._lit ? p._baseScale : p.transform.localScale;
            list.Add(new SparkCabinPose
            {
                path = RelPath(p.transform, ship),
                px = local.x, py = local.y, pz = local.z,
                rx = localRot.x, ry = localRot.y, rz = localRot.z, rw = localRot.w,
                sx = localScale.x, sy = localScale.y, sz = localScale.z
            });
        }
    }

    private static void CollectSceneSensorPlaceables(List<SparkCabinPose> list)
    {
    }

    private static string SceneSensorPath(string name)
    {
        return SceneSensorPrefix + name;
    }

    private static bool IsSceneSensorPath(string path)
    {
        return !string.IsNullOrEmpty(path) && path.StartsWith(SceneSensorPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only items with the camera prefix are applied. Each remainder is looked up under the main
    /// camera and marked as placed.
    /// </summary>
    public static void ApplySceneSensorLayout()
    {
        var wrap = ReadLayoutObject();
        if (wrap == null || wrap.items == null) return;
        var cam = Camera.main;
        if (cam == null) return;
        for (int i = 0; i < wrap.items.Length; i++)
        {
            var it = wrap.items[i];
            if (!IsSceneSensorPath(it.path)) continue;
            string name = it.path.Substring(SceneSensorPrefix.Length);
            var child = cam.transform.Find(name);
            if (child == null) continue;
            child.localPosition = new Vector3(it.px, it.py, it.pz);
            child.localRotation = new Quaternion(it.rx, it.ry, it.rz, it.rw);
            child.localScale = new Vector3(it.sx, it.sy, it.sz);
            var placeable = child.GetComponent<SparkHoloPlaceable>();
            if (placeable != null) placeable._baseScale = child.localScale;
            SparkSceneSensorPanels.MarkPlaced(name);
        }
    }

    /// <summary>
    /// Returns null both for a missing file and for JSON that fails to parse.
    /// </summary>
    private static SparkCabinLayout ReadLayoutObject()
    {
        string json = ReadLayoutJson();
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonUtility.FromJson<SparkCabinLayout>(json); }
        catch (Exception) { return null; }
    }

    private static bool TryCopyCameraFromDisk(SparkCabinLayout wrap)
    {
        var disk = ReadLayoutObject();
        if (disk == null || !disk.hasCam) return false;
        wrap.hasCam = true;
        wrap.cx = disk.cx; wrap.cy = disk.cy; wrap.cz = disk.cz;
        wrap.crx = disk.crx; wrap.cry = disk.cry; wrap.crz = disk.crz; wrap.crw = disk.crw;
        return true;
    }

    private static bool TryCopyChaseCameraFromDisk(SparkCabinLayout wrap)
    {
        var disk = ReadLayoutObject();
        if (disk == null || !disk.hasChaseCam) return false;
        wrap.hasChaseCam = true;
        wrap.chx = disk.chx; wrap.chy = disk.chy; wrap.chz = disk.chz;
        wrap.chrx = disk.chrx; wrap.chry = disk.chry; wrap.chrz = disk.chrz; wrap.chrw = disk.chrw;
        return true;
    }

    /// <summary>
    /// Writes the same indented JSON to both locations. Each write swallows its own exceptions, so
    /// a failure at one location does not stop the other.
    /// </summary>
    private static void WriteLayoutFiles(SparkCabinLayout wrap)
    {
        string json = JsonUtility.ToJson(wrap, true);
        string canonical = CanonicalLayoutPath();
        try
        {
            string dir = Path.GetDirectoryName(canonical);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(canonical, json);
        }
        catch (Exception) { }
        try { File.WriteAllText(Path.Combine(Application.persistentDataPath, LayoutFile), json); } catch (Exception) { }
    }

    /// <summary>
    /// Items that cannot be found by path fall back to a lookup by name. Loading refreshes
    /// _baseScale so a later unhighlight restores the loaded scale. A missing camera frame leaves
    /// the static camera frame unchanged, while a missing chase frame clears it.
    /// </summary>
    private static void LoadLayout(Transform ship)
    {
        if (ship == null) return;
        string json = ReadLayoutJson();
        if (string.IsNullOrEmpty(json)) return;
        // A damaged file is skipped like a missing one, so the rest of EnsureCabinFurniture still runs.
        SparkCabinLayout wrap;
        try { wrap = JsonUtility.FromJson<SparkCabinLayout>(json); }
        catch (Exception) { return; }
        if (wrap == null) return;
        if (wrap.items != null)
        for (int i = 0; i < wrap.items.Length; i++)
        {
            var it = wrap.items[i];
            if (IsSceneSensorPath(it.path)) continue;
            if (IsCabinSensorLeaf(LeafName(it.path))) continue;
            var t = FindPath(ship, it.path);
            if (t == null) t = FindFallback(ship, it);
            if (t == null) continue;
            t.localPosition = new Vector3(it.px, it.py, it.pz);
            t.localRotation = new Quaternion(it.rx, it.ry, it.rz, it.rw);
            t.localScale = new Vector3(it.sx, it.sy, it.sz);
            var placeable = t.GetComponent<SparkHoloPlaceable>();
            if (placeable != null) placeable._baseScale = t.localScale;
        }
        if (wrap.hasCam)
            SetCameraFrame(new Vector3(wrap.cx, wrap.cy, wrap.cz),
                new Quaternion(wrap.crx, wrap.cry, wrap.crz, wrap.crw));
        if (wrap.hasChaseCam)
            SetChaseCameraFrame(new Vector3(wrap.chx, wrap.chy, wrap.chz),
                new Quaternion(wrap.chrx, wrap.chry, wrap.chrz, wrap.chrw));
        else ClearChaseCameraFrame();
    }

    /// <summary>
    /// Preference order: the dataPath copy if it has a camera frame, then the persistent copy if it
    /// has one, then any non-empty dataPath copy, then the persistent copy. For example, if only
    /// the persistent file stores a camera frame, it wins.
    /// </summary>
    private static string ReadLayoutJson()
    {
        string disk = null, persist = null;
        string canonical = CanonicalLayoutPath();
        if (File.Exists(canonical))
        {
            try { disk = File.ReadAllText(canonical); } catch (Exception) { }
        }
        string p = Path.Combine(Application.persistentDataPath, LayoutFile);
        if (File.Exists(p))
        {
            try { persist = File.ReadAllText(p); } catch (Exception) { }
        }
        if (LayoutHasCam(disk)) return disk;
        if (LayoutHasCam(persist)) return persist;
        if (!string.IsNullOrEmpty(disk)) return disk;
        return persist;
    }

    private static bool LayoutHasCam(string json)
    {
        if (string.IsNullOrEmpty(json)) return false;
        try
        {
            var w = JsonUtility.FromJson<SparkCabinLayout>(json);
            return w != null && w.hasCam;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string CanonicalLayoutPath()
    {
        return Path.Combine(Application.dataPath, "SPARK", "Flight", LayoutFile);
    }

    private static bool IsCabinSensorLeaf(string name)
    {
        return name == LeftMonitor || name == RightMonitor;
    }

    /// <summary>
    /// The dash is found by name. A chair is the one whose local position is closest to the saved
    /// position. Other leaves get no fallback.
    /// </summary>
    private static Transform FindFallback(Transform ship, SparkCabinPose it)
    {
        string leaf = LeafName(it.path);
        if (IsCabinSensorLeaf(leaf)) return null;
        if (leaf == CockpitDash) return FindNamed(ship, leaf);
        if (leaf != SwivelChair) return null;
        Transform best = null;
        float bestD = float.MaxValue;
        Vector3 want = new Vector3(it.px, it.py, it.pz);
        foreach (var t in ship.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || t.name != SwivelChair) continue;
            float d = (t.localPosition - want).sqrMagnitude;
            if (d < bestD) { bestD = d; best = t; }
        }
        return best;
    }

    /// <summary>
    /// For example, "_Props#0/P_Chair_07#4" gives "P_Chair_07". Only the text after the last '#' is
    /// cut off.
    /// </summary>
    private static string LeafName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        int a = path.LastIndexOf('/');
        string seg = a >= 0 ? path.Substring(a + 1) : path;
        int h = seg.LastIndexOf('#');
        return h < 0 ? seg : seg.Substring(0, h);
    }

    private static Transform ShipOf(SparkHoloPlaceable p)
    {
        if (p == null) return null;
        var fc = p.GetComponentInParent<ShuttleFlightController>();
        return fc != null ? fc.transform : p.transform.root;
    }

    /// <summary>
    /// Builds name#siblingIndex segments from the ship down. A fixture under _Props (index 0) at
    /// index 4 becomes "_Props#0/P_Chair_07#4", and the ship itself gives "". A transform not under
    /// the ship includes ancestors up to the scene root.
    /// </summary>
    private static string RelPath(Transform t, Transform ship)
    {
        if (t == null || ship == null) return "";
        var stack = new List<string>();
        var walk = t;
        while (walk != null && walk != ship)
        {
            stack.Add(walk.name + "#" + walk.GetSiblingIndex());
            walk = walk.parent;
        }
        stack.Reverse();
        return string.Join("/", stack.ToArray());
    }

    /// <summary>
    /// For each segment, the child at the stored index is used when its name matches. Otherwise it
    /// takes the first child with that name. An index that fails to parse becomes 0, and a negative
    /// one goes straight to the name scan. One missing segment returns null.
    /// </summary>
    private static Transform FindPath(Transform ship, string path)
    {
        if (ship == null || string.IsNullOrEmpty(path)) return null;
        var cur = ship;
        foreach (string seg in path.Split('/'))
        {
            int hash = seg.LastIndexOf('#');
            string name = hash < 0 ? seg : seg.Substring(0, hash);
            int sib = 0;
            if (hash >= 0) int.TryParse(seg.Substring(hash + 1), out sib);
            Transform next = null;
            if (sib >= 0 && sib < cur.childCount && cur.GetChild(sib).name == name)
                next = cur.GetChild(sib);
            else
            {
                for (int i = 0; i < cur.childCount; i++)
                {
                    if (cur.GetChild(i).name != name) continue;
                    next = cur.GetChild(i);
                    break;
                }
            }
            if (next == null) return null;
            cur = next;
        }
        return cur;
    }
}
