/*
 * Holds a float progress value that only the server can change, through set, add and reset calls
 * that do nothing on a client. While the object is spawned, each change of the replicated value is
 * passed on to the Changed event.
 */
using System;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay
{
    /// <summary>Server-authoritative numeric objective progress that replicates to clients.</summary>
    [Preserve]
    public sealed class ObjectiveCounter : NetworkBehaviour
    {
        [SerializeField] private string displayName = "Counter";
        [SerializeField]
        private SyncVar<float> value = new SyncVar<float>(0f);

        public event Action<float> Changed;
        public string DisplayName => displayName;
        public float Value => value.value;

        protected override void OnSpawned()
        {
            // Changed fires only between spawn and despawn. The matching removal in OnDespawned
            // stops a despawned counter from raising it.
            value.onChanged += OnValueChanged;
        }

        protected override void OnDespawned()
        {
            value.onChanged -= OnValueChanged;
        }

        public void ServerSet(float amount)
        {
            if (isServer)
                value.value = amount;
        }

        public void ServerAdd(float amount)
        {
            // Add reads the current value and writes the sum back. On a client the call is dropped
            // rather than accumulated.
            if (isServer)
                value.value += amount;
        }

        public void ServerReset()
        {
            if (isServer)
                value.value = 0;
        }

        private void OnValueChanged(float amount)
        {
            Changed?.Invoke(amount);
        }
    }
}
