/*
 * Describes one breakable section of an avatar: the bodies, colliders and joint it owns, and the
 * checks that decide when it tears. Tearing can come from seam force held above forceThreshold for
 * forceDuration seconds, from a single frame at OverloadThreshold, or from a tool whose tags
 * match. ApplyState then sets the renderers, caps, bodies and joint to the severed state the
 * caller passes in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Physical
{
    public sealed class DismembermentPart : MonoBehaviour
    {
        [SerializeField, Min(1)] private ushort partId = 1;
        [SerializeField] private DismembermentRegion region;
        [SerializeField] private bool fatal;
        [SerializeField] private Joint connectionJoint;
        [SerializeField] private bool allowForce = true;
        [SerializeField, Min(0f)] private float forceThreshold = 95f;
        [SerializeField, Min(0.01f)] private float forceDuration = 0.6f;
        // Single-frame seam force that tears immediately, for sudden yanks and slams. Expressed as a
        // multiple of forceThreshold.
        [SerializeField, Min(1f), Tooltip("Single-frame seam force that tears immediately, for sudden yanks and slams. Expressed as a multiple of forceThreshold.")]
        private float overloadMultiplier = 1.6f;
        [SerializeField] private List<ItemTag> acceptedToolTags = new();
        [SerializeField] private Rigidbody[] sourceBodies;
        [SerializeField] private Collider[] sourceColliders;
        // One view per renderer so a part can dress several, e.g. the chest front and back panels.
        [SerializeField] private Renderer[] damagedPresentationRenderers;
        [SerializeField] private GameObject[] remainingCaps;
        // Spawned as a separate networked entity.
        [SerializeField] private DetachedBodyPart detachedPrefab;

        private float strain;

        public ushort PartId => partId;
        public DismembermentRegion Region => region;
        public bool IsFatal => fatal;
        public IReadOnlyList<Rigidbody> SourceBodies => sourceBodies;
        public DetachedBodyPart DetachedPrefab => detachedPrefab;
        public float ForceThreshold => forceThreshold;
        public float ForceDuration => forceDuration;
        /// <summary>
        /// With the defaults this is 95 × 1.6 = 152, well above the sustained threshold.
        /// </summary>
        public float OverloadThreshold => forceThreshold * overloadMultiplier;

        /// <summary>
        /// Also gated by allowForce, so a part with force tearing turned off never overloads
        /// however large the force.
        /// </summary>
        public bool IsOverloaded(float force) => allowForce && force >= OverloadThreshold;
        /// <summary>
        /// Reads 0 when no joint is assigned.
        /// </summary>
        public float JointForce => connectionJoint ? connectionJoint.currentForce.magnitude : 0f;

        public bool Contains(Rigidbody body)
        {
            if (!body || sourceBodies == null)
                return false;

            for (int i = 0; i < sourceBodies.Length; i++)
                if (sourceBodies[i] == body)
                    return true;

            return false;
        }

        // Which of the part's bodies a pose object belongs to, so a detached piece can be seeded with
        // the body it is built from instead of left at its last synced pose.
        public int IndexOf(Rigidbody body)
        {
            // The index follows sourceBodies order, which is the order ServerInitialize pairs with
            // the detached piece's bodies.
            if (!body || sourceBodies == null)
                return -1;

            for (int i = 0; i < sourceBodies.Length; i++)
                if (sourceBodies[i] == body)
                    return i;

            return -1;
        }

        public bool AccumulateForce(float force, float deltaTime)
        {
            // Any frame below the threshold clears all built-up strain, so only unbroken runs of
            // force count.
            if (!allowForce || force < forceThreshold)
            {
                strain = 0f;
                return false;
            }

            // Strain is seconds of continuous overload: at force 100 with 0.02 s frames it reaches
            // the default 0.6 after 30 frames. Negative deltaTime adds nothing.
            strain += Mathf.Max(0f, deltaTime);
            return strain >= forceDuration;
        }

        /// <summary>
        /// The Count check makes an empty tag list reject every tool.
        /// </summary>
        public bool AcceptsTool(PhysicalItem tool) => tool && tool.Definition
                                                           && tool.Definition.HasAnyTag(acceptedToolTags)
                                                           && acceptedToolTags.Count > 0;

        public void ResetStrain() => strain = 0f;

        /// <summary>
        /// Damage renderers show only on intact parts while another part is severed; caps show only
        /// on the severed part itself.
        /// </summary>
        public void ApplyState(bool anySevered, bool severed)
        {
            if (damagedPresentationRenderers != null)
                foreach (var renderer in damagedPresentationRenderers)
                    if (renderer) renderer.enabled = anySevered && !severed;

            if (remainingCaps != null)
                foreach (var cap in remainingCaps)
                    if (cap) cap.SetActive(severed);

            // Each part owns the bodies it reports.
            if (severed && sourceBodies != null)
                foreach (var body in sourceBodies)
                    if (body) body.gameObject.SetActive(false);

            if (severed && sourceColliders != null)
                foreach (var col in sourceColliders)
                    if (col) col.enabled = false;

            // The severed branches only disable things; passing false later does not turn bodies,
            // colliders or the joint back on.
            if (severed && connectionJoint)
                connectionJoint.gameObject.SetActive(false);
        }
    }
}
