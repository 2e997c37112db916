// The pulse incident prefab (Assets/Design/Prefabs/PulseIncident.prefab) that the IncidentDirector spawns during the
// shift: a blank lamp whose renderer the PrototypePulseIncident colours while it runs, carrying its IncidentDefinition
// asset (the run HUD reads the incident's name there).
using Debugging;
using Gameplay;
using UnityEngine;

namespace Design
{
    internal static class PulseIncidentPrefab
    {
        private static GameObject prefab;

        internal static GameObject Get() => prefab ??= Engine.Asset(Build);

        private static GameObject Build()
        {
            var definition = ScriptableObject.CreateInstance<IncidentDefinition>()
                .Set("id", "pulse")
                .Set("displayName", "Pulse")
                .Set("allowedPhaseIds", new System.Collections.Generic.List<string> { "shift" });
            definition.name = "Pulse";
            var lamp = BuildList.Prop("PulseIncident", null, Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f), typeof(PrototypePulseIncident));
            definition.Set("prefab", lamp.GetComponent<PrototypePulseIncident>()
                .Set("target", lamp.GetComponent<MeshRenderer>())
                .Set("definition", definition));
            return lamp;
        }
    }
}
