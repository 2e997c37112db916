/*
 * Lets a socket hold at most one physical item, and only an item whose definition carries one of
 * the accepted tags. A player's finished interaction either places the item they hold or picks up
 * the current occupant. Only the server writes the synced occupant and lock state; clients read
 * them through the properties. Placement asks the item to socket itself before the occupant is
 * recorded.
 */
using System.Collections.Generic;
using Interaction;
using PurrNet;
using UnityEngine;

namespace Physical
{
    public sealed class ItemSocket : NetworkInteraction
    {
        [SerializeField] private List<ItemTag> acceptedTags = new();
        [SerializeField] private Transform snapPoint;
        /// <summary>
        /// Stored as NetworkIdentity so it can sync; Occupant casts it back and yields null for
        /// anything that is not a PhysicalItem.
        /// </summary>
        [SerializeField] private SyncVar<NetworkIdentity> occupant = new(null);
        [SerializeField] private SyncVar<bool> locked = new(false);

        public Transform SnapPoint => snapPoint ? snapPoint : transform;
        public PhysicalItem Occupant => occupant.value as PhysicalItem;
        public bool IsLocked => locked.value;
        public override string Prompt => !Occupant ? "Place item" : (IsLocked ? "Locked" : "Remove item");
        public override bool IsActionable => !IsLocked;

        /// <summary>
        /// Lock is checked first. An occupied socket can only be emptied by empty hands, and an
        /// empty one needs a held item that Accepts allows.
        /// </summary>
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (IsLocked) { reason = "Locked."; return false; }
            if (Occupant)
            {
                if (player.HeldItem) { reason = "Socket is occupied."; return false; }
                return true;
            }
            if (!player.HeldItem) { reason = "Hold an item first."; return false; }
            if (!Accepts(player.HeldItem)) { reason = "That item does not fit."; return false; }
            return true;
        }

        public bool Accepts(PhysicalItem item)
        {
            // A null item or an item without a definition is rejected before the tag lookup.
            return item && item.Definition && item.Definition.HasAnyTag(acceptedTags);
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Relies on CanInteractWith having already checked the lock, the player's hands and
            // the fit.
            if (Occupant)
                Occupant.ServerPickup(player);
            else
                ServerPlace(player.HeldItem);
        }

        public void SetLocked(bool value)
        {
            if (isServer) locked.value = value;
        }

        internal bool ServerPlace(PhysicalItem item)
        {
            if (!isServer || Occupant || IsLocked || !Accepts(item)) return false;
            // If the item refuses to socket, the occupant stays null and placement reports
            // failure.
            if (!item.ServerSocket(this)) return false;
            occupant.value = item;
            return true;
        }

        internal void ServerRelease(PhysicalItem item)
        {
            if (isServer && Occupant == item) occupant.value = null;
        }
    }
}
