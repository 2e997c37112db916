/*
 * Four byte-backed enums for requirement outcomes, timer checks, composite modes and numeric
 * comparisons; each value is its declaration index, so reordering members changes the stored
 * numbers.
 */
using PurrNet.Packing;
using UnityEngine;

namespace Gameplay
{
    public enum RequirementResult : byte
    {
        Pending,
        Met,
        Failed
    }

    public enum TimerRequirementMode : byte
    {
        ElapsedAtLeast,
        RemainingAtMost
    }

    public enum CompositeRequirementMode : byte
    {
        All,
        Any,
        Not
    }

    public enum NumericComparison : byte
    {
        AtLeast,
        AtMost,
        Equal,
        Greater,
        Less
    }
}
