/*
 * A Unity asset that holds one item's carry, throw, stow, drag and free-body physics settings,
 * read through properties, several of which clamp the raw serialized values. Throw strength is
 * derived from how long the button was held: GetThrowImpulse passes the held time through
 * GetThrowCharge and uses the resulting 0..1 charge to blend between the minimum and maximum
 * impulse. Stowing combines the canStow switch with an optional list of tags a carrier must offer,
 * checked in CanStowWith, while HasAnyTag tests this item's own tags against a caller's accepted
 * set.
 */
using System.Collections.Generic;
using Interaction;
using PurrNet;
using UnityEngine;
using UnityEngine.Serialization;

namespace Physical
{
    [CreateAssetMenu(menuName = "Project S/Items/Physical Item")]
    public sealed class PhysicalItemDefinition : ScriptableObject
    {
        [SerializeField] private CarryMode carryMode;
        [SerializeField] private List<ItemTag> tags = new();

        [Tooltip(
            "Whether this item may sit in an inventory slot at all. Clear it for things a game wants carried in the open — a body, a keg, a coffin — without the shared layer needing to know what any of those are.")]
        [SerializeField] private bool canStow = true;

        [Tooltip(
            "If set, the item may only be stowed by a carrier accepting one of these tags. Lets a game restrict categories to particular containers without hardcoding the categories here.")]
        [SerializeField] private List<ItemTag> stowRequiresTags = new();
        [SerializeField] private InteractionChannel pickupChannel;
        [SerializeField, Range(0.1f, 1f)] private float movementMultiplier = 1f;
        [SerializeField, Min(0f)] private float minimumThrowImpulse = 3f;

        /// <summary>
        /// The attribute lets assets saved under the old field name still load their value into
        /// maximumThrowImpulse.
        /// </summary>
        [FormerlySerializedAs("throwImpulse")]
        [SerializeField, Min(0f)] private float maximumThrowImpulse = 8f;
        [SerializeField, Min(0.21f)] private float fullChargeDuration = 1.2f;
        [SerializeField, Min(0f)] private float dropTapDuration = 0.2f;
        [SerializeField, Min(0.5f)] private float maximumCarrierSeparation = 3f;

        [Header("Dragging")]
        [SerializeField] private bool cancelDragOnLookAway;
        [SerializeField, Range(15f, 180f)] private float dragLookAwayAngle = 75f;

        [Header("Free Body Physics")]
        [SerializeField] private bool useConfiguredPhysics;
        [SerializeField, Min(0f)] private float freeLinearDamping = 0.6f;
        [SerializeField, Min(0f)] private float freeAngularDamping = 3.5f;
        [SerializeField, Min(0.1f)] private float maximumAngularVelocity = 4f;
        [SerializeField] private CollisionDetectionMode freeCollisionDetection =
            CollisionDetectionMode.ContinuousSpeculative;
        [SerializeField, Min(1)] private int solverIterations = 10;
        [SerializeField, Min(1)] private int solverVelocityIterations = 4;
        [SerializeField]
        private RigidbodyRotationCorrection receiverRotationCorrection =
            RigidbodyRotationCorrection.ReferenceFrame;

        public CarryMode CarryMode => carryMode;
        /// <summary>
        /// Only the Light carry mode allows throwing.
        /// </summary>
        public bool CanThrow => carryMode == CarryMode.Light;
        public InteractionChannel PickupChannel => pickupChannel;
        public IReadOnlyList<ItemTag> Tags => tags;
        public float MovementMultiplier => movementMultiplier;
        public bool CancelDragOnLookAway => cancelDragOnLookAway;
        public float DragLookAwayAngle => dragLookAwayAngle;
        public float MinimumThrowImpulse => minimumThrowImpulse;
        /// <summary>
        /// Taking the larger of the two keeps the lerp range from running backwards; with minimum 5
        /// and maximum 3, the maximum reads as 5 and every throw uses 5.
        /// </summary>
        public float MaximumThrowImpulse => Mathf.Max(minimumThrowImpulse, maximumThrowImpulse);
        /// <summary>
        /// This keeps the charge window at least 0.01 seconds longer than the tap window, so the
        /// divisor in GetThrowCharge stays positive; with tap 0.2 and full charge 0.1, this returns
        /// 0.21.
        /// </summary>
        public float FullChargeDuration =>
            Mathf.Max(dropTapDuration + 0.01f, fullChargeDuration);
        public float DropTapDuration => dropTapDuration;
        public float MaximumCarrierSeparation => maximumCarrierSeparation;
        public bool UseConfiguredPhysics => useConfiguredPhysics;
        public float FreeLinearDamping => Mathf.Max(0f, freeLinearDamping);
        public float FreeAngularDamping => Mathf.Max(0f, freeAngularDamping);
        public float MaximumAngularVelocity => Mathf.Max(0.1f, maximumAngularVelocity);
        public CollisionDetectionMode FreeCollisionDetection => freeCollisionDetection;
        public int SolverIterations => Mathf.Max(1, solverIterations);
        public int SolverVelocityIterations => Mathf.Max(1, solverVelocityIterations);

        public RigidbodyRotationCorrection ReceiverRotationCorrection =>
            receiverRotationCorrection;

        /// <summary>
        /// A null or destroyed tag converts to false, so it returns false without searching the
        /// list.
        /// </summary>
        public bool HasTag(ItemTag tag) => tag && tags.Contains(tag);

        /// <summary>
        /// Charge starts counting only after the tap window; with tap 0.2 and full 1.2, holding 0.7
        /// gives 0.5/1.0 = 0.5. Anything at or below 0.2 clamps to 0, and anything at or above 1.2
        /// clamps to 1.
        /// </summary>
        public float GetThrowCharge(float heldSeconds) =>
            Mathf.Clamp01(
                (heldSeconds - DropTapDuration)
                / (FullChargeDuration - DropTapDuration));

        /// <summary>
        /// With the defaults of 3 and 8, a charge of 0.5 gives 5.5, and a hold inside the tap
        /// window still yields the minimum of 3.
        /// </summary>
        public float GetThrowImpulse(float heldSeconds) =>
            Mathf.Lerp(
                MinimumThrowImpulse,
                MaximumThrowImpulse,
                GetThrowCharge(heldSeconds));

        public bool CanStow => canStow;

        public bool CanStowWith(IReadOnlyList<ItemTag> carrierTags)
        {
            if (!canStow)
                return false;

            // With no requirement set, any carrier qualifies, even one passing null tags.
            if (stowRequiresTags == null || stowRequiresTags.Count == 0)
                return true;

            // A null carrier tag list cannot meet a non-empty requirement.
            if (carrierTags == null)
                return false;

            // Returns on the first required tag found among the carrier's tags. Null entries in
            // the requirement are skipped, so a list holding only nulls rejects every carrier.
            for (int i = 0; i < stowRequiresTags.Count; i++)
                for (int j = 0; j < carrierTags.Count; j++)
                    if (stowRequiresTags[i] && stowRequiresTags[i] == carrierTags[j])
                        return true;

            return false;
        }

        /// <summary>
        /// True when this item carries at least one tag from the accepted set.
        /// An empty or null accepted set accepts everything.
        /// </summary>
        public bool HasAnyTag(IReadOnlyList<ItemTag> accepted)
        {
            if (accepted == null || accepted.Count == 0)
                return true;

            // Null entries in the accepted set never match, because HasTag rejects them.
            for (int i = 0; i < accepted.Count; i++)
                if (HasTag(accepted[i]))
                    return true;

            return false;
        }
    }
}
