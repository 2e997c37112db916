/*
 * Describes one serializable run transition: the trigger that fires it, its outcome, the phase
 * index to move to and whether the quota period advances. PurrEquals compares all four fields.
 */
using System;
using UnityEngine;

namespace Gameplay
{
    [Serializable]
    public struct RunTransition : global::PurrNet.Packing.IPurrEquatable<RunTransition>
    {
        public RunTransitionTrigger trigger;
        public RunTransitionOutcome outcome;
        [Min(0)] public int targetPhase;
        public bool advanceQuotaPeriod;

        public bool PurrEquals(RunTransition other)
        {
            return other.trigger == trigger
                && other.outcome == outcome
                && other.targetPhase == targetPhase
                && other.advanceQuotaPeriod == advanceQuotaPeriod;
        }
    }
}
