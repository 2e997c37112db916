// The host debug panel's spawn catalog (Assets/Design/Resources/PrototypeDebugSpawnCatalog.asset): the props'
// networked prefabs that a host may spawn in front of the camera.
using System.Collections.Generic;
using Debugging;
using UnityEngine;

namespace Design
{
    internal static class DebugSpawnCatalogAsset
    {
        internal static Object Build()
        {
            var catalog = ScriptableObject.CreateInstance<DebugSpawnCatalog>()
                .Set("prefabs", new List<GameObject> { WrenchPrefab.Get(), LootItemPrefab.Get().gameObject });
            catalog.name = "PrototypeDebugSpawnCatalog";
            return catalog;
        }
    }
}
