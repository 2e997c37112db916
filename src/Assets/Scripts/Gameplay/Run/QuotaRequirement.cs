/*
 * Tracks a quota across an authored list of periods. The replicated period index and start day
 * pick the active target and deadline, and Evaluate stays Pending until the evaluation phase falls
 * on or after the deadline day. At that point it compares the counter with the target and returns
 * Met or Failed. Advancing a period restarts the counter, keeping the excess above the old target
 * only when rollover carries it.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay
{
    /// <summary>Values for one pay cycle in an authored quota schedule.</summary>
    [Serializable]
    public struct QuotaPeriod : global::PurrNet.Packing.IPurrEquatable<QuotaPeriod>
    {
        [Min(0)] public float targetAmount;
        [Min(1)] public int deadlineDays;

        public bool PurrEquals(QuotaPeriod other)
        {
            return other.targetAmount == targetAmount && other.deadlineDays == deadlineDays;
        }
    }

    /// <summary>Public numeric pay period with private running progress.</summary>
    [Preserve]
    public sealed class QuotaRequirement : ObjectiveRequirement
    {
        [SerializeField] private ObjectiveCounter counter;
        [SerializeField] private List<QuotaPeriod> periods = new List<QuotaPeriod>();
        [SerializeField] private QuotaRolloverMode rollover;
        [SerializeField] private string evaluationPhaseId = "evaluation";
        [SerializeField]
        private SyncVar<int> currentPeriod = new SyncVar<int>(0);
        [SerializeField]
        private SyncVar<int> periodStartDay = new SyncVar<int>(1);

        public ObjectiveCounter Counter => counter;
        public int CurrentPeriodIndex => currentPeriod.value;

        /// <summary>
        /// With no periods, a placeholder with a zero target and a one-day deadline is returned. An
        /// index past the end is clamped to the last period, so the final period repeats.
        /// </summary>
        public QuotaPeriod CurrentPeriod => periods.Count == 0
            ? new QuotaPeriod { targetAmount = 0, deadlineDays = 1 }
            : periods[Mathf.Clamp(currentPeriod.value, 0, periods.Count - 1)];

        public int DaysRemaining(int day)
        {
            return Mathf.Max(0, CalculateDaysRemaining(periodStartDay.value, CurrentPeriod.deadlineDays, day));
        }

        public override float Progress => counter && CurrentPeriod.targetAmount > 0
            ? Mathf.Clamp01(counter.Value / CurrentPeriod.targetAmount)
            : 0f;

        public override RequirementResult Evaluate(RunController run)
        {
            if (!run || !counter || periods.Count == 0 || run.CurrentPhase == null)
                return RequirementResult.Pending;

            return EvaluateDeadline(counter.Value, CurrentPeriod.targetAmount,
                DaysRemaining(run.DayIndex), run.CurrentPhase.id == evaluationPhaseId);
        }

        public override void ServerResetRequirement(RunController run)
        {
            if (!isServer)
                return;

            currentPeriod.value = 0;
            periodStartDay.value = run ? run.DayIndex : 1;
            counter?.ServerReset();
        }

        public override void ServerAdvancePeriod(RunController run)
        {
            // Advancing from the last period returns early, so the counter keeps its value there.
            if (!isServer || periods.Count == 0 || currentPeriod.value >= periods.Count - 1)
                return;

            float target = CurrentPeriod.targetAmount;
            // The target is read before the index changes, because CurrentPeriod follows the
            // index. For example, a target of 100 and a counter of 130 under CarryExcess start the
            // next period at 30. Otherwise, or after a shortfall, the counter restarts at 0.
            float carry = rollover == QuotaRolloverMode.CarryExcess && counter
                ? Mathf.Max(0f, counter.Value - target)
                : 0f;
            currentPeriod.value++;
            periodStartDay.value = run ? run.DayIndex : periodStartDay.value;
            counter?.ServerSet(carry);
        }

        /// <summary>
        /// The deadline day is startDay + deadlineDays - 1. For example, start day 3 with a 2-day
        /// deadline gives 1 day left on day 3 and 0 on day 4. A deadline below 1 counts as 1.
        /// </summary>
        public static int CalculateDaysRemaining(int startDay, int deadlineDays, int currentDay)
        {
            return Mathf.Max(0, startDay + Mathf.Max(1, deadlineDays) - 1 - currentDay);
        }

        public static RequirementResult EvaluateDeadline(float amount, float target, int daysRemaining, bool isEvaluationPhase)
        {
            if (!isEvaluationPhase || daysRemaining > 0)
                return RequirementResult.Pending;

            return amount >= target ? RequirementResult.Met : RequirementResult.Failed;
        }
    }
}
