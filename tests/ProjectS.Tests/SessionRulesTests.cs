/*
 * Checks the session rules with plain calls, without a running game: username trimming and
 * de-duplication, colour allocation, admission limits and host endpoint parsing. A second class
 * round-trips a LAN discovery response and checks that every malformed packet is refused.
 */
using Session;
using Xunit;

namespace ProjectS.Tests
{
    public class SessionRulesTests
    {
        /// <summary>
        /// Builds a player whose first two constructor arguments are both the name and whose three
        /// flags are false, so only name and colour vary between test players.
        /// </summary>
        static SessionPlayer Player(string name, PlayerColorId color = PlayerColorId.Teal) => new SessionPlayer(name, name, false, false, false, color);

        [Fact]
        public void UsernameIsTrimmedAndMustHoldOneToTwentyCharacters()
        {
            // Surrounding spaces are trimmed before the length check. An all-space name trims to
            // nothing and fails with the 1-20 message, and 21 characters fail too.
            Assert.True(SessionRules.TryNormalizeUsername("  Ann  ", out string name, out _));
            Assert.Equal("Ann", name);
            Assert.False(SessionRules.TryNormalizeUsername("   ", out _, out string error));
            Assert.Equal("Username must be 1-20 characters.", error);
            Assert.False(SessionRules.TryNormalizeUsername(new string('a', 21), out _, out _));
        }

        [Fact]
        public void DuplicateNamesIgnoreCaseAndGetANumberSuffixWithinTwentyCharacters()
        {
            var players = new[] { Player("Ann"), Player("ann 2"), Player("ABCDEFGHIJKLMNOPQRST") };
            // The duplicate check ignores case, so "ANN" matches "Ann".
            Assert.True(SessionRules.IsDuplicate("ANN", players));
            // "Ann" and "ann 2" are both taken, so the suffix moves to 3, keeping the requested
            // casing.
            Assert.Equal("Ann 3", SessionRules.ResolveUniqueUsername("Ann", players));
            Assert.Equal("Bob", SessionRules.ResolveUniqueUsername("Bob", players));
            // Appending " 2" to a 20-character name would make 22, so the base is cut to 18
            // characters to keep the result at 20.
            Assert.Equal("ABCDEFGHIJKLMNOPQR 2", SessionRules.ResolveUniqueUsername("ABCDEFGHIJKLMNOPQRST", players));
        }

        [Fact]
        public void ATakenColourMovesToTheNextFreeOne()
        {
            var players = new[] { Player("A", PlayerColorId.Teal), Player("B", PlayerColorId.Amber) };
            Assert.False(SessionRules.IsColorAvailable(PlayerColorId.Teal, players));
            // Teal is taken, so the search moves on and returns Coral. A colour nobody holds,
            // Violet, is returned as asked.
            Assert.Equal(PlayerColorId.Coral, SessionRules.ResolveAvailableColor(PlayerColorId.Teal, players));
            Assert.Equal(PlayerColorId.Violet, SessionRules.ResolveAvailableColor(PlayerColorId.Violet, players));
            // A value outside the defined colours is reported unavailable.
            Assert.False(SessionRules.IsColorAvailable((PlayerColorId)250, players));
        }

        [Fact]
        public void AdmissionStopsAtFourOfEachRole()
        {
            // A fourth player is admitted even with four spectators, so each role is capped
            // separately at four.
            Assert.True(SessionRules.CanAdmit(SessionRole.Player, 3, 4));
            Assert.False(SessionRules.CanAdmit(SessionRole.Player, 4, 0));
            Assert.False(SessionRules.CanAdmit(SessionRole.Spectator, 0, 4));
        }

        [Fact]
        public void EndpointTakesAnAddressWithAnOptionalPort()
        {
            // Surrounding spaces are trimmed and a port after the colon is parsed. Without a colon
            // the default game port is used.
            Assert.True(SessionRules.TryParseEndpoint(" 127.0.0.1:5001 ", out string address, out ushort port, out _));
            Assert.Equal(("127.0.0.1", (ushort)5001), (address, port));
            Assert.True(SessionRules.TryParseEndpoint("host.lan", out address, out port, out _));
            Assert.Equal(("host.lan", SessionRules.DefaultGamePort), (address, port));
        }

        [Fact]
        public void EndpointErrorsNameWhatIsWrong()
        {
            // Each call fails, and the error text says which part is wrong. Ports 0 and 70000
            // share one message because both fall outside 1 to 65535.
            SessionRules.TryParseEndpoint("", out _, out _, out string empty);
            SessionRules.TryParseEndpoint("127.0.0.1:0", out _, out _, out string zeroPort);
            SessionRules.TryParseEndpoint("127.0.0.1:70000", out _, out _, out string bigPort);
            SessionRules.TryParseEndpoint("my host", out _, out _, out string spaced);
            Assert.Equal("Enter a host address.", empty);
            Assert.Equal("Enter a valid port from 1 to 65535.", zeroPort);
            Assert.Equal("Enter a valid port from 1 to 65535.", bigPort);
            Assert.Equal("Enter a valid IPv4 address or hostname.", spaced);
        }
    }

    public class LanDiscoveryProtocolTests
    {
        [Fact]
        public void AResponseReadsBackAsWritten()
        {
            // The sent info has an empty address. The parsed info takes its address from the
            // argument passed with the packet, and its other fields match what was written.
            var sent = new LanSessionInfo("", 5000, "Host", 1, 4, 0, 4, true);
            Assert.True(LanDiscoveryProtocol.TryParseResponse(LanDiscoveryProtocol.CreateResponse(sent), "127.0.0.1", out LanSessionInfo read));
            Assert.Equal(new LanSessionInfo("127.0.0.1", 5000, "Host", 1, 4, 0, 4, true), read);
            Assert.Equal("127.0.0.1:5000", read.Endpoint);
            Assert.True(LanDiscoveryProtocol.IsRequest(LanDiscoveryProtocol.CreateRequest()));
            // A response packet is not mistaken for a discovery request.
            Assert.False(LanDiscoveryProtocol.IsRequest(LanDiscoveryProtocol.CreateResponse(sent)));
        }

        [Fact]
        public void MalformedPacketsAreRefused()
        {
            byte[] good = LanDiscoveryProtocol.CreateResponse(new LanSessionInfo("", 5000, "Host", 1, 4, 0, 4, true));
            // Each variant differs from a valid response in one way: a flipped first byte, a
            // missing last byte, 5 in place of the byte at index 8, port 0, or an empty host name.
            byte[] badMagic = (byte[])good.Clone(); badMagic[0] ^= 0xFF;
            byte[] truncated = good[..^1];
            byte[] tooManyPlayers = (byte[])good.Clone(); tooManyPlayers[8] = 5;
            byte[] noPort = LanDiscoveryProtocol.CreateResponse(new LanSessionInfo("", 0, "Host", 1, 4, 0, 4, true));
            byte[] noName = LanDiscoveryProtocol.CreateResponse(new LanSessionInfo("", 5000, "", 1, 4, 0, 4, true));
            // Null, a three-byte array and a request packet are refused as well.
            foreach (byte[] packet in new[] { null, new byte[3], badMagic, truncated, tooManyPlayers, noPort, noName, LanDiscoveryProtocol.CreateRequest() })
                Assert.False(LanDiscoveryProtocol.TryParseResponse(packet, "127.0.0.1", out _));
        }
    }
}
