/*
 * Lets a player flip a shared safety flag. The prompt reads the current value, and completion
 * writes the opposite value through ServerSet.
 */
using Gameplay;
using Interaction;
using UnityEngine;
using UnityEngine.Scripting;

namespace Debugging
{
    [Preserve]
    public sealed class PrototypeStateToggleInteraction : NetworkInteraction
    {
        [SerializeField] private ObjectiveState state;

        public override string Prompt =>
            state && state.Value ? "Disable safety" : "Enable safety";
        public override InteractionMode Mode => InteractionMode.Instant;

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (state) state.ServerSet(!state.Value);
        }
    }
}
