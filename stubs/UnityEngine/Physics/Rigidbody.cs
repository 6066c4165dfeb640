// Stand-in for the Unity engine: Rigidbody (velocity, forces, damping and gravity integrated in the fixed step).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        // PhysX's default cap on angular speed (rad/s).
        const float MaxAngularSpeed = 50f;

        Vector3 _velocity;
        Vector3 _angularVelocity;
        Vector3 _pendingVelocity;
        Vector3 _pendingAngular;
        Vector3 _pendingAcceleration;
        Vector3 _pendingAngularAcceleration;
        bool _hasMovePosition;
        Vector3 _movePosition;
        bool _hasMoveRotation;
        Quaternion _moveRotation = Quaternion.identity;
        float _mass = 1f;

        public Vector3 linearVelocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }

        // Radians per second, world space.
        public Vector3 angularVelocity
        {
            get { return _angularVelocity; }
            set { _angularVelocity = value; }
        }

        public float mass
        {
            get { return _mass; }
            set { _mass = Mathf.Max(1e-7f, value); }
        }

        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    _pendingAcceleration += force / _mass;
                    break;
                case ForceMode.Acceleration:
                    _pendingAcceleration += force;
                    break;
                case ForceMode.Impulse:
                    _pendingVelocity += force / _mass;
                    break;
                case ForceMode.VelocityChange:
                    _pendingVelocity += force;
                    break;
            }
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            AddForce(transform.rotation * force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            float inertia = Inertia();
            switch (mode)
            {
                case ForceMode.Force:
                    _pendingAngularAcceleration += torque / inertia;
                    break;
                case ForceMode.Acceleration:
                    _pendingAngularAcceleration += torque;
                    break;
                case ForceMode.Impulse:
                    _pendingAngular += torque / inertia;
                    break;
                case ForceMode.VelocityChange:
                    _pendingAngular += torque;
                    break;
            }
        }

        public void MoveRotation(Quaternion rot)
        {
            _hasMoveRotation = true;
            _moveRotation = rot;
        }

        /// <summary>
        /// Does nothing in this stub, which keeps no sleeping state, unlike Unity, where WakeUp
        /// forces a sleeping body to be simulated again.
        /// </summary>
        public void WakeUp()
        {
        }

        // A plain isotropic moment of inertia: a solid sphere as wide as the body's colliders.
        float Inertia()
        {
            // With no live collider attached to this body, r stays 0.5, so a mass of 1 gives 0.4 *
            // 1 * 0.25 = 0.1; Unity instead uses a per-axis inertia tensor, so torque here ignores
            // how the body's shape differs along each axis.
            float r = 0.5f;
            bool any = false;
            var bounds = new Bounds();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.attachedRigidbody != this || !c.IsLive())
                    continue;
                Bounds b = c.bounds;
                if (!any)
                    bounds = b;
                else
                    bounds.Encapsulate(b);
                any = true;
            }
            if (any)
            {
                Vector3 e = bounds.extents;
                r = Mathf.Max(0.05f, (e.x + e.y + e.z) / 3f);
            }
            return 0.4f * _mass * r * r;
        }

        // One fixed step: applies queued moves, then (non-kinematic) gravity, forces, damping and
        // the motion of the transform.
        internal void Step(float dt)
        {
            Transform t = transform;
            if (_hasMovePosition)
            {
                t.position = _movePosition;
                _hasMovePosition = false;
            }
            if (_hasMoveRotation)
            {
                t.rotation = _moveRotation;
                _hasMoveRotation = false;
            }

            if (isKinematic)
            {
                ClearPending();
                return;
            }

            Vector3 v = _velocity + _pendingVelocity + _pendingAcceleration * dt;
            if (useGravity)
                v += Physics.gravity * dt;
            Vector3 w = _angularVelocity + _pendingAngular + _pendingAngularAcceleration * dt;
            ClearPending();

            v *= 1f / (1f + dt * linearDamping);
            w *= 1f / (1f + dt * angularDamping);
            if (w.magnitude > MaxAngularSpeed)
                w = w.normalized * MaxAngularSpeed;

            RigidbodyConstraints k = constraints;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;

            _velocity = v;
            _angularVelocity = w;

            // Step itself moves the transform straight by v * dt and makes no contact test,
            // whereas Unity's solver resolves contacts before it writes the body's pose.
            if (v != Vector3.zero)
                t.position = t.position + v * dt;
            float speed = w.magnitude;
            if (speed > 1e-7f)
            {
                Quaternion spin = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed);
                t.rotation = Quaternion.Normalize(spin * t.rotation);
            }
        }

        void ClearPending()
        {
            _pendingVelocity = Vector3.zero;
            _pendingAngular = Vector3.zero;
            _pendingAcceleration = Vector3.zero;
            _pendingAngularAcceleration = Vector3.zero;
        }
    }
}
