/*
 * Shows a debug list of requirement rows, each marked as Met, Failed or anything else. The list
 * refreshes at most four times a second on unscaled time, so it keeps updating while the time
 * scale is zero.
 */
using TMPro;
using UnityEngine;
using Gameplay;

namespace Debugging
{
    public sealed class PrototypeRequirementBoard : MonoBehaviour
    {
        [SerializeField] private RunController run;
        [SerializeField] private TMP_Text label;
        [SerializeField] private System.Collections.Generic.List<PrototypeRequirementRow> rows = new();

        private float nextRefresh;
        private string lastText;

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;

            var text = "REQUIREMENT LAB\n";
            foreach (var row in rows)
            {
                // A row with no requirement assigned is shown as pending rather than evaluated.
                var result = row.requirement
                    ? row.requirement.Evaluate(run)
                    : RequirementResult.Pending;
                text += Icon(result) + " " + row.label + "\n";
            }
            // The text is still rebuilt when the label is missing, but it is assigned only when it
            // differs from what was last written.
            if (!label || text == lastText) return;

            lastText = text;
            label.text = text;
        }

        private static string Icon(RequirementResult result) =>
            result == RequirementResult.Met ? "✓" :
            result == RequirementResult.Failed ? "✕" : "□";
    }
}
