/*
 * A hold-to-interact network object that players work on until progress fills, with the fill time
 * scaled by how many players are live. On each interaction tick the server advances a synced
 * progress value. When it reaches 1, the server marks the object completed, fires the server event
 * and completes all current users. The completed flag's change callback, registered on spawn,
 * starts a short scale pulse that Update plays on the visual on every peer.
 */
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using Interaction;
using Physical;
using Player;
using Session;
using UnityEngine;
using UnityEngine.Events;

namespace Gameplay
{
    [UnityEngine.Scripting.Preserve]
    public sealed partial class Workable : NetworkInteraction
    {
        [SerializeField, Min(0.1f)] float baseDuration = 3f;
        [SerializeField, Min(1)] int maxContributors = 4;
        [SerializeField] PlayerCountScalingProfile scaling;
        [SerializeField] List<ItemTag> requiredToolTags = new List<ItemTag>();
        [SerializeField] Transform visual;
        [SerializeField] UnityEvent completedOnServer;
        [SerializeField] SyncVar<float> workProgress = new SyncVar<float>(0f);
        [SerializeField] SyncVar<bool> completed = new SyncVar<bool>(false);
        Vector3 visualRestScale;
        float pulse;

        public override string Prompt => completed.value ? "Complete" : "Work";
        public override bool IsActionable => !completed.value;
        public override InteractionMode Mode => InteractionMode.Hold;
        protected override int MaxUsers => maxContributors;
        public float Progress => workProgress.value;
        public bool IsComplete => completed.value;

        /// <summary>
        /// Captures the authored scale so the pulse always settles back to it.
        /// </summary>
        void Awake() => visualRestScale = visual ? visual.localScale : Vector3.one;

        protected override void OnSpawned() => completed.onChanged += OnCompletedChanged;

        protected override void OnDespawned()
        {
            completed.onChanged -= OnCompletedChanged;
            base.OnDespawned();
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (completed.value)
            {
                reason = "Already complete.";
                return false;
            }

            // An empty tag list means no tool is needed; otherwise the held item's definition must
            // have at least one of the tags.
            if (requiredToolTags.Count > 0)
            {
                if (!player.HeldItem || !player.HeldItem.Definition ||
                    !player.HeldItem.Definition.HasAnyTag(requiredToolTags))
                {
                    reason = "Required tool is missing.";
                    return false;
                }
            }

            return true;
        }

        protected override bool AdvanceInteraction(InteractionController player, float deltaTime, ref float progress)
        {
            // Only the server advances work; clients and completed objects return true without
            // touching progress.
            if (!isServer || completed.value) return true;
            // Counts only live players in the Player role, clamped to 1 through 4; six players
            // count as 4, none as 1.
            var playerCount = Mathf.Clamp(NetworkPlayer.LivePlayers.Count(x => x.Role == SessionRole.Player), 1, 4);
            var multiplier = scaling ? scaling.Resolve(playerCount).workDurationMultiplier : 1f;
            // With a base of 3 s and a multiplier of 0.5, the duration is 1.5 s; the multiplier is
            // floored at 0.01 and the result at 0.1 s.
            var duration = Mathf.Max(0.1f, baseDuration * Mathf.Max(0.01f, multiplier));
            workProgress.value = AdvanceProgress(workProgress.value, deltaTime, duration);
            progress = workProgress.value;
            if (workProgress.value < 1f) return false;

            completed.value = true;
            completedOnServer?.Invoke();
            CompleteAllUsers();
            return true;
        }

        public void ResetWork()
        {
            // Server-only; the synced values carry the reset to clients.
            if (!isServer) return;
            workProgress.value = 0f;
            completed.value = false;
        }

        /// <summary>
        /// Adds the fraction of the duration covered by this tick; at 0.5 progress with a 0.3 s
        /// tick and a 1.5 s duration the result is 0.7. A negative delta adds nothing, and the
        /// result never exceeds 1.
        /// </summary>
        public static float AdvanceProgress(float current, float deltaTime, float duration) =>
            Mathf.Clamp01(current + Mathf.Max(0f, deltaTime) / Mathf.Max(0.1f, duration));

        void OnCompletedChanged(bool value) { if (value) pulse = 1f; }

        void Update()
        {
            if (!visual) return;
            pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 4f);
            // The pulse decays from 1 to 0 in 0.25 s, and the sine peaks at pulse 0.5, giving a
            // 1.08 scale before returning to 1.
            var scale = 1f + Mathf.Sin(pulse * Mathf.PI) * 0.08f;
            // Exponential smoothing toward the target, so the easing speed does not depend on
            // frame rate.
            visual.localScale = Vector3.Lerp(visual.localScale, visualRestScale * scale, 1f - Mathf.Exp(-18f * Time.deltaTime));
        }
    }
}
