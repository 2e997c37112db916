/*
 * Finds game hosts on the local network over UDP and advertises the local host to them. Scanning
 * binds an ephemeral port with broadcast enabled and sends a request to DiscoveryTarget on
 * DiscoveryPort about once a second; advertising binds DiscoveryPort and answers each request with
 * the encoded session. A background receive loop only enqueues parsed responses, and Tick, called
 * with a rising time, moves them into the session table, drops stale ones and raises
 * SessionsChanged. Each Start call stops the previous mode first, so an instance holds one socket.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PurrNet.Packing;

namespace Session
{
    public sealed class LanDiscovery : System.IDisposable, IPurrEquatable<LanDiscovery>
    {
        public const ushort DiscoveryPort = 47777;
        private const float BroadcastInterval = 1f;
        /// <summary>
        /// Seconds a host stays listed after its last reply; at three broadcast intervals a host
        /// can miss two replies before it disappears.
        /// </summary>
        private const float SessionLifetime = 3f;

        /// <summary>Where discovery requests are sent: the broadcast address unless a setting points it elsewhere.</summary>
        public static IPAddress DiscoveryTarget { get; set; } = IPAddress.Broadcast;

        public event System.Action SessionsChanged;
        /// <summary>
        /// Hands replies from the receive loop's thread to Tick, which alone touches the sessions
        /// dictionary.
        /// </summary>
        private readonly ConcurrentQueue<LanSessionInfo> received = new();
        private readonly Dictionary<string, Entry> sessions = new();
        private UdpClient socket;
        private CancellationTokenSource cancellation;
        private byte[] advertisement;
        private float nextBroadcast;
        private bool scanning;

        public IReadOnlyList<LanSessionInfo> Sessions => sessions.Values.Select(entry => entry.Session)
            .OrderBy(session => session.HostUsername, System.StringComparer.OrdinalIgnoreCase).ToArray();

        public void StartScanning()
        {
            Stop();
            scanning = true;
            socket = new UdpClient(0) { EnableBroadcast = true };
            StartReceiveLoop();
            // Zero makes the next Tick send a request at once.
            nextBroadcast = 0f;
        }

        public void StartAdvertising(LanSessionInfo session)
        {
            Stop();
            advertisement = LanDiscoveryProtocol.CreateResponse(session);
            socket = new UdpClient(DiscoveryPort);
            StartReceiveLoop();
        }

        public void UpdateAdvertisement(LanSessionInfo session)
        {
            advertisement = LanDiscoveryProtocol.CreateResponse(session);
        }

        public void Refresh()
        {
            // Raises SessionsChanged even when the list was already empty, then sends a request
            // without waiting for the interval.
            if (!scanning) StartScanning();
            sessions.Clear();
            SessionsChanged?.Invoke();
            SendDiscovery();
        }

        public void Tick(float realtime)
        {
            var changed = false;
            while (received.TryDequeue(out var session))
            {
                // Replacing the entry pushes its expiry out: a reply seen at 10.0 keeps the host
                // listed until the first Tick at or after 13.0.
                sessions[session.Endpoint] = new Entry(session, realtime + SessionLifetime);
                changed = true;
            }

            // Keys are copied to an array first, since removing entries while enumerating the
            // dictionary would throw.
            foreach (var key in sessions.Where(pair => pair.Value.ExpiresAt <= realtime).Select(pair => pair.Key).ToArray())
            {
                sessions.Remove(key);
                changed = true;
            }

            if (scanning && realtime >= nextBroadcast)
            {
                nextBroadcast = realtime + BroadcastInterval;
                SendDiscovery();
            }

            if (changed) SessionsChanged?.Invoke();
        }

        public void Stop()
        {
            scanning = false;
            cancellation?.Cancel();
            socket?.Close();
            cancellation?.Dispose();
            cancellation = null;
            socket = null;
            advertisement = null;
            // Drops queued replies so they cannot reappear after a restart; the event fires only
            // when entries were cleared.
            while (received.TryDequeue(out _)) { }
            if (sessions.Count == 0) return;
            sessions.Clear();
            SessionsChanged?.Invoke();
        }

        public void Dispose() => Stop();

        private void StartReceiveLoop()
        {
            cancellation = new CancellationTokenSource();
            _ = ReceiveLoopAsync(socket, cancellation.Token);
        }

        /// <summary>
        /// Takes the socket as a parameter so a restart's new socket is never read by an old loop.
        /// Stop cancels before closing, so the exception from the pending receive matches the
        /// filter and ends the loop; other socket errors are ignored.
        /// </summary>
        private async Task ReceiveLoopAsync(UdpClient receiver, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var result = await receiver.ReceiveAsync();
                    if (LanDiscoveryProtocol.IsRequest(result.Buffer))
                    {
                        // Read once into a local, since Stop may set the field to null from
                        // another thread.
                        var response = advertisement;
                        if (response != null) await receiver.SendAsync(response, response.Length, result.RemoteEndPoint);
                        continue;
                    }

                    // The host address comes from the packet's sender, not from its payload.
                    if (LanDiscoveryProtocol.TryParseResponse(result.Buffer, result.RemoteEndPoint.Address.ToString(), out var session))
                        received.Enqueue(session);
                }
                catch (System.Exception exception) when (token.IsCancellationRequested || exception is System.ObjectDisposedException) { break; }
                catch (SocketException) { }
            }
        }

        private void SendDiscovery()
        {
            try
            {
                var packet = LanDiscoveryProtocol.CreateRequest();
                socket?.Send(packet, packet.Length, new IPEndPoint(DiscoveryTarget, DiscoveryPort));
            }
            catch (SocketException) { }
        }

        public readonly struct Entry : IPurrEquatable<Entry>
        {
            public Entry(LanSessionInfo session, float expiresAt) { Session = session; ExpiresAt = expiresAt; }
            public LanSessionInfo Session { get; }
            public float ExpiresAt { get; }
        }
    }
}
