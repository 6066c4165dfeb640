// Stand-in for the Unity engine: Camera (settings kept as set, perspective projection from its transform).
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public class Camera : Behaviour
    {
        float _aspect = -1f;

        // Vertical field of view in degrees.
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;

        // Width over height: the screen's unless set.
        public float aspect
        {
            get { return _aspect > 0f ? _aspect : Screen.width / (float)Mathf.Max(1, Screen.height); }
            set { _aspect = value; }
        }

        public int pixelWidth
        {
            get { return Screen.width; }
        }

        public int pixelHeight
        {
            get { return Screen.height; }
        }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in EngineHost.Live<Camera>(false))
                {
                    if (c.enabled && c.gameObject.CompareTag("MainCamera"))
                        return c;
                }
                return null;
            }
        }

        float TanHalf()
        {
            return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        }

        // Viewport x, y in 0..1 (origin bottom-left); z is the distance along the camera's forward.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = local.z;
            float w = Mathf.Abs(z) < 1e-7f ? (z < 0f ? -1e-7f : 1e-7f) : z;
            float tan = TanHalf();
            float x = local.x / (w * tan * aspect);
            float y = local.y / (w * tan);
            return new Vector3(0.5f + 0.5f * x, 0.5f + 0.5f * y, z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float tan = TanHalf();
            float z = position.z;
            var local = new Vector3((position.x * 2f - 1f) * z * tan * aspect, (position.y * 2f - 1f) * z * tan, z);
            Transform t = transform;
            return t.position + t.rotation * local;
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            return new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        }

        // Screen pixels (origin bottom-left); z is the distance along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        // position.z is the distance in front of the camera.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        // From the near plane through the screen point; position.z is ignored.
        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }
    }
}
