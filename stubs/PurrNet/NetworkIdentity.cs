// Stand-in for PurrNet.NetworkIdentity / NetworkBehaviour / NetworkModule (PurrNet networking library): spawn and
// ownership state set by the NetworkManager, with the OnSpawned / OnDespawned / OnOwnerChanged hooks it calls. Before
// its first spawn an identity runs its generated `__X_CodeGen_Initialize` methods, which register its SyncVars. Its
// modules are its NetworkModule fields in declaration order (base classes first), which is how the network names them.
// A woven RPC method hands its call to CallRpc (NetworkManager.Rpcs.cs).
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
        static readonly Dictionary<Type, FieldInfo[]> moduleFields = new Dictionary<Type, FieldInfo[]>();
        List<NetworkModule> modules;
        internal bool spawnedAtRuntime;
        internal GameObject spawnRoot;
        internal string prefabName;
        internal ulong groupId;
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

        // Called by the woven body of an RPC method (stubs/Weaver) with the method that keeps its body and the arguments.
        public void CallRpc(RuntimeMethodHandle method, object[] args)
        {
            RpcMethod rpc = RpcMethod.Of(method);
            if (isSpawned && networkManager) networkManager.CallRpc(this, rpc, args);
            else Debug.LogWarning($"{rpc.name} was called on '{name}', which is not spawned: ignored.");
        }

        public void RegisterModuleInternal(string moduleName, string type, NetworkModule module, bool isNetworkIdentity)
        {
            if (module == null) { Debug.LogError($"{GetType().Name}.{moduleName} ({type}) is null and cannot be registered."); return; }
            module.Attach(this, moduleName);
        }

        internal IReadOnlyList<NetworkModule> Modules
        {
            get
            {
                if (modules != null) return modules;
                modules = new List<NetworkModule>();
                foreach (FieldInfo moduleField in ModuleFields(GetType()))
                {
                    var module = moduleField.GetValue(this) as NetworkModule;
                    module?.Attach(this, moduleField.Name);
                    modules.Add(module);
                }
                return modules;
            }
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
            _ = Modules;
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

        static FieldInfo[] ModuleFields(Type type)
        {
            if (moduleFields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(NetworkIdentity); t = t.BaseType) chain.Insert(0, t);
            return moduleFields[type] = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => typeof(NetworkModule).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken)).ToArray();
        }
    }

    public class NetworkBehaviour : NetworkIdentity { }

    public abstract class NetworkModule
    {
        public NetworkIdentity parent { get; private set; }
        public string name { get; protected set; }

        internal void Attach(NetworkIdentity identity, string moduleName)
        {
            parent = identity;
            name ??= moduleName;
        }

        internal abstract void WriteValue(Packing.BitPacker packer);
        internal abstract void ReadValue(Packing.BitPacker packer);
        public virtual bool ownerAuth => false;

        // The server may change its values, and so may an identity's owner where the module is owner-authorised.
        internal bool CanWrite()
        {
            if (!parent || !parent.isSpawned || parent.isServer || ownerAuth && parent.isOwner) return true;
            Debug.LogWarning($"A client cannot change {parent.GetType().Name}.{name} on '{parent.name}', which it does not own: ignored.");
            return false;
        }

        internal void Changed()
        {
            if (parent && parent.isSpawned && parent.networkManager) parent.networkManager.ModuleChanged(parent, this);
        }
    }
}
