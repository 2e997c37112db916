// Stand-in for PurrNet.PlayerSpawner (PurrNet networking library): on the server, spawns the player prefab for each
// player in the spawner's own scene, owned by that player, at the next spawn point in turn; a leaving player's are
// despawned. The NetworkManager drives it after its own join events, so the game's join handlers run first.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet
{
    public sealed class PlayerSpawner : MonoBehaviour
    {
        internal static readonly List<PlayerSpawner> enabledSpawners = new List<PlayerSpawner>();

        [SerializeField] GameObject _playerPrefab;
        [SerializeField] List<Transform> spawnPoints = new();

        readonly Dictionary<PlayerID, List<GameObject>> spawned = new Dictionary<PlayerID, List<GameObject>>();
        int nextSpawnPoint;
        bool pending;

        void OnEnable()
        {
            pending = true;
            if (!enabledSpawners.Contains(this)) enabledSpawners.Add(this);
        }

        void OnDisable() => enabledSpawners.Remove(this);

        // Enabled while the server runs (outside a scene load, which the NetworkManager handles): spawn for those joined.
        void Update()
        {
            NetworkManager manager = NetworkManager.main;
            if (pending && manager && manager.isServer) SpawnAll(manager);
        }

        internal void SpawnAll(NetworkManager manager)
        {
            pending = false;
            foreach (PlayerID player in manager.players.ToArray()) Spawn(manager, player);
        }

        internal void Spawn(NetworkManager manager, PlayerID player)
        {
            if (!_playerPrefab || !manager.isServer) return;
            if (!spawned.TryGetValue(player, out List<GameObject> objects)) spawned[player] = objects = new List<GameObject>();
            objects.RemoveAll(o => !o);
            if (objects.Count > 0) return;
            Transform point = spawnPoints.Count > 0 ? spawnPoints[nextSpawnPoint++ % spawnPoints.Count] : null;
            if (!point) point = transform;
            GameObject instance = Instantiate(_playerPrefab, point.position, point.rotation);
            if (instance.scene != gameObject.scene) SceneManager.MoveGameObjectToScene(instance, gameObject.scene);
            objects.Add(instance);
            manager.Spawn(instance, player, _playerPrefab.name);
        }

        internal void Despawn(NetworkManager manager, PlayerID player)
        {
            if (!spawned.Remove(player, out List<GameObject> objects)) return;
            foreach (GameObject instance in objects) if (instance) manager.Despawn(instance);
        }
    }
}
