// The gameplay scene's screen-space debug panels, each under a canvas of its own: the network metrics overlay (F3),
// the session diagnostics and the prototype guide, whose keys come from the input actions asset.
using Debugging;
using UnityEngine;

namespace Design
{
    internal static class DebugPanels
    {
        internal static void Build()
        {
            Transform Canvas(string name) => BuildList.Node(name, null, typeof(RectTransform), typeof(Canvas)).transform;
            var metrics = Canvas("NetworkMetrics");
            metrics.gameObject.AddComponent<NetworkMetricsView>().Set("label", BuildList.Text("Metrics", metrics));
            var diagnostics = Canvas("Diagnostics");
            diagnostics.gameObject.AddComponent<Stage1Diagnostics>().Set("label", BuildList.Text("Session", diagnostics));
            var guide = Canvas("Guide");
            guide.gameObject.AddComponent<PrototypeGuideView>()
                .Set("actions", BuildList.Actions())
                .Set("label", BuildList.Text("Controls", guide));
        }
    }
}
