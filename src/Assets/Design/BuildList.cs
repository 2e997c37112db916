// The build settings Unity would hold (the scenes, Menu first, and the Resources assets), registered at start-up,
// and the small builders the scene and prefab files below share.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Design
{
    internal static class BuildList
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            actions = null; // each boot reads the input actions afresh, as a new player process would
            BuildSettings.AddScene("Menu", MenuScene.Build);
            BuildSettings.AddScene("SharedPrototypeShowcase", SharedPrototypeShowcaseScene.Build);
            BuildSettings.AddResource("RunHud", RunHudAsset.Build);
            BuildSettings.AddResource("PauseMenu", PauseMenuAsset.Build);
            BuildSettings.AddResource("PrototypeDebugSpawnCatalog", DebugSpawnCatalogAsset.Build);
        }

        private static InputActionAsset actions;

        /// <summary>The game's input actions asset (src/Assets/Settings/ProjectS.inputactions).</summary>
        internal static InputActionAsset Actions()
        {
            if (actions) return actions;
            using var reader = new StreamReader(typeof(BuildList).Assembly.GetManifestResourceStream("ProjectS.inputactions"));
            return actions = InputActionAsset.FromJson(reader.ReadToEnd());
        }

        internal static GameObject Node(string name, Transform parent, params Type[] components)
        {
            var node = new GameObject(name, components.Length == 0 ? new[] { typeof(RectTransform) } : components);
            if (parent) node.transform.SetParent(parent, false);
            return node;
        }

        /// <summary>A blank placeholder shape: a box collider of <paramref name="size"/> with a renderer, and the given components.</summary>
        internal static GameObject Prop(string name, Transform parent, Vector3 position, Vector3 size, params Type[] components)
        {
            var prop = Node(name, parent, new[] { typeof(Transform), typeof(BoxCollider), typeof(MeshRenderer) }.Concat(components).ToArray());
            prop.transform.position = position;
            prop.GetComponent<BoxCollider>().size = size;
            return prop;
        }

        /// <summary>A bay's DebugTeleportPoint, named after the bay, at its entrance and facing its props.</summary>
        internal static void Entrance(string bay, Vector3 position, Vector3 facing)
        {
            var point = Node(bay, null, typeof(Transform), typeof(Debugging.DebugTeleportPoint)).transform;
            point.SetPositionAndRotation(position, Quaternion.LookRotation(facing));
        }

        internal static TMP_Text Text(string name, Transform parent, string text = "")
        {
            var label = Node(name, parent, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        internal static Button Button(string name, Transform parent, string label = null)
        {
            var button = Node(name, parent, typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();
            button.targetGraphic = button.GetComponent<Image>();
            Text("Label", button.transform, label ?? name);
            return button;
        }

        internal static TMP_InputField Input(string name, Transform parent)
        {
            var field = Node(name, parent, typeof(RectTransform), typeof(Image), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            field.textComponent = Text("Text", field.transform);
            return field;
        }
    }
}
