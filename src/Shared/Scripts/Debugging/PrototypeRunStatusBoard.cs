/*
 * Builds a three-line debug readout of day, phase, time left, quota progress and run result. It
 * refreshes every 0.2 s of unscaled time and writes the label only when the text changes.
 */
using System.Linq;
using Gameplay;
using TMPro;
using UnityEngine;

namespace Debugging
{
    public sealed class PrototypeRunStatusBoard : MonoBehaviour
    {
        [SerializeField] private RunController run;
        [SerializeField] private ObjectiveController objectives;
        [SerializeField] private TMP_Text label;

        private float nextRefresh;
        private string lastText;

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;

            // The first objective with a non-null Quota supplies the quota; with no objective
            // controller, or no quota found, the line reads --/--.
            var quota = objectives
                ? objectives.Objectives.Select(value => value ? value.Quota : null)
                    .FirstOrDefault(value => value)
                : null;
            var phase = run && run.CurrentPhase != null
                ? run.CurrentPhase.displayName.ToUpperInvariant()
                : "IDLE";
            var quotaText = quota
                ? $"{quota.Counter.Value:0}/{quota.CurrentPeriod.targetAmount:0}"
                : "--/--";
            // Without a run, the readout falls back to day 1, 0 seconds and Idle; remaining time
            // is rounded up, so 4.1 s shows as 5s.
            var text = $"DAY {(run ? run.DayIndex : 1)}  •  {phase}\n" +
                       $"TIME {(run ? Mathf.CeilToInt(run.RemainingSeconds) : 0)}s  •  QUOTA {quotaText}\n" +
                       $"RESULT {(run ? run.State : RunState.Idle).ToString().ToUpperInvariant()}";

            if (!label || text == lastText) return;
            lastText = text;
            label.text = text;
        }
    }
}
