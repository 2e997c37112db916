// The gameplay scene's screen-space debug panels, each under a canvas of its own: the network metrics overlay (F3),
// the session diagnostics, the prototype guide, whose keys come from the input actions asset, and the host debug
// panel (F1) with a button for each of its actions.
using System.Linq;
using Debugging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Design
{
    internal static class DebugPanels
    {
        internal static void Build()
        {
            // Each call makes a parentless root holding a Canvas, so the four panels below are
            // separate top-level objects rather than children of one another.
            Transform Canvas(string name) => BuildList.Node(name, null, typeof(RectTransform), typeof(Canvas)).transform;
            var metrics = Canvas("NetworkMetrics");
            // The label is created as a child of the canvas first and then handed over; each Set
            // names its target member in a string, so the compiler will not catch a rename of that
            // member on the component.
            metrics.gameObject.AddComponent<NetworkMetricsView>().Set("label", BuildList.Text("Metrics", metrics));
            var diagnostics = Canvas("Diagnostics");
            diagnostics.gameObject.AddComponent<Stage1Diagnostics>().Set("label", BuildList.Text("Session", diagnostics));
            var guide = Canvas("Guide");
            // Actions() returns the asset cached for this boot, so when both scenes are built in
            // one boot the guide reads the same instance that the Menu scene gives VoiceService.
            guide.gameObject.AddComponent<PrototypeGuideView>()
                .Set("actions", BuildList.Actions())
                .Set("label", BuildList.Text("Controls", guide));

            var host = Canvas("HostDebug");
            // Node with no component types gives Panel a RectTransform; every control below goes
            // under Panel, while PrototypeDebugPanel itself sits on the canvas above it.
            var panel = BuildList.Node("Panel", host).transform;
            TMP_Dropdown Dropdown(string name) => BuildList.Node(name, panel, typeof(RectTransform), typeof(Image), typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
            var debug = host.gameObject.AddComponent<PrototypeDebugPanel>()
                .Set("panelRoot", panel.gameObject)
                .Set("diagnostics", BuildList.Text("Diagnostics", panel))
                .Set("actionStatus", BuildList.Text("ActionStatus", panel))
                .Set("counterInput", BuildList.Input("QuotaValue", panel))
                .Set("phaseDropdown", Dropdown("Phase"))
                .Set("objectiveDropdown", Dropdown("Objective"))
                .Set("incidentDropdown", Dropdown("Incident"))
                .Set("spawnDropdown", Dropdown("SpawnPrefab"))
                .Set("playerDropdown", Dropdown("Player"))
                .Set("teleportDropdown", Dropdown("TeleportPoint"));
            // Each name becomes both the button's object name and its label, since
            // BuildList.Button falls back to the name when no label is passed.
            var actions = new (string name, UnityAction action)[]
            {
                ("StartRun", debug.StartRun), ("ResetRun", debug.ResetRun), ("AdvancePhase", debug.AdvancePhase),
                ("AddThirtySeconds", debug.AddThirtySeconds), ("RemoveThirtySeconds", debug.RemoveThirtySeconds),
                ("SelectPhase", debug.SelectPhase), ("AddQuota", debug.AddQuota), ("SetQuota", debug.SetQuota),
                ("CompleteFirstObjective", debug.CompleteFirstObjective), ("FailFirstObjective", debug.FailFirstObjective),
                ("CompleteSelectedObjective", debug.CompleteSelectedObjective), ("FailSelectedObjective", debug.FailSelectedObjective),
                ("TriggerFirstIncident", debug.TriggerFirstIncident), ("TriggerSelectedIncident", debug.TriggerSelectedIncident),
                ("StopSelectedIncident", debug.StopSelectedIncident), ("StopAllIncidents", debug.StopAllIncidents),
                ("SpawnFirst", debug.SpawnFirst), ("SpawnSelected", debug.SpawnSelected),
                ("TeleportLocalPlayer", debug.TeleportLocalPlayer), ("TeleportSelectedPlayer", debug.TeleportSelectedPlayer),
            };
            // ToArray runs the lazy Select once, so the buttons are made in list order, after the
            // dropdowns, and mutationButtons holds them in that same order.
            debug.Set("mutationButtons", actions.Select(a =>
            {
                var button = BuildList.Button(a.name, panel);
                button.onClick.AddListener(a.action);
                return button;
            }).ToArray());
        }
    }
}
