// Stand-in for PurrNet.Transports (PurrNet networking library): connection states, channels, connections and the
// transport components. A client and a server in this process connect locally; UDPTransport (UdpTransport.cs)
// connects processes.
using System;
using UnityEngine;

namespace PurrNet.Transports
{
    public enum ConnectionState { Disconnected, Connecting, Connected }

    public enum Channel { ReliableOrdered, Unreliable }

    public enum DisconnectReason { Timeout, ClientRequest, ServerRequest }

    public readonly struct Connection : IEquatable<Connection>
    {
        public readonly int connectionId;
        public Connection(int connectionId) { this.connectionId = connectionId; }
        public bool isValid => connectionId > 0;
        public bool Equals(Connection other) => connectionId == other.connectionId;
        public override bool Equals(object obj) => obj is Connection c && Equals(c);
        public override int GetHashCode() => connectionId;
        public static bool operator ==(Connection a, Connection b) => a.Equals(b);
        public static bool operator !=(Connection a, Connection b) => !a.Equals(b);
        public override string ToString() => "Connection " + connectionId;
    }

    public abstract class GenericTransport : MonoBehaviour
    {
        public event Action<Connection, DisconnectReason, bool> onDisconnected;

        internal abstract int mtu { get; }
        internal void RaiseDisconnected(Connection connection, DisconnectReason reason, bool asServer) => onDisconnected?.Invoke(connection, reason, asServer);
    }

    public sealed class LocalTransport : GenericTransport
    {
        internal override int mtu => 64 * 1024;
    }
}
