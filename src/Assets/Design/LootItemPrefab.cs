// The loot item prefab (Assets/Design/Prefabs/Wallet.prefab) that the combat bay's dummy carries in its ActorInventory
// and drops on death: a light item to pick up, built as the items bay builds its items.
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
            return ItemsBay.Item("Wallet", Vector3.zero, new Vector3(0.12f, 0.03f, 0.1f), ItemsBay.Definition("Wallet", CarryMode.Light))
                .GetComponent<PhysicalItem>();
        }
    }
}
