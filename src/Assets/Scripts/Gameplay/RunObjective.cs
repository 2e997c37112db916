/*
 * Holds objectives whose result and progress are synced from the server, plus a controller that
 * evaluates only the objectives in the active group. The run calls the controller's
 * ServerEvaluate, which forwards the call to each active objective. An objective asks its
 * requirement for a result and latches it once it leaves Pending; only a reset or a quota advance
 * returns it to Pending. A change to either synced value raises Changed on the objective, and the
 * controller relays it, so listeners on every peer can subscribe to one event.
 */
using PurrNet;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay
{
    /// <summary>Server-owned objective evaluated against physical world conditions.</summary>
    [Preserve]
    public sealed class Objective : NetworkBehaviour
    {
        [SerializeField] private string id = "objective";
        [SerializeField] private string displayName = "Objective";
        /// <summary>
        /// Stores the RequirementResult as a byte; Result casts it back.
        /// </summary>
        [SerializeField] private SyncVar<byte> result = new((byte)0);
        [SerializeField] private SyncVar<float> progress = new(0f);
        [SerializeField] private string group;
        [SerializeField] private ObjectiveRequirement requirement;

        public string Id => id;
        public string DisplayName => displayName;
        public string Group => group;
        public ObjectiveRequirement Requirement => requirement;
        public RequirementResult Result => (RequirementResult)result.value;
        public float Progress => progress.value;
        public QuotaRequirement Quota => requirement as QuotaRequirement;
        public event System.Action Changed;

        protected override void OnSpawned()
        {
            result.onChanged += OnResultChanged;
            progress.onChanged += OnProgressChanged;
        }

        protected override void OnDespawned()
        {
            result.onChanged -= OnResultChanged;
            progress.onChanged -= OnProgressChanged;
        }

        internal void ServerEvaluate(RunController run)
        {
            // A settled result is never re-evaluated: once Met or Failed it stays so until
            // ServerResetObjective or ServerAdvanceQuota runs.
            if (!isServer || (RequirementResult)result.value != RequirementResult.Pending || !requirement) return;
            RequirementResult evaluated = requirement.Evaluate(run);
            // Met forces full progress even if the requirement's own Progress reports less.
            progress.value = evaluated == RequirementResult.Met ? 1f : Mathf.Clamp01(requirement.Progress);
            if (evaluated != RequirementResult.Pending)
                result.value = (byte)evaluated;
        }

        public void ServerForceMet()
        {
            if (!isServer) return;
            progress.value = 1f;
            result.value = (byte)RequirementResult.Met;
        }

        public void ServerForceFailed()
        {
            if (!isServer) return;
            // Progress is left as it was.
            result.value = (byte)RequirementResult.Failed;
        }

        internal void ServerResetObjective(RunController run)
        {
            if (!isServer) return;
            result.value = (byte)RequirementResult.Pending;
            progress.value = 0f;
            requirement?.ServerResetRequirement(run);
        }

        internal void ServerAdvanceQuota(RunController run)
        {
            if (!isServer) return;
            // The requirement advances its period before the result goes back to Pending, so the
            // next evaluation judges the new period.
            requirement?.ServerAdvancePeriod(run);
            result.value = (byte)RequirementResult.Pending;
            progress.value = 0f;
        }

        private void OnResultChanged(byte _) => Changed?.Invoke();
        private void OnProgressChanged(float _) => Changed?.Invoke();
    }

    [Preserve]
    public sealed class ObjectiveController : NetworkBehaviour
    {
        [SerializeField] private List<Objective> objectives = new();
        [SerializeField] private SyncVar<string> activeGroup = new(null);
        /// <summary>
        /// The last controller passed to ServerEvaluate or ServerResetObjectives;
        /// ServerAdvanceQuotaPeriods uses it, and it stays null until one of those runs with a
        /// controller.
        /// </summary>
        private RunController run;

        public IReadOnlyList<Objective> Objectives => objectives;
        public string ActiveGroup => activeGroup.value ?? string.Empty;
        public event System.Action Changed;

        protected override void OnSpawned()
        {
            activeGroup.onChanged += OnActiveGroupChanged;
            foreach (Objective objective in objectives)
                if (objective) objective.Changed += OnObjectiveChanged;
        }

        protected override void OnDespawned()
        {
            activeGroup.onChanged -= OnActiveGroupChanged;
            foreach (Objective objective in objectives)
                if (objective) objective.Changed -= OnObjectiveChanged;
        }

        internal void ServerEvaluate(RunController controller)
        {
            if (!isServer) return;
            run = controller;
            foreach (Objective objective in objectives)
                if (objective && IsActive(objective)) objective.ServerEvaluate(controller);
        }

        public RequirementResult GetGroupResult(string group)
        {
            bool anyActive = false;
            bool anyPending = false;
            foreach (Objective objective in objectives)
            {
                // A null group is compared as empty.
                if (!objective || !string.Equals(objective.Group, group ?? string.Empty, System.StringComparison.Ordinal))
                    continue;

                anyActive = true;
                // Any failed member fails the whole group at once; otherwise the group is met only
                // when it has members and none is pending, so Met plus Pending gives Pending and a
                // group with no members also gives Pending.
                if (objective.Result == RequirementResult.Failed) return RequirementResult.Failed;
                if (objective.Result == RequirementResult.Pending) anyPending = true;
            }
            return anyActive && !anyPending ? RequirementResult.Met : RequirementResult.Pending;
        }

        public void ServerSetActiveGroup(string group)
        {
            if (isServer) activeGroup.value = group ?? string.Empty;
        }

        public void ServerResetObjectives(RunController controller = null)
        {
            if (!isServer) return;
            if (controller) run = controller;
            // Resets every objective, whatever its group.
            foreach (Objective objective in objectives)
                objective?.ServerResetObjective(run);
        }

        public void ServerAdvanceQuotaPeriods()
        {
            if (!isServer) return;
            foreach (Objective objective in objectives)
                if (objective && objective.Quota) objective.ServerAdvanceQuota(run);
        }

        /// <summary>
        /// Returns the first objective with an exactly matching id, or null if there is none.
        /// </summary>
        public Objective FindObjective(string id)
        {
            foreach (Objective objective in objectives)
                if (objective && objective.Id == id) return objective;
            return null;
        }

        private bool IsActive(Objective objective)
        {
            // A null active group reads as empty, so objectives with an empty group are the active
            // ones until a group is set.
            return string.Equals(objective.Group, ActiveGroup, System.StringComparison.Ordinal);
        }

        private void OnActiveGroupChanged(string _) => Changed?.Invoke();
        private void OnObjectiveChanged() => Changed?.Invoke();
    }
}
