// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider, CapsuleCollider, PhysicsMaterial (Unity physics
// module): the colliders' shapes in world space, with the ray/sphere geometry the physics queries test against.
using System;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        [SerializeField] bool enabledField = true;

        public bool enabled { get => enabledField; set => enabledField = value; }
        [field: SerializeField] public bool isTrigger { get; set; }
        [field: SerializeField] public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        /// <summary>
        /// Computed whether or not the collider is live; Unity gives an empty box for a disabled
        /// collider or an inactive GameObject.
        /// </summary>
        public Bounds bounds => Shape.Bounds(WorldShape());
        public Vector3 ClosestPoint(Vector3 position) => Shape.ClosestPoint(WorldShape(), position, out _);

        internal bool Live => !destroyed && enabledField && gameObject.activeInHierarchy;
        internal abstract Shape WorldShape();

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        internal override Shape WorldShape()
        {
            Vector3 s = Vector3.Scale(transform.lossyScale, size) * 0.5f;
            return Shape.Box(transform.TransformPoint(center), transform.rotation, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            Vector3 c = transform.TransformPoint(center);
            return Shape.Capsule(c, c, radius * MaxAbs(MaxAbs(s.x, s.y), s.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public int direction { get; set; } = 1;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            float along = direction == 0 ? s.x : direction == 1 ? s.y : s.z;
            float across = direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            Vector3 axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward);
            return Shape.Upright(transform.TransformPoint(center), axis, radius * Mathf.Abs(across), height * Mathf.Abs(along));
        }
    }

    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public class PhysicsMaterial : Object
    {
        PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    // A collider's shape in world space: an oriented box, or a capsule (segment a-b swept by a radius; a sphere when a == b).
    internal readonly struct Shape
    {
        readonly bool box;
        readonly Vector3 center, half, a, b;
        readonly Quaternion rotation;
        readonly float radius;

        Shape(bool box, Vector3 center, Quaternion rotation, Vector3 half, Vector3 a, Vector3 b, float radius)
        {
            this.box = box; this.center = center; this.rotation = rotation; this.half = half; this.a = a; this.b = b; this.radius = radius;
        }

        internal static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) => new(true, center, rotation, half, center, center, 0f);
        internal static Shape Capsule(Vector3 a, Vector3 b, float radius) => new(false, (a + b) * 0.5f, Quaternion.identity, Vector3.zero, a, b, radius);
        internal static Shape Upright(Vector3 center, Vector3 axis, float radius, float height)
        {
            Vector3 half = axis.normalized * Mathf.Max(0f, height * 0.5f - radius);
            return Capsule(center - half, center + half, radius);
        }

        internal static Bounds Bounds(in Shape s)
        {
            if (!s.box) return new Bounds((s.a + s.b) * 0.5f, Abs(s.b - s.a) + Vector3.one * (2f * s.radius));
            Vector3 x = s.rotation * Vector3.right, y = s.rotation * Vector3.up, z = s.rotation * Vector3.forward;
            Vector3 e = Abs(x) * s.half.x + Abs(y) * s.half.y + Abs(z) * s.half.z;
            return new Bounds(s.center, e * 2f);
        }

        internal static Vector3 ClosestPoint(in Shape s, Vector3 p, out bool inside)
        {
            if (s.box)
            {
                Vector3 l = Quaternion.Inverse(s.rotation) * (p - s.center);
                Vector3 c = new(Mathf.Clamp(l.x, -s.half.x, s.half.x), Mathf.Clamp(l.y, -s.half.y, s.half.y), Mathf.Clamp(l.z, -s.half.z, s.half.z));
                inside = c.x == l.x && c.y == l.y && c.z == l.z;
                return inside ? p : s.center + s.rotation * c;
            }
            Vector3 q = SegmentPoint(s.a, s.b, p), d = p - q;
            float m = d.magnitude;
            inside = m <= s.radius;
            return inside ? p : q + d * (s.radius / m);
        }

        // Distance along the unit direction d at which a sphere of radius r, or a box of half-extents e, leaving o first
        // touches the shape (the shape is grown by them: box corners are met slightly early). normal: the face met, or
        // when startsInside (they already overlap at o) the way out.
        internal static bool Cast(in Shape s, Vector3 o, Vector3 d, float r, Vector3 e, out float t, out bool startsInside, out Vector3 normal)
        {
            t = float.PositiveInfinity;
            startsInside = false;
            normal = -d;
            if (s.box)
            {
                Quaternion inv = Quaternion.Inverse(s.rotation);
                Vector3 lo = inv * (o - s.center), ld = inv * d;
                float near = float.NegativeInfinity, far = float.PositiveInfinity, least = float.PositiveInfinity;
                Vector3 entry = -d, exit = -d;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward, world = s.rotation * axis;
                    float po = Vector3.Dot(lo, axis), pd = Vector3.Dot(ld, axis);
                    float ph = Vector3.Dot(s.half, axis) + r + Mathf.Abs(world.x) * e.x + Mathf.Abs(world.y) * e.y + Mathf.Abs(world.z) * e.z;
                    if (ph - Mathf.Abs(po) < least) { least = ph - Mathf.Abs(po); exit = po < 0f ? -world : world; }
                    if (Mathf.Abs(pd) < 1e-9f) { if (Mathf.Abs(po) > ph) return false; continue; }
                    float t1 = (-ph - po) / pd, t2 = (ph - po) / pd;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; entry = pd > 0f ? -world : world; }
                    far = Mathf.Min(far, t2);
                    if (near > far || far < 0f) return false;
                }
                startsInside = near < 0f;
                normal = startsInside ? exit : entry;
                t = Mathf.Max(near, 0f);
                return true;
            }
            float R = s.radius + r + Mathf.Min(e.x, Mathf.Min(e.y, e.z));
            Vector3 onAxis = SegmentPoint(s.a, s.b, o);
            if ((o - onAxis).sqrMagnitude <= R * R) { startsInside = true; t = 0f; normal = (o - onAxis).normalized; return true; }
            t = Mathf.Min(SphereEntry(o, d, s.a, R), SphereEntry(o, d, s.b, R));
            Vector3 ba = s.b - s.a, oa = o - s.a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float A = baba - bard * bard;
            if (baba > 1e-12f && A > 1e-9f)
            {
                float B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * Vector3.Dot(oa, oa) - baoa * baoa - R * R * baba, h = B * B - A * C;
                if (h >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(h)) / A, y = baoa + tc * bard;
                    if (tc >= 0f && y >= 0f && y <= baba) t = Mathf.Min(t, tc);
                }
            }
            if (float.IsPositiveInfinity(t)) return false;
            Vector3 c = o + d * t;
            normal = (c - SegmentPoint(s.a, s.b, c)).normalized;
            return true;
        }

        // Closest pair between the shape and segment p0-p1 (alternating projection; both are convex).
        internal static float SegmentDistance(in Shape s, Vector3 p0, Vector3 p1)
        {
            Vector3 p = (p0 + p1) * 0.5f;
            float best = float.PositiveInfinity;
            for (int i = 0; i < 16; i++)
            {
                Vector3 q = ClosestPoint(s, p, out bool inside);
                if (inside) return 0f;
                p = SegmentPoint(p0, p1, q);
                best = Mathf.Min(best, (p - q).magnitude);
            }
            return best;
        }

        static float SphereEntry(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(d, oc), h = b * b - (Vector3.Dot(oc, oc) - r * r);
            if (h < 0f) return float.PositiveInfinity;
            float t = -b - Mathf.Sqrt(h);
            return t >= 0f ? t : float.PositiveInfinity;
        }

        internal static Vector3 SegmentPoint(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }
}
