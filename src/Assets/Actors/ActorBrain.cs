using Physical;
using Perception;
using PurrNet;
using UnityEngine;

namespace Actors
{
    /// <summary>
    /// Selects behavior and nothing else: awareness lives on the blackboard, senses on the
    /// sensor, and what an actor can do belongs to its actuators. A decider that also
    /// perceived and acted could dodge going through the task queue, so it cannot.
    /// </summary>
    [RequireComponent(typeof(BasicActor))]
    [global::UnityEngine.Scripting.Preserve]
    public sealed class ActorBrain : NetworkBehaviour
    {
        [Tooltip("Decisions per second. Deliberately far below the simulation rate — " +
                 "thinking is the expensive part, and events preempt the schedule so slow " +
                 "does not mean unresponsive.")]
        [SerializeField, Range(1f, 30f)] private float decisionsPerSecond = 8f;
        [Tooltip("Replicated so clients can present what an actor is doing without " +
                 "re-deriving it.")]
        [SerializeField] private SyncVar<byte> activeStateIndex = new((byte)255);

        [SerializeField] private BasicActor actor;
        [SerializeField] private ActorBlackboard blackboard;
        [SerializeField] private PerceptionSensor sensor;
        [SerializeField] private NetworkHealth health;
        [SerializeField] private ActorState[] states;

        private int currentIndex = -1;
        private float nextDecisionAt;
        private float lastDecisionAt;
        public BasicActor Actor => actor;
        public ActorBlackboard Blackboard => blackboard;
        public NetworkHealth Health => health;
        public ActorState CurrentState =>
            currentIndex < 0 || currentIndex >= states.Length ? null : states[currentIndex];
        public int ActiveStateIndex =>
            activeStateIndex.value == 255 ? -1 : activeStateIndex.value;
        private void Awake()
        {
            if (!actor)
            {
                actor = GetComponent<BasicActor>();
            }
            if (!blackboard)
            {
                blackboard = GetComponent<ActorBlackboard>();
            }
            if (!sensor)
            {
                sensor = GetComponent<PerceptionSensor>();
            }
            if (!health)
            {
                health = GetComponent<NetworkHealth>();
            }
            if (states == null || states.Length == 0)
            {
                // Explicit list is preferred — it says what an actor can become. This fallback
                // exists so a prefab does not silently go idle when one is forgotten.
                states = GetComponents<ActorState>();
            }
        }
        protected override void OnSpawned()
        {
            if (!isServer)
            {
                return;
            }
            if (sensor)
            {
                sensor.Observed += OnObserved;
            }
            if (actor)
            {
                actor.TaskFinished += OnTaskFinished;
            }
            if (health)
            {
                health.Died += RequestImmediateEvaluation;
            }
            // Stagger the first decision so a wave of simultaneously spawned actors does not
            // evaluate on the same frame — every such frame is a spike the next one pays for.
            nextDecisionAt = Time.time + Random.Range(0f, DecisionInterval);
            lastDecisionAt = Time.time;
        }
        protected override void OnDespawned()
        {
            if (sensor)
            {
                sensor.Observed -= OnObserved;
            }
            if (actor)
            {
                actor.TaskFinished -= OnTaskFinished;
            }
            if (health)
            {
                health.Died -= RequestImmediateEvaluation;
            }
        }
        private float DecisionInterval => 1f / Mathf.Max(1f, decisionsPerSecond);
        private void Update()
        {
            if (!isServer)
            {
                return;   // brains are the server's job; clients only render the outcome.
            }
            float now = Time.time;
            if (blackboard)
            {
                blackboard.Tick(Time.deltaTime, now);
            }
            if (now < nextDecisionAt)
            {
                return;
            }
            Evaluate(now);
        }
        /// <summary>
        /// Pure so selection is testable without a scene. Strictly greater wins — on a tie
        /// the current state keeps its seat rather than thrashing between equal options.
        /// </summary>
        public static int ChooseState(int currentIndex, int[] priorities, bool[] wantsControl)
        {
            if (priorities == null || wantsControl == null)
            {
                return -1;
            }
            int best = -1;
            int bestPriority = int.MinValue;
            for (int i = 0; i < priorities.Length && i < wantsControl.Length; i++)
            {
                if (!wantsControl[i])
                {
                    continue;
                }
                if (priorities[i] < bestPriority || (priorities[i] == bestPriority && best == currentIndex))
                {
                    continue;
                }
                best = i;
                bestPriority = priorities[i];
            }
            return best;
        }
        /// <summary>
        /// Called by states when something observed changes the picture — the reason a
        /// schedule can be slow without being unresponsive to gunfire.
        /// </summary>
        public void RequestImmediateEvaluation()
        {
            if (isServer)
            {
                Evaluate(Time.time);
            }
        }
        private void Evaluate(float now)
        {
            float elapsed = now - lastDecisionAt;
            lastDecisionAt = now;
            nextDecisionAt = now + DecisionInterval;
            if (states == null || states.Length == 0)
            {
                return;
            }
            int[] priorities = new int[states.Length];
            bool[] wants = new bool[states.Length];
            for (int i = 0; i < states.Length; i++)
            {
                if (states[i])
                {
                    priorities[i] = states[i].Priority;
                    wants[i] = states[i].WantsControl(this);
                }
            }
            int next = ChooseState(currentIndex, priorities, wants);
            if (next != currentIndex)
            {
                CurrentState?.OnExit(this);
                currentIndex = next;
                activeStateIndex.value = (byte)(next < 0 ? 255 : next);
                CurrentState?.OnEnter(this);
            }
            CurrentState?.OnTick(this, elapsed);
        }
        private void OnObserved(PerceptionObservation observation)
        {
            if (!isServer)
            {
                return;
            }
            blackboard?.Record(observation, Time.time);
            CurrentState?.OnObserved(this, observation);
            RequestImmediateEvaluation();
        }
        private void OnTaskFinished(BasicActor actor, ActorTaskType task, ActorTaskResult result)
        {
            if (!isServer)
            {
                return;
            }
            CurrentState?.OnTaskFinished(this, task, result);
            RequestImmediateEvaluation();
        }
    }
}
