using Interaction;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    // Hitscan fire from the muzzle along the use ray.
    //
    // Reload is an explicit scheduled action rather than being folded into the shot: the ammunition
    // accounting has to hold when shots arrive faster than the action's timing says, and a full weapon
    // has to refuse the action entirely. Folding the refill into the cycle would also give tapping
    // reload a firing rate.
    [RequireComponent(typeof(PhysicalItem))]
    [Preserve]
    public sealed class FirearmInteraction : HeldItemInteraction
    {
        // -1 until spawned: the server fills a new weapon with its factory loading. -1 rather than 0
        // so an empty weapon can be told apart from one never loaded.
        [SerializeField] private SyncVar<int> rounds = new(-1);
        [SerializeField] private SyncVar<int> reserve = new(-1);
        // Reloading as a time-bound state, using tick-synchronized timing:
        // the client only predicts, the server owns the end.
        [SerializeField] private SyncVar<uint> reloadStartTick = new(0);
        [SerializeField] private SyncVar<uint> reloadEndTick = new(0);
        [SerializeField, Min(0f), Tooltip("Impact impulse in newton-seconds, divided by the target's mass.")]
        private float impactImpulse = 9f;
        [SerializeField, Min(0f), Tooltip("Ceiling on the speed one round can impart, so a light body is not launched.")]
        private float maximumKnockbackSpeed = 2.4f;
        [SerializeField, Min(1f)] private float range = 60f;
        [SerializeField, Min(0f)] private float damage = 34f;
        // Seconds between shots.
        [SerializeField, Min(0.05f), Tooltip("Seconds between shots.")]
        private float cooldown = 0.35f;
        [SerializeField, Min(1)] private int magazineSize = 12;
        // Spare rounds carried with the weapon. Reloading draws from these, so ammunition is finite.
        [SerializeField, Min(0), Tooltip("Spare rounds carried with the weapon. Reloading draws from these, so ammunition is finite.")]
        private int reserveAmmunition = 36;
        // Seconds the weapon is out of action while reloading.
        [SerializeField, Min(0.1f), Tooltip("Seconds the weapon is out of action while reloading.")]
        private float reloadSeconds = 1.4f;
        [SerializeField] private LayerMask hitMask = ~0;
        [SerializeField, Tooltip("Durability a reload gives back, so working the action clears a jam. Zero makes a jammed weapon permanently dead, which a game may want and this prototype does not."), Min(0f)]
        private float jamClearRestores = 18f;
        // Damage the round must carry to sever the struck limb, matching NetworkHealth's own bar.
        [SerializeField, Min(0f), Tooltip("Damage a round must carry to take a limb off. Mirrors the health component's bar, so a shot does the same thing to a corpse as it would have done to the living body.")]
        private float limbSeverDamage = 32f;
        [SerializeField, Min(0f)] private float severImpulse = 2.5f;

        private readonly RaycastHit[] hits = new RaycastHit[16];
        private float readyAt;

        public bool IsReloading => reloadEndTick.value != 0;
        public float ReloadProgress => ReloadFraction(reloadStartTick.value, reloadEndTick.value, PreciseTick);

        public override string Prompt => IsReloading
                                           ? $"Reloading {Mathf.RoundToInt(ReloadProgress * 100f)}%"
                                           : ConditionAllowsUse(out var conditionReason)
                                               ? Rounds > 0
                                                   ? $"Fire  {Rounds}/{Reserve}"
                                                   : Reserve <= 0
                                                       ? "Out of ammunition"
                                                       : $"Reload  0/{Reserve}"
                                               : Reserve > 0
                                                   ? conditionReason + " Reload to clear"
                                                   : conditionReason;
        public override InteractionChannel Channel => InteractionChannel.Main;

        public override InteractionMode Mode => InteractionMode.Instant;
        public override int RequiredHands => 1;
        /// <summary>
        /// An unspawned -1 counts as loaded, matching Rounds reading it as a full magazine.
        /// </summary>
        public override bool IsActionable => rounds.value != 0 && !IsReloading && ConditionAllowsUse(out _);

        // -1 reads as the configured loading until the server's spawn value arrives.
        public int Rounds => rounds.value >= 0 ? rounds.value : magazineSize;
        public int Reserve => reserve.value >= 0 ? reserve.value : reserveAmmunition;
        public int MagazineSize => magazineSize;
        public float ReloadSeconds => reloadSeconds;
        /// <summary>
        /// Without a tick module this reads 0, which ReloadFraction clamps to no progress.
        /// </summary>
        double PreciseTick => networkManager && networkManager.tickModule != null ? networkManager.tickModule.syncedPreciseTick : 0.0;

        public static float ReloadFraction(uint startTick, uint endTick, double nowTick)
        {
            // An end tick of 0 means idle, so the bar reads full. An end at or before the start
            // has no span to divide by, and the unsigned subtraction below would wrap.
            if (endTick == 0 || endTick <= startTick)
                return 1f;
            uint span = endTick - startTick;
            // nowTick is a double, so a clock behind the start gives a negative fraction, which is
            // clamped to 0. Example: start 100, end 128, now 114 gives 14 / 28 = 0.5.
            return Mathf.Clamp01((float)((nowTick - startTick) / span));
        }

        protected override void OnSpawned()
        {
            base.OnSpawned();

            if (!isServer)
                return;

            // New weapons start loaded.
            if (rounds.value < 0) rounds.value = magazineSize;
            if (reserve.value < 0) reserve.value = reserveAmmunition;
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason))
                return false;

            if (!ConditionAllowsUse(out reason))
                return false;

            if (IsReloading)
            {
                reason = $"Reloading {Mathf.RoundToInt(ReloadProgress * 100f)}%";
                return false;
            }

            if (Rounds <= 0)
            {
                // Surface empty rather than silently ignoring the press.
                reason = Reserve > 0 ? "Empty — reload." : "Out of ammunition.";
                return false;
            }

            // readyAt is only set on server paths, so on a pure client this check never blocks.
            // The server's re-check decides.
            if (Time.time < readyAt)
            {
                reason = "Cycling.";
                return false;
            }

            return true;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || !player || !item)
                return;

            // Re-checked here, not trusted from CanInteractWith: the action window has opened since.
            if (rounds.value <= 0 || Time.time < readyAt)
                return;

            rounds.value--;
            readyAt = Time.time + cooldown;
            // The round is spent and the cooldown set before the ray is cast. Condition is
            // consumed after it, so this shot uses the effectiveness from before its own wear.
            EmitActionNoise(scale: 1f);
            Fire(player);
            // Each shot wears the weapon; a worn one may jam rather than fire on the next pull.
            ConsumeCondition(player);
        }

        void Fire(InteractionController player)
        {
            var muzzle = player.ActionOrigin;
            var direction = player.ActionDirection.normalized;
            // The direction is normalized, so range is measured in world units.
            int count = Physics.RaycastNonAlloc(muzzle, direction, hits, range, hitMask,
                                                QueryTriggerInteraction.Ignore);

            // First non-self hit.
            float best = float.PositiveInfinity;
            int bestIndex = -1;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (!hit.transform || hit.transform == player.transform)
                    continue;
                // Its own wielder's body is not a valid target.
                if (hit.transform.IsChildOf(player.transform))
                    continue;
                // Nor is the weapon itself.
                if (hit.transform.IsChildOf(transform))
                    continue;
                // RaycastNonAlloc returns hits in no set order, so the nearest is found by
                // scanning. Only the 16 hits the buffer holds are considered.
                if (hit.distance >= best)
                    continue;

                best = hit.distance;
                bestIndex = i;
            }

            if (bestIndex < 0)
                return;

            var target = hits[bestIndex];
            // Searched from the parent up, so a hit on any child collider reaches the body's
            // health.
            var health = target.transform.GetComponentInParent<NetworkHealth>();
            if (health)
                // Carried on the hit rather than inferred from the collider, so the reaction can
                // show which limb took it.
                health.ServerApplyDamage(new DamageHit(damage * ConditionEffectiveness, target.point, direction,
                                                       NetworkHealth.ResolveRegion(target, health)));

            var handle = target.transform.GetComponentInParent<RagdollHandle>();
            // Severing needs the worn-down damage to reach the bar. With 34 damage and a bar of
            // 32, effectiveness must be at least about 0.94.
            if (handle && target.rigidbody && damage * ConditionEffectiveness >= limbSeverDamage && handle.CanSeverFromImpact(target.rigidbody))
                handle.ServerSeverFromImpact(target.rigidbody, direction * severImpulse);

            // Forward along the shot rather than the spread normal: a round that hits at an angle
            // should carry the body away from it, not deflect outward across the surface.
            if (target.rigidbody && !target.rigidbody.isKinematic)
                target.rigidbody.AddForceAtPosition(direction * NetworkHealth.KnockbackSpeed(impactImpulse, target.rigidbody.mass, maximumKnockbackSpeed), target.point,
                                                   ForceMode.VelocityChange);
        }

        // Rounds a reload can load: the room left in the magazine, capped by the spare rounds.
        public static int ResolveReloadAmount(int loaded, int magazine, int spare)
            => Mathf.Max(0, Mathf.Min(Mathf.Max(0, magazine - loaded), Mathf.Max(0, spare)));

        // Begins a reload. Returns false when the action should be refused: already reloading, or
        // there is nothing to load and no jam to clear.
        public bool ServerReload()
        {
            if (!isServer || IsReloading)
                return false;

            // Fill unspawned values before the arithmetic, since -1 rounds would overstate the
            // room in the magazine.
            if (rounds.value < 0) rounds.value = magazineSize;
            if (reserve.value < 0) reserve.value = reserveAmmunition;

            // Nothing to load and nothing to clear is a refusal like any other, never a stranded
            // state: otherwise an empty, jammed weapon would sit permanently unusable (its gate is
            // only cleared by a reload completing here).
            bool clearsJam = jamClearRestores > 0f && !ConditionAllowsUse(out var _);
            // Clearing a jam is allowed even with a full magazine. Loading alone needs both room
            // and spare rounds.
            if (!clearsJam && ResolveReloadAmount(rounds.value, magazineSize, reserve.value) <= 0)
                return false;

            // With no tick clock there is nothing to time the reload against, so it completes at
            // once.
            if (!networkManager || networkManager.tickModule == null)
            {
                ServerFinishReload();
                return true;
            }

            // At least one tick keeps the end tick above the start, so IsReloading turns true.
            // Example: 1.4 s at a 0.05 s tick is 28 ticks.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(reloadSeconds / networkManager.tickModule.tickDelta));
            reloadStartTick.value = networkManager.tickModule.localTick;
            reloadEndTick.value = reloadStartTick.value + (uint)ticks;
            // Cooldown also blocks shooting during the reload window, which prevents firing while being reloaded.
            readyAt = Time.time + reloadSeconds;
            return true;
        }

        void Update()
        {
            if (!isServer || !IsReloading)
                return;
            // Runs on the server only. It completes once the local tick reaches the end tick.
            if (networkManager && networkManager.tickModule != null && networkManager.tickModule.localTick < reloadEndTick.value)
                return;

            ServerFinishReload();
        }

        void ServerFinishReload()
        {
            if (!isServer)
                return;

            // The refill is worked out at completion rather than at the start, so it matches the
            // counts as they stand then. Example: 3 loaded, 12 capacity, 5 spare gives 5, leaving
            // 8 loaded and 0 spare.
            int refill = ResolveReloadAmount(rounds.value, magazineSize, reserve.value);
            rounds.value += refill;
            reserve.value -= refill;
            RestoreConditionOnReload(jamClearRestores);
            // Zeroing the end tick is what clears IsReloading and lets the weapon be used again.
            reloadStartTick.value = 0;
            reloadEndTick.value = 0;
            EmitActionNoise(scale: 0.35f);
        }
    }
}
