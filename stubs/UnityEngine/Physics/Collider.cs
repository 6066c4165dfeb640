// Stand-in for the Unity engine: colliders and physics materials (shapes placed by their transform).
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public class Collider : Component
    {
        bool _enabled = true;
        PhysicsMaterial _material;

        // Set once the collider has been sized to its object's mesh (copied by Instantiate, so a
        // clone keeps the sizes of its original).
        internal bool fitted;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool isTrigger { get; set; }

        /// <summary>
        /// Get and set only store and return one field, unlike Unity, where getting material makes
        /// a copy unique to this collider and sharedMaterial holds the shared one (this stub has no
        /// sharedMaterial).
        /// </summary>
        public PhysicsMaterial material
        {
            get { return _material; }
            set { _material = value; }
        }

        public Rigidbody attachedRigidbody
        {
            get { return gameObject != null ? GetComponentInParent<Rigidbody>(true) : null; }
        }

        // World-space bounding box; empty when the collider is disabled or its object inactive.
        public Bounds bounds
        {
            get
            {
                if (!IsLive() || !TryWorldShape(out PhysicsShape shape))
                    return new Bounds(Vector3.zero, Vector3.zero);
                return shape.Aabb();
            }
        }

        // The point on the collider nearest to position (position itself when inside).
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!TryWorldShape(out PhysicsShape shape))
                return position;
            return shape.ClosestPoint(position);
        }

        internal override void OnAttach()
        {
            base.OnAttach();
            if (fitted)
                return;
            fitted = true;
            var filter = gameObject.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                return;
            Bounds b = filter.sharedMesh.bounds;
            // A mesh with no extent (art not loaded) leaves the primitive's default size.
            if (b.size.sqrMagnitude > 0f || this is MeshCollider)
                FitTo(filter.sharedMesh, b);
        }

        internal virtual void FitTo(Mesh mesh, Bounds meshBounds)
        {
        }

        // Enabled, not destroyed and on an active object.
        internal bool IsLive()
        {
            return !destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
        }

        internal bool TryWorldShape(out PhysicsShape shape)
        {
            Transform t = transform;
            if (t == null)
            {
                shape = default;
                return false;
            }
            return TryShape(t.position, t.rotation, t.lossyScale, out shape);
        }

        internal virtual bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        internal static float MaxAbs(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override void FitTo(Mesh mesh, Bounds meshBounds)
        {
            center = meshBounds.center;
            size = meshBounds.size;
        }

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysicsShape shape)
        {
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            shape = PhysicsShape.Box(c, rotation, Vector3.Scale(size, Abs(scale)) * 0.5f, false);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override void FitTo(Mesh mesh, Bounds meshBounds)
        {
            center = meshBounds.center;
            Vector3 e = meshBounds.extents;
            radius = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
        }

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysicsShape shape)
        {
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            shape = PhysicsShape.Capsule(c, c, Mathf.Abs(radius) * MaxAbs(scale));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // The capsule's axis: 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override void FitTo(Mesh mesh, Bounds meshBounds)
        {
            center = meshBounds.center;
            Vector3 e = meshBounds.extents;
            direction = 1;
            height = meshBounds.size.y;
            radius = Mathf.Max(e.x, e.z);
        }

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysicsShape shape)
        {
            int axis = Mathf.Clamp(direction, 0, 2);
            Vector3 s = Abs(scale);
            float along = s[axis];
            float across = Mathf.Max(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            float r = Mathf.Abs(radius) * across;
            float half = Mathf.Max(0f, Mathf.Abs(height) * along * 0.5f - r);
            Vector3 unit = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            Vector3 dir = rotation * unit;
            shape = PhysicsShape.Capsule(c - dir * half, c + dir * half, r);
            return true;
        }
    }

    // A mesh collider is its mesh's bounds as a box; a non-convex one only collides with the box's
    // walls (an object inside it touches nothing until it reaches a wall).
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override void FitTo(Mesh mesh, Bounds meshBounds)
        {
            if (sharedMesh == null)
                sharedMesh = mesh;
        }

        internal override bool TryShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysicsShape shape)
        {
            if (sharedMesh == null)
            {
                shape = default;
                return false;
            }
            Bounds b = sharedMesh.bounds;
            Vector3 c = position + rotation * Vector3.Scale(b.center, scale);
            // Even with convex set, the box of the mesh's bounds stands in for the shape, unlike
            // Unity, which uses the mesh's convex hull.
            shape = PhysicsShape.Box(c, rotation, Vector3.Scale(b.extents, Abs(scale)), !convex);
            return true;
        }
    }
}
