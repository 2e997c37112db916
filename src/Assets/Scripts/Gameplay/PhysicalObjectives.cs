/*
 * Counts live physical items that match an optional definition and an optional tag, and reports
 * the objective met once that count reaches a minimum.
 */
using Interaction;
using PurrNet;
using System.Linq;
using Physical;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay {
    /// <summary>Existing/missing relationship for a network-owned item collection.</summary>
    [Preserve]
    public sealed class ItemExistenceRequirement : ObjectiveRequirement {
        [SerializeField] private PhysicalItemDefinition definition;
        [SerializeField] private ItemTag tag;
        [SerializeField, Min(0)] private int minimumCount = 1;

        /// <summary>
        /// With a minimum of 3 and 2 matching items, progress is about .67; a minimum of 0 counts
        /// as complete, and Evaluate never reports Failed.
        /// </summary>
        public override float Progress => minimumCount <= 0 ? 1f : Mathf.Clamp01((float)Count() / minimumCount);

        public override RequirementResult Evaluate(RunController run) {
            return Count() >= minimumCount ? RequirementResult.Met : RequirementResult.Pending;
        }

        private int Count() {
            // An unset definition or tag matches anything, so with neither set every live item
            // counts.
            return PhysicalItem.LiveItems.Count(item => item && (!definition || item.Definition == definition) &&
                (!tag || (item.Definition && item.Definition.HasTag(tag))));
        }
    }
}
