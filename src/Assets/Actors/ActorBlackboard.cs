/*
 * Holds what an actor has perceived: a bounded queue of recent observations, a 0..1 awareness
 * value that observations raise and time lowers, the last sighting of each source object, and a
 * set of memory flags. Record updates all of these from one observation. Tick, called with the
 * same clock, decays awareness and drops stale or destroyed sightings. Forget resets every piece
 * of state.
 */
using System.Collections.Generic;
using Perception;
using UnityEngine;

namespace Actors
{
    /// <summary>
    /// What an actor currently knows. Deliberately a passive data holder: it owns memory and
    /// decay, and holds no reference to any decision logic — so states read it through a
    /// narrow surface and a decider never has to cast to know something.
    /// </summary>
    public sealed class ActorBlackboard : MonoBehaviour
    {
        [Tooltip("How many recent observations to keep. Bounded on purpose: an actor that " +
                 "remembers everything for a whole run leaks, and nothing downstream reads " +
                 "that far back.")]
        [SerializeField, Range(1, 64)] private int observationMemory = 12;
        [Tooltip("Awareness lost per second. Awareness is a generic 0..1 scalar; what it " +
                 "represents — suspicion, alarm, alertness — is the individual game's business.")]
        [SerializeField, Min(0f)] private float awarenessDecayPerSecond = 0.15f;
        [Tooltip("Seconds before an observed actor is forgotten.")]
        [SerializeField, Min(0f)] private float actorMemorySeconds = 20f;

        private readonly Queue<PerceptionObservation> observations = new();
        private readonly Dictionary<GameObject, ObservedActor> observedActors = new();
        private readonly HashSet<ActorMemoryKey> flags = new();
        public float Awareness { get; private set; }
        public Vector3? LastInterestingPosition { get; private set; }
        public IReadOnlyCollection<PerceptionObservation> Observations => observations;
        public PerceptionObservation? MostRecent { get; private set; }
        public void Record(PerceptionObservation observation, float now)
        {
            observations.Enqueue(observation);
            // A while loop rather than a single dequeue, so the queue is also trimmed if the limit
            // shrinks at runtime; the Max keeps at least one observation.
            while (observations.Count > Mathf.Max(1, observationMemory))
            {
                observations.Dequeue();
            }
            MostRecent = observation;
            LastInterestingPosition = observation.Position;
            // Negative severities add nothing; for example, awareness 0.9 plus severity 0.3 clamps
            // to 1.
            AddAwareness(observation.Severity);
            // Unity's conversion is false for null or destroyed objects, so sourceless
            // observations still update position and awareness but create no sighting.
            if (observation.Source)
            {
                // Overwriting keeps one entry per source, holding its latest position and time.
                observedActors[observation.Source] = new ObservedActor(
                    observation.Source, observation.Position, now);
            }
        }
        public void AddAwareness(float amount) =>
            Awareness = Mathf.Clamp01(Awareness + Mathf.Max(0f, amount));
        /// <summary>
        /// Pure, so the decay can be tested without a scene. Kept separate from Tick because
        /// time is ambient state everywhere else in this codebase and a test needs to supply it.
        /// </summary>
        public static float DecayAwareness(float current, float perSecond, float deltaTime) =>
            Mathf.Clamp01(current - Mathf.Max(0f, perSecond) * Mathf.Max(0f, deltaTime));
        public void Tick(float deltaTime, float now)
        {
            // With the default 0.15 per second and a 0.5 s frame, awareness falls by 0.075.
            Awareness = DecayAwareness(Awareness, awarenessDecayPerSecond, deltaTime);
            // A memory of zero or less disables forgetting, so sightings stay until Forget.
            if (actorMemorySeconds <= 0f)
            {
                return;
            }
            // Keys are gathered first because removing from a dictionary while enumerating it
            // throws; the list is allocated only when something expires.
            List<GameObject> expired = null;
            foreach (var pair in observedActors)
            {
                // Destroyed subjects expire at once; otherwise, seen at 9 with now 30 and memory
                // 20, the gap of 21 exceeds 20 and the entry is dropped.
                if (!pair.Key || now - pair.Value.Time > actorMemorySeconds)
                {
                    expired ??= new List<GameObject>();
                    expired.Add(pair.Key);
                }
            }
            if (expired == null)
            {
                return;
            }
            foreach (GameObject key in expired)
            {
                observedActors.Remove(key);
            }
        }
        public bool TryGetObserved(GameObject subject, out ObservedActor observed) =>
            observedActors.TryGetValue(subject, out observed);
        public IReadOnlyCollection<GameObject> ObservedSubjects => observedActors.Keys;
        public void ClearInterest() => LastInterestingPosition = null;
        /// <summary>
        /// A null or destroyed key reads as unset, matching SetFlag, which ignores it.
        /// </summary>
        public bool HasFlag(ActorMemoryKey key) => key && flags.Contains(key);
        public void SetFlag(ActorMemoryKey key, bool value)
        {
            if (!key)
            {
                return;
            }
            if (value)
            {
                flags.Add(key);
            }
            else
            {
                flags.Remove(key);
            }
        }
        /// <summary>
        /// Clears remembered state only; the serialized tuning values stay unchanged.
        /// </summary>
        public void Forget()
        {
            observations.Clear();
            observedActors.Clear();
            flags.Clear();
            Awareness = 0f;
            LastInterestingPosition = null;
            MostRecent = null;
        }
    }
    /// <summary>
    /// Immutable snapshot of where and when a subject was last seen, compared against now in Tick.
    /// </summary>
    public readonly struct ObservedActor
    {
        public ObservedActor(GameObject subject, Vector3 position, float time)
        {
            Subject = subject;
            Position = position;
            Time = time;
        }

        public GameObject Subject { get; }
        public Vector3 Position { get; }
        public float Time { get; }
    }
}
