// The gameplay scene (Assets/Design/Scenes/SharedPrototypeShowcase.unity) in its first, plainest form:
// ground, a spawn point and PurrNet's player spawner.
using System.Collections.Generic;
using Creator;
using PurrNet;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Design
{
    internal static class SharedPrototypeShowcaseScene
    {
        internal static void Build()
        {
            new GameObject("SceneBucketLifetime", typeof(SceneBucketLifetime));
            new GameObject("EventSystem", typeof(EventSystem));
            var ground = new GameObject("Ground", typeof(BoxCollider));
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.GetComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
            var spawnPoint = new GameObject("SpawnPoint").transform;
            spawnPoint.position = new Vector3(0f, 0.05f, 0f);
            new GameObject("PlayerSpawner").AddComponent<PlayerSpawner>()
                .Set("_playerPrefab", PlayerPrefab.Get())
                .Set("spawnPoints", new List<Transform> { spawnPoint });
        }
    }
}
