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

        public float cookieSize { get; set; } = 10f;
    }

    public sealed class RenderSettings : Object
    {
        /// <summary>
        /// These are plain statics here, so their values last for the whole run, whereas Unity's
        /// RenderSettings are stored with each scene and take that scene's values when it loads.
        /// </summary>
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;

        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);

        public static float ambientIntensity { get; set; } = 1f;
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
    }
}
