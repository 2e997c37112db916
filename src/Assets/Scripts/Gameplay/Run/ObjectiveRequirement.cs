/*
 * Base for networked objective checks: subclasses supply Evaluate and may override the progress,
 * reset and per-period hooks, which default to 0 and no-ops. Compare is the shared numeric test
 * they can use.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay
{
    /// <summary>Server-authoritative objective contract. A group is a boolean AND of its requirements.</summary>
    [Preserve]
    public abstract class ObjectiveRequirement : NetworkBehaviour
    {
        public abstract RequirementResult Evaluate(RunController run);
        public virtual float Progress => 0f;
        public virtual void ServerResetRequirement(RunController run) { }
        public virtual void ServerAdvancePeriod(RunController run) { }

        public static bool Compare(float value, float target, NumericComparison comparison)
        {
            // Equal uses Mathf.Approximately to tolerate float rounding, and an enum value outside
            // these cases yields false; for example, Compare(5, 3, AtLeast) is true and Compare(5,
            // 3, Less) is false.
            return comparison switch
            {
                NumericComparison.AtLeast => value >= target,
                NumericComparison.AtMost => value <= target,
                NumericComparison.Equal => Mathf.Approximately(value, target),
                NumericComparison.Greater => value > target,
                NumericComparison.Less => value < target,
                _ => false
            };
        }
    }
}
