using Interaction;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// Minimal test interactable. When the interaction completes on the server, it ragdolls the
    /// player who used it.
    /// </summary>
    public sealed class RagdollTrigger : NetworkInteraction
    {
        public override string Prompt => "Test ragdoll";

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer)
            {
                return;
            }

            if (player.TryGetComponent(out NetworkRagdoll ragdoll))
            {
                ragdoll.SetRagdolled(true);
            }
        }
    }
}
