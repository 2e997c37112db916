/*
 * Makes the actor run from the source of its latest observation while the blackboard's awareness
 * is at or above a threshold. Entering starts a flee from that source. Each finished flee starts
 * another while the state still wants control, and exiting forgets the threat.
 */
using UnityEngine;

namespace Actors
{
    public class FleeState : ActorState
    {
        [SerializeField, Range(0f, 1f)]
        private float awarenessThreshold = 0.75f;

        [SerializeField, Min(1f)]
        private float fleeDistance = 8f;

        /// <summary>
        /// Captured on entry, so later observations do not change what the actor keeps fleeing
        /// from.
        /// </summary>
        private Transform threat;

        public override bool WantsControl(ActorBrain brain)
        {
            return brain.Blackboard && brain.Blackboard.Awareness >= awarenessThreshold
                                    && brain.Blackboard.MostRecent?.Source;
        }

        public override void OnEnter(ActorBrain brain)
        {
            var source = brain.Blackboard?.MostRecent?.Source;
            if (!source) return;
            threat = source.transform;
            brain.Actor?.ServerFlee(threat, fleeDistance);
        }

        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            // Runs after any flee result, including Unreachable and Cancelled, as long as
            // awareness and a source remain.
            if (task == ActorTaskType.Flee && threat && WantsControl(brain))
                brain.Actor?.ServerFlee(threat, fleeDistance);
        }

        public override void OnExit(ActorBrain brain) => threat = null;
    }
}
