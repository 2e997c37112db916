/*
 * Runs one player's interactions with the world and the synced inventory. On the owning client,
 * Update sphere-casts from the aim point each frame to build sorted main and secondary options,
 * reads input, and sends server RPCs. Those RPCs start, cancel, release, push, stow or draw. The
 * server re-checks sender, aim and hit point, keeps the authoritative activeTarget ticking, and
 * writes the synced hand, slots, dragged item, station and movement limits. A TargetRpc tells the
 * owner when its interaction ends. OnSpawned subscribes to the synced values and OnDespawned
 * unsubscribes and, on the server, lets go of everything held.
 */
using Gameplay;
using PurrNet;
using PurrNet.Transports;
using Physical;
using Player;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;

namespace Interaction
{
    [Preserve]
    public sealed class InteractionController : NetworkBehaviour
    {
        /// <summary>
        /// Reach and sphereRadius shape the sphere cast used both for the owner's option gathering
        /// and for the server's re-cast in TryValidateInteractionHit, which accepts points up to
        /// reach + sphereRadius away.
        /// </summary>
        [SerializeField, Min(0.5f)] float reach = 3f;
        [SerializeField, Min(0f)] float sphereRadius = 0.12f;
        [SerializeField] LayerMask interactionMask = ~0;
        [SerializeField] PlayerMotor motor;
        [SerializeField] NetworkPlayer networkPlayer;
        [SerializeField] PlayerPresentation presentation;
        [SerializeField] NetworkDismemberment dismemberment;
        [SerializeField] Transform aim;
        [SerializeField] Transform carryAnchor;
        /// <summary>
        /// Written only on the server, from the value ServerTick reports, and reset to 0 whenever
        /// no interaction is active; clients see it through ProgressChanged.
        /// </summary>
        [SerializeField] SyncVar<float> progress = new(0f);

        [Tooltip("Inventory slots. The selected slot is what is in hand; the rest are stowed.")]
        [SerializeField, Range(1, 8)] int slotCount = 4;
        [Tooltip("Tags this carrier offers, matched against an item's stow restrictions. Individual games decide what the tags mean.")]
        [SerializeField] List<ItemTag> carrierTags = new();
        /// <summary>
        /// The initial length of 4 is replaced in OnSpawned by slotCount, clamped to at least 1, on
        /// the server.
        /// </summary>
        [SerializeField] SyncArray<NetworkIdentity> slots = new(4);

        [Tooltip("Which slot the held item came out of, or -1 if it was picked up from the world. Pressing an occupied slot sends the held item back here rather than blindly swapping.")]
        [SerializeField] SyncVar<sbyte> heldOriginSlot = new(-1);
        /// <summary>
        /// The in-hand item lives here and not in slots: stowing clears this before filling a slot,
        /// and drawing empties the slot before filling this, so the shown code never lists an item
        /// in both.
        /// </summary>
        [SerializeField] SyncVar<NetworkIdentity> heldItem = new();
        [SerializeField] SyncVar<NetworkIdentity> draggedItem = new();
        [SerializeField] SyncVar<NetworkIdentity> workstation = new();
        /// <summary>
        /// These four limits are written only by RecalculateConstraints on the server and applied
        /// to the motor by the owner in Update.
        /// </summary>
        [SerializeField] SyncVar<bool> controlLocked = new();
        [SerializeField] SyncVar<float> movementMultiplier = new(1f);
        [SerializeField] SyncVar<bool> sprintAllowed = new(true);
        [SerializeField] SyncVar<bool> jumpAllowed = new(true);

        /// <summary>
        /// Options holds at most one entry per target, keeping that target's nearest hit;
        /// mainOptions and secondaryOptions are the channel split of it, minus drag targets while
        /// something is in hand.
        /// </summary>
        readonly List<InteractionOption> options = new();
        readonly List<InteractionOption> mainOptions = new();
        readonly List<InteractionOption> secondaryOptions = new();
        readonly List<Collider> pushColliders = new();
        /// <summary>
        /// Shared cast buffer for RefreshOptions and TryValidateInteractionHit; SphereCastNonAlloc
        /// fills at most these 16 entries and reports no more.
        /// </summary>
        readonly RaycastHit[] targetHits = new RaycastHit[16];

        /// <summary>
        /// Lets one scroll gesture move one slot; it is re-armed only once the scroll value falls
        /// back under the deadzone.
        /// </summary>
        bool slotScrollArmed = true;
        InputAction mainInteract;
        InputAction secondaryInteract;
        InputAction releaseItemAction;
        InputAction slotScrollAction;
        InputAction reloadAction;
        InputAction holsterAction;
        InputAction[] slotActions;
        /// <summary>
        /// Server-side authoritative interaction; it is only ever set inside RequestBeginServerRpc,
        /// so it stays null on a pure client.
        /// </summary>
        NetworkInteraction activeTarget;
        /// <summary>
        /// Owner-side record of the interaction the player is holding a button for; localChannel
        /// lets releasing the other button leave it running.
        /// </summary>
        NetworkInteraction localTarget;
        InteractionChannel localChannel;
        /// <summary>
        /// Client press time, on unscaled time, feeds the charge display; the server keeps its own
        /// press time and item in the two fields below and judges the throw from those.
        /// </summary>
        float releasePressedAt;
        bool releaseArmed;
        NetworkIdentity serverReleaseItem;
        float serverReleasePressedAt;
        bool ragdollLocked;
        bool lifeLocked;
        /// <summary>
        /// Re-entry guard for ServerDropItemsNeedingLostHands while it drops items.
        /// </summary>
        bool droppingUnholdable;
        /// <summary>
        /// Limits from dragging a body, set by ServerSetBodyDrag and folded into
        /// RecalculateConstraints.
        /// </summary>
        float bodyDragMultiplier = 1f;
        bool bodyDragSprintAllowed = true;
        /// <summary>
        /// The client's checked aim, valid only while RequestBeginServerRpc runs, so ActionOrigin
        /// and ActionDirection report it during ServerBegin and fall back to live values at all
        /// other times.
        /// </summary>
        bool serverActionAimValid;
        Vector3 serverActionOrigin;
        Vector3 serverActionDirection;
        /// <summary>
        /// Compared squared: a requested origin more than 1.5 m from the server's InteractionOrigin
        /// (2.25 squared) is refused.
        /// </summary>
        const float MaximumActionOriginError = 1.5f;
        /// <summary>
        /// Used both as the collider distance in IsPushContact and as the reach tolerance passed to
        /// the motor.
        /// </summary>
        const float MaximumPushContactError = 0.6f;
        const float ScrollDeadzone = 0.01f;

        public event Action OptionsChanged;
        public event Action PromptStateChanged;
        public event Action ProgressChanged;
        internal event Action<NetworkInteraction, bool> InteractionFinished;
        public IReadOnlyList<InteractionOption> CurrentOptions => options;
        public IReadOnlyList<InteractionOption> MainOptions => mainOptions;
        public IReadOnlyList<InteractionOption> SecondaryOptions => secondaryOptions;

        [Tooltip("How long an optimistic local pickup is allowed to stand before it heals itself. Needs to cover a round trip; too long and a refused pickup sticks to the hand.")]
        [SerializeField, Range(0.1f, 1f)] float pickupPredictionSeconds = 0.5f;
        public float Progress => progress.value;
        public PhysicalItem HeldItem => heldItem.value as PhysicalItem;

        public bool HandsFree => !HeldItem;
        public int HeldOriginSlot => heldOriginSlot.value;
        /// <summary>
        /// Reports at least 1 even before the server has sized the array.
        /// </summary>
        public int SlotCount => Mathf.Max(1, slots.Length);
        public event Action InventoryChanged;

        public PhysicalItem SlotItem(int index)
        {
            // Out-of-range indexes and identities that are not a PhysicalItem both give null.
            return index >= 0 && index < slots.Length ? slots[index] as PhysicalItem : null;
        }

        public bool IsActiveSlotItem(PhysicalItem item)
        {
            // True only for the item in hand, not for one stowed in a slot.
            return item && HeldItem == item;
        }

        public bool HoldsItem(PhysicalItem item)
        {
            // Looks only through the stowed slots; CarriesItem also covers the hand.
            if (!item)
                return false;
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] == item)
                    return true;
            return false;
        }

        public bool HasFreeSlot => FirstFreeSlot() >= 0;

        /// <summary>
        /// Ragdoll handles and drag-only items; RefreshOptions holds these back while anything is
        /// in hand.
        /// </summary>
        static bool IsDragTarget(NetworkInteraction target)
        {
            return target is RagdollHandle || (target is PhysicalItem item && item.Definition && item.Definition.CarryMode == CarryMode.DragOnly);
        }

        public int FirstFreeSlot()
        {
            // Lowest empty index, e.g. slots [A, empty, B, empty] give 1; a full inventory gives
            // -1.
            for (int i = 0; i < slots.Length; i++)
                if (!SlotItem(i))
                    return i;
            return -1;
        }

        public bool CarriesItem(PhysicalItem item)
        {
            return item && (HeldItem == item || HoldsItem(item));
        }

        public PhysicalItem DraggedItem => draggedItem.value as PhysicalItem;
        public bool IsLocalOwner => isOwner;
        public OccupiedStation CurrentStation => workstation.value as OccupiedStation;
        public Workstation CurrentWorkstation => workstation.value as Workstation;
        public PlayerID? OwnerId => owner;
        /// <summary>
        /// Checked on the server before a begin or a push; sitting at a station blocks both.
        /// </summary>
        public bool CanStartInteraction => !lifeLocked && !controlLocked.value && CurrentStation == null;
        /// <summary>
        /// Without a dismemberment component the player counts as having both hands.
        /// </summary>
        public int AvailableHands => dismemberment ? dismemberment.AvailableHands : 2;
        /// <summary>
        /// Without an aim transform the origin is 1.6 units above the root.
        /// </summary>
        public Vector3 InteractionOrigin => aim ? aim.position : transform.position + Vector3.up * 1.6f;
        public Vector3 LookDirection => networkPlayer ? networkPlayer.LookDirection : transform.forward;
        /// <summary>
        /// Prefers the networked player's authoritative values, then the local motor, then zero.
        /// </summary>
        public Vector3 PlanarVelocity => networkPlayer
            ? networkPlayer.AuthoritativePlanarVelocity
            : motor ? motor.PlanarVelocity : Vector3.zero;
        public float YawDegreesPerSecond => networkPlayer
            ? networkPlayer.AuthoritativeYawDegreesPerSecond
            : motor ? motor.YawDegreesPerSecond : 0f;
        public Transform CarryAnchor => carryAnchor ? carryAnchor : transform;
        public Quaternion CarryRotation
        {
            get
            {
                Vector3 direction = LookDirection;
                // A look direction shorter than 0.01 (0.0001 squared) would give LookRotation
                // nothing to face, so the body's forward is used.
                return Quaternion.LookRotation(direction.sqrMagnitude > 0.0001f ? direction : transform.forward, Vector3.up);
            }
        }

        public Vector3 CarryPosition
        {
            get
            {
                // With both transforms present, the anchor's offset is measured in aim space and
                // re-applied along the look direction, so the carried point follows the look
                // rather than the aim transform's own rotation.
                if (!aim || !carryAnchor)
                    return CarryAnchor.position;
                return ResolveCarryPosition(
                    InteractionOrigin,
                    LookDirection,
                    aim.InverseTransformPoint(carryAnchor.position));
            }
        }

        /// <summary>
        /// Both fall back to live aim whenever serverActionAimValid is false.
        /// </summary>
        public Vector3 ActionOrigin => serverActionAimValid ? serverActionOrigin : InteractionOrigin;
        public Vector3 ActionDirection => serverActionAimValid ? serverActionDirection : LookDirection;

        public static Vector3 ResolveCarryPosition(
            Vector3 origin,
            Vector3 lookDirection,
            Vector3 localOffset)
        {
            // Example: origin (0,1.6,0), look along +Z, offset (0.3,-0.2,0.6) gives (0.3,1.4,0.6);
            // a near-zero look falls back to world forward.
            Vector3 forward = lookDirection.sqrMagnitude > 0.0001f
                ? lookDirection
                : Vector3.forward;
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            return origin + rotation * localOffset;
        }

        /// <summary>
        /// These two reflect the owner's pressed interaction; HasAuthoritativeInteraction is only
        /// meaningful on the server, where activeTarget is set.
        /// </summary>
        public bool IsHoldingInteraction => localTarget;
        public NetworkInteraction ActiveInteraction => localTarget;
        public bool HasAuthoritativeInteraction => activeTarget;
        public FirearmInteraction ReloadingFirearm
        {
            get
            {
                if (!HeldItem)
                    return null;
                FirearmInteraction firearm = HeldItem.GetComponent<FirearmInteraction>();
                // Null unless the held item has a firearm component that reports it is reloading.
                return firearm && firearm.IsReloading ? firearm : null;
            }
        }
        public bool IsReloading => ReloadingFirearm;
        public bool IsChargingThrow
        {
            get
            {
                // Charging only counts after the tap window: with DropTapDuration 0.2, a press
                // held 0.15 s is not charging and 0.5 s is.
                return releaseArmed
                    && HeldItem
                    && HeldItem.Definition
                    && HeldItem.Definition.CanThrow
                    && Time.unscaledTime - releasePressedAt > HeldItem.Definition.DropTapDuration;
            }
        }
        /// <summary>
        /// The elapsed time passed to GetThrowCharge includes the tap window.
        /// </summary>
        public float ThrowCharge => IsChargingThrow && HeldItem.Definition
            ? HeldItem.Definition.GetThrowCharge(Time.unscaledTime - releasePressedAt)
            : 0f;

        void Awake()
        {
            // Missing references are looked up on the same GameObject.
            if (!motor)
                motor = GetComponent<PlayerMotor>();
            if (!networkPlayer)
                networkPlayer = GetComponent<NetworkPlayer>();
            if (!presentation)
                presentation = GetComponent<PlayerPresentation>();
            if (!dismemberment)
                dismemberment = GetComponent<NetworkDismemberment>();
            // Actions are looked up by name from the motor; with no motor they all stay null and
            // every input check below skips null actions.
            mainInteract = motor ? motor.GetAction("MainInteract") : null;
            secondaryInteract = motor ? motor.GetAction("SecondaryInteract") : null;
            releaseItemAction = motor ? motor.GetAction("ReleaseItem") : null;
            slotScrollAction = motor ? motor.GetAction("SlotScroll") : null;
            reloadAction = motor ? motor.GetAction("Reload") : null;
            holsterAction = motor ? motor.GetAction("Holster") : null;
            // Only four direct slot keys, Slot1 to Slot4, exist whatever slotCount is;
            // HandleSlotSelection ignores keys beyond SlotCount.
            slotActions = new InputAction[4];
            for (int i = 0; i < slotActions.Length; i++)
                slotActions[i] = motor ? motor.GetAction("Slot" + (i + 1)) : null;
        }

        protected override void OnSpawned()
        {
            // Only the server resizes the synced array.
            if (isServer && slots.Length != Mathf.Max(1, slotCount))
                slots.Length = Mathf.Max(1, slotCount);
            // Each subscription here is undone in OnDespawned.
            heldOriginSlot.onChanged += OnHeldOriginChanged;
            slots.onChanged += OnSlotsChanged;
            progress.onChanged += OnPromptValueChanged;
            heldItem.onChanged += OnHeldItemChanged;
            draggedItem.onChanged += OnDraggedItemChanged;
            workstation.onChanged += OnWorkstationChanged;
        }

        void Update()
        {
            // Server ticks the authoritative interaction every frame, on every instance that has
            // one.
            if (isServer && activeTarget)
            {
                NetworkInteraction target = activeTarget;
                // If activeTarget no longer refers to the ticked target after the call, whatever
                // replaced or cleared it handles the ending, so the end is not reported twice.
                if (!target.ServerTick(this, Time.deltaTime, out float value, out bool completed)
                    && activeTarget == target)
                {
                    activeTarget = null;
                    NotifyInteractionEnded(target, completed);
                }
                progress.value = activeTarget ? value : 0f;
            }

            // Everything below runs only for the owning client.
            if (!isOwner)
                return;
            motor.SetExternalConstraints(
                movementMultiplier.value,
                controlLocked.value,
                sprintAllowed.value,
                jumpAllowed.value);
            if (presentation)
                presentation.SetStationCameraAnchor(CurrentStation?.CameraAnchor);
            // While blocked the prompts are emptied instead of refreshed, so no stale target stays
            // on screen.
            if (InputBlocked)
                ClearOptions();
            else
                RefreshOptions();
            HandleInput();
        }

        void HandleInput()
        {
            // The rag doll owns the body.
            if (ragdollLocked)
                return;
            // Opening the emote wheel cancels a pressed interaction on both sides and then
            // swallows all other input.
            if (motor && motor.IsEmoteWheelOpen)
            {
                if (localTarget)
                {
                    RequestCancelServerRpc();
                    localTarget = null;
                    PromptStateChanged?.Invoke();
                }
                return;
            }
            // Order matters only in that each step can send its own RPC in the same frame; slot
            // and holster requests cancel a pressed interaction first.
            HandleSlotSelection();
            HandleChannel(mainInteract, InteractionChannel.Main);
            HandleChannel(secondaryInteract, InteractionChannel.Secondary);
            if (reloadAction != null && reloadAction.WasPressedThisFrame()
                && HeldItem)
                RequestReloadServerRpc();
            // Holster needs something in hand and a free slot; the server picks the slot in
            // RequestQuickStowServerRpc.
            if (holsterAction != null && holsterAction.WasPressedThisFrame()
                && HeldItem && HasFreeSlot)
            {
                if (localTarget)
                {
                    RequestCancelServerRpc();
                    localTarget = null;
                }
                RequestQuickStowServerRpc();
                PromptStateChanged?.Invoke();
            }
            if (releaseItemAction == null || !HeldItem)
                return;
            // Press arms the release and starts the server's own timer for the same item.
            if (releaseItemAction.WasPressedThisFrame())
            {
                releaseArmed = true;
                releasePressedAt = Time.unscaledTime;
                RequestBeginReleaseChargeServerRpc(HeldItem);
                PromptStateChanged?.Invoke();
            }
            // A button release that was never seen pressed while holding, e.g. an item arriving
            // mid-press, does nothing because releaseArmed stays false.
            if (!releaseItemAction.WasReleasedThisFrame() || !releaseArmed)
                return;
            PhysicalItem releasedItem = HeldItem;
            releaseArmed = false;
            // The server decides drop versus throw from its own timing, so only aim is sent.
            if (releasedItem)
                RequestReleaseItemServerRpc(releasedItem, InteractionOrigin, LookDirection);
            PromptStateChanged?.Invoke();
        }

        void HandleSlotSelection()
        {
            if (slotActions != null)
            {
                // A number key wins over scrolling, and only one slot request goes out per frame.
                for (int i = 0; i < slotActions.Length; i++)
                {
                    if (slotActions[i] != null && slotActions[i].WasPressedThisFrame() && i < SlotCount)
                    {
                        SelectSlot(i);
                        return;
                    }
                }
            }
            if (slotScrollAction == null)
                return;
            float scroll = slotScrollAction.ReadValue<float>();
            if (Mathf.Abs(scroll) < ScrollDeadzone)
            {
                slotScrollArmed = true;
                return;
            }
            if (!slotScrollArmed)
                return;
            slotScrollArmed = false;
            if (localTarget)
            {
                RequestCancelServerRpc();
                localTarget = null;
            }
            // Scrolling up (positive) steps backward, -1, and scrolling down steps forward, +1.
            RequestCycleServerRpc((sbyte)(scroll > 0f ? -1 : 1));
            PromptStateChanged?.Invoke();
        }

        /// <summary>The slot after moving <paramref name="step"/> steps from <paramref name="current"/>, wrapping.</summary>
        public static int NextSlot(int current, int step, int slotCount)
        {
            // The second modulo folds negatives back into range: current 0, step -1, count 4 gives
            // (-1 % 4) = -1, then (-1 + 4) % 4 = 3.
            return slotCount <= 0 ? 0 : ((current + step) % slotCount + slotCount) % slotCount;
        }

        /// <summary>Pressing slot N. Held item goes back to its own slot rather than to N, so the weapon left for dead stays put.</summary>
        public readonly struct SlotPressResult
        {
            public SlotPressResult(SlotAction action, int stowInto, int drawFrom)
            {
                Action = action;
                StowInto = stowInto;
                DrawFrom = drawFrom;
            }
            public SlotAction Action { get; }
            /// <summary>Slot id the held item is returned to, or -1.</summary>
            public int StowInto { get; }
            /// <summary>Slot id the new item is drawn from, or -1.</summary>
            public int DrawFrom { get; }
            public static SlotPressResult None => new SlotPressResult(SlotAction.None, -1, -1);
        }

        /// <summary>
        /// Stored as a byte; Exchange means a stow and a draw in one press.
        /// </summary>
        public enum SlotAction : byte
        {
            None = 0,
            Draw = 1,
            Stow = 2,
            Exchange = 3,
        }

        /// <summary>
        /// What pressing slot N does, as a pure function. Kept free of components so
        /// the inventory rules are checkable without standing up a whole rig.
        /// </summary>
        public static SlotPressResult SlotPress(
            int pressedSlot,
            bool holdingSomething,
            bool pressedSlotOccupied,
            int heldOriginSlot,
            bool originSlotFree,
            int firstFreeSlot)
        {
            // Example: holding an item drawn from slot 2, pressing occupied slot 0 with slot 2
            // empty gives Exchange(stow 2, draw 0); picked up from the world (origin -1) with slot
            // 3 first free gives Exchange(3, 0); with no free slot it gives None.
            if (pressedSlot < 0)
                return SlotPressResult.None;
            // Empty handed: the slot's own contents come out.
            if (!holdingSomething)
                return pressedSlotOccupied
                    ? new SlotPressResult(SlotAction.Draw, -1, pressedSlot)
                    : SlotPressResult.None;
            // Empty slot: the held item goes in.
            if (!pressedSlotOccupied)
                return new SlotPressResult(SlotAction.Stow, pressedSlot, -1);
            // Occupied slot with something in hand. Send it back to where it came
            // from rather than swapping onto the weapon being left behind.
            int homeSlot = heldOriginSlot >= 0 && heldOriginSlot != pressedSlot && originSlotFree
                ? heldOriginSlot
                : firstFreeSlot;
            // The pressed slot is occupied, so this only trips on inconsistent inputs or a full
            // inventory.
            if (homeSlot < 0 || homeSlot == pressedSlot)
                return SlotPressResult.None;
            return new SlotPressResult(SlotAction.Exchange, homeSlot, pressedSlot);
        }

        void SelectSlot(int slot)
        {
            if (slot < 0 || slot >= SlotCount)
                return;
            // The client preview only avoids sending a no-op; the server resolves the press again
            // from its own state.
            SlotPressResult preview = ResolveSlotPress(slot);
            if (preview.Action == SlotAction.None)
                return;
            if (localTarget)
            {
                RequestCancelServerRpc();
                localTarget = null;
            }
            RequestSlotPressServerRpc((byte)slot);
            PromptStateChanged?.Invoke();
        }

        SlotPressResult ResolveSlotPress(int slot)
        {
            sbyte heldOrigin = heldOriginSlot.value;
            // The origin counts as free only when it is a valid index and that slot is empty.
            bool originFree = heldOrigin >= 0 && heldOrigin < slots.Length && !SlotItem(heldOrigin);
            return SlotPress(slot, HeldItem, SlotItem(slot) != null, heldOrigin, originFree, FirstFreeSlot());
        }

        void HandleChannel(InputAction action, InteractionChannel channel)
        {
            if (action == null)
                return;
            // Priority on press: the held item's own use on this channel, then leaving a station
            // on the secondary button, then the best option in this channel.
            if (action.WasPressedThisFrame() && !localTarget)
            {
                if (TryGetHeldUseOption(channel, out InteractionOption heldUse, out NetworkInteraction focus))
                    BeginLocal(heldUse, focus);
                else if (channel == InteractionChannel.Secondary && CurrentStation)
                    RequestExitStationServerRpc();
                else
                {
                    InteractionOption option = GetBestOptionData(channel);
                    if (option.Target)
                        BeginLocal(option);
                }
            }
            // Releasing the button cancels only the interaction started on that same channel.
            if (!action.WasReleasedThisFrame() || !localTarget || localChannel != channel)
                return;
            RequestCancelServerRpc();
            localTarget = null;
            PromptStateChanged?.Invoke();
        }

        void BeginLocal(InteractionOption option, NetworkInteraction focus = null)
        {
            // Local state is set before the RPC so prompts react at once; the server's answer
            // arrives later through InteractionEndedTargetRpc.
            localTarget = option.Target;
            localChannel = option.Channel;
            PredictPickup(option.Target);
            RequestBeginServerRpc(
                option.Target,
                option.Channel,
                option.HitPoint,
                option.SubTargetId,
                option.LocalHitPoint,
                focus,
                InteractionOrigin,
                LookDirection);
            PromptStateChanged?.Invoke();
        }

        void PredictPickup(NetworkInteraction target)
        {
            // Drag-only and two-player carries are left to the server. The server
            // still settles a pickup, and if it refuses the prediction just heals away.
            if (isServer || HeldItem || target is not PhysicalItem item
                || (item.Definition && (item.Definition.CarryMode == CarryMode.DragOnly
                    || item.Definition.CarryMode == CarryMode.TwoPlayer)))
                return;

            item.PredictCarriedBy(this, pickupPredictionSeconds);
        }

        public bool TryGetHeldUseOption(
            InteractionChannel channel,
            out InteractionOption option,
            out NetworkInteraction focus)
        {
            option = default;
            focus = null;
            // Only a held interaction whose channel matches counts.
            HeldItemInteraction heldUse = HeldItem ? HeldItem.HeldInteraction : null;
            if (!heldUse || heldUse.Channel != channel)
                return false;
            // Without a focus requirement the option points at the held interaction itself with
            // distance 0, sub-target 0 and a zero local point.
            if (!heldUse.RequiresFocusedTarget)
            {
                option = new InteractionOption(
                    heldUse,
                    0f,
                    heldUse.InteractionPosition,
                    0,
                    Vector3.zero);
                return true;
            }
            // With a focus requirement the first option the held use accepts supplies the hit
            // data, and its target is sent as focus.
            InteractionOption target = BestFocusTarget(channel, heldUse);
            if (!target.Target)
                return false;
            focus = target.Target;
            option = new InteractionOption(
                heldUse,
                target.Distance,
                target.HitPoint,
                target.SubTargetId,
                target.LocalHitPoint);
            return true;
        }

        bool IsOwnHeldItem(NetworkInteraction target)
        {
            PhysicalItem held = HeldItem;
            // Filters the player's own carried item and anything parented under it out of the
            // options, so the cast does not find the object in hand.
            return held
                && (held.State == PhysicalItemState.Carried || held.State == PhysicalItemState.CoCarried)
                && held.IsHeldBy(this)
                && (target == held || target.transform.IsChildOf(held.transform));
        }

        public bool InputBlocked => lifeLocked || ragdollLocked
            || (motor && motor.IsEmoteWheelOpen);
        public NetworkInteraction BlockedTarget { get; private set; }
        public string BlockedReason { get; private set; } = string.Empty;

        void ClearOptions()
        {
            // Returns early when already empty so a blocked player does not raise events every
            // frame.
            if (options.Count == 0 && BlockedReason.Length == 0)
                return;
            options.Clear();
            mainOptions.Clear();
            secondaryOptions.Clear();
            BlockedReason = string.Empty;
            BlockedTarget = null;
            OptionsChanged?.Invoke();
            PromptStateChanged?.Invoke();
        }

        void RefreshOptions()
        {
            // The previous best targets, focus and block state are kept so events fire only on a
            // visible change.
            NetworkInteraction previousMain = GetBestOption(InteractionChannel.Main);
            NetworkInteraction previousSecondary = GetBestOption(InteractionChannel.Secondary);
            NetworkInteraction previousFocus = HeldFocusTarget();
            string previousBlockedReason = BlockedReason;
            NetworkInteraction previousBlockedTarget = BlockedTarget;
            BlockedReason = string.Empty;
            BlockedTarget = null;
            float nearestBlocked = float.PositiveInfinity;
            options.Clear();
            mainOptions.Clear();
            secondaryOptions.Clear();
            int hits = Physics.SphereCastNonAlloc(
                InteractionOrigin,
                sphereRadius,
                LookDirection,
                targetHits,
                reach,
                interactionMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = targetHits[i];
                // Hits on this player's own hierarchy are skipped.
                if (!hit.transform || hit.transform == transform || hit.transform.IsChildOf(transform))
                    continue;
                NetworkInteraction target = hit.transform.GetComponentInParent<NetworkInteraction>();
                if (!target
                    || IsOwnHeldItem(target)
                    || !target.TryCreateInteractionHit(
                        hit,
                        out ushort subTargetId,
                        out Vector3 localHitPoint))
                    continue;
                // A refused hit is not offered; the nearest refusal that gives a reason becomes
                // the prompt's blocked reason.
                if (!target.CanInteractAt(this, hit.point, out string targetReason))
                {
                    if (hit.distance < nearestBlocked && !string.IsNullOrEmpty(targetReason))
                    {
                        nearestBlocked = hit.distance;
                        BlockedReason = targetReason;
                        BlockedTarget = target;
                    }
                    continue;
                }
                InteractionOption candidate = new InteractionOption(
                    target,
                    hit.distance,
                    hit.point,
                    subTargetId,
                    localHitPoint);
                // A target hit by several colliders keeps only its nearest hit.
                int existing = IndexOfTarget(target);
                if (existing < 0)
                    options.Add(candidate);
                else if (hit.distance < options[existing].Distance)
                    options[existing] = candidate;
            }
            // Ordering comes from InteractionOption itself; the first entry of each channel list
            // is treated as the best.
            options.Sort();
            for (int i = 0; i < options.Count; i++)
            {
                // Dragging needs a free hand.
                if (IsDragTarget(options[i].Target)
                    && HeldItem)
                {
                    if (string.IsNullOrEmpty(BlockedReason))
                    {
                        BlockedReason = "Free a hand to drag.";
                        BlockedTarget = options[i].Target;
                    }
                }
                else
                    (options[i].Channel == InteractionChannel.Main ? mainOptions : secondaryOptions).Add(options[i]);
            }
            bool changed = previousMain != GetBestOption(InteractionChannel.Main)
                || previousSecondary != GetBestOption(InteractionChannel.Secondary)
                || previousFocus != HeldFocusTarget()
                || previousBlockedReason != BlockedReason
                || previousBlockedTarget != BlockedTarget;
            if (changed)
            {
                OptionsChanged?.Invoke();
                PromptStateChanged?.Invoke();
            }
        }

        public NetworkInteraction GetBestOption(InteractionChannel channel)
        {
            // Null when the channel has no option this frame.
            List<InteractionOption> candidates = channel == InteractionChannel.Main ? mainOptions : secondaryOptions;
            return candidates.Count > 0 ? candidates[0].Target : null;
        }

        NetworkInteraction HeldFocusTarget()
        {
            HeldItemInteraction heldUse = HeldItem ? HeldItem.HeldInteraction : null;
            // Null unless the held use needs a focused target and one is found.
            return heldUse && heldUse.RequiresFocusedTarget
                ? BestFocusTarget(heldUse.Channel, heldUse).Target
                : null;
        }

        InteractionOption BestFocusTarget(
            InteractionChannel channel,
            HeldItemInteraction heldUse)
        {
            // Scans the full options list, not the channel lists, and skips the held use itself.
            for (int i = 0; i < options.Count; i++)
            {
                InteractionOption candidate = options[i];
                if (candidate.Target
                    && candidate.Target != heldUse
                    && heldUse.IsValidFocusedTarget(this, candidate))
                    return candidate;
            }
            return default;
        }

        InteractionOption GetBestOptionData(InteractionChannel channel)
        {
            List<InteractionOption> candidates = channel == InteractionChannel.Main ? mainOptions : secondaryOptions;
            return candidates.Count > 0 ? candidates[0] : default;
        }

        int IndexOfTarget(NetworkInteraction target)
        {
            for (int i = 0; i < options.Count; i++)
                if (options[i].Target == target)
                    return i;
            return -1;
        }

        /// <summary>
        /// These handlers run wherever the synced values change and only raise the matching events.
        /// </summary>
        void OnHeldOriginChanged(sbyte _)
        {
            InventoryChanged?.Invoke();
            PromptStateChanged?.Invoke();
        }

        void OnSlotsChanged(SyncArrayChange<NetworkIdentity> change)
        {
            InventoryChanged?.Invoke();
            PromptStateChanged?.Invoke();
        }

        void OnPromptValueChanged(float _)
        {
            ProgressChanged?.Invoke();
        }

        void OnHeldItemChanged(NetworkIdentity _)
        {
            // An emptied hand drops any pending release so a later press starts fresh.
            if (!HeldItem)
            {
                releaseArmed = false;
                serverReleaseItem = null;
            }
            PromptStateChanged?.Invoke();
        }

        void OnWorkstationChanged(NetworkIdentity _) { PromptStateChanged?.Invoke(); }
        void OnDraggedItemChanged(NetworkIdentity _) { PromptStateChanged?.Invoke(); }

        [ServerRpc]
        void RequestReloadServerRpc(RPCInfo info = default)
        {
            // Each server RPC here first refuses requests from anyone but the owning player.
            if (info.sender != owner)
                return;
            PhysicalItem held = HeldItem;
            if (!held)
                return;
            FirearmInteraction firearm = held.GetComponent<FirearmInteraction>();
            // Only items with a firearm component reload.
            if (firearm)
                firearm.ServerReload();
        }

        [ServerRpc]
        void RequestBeginServerRpc(
            NetworkIdentity identity,
            InteractionChannel channel,
            Vector3 hitPoint,
            ushort subTargetId,
            Vector3 localHitPoint,
            NetworkIdentity focusIdentity,
            Vector3 requestedOrigin,
            Vector3 requestedDirection,
            RPCInfo info = default)
        {
            // Early refusals return before the try block, so the aim flag is never left set by
            // them.
            if (info.sender != owner || !CanStartInteraction
                || !TryValidateActionAim(requestedOrigin, requestedDirection, out serverActionOrigin, out serverActionDirection))
                return;
            serverActionAimValid = true;
            try
            {
            // A running interaction that can no longer continue is cancelled and reported as not
            // completed, which makes room for the new one.
            if (activeTarget && !activeTarget.CanContinueInteraction(this, out string continueReason))
            {
                activeTarget.ServerCancel(this);
                NetworkInteraction previous = activeTarget;
                activeTarget = null;
                progress.value = 0f;
                NotifyInteractionEnded(previous, false);
            }
            // Only one interaction runs at a time; a request while one is still valid, for a
            // non-interaction, or on the wrong channel is ignored.
            if (activeTarget
                || identity is not NetworkInteraction target
                || target.Channel != channel)
                return;
            Rigidbody hitBody = null;
            HeldItemInteraction heldUse = HeldItem ? HeldItem.HeldInteraction : null;
            // The held item's own use is begun at its own position, after any focused target has
            // been captured.
            if (target == heldUse)
            {
                if (heldUse.RequiresFocusedTarget
                    && !TryCaptureFocusedTarget(
                        heldUse,
                        focusIdentity,
                        subTargetId,
                        hitPoint,
                        localHitPoint))
                    return;
                hitPoint = heldUse.InteractionPosition;
            }
            else if (!TryValidateInteractionHit(
                target,
                hitPoint,
                subTargetId,
                localHitPoint,
                out hitPoint,
                out hitBody))
                return;
            networkPlayer?.ServerCancelEmote();
            progress.value = 0f;
            // A true result keeps the target ticking in Update; false ends it at once, with
            // completed telling whether it finished instantly, and a failed held use lets go of
            // its captured focus.
            if (target.ServerBegin(this, hitPoint, hitBody, out bool completed))
                activeTarget = target;
            else
            {
                if (target == heldUse && !completed)
                    heldUse.ServerReleaseFocusedTarget();
                NotifyInteractionEnded(target, completed);
            }
            }
            finally
            {
                // Clearing the flag in finally keeps ActionOrigin from reporting a stale aim after
                // this request.
                serverActionAimValid = false;
            }
        }

        internal bool TryValidateActionAim(
            Vector3 requestedOrigin,
            Vector3 requestedDirection,
            out Vector3 origin,
            out Vector3 direction)
        {
            origin = default;
            direction = default;
            // Example: with the server origin at (0,1.6,0), a requested origin 1.4 m away passes
            // and 1.6 m fails; a zero or non-finite direction always fails, and an accepted
            // direction is normalized.
            if (!IsFinite(requestedOrigin) || !IsFinite(requestedDirection)
                || requestedDirection.sqrMagnitude < 0.0001f
                || (requestedOrigin - InteractionOrigin).sqrMagnitude > MaximumActionOriginError * MaximumActionOriginError)
                return false;
            origin = requestedOrigin;
            direction = requestedDirection.normalized;
            return true;
        }

        static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }

        bool TryCaptureFocusedTarget(
            HeldItemInteraction heldUse,
            NetworkIdentity focusIdentity,
            ushort subTargetId,
            Vector3 requestedPoint,
            Vector3 localHitPoint)
        {
            // The focus must be an interaction other than the held use and must pass the same hit
            // check as a normal target.
            if (focusIdentity is not NetworkInteraction focus
                || focus == heldUse
                || !TryValidateInteractionHit(
                    focus,
                    requestedPoint,
                    subTargetId,
                    localHitPoint,
                    out Vector3 focusedPoint,
                    out Rigidbody focusedBody))
                return false;
            return heldUse.ServerCaptureFocusedTarget(
                this,
                focus,
                subTargetId,
                focusedPoint,
                focusedBody);
        }

        bool TryValidateInteractionHit(
            NetworkInteraction target,
            Vector3 requestedPoint,
            ushort subTargetId,
            Vector3 localHitPoint,
            out Vector3 hitPoint,
            out Rigidbody hitBody)
        {
            hitPoint = default;
            hitBody = null;
            if (!float.IsFinite(requestedPoint.x)
                || !float.IsFinite(requestedPoint.y)
                || !float.IsFinite(requestedPoint.z)
                || !float.IsFinite(localHitPoint.x)
                || !float.IsFinite(localHitPoint.y)
                || !float.IsFinite(localHitPoint.z))
                return false;
            // Sub-target hits are resolved by the target from its local point and then checked
            // with CanInteractAt at the resolved point.
            if (subTargetId != 0)
            {
                if (!target.TryResolveInteractionHit(subTargetId, localHitPoint, requestedPoint, out hitPoint, out hitBody))
                    return false;
                return target.CanInteractAt(this, hitPoint, out _);
            }
            // Otherwise the server re-casts toward the requested point; with reach 3 and radius
            // 0.12 the point must lie within 3.12 units and not on the origin.
            Vector3 delta = requestedPoint - InteractionOrigin;
            if (delta.sqrMagnitude < 0.0001f
                || delta.sqrMagnitude > (reach + sphereRadius) * (reach + sphereRadius))
                return false;
            int count = Physics.SphereCastNonAlloc(
                InteractionOrigin,
                sphereRadius,
                delta.normalized,
                targetHits,
                reach,
                interactionMask,
                QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = targetHits[i];
                if (!hit.transform || hit.transform == transform || hit.transform.IsChildOf(transform))
                    continue;
                // Keeps the server's own nearest hit on the requested target; the client's point
                // only sets the direction.
                if (hit.transform.GetComponentInParent<NetworkInteraction>() != target
                    || hit.distance >= nearest)
                    continue;
                nearest = hit.distance;
                hitPoint = hit.point;
                hitBody = hit.rigidbody;
            }
            return nearest < float.PositiveInfinity && target.CanInteractAt(this, hitPoint, out _);
        }

        internal bool TryRequestPush(Rigidbody hitBody, Vector3 hitPoint)
        {
            // Owner-side; returns true whenever the body belongs to a ragdoll handle or a physical
            // item, even when no request is sent.
            if (!isOwner || !hitBody)
                return false;
            RagdollHandle handle = hitBody.GetComponentInParent<RagdollHandle>();
            if (handle)
            {
                // Ragdoll bodies are checked first and sent as a sub-target with a body-relative
                // point.
                if (handle.TryCreateBodyReference(
                    hitBody,
                    hitPoint,
                    out ushort subTargetId,
                    out Vector3 bodyPoint))
                    RequestPushServerRpc(handle, subTargetId, bodyPoint);
                return true;
            }
            PhysicalItem item = hitBody.GetComponentInParent<PhysicalItem>();
            if (!item)
                return false;
            // The item root has no anatomic sub-body, so this compact reference is
            // only valid for the root collider it was normalized against.
            if (item.Body == hitBody)
                RequestPushServerRpc(
                    item,
                    0,
                    hitBody.transform.InverseTransformPoint(hitPoint));
            return true;
        }

        /// <summary>
        /// Sent unreliably, so a lost push request is simply not applied.
        /// </summary>
        [ServerRpc(Channel.Unreliable)]
        void RequestPushServerRpc(
            NetworkIdentity identity,
            ushort subTargetId,
            Vector3 localPoint,
            RPCInfo info = default)
        {
            // Dead or non-playable players, blocked players, bad points and the player's own
            // hierarchy are refused before anything is resolved.
            if (info.sender != owner || !CanStartInteraction || !networkPlayer
                || networkPlayer.IsDead || !networkPlayer.IsPlayableRole || !motor
                || !IsFinite(localPoint)
                || !identity
                || identity.transform == transform || identity.transform.IsChildOf(transform))
                return;
            Rigidbody body;
            Vector3 hitPoint;
            if (identity is RagdollHandle handle)
            {
                // Pose-driven items that carry a ragdoll handle cannot be pushed.
                if ((handle.GetComponent<PhysicalItem>() is PhysicalItem pushedItem && pushedItem.IsPoseDriven)
                    || !handle.TryResolveInteractionHit(
                        subTargetId,
                        localPoint,
                        default,
                        out hitPoint,
                        out body))
                    return;
            }
            else if (identity is PhysicalItem item
                && item.State == PhysicalItemState.Free
                && item.Body)
            {
                // Plain items must lie free with a body; the local point is turned back into world
                // space against that body.
                body = item.Body;
                hitPoint = body.transform.TransformPoint(localPoint);
            }
            else
                return;
            // The body must be dynamic, the point must be within 0.6 m of one of the target's
            // solid colliders, and the motor must judge the point reachable.
            bool contact = body && !body.isKinematic
                && IsPushContact(identity, hitPoint)
                && motor.IsPushPointReachable(hitPoint, MaximumPushContactError);
            if (!contact)
                return;

            // Push direction is the walking axis only. Looking down at a
            // crate should not make it sink through the floor.
            Vector3 planar = PlanarVelocity;
            const float MinimumVelocityError = 0.1f;
            // Below 0.1 m/s of planar movement there is no push.
            if (planar.sqrMagnitude < MinimumVelocityError * MinimumVelocityError)
                return;
            motor.ServerPushBody(body, hitPoint, planar.normalized);
        }

        bool IsPushContact(NetworkIdentity identity, Vector3 worldPoint)
        {
            // Reuses one list; only enabled, non-trigger colliders under the identity count.
            pushColliders.Clear();
            identity.GetComponentsInChildren(false, pushColliders);
            float maximumDistanceSquared = MaximumPushContactError * MaximumPushContactError;
            for (int i = 0; i < pushColliders.Count; i++)
            {
                Collider collider = pushColliders[i];
                if (!collider || !collider.enabled || collider.isTrigger)
                    continue;
                if ((collider.ClosestPoint(worldPoint) - worldPoint).sqrMagnitude <= maximumDistanceSquared)
                    return true;
            }
            return false;
        }

        [ServerRpc]
        void RequestCancelServerRpc(RPCInfo info = default)
        {
            // No end notice is sent here, since the owner cleared localTarget before asking.
            if (info.sender != owner || !activeTarget)
                return;
            activeTarget.ServerCancel(this);
            activeTarget = null;
            progress.value = 0f;
        }

        [ServerRpc]
        void RequestBeginReleaseChargeServerRpc(
            NetworkIdentity identity,
            RPCInfo info = default)
        {
            // The server records its own press time for the held item, to measure the hold in
            // RequestReleaseItemServerRpc.
            if (info.sender != owner || !HeldItem || HeldItem != identity)
                return;
            networkPlayer?.ServerCancelEmote();
            serverReleaseItem = identity;
            serverReleasePressedAt = Time.time;
        }

        [ServerRpc]
        void RequestReleaseItemServerRpc(
            NetworkIdentity identity,
            Vector3 requestedOrigin,
            Vector3 requestedDirection,
            RPCInfo info = default)
        {
            // The release must match the item whose charge the server saw start.
            if (info.sender != owner || !HeldItem || HeldItem != identity
                || serverReleaseItem != identity)
                return;
            PhysicalItem item = HeldItem;
            float held = Mathf.Max(0f, Time.time - serverReleasePressedAt);
            serverReleaseItem = null;
            // Example: with DropTapDuration 0.2, a 0.1 s hold drops and a 0.8 s hold throws along
            // the checked direction; a non-throwable item or a rejected aim always drops.
            if (!item.Definition
                || !item.Definition.CanThrow
                || held <= item.Definition.DropTapDuration)
                item.ServerDrop(this);
            else if (TryValidateActionAim(requestedOrigin, requestedDirection, out _, out Vector3 direction))
                item.ServerThrow(this, held, direction);
            else
                item.ServerDrop(this);
        }

        [ServerRpc]
        void RequestExitStationServerRpc(RPCInfo info = default)
        {
            if (info.sender != owner || !CurrentStation)
                return;
            networkPlayer?.ServerCancelEmote();
            CurrentStation.ServerExit(this);
        }

        internal void ServerInteractionCompleted(NetworkInteraction target)
        {
            // Completion of anything but the current target is ignored.
            if (activeTarget != target)
                return;
            activeTarget = null;
            progress.value = 0f;
            NotifyInteractionEnded(target, true);
        }

        void NotifyInteractionEnded(NetworkInteraction target, bool completed)
        {
            // Only a spawned server instance with an owner reports, and only for a live target.
            if (!isServer || !owner.HasValue || !target)
                return;
            InteractionEndedTargetRpc(owner.Value, target, completed);
        }

        [TargetRpc]
        void InteractionEndedTargetRpc(PlayerID player, NetworkIdentity identity, bool completed)
        {
            // Ignored if the owner has already moved on to another target or released the button.
            if (!isOwner || identity is not NetworkInteraction target || localTarget != target)
                return;
            localTarget = null;
            InteractionFinished?.Invoke(target, completed);
            if (completed)
                presentation?.PlayInteractionCompletion(target.Mode);
            PromptStateChanged?.Invoke();
        }

        internal void ServerAssignHeldItem(PhysicalItem item)
        {
            // Refused when something is already in hand or the item is already carried here;
            // origin -1 marks a pickup from the world.
            if (!isServer || !item || CarriesItem(item) || HeldItem)
                return;
            heldItem.value = item;
            heldOriginSlot.value = -1;
            RecalculateConstraints();
            InventoryChanged?.Invoke();
        }

        public bool CanStowItem(PhysicalItem item)
        {
            // An item without a definition can never be stowed.
            return item && item.Definition && item.Definition.CanStowWith(carrierTags);
        }

        internal void ServerClearHeldItem(PhysicalItem item)
        {
            if (!isServer || !item)
                return;
            bool changed = false;
            // Clears the item from every slot and from the hand, and recalculates only if
            // something changed.
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == item)
                {
                    slots[i] = null;
                    changed = true;
                }
            }
            if (HeldItem == item)
            {
                heldItem.value = null;
                heldOriginSlot.value = -1;
                changed = true;
            }
            if (!changed)
                return;
            RecalculateConstraints();
            InventoryChanged?.Invoke();
        }

        internal void ServerDropItemsNeedingLostHands()
        {
            if (!isServer || droppingUnholdable)
                return;
            droppingUnholdable = true;
            try
            {
                // Drops, in order, slotted items, the dragged item and the held item whose
                // required hands exceed what remains.
                int hands = AvailableHands;
                for (int i = 0; i < slots.Length; i++)
                    if (slots[i] is PhysicalItem item && item && item.RequiredHands > hands)
                        item.ServerDrop(this);
                if (DraggedItem && DraggedItem.RequiredHands > hands)
                    DraggedItem.ServerDrop(this);
                if (HeldItem && HeldItem.RequiredHands > hands)
                    HeldItem.ServerDrop(this);
            }
            finally
            {
                droppingUnholdable = false;
            }
        }

        internal void ServerDropAllSlots()
        {
            if (!isServer)
                return;
            // Drops the hand and every slot; the dragged item and station are left to the callers.
            HeldItem?.ServerDrop(this);
            for (int i = 0; i < slots.Length; i++)
                (slots[i] as PhysicalItem)?.ServerDrop(this);
        }

        [ServerRpc]
        void RequestSlotPressServerRpc(byte slot, RPCInfo info = default)
        {
            if (info.sender != owner || slot >= slots.Length)
                return;
            // The client's preview is ignored; the press is resolved again from server state.
            ServerApplySlotPress(ResolveSlotPress(slot));
        }

        [ServerRpc]
        void RequestQuickStowServerRpc(RPCInfo info = default)
        {
            if (info.sender != owner)
                return;
            int free = FirstFreeSlot();
            if (!HeldItem || free < 0)
                return;
            // Stows into the first free slot; ServerApplySlotPress still refuses items that cannot
            // be stowed.
            ServerApplySlotPress(new SlotPressResult(SlotAction.Stow, free, -1));
        }

        [ServerRpc]
        void RequestCycleServerRpc(sbyte direction, RPCInfo info = default)
        {
            if (info.sender != owner || slots.Length == 0)
                return;
            int step = direction >= 0 ? 1 : -1;
            // Example: four slots and origin 1 with step +1 check 2, 3, 0 and 1 in turn; the first
            // occupied one is pressed.
            int current = heldOriginSlot.value >= 0 ? heldOriginSlot.value : 0;
            // Walks around from where the hand sits so empty slots are passed over.
            for (int i = 1; i <= slots.Length; i++)
            {
                int slot = NextSlot(current, step * i, slots.Length);
                if (SlotItem(slot))
                {
                    ServerApplySlotPress(ResolveSlotPress(slot));
                    return;
                }
            }
        }

        void ServerApplySlotPress(SlotPressResult press)
        {
            if (!isServer || press.Action == SlotAction.None)
                return;
            PhysicalItem held = HeldItem;
            // Stow runs before draw so an Exchange frees the hand first; a refused stow ends the
            // press without drawing.
            if (press.StowInto >= 0)
            {
                if (!held || !CanStowItem(held))
                    return;
                slots[press.StowInto] = held;
                heldItem.value = null;
                heldOriginSlot.value = -1;
            }
            // Drawing records the slot as the item's origin for later presses.
            if (press.DrawFrom >= 0)
            {
                PhysicalItem drawn = SlotItem(press.DrawFrom);
                if (drawn)
                {
                    slots[press.DrawFrom] = null;
                    heldItem.value = drawn;
                    heldOriginSlot.value = (sbyte)press.DrawFrom;
                }
            }
            RecalculateConstraints();
            InventoryChanged?.Invoke();
        }

        internal void ServerAssignDraggedItem(PhysicalItem item)
        {
            // Only one dragged item at a time; re-assigning the same item is allowed.
            if (!isServer || (DraggedItem && DraggedItem != item))
                return;
            draggedItem.value = item;
            RecalculateConstraints();
        }

        internal void ServerClearDraggedItem(PhysicalItem item)
        {
            if (!isServer || DraggedItem != item)
                return;
            draggedItem.value = null;
            RecalculateConstraints();
        }

        internal void ServerSetStation(OccupiedStation value)
        {
            if (!isServer)
                return;
            // Station occupancy also sets controlLocked through RecalculateConstraints.
            workstation.value = value;
            RecalculateConstraints();
        }

        internal void ServerPlaceAt(Transform target, bool preserveView = false)
        {
            // Both overloads send the placement only to the owner, which moves its own body.
            if (!isServer || !target || !owner.HasValue)
                return;
            PlaceAtTargetRpc(owner.Value, target.position, target.rotation, preserveView);
        }

        internal void ServerPlaceAt(Vector3 position, Quaternion rotation, bool preserveView = false)
        {
            if (!isServer || !owner.HasValue)
                return;
            PlaceAtTargetRpc(owner.Value, position, rotation, preserveView);
        }

        [TargetRpc]
        void PlaceAtTargetRpc(PlayerID player, Vector3 position, Quaternion rotation, bool preserveView)
        {
            if (!isOwner || !motor)
                return;
            // The camera pose is captured before the move, so it can be put back afterwards.
            bool restoreView = preserveView && presentation != null;
            Pose cameraPose = restoreView
                ? presentation.CaptureCameraWorldPose()
                : default;
            // The CharacterController is switched off around the direct transform write so the
            // teleport sticks.
            CharacterController controller = motor.GetComponent<CharacterController>();
            if (controller)
                controller.enabled = false;
            transform.SetPositionAndRotation(position, rotation);
            if (controller)
                controller.enabled = true;
            // The character rotates from this yaw on its next update. Restore
            // the camera after that write instead of inheriting its change.
            if (restoreView)
                presentation.RestoreCameraWorldPose(cameraPose);
        }

        internal void SetRagdolled(bool value)
        {
            // Local state is reset on every instance; the server part below also cancels the
            // interaction, drops the hand and dragged item, and leaves any station, while stowed
            // slots are kept.
            ragdollLocked = value;
            if (value)
            {
                localTarget = null;
                releaseArmed = false;
                PromptStateChanged?.Invoke();
            }
            if (!isServer)
                return;
            if (value)
                networkPlayer?.ServerCancelEmote();
            RecalculateConstraints();
            if (!value)
                return;
            activeTarget?.ServerCancel(this);
            activeTarget = null;
            progress.value = 0f;
            HeldItem?.ServerDrop(this);
            DraggedItem?.ServerDrop(this);
            CurrentStation?.ServerExit(this);
        }

        internal void SetAlive(bool value)
        {
            // Death blocks input and clears prompts; coming back to life only lifts the lock.
            lifeLocked = !value;
            if (value)
                return;
            localTarget = null;
            releaseArmed = false;
            ClearOptions();
            PromptStateChanged?.Invoke();
        }

        internal void ServerRefreshConstraints() => RecalculateConstraints();

        internal void ServerSetBodyDrag(float multiplier, bool sprint)
        {
            if (!isServer)
                return;
            // Clamped to 0.1 to 1, the same range the movement multiplier uses.
            bodyDragMultiplier = Mathf.Clamp(multiplier, 0.1f, 1f);
            bodyDragSprintAllowed = sprint;
            RecalculateConstraints();
        }

        void RecalculateConstraints()
        {
            // Example: held 0.8, dragged 1, impairment 0.6 and body drag 1 give a multiplier of
            // 0.6; ragdoll or a station locks control.
            controlLocked.value = ragdollLocked || CurrentStation;
            movementMultiplier.value = Mathf.Min(
                ResolveMovementMultiplier(
                    HeldItem && HeldItem.Definition ? HeldItem.Definition.MovementMultiplier : 1f,
                    DraggedItem && DraggedItem.Definition ? DraggedItem.Definition.MovementMultiplier : 1f,
                    dismemberment ? dismemberment.MovementMultiplier : 1f),
                bodyDragMultiplier);
            sprintAllowed.value = (!dismemberment || dismemberment.CanSprint) && bodyDragSprintAllowed;
            jumpAllowed.value = !dismemberment || dismemberment.CanJump;
        }

        public static float ResolveMovementMultiplier(float held, float dragged)
        {
            // Any result is clamped to 0.1 to 1, so a zero multiplier still allows a tenth of
            // normal speed.
            return Mathf.Clamp(Mathf.Min(held, dragged), 0.1f, 1f);
        }

        public static float ResolveMovementMultiplier(float held, float dragged, float impairment)
        {
            return Mathf.Clamp(Mathf.Min(held, dragged, impairment), 0.1f, 1f);
        }

        public void ServerCancelActiveInteraction()
        {
            if (!isServer)
                return;
            // Unlike the owner's cancel request, this tells the owner the interaction ended.
            NetworkInteraction previous = activeTarget;
            previous?.ServerCancel(this);
            activeTarget = null;
            progress.value = 0f;
            if (previous)
                NotifyInteractionEnded(previous, false);
        }

        protected override void OnDespawned()
        {
            heldOriginSlot.onChanged -= OnHeldOriginChanged;
            slots.onChanged -= OnSlotsChanged;
            progress.onChanged -= OnPromptValueChanged;
            heldItem.onChanged -= OnHeldItemChanged;
            draggedItem.onChanged -= OnDraggedItemChanged;
            workstation.onChanged -= OnWorkstationChanged;
            // The server lets go of every hold before the object leaves the network.
            if (isServer)
            {
                activeTarget?.ServerCancel(this);
                ServerDropAllSlots();
                DraggedItem?.ServerDrop(this);
                CurrentStation?.ServerExit(this);
            }
            activeTarget = null;
        }
    }
}
