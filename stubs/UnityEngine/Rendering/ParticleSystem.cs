// Stand-in for the Unity engine: ParticleSystem (no particles are simulated; settings and play state are kept).
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity adds the renderer together with the system.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        // ---- Play state ----
        bool m_Playing;
        bool m_Paused;
        bool m_Emitting;
        float m_PlayStart;
        float m_StopStart;
        float m_PausedElapsed;
        int m_Emitted;

        // ---- Main module ----
        float m_Duration = 5f;
        bool m_Loop = true;
        MinMaxCurve m_StartDelay = 0f;
        MinMaxCurve m_StartLifetime = 5f;
        MinMaxCurve m_StartSpeed = 5f;
        MinMaxCurve m_StartSize = 1f;
        MinMaxCurve m_StartRotation = 0f;
        MinMaxGradient m_StartColor = Color.white;
        MinMaxCurve m_GravityModifier = 0f;
        ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        float m_SimulationSpeed = 1f;
        bool m_UseUnscaledTime;
        ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        bool m_PlayOnAwake = true;
        int m_MaxParticles = 1000;
        ParticleSystemEmitterVelocityMode m_EmitterVelocityMode = ParticleSystemEmitterVelocityMode.Rigidbody;
        ParticleSystemStopAction m_StopAction = ParticleSystemStopAction.None;
        ParticleSystemCullingMode m_CullingMode = ParticleSystemCullingMode.Automatic;

        // ---- Emission ----
        bool m_EmissionEnabled = true;
        MinMaxCurve m_RateOverTime = 10f;
        MinMaxCurve m_RateOverDistance = 0f;

        // ---- Shape ----
        bool m_ShapeEnabled = true;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        float m_ShapeAngle = 25f;
        float m_ShapeRadius = 1f;
        float m_ShapeRadiusThickness = 1f;
        float m_ShapeLength = 5f;
        Vector3 m_ShapeScale = new Vector3(1f, 1f, 1f);
        bool m_ShapeAlignToDirection;

        // ---- Colour and size over lifetime ----
        bool m_ColorOverLifetimeEnabled;
        MinMaxGradient m_ColorOverLifetime = new Gradient();
        bool m_SizeOverLifetimeEnabled;
        MinMaxCurve m_SizeOverLifetime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));

        // ---- Velocity, limit, force, inherit ----
        bool m_VelocityEnabled;
        bool m_LimitEnabled;
        MinMaxCurve m_Limit = 1f;
        float m_LimitDampen;
        MinMaxCurve m_LimitDrag = 0f;
        bool m_LimitSeparateAxes;
        bool m_ForceEnabled;
        bool m_InheritEnabled;

        // ---- Noise ----
        bool m_NoiseEnabled;
        MinMaxCurve m_NoiseStrength = 1f;
        float m_NoiseFrequency = 0.5f;
        MinMaxCurve m_NoiseScrollSpeed = 0f;
        bool m_NoiseDamping = true;

        // ---- Trails and lights ----
        bool m_TrailsEnabled;
        bool m_LightsEnabled;

        // ---- Modules (structs holding the system: a property set on a copy writes through) ----

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);

        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);

        public NoiseModule noise => new NoiseModule(this);

        public TrailModule trails => new TrailModule(this);

        public LightsModule lights => new LightsModule(this);

        // ---- Play state ----

        public bool isPlaying
        {
            get
            {
                Sync();
                return m_Playing;
            }
        }

        public bool isEmitting
        {
            get
            {
                Sync();
                return m_Playing && m_Emitting;
            }
        }

        public bool isStopped
        {
            get
            {
                Sync();
                return !m_Playing && !m_Paused;
            }
        }

        public bool isPaused
        {
            get { return m_Paused; }
        }

        // Simulated seconds since Play (within the current loop when looping).
        public float time
        {
            get
            {
                Sync();
                if (m_Paused)
                    return m_PausedElapsed;
                if (!m_Playing)
                    return 0f;
                float t = Elapsed();
                return m_Loop && m_Duration > 0f ? t % m_Duration : Mathf.Min(t, m_Duration);
            }
            set
            {
                if (m_Paused)
                    m_PausedElapsed = Mathf.Max(0f, value);
                else
                    m_PlayStart = Now() - Mathf.Max(0f, value) / Mathf.Max(0.0001f, m_SimulationSpeed);
            }
        }

        // A plain estimate: no particles when stopped; otherwise rate times age, capped.
        public int particleCount
        {
            get
            {
                Sync();
                if (!m_Playing && !m_Paused)
                    return 0;
                float t = m_Paused ? m_PausedElapsed : Elapsed();
                float life = Mathf.Max(0f, m_StartLifetime.Max);
                float alive = Mathf.Min(Mathf.Max(0f, t - m_StartDelay.Max), life);
                int n = m_Emitting && m_EmissionEnabled ? Mathf.CeilToInt(Mathf.Max(0f, m_RateOverTime.Max) * alive) : 0;
                return Mathf.Min(m_MaxParticles, n + m_Emitted);
            }
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                ps.PlaySelf();
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                ps.StopSelf(stopBehavior);
        }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                ps.ClearSelf();
        }

        // ---- Internals ----

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null)
                return new[] { this };
            return gameObject.GetComponentsInChildren<ParticleSystem>(true);
        }

        float Now()
        {
            return m_UseUnscaledTime ? Time.unscaledTime : Time.time;
        }

        float Elapsed()
        {
            return Mathf.Max(0f, Now() - m_PlayStart) * m_SimulationSpeed;
        }

        void PlaySelf()
        {
            if (gameObject == null || !gameObject.activeInHierarchy)
                return;
            if (m_Paused)
            {
                m_Paused = false;
                m_Playing = true;
                m_PlayStart = Now() - m_PausedElapsed / Mathf.Max(0.0001f, m_SimulationSpeed);
                return;
            }
            Sync();
            if (m_Playing && m_Emitting)
                return;
            m_Playing = true;
            m_Emitting = true;
            m_PlayStart = Now();
        }

        void StopSelf(ParticleSystemStopBehavior behavior)
        {
            Sync();
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                m_Playing = false;
                m_Paused = false;
                m_Emitting = false;
                m_Emitted = 0;
                return;
            }
            if (m_Paused)
            {
                m_Paused = false;
                m_Playing = false;
                m_Emitting = false;
                return;
            }
            if (m_Playing && m_Emitting)
            {
                m_Emitting = false;
                m_StopStart = Now();
            }
        }

        void ClearSelf()
        {
            // In Unity, Clear removes the live particles at once. Here only m_Emitted is reset, so
            // particleCount on a system that is still emitting keeps counting from the play start.
            m_Emitted = 0;
            // Clearing a system that has stopped emitting ends it; a playing one keeps emitting.
            if (m_Playing && !m_Emitting)
                m_Playing = false;
        }

        // Ends a non-looping run after its duration and the particles' lifetime, and a stopped one once
        // its last particles would have died.
        void Sync()
        {
            // Unity ends a run from its per-frame simulation and then applies the main module's
            // stop action (disable, destroy or callback). Here a run ends only when a member that
            // calls Sync is read, and no stop action is applied. The end time is estimated from
            // the largest start delay and lifetime rather than from the particles still alive.
            if (!m_Playing)
                return;
            float life = Mathf.Max(0f, m_StartLifetime.Max);
            float speed = Mathf.Max(0.0001f, m_SimulationSpeed);
            if (!m_Emitting)
            {
                if ((Now() - m_StopStart) * speed >= life)
                {
                    m_Playing = false;
                    m_Emitted = 0;
                }
                return;
            }
            if (!m_Loop && Elapsed() >= Mathf.Max(0f, m_StartDelay.Max) + m_Duration + life)
            {
                m_Playing = false;
                m_Emitting = false;
                m_Emitted = 0;
            }
        }

        internal override void OnAttach()
        {
            // A clone starts fresh (field copies of the original's play state are dropped).
            m_Playing = false;
            m_Paused = false;
            m_Emitting = false;
            m_Emitted = 0;
        }

        internal override void OnActiveChanged(bool active)
        {
            if (active)
            {
                if (m_PlayOnAwake)
                    PlaySelf();
            }
            else
            {
                m_Playing = false;
                m_Paused = false;
                m_Emitting = false;
                m_Emitted = 0;
            }
        }
    }
}
