/*
 * Combines child requirements into one result and one progress value, using an All, Any or Not
 * mode. The instance members run the static combinator over the serialized children, treating a
 * missing child as Pending. Reset and period-advance calls are passed down to the children, so
 * nested composites reach their whole subtree.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// Combines sub-requirements with AND/OR/NOT semantics.
    /// </summary>
    public sealed class CompositeRequirement : ObjectiveRequirement
    {
        [SerializeField] private CompositeRequirementMode mode;
        [SerializeField] private List<ObjectiveRequirement> children = new();

        public override float Progress
        {
            get
            {
                if (children.Count == 0)
                {
                    return 0f;
                }

                // Not uses only the first child and inverts its progress; a missing first child
                // gives 0, not 1.
                if (mode == CompositeRequirementMode.Not)
                {
                    return children[0] ? 1f - children[0].Progress : 0f;
                }

                float total = 0f;
                foreach (var child in children)
                {
                    if (!child)
                    {
                        continue;
                    }

                    if (mode == CompositeRequirementMode.Any)
                    {
                        total = Mathf.Max(total, child.Progress);
                    }
                    else
                    {
                        total += child.Progress;
                    }
                }

                // All divides by the full list length, so missing children count as zero: progress
                // 0.5 and 1.0 give 0.75, and a missing third child makes it 0.5.
                return mode == CompositeRequirementMode.All
                    ? Mathf.Clamp01(total / children.Count)
                    : total;
            }
        }

        /// <summary>
        /// A missing child counts as Pending, so it can keep All from being Met but never makes it
        /// Failed.
        /// </summary>
        public override RequirementResult Evaluate(RunController run)
        {
            return Evaluate(mode, children,
                child => child ? child.Evaluate(run) : RequirementResult.Pending);
        }

        /// <summary>
        /// Resets every child in list order.
        /// </summary>
        public override void ServerResetRequirement(RunController run)
        {
            foreach (var child in children)
            {
                child?.ServerResetRequirement(run);
            }
        }

        public override void ServerAdvancePeriod(RunController run)
        {
            foreach (var child in children)
            {
                child?.ServerAdvancePeriod(run);
            }
        }

        /// <summary>
        /// Shared combinator semantics, generic over the child type.
        /// </summary>
        public static RequirementResult Evaluate<T>(CompositeRequirementMode mode,
            IReadOnlyList<T> children, System.Func<T, RequirementResult> evaluate)
        {
            // With no children nothing can be decided, so the result is Pending rather than Met.
            if (children == null || children.Count == 0)
            {
                return RequirementResult.Pending;
            }

            if (mode == CompositeRequirementMode.Not)
            {
                // Only the first child is read: Met and Failed swap, and Pending stays Pending.
                var inverse = evaluate(children[0]);
                return inverse == RequirementResult.Failed ? RequirementResult.Met
                    : inverse == RequirementResult.Met ? RequirementResult.Failed
                    : RequirementResult.Pending;
            }

            bool satisfied = false;
            bool pending = false;
            foreach (var child in children)
            {
                var childResult = evaluate(child);
                if (childResult == RequirementResult.Met)
                {
                    satisfied = true;
                }
                else if (childResult == RequirementResult.Pending)
                {
                    pending = true;
                }
                else if (mode == CompositeRequirementMode.All)
                {
                    // In All mode, the first child that is neither Met nor Pending ends the loop
                    // as Failed, and later children are not evaluated.
                    return RequirementResult.Failed;
                }
            }

            if (mode == CompositeRequirementMode.All)
            {
                // This is reached only when no child failed, so any Pending child (for example Met
                // plus Pending) keeps the result Pending.
                return pending ? RequirementResult.Pending : RequirementResult.Met;
            }

            // Any mode needs one Met child; otherwise Pending outranks Failed, so Failed plus
            // Pending gives Pending.
            if (satisfied)
            {
                return RequirementResult.Met;
            }

            return pending ? RequirementResult.Pending : RequirementResult.Failed;
        }
    }
}
