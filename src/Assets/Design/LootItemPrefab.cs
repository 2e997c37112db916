// The loot item prefab (Assets/Design/Prefabs/Wallet.prefab) that the combat bay's dummy carries in its ActorInventory
// and drops on death: a light physical item to pick up, a blank placeholder box.
using Physical;
using UnityEngine;

namespace Design
{
    internal static class LootItemPrefab
    {
        private static PhysicalItem prefab;

        internal static PhysicalItem Get() => prefab ??= Engine.Asset(Build);

        private static PhysicalItem Build()
        {
            var definition = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            definition.name = "Wallet";
            var wallet = BuildList.Prop("Wallet", null, Vector3.zero, new Vector3(0.12f, 0.03f, 0.1f), typeof(PhysicalItem));
            return wallet.GetComponent<PhysicalItem>().Set("definition", definition);
        }
    }
}
