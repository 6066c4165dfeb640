using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

// The fighter hangar shown on flight.html. Hides the yard props, puts this stage on the room's
// pad, frames the main camera there and lets the drone tour (SparkHangarDroneTour) fly it.
// Hulls arrive as asset bundles fetched from the page's own origin.

public class SparkHangarStage : MonoBehaviour
{
    const string CatalogPath = "Assets/SPARK/Flight/spark_hull_yard_catalog.json";
    const string RoomName = "P_Big_Camp_Angle_B"; // yard prop: flight room / pad layout only

    GameObject current; // the instantiated ship only; the tour is a component
    CatalogFile     catalog;
    int             ticket; // a switch before the ship arrives must not strand two hulls in the hold
    readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

    void Awake()
    {
        // These are scene-wide render settings and stay in effect for everything in the scene.
        RenderSettings.ambientMode      = UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight     = new Color(0.42f, 0.48f, 0.58f);
        RenderSettings.ambientIntensity = 1.4f;
        AlignForHangar();
    }

    public void AlignForHangar()
    {
        // Hide the yard remains, then put the stage on the pad and frame it.
        HideYardProps();
        SnapToPad();
        FramePad();
    }

    void Start()
    {
        // Deep link: ?hull=<name> in the page URL.
        string hull = HullFromUrl();
        if (!string.IsNullOrEmpty(hull))
            ShowHull(hull);
    }

    public void ShowHull(string hullName)
    {
        var name = CleanName(hullName);
        if (string.IsNullOrEmpty(name))
            return;
        // Bumping the ticket makes any load still in flight drop its result when it resumes.
        ticket++;
        StartCoroutine(LoadRemote(name, ticket));
    }

    IEnumerator LoadRemote(string name, int mine)
    {
        // Bundles are cached and fetched under the lowercase name, but the asset is looked up by
        // the cleaned name with its case unchanged.
        var key = name.ToLowerInvariant();
        AssetBundle ab;
        if (!bundles.TryGetValue(key, out ab))
        {
            // Outside a browser Origin() is "", which leaves a path starting at "/".
            var url = Origin() + "/public/unity/hangar/hulls/" + key;
            using (var req = UnityWebRequestAssetBundle.GetAssetBundle(url))
            {
                yield return req.SendWebRequest();
                if (mine != ticket) yield break;
                if (req.result != UnityWebRequest.Result.Success) yield break;
                ab = DownloadHandlerAssetBundle.GetContent(req);
            }
            if (ab == null) yield break;
            bundles[key] = ab;
        }
        // Checked again because a cached bundle skips the earlier check.
        if (mine != ticket) yield break;

        // The hull's root asset is named after its prefab; the bundle holds little else.
        var asset = ab.LoadAsset<GameObject>(name);
        if (asset == null)
        {
            // If no asset matches the name, the first GameObject in the bundle is used.
            var all = ab.LoadAllAssets<GameObject>();
            if (all != null && all.Length > 0) asset = all[0];
        }
        Place(asset, name);
    }

    void Place(GameObject asset, string name)
    {
        if (asset == null) return;
        // The old ship is destroyed only once a new asset is in hand, so a failed load keeps the
        // current ship.
        if (current != null)
        {
            Destroy(current);
            current = null;
        }
        current = Instantiate(asset, transform); // transform is already the pad
        current.name = name;
        current.transform.localPosition = Vector3.zero;
        current.transform.localRotation = Quaternion.identity;
        current.transform.localScale = Vector3.one;
        Quiet(current);
        // Grounding runs after the local transform is reset, because it measures world bounds
        // against the pivot's height.
        Ground(current);
    }

    // The stage sits on the room's pad, a fixed offset in room space.
    void SnapToPad()
    {
        var room = GameObject.Find(RoomName);
        if (room == null) return;
        // (-6, 0, -6) in room space is the pad. FramePad aims at the same spot 1.5 higher.
        transform.position = room.transform.TransformPoint(new Vector3(-6f, 0f, -6f));
        transform.rotation = room.transform.rotation;
        transform.localScale = Vector3.one;
    }

    // A static wide Camera.main framing the pad, then handed to the drone tour.
    void FramePad()
    {
        var cam = Camera.main;
        if (cam == null) return;
        var room = GameObject.Find(RoomName);
        if (room == null) return;
        var t = room.transform;
        // Eye height, looking down at the pad.
        cam.transform.position = t.TransformPoint(new Vector3(-3f, 2.5f, -1f));
        cam.transform.LookAt(t.TransformPoint(new Vector3(-6f, 1.5f, -6f)), Vector3.up);
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 4000f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.02f, 0.02f, 0.025f, 1f);

        // The free room camera on this same cam would fight the tour.
        var roomCam = cam.GetComponent<SparkHangarRoomCamera>();
        if (roomCam != null) roomCam.enabled = false;
        SparkHangarDroneTour.Boot(cam, room);
    }

    // Yard props that would stand around the pad on the flight page: drop them.
    void HideYardProps()
    {
        var roots = SceneManager.GetActiveScene().GetRootGameObjects();
        for (int i = 0; i < roots.Length; i++)
        {
            var name = roots[i].name;
            // Any root whose name starts with "VoidWhale" is hidden; the other roots only on an
            // exact name match.
            if (name.StartsWith("VoidWhale", System.StringComparison.Ordinal))
                roots[i].SetActive(false);
            else if (name == "SparkHangarShell"
                     || name == "P_Wall_Int_Door_Simple_02"
                     || name == "P_Wall_Int_Door_Simple_02_Far")
                roots[i].SetActive(false);
        }
    }

    // The pivot is not the keel: lift the hull until the bottom of its renderers sits at pivot height.
    static void Ground(GameObject go)
    {
        var r = go.GetComponentsInChildren<Renderer>();
        if (r == null || r.Length == 0) return;
        var b = r[0].bounds;
        for (int i = 1; i < r.Length; i++)
        {
            if (r[i] != null) b.Encapsulate(r[i].bounds);
        }
        // E.g. a pivot at y 0 with a lowest renderer at −1.2 lifts the hull by 1.2. A hull
        // floating above its pivot gets a negative lift and is lowered.
        float lift = go.transform.position.y - b.min.y;
        if (Mathf.Abs(lift) > 0.0001f)
            go.transform.position += new Vector3(0f, lift, 0f);
    }

    // Scheme + host of the page the player runs in, or "" when not in a browser.
    static string Origin()
    {
        string url = Application.absoluteURL;
        if (string.IsNullOrEmpty(url)) return "";
        int scheme = url.IndexOf("://", System.StringComparison.Ordinal);
        if (scheme < 0) return "";
        int slash = url.IndexOf('/', scheme + 3);
        if (slash <= 0) return url;
        return url.Substring(0, slash);
    }

    // Ship prefabs may carry their own scripts; the hangar only shows them.
    static void Quiet(GameObject go)
    {
        // Includes inactive children, so scripts on disabled parts are switched off too.
        var behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
        {
            if (behaviours[i] != null) behaviours[i].enabled = false;
        }
    }

    GameObject LoadByName(string name)
    {
        return null;
    }

    CatalogFile Catalog()
    {
        return catalog;
    }

    static string HullFromUrl()
    {
        string url = Application.absoluteURL;
        if (string.IsNullOrEmpty(url)) return "";
        int q = url.IndexOf('?');
        if (q < 0) return "";
        foreach (var part in url.Substring(q + 1).Split('&'))
        {
            // '+' becomes a space before unescaping, as in form encoding. The first "hull=" pair
            // wins.
            var p = System.Uri.UnescapeDataString(part.Replace('+', ' '));
            if (p.StartsWith("hull=", System.StringComparison.Ordinal))
                return p.Substring(5);
        }
        return "";
    }

    // Hull names go into a URL path: letters, digits and underscore only, at most 48 chars.
    static string CleanName(string hullName)
    {
        if (string.IsNullOrWhiteSpace(hullName)) return "";
        var name = hullName.Trim();
        // The limit applies after trimming. Any rejection returns "", which ShowHull ignores.
        if (name.Length > 48) return "";
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
            if (!ok) return "";
        }
        return name;
    }

    [System.Serializable]
    class CatalogFile
    {
        public CatalogEntry[] entries;
    }

    [System.Serializable]
    class CatalogEntry
    {
        public string path;
    }
}
