/*
 * Tracks a networked character's health and death state, and only the server writes either value.
 * A hit goes through ServerApplyDamage, which scales it with ResolveDamage, lowers health and
 * raises Damaged. A strong enough hit also severs the struck limb through NetworkDismemberment,
 * and ServerKill runs once health reaches zero. ServerKill sets the synced dead flag and ragdolls
 * the body. Every peer watches that flag in OnDeadChanged, which raises Died or Revived.
 * ResolveDamage, IsFatalRegion and KnockbackSpeed are pure helpers; ResolveRegion reads only the
 * hit and the health component it is given.
 */
using System;
using Actors;
using PurrNet;
using UnityEngine;

namespace Physical
{
    public sealed class NetworkHealth : NetworkBehaviour
    {
        [SerializeField] [Min(1f)] private float maximumHealth = 100f;
        /// <summary>
        /// Starts at 100 whatever maximumHealth is set to; OnSpawned refills it on the server only
        /// when it is at or below zero.
        /// </summary>
        [SerializeField] private SyncVar<float> health = new(100f);
        [SerializeField] private SyncVar<bool> dead = new(false);

        [Tooltip("Damage on a single hit that also tears the limb it landed on.")]
        [SerializeField] [Min(0f)] private float limbSeverDamage = 45f;

        [Tooltip("Multiplier applied to damage that lands on a fatal seam (head or torso).")]
        [SerializeField] [Min(1f)] private float fatalRegionMultiplier = 2.5f;

        [SerializeField] private NetworkRagdoll ragdoll;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] [Min(0f)] private float severImpulse = 2.5f;

        public event Action<float, DamageHit> Damaged;
        public event Action Died;
        public event Action Revived;

        public float Health => health.value;
        /// <summary>
        /// Floored at 1 so Fraction never divides by zero or by a negative value.
        /// </summary>
        public float MaximumHealth => Mathf.Max(1f, maximumHealth);
        public float Fraction => Mathf.Clamp01(health.value / MaximumHealth);
        public bool IsDead => dead.value;

        private void Awake()
        {
            if (!ragdoll)
                ragdoll = GetComponent<NetworkRagdoll>();
            if (!dismemberment)
                dismemberment = GetComponent<NetworkDismemberment>();
        }

        protected override void OnSpawned()
        {
            // Subscribed here and removed on despawn, so Died and Revived fire only for changes
            // made after spawn, not for the value a peer spawns with.
            dead.onChanged += OnDeadChanged;
            if (isServer && health.value <= 0f)
                health.value = MaximumHealth;
        }

        protected override void OnDespawned()
        {
            dead.onChanged -= OnDeadChanged;
        }

        public static float ResolveDamage(float amount, DismembermentRegion region,
            float fatalMultiplier)
        {
            // Worked example: 20 damage to the head with a multiplier of 2.5 gives 50, while 20 to
            // a limb stays 20. A negative amount becomes 0, and a multiplier below 1 is treated as
            // 1, so a fatal region never takes less than the raw damage.
            return Mathf.Max(0f, amount)
                * (IsFatalRegion(region) ? Mathf.Max(1f, fatalMultiplier) : 1f);
        }

        public static bool IsFatalRegion(DismembermentRegion region)
        {
            // The region is tested as a bit set, so any value that includes the Head or Torso bit
            // counts as fatal.
            return (region & (DismembermentRegion.Head | DismembermentRegion.Torso)) != 0;
        }

        /// <summary>
        /// Region of the impact. Dismemberment parts are the authority once
        /// spawned; the hitbox under the ray covers everything else.
        /// </summary>
        public static DismembermentRegion ResolveRegion(RaycastHit hit, NetworkHealth health)
        {
            if (!health)
                return DismembermentRegion.None;

            NetworkDismemberment dismemberment = health.GetComponent<NetworkDismemberment>();
            if (dismemberment && hit.rigidbody)
            {
                DismembermentPart part = dismemberment.GetPartForRegion(hit.rigidbody);
                if (part)
                    return part.Region;
            }

            if (!hit.transform)
                return DismembermentRegion.None;

            ActorHitbox box = hit.transform.GetComponentInParent<ActorHitbox>();
            return box ? box.Region : DismembermentRegion.None;
        }

        public static float KnockbackSpeed(float impulse, float mass, float maximumSpeed)
        {
            // Worked example: impulse 10, mass 2 and a cap of 8 give min(5, 8) = 5. A mass below
            // 0.1 is treated as 0.1, so zero or tiny masses don't produce huge or infinite speeds,
            // and a negative cap gives 0.
            return Mathf.Min(Mathf.Max(0f, impulse) / Mathf.Max(0.1f, mass),
                Mathf.Max(0f, maximumSpeed));
        }

        public void ServerResetHealth()
        {
            if (!isServer)
                return;
            health.value = MaximumHealth;
            // Health is restored before the flag clears. Clearing the flag raises Revived on peers
            // through OnDeadChanged but leaves the ragdoll state untouched.
            dead.value = false;
        }

        /// <summary>
        /// Authority-only. Applies a resolved impact and returns the damage it
        /// resolved to. A hit strong enough severs the limb it landed on.
        /// </summary>
        public float ServerApplyDamage(DamageHit hit)
        {
            if (!isServer)
                return 0f;

            float amount = ResolveDamage(hit.Amount, hit.Region, fatalRegionMultiplier);
            if (amount <= 0f)
                return 0f;

            // Captured before the subtraction, so a corpse loses no more health and raises no
            // Damaged event but can still be dismembered. It also means ServerKill is reached only
            // on the hit that crosses zero.
            bool wasDead = dead.value;
            if (!wasDead)
            {
                health.value = Mathf.Max(0f, health.value - amount);
                Damaged?.Invoke(amount, hit);
            }

            // Compares the scaled amount, so with the defaults a 20-point head hit (50) reaches
            // the 45 threshold while a 20-point limb hit does not.
            if (dismemberment
                && hit.Region != DismembermentRegion.None
                && amount >= limbSeverDamage)
            {
                // A near-zero direction falls back to straight up so the sever impulse always has
                // a usable direction.
                Vector3 direction = hit.Direction.sqrMagnitude > 0.0001f
                    ? hit.Direction.normalized : Vector3.up;
                dismemberment.ServerSeverRegion(hit.Region, direction * severImpulse);
            }

            if (!wasDead && health.value <= 0f)
                ServerKill();

            return amount;
        }

        public void ServerKill()
        {
            // Returns early once dead, so repeated calls neither re-zero health nor re-ragdoll the
            // body.
            if (!isServer || dead.value)
                return;

            health.value = 0f;
            dead.value = true;
            // The ragdoll can still refuse this, for example while ragdolling is disallowed.
            if (ragdoll)
                ragdoll.SetRagdolled(true);
        }

        private void OnDeadChanged(bool value)
        {
            if (value)
                Died?.Invoke();
            else
                Revived?.Invoke();
        }
    }
}
