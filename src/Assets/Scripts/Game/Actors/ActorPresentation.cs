/*
 * Animates limbs and head from the actor's movement and task state, on any machine, without
 * touching the simulation. Awake records each limb's rest rotation. Every LateUpdate first
 * restores those rest poses, then layers a walk swing, a seated leg bend and a head turn on top.
 * Because Rotate multiplies onto localRotation, skipping the restore would make the angles pile up
 * frame after frame. Speed is measured from this transform's own motion, so it also works where
 * the agent is disabled.
 */
using UnityEngine;

namespace Actors
{
    /// Cosmetic locomotion.
    public sealed class ActorPresentation : MonoBehaviour
    {
        [SerializeField]
        private BasicActor actor;

        [SerializeField]
        private Transform head;

        [SerializeField]
        private Transform leftArm;

        [SerializeField]
        private Transform rightArm;

        [SerializeField]
        private Transform leftLeg;

        [SerializeField]
        private Transform rightLeg;

        private Quaternion[] rest;
        private Vector3 previousPosition;
        private float stride;

        private void Awake()
        {
            if (!actor) actor = GetComponentInParent<BasicActor>();
            // Index order here must match the indices passed to Reset below: head 0, left arm 1,
            // right arm 2, left leg 3, right leg 4.
            rest = new[] { Rest(head), Rest(leftArm), Rest(rightArm), Rest(leftLeg), Rest(rightLeg) };
            previousPosition = transform.position;
        }

        private void LateUpdate()
        {
            if (!actor || rest == null) return;
            Reset(head, 0); Reset(leftArm, 1); Reset(rightArm, 2); Reset(leftLeg, 3); Reset(rightLeg, 4);

            // Horizontal speed from the frame's position change. The divisor is clamped at 0.001 s
            // so a zero deltaTime cannot divide by zero.
            var speed = Vector3.ProjectOnPlane(transform.position - previousPosition, Vector3.up).magnitude
                        / Mathf.Max(Time.deltaTime, 0.001f);
            previousPosition = transform.position;
            // The phase advances 4 radians per metre walked, so the swing rate follows distance
            // and not time.
            stride += speed * Time.deltaTime * 4f;
            // Amplitude scales up to 28 degrees at 2 m/s. At 1 m/s the limbs swing ±14 degrees;
            // standing still gives no swing.
            var swing = Mathf.Sin(stride) * Mathf.Clamp01(speed / 2f) * 28f;
            Rotate(leftArm, Vector3.right * swing);
            Rotate(rightArm, -Vector3.right * swing);
            Rotate(leftLeg, -Vector3.right * swing);
            Rotate(rightLeg, Vector3.right * swing);
            // Seated legs bend a further 75 degrees forward on top of any swing.
            if (actor.IsSeated) { Rotate(leftLeg, Vector3.right * 75f); Rotate(rightLeg, Vector3.right * 75f); }

            if (head && actor.CurrentTask == ActorTaskType.LookAt)
            {
                var local = transform.InverseTransformDirection(actor.LookPosition - head.position);
                // Pitch comes from height against depth, and yaw is clamped to ±65 degrees. A
                // target straight to the side therefore turns the head only 65 degrees.
                if (local.sqrMagnitude > .001f)
                    head.localRotation = rest[0] * Quaternion.Euler(
                        -Mathf.Atan2(local.y, local.z) * Mathf.Rad2Deg,
                        Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -65f, 65f), 0f);
            }
        }

        private static Quaternion Rest(Transform value) => value ? value.localRotation : Quaternion.identity;
        private void Reset(Transform value, int index) { if (value) value.localRotation = rest[index]; }
        private static void Rotate(Transform value, Vector3 euler) { if (value) value.localRotation *= Quaternion.Euler(euler); }
    }
}
