// Stand-in for UnityEngine.Rigidbody, Collision, Joint and their enums (Unity physics module): keeps what is set and,
// with no solver, integrates velocity (and gravity) into the transform each fixed step, stopping at colliders in the way.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, VelocityChange = 2, Acceleration = 5 }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationZ = 64 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }
    public enum CollisionDetectionMode { Discrete = 0, ContinuousSpeculative = 3 }

    public class Collision
    {
        public Vector3 impulse { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
    }

    public class Rigidbody : Component
    {
        const float SleepSpeed = 0.05f, ContactOffset = 0.01f;

        [SerializeField] float massField = 1f;
        Vector3 velocity, angular, pendingForce, lastForce;
        bool sleeping, driven;
        readonly Dictionary<Collider, Vector3> touching = new(), touched = new();

        public float mass { get => massField; set => massField = Mathf.Max(value, 1e-7f); }
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public bool detectCollisions { get; set; } = true;
        [field: SerializeField] public float linearDamping { get; set; }
        [field: SerializeField] public float angularDamping { get; set; } = 0.05f;
        [field: SerializeField] public float maxAngularVelocity { get; set; } = 7f;
        [field: SerializeField] public RigidbodyConstraints constraints { get; set; }
        [field: SerializeField] public RigidbodyInterpolation interpolation { get; set; }
        [field: SerializeField] public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// The solver iteration counts, like interpolation and collisionDetectionMode, are only
        /// stored and nothing here reads them, while Unity's solver uses them.
        /// </summary>
        [field: SerializeField] public int solverIterations { get; set; } = 6;
        [field: SerializeField] public int solverVelocityIterations { get; set; } = 1;

        public Vector3 linearVelocity { get => velocity; set { velocity = value; sleeping = false; } }
        public Vector3 angularVelocity { get => angular; set { angular = value; sleeping = false; } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The centre of the colliders' combined bounding box, or the transform position when there
        /// are none; Unity derives it from the collider shapes, so off-centre compound bodies give
        /// other values.
        /// </summary>
        public Vector3 worldCenterOfMass => OwnBounds(out Bounds b) ? b.center : transform.position;

        // The external force the body took during the current (or else the last) step, in newtons.
        internal Vector3 load => pendingForce != Vector3.zero ? pendingForce : lastForce;

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angular, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += Change(force, mode);
            sleeping = false;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (isKinematic) return;
            Vector3 com = worldCenterOfMass;
            velocity += Change(force, mode);
            OwnBounds(out Bounds b);
            // One scalar inertia stands in for Unity's inertia tensor: mass times two ninths of
            // the squared half-diagonal of the bounds, and at least mass times 1e-4.
            float inertia = mass * Mathf.Max(b.extents.sqrMagnitude * 2f / 9f, 1e-4f), dt = Time.fixedDeltaTime;
            Vector3 torque = Vector3.Cross(position - com, force) / inertia;
            angular += mode switch
            {
                ForceMode.Force => torque * dt, ForceMode.Acceleration => torque * (dt * mass), _ => torque * mass,
            };
            sleeping = false;
        }

        Vector3 Change(Vector3 force, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime;
            pendingForce += mode switch
            {
                ForceMode.Force => force, ForceMode.Acceleration => force * mass, _ => force * mass / dt,
            };
            return mode switch
            {
                ForceMode.Force => force * (dt / mass), ForceMode.Acceleration => force * dt, _ => force,
            };
        }

        public void MovePosition(Vector3 position)
        {
            if (isKinematic) { velocity = (position - transform.position) / Time.fixedDeltaTime; driven = true; }
            // The transform moves at once here; Unity carries out MovePosition during the next
            // physics step.
            transform.position = position;
        }

        public void MoveRotation(Quaternion rotation)
        {
            if (isKinematic)
            {
                Quaternion delta = rotation * Quaternion.Inverse(transform.rotation);
                if (delta.w < 0f) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
                Vector3 axis = new(delta.x, delta.y, delta.z);
                float sin = axis.magnitude;
                angular = sin > 1e-6f ? axis / sin * (2f * MathF.Atan2(sin, delta.w) / Time.fixedDeltaTime) : Vector3.zero;
                driven = true;
            }
            transform.rotation = rotation;
        }

        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            lastForce = pendingForce;
            pendingForce = Vector3.zero;
            if (isKinematic)
            {
                if (!driven) velocity = angular = Vector3.zero;
                driven = false;
                sleeping = false;
                return;
            }
            touched.Clear();
            if (sleeping)
            {
                if (!detectCollisions || !Travel(Vector3.zero)) sleeping = false;
            }
            if (!sleeping)
            {
                if (useGravity) velocity += gravity * dt;
                velocity *= 1f / (1f + linearDamping * dt);
                angular *= 1f / (1f + angularDamping * dt);
                Constrain();
                Vector3 delta = velocity * dt;
                if (detectCollisions) Travel(delta); else transform.position += delta;
                if (angular.sqrMagnitude > 1e-12f)
                {
                    Vector3 com = worldCenterOfMass;
                    Quaternion turn = Quaternion.AngleAxis(angular.magnitude * dt * Mathf.Rad2Deg, angular.normalized);
                    transform.SetPositionAndRotation(com + turn * (transform.position - com), turn * transform.rotation);
                }
                // Sleep needs a contact and both speeds under 0.05; Unity instead compares
                // mass-normalised kinetic energy against sleepThreshold.
                if (touched.Count > 0 && velocity.sqrMagnitude < SleepSpeed * SleepSpeed && angular.sqrMagnitude < SleepSpeed * SleepSpeed)
                {
                    velocity = angular = Vector3.zero;
                    sleeping = true;
                }
            }
            Report();
        }

        /// <summary>
        /// Fixed at (0, -9.81, 0), whereas Unity lets Physics.gravity be set.
        /// </summary>
        static Vector3 gravity => Physics.gravity;

        void Constrain()
        {
            var c = constraints;
            angular = Vector3.ClampMagnitude(new Vector3((c & RigidbodyConstraints.FreezeRotationX) != 0 ? 0f : angular.x, angular.y,
                (c & RigidbodyConstraints.FreezeRotationZ) != 0 ? 0f : angular.z), maxAngularVelocity);
        }

        // Moves the body's box (its colliders' bounds) by delta, stopping at what is in the way and sliding along it;
        // then feels for a resting contact below. Each contact takes away the velocity into it, with friction.
        // Returns whether anything was touched.
        bool Travel(Vector3 delta)
        {
            if (!OwnBounds(out Bounds b)) { transform.position += delta; return false; }
            List<Collider> own = OwnColliders();
            bool Include(Collider c)
            {
                if (c.isTrigger || c.attachedRigidbody == this) return false;
                foreach (Collider o in own) if (Physics.IsIgnored(o, c)) return false;
                return true;
            }
            Vector3 e = b.extents, moved = Vector3.zero, remaining = delta;
            bool any = false, resting = false;
            void Contact(RaycastHit hit)
            {
                Vector3 n = hit.normal;
                float into = Vector3.Dot(velocity, n);
                Vector3 impulse = into < 0f ? -into * mass * n : Vector3.zero;
                if (into < 0f)
                {
                    velocity -= into * n;
                    // Friction always uses the first own collider's material and only its dynamic
                    // friction; Unity uses the touching collider's material and static friction at
                    // rest.
                    float grip = Friction(own[0].sharedMaterial, hit.collider.sharedMaterial) * -into;
                    Vector3 slide = velocity - n * Vector3.Dot(velocity, n);
                    velocity -= Vector3.ClampMagnitude(slide, grip);
                    angular = Vector3.MoveTowards(angular, Vector3.zero, grip / Mathf.Max((e.x + e.y + e.z) / 3f, 0.05f));
                }
                touched[hit.collider] = touched.TryGetValue(hit.collider, out Vector3 sum) ? sum + impulse : impulse;
                resting |= Vector3.Dot(n, gravity) < -0.5f * gravity.magnitude;
                any = true;
            }
            for (int i = 0; i < 3; i++)
            {
                float length = remaining.magnitude;
                if (length < 1e-7f) break;
                Vector3 dir = remaining / length;
                if (!Physics.Sweep(b.center + moved, dir, 0f, e, length + ContactOffset, Include, out RaycastHit hit))
                {
                    moved += remaining;
                    break;
                }
                float allowed = Mathf.Clamp(hit.distance - ContactOffset * 0.5f, 0f, length);
                moved += dir * allowed;
                remaining = dir * (length - allowed);
                remaining -= hit.normal * Mathf.Min(0f, Vector3.Dot(remaining, hit.normal));
                Contact(hit);
            }
            if (!resting && Physics.Sweep(b.center + moved, gravity.normalized, 0f, e, ContactOffset, Include, out RaycastHit below)) Contact(below);
            transform.position += moved;
            return any;
        }

        static float Friction(PhysicsMaterial a, PhysicsMaterial b)
        {
            static int Rank(PhysicsMaterial m) => !m ? 0 : m.frictionCombine switch
            {
                PhysicsMaterialCombine.Average => 0, PhysicsMaterialCombine.Minimum => 1, PhysicsMaterialCombine.Multiply => 2, _ => 3,
            };
            float x = a ? a.dynamicFriction : 0.6f, y = b ? b.dynamicFriction : 0.6f;
            return Math.Max(Rank(a), Rank(b)) switch { 0 => (x + y) * 0.5f, 1 => Math.Min(x, y), 2 => x * y, _ => Math.Max(x, y) };
        }

        // OnCollisionEnter / OnCollisionStay for the contacts of this step, on both sides, as Unity sends them.
        void Report()
        {
            if (touched.Count == 0 && touching.Count == 0) return;
            var previous = new HashSet<Collider>(touching.Keys);
            touching.Clear();
            foreach (var pair in touched)
            {
                Collider other = pair.Key;
                if (!other) continue;
                touching[other] = pair.Value;
                // Contacts that end are dropped without a message: no OnCollisionExit is sent,
                // unlike Unity.
                string message = previous.Contains(other) ? "OnCollisionStay" : "OnCollisionEnter";
                Rigidbody otherBody = other.attachedRigidbody;
                Send(gameObject, message, new Collision { impulse = pair.Value, rigidbody = otherBody });
                var mine = new Collision { impulse = -pair.Value, rigidbody = this };
                Send(other.gameObject, message, mine);
                if (otherBody && otherBody.gameObject != other.gameObject) Send(otherBody.gameObject, message, mine);
            }
        }

        internal static void Send(GameObject target, string message, object argument)
        {
            if (!target) return;
            foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>()) Engine.SendMessage(behaviour, message, argument);
        }

        List<Collider> OwnColliders()
        {
            var list = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.Live && !c.isTrigger && c.attachedRigidbody == this) list.Add(c);
            return list;
        }

        bool OwnBounds(out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            foreach (Collider c in OwnColliders())
            {
                Bounds cb = c.bounds;
                lo = any ? Vector3.Min(lo, cb.min) : cb.min;
                hi = any ? Vector3.Max(hi, cb.max) : cb.max;
                any = true;
            }
            if (any) bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
            return any;
        }
    }

    public abstract class Joint : Component
    {
        // With no solver the joint holds against the external force pulling its body.
        public Vector3 currentForce
        {
            get
            {
                Rigidbody body = GetComponent<Rigidbody>();
                return body ? body.load : Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Adds nothing here, so no limit holds the body; Unity's CharacterJoint constrains it to its
    /// connected body.
    /// </summary>
    public class CharacterJoint : Joint { }
}
