/*
 * Tests the solo lobby inside one process. Solo waits for the menu, applies any setup commands,
 * then clicks Solo and runs one second, so each test begins in a lobby it hosts. Assertions check
 * the printed screen against GameSession's state and NetworkPlayer.LivePlayers, so the UI and the
 * session objects are verified together.
 */
using System.Linq;
using Player;
using Session;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ProjectS.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// The setup commands run before Solo, so the username, colour or role chosen in the menu
        /// carries into the lobby and the spawned player.
        /// </summary>
        static Game Solo(params string[] before)
        {
            var game = new Game();
            game.Run(0.5);
            game.Do(before);
            game.Do("click Solo", "run 1");
            return game;
        }

        [Fact]
        public void J4_SoloOpensALobbyWithTheLocalPlayerAsHost()
        {
            using var game = Solo("type Username Alice");
            string screen = game.Screen();
            Assert.Equal(SessionState.Lobby, Object.FindFirstObjectByType<GameSession>().State);
            Assert.Contains("Status: Lobby", screen);
            Assert.Contains("Name: Alice  [Host]", screen);
            Assert.Contains("<Start> Start", screen);
            Assert.Contains("<Leave> Leave", screen);
            // The Solo button is gone while a lobby is open.
            Assert.DoesNotContain("<Solo>", screen);
        }

        [Fact]
        public void J12_TheSpawnedPlayerTakesTheSavedNameColourAndRole()
        {
            // The two games run one after the other, each disposed before the next starts.
            using (var game = Solo("type Username Bea", "click Violet"))
            {
                var player = NetworkPlayer.LivePlayers.Single();
                Assert.True(player.IsLocalPlayer && player.IdentityReady);
                Assert.Equal(("Bea", PlayerColorId.Violet, SessionRole.Player), (player.Username, player.ColorId, player.Role));
                Assert.True(player.SessionPlayer.IsHost);
            }
            // No username is typed here, so the roster shows Dwarf, the default the menu shows. A
            // spectator host is still marked Host.
            using (var game = Solo("click Spectator"))
            {
                Assert.Equal(SessionRole.Spectator, NetworkPlayer.LivePlayers.Single().Role);
                Assert.Contains("Name: Dwarf  [Host]", game.Screen());
            }
        }

        [Fact]
        public void J2_J8_AFreeColourChosenInTheLobbyChangesTheRoster_AndIsThePlayersColourInTheGame()
        {
            using var game = Solo();
            // Teal is the colour before any choice.
            Assert.Contains("Color: Teal", game.Screen());
            // The 0.2 s run lets the new colour reach the roster.
            string screen = game.Do("click Moss", "run 0.2", "screen");
            Assert.Contains("Color: Moss", screen);
            Assert.Contains("<Moss> Moss (selected)", screen);
            Assert.Equal(PlayerColorId.Moss, NetworkPlayer.LivePlayers.Single().ColorId);
            // PreferredColor changes too, so the lobby choice is kept as the saved preference.
            Assert.Equal(PlayerColorId.Moss, Object.FindFirstObjectByType<GameSession>().PreferredColor);
            // In the game, the marker label starts with the player's name and the colour as hex.
            // This shows Moss is still the colour after Start.
            Assert.Contains("Marker Label: Dwarf (#7FA65A", game.Do("click Start", "run 2", "press Player/Mark", "run 0.2", "screen"));
        }

        [Fact]
        public void J9_J10_StartLoadsTheGameAndReturnLeavesToTheMenu()
        {
            using var game = Solo();
            game.Do("click Start", "run 2");
            var session = Object.FindFirstObjectByType<GameSession>();
            Assert.Equal(SessionState.InGame, session.State);
            Assert.Equal("SharedPrototypeShowcase", SceneManager.GetActiveScene().name);
            var player = NetworkPlayer.LivePlayers.Single();
            Assert.True(player.IsPresentationReady);
            Assert.Equal("SharedPrototypeShowcase", player.gameObject.scene.name);
            // The player stands near the ground, between -0.1 and 0.5, rather than falling or
            // floating.
            Assert.InRange(player.transform.position.y, -0.1f, 0.5f);

            // Escape opens the in-game menu with its Return button.
            Assert.Contains("<Return> Return", game.Do("press Escape", "run 0.2", "screen"));
            string menu = game.Do("click Return", "run 2", "screen");
            // The GameSession found before Return is the same object afterwards, and it is now
            // Offline.
            Assert.Equal(SessionState.Offline, session.State);
            Assert.Contains("--- screen: Menu ---", menu);
            Assert.Contains("Status: Offline", menu);
            Assert.Contains("<Solo> Solo", menu);
        }

        [Fact]
        public void J10_LeaveFromTheLobbyReturnsOffline_AndASecondSessionIsRefusedUntilThen()
        {
            using var game = Solo();
            var session = Object.FindFirstObjectByType<GameSession>();
            // Called directly and not awaited while a lobby is open. The call is refused with a
            // status message, and the state stays Lobby.
            session.PlaySoloAsync();
            game.Run(0.2);
            Assert.Contains("Status: Leave the current session first.", game.Screen());
            Assert.Equal(SessionState.Lobby, session.State);
            Assert.Contains("Status: Offline", game.Do("click Leave", "run 1", "screen"));
            // Leaving removes every live player. A new Solo then succeeds.
            Assert.Empty(NetworkPlayer.LivePlayers);
            Assert.Contains("Status: Lobby", game.Do("click Solo", "run 1", "screen"));
        }
    }
}
