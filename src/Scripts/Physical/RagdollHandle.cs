using System;
using System.Collections.Generic;
using Interaction;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// Gameplay handle on a <see cref="NetworkRagdoll"/>'s bodies, or on a detached part's bodies.
    /// A player grabs one bone and drags it along the floor, or carries it raised in front of them
    /// with <see cref="carry"/>.
    ///
    /// <p>The grip is applied on the SERVER. The server adds a spring-damper force at the grabbed
    /// bone's grip point, and the rest of the body follows through its joints. While a body is
    /// dragged, its bones get stronger angular damping, and the dragger moves more slowly.</p>
    ///
    /// <p>Pulling hard on a bone strains the seam it hangs by, and a seam under enough strain
    /// gives way.</p>
    /// </summary>
    public sealed class RagdollHandle : NetworkInteraction
    {
        /// <summary>Separation at which a tethered body can count as yanked away from the
        /// dragger, rather than merely trailing behind.</summary>
        public const float YankSeparation = 0.85f;

        /// <summary>Speed, in m/s, at which such a body must move away along the tether to count
        /// as YANKED rather than keeping up.</summary>
        public const float YankStretchSpeed = 1.6f;

        /// <summary>Size of the impulse a seam receives when a drag strains it or tears it.</summary>
        const float SnagSeparationImpulse = 1.5f;

        public override string Prompt => carry ? "Carry body" : "Drag body";
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override Vector3 InteractionPosition =>
            body ? body.worldCenterOfMass : base.InteractionPosition;

        /// <summary>Distance between the dragger and the grip point past which the drag ends.
        /// It is set high, so a normal drag never trips it.</summary>
        public float EmergencyTetherDistance => emergencyTetherDistance;

        /// <summary>
        /// A continuous tether, not a one-shot action. The grip lasts until the player lets go,
        /// or until it can no longer continue.
        /// </summary>
        public override InteractionMode Mode => InteractionMode.Continuous;

        [SerializeField] private NetworkRagdoll ragdoll;
        [SerializeField] private DetachedBodyPart detachedPart;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private Rigidbody body;
        [SerializeField] private Rigidbody[] draggableBodies;
        [SerializeField] private bool carry;
        [SerializeField, Min(0f)] private float lookAwayGrace;
        [SerializeField] private bool allowSprintWhileDragging;

        [Tooltip("Tracking stiffness, in 1/s^2. Mass-independent: every body reaches the anchor with the same response time, so a wrist and a torso feel identical.")]
        [SerializeField, Range(1f, 120f)] private float spring = 30f;
        [Tooltip("1 = critically damped, which means it settles without overshoot and so lands where you expect it to.")]
        [SerializeField, Range(0.2f, 2f)] private float dampingRatio = 1f;
        [Tooltip("Ceiling on tracking ACCELERATION in m/s^2, not force. Because the delivered force scales with the body being hauled, this ceiling means the same thing at every mass and cannot quietly become a constant-force mode the way a flat newton ceiling did.")]
        [SerializeField, Min(1f)] private float maximumAcceleration = 45f;
        [Tooltip("Ceiling on chainMass/grabbedMass. Without it, a chain-scaled force on a 0.5 kg wrist implies thousands of m/s^2 on that one bone before the joints transmit any of it, and light limbs snap about violently.")]
        [SerializeField, Range(1f, 40f)] private float maximumMassCompensation = 25f;
        [Tooltip("Hard ceiling on the tether in NEWTONS. Must sit ABOVE a seam's strain threshold, " +
                 "so a deliberate yank can still tear, and BELOW its instant-overload point, so " +
                 "ordinary hauling never can. Restoring chain-mass authority multiplied the tether's " +
                 "force by more than ten, which left every seam tearing on contact until this was reinstated.")]
        [SerializeField, Min(1f)] private float maximumForce = 360f;
        [SerializeField, Min(1f)] private float emergencyTetherDistance = 20f;

        [Header("Dragging")]
        [SerializeField] private bool cancelDragOnLookAway = true;
        [SerializeField, Range(15f, 180f)] private float lookAwayAngle = 75f;
        [Tooltip("Speed multiplier applied to the dragger while hauling a body.")]
        [SerializeField, Range(0.1f, 1f)] private float dragMovementMultiplier = 0.6f;

        [SerializeField, Min(0f)] private float draggedAngularDamping = 4f;
        [SerializeField, Min(0.5f)] private float draggedMaximumAngularVelocity = 8f;
        /// <summary>
        /// Release writes these resting values. Whatever damping the bodies had before the drag is
        /// not kept.
        /// </summary>
        [SerializeField, Min(0f)] private float restingAngularDamping = 0.35f;
        [SerializeField, Min(0.5f)] private float restingMaximumAngularVelocity = 20f;

        /// <summary>
        /// Angular damping on the trunk bodies while dragged. The trunk gets stronger damping, so
        /// the body slides instead of tumbling. The limbs keep <see cref="draggedAngularDamping"/>
        /// and stay a readable flop.
        /// </summary>
        [SerializeField, Min(0f)] private float trunkAngularDamping = 14f;
        [SerializeField, Min(0.5f)] private float trunkMaximumAngularVelocity = 2.5f;

        [Tooltip("The trunk: pelvis and torso. These get much stronger rotational damping while " +
                 "dragged, so the body slides instead of tipping over. Limbs keep their flop.")]
        [SerializeField] private Rigidbody[] trunkBodies;

        [Tooltip("Bodies with no seam of their own that should cut at another body's seam instead.")]
        [SerializeField] private Rigidbody[] severAliasSources;
        [SerializeField] private Rigidbody[] severAliasTargets;

        /// <summary>
        /// At most one grip per player. The first entry alone owns the strained seam.
        /// </summary>
        private readonly List<DragGrip> grips = new List<DragGrip>();
        private DismembermentPart strainedPart;
        private float reboundChainMass;

        public struct DragGrip
        {
            public InteractionController Player;
            public Rigidbody Body;
            public Vector3 LocalPoint;
            /// <summary>
            /// The hit point in the player's local space at grab time. The drag anchor keeps that
            /// offset and turns with the player.
            /// </summary>
            public Vector3 AnchorLocalToPlayer;
            /// <summary>
            /// -1 means the player is currently looking at the body. Otherwise this holds the
            /// Time.time when they looked away.
            /// </summary>
            public float LookAwaySince;
        }

        private void Awake()
        {
            if (!ragdoll)
            {
                ragdoll = GetComponent<NetworkRagdoll>();
            }

            if (!detachedPart)
            {
                detachedPart = GetComponent<DetachedBodyPart>();
            }

            if (!dismemberment)
            {
                dismemberment = GetComponent<NetworkDismemberment>();
            }

            if (draggableBodies == null || draggableBodies.Length == 0)
            {
                // Falls back first to the ragdoll's bodies, then to the detached part's bodies,
                // then to the single serialized body.
                draggableBodies = ragdoll
                    ? ragdoll.Bodies
                    : detachedPart ? detachedPart.Bodies : new Rigidbody[] { body };
            }

            if (!body && draggableBodies != null && draggableBodies.Length != 0)
            {
                // With no body assigned, the handle's main body is the first draggable one, which
                // also sets InteractionPosition.
                body = draggableBodies[0];
            }
        }

        public override bool CanInteractAt(InteractionController player, Vector3 position, out string reason)
        {
            if (!base.CanInteractAt(player, position, out reason))
            {
                return false;
            }

            // A handle whose body is not ragdolled, and not an available detached part, cannot be
            // grabbed.
            if (!IsAvailable || !body)
            {
                reason = "Body is not ragdolled.";
                return false;
            }

            return true;
        }

        /// <summary>The body a sub-target id refers to. An id of 0 refers to no body.</summary>
        public Rigidbody GetDraggableBody(ushort subTargetId)
        {
            // Sub-target ids are the bone index plus one, so 0 can mean no body. For id 0, i is
            // -1, which the id check rejects before any indexing.
            int i = subTargetId - 1;
            return subTargetId == 0 || draggableBodies == null || i >= draggableBodies.Length
                ? null
                : draggableBodies[i];
        }

        /// <summary>
        /// Whether an impact can sever this body at the seam it resolves to.
        /// </summary>
        public bool CanSeverFromImpact(Rigidbody target)
        {
            return IsAvailable && dismemberment && IndexOf(target) >= 0
                && dismemberment.CanSeverFromImpact(ResolveSeverBody(target));
        }

        /// <summary>
        /// Server-side cut from a large external impact, made at the seam this body resolves to.
        /// </summary>
        internal DismembermentResult ServerSeverFromImpact(Rigidbody target, Vector3 impulse)
        {
            if (!dismemberment || IndexOf(target) < 0)
            {
                return DismembermentResult.InvalidPart;
            }

            return dismemberment.ServerSeverFromImpact(ResolveSeverBody(target), impulse);
        }

        /// <summary>
        /// Whether a held tool would sever this body at the seam it resolves to.
        /// </summary>
        public bool CanSeverWithTool(Rigidbody target, PhysicalItem tool)
        {
            return IsAvailable && dismemberment && IndexOf(target) >= 0
                && dismemberment.CanSeverWithTool(ResolveSeverBody(target), tool);
        }

        /// <summary>
        /// The body whose seam a cut uses. This is <paramref name="target"/> itself, unless it is
        /// listed as an alias source. In that case the matching alias target is used.
        /// </summary>
        private Rigidbody ResolveSeverBody(Rigidbody target)
        {
            if (!target || severAliasSources == null || severAliasTargets == null)
            {
                return target;
            }

            // Sources and targets pair by index, and entries past the shorter array are ignored.
            // The first matching source with a live target wins.
            int count = Mathf.Min(severAliasSources.Length, severAliasTargets.Length);
            for (int index = 0; index < count; index++)
            {
                if (severAliasSources[index] != target || !severAliasTargets[index])
                {
                    continue;
                }

                return severAliasTargets[index];
            }

            return target;
        }

        /// <summary>
        /// Whether a dragged body has been WRESTED AWAY from the dragger, rather than merely
        /// trailing behind. Two conditions must both hold. The body must be at least
        /// <see cref="YankSeparation"/> from its anchor. It must also move away along the tether
        /// at <see cref="YankStretchSpeed"/> or faster.
        /// </summary>
        public static bool IsYanked(Vector3 tetherOffset, Vector3 relativeVelocity)
        {
            // The separation test also guarantees the division below is by at least 0.85.
            // tetherOffset points from body to anchor and relativeVelocity is body minus anchor,
            // so moving away gives a negative dot product, hence the negation. At 1 m apart and 2
            // m/s outward the body counts as yanked, since 2 ≥ 1.6.
            float separation = tetherOffset.magnitude;
            if (separation < YankSeparation)
            {
                return false;
            }

            // Positive while the body is moving away from the dragger.
            return -Vector3.Dot(relativeVelocity, tetherOffset / separation) >= YankStretchSpeed;
        }

        private int IndexOfGrip(InteractionController player)
        {
            for (int i = 0; i < grips.Count; i++)
            {
                if (grips[i].Player == player)
                {
                    return i;
                }
            }
            return -1;
        }

        private bool TryGetGrip(InteractionController player, out DragGrip grip)
        {
            int index = IndexOfGrip(player);
            grip = index >= 0 ? grips[index] : default;
            return index >= 0;
        }

        protected override void OnInteractionStarted(InteractionController player, Vector3 hitPoint, Rigidbody hitBody)
        {
            // Only a body of this handle may be held, and only once per player.
            int bodyIndex = IndexOf(hitBody);
            // Only a bone in this handle's draggable set may be gripped. A player who already
            // holds a grip cannot start a second one.
            Rigidbody active = bodyIndex >= 0 ? hitBody : null;
            if (!active || IndexOfGrip(player) >= 0)
            {
                return;
            }

            // Each new grip restarts seam strain and forgets any rebound mass, then rebinds to the
            // first grip's seam.
            ClearStrain();
            reboundChainMass = 0f;

            grips.Add(new DragGrip
            {
                Player = player,
                Body = active,
                // Stored in body space, so the grab point stays on the body as it moves.
                LocalPoint = active.transform.InverseTransformPoint(hitPoint),
                AnchorLocalToPlayer = player.transform.InverseTransformPoint(hitPoint),
                LookAwaySince = -1f
            });

            BindStrainedPart();
            player.ServerSetBodyDrag(dragMovementMultiplier, allowSprintWhileDragging);
            SetDraggedDamping(true);
        }

        protected override void OnInteractionCancelled(InteractionController player)
        {
            int index = IndexOfGrip(player);
            if (index < 0)
            {
                return;
            }

            grips.RemoveAt(index);
            ServerEndDragPenalty(player);

            // Other grips may still hold the body. Restore it only when the last one lets go.
            if (grips.Count == 0)
            {
                // Strain and damping are reset only once no grip holds the body.
                ClearStrain();
                SetDraggedDamping(false);
            }
            else if (index == 0)
            {
                // The strained seam follows the first grip, which is now another one.
                ClearStrain();
                BindStrainedPart();
            }
        }

        private void FixedUpdate()
        {
            // Forces are applied only on the server. Clients see the result through the synced
            // bodies.
            if (!isServer || grips.Count == 0)
            {
                return;
            }

            // A grip whose dragger or body has vanished ends at once, without waiting for a cancel.
            for (int i = grips.Count - 1; i >= 0; i--)
            {
                // Iterating from the end lets RemoveAt drop a grip without skipping the one after
                // it.
                DragGrip grip = grips[i];
                if (!grip.Player || !grip.Body)
                {
                    grips.RemoveAt(i);
                    // A destroyed player fails the check inside ServerEndDragPenalty, so only a
                    // surviving dragger gets normal movement back.
                    ServerEndDragPenalty(grip.Player);
                    if (grips.Count == 0)
                    {
                        SetDraggedDamping(false);
                    }
                    continue;
                }

                // A tether, not a velocity clamp. A spring acts on the gap, so the body is pulled
                // along, and its own drag and collisions still decide where it ends up.
                ApplyGrip(grip);
            }
        }

        /// <summary>
        /// Adds a force to the grabbed bone. The force comes from a spring-damper on the gap
        /// between the bone's grip point and the anchor in front of the dragger.
        ///
        /// <para>The acceleration is capped first. It is then scaled by the hauling mass, and the
        /// resulting force is capped at <see cref="maximumForce"/>. When dragging rather than
        /// carrying, only the horizontal part of the gap and of the velocity counts.</para>
        /// </summary>
        private void ApplyGrip(DragGrip grip)
        {
            InteractionController player = grip.Player;
            Rigidbody active = grip.Body;

            // When carrying, the anchor sits 0.35 m above the carry position and ignores where the
            // bone was grabbed.
            Vector3 anchorPosition = carry
                ? player.CarryPosition + Vector3.up * 0.35f
                : player.transform.TransformPoint(grip.AnchorLocalToPlayer);
            Vector3 grabPoint = active.transform.TransformPoint(grip.LocalPoint);

            Vector3 toAnchor = anchorPosition - grabPoint;
            // Velocity is measured relative to the moving anchor, so the damper resists only how
            // the gap changes, not the dragger's own walking.
            Vector3 relativeVelocity = active.GetPointVelocity(grabPoint) -
                                       AnchorVelocity(
                                           draggerVelocity: player.PlanarVelocity,
                                           yawDegreesPerSecond: player.YawDegreesPerSecond,
                                           anchorOffset: anchorPosition - player.transform.position);

            if (!carry)
            {
                // A drag is planar. The floor, not the tether, decides the vertical component.
                toAnchor = Vector3.ProjectOnPlane(toAnchor, Vector3.up);
                relativeVelocity = Vector3.ProjectOnPlane(relativeVelocity, Vector3.up);
            }

            Vector3 acceleration = TetherAcceleration(
                toAnchor, relativeVelocity, spring, dampingRatio, maximumAcceleration);

            // Chain-mass compensation gives the tether authority over the body behind the grip.
            // The force ceiling keeps that from tearing limbs off during ordinary hauling.
            float authorityMass = HaulingMass(
                grabbedMass: active.mass,
                chainMass: ChainMass(active),
                maximumCompensation: maximumMassCompensation);
            // For example, 45 m/s² on a 70 kg haul asks for 3150 N, and the ceiling cuts that to
            // 360 N. That is why the force ceiling, not the acceleration cap, bounds seam strain
            // during a hard pull.
            Vector3 force = Vector3.ClampMagnitude(
                acceleration * authorityMass,
                maximumForce);
            // ForceMode.Force is continuous, so the physics step scales it by the fixed time step.
            active.AddForceAtPosition(force, grabPoint, ForceMode.Force);

            // Grips are matched by player, and a player holds at most one grip, so this selects
            // exactly the first grip.
            if (grip.Player == grips[0].Player)
            {
                // Only the first grip strains the seam it is bound to.
                ApplySnagStrain(active, toAnchor, relativeVelocity, force);
            }
        }

        /// <summary>
        /// The mass the tether treats the haul as. This is the chain mass, bounded below by the
        /// grabbed bone's mass. It is bounded above by a fixed multiple of that bone's mass, so a
        /// light bone such as a wrist is not whipped about by the whole body's weight.
        /// </summary>
        public static float HaulingMass(float grabbedMass, float chainMass, float maximumCompensation)
        {
            // The 0.01 kg floor keeps the ceiling positive for a massless or zero-mass bone.
            grabbedMass = Mathf.Max(0.01f, grabbedMass);
            float ceiling = grabbedMass * Mathf.Max(1f, maximumCompensation);
            // Both bounds are at least grabbedMass, so the clamp range is always ordered. A 0.5 kg
            // wrist on a 70 kg chain with compensation 25 is hauled as 12.5 kg. A 30 kg torso on
            // the same chain is hauled as the full 70 kg.
            return Mathf.Clamp(chainMass, grabbedMass, ceiling);
        }

        /// <summary>
        /// World velocity of the anchor point on the dragging player. It is the player's planar
        /// velocity plus the rotation of the anchor offset about the vertical axis at the
        /// player's yaw rate.
        /// </summary>
        public static Vector3 AnchorVelocity(Vector3 draggerVelocity, float yawDegreesPerSecond, Vector3 anchorOffset)
        {
            Vector3 yawVelocity = Vector3.up * (yawDegreesPerSecond * Mathf.Deg2Rad);
            // The anchor sweeps around the player as they turn. At 90°/s with the anchor 1 m out,
            // this adds about 1.57 m/s sideways. Without it, the damper would fight every turn.
            return draggerVelocity + Vector3.Cross(yawVelocity, anchorOffset);
        }

        /// <summary>
        /// Acceleration a unit-mass tether applies to a grab point. It comes from a spring-damper
        /// on the gap to the anchor, and its magnitude is at most
        /// <paramref name="maximumAcceleration"/>. The clamp acts on the vector, never per
        /// component, so the direction is kept.
        /// </summary>
        public static Vector3 TetherAcceleration(
            Vector3 offset,
            Vector3 relativeVelocity,
            float stiffness,
            float ratio,
            float maximumAcceleration)
        {
            // A negative stiffness is treated as zero, so the square root below has a valid
            // argument.
            stiffness = Mathf.Max(0f, stiffness);
            // This is critical damping for a unit mass scaled by the ratio. With spring 30 and
            // ratio 1, damping is about 10.95 per second. A 0.5 m gap at rest then gives 15 m/s²,
            // well under a 45 m/s² cap.
            float damping = 2f * Mathf.Sqrt(stiffness) * Mathf.Max(0f, ratio);
            Vector3 acceleration = offset * stiffness - relativeVelocity * damping;
            return Vector3.ClampMagnitude(acceleration, Mathf.Max(0f, maximumAcceleration));
        }

        /// <summary>
        /// Total mass of the active draggable bodies. If the grabbed body is no longer one of
        /// them, because it was severed and rebound, the mass recorded at the rebind is used. If
        /// nothing was recorded, the body's own mass is used.
        /// </summary>
        private float ChainMass(Rigidbody activeBody)
        {
            // The grabbed body is outside this handle's own set here, so summing draggableBodies
            // would describe the wrong chain.
            if (activeBody && IndexOf(activeBody) < 0)
            {
                return reboundChainMass > 0.01f ? reboundChainMass : activeBody.mass;
            }

            if (draggableBodies == null)
            {
                return activeBody ? activeBody.mass : 1f;
            }

            float total = 0f;
            for (int i = 0; i < draggableBodies.Length; i++)
            {
                Rigidbody limb = draggableBodies[i];
                // Inactive bodies are left out of the chain, so hidden bones do not add weight to
                // the haul.
                if (limb && limb.gameObject.activeInHierarchy)
                {
                    total += limb.mass;
                }
            }

            // If nearly nothing is active, the grabbed bone's mass or 1 kg is used, so HaulingMass
            // never starts from zero.
            return total > 0.01f ? total : (activeBody ? activeBody.mass : 1f);
        }

        /// <summary>
        /// Strain on the seam of the bone being dragged. An overloaded seam is severed outright.
        /// While the body is not yanked, the strain is reset. While it is yanked, drag strain
        /// builds up on that seam.
        /// </summary>
        private void ApplySnagStrain(Rigidbody activeBody, Vector3 offset, Vector3 velocity, Vector3 appliedForce)
        {
            if (!strainedPart || !activeBody)
            {
                return;
            }

            float jointForce = strainedPart.JointForce;

            // The impulse points from the grip toward the anchor. When the gap is under 1 mm,
            // normalizing would give no usable direction, so it points up.
            Vector3 impulse = offset.sqrMagnitude > 1e-6f
                ? offset.normalized * SnagSeparationImpulse
                : Vector3.up * SnagSeparationImpulse;

            // Overload is tested before the yank test, so a seam past its overload point is cut
            // even while the body is only trailing. Returning after the cut keeps strain from also
            // being added to the severed seam.
            if (strainedPart.IsOverloaded(jointForce))
            {
                dismemberment.ServerSeverFromImpact(ResolveSeverBody(activeBody), impulse);
                return;
            }

            // Strain only builds across one unbroken yank. Any fixed step that is not a yank
            // starts the seam over from zero.
            if (!IsYanked(offset, velocity))
            {
                strainedPart.ResetStrain();
                return;
            }

            // Called once per fixed step from FixedUpdate, so fixedDeltaTime is the time this
            // strain covers.
            dismemberment.ServerApplyDragStrain(ResolveSeverBody(activeBody), jointForce, Time.fixedDeltaTime, impulse);
        }

        private void ClearStrain()
        {
            if (strainedPart)
            {
                strainedPart.ResetStrain();
            }
            strainedPart = null;
        }

        private void BindStrainedPart()
        {
            // With no grips left, no seam is bound.
            Rigidbody activeBody = grips.Count > 0 ? grips[0].Body : null;

            // Bound to the part of the first grip's bone, after resolving sever aliases.
            strainedPart = dismemberment && activeBody
                ? dismemberment.GetPart(ResolveSeverBody(activeBody))
                : null;
        }

        /// <summary>
        /// Whether the grab point lies within <paramref name="maxAngle"/> degrees of the look
        /// direction. A degenerate vector always counts as inside.
        /// </summary>
        public static bool IsWithinLookCone(Vector3 lookDirection, Vector3 toGrabPoint, float maxAngle)
        {
            // 1e-8 squared is 0.1 mm in length. Below that, no angle can be measured.
            if (toGrabPoint.sqrMagnitude < 1e-8f || lookDirection.sqrMagnitude < 1e-8f)
            {
                // A grab point on top of the dragger cannot be looked away from.
                return true;
            }

            // Vector3.Angle returns 0 to 180 degrees, so a lookAwayAngle of 180 never ends a drag.
            return Vector3.Angle(lookDirection, toGrabPoint) <= maxAngle;
        }

        private bool HoldsLookAway(InteractionController player, Vector3 grabPoint, ref float lookAwaySince)
        {
            if (!cancelDragOnLookAway)
            {
                return true;
            }

            if (IsWithinLookCone(player.LookDirection,
                                 grabPoint - player.InteractionOrigin,
                                 lookAwayAngle))
            {
                lookAwaySince = -1f;
                return true;
            }

            // With no grace, leaving the cone ends the drag on the same check.
            if (lookAwayGrace <= 0f)
            {
                return false;
            }

            // Looking away briefly is allowed for the grace period.
            if (lookAwaySince < 0f)
            {
                lookAwaySince = Time.time;
            }

            // With a grace of 0.5 s and a look-away starting at 10.0, the grip holds until 10.5.
            return Time.time - lookAwaySince < lookAwayGrace;
        }

        public override bool CanContinueInteraction(InteractionController player, out string reason)
        {
            if (!player || !player.CanStartInteraction || !IsAvailable ||
                !TryGetGrip(player, out DragGrip grip) || !grip.Body)
            {
                reason = "Body drag is no longer valid.";
                return false;
            }

            Vector3 grabPoint = grip.Body.transform.TransformPoint(grip.LocalPoint);
            // Measured from the player's position, not from the anchor.
            if (Vector3.Distance(player.transform.position, grabPoint) > emergencyTetherDistance)
            {
                reason = "Body tether exceeded.";
                return false;
            }

            // The grip is a struct copy, so the updated look-away time must be written back into
            // the list. Without that write, the grace timer would restart on every check and never
            // run out.
            float lookAwaySince = grip.LookAwaySince;
            bool heldLook = HoldsLookAway(player, grabPoint, ref lookAwaySince);
            grip.LookAwaySince = lookAwaySince;
            grips[IndexOfGrip(player)] = grip;
            if (!heldLook)
            {
                reason = "Looked away from the body.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        internal bool TryCreateBodyReference(
            Rigidbody hitBody,
            Vector3 worldPoint,
            out ushort subTargetId,
            out Vector3 localHitPoint)
        {
            subTargetId = 0;
            localHitPoint = Vector3.zero;

            int bodyIndex = IndexOf(hitBody);
            if (bodyIndex < 0)
            {
                return false;
            }

            // Pairs with GetDraggableBody: the bone at index 0 becomes id 1, index 4 becomes id 5,
            // and 0 stays free to mean no body.
            subTargetId = (ushort)(bodyIndex + 1);
            localHitPoint = hitBody.transform.InverseTransformPoint(worldPoint);
            return true;
        }

        /// <summary>
        /// Describes the hit as the index of the bone that was hit, plus the hit point in that
        /// bone's local space.
        /// </summary>
        public override bool TryCreateInteractionHit(
            RaycastHit hit,
            out ushort subTargetId,
            out Vector3 localHitPoint)
        {
            return TryCreateBodyReference(hit.rigidbody, hit.point, out subTargetId, out localHitPoint);
        }

        // Squared distance (5 cm) a resolved point may lie from the surface of one of the body's
        // colliders.
        const float SurfaceToleranceSqr = 0.0025f;

        public override bool TryResolveInteractionHit(
            ushort subTargetId,
            Vector3 localHitPoint,
            Vector3 requestedWorldPoint,
            out Vector3 worldPoint,
            out Rigidbody hitBody)
        {
            worldPoint = default;
            hitBody = null;

            Rigidbody activeBody = GetDraggableBody(subTargetId);
            if (!activeBody || !IsAvailable)
            {
                return false;
            }

            // The point counts only if it lies on, in, or near one of the body's enabled colliders.
            worldPoint = activeBody.transform.TransformPoint(localHitPoint);
            // Only colliders on the bone's own GameObject are checked. Colliders on its child
            // objects are not included.
            Collider[] colliders = activeBody.GetComponents<Collider>();
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider candidate = colliders[index];
                if (!candidate || !candidate.enabled)
                {
                    continue;
                }

                // A point inside the collider resolves to itself here, so it counts as distance
                // zero.
                Vector3 surface = candidate.ClosestPoint(worldPoint);
                if ((surface - worldPoint).sqrMagnitude <= SurfaceToleranceSqr)
                {
                    hitBody = activeBody;
                    return true;
                }
            }

            return false;
        }

        protected override void OnDespawned()
        {
            ClearStrain();
            SetDraggedDamping(false);
            // Every remaining dragger gets normal movement back before the list is cleared.
            foreach (DragGrip grip in grips)
            {
                ServerEndDragPenalty(grip.Player);
            }
            grips.Clear();
            base.OnDespawned();
        }

        /// <summary>
        /// Sets angular damping for a drag. While dragged, the trunk bodies get the strong trunk
        /// values and the other bodies get the dragged values. Releasing restores the resting
        /// values.
        /// </summary>
        private void SetDraggedDamping(bool dragged)
        {
            if (draggableBodies == null)
            {
                return;
            }

            for (int i = 0; i < draggableBodies.Length; i++)
            {
                Rigidbody limb = draggableBodies[i];
                if (limb)
                {
                    // The trunk is damped hard and the limbs only lightly, so they keep their flop.
                    bool trunk = dragged && IsTrunk(limb);
                    // Trunk values apply only while dragged. On release every body, trunk
                    // included, gets the resting values.
                    limb.angularDamping = dragged
                        ? (trunk ? trunkAngularDamping : draggedAngularDamping)
                        : restingAngularDamping;
                    limb.maxAngularVelocity = dragged
                        ? (trunk ? trunkMaximumAngularVelocity : draggedMaximumAngularVelocity)
                        : restingMaximumAngularVelocity;
                }
            }
        }

        private bool IsTrunk(Rigidbody candidate)
        {
            if (trunkBodies == null)
            {
                return false;
            }

            for (int i = 0; i < trunkBodies.Length; i++)
            {
                if (trunkBodies[i] == candidate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves every grip that holds a bone of the severed part onto the matching body of the
        /// detached part. Bodies are matched by index within the part.
        /// </summary>
        internal void ServerRebindSeveredPart(DismembermentPart part, DetachedBodyPart detached)
        {
            if (!part || !detached || detached.Bodies == null)
            {
                return;
            }

            bool moved = false;
            for (int index = 0; index < grips.Count; index++)
            {
                DragGrip grip = grips[index];
                if (!grip.Body)
                {
                    continue;
                }

                // The index within the part is reused as the index into the detached bodies. Both
                // lists must therefore list the bones in the same order.
                int bodyIndex = part.IndexOf(grip.Body);
                if (bodyIndex < 0 || bodyIndex >= detached.Bodies.Length || !detached.Bodies[bodyIndex])
                {
                    continue;
                }

                // The grab point is stored body-locally, so it goes through world space onto the
                // new body.
                Vector3 worldGrip = grip.Body.transform.TransformPoint(grip.LocalPoint);
                grip.Body = detached.Bodies[bodyIndex];
                // Same world point, re-expressed on the new body, so the grip does not jump when
                // the part detaches.
                grip.LocalPoint = grip.Body.transform.InverseTransformPoint(worldGrip);
                grips[index] = grip;
                moved = true;
            }

            // If no grip was moved, the current strain binding and rebound mass are left as they
            // were.
            if (!moved)
            {
                return;
            }

            ClearStrain();

            // Record the detached part's active mass, so the tether keeps a chain mass for it.
            reboundChainMass = 0f;
            if (detached.Bodies != null)
            {
                foreach (Rigidbody body in detached.Bodies)
                {
                    if (body && body.gameObject.activeInHierarchy)
                    {
                        reboundChainMass += body.mass;
                    }
                }
            }

            BindStrainedPart();
        }

        /// <summary>
        /// Severs the part this body resolves to with a tool, on the server.
        /// </summary>
        internal DismembermentResult ServerTrySeverWithTool(
            Rigidbody target,
            PhysicalItem tool,
            Vector3 impulse)
        {
            if (!dismemberment || IndexOf(target) < 0)
            {
                return DismembermentResult.InvalidPart;
            }

            // The tool path cuts by part id, so a body that resolves to no part is refused here.
            DismembermentPart part = dismemberment.GetPart(ResolveSeverBody(target));
            if (!part)
            {
                return DismembermentResult.InvalidPart;
            }

            return dismemberment.ServerTrySeverWithTool(
                part.PartId,
                tool,
                impulse);
        }

        private bool IsAvailable =>
            (ragdoll && ragdoll.IsRagdolled) ||
            (detachedPart && detachedPart.IsAvailable);

        private int IndexOf(Rigidbody candidate)
        {
            if (!candidate || draggableBodies == null)
            {
                return -1;
            }

            for (int i = 0; i < draggableBodies.Length; i++)
            {
                if (draggableBodies[i] == candidate)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Restores the dragger's normal movement once their grip ends.
        /// </summary>
        private void ServerEndDragPenalty(InteractionController player)
        {
            if (player)
            {
                // A multiplier of 1 with sprinting allowed means no drag penalty.
                player.ServerSetBodyDrag(1f, true);
            }
        }
    }
}
