/*
 * Drives a door whose open and locked flags are network-synced, while each peer animates the leaf
 * locally from the synced open flag. Only the server changes the flags, either when an interaction
 * completes or through the ServerSet methods. Every peer reacts by updating acoustic occlusion as
 * soon as open changes and by easing the leaf toward the new state each frame. A locked door needs
 * a hold interaction and a matching key; completing it only unlocks, and a later interaction
 * toggles open.
 */
using Interaction;
using Perception;
using Physical;
using PurrNet;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay {
    /// <summary>A hinged door with local leaf movement and a networked lock.</summary>
    [Preserve]
    public sealed class Door : NetworkInteraction {
        [Tooltip("The moving part. Rotated about its own pivot; leave empty for a door that only toggles state.")]
        [SerializeField] private Transform leaf;
        /// <summary>
        /// Degrees about the leaf's local Y axis at full open, applied on top of the closed
        /// rotation.
        /// </summary>
        [SerializeField] private float openAngle = 95f;
        /// <summary>
        /// The full swing takes this long; the Min attribute keeps the division in Update away from
        /// zero.
        /// </summary>
        [SerializeField, Min(.05f)] private float swingSeconds = .45f;

        [Tooltip("An item bearing ANY of these opens the lock. Empty on a locked door means no key exists — which is a legitimate thing to author, not a mistake.")]
        [SerializeField] private List<ItemTag> keyTags = new();

        [SerializeField] private SyncVar<bool> open = new(false);
        [SerializeField] private SyncVar<bool> locked = new(false);
        [SerializeField] private AcousticOccluder occluder;

        private float swingProgress;
        private Quaternion closedRotation;

        public bool IsOpen => open.value;
        public bool IsLocked => locked.value;
        public IReadOnlyList<ItemTag> KeyTags => keyTags;

        /// <summary>
        /// Locked doors need a held action, so unlocking or being refused takes time; unlocked
        /// doors toggle at once.
        /// </summary>
        public override InteractionMode Mode => locked.value ? InteractionMode.Hold : InteractionMode.Instant;
        public override string Prompt => !locked.value ? (open.value ? "Close" : "Open") : (keyTags.Count > 0 ? "Unlock" : "Locked");


        /// <summary>Whether a held definition satisfies a lock's key list. A lock no
        /// key satisfies is permanently sealed; that is the point of the field.</summary>
        public static bool KeyOpens(IReadOnlyList<ItemTag> lockTags, PhysicalItemDefinition held) {
            // An empty list returns false, so a locked door with no key tags can only be unlocked
            // through ServerSetLocked.
            if (lockTags == null || lockTags.Count == 0 || !held) {
                return false;
            }

            // Any one matching tag is enough, whatever its position in the list.
            for (int i = 0; i < lockTags.Count; i++) {
                if (held.HasTag(lockTags[i])) {
                    return true;
                }
            }

            return false;
        }

        protected override void OnSpawned() {
            if (leaf) {
                // Captured once at spawn and used as the base for every later rotation, so the
                // leaf must be authored in its closed pose.
                closedRotation = leaf.localRotation;
            }

            open.onChanged += OnOpenChanged;
            // Snaps the animation to the current synced state, so a peer that joins while the door
            // is already open sees it open without a swing.
            swingProgress = open.value ? 1f : 0f;
            ApplyLeaf();
            ApplyOcclusion();
        }

        protected override void OnDespawned() {
            open.onChanged -= OnOpenChanged;
            base.OnDespawned();
        }

        private void OnOpenChanged(bool _) => ApplyOcclusion();

        protected override bool CanInteractWith(InteractionController player, out string reason) {
            if (!base.CanInteractWith(player, out reason)) {
                return false;
            }
            if (!locked.value) {
                return true;
            }
            // A missing player or empty hands pass a null definition, which KeyOpens rejects.
            if (KeyOpens(keyTags, player && player.HeldItem ? player.HeldItem.Definition : null)) {
                return true;
            }
            reason = keyTags.Count > 0 ? "Locked — you need the key." : "Locked.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player) {
            if (!isServer) {
                return;
            }
            // Unlocking uses up the completed interaction; the door stays closed until the next
            // one toggles it.
            if (locked.value) {
                locked.value = false;
                return;
            }
            open.value = !open.value;
        }

        public void ServerSetLocked(bool value) {
            if (!isServer) {
                return;
            }
            locked.value = value;
            // Locking an open door also closes it, so a locked door is always shut.
            if (value && open.value) {
                open.value = false;
            }
        }

        public void ServerSetOpen(bool value) {
            // Ignored while locked; the door has to be unlocked first.
            if (!isServer || locked.value) {
                return;
            }
            open.value = value;
        }

        private void ApplyOcclusion() {
            if (occluder) {
                // Follows the synced flag rather than the animation, so sound passes as soon as
                // the door starts opening.
                occluder.SetOpen(open.value);
            }
        }

        private void Update() {
            if (!leaf) {
                return;
            }
            float target = open.value ? 1f : 0f;
            if (Mathf.Approximately(swingProgress, target)) {
                return;
            }

            // Advances by 1/swingSeconds per second: with .45 a full swing takes .45 s, and a
            // reversal mid-swing continues from the current progress.
            swingProgress = Mathf.MoveTowards(swingProgress, target, Time.deltaTime / swingSeconds);
            ApplyLeaf();
        }

        private void ApplyLeaf() {
            if (!leaf) {
                return;
            }
            // SmoothStep eases the linear progress: 0.5 stays 0.5 but 0.25 becomes 0.15625, so the
            // leaf speeds up and then slows.
            float t = Mathf.SmoothStep(0f, 1f, swingProgress);
            leaf.localRotation = closedRotation * Quaternion.Euler(0f, openAngle * t, 0f);
        }
    }
}
