/*
 * Server-authoritative record of which body regions have been cut off. It is kept as a bitmask in
 * a synced variable, with a synced fatal flag beside it. Four entry points feed ServerSever: drag
 * strain, impact, tool and named region. ServerSever spawns a detached piece, sets the mask bit,
 * raises events and makes the interaction controller recheck what the body can hold. Every peer
 * reacts to mask changes in ApplyState to swap renderers and part states. A fatal flag turning
 * true kills the body on the server. Hands, legs, movement speed and recovery are all derived from
 * the mask by static helpers.
 */
using System;
using PurrNet;
using Session;
using UnityEngine;

namespace Physical
{
    public sealed class NetworkDismemberment : NetworkBehaviour
    {
        [SerializeField] private bool enabledByDefault = true;
        /// <summary>
        /// When left empty, Awake fills this with the DismembermentPart components on this
        /// GameObject.
        /// </summary>
        [SerializeField] private DismembermentPart[] parts;
        [SerializeField] private Renderer[] intactPresentationRenderers;
        [SerializeField] private Interaction.InteractionController interactions;
        [SerializeField] private Player.PlayerPresentation presentation;
        [SerializeField] private Player.NetworkPlayer networkPlayer;
        [SerializeField] private RagdollHandle dragHandle;
        [SerializeField] private NetworkHealth health;
        [SerializeField, Range(0.1f, 1f)] private float oneLegMovementMultiplier = 0.45f;

        [Tooltip("Speed with no legs left at all. Not zero: something that cannot move at all reads "+
                 "as frozen rather than crippled, and a body dragging itself is the more useful behaviour.")]
        [SerializeField, Range(0.02f, 1f)] private float noLegMovementMultiplier = 0.16f;

        [SerializeField] private SyncVar<bool> dismembermentEnabled = new(true);
        /// <summary>
        /// Holds DismembermentRegion flags as an int; each severed region sets its bits.
        /// </summary>
        [SerializeField] private SyncVar<int> severedMask = new(0);
        [SerializeField] private SyncVar<bool> fatal = new(false);

        public event Action<DismembermentRegion, DismembermentCause> PartSevered;
        public event Action<DismembermentRegion> FatalPartSevered;

        public bool DismembermentEnabled => dismembermentEnabled.value;
        public DismembermentRegion SeveredRegions => (DismembermentRegion)severedMask.value;
        public bool HasFatalDismemberment => fatal.value;
        public int AvailableHands => ResolveAvailableHands(SeveredRegions);
        public int AvailableLegs => ResolveAvailableLegs(SeveredRegions);
        public float MovementMultiplier => ResolveMovementMultiplier(AvailableLegs,
            oneLegMovementMultiplier, noLegMovementMultiplier);

        public static float ResolveMovementMultiplier(int availableLegs, float oneLeg, float noLegs)
        {
            // Two or more legs give full speed, one leg gives oneLeg, and none gives noLegs. The
            // last two are clamped to 0.02–1, so a noLegs of 0.01 still moves at 0.02.
            return availableLegs switch
            {
                >= 2 => 1f,
                1 => Mathf.Clamp(oneLeg, 0.02f, 1f),
                _ => Mathf.Clamp(noLegs, 0.02f, 1f),
            };
        }
        /// <summary>
        /// Sprinting and jumping need both legs; losing either leg disables them.
        /// </summary>
        public bool CanSprint => AvailableLegs == 2;
        public bool CanJump => AvailableLegs == 2;

        /// <summary>A fatally dismembered body or one with no legs left cannot recover.</summary>
        public bool CanRecover => ResolveCanRecover(SeveredRegions, fatal.value);

        /// <summary>Pure two-hand accounting used by testable predicates and runtime UI/action gates.</summary>
        public static int ResolveAvailableHands(DismembermentRegion regions)
        {
            // Each severed arm flag removes one hand, e.g. LeftArm alone gives 1 and both arms
            // give 0.
            int hands = 2;
            if ((regions & DismembermentRegion.LeftArm) != 0) hands--;
            if ((regions & DismembermentRegion.RightArm) != 0) hands--;
            return hands;
        }

        /// <summary>Pure two-leg accounting used by testable predicates and runtime locomotion gates.</summary>
        public static int ResolveAvailableLegs(DismembermentRegion regions)
        {
            int legs = 2;
            if ((regions & DismembermentRegion.LeftLeg) != 0) legs--;
            if ((regions & DismembermentRegion.RightLeg) != 0) legs--;
            return legs;
        }

        /// <summary>Pure stand-up prerequisite.</summary>
        public static bool ResolveCanRecover(DismembermentRegion regions, bool isFatal)
        {
            // Losing both legs blocks recovery even when no fatal part was cut.
            return !isFatal && ResolveAvailableLegs(regions) > 0;
        }

        private void Awake()
        {
            if (parts == null || parts.Length == 0) parts = GetComponents<DismembermentPart>();
            if (!interactions) interactions = GetComponent<Interaction.InteractionController>();
            if (!presentation) presentation = GetComponent<Player.PlayerPresentation>();
            if (!networkPlayer) networkPlayer = GetComponent<Player.NetworkPlayer>();
            if (!dragHandle) dragHandle = GetComponent<RagdollHandle>();
            if (!health) health = GetComponent<NetworkHealth>();
        }

        protected override void OnSpawned()
        {
            // Subscribe before applying, then push the current mask once so the visuals match any
            // state already present at spawn instead of waiting for a change.
            severedMask.onChanged += ApplyState;
            fatal.onChanged += OnFatalChanged;
            // Only the server writes the enabled flag, taking the inspector default.
            if (isServer) dismembermentEnabled.value = enabledByDefault;
            ApplyState(severedMask.value);
        }

        protected override void OnDespawned()
        {
            severedMask.onChanged -= ApplyState;
            fatal.onChanged -= OnFatalChanged;
        }

        public bool IsSevered(DismembermentRegion region)
        {
            // The region is cast to byte before masking against the stored bits.
            return (severedMask.value & (byte)region) != 0;
        }

        public void ServerSetDismembermentEnabled(bool value)
        {
            if (isServer) dismembermentEnabled.value = value;
        }

        public DismembermentResult ServerApplyDragStrain(Rigidbody body, float force, float deltaTime, Vector3 separationImpulse)
        {
            // Guards run in a fixed order, so the caller gets the first reason the sever cannot
            // happen.
            if (!isServer) return DismembermentResult.NotAuthoritative;
            var part = FindPart(body);
            if (!part) return DismembermentResult.InvalidPart;
            if (!dismembermentEnabled.value) return DismembermentResult.Disabled;
            if (IsSevered(part.Region)) return DismembermentResult.AlreadySevered;
            // Strain builds up in the part over successive calls, and the limb comes off only once
            // AccumulateForce reports true.
            if (!part.AccumulateForce(force, deltaTime)) return DismembermentResult.InsufficientForce;
            return ServerSever(part, DismembermentCause.Force, separationImpulse);
        }

        /// <summary>
        /// Mirrors the impact checks without the authority test, so any peer can ask before
        /// requesting a sever.
        /// </summary>
        public bool CanSeverFromImpact(Rigidbody body)
        {
            var part = FindPart(body);
            return part && dismembermentEnabled.value && !IsSevered(part.Region);
        }

        public DismembermentResult ServerSeverFromImpact(Rigidbody body, Vector3 separationImpulse)
        {
            if (!isServer) return DismembermentResult.NotAuthoritative;
            var part = FindPart(body);
            if (!part) return DismembermentResult.InvalidPart;
            if (!dismembermentEnabled.value) return DismembermentResult.Disabled;
            if (IsSevered(part.Region)) return DismembermentResult.AlreadySevered;
            return ServerSever(part, DismembermentCause.Force, separationImpulse);
        }

        /// <summary>
        /// Tool severs look the part up by id and also require the part to accept that tool.
        /// </summary>
        public DismembermentResult ServerTrySeverWithTool(ushort partId, PhysicalItem tool, Vector3 separationImpulse)
        {
            if (!isServer) return DismembermentResult.NotAuthoritative;
            var part = FindPart(partId);
            if (!part) return DismembermentResult.InvalidPart;
            if (!dismembermentEnabled.value) return DismembermentResult.Disabled;
            if (IsSevered(part.Region)) return DismembermentResult.AlreadySevered;
            if (!part.AcceptsTool(tool)) return DismembermentResult.InvalidTool;
            return ServerSever(part, DismembermentCause.Tool, separationImpulse);
        }

        private DismembermentResult ServerSever(DismembermentPart part, DismembermentCause cause, Vector3 separationImpulse)
        {
            // Every sever path ends here. A part without a detached prefab or a first source body,
            // or no running NetworkManager, counts as invalid.
            if (!part.DetachedPrefab || part.SourceBodies == null || part.SourceBodies.Count == 0 ||
                !part.SourceBodies[0] || !NetworkManager.main)
                return DismembermentResult.InvalidPart;

            var rigidbody = part.SourceBodies[0];
            // Captured before the new bit is added, so the detached piece receives only the
            // regions cut earlier. E.g. LeftArm already cut, now cutting RightLeg: it gets LeftArm
            // while the mask becomes LeftArm|RightLeg.
            DismembermentRegion alreadySevered = SeveredRegions;
            severedMask.value |= (byte)part.Region;
            // The detached piece spawns at the first source body's pose, so it starts where the
            // limb was.
            var detached = Instantiate(part.DetachedPrefab, rigidbody.position, rigidbody.rotation);
            NetworkManager.main.Spawn(detached.gameObject);
            detached.ServerInitialize(part.SourceBodies, separationImpulse,
                networkPlayer ? networkPlayer.ColorId : PlayerColorId.Teal, alreadySevered);
            // Points the drag handle at the detached piece for this part.
            dragHandle?.ServerRebindSeveredPart(part, detached);
            part.ResetStrain();
            // Setting fatal triggers OnFatalChanged, which kills the body through NetworkHealth.
            if (part.IsFatal) fatal.value = true;

            if (networkPlayer) networkPlayer.ServerShake(0.55f);
            // Events fire only after the mask and fatal flag are updated, so listeners read the
            // new state.
            PartSevered?.Invoke(part.Region, cause);
            if (part.IsFatal) FatalPartSevered?.Invoke(part.Region);
            interactions?.ServerRefreshConstraints();
            // After a lost arm, items needing more hands than remain are dropped.
            interactions?.ServerDropItemsNeedingLostHands();
            return DismembermentResult.Severed;
        }

        public DismembermentResult ServerSeverRegion(DismembermentRegion region, Vector3 separationImpulse)
        {
            if (!isServer) return DismembermentResult.NotAuthoritative;
            if (!dismembermentEnabled.value) return DismembermentResult.Disabled;
            if (IsSevered(region)) return DismembermentResult.AlreadySevered;
            if (parts == null) return DismembermentResult.InvalidPart;
            // The first part whose region matches is severed with cause Force. If no part matches,
            // the result is InvalidPart.
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] && parts[i].Region == region)
                    return ServerSever(parts[i], DismembermentCause.Force, separationImpulse);
            return DismembermentResult.InvalidPart;
        }

        public bool CanSeverWithTool(Rigidbody body, PhysicalItem tool)
        {
            var part = FindPart(body);
            return part && dismembermentEnabled.value && !IsSevered(part.Region) && part.AcceptsTool(tool);
        }

        /// <summary>
        /// Both accessors return the same FindPart result.
        /// </summary>
        internal DismembermentPart GetPart(Rigidbody body) => FindPart(body);
        public DismembermentPart GetPartForRegion(Rigidbody body) => FindPart(body);

        /// <summary>
        /// Linear search, first part wins when more than one contains the body.
        /// </summary>
        private DismembermentPart FindPart(Rigidbody body)
        {
            if (parts == null) return null;
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] && parts[i].Contains(body)) return parts[i];
            return null;
        }

        private DismembermentPart FindPart(ushort partId)
        {
            if (parts == null) return null;
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] && parts[i].PartId == partId) return parts[i];
            return null;
        }

        private void ApplyState(int value)
        {
            // Any severed region at all hides the intact renderers, because the parts take over
            // presentation.
            bool anySevered = value != 0;
            if (intactPresentationRenderers != null)
                for (int i = 0; i < intactPresentationRenderers.Length; i++)
                    if (intactPresentationRenderers[i]) intactPresentationRenderers[i].enabled = !anySevered;

            if (parts != null)
                foreach (var part in parts)
                    if (part) part.ApplyState(anySevered, (value & (byte)part.Region) != 0);

            presentation?.SetDismembermentState((DismembermentRegion)value);
            // Only the server refreshes constraints, since it owns interaction state.
            if (isServer) interactions?.ServerRefreshConstraints();
        }

        // A fatal sever kills the body on the server.
        private void OnFatalChanged(bool value)
        {
            // Reacts only to the flag turning true, on the server. Health is fetched again in case
            // the reference was never assigned.
            if (!value || !isServer) return;
            if (!health) health = GetComponent<NetworkHealth>();
            if (health) health.ServerKill();
        }
    }
}
