// Stand-in for the Unity engine: ParticleSystem module structs (each holds its system, so sets on a copy write through).
namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        public struct MainModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public float duration
            {
                get => m_ParticleSystem.m_Duration;
                // This stub accepts a new duration at any time, while Unity refuses to change
                // duration while the system is playing.
                set => m_ParticleSystem.m_Duration = Mathf.Max(0.05f, value);
            }

            public bool loop
            {
                get => m_ParticleSystem.m_Loop;
                set => m_ParticleSystem.m_Loop = value;
            }

            public MinMaxCurve startDelay
            {
                get => m_ParticleSystem.m_StartDelay;
                set => m_ParticleSystem.m_StartDelay = value;
            }

            public MinMaxCurve startLifetime
            {
                get => m_ParticleSystem.m_StartLifetime;
                set => m_ParticleSystem.m_StartLifetime = value;
            }

            public float startLifetimeMultiplier
            {
                get => m_ParticleSystem.m_StartLifetime.Multiplier;
                set => m_ParticleSystem.m_StartLifetime = m_ParticleSystem.m_StartLifetime.WithMultiplier(value);
            }

            public MinMaxCurve startSpeed
            {
                get => m_ParticleSystem.m_StartSpeed;
                set => m_ParticleSystem.m_StartSpeed = value;
            }

            public float startSpeedMultiplier
            {
                get => m_ParticleSystem.m_StartSpeed.Multiplier;
                set => m_ParticleSystem.m_StartSpeed = m_ParticleSystem.m_StartSpeed.WithMultiplier(value);
            }

            public MinMaxCurve startSize
            {
                get => m_ParticleSystem.m_StartSize;
                set => m_ParticleSystem.m_StartSize = value;
            }

            public float startSizeMultiplier
            {
                get => m_ParticleSystem.m_StartSize.Multiplier;
                set => m_ParticleSystem.m_StartSize = m_ParticleSystem.m_StartSize.WithMultiplier(value);
            }

            public MinMaxCurve startRotation
            {
                get => m_ParticleSystem.m_StartRotation;
                set => m_ParticleSystem.m_StartRotation = value;
            }

            public MinMaxGradient startColor
            {
                get => m_ParticleSystem.m_StartColor;
                set => m_ParticleSystem.m_StartColor = value;
            }

            public MinMaxCurve gravityModifier
            {
                get => m_ParticleSystem.m_GravityModifier;
                set => m_ParticleSystem.m_GravityModifier = value;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => m_ParticleSystem.m_SimulationSpace;
                set => m_ParticleSystem.m_SimulationSpace = value;
            }

            public float simulationSpeed
            {
                get => m_ParticleSystem.m_SimulationSpeed;
                set => m_ParticleSystem.m_SimulationSpeed = value;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => m_ParticleSystem.m_ScalingMode;
                set => m_ParticleSystem.m_ScalingMode = value;
            }

            public bool playOnAwake
            {
                get => m_ParticleSystem.m_PlayOnAwake;
                set => m_ParticleSystem.m_PlayOnAwake = value;
            }

            public int maxParticles
            {
                get => m_ParticleSystem.m_MaxParticles;
                set => m_ParticleSystem.m_MaxParticles = Mathf.Max(0, value);
            }

            public ParticleSystemEmitterVelocityMode emitterVelocityMode
            {
                get => m_ParticleSystem.m_EmitterVelocityMode;
                set => m_ParticleSystem.m_EmitterVelocityMode = value;
            }

            public ParticleSystemStopAction stopAction
            {
                get => m_ParticleSystem.m_StopAction;
                set => m_ParticleSystem.m_StopAction = value;
            }

            public ParticleSystemCullingMode cullingMode
            {
                get => m_ParticleSystem.m_CullingMode;
                set => m_ParticleSystem.m_CullingMode = value;
            }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_EmissionEnabled;
                set => m_ParticleSystem.m_EmissionEnabled = value;
            }

            public MinMaxCurve rateOverTime
            {
                get => m_ParticleSystem.m_RateOverTime;
                set => m_ParticleSystem.m_RateOverTime = value;
            }

            public float rateOverTimeMultiplier
            {
                get => m_ParticleSystem.m_RateOverTime.Multiplier;
                set => m_ParticleSystem.m_RateOverTime = m_ParticleSystem.m_RateOverTime.WithMultiplier(value);
            }

            public MinMaxCurve rateOverDistance
            {
                get => m_ParticleSystem.m_RateOverDistance;
                set => m_ParticleSystem.m_RateOverDistance = value;
            }

            public float rateOverDistanceMultiplier
            {
                get => m_ParticleSystem.m_RateOverDistance.Multiplier;
                set => m_ParticleSystem.m_RateOverDistance = m_ParticleSystem.m_RateOverDistance.WithMultiplier(value);
            }
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal ShapeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_ShapeEnabled;
                set => m_ParticleSystem.m_ShapeEnabled = value;
            }

            public ParticleSystemShapeType shapeType
            {
                get => m_ParticleSystem.m_ShapeType;
                set => m_ParticleSystem.m_ShapeType = value;
            }

            public float angle
            {
                get => m_ParticleSystem.m_ShapeAngle;
                set => m_ParticleSystem.m_ShapeAngle = value;
            }

            public float radius
            {
                get => m_ParticleSystem.m_ShapeRadius;
                set => m_ParticleSystem.m_ShapeRadius = value;
            }

            public float radiusThickness
            {
                get => m_ParticleSystem.m_ShapeRadiusThickness;
                set => m_ParticleSystem.m_ShapeRadiusThickness = value;
            }

            public float length
            {
                get => m_ParticleSystem.m_ShapeLength;
                set => m_ParticleSystem.m_ShapeLength = value;
            }

            public Vector3 scale
            {
                get => m_ParticleSystem.m_ShapeScale;
                set => m_ParticleSystem.m_ShapeScale = value;
            }

            public bool alignToDirection
            {
                get => m_ParticleSystem.m_ShapeAlignToDirection;
                set => m_ParticleSystem.m_ShapeAlignToDirection = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal ColorOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_ColorOverLifetimeEnabled;
                set => m_ParticleSystem.m_ColorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => m_ParticleSystem.m_ColorOverLifetime;
                set => m_ParticleSystem.m_ColorOverLifetime = value;
            }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal SizeOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_SizeOverLifetimeEnabled;
                set => m_ParticleSystem.m_SizeOverLifetimeEnabled = value;
            }

            public MinMaxCurve size
            {
                get => m_ParticleSystem.m_SizeOverLifetime;
                set => m_ParticleSystem.m_SizeOverLifetime = value;
            }
        }

        /// <summary>
        /// This stub keeps only enabled, while Unity's module also has per-axis curves such as x, y
        /// and z.
        /// </summary>
        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal VelocityOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_VelocityEnabled;
                set => m_ParticleSystem.m_VelocityEnabled = value;
            }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal LimitVelocityOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_LimitEnabled;
                set => m_ParticleSystem.m_LimitEnabled = value;
            }

            public MinMaxCurve limit
            {
                get => m_ParticleSystem.m_Limit;
                set => m_ParticleSystem.m_Limit = value;
            }

            public float dampen
            {
                get => m_ParticleSystem.m_LimitDampen;
                set => m_ParticleSystem.m_LimitDampen = value;
            }

            public MinMaxCurve drag
            {
                get => m_ParticleSystem.m_LimitDrag;
                set => m_ParticleSystem.m_LimitDrag = value;
            }

            public bool separateAxes
            {
                get => m_ParticleSystem.m_LimitSeparateAxes;
                set => m_ParticleSystem.m_LimitSeparateAxes = value;
            }
        }

        /// <summary>
        /// This stub keeps only enabled, while Unity's module also has per-axis force curves such
        /// as x, y and z.
        /// </summary>
        public struct ForceOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal ForceOverLifetimeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_ForceEnabled;
                set => m_ParticleSystem.m_ForceEnabled = value;
            }
        }

        /// <summary>
        /// This stub keeps only enabled, while Unity's module also has a mode and a curve.
        /// </summary>
        public struct InheritVelocityModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal InheritVelocityModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_InheritEnabled;
                set => m_ParticleSystem.m_InheritEnabled = value;
            }
        }

        public struct NoiseModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal NoiseModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_NoiseEnabled;
                set => m_ParticleSystem.m_NoiseEnabled = value;
            }

            public MinMaxCurve strength
            {
                get => m_ParticleSystem.m_NoiseStrength;
                set => m_ParticleSystem.m_NoiseStrength = value;
            }

            public float frequency
            {
                get => m_ParticleSystem.m_NoiseFrequency;
                set => m_ParticleSystem.m_NoiseFrequency = value;
            }

            public MinMaxCurve scrollSpeed
            {
                get => m_ParticleSystem.m_NoiseScrollSpeed;
                set => m_ParticleSystem.m_NoiseScrollSpeed = value;
            }

            public bool damping
            {
                get => m_ParticleSystem.m_NoiseDamping;
                set => m_ParticleSystem.m_NoiseDamping = value;
            }
        }

        /// <summary>
        /// This stub keeps only enabled, while Unity's trail module also has settings such as ratio
        /// and lifetime.
        /// </summary>
        public struct TrailModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal TrailModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_TrailsEnabled;
                set => m_ParticleSystem.m_TrailsEnabled = value;
            }
        }

        /// <summary>
        /// This stub keeps only enabled, while Unity's lights module also has settings such as the
        /// light to copy and the ratio.
        /// </summary>
        public struct LightsModule
        {
            internal ParticleSystem m_ParticleSystem;

            internal LightsModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public bool enabled
            {
                get => m_ParticleSystem.m_LightsEnabled;
                set => m_ParticleSystem.m_LightsEnabled = value;
            }
        }
    }
}
