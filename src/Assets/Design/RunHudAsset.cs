// The run HUD (Assets/Design/Resources/RunHud.prefab) that RunHudView loads into each gameplay scene.
using Debugging;
using UnityEngine;

namespace Design
{
    internal static class RunHudAsset
    {
        /// <summary>
        /// Returns the RunHudView component rather than the canvas GameObject, with every panel and
        /// label field set.
        /// </summary>
        internal static Object Build()
        {
            // The canvas is created with no parent, so it is the root that the view is added to.
            var canvas = BuildList.Node("RunHud", null, typeof(RectTransform), typeof(Canvas)).transform;
            // Panel makes a child of the canvas; each panel then gets its own text child, while
            // the phase and timer labels sit directly on the canvas.
            GameObject Panel(string name) => BuildList.Node(name, canvas);
            var objectives = Panel("Objectives");
            var quota = Panel("Quota");
            var warning = Panel("Warning");
            var roster = Panel("Roster");
            var spectator = Panel("Spectator");
            // Only the spectator panel also holds a button, SpectatorVoice, beside its label.
            return canvas.gameObject.AddComponent<RunHudView>()
                .Set("phaseLabel", BuildList.Text("Phase", canvas))
                .Set("timerLabel", BuildList.Text("Timer", canvas))
                .Set("objectivesPanel", objectives)
                .Set("objectivesLabel", BuildList.Text("ObjectivesText", objectives.transform))
                .Set("quotaPanel", quota)
                .Set("quotaLabel", BuildList.Text("QuotaText", quota.transform))
                .Set("warningPanel", warning)
                .Set("warningLabel", BuildList.Text("WarningText", warning.transform))
                .Set("rosterPanel", roster)
                .Set("rosterLabel", BuildList.Text("RosterText", roster.transform))
                .Set("spectatorPanel", spectator)
                .Set("spectatorLabel", BuildList.Text("SpectatorText", spectator.transform))
                .Set("spectatorVoiceButton", BuildList.Button("SpectatorVoice", spectator.transform));
        }
    }
}
