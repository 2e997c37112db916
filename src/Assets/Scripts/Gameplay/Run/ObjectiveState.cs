/*
 * Holds a single true/false objective fact that only the server can set or reset, where reset
 * means false. While the object is spawned, each change of the replicated flag is passed on to
 * Changed.
 */
using System;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay
{
    /// <summary>Replicated boolean objective fact written only by server systems.</summary>
    [Preserve]
    public sealed class ObjectiveState : NetworkBehaviour
    {
        [SerializeField]
        private SyncVar<bool> value = new SyncVar<bool>(false);

        public event Action<bool> Changed;
        public bool Value => value.value;

        protected override void OnSpawned()
        {
            value.onChanged += OnChanged;
        }

        protected override void OnDespawned()
        {
            value.onChanged -= OnChanged;
        }

        public void ServerSet(bool state)
        {
            // On a client this does nothing and reports nothing, so the caller cannot tell that
            // the write was skipped.
            if (isServer)
                value.value = state;
        }

        public void ServerReset()
        {
            if (isServer)
                value.value = false;
        }

        private void OnChanged(bool state)
        {
            Changed?.Invoke(state);
        }
    }
}
