/*
 * Two byte-backed enums naming a run transition's outcome and its trigger, numbered in declaration
 * order.
 */
using PurrNet.Packing;

namespace Gameplay
{
    public enum RunTransitionOutcome : byte
    {
        Phase,
        Success,
        Failure
    }

    public enum RunTransitionTrigger : byte
    {
        Manual,
        TimerExpired,
        ObjectivesMet,
        ObjectivesFailed
    }
}
