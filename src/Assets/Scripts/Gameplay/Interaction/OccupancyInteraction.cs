/*
 * Lets one player at a time occupy a fixed spot, all decided on the server. A completed
 * interaction records the player's owner id as occupant, binds the player to this station and
 * moves them to SeatAnchor. If concealsOccupant is set, it also hides them from perception.
 * ServerExit undoes this for the matching player. Update polls the live players each frame so that
 * an occupant who vanishes without exiting frees the seat, and OnDespawned exits or reveals
 * whoever is left.
 */
using Interaction;
using Perception;
using Player;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;

namespace Gameplay
{
    /// <summary>
    /// Takes and holds a fixed place — hiding in a cabinet, sitting in the barber's chair — and
    /// releases it when the occupant leaves or disappears.
    ///
    /// Hiding conceals; sitting need not — `concealsOccupant` decides.
    /// </summary>
    [Preserve]
    public sealed class OccupancyInteraction : OccupiedStation
    {
        [Tooltip("Whether being inside makes the occupant unnoticeable. Off for a seat " +
                 "that merely holds you — a barber's chair is occupancy without concealment.")]
        [SerializeField]
        private bool concealsOccupant = true;

        [Tooltip("Shown while empty; games rename it per fixture.")]
        [SerializeField]
        private string enterPrompt = "Hide";

        [SerializeField]
        private UnityEvent enteredOnServer;

        [SerializeField]
        private UnityEvent exitedOnServer;

        /// <summary>
        /// Set only when concealment was applied, so Reveal undoes it on exactly that object; it is
        /// cleared on every reveal, independent of occupant.
        /// </summary>
        private GameObject concealed;

        public bool ConcealsOccupant => concealsOccupant;

        public override string LeaveNoun => "hiding place";

        /// <summary>
        /// An empty spot shows the configured prompt and is actionable; once any owner id is stored
        /// it reads "Occupied" and stops being actionable for everyone.
        /// </summary>
        public override string Prompt => occupant.value.HasValue ? "Occupied" : enterPrompt;

        public override bool IsActionable => !occupant.value.HasValue;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason))
                return false;

            // The current occupant still passes this check, so they can interact again;
            // OnInteractionCompleted then returns early because the seat is already held.
            if (occupant.value.HasValue && occupant.value != player.OwnerId)
            {
                reason = "Occupied.";
                return false;
            }

            return true;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Occupancy is written only on the server, only into an empty seat, and only for a
            // player with an owner id, since that id is what exit and polling later match against.
            if (!isServer || occupant.value.HasValue || !player.OwnerId.HasValue)
                return;

            occupant.value = player.OwnerId;
            player.ServerSetStation(this);
            player.ServerPlaceAt(SeatAnchor, true);

            if (concealsOccupant)
            {
                concealed = player.gameObject;
                PerceptionConcealment.Conceal(concealed);
            }

            enteredOnServer?.Invoke();
        }

        internal override void ServerExit(InteractionController player)
        {
            // Only the recorded occupant can leave; a null or destroyed controller or a different
            // owner id changes nothing.
            if (!isServer || !player || occupant.value != player.OwnerId)
                return;

            occupant.value = null;
            player.ServerSetStation(null);
            Reveal();
            exitedOnServer?.Invoke();
        }

        private void Reveal()
        {
            // A destroyed GameObject compares as null in Unity, so there is nothing to reveal, but
            // the field is still cleared to drop the stale reference.
            if (!concealed)
            {
                concealed = null;
                return;
            }

            PerceptionConcealment.Reveal(concealed);
            concealed = null;
        }

        private void Update()
        {
            if (!isServer || !occupant.value.HasValue)
                return;

            // The occupant can disappear without going through a path that calls ServerExit:
            // they are destroyed, or disconnect. Either way the seat must not stay taken.
            if (!FindOccupant())
            {
                occupant.value = null;
                Reveal();
            }
        }

        /// <summary>
        /// Linear scan of the live players by owner id; returns null when no live player has that
        /// id, as after a disconnect.
        /// </summary>
        private InteractionController FindOccupant()
        {
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                if (player.owner == occupant.value)
                    return player.GetComponent<InteractionController>();
            }

            return null;
        }

        protected override void OnDespawned()
        {
            // A destroyed fixture must not leave a player concealed forever.
            if (isServer)
            {
                InteractionController player = FindOccupant();
                if (player is not null)
                    ServerExit(player);
            }

            // Runs on every peer and after ServerExit, so any concealment still held, such as when
            // no live occupant was found, is released before the base despawn.
            Reveal();
            base.OnDespawned();
        }
    }
}
