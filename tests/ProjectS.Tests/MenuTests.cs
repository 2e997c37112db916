/*
 * Tests the main menu. After half a second, the loading screen has finished and is hidden, and the
 * menu shows its defaults. A username and a colour survive a Restart, while invalid usernames are
 * refused. Choosing a role changes its text. Tests that restart reassign the variable to the Game
 * returned by Restart, so they dispose it explicitly instead of with a using declaration.
 */
using System.Linq;
using Creator;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ProjectS.Tests
{
    public class MenuTests
    {
        [Fact]
        public void J11_StartRunsTheLoadingStepsThenShowsTheMenu()
        {
            using var game = new Game();
            // The loading screen is looked up before it runs, because FindFirstObjectByType skips
            // inactive objects by default and the screen is inactive afterwards.
            var loading = Object.FindFirstObjectByType<LoadingScreen>();
            game.Run(0.5);
            Assert.False(loading.gameObject.activeSelf);
            // Passing true includes inactive children. The last step shown is Finalizing, and the
            // slider is full at 1.
            Assert.Equal("Finalizing", loading.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Step").text);
            Assert.Equal(1f, loading.GetComponentInChildren<Slider>(true).value);
            Assert.False(loading.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Error").gameObject.activeSelf);
            string screen = game.Screen();
            Assert.Contains("Status: Offline", screen);
            Assert.Contains("Username: [Dwarf]", screen);
            Assert.Contains("<Teal> Teal (selected)", screen);
            Assert.Contains("Role: Joining as Player", screen);
        }

        [Fact]
        public void J1_AUsernameIsSavedAndShownAfterARestart_AnInvalidOneIsRefused()
        {
            var game = new Game();
            game.Run(0.5);
            game.Do("type Username Alice");
            // An empty name and the 21-letter name below are both refused. Alice stays the saved
            // name.
            Assert.Contains("Username must be 1-20 characters.", game.Do("type Username", "screen"));
            Assert.Contains("Username must be 1-20 characters.", game.Do("type Username abcdefghijklmnopqrstu", "screen"));
            // After the restart, the menu shows Alice, so the refused entries overwrote nothing.
            game = game.Restart();
            game.Run(0.5);
            Assert.Contains("Username: [Alice]", game.Screen());
            game.Dispose();
        }

        [Fact]
        public void J2_AChosenColourIsMarkedAndKeptAfterARestart()
        {
            var game = new Game();
            game.Run(0.5);
            string screen = game.Do("click Coral", "screen");
            Assert.Contains("<Coral> Coral (selected)", screen);
            // Removing "\r" lets the check work with either line ending. Teal must now end its
            // line without "(selected)".
            Assert.Contains("<Teal> Teal\n", screen.Replace("\r", ""));
            game = game.Restart();
            game.Run(0.5);
            // After the restart, the colour name line shows Coral as selected.
            Assert.Contains("ColorName: Selected: Coral", game.Screen());
            game.Dispose();
        }

        [Fact]
        public void J3_ChoosingARoleShowsItsText()
        {
            using var game = new Game();
            game.Run(0.5);
            Assert.Contains("Role: Joining as Spectator", game.Do("click Spectator", "screen"));
            Assert.Contains("Role: Joining as Player", game.Do("click Player", "screen"));
        }
    }
}
