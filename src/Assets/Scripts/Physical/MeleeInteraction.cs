/*
 * Server-run melee swing for a held item. A swing is validated against the item's condition and a
 * cooldown, recorded with the wielder's aim, and then resolved in Update once contactDelay has
 * passed. Resolving it sphere-casts along the stored aim and picks the nearest hit that is neither
 * the wielder nor the weapon. That hit gets knock-back, damage through NetworkHealth, and a
 * severing attempt through RagdollHandle, and the weapon loses condition whether or not anything
 * was hit.
 */
using Interaction;
using Player;
using PurrNet;
using UnityEngine;

namespace Physical
{
    [RequireComponent(typeof(PhysicalItem))]
    public sealed class MeleeInteraction : HeldItemInteraction
    {
        [SerializeField, Min(0.5f)] private float range = 2.5f;
        [Tooltip("A swing has width, unlike a bullet, so the strike sweeps a sphere rather than a ray.")]
        [SerializeField, Min(0f)] private float radius = 0.35f;
        [SerializeField, Min(0f)] private float damage = 55f;

        [Tooltip("Knock-back impulse in newton-seconds. Divided by the target's mass, so a heavy "+
                 "corpse shrugs off what would send a light one flying.")]
        [SerializeField, Min(0f)] private float impactImpulse = 14f;

        [Tooltip("Ceiling on the speed one hit can impart, so a very light body is not launched.")]
        [SerializeField, Min(0f)] private float maximumKnockbackSpeed = 3.5f;

        [Tooltip("Seconds before the weapon can swing again.")]
        [SerializeField, Min(0.05f)] private float cooldown = 0.5f;

        [Tooltip("Seconds between the swing starting and the blade connecting. Without this the limb "+
                 "comes off before the blade has visibly arrived.")]
        [SerializeField, Min(0f)] private float contactDelay = 0.16f;
        [SerializeField, Min(0f)] private float separationImpulse = 3.5f;
        [SerializeField] private LayerMask hitMask = ~0;

        [Tooltip("Camera shake when the swing connects. Small: a landed hit, not a catastrophe.")]
        [SerializeField, Range(0f, 1f)] private float connectShake = 0.28f;

        /// <summary>
        /// Shared buffer for the non-allocating sphere cast, so at most 16 hits are seen per swing.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// The wielder, origin and direction are captured when the swing starts, so a strike
        /// landing later uses that aim rather than where the player looks at contact time.
        /// </summary>
        private InteractionController striker;
        private Vector3 strikeOrigin;
        private Vector3 strikeDirection;
        private float readyAt;
        /// <summary>
        /// Below zero means no strike is pending; Update resets it to -1 after each resolved swing.
        /// </summary>
        private float strikeAt = -1f;

        public override string Prompt => "Swing";
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override int RequiredHands => 1;
        public override bool RequiresFocusedTarget => false;
        public float ContactDelay => contactDelay;
        public float Cooldown => cooldown;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // Checks run in order, base rules, then condition, then cooldown, so reason holds the
            // first failure found.
            if (!base.CanInteractWith(player, out reason)) return false;
            if (!ConditionAllowsUse(out reason)) return false;
            if (Time.time < readyAt) { reason = "Recovering."; return false; }
            return true;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || !player || !item) return;
            // The cooldown is checked again here because this is the server's own gate; only the
            // server sets readyAt. With cooldown 0.5 and contactDelay 0.16, a swing at t=10 locks
            // out until 10.5 and strikes at 10.16.
            if (Time.time < readyAt) return;
            readyAt = Time.time + cooldown;
            EmitActionNoise(1f);

            // Schedule the contact rather than striking now: the swing animation plays for
            // contactDelay seconds and the severing has to land when the blade does.
            striker = player;
            strikeOrigin = player.ActionOrigin;
            strikeDirection = player.ActionDirection;
            strikeAt = Time.time + contactDelay;
        }

        private void Update()
        {
            // Only the server resolves strikes, and only after the scheduled contact time.
            if (!isServer || strikeAt < 0f || Time.time < strikeAt) return;
            // Clearing the schedule and the stored striker first makes each scheduled swing
            // resolve exactly once.
            strikeAt = -1f;
            InteractionController striker = this.striker;
            this.striker = null;
            if (striker) Strike(striker, strikeOrigin, strikeDirection);

            // A weapon degrades whether or not it connects -- missing helps nothing.
            ConsumeCondition(striker, 1f);
        }

        /// <summary>
        /// Sweeps rather than rays: an arm is thick compared with a bullet, and a ray through the
        /// air beside the limb is a whiff.
        /// </summary>
        private void Strike(InteractionController player, Vector3 origin, Vector3 direction)
        {
            // Normalised so the cast length equals range and the knock-back and separation vectors
            // scale only by their impulses.
            direction.Normalize();

            int count = Physics.SphereCastNonAlloc(origin, radius, direction, hits, range, hitMask,
                QueryTriggerInteraction.Ignore);

            float nearest = float.PositiveInfinity;
            int chosen = -1;
            // Non-alloc cast results come in no guaranteed order, so the loop keeps the smallest
            // distance. It skips hits on the wielder's own hierarchy and on the weapon itself.
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (!hit.transform) continue;
                if (hit.transform == player.transform) continue;
                if (hit.transform.IsChildOf(player.transform)) continue;
                if (hit.transform.IsChildOf(transform)) continue;
                if (hit.distance >= nearest) continue;
                nearest = hit.distance;
                chosen = i;
            }

            // Nothing valid in reach: no shake, damage or severing, though Update still consumes
            // condition.
            if (chosen < 0) return;

            RaycastHit connected = hits[chosen];
            player.GetComponent<NetworkPlayer>()?.ServerShake(connectShake);

            // Before dismemberment, so the limb flies out at the moment of impact rather than
            // bouncing off as a bystander.
            if (connected.rigidbody && !connected.rigidbody.isKinematic)
            {
                // VelocityChange ignores the body's mass, so the mass scaling and speed cap come
                // entirely from NetworkHealth.KnockbackSpeed.
                connected.rigidbody.AddForceAtPosition(
                    direction * NetworkHealth.KnockbackSpeed(impactImpulse, connected.rigidbody.mass,
                        maximumKnockbackSpeed),
                    connected.point, ForceMode.VelocityChange);
            }

            var health = connected.transform.GetComponentInParent<NetworkHealth>();
            if (health)
            {
                // Damage is scaled by ConditionEffectiveness, and the region is resolved from the
                // hit collider here so it travels inside the DamageHit.
                health.ServerApplyDamage(new DamageHit(damage * ConditionEffectiveness, connected.point, direction,
                    NetworkHealth.ResolveRegion(connected, health)));
            }

            // Severing is attempted only when the hit has a rigidbody and the handle accepts this
            // item as a tool.
            var handle = connected.transform.GetComponentInParent<RagdollHandle>();
            if (handle && connected.rigidbody && handle.CanSeverWithTool(connected.rigidbody, item))
                handle.ServerTrySeverWithTool(connected.rigidbody, item, direction * separationImpulse);
        }
    }
}
