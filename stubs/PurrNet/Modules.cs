// Stand-in for PurrNet.Modules (PurrNet networking library): the tick clock (a remote client's synced tick follows the
// server's, from the server's answers to its pings, which also measure its round trip), network scene loading (the
// server's loads are sent to its remote clients, which load the same scene) and the player registry that a running
// NetworkManager owns.
using System;
using System.Collections.Generic;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet.Modules
{
    public sealed class TickManager
    {
        double accumulated, serverOffset;

        internal TickManager(int tickRate) { this.tickRate = Math.Max(1, tickRate); }

        public int tickRate { get; }
        public float tickDelta => 1f / tickRate;
        public double tickDeltaDouble => 1d / tickRate;
        public uint localTick { get; private set; }
        public double syncedPreciseTick => localTick + accumulated / tickDeltaDouble + serverOffset;
        public double rtt { get; private set; }

        // The server's precise tick when it answered a ping sent roundTrip seconds ago: half the trip later here.
        internal void Follow(double serverPreciseTick, double roundTrip)
        {
            rtt = roundTrip;
            serverOffset = serverPreciseTick + roundTrip / 2 / tickDeltaDouble - (localTick + accumulated / tickDeltaDouble);
        }

        internal void Advance(double seconds)
        {
            for (accumulated += seconds; accumulated >= tickDeltaDouble; accumulated -= tickDeltaDouble) localTick++;
        }
    }

    public readonly struct SceneID : IEquatable<SceneID>
    {
        public readonly ushort id;
        public SceneID(ushort id) { this.id = id; }
        public bool Equals(SceneID other) => id == other.id;
        public override bool Equals(object obj) => obj is SceneID s && Equals(s);
        public override int GetHashCode() => id;
        public override string ToString() => "Scene " + id;
    }

    public struct SceneState
    {
        public Scene scene;
        public LoadSceneMode mode;
    }

    public sealed class ScenesModule
    {
        readonly NetworkManager manager;
        readonly Dictionary<SceneID, SceneState> scenes = new Dictionary<SceneID, SceneState>();
        ushort nextId = 1;

        internal ScenesModule(NetworkManager manager) { this.manager = manager; }

        public event Action<SceneID, bool> onPreSceneLoaded;

        public AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!manager.isServer) { Debug.LogError($"Only the server can load the network scene '{sceneName}'."); return null; }
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName, mode);
            if (operation == null) return null;
            var id = new SceneID(nextId++);
            Track(id, sceneName, mode, operation);
            manager.SceneLoadStarted(id, System.IO.Path.GetFileNameWithoutExtension(sceneName), mode);
            onPreSceneLoaded?.Invoke(id, true);
            if (manager.isClient) onPreSceneLoaded?.Invoke(id, false);
            return operation;
        }

        // A remote client loads the scene the server loads.
        internal void LoadFromServer(SceneID id, string sceneName, LoadSceneMode mode)
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName, mode);
            if (operation == null) return;
            Track(id, sceneName, mode, operation);
            onPreSceneLoaded?.Invoke(id, false);
        }

        // The scenes loaded through this module that still exist, for a client that joins later.
        internal IEnumerable<(SceneID id, string name, LoadSceneMode mode)> current
        {
            get
            {
                foreach (var pair in scenes)
                    if (pair.Value.scene.IsValid()) yield return (pair.Key, pair.Value.scene.name, pair.Value.mode);
            }
        }

        void Track(SceneID id, string sceneName, LoadSceneMode mode, AsyncOperation operation)
        {
            if (mode == LoadSceneMode.Single) scenes.Clear();
            scenes[id] = new SceneState { scene = Find(sceneName), mode = mode };
            operation.completed += _ => { if (scenes.ContainsKey(id)) scenes[id] = new SceneState { scene = Find(sceneName), mode = mode }; };
        }

        public bool TryGetSceneState(SceneID sceneId, out SceneState state) => scenes.TryGetValue(sceneId, out state);

        // The latest scene of that name in the scene list (Unity lists a scene there from the start of its load).
        static Scene Find(string sceneName)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(sceneName);
            for (int i = SceneManager.sceneCount - 1; i >= 0; i--)
                if (SceneManager.GetSceneAt(i).name == name) return SceneManager.GetSceneAt(i);
            return default;
        }
    }

    public sealed class PlayersManager
    {
        readonly NetworkManager manager;
        readonly List<PlayerID> joined = new List<PlayerID>();
        readonly Dictionary<PlayerID, Connection> connections = new Dictionary<PlayerID, Connection>();

        internal PlayersManager(NetworkManager manager) { this.manager = manager; }

        public IReadOnlyList<PlayerID> players => joined;
        public bool TryGetConnection(PlayerID player, out Connection connection) => connections.TryGetValue(player, out connection);

        public void KickPlayer(PlayerID player)
        {
            if (!manager.isServer) { Debug.LogError($"Only the server can kick player {player}."); return; }
            if (connections.TryGetValue(player, out Connection connection)) manager.Kick(player, connection);
        }

        internal void Add(PlayerID player, Connection connection)
        {
            joined.Add(player);
            connections[player] = connection;
        }

        internal bool Remove(PlayerID player) => connections.Remove(player) & joined.Remove(player);
    }
}
