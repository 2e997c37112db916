/*
 * Defines the data for a run: serializable phases with duration, flags, objective group and
 * transitions, and an asset holding the phase list and starting day. A helper picks the first
 * transition that matches a trigger. Two objective requirements are checked against a
 * RunController: one compares time elapsed or remaining in the current phase with a threshold, the
 * other checks an item socket's occupant and its tag. TimerRequirement keeps the run from its last
 * Evaluate call, so its Progress reads zero until Evaluate has run once.
 */
using System.Collections.Generic;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Events;

namespace Gameplay
{
    [System.Serializable]
    public sealed class RunPhaseDefinition : IPurrEquatable<RunPhaseDefinition>
    {
        public string id = "phase";
        public string displayName = "Phase";
        [Min(0f)] public float duration;
        public bool advancesDayOnExit;
        public bool allowsIncidents = true;
        public string objectiveGroup;
        public List<RunTransition> transitions = new List<RunTransition>();

        /// <summary>
        /// Field-by-field equality for PurrNet; the transitions list is compared through
        /// PurrEquality rather than by reference.
        /// </summary>
        public bool PurrEquals(RunPhaseDefinition other) => other.id == id &&
                                                            other.displayName == displayName &&
                                                            other.duration == duration &&
                                                            other.advancesDayOnExit == advancesDayOnExit &&
                                                            other.objectiveGroup == objectiveGroup &&
                                                            other.allowsIncidents == allowsIncidents &&
                                                            PurrEquality<List<RunTransition>>.Equals(other.transitions, transitions);
    }

    [CreateAssetMenu(menuName = "Project S/Run/Run Definition")]
    public sealed class RunDefinition : ScriptableObject
    {
        [SerializeField] List<RunPhaseDefinition> phases = new List<RunPhaseDefinition>();
        [SerializeField, Min(1)] int startingDay = 1;

        public IReadOnlyList<RunPhaseDefinition> Phases => phases;
        /// <summary>
        /// Clamps to at least 1 even if the serialized value is lower, so a stored 0 reads as 1.
        /// </summary>
        public int StartingDay => Mathf.Max(1, startingDay);
        /// <summary>
        /// With three phases, only indices 0 to 2 pass.
        /// </summary>
        public bool IsValidPhase(int index) => index >= 0 && index < phases.Count;
    }

    public static class RunRules
    {
        /// <summary>
        /// Scans in list order and returns the first transition with a matching trigger; a null
        /// list or no match returns false with the transition set to default.
        /// </summary>
        public static bool TryFindTransition(IReadOnlyList<RunTransition> transitions,
                                             RunTransitionTrigger trigger,
                                             out RunTransition transition)
        {
            if (transitions != null)
            {
                for (var i = 0; i < transitions.Count; i++)
                {
                    if (transitions[i].trigger != trigger) continue;
                    transition = transitions[i];
                    return true;
                }
            }

            transition = default;
            return false;
        }
    }

    [UnityEngine.Scripting.Preserve]
    public sealed partial class TimerRequirement : ObjectiveRequirement
    {
        [SerializeField] TimerRequirementMode mode;
        [SerializeField, Min(0f)] float seconds;
        /// <summary>
        /// Set by Evaluate and read by Progress, which has no run parameter of its own.
        /// </summary>
        RunController lastRun;

        public override float Progress
        {
            get
            {
                if (!lastRun || lastRun.CurrentPhase is null || seconds <= 0f) return 0f;
                // Elapsed is phase duration minus remaining time, floored at zero; a 60 s phase
                // with 45 s left gives 15, so a 30 s threshold reads 0.5, while the other mode
                // jumps straight from 0 to 1.
                var elapsed = Mathf.Max(0f, lastRun.CurrentPhase.duration - lastRun.RemainingSeconds);
                return mode == TimerRequirementMode.ElapsedAtLeast
                    ? Mathf.Clamp01(elapsed / seconds)
                    : lastRun.RemainingSeconds <= seconds ? 1f : 0f;
            }
        }

        public override RequirementResult Evaluate(RunController run)
        {
            lastRun = run;
            // Without a run or a current phase the requirement stays Pending rather than failing.
            if (!run || run.CurrentPhase is null) return RequirementResult.Pending;
            var elapsed = Mathf.Max(0f, run.CurrentPhase.duration - run.RemainingSeconds);
            var met = mode == TimerRequirementMode.ElapsedAtLeast
                ? elapsed >= seconds
                : run.RemainingSeconds <= seconds;
            return met ? RequirementResult.Met : RequirementResult.Pending;
        }
    }

    [UnityEngine.Scripting.Preserve]
    public sealed partial class SocketRequirement : ObjectiveRequirement
    {
        [SerializeField] Physical.ItemSocket socket;
        [SerializeField] Physical.ItemTag requiredTag;
        [SerializeField] bool mustBeOccupied = true;

        public override float Progress => IsMet() ? 1f : 0f;

        public override RequirementResult Evaluate(RunController run) =>
            IsMet() ? RequirementResult.Met : RequirementResult.Pending;

        bool IsMet()
        {
            if (!socket) return false;
            var occupant = socket.Occupant;
            // An occupant is required; with no required tag any occupant matches, otherwise its
            // definition must carry the tag.
            var tagMatches = occupant && (!requiredTag || (occupant.Definition && occupant.Definition.HasTag(requiredTag)));
            // When occupancy is not required, the check is met only while the socket is empty, and
            // the tag is ignored.
            return mustBeOccupied ? tagMatches : !occupant;
        }
    }
}
