/*
 * Checks a counter's value against a target using a configurable comparison.
 */
using UnityEngine;

namespace Gameplay
{
    public sealed class CounterRequirement : ObjectiveRequirement
    {
        [SerializeField] private ObjectiveCounter counter;
        [SerializeField] private NumericComparison comparison;
        [SerializeField] private float target = 1f;

        /// <summary>
        /// Progress ignores the comparison: a value of 3 with a target of 4 gives 0.75.
        /// </summary>
        public override float Progress =>
            counter && target > 0f ? Mathf.Clamp01(counter.Value / target) : 0f;

        public override RequirementResult Evaluate(RunController run)
        {
            // This never returns Failed; an unmet comparison stays Pending.
            return counter && Compare(counter.Value, target, comparison)
                ? RequirementResult.Met
                : RequirementResult.Pending;
        }
    }
}
