using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Perception
{
    // The server-side command/perception foundation.
    //
    // Everything here runs on the SERVER only. A game object's type tag and a stimulus's
    // loudness must never reach a client, so a knowledge model built from these observations
    // cannot be read out of a client's own memory.
    //
    // A client therefore never runs a PerceptionSensor or emits a PerceptionStimulus for real: the
    // command that produced the event runs on the server, and so does the stimulus it creates.
    [Preserve]
    public sealed class PerceptionSensor : NetworkBehaviour
    {
        [SerializeField]
        private Transform eye;

        [Min(0)]
        [SerializeField]
        private float range = 10f;

        [Range(0f, 360f)]
        [SerializeField]
        private float fieldOfView = 120f;

        [SerializeField]
        private LayerMask visibilityMask = ~0;

        [Header("Hearing")]

        [SerializeField]
        private bool canHear = true;

        [Tooltip("Effective loudness this actor needs before it notices a sound at all.")]
        [Min(0)]
        [SerializeField]
        private float hearingThreshold = 1f;

        [Tooltip("Loudness lost per metre travelled.")]
        [Min(0)]
        [SerializeField]
        private float attenuationPerMetre = 1.2f;

        [Tooltip("Nothing is heard beyond this, whatever the loudness.")]
        [Min(0)]
        [SerializeField]
        private float maximumHearingRange = 40f;

        [SerializeField]
        private LayerMask occlusionMask = ~0;

        [Tooltip("Where sound is heard from. Falls back to the eye, then to this transform.")]
        [SerializeField]
        private Transform ear;

        [SerializeField]
        private PerceptionEventType[] acceptedTypes;

        private readonly RaycastHit[] hits = new RaycastHit[16];
        private readonly RaycastHit[] hearingHits = new RaycastHit[32];

        // Dedupe occluders per observation: one occluding object layered into several colliders is
        // still a single blocker, and counting it repeatedly would make dense architecture silent.
        private readonly HashSet<AcousticOccluder> countedOccluders =
            new HashSet<AcousticOccluder>();

        private bool subscribed;
        public event System.Action<PerceptionObservation> Observed;

        protected override void OnSpawned()
        {
            if (isServer) Subscribe();
        }

        private void OnEnable()
        {
            if (isSpawned && isServer) Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void OnDestroy()
        {
            base.OnDestroy();
            Unsubscribe();
        }

        protected override void OnDespawned()
        {
            Unsubscribe();
            base.OnDespawned();
        }

        private void Subscribe()
        {
            if (subscribed) return;
            PerceptionStimulus.Emitted += OnStimulus;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed) return;
            PerceptionStimulus.Emitted -= OnStimulus;
            subscribed = false;
        }

        private void OnStimulus(StimulusEmission emission)
        {
            if (!this || !isActiveAndEnabled || !isServer) return;
            if (IsSelf(emission.Source)) return;
            if (!Accepts(emission.Type)) return;

            // Concealment hides the emitter from EVERY sense, not just sight.
            if (PerceptionConcealment.IsConcealed(emission.Source)) return;

            PerceptionObservation observation;
            if (TrySee(emission, out observation))
            {
                Observed?.Invoke(observation);
                return;
            }

            if (TryHear(emission, out observation))
                Observed?.Invoke(observation);
        }

        private bool TrySee(StimulusEmission emission, out PerceptionObservation observation)
        {
            observation = default;
            if (emission.Severity <= 0f) return false;

            Vector3 origin = eye ? eye.position : transform.position;
            Vector3 direction = emission.Position - origin;
            float distance = direction.magnitude;
            Vector3 forward = eye ? eye.forward : transform.forward;

            if (!IsInRange(distance, range)) return false;
            if (!IsInFieldOfView(forward, direction, fieldOfView)) return false;
            if (IsOccluded(origin, direction, distance, emission.Source)) return false;

            observation = new PerceptionObservation(
                emission.Type,
                emission.Source,
                emission.Position,
                distance,
                emission.Severity,
                PerceptionSense.Sight);
            return true;
        }

        private bool TryHear(StimulusEmission emission, out PerceptionObservation observation)
        {
            observation = default;
            if (!canHear || emission.Loudness <= 0f) return false;

            Vector3 origin = ear ? ear.position : eye ? eye.position : transform.position;
            Vector3 direction = emission.Position - origin;
            float distance = direction.magnitude;

            if (distance > maximumHearingRange) return false;

            float occlusion = SumOcclusion(origin, direction, distance, emission.Source);
            float effective = EffectiveLoudness(emission.Loudness, distance, attenuationPerMetre, occlusion);
            if (effective < hearingThreshold) return false;

            // Severity here is how clearly it was heard relative to its source loudness, so a
            // gunshot through a wall reads as a faint, uncertain lead rather than a firm one.
            float loudnessRatio = emission.Loudness > 0f
                ? Mathf.Clamp01(effective / emission.Loudness)
                : 0f;

            observation = new PerceptionObservation(
                emission.Type,
                emission.Source,
                emission.Position,
                distance,
                Mathf.Max(loudnessRatio, 0.01f),
                PerceptionSense.Hearing);
            return true;
        }

        // Pure arithmetic over primitives for the same reason as IsInFieldOfView: it is the rule
        // the sensor applies, and it can be covered without a Physics world or a Unity player loop.
        public static float EffectiveLoudness(
            float loudness,
            float distance,
            float attenuationPerMetre,
            float occlusionPenalty)
        {
            return Mathf.Max(
                0f,
                loudness
                    - Mathf.Max(0f, distance) * Mathf.Max(0f, attenuationPerMetre)
                    - Mathf.Max(0f, occlusionPenalty));
        }

        public static bool IsAudible(float effectiveLoudness, float threshold)
        {
            return effectiveLoudness >= threshold;
        }

        // Every AcousticOccluder the straight path between listener and source crosses, summed once
        // each. A separate physics pass, never a reuse of the sight pass above: hearing answers
        // "what does the path pass through", sight answers "what is the nearest thing in the way".
        private float SumOcclusion(
            Vector3 listener,
            Vector3 direction,
            float distance,
            GameObject source)
        {
            if (distance <= 0.001f) return 0f;

            countedOccluders.Clear();
            float penalty = 0f;

            int count = Physics.RaycastNonAlloc(
                listener,
                direction / distance,
                hearingHits,
                distance,
                occlusionMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hearingHits[i];
                if (!hit.transform) continue;
                if (hit.transform == transform || hit.transform.IsChildOf(transform)) continue;

                // A hit on the emitter's own collider is the source being at the other end of the
                // path, not an obstruction between the two.
                if (source && (hit.transform.gameObject == source || hit.transform.IsChildOf(source.transform)))
                    continue;

                AcousticOccluder occluder = hit.transform.GetComponentInParent<AcousticOccluder>();
                if (occluder && countedOccluders.Add(occluder))
                    penalty += occluder.Penalty;
            }

            return penalty;
        }

        private bool IsSelf(GameObject source)
        {
            return source && (source == gameObject || source.transform.IsChildOf(transform));
        }

        private bool Accepts(PerceptionEventType type)
        {
            if (acceptedTypes == null || acceptedTypes.Length == 0) return true;
            for (int i = 0; i < acceptedTypes.Length; i++)
            {
                if (acceptedTypes[i] == type) return true;
            }
            return false;
        }

        private bool IsOccluded(Vector3 origin, Vector3 direction, float distance, GameObject source)
        {
            if (distance <= 0.001f) return false;

            int count = Physics.RaycastNonAlloc(
                origin,
                direction / distance,
                hits,
                distance,
                visibilityMask,
                QueryTriggerInteraction.Ignore);

            // The blocker is the NEAREST thing on the path. Hitting the source's own collider
            // first is the normal, unobstructed case, not occlusion.
            float nearest = float.PositiveInfinity;
            Transform blocker = null;

            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (!hit.transform) continue;
                if (hit.transform == transform || hit.transform.IsChildOf(transform)) continue;
                if (hit.distance >= nearest) continue;

                nearest = hit.distance;
                blocker = hit.transform;
            }

            if (!blocker) return false;

            return !source
                || (blocker.gameObject != source && !blocker.IsChildOf(source.transform));
        }

        // Pure arithmetic over primitives rather than Transform.forward's own vector type, so the
        // rule the sensor applies is the rule the tests assert — no second path that could drift.
        public static bool IsInRange(float distance, float maximum)
        {
            return distance <= Mathf.Max(0f, maximum);
        }

        public static bool IsInFieldOfView(Vector3 forward, Vector3 direction, float degrees)
        {
            if (direction.sqrMagnitude < 0.0001f) return true;
            if (degrees >= 360f) return true;

            float angle = Vector3.Angle(forward, direction);
            return angle <= Mathf.Clamp(degrees, 0f, 360f) * 0.5f;
        }
    }
}
