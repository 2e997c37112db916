// The stations bay of the gameplay scene (../shared/SCENE.md): a door, a locked door with its key beside it, a
// workable with its demo reset, a workstation, a hiding locker and a safety switch, side by side along z, facing the entrance.
using System.Collections.Generic;
using Debugging;
using Gameplay;
using Perception;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Events;

namespace Design
{
    internal static class StationsBay
    {
        /// <summary>Builds the bay; returns the Workable's completion event and the safety switch's state, which the run reads.</summary>
        internal static (UnityEvent workCompleted, ObjectiveState safety) Build()
        {
            BuildList.Entrance("Stations", new Vector3(-8f, 0.05f, 0f), -Vector3.right);
            Door("Door", -6f);
            var keyTag = ScriptableObject.CreateInstance<ItemTag>();
            keyTag.name = "Key";
            Door("LockedDoor", -4f).Set("locked", new SyncVar<bool>(true)).Set("keyTags", new List<ItemTag> { keyTag });
            ItemsBay.Item("Key", new Vector3(-10f, 0.04f, -4.8f), new Vector3(0.06f, 0.08f, 0.2f), ItemsBay.Definition("Key", CarryMode.Light, keyTag));

            var workable = BuildList.Prop("Workable", null, new Vector3(-11f, 1.4f, -2f), new Vector3(0.6f, 0.6f, 0.6f), typeof(Workable), typeof(WorkableDemoReset));
            var reset = workable.GetComponent<WorkableDemoReset>().Set("workable", workable.GetComponent<Workable>());
            var completed = new UnityEvent();
            completed.AddListener(reset.ScheduleReset);
            workable.GetComponent<Workable>().Set("completedOnServer", completed);

            var workstation = BuildList.Prop("Workstation", null, new Vector3(-11.2f, 1.4f, 0f), new Vector3(0.2f, 0.6f, 1f), typeof(Workstation));
            workstation.GetComponent<Workstation>()
                .Set("seatAnchor", Anchor("Seat", workstation.transform, new Vector3(-10.4f, 0f, 0f)))
                .Set("cameraAnchor", Anchor("View", workstation.transform, new Vector3(-10.45f, 1.45f, 0f)));

            var locker = BuildList.Prop("Locker", null, new Vector3(-11f, 1f, 4f), new Vector3(0.05f, 2f, 0.8f), typeof(OccupancyInteraction));
            locker.GetComponent<OccupancyInteraction>()
                .Set("concealsOccupant", true)
                .Set("enterPrompt", "Hide")
                .Set("seatAnchor", Anchor("Inside", locker.transform, new Vector3(-11.45f, 0f, 4f)))
                .Set("cameraAnchor", Anchor("View", locker.transform, new Vector3(-11.45f, 1.6f, 4f)));

            var safety = BuildList.Prop("SafetySwitch", null, new Vector3(-11f, 1.5f, 6f), new Vector3(0.2f, 0.3f, 0.3f), typeof(ObjectiveState), typeof(PrototypeStateToggleInteraction));
            safety.GetComponent<PrototypeStateToggleInteraction>().Set("state", safety.GetComponent<ObjectiveState>());
            return (completed, safety.GetComponent<ObjectiveState>());
        }

        private static Door Door(string name, float z)
        {
            var door = BuildList.Node(name, null, typeof(Transform), typeof(Door)).GetComponent<Door>();
            door.transform.position = new Vector3(-11f, 0f, z);
            var leaf = BuildList.Prop("Leaf", door.transform, new Vector3(-11f, 1f, z), new Vector3(0.1f, 2f, 1f), typeof(AcousticOccluder));
            return door.Set("leaf", leaf.transform).Set("occluder", leaf.GetComponent<AcousticOccluder>());
        }

        // A seat or camera anchor facing the props' side (-x), as the player faces them from the entrance.
        private static Transform Anchor(string name, Transform parent, Vector3 position)
        {
            var anchor = BuildList.Node(name, parent, typeof(Transform)).transform;
            anchor.SetPositionAndRotation(position, Quaternion.LookRotation(-Vector3.right));
            return anchor;
        }
    }
}
