/*
 * Requires a linked state object's boolean value to equal an expected value.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay {
    /// <summary>Objective requirement for an ObjectiveState that must equal an expected value.</summary>
    [Preserve]
    public sealed class ObjectStateRequirement : ObjectiveRequirement {
        [SerializeField] private ObjectiveState state;
        [SerializeField] private bool expected = true;

        /// <summary>
        /// Progress is all or nothing, and a missing state stays Pending, never Failed.
        /// </summary>
        public override float Progress => state && state.Value == expected ? 1f : 0f;

        public override RequirementResult Evaluate(RunController run) {
            return state && state.Value == expected ? RequirementResult.Met : RequirementResult.Pending;
        }
    }
}
