using PurrNet;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// A station one player takes over in full.
    /// </summary>
    public abstract class OccupiedStation : NetworkInteraction
    {
        /// <summary>
        /// A null value means no one occupies the station.
        /// </summary>
        [SerializeField] protected SyncVar<PlayerID?> occupant = new();
        [SerializeField] protected Transform seatAnchor;
        [SerializeField] protected Transform cameraAnchor;

        public PlayerID? Occupant => occupant.value;
        public bool IsOccupied => occupant.value.HasValue;

        public Transform SeatAnchor => seatAnchor ? seatAnchor : transform;
        /// <summary>
        /// The camera falls back to the seat anchor, which in turn falls back to the station's own
        /// transform.
        /// </summary>
        public virtual Transform CameraAnchor => cameraAnchor ? cameraAnchor : SeatAnchor;

        /// <summary>
        /// Noun used in the release prompt.
        /// </summary>
        public virtual string LeaveNoun => "station";

        public bool IsInputAuthorized(PlayerID player)
        {
            // This is false while the station is free, so only the current occupant is authorised.
            return occupant.value.HasValue && occupant.value == player;
        }

        /// <summary>
        /// Server-side release path; each concrete station implements it.
        /// </summary>
        internal abstract void ServerExit(InteractionController player);
    }
}
