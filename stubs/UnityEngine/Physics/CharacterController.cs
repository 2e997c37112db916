// Stand-in for UnityEngine.CharacterController, ControllerColliderHit and CollisionFlags (Unity physics module):
// Move sweeps an upright capsule plainly (sliding along walls, stepping onto low ledges, landing on the ground below)
// and sends OnControllerColliderHit for what it touched. No solver.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class ControllerColliderHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
    }

    public class CharacterController : Collider
    {
        /// <summary>
        /// Skin width and step offset are constants here; Unity exposes them as settable skinWidth
        /// and stepOffset, defaulting to 0.08 and 0.3.
        /// </summary>
        const float Skin = 0.01f, StepOffset = 0.3f;

        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public Vector3 center { get; set; }
        public bool isGrounded { get; private set; }

        float WorldRadius => radius * MaxAbs(transform.lossyScale.x, transform.lossyScale.z);
        float WorldHeight => Mathf.Max(height * Mathf.Abs(transform.lossyScale.y), 2f * WorldRadius);

        internal override Shape WorldShape() => Shape.Upright(transform.TransformPoint(center), Vector3.up, WorldRadius, WorldHeight);

        /// <summary>
        /// No slope limit or minimum move distance is applied, so any slope can be climbed and any
        /// tiny motion moves; Unity checks slopeLimit and minMoveDistance.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            var flags = CollisionFlags.None;
            var hits = new List<RaycastHit>();
            Vector3 moveDirection = motion.normalized;
            float r = WorldRadius, h = WorldHeight;
            Vector3 position = transform.position, toFeet = transform.TransformPoint(center) - position - Vector3.up * (h * 0.5f);
            bool Include(Collider c) => c != this && !c.isTrigger && !c.transform.IsChildOf(transform) && !Physics.IsIgnored(this, c);

            Vector3 horizontal = new(motion.x, 0f, motion.z);
            for (int i = 0; i < 3 && horizontal.sqrMagnitude > 1e-10f; i++)
            {
                float length = horizontal.magnitude;
                Vector3 dir = horizontal / length, feet = position + toFeet;
                Vector3 top = feet + Vector3.up * (h - r), low = feet + Vector3.up * Mathf.Min(r + StepOffset, h - r);
                bool blocked = Physics.Sweep(low, dir, r, Vector3.zero, length + Skin, Include, out RaycastHit hit);
                if (Physics.Sweep(top, dir, r, Vector3.zero, length + Skin, Include, out RaycastHit upper) && (!blocked || upper.distance < hit.distance))
                {
                    hit = upper;
                    blocked = true;
                }
                if (!blocked) { position += horizontal; break; }
                float allowed = Mathf.Clamp(hit.distance - Skin, 0f, length);
                position += dir * allowed;
                flags |= CollisionFlags.Sides;
                hits.Add(hit);
                Vector3 n = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                horizontal = dir * (length - allowed);
                horizontal -= n * Mathf.Min(0f, Vector3.Dot(horizontal, n));
            }

            Vector3 foot = position + toFeet;
            if (motion.y > 0f)
            {
                if (Physics.Sweep(foot + Vector3.up * (h - r), Vector3.up, r, Vector3.zero, motion.y + Skin, Include, out RaycastHit ceiling))
                {
                    position.y += Mathf.Clamp(ceiling.distance - Skin, 0f, motion.y);
                    flags |= CollisionFlags.Above;
                    hits.Add(ceiling);
                }
                else position.y += motion.y;
            }
            else
            {
                float down = -motion.y, lift = isGrounded ? Mathf.Min(StepOffset, h - 2f * r) : 0f;
                if (Physics.Sweep(foot + Vector3.up * (r + lift), Vector3.down, r, Vector3.zero, lift + down + Skin, Include, out RaycastHit ground))
                {
                    position.y += Mathf.Max(lift - ground.distance, -down);
                    flags |= CollisionFlags.Below;
                    hits.Add(ground);
                }
                else position.y -= down;
            }

            isGrounded = (flags & CollisionFlags.Below) != 0;
            transform.position = position;
            foreach (RaycastHit hit in hits)
            {
                var message = new ControllerColliderHit { collider = hit.collider, point = hit.point, normal = hit.normal, moveDirection = moveDirection };
                foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>()) Engine.SendMessage(behaviour, "OnControllerColliderHit", message);
            }
            return flags;
        }
    }
}
