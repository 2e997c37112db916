/*
 * Defines value types for an advertised LAN session and a session member, plus stateless rules
 * that check names and endpoints and pick free names and colours. The rule methods take the
 * current players as input, and name comparisons ignore case. Player and spectator caps come from
 * GameSession, which the discovery protocol also uses when it validates responses.
 */
using System.Collections.Generic;
using System.Linq;
using PurrNet.Packing;

namespace Session
{
    public readonly struct LanSessionInfo : IPurrEquatable<LanSessionInfo>
    {
        public LanSessionInfo(string address, ushort port, string hostUsername, int playerCount,
            int maxPlayers, int spectatorCount, int maxSpectators, bool isJoinable)
        { Address = address; Port = port; HostUsername = hostUsername; PlayerCount = playerCount; MaxPlayers = maxPlayers; SpectatorCount = spectatorCount; MaxSpectators = maxSpectators; IsJoinable = isJoinable; }
        public string Address { get; } public ushort Port { get; } public string HostUsername { get; }
        public int PlayerCount { get; } public int MaxPlayers { get; }
        public int SpectatorCount { get; } public int MaxSpectators { get; }
        public bool IsJoinable { get; }
        /// <summary>
        /// This "address:port" text is LanDiscovery's dictionary key, so two hosts on one machine
        /// with different game ports stay separate entries.
        /// </summary>
        public string Endpoint => $"{Address}:{Port}";
    }

    public readonly struct SessionPlayer : IPurrEquatable<SessionPlayer>
    {
        public SessionPlayer(string id, string username, bool isHost, bool isLocal, bool isSpeaking, PlayerColorId colorId = PlayerColorId.Teal, SessionRole role = SessionRole.Player)
        { Id = id; Username = username; IsHost = isHost; IsLocal = isLocal; IsSpeaking = isSpeaking; ColorId = colorId; Role = role; }
        public string Id { get; } public string Username { get; }
        public bool IsHost { get; } public bool IsLocal { get; } public bool IsSpeaking { get; }
        public PlayerColorId ColorId { get; } public SessionRole Role { get; }
    }

    public static class SessionRules
    {
        public const ushort DefaultGamePort = 5000;
        /// <summary>
        /// Trims before checking length, so "  Ann  " passes as "Ann", while null or all-whitespace
        /// input becomes empty and fails; username keeps the trimmed text even on failure.
        /// </summary>
        public static bool TryNormalizeUsername(string value, out string username, out string error)
        { username = value?.Trim() ?? string.Empty; var count = username.Length;
            if (count is < 1 or > 20) { error = "Username must be 1-20 characters."; return false; }
            error = string.Empty; return true; }
        public static bool IsDuplicate(string username, IEnumerable<SessionPlayer> players)
        {
            // The input is compared as given, without trimming, so "ann" matches "Ann" but " Ann"
            // does not.
            foreach (var player in players) if (string.Equals(username, player.Username, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns empty when normalization fails; otherwise the name itself if free, else the
        /// first free "name N" for N from 2 upward, e.g. "Sam" with Sam and Sam 2 taken gives "Sam
        /// 3".
        /// </summary>
        public static string ResolveUniqueUsername(string username, IEnumerable<SessionPlayer> players)
        {
            if (!TryNormalizeUsername(username, out var baseName, out _)) return string.Empty;
            var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var player in players) used.Add(player.Username);
            if (used.Add(baseName)) return baseName;
            for (var value = 2; ; value++)
            {
                var suffix = $" {value}";
                // Keeps the result within 20 characters: a 20-character name with suffix " 2"
                // keeps its first 18 characters, and TrimEnd removes a space left at the cut.
                var availableBase = System.Math.Max(1, 20 - suffix.Length);
                var candidate = baseName[..System.Math.Min(baseName.Length, availableBase)].TrimEnd() + suffix;
                if (used.Add(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Walks forward through the enum's underlying values and wraps by the value count; with
        /// five values and preferred 3 taken, it tries 4, 0, 1, 2. If every colour is taken it
        /// returns the preferred one anyway.
        /// </summary>
        public static PlayerColorId ResolveAvailableColor(PlayerColorId preferred, IEnumerable<SessionPlayer> players)
        {
            var used = new HashSet<PlayerColorId>();
            foreach (var player in players) used.Add(player.ColorId);
            if (!used.Contains(preferred)) return preferred;
            var count = System.Enum.GetValues(typeof(PlayerColorId)).Length;
            for (var offset = 1; offset < count; offset++)
            {
                var candidate = (PlayerColorId)((((byte)preferred) + offset) % count);
                if (!used.Contains(candidate)) return candidate;
            }
            return preferred;
        }

        public static bool IsColorAvailable(PlayerColorId color, IEnumerable<SessionPlayer> players)
        {
            foreach (var player in players) if (player.ColorId == color) return false;
            // Reached only when no player holds the colour; undefined enum values count as
            // unavailable.
            return System.Enum.IsDefined(typeof(PlayerColorId), color);
        }

        public static bool CanAdmit(SessionRole role, int activePlayers, int spectators) =>
            role switch { SessionRole.Player => activePlayers < GameSession.MaxPlayers, SessionRole.Spectator => spectators < GameSession.MaxSpectators, _ => false };

        public static bool TryParseEndpoint(string value, out string address, out ushort port)
        {
            return TryParseEndpoint(value, out address, out port, out _);
        }

        public static bool TryParseEndpoint(string value, out string address, out ushort port, out string error)
        {
            address = string.Empty; port = DefaultGamePort; var text = value?.Trim();
            if (string.IsNullOrEmpty(text)) { error = "Enter a host address."; return false; }
            var separator = text.LastIndexOf(':');
            // Without a colon the port stays DefaultGamePort, so "host" gives 5000; otherwise the
            // text after the last colon must parse as a ushort other than 0, so "host:0" and
            // "host:x" fail.
            if (separator > 0 && !ushort.TryParse(text[(separator + 1)..], out port) || port == 0)
            { error = "Enter a valid port from 1 to 65535."; return false; }
            if (separator > 0) text = text[..separator].Trim();
            // 253 is the longest DNS hostname; apart from length, only a space is refused here.
            if (text.Length is < 1 or > 253 || text.Contains(' '))
            { error = "Enter a valid IPv4 address or hostname."; return false; }
            address = text;
            error = string.Empty;
            return true;
        }
    }
}
