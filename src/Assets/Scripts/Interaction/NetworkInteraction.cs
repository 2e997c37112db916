/*
 * Server-side base for networked objects a player can interact with, tracking who is using it and
 * for how long. CanInteractAt checks, in order, player state, capacity, free hands, range, line of
 * sight and a subclass hook. ServerBegin registers a player in users and elapsed. ServerTick is
 * then called repeatedly until the run completes or is cancelled, and Remove keeps both
 * collections in step. Instant interactions finish inside ServerBegin. Timed ones accumulate
 * elapsed time against Duration. Continuous ones never finish on their own; they run
 * OnContinuousInteraction until cancelled or closed by CompleteAllUsers.
 */
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Interaction
{
    public abstract class NetworkInteraction : NetworkBehaviour
    {
        [SerializeField] private string prompt = "Interact";
        [SerializeField] private InteractionChannel channel;
        [SerializeField] private InteractionMode mode;
        [SerializeField, Min(0.01f)] private float duration = 1f;
        [SerializeField] private int priority;
        [SerializeField, Min(1)] private int maxUsers = 1;
        [SerializeField, Min(0.25f)] private float maxDistance = 3f;
        [SerializeField] private bool requireLineOfSight = true;
        [SerializeField, Range(0, 2)] private int requiredHands;
        [SerializeField] private Transform interactionPoint;

        /// <summary>
        /// Players with a run in progress; its count feeds ActiveUsers and the capacity check.
        /// </summary>
        private readonly HashSet<InteractionController> users = new();
        /// <summary>
        /// Seconds each current user has spent on a timed run, reset to zero by ServerBegin.
        /// </summary>
        private readonly Dictionary<InteractionController, float> elapsed = new();
        /// <summary>
        /// RaycastNonAlloc writes at most 16 hits into this reused buffer, so only those are
        /// examined.
        /// </summary>
        private readonly RaycastHit[] visibilityHits = new RaycastHit[16];

        public virtual string Prompt => prompt;
        public virtual InteractionChannel Channel => channel;
        public virtual InteractionMode Mode => mode;
        public int Priority => priority;
        public float Duration => duration;
        public int ActiveUsers => users.Count;
        public virtual int RequiredHands => requiredHands;
        protected virtual int MaxUsers => maxUsers;
        public virtual Vector3 InteractionPosition =>
            interactionPoint ? interactionPoint.position : transform.position;

        public virtual bool CanInteract(InteractionController player, out string reason)
        {
            return CanInteractAt(player, InteractionPosition, out reason);
        }

        public virtual bool CanInteractAt(InteractionController player,
            Vector3 position, out string reason)
        {
            // The checks run in order, and the first one that fails supplies the reason.
            if (!player || !player.CanStartInteraction)
            {
                reason = "Player cannot interact right now.";
                return false;
            }

            // A player already in users skips the capacity check, so CanContinueInteraction still
            // passes for current users when the station is full.
            if (!users.Contains(player) && users.Count >= MaxUsers)
            {
                reason = "In use.";
                return false;
            }

            if (player.AvailableHands < RequiredHands)
            {
                // Any failing count other than 1 reports two hands; RequiredHands is 0 to 2 in the
                // inspector.
                reason = RequiredHands == 1 ? "A hand is required." : "Two hands are required.";
                return false;
            }

            var delta = position - player.InteractionOrigin;
            // Squared lengths avoid a square root: with maxDistance 3 the limit is 9, so a delta
            // of (2, 2, 1) with sqrMagnitude 9 is still in range.
            if (delta.sqrMagnitude > maxDistance * maxDistance)
            {
                reason = "Too far away.";
                return false;
            }

            // This runs only after the range check has passed, so the ray cast never exceeds
            // maxDistance.
            if (requireLineOfSight && IsBlocked(player, delta))
            {
                reason = "Blocked.";
                return false;
            }

            return CanInteractWith(player, out reason);
        }

        protected virtual bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool IsActionable => true;

        /// <summary>
        /// The default accepts any hit as sub-target 0 with no local point.
        /// </summary>
        public virtual bool TryCreateInteractionHit(RaycastHit hit,
            out ushort subTargetId, out Vector3 localHitPoint)
        {
            subTargetId = 0;
            localHitPoint = Vector3.zero;
            return true;
        }

        public virtual bool TryResolveInteractionHit(ushort subTargetId,
            Vector3 localHitPoint, Vector3 requestedWorldPoint,
            out Vector3 worldPoint, out Rigidbody hitBody)
        {
            worldPoint = requestedWorldPoint;
            hitBody = null;
            // The default resolves only sub-target 0, keeping the requested world point and
            // reporting no body.
            return subTargetId == 0;
        }

        /// <summary>
        /// The default re-runs the full checks at InteractionPosition on every tick, not at the
        /// original hit point.
        /// </summary>
        public virtual bool CanContinueInteraction(InteractionController player,
            out string reason)
        {
            return CanInteract(player, out reason);
        }

        private bool IsBlocked(InteractionController player, Vector3 delta)
        {
            // The ray is cast from the player's origin toward the target position and is exactly
            // as long as the gap, on all layers, ignoring triggers.
            int count = Physics.RaycastNonAlloc(player.InteractionOrigin,
                delta.normalized, visibilityHits, delta.magnitude, ~0,
                QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            Transform blocker = null;
            for (int i = 0; i < count; i++)
            {
                var hit = visibilityHits[i];
                var hitTransform = hit.transform;
                // The player's own colliders and any held item are skipped, so they never count as
                // obstructions.
                if (!hitTransform ||
                    hitTransform == player.transform ||
                    hitTransform.IsChildOf(player.transform))
                {
                    continue;
                }

                var held = player.HeldItem;
                if (held && (hitTransform == held.transform || hitTransform.IsChildOf(held.transform)))
                {
                    continue;
                }

                // Results are not sorted, so the nearest remaining hit is tracked by hand.
                if (hit.distance >= nearest)
                {
                    continue;
                }

                nearest = hit.distance;
                blocker = hitTransform;
            }

            // No remaining hit means clear, and the nearest hit blocks only when it lies outside
            // this object's hierarchy, neither a child nor an ancestor of it.
            return blocker && !blocker.IsChildOf(transform) && !transform.IsChildOf(blocker);
        }

        internal bool ServerBegin(InteractionController player, Vector3 hitPoint,
            Rigidbody hitBody, out bool completed)
        {
            completed = false;
            // A player who is already a user passes the checks but fails users.Add, so a second
            // begin returns false.
            if (!isServer || !CanInteractAt(player, hitPoint, out _) || !users.Add(player))
            {
                return false;
            }

            elapsed[player] = 0f;
            OnInteractionStarted(player, hitPoint, hitBody);
            // A true return means the run stays open for ticking; an instant run completes here
            // and returns false with completed set.
            if (Mode != InteractionMode.Instant)
            {
                return true;
            }

            OnInteractionCompleted(player);
            Remove(player);
            completed = true;
            return false;
        }

        internal bool ServerTick(InteractionController player, float deltaTime,
            out float progress, out bool completed)
        {
            progress = 0f;
            completed = false;
            // Ticking a non-user or a player who fails the continue check goes through
            // ServerCancel, which does nothing for non-users.
            if (!isServer || !users.Contains(player) ||
                !CanContinueInteraction(player, out _))
            {
                ServerCancel(player);
                return false;
            }

            // A subclass's advance may release the player itself, so the run
            // can already have finished.
            bool finished = AdvanceInteraction(player, deltaTime, ref progress);
            if (!users.Contains(player))
            {
                completed = true;
                return false;
            }

            // Not finished yet, so the run stays open.
            if (!finished)
            {
                return true;
            }

            OnInteractionCompleted(player);
            Remove(player);
            completed = true;
            return false;
        }

        internal void ServerCancel(InteractionController player)
        {
            // The guard means OnInteractionCancelled fires at most once per run.
            if (!users.Contains(player))
            {
                return;
            }

            OnInteractionCancelled(player);
            Remove(player);
        }

        /// <summary>
        /// Returns true once the run is complete. Continuous stations never
        /// complete on their own; they stay occupied until released.
        /// </summary>
        protected virtual bool AdvanceInteraction(InteractionController player,
            float deltaTime, ref float progress)
        {
            if (Mode == InteractionMode.Continuous)
            {
                OnContinuousInteraction(player, deltaTime);
                return false;
            }

            // With Duration 2 and ticks of 0.5, progress reads 0.25, 0.5, 0.75 and then 1, so the
            // fourth tick finishes; the 0.01 floor keeps the division finite.
            float value = elapsed[player] + deltaTime;
            elapsed[player] = value;
            progress = Mathf.Clamp01(value / Mathf.Max(0.01f, Duration));
            return progress >= 1f;
        }

        protected virtual void OnInteractionStarted(InteractionController player) { }

        protected virtual void OnInteractionStarted(InteractionController player,
            Vector3 hitPoint, Rigidbody hitBody)
        {
            // Subclasses can override whichever overload they need, because the detailed one
            // forwards here by default.
            OnInteractionStarted(player);
        }
        protected virtual void OnContinuousInteraction(InteractionController player,
            float deltaTime) { }
        protected virtual void OnInteractionCompleted(InteractionController player) { }
        protected virtual void OnInteractionCancelled(InteractionController player) { }

        /// <summary>
        /// Closes the run for every current user.
        /// </summary>
        protected void CompleteAllUsers()
        {
            if (!isServer)
            {
                return;
            }

            // The loop iterates over a copy because Remove changes users during the loop. Each
            // player also gets ServerInteractionCompleted, which the ServerTick path does not
            // call.
            foreach (var player in new List<InteractionController>(users))
            {
                OnInteractionCompleted(player);
                player.ServerInteractionCompleted(this);
                Remove(player);
            }
        }

        /// <summary>
        /// Both collections are cleared together so elapsed never keeps entries for departed users.
        /// </summary>
        private void Remove(InteractionController player)
        {
            users.Remove(player);
            elapsed.Remove(player);
        }

        protected override void OnDespawned()
        {
            // On despawn each user is told the interaction completed, but neither the completed
            // nor the cancelled hook runs.
            foreach (var player in new List<InteractionController>(users))
            {
                player.ServerInteractionCompleted(this);
            }

            users.Clear();
            elapsed.Clear();
        }
    }
}
