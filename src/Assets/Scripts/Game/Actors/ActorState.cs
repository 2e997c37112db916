/*
 * Base for the states an ActorBrain chooses between. A state reports through WantsControl whether
 * it wants the actor. It can react to entering, ticking, exiting, perception observations and
 * finished tasks. Each hook does nothing unless a subclass overrides it.
 */
using UnityEngine;

namespace Actors
{
    [RequireComponent(typeof(BasicActor))]
    public abstract class ActorState : MonoBehaviour
    {
        [Tooltip("Higher wins when several states want control at once. The shipped states use 0 for ordinary business, 10 to investigate, 20 to flee and 100 for incapacitated.")]
        [SerializeField]
        private int priority;

        /// <summary>
        /// Read by other code to choose among states whose WantsControl is true.
        /// </summary>
        public int Priority => priority;

        public abstract bool WantsControl(ActorBrain brain);

        public virtual void OnEnter(ActorBrain brain)
        {
        }

        public virtual void OnTick(ActorBrain brain, float deltaTime)
        {
        }

        public virtual void OnExit(ActorBrain brain)
        {
        }

        public virtual void OnObserved(ActorBrain brain, Perception.PerceptionObservation observation)
        {
        }

        public virtual void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
        }
    }
}
