/*
 * Drives an actor on the server through a fixed loop of five tasks: go to a point of interest,
 * look at a target, flee from it, leave by an exit, then wait. Each finished task that was not
 * cancelled starts the next one through the actor's TaskFinished event. A missing target or exit
 * turns that step into a one-second wait.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Actors
{
    [Preserve]
    public sealed class ActorTaskDemo : NetworkBehaviour
    {
        [SerializeField] private BasicActor actor;
        [SerializeField] private PointOfInterestType routeType;
        [SerializeField] private PointOfInterestType exitType;
        [SerializeField] private Transform lookTarget;

        /// <summary>
        /// Keeps counting up across the loop; modulo 5 picks the step. It is advanced even when a
        /// step falls back to waiting, so a missing target skips that step instead of retrying it.
        /// </summary>
        private int step;

        protected override void OnSpawned()
        {
            if (!enabled || !isServer) return;
            if (!actor) actor = GetComponent<BasicActor>();
            if (!actor) return;
            actor.TaskFinished += OnTaskFinished;
            RunNext();
        }

        protected override void OnDespawned()
        {
            if (actor) actor.TaskFinished -= OnTaskFinished;
        }

        private void OnTaskFinished(BasicActor _, ActorTaskType __, ActorTaskResult result)
        {
            // Cancelled results are ignored, so a task that replaced the demo's task does not
            // restart the loop.
            if (enabled && result != ActorTaskResult.Cancelled) RunNext();
        }

        private void RunNext()
        {
            if (!enabled || !isServer || !actor) return;

            // If a task fails after it has begun, the actor reports it at once, so RunNext is
            // re-entered right away and moves on to the following step.
            switch (step++ % 5)
            {
                case 0:
                    var poi = PointOfInterest.FindNearestAvailable(routeType, transform.position);
                    if (!poi) { actor.ServerWait(1f); return; }
                    actor.ServerGoTo(poi);
                    break;
                case 1:
                    if (!lookTarget) { actor.ServerWait(1f); return; }
                    actor.ServerLookAt(lookTarget, 2f);
                    break;
                case 2:
                    if (!lookTarget) { actor.ServerWait(1f); return; }
                    actor.ServerFlee(lookTarget, 3f);
                    break;
                case 3:
                    if (!exitType) { actor.ServerWait(1f); return; }
                    actor.ServerLeave(exitType);
                    break;
                default:
                    actor.ServerWait(2f);
                    break;
            }
        }
    }
}
