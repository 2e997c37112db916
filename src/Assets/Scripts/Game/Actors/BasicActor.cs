/*
 * Runs one navigation task at a time for an actor on the server and mirrors the task, look point
 * and seated flag to clients through SyncVars. Public Server methods start a task through Begin,
 * which cancels any running task and resets shared state. Update then advances the task each
 * frame. Every task ends in Finish, which stops the agent, releases any reserved point of
 * interest, raises TaskFinished and may despawn the actor after leaving. Injury from a
 * dismemberment component scales the agent's speeds from the values recorded in Awake.
 */
using System;
using PurrNet;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Scripting;

namespace Actors
{
    [RequireComponent(typeof(NavMeshAgent))]
    [Preserve]
    public sealed class BasicActor : NetworkBehaviour
    {
        /// <summary>
        /// Raised by Finish after the actor's state is cleared, so a handler can start the next
        /// task straight away.
        /// </summary>
        public event Action<BasicActor, ActorTaskType, ActorTaskResult> TaskFinished;

        [SerializeField, Min(0.05f)]
        private float arrivalThreshold = 0.2f;

        [SerializeField, Min(0.5f)]
        private float stuckTimeout = 4f;

        [SerializeField, Min(0.25f)]
        private float followRepathInterval = 0.25f;

        [SerializeField]
        private bool despawnOnLeave = true;

        [SerializeField]
        private SyncVar<ActorTaskType> currentTask = new(ActorTaskType.None);

        [SerializeField]
        private SyncVar<Vector3> lookPosition = new();

        [SerializeField]
        private SyncVar<bool> seatedState = new(false);

        [SerializeField]
        private NavMeshAgent agent;

        [Tooltip("Injuries that slow this actor down. Optional: an actor with no dismemberment rig simply never gets hurt badly enough to limp.")]
        [SerializeField]
        private Physical.NetworkDismemberment dismemberment;

        /// <summary>
        /// Server-only task state. target serves both LookAt and Follow. seated mirrors seatedState
        /// without a network read.
        /// </summary>
        private Transform target;
        private PointOfInterest reservedPoi;
        /// <summary>
        /// Zero means the timed task has no end and runs until it is cancelled or replaced.
        /// </summary>
        private float taskEndsAt;
        private float taskDuration;
        private bool seated;
        private float nextRepathAt;
        private float lastProgressAt;
        /// <summary>
        /// Starts at infinity so the first distance reading always counts as progress.
        /// </summary>
        private float lastRemainingDistance;
        private float baseSpeed;
        private float baseAcceleration;
        private float baseAngularSpeed;

        public ActorTaskType CurrentTask => currentTask.value;
        public Vector3 LookPosition => lookPosition.value;
        public bool IsSeated => seatedState.value;

        /// Real movement speed right now, for presentation and for reading.
        /// Zero while the agent is missing or disabled: standing still is
        /// the honest answer there, not a stale speed.
        public float Speed
            => agent && agent.enabled ? agent.velocity.magnitude : 0f;

        private void Awake()
        {
            if (!agent) agent = GetComponent<NavMeshAgent>();
            if (!dismemberment) dismemberment = GetComponent<Physical.NetworkDismemberment>();

            // Remembered once, because the simulation owns the agent's numbers from then on.
            baseSpeed = agent.speed;
            baseAcceleration = agent.acceleration;
            baseAngularSpeed = agent.angularSpeed;
        }

        protected override void OnSpawned()
        {
            // Predicted clients receive the transform through networking but must not drive their own copy.
            agent.enabled = isServer;

            if (dismemberment)
            {
                dismemberment.PartSevered += OnPartSevered;
                // Applied on spawn as well as on each sever, so the current multiplier holds from
                // the start.
                ApplyImpairment();
            }
        }

        protected override void OnDespawned()
        {
            if (dismemberment) dismemberment.PartSevered -= OnPartSevered;
            ReleasePoi();
        }

        private void OnPartSevered(Physical.DismembermentRegion region, Physical.DismembermentCause cause)
            => ApplyImpairment();

        private void ApplyImpairment()
        {
            if (!agent) return;
            // No rig means no impairment: these are the unmultiplied values the
            // agent was configured with, not something measured from its own state.
            var multiplier = dismemberment ? dismemberment.MovementMultiplier : 1f;
            // Scales the stored base values, not the agent's current ones, so repeated calls do
            // not compound. With a base speed of 3.5, a multiplier of 0.5 gives 1.75 however many
            // times this runs.
            agent.speed = baseSpeed * multiplier;
            agent.acceleration = baseAcceleration * multiplier;
            agent.angularSpeed = baseAngularSpeed * multiplier;
        }

        private void Update()
        {
            if (!isServer || currentTask.value == ActorTaskType.None) return;

            switch (currentTask.value)
            {
                case ActorTaskType.Wait:
                case ActorTaskType.Sit:
                    // A Sit task first navigates to its seat; only once seated does it count down
                    // like Wait.
                    if (!seated && currentTask.value == ActorTaskType.Sit) { CheckNavigation(true); break; }
                    if (taskEndsAt > 0f && Time.time >= taskEndsAt) Finish(ActorTaskResult.Succeeded);
                    break;

                case ActorTaskType.LookAt:
                    UpdateLookAt();
                    if (taskEndsAt > 0f && Time.time >= taskEndsAt) Finish(ActorTaskResult.Succeeded);
                    break;

                case ActorTaskType.Follow:
                    if (!target) { Finish(ActorTaskResult.Failed); break; }
                    // Repaths at most once per followRepathInterval. A new Follow sets
                    // nextRepathAt to zero, so its first frame paths at once.
                    if (ShouldRepath(Time.time, nextRepathAt))
                    {
                        nextRepathAt = Time.time + followRepathInterval;
                        if (!SetDestination(target.position)) Finish(ActorTaskResult.Unreachable);
                    }
                    // Arrival does not end a follow, but a broken path or a stall still does.
                    CheckNavigation(false);
                    break;

                default:
                    // Covers GoTo, Flee and Leave, which finish once they arrive.
                    CheckNavigation(true);
                    break;
            }
        }

        public bool ServerGoTo(Vector3 destination) => StartNavigation(ActorTaskType.GoTo, destination, null);

        public bool ServerGoTo(PointOfInterest poi) => StartPoiNavigation(ActorTaskType.GoTo, poi, 0f);

        public bool ServerWait(float duration)
        {
            if (!Begin(ActorTaskType.Wait)) return false;
            // A duration of zero or less gives an open-ended wait.
            taskEndsAt = duration > 0f ? Time.time + duration : 0f;
            return true;
        }

        public bool ServerSit(PointOfInterest poi, float duration = 0f) => StartPoiNavigation(ActorTaskType.Sit, poi, duration);

        public bool ServerLookAt(Transform lookTarget, float duration = 0f)
        {
            if (!Begin(ActorTaskType.LookAt)) return false;
            // Begin has already cancelled the previous task, so a missing target still reports
            // that cancellation and then reports Failed.
            if (!lookTarget) { Finish(ActorTaskResult.Failed); return false; }
            target = lookTarget;
            lookPosition.value = lookTarget.position;
            taskEndsAt = duration > 0f ? Time.time + duration : 0f;
            return true;
        }

        public bool ServerFollow(Transform followTarget)
        {
            if (!Begin(ActorTaskType.Follow)) return false;
            if (!followTarget) { Finish(ActorTaskResult.Failed); return false; }
            target = followTarget;
            nextRepathAt = 0f;
            return true;
        }

        public bool ServerFlee(Transform threat, float distance = 6f)
        {
            if (!Begin(ActorTaskType.Flee)) return false;
            if (!threat) { Finish(ActorTaskResult.Failed); return false; }
            var direction = CalculateFleeDirection(transform.position, threat.position, transform.forward);
            // The probe point lies at least 1 m away, and the NavMesh is searched within at least
            // 2 m of it. With distance 6 the probe is 6 m off with a 6 m search; with 0.5 it is 1
            // m off with a 2 m search.
            if (!NavMesh.SamplePosition(transform.position + direction * Mathf.Max(1f, distance), out var hit,
                    Mathf.Max(2f, distance), NavMesh.AllAreas))
            {
                Finish(ActorTaskResult.Unreachable);
                return false;
            }
            if (!SetDestination(hit.position)) { Finish(ActorTaskResult.Unreachable); return false; }
            return true;
        }

        public bool ServerLeave(PointOfInterestType exitType)
        {
            if (!isServer) return false;
            // A null point of interest from the search is reported as Failed by
            // StartPoiNavigation.
            return StartPoiNavigation(ActorTaskType.Leave, PointOfInterest.FindNearestAvailable(exitType, transform.position), 0f);
        }

        public void ServerCancelTask()
        {
            if (isServer && currentTask.value != ActorTaskType.None) Finish(ActorTaskResult.Cancelled);
        }

        private bool StartPoiNavigation(ActorTaskType task, PointOfInterest poi, float duration)
        {
            if (!Begin(task)) return false;
            // The point is reserved before its pose is read. reservedPoi is stored only after both
            // succeed, and from then on any Finish releases it.
            if (!poi || !poi.TryReserve(this, out _) || !poi.TryGetPose(this, out var pose))
            {
                Finish(ActorTaskResult.Failed);
                return false;
            }
            reservedPoi = poi;
            taskDuration = Mathf.Max(0f, duration);
            if (!SetDestination(pose.position)) { Finish(ActorTaskResult.Unreachable); return false; }
            return true;
        }

        private bool StartNavigation(ActorTaskType task, Vector3 destination, Transform followTarget)
        {
            if (!Begin(task)) return false;
            target = followTarget;
            if (!SetDestination(destination)) { Finish(ActorTaskResult.Unreachable); return false; }
            return true;
        }

        private bool Begin(ActorTaskType task)
        {
            if (!isServer || !agent || !agent.enabled || !agent.isOnNavMesh) return false;
            // Reported as Cancelled before the new task's state overwrites the old task's.
            if (currentTask.value != ActorTaskType.None) Finish(ActorTaskResult.Cancelled);

            currentTask.value = task;
            target = null;
            taskEndsAt = 0f;
            taskDuration = 0f;
            seated = false;
            seatedState.value = false;
            lastProgressAt = Time.time;
            lastRemainingDistance = float.PositiveInfinity;
            // Wait and LookAt stand still. The moving tasks are un-stopped later by
            // SetDestination.
            agent.isStopped = task == ActorTaskType.Wait || task == ActorTaskType.LookAt;
            if (agent.isStopped) agent.ResetPath();
            return true;
        }

        private bool SetDestination(Vector3 destination)
        {
            if (!agent.isOnNavMesh || !agent.SetDestination(destination)) return false;
            agent.isStopped = false;
            // A new destination restarts stall detection from now.
            lastProgressAt = Time.time;
            lastRemainingDistance = float.PositiveInfinity;
            return true;
        }

        private void CheckNavigation(bool completeOnArrival)
        {
            if (agent.pathPending) return;
            // Partial and invalid paths both end the task as Unreachable.
            if (agent.pathStatus != NavMeshPathStatus.PathComplete)
            {
                Finish(ActorTaskResult.Unreachable);
                return;
            }

            var remaining = agent.remainingDistance;
            // Already past pathPending here, so false is passed. With a stopping distance of 0.5
            // and the default threshold of 0.2, the actor has arrived within 0.7 m.
            if (HasArrived(false, remaining, agent.stoppingDistance + arrivalThreshold))
            {
                if (!completeOnArrival) return;

                // Occupying can still fail on arrival even after a successful reservation, which
                // ends the task as Failed.
                if (reservedPoi && !reservedPoi.TryOccupy(this))
                {
                    Finish(ActorTaskResult.Failed);
                    return;
                }

                if (currentTask.value == ActorTaskType.Sit)
                {
                    reservedPoi.TryGetPose(this, out var pose);
                    // Warping snaps the actor onto the exact seat pose instead of its approximate
                    // stopping point.
                    agent.Warp(pose.position);
                    transform.rotation = pose.rotation;
                    agent.isStopped = true;
                    seated = true;
                    seatedState.value = true;
                    // The sit timer starts only now, so the travel time does not count against the
                    // duration.
                    taskEndsAt = taskDuration > 0f ? Time.time + taskDuration : 0f;
                    return;
                }
                Finish(ActorTaskResult.Succeeded);
                return;
            }

            // Only a drop of more than 0.05 m counts as progress. With the default timeout of 4,
            // an actor that gains less than that for 4 s is finished as Unreachable.
            if (remaining + 0.05f < lastRemainingDistance)
            {
                lastRemainingDistance = remaining;
                lastProgressAt = Time.time;
            }
            else if (Time.time - lastProgressAt >= stuckTimeout)
                Finish(ActorTaskResult.Unreachable);
        }

        private void UpdateLookAt()
        {
            if (!target) { Finish(ActorTaskResult.Failed); return; }
            // Refreshed every frame so clients follow a moving target.
            lookPosition.value = target.position;
            var direction = Vector3.ProjectOnPlane(target.position - transform.position, Vector3.up);
            if (direction.sqrMagnitude > 0.001f)
            {
                // Turns about the vertical axis only, limited by the agent's angular speed, so
                // injury also slows turning.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction),
                    agent.angularSpeed * Time.deltaTime);
            }
        }

        private void Finish(ActorTaskResult result)
        {
            // Captured before the task is cleared, so listeners learn which task ended.
            var task = currentTask.value;
            if (agent && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.ResetPath();
            }
            ReleasePoi();
            currentTask.value = ActorTaskType.None;
            seated = false;
            seatedState.value = false;
            target = null;
            lookPosition.value = Vector3.zero;
            // Listeners run before any despawn below, while the actor is still spawned.
            TaskFinished?.Invoke(this, task, result);
            if (task == ActorTaskType.Leave && result == ActorTaskResult.Succeeded && despawnOnLeave)
                Despawn();
        }

        private void ReleasePoi()
        {
            if (!reservedPoi) return;
            reservedPoi.Release(this);
            reservedPoi = null;
        }

        public static bool HasArrived(bool pathPending, float remainingDistance, float threshold)
            => !pathPending && remainingDistance <= Mathf.Max(0f, threshold);
        public static bool ShouldRepath(float now, float nextAllowedTime) => now >= nextAllowedTime;

        public static Vector3 CalculateFleeDirection(Vector3 actor, Vector3 threat, Vector3 fallback)
        {
            // Horizontal direction away from the threat. For an actor at the origin and a threat
            // at (3, 5, 4), this gives (-3, 0, -4), normalised to (-0.6, 0, -0.8).
            var direction = Vector3.ProjectOnPlane(actor - threat, Vector3.up);
            // Used when the threat stands within about 3 cm horizontally. If the fallback is also
            // vertical, world forward is returned.
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.ProjectOnPlane(fallback, Vector3.up);
            return direction.sqrMagnitude >= 0.001f ? direction.normalized : Vector3.forward;
        }
    }
}
