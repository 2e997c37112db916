// Stand-in for PurrNet.NetworkManager (PurrNet networking library): server and client state machines with their
// events, the modules of a running session, spawning (scene objects when their scene loads on the server, players
// through the enabled PlayerSpawners), and the local connection through which a client in the same process as the
// server (host mode) joins as a player. Remote clients over the UDPTransport: NetworkManager.Remote.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PurrNet.Authentication;
using PurrNet.Modules;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet
{
    public sealed partial class NetworkManager : MonoBehaviour
    {
        [SerializeField] GenericTransport _transport;
        [SerializeField] AuthenticationLayer _authenticator;
        [SerializeField] int _tickRate = 20;

        readonly Dictionary<ulong, NetworkIdentity> spawned = new Dictionary<ulong, NetworkIdentity>();
        ulong nextPlayerId = 1, nextObjectId = 1;
        int nextConnectionId = 1;
        Connection? localConnection;
        Task<bool> pendingAuthentication;

        public static NetworkManager main { get; private set; }

        public GenericTransport transport
        {
            get => _transport;
            set
            {
                if (!isOffline) { Debug.LogError("The transport cannot change while the network is running."); return; }
                _transport = value;
            }
        }

        public GenericTransport currentTransport => _transport;
        public AuthenticationLayer authenticator { get => _authenticator; set => _authenticator = value; }
        public Scene originalScene { get; private set; }

        public ConnectionState serverState { get; private set; } = ConnectionState.Disconnected;
        public ConnectionState clientState { get; private set; } = ConnectionState.Disconnected;
        public bool isServer => serverState == ConnectionState.Connected;
        public bool isClient => clientState == ConnectionState.Connected;
        public bool isHost => isServer && isClient;
        public bool isServerOnly => isServer && !isClient;
        public bool isOffline => serverState == ConnectionState.Disconnected && clientState == ConnectionState.Disconnected;

        public PlayerID localPlayer { get; private set; }
        public TickManager tickModule { get; private set; }
        public ScenesModule sceneModule { get; private set; }
        public PlayersManager playerModule { get; private set; }
        public IReadOnlyList<PlayerID> players => playerModule != null ? playerModule.players : Array.Empty<PlayerID>();
        public int playerCount => players.Count;

        public int tickRate
        {
            get => _tickRate;
            set
            {
                if (tickModule != null) { Debug.LogError("The tick rate cannot change while the network is running."); return; }
                _tickRate = Math.Max(1, value);
            }
        }

        public event Action<ConnectionState> onServerConnectionState;
        public event Action<ConnectionState> onClientConnectionState;
        public event Action<PlayerID, bool, bool> onPlayerJoined;
        public event Action<PlayerID, bool> onPlayerLeft;

        void Awake()
        {
            if (!main) main = this;
        }

        void Update()
        {
            tickModule?.Advance(Time.unscaledDeltaTime);
            if (pendingAuthentication != null && pendingAuthentication.IsCompleted) FinishLocalConnection();
            if (denial != null) DeliverDenial();
            if (udp != null) UpdateRemote();
        }

        void OnDestroy()
        {
            StopClient();
            StopServer();
            if (main == this) main = null;
        }

        public void ResetOriginalScene(Scene scene) => originalScene = scene;

        public int GetMTU(PlayerID target, Channel channel, bool asServer)
        {
            if (!_transport) throw new InvalidOperationException("The NetworkManager has no transport.");
            // This stub ignores target, channel and asServer and returns the transport's single
            // mtu value, whereas PurrNet asks its transport for the MTU of that player's
            // connection on that channel and side.
            return _transport.mtu;
        }

        public void StartServer()
        {
            if (serverState != ConnectionState.Disconnected || !CanStart()) return;
            if (isOffline) { nextPlayerId = 1; nextObjectId = 1; nextConnectionId = 1; }
            if (_transport is UDPTransport listener)
            {
                if (!listener.Listen()) return;
                udp = listener;
                udpServing = true;
            }
            StartModules();
            SetServerState(ConnectionState.Connecting);
            SetServerState(ConnectionState.Connected);
            SceneManager.sceneLoaded += OnSceneLoaded;
            foreach (NetworkIdentity identity in FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                SpawnIdentity(identity, null, false);
            foreach (PlayerSpawner spawner in PlayerSpawner.enabledSpawners.ToArray()) spawner.SpawnAll(this);
        }

        public void StartClient()
        {
            if (clientState != ConnectionState.Disconnected || !CanStart()) return;
            StartModules();
            SetClientState(ConnectionState.Connecting);
            if (isServer) BeginLocalConnection();
            else if (_transport is UDPTransport connector) BeginRemoteConnection(connector);
        }

        public void StopServer()
        {
            if (serverState == ConnectionState.Disconnected) return;
            if (localConnection.HasValue || pendingAuthentication != null) DropLocalClient(DisconnectReason.ServerRequest);
            if (udpServing) StopRemoteClients();
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SetServerState(ConnectionState.Disconnected);
            StopModulesWhenOffline();
        }

        public void StopClient()
        {
            if (clientState == ConnectionState.Disconnected) return;
            if (serverConnection.HasValue) { udp.Disconnect(serverConnection.Value); DropRemoteClient(DisconnectReason.ClientRequest); }
            else DropLocalClient(DisconnectReason.ClientRequest);
        }

        public void Spawn(GameObject gameObject) => Spawn(gameObject, null);

        // A runtime spawn is a prefab's instance: remote clients make their copy from the prefab of that name among the
        // assets their Design builders have built (both processes build the same scenes and what these reference).
        internal void Spawn(GameObject gameObject, PlayerID? owner, string prefab = null)
        {
            if (!gameObject) return;
            if (!isServer) { Debug.LogError($"Only the server can spawn '{gameObject.name}'."); return; }
            if (!gameObject.scene.IsValid()) { Debug.LogError($"'{gameObject.name}' is a prefab asset: instantiate it before spawning."); return; }
            prefab ??= gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal) ? gameObject.name[..^"(Clone)".Length] : gameObject.name;
            ulong group = 0;
            foreach (NetworkIdentity identity in gameObject.GetComponentsInChildren<NetworkIdentity>(true))
            {
                identity.spawnRoot = gameObject;
                identity.prefabName = prefab;
                identity.groupId = group;
                ulong objectId = SpawnIdentity(identity, owner, true);
                if (group == 0) group = objectId;
            }
        }

        ulong SpawnIdentity(NetworkIdentity identity, PlayerID? owner, bool runtime)
        {
            if (identity.isSpawned || !identity.gameObject.scene.IsValid()) return 0;
            ulong objectId = nextObjectId++;
            if (identity.groupId == 0) identity.groupId = objectId;
            spawned[objectId] = identity;
            identity.SpawnInternal(this, objectId, owner, runtime);
            if (spawned.ContainsKey(objectId)) Broadcast(SpawnMessage(identity));
            return objectId;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!isServer) return;
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (NetworkIdentity identity in root.GetComponentsInChildren<NetworkIdentity>(true)) SpawnIdentity(identity, null, false);
            foreach (PlayerSpawner spawner in PlayerSpawner.enabledSpawners.ToArray())
                if (spawner && spawner.gameObject.scene == scene) spawner.SpawnAll(this);
        }

        internal void Despawn(GameObject gameObject)
        {
            foreach (NetworkIdentity identity in gameObject.GetComponentsInChildren<NetworkIdentity>(true))
                if (identity.isSpawned && identity.networkManager == this) { Forget(identity); identity.DespawnInternal(); }
            Destroy(gameObject);
        }

        internal NetworkIdentity FindSpawned(ulong objectId) => spawned.TryGetValue(objectId, out NetworkIdentity identity) && identity ? identity : null;

        internal void Forget(NetworkIdentity identity)
        {
            if (spawned.Remove(identity.objectId) && isServer) Broadcast(Message(ToClient.Despawn, p => Packer<ulong>.Write(p, identity.objectId)));
        }

        internal void Kick(PlayerID player, Connection connection)
        {
            if (localConnection == connection) DropLocalClient(DisconnectReason.ServerRequest);
            else
            {
                if (remotePlayers.Remove(connection)) udp.Disconnect(connection, Farewell(null));
                PlayerLeft(player, connection, DisconnectReason.ServerRequest, false);
            }
        }

        bool CanStart()
        {
            if (_transport) return true;
            Debug.LogError("The NetworkManager has no transport to start.");
            return false;
        }

        void StartModules()
        {
            PackerRegistry.Ensure();
            tickModule ??= new TickManager(_tickRate);
            sceneModule ??= new ScenesModule(this);
            playerModule ??= new PlayersManager(this);
        }

        void StopModulesWhenOffline()
        {
            if (!isOffline) return;
            DespawnAll();
            tickModule = null;
            sceneModule = null;
            playerModule = null;
        }

        void DespawnAll()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (!identity) continue;
                identity.DespawnInternal();
                if (identity.spawnedAtRuntime) Destroy(identity.gameObject);
            }
            spawned.Clear();
        }

        void BeginLocalConnection()
        {
            localConnection = new Connection(nextConnectionId++);
            pendingAuthentication = _authenticator ? _authenticator.Authenticate(localConnection.Value) : Task.FromResult(true);
            if (pendingAuthentication.IsCompleted) FinishLocalConnection();
        }

        void FinishLocalConnection()
        {
            Task<bool> authentication = pendingAuthentication;
            pendingAuthentication = null;
            if (!localConnection.HasValue || clientState != ConnectionState.Connecting) return;
            if (authentication.IsFaulted) Debug.LogException(authentication.Exception.GetBaseException());
            if (authentication.Status != TaskStatus.RanToCompletion || !authentication.Result)
            {
                DropLocalClient(DisconnectReason.ServerRequest);
                return;
            }
            var player = new PlayerID(nextPlayerId++, false);
            playerModule.Add(player, localConnection.Value);
            localPlayer = player;
            SetClientState(ConnectionState.Connected);
            Broadcast(Message(ToClient.Joined, p => Packer<PlayerID>.Write(p, player)));
            onPlayerJoined?.Invoke(player, false, true);
            onPlayerJoined?.Invoke(player, false, false);
            if (!isServer || !players.Contains(player)) return;
            foreach (PlayerSpawner spawner in PlayerSpawner.enabledSpawners.ToArray()) spawner.Spawn(this, player);
        }

        void DropLocalClient(DisconnectReason reason)
        {
            Connection? connection = localConnection;
            localConnection = null;
            pendingAuthentication = null;
            if (connection.HasValue) PlayerLeft(localPlayer, connection.Value, reason, true);
            localPlayer = default;
            SetClientState(ConnectionState.Disconnected);
            StopModulesWhenOffline();
        }

        void PlayerLeft(PlayerID player, Connection connection, DisconnectReason reason, bool local)
        {
            if (playerModule != null && playerModule.Remove(player))
            {
                if (isServer)
                {
                    Broadcast(Message(ToClient.Left, p => Packer<PlayerID>.Write(p, player)));
                    onPlayerLeft?.Invoke(player, true);
                    foreach (PlayerSpawner spawner in PlayerSpawner.enabledSpawners.ToArray()) spawner.Despawn(this, player);
                    foreach (NetworkIdentity identity in spawned.Values.ToArray())
                        if (identity && identity.owner == player)
                        {
                            identity.SetOwnerInternal(null);
                            Broadcast(Message(ToClient.Owner, p => { Packer<ulong>.Write(p, identity.objectId); Packer<PlayerID?>.Write(p, null); }));
                        }
                }
                if (local) onPlayerLeft?.Invoke(player, false);
            }
            if (_authenticator) _authenticator.Forget(connection);
            if (!_transport) return;
            if (isServer) _transport.RaiseDisconnected(connection, reason, true);
            if (local) _transport.RaiseDisconnected(connection, reason, false);
        }

        void SetServerState(ConnectionState state)
        {
            if (serverState == state) return;
            serverState = state;
            onServerConnectionState?.Invoke(state);
        }

        void SetClientState(ConnectionState state)
        {
            if (clientState == state) return;
            clientState = state;
            onClientConnectionState?.Invoke(state);
        }
    }
}
