// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener and filters (no sound; play state kept).
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioResource : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioVelocityUpdateMode
    {
        Auto = 0,
        Fixed = 1,
        Dynamic = 2
    }

    public sealed class AudioClip : AudioResource
    {
        float[] m_Data = new float[0];

        AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip
            {
                name = name,
                samples = Mathf.Max(0, lengthSamples),
                channels = Mathf.Max(1, channels),
                frequency = Mathf.Max(1, frequency)
            };
            clip.m_Data = new float[clip.samples * clip.channels];
            return clip;
        }

        public int samples { get; private set; }

        public int channels { get; private set; } = 1;

        public int frequency { get; private set; } = 44100;

        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }
    }

    public class AudioBehaviour : Behaviour
    {
    }

    public sealed class AudioSource : AudioBehaviour
    {
        bool m_Playing;
        bool m_Paused;
        float m_PlayStart;
        float m_PausedAt;
        float m_OneShotEnd = float.NegativeInfinity;
        bool m_SeenActiveAndEnabled;
        bool m_Activated;

        public AudioResource resource { get; set; }

        public AudioClip clip
        {
            get { return resource as AudioClip; }
            set { resource = value; }
        }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public bool spatialize { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public float spread { get; set; }

        public float panStereo { get; set; }

        public float reverbZoneMix { get; set; } = 1f;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public int priority { get; set; } = 128;

        public bool bypassEffects { get; set; }

        public bool bypassListenerEffects { get; set; }

        public bool bypassReverbZones { get; set; }

        public bool ignoreListenerVolume { get; set; }

        public bool ignoreListenerPause { get; set; }

        public AudioVelocityUpdateMode velocityUpdateMode { get; set; } = AudioVelocityUpdateMode.Auto;

        public bool isPlaying
        {
            get
            {
                Sync();
                return m_Playing || Time.time < m_OneShotEnd;
            }
        }

        // The playback position in seconds.
        public float time
        {
            // This clock is Time.time scaled by pitch, so it slows with Time.timeScale and keeps
            // growing past the clip's length while looping, unlike Unity, where audio playback
            // ignores the time scale and time wraps within a looping clip.
            get
            {
                Sync();
                if (m_Paused)
                    return m_PausedAt;
                if (!m_Playing)
                    return 0f;
                return (Time.time - m_PlayStart) * Mathf.Abs(pitch);
            }
            set
            {
                float p = Mathf.Max(0f, value);
                if (m_Paused)
                    m_PausedAt = p;
                else
                    m_PlayStart = Time.time - p / Mathf.Max(0.0001f, Mathf.Abs(pitch));
            }
        }

        public int timeSamples
        {
            get { return clip != null ? Mathf.RoundToInt(time * clip.frequency) : 0; }
            set { time = clip != null ? (float)value / clip.frequency : 0f; }
        }

        public void Play()
        {
            Sync();
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            m_Playing = true;
            m_Paused = false;
            m_PlayStart = Time.time;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_OneShotEnd = float.NegativeInfinity;
        }

        public void Pause()
        {
            Sync();
            if (!m_Playing)
                return;
            m_PausedAt = (Time.time - m_PlayStart) * Mathf.Abs(pitch);
            m_Playing = false;
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused)
                return;
            m_Paused = false;
            m_Playing = true;
            m_PlayStart = Time.time - m_PausedAt / Mathf.Max(0.0001f, Mathf.Abs(pitch));
        }

        internal override void OnAttach()
        {
            // A clone starts fresh (field copies of the original's play state are dropped).
            m_Playing = false;
            m_Paused = false;
            m_OneShotEnd = float.NegativeInfinity;
            m_SeenActiveAndEnabled = false;
            m_Activated = false;
        }

        internal override void OnActiveChanged(bool active)
        {
            m_Activated = active;
            if (active)
                m_SeenActiveAndEnabled = false;
            Sync();
        }

        // Catches up with activation/enabling (playOnAwake starts it; disabling stops it) and with a
        // non-looping clip running out.
        void Sync()
        {
            bool now = isActiveAndEnabled;
            if (!now)
            {
                m_Playing = false;
                m_Paused = false;
                m_OneShotEnd = float.NegativeInfinity;
            }
            else if (!m_SeenActiveAndEnabled && m_Activated && playOnAwake && clip != null)
            {
                m_Playing = true;
                m_Paused = false;
                m_PlayStart = Time.time;
            }
            m_SeenActiveAndEnabled = now;
            if (m_Playing && !loop)
            {
                AudioClip c = clip;
                // A non-looping clip ends once that scaled game-time clock passes its length, e.g.
                // a 2 s clip at pitch 2 stops after 1 s of Time.time, while Unity ends it when the
                // actual playback reaches the end.
                if (c != null && c.length > 0f && (Time.time - m_PlayStart) * Mathf.Abs(pitch) >= c.length)
                    m_Playing = false;
            }
        }
    }

    public sealed class AudioListener : AudioBehaviour
    {
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; } = AudioVelocityUpdateMode.Auto;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;

        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }
}
