// Stand-in for PurrNet's RPC calls (PurrNet networking library): where the call of a woven RPC method runs. The weaver
// (stubs/Weaver) keeps each [ServerRpc], [ObserversRpc] and [TargetRpc] method's body as NAME_Local and makes NAME hand
// its call to NetworkIdentity.CallRpc, which brings it here. A ServerRpc runs on the server (requireOwnership: only
// from the identity's owner), with RPCInfo.sender the calling player; an ObserversRpc called on the server runs on
// every client, the host's own included; a TargetRpc called on the server runs on its target player's process (its
// first argument). runLocally also runs it at once where it is called; one that requireServer refuses on a client
// runs nowhere else. Over the UDPTransport the arguments travel packed with the packers (Packers.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;

namespace PurrNet
{
    sealed class RpcMethod
    {
        static readonly Dictionary<RuntimeMethodHandle, RpcMethod> byHandle = new Dictionary<RuntimeMethodHandle, RpcMethod>();
        static readonly Dictionary<(Type, int), RpcMethod> byToken = new Dictionary<(Type, int), RpcMethod>();
        static readonly MethodInfo readArgument = typeof(PackCollections).GetMethod(nameof(PackCollections.Read), BindingFlags.Static | BindingFlags.NonPublic);

        public MethodInfo method;
        public Type[] parameters;
        MethodInfo[] writers, readers;
        public bool server, target, runLocally, requireOwnership, requireServer, excludeOwner, excludeSender;
        public string name => method.DeclaringType.Name + "." + method.Name.Replace("_Local", "");

        internal static RpcMethod Of(RuntimeMethodHandle handle)
        {
            if (byHandle.TryGetValue(handle, out RpcMethod rpc)) return rpc;
            var method = (MethodInfo)MethodBase.GetMethodFromHandle(handle);
            rpc = new RpcMethod { method = method, parameters = method.GetParameters().Select(p => p.ParameterType).ToArray() };
            rpc.writers = rpc.parameters.Select(t => typeof(Packer<>).MakeGenericType(t).GetMethod(nameof(Packer<int>.Write))).ToArray();
            rpc.readers = rpc.parameters.Select(t => readArgument.MakeGenericMethod(t)).ToArray();
            switch (method.GetCustomAttributes().FirstOrDefault(a => a is ServerRpcAttribute or ObserversRpcAttribute or TargetRpcAttribute))
            {
                case ServerRpcAttribute s: (rpc.server, rpc.runLocally, rpc.requireOwnership) = (true, s.runLocally, s.requireOwnership); break;
                case ObserversRpcAttribute o: (rpc.runLocally, rpc.requireServer, rpc.excludeOwner, rpc.excludeSender) = (o.runLocally, o.requireServer, o.excludeOwner, o.excludeSender); break;
                case TargetRpcAttribute t: (rpc.target, rpc.runLocally, rpc.requireServer) = (true, t.runLocally, t.requireServer); break;
            }
            return byHandle[handle] = rpc;
        }

        // The RPC of that metadata token on the identity's class or a base class of it (both processes run one build).
        internal static RpcMethod Find(NetworkIdentity identity, int token)
        {
            Type type = identity.GetType();
            if (byToken.TryGetValue((type, token), out RpcMethod rpc)) return rpc;
            for (Type t = type; t != null && rpc == null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.MetadataToken == token);
                if (method != null && method.GetCustomAttributes().Any(a => a is ServerRpcAttribute or ObserversRpcAttribute or TargetRpcAttribute)) rpc = Of(method.MethodHandle);
            }
            return byToken[(type, token)] = rpc;
        }

        internal void WriteArguments(BitPacker packer, object[] args)
        {
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i] != typeof(RPCInfo)) writers[i].Invoke(null, new[] { packer, args[i] });
        }

        internal object[] ReadArguments(BitPacker packer)
        {
            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                args[i] = parameters[i] == typeof(RPCInfo) ? default(RPCInfo) : readers[i].Invoke(null, new object[] { packer });
            return args;
        }

        internal void Invoke(NetworkIdentity identity, object[] args, PlayerID sender)
        {
            if (!identity) return;
            args = (object[])args.Clone();
            for (int i = 0; i < parameters.Length; i++) if (parameters[i] == typeof(RPCInfo)) args[i] = new RPCInfo { sender = sender };
            try { method.Invoke(identity, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public sealed partial class NetworkManager
    {
        // Where a call made in this process goes.
        internal void CallRpc(NetworkIdentity identity, RpcMethod rpc, object[] args)
        {
            if (isServer) { RouteRpc(identity, rpc, args, localPlayer, null); return; }
            if (rpc.runLocally) rpc.Invoke(identity, args, localPlayer);
            if (!rpc.server && rpc.requireServer)
            {
                if (!rpc.runLocally) Debug.LogWarning($"{rpc.name} on '{identity.name}' can only be called on the server: ignored.");
                return;
            }
            if (serverConnection.HasValue && remoteAccepted) udp.Send(serverConnection.Value, RpcMessage((byte)ToServer.Rpc, identity, rpc, args, null));
        }

        // On the server: a call made here (from: null) or received from a client's player.
        void RouteRpc(NetworkIdentity identity, RpcMethod rpc, object[] args, PlayerID sender, Connection? from)
        {
            if (rpc.server)
            {
                if (rpc.requireOwnership && identity.owner != sender)
                    Debug.LogWarning($"Player {sender} called {rpc.name} on '{identity.name}', which it does not own: ignored.");
                else rpc.Invoke(identity, args, sender);
                return;
            }
            PlayerID? target = rpc.target ? (PlayerID)args[0] : null;
            bool Receives(PlayerID player) => target.HasValue ? player == target.Value
                : !(rpc.excludeOwner && identity.owner == player) && !((rpc.excludeSender || rpc.runLocally) && from.HasValue && sender == player);
            byte[] message = null;
            foreach (var pair in remotePlayers.ToArray())
                if (Receives(pair.Value)) udp.Send(pair.Key, message ??= RpcMessage((byte)ToClient.Rpc, identity, rpc, args, sender));
            if (isClient && Receives(localPlayer) || !from.HasValue && rpc.runLocally) rpc.Invoke(identity, args, sender);
        }

        void RpcFromClient(Connection connection, BitPacker p)
        {
            (NetworkIdentity identity, RpcMethod rpc, object[] args) = ReadRpc(p);
            if (rpc == null || !remotePlayers.TryGetValue(connection, out PlayerID sender)) return;
            if (rpc.server || !rpc.requireServer) RouteRpc(identity, rpc, args, sender, connection);
        }

        void RpcFromServer(BitPacker p)
        {
            PlayerID sender = Read<PlayerID>(p);
            (NetworkIdentity identity, RpcMethod rpc, object[] args) = ReadRpc(p);
            rpc?.Invoke(identity, args, sender);
        }

        static byte[] RpcMessage(byte kind, NetworkIdentity identity, RpcMethod rpc, object[] args, PlayerID? sender) => Message(kind, p =>
        {
            if (sender.HasValue) Packer<PlayerID>.Write(p, sender.Value);
            Packer<ulong>.Write(p, identity.objectId);
            Packer<int>.Write(p, rpc.method.MetadataToken);
            var packer = new BitPacker();
            rpc.WriteArguments(packer, args);
            WriteBlob(p, packer.ToArray());
        });

        (NetworkIdentity, RpcMethod, object[]) ReadRpc(BitPacker p)
        {
            ulong objectId = Read<ulong>(p);
            int token = Read<int>(p);
            byte[] blob = ReadBlob(p);
            if (!spawned.TryGetValue(objectId, out NetworkIdentity identity) || !identity) return default;
            RpcMethod rpc = RpcMethod.Find(identity, token);
            if (rpc == null) { Debug.LogWarning($"{identity.GetType().Name} on '{identity.name}' has no RPC {token}: ignored."); return default; }
            try { return (identity, rpc, rpc.ReadArguments(new BitPacker(blob))); }
            catch (Exception e)
            {
                Debug.LogWarning($"{rpc.name} on '{identity.name}' received unreadable arguments: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
                return default;
            }
        }
    }
}
