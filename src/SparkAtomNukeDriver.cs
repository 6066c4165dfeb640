/*
 * Plays a clock-driven detonation on its own GameObject once BootEmpThenNuke supplies a scale and
 * an EMP shell. For the first _empDur seconds, Update grows and fades the caller-supplied shell
 * and its material. StartNukeBody then builds the body through
 * SparkAtomBombController.BuildNukeBody. From that point, a light flash, rumble audio, a rising
 * lift transform, a hot bubble and a cap glow are all keyed to time since the nuke began. The
 * object destroys itself 20 s after the nuke starts. Boot has to run before the first Update,
 * since until then _scale and _empDur are zero.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Standalone atom mega-test rig: navy EMP bubble pulse, then nuke flash / rumble / mushroom lift.
/// Not tied to combat HP — clock-driven 20 s visual rig for the hangar TEST button.
/// </summary>
public class SparkAtomNukeDriver : MonoBehaviour
{
    private Light _flash;
    private Transform _lift;
    private AudioSource _rumble;

    private Transform _empShell;
    private Material _empMat;
    private Color _empBaseCol;

    private float _scale;
    private float _life;
    private float _t0;

    private float _empMaxR;
    private float _empDur;
    private float _nukeT0;
    private bool _nukeStarted;
    private bool _empDone;

    private Transform _hotBubble;
    private Material _hotMat;
    private float _hotMaxR;
    private float _hotDur;
    private bool _hotDone;
    private Light _capGlow;

    /// <summary>Single-detonation slot: navy swell first, then the full dark-side fusion stack.</summary>
    public void BootEmpThenNuke(float scale, Transform empShell, Material empMat,
        float empMaxRadius, float empDuration)
    {
        // A minimum scale of 20 gives the smallest intensity multiplier in Update, s = 20 / 50 =
        // 0.4.
        _scale = Mathf.Max(20f, scale);
        _life = 20f;
        _empShell = empShell;
        _empMat = empMat;
        _empMaxR = Mathf.Max(24f, empMaxRadius);
        // This duration is both the length of the EMP pulse and the delay before the nuke begins,
        // held between 0.45 and 1 s.
        _empDur = Mathf.Clamp(empDuration, 0.45f, 1f);
        _t0 = Time.time;
        _nukeStarted = false;
        _empDone = false;
        if (_empMat != null)
        {
            // The shell's own rim color is kept as a base, so the fade changes only alpha and
            // keeps the caller's hue.
            if (_empMat.HasProperty("_RimColor"))
                _empBaseCol = _empMat.GetColor("_RimColor");
            else
                _empBaseCol = new Color(0.42f, 0.72f, 1.10f, 0.95f);
        }

        if (_empShell != null)
        {
            // The shell starts at 92% of its maximum radius; localScale is set to twice the
            // radius, as in TickEmpPulse.
            float cap = _empMaxR * 0.92f;
            _empShell.localScale = Vector3.one * (cap * 2f);
            _empShell.gameObject.SetActive(true);
        }
    }

    private void Update()
    {
        // Time since boot drives the EMP pulse; the nuke stages use nt, measured from
        // StartNukeBody instead.
        float t = Time.time - _t0;
        TickEmpPulse(t);

        if (!_nukeStarted && t >= _empDur)
            StartNukeBody();

        if (!_nukeStarted) return;

        float nt = Time.time - _nukeT0;

        // Light intensities scale linearly with the rig's size; for example, scale 100 doubles
        // every value.
        float s = _scale / 50f;

        TickHotBubble(nt);
        TickCapGlow(nt);

        if (_flash != null)
        {
            if (nt < 0.15f)
            {
                _flash.color = Color.white;
                // Flash stages: a white ramp from 40 to 130 over 0.15 s, then 130 to 70 toward
                // pale yellow by 2.2 s, then 70 to 12 toward orange by 4.5 s, then a decay to 0 at
                // 8·s per second. At nt = 1.175 with scale 50, k = 0.5 and the intensity is 100.
                _flash.intensity = Mathf.Lerp(40f, 130f, nt / 0.15f) * s;
            }
            else if (nt < 2.2f)
            {
                float k = (nt - 0.15f) / 2.05f;
                _flash.color = Color.Lerp(Color.white, new Color(1f, 0.95f, 0.75f), k);
                _flash.intensity = Mathf.Lerp(130f, 70f, k) * s;
            }
            else if (nt < 4.5f)
            {
                float k = (nt - 2.2f) / 2.3f;
                _flash.color = Color.Lerp(new Color(1f, 0.95f, 0.75f), new Color(1f, 0.55f, 0.2f), k);
                _flash.intensity = Mathf.Lerp(70f, 12f, k) * s;
            }
            else
            {
                _flash.intensity = Mathf.MoveTowards(_flash.intensity, 0f, Time.deltaTime * 8f * s);
            }
            // The range widens from 3.8× to 6× scale over the first 2.5 s.
            _flash.range = _scale * (3.8f + 2.2f * Mathf.Clamp01(nt / 2.5f));
        }

        if (_rumble != null)
        {
            float vol;
            // Volume rises to 0.55 in 0.2 s, peaks at 0.85 at 2.8 s, drops to 0.2 by 7 s, then
            // falls at 0.35 per second. It reaches zero near 7.6 s, so the nt > 8 check stops the
            // source just after that.
            if (nt < 0.2f) vol = Mathf.Lerp(0f, 0.55f, nt / 0.2f);
            else if (nt < 2.8f) vol = Mathf.Lerp(0.55f, 0.85f, (nt - 0.2f) / 2.6f);
            else if (nt < 7f) vol = Mathf.Lerp(0.85f, 0.2f, (nt - 2.8f) / 4.2f);
            else vol = Mathf.MoveTowards(_rumble.volume, 0f, Time.deltaTime * 0.35f);
            _rumble.volume = vol;
            _rumble.pitch = Mathf.Lerp(0.68f, 0.82f, Mathf.Clamp01(nt / 3f));
            if (vol <= 0.001f && _rumble.isPlaying && nt > 8f)
                _rumble.Stop();
        }

        if (_lift != null)
        {
            // The lift starts 2.4 s into the nuke and smoothsteps over 6 s to 2.8 × scale,
            // finishing at nt = 8.4.
            float lk = Mathf.Clamp01((nt - 2.4f) / 6f);
            float yTarget = Mathf.SmoothStep(0f, 1f, lk) * _scale * 2.8f;
            _lift.localPosition = new Vector3(0f, yTarget, 0f);
        }

        // Life counts from the nuke's start, so the whole rig lasts _empDur + 20 s.
        if (nt >= _life) Destroy(gameObject);
    }

    private void StartNukeBody()
    {
        // Setting the flag first makes Update build the body only once.
        _nukeStarted = true;
        _nukeT0 = Time.time;

        if (_empShell != null)
            _empShell.gameObject.SetActive(false);

        SparkAtomBombController.BuildNukeBody(
            gameObject, _scale,
            out _flash, out _lift, out var boom, out _rumble);

        // A spatial blend of 0 plays the boom and rumble as 2D sound, with no falloff by listener
        // distance.
        if (boom != null) boom.spatialBlend = 0f;
        if (_rumble != null) _rumble.spatialBlend = 0f;

        _hotMaxR = _scale * 1.05f;
        _hotDur = 0.58f;
        _hotDone = false;
        MakeHotBubble(transform, _scale, out _hotBubble, out _hotMat);

        var glowGo = new GameObject("CapGlow");
        // Parenting the glow to the lift makes it rise with the cap; without a lift it stays at
        // the root. It starts dark until TickCapGlow ramps it.
        var glowParent = _lift != null ? _lift : transform;
        glowGo.transform.SetParent(glowParent, false);
        glowGo.transform.localPosition = Vector3.zero;
        _capGlow = glowGo.AddComponent<Light>();
        _capGlow.type = LightType.Point;
        _capGlow.color = new Color(1f, 0.58f, 0.18f, 1f);
        _capGlow.range = _scale * 3.8f;
        _capGlow.intensity = 0f;
        _capGlow.shadows = LightShadows.None;
    }

    private void TickEmpPulse(float t)
    {
        if (_empDone || _empShell == null) return;

        float p = Mathf.Clamp01(t / Mathf.Max(0.01f, _empDur));
        float eased = p * p * (3f - 2f * p);
        // The radius eases from 92% to 100% of the maximum until p = 0.82, then overshoots
        // linearly to 114%. At p = 0.91 it is 107%.
        float r = p < 0.82f
            ? Mathf.Lerp(_empMaxR * 0.92f, _empMaxR, eased)
            : Mathf.Lerp(_empMaxR, _empMaxR * 1.14f, (p - 0.82f) / 0.18f);
        _empShell.localScale = Vector3.one * (r * 2f);

        if (_empMat != null)
        {
            Color c = _empBaseCol;
            // Alpha holds at full until 55% of the pulse, then falls linearly to 0; at p = 0.775
            // it is half.
            float fade = p < 0.55f ? 1f : 1f - (p - 0.55f) / 0.45f;
            fade = Mathf.Clamp01(fade);
            c.a = _empBaseCol.a * fade;
            if (_empMat.HasProperty("_RimColor"))
                _empMat.SetColor("_RimColor", c);
            if (_empMat.HasProperty("_RimStrength"))
                _empMat.SetFloat("_RimStrength", Mathf.Lerp(1.35f, 0.15f, eased));
            // The fill flash is a half-sine over the last 22%, peaking at 0.55 when p = 0.89.
            float flash = p > 0.78f
                ? Mathf.Sin(Mathf.Clamp01((p - 0.78f) / 0.22f) * Mathf.PI) * 0.55f
                : 0f;
            if (_empMat.HasProperty("_FillAlpha"))
                _empMat.SetFloat("_FillAlpha", flash);
        }

        // Once hidden, _empDone stops any further writes to the caller's shell and material.
        if (p >= 1f)
        {
            _empDone = true;
            _empShell.gameObject.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        // The hot bubble's material is made at runtime, so it goes with the rig.
        if (_hotMat != null) Destroy(_hotMat);
    }

    private static void MakeHotBubble(Transform parent, float scale, out Transform shell, out Material mat)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "HotBubble";
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        // The sphere starts tiny, because TickHotBubble sets its real size from the first nuke
        // frame.
        go.transform.localScale = Vector3.one * 0.01f;

        var mr = go.GetComponent<MeshRenderer>();
        var shader = Shader.Find("SPARK/EmpRim");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        mat = new Material(shader);
        if (mat.HasProperty("_RimColor")) mat.SetColor("_RimColor", new Color(1.6f, 0.52f, 0.06f, 1f));
        if (mat.HasProperty("_RimPower")) mat.SetFloat("_RimPower", 3.2f);
        if (mat.HasProperty("_RimStrength")) mat.SetFloat("_RimStrength", 2.2f);
        if (mat.HasProperty("_FillAlpha")) mat.SetFloat("_FillAlpha", 0f);
        if (mat.HasProperty("_ShimmerSpeed")) mat.SetFloat("_ShimmerSpeed", 14f);
        if (mat.HasProperty("_ShimmerAmp")) mat.SetFloat("_ShimmerAmp", 0.18f);
        // 3200 draws the bubble after the standard transparent queue, 3000.
        mat.renderQueue = 3200;
        if (mr != null)
        {
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        go.SetActive(true);
        shell = go.transform;
    }

    private void TickHotBubble(float nt)
    {
        if (_hotDone || _hotBubble == null) return;

        float p = Mathf.Clamp01(nt / Mathf.Max(0.01f, _hotDur));
        // Quadratic ease-in-out: p = 0.25 gives 0.125 and p = 0.75 gives 0.875.
        float eased = p < 0.5f ? 2f * p * p : 1f - Mathf.Pow(-2f * p + 2f, 2f) * 0.5f;
        float r = Mathf.Lerp(0f, _hotMaxR, eased);
        _hotBubble.localScale = Vector3.one * Mathf.Max(0.01f, r * 2f);

        if (_hotMat != null)
        {
            // Alpha ramps up over the first 28%, holds until 62%, then fades to 0. The color
            // slides from bright orange to deep red.
            float alpha = p < 0.28f ? p / 0.28f : p < 0.62f ? 1f : 1f - (p - 0.62f) / 0.38f;
            alpha = Mathf.Clamp01(alpha);
            Color c = Color.Lerp(new Color(1.6f, 0.52f, 0.06f, 1f), new Color(0.75f, 0.1f, 0.02f, 1f), p);
            c.a = alpha;
            if (_hotMat.HasProperty("_RimColor"))
                _hotMat.SetColor("_RimColor", c);
            if (_hotMat.HasProperty("_RimStrength"))
                _hotMat.SetFloat("_RimStrength", Mathf.Lerp(2.2f, 0.4f, p));
            // Fill peaks at 0.52 when p = 0.18, then falls linearly to 0 at the end of the 0.58 s
            // swell.
            float fill = p < 0.18f
                ? p / 0.18f * 0.52f
                : Mathf.Lerp(0.52f, 0f, (p - 0.18f) / 0.82f);
            if (_hotMat.HasProperty("_FillAlpha"))
                _hotMat.SetFloat("_FillAlpha", fill);
        }

        if (p >= 1f)
        {
            _hotDone = true;
            if (_hotBubble != null) _hotBubble.gameObject.SetActive(false);
        }
    }

    private void TickCapGlow(float nt)
    {
        if (_capGlow == null) return;

        if (nt < 1.8f)
        {
            _capGlow.intensity = 0f;
            return;
        }

        float gt = nt - 1.8f;
        // The glow stays dark until 1.8 s, rises to 0.48 × scale over 0.6 s, then falls over 6.5
        // s, reaching 0 at nt = 8.9.
        float peak = _scale * 0.48f;
        float intensity = gt < 0.6f
            ? Mathf.Lerp(0f, peak, gt / 0.6f)
            : Mathf.Lerp(peak, 0f, (gt - 0.6f) / 6.5f);
        _capGlow.intensity = Mathf.Max(0f, intensity);

        // The gt > 1.6 test keeps the light alive at gt = 0, where intensity is still 0 at the
        // start of its ramp.
        if (_capGlow.intensity <= 0.01f && gt > 1.6f)
        {
            _capGlow.enabled = false;
            Destroy(_capGlow.gameObject);
            _capGlow = null;
        }
    }
}
