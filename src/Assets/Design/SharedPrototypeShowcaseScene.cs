// The gameplay scene (Assets/Design/Scenes/SharedPrototypeShowcase.unity): ground, the yard where the players spawn
// (four spawn points facing +z) with PurrNet's player spawner, the bays of ../shared/SCENE.md, one file a bay, and the
// debug panels.
using System.Collections.Generic;
using System.Linq;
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
            var spawnPoints = Enumerable.Range(0, 4).Select(i =>
            {
                var point = new GameObject("SpawnPoint" + (i + 1)).transform;
                point.position = new Vector3(-3f + 2f * i, 0.05f, 0f);
                return point;
            }).ToList();
            new GameObject("PlayerSpawner").AddComponent<PlayerSpawner>()
                .Set("_playerPrefab", PlayerPrefab.Get())
                .Set("spawnPoints", spawnPoints);
            BuildList.Entrance("Yard", new Vector3(0f, 0.05f, -1.5f), Vector3.forward);
            MovementBay.Build();
            ItemsBay.Build();
            var (workCompleted, safety) = StationsBay.Build();
            CombatBay.Build();
            NpcsBay.Build();
            RunSetup.Build(workCompleted, safety);
            DebugPanels.Build();
        }
    }
}
