// Stand-in for PurrNet.Transports.UDPTransport (PurrNet networking library): a real UDP connection between processes.
// The server listens on serverPort; a client connects to address:serverPort. Datagrams are received on a background
// thread into a queue and handled on the main thread when the NetworkManager polls. Messages are delivered reliably
// and in order (sequence numbers, acks, resends); a keepalive every 0.5 s, a peer silent for 5 s times out, and a
// closing side sends a farewell (which can carry the authenticator's denial).
// What travels (NetworkManager.Remote.cs, NetworkManager.Rpcs.cs): the authenticator's payload and its answer,
// players joining and leaving, the server's scene loads, spawns and despawns with their owner, SyncVar/SyncArray
// values, RPC calls, poses, and the pings and pongs of the clock. A joining client's name and colour reach the
// host's roster through its NetworkPlayer's SetIdentityServerRpc.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace PurrNet.Transports
{
    public sealed class UDPTransport : GenericTransport
    {
        const byte Data = 1, Ack = 2, Ping = 3, Bye = 4;
        const double ResendAfter = 0.2, PingEvery = 0.5, TimeoutAfter = 5;

        [SerializeField] string _address = "127.0.0.1";
        [SerializeField] ushort _serverPort = 5000;
        [SerializeField] int _maxConnections = 100;

        sealed class Peer
        {
            public Connection connection;
            public IPEndPoint endPoint;
            public uint sendSeq, recvSeq;
            public bool heard;
            public double heardAt, sentAt;
            public readonly SortedDictionary<uint, (byte[] datagram, double sentAt)> unacked = new SortedDictionary<uint, (byte[], double)>();
            public readonly Dictionary<uint, byte[]> early = new Dictionary<uint, byte[]>();
        }

        readonly Dictionary<IPEndPoint, Peer> peers = new Dictionary<IPEndPoint, Peer>();
        Socket socket;
        ConcurrentQueue<(IPEndPoint from, byte[] data)> inbox;
        bool serving;

        public string address { get => _address; set => _address = value; }
        public ushort serverPort { get => _serverPort; set => _serverPort = value; }
        public int maxConnections { get => _maxConnections; set => _maxConnections = value; }
        internal override int mtu => 1200;
        internal bool isListening => socket != null && serving;

        static double Now => Environment.TickCount64 / 1000.0;

        internal bool Listen()
        {
            Shutdown();
            try { Open(new IPEndPoint(IPAddress.Any, _serverPort)); }
            catch (SocketException e) { Debug.LogError($"UDPTransport cannot listen on port {_serverPort}: {e.Message}"); Shutdown(); return false; }
            serving = true;
            return true;
        }

        internal Connection? Connect(int connectionId)
        {
            Shutdown();
            IPAddress ip = null;
            try { ip = IPAddress.TryParse(_address, out IPAddress parsed) ? parsed : Dns.GetHostAddresses(_address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
            catch (SocketException) { }
            if (ip == null) { Debug.LogError($"UDPTransport cannot resolve '{_address}'."); return null; }
            try { Open(new IPEndPoint(IPAddress.Any, 0)); }
            catch (SocketException e) { Debug.LogError($"UDPTransport cannot open a socket: {e.Message}"); Shutdown(); return null; }
            var peer = new Peer { connection = new Connection(connectionId), endPoint = new IPEndPoint(ip, _serverPort), sentAt = Now };
            peers[peer.endPoint] = peer;
            return peer.connection;
        }

        /// <summary>
        /// Every payload here goes out reliably and in order, resent until acknowledged, because
        /// Send takes no channel; PurrNet's UDPTransport, unlike this stub, is given a channel on
        /// each send, and an unreliable channel sends without resends.
        /// </summary>
        internal void Send(Connection connection, byte[] payload)
        {
            Peer peer = Find(connection);
            if (peer == null) return;
            uint seq = peer.sendSeq++;
            byte[] datagram = Frame(Data, seq, payload);
            peer.unacked[seq] = (datagram, Now);
            SendRaw(peer.endPoint, datagram, peer);
        }

        // Closes one connection from this side: the peer gets a farewell, this side forgets it.
        internal void Disconnect(Connection connection, byte[] farewell = null)
        {
            Peer peer = Find(connection);
            if (peer == null) return;
            SendRaw(peer.endPoint, Frame(Bye, 0, farewell), null);
            Drop(peer);
        }

        // Says farewell to every peer and closes the socket.
        internal void Shutdown()
        {
            foreach (Peer peer in peers.Values.ToArray()) SendRaw(peer.endPoint, Frame(Bye, 0, null), null);
            peers.Clear();
            serving = false;
            Socket closing = socket;
            socket = null;
            inbox = null;
            closing?.Close();
        }

        void OnDestroy() => Shutdown();

        // Handles what arrived, then resends unacknowledged messages, keeps alive and times out silent peers.
        internal void Poll(NetworkManager manager)
        {
            ConcurrentQueue<(IPEndPoint from, byte[] data)> queue = inbox;
            while (queue != null && queue == inbox && queue.TryDequeue(out var item)) Handle(manager, item.from, item.data);
            double now = Now;
            foreach (Peer peer in peers.Values.ToArray())
            {
                if (peer.heard && now - peer.heardAt > TimeoutAfter)
                {
                    Drop(peer);
                    manager.TransportClosed(peer.connection, DisconnectReason.Timeout, null, serving);
                    continue;
                }
                foreach (var pair in peer.unacked.ToArray())
                    if (now - pair.Value.sentAt >= ResendAfter) { peer.unacked[pair.Key] = (pair.Value.datagram, now); SendRaw(peer.endPoint, pair.Value.datagram, peer); }
                if (now - peer.sentAt >= PingEvery) SendRaw(peer.endPoint, Frame(Ping, 0, null), peer);
            }
        }

        void Handle(NetworkManager manager, IPEndPoint from, byte[] data)
        {
            if (data.Length < 5) return;
            byte kind = data[0];
            uint seq = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1));
            byte[] payload = data.AsSpan(5).ToArray();
            if (!peers.TryGetValue(from, out Peer peer))
            {
                if (!serving || kind == Bye) return;
                if (kind != Data || seq != 0 || peers.Count >= _maxConnections) { SendRaw(from, Frame(Bye, 0, null), null); return; }
                peer = new Peer { connection = new Connection(manager.NextConnectionId()), endPoint = from, sentAt = Now };
                peers[from] = peer;
            }
            peer.heard = true;
            peer.heardAt = Now;
            switch (kind)
            {
                case Data:
                    SendRaw(from, Frame(Ack, seq, null), peer);
                    if (seq < peer.recvSeq) return;
                    peer.early[seq] = payload;
                    while (peers.ContainsKey(from) && peer.early.Remove(peer.recvSeq, out byte[] next))
                    {
                        peer.recvSeq++;
                        manager.TransportData(peer.connection, next, serving);
                    }
                    break;
                case Ack:
                    peer.unacked.Remove(seq);
                    break;
                case Bye:
                    bool asServer = serving;
                    Drop(peer);
                    manager.TransportClosed(peer.connection, asServer ? DisconnectReason.ClientRequest : DisconnectReason.ServerRequest, payload, asServer);
                    break;
            }
        }

        Peer Find(Connection connection) => peers.Values.FirstOrDefault(p => p.connection == connection);

        void Drop(Peer peer)
        {
            peers.Remove(peer.endPoint);
            if (!serving) Shutdown();
        }

        void Open(IPEndPoint local)
        {
            var opened = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            opened.Bind(local);
            var queue = new ConcurrentQueue<(IPEndPoint, byte[])>();
            socket = opened;
            inbox = queue;
            new Thread(() => Receive(opened, queue)) { IsBackground = true, Name = "UDPTransport receive" }.Start();
        }

        static void Receive(Socket from, ConcurrentQueue<(IPEndPoint, byte[])> queue)
        {
            var buffer = new byte[64 * 1024];
            while (true)
            {
                try
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int length = from.ReceiveFrom(buffer, ref sender);
                    queue.Enqueue(((IPEndPoint)sender, buffer.AsSpan(0, length).ToArray()));
                }
                catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused or SocketError.MessageSize) { }
                catch (Exception) { return; }
            }
        }

        void SendRaw(IPEndPoint to, byte[] datagram, Peer peer)
        {
            try { socket?.SendTo(datagram, to); }
            catch (SocketException e) { Debug.LogWarning($"UDPTransport could not send to {to}: {e.Message}"); }
            catch (ObjectDisposedException) { }
            if (peer != null) peer.sentAt = Now;
        }

        static byte[] Frame(byte kind, uint seq, byte[] payload)
        {
            var datagram = new byte[5 + (payload?.Length ?? 0)];
            datagram[0] = kind;
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(1), seq);
            payload?.CopyTo(datagram, 5);
            return datagram;
        }
    }
}
