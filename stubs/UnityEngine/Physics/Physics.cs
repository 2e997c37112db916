// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction (Unity physics module): queries test rays,
// spheres and capsules against the shapes of the active, enabled colliders in the scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct RaycastHit
    {
        internal Collider colliderField;

        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider => colliderField;
        public Rigidbody rigidbody => colliderField ? colliderField.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body ? body.transform : colliderField ? colliderField.transform : null;
            }
        }
    }

    public static class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);
        internal static readonly Vector3 gravity = new(0f, -9.81f, 0f);
        static readonly HashSet<(int, int)> ignoredPairs = new();
        static readonly List<RaycastHit> found = new();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (!collider1 || !collider2) return;
            var pair = Pair(collider1, collider2);
            if (ignore) ignoredPairs.Add(pair); else ignoredPairs.Remove(pair);
        }

        internal static bool IsIgnored(Collider a, Collider b) => ignoredPairs.Count > 0 && ignoredPairs.Contains(Pair(a, b));

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = found.Count > 0 ? found[0] : default;
            return found.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            return CopyTo(results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Query(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction);
            return CopyTo(results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                // A shape that only touches the capsule (the ground under a controller's feet) does not overlap it.
                if (Shape.SegmentDistance(c.WorldShape(), point0, point1) < radius - 1e-3f) results[count++] = c;
            }
            return count;
        }

        // Sorted hits of a ray (radius 0) or sphere cast. Rays do not hit colliders they start inside; a sphere that
        // starts overlapping a collider hits it at distance 0 with point zero, as Unity reports.
        static void Query(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            found.Clear();
            float length = direction.magnitude;
            if (length < 1e-8f || maxDistance < 0f) return;
            Vector3 d = direction / length;
            foreach (Collider c in Colliders(layerMask, query))
            {
                Shape shape = c.WorldShape();
                if (!Shape.Cast(shape, origin, d, radius, Vector3.zero, out float t, out bool inside, out Vector3 normal) || t > maxDistance) continue;
                if (inside)
                {
                    if (radius <= 0f) continue;
                    Vector3 near = Shape.ClosestPoint(shape, origin, out bool centreInside);
                    if (!centreInside && (near - origin).sqrMagnitude > radius * radius) continue;
                    found.Add(new RaycastHit { colliderField = c, point = Vector3.zero, normal = -d, distance = 0f });
                    continue;
                }
                found.Add(Hit(c, shape, origin + d * t, radius, t, normal));
            }
            found.Sort((x, y) => x.distance.CompareTo(y.distance));
        }

        // A ray meets the surface at its end; a sphere touches it at the closest point to its centre.
        static RaycastHit Hit(Collider c, in Shape shape, Vector3 centre, float radius, float distance, Vector3 faceNormal)
        {
            Vector3 point = radius > 0f ? Shape.ClosestPoint(shape, centre, out _) : centre;
            Vector3 normal = radius > 0f && (centre - point).sqrMagnitude > 1e-10f ? (centre - point).normalized : faceNormal;
            return new RaycastHit { colliderField = c, point = point, normal = normal, distance = distance };
        }

        static int CopyTo(RaycastHit[] results)
        {
            int count = Math.Min(results.Length, found.Count);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        // Where a sphere (radius) or box (half-extents) travelling from origin along the unit direction first meets a
        // collider: the nearest hit within maxDistance among colliders that pass the filter. Colliders around the origin
        // are ignored, and so are those it already overlaps unless the motion goes into them (then the hit is at 0).
        internal static bool Sweep(Vector3 origin, Vector3 direction, float radius, Vector3 extents, float maxDistance, Func<Collider, bool> include, out RaycastHit hit)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (Collider c in Colliders(~0, QueryTriggerInteraction.Ignore))
            {
                if (!include(c)) continue;
                Shape shape = c.WorldShape();
                if (!Shape.Cast(shape, origin, direction, radius, extents, out float t, out bool inside, out Vector3 normal) || t > maxDistance || t >= best) continue;
                Vector3 centre = origin + direction * t, point = Shape.ClosestPoint(shape, centre, out bool centreInside);
                if (inside && (centreInside || Vector3.Dot(direction, normal) >= 0f)) continue;
                if (radius > 0f && !inside && (centre - point).sqrMagnitude > 1e-10f) normal = (centre - point).normalized;
                hit = new RaycastHit { colliderField = c, point = point, normal = normal, distance = t };
                best = t;
            }
            return best < float.PositiveInfinity;
        }
    }
}
