/*
 * A seat that only one player can hold at a time, with the holder's owner id kept in the inherited
 * occupant sync value. On the server, finishing an interaction claims a free seat, gives the
 * station to the player's controller and moves the player to SeatAnchor while keeping their view.
 * ServerExit releases the seat only for its current holder. Update frees the seat once the holder
 * has no live player, and OnDespawned routes a still-present holder through ServerExit.
 */
using PurrNet;
using Interaction;
using Player;
using UnityEngine;
using UnityEngine.Events;

namespace Gameplay
{
    [UnityEngine.Scripting.Preserve]
    public sealed partial class Workstation : OccupiedStation
    {
        [SerializeField] UnityEvent enteredOnServer;
        [SerializeField] UnityEvent exitedOnServer;

        public override string Prompt => occupant.value.HasValue ? "In use" : "Operate";
        public override bool IsActionable => !occupant.value.HasValue;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // The current occupant still passes, so only other players get the "In use." reason.
            if (!occupant.value.HasValue || occupant.value == player.OwnerId) return true;
            reason = "In use.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // The seat is checked again on the server, so a completion is ignored if someone
            // already holds it or the player has no owner id.
            if (!isServer || occupant.value.HasValue || !player.OwnerId.HasValue) return;
            occupant.value = player.OwnerId;
            player.ServerSetStation(this);
            player.ServerPlaceAt(SeatAnchor, preserveView: true);
            enteredOnServer?.Invoke();
        }

        internal override void ServerExit(InteractionController player)
        {
            // Only the recorded occupant can release the seat; a null controller or any other
            // player is ignored.
            if (!isServer || !player || occupant.value != player.OwnerId) return;
            occupant.value = null;
            player.ServerSetStation(null);
            exitedOnServer?.Invoke();
        }

        void Update()
        {
            if (!isServer || !occupant.value.HasValue) return;
            // A holder with no live player has no controller to clear, so only the seat value is
            // reset and the exit event fires.
            if (!FindOccupant()) { occupant.value = null; exitedOnServer?.Invoke(); }
        }

        /// <summary>
        /// Linear scan of live players that returns the first controller whose owner matches, or
        /// null.
        /// </summary>
        InteractionController FindOccupant()
        {
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (player.owner == occupant.value)
                    return player.GetComponent<InteractionController>();
            }

            return null;
        }

        protected override void OnDespawned()
        {
            if (isServer)
            {
                var player = FindOccupant();
                if (player is not null) ServerExit(player);
            }

            // The occupant is released before base teardown runs.
            base.OnDespawned();
        }
    }
}
