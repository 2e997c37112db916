using UnityEngine;

namespace Actors
{
    /// <summary>
    /// Inactive while the actor is down.
    /// </summary>
    public class UnableState : ActorState
    {
        public override bool WantsControl(ActorBrain brain)
        {
            return brain.Health && brain.Health.IsDead;
        }

        public override void OnEnter(ActorBrain brain)
        {
            // Otherwise an actor killed mid-sentence finishes the sentence from the floor it fell on.
            brain.Actor?.ServerCancelTask();
        }
    }
}
