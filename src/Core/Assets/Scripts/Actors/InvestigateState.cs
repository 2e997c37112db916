using UnityEngine;

namespace Actors
{
    /// <summary>
    /// Walk to where the actor last noticed something, look at it, then forget it.
    /// </summary>
    public class InvestigateState : ActorState
    {
        [Tooltip("Awareness below which something is not worth walking over to look at.")]
        [SerializeField, Range(0f, 1f)] private float awarenessThreshold = 0.2f;

        [SerializeField, Min(0f)] private float lookSeconds = 1.5f;

        private bool arrived;

        public override bool WantsControl(ActorBrain brain)
        {
            if (!brain.Blackboard) return false;
            return brain.Blackboard.LastInterestingPosition.HasValue
                   && brain.Blackboard.Awareness >= awarenessThreshold;
        }

        public override void OnEnter(ActorBrain brain)
        {
            arrived = false;
            if (brain.Blackboard?.LastInterestingPosition is { } position)
            {
                brain.Actor?.ServerGoTo(position);
            }
        }

        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            if (task != ActorTaskType.GoTo) return;

            if (result != ActorTaskResult.Succeeded)
            {
                // Could not get there (blocked, actor removed). Forget it rather than stand outside
                // a closed door for the rest of the round.
                brain.Blackboard?.ClearInterest();
                return;
            }

            if (arrived) return;

            arrived = true;
            if (brain.Blackboard?.LastInterestingPosition is { } position)
            {
                Transform point = new GameObject("look").transform;
                point.position = position;
                brain.Actor?.ServerLookAt(point, lookSeconds);
                global::PurrNet.UnityProxy.Destroy(point.gameObject, lookSeconds + 1f);
            }

            brain.Blackboard?.ClearInterest();
        }

        public override void OnExit(ActorBrain brain)
        {
            arrived = false;
        }
    }
}
