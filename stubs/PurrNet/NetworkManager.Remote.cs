// Stand-in for PurrNet.NetworkManager's remote side (PurrNet networking library): what a server and its clients in
// other processes tell each other over the UDPTransport. A client sends its authentication payload, its RPC calls
// (NetworkManager.Rpcs.cs), the poses it has authority over, writes to owner-authorised SyncVars of identities it owns,
// and a ping twice a second; the server answers with the player id (or a farewell carrying the denial), and sends
// players joining and leaving, its scene loads, spawns, despawns, owners, SyncVar values, RPC calls, poses, and a pong
// with its tick, which the client's TickManager follows. A client handles them in order; a spawn for a scene it is
// still loading waits (and what follows it) until that scene has loaded. A pong is handled when it arrives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PurrNet.Modules;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet
{
    public sealed partial class NetworkManager
    {
        enum ToServer : byte { Authenticate = 1, Write, Rpc, Pose, Ping }
        enum ToClient : byte { Accepted = 10, Joined, Left, Scene, Spawn, Despawn, Value, Owner, Rpc, Pose, Pong }
        const double PingEvery = 0.5;

        UDPTransport udp;
        bool udpServing;
        readonly Dictionary<Connection, PlayerID> remotePlayers = new Dictionary<Connection, PlayerID>();
        readonly Dictionary<Connection, Task<(bool accepted, byte[] denial)>> validating = new Dictionary<Connection, Task<(bool, byte[])>>();
        Connection? serverConnection;
        Task<byte[]> clientPayload;
        byte[] denial;
        bool remoteAccepted;
        readonly List<byte[]> fromServer = new List<byte[]>();
        readonly Dictionary<ulong, GameObject> instances = new Dictionary<ulong, GameObject>();
        double nextPing;
        uint posesSentAt;

        static double Clock => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

        internal int NextConnectionId() => nextConnectionId++;

        void UpdateRemote()
        {
            udp.Poll(this);
            if (clientPayload != null && clientPayload.IsCompleted && serverConnection.HasValue)
            {
                Task<byte[]> payload = clientPayload;
                clientPayload = null;
                if (payload.IsFaulted) Debug.LogException(payload.Exception.GetBaseException());
                byte[] bytes = payload.Status == TaskStatus.RanToCompletion ? payload.Result ?? Array.Empty<byte>() : Array.Empty<byte>();
                udp.Send(serverConnection.Value, Message(ToServer.Authenticate, p => WriteBlob(p, bytes)));
            }
            foreach (var pair in validating.Where(v => v.Value.IsCompleted).ToArray())
            {
                validating.Remove(pair.Key);
                if (pair.Value.IsFaulted) Debug.LogException(pair.Value.Exception.GetBaseException());
                bool accepted = pair.Value.Status == TaskStatus.RanToCompletion && pair.Value.Result.accepted;
                if (accepted && isServer) AcceptRemote(pair.Key);
                else if (udp != null)
                {
                    udp.Disconnect(pair.Key, Farewell(pair.Value.Status == TaskStatus.RanToCompletion ? pair.Value.Result.denial : null));
                    if (_authenticator) _authenticator.Forget(pair.Key);
                    if (_transport) _transport.RaiseDisconnected(pair.Key, DisconnectReason.ServerRequest, true);
                }
            }
            while (fromServer.Count > 0 && serverConnection.HasValue)
            {
                byte[] message = fromServer[0];
                if (!HandleFromServer(message)) break;
                if (fromServer.Count > 0 && fromServer[0] == message) fromServer.RemoveAt(0);
            }
            if (serverConnection.HasValue && remoteAccepted && Clock >= nextPing)
            {
                nextPing = Clock + PingEvery;
                udp.Send(serverConnection.Value, Message(ToServer.Ping, p => Packer<double>.Write(p, Clock)));
            }
            if (udp != null && tickModule != null && tickModule.localTick != posesSentAt)
            {
                posesSentAt = tickModule.localTick;
                SendPoses();
            }
        }

        // --- client -------------------------------------------------------------------------------

        void BeginRemoteConnection(UDPTransport transport)
        {
            Connection? connection = transport.Connect(nextConnectionId++);
            if (!connection.HasValue) { SetClientState(ConnectionState.Disconnected); StopModulesWhenOffline(); return; }
            udp = transport;
            serverConnection = connection;
            remoteAccepted = false;
            denial = null;
            clientPayload = _authenticator ? _authenticator.PackClientPayload() : Task.FromResult(Array.Empty<byte>());
        }

        void DropRemoteClient(DisconnectReason reason)
        {
            Connection connection = serverConnection.Value;
            UDPTransport transport = udp;
            serverConnection = null;
            clientPayload = null;
            fromServer.Clear();
            foreach (GameObject root in instances.Values) if (root) Destroy(root);
            instances.Clear();
            if (!udpServing) { transport.Shutdown(); udp = null; }
            if (remoteAccepted) onPlayerLeft?.Invoke(localPlayer, false);
            remoteAccepted = false;
            if (!isServer) DespawnAll();
            transport.RaiseDisconnected(connection, reason, false);
            localPlayer = default;
            SetClientState(ConnectionState.Disconnected);
            StopModulesWhenOffline();
        }

        // Returns false when the message has to wait (a spawn in a scene still loading).
        bool HandleFromServer(byte[] message)
        {
            var p = new BitPacker(message);
            switch ((ToClient)Read<byte>(p))
            {
                case ToClient.Accepted:
                    PlayerID player = Read<PlayerID>(p);
                    int count = Read<int>(p);
                    var all = new List<PlayerID>();
                    for (int i = 0; i < count; i++) all.Add(Read<PlayerID>(p));
                    if (remoteAccepted) break;
                    remoteAccepted = true;
                    localPlayer = player;
                    foreach (PlayerID each in all) playerModule.Add(each, serverConnection.Value);
                    SetClientState(ConnectionState.Connected);
                    foreach (PlayerID each in all) onPlayerJoined?.Invoke(each, false, false);
                    break;
                case ToClient.Joined:
                    PlayerID joined = Read<PlayerID>(p);
                    if (players.Contains(joined)) break;
                    playerModule.Add(joined, serverConnection.Value);
                    onPlayerJoined?.Invoke(joined, false, false);
                    break;
                case ToClient.Left:
                    PlayerID left = Read<PlayerID>(p);
                    if (playerModule.Remove(left)) onPlayerLeft?.Invoke(left, false);
                    break;
                case ToClient.Scene:
                    var sceneId = new SceneID(Read<ushort>(p));
                    string sceneName = Read<string>(p);
                    sceneModule.LoadFromServer(sceneId, sceneName, (LoadSceneMode)Read<byte>(p));
                    break;
                case ToClient.Spawn:
                    return SpawnFromServer(p);
                case ToClient.Despawn:
                    if (!spawned.TryGetValue(Read<ulong>(p), out NetworkIdentity gone)) break;
                    Forget(gone);
                    if (!gone) break;
                    gone.DespawnInternal();
                    Destroy(gone.spawnRoot ? gone.spawnRoot : gone.gameObject);
                    break;
                case ToClient.Value:
                    if (spawned.TryGetValue(Read<ulong>(p), out NetworkIdentity changed) && changed) ReadModule(changed, Read<int>(p), p);
                    break;
                case ToClient.Owner:
                    if (spawned.TryGetValue(Read<ulong>(p), out NetworkIdentity owned) && owned) owned.SetOwnerInternal(Read<PlayerID?>(p));
                    break;
                case ToClient.Rpc:
                    RpcFromServer(p);
                    break;
                case ToClient.Pose:
                    ReadPose(p, null);
                    break;
            }
            return true;
        }

        bool SpawnFromServer(BitPacker p)
        {
            ulong objectId = Read<ulong>(p);
            PlayerID? owner = Read<PlayerID?>(p);
            string sceneName = Read<string>(p), prefab = Read<string>(p);
            ulong group = Read<ulong>(p);
            int depth = Read<int>(p);
            var path = new (string name, int nth)[depth];
            for (int i = 0; i < depth; i++) path[i] = (Read<string>(p), Read<int>(p));
            int index = Read<int>(p);
            Vector3 position = Read<Vector3>(p);
            Quaternion rotation = Read<Quaternion>(p);
            if (spawned.ContainsKey(objectId)) return true;

            Scene scene = default;
            for (int i = SceneManager.sceneCount - 1; i >= 0 && !scene.IsValid(); i--)
                if (SceneManager.GetSceneAt(i).name == sceneName) scene = SceneManager.GetSceneAt(i);
            if (scene.IsValid() && !scene.isLoaded) return false;
            if (!scene.IsValid()) { Debug.LogWarning($"Spawn {objectId} is in scene '{sceneName}', which is not loaded here: skipped."); return true; }

            Transform found;
            GameObject root = null;
            if (prefab != null)
            {
                if (!instances.TryGetValue(group, out root) || !root)
                {
                    GameObject asset = Engine.assets.LastOrDefault(a => !a.transform.parent && a.name == prefab && a.GetComponentInChildren<NetworkIdentity>(true));
                    if (!asset)
                    {
                        Debug.LogWarning($"Spawn {objectId} is an instance of the prefab '{prefab}', which is not among the network prefabs built here: skipped.");
                        return true;
                    }
                    root = depth == 0 ? Instantiate(asset, position, rotation) : Instantiate(asset);
                    if (root.scene != scene) SceneManager.MoveGameObjectToScene(root, scene);
                    instances[group] = root;
                }
                found = Walk(root.transform, path, 0);
            }
            else
            {
                GameObject first = depth == 0 ? null : scene.GetRootGameObjects().Where(g => g.name == path[0].name).Skip(path[0].nth).FirstOrDefault();
                found = first ? Walk(first.transform, path, 1) : null;
            }
            NetworkIdentity[] candidates = found ? found.GetComponents<NetworkIdentity>() : Array.Empty<NetworkIdentity>();
            if (index >= candidates.Length) { Debug.LogWarning($"Spawn {objectId} was not found in this copy of '{sceneName}': skipped."); return true; }
            NetworkIdentity identity = candidates[index];
            if (identity.isSpawned) return true;
            identity.transform.SetPositionAndRotation(position, rotation);
            int modules = Read<int>(p);
            for (int i = 0; i < modules; i++) ReadModule(identity, i, p);
            identity.spawnRoot = root;
            identity.prefabName = prefab;
            identity.groupId = group;
            spawned[objectId] = identity;
            identity.SpawnInternal(this, objectId, owner, prefab != null);
            return true;
        }

        static Transform Walk(Transform from, (string name, int nth)[] path, int start)
        {
            for (int i = start; i < path.Length && from; i++)
            {
                Transform next = null;
                for (int c = 0, seen = 0; c < from.childCount && !next; c++)
                    if (from.GetChild(c).gameObject.name == path[i].name && seen++ == path[i].nth) next = from.GetChild(c);
                from = next;
            }
            return from;
        }

        // --- server -------------------------------------------------------------------------------

        void AcceptRemote(Connection connection)
        {
            var player = new PlayerID(nextPlayerId++, false);
            Broadcast(Message(ToClient.Joined, p => Packer<PlayerID>.Write(p, player)));
            remotePlayers[connection] = player;
            playerModule.Add(player, connection);
            udp.Send(connection, Message(ToClient.Accepted, p =>
            {
                Packer<PlayerID>.Write(p, player);
                Packer<int>.Write(p, players.Count);
                foreach (PlayerID each in players) Packer<PlayerID>.Write(p, each);
            }));
            foreach (var scene in sceneModule.current.ToArray()) udp.Send(connection, SceneMessage(scene.id, scene.name, scene.mode));
            foreach (var pair in spawned.OrderBy(s => s.Key).ToArray())
                if (pair.Value) udp.Send(connection, SpawnMessage(pair.Value));
            onPlayerJoined?.Invoke(player, false, true);
            if (!isServer || !players.Contains(player)) return;
            foreach (PlayerSpawner spawner in PlayerSpawner.enabledSpawners.ToArray()) spawner.Spawn(this, player);
        }

        void StopRemoteClients()
        {
            var closing = remotePlayers.ToArray();
            remotePlayers.Clear();
            foreach (var pair in closing) udp.Disconnect(pair.Key, Farewell(null));
            foreach (Connection connection in validating.Keys.ToArray())
            {
                udp.Disconnect(connection, Farewell(null));
                if (_authenticator) _authenticator.Forget(connection);
                if (_transport) _transport.RaiseDisconnected(connection, DisconnectReason.ServerRequest, true);
            }
            validating.Clear();
            foreach (var pair in closing) PlayerLeft(pair.Value, pair.Key, DisconnectReason.ServerRequest, false);
            udp.Shutdown();
            udpServing = false;
            if (!serverConnection.HasValue) udp = null;
        }

        void HandleFromClient(Connection connection, BitPacker p)
        {
            switch ((ToServer)Read<byte>(p))
            {
                case ToServer.Authenticate:
                    byte[] payload = ReadBlob(p);
                    if (remotePlayers.ContainsKey(connection) || validating.ContainsKey(connection)) return;
                    validating[connection] = _authenticator ? _authenticator.Validate(connection, payload) : Task.FromResult((true, (byte[])null));
                    break;
                case ToServer.Write:
                    ulong objectId = Read<ulong>(p);
                    int index = Read<int>(p);
                    if (!remotePlayers.TryGetValue(connection, out PlayerID sender) || !spawned.TryGetValue(objectId, out NetworkIdentity identity) || !identity) return;
                    if (identity.owner != sender) { Debug.LogWarning($"Player {sender} changed '{identity.name}', which it does not own: ignored."); return; }
                    NetworkModule module = index >= 0 && index < identity.Modules.Count && identity.Modules[index] is { ownerAuth: true } ? ReadModule(identity, index, p) : null;
                    if (module != null) Broadcast(ValueMessage(identity, module), connection);
                    break;
                case ToServer.Rpc:
                    RpcFromClient(connection, p);
                    break;
                case ToServer.Pose:
                    ReadPose(p, connection);
                    break;
                case ToServer.Ping:
                    double sentAt = Read<double>(p);
                    udp.Send(connection, Message(ToClient.Pong, w => { Packer<double>.Write(w, sentAt); Packer<double>.Write(w, tickModule.syncedPreciseTick); }));
                    break;
            }
        }

        internal void SceneLoadStarted(SceneID id, string sceneName, LoadSceneMode mode) => Broadcast(SceneMessage(id, sceneName, mode));

        // --- from the transport and the modules -------------------------------------------------------

        internal void TransportData(Connection connection, byte[] data, bool asServer)
        {
            if (asServer) HandleFromClient(connection, new BitPacker(data));
            else if (serverConnection != connection) return;
            else if (data.Length > 0 && data[0] == (byte)ToClient.Pong)
            {
                var p = new BitPacker(data);
                p.ReadBits(8);
                double roundTrip = Clock - Read<double>(p);
                tickModule?.Follow(Read<double>(p), roundTrip);
            }
            else fromServer.Add(data);
        }

        internal void TransportClosed(Connection connection, DisconnectReason reason, byte[] farewell, bool asServer)
        {
            if (asServer)
            {
                if (remotePlayers.Remove(connection, out PlayerID player)) { PlayerLeft(player, connection, reason, false); return; }
                if (validating.Remove(connection) && _authenticator) _authenticator.Forget(connection);
                if (_transport) _transport.RaiseDisconnected(connection, reason, true);
                return;
            }
            if (serverConnection != connection) return;
            DropRemoteClient(reason);
            if (farewell != null && farewell.Length > 0 && farewell[0] == 1) denial = farewell[1..];
        }

        // A denied client learns why on the frame after its disconnect, once the game has handled the disconnect, so
        // that the refusal is the last word it shows.
        void DeliverDenial()
        {
            byte[] reason = denial;
            denial = null;
            if (_authenticator) _authenticator.Denied(reason);
        }

        internal void ModuleChanged(NetworkIdentity identity, NetworkModule module)
        {
            if (udp == null || !spawned.TryGetValue(identity.objectId, out NetworkIdentity known) || known != identity) return;
            if (isServer) Broadcast(ValueMessage(identity, module));
            else if (serverConnection.HasValue && remoteAccepted && module.ownerAuth)
                udp.Send(serverConnection.Value, Message(ToServer.Write, p =>
                {
                    Packer<ulong>.Write(p, identity.objectId);
                    Packer<int>.Write(p, IndexOf(identity, module));
                    WriteModule(p, module);
                }));
        }

        // --- poses ---------------------------------------------------------------------------------

        // Once a tick, each enabled NetworkTransform this side has authority over (its owner's process, or the server
        // for one without an owner) sends its pose when it has moved or is asked to: to the clients, or to the server,
        // which takes it from the owner only and passes it on. An enabled NetworkBones sends its bones' from the server.
        void SendPoses()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity is not IPoses poses || !identity || !identity.isActiveAndEnabled || !poses.hasAuthority) continue;
                for (int index = 0; index < poses.count; index++)
                {
                    if (!poses.TakePoseToSend(index, out Vector3 position, out Quaternion rotation, out Vector3 velocity, out bool kinematic)) continue;
                    byte[] message = PoseMessage(isServer ? (byte)ToClient.Pose : (byte)ToServer.Pose, identity.objectId, index, position, rotation, velocity, kinematic);
                    if (isServer) Broadcast(message);
                    else if (serverConnection.HasValue && remoteAccepted) udp.Send(serverConnection.Value, message);
                }
            }
        }

        void ReadPose(BitPacker p, Connection? from)
        {
            ulong objectId = Read<ulong>(p);
            int index = Read<int>(p);
            Vector3 position = Read<Vector3>(p), velocity;
            Quaternion rotation = Read<Quaternion>(p);
            velocity = Read<Vector3>(p);
            bool kinematic = Read<bool>(p);
            if (!spawned.TryGetValue(objectId, out NetworkIdentity identity) || identity is not IPoses pose || !identity) return;
            if (from.HasValue)
            {
                if (!remotePlayers.TryGetValue(from.Value, out PlayerID mover) || identity.owner != mover) return;
                Broadcast(PoseMessage((byte)ToClient.Pose, objectId, index, position, rotation, velocity, kinematic), from);
            }
            pose.ApplyPose(index, position, rotation, velocity, kinematic);
        }

        static byte[] PoseMessage(byte kind, ulong objectId, int index, Vector3 position, Quaternion rotation, Vector3 velocity, bool kinematic) => Message(kind, p =>
        {
            Packer<ulong>.Write(p, objectId);
            Packer<int>.Write(p, index);
            Packer<Vector3>.Write(p, position);
            Packer<Quaternion>.Write(p, rotation);
            Packer<Vector3>.Write(p, velocity);
            Packer<bool>.Write(p, kinematic);
        });

        // --- messages -----------------------------------------------------------------------------

        void Broadcast(byte[] message, Connection? except = null)
        {
            if (udp == null || !udpServing) return;
            foreach (Connection connection in remotePlayers.Keys.ToArray())
                if (connection != except) udp.Send(connection, message);
        }

        static byte[] Message(ToClient kind, Action<BitPacker> write) => Message((byte)kind, write);
        static byte[] Message(ToServer kind, Action<BitPacker> write) => Message((byte)kind, write);

        static byte[] Message(byte kind, Action<BitPacker> write)
        {
            var packer = new BitPacker();
            Packer<byte>.Write(packer, kind);
            write(packer);
            return packer.ToArray();
        }

        // A closing server's last word: 1 and the authenticator's denial, or 0.
        static byte[] Farewell(byte[] denial) => denial == null ? new byte[] { 0 } : new byte[] { 1 }.Concat(denial).ToArray();

        static byte[] SceneMessage(SceneID id, string sceneName, LoadSceneMode mode) => Message(ToClient.Scene, p =>
        {
            Packer<ushort>.Write(p, id.id);
            Packer<string>.Write(p, sceneName);
            Packer<byte>.Write(p, (byte)mode);
        });

        static byte[] ValueMessage(NetworkIdentity identity, NetworkModule module) => Message(ToClient.Value, p =>
        {
            Packer<ulong>.Write(p, identity.objectId);
            Packer<int>.Write(p, IndexOf(identity, module));
            WriteModule(p, module);
        });

        // Where the identity is: a prefab's instance (path from the instance's root) or a scene object (path from the
        // scene's root objects); each step is a name and which of the same-named siblings it is.
        static byte[] SpawnMessage(NetworkIdentity identity) => Message(ToClient.Spawn, p =>
        {
            bool runtime = identity.spawnedAtRuntime && identity.spawnRoot;
            var path = new List<(string, int)>();
            for (Transform t = identity.transform; t && (!runtime || t != identity.spawnRoot.transform); t = t.parent)
            {
                IEnumerable<GameObject> siblings = t.parent ? Enumerable.Range(0, t.parent.childCount).Select(i => t.parent.GetChild(i).gameObject)
                    : t.gameObject.scene.GetRootGameObjects();
                path.Insert(0, (t.gameObject.name, siblings.TakeWhile(g => g != t.gameObject).Count(g => g.name == t.gameObject.name)));
            }
            Packer<ulong>.Write(p, identity.objectId);
            Packer<PlayerID?>.Write(p, identity.owner);
            Packer<string>.Write(p, identity.gameObject.scene.name);
            Packer<string>.Write(p, runtime ? identity.prefabName : null);
            Packer<ulong>.Write(p, identity.groupId);
            Packer<int>.Write(p, path.Count);
            foreach (var (name, nth) in path) { Packer<string>.Write(p, name); Packer<int>.Write(p, nth); }
            Packer<int>.Write(p, Array.IndexOf(identity.GetComponents<NetworkIdentity>(), identity));
            Packer<Vector3>.Write(p, identity.transform.position);
            Packer<Quaternion>.Write(p, identity.transform.rotation);
            Packer<int>.Write(p, identity.Modules.Count);
            foreach (NetworkModule module in identity.Modules) WriteModule(p, module);
        });

        static int IndexOf(NetworkIdentity identity, NetworkModule module)
        {
            for (int i = 0; i < identity.Modules.Count; i++) if (ReferenceEquals(identity.Modules[i], module)) return i;
            return -1;
        }

        // A module's value travels as a sized blob, so one that cannot be packed does not spoil the rest.
        static void WriteModule(BitPacker p, NetworkModule module)
        {
            byte[] blob = Array.Empty<byte>();
            if (module != null)
            {
                try { var packer = new BitPacker(); module.WriteValue(packer); blob = packer.ToArray(); }
                catch (Exception e) { Debug.LogWarning($"{module.parent?.GetType().Name}.{module.name} cannot be sent: {e.Message}"); }
            }
            WriteBlob(p, blob);
        }

        static NetworkModule ReadModule(NetworkIdentity identity, int index, BitPacker p)
        {
            byte[] blob = ReadBlob(p);
            NetworkModule module = index >= 0 && index < identity.Modules.Count ? identity.Modules[index] : null;
            if (module == null || blob.Length == 0) return null;
            try { module.ReadValue(new BitPacker(blob)); return module; }
            catch (Exception e) { Debug.LogWarning($"{identity.GetType().Name}.{module.name} received an unreadable value: {e.Message}"); return null; }
        }

        static void WriteBlob(BitPacker p, byte[] blob)
        {
            Packer<int>.Write(p, blob.Length);
            p.WriteBytes(blob);
        }

        static byte[] ReadBlob(BitPacker p) => p.ReadBytes(Read<int>(p));

        static T Read<T>(BitPacker p) => PackCollections.Read<T>(p);
    }
}
