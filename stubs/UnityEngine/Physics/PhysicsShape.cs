// Stand-in for the Unity engine: world collision shapes and their geometry (boxes, spheres, capsules).
using System;

namespace UnityEngine
{
    // A collider placed in the world: an oriented box (optionally hollow, for non-convex mesh
    // colliders, which only collide with their surface) or a capsule (segment a-b swept by radius;
    // a sphere is a capsule whose ends meet).
    internal struct PhysicsShape
    {
        public bool isBox;
        public bool hollow;
        public Vector3 center;
        public Quaternion rotation;
        public Vector3 extents;
        public Vector3 a;
        public Vector3 b;
        public float radius;

        const float Eps = 1e-6f;

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 extents, bool hollow)
        {
            return new PhysicsShape
            {
                isBox = true,
                hollow = hollow,
                center = center,
                rotation = rotation,
                extents = new Vector3(Mathf.Abs(extents.x), Mathf.Abs(extents.y), Mathf.Abs(extents.z)),
            };
        }

        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius)
        {
            return new PhysicsShape
            {
                isBox = false,
                center = (a + b) * 0.5f,
                rotation = Quaternion.identity,
                a = a,
                b = b,
                radius = Mathf.Abs(radius),
            };
        }

        public Vector3 Axis(int i)
        {
            return rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        }

        public Vector3 ToLocal(Vector3 p)
        {
            return Quaternion.Inverse(rotation) * (p - center);
        }

        public Vector3 ToWorld(Vector3 local)
        {
            return center + rotation * local;
        }

        public Bounds Aabb()
        {
            if (isBox)
            {
                Vector3 x = Axis(0) * extents.x;
                Vector3 y = Axis(1) * extents.y;
                Vector3 z = Axis(2) * extents.z;
                var e = new Vector3(
                    Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                    Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                    Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                return new Bounds(center, e * 2f);
            }
            var bounds = new Bounds(a, Vector3.zero);
            bounds.Encapsulate(b);
            bounds.Expand(radius * 2f);
            return bounds;
        }

        // ---- points ----

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < Eps)
                return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        // Closest point of the solid box to p (p itself when inside).
        public Vector3 ClosestOnSolidBox(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            l.x = Mathf.Clamp(l.x, -extents.x, extents.x);
            l.y = Mathf.Clamp(l.y, -extents.y, extents.y);
            l.z = Mathf.Clamp(l.z, -extents.z, extents.z);
            return ToWorld(l);
        }

        // How deep p lies inside the box (negative or zero outside).
        public float InsideDepth(Vector3 p, out int axis, out float sign)
        {
            Vector3 l = ToLocal(p);
            axis = 0;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float d = extents[i] - Mathf.Abs(l[i]);
                if (d < best)
                {
                    best = d;
                    axis = i;
                }
            }
            sign = l[axis] >= 0f ? 1f : -1f;
            return best;
        }

        // Closest point of the shape (solid) to p: p itself when inside.
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (isBox)
                return ClosestOnSolidBox(p);
            Vector3 s = ClosestOnSegment(a, b, p);
            Vector3 d = p - s;
            float m = d.magnitude;
            if (m <= radius)
                return p;
            return s + d * (radius / m);
        }

        // Distance from p to the shape's core: the box (solid) or the capsule segment.
        float CoreDistance(Vector3 p)
        {
            if (isBox)
                return (p - ClosestOnSolidBox(p)).magnitude;
            return (p - ClosestOnSegment(a, b, p)).magnitude;
        }

        // Parameter along a-b where the distance to the other shape's core is smallest (the
        // distance to a convex set is convex along a line, so a ternary search finds it).
        static float NearestParam(Vector3 a, Vector3 b, PhysicsShape other)
        {
            if ((b - a).sqrMagnitude < Eps)
                return 0f;
            if (!other.isBox)
            {
                SegmentSegment(a, b, other.a, other.b, out float s, out _);
                return s;
            }
            float lo = 0f;
            float hi = 1f;
            for (int i = 0; i < 48; i++)
            {
                float m1 = lo + (hi - lo) / 3f;
                float m2 = hi - (hi - lo) / 3f;
                if (other.CoreDistance(Vector3.LerpUnclamped(a, b, m1)) <= other.CoreDistance(Vector3.LerpUnclamped(a, b, m2)))
                    hi = m2;
                else
                    lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        // Closest parameters s (on p1-q1) and t (on p2-q2) between two segments.
        public static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            if (a <= Eps && e <= Eps)
            {
                s = 0f;
                t = 0f;
                return;
            }
            if (a <= Eps)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
                return;
            }
            float c = Vector3.Dot(d1, r);
            if (e <= Eps)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
                return;
            }
            float bb = Vector3.Dot(d1, d2);
            float denom = a * e - bb * bb;
            s = denom > Eps ? Mathf.Clamp01((bb * f - c * e) / denom) : 0f;
            t = (bb * s + f) / e;
            if (t < 0f)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            }
            else if (t > 1f)
            {
                t = 1f;
                s = Mathf.Clamp01((bb - c) / a);
            }
        }

        Vector3 Corner(int i)
        {
            return ToWorld(new Vector3(
                (i & 1) != 0 ? extents.x : -extents.x,
                (i & 2) != 0 ? extents.y : -extents.y,
                (i & 4) != 0 ? extents.z : -extents.z));
        }

        // ---- overlap and penetration ----

        public static bool Overlap(PhysicsShape s1, PhysicsShape s2)
        {
            return Penetration(s1, s2, out _, out _, out _);
        }

        // How to push s1 out of s2: direction (unit, away from s2) and depth; point is a contact
        // point between them. False when they do not overlap.
        public static bool Penetration(PhysicsShape s1, PhysicsShape s2, out Vector3 direction, out float depth, out Vector3 point)
        {
            if (!s1.isBox)
            {
                return CapsuleAgainst(s1, s2, out direction, out depth, out point);
            }
            if (!s2.isBox)
            {
                bool hit = CapsuleAgainst(s2, s1, out Vector3 dir, out depth, out point);
                direction = -dir;
                return hit;
            }
            return BoxBox(s1, s2, out direction, out depth, out point);
        }

        static bool CapsuleAgainst(PhysicsShape cap, PhysicsShape other, out Vector3 direction, out float depth, out Vector3 point)
        {
            direction = Vector3.zero;
            depth = 0f;
            point = Vector3.zero;
            if (!other.isBox)
            {
                SegmentSegment(cap.a, cap.b, other.a, other.b, out float s, out float t);
                Vector3 p1 = Vector3.LerpUnclamped(cap.a, cap.b, s);
                Vector3 p2 = Vector3.LerpUnclamped(other.a, other.b, t);
                Vector3 d = p1 - p2;
                float m = d.magnitude;
                float r = cap.radius + other.radius;
                if (m > r)
                    return false;
                if (m > Eps)
                    direction = d / m;
                else
                {
                    Vector3 cd = cap.center - other.center;
                    direction = cd.sqrMagnitude > Eps ? cd.normalized : Vector3.up;
                }
                depth = r - m;
                point = p2 + direction * other.radius;
                return true;
            }

            if (other.hollow)
            {
                // Inside a hollow box only its walls count: the end with the least room decides.
                float da = other.InsideDepth(cap.a, out int axA, out float sgA);
                float db = other.InsideDepth(cap.b, out int axB, out float sgB);
                if (da > 0f && db > 0f)
                {
                    bool useA = da <= db;
                    float dIn = useA ? da : db;
                    if (dIn >= cap.radius)
                        return false;
                    Vector3 end = useA ? cap.a : cap.b;
                    int ax = useA ? axA : axB;
                    float sg = useA ? sgA : sgB;
                    Vector3 outward = other.Axis(ax) * sg;
                    direction = -outward;
                    depth = cap.radius - dIn;
                    point = end + outward * dIn;
                    return true;
                }
            }

            float tb = NearestParam(cap.a, cap.b, other);
            Vector3 p = Vector3.LerpUnclamped(cap.a, cap.b, tb);
            Vector3 q = other.ClosestOnSolidBox(p);
            Vector3 dq = p - q;
            float dist = dq.magnitude;
            if (dist > cap.radius)
                return false;
            if (dist > 1e-5f)
            {
                direction = dq / dist;
                depth = cap.radius - dist;
                point = q;
                return true;
            }
            // The core lies inside the box: leave through the nearest face.
            float inside = other.InsideDepth(p, out int axis, out float sign);
            Vector3 n = other.Axis(axis) * sign;
            direction = n;
            depth = inside + cap.radius;
            point = p + n * inside;
            return true;
        }

        static bool BoxBox(PhysicsShape s1, PhysicsShape s2, out Vector3 direction, out float depth, out Vector3 point)
        {
            direction = Vector3.zero;
            depth = 0f;
            point = Vector3.zero;
            if (s2.hollow || s1.hollow)
            {
                PhysicsShape shell = s2.hollow ? s2 : s1;
                PhysicsShape inner = s2.hollow ? s1 : s2;
                float least = float.MaxValue;
                int bestCorner = 0;
                for (int i = 0; i < 8; i++)
                {
                    float d = shell.InsideDepth(inner.Corner(i), out _, out _);
                    if (d < least)
                    {
                        least = d;
                        bestCorner = i;
                    }
                }
                if (least >= 0f)
                {
                    // Wholly inside the shell: no contact with its walls.
                    return false;
                }
                if (shell.InsideDepth(inner.center, out int ax, out float sg) > 0f)
                {
                    Vector3 outward = shell.Axis(ax) * sg;
                    Vector3 corner = inner.Corner(bestCorner);
                    Vector3 push = s2.hollow ? -outward : outward;
                    direction = push;
                    depth = -least;
                    point = corner + outward * least;
                    return true;
                }
            }

            Vector3 between = s2.center - s1.center;
            float bestOverlap = float.MaxValue;
            Vector3 bestAxis = Vector3.up;
            float bestSide = 1f;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis;
                if (i < 3)
                    axis = s1.Axis(i);
                else if (i < 6)
                    axis = s2.Axis(i - 3);
                else
                    axis = Vector3.Cross(s1.Axis((i - 6) / 3), s2.Axis((i - 6) % 3));
                float len = axis.magnitude;
                if (len < 1e-4f)
                    continue;
                axis /= len;
                float r1 = Project(s1, axis);
                float r2 = Project(s2, axis);
                float dist = Vector3.Dot(between, axis);
                float overlap = r1 + r2 - Mathf.Abs(dist);
                if (overlap < 0f)
                    return false;
                // Face axes win ties over edge axes, which give poorer contact normals.
                if (overlap < bestOverlap - (i < 6 ? 0f : 1e-4f))
                {
                    bestOverlap = overlap;
                    bestAxis = axis;
                    bestSide = dist >= 0f ? 1f : -1f;
                }
            }
            direction = -bestAxis * bestSide;
            depth = bestOverlap;
            point = (s2.ClosestOnSolidBox(s1.center) + s1.ClosestOnSolidBox(s2.center)) * 0.5f;
            return true;
        }

        static float Project(PhysicsShape box, Vector3 axis)
        {
            return box.extents.x * Mathf.Abs(Vector3.Dot(box.Axis(0), axis))
                + box.extents.y * Mathf.Abs(Vector3.Dot(box.Axis(1), axis))
                + box.extents.z * Mathf.Abs(Vector3.Dot(box.Axis(2), axis));
        }

        // ---- rays and sweeps (direction is unit length) ----

        // Slab test in the box's frame. Gives entry and exit distances and the local face normals.
        bool Slab(Vector3 origin, Vector3 direction, Vector3 ext, out float tEnter, out float tExit, out Vector3 nEnter, out Vector3 nExit)
        {
            Vector3 o = ToLocal(origin);
            Vector3 d = Quaternion.Inverse(rotation) * direction;
            tEnter = float.NegativeInfinity;
            tExit = float.PositiveInfinity;
            nEnter = Vector3.zero;
            nExit = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < -ext[i] || o[i] > ext[i])
                        return false;
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (-ext[i] - o[i]) * inv;
                float t2 = (ext[i] - o[i]) * inv;
                var n1 = Vector3.zero;
                n1[i] = -1f;
                var n2 = Vector3.zero;
                n2[i] = 1f;
                if (t1 > t2)
                {
                    float tt = t1;
                    t1 = t2;
                    t2 = tt;
                    Vector3 nn = n1;
                    n1 = n2;
                    n2 = nn;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    nEnter = n1;
                }
                if (t2 < tExit)
                {
                    tExit = t2;
                    nExit = n2;
                }
                if (tEnter > tExit)
                    return false;
            }
            nEnter = rotation * nEnter;
            nExit = rotation * nExit;
            return tExit >= 0f;
        }

        static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, direction);
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc > 0f && b > 0f)
                return false;
            float disc = b * b - cc;
            if (disc < 0f)
                return false;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0f)
                t = 0f;
            return true;
        }

        // First distance at which a ray starting outside meets the capsule a-b of radius r.
        static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            bool hit = false;
            if (RaySphere(origin, direction, a, r, out float ts))
            {
                t = ts;
                hit = true;
            }
            if (RaySphere(origin, direction, b, r, out ts) && ts < t)
            {
                t = ts;
                hit = true;
            }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > Eps)
            {
                Vector3 u = ab / len;
                Vector3 ao = origin - a;
                Vector3 dp = direction - u * Vector3.Dot(direction, u);
                Vector3 op = ao - u * Vector3.Dot(ao, u);
                float qa = Vector3.Dot(dp, dp);
                if (qa > 1e-10f)
                {
                    float qb = Vector3.Dot(op, dp);
                    float qc = Vector3.Dot(op, op) - r * r;
                    float disc = qb * qb - qa * qc;
                    if (disc >= 0f)
                    {
                        float tc = (-qb - Mathf.Sqrt(disc)) / qa;
                        if (tc >= 0f && tc < t)
                        {
                            float s = Vector3.Dot(origin + direction * tc - a, u);
                            if (s >= 0f && s <= len)
                            {
                                t = tc;
                                hit = true;
                            }
                        }
                    }
                }
            }
            return hit;
        }

        // Sweeps a sphere of the given radius (0 = a ray) from origin along direction. startsInside
        // is set when the sphere already overlaps the shape at the start (no hit is reported then,
        // except for a hollow shape's far wall when back faces count).
        public bool Sweep(Vector3 origin, Vector3 direction, float sweepRadius, float maxDistance, bool hitBackfaces,
            out float distance, out Vector3 point, out Vector3 normal, out bool startsInside)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            startsInside = false;

            if (isBox && hollow)
            {
                Vector3 inner = extents - Vector3.one * sweepRadius;
                bool wholeInside = InsideDepth(origin, out _, out _) >= sweepRadius;
                if (wholeInside)
                {
                    if (!hitBackfaces || inner.x < 0f || inner.y < 0f || inner.z < 0f)
                        return false;
                    if (!Slab(origin, direction, inner, out _, out float tOut, out _, out Vector3 nOut))
                        return false;
                    if (tOut > maxDistance)
                        return false;
                    distance = Mathf.Max(0f, tOut);
                    normal = -nOut;
                    point = origin + direction * distance + nOut * sweepRadius;
                    return true;
                }
            }

            var probe = Capsule(origin, origin, sweepRadius);
            if (sweepRadius > 0f ? Overlap(probe, this) : Contains(origin))
            {
                startsInside = true;
                return false;
            }

            float t;
            if (!isBox)
            {
                if (!RayCapsule(origin, direction, a, b, radius + sweepRadius, out t))
                    return false;
            }
            else
            {
                Vector3 grown = extents + Vector3.one * sweepRadius;
                if (!Slab(origin, direction, grown, out float tIn, out _, out Vector3 nIn, out _))
                    return false;
                t = Mathf.Max(0f, tIn);
                if (sweepRadius > 0f)
                {
                    Vector3 l = ToLocal(origin + direction * t);
                    int outside = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        if (Mathf.Abs(l[i]) > extents[i] + 1e-5f)
                            outside++;
                    }
                    if (outside > 1)
                    {
                        // Near an edge or corner of the rounded box: sweep against the edges.
                        bool any = false;
                        float best = float.PositiveInfinity;
                        for (int i = 0; i < 8; i++)
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                int j = i | (1 << k);
                                if (j == i)
                                    continue;
                                if (RayCapsule(origin, direction, Corner(i), Corner(j), sweepRadius, out float te) && te < best)
                                {
                                    best = te;
                                    any = true;
                                }
                            }
                        }
                        if (!any)
                            return false;
                        t = best;
                    }
                }
                else
                {
                    normal = nIn;
                }
            }
            if (t > maxDistance)
                return false;

            distance = t;
            Vector3 c = origin + direction * t;
            if (isBox)
            {
                point = ClosestOnSolidBox(c);
                if (sweepRadius > 0f)
                {
                    Vector3 n = c - point;
                    normal = n.sqrMagnitude > Eps ? n.normalized : -direction;
                }
            }
            else
            {
                Vector3 s = ClosestOnSegment(a, b, c);
                Vector3 n = c - s;
                normal = n.sqrMagnitude > Eps ? n.normalized : -direction;
                point = s + normal * radius;
            }
            return true;
        }

        public bool Contains(Vector3 p)
        {
            if (isBox)
                return InsideDepth(p, out _, out _) > 0f;
            return (p - ClosestOnSegment(a, b, p)).magnitude < radius;
        }
    }
}
