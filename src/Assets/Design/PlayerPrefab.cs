// The player prefab (Assets/Design/Prefabs/Player.prefab) that PurrNet's PlayerSpawner spawns for each player:
// the network player with its motor, character controller and first-person camera.
using Player;
using UnityEngine;

namespace Design
{
    internal static class PlayerPrefab
    {
        private static GameObject prefab;

        internal static GameObject Get() => prefab ??= Engine.Asset(Build);

        private static GameObject Build()
        {
            var player = new GameObject("Player");
            var pivot = new GameObject("CameraPivot").transform;
            pivot.SetParent(player.transform, false);
            pivot.localPosition = new Vector3(0f, 1.6f, 0f);
            var camera = new GameObject("Camera", typeof(Camera));
            camera.transform.SetParent(pivot, false);
            var motor = player.AddComponent<PlayerMotor>()
                .Set("actions", BuildList.Actions())
                .Set("cameraPivot", pivot);
            player.AddComponent<NetworkPlayer>()
                .Set("motor", motor)
                .Set("playerCamera", camera.GetComponent<Camera>());
            return player;
        }
    }
}
