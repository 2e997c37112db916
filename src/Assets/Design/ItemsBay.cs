// The items bay of the gameplay scene (../shared/SCENE.md): on the floor a few steps beyond the entrance, side by side
// across x, a wrench, a fuse and the fuse box that takes only fuses (a hold use), a pistol that wears out in a few shots,
// a two-player beam whose left end lies behind a low wall, a drag-only cabinet and a note; with their item assets.
// Every item has a NetworkRigidbody, which sends its pose from the server to the other players.
using System;
using System.Collections.Generic;
using System.Linq;
using Interaction;
using Notes;
using Physical;
using PurrNet;
using TMPro;
using UnityEngine;

namespace Design
{
    internal static class ItemsBay
    {
        internal static void Build()
        {
            BuildList.Entrance("Items", new Vector3(0f, 0.05f, 3f), Vector3.forward);
            var fuse = ScriptableObject.CreateInstance<ItemTag>();
            fuse.name = "Fuse";

            Item("Wrench", new Vector3(-3f, 0.05f, 5.5f), new Vector3(0.12f, 0.1f, 0.4f), Definition("Wrench", CarryMode.Light));
            Item("Fuse", new Vector3(-2f, 0.04f, 5.5f), new Vector3(0.1f, 0.08f, 0.2f), Definition("Fuse", CarryMode.Light, fuse));
            var box = BuildList.Prop("FuseBox", null, new Vector3(-1f, 0.25f, 5.5f), new Vector3(0.4f, 0.5f, 0.3f), typeof(ItemSocket));
            var snap = BuildList.Node("Snap", box.transform, typeof(Transform)).transform;
            snap.localPosition = new Vector3(0f, 0.15f, 0f);
            box.GetComponent<ItemSocket>()
                .Set("acceptedTags", new List<ItemTag> { fuse })
                .Set("snapPoint", snap)
                .Set("mode", InteractionMode.Hold);

            var pistol = Item("Pistol", new Vector3(0f, 0.05f, 5.5f), new Vector3(0.08f, 0.1f, 0.3f), Definition("Pistol", CarryMode.Light),
                typeof(FirearmInteraction), typeof(ItemCondition));
            pistol.GetComponent<ItemCondition>().Set("maximumDurability", 15f);

            Item("Beam", new Vector3(1.5f, 0.1f, 5.6f), new Vector3(1.8f, 0.2f, 0.2f), Definition("Beam", CarryMode.TwoPlayer, stow: false));
            BuildList.Prop("Wall", null, new Vector3(1f, 0.5f, 4.9f), new Vector3(0.8f, 1f, 0.1f));
            Item("Cabinet", new Vector3(3f, 0.8f, 5.75f), new Vector3(0.8f, 1.6f, 0.5f), Definition("Cabinet", CarryMode.DragOnly, stow: false))
                .GetComponent<Rigidbody>().mass = 40f;

            var note = ScriptableObject.CreateInstance<NoteDefinition>()
                .Set("title", "Shift notes")
                .Set("body", "The fuse goes in the box. Reload the pistol when it jams.");
            var paper = BuildList.Prop("Note", null, new Vector3(4f, 0.01f, 5.5f), new Vector3(0.3f, 0.02f, 0.4f), typeof(ReadableNote));
            paper.GetComponent<ReadableNote>()
                .Set("definition", note)
                .Set("titleLabel", Label("Title", paper.transform, 0.1f))
                .Set("bodyLabel", Label("Body", paper.transform, -0.05f));
        }

        internal static PhysicalItemDefinition Definition(string name, CarryMode mode, ItemTag tag = null, bool stow = true)
        {
            var definition = ScriptableObject.CreateInstance<PhysicalItemDefinition>().Set("carryMode", mode).Set("canStow", stow).Set("pickupChannel", InteractionChannel.Main);
            if (tag) definition.Set("tags", new List<ItemTag> { tag });
            definition.name = name;
            return definition;
        }

        internal static GameObject Item(string name, Vector3 position, Vector3 size, PhysicalItemDefinition definition, params Type[] components)
        {
            var item = BuildList.Prop(name, null, position, size, new[] { typeof(PhysicalItem), typeof(NetworkRigidbody) }.Concat(components).ToArray());
            item.GetComponent<PhysicalItem>().Set("definition", definition);
            return item;
        }

        private static TMP_Text Label(string name, Transform note, float z)
        {
            var label = BuildList.Node(name, note, typeof(RectTransform), typeof(TextMeshPro));
            label.transform.localPosition = new Vector3(0f, 0.02f, z);
            return label.GetComponent<TMP_Text>();
        }
    }
}
