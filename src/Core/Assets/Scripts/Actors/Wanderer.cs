using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Actors
{
    /// <summary>
    /// Walk between points of interest forever, pausing at each one.
    /// </summary>
    [PreserveAttribute]
    public sealed class Wanderer : NetworkBehaviour
    {
        [SerializeField] private BasicActor actor;
        [SerializeField] private PointOfInterestType[] acceptedTypes;
        [SerializeField] private Vector2 waitRange = new Vector2(1f, 3f);

        private readonly List<PointOfInterest> available = new List<PointOfInterest>();
        private bool waiting;

        protected override void OnSpawned()
        {
            if (!enabled || !isServer) return;

            if (!actor) actor = GetComponent<BasicActor>();
            if (!actor) return;

            actor.TaskFinished += OnTaskFinished;
            ChooseNext();
        }

        protected override void OnDespawned()
        {
            if (actor) actor.TaskFinished -= OnTaskFinished;
        }

        private void OnTaskFinished(BasicActor a, ActorTaskType task, ActorTaskResult result)
        {
            // Cancelled means someone else's command already took over; do not fight it.
            if (!enabled || !isServer || result == ActorTaskResult.Cancelled) return;

            if (result != ActorTaskResult.Succeeded)
            {
                // Could not reach it: try somewhere else rather than standing in a closed corridor
                // forever.
                ChooseNext();
                return;
            }

            if (!waiting && task == ActorTaskType.GoTo)
            {
                waiting = true;
                actor.ServerWait(Random.Range(waitRange.x, waitRange.y));
                return;
            }

            waiting = false;
            ChooseNext();
        }

        private void ChooseNext()
        {
            if (!enabled || !isServer || !actor) return;

            PointOfInterest.GetAvailable(acceptedTypes, available);

            if (available.Count == 0)
            {
                // Nothing to go to (everything taken, or acceptedTypes matches nothing). Wait and
                // look again rather than issuing no command at all; no task finishes from that, so
                // this path is what stops Wanderer going quiet the moment there is nowhere to go.
                actor.ServerWait(1f);
                return;
            }

            PointOfInterest poi = available[Random.Range(0, available.Count)];

            if (poi.Pose == PointOfInterestPose.Sit)
            {
                actor.ServerSit(poi, Random.Range(waitRange.x, waitRange.y));
            }
            else
            {
                actor.ServerGoTo(poi);
            }
        }
    }
}
