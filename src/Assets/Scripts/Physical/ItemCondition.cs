using System;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    // A durability pool and the three ways it can run out.
    [Preserve]
    public sealed class ItemCondition : NetworkBehaviour
    {
        [SerializeField, Min(1f)] private float maximumDurability = 100f;
        // Durability spent per use. One swing, one shot, one cut.
        [SerializeField, Min(0f), Tooltip("Durability spent per use. One swing, one shot, one cut.")]
        private float lossPerUse = 5f;
        [SerializeField] private ConditionFailure atZero = ConditionFailure.Useless;
        // How well a Degrade item works once worn out, as a fraction of its full effect. Ignored by
        // the other two failure modes.
        [SerializeField, Range(0f, 1f), Tooltip("How well a Degrade item works once worn out, as a fraction of its full effect. Ignored by the other two failure modes.")]
        private float degradedEffectiveness = 0.35f;
        // The reason the gate reports, and what a worn-out item shows.
        [SerializeField] private string brokenReason = "Worn out.";

        // -1 until the server writes the spawn value: PurrNet's default would read as "worn out" at
        // zero, which would flag every freshly spawned item before the handshake has run.
        [SerializeField] private SyncVar<float> durability = new(-1f);

        public event Action Changed;
        public event Action Broke;

        public float Durability => durability.value >= 0f ? durability.value : MaximumDurability;
        public float MaximumDurability => Mathf.Max(1f, maximumDurability);
        public float Fraction => Mathf.Clamp01(Durability / MaximumDurability);
        public ConditionFailure AtZero => atZero;
        public bool IsWornOut => Durability <= 0f;
        public string BrokenReason => brokenReason;

        public bool IsUsable => !IsWornOut || atZero == ConditionFailure.Degrade;

        public float CurrentEffectiveness => Effectiveness(Fraction, atZero, degradedEffectiveness);

        // Full effect until worn out; after that the failure mode decides.
        public static float Effectiveness(float fraction, ConditionFailure atZero, float degraded)
        {
            if (Mathf.Clamp01(fraction) > 0f)
                return 1f;
            return atZero == ConditionFailure.Degrade ? Mathf.Clamp01(degraded) : 0f;
        }

        // Durability after uses expressed as a float count, because "how many swings until it breaks"
        // is a rehearsal question that should be allowed to be fractional and answered in advance.
        public static float AfterUse(float durability, float lossPerUse, float uses)
            => Mathf.Max(0f, durability - Mathf.Max(0f, lossPerUse) * Mathf.Max(0f, uses));

        protected override void OnSpawned()
        {
            durability.onChanged += OnDurabilityChanged;

            if (isServer && durability.value < 0f)
                durability.value = MaximumDurability;
        }

        protected override void OnDespawned() => durability.onChanged -= OnDurabilityChanged;

        void OnDurabilityChanged(float _) => Changed?.Invoke();

        // Server entry point. Reports whether this call is the one that broke it, so the caller can
        // treat the moment as a discrete event instead of also reading the state afterward.
        public bool ServerConsume(float uses = 1f)
        {
            if (!isServer || lossPerUse <= 0f)
                return false;

            float current = Durability;
            if (current <= 0f)
                return false;

            durability.value = AfterUse(current, lossPerUse, uses);
            if (durability.value > 0f)
                return false;

            Broke?.Invoke();
            return true;
        }

        // Repair or reload clears the worn-out gate.
        public void ServerRepair(float amount)
        {
            if (!isServer)
                return;
            durability.value = Mathf.Clamp(Durability + Mathf.Max(0f, amount), 0f, MaximumDurability);
        }

        public void ServerRestore()
        {
            ServerRepair(MaximumDurability);
        }
    }
}
