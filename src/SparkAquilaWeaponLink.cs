/*
 * Fires the Aquila's missile launchers on demand while linked, and keeps their audio silent.
 * Linking re-caches the launchers under the named root and switches them off; each salvo then
 * calls each launcher's non-public fire method through reflection, keeping per-launcher cooldowns
 * in its "nextlaunch" field. The link flag, launcher cache and reflection handles are static state
 * shared by all callers.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

public static class SparkAquilaWeaponLink
{
    const string AquilaRootName = "Spark_ScaleRef_Aquila";

    static bool _linked;
    static Launcher[] _launchers;
    static System.Reflection.MethodInfo _fireMissil;
    static System.Reflection.FieldInfo _nextLaunchField;
    static bool _reflectionReady;

    public static bool Linked => _linked;

    /// <summary>
    /// Always returns true.
    /// </summary>
    public static bool Toggle()
    {
        SetLinked(!_linked);
        return true;
    }

    public static void SetLinked(bool on)
    {
        _linked = on;
        // A link change always rescans, even when a cache already exists.
        CacheLaunchers(true);
        if (_linked)
            MuteAquilaAudio();
    }

    public static void TryFireSalvo()
    {
        if (!_linked)
            return;
        CacheLaunchers(false);
        if (_launchers == null || _launchers.Length == 0)
            return;

        EnsureReflection();
        if (_fireMissil == null)
            return;

        float now = Time.time;
        for (int i = 0; i < _launchers.Length; i++)
        {
            Launcher l = _launchers[i];
            if (l == null)
                continue;

            if (_nextLaunchField != null)
            {
                // A missing or non-float value counts as 0, so the launcher fires. With FireRate
                // 0, the 0.05 floor sets the next allowed shot to now + 0.05.
                float next = _nextLaunchField.GetValue(l) is float v ? v : 0f;
                if (now < next)
                    continue;
                float rate = Mathf.Max(0.05f, l.FireRate);
                _nextLaunchField.SetValue(l, now + rate);
            }

            MuteAudioSource(l.GetComponent<AudioSource>());
            // A throwing launcher is skipped silently so the rest of the salvo still fires.
            try { _fireMissil.Invoke(l, null); }
            catch (System.Reflection.TargetInvocationException) { }
            // Muting again after the call also stops any sound the firing started.
            MuteAudioSource(l.GetComponent<AudioSource>());
        }

        MuteFlyingMissiles();
        MuteAquilaAudio();
    }

    static void CacheLaunchers(bool force)
    {
        // An empty cache, such as when the root was missing, makes every later salvo search the
        // scene again.
        if (!force && _launchers != null && _launchers.Length > 0)
            return;

        Transform root = FindAquilaRoot();
        if (root == null)
        {
            _launchers = Array.Empty<Launcher>();
            return;
        }

        // Inactive children are included. TryFireSalvo invokes disabled launchers directly.
        _launchers = root.GetComponentsInChildren<Launcher>(true);
        for (int i = 0; i < _launchers.Length; i++)
        {
            if (_launchers[i] != null && _launchers[i].enabled)
                _launchers[i].enabled = false;
        }
    }

    static Transform FindAquilaRoot()
    {
        // GameObject.Find sees only active objects, so the fallback scans every Transform,
        // inactive ones included.
        GameObject go = GameObject.Find(AquilaRootName);
        if (go != null)
            return go.transform;

        var all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && all[i].name == AquilaRootName)
                return all[i];
        }
        return null;
    }

    static void EnsureReflection()
    {
        if (_reflectionReady)
            return;
        // The flag is set before lookup, so missing members stay null without a retry. A null fire
        // method turns each salvo into a no-op.
        _reflectionReady = true;
        Type t = typeof(Launcher);
        _fireMissil = t.GetMethod("FireMissil",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        _nextLaunchField = t.GetField("nextlaunch",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
    }

    static void MuteAquilaAudio()
    {
        Transform root = FindAquilaRoot();
        if (root == null)
            return;
        ShuttleEngineAudio.SilenceKitCabinAmbience(root);
        foreach (AudioSource src in root.GetComponentsInChildren<AudioSource>(true))
            MuteAudioSource(src);
    }

    static void MuteFlyingMissiles()
    {
        // Only active missiles are found.
        GuidedMissile[] missiles = UnityEngine.Object.FindObjectsByType<GuidedMissile>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < missiles.Length; i++)
        {
            GuidedMissile m = missiles[i];
            if (m == null)
                continue;
            MuteAudioSource(m.GetComponent<AudioSource>());
            foreach (AudioSource src in m.GetComponentsInChildren<AudioSource>(true))
                MuteAudioSource(src);
        }
    }

    static void MuteAudioSource(AudioSource a)
    {
        if (a == null)
            return;
        a.playOnAwake = false;
        a.Stop();
        a.mute = true;
        a.volume = 0f;
        a.dopplerLevel = 0f;
    }
}
