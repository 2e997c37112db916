/*
 * Holds a designer-edited list of prefab assets, exposed read-only, plus an empty component that
 * marks a scene object as a teleport point.
 */
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Debugging
{
    [CreateAssetMenu(menuName = "Project S/Debug/Spawn Catalog")]
    public sealed class DebugSpawnCatalog : ScriptableObject
    {
        [SerializeField] List<GameObject> prefabs = new List<GameObject>();
        public IReadOnlyList<GameObject> Prefabs => prefabs;
    }

    public sealed class DebugTeleportPoint : MonoBehaviour
    {
    }
}
