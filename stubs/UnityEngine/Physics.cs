// Stand-in for UnityEngine's physics (colliders, rigidbodies, Physics queries, trigger messages): the real engine can't be had here.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
/// <summary>
/// Simulates a small part of the engine's physics in plain C#. Each collider turns its transform
/// into a world capsule or oriented box. Queries test every live collider one by one, with no
/// broadphase. A fixed-step hook moves the rigidbodies and then compares overlapping trigger pairs
/// against the pairs kept from the last step, which decides whether enter, stay or exit is sent.
/// Unity's layer collision matrix has no counterpart here, and no collision messages are sent.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

/// <summary>
/// Only Force and Impulse exist here, while Unity also has Acceleration and VelocityChange.
/// </summary>
public enum ForceMode { Force, Impulse }

/// <summary>
/// Only None exists here, while Unity also has Interpolate and Extrapolate; nothing in this stub
/// interpolates.
/// </summary>
public enum RigidbodyInterpolation { None }

/// <summary>
/// Only None exists here; Unity's freeze flags are absent, so Step never locks a position or
/// rotation axis.
/// </summary>
public enum RigidbodyConstraints { None }

/// <summary>
/// Unity also has Discrete and Continuous, and its default is Discrete; here a new Rigidbody gets
/// ContinuousDynamic as its default, and Step ignores the mode entirely.
/// </summary>
public enum CollisionDetectionMode { ContinuousDynamic, ContinuousSpeculative }

public struct RaycastHit {
    internal Collider m_Collider;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => m_Collider;
    public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    // The rigidbody's transform when the collider has one, as in the engine.
    public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
}

// A collider's world shape: a capsule (segment A..B grown by R; a sphere when A == B) or an oriented box.
internal struct PhysicsShape {
    public bool IsBox;
    public Vector3 A, B;
    public float R;
    public Vector3 Center;
    public Quaternion Rotation;
    public Vector3 Extents;

    public static PhysicsShape Capsule(Vector3 a, Vector3 b, float r) => new PhysicsShape { A = a, B = b, R = r, Center = (a + b) * 0.5f, Rotation = Quaternion.identity };
    public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 extents) => new PhysicsShape { IsBox = true, Center = center, Rotation = rotation, Extents = extents };

    public float BoundingRadius => IsBox ? Extents.magnitude : (B - A).magnitude * 0.5f + R;

    public Bounds Bounds {
        get {
            if (!IsBox) return new Bounds((A + B) * 0.5f, Vector3.Max(A, B) - Vector3.Min(A, B) + Vector3.one * (2f * R));
            Vector3 x = Rotation * Vector3.right, y = Rotation * Vector3.up, z = Rotation * Vector3.forward;
            Vector3 e = new Vector3(
                Mathf.Abs(x.x) * Extents.x + Mathf.Abs(y.x) * Extents.y + Mathf.Abs(z.x) * Extents.z,
                Mathf.Abs(x.y) * Extents.x + Mathf.Abs(y.y) * Extents.y + Mathf.Abs(z.y) * Extents.z,
                Mathf.Abs(x.z) * Extents.x + Mathf.Abs(y.z) * Extents.y + Mathf.Abs(z.z) * Extents.z);
            return new Bounds(Center, e * 2f);
        }
    }
}

internal static class PhysicsGeometry {
    public static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

    public static Vector3 Set(Vector3 v, int i, float value) {
        if (i == 0) v.x = value; else if (i == 1) v.y = value; else v.z = value;
        return v;
    }

    public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max) =>
        new Vector3(Mathf.Clamp(v.x, min.x, max.x), Mathf.Clamp(v.y, min.y, max.y), Mathf.Clamp(v.z, min.z, max.z));

    public static bool Intersects(Bounds a, Bounds b) {
        Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
        return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
    }

    public static Bounds Union(Bounds a, Bounds b) {
        Vector3 min = Vector3.Min(a.min, b.min), max = Vector3.Max(a.max, b.max);
        return new Bounds((min + max) * 0.5f, max - min);
    }

    public static Quaternion AngleAxisRadians(float radians, Vector3 unitAxis) {
        float s = Mathf.Sin(radians * 0.5f);
        return new Quaternion(unitAxis.x * s, unitAxis.y * s, unitAxis.z * s, Mathf.Cos(radians * 0.5f));
    }

    public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p) {
        Vector3 ab = b - a;
        float len = Vector3.Dot(ab, ab);
        if (len < 1e-12f) return a;
        return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
    }

    // Closest point on or in the shape; a point inside is returned unchanged.
    public static Vector3 ClosestPoint(in PhysicsShape s, Vector3 p) {
        if (!s.IsBox) {
            Vector3 q = ClosestOnSegment(s.A, s.B, p);
            Vector3 d = p - q;
            float m = d.magnitude;
            return m <= s.R ? p : q + d * (s.R / m);
        }
        Vector3 local = Quaternion.Inverse(s.Rotation) * (p - s.Center);
        Vector3 c = Clamp(local, -s.Extents, s.Extents);
        return c.x == local.x && c.y == local.y && c.z == local.z ? p : s.Center + s.Rotation * c;
    }

    public static float Distance(in PhysicsShape s, Vector3 p) => (p - ClosestPoint(s, p)).magnitude;

    public static Vector3 SurfaceNormal(in PhysicsShape s, Vector3 p) {
        if (!s.IsBox) {
            Vector3 n = p - ClosestOnSegment(s.A, s.B, p);
            return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        }
        Vector3 local = Quaternion.Inverse(s.Rotation) * (p - s.Center);
        int axis = 0;
        float best = float.NegativeInfinity;
        for (int i = 0; i < 3; i++) {
            float v = Mathf.Abs(Get(local, i)) - Get(s.Extents, i);
            if (v > best) { best = v; axis = i; }
        }
        return s.Rotation * Set(Vector3.zero, axis, Get(local, axis) >= 0f ? 1f : -1f);
    }

    // Entry distance of a ray (unit direction) into a sphere, 0 when it starts inside, -1 when it misses.
    public static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r) {
        Vector3 m = o - c;
        float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
        if (cc <= 0f) return 0f;
        if (b > 0f) return -1f;
        float disc = b * b - cc;
        if (disc < 0f) return -1f;
        return Mathf.Max(0f, -b - Mathf.Sqrt(disc));
    }

    public static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r) {
        float best = float.PositiveInfinity;
        Vector3 ba = b - a;
        float baba = Vector3.Dot(ba, ba);
        if (baba > 1e-12f) {
            Vector3 oa = o - a;
            float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
            if (qa > 1e-9f) {
                float h = qb * qb - qa * qc;
                if (h >= 0f) {
                    float t = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + t * bard;
                    if (t >= 0f && y >= 0f && y <= baba) best = t;
                }
            }
        }
        float ta = RaySphere(o, d, a, r), tb = RaySphere(o, d, b, r);
        if (ta >= 0f && ta < best) best = ta;
        if (tb >= 0f && tb < best) best = tb;
        return float.IsPositiveInfinity(best) ? -1f : best;
    }

    // Slab test in box-local space (centre at the origin); entry distance, 0 inside, -1 on a miss.
    public static float RayLocalBox(Vector3 o, Vector3 d, Vector3 e) {
        float tmin = 0f, tmax = float.PositiveInfinity;
        for (int i = 0; i < 3; i++) {
            float oi = Get(o, i), di = Get(d, i), ei = Get(e, i);
            if (Mathf.Abs(di) < 1e-9f) {
                if (Mathf.Abs(oi) > ei) return -1f;
                continue;
            }
            float t1 = (-ei - oi) / di, t2 = (ei - oi) / di;
            if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            if (tmin > tmax) return -1f;
        }
        return tmin;
    }

    // Distance along a unit direction at which a sphere of the given radius (0 for a ray) starting
    // at o first touches the shape; -1 when it doesn't within reach. The caller has checked that it
    // doesn't touch at the start.
    public static float Cast(in PhysicsShape s, Vector3 o, Vector3 d, float radius) {
        if (!s.IsBox) return RayCapsule(o, d, s.A, s.B, s.R + radius);
        Quaternion inv = Quaternion.Inverse(s.Rotation);
        Vector3 lo = inv * (o - s.Center), ld = inv * d, e = s.Extents;
        if (radius <= 0f) return RayLocalBox(lo, ld, e);
        // The box grown by a sphere is three slab-grown boxes and twelve edge capsules.
        float best = float.PositiveInfinity;
        for (int i = 0; i < 3; i++) {
            float t = RayLocalBox(lo, ld, Set(e, i, Get(e, i) + radius));
            if (t >= 0f && t < best) best = t;
            int j = (i + 1) % 3, k = (i + 2) % 3;
            for (int sj = -1; sj <= 1; sj += 2) {
                for (int sk = -1; sk <= 1; sk += 2) {
                    Vector3 edge = Set(Set(Vector3.zero, j, sj * Get(e, j)), k, sk * Get(e, k));
                    Vector3 a = Set(edge, i, -Get(e, i)), b = Set(edge, i, Get(e, i));
                    float tc = RayCapsule(lo, ld, a, b, radius);
                    if (tc >= 0f && tc < best) best = tc;
                }
            }
        }
        return float.IsPositiveInfinity(best) ? -1f : best;
    }

    public static float SegmentSegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2) {
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        float s, t;
        if (a <= 1e-12f && e <= 1e-12f) return r.magnitude;
        if (a <= 1e-12f) {
            s = 0f;
            t = Mathf.Clamp01(f / e);
        } else {
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-12f) {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            } else {
                float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); } else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
            }
        }
        return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
    }

    // Distance from a segment to a box: the point-to-box distance is convex along the segment.
    public static float SegmentBoxDistance(Vector3 a, Vector3 b, in PhysicsShape box) {
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 60; i++) {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (Distance(box, Vector3.LerpUnclamped(a, b, m1)) <= Distance(box, Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
        }
        return Mathf.Min(Distance(box, Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f)), Mathf.Min(Distance(box, a), Distance(box, b)));
    }

    static bool BoxesOverlap(in PhysicsShape p, in PhysicsShape q) {
        Vector3[] pa = { p.Rotation * Vector3.right, p.Rotation * Vector3.up, p.Rotation * Vector3.forward };
        Vector3[] qa = { q.Rotation * Vector3.right, q.Rotation * Vector3.up, q.Rotation * Vector3.forward };
        Vector3 t = q.Center - p.Center;
        var axes = new List<Vector3>(15);
        axes.AddRange(pa);
        axes.AddRange(qa);
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(pa[i], qa[j]));
        foreach (Vector3 axis in axes) {
            if (axis.sqrMagnitude < 1e-10f) continue;
            float rp = 0f, rq = 0f;
            for (int i = 0; i < 3; i++) {
                rp += Mathf.Abs(Vector3.Dot(pa[i], axis)) * Get(p.Extents, i);
                rq += Mathf.Abs(Vector3.Dot(qa[i], axis)) * Get(q.Extents, i);
            }
            if (Mathf.Abs(Vector3.Dot(t, axis)) > rp + rq) return false;
        }
        return true;
    }

    public static bool Overlap(in PhysicsShape p, in PhysicsShape q) {
        if (!p.IsBox && !q.IsBox) return SegmentSegmentDistance(p.A, p.B, q.A, q.B) <= p.R + q.R;
        if (p.IsBox && q.IsBox) return BoxesOverlap(p, q);
        return p.IsBox ? SegmentBoxDistance(q.A, q.B, p) <= q.R : SegmentBoxDistance(p.A, p.B, q) <= p.R;
    }
}

public class Collider : Component {
    static Collider() => Physics.EnsureHooked();

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public LayerMask includeLayers { get; set; }
    public LayerMask excludeLayers { get; set; }
    public int layerOverridePriority { get; set; }
    public Rigidbody attachedRigidbody => this == null ? null : GetComponentInParent<Rigidbody>();

    // Unity gives an empty box for a disabled collider or one on an inactive object.
    public Bounds bounds => IsLive && TryGetShape(out PhysicsShape s) ? s.Bounds : new Bounds();

    public Vector3 ClosestPoint(Vector3 position) => TryGetShape(out PhysicsShape s) ? PhysicsGeometry.ClosestPoint(s, position) : position;

    internal bool IsLive => this != null && enabled && gameObject.activeInHierarchy;

    internal virtual bool TryGetShape(out PhysicsShape shape) {
        shape = default;
        return false;
    }

    internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));

    internal static bool CapsuleShape(Transform t, Vector3 center, float radius, float height, int direction, bool upright, out PhysicsShape shape) {
        Vector3 s = t.lossyScale;
        int axis = upright ? 1 : Mathf.Clamp(direction, 0, 2);
        float r = radius * (axis == 0 ? MaxAbs(s.y, s.z) : axis == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
        float half = Mathf.Max(0f, height * Mathf.Abs(PhysicsGeometry.Get(s, axis)) * 0.5f - r);
        Vector3 dir = upright ? Vector3.up : t.rotation * PhysicsGeometry.Set(Vector3.zero, axis, 1f);
        Vector3 c = t.TransformPoint(center);
        shape = PhysicsShape.Capsule(c - dir * half, c + dir * half, r);
        return true;
    }

    internal static bool BoxShape(Transform t, Vector3 center, Vector3 size, out PhysicsShape shape) {
        Vector3 s = t.lossyScale;
        Vector3 e = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
        shape = PhysicsShape.Box(t.TransformPoint(center), t.rotation, e);
        return true;
    }
}

public class BoxCollider : Collider {
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override bool TryGetShape(out PhysicsShape shape) => BoxShape(transform, center, size, out shape);
}

/// <summary>
/// Unlike Unity's SphereCollider, this one has no center, so the sphere always sits at the
/// transform's position.
/// </summary>
public class SphereCollider : Collider {
    public float radius { get; set; } = 0.5f;
    internal override bool TryGetShape(out PhysicsShape shape) {
        Vector3 s = transform.lossyScale;
        Vector3 c = transform.position;
        shape = PhysicsShape.Capsule(c, c, radius * Mathf.Max(Mathf.Abs(s.x), MaxAbs(s.y, s.z)));
        return true;
    }
}

public class CapsuleCollider : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override bool TryGetShape(out PhysicsShape shape) => CapsuleShape(transform, center, radius, height, direction, false, out shape);
}

// An upright capsule that doesn't turn with its transform.
public class CharacterController : Collider {
    public Vector3 center { get; set; }
    /// <summary>
    /// Radius is read-only here and the height is fixed at 2 in TryGetShape, while Unity lets both
    /// be set; Move, SimpleMove and isGrounded are absent, so nothing moves this controller except
    /// its transform.
    /// </summary>
    public float radius { get; } = 0.5f;
    public bool detectCollisions { get; set; } = true;

    internal override bool TryGetShape(out PhysicsShape shape) => CapsuleShape(transform, center, radius, 2f, 1, true, out shape);
}

public class Rigidbody : Component {
    static Rigidbody() => Physics.EnsureHooked();

    Vector3 m_Force, m_Torque;
    bool m_HasMovePosition, m_HasMoveRotation;
    Vector3 m_MovePosition;
    Quaternion m_MoveRotation;

    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    /// <summary>
    /// Step pulls down by a fixed 9.81 on y; Unity uses the settable Physics.gravity, which this
    /// stub lacks.
    /// </summary>
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public RigidbodyConstraints constraints { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    /// <summary>
    /// This property has only a setter here; Unity's can also be read.
    /// </summary>
    public Quaternion rotation { set => transform.rotation = value; }

    // A unit-mass body.
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) {
        if (isKinematic) return;
        if (mode == ForceMode.Impulse) velocity += force; else m_Force += force;
    }

    // Treats the body as a unit-inertia solid of unit mass.
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) {
        if (isKinematic) return;
        if (mode == ForceMode.Impulse) angularVelocity += torque; else m_Torque += torque;
    }

    // Applied at the next physics step, as in the engine.
    public void MovePosition(Vector3 position) {
        m_MovePosition = position;
        m_HasMovePosition = true;
    }

    public void MoveRotation(Quaternion rot) {
        m_MoveRotation = rot;
        m_HasMoveRotation = true;
    }

    /// <summary>
    /// Unity applies drag and angular drag (angular drag defaults to 0.05) and caps angular speed;
    /// Step does none of these, so a spun body keeps its angular velocity until something sets it.
    /// </summary>
    internal void Step(float dt) {
        if (m_HasMovePosition) transform.position = m_MovePosition;
        if (m_HasMoveRotation) transform.rotation = m_MoveRotation;
        m_HasMovePosition = m_HasMoveRotation = false;
        if (isKinematic) {
            m_Force = m_Torque = Vector3.zero;
            return;
        }
        Vector3 v = velocity + m_Force * dt + (useGravity ? new Vector3(0f, -9.81f * dt, 0f) : Vector3.zero);
        Vector3 w = angularVelocity + m_Torque * dt;
        m_Force = m_Torque = Vector3.zero;
        Vector3 move = v * dt;
        if (detectCollisions && move.sqrMagnitude > 0f) Collide(ref move, ref v);
        transform.position += move;
        float angle = w.magnitude * dt;
        if (angle > 0f) transform.rotation = PhysicsGeometry.AngleAxisRadians(angle, w.normalized) * transform.rotation;
        velocity = v;
        angularVelocity = w;
    }

    // Sweeps a sphere standing for the body's solid colliders; motion into a solid stops at it.
    void Collide(ref Vector3 move, ref Vector3 v) {
        // Unlike Unity, the body's own shapes are replaced by one sphere at the centre of their
        // joint bounds. Its radius is the smallest half-extent, so bounds with extents (1, 0.5, 2)
        // sweep a sphere of radius 0.5. Other rigidbodies count as fixed obstacles. Motion only
        // stops or slides, with no bounce or friction, and no OnCollisionEnter, Stay or Exit
        // message is ever sent.
        bool any = false;
        Bounds b = new Bounds();
        foreach (Collider c in GetComponentsInChildren<Collider>()) {
            if (!c.IsLive || c.isTrigger || c.attachedRigidbody != this) continue;
            b = any ? PhysicsGeometry.Union(b, c.bounds) : c.bounds;
            any = true;
        }
        if (!any) return;
        Vector3 e = b.extents;
        float r = Mathf.Max(0.01f, Mathf.Min(e.x, Mathf.Min(e.y, e.z)));
        foreach (Collider other in Physics.LiveColliders()) {
            if (other.isTrigger || other.attachedRigidbody == this || !other.TryGetShape(out PhysicsShape s)) continue;
            Vector3 cp = PhysicsGeometry.ClosestPoint(s, b.center);
            Vector3 away = b.center - cp;
            if (away.magnitude <= r && away.sqrMagnitude > 1e-12f) {
                Vector3 n = away.normalized;
                if (Vector3.Dot(move, n) < 0f) move -= n * Vector3.Dot(move, n);
                if (Vector3.Dot(v, n) < 0f) v -= n * Vector3.Dot(v, n);
            }
        }
        float length = move.magnitude;
        if (length <= 0f) return;
        if (Physics.SweepSolid(this, b.center, r, move / length, length, out RaycastHit hit)) {
            move = move / length * Mathf.Max(0f, hit.distance - 0.001f);
            if (Vector3.Dot(v, hit.normal) < 0f) v -= hit.normal * Vector3.Dot(v, hit.normal);
        }
    }
}

public static class Physics {
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;

    static readonly HashSet<(Collider, Collider)> s_Touching = new HashSet<(Collider, Collider)>(new PairComparer());

    static Physics() {
        EngineLoop.FixedStepHook += () => FixedStep(Time.fixedDeltaTime);
        EngineLoop.ResetHook += () => s_Touching.Clear();
    }

    // Touching this class registers the fixed-step and reset hooks once.
    internal static void EnsureHooked() { }

    // Transforms are read live, so there is nothing to push.
    public static void SyncTransforms() { }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        Vector3 delta = end - start;
        return Raycast(start, delta, out _, delta.magnitude, layerMask, queryTriggerInteraction);
    }

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);

    // Colliders the sphere already overlaps at the start come back at distance 0, point zero and
    // normal against the sweep, as the engine reports them.
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true), results);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Overlaps(position, radius, layerMask, queryTriggerInteraction).ToArray();

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
        List<Collider> found = Overlaps(position, radius, layerMask, queryTriggerInteraction);
        int n = Mathf.Min(found.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = found[i];
        return n;
    }

    // Every enabled collider on an active object, from the object registry.
    internal static List<Collider> LiveColliders() {
        var list = new List<Collider>();
        foreach (Collider c in Object.FindObjectsOfType<Collider>()) {
            if (c.IsLive) list.Add(c);
        }
        return list;
    }

    /// <summary>
    /// UseGlobal acts as Collide here; Unity consults Physics.queriesHitTriggers, which defaults to
    /// true, so the two agree only while that setting is left on.
    /// </summary>
    static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q) {
        if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
        if (!c.isTrigger) return true;
        return q != QueryTriggerInteraction.Ignore;
    }

    static List<Collider> Overlaps(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) {
        var found = new List<Collider>();
        foreach (Collider c in LiveColliders()) {
            if (Accepts(c, layerMask, q) && c.TryGetShape(out PhysicsShape s) && (s.Center - position).magnitude <= s.BoundingRadius + radius
                && PhysicsGeometry.Distance(s, position) <= radius) found.Add(c);
        }
        return found;
    }

    // Every accepted collider the ray or sphere reaches, nearest first. Rays ignore colliders they
    // start inside; sweeps report start overlaps only when asked.
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, bool reportStartOverlaps) {
        var hits = new List<RaycastHit>();
        if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
        foreach (Collider c in LiveColliders()) {
            if (!Accepts(c, layerMask, q)) continue;
            if (CastOne(c, origin, direction, radius, maxDistance, reportStartOverlaps, out RaycastHit hit)) hits.Add(hit);
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    internal static bool CastOne(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, bool reportStartOverlap, out RaycastHit hit) {
        hit = default;
        if (direction.sqrMagnitude < 1e-12f || !c.TryGetShape(out PhysicsShape s)) return false;
        Vector3 d = direction.normalized;
        Vector3 toCenter = s.Center - origin;
        float along = Mathf.Clamp(Vector3.Dot(toCenter, d), 0f, maxDistance);
        if ((toCenter - d * along).magnitude > s.BoundingRadius + radius) return false;
        if (PhysicsGeometry.Distance(s, origin) <= radius) {
            if (!reportStartOverlap || radius <= 0f) return false;
            hit = new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -d, distance = 0f };
            return true;
        }
        float t = PhysicsGeometry.Cast(s, origin, d, radius);
        if (t < 0f || t > maxDistance) return false;
        Vector3 at = origin + d * t;
        Vector3 point = radius > 0f ? PhysicsGeometry.ClosestPoint(s, at) : at;
        Vector3 normal = radius > 0f && (at - point).sqrMagnitude > 1e-12f ? (at - point).normalized : PhysicsGeometry.SurfaceNormal(s, point);
        hit = new RaycastHit { m_Collider = c, point = point, normal = normal, distance = t };
        return true;
    }

    // Nearest solid collider, not the body's own, that a moving body would run into.
    internal static bool SweepSolid(Rigidbody body, Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit nearest) {
        nearest = default;
        bool found = false;
        foreach (Collider c in LiveColliders()) {
            if (c.isTrigger || c.attachedRigidbody == body) continue;
            if (CastOne(c, origin, direction, radius, maxDistance, false, out RaycastHit hit) && (!found || hit.distance < nearest.distance)) {
                nearest = hit;
                found = true;
            }
        }
        return found;
    }

    static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo) {
        hitInfo = hits.Count > 0 ? hits[0] : default;
        return hits.Count > 0;
    }

    static int Fill(List<RaycastHit> hits, RaycastHit[] results) {
        int n = Mathf.Min(hits.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }

    // Per-collider include/exclude layers; the higher override priority wins a disagreement.
    static bool LayersContact(Collider a, Collider b) {
        int da = Decision(a, b.gameObject.layer), db = Decision(b, a.gameObject.layer);
        if (da == 0) return db >= 0;
        if (db == 0 || da == db) return da > 0;
        if (a.layerOverridePriority != b.layerOverridePriority) return (a.layerOverridePriority > b.layerOverridePriority ? da : db) > 0;
        return false;
    }

    static int Decision(Collider c, int otherLayer) {
        int bit = 1 << otherLayer;
        if ((c.includeLayers.value & bit) != 0) return 1;
        return (c.excludeLayers.value & bit) != 0 ? -1 : 0;
    }

    static (Collider, Collider) Key(Collider a, Collider b) =>
        RuntimeHelpers.GetHashCode(a) <= RuntimeHelpers.GetHashCode(b) ? (a, b) : (b, a);

    sealed class PairComparer : IEqualityComparer<(Collider, Collider)> {
        public bool Equals((Collider, Collider) x, (Collider, Collider) y) => ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2);
        public int GetHashCode((Collider, Collider) p) => RuntimeHelpers.GetHashCode(p.Item1) * 397 ^ RuntimeHelpers.GetHashCode(p.Item2);
    }

    // The fixed step: moves the rigidbodies, then sends trigger enter/stay/exit for the overlapping pairs.
    internal static void FixedStep(float dt) {
        foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>()) {
            if (body != null && body.gameObject.activeInHierarchy) body.Step(dt);
        }
        List<Collider> live = LiveColliders();
        var shapes = new PhysicsShape[live.Count];
        var has = new bool[live.Count];
        var boxes = new Bounds[live.Count];
        for (int i = 0; i < live.Count; i++) {
            has[i] = live[i].TryGetShape(out shapes[i]);
            if (has[i]) boxes[i] = shapes[i].Bounds;
        }
        var now = new HashSet<(Collider, Collider)>(new PairComparer());
        for (int i = 0; i < live.Count; i++) {
            if (!has[i]) continue;
            for (int j = i + 1; j < live.Count; j++) {
                if (!has[j] || (!live[i].isTrigger && !live[j].isTrigger) || !PhysicsGeometry.Intersects(boxes[i], boxes[j])) continue;
                if (!CanTrigger(live[i], live[j]) || !PhysicsGeometry.Overlap(shapes[i], shapes[j])) continue;
                now.Add(Key(live[i], live[j]));
            }
        }
        var ended = new List<(Collider, Collider)>();
        foreach (var pair in s_Touching) {
            if (!now.Contains(pair)) ended.Add(pair);
        }
        foreach (var pair in ended) {
            s_Touching.Remove(pair);
            // A side that was disabled, deactivated or destroyed gets no exit, as in the engine.
            if (pair.Item1.IsLive && pair.Item2.IsLive) Send(pair, "OnTriggerExit");
        }
        foreach (var pair in now) {
            bool stay = !s_Touching.Add(pair);
            if (pair.Item1.IsLive && pair.Item2.IsLive) Send(pair, stay ? "OnTriggerStay" : "OnTriggerEnter");
        }
    }

    // The engine reports a trigger contact only when one side has a rigidbody or is a character controller.
    static bool CanTrigger(Collider a, Collider b) {
        Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
        if (ra != null && ra == rb) return false;
        if ((ra != null && !ra.detectCollisions) || (rb != null && !rb.detectCollisions)) return false;
        if ((a is CharacterController ca && !ca.detectCollisions) || (b is CharacterController cb && !cb.detectCollisions)) return false;
        if (ra == null && rb == null && !(a is CharacterController) && !(b is CharacterController)) return false;
        return LayersContact(a, b);
    }

    static void Send((Collider, Collider) pair, string message) {
        Deliver(pair.Item1, pair.Item2, message);
        if (pair.Item1.IsLive && pair.Item2.IsLive) Deliver(pair.Item2, pair.Item1, message);
    }

    // To every script on the collider's object and on its rigidbody's object, enabled or not.
    static void Deliver(Collider self, Collider other, string message) {
        Invoke(self.gameObject, other, message);
        Rigidbody body = self.attachedRigidbody;
        if (body != null && body.gameObject != self.gameObject) Invoke(body.gameObject, other, message);
    }

    static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

    static void Invoke(GameObject target, Collider other, string message) {
        if (target == null) return;
        foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>()) {
            if (behaviour == null) continue;
            MethodInfo method = Message(behaviour.GetType(), message);
            if (method == null) continue;
            try {
                method.Invoke(behaviour, method.GetParameters().Length == 0 ? null : new object[] { other });
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e, behaviour);
            }
        }
    }

    static MethodInfo Message(Type type, string name) {
        if (s_Messages.TryGetValue((type, name), out MethodInfo found)) return found;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && found == null; t = t.BaseType) {
            found = t.GetMethod(name, flags, null, new[] { typeof(Collider) }, null) ?? t.GetMethod(name, flags, null, Type.EmptyTypes, null);
        }
        s_Messages[(type, name)] = found;
        return found;
    }
}
}
