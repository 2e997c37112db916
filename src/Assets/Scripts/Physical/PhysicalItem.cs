/*
 * Runs a networked rigidbody item that players pick up, carry together, drag or mount in a socket,
 * with the server making every state change. Server transitions write synced fields for the state,
 * up to two holders, the socket and the drag grip point. Spawned copies react through
 * OnStateChanged, which refreshes holder collision ignoring, the carried layer, stowing and the
 * drag rotation locks. FixedUpdate then moves the body: carried items ease toward the holders'
 * carry anchor, socketed ones stay on the snap point, and dragged ones are pulled by a spring
 * tether on the server. LateUpdate adds hand sway and a timed swing to a separate visual child,
 * and a client can briefly predict its own carry before the server confirms it.
 */
using System;
using System.Collections.Generic;
using Interaction;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    /// <summary>
    /// A carried or draggable object, server authoritative.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [Preserve]
    public sealed class PhysicalItem : NetworkInteraction
    {
        /// <summary>
        /// Layer the whole hierarchy moves to while carried. It is looked up by name and cached in
        /// carriedLayer, and if the project has no such layer the layer swap is skipped.
        /// </summary>
        private const string CarriedLayerName = "Carried";
        /// <summary>
        /// Longest time, in seconds, that a released item keeps ignoring collisions with its former
        /// holders. TickReleaseClearance ends this sooner once their bounds stop overlapping.
        /// </summary>
        private const float ReleaseClearSeconds = 0.6f;
        /// <summary>
        /// Fraction of the amplitude the visual pulls back during wind-up. With a 40 degree swing
        /// it draws back to -14 degrees before driving forward.
        /// </summary>
        private const float WindUpFraction = 0.35f;
        /// <summary>
        /// Normalised swing progress at which wind-up ends and the drive toward full amplitude
        /// begins.
        /// </summary>
        private const float WindUpEnd = 0.25f;
        /// <summary>
        /// Normalised progress at which the drive reaches full amplitude. The remaining span, 0.6
        /// to 1, settles back to zero on a cosine.
        /// </summary>
        private const float DriveEnd = 0.6f;

        /// <summary>
        /// Registry of spawned items shared by all instances. Items are added in OnSpawned and
        /// removed on despawn and destroy, and every LiveItems read also prunes destroyed objects.
        /// </summary>
        private static readonly List<PhysicalItem> liveItems = new();
        /// <summary>
        /// Cached layer index, where -1 means not looked up yet. It stays -1 if NameToLayer finds
        /// nothing, so in that case the lookup repeats on every refresh.
        /// </summary>
        private static int carriedLayer = -1;

        /// <summary>
        /// Tuning asset for carry mode, channels, throw impulse and physics. Most queries treat a
        /// missing definition as an unconfigured item that cannot be interacted with.
        /// </summary>
        [SerializeField] private PhysicalItemDefinition definition;
        /// <summary>
        /// Filled from this object in Awake when left unassigned. Its constraints at Awake become
        /// the resting set that drag locks are added on top of.
        /// </summary>
        [SerializeField] private Rigidbody body;
        /// <summary>
        /// Optional network rigidbody. When present, kinematic switches, teleports and post-release
        /// syncing go through it instead of the raw body.
        /// </summary>
        [SerializeField] private NetworkRigidbody networkBody;
        /// <summary>
        /// Child that receives the sway and swing offsets. If it is unset or points at the root, no
        /// presentation motion is applied.
        /// </summary>
        [SerializeField] private Transform visual;

        [Tooltip("Degrees the visual sweeps while this item's held interaction runs. Zero means no swing, which is right for anything pressed or ground rather than swung.")]
        [SerializeField, Range(0f, 90f)] private float swingAngle;

        [Header("First-person hold")]
        [Tooltip("How the visual is displaced from its authored rest while carried. The root is driven to the carry anchor, which is dead centre 1.15m ahead of the camera, so an item with no offset reads as floating in the middle of the screen rather than held in a hand. Zero leaves the item exactly where it was authored.")]
        [SerializeField] private Vector3 carryOffset;
        /// <summary>
        /// Euler angles in degrees applied on top of the rest rotation while carried, in the same
        /// way carryOffset shifts the position.
        /// </summary>
        [SerializeField] private Vector3 carryTilt;

        /// <summary>
        /// Rate of the exponential follow in DriveCarried. Each physics step closes 1 -
        /// exp(-sharpness * dt) of the gap, which is about 38% at 24 with a 0.02 s step.
        /// </summary>
        [SerializeField, Min(1f)] private float followSharpness = 24f;

        [Tooltip("How much of the hand's own motion to lead by. An exponential smoother ALWAYS trails a moving target by roughly speed/sharpness -- a quarter of a metre at a sprint -- and no amount of sharpness removes that, it only stiffens the response. Leading by the hand's velocity cancels the trail instead. 1 removes it entirely; the default keeps a little, because an item welded to the camera reads as fake.")]
        [SerializeField, Range(0f, 1f)] private float followLead = 0.85f;

        [Tooltip("Seconds to keep shipping state every tick after an item is released. Covers the settle plus the interpolation delay, so observers glide to rest rather than being handed a final pose and closing the gap in one step.")]
        [SerializeField, Min(0f)] private float releaseSyncSeconds = 0.4f;

        [Tooltip("Matches RagdollHandle's tracking stiffness so hauling a crate and hauling a corpse are the same action. Both are mass-independent accelerations, not forces.")]
        [SerializeField, Min(0f)] private float dragSpring = 30f;
        /// <summary>
        /// Gain on the planar velocity of the grip point relative to its anchor. Together with
        /// dragSpring it forms an acceleration, not a force.
        /// </summary>
        [SerializeField, Min(0f)] private float dragDamping = 11f;

        [Tooltip("Ceiling on tracking acceleration in m/s^2.")]
        [SerializeField, Min(1f)] private float maximumDragForce = 45f;
        /// <summary>
        /// Distance in metres between the dragger and the grip point beyond which the drag ends. It
        /// is checked both in FixedUpdate on the server and in CanContinueInteraction.
        /// </summary>
        [SerializeField, Min(1f)] private float emergencyDragDistance = 20f;

        [Header("Held Sway")]
        [SerializeField, Min(0f)] private float swayPerUnitSpeed = 0.02f;
        /// <summary>
        /// Cap in metres on one frame's sway offset before it is scaled by time and sharpness.
        /// </summary>
        [SerializeField, Min(0f)] private float maximumSway = 0.09f;
        /// <summary>
        /// Anchor speeds above this value, in m/s, are treated as this value when computing sway.
        /// </summary>
        [SerializeField, Min(0f)] private float maximumSwaySpeed = 6f;
        /// <summary>
        /// Rate used both to push the sway offset into the visual and to ease its rotation toward
        /// the rest-plus-swing target.
        /// </summary>
        [SerializeField, Min(0f)] private float swaySharpness = 12f;
        /// <summary>
        /// Rate at which the visual's position eases back toward its rest pose each frame.
        /// </summary>
        [SerializeField, Min(1f)] private float swayRecovery = 14f;
        /// <summary>
        /// Axis in the visual's local space about which the swing angle rotates it.
        /// </summary>
        [SerializeField] private Vector3 swingAxis = Vector3.right;

        [Tooltip("Seconds one swing takes. Deliberately independent of the interaction's duration, so a quick chop still reads even if the cut itself is slower.")]
        [SerializeField, Min(0.05f)] private float swingSeconds = 0.3f;

        /// <summary>
        /// Synced lifecycle state. It is written in the server transition methods, and each change
        /// runs OnStateChanged on the spawned copies that subscribed.
        /// </summary>
        [SerializeField] private SyncVar<PhysicalItemState> state = new(PhysicalItemState.Free);
        /// <summary>
        /// Owner of the first holder or dragger. It is nullable so that having no holder is a
        /// distinct value.
        /// </summary>
        [SerializeField] private SyncVar<PlayerID?> primaryHolder = new();
        /// <summary>
        /// Second holder, set only by a two-player carry or by a second player joining a drag.
        /// </summary>
        [SerializeField] private SyncVar<PlayerID?> secondaryHolder = new();
        /// <summary>
        /// Socket the item is mounted in, stored as a network identity and cast back to ItemSocket
        /// when read.
        /// </summary>
        [SerializeField] private SyncVar<NetworkIdentity> socket = new();
        /// <summary>
        /// Primary dragger's grip point in the body's local space. It is synced, so every peer can
        /// work out the tether's hand point.
        /// </summary>
        [SerializeField] private SyncVar<Vector3> dragLocalPoint = new();

        #region Configuration

        /// <summary>
        /// The object's REST pose, captured once. The sway works in its own
        /// space so it composes from here instead of drifting off afterward.
        /// </summary>
        private Vector3 visualRestPosition;
        private Quaternion visualRestRotation = Quaternion.identity;

        /// <summary>
        /// A player whose machine already knows this item is theirs. Predicting
        /// the carry locally moves the object THIS frame and lets the server
        /// simply confirm it, instead of the response arriving an interpolation
        /// delay later. Only ever set on the holder's own machine, and only
        /// until the real state arrives or goes stale.
        /// </summary>
        private InteractionController predictedHolder;
        /// <summary>
        /// Time.time at which a local carry prediction lapses. IsPredictedCarried checks it each
        /// time it is read.
        /// </summary>
        private float predictionExpiresAt;

        /// <summary>
        /// Hierarchy transforms and their original layers, saved while the carried layer is applied
        /// and restored index by index afterwards. layerApplied prevents applying or restoring
        /// twice.
        /// </summary>
        private Transform[] layeredObjects;
        private int[] restoredLayers;
        private bool layerApplied;
        private HeldItemInteraction heldInteraction;
        /// <summary>
        /// Primary dragger's grip point in the player's local space, captured at grab time. It is
        /// held on the server and not synced.
        /// </summary>
        private Vector3 dragAnchorLocalToPlayer;
        /// <summary>
        /// Secondary dragger's grip in body space and its anchor in that player's space. Both are
        /// plain fields, set on the server when a second dragger joins.
        /// </summary>
        private Vector3 dragLocalPointSecondary;
        private Vector3 dragAnchorLocalToSecondary;
        /// <summary>
        /// Constraints the body had at Awake, restored whenever the item leaves the dragged state.
        /// </summary>
        private RigidbodyConstraints restingConstraints;
        /// <summary>
        /// Every rigidbody in the hierarchy found at the last collision refresh. Each one has
        /// collision detection switched back on.
        /// </summary>
        private Rigidbody[] heldBodies;
        /// <summary>
        /// Holder colliders currently ignored by this item's colliders. Each refresh compares the
        /// new set with this one to skip redundant IgnoreCollision calls.
        /// </summary>
        private Collider[] ignoredHolders;
        /// <summary>
        /// True while renderers and colliders are disabled because the holder has another slot
        /// active.
        /// </summary>
        private bool isStowed;
        /// <summary>
        /// Carry anchor position from the previous presentation frame, used to estimate anchor
        /// velocity for sway. The flag is false on the first carried frame so no velocity spike is
        /// produced.
        /// </summary>
        private Vector3 previousAnchorPosition;
        private bool hasPreviousAnchor;
        /// <summary>
        /// True when a DetachedBodyPart or NetworkRagdoll sits on the same object. Clients then
        /// skip their own pose driving and prediction for this body.
        /// </summary>
        private bool peerLocalPhysicsAuthority;
        /// <summary>
        /// Former holders that are still ignored after a release, plus the Time.time at which that
        /// ignoring ends even if they still overlap.
        /// </summary>
        private Collider[] releasedHolders;
        private float releaseClearDeadline;
        /// <summary>
        /// Seconds into the current swing, or -1 when no swing is playing.
        /// </summary>
        private float swingTime = -1f;

        #endregion

        /// <summary>
        /// Raised after a synced state change, and whenever a local prediction starts or ends.
        /// </summary>
        public event Action StateChanged;

        #region Properties

        public PhysicalItemDefinition Definition => definition;

        internal Rigidbody Body => body;

        /// <summary>
        /// Each read prunes destroyed entries first, so the returned list holds only live objects.
        /// It is the shared registry exposed read-only.
        /// </summary>
        public static IReadOnlyList<PhysicalItem> LiveItems
        {
            get
            {
                liveItems.RemoveAll(item => !item);
                return liveItems;
            }
        }

        public PhysicalItemState State => state.value;

        public ItemSocket Socket => socket.value as ItemSocket;

        /// <summary>
        /// Counts the filled holder slots: 0 when free, 1 for a single carrier or dragger, and 2
        /// once a second has joined.
        /// </summary>
        public int HolderCount => (primaryHolder.value.HasValue ? 1 : 0) + (secondaryHolder.value.HasValue ? 1 : 0);

        public HeldItemInteraction HeldInteraction => heldInteraction;

        private ItemSocket CurrentSocket => socket.value as ItemSocket;

        /// <summary>
        /// Socketed items are removed on the secondary channel and drag-only items use the main
        /// channel. Everything else uses the channel the definition names, falling back to
        /// secondary when there is no definition.
        /// </summary>
        public override InteractionChannel Channel
        {
            get
            {
                if (state.value == PhysicalItemState.Socketed)
                {
                    return InteractionChannel.Secondary;
                }

                if (definition && definition.CarryMode == CarryMode.DragOnly)
                {
                    return InteractionChannel.Main;
                }

                return definition ? definition.PickupChannel : InteractionChannel.Secondary;
            }
        }

        /// <summary>
        /// Drag-only items stay dragged only while the input is held, because cancelling the
        /// interaction drops them. Everything else is picked up in one press.
        /// </summary>
        public override InteractionMode Mode => definition && definition.CarryMode == CarryMode.DragOnly
            ? InteractionMode.Continuous
            : InteractionMode.Instant;

        /// <summary>
        /// Heavy and two-player items take both hands of each carrier.
        /// </summary>
        public override int RequiredHands => definition &&
            (definition.CarryMode == CarryMode.Heavy || definition.CarryMode == CarryMode.TwoPlayer)
                ? 2
                : 1;

        /// <summary>
        /// Falls back to "Pick up" for a free ordinary item, a carried item, and a co-carried item
        /// that already has two holders.
        /// </summary>
        public override string Prompt
        {
            get
            {
                switch (state.value)
                {
                    case PhysicalItemState.Free:
                        if (definition && definition.CarryMode == CarryMode.TwoPlayer)
                        {
                            return "Grip (needs two)";
                        }

                        if (definition && definition.CarryMode == CarryMode.DragOnly)
                        {
                            return "Drag";
                        }

                        break;
                    case PhysicalItemState.CoCarried:
                        if (HolderCount < 2)
                        {
                            return "Grip (needs two)";
                        }

                        break;
                    case PhysicalItemState.Dragged:
                        return "Drag";
                    case PhysicalItemState.Socketed:
                        return "Remove";
                }

                return "Pick up";
            }
        }

        /// <summary>
        /// True when something other than free physics sets the pose: carrying, co-carrying,
        /// sitting in a socket, or a local prediction in progress.
        /// </summary>
        public bool IsPoseDriven => state.value is PhysicalItemState.Carried or PhysicalItemState.CoCarried or PhysicalItemState.Socketed ||
                                    IsPredictedCarried;

        public bool IsPredicting => IsPredictedCarried;

        public bool IsSwinging => swingTime >= 0f;

        public float SwingAmplitude => swingAngle;

        private bool HasPeerLocalPhysicsAuthority => peerLocalPhysicsAuthority;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Resolves components and records the resting constraints and the visual rest pose before
        /// any state change can alter them, then applies the definition's physics.
        /// </summary>
        private void Awake()
        {
            if (!body)
            {
                body = GetComponent<Rigidbody>();
            }

            if (body)
            {
                restingConstraints = body.constraints;
            }

            if (!networkBody)
            {
                networkBody = GetComponent<NetworkRigidbody>();
            }

            peerLocalPhysicsAuthority = GetComponent<DetachedBodyPart>() || GetComponent<NetworkRagdoll>();
            heldInteraction = GetComponent<HeldItemInteraction>();

            // Captured once here. Sway and swing always ease back toward this pose.
            visualRestPosition = HasPresentationVisual ? visual.localPosition : Vector3.zero;
            visualRestRotation = HasPresentationVisual ? visual.localRotation : Quaternion.identity;

            ApplyDefinitionPhysics();
        }

        /// <summary>
        /// Only a separate child counts. A visual that points at the root is treated as having no
        /// visual.
        /// </summary>
        private bool HasPresentationVisual => visual && visual != transform;

        /// <summary>
        /// Registers the item and subscribes to state changes. The immediate refresh applies
        /// collision and layer settings for a state that was already set at spawn.
        /// </summary>
        protected override void OnSpawned()
        {
            if (!liveItems.Contains(this))
            {
                liveItems.Add(this);
            }

            state.onChanged += OnStateChanged;
            RefreshHeldCollision();
        }

        /// <summary>
        /// Unsubscribes, then removes this item and any destroyed entries from the registry.
        /// </summary>
        protected override void OnDespawned()
        {
            state.onChanged -= OnStateChanged;
            liveItems.RemoveAll(item => !item || item == this);
            base.OnDespawned();
        }

        /// <summary>
        /// Removal sits in a finally block, so the item leaves the registry even if the base
        /// teardown throws.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                base.OnDestroy();
            }
            finally
            {
                liveItems.RemoveAll(item => !item || item == this);
            }
        }

        /// <summary>
        /// Any authoritative state replaces a local prediction, so the prediction is dropped first.
        /// Held collision, stowing and drag constraints are then matched to the new state before
        /// listeners are notified.
        /// </summary>
        private void OnStateChanged(PhysicalItemState newState)
        {
            predictedHolder = null;
            predictionExpiresAt = 0f;
            RefreshHeldCollision();

            if (state.value == PhysicalItemState.Free)
            {
                // A free item is made visible and collidable again even if it was stowed when its
                // holder let go.
                SetStowed(false);
            }

            RefreshDragConstraints();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Rejects in this order: the base rules, a missing definition, a locked socket, a player
        /// already holding or carrying this item, full hands, and a different holder on a
        /// single-holder item. Two-player and drag-only items skip that last check so a second
        /// player can join.
        /// </summary>
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason))
            {
                return false;
            }

            if (!definition)
            {
                reason = "Item is not configured.";
                return false;
            }

            if (state.value == PhysicalItemState.Socketed && CurrentSocket && CurrentSocket.IsLocked)
            {
                reason = "Locked in place.";
                return false;
            }

            if (player.HeldItem == this)
            {
                reason = "Already held.";
                return false;
            }

            if (player.CarriesItem(this))
            {
                reason = "Already carried.";
                return false;
            }

            if (player.HeldItem)
            {
                reason = "Hands are full.";
                return false;
            }

            if (primaryHolder.value.HasValue && primaryHolder.value != player.OwnerId &&
                definition.CarryMode != CarryMode.TwoPlayer && definition.CarryMode != CarryMode.DragOnly)
            {
                reason = "Already held.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Exposes the protected check within the assembly. ServerPickup uses it to check again on
        /// the server.
        /// </summary>
        internal bool CanInteractWithPublic(InteractionController player, out string reason)
        {
            return CanInteractWith(player, out reason);
        }

        public override bool CanInteractAt(InteractionController player, Vector3 position, out string reason)
        {
            if (!base.CanInteractAt(player, position, out reason))
            {
                return false;
            }

            if (!definition)
            {
                reason = "Item is not configured.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Non-drag items use the base rule. A drag stays valid only while the player can still
        /// interact, the item is still dragged and held by them, and their grip point is within
        /// emergencyDragDistance of their position.
        /// </summary>
        public override bool CanContinueInteraction(InteractionController player, out string reason)
        {
            if (!definition || definition.CarryMode != CarryMode.DragOnly)
            {
                return base.CanContinueInteraction(player, out reason);
            }

            if (!player || !player.CanStartInteraction || state.value != PhysicalItemState.Dragged ||
                !IsHeldBy(player) || !body)
            {
                reason = "Drag is no longer valid.";
                return false;
            }

            // Picks this player's grip point: the synced primary one, or the secondary one kept in
            // a plain field.
            var hand = body.transform.TransformPoint(primaryHolder.value == player.OwnerId
                ? dragLocalPoint.value
                : dragLocalPointSecondary);
            if (Vector3.Distance(player.transform.position, hand) > emergencyDragDistance)
            {
                reason = "Drag tether exceeded.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Items that are not drag-only are picked up once the interaction completes.
        /// </summary>
        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (definition && definition.CarryMode == CarryMode.DragOnly)
            {
                // Dragging is continuous and begins in OnInteractionStarted.
                return;
            }

            ServerPickup(player);
        }

        /// <summary>
        /// Drag-only items start dragging as soon as the interaction begins, gripped at the ray's
        /// hit point.
        /// </summary>
        protected override void OnInteractionStarted(InteractionController player, Vector3 hitPoint, Rigidbody hitBody)
        {
            if (definition && definition.CarryMode == CarryMode.DragOnly)
            {
                ServerBeginDrag(player, hitPoint);
            }
        }

        protected override void OnInteractionCancelled(InteractionController player)
        {
            // Releasing the drag input drops a dragged item; carried items stay held.
            if (state.value == PhysicalItemState.Dragged && IsHeldBy(player))
            {
                ServerDrop(player);
            }
        }

        #endregion

        #region Server transitions

        /// <summary>
        /// Server only. Checks the player again, frees the item from any socket, then fills the
        /// primary slot. For two-player items, a different player who arrives second fills the
        /// secondary slot instead. Returns false when neither slot can take the player.
        /// </summary>
        internal bool ServerPickup(InteractionController player)
        {
            if (!isServer || !player)
            {
                return false;
            }

            if (!CanInteractWithPublic(player, out _))
            {
                return false;
            }

            var previousSocket = CurrentSocket;
            if (previousSocket)
            {
                // The socket is told to let go before this item clears its own reference.
                previousSocket.ServerRelease(this);
            }

            // Cleared even when no socket was set, so a pickup always starts unmounted.
            socket.value = null;

            if (definition.CarryMode == CarryMode.DragOnly)
            {
                // Drag-only items picked up this way are gripped at the centre of mass, or at the
                // transform origin when there is no body.
                return ServerBeginDrag(player, body ? body.worldCenterOfMass : transform.position);
            }

            if (!primaryHolder.value.HasValue)
            {
                primaryHolder.value = player.OwnerId;
                player.ServerAssignHeldItem(this);
                // A two-player item with one holder is already CoCarried but stays dynamic.
                // DriveCarried leaves it alone until the partner arrives.
                state.value = definition.CarryMode == CarryMode.TwoPlayer
                    ? PhysicalItemState.CoCarried
                    : PhysicalItemState.Carried;
                SetKinematic(definition.CarryMode != CarryMode.TwoPlayer);
                if (previousSocket)
                {
                    // Lifting out of a mount must not reel the rigidbody back
                    // across the room to the central carry point.
                    SnapTo(player.CarryPosition, player.CarryRotation, teleport: true);
                }

                return true;
            }

            // A second, different player completes a two-player carry, and only then is the body
            // made kinematic.
            if (definition.CarryMode == CarryMode.TwoPlayer &&
                !secondaryHolder.value.HasValue && primaryHolder.value != player.OwnerId)
            {
                secondaryHolder.value = player.OwnerId;
                player.ServerAssignHeldItem(this);
                state.value = PhysicalItemState.CoCarried;
                SetKinematic(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drag-only and two-player items allow two simultaneous users, matching the two holder
        /// slots.
        /// </summary>
        protected override int MaxUsers => definition &&
            (definition.CarryMode == CarryMode.DragOnly || definition.CarryMode == CarryMode.TwoPlayer)
                ? 2
                : base.MaxUsers;

        /// <summary>
        /// Server only. The first dragger takes the primary slot and switches the item to Dragged
        /// and dynamic. A second, different dragger fills the secondary slot without changing the
        /// state.
        /// </summary>
        private bool ServerBeginDrag(InteractionController player, Vector3 hitPoint)
        {
            if (!isServer || !body)
            {
                return false;
            }

            // A second player may join the drag; no further joins.
            if (primaryHolder.value.HasValue)
            {
                if (secondaryHolder.value.HasValue || primaryHolder.value == player.OwnerId)
                {
                    return false;
                }

                secondaryHolder.value = player.OwnerId;
                // Stored in the body's space so the hand point moves with the object as it slides
                // and turns.
                dragLocalPointSecondary = body.transform.InverseTransformPoint(hitPoint);
                dragAnchorLocalToSecondary = WorldToDragAnchor(player.transform, hitPoint);
                player.ServerAssignDraggedItem(this);
                return true;
            }

            primaryHolder.value = player.OwnerId;
            state.value = PhysicalItemState.Dragged;
            dragLocalPoint.value = body.transform.InverseTransformPoint(hitPoint);

            // Measured at the moment of grab, relative to the player, so the
            // anchor travels with them as they move and turn.
            dragAnchorLocalToPlayer = WorldToDragAnchor(player.transform, hitPoint);

            player.ServerAssignDraggedItem(this);
            // Made dynamic so the tether's forces can move it. RefreshDragConstraints, called
            // inside, also locks X and Z rotation for the drag.
            SetKinematic(false);
            return true;
        }

        /// <summary>True when this player is one of the (up to two) holders.</summary>
        public bool IsHeldBy(InteractionController player)
        {
            // A null player, or a player whose id matches neither slot, is not a holder.
            return player && (primaryHolder.value == player.OwnerId || secondaryHolder.value == player.OwnerId);
        }

        /// <summary>
        /// Server only, and only for a current holder.
        /// </summary>
        internal void ServerDrop(InteractionController player)
        {
            if (!isServer || !IsHeldBy(player))
            {
                return;
            }

            // Two players dragging one object: letting go of one must NOT release
            // the other's tether. Only drop the whole object when this is the
            // last holder.
            if (state.value == PhysicalItemState.Dragged && HolderCount > 1)
            {
                ServerReleaseOneDragger(player);
                return;
            }

            ReleaseAll();
        }

        /// <summary>
        /// Releases exactly one of two draggers. The one that remains keeps its own grip and anchor
        /// unchanged.
        /// </summary>
        private void ServerReleaseOneDragger(InteractionController player)
        {
            if (secondaryHolder.value == player.OwnerId)
            {
                secondaryHolder.value = null;
                dragLocalPointSecondary = Vector3.zero;
                dragAnchorLocalToSecondary = Vector3.zero;
                player.ServerClearDraggedItem(this);
                return;
            }

            if (primaryHolder.value != player.OwnerId)
            {
                return;
            }

            // The first dragger lets go while a second still holds it: promote the
            // second into the primary tether rather than stranding the object.
            primaryHolder.value = secondaryHolder.value;
            secondaryHolder.value = null;
            dragLocalPoint.value = dragLocalPointSecondary;
            dragAnchorLocalToPlayer = dragAnchorLocalToSecondary;
            dragLocalPointSecondary = Vector3.zero;
            dragAnchorLocalToSecondary = Vector3.zero;
            player.ServerClearDraggedItem(this);
        }

        /// <summary>
        /// Items that cannot be thrown fall back to a drop. Otherwise everything is released first
        /// so the body is dynamic, then the throw is applied as an instant velocity change, so it
        /// does not depend on mass.
        /// </summary>
        internal void ServerThrow(InteractionController player, float heldSeconds, Vector3 direction)
        {
            if (!isServer || !IsHeldBy(player))
            {
                return;
            }

            if (!definition || !definition.CanThrow || !body)
            {
                ServerDrop(player);
                return;
            }

            // Releasing first runs the velocity clamp in SetKinematic, so the impulse added
            // afterwards is not clamped.
            ReleaseAll();

            // The impulse size depends on how long the throw was charged, as the definition
            // defines it.
            var impulse = definition.GetThrowImpulse(heldSeconds);
            body.AddForce(direction.normalized * impulse, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Server only. A dragged item cannot be socketed. Holders are released, the socket is
        /// recorded, and the body is made kinematic and teleported to the snap point.
        /// </summary>
        internal bool ServerSocket(ItemSocket target)
        {
            if (!isServer || !target || state.value == PhysicalItemState.Dragged)
            {
                return false;
            }

            ReleaseHolders();
            socket.value = target;
            state.value = PhysicalItemState.Socketed;
            SetKinematic(true);
            SnapTo(target.SnapPoint.position, target.SnapPoint.rotation, teleport: true);
            return true;
        }

        /// <summary>
        /// Returns a socketed item to free, dynamic physics with no socket reference.
        /// </summary>
        internal void ServerUnsocket()
        {
            if (!isServer || state.value != PhysicalItemState.Socketed)
            {
                return;
            }

            socket.value = null;
            state.value = PhysicalItemState.Free;
            SetKinematic(false);
        }

        /// <summary>
        /// Server only. Items with no swing angle play nothing. Otherwise every observer, the
        /// server included, restarts its swing timer.
        /// </summary>
        public void ServerPlaySwing()
        {
            if (!isServer || swingAngle <= 0f)
            {
                return;
            }

            PlaySwingObserversRpc();
        }

        [ObserversRpc(runLocally: true)]
        private void PlaySwingObserversRpc()
        {
            // A swing that starts mid-swing restarts the curve from zero.
            swingTime = 0f;
        }

        /// <summary>
        /// Clears every holder, the socket and all grip data, and returns the item to free, dynamic
        /// physics. Releasing a drag also stops planar and angular motion and forces network state
        /// to ship for releaseSyncSeconds.
        /// </summary>
        private void ReleaseAll()
        {
            var wasDragged = state.value == PhysicalItemState.Dragged;

            ReleaseHolders();
            socket.value = null;
            state.value = PhysicalItemState.Free;
            dragLocalPoint.value = Vector3.zero;
            dragAnchorLocalToPlayer = Vector3.zero;
            dragLocalPointSecondary = Vector3.zero;
            dragAnchorLocalToSecondary = Vector3.zero;
            SetKinematic(false);

            if (!wasDragged || !body)
            {
                return;
            }

            // Keeps the vertical speed and removes the planar and spin motion built up by the
            // tether.
            body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
            body.angularVelocity = Vector3.zero;

            if (networkBody)
            {
                networkBody.ForceSyncFor(releaseSyncSeconds);
            }
        }

        /// <summary>
        /// Holders are looked up and told to clear both their held and dragged references before
        /// the slots are emptied, because FindHolder needs the ids.
        /// </summary>
        private void ReleaseHolders()
        {
            var primary = FindHolder(primaryHolder.value);
            var secondary = FindHolder(secondaryHolder.value);

            primary?.ServerClearHeldItem(this);
            primary?.ServerClearDraggedItem(this);
            secondary?.ServerClearHeldItem(this);
            secondary?.ServerClearDraggedItem(this);

            primaryHolder.value = null;
            secondaryHolder.value = null;
        }

        /// <summary>
        /// Finds the live player whose owner matches the id. Returns null when the id is empty or
        /// no live player has it.
        /// </summary>
        private static InteractionController FindHolder(PlayerID? id)
        {
            if (!id.HasValue)
            {
                return null;
            }

            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (player.owner == id.Value)
                {
                    return player.GetComponent<InteractionController>();
                }
            }

            return null;
        }

        #endregion

        #region Prediction

        /// <summary>
        /// Client only, for a free item that no peer-local component owns. Marks the local player
        /// as carrying it, so FixedUpdate moves it this frame. The next synced state change or the
        /// expiry ends the prediction.
        /// </summary>
        public void PredictCarriedBy(InteractionController holder, float seconds)
        {
            if (isServer || !holder || state.value != PhysicalItemState.Free)
            {
                return;
            }

            if (HasPeerLocalPhysicsAuthority)
            {
                return;
            }

            predictedHolder = holder;
            // Durations below 0.05 seconds are raised to 0.05.
            predictionExpiresAt = Time.time + Mathf.Max(0.05f, seconds);
            StateChanged?.Invoke();
        }

        private InteractionController PredictedHolder => IsPredictedCarried ? predictedHolder : null;

        /// <summary>
        /// Read on every physics step. Once the time runs out or the state leaves Free, reading it
        /// clears the prediction, refreshes collision and raises StateChanged.
        /// </summary>
        private bool IsPredictedCarried
        {
            get
            {
                if (!predictedHolder)
                {
                    return false;
                }

                if (Time.time < predictionExpiresAt && state.value == PhysicalItemState.Free)
                {
                    return true;
                }

                ClearPrediction();
                return false;
            }
        }

        /// <summary>
        /// Returns early when nothing is predicted, so StateChanged fires only when a prediction
        /// actually ends.
        /// </summary>
        private void ClearPrediction()
        {
            if (!predictedHolder)
            {
                return;
            }

            predictedHolder = null;
            predictionExpiresAt = 0f;
            RefreshHeldCollision();
            StateChanged?.Invoke();
        }

        #endregion

        #region Drive (server)

        /// <summary>
        /// Ticks release clearance first, on every peer. Carried or predicted items are driven
        /// toward the carry anchor and socketed items are held on the snap point. The drag tether
        /// and its release checks run only on the server.
        /// </summary>
        private void FixedUpdate()
        {
            TickReleaseClearance();

            if (!body)
            {
                return;
            }

            if (state.value is PhysicalItemState.Carried or PhysicalItemState.CoCarried || IsPredictedCarried)
            {
                DriveCarried();
                return;
            }

            if (state.value == PhysicalItemState.Socketed && CurrentSocket)
            {
                // Peers that simulate this body locally keep driving it themselves.
                if (!isServer && HasPeerLocalPhysicsAuthority)
                {
                    return;
                }

                // Kept on the snap point every physics step, with velocities zeroed.
                SnapTo(CurrentSocket.SnapPoint.position, CurrentSocket.SnapPoint.rotation, false);
                return;
            }

            // From here on, only the server simulates free and dragged items.
            if (!isServer)
            {
                return;
            }

            if (state.value == PhysicalItemState.Dragged)
            {
                var holder = FindHolder(primaryHolder.value);
                var hand = body.transform.TransformPoint(dragLocalPoint.value);

                // Losing the primary holder, or stretching past emergencyDragDistance, ends the
                // drag for both draggers.
                if (!holder || Vector3.Distance(holder.transform.position, hand) > emergencyDragDistance)
                {
                    ReleaseAll();
                    return;
                }

                // The drag also ends when the definition asks for it and the grip point falls
                // outside DragLookAwayAngle of the player's view, measured from the interaction
                // origin.
                if (definition && definition.CancelDragOnLookAway &&
                    Vector3.Angle(holder.LookDirection, hand - holder.InteractionOrigin) >
                    definition.DragLookAwayAngle)
                {
                    ReleaseAll();
                    return;
                }

                // The target is the point the player is holding the object at --
                // and it travels with them as they turn.
                ApplyDragTether(holder, dragLocalPoint.value, dragAnchorLocalToPlayer);

                // A second dragger pulls with its own tether, and the two accelerations add up on
                // the same body.
                var dragger = FindHolder(secondaryHolder.value);
                if (dragger)
                {
                    ApplyDragTether(dragger, dragLocalPointSecondary, dragAnchorLocalToSecondary);
                }
            }
        }

        /// <summary>
        /// Applies a planar spring-damper acceleration toward the anchor that moves with the
        /// dragger. The relative velocity subtracts the anchor's own motion, including the sweep
        /// from the player's turning. The result is clamped to maximumDragForce: an offset of 1 m
        /// at rest gives 30 m/s², while 2 m would give 60 and is capped at 45. It is applied at the
        /// grip's horizontal position but at centre-of-mass height.
        /// </summary>
        private void ApplyDragTether(InteractionController dragger, Vector3 localPoint, Vector3 anchorLocal)
        {
            var hand = body.transform.TransformPoint(localPoint);
            var anchor = DragAnchorToWorld(dragger.transform, anchorLocal);
            // The vertical difference is projected out, so the tether never lifts the item or
            // presses it down.
            var offset = Vector3.ProjectOnPlane(anchor - hand, Vector3.up);
            var anchorVelocity = RagdollHandle.AnchorVelocity(dragger.PlanarVelocity, dragger.YawDegreesPerSecond,
                anchor - dragger.transform.position);
            var relativeVelocity = Vector3.ProjectOnPlane(body.GetPointVelocity(hand) - anchorVelocity, Vector3.up);
            var acceleration = Vector3.ClampMagnitude(offset * dragSpring - relativeVelocity * dragDamping,
                maximumDragForce);
            var applyAt = new Vector3(hand.x, body.worldCenterOfMass.y, hand.z);
            body.AddForceAtPosition(acceleration, applyAt, ForceMode.Acceleration);
        }

        /// <summary>
        /// Moves the target ahead by the anchor's velocity times followLead / followSharpness,
        /// cancelling most of the trail left by the exponential follow. With two carriers, their
        /// two anchor velocities are averaged. For example, an anchor moving at 6 m/s with lead
        /// 0.85 and sharpness 24 leads by about 0.21 m.
        /// </summary>
        private Vector3 LeadTarget(Vector3 anchor, InteractionController first, InteractionController second)
        {
            if (followLead <= 0f || !first)
            {
                return anchor;
            }

            var velocity = RagdollHandle.AnchorVelocity(first.PlanarVelocity, first.YawDegreesPerSecond,
                anchor - first.transform.position);
            if (second)
            {
                velocity = (velocity + RagdollHandle.AnchorVelocity(second.PlanarVelocity,
                    second.YawDegreesPerSecond, anchor - second.transform.position)) * 0.5f;
            }

            return anchor + velocity * (followLead / Mathf.Max(1f, followSharpness));
        }

        /// <summary>
        /// Runs on every peer each physics step for a carried or predicted item. On the server,
        /// losing the holder or carriers drifting too far apart releases the item. A holder with
        /// another slot active stows it. Otherwise the body eases toward the led carry anchor and
        /// the holders' look direction.
        /// </summary>
        private void DriveCarried()
        {
            // Until the server confirms a holder, a client falls back to its predicted holder.
            var holder = FindHolder(primaryHolder.value) ?? PredictedHolder;
            var partner = FindHolder(secondaryHolder.value);

            if (!holder)
            {
                if (isServer)
                {
                    ReleaseAll();
                }

                return;
            }

            if (!definition)
            {
                return;
            }

            // A two-player item with one carrier stays loose. The server releases it if it is more
            // than MaximumCarrierSeparation from that carrier's anchor.
            if (definition.CarryMode == CarryMode.TwoPlayer && !partner)
            {
                if (isServer && Vector3.Distance(transform.position, holder.CarryPosition) >
                    definition.MaximumCarrierSeparation)
                {
                    ReleaseAll();
                }

                return;
            }

            // Prediction skips the slot check, so a predicted item is never stowed.
            var stowed = !holder.IsActiveSlotItem(this) && !IsPredictedCarried;
            SetStowed(stowed);
            if (stowed)
            {
                return;
            }

            var target = partner ? (holder.CarryPosition + partner.CarryPosition) * 0.5f : holder.CarryPosition;
            // Two carriers share the midpoint of their anchors and a halfway blend of their look
            // directions.
            var look = partner ? Vector3.Slerp(holder.LookDirection, partner.LookDirection, 0.5f) : holder.LookDirection;

            if (partner && Vector3.Distance(holder.CarryPosition, partner.CarryPosition) >
                definition.MaximumCarrierSeparation)
            {
                if (isServer)
                {
                    ReleaseAll();
                }

                return;
            }

            // A look direction shorter than 0.1 falls back to the current forward, so LookRotation
            // never gets a near-zero vector.
            var rotation = Quaternion.LookRotation(look.sqrMagnitude > 0.01f ? look : transform.forward, Vector3.up);

            // Clients whose peer-local component owns this body stop here, after the separation
            // checks have run.
            if (!isServer && HasPeerLocalPhysicsAuthority)
            {
                return;
            }

            target = LeadTarget(target, holder, partner);
            // Frame-rate independent blend: the same fraction of the gap closes per second
            // whatever the fixed step is.
            var blend = 1f - Mathf.Exp(-followSharpness * Time.fixedDeltaTime);
            body.MovePosition(Vector3.Lerp(body.position, target, blend));
            body.MoveRotation(Quaternion.Slerp(body.rotation, rotation, blend));
        }

        /// <summary>
        /// Uses the player's full transform, so the anchor follows their position and turns with
        /// their yaw.
        /// </summary>
        private static Vector3 WorldToDragAnchor(Transform player, Vector3 worldPoint)
        {
            return player.InverseTransformPoint(worldPoint);
        }

        private static Vector3 DragAnchorToWorld(Transform player, Vector3 localAnchor)
        {
            return player.TransformPoint(localAnchor);
        }

        #endregion

        #region Physics state

        /// <summary>
        /// Sets the flag on the network rigidbody when one exists and no peer component owns the
        /// body. Otherwise the raw body is set, except on clients where a peer component owns it.
        /// Going dynamic reapplies the definition's physics, caps velocity inherited from a
        /// kinematic carry, and wakes the body.
        /// </summary>
        private void SetKinematic(bool value)
        {
            var wasKinematic = body.isKinematic;

            if (networkBody && !HasPeerLocalPhysicsAuthority)
            {
                networkBody.isKinematic = value;
            }
            else if (isServer || !HasPeerLocalPhysicsAuthority)
            {
                body.isKinematic = value;
            }

            // Callers set the state before calling this, so the collision and constraint refreshes
            // see the new state.
            RefreshHeldCollision();
            RefreshDragConstraints();

            if (value)
            {
                return;
            }

            ApplyDefinitionPhysics();

            if (wasKinematic && definition)
            {
                // Velocity inherited from kinematic driving is capped at MaximumThrowImpulse, the
                // same bound the definition sets for throws.
                body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, definition.MaximumThrowImpulse);
                if (definition.UseConfiguredPhysics)
                {
                    body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity,
                        definition.MaximumAngularVelocity);
                }
            }

            body.WakeUp();
        }

        /// <summary>
        /// Toggles every renderer and collider in the hierarchy, inactive ones included. Does
        /// nothing when the flag already matches.
        /// </summary>
        private void SetStowed(bool stowed)
        {
            if (isStowed == stowed)
            {
                return;
            }

            isStowed = stowed;

            foreach (var childRenderer in GetComponentsInChildren<Renderer>(true))
            {
                if (childRenderer)
                {
                    childRenderer.enabled = !stowed;
                }
            }

            foreach (var childCollider in GetComponentsInChildren<Collider>(true))
            {
                if (childCollider)
                {
                    childCollider.enabled = !stowed;
                }
            }
        }

        /// <summary>
        /// Restores collisions with the former holders once the deadline passes or their bounds
        /// stop overlapping this item's, whichever comes first.
        /// </summary>
        private void TickReleaseClearance()
        {
            if (releasedHolders == null)
            {
                return;
            }

            if (Time.time < releaseClearDeadline && StillOverlapsReleasedHolder())
            {
                return;
            }

            SetIgnoreHolders(releasedHolders, false);
            releasedHolders = null;
        }

        /// <summary>
        /// Bounds are axis-aligned boxes, so overlap can be reported while the shapes themselves
        /// are apart, which keeps the ignoring a little longer.
        /// </summary>
        private bool StillOverlapsReleasedHolder()
        {
            var colliders = GetComponentsInChildren<Collider>(true);
            foreach (var holder in releasedHolders)
            {
                if (!holder || !holder.enabled)
                {
                    continue;
                }

                foreach (var own in colliders)
                {
                    if (own && own.enabled && own.bounds.Intersects(holder.bounds))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the layer and collision ignoring to whether the item is carried. While held, its
        /// colliders ignore the holders' colliders. When the hold ends, that set moves to
        /// releasedHolders, so the ignoring lasts until TickReleaseClearance lifts it.
        /// </summary>
        private void RefreshHeldCollision()
        {
            if (state.value != PhysicalItemState.Carried && state.value != PhysicalItemState.CoCarried)
            {
                SetStowed(false);
            }

            if (!body)
            {
                return;
            }

            var held = state.value is PhysicalItemState.Carried or PhysicalItemState.CoCarried;

            // Collision detection is switched back on for every rigidbody in the hierarchy on each
            // refresh.
            heldBodies = GetComponentsInChildren<Rigidbody>(true);
            foreach (var heldBody in heldBodies)
            {
                if (heldBody && !heldBody.detectCollisions)
                {
                    heldBody.detectCollisions = true;
                }
            }

            ApplyCarriedLayer(held);

            var holders = held ? HolderColliders() : null;
            // An unchanged holder set needs no IgnoreCollision calls.
            if (SameSet(ignoredHolders, holders))
            {
                return;
            }

            // The hold has ended: any older released set is restored now, and the set that just
            // ended starts a clearance window of ReleaseClearSeconds.
            if (!held && ignoredHolders != null)
            {
                SetIgnoreHolders(releasedHolders, false);
                releasedHolders = ignoredHolders;
                releaseClearDeadline = Time.time + ReleaseClearSeconds;
            }
            else
            {
                SetIgnoreHolders(ignoredHolders, false);
            }

            ignoredHolders = holders;
            // Null sets are skipped, so a free item is left with no ignored holders.
            SetIgnoreHolders(ignoredHolders, true);
        }

        /// <summary>
        /// Gathers the collider on each holder's own object, at most two. Returns null when none
        /// are found, so the result compares equal to a free item's set.
        /// </summary>
        private Collider[] HolderColliders()
        {
            var primary = FindHolder(primaryHolder.value);
            var secondary = FindHolder(secondaryHolder.value);
            var colliders = new List<Collider>(2);

            if (primary)
            {
                var primaryCollider = primary.GetComponent<Collider>();
                if (primaryCollider)
                {
                    colliders.Add(primaryCollider);
                }
            }

            if (secondary)
            {
                var secondaryCollider = secondary.GetComponent<Collider>();
                if (secondaryCollider)
                {
                    colliders.Add(secondaryCollider);
                }
            }

            return colliders.Count > 0 ? colliders.ToArray() : null;
        }

        /// <summary>
        /// Moves the whole hierarchy, inactive objects included, onto the carried layer and back.
        /// Each object's own layer is recorded, so mixed layers are restored exactly.
        /// </summary>
        private void ApplyCarriedLayer(bool held)
        {
            if (carriedLayer < 0)
            {
                carriedLayer = LayerMask.NameToLayer(CarriedLayerName);
            }

            // With no carried layer in the project, nothing changes. When held equals
            // layerApplied, the hierarchy is already on the right layer.
            if (carriedLayer < 0 || held == layerApplied)
            {
                return;
            }

            layerApplied = held;

            if (held)
            {
                var children = GetComponentsInChildren<Transform>(true);
                layeredObjects = children;
                restoredLayers = new int[children.Length];
                for (var i = 0; i < children.Length; i++)
                {
                    restoredLayers[i] = children[i].gameObject.layer;
                    children[i].gameObject.layer = carriedLayer;
                }

                return;
            }

            if (layeredObjects == null)
            {
                return;
            }

            // Objects destroyed while carried are skipped.
            for (var i = 0; i < layeredObjects.Length; i++)
            {
                if (layeredObjects[i])
                {
                    layeredObjects[i].gameObject.layer = restoredLayers[i];
                }
            }

            layeredObjects = null;
            restoredLayers = null;
        }

        /// <summary>
        /// Compares by reference and is order-sensitive. HolderColliders always adds the primary
        /// before the secondary, so an unchanged holder pair compares equal.
        /// </summary>
        private static bool SameSet(Collider[] first, Collider[] second)
        {
            if (first == null && second == null)
            {
                return true;
            }

            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }

            for (var i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ignores or restores collision between each enabled holder collider and each enabled
        /// collider in this hierarchy. Disabled colliders are left unchanged.
        /// </summary>
        private void SetIgnoreHolders(Collider[] holders, bool ignore)
        {
            if (holders == null)
            {
                return;
            }

            var colliders = GetComponentsInChildren<Collider>(true);
            foreach (var holder in holders)
            {
                if (!holder || !holder.enabled)
                {
                    continue;
                }

                foreach (var own in colliders)
                {
                    if (own && own.enabled)
                    {
                        Physics.IgnoreCollision(own, holder, ignore);
                    }
                }
            }
        }

        /// <summary>
        /// Dragging adds X and Z rotation locks to the resting constraints, so the item can only
        /// turn about the vertical. Every other state returns to the resting set.
        /// </summary>
        private void RefreshDragConstraints()
        {
            if (!body)
            {
                return;
            }

            var constraints = state.value == PhysicalItemState.Dragged
                ? restingConstraints | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ
                : restingConstraints;

            if (body.constraints != constraints)
            {
                body.constraints = constraints;
            }
        }

        /// <summary>
        /// Does nothing unless the definition opts into configured physics. It then copies the
        /// definition's free-body damping, spin limit, collision mode and solver counts, plus the
        /// rotation correction on the network body.
        /// </summary>
        private void ApplyDefinitionPhysics()
        {
            if (!definition || !definition.UseConfiguredPhysics || !body)
            {
                return;
            }

            body.linearDamping = definition.FreeLinearDamping;
            body.angularDamping = definition.FreeAngularDamping;
            body.maxAngularVelocity = definition.MaximumAngularVelocity;
            body.collisionDetectionMode = definition.FreeCollisionDetection;
            body.solverIterations = definition.SolverIterations;
            body.solverVelocityIterations = definition.SolverVelocityIterations;

            if (networkBody)
            {
                networkBody.rotationCorrection = definition.ReceiverRotationCorrection;
            }
        }

        /// <summary>
        /// Uses the network body's teleport when teleport is requested and a network body exists.
        /// Otherwise it writes the pose straight to the body. Velocities are zeroed and the visual
        /// eased toward rest, about 30% per 0.02 s step at rate 18.
        /// </summary>
        private void SnapTo(Vector3 position, Quaternion rotation, bool teleport)
        {
            if (teleport && networkBody)
            {
                networkBody.TeleportTo(position, rotation);
            }
            else
            {
                body.position = position;
                body.rotation = rotation;
            }

            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;

            if (HasPresentationVisual)
            {
                visual.localPosition = Vector3.Lerp(visual.localPosition, visualRestPosition,
                    1f - Mathf.Exp(-18f * Time.fixedDeltaTime));
            }
        }

        #endregion

        #region Presentation

        /// <summary>
        /// Each rendered frame, pins a socketed item to its snap point by writing both the body and
        /// the transform, then updates the visual.
        /// </summary>
        private void LateUpdate()
        {
            if (!body)
            {
                return;
            }

            if (state.value == PhysicalItemState.Socketed && CurrentSocket)
            {
                var snapPoint = CurrentSocket.SnapPoint;
                body.position = snapPoint.position;
                body.rotation = snapPoint.rotation;
                transform.SetPositionAndRotation(snapPoint.position, snapPoint.rotation);
            }

            UpdatePredictedVisual();
        }

        /// <summary>
        /// Works in unscaled time. Advances the swing timer and, while carried, adds a sway offset
        /// that opposes the anchor's motion. Then it eases position toward rest plus carryOffset,
        /// and rotation toward rest plus carryTilt plus the swing angle.
        /// </summary>
        private void UpdatePredictedVisual()
        {
            if (!HasPresentationVisual)
            {
                return;
            }

            var deltaTime = Time.unscaledDeltaTime;
            var swing = 0f;

            if (swingAngle > 0f && swingTime >= 0f && deltaTime > 0f)
            {
                swingTime += deltaTime;
                swing = SwingAngleAt(swingTime, swingSeconds, swingAngle);
                // The swing ends after swingSeconds, but never under 0.05 s, matching the floor in
                // SwingAngleAt.
                if (swingTime >= Mathf.Max(0.05f, swingSeconds))
                {
                    swingTime = -1f;
                }
            }

            var carried = state.value is PhysicalItemState.Carried or PhysicalItemState.CoCarried;
            // The rest targets include the carry offset and tilt only while carried. Free and
            // socketed items ease back to the authored pose.
            var restPosition = carried ? visualRestPosition + carryOffset : visualRestPosition;
            var restRotation = carried ? visualRestRotation * Quaternion.Euler(carryTilt) : visualRestRotation;

            if (deltaTime > 0f && carried)
            {
                var holder = FindHolder(primaryHolder.value);
                if (holder)
                {
                    var anchor = holder.CarryPosition;
                    // Anchor velocity comes from frame-to-frame displacement. The first carried
                    // frame uses zero.
                    var anchorVelocity = hasPreviousAnchor
                        ? (anchor - previousAnchorPosition) / deltaTime
                        : Vector3.zero;
                    previousAnchorPosition = anchor;
                    hasPreviousAnchor = true;

                    // Heavier items sway more. A MovementMultiplier of 0.6 gives heaviness 0.4 and
                    // a factor of 0.75, against 0.35 for an item that does not slow its carrier.
                    var heaviness = definition ? Mathf.Clamp01(1f - definition.MovementMultiplier) : 0f;
                    // The sway opposes the anchor's motion and is converted into the item root's
                    // local space.
                    var sway = transform.InverseTransformDirection(
                                   Vector3.ClampMagnitude(-anchorVelocity, maximumSwaySpeed)) *
                               (swayPerUnitSpeed * (0.35f + heaviness));
                    // The sway is pushed into the visual each frame, scaled by deltaTime and
                    // swaySharpness, while the recovery lerp pulls it back. The two settle into an
                    // offset that grows with speed.
                    visual.localPosition += Vector3.ClampMagnitude(sway, maximumSway) * deltaTime * swaySharpness;
                }
            }
            else
            {
                // Resetting the flag keeps a stale anchor from producing a velocity spike when
                // carrying resumes.
                hasPreviousAnchor = false;
            }

            visual.localPosition = Vector3.Lerp(visual.localPosition, restPosition,
                1f - Mathf.Exp(-swayRecovery * deltaTime));
            visual.localRotation = Quaternion.Slerp(visual.localRotation,
                restRotation * Quaternion.AngleAxis(swing, swingAxis),
                1f - Mathf.Exp(-swaySharpness * deltaTime));
        }

        /// <summary>
        /// Three-phase swing curve over progress 0 to 1: a sine wind-up back to -35% of the
        /// amplitude by 0.25, a cosine-eased drive to full amplitude by 0.6, then a cosine settle
        /// to zero at 1. With amplitude 40: 0.25 gives -14, 0.6 gives 40, 0.8 gives about 28.3, and
        /// 1 gives 0.
        /// </summary>
        public static float SwingOffset(float progress, float amplitude)
        {
            var t = Mathf.Clamp01(progress);

            if (t <= WindUpEnd)
            {
                var windUp = t / WindUpEnd;
                return -amplitude * WindUpFraction * Mathf.Sin(windUp * Mathf.PI * 0.5f);
            }

            if (t <= DriveEnd)
            {
                var drive = (t - WindUpEnd) / (DriveEnd - WindUpEnd);
                var eased = 1f - Mathf.Cos(drive * Mathf.PI * 0.5f);
                return Mathf.Lerp(-amplitude * WindUpFraction, amplitude, eased);
            }

            var settle = (t - DriveEnd) / (1f - DriveEnd);
            return amplitude * Mathf.Cos(settle * Mathf.PI * 0.5f);
        }

        /// <summary>
        /// A negative elapsed time means no swing and returns 0. The duration is floored at 0.05 s
        /// before dividing.
        /// </summary>
        public static float SwingAngleAt(float elapsed, float seconds, float amplitude)
        {
            if (elapsed < 0f)
            {
                return 0f;
            }

            return SwingOffset(elapsed / Mathf.Max(0.05f, seconds), amplitude);
        }

        #endregion
    }
}
