using UnityEngine;

/// <summary>
/// SPARK engine loop. Full loop plays on one source for the whole flight;
/// throttle only nudges volume.
/// </summary>
[RequireComponent(typeof(ShuttleFlightController))]
[RequireComponent(typeof(AudioSource))]
[DefaultExecutionOrder(100)]
public class ShuttleEngineAudio : MonoBehaviour
{
    const string LoopAssetPath = "Assets/SPARK/Audio/Engine/Spark_Turbine_Loop.mp3";
    // Static station/room fan clip — not a ship thruster.
    public const string FanVentClipName = "Fan_Vent";

    [Header("Loop")]
    public AudioClip engineLoop;

    [Header("Volume vs throttle")]
    public float smooth = 6f;
    [Range(0f, 1f)] public float volumeAtZero = 0.08f;
    [Range(0f, 1f)] public float volumeFull = 1f;

    [Header("Source")]
    [Range(0f, 1f)] public float spatialBlend;
    public float dopplerLevel;

    ShuttleFlightController _flight;
    AudioSource _src;
    float _level;
    bool _pausedForScale;

    void Awake()
    {
        _flight = GetComponent<ShuttleFlightController>();
        EnsureChain();
    }

    void Start()
    {
        EnsureChain();
        BindLoopClip();
        ApplySourceDefaults();
        SilenceKitCabinAmbience(transform);
        SilenceSceneKitAmbience();
        if (_src != null && _src.clip != null && !_src.isPlaying)
            _src.Play();
    }

    void Update()
    {
        if (_src == null || _flight == null) return;

        if (Time.timeScale <= 0f)
        {
            if (_src.isPlaying)
            {
                _src.Pause();
                _pausedForScale = true;
            }
            return;
        }

        if (_pausedForScale)
        {
            _src.UnPause();
            _pausedForScale = false;
        }

        if (!_src.enabled) _src.enabled = true;
        if (_src.mute) _src.mute = false;

        if (_src.clip == null) BindLoopClip();
        if (_src.clip != null && !_src.isPlaying)
            _src.Play();

        float target = Mathf.Clamp01(_flight.Throttle01);
        _level = Mathf.Lerp(_level, target,
            1f - Mathf.Exp(-smooth * Time.deltaTime));

        _src.volume = Mathf.Lerp(volumeAtZero, volumeFull, _level);
        _src.pitch = 1f;
        _src.spatialBlend = spatialBlend;
        _src.dopplerLevel = dopplerLevel;
    }

    void OnDisable()
    {
        if (_src != null && _src.isPlaying)
            _src.Stop();
    }

    /// <summary>Reapply source setup, silence kit ambience and start the loop.</summary>
    public void ConfigureRuntime()
    {
        EnsureChain();
        BindLoopClip();
        ApplySourceDefaults();
        SilenceKitCabinAmbience(transform);
        SilenceSceneKitAmbience();
        if (_src != null && _src.clip != null && !_src.isPlaying)
            _src.Play();
    }

    /// <summary>
    /// Silence every audio source under the root except the engine loop itself.
    /// </summary>
    public static void SilenceKitCabinAmbience(Transform root)
    {
        if (root == null) return;
        AudioSource[] sources = root.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
        {
            AudioSource a = sources[i];
            if (a == null) continue;
            if (a.GetComponent<ShuttleEngineAudio>() != null) continue;
            a.playOnAwake = false;
            a.Stop();
            a.mute = true;
            a.volume = 0f;
            a.dopplerLevel = 0f;
        }
    }

    /// <summary>
    /// Mute kit-only loops on the station and decorative ScaleRef proxies (runtime).
    /// </summary>
    public static void SilenceSceneKitAmbience()
    {
        MuteNamedRoot("P_Station UNC Ptolemy");
        MuteNamedRoot("Spark_ScaleRefs");

        Transform[] all = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == null) continue;
            string name = t.name;
            if (name.StartsWith("Spark_ScaleRef_", System.StringComparison.Ordinal))
            {
                MuteSceneKitRoot(t);
                continue;
            }
            if (name.IndexOf("Station UNC Ptolemy", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MuteSceneKitRoot(t);
                continue;
            }
        }
    }

    static void MuteNamedRoot(string name)
    {
        GameObject go = GameObject.Find(name);
        if (go == null) return;
        MuteSceneKitRoot(go.transform);
    }

    static void MuteSceneKitRoot(Transform root)
    {
        if (root == null) return;
        AudioSource[] sources = root.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
            MuteSceneKitSource(sources[i]);
    }

    /// <summary>Force-silence kit cabin / station ambience loops.</summary>
    static void MuteSceneKitSource(AudioSource a)
    {
        if (a == null) return;
        if (a.GetComponent<ShuttleEngineAudio>() != null) return;
        if (!IsKitLoopAmbience(a)) return;
        a.playOnAwake = false;
        a.Stop();
        a.mute = true;
        a.volume = 0f;
        a.dopplerLevel = 0f;
    }

    /// <summary>Loop turbine/reactor/fan cues that should never play while flying the Spark.</summary>
    public static bool IsKitLoopAmbience(AudioSource a)
    {
        if (a == null) return false;
        string clipName = ResolveClipName(a);
        if (clipName == FanVentClipName) return true;
        // Generic ambience loops.
        if (clipName == "Engine" || clipName == "Engine_B" || clipName == "Engine_C"
            || clipName == "RocketEngine" || clipName == "Motor_A")
            return true;
        string selfName = a.gameObject.name;
        if (selfName.IndexOf("Air_Grid", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (selfName.IndexOf("Reactor", System.StringComparison.OrdinalIgnoreCase) >= 0 && a.loop)
            return true;
        return IsKitCabinAmbience(a);
    }

    static string ResolveClipName(AudioSource a)
    {
        if (a.clip != null) return a.clip.name;
        AudioClip resourceClip = a.resource as AudioClip;
        return resourceClip != null ? resourceClip.name : string.Empty;
    }

    /// <summary>
    /// True when this source is kit ambience that must not play on a Spark.
    /// </summary>
    public static bool ShouldSilenceOnShip(AudioSource a)
    {
        if (a == null || a.GetComponent<ShuttleEngineAudio>() != null) return false;
        if (a.loop || a.playOnAwake || a.dopplerLevel > 0.01f) return true;
        return IsKitCabinAmbience(a);
    }

    /// <summary>Cabin fans, grilles, and any source with the kit vent clip name.</summary>
    public static bool IsKitCabinAmbience(AudioSource a)
    {
        if (a == null) return false;
        if (a.clip != null && a.clip.name == FanVentClipName) return true;
        AudioClip resourceClip = a.resource as AudioClip;
        if (resourceClip != null && resourceClip.name == FanVentClipName) return true;
        string selfName = a.gameObject.name;
        if (selfName.IndexOf("Air_Grid", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        // Cabin prefabs under kit _Props.
        return IsUnderNamedParent(a.transform, "_Props");
    }

    public static bool IsKitCabinFan(AudioSource a) => IsKitCabinAmbience(a);

    static bool IsUnderNamedParent(Transform t, string parentName)
    {
        while (t != null)
        {
            if (t.name == parentName) return true;
            t = t.parent;
        }
        return false;
    }

    void EnsureChain()
    {
        if (_src == null) _src = GetComponent<AudioSource>();
        if (_src == null) _src = gameObject.AddComponent<AudioSource>();

        _src.playOnAwake = false;
        _src.loop = true;
        _src.enabled = true;
        _src.mute = false;

        AudioDistortionFilter dist = GetComponent<AudioDistortionFilter>();
        if (dist != null) Destroy(dist);
        AudioLowPassFilter low = GetComponent<AudioLowPassFilter>();
        if (low != null) Destroy(low);
    }

    void BindLoopClip()
    {
        if (_src == null) return;
        if (engineLoop == null)
            engineLoop = LoadLoopClip();
        if (engineLoop != null)
            _src.clip = engineLoop;
    }

    static AudioClip LoadLoopClip()
    {
#if UNITY_EDITOR
        return UnityEditor.AssetDatabase.LoadAssetAtPath<AudioClip>(LoopAssetPath);
#else
        return null;
#endif
    }

    void ApplySourceDefaults()
    {
        if (_src == null) return;
        _src.enabled = true;
        _src.mute = false;
        _src.spatialBlend = spatialBlend;
        _src.dopplerLevel = dopplerLevel;
        _src.volume = volumeAtZero;
        _src.pitch = 1f;
        _src.bypassListenerEffects = false;
    }
}
