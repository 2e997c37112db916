// Stand-in for PurrNet.NetworkIdentity / NetworkBehaviour / NetworkModule (PurrNet networking library): spawn and
// ownership state set by the NetworkManager, with the OnSpawned / OnDespawned / OnOwnerChanged hooks it calls. Before
// its first spawn an identity runs its generated `__X_CodeGen_Initialize` methods, which register its SyncVars.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PurrNet
{
    public class NetworkIdentity : MonoBehaviour
    {
        static readonly Dictionary<Type, MethodInfo[]> codeGenInitializers = new Dictionary<Type, MethodInfo[]>();
        readonly List<NetworkModule> modules = new List<NetworkModule>();
        internal bool spawnedAtRuntime;
        bool codeGenInitialized;

        public ulong? id { get; private set; }
        public ulong objectId => id ?? 0;
        public NetworkManager networkManager { get; private set; }
        public bool isSpawned { get; private set; }
        public PlayerID? owner { get; private set; }

        public bool isServer => isSpawned && networkManager && networkManager.isServer;
        public bool isClient => isSpawned && networkManager && networkManager.isClient;
        public bool isHost => isServer && isClient;
        public bool isServerOnly => isServer && !isClient;
        public PlayerID? localPlayer => isSpawned && networkManager && networkManager.isClient ? networkManager.localPlayer : null;
        public bool isOwner => owner.HasValue && owner == localPlayer;

        protected virtual void OnSpawned() { }
        protected virtual void OnDespawned() { }
        protected virtual void OnOwnerChanged(PlayerID? oldOwner, PlayerID? newOwner, bool asServer) { }

        public virtual void OnReceivedRpc(int id, RPCPacket packet, RPCInfo info, bool asServer)
            => Debug.LogError($"{GetType().Name} on '{name}' has no handler for RPC {id}.");

        public void RegisterModuleInternal(string moduleName, string type, NetworkModule module, bool isNetworkIdentity)
        {
            if (module == null) { Debug.LogError($"{GetType().Name}.{moduleName} ({type}) is null and cannot be registered."); return; }
            module.Attach(this, moduleName);
            if (!modules.Contains(module)) modules.Add(module);
        }

        public void Despawn()
        {
            if (!isSpawned) return;
            if (!isServer) { Debug.LogError($"Only the server can despawn '{name}'."); return; }
            networkManager.Despawn(gameObject);
        }

        protected virtual void OnDestroy()
        {
            if (!isSpawned) return;
            networkManager.Forget(this);
            DespawnInternal();
        }

        internal void SpawnInternal(NetworkManager manager, ulong objectId, PlayerID? newOwner, bool runtime)
        {
            if (!codeGenInitialized)
            {
                codeGenInitialized = true;
                foreach (MethodInfo initialize in CodeGenInitializers(GetType())) initialize.Invoke(this, null);
            }
            networkManager = manager;
            id = objectId;
            owner = newOwner;
            spawnedAtRuntime = runtime;
            isSpawned = true;
            OnSpawned();
        }

        internal void DespawnInternal()
        {
            isSpawned = false;
            OnDespawned();
            owner = null;
            id = null;
        }

        internal void SetOwnerInternal(PlayerID? newOwner)
        {
            if (owner == newOwner) return;
            PlayerID? old = owner;
            owner = newOwner;
            if (isServer) OnOwnerChanged(old, newOwner, true);
            if (isClient) OnOwnerChanged(old, newOwner, false);
        }

        static MethodInfo[] CodeGenInitializers(Type type)
        {
            if (!codeGenInitializers.TryGetValue(type, out MethodInfo[] methods))
                codeGenInitializers[type] = methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => m.Name.EndsWith("_CodeGen_Initialize", StringComparison.Ordinal) && m.GetParameters().Length == 0
                        && typeof(NetworkIdentity).IsAssignableFrom(m.DeclaringType)).ToArray();
            return methods;
        }
    }

    public class NetworkBehaviour : NetworkIdentity { }

    public class NetworkModule
    {
        public NetworkIdentity parent { get; private set; }
        public string name { get; protected set; }

        internal void Attach(NetworkIdentity identity, string moduleName)
        {
            parent = identity;
            name ??= moduleName;
        }
    }
}
