using UnityEngine;

namespace Actors
{
    /// <summary>
    /// The base of an actor's day.
    /// <para>
    /// This is not the whole routine, just the floor: priority 0, always willing, so if nothing
    /// else wants the actor, it goes to its idle post, if it has one.
    /// </para>
    /// </summary>
    public class NormalServiceState : ActorState
    {
        [Tooltip("Where to go when idle, if anywhere. Leave empty and this state does nothing at all, " +
                 "which is usually right: Wanderer already handles roaming, and real routines are " +
                 "game-specific. This exists to be the priority-0 floor, not to prescribe behaviour.")]
        [SerializeField] private PointOfInterest idlePost;

        public override bool WantsControl(ActorBrain brain)
        {
            return true;
        }

        public override void OnEnter(ActorBrain brain)
        {
            GoToPost(brain);
        }

        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            if (brain.Actor && brain.Actor.CurrentTask == ActorTaskType.None)
            {
                GoToPost(brain);
            }
        }

        private void GoToPost(ActorBrain brain)
        {
            if (!idlePost || !brain.Actor) return;
            brain.Actor.ServerGoTo(idlePost);
        }
    }
}
