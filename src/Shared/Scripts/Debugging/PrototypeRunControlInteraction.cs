/*
 * Provides an instant interaction that lets the host start, reset or advance the run on the
 * referenced RunController. The serialized action chooses both the prompt text and the server call
 * made on completion.
 */
using Gameplay;
using Interaction;
using UnityEngine;
using UnityEngine.Scripting;

namespace Debugging
{
    [Preserve]
    public sealed class PrototypeRunControlInteraction : NetworkInteraction
    {
        [SerializeField] private PrototypeRunControlAction action;
        [SerializeField] private RunController run;

        /// <summary>
        /// Any action other than Start or Reset falls through to advancing the phase, matching the
        /// default branch of the switch below.
        /// </summary>
        public override string Prompt => action switch
        {
            PrototypeRunControlAction.Start => "Start run",
            PrototypeRunControlAction.Reset => "Reset run",
            _ => "Advance phase"
        };

        public override InteractionMode Mode => InteractionMode.Instant;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;

            var character = player.GetComponent<Player.NetworkPlayer>();
            // Players without a NetworkPlayer component, or who are not the session host, are
            // refused with a reason.
            if (character && character.SessionPlayer.IsHost) return true;

            reason = "Host only.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Host status is checked again on completion, so only a host changes the run; nothing
            // happens when no run is assigned.
            if (!run) return;
            var character = player.GetComponent<Player.NetworkPlayer>();
            if (character is null || !character.SessionPlayer.IsHost) return;

            switch (action)
            {
                case PrototypeRunControlAction.Start:
                    run.ServerStartRun();
                    break;
                case PrototypeRunControlAction.Reset:
                    run.ServerResetRun();
                    break;
                default:
                    run.ServerAdvancePhase();
                    break;
            }
        }
    }
}
