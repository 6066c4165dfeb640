using MimicSpace;
using UnityEngine;

/// <summary>
/// Optional visual crawl bug — offset from shuttle-relative anchors on the hull.
/// </summary>
public class SparkMimicHullDriver : MonoBehaviour
{
    const string MimicPrefabPath = "Assets/Mimic/Prefabs/Mimic.prefab";
    const int AnchorCount = 8;

    Transform _ship;
    Mimic _mimic;
    Transform[] _anchors;
    int _anchorIndex;
    Vector3 _velocity;
    float _height = 0.9f;
    float _speed = 4.5f;
    Collider[] _shipCols;
    bool _crawlEnabled;

    public static SparkMimicHullDriver Spawn(Transform ship, Transform parent, bool startCrawl = true)
    {
        if (ship == null) return null;
        var go = new GameObject("Spark_MimicHull");
        go.transform.SetParent(parent != null ? parent : ship, false);
        var drv = go.AddComponent<SparkMimicHullDriver>();
        drv.Begin(ship, startCrawl);
        return drv;
    }

    public void SetCrawlEnabled(bool on)
    {
        _crawlEnabled = on;
        if (_mimic != null) _mimic.enabled = on;
    }

    public void SetVisualActive(bool on)
    {
        if (_mimic == null) return;
        _mimic.enabled = on && _crawlEnabled;
        var rends = _mimic.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rends.Length; i++)
            if (rends[i] != null) rends[i].enabled = on;
    }

    /// <summary>Place a bug at a position (orientation aligned to the given up direction).</summary>
    public void PlaceAt(Vector3 worldPos, Vector3 upHint)
    {
        if (_mimic == null) return;
        if (upHint.sqrMagnitude > 1e-4f)
            _mimic.surfaceUp = upHint.normalized;
        _mimic.transform.position = worldPos;
        Vector3 fwd = _ship != null ? _ship.forward : Vector3.forward;
        Vector3 tangent = Vector3.ProjectOnPlane(fwd, _mimic.SurfaceUp);
        if (tangent.sqrMagnitude > 1e-4f)
            _mimic.transform.rotation = Quaternion.LookRotation(tangent.normalized, _mimic.SurfaceUp);
    }

    public void SnapNear(Vector3 near) => StickAndOrient(near, instant: true);

    void Begin(Transform ship, bool startCrawl)
    {
        _ship = ship;
        _crawlEnabled = startCrawl;
        EnsureHullColliders(ship);
        _shipCols = ship.GetComponentsInChildren<Collider>(true);
        var bounds = EncapsulateShip(ship);
        float span = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        if (span < 1f) span = 40f;
        BuildAnchors(ship, bounds);
        _mimic = SpawnMimic(span);
        if (_mimic == null) return;

        _mimic.ignoreFootBodyOcclusion = true;
        _mimic.newLegRadius = Mathf.Clamp(span * 0.04f, 1.2f, 3.5f);
        _mimic.minLegDistance = _mimic.newLegRadius * 1.4f;
        _mimic.maxLegDistance = _mimic.newLegRadius * 2.1f;
        _height = Mathf.Clamp(span * 0.012f, 0.45f, 1.4f);
        _speed = Mathf.Clamp(span * 0.08f, 2.5f, 7f);
        var mv = _mimic.GetComponent<Movement>();
        if (mv != null) mv.enabled = false;
        _mimic.enabled = startCrawl;
        if (startCrawl)
            SnapToSurface();
    }

    Mimic SpawnMimic(float span)
    {
        GameObject prefab = null;
#if UNITY_EDITOR
        prefab = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(MimicPrefabPath);
        if (prefab != null) prefab = Object.Instantiate(prefab);
#endif
        if (prefab == null)
        {
            prefab = Resources.Load<GameObject>("SPARK/Mimic");
            if (prefab != null) prefab = Object.Instantiate(prefab);
        }
        if (prefab == null) return null;

        prefab.name = "Spark_Mimic_Crawl";
        prefab.transform.SetParent(transform, true);
        prefab.transform.localScale = Vector3.one * Mathf.Clamp(span / 55f, 0.35f, 1.1f);
        var m = prefab.GetComponent<Mimic>();
        if (m == null) m = prefab.AddComponent<Mimic>();
        return m;
    }

    void BuildAnchors(Transform ship, Bounds b)
    {
        var anchorsRoot = new GameObject("Mimic_Anchors");
        anchorsRoot.transform.SetParent(transform, false);
        _anchors = new Transform[AnchorCount];
        Vector3 ext = b.extents;
        float inset = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)) * 0.15f;
        Vector3[] dirs = new[]
        {
            ship.up, -ship.up, ship.right, -ship.right,
            (ship.up + ship.forward).normalized,
            (ship.up - ship.forward).normalized,
            (ship.up + ship.right).normalized,
            (ship.up - ship.right).normalized
        };
        for (int i = 0; i < AnchorCount; i++)
        {
            var go = new GameObject("Mimic_Anchor_" + i);
            go.transform.SetParent(anchorsRoot.transform, false);
            Vector3 dir = dirs[i];
            go.transform.position = b.center + dir * (dir.magnitude < 0.01f
                ? 1f
                : Vector3.Scale(dir.normalized, ext).magnitude + inset);
            _anchors[i] = go.transform;
        }
    }

    static void EnsureHullColliders(Transform ship)
    {
        var cols = ship.GetComponentsInChildren<Collider>(true);
        int usable = 0;
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null && cols[i].enabled && !cols[i].isTrigger) usable++;
        }
        if (usable > 0) return;

        var rends = ship.GetComponentsInChildren<MeshRenderer>(true);
        for (int r = 0; r < rends.Length; r++)
        {
            var mr = rends[r];
            if (mr == null || !mr.enabled) continue;
            string n = mr.name;
            if (n.StartsWith("Spark_") || n.StartsWith("HullScorch") || n.StartsWith("Mimic")) continue;
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            if (mr.GetComponent<Collider>() != null) continue;
            var mc = mr.gameObject.AddComponent<MeshCollider>();
            mc.sharedMesh = mf.sharedMesh;
            mc.convex = false;
        }
    }

    static Bounds EncapsulateShip(Transform ship)
    {
        var rends = ship.GetComponentsInChildren<Renderer>(true);
        Bounds b = new Bounds(ship.position, Vector3.one * 2f);
        bool has = false;
        for (int i = 0; i < rends.Length; i++)
        {
            var r = rends[i];
            if (r == null || !r.enabled) continue;
            string n = r.name;
            if (n.StartsWith("Spark_Repair") || n.StartsWith("HullScorch") || n.StartsWith("Spark_Mimic")) continue;
            if (!has)
            {
                b = r.bounds;
                has = true;
            }
            else
                b.Encapsulate(r.bounds);
        }
        return b;
    }

    void Update()
    {
        if (!_crawlEnabled || _ship == null || _mimic == null || _anchors == null || _anchors.Length == 0)
            return;

        var target = _anchors[_anchorIndex];
        if (target == null)
        {
            AdvanceAnchor();
            return;
        }

        Vector3 toAnchor = target.position - _mimic.transform.position;
        Vector3 up = _mimic.SurfaceUp;
        Vector3 tangent = Vector3.ProjectOnPlane(toAnchor, up);
        if (tangent.sqrMagnitude < 0.25f)
        {
            AdvanceAnchor();
            return;
        }

        Vector3 desiredVel = tangent.normalized * _speed;
        _velocity = Vector3.Lerp(_velocity, desiredVel, 4f * Time.deltaTime);
        _mimic.velocity = _velocity;

        Vector3 next = _mimic.transform.position + _velocity * Time.deltaTime;
        StickAndOrient(next, false);
    }

    void AdvanceAnchor()
    {
        _anchorIndex = (_anchorIndex + 1) % _anchors.Length;
    }

    void SnapToSurface()
    {
        if (_anchors == null || _anchors.Length == 0 || _mimic == null) return;
        StickAndOrient(_anchors[0].position, instant: true);
    }

    void StickAndOrient(Vector3 near, bool instant)
    {
        Vector3 origin = _ship.position;
        Vector3 dir = near - origin;
        if (dir.sqrMagnitude < 0.01f) dir = _ship.up;
        dir.Normalize();
        Vector3 from = origin + dir * 80f;
        if (!Physics.Raycast(from, -dir, out RaycastHit hit, 160f))
        {
            if (!Physics.Raycast(near + dir * 8f, -dir, out hit, 40f))
                return;
        }
        if (!IsShipHit(hit.collider))
        {
            var hits = Physics.RaycastAll(from, -dir, 160f);
            bool found = false;
            float best = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                if (IsShipHit(hits[i].collider) && hits[i].distance < best)
                {
                    best = hits[i].distance;
                    hit = hits[i];
                    found = true;
                }
            }
            if (!found) return;
        }

        Vector3 up = hit.normal.normalized;
        _mimic.surfaceUp = up;
        Vector3 targetPos = hit.point + up * _height;
        if (instant) _mimic.transform.position = targetPos;
        else _mimic.transform.position =
            Vector3.Lerp(_mimic.transform.position, targetPos, 8f * Time.deltaTime);

        Vector3 fwd = _velocity.sqrMagnitude > 0.01f ? _velocity : _ship.forward;
        Vector3 tangent = Vector3.ProjectOnPlane(fwd, up);
        if (tangent.sqrMagnitude < 1e-4f)
            tangent = Vector3.ProjectOnPlane(_ship.forward, up);
        if (tangent.sqrMagnitude > 1e-4f)
        {
            var rot = Quaternion.LookRotation(tangent.normalized, up);
            if (instant) _mimic.transform.rotation = rot;
            else _mimic.transform.rotation =
                Quaternion.Slerp(_mimic.transform.rotation, rot, 6f * Time.deltaTime);
        }
    }

    bool IsShipHit(Collider col)
    {
        if (col == null || _ship == null) return false;
        if (col.transform == _ship || col.transform.IsChildOf(_ship)) return true;
        if (_shipCols != null)
        {
            for (int i = 0; i < _shipCols.Length; i++)
            {
                if (_shipCols[i] == col) return true;
            }
        }
        return false;
    }
}
