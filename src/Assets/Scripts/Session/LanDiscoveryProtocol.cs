/*
 * Encodes and decodes discovery packets with BinaryWriter and BinaryReader, which use
 * little-endian order. Every packet starts with a six-byte header: a four-byte magic value, a
 * version byte and a kind byte. A request is just the header; a response adds the game port, four
 * count bytes, a joinable flag and a length-prefixed UTF-8 host name.
 */
using System;
using System.IO;
using System.Text;

namespace Session
{
    public static class LanDiscoveryProtocol
    {
        private const uint Magic = 0x50534C41;
        private const byte Version = 2;
        private const byte Request = 1;
        private const byte Response = 2;
        private const int MaxPacketBytes = 128;

        public static byte[] CreateRequest()
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Magic); writer.Write(Version); writer.Write(Request);
            return stream.ToArray();
        }

        public static byte[] CreateResponse(LanSessionInfo session)
        {
            var username = Encoding.UTF8.GetBytes(session.HostUsername ?? string.Empty);
            // The cut counts bytes, not characters, so the length prefix fits one byte and a
            // response stays at most 95 bytes.
            if (username.Length > 80) Array.Resize(ref username, 80);
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Magic); writer.Write(Version); writer.Write(Response);
            writer.Write(session.Port);
            // Clamped into 0–255 so the byte cast never wraps: -1 is sent as 0, 300 as 255.
            writer.Write((byte)Math.Min(Math.Max(session.PlayerCount, 0), 255));
            writer.Write((byte)Math.Min(Math.Max(session.MaxPlayers, 0), 255));
            writer.Write((byte)Math.Min(Math.Max(session.SpectatorCount, 0), 255));
            writer.Write((byte)Math.Min(Math.Max(session.MaxSpectators, 0), 255));
            writer.Write(session.IsJoinable);
            writer.Write((byte)username.Length); writer.Write(username);
            return stream.ToArray();
        }

        public static bool IsRequest(byte[] packet)
        {
            if (!TryReadHeader(packet, out var reader, out var kind)) return false;
            using (reader) return kind == Request;
        }

        public static bool TryParseResponse(byte[] packet, string address, out LanSessionInfo session)
        {
            session = default;
            if (!TryReadHeader(packet, out var reader, out var kind)) return false;
            using var readerScope = reader;
            // Nine bytes is the fixed part after the header: port, four counts, flag and name
            // length.
            if (kind != Response || reader.BaseStream.Length - reader.BaseStream.Position < 9) return false;
            var port = reader.ReadUInt16();
            var players = reader.ReadByte();
            var maxPlayers = reader.ReadByte();
            var spectators = reader.ReadByte();
            var maxSpectators = reader.ReadByte();
            var joinable = reader.ReadBoolean();
            var usernameLength = reader.ReadByte();
            // The name bytes must fill the rest of the packet exactly, so trailing or short data
            // fails.
            if (port == 0 || maxPlayers < 1 || maxPlayers > GameSession.MaxPlayers || players > maxPlayers
                || maxSpectators < 1 || maxSpectators > GameSession.MaxSpectators || spectators > maxSpectators
                || usernameLength > 80 || reader.BaseStream.Length - reader.BaseStream.Position != usernameLength) return false;
            var username = Encoding.UTF8.GetString(reader.ReadBytes(usernameLength));
            // A host name over 20 characters is rejected here even though it fits in 80 bytes.
            if (!SessionRules.TryNormalizeUsername(username, out username, out _)) return false;
            session = new LanSessionInfo(address, port, username, players, maxPlayers, spectators, maxSpectators, joinable);
            return true;
        }

        /// <summary>
        /// On success the caller owns the reader, positioned after the kind byte, and must dispose
        /// it; on failure it is disposed here.
        /// </summary>
        private static bool TryReadHeader(byte[] packet, out BinaryReader reader, out byte kind)
        {
            reader = null; kind = 0;
            if (packet == null || packet.Length is < 6 or > MaxPacketBytes) return false;
            reader = new BinaryReader(new MemoryStream(packet, false));
            if (reader.ReadUInt32() == Magic && reader.ReadByte() == Version) { kind = reader.ReadByte(); return true; }
            reader.Dispose(); reader = null; return false;
        }
    }
}
