// Stand-in for the Unity engine: physics queries and the fixed step (bodies, trigger and collision messages).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static Vector3 _gravity = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<long> Ignored = new HashSet<long>();
        static Dictionary<long, Touch> _touching = new Dictionary<long, Touch>();

        public static Vector3 gravity
        {
            get { return _gravity; }
            set { _gravity = value; }
        }

        // Whether queries with QueryTriggerInteraction.UseGlobal report triggers.
        public static bool queriesHitTriggers { get; set; } = true;

        // Whether rays and casts hit the inside walls of non-convex mesh colliders.
        public static bool queriesHitBackfaces { get; set; }

        // ---- ignore pairs ----

        static long PairKey(Collider a, Collider b)
        {
            long x = a.GetInstanceID();
            long y = b.GetInstanceID();
            if (x > y)
            {
                long t = x;
                x = y;
                y = t;
            }
            return (x << 32) ^ (y & 0xffffffffL);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null))
                return;
            long key = PairKey(collider1, collider2);
            if (ignore)
                Ignored.Add(key);
            else
                Ignored.Remove(key);
        }

        // ---- queries ----

        static bool HitsTriggers(QueryTriggerInteraction q)
        {
            if (q == QueryTriggerInteraction.UseGlobal)
                return queriesHitTriggers;
            return q == QueryTriggerInteraction.Collide;
        }

        // Live, enabled colliders on active objects that the mask and trigger rule let through.
        static IEnumerable<KeyValuePair<Collider, PhysicsShape>> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = HitsTriggers(q);
            foreach (Collider c in EngineHost.Live<Collider>(false))
            {
                if (!c.enabled)
                    continue;
                if (c.isTrigger && !triggers)
                    continue;
                if ((layerMask & (1 << (c.gameObject.layer & 31))) == 0)
                    continue;
                if (!c.TryWorldShape(out PhysicsShape shape))
                    continue;
                yield return new KeyValuePair<Collider, PhysicsShape>(c, shape);
            }
        }

        // Every hit of a ray (radius 0) or sphere sweep; overlaps at the start are included (distance
        // 0, point zero, normal against the sweep) only when asked.
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, bool includeInitial)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f || float.IsNaN(maxDistance))
                return hits;
            direction = direction.normalized;
            bool backfaces = queriesHitBackfaces;
            foreach (var pair in Candidates(layerMask, q))
            {
                if (pair.Value.Sweep(origin, direction, radius, maxDistance, backfaces,
                        out float distance, out Vector3 point, out Vector3 normal, out bool startsInside))
                {
                    hits.Add(new RaycastHit { m_Collider = pair.Key, m_Distance = distance, m_Point = point, m_Normal = normal });
                }
                else if (startsInside && includeInitial)
                {
                    hits.Add(new RaycastHit { m_Collider = pair.Key, m_Distance = 0f, m_Point = Vector3.zero, m_Normal = -direction });
                }
            }
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0)
                return false;
            hitInfo = hits[0];
            for (int i = 1; i < hits.Count; i++)
            {
                if (hits[i].distance < hitInfo.distance)
                    hitInfo = hits[i];
            }
            return true;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null)
                return 0;
            int n = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
                results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        // Hits come in no particular order (collider order), as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        }

        // Colliders the sphere already overlaps at the origin are not reported.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Cast(origin, Mathf.Max(0f, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        // Colliders overlapping the sphere at the origin are reported with distance 0.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, Mathf.Max(0f, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            var probe = PhysicsShape.Capsule(position, position, Mathf.Max(0f, radius));
            foreach (var pair in Candidates(layerMask, q))
            {
                if (PhysicsShape.Overlap(probe, pair.Value))
                    found.Add(pair.Key);
            }
            return found;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null)
                return 0;
            var found = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
                results[i] = found[i];
            return n;
        }

        // The shortest move (direction times distance) that takes colliderA, placed at positionA and
        // rotationA, out of colliderB placed at positionB and rotationB. False when they do not touch.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null)
                return false;
            if (!colliderA.TryShape(positionA, rotationA, colliderA.transform.lossyScale, out PhysicsShape a))
                return false;
            if (!colliderB.TryShape(positionB, rotationB, colliderB.transform.lossyScale, out PhysicsShape b))
                return false;
            if (!PhysicsShape.Penetration(a, b, out Vector3 dir, out float depth, out _) || depth <= 0f)
                return false;
            direction = dir;
            distance = depth;
            return true;
        }

        // ---- the fixed step ----

        sealed class Touch
        {
            public Collider a;
            public Collider b;
            public bool trigger;
            public Vector3 normal;
            public float depth;
            public Vector3 point;
        }

        sealed class Entry
        {
            public Collider collider;
            public PhysicsShape shape;
            public Bounds bounds;
            public Rigidbody body;
        }

        // Forgets contacts, ignored pairs and global settings (for a fresh scene).
        internal static void ResetState()
        {
            _touching = new Dictionary<long, Touch>();
            Ignored.Clear();
            _gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
            queriesHitBackfaces = false;
        }

        // Runs once per fixed step: moves the bodies, then reports trigger and collision contacts.
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in EngineHost.Live<Rigidbody>(false).ToList())
            {
                if (!rb.destroyed)
                    rb.Step(dt);
            }

            var live = new List<Entry>();
            foreach (Collider c in EngineHost.Live<Collider>(false))
            {
                if (!c.enabled || !c.TryWorldShape(out PhysicsShape shape))
                    continue;
                live.Add(new Entry { collider = c, shape = shape, bounds = shape.Aabb(), body = c.attachedRigidbody });
            }

            // Overlapping pairs found below are only recorded and reported, and nothing in this
            // method pushes them apart, whereas Unity's solver resolves the contacts it finds.
            var now = new Dictionary<long, Touch>();
            for (int i = 0; i < live.Count; i++)
            {
                Entry x = live[i];
                for (int j = i + 1; j < live.Count; j++)
                {
                    Entry y = live[j];
                    if (x.body == null && y.body == null)
                        continue;
                    if (x.body != null && ReferenceEquals(x.body, y.body))
                        continue;
                    if ((x.body != null && !x.body.detectCollisions) || (y.body != null && !y.body.detectCollisions))
                        continue;
                    bool trigger = x.collider.isTrigger || y.collider.isTrigger;
                    // Solid contacts need a body that the simulation moves.
                    if (!trigger && !Dynamic(x.body) && !Dynamic(y.body))
                        continue;
                    // Unlike Unity, pairs are not filtered by the layer collision matrix; the
                    // IgnoreCollision set is the only per-pair filter, and this class offers no
                    // IgnoreLayerCollision.
                    long key = PairKey(x.collider, y.collider);
                    if (Ignored.Contains(key))
                        continue;
                    if (!x.bounds.Intersects(y.bounds))
                        continue;
                    if (!PhysicsShape.Penetration(x.shape, y.shape, out Vector3 dir, out float depth, out Vector3 point))
                        continue;
                    now[key] = new Touch { a = x.collider, b = y.collider, trigger = trigger, normal = dir, depth = depth, point = point };
                }
            }

            var before = _touching;
            _touching = now;
            var messages = new List<System.Action>();
            foreach (var pair in now)
            {
                Touch t = pair.Value;
                if (before.TryGetValue(pair.Key, out Touch old))
                {
                    if (old.trigger == t.trigger)
                    {
                        Queue(messages, t, "Stay");
                        continue;
                    }
                    Queue(messages, old, "Exit");
                }
                Queue(messages, t, "Enter");
            }
            foreach (var pair in before)
            {
                if (!now.ContainsKey(pair.Key))
                    Queue(messages, pair.Value, "Exit");
            }
            foreach (var send in messages)
                send();
        }

        static bool Dynamic(Rigidbody body)
        {
            return body != null && !body.isKinematic;
        }

        static void Queue(List<System.Action> messages, Touch t, string phase)
        {
            if (t.trigger)
            {
                string name = "OnTrigger" + phase;
                messages.Add(() =>
                {
                    Deliver(t.a, name, t.b);
                    Deliver(t.b, name, t.a);
                });
                return;
            }
            string method = "OnCollision" + phase;
            bool exit = phase == "Exit";
            messages.Add(() =>
            {
                Deliver(t.a, method, MakeCollision(t.a, t.b, t.normal, t.depth, t.point, exit));
                Deliver(t.b, method, MakeCollision(t.b, t.a, -t.normal, t.depth, t.point, exit));
            });
        }

        // Sends to the collider's object and, when it differs, its rigidbody's object.
        static void Deliver(Collider receiver, string method, object arg)
        {
            if (ReferenceEquals(receiver, null) || receiver.destroyed)
                return;
            GameObject go = receiver.gameObject;
            if (go != null && !go.destroyed && go.activeInHierarchy)
                go.SendMessage(method, arg, SendMessageOptions.DontRequireReceiver);
            Rigidbody body = receiver.attachedRigidbody;
            if (body != null && body.gameObject != go && body.gameObject.activeInHierarchy)
                body.gameObject.SendMessage(method, arg, SendMessageOptions.DontRequireReceiver);
        }

        static Collision MakeCollision(Collider self, Collider other, Vector3 normal, float depth, Vector3 point, bool exit)
        {
            Vector3 vSelf = Velocity(self);
            Vector3 vOther = Velocity(other);
            var collision = new Collision { m_Collider = other, m_RelativeVelocity = vOther - vSelf };
            if (!exit)
            {
                // Each touching pair gets exactly one contact point here, while Unity can report
                // several per collision, such as the corners of a box resting on a plane.
                collision.m_Contacts = new[]
                {
                    new ContactPoint
                    {
                        m_Point = point,
                        m_Normal = normal,
                        m_Separation = -depth,
                        m_ThisCollider = self,
                        m_OtherCollider = other,
                    },
                };
            }
            return collision;
        }

        static Vector3 Velocity(Collider c)
        {
            if (ReferenceEquals(c, null) || c.destroyed)
                return Vector3.zero;
            Rigidbody body = c.attachedRigidbody;
            return body != null ? body.linearVelocity : Vector3.zero;
        }
    }
}
