/*
 * Tests a LAN lobby between two games over loopback: Bob is a Game in this process, and Alice is a
 * PlayerProcess started as a separate UnityPlayer. Both sides are driven by text commands, and the
 * tests assert on the screens they print. The two games advance independently, so each side is
 * given "run" time for the other's messages to arrive before anything is checked. The helpers
 * return Bob with his username typed, and Alice already hosting.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Player;
using Session;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ProjectS.Tests
{
    /// <summary>Two games on this machine over loopback: one in this process, the other a UnityPlayer process.</summary>
    public class LanTests
    {
        static Game Bob()
        {
            // Every in-process game in this file that exchanges packets is built with realTime:
            // true, while the lobby and menu tests use the default constructor.
            var game = new Game(realTime: true);
            game.Run(0.5);
            game.Do("type Username Bob");
            return game;
        }

        static PlayerProcess AliceHosting()
        {
            var alice = new PlayerProcess();
            // Screen sends these commands, then "screen", and returns the printed lines. The
            // helper therefore fails unless Alice reaches the LAN lobby within the 1.5 s it is
            // given.
            Assert.Contains("Status: LAN lobby", alice.Screen("run 0.5", "type Username Alice", "click Host", "run 1.5"));
            return alice;
        }

        [Fact]
        public void J5_AHostedLobbyAnswersDiscoveryRequests()
        {
            using var game = new Game(realTime: true);
            game.Run(0.5);
            Assert.Contains("Status: LAN lobby", game.Do("type Username Alice", "click Host", "run 1", "screen"));
            // Port 0 binds the probe to an ephemeral port, and the host's answer comes back to
            // that socket.
            using var probe = new UdpClient(0);
            byte[] request = LanDiscoveryProtocol.CreateRequest();
            probe.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, LanDiscovery.DiscoveryPort));
            // Polls for at most 120 frames of 1/60 s, two seconds of game time, and stops as soon
            // as a datagram is waiting. The game has to keep running for the host to answer.
            for (int frame = 0; frame < 120 && probe.Available == 0; frame++) game.Run(1.0 / 60);
            IPEndPoint from = null;
            Assert.True(LanDiscoveryProtocol.TryParseResponse(probe.Receive(ref from), "127.0.0.1", out LanSessionInfo session));
            // Expected: host Alice on port 5000, one player of four, no spectators of four, and
            // joinable.
            Assert.Equal(("Alice", (ushort)5000, 1, 4, 0, 4, true),
                (session.HostUsername, session.Port, session.PlayerCount, session.MaxPlayers, session.SpectatorCount, session.MaxSpectators, session.IsJoinable));
        }

        [Fact]
        public void J6_J7_J8_ALobbyIsListedJoinedFromTheListAndTheRostersFollow()
        {
            using var alice = AliceHosting();
            using var bob = Bob();
            // The session is listed within 2 s without a refresh, and it is still listed after an
            // explicit Refresh.
            Assert.Contains("<Session> Alice  P 1/4  S 0/4  127.0.0.1:5000", bob.Do("run 2", "screen"));
            Assert.Contains("<Session> Alice  P 1/4  S 0/4  127.0.0.1:5000", bob.Do("click Refresh", "run 2", "screen"));

            // Clicking the list entry selects it, and Join then uses that entry instead of a typed
            // address.
            string lobby = bob.Do("click Session", "click Join", "run 2", "screen");
            Assert.Contains("Status: Connected to LAN host", lobby);
            Assert.Contains("Name: Alice  [Host]", lobby);
            Assert.Contains("Name: Bob", lobby);
            // The host's roster shows both names as well, so the rosters follow on both sides.
            string host = alice.Screen("run 0.5");
            Assert.Contains("Name: Alice  [Host]", host);
            Assert.Contains("Name: Bob", host);

            // After Bob leaves, Alice's roster drops him within half a second.
            Assert.Contains("Status: Offline", bob.Do("click Leave", "run 1", "screen"));
            Assert.DoesNotContain("Name: Bob", alice.Screen("run 0.5"));
        }

        [Fact]
        public void J7_J9_AJoinByAddressFollowsTheHostIntoTheGame_ABadAddressAndALateJoinAreRefused()
        {
            using var alice = AliceHosting();
            using var bob = Bob();
            // Port 0 is refused with the range message, and no connection is made.
            Assert.Contains("Status: Enter a valid port from 1 to 65535.", bob.Do("type Address 127.0.0.1:0", "click Join", "screen"));
            Assert.Contains("Status: Connected to LAN host", bob.Do("type Address 127.0.0.1:5000", "click Join", "run 2", "screen"));

            // Send does not wait for Alice's output. bob.Run(4) is what gives the start time to
            // reach this process.
            alice.Send("click Start");
            bob.Run(4);
            // SceneManager and FindFirstObjectByType see this process, so these checks are on
            // Bob's side.
            Assert.Equal("SharedPrototypeShowcase", SceneManager.GetActiveScene().name);
            Assert.Equal(SessionState.InGame, Object.FindFirstObjectByType<GameSession>().State);
            Assert.True(NetworkPlayer.LivePlayers.Single(p => p.IsLocalPlayer).IsPresentationReady);
            Assert.Contains("--- screen: SharedPrototypeShowcase ---", alice.Screen("run 0.5"));

            // Bob returns to the menu, so his second join arrives after the host has started and
            // is refused.
            Assert.Contains("--- screen: Menu ---", bob.Do("press Escape", "run 0.2", "click Return", "run 2", "screen"));
            Assert.Contains("Status: The playtest has already started.", bob.Do("type Address 127.0.0.1:5000", "click Join", "run 2", "screen"));
        }
    }
}
