// Stand-in for the Unity engine: Light, RenderSettings and URP camera data (settings kept and given back).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float colorTemperature { get; set; } = 6570f;

        public bool useColorTemperature { get; set; }

        public float intensity { get; set; } = 1f;

        public float bounceIntensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public float innerSpotAngle { get; set; } = 21.80208f;

        public LightShadows shadows { get; set; } = LightShadows.None;

        public float shadowStrength { get; set; } = 1f;

        public float shadowBias { get; set; } = 0.05f;

        public float shadowNormalBias { get; set; } = 0.4f;

        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;

        public int cullingMask { get; set; } = -1;

        public int renderingLayerMask { get; set; } = 1;

        public Texture cookie { get; set; }

        public float cookieSize { get; set; } = 10f;

        public Flare flare { get; set; }
    }

    public sealed class Flare : Object
    {
    }

    public sealed class RenderSettings : Object
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;

        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);

        public static Color ambientSkyColor
        {
            get { return ambientLight; }
            set { ambientLight = value; }
        }

        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);

        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);

        public static float ambientIntensity { get; set; } = 1f;

        public static float reflectionIntensity { get; set; } = 1f;

        public static bool fog { get; set; }

        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);

        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;

        public static float fogDensity { get; set; } = 0.01f;

        public static float fogStartDistance { get; set; }

        public static float fogEndDistance { get; set; } = 300f;

        public static Material skybox { get; set; }

        public static Light sun { get; set; }

        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        SubpixelMorphologicalAntiAliasing = 2,
        TemporalAntiAliasing = 3
    }

    public enum AntialiasingQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    public enum CameraRenderType
    {
        Base = 0,
        Overlay = 1
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;

        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;

        public bool renderPostProcessing { get; set; }

        public bool renderShadows { get; set; } = true;

        public bool stopNaN { get; set; }

        public bool dithering { get; set; }

        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;

        public bool requiresDepthTexture { get; set; }

        public bool requiresColorTexture { get; set; }

        public LayerMask volumeLayerMask { get; set; } = 1;

        public Transform volumeTrigger { get; set; }
    }
}
