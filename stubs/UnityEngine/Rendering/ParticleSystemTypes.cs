// Stand-in for the Unity engine: particle system enums, MinMaxCurve/MinMaxGradient, renderer and force field (settings kept).
namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        PauseAndCatchup = 1,
        Pause = 2,
        AlwaysSimulate = 3
    }

    public enum ParticleSystemEmitterVelocityMode
    {
        Transform = 0,
        Rigidbody = 1,
        Custom = 2
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        SphereShell = 1,
        Hemisphere = 2,
        HemisphereShell = 3,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeShell = 7,
        ConeVolume = 8,
        ConeVolumeShell = 9,
        Circle = 10,
        CircleEdge = 11,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18,
        Sprite = 19,
        SpriteRenderer = 20
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5
    }

    public enum ParticleSystemRenderSpace
    {
        View = 0,
        World = 1,
        Local = 2,
        Facing = 3,
        Velocity = 4
    }

    public enum ParticleSystemSortMode
    {
        None = 0,
        Distance = 1,
        OldestInFront = 2,
        YoungestInFront = 3,
        Depth = 4
    }

    public enum ParticleSystemForceFieldShape
    {
        Sphere = 0,
        Hemisphere = 1,
        Cylinder = 2,
        Box = 3
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;

        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;

        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;

        public float sortingFudge { get; set; }

        public float lengthScale { get; set; } = 2f;

        public float velocityScale { get; set; }

        public float cameraVelocityScale { get; set; }

        public float normalDirection { get; set; } = 1f;

        public float shadowBias { get; set; }

        public float minParticleSize { get; set; }

        public float maxParticleSize { get; set; } = 0.5f;

        public Vector3 pivot { get; set; }

        public Vector3 flip { get; set; }

        public bool allowRoll { get; set; } = true;

        public bool enableGPUInstancing { get; set; } = true;

        public Material trailMaterial { get; set; }

        public Mesh mesh { get; set; }

        /// <summary>
        /// Unity counts the meshes given through SetMeshes. This stub has no SetMeshes and reports
        /// 1 or 0 from mesh alone.
        /// </summary>
        public int meshCount
        {
            get { return mesh != null ? 1 : 0; }
        }
    }

    /// <summary>
    /// This stub keeps only the shape and range settings, while Unity's force field also has
    /// direction, gravity, rotation, drag and vector field settings.
    /// </summary>
    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; } = ParticleSystemForceFieldShape.Sphere;

        public float startRange { get; set; }

        public float endRange { get; set; } = 1f;

        public float length { get; set; }

        public float gravityFocus { get; set; }

        public bool multiplyDragByParticleSize { get; set; } = true;

        public bool multiplyDragByParticleVelocity { get; set; } = true;
    }

    public partial class ParticleSystem
    {
        /// <summary>
        /// Unity's MinMaxCurve also exposes curve, curveMin, curveMax and Evaluate. This stub has
        /// none of those, so its curves can be set only through the two-argument constructor and
        /// are read only by Max.
        /// </summary>
        [System.Serializable]
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_CurveMultiplier;
            AnimationCurve m_CurveMin;
            AnimationCurve m_CurveMax;
            float m_ConstantMin;
            float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_CurveMultiplier = 0f;
                m_CurveMin = null;
                m_CurveMax = null;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMin = null;
                m_CurveMax = curve;
                m_ConstantMin = 0f;
                m_ConstantMax = 0f;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_CurveMultiplier = 0f;
                m_CurveMin = null;
                m_CurveMax = null;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public ParticleSystemCurveMode mode
            {
                get => m_Mode;
                set => m_Mode = value;
            }

            public float curveMultiplier
            {
                get => m_CurveMultiplier;
                set => m_CurveMultiplier = value;
            }

            public float constant
            {
                get => m_ConstantMax;
                set => m_ConstantMax = value;
            }

            public float constantMax
            {
                get => m_ConstantMax;
                set => m_ConstantMax = value;
            }

            public float constantMin
            {
                get => m_ConstantMin;
                set => m_ConstantMin = value;
            }

            // The largest value the curve can give (used for lifetimes).
            internal float Max
            {
                get
                {
                    switch (m_Mode)
                    {
                        case ParticleSystemCurveMode.Constant:
                            return m_ConstantMax;
                        case ParticleSystemCurveMode.TwoConstants:
                            return Mathf.Max(m_ConstantMin, m_ConstantMax);
                        default:
                            float best = 0f;
                            foreach (AnimationCurve c in new[] { m_CurveMin, m_CurveMax })
                            {
                                if (c == null)
                                    continue;
                                foreach (Keyframe k in c.keys)
                                    best = Mathf.Max(best, k.value);
                            }
                            return best * m_CurveMultiplier;
                    }
                }
            }

            // The "...Multiplier" module properties: the constant for constant modes, else the curve multiplier.
            internal float Multiplier
            {
                get
                {
                    return m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants
                        ? m_ConstantMax
                        : m_CurveMultiplier;
                }
            }

            internal MinMaxCurve WithMultiplier(float value)
            {
                MinMaxCurve c = this;
                if (m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants)
                    c.m_ConstantMax = value;
                else
                    c.m_CurveMultiplier = value;
                return c;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>
        /// Unity's MinMaxGradient also has two-color and two-gradient constructors and properties
        /// such as colorMin, colorMax, gradient and Evaluate. This stub has only the single-color
        /// and single-gradient forms, so the other modes can be reached only by setting mode.
        /// </summary>
        [System.Serializable]
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Gradient m_GradientMin;
            Gradient m_GradientMax;
            Color m_ColorMin;
            Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = new Color(0f, 0f, 0f, 0f);
                m_ColorMax = color;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMin = null;
                m_GradientMax = gradient;
                m_ColorMin = new Color(0f, 0f, 0f, 0f);
                m_ColorMax = new Color(0f, 0f, 0f, 0f);
            }

            public ParticleSystemGradientMode mode
            {
                get => m_Mode;
                set => m_Mode = value;
            }

            public Color color
            {
                get => m_ColorMax;
                set => m_ColorMax = value;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }
    }
}
