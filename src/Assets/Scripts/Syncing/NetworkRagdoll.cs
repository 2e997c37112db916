/*
 * Switches a character between animated and physics-driven states through one synced ragdolled
 * flag that only the server writes. Requests arrive through RequestRagdolled (directly on the
 * server, or by ServerRpc from the owner), ServerSetRagdollAllowed, or the auto-recover timer in
 * Update. SetRagdolled gates all of them, and on recovery it places the character at the pelvis
 * before clearing the flag. Every peer reacts to the flag in ApplyState, which toggles the
 * character controller, presentation, bone syncing, colliders and rigid bodies. Bodies are
 * simulated only on the server and stay kinematic on clients. Awake records each body's local rest
 * pose, and ApplyState puts it back on recovery.
 */
using Interaction;
using PurrNet;
using UnityEngine;

namespace Physical
{
    public sealed class NetworkRagdoll : NetworkBehaviour
    {
        [SerializeField] private Player.PlayerMotor motor;
        [SerializeField] private InteractionController interactions;
        [SerializeField] private Player.PlayerPresentation presentation;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private NetworkBones networkBones;
        [SerializeField] private CharacterController character;

        [SerializeField] private GameObject physicsRoot;
        [SerializeField] private Transform pelvis;
        [SerializeField] private Transform[] animatedBones;
        [SerializeField] private Rigidbody[] bodies;
        [SerializeField] private Collider[] bodyColliders;

        [Header("Joint Solving")]
        [Tooltip("Solver iterations while ragdolled. Unity does not serialize these on a Rigidbody, so they must be set at runtime; the project default of 6/1 " +
            "cannot converge ten hard-limited joints at these mass ratios, which is what makes the hinges look loose and jittery.")]
        [SerializeField] [Range(6, 40)] private int solverIterations = 16;
        [SerializeField] [Range(1, 20)] private int solverVelocityIterations = 8;
        [SerializeField] [Min(1f)] private float maximumAngularVelocity = 20f;

        [SerializeField] private bool startRagdolled;
        /// <summary>
        /// Zero turns auto recovery off.
        /// </summary>
        [SerializeField] [Min(0f)] private float autoRecoverSeconds;
        [SerializeField] private SyncVar<bool> ragdolled = new(false);

        /// <summary>
        /// Indexed in step with bodies; a null body leaves its slot at the default value.
        /// </summary>
        private Vector3[] restPositions;
        private Quaternion[] restRotations;
        private float recoverAt;
        /// <summary>
        /// Server-side only and not synced; SetRagdolled reads it before anything else.
        /// </summary>
        private bool ragdollAllowed = true;

        public bool IsRagdolled => ragdolled.value;
        public Transform Pelvis => pelvis;
        public Rigidbody[] Bodies => bodies;
        /// <summary>
        /// With no dismemberment component, recovery is always allowed.
        /// </summary>
        public bool CanRecover => !dismemberment || dismemberment.CanRecover;

        private void Awake()
        {
            if (!motor)
                motor = GetComponent<Player.PlayerMotor>();
            if (!interactions)
                interactions = GetComponent<InteractionController>();
            if (!presentation)
                presentation = GetComponent<Player.PlayerPresentation>();
            if (!dismemberment)
                dismemberment = GetComponent<NetworkDismemberment>();
            if (!networkBones)
                networkBones = GetComponent<NetworkBones>();
            if (!character)
                character = GetComponent<CharacterController>();

            // Captured in Awake, before any simulation can move the bodies, so the pose is the
            // authored one.
            restPositions = new Vector3[bodies.Length];
            restRotations = new Quaternion[bodies.Length];
            for (int i = 0; i < bodies.Length; i++)
            {
                if (!bodies[i])
                    continue;
                restPositions[i] = bodies[i].transform.localPosition;
                restRotations[i] = bodies[i].transform.localRotation;
            }
        }

        protected override void OnSpawned()
        {
            ragdolled.onChanged += ApplyState;
            // Applied once by hand because onChanged fires only on changes, so a peer that spawns
            // while the character is already ragdolled would otherwise never configure its bodies.
            ApplyState(ragdolled.value);

            // Only the server acts on startRagdolled.
            if (isServer && startRagdolled && !ragdolled.value)
                SetRagdolled(true);
        }

        protected override void OnDespawned()
        {
            ragdolled.onChanged -= ApplyState;
        }

        private void Update()
        {
            // recoverAt is set when the server turns ragdoll on. If CanRecover refuses,
            // SetRagdolled returns without change and this check retries every frame.
            if (isServer && ragdolled.value && autoRecoverSeconds > 0f
                && Time.time >= recoverAt)
            {
                SetRagdolled(false);
            }
        }

        public void RequestRagdolled(bool value)
        {
            // Calls from clients that are neither server nor owner are dropped.
            if (isServer)
                SetRagdolled(value);
            else if (isOwner)
                SetRagdolledServerRpc(value);
        }

        public void ServerSetRagdollAllowed(bool value)
        {
            if (!isServer)
                return;

            ragdollAllowed = value;
            // Disallowing ragdoll also tries to end one, which CanRecover can still block.
            if (!value)
                SetRagdolled(false);
        }

        public void SetRagdolled(bool value)
        {
            // Checks run in order: allowed, then server and actual change, then recovery
            // permission.
            if (value && !ragdollAllowed)
                return;
            if (!isServer || ragdolled.value == value)
                return;
            if (!value && !CanRecover)
                return;
            // The root is moved while the bodies still hold their simulated pose, before the flag
            // change lets ApplyState snap them back to rest.
            if (!value)
                RecoverRoot();

            ragdolled.value = value;
            if (value && autoRecoverSeconds > 0f)
                recoverAt = Time.time + autoRecoverSeconds;
        }

        [ServerRpc(requireOwnership: true)]
        public void SetRagdolledServerRpc(bool value, RPCInfo info = default)
        {
            // Ignores calls whose sender is not the current owner.
            if (info.sender == owner)
                SetRagdolled(value);
        }

        public static bool ShouldDetectCollisions(bool ragdolled, bool ownsColliders)
        {
            // Collisions stay on while ragdolled, and stay on in both states when there is neither
            // a physics root nor any listed collider.
            return ragdolled || !ownsColliders;
        }

        public static bool OwnsColliders(GameObject root, Collider[] colliders)
        {
            return root || (colliders != null && colliders.Length > 0);
        }

        private void ApplyState(bool value)
        {
            interactions?.SetRagdolled(value);
            // Bodies are moved to the animated pose before physics takes over, so the ragdoll
            // starts where the animation left off.
            if (value)
                CopyAnimatedPose();

            if (presentation)
                presentation.SetRagdolled(value);
            if (networkBones)
                networkBones.enabled = value;

            if (character)
                character.enabled = !value;

            bool ownsColliders = OwnsColliders(physicsRoot, bodyColliders);

            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (!body)
                    continue;

                // Velocities are cleared while the body is still non-kinematic, so no motion is
                // left over the next time it is simulated.
                if (!value && !body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                // Simulated only when ragdolled on the server. Example: a ragdolled server body is
                // dynamic, a ragdolled client body stays kinematic, and any body that is not
                // ragdolled is kinematic.
                body.isKinematic = !value || !isServer;
                // Newly simulated bodies start from rest instead of carrying earlier velocity.
                if (value && !body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.detectCollisions = ShouldDetectCollisions(value, ownsColliders);
                body.interpolation = value ? RigidbodyInterpolation.Interpolate
                    : RigidbodyInterpolation.None;
                body.solverIterations = solverIterations;
                body.solverVelocityIterations = solverVelocityIterations;
                body.maxAngularVelocity = maximumAngularVelocity;

                // Runs on every peer, so all of them show the same rest pose after recovery.
                if (!value)
                {
                    body.transform.localPosition = restPositions[i];
                    body.transform.localRotation = restRotations[i];
                }
            }

            foreach (Collider collider in bodyColliders)
            {
                if (collider)
                    collider.enabled = value;
            }

            if (physicsRoot)
                physicsRoot.SetActive(value);
        }

        private void CopyAnimatedPose()
        {
            if (animatedBones == null || bodies == null)
                return;

            // Only matching indices are copied; bone i drives body i, and extra entries on either
            // side are ignored.
            int count = Mathf.Min(animatedBones.Length, bodies.Length);
            for (int i = 0; i < count; i++)
            {
                if (animatedBones[i] && bodies[i])
                    bodies[i].transform.SetPositionAndRotation(animatedBones[i].position,
                        animatedBones[i].rotation);
            }
        }

        private void RecoverRoot()
        {
            if (!pelvis || !interactions)
                return;

            // Heading is flattened onto the ground plane. If the pelvis points almost straight up
            // or down (squared length under 0.01), the root's own forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(pelvis.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
                forward = transform.forward;

            // The position is lifted 5 cm above the pelvis.
            interactions.ServerPlaceAt(pelvis.position + Vector3.up * 0.05f,
                Quaternion.LookRotation(forward.normalized, Vector3.up), false);
        }
    }
}
