// A loose wrench (Assets/Design/Prefabs/Wrench.prefab), a networked light item that the host debug panel's spawn
// catalog may spawn.
using Physical;
using UnityEngine;

namespace Design
{
    internal static class WrenchPrefab
    {
        private static GameObject prefab;

        internal static GameObject Get() => prefab ??= Engine.Asset(() =>
            ItemsBay.Item("Wrench", Vector3.zero, new Vector3(0.12f, 0.1f, 0.4f), ItemsBay.Definition("Wrench", CarryMode.Light)));
    }
}
