// Stand-in for PurrNet's player ids, RPC info and RPC attributes (PurrNet networking library). The weaver's stand-in
// (stubs/Weaver) hands the call of each RPC method to NetworkManager.Rpcs.cs, which fills in its RPCInfo's sender.
using System;
using PurrNet.Transports;
using UnityEngine.Scripting;

namespace PurrNet
{
    public readonly struct PlayerID : IEquatable<PlayerID>
    {
        public readonly ulong id;
        public readonly bool isBot;
        public PlayerID(ulong id, bool isBot) { this.id = id; this.isBot = isBot; }

        public static PlayerID Server => new PlayerID(0, false);
        public bool Equals(PlayerID other) => id == other.id && isBot == other.isBot;
        public override bool Equals(object obj) => obj is PlayerID p && Equals(p);
        public override int GetHashCode() => id.GetHashCode() ^ (isBot ? 1 << 30 : 0);
        public static bool operator ==(PlayerID a, PlayerID b) => a.Equals(b);
        public static bool operator !=(PlayerID a, PlayerID b) => !a.Equals(b);
        public override string ToString() => (isBot ? "Bot " : "") + id.ToString("000");
    }

    public struct RPCInfo
    {
        public PlayerID sender;
    }

    public struct RPCPacket
    {
        public ulong networkId;
        public int rpcId;
        public PlayerID senderId;
        public byte[] data;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : PreserveAttribute
    {
        public ServerRpcAttribute(Channel channel = Channel.ReliableOrdered, bool runLocally = false, bool requireOwnership = true)
        { this.channel = channel; this.runLocally = runLocally; this.requireOwnership = requireOwnership; }
        public Channel channel { get; }
        public bool runLocally { get; }
        public bool requireOwnership { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : PreserveAttribute
    {
        public ObserversRpcAttribute(Channel channel = Channel.ReliableOrdered, bool runLocally = false, bool bufferLast = false,
            bool requireServer = true, bool excludeOwner = false, bool excludeSender = false)
        {
            this.channel = channel; this.runLocally = runLocally; this.bufferLast = bufferLast;
            this.requireServer = requireServer; this.excludeOwner = excludeOwner; this.excludeSender = excludeSender;
        }
        public Channel channel { get; }
        public bool runLocally { get; }
        public bool bufferLast { get; }
        public bool requireServer { get; }
        public bool excludeOwner { get; }
        public bool excludeSender { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : PreserveAttribute
    {
        public TargetRpcAttribute(Channel channel = Channel.ReliableOrdered, bool runLocally = false, bool bufferLast = false, bool requireServer = true)
        { this.channel = channel; this.runLocally = runLocally; this.bufferLast = bufferLast; this.requireServer = requireServer; }
        public Channel channel { get; }
        public bool runLocally { get; }
        public bool bufferLast { get; }
        public bool requireServer { get; }
    }
}
