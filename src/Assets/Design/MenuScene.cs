// The Menu scene (Assets/Design/Scenes/Menu.unity): scene flow with its loading screen, the game session with
// PurrNet's network manager and transports, the voice service and the menu.
using System.Collections.Generic;
using System.Linq;
using Creator;
using Menu;
using Mosaic.Processing.Runtime;
using Player;
using PurrNet;
using PurrNet.Transports;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Voice;

namespace Design
{
    internal static class MenuScene
    {
        /// <summary>
        /// Cached template for the session list's entries; Register clears BuildList's actions on
        /// each boot but not this field, so every later Menu build reuses the first template.
        /// </summary>
        private static Button sessionButton;

        internal static void Build()
        {
            new GameObject("SceneBucketLifetime", typeof(SceneBucketLifetime));
            new GameObject("EventSystem", typeof(EventSystem));

            // NetworkManager, GameSession, both transports and the authenticator all live on this
            // one object, and GameSession is handed the manager and the two transports that sit
            // beside it.
            var sessionObject = new GameObject("GameSession");
            var network = sessionObject.AddComponent<NetworkManager>();
            var session = sessionObject.AddComponent<GameSession>()
                .Set("networkManager", network)
                .Set("localTransport", sessionObject.AddComponent<LocalTransport>())
                .Set("udpTransport", sessionObject.AddComponent<UDPTransport>());
            // The authenticator goes into the manager's "_authenticator" member by name, and the
            // compiler does not check this string.
            network.Set("_authenticator", sessionObject.AddComponent<SessionAuthenticator>());

            new GameObject("PlayerSpawner").AddComponent<PlayerSpawner>().Set("_playerPrefab", PlayerPrefab.Get());

            // VoiceService gets the same cached input actions asset that the gameplay scene's
            // prototype guide reads.
            var voice = new GameObject("VoiceService").AddComponent<VoiceService>().Set("actions", BuildList.Actions());

            var flow = new GameObject("SceneFlow");
            // The session and the voice service become the startup providers in that order; the
            // loading screen is made as a child of SceneFlow.
            flow.AddComponent<SceneFlow>()
                .Set("loadingScreen", LoadingScreen(flow.transform))
                .Set("startupProcesses", new ProcessProviderGroup().Set("providers", new List<Object> { session, voice }));

            var canvas = BuildList.Node("MenuCanvas", null, typeof(RectTransform), typeof(Canvas)).transform;
            var view = canvas.gameObject.AddComponent<MenuView>()
                .Set("status", BuildList.Text("Status", canvas))
                .Set("username", BuildList.Input("Username", canvas))
                .Set("usernameValidation", BuildList.Text("UsernameValidation", canvas))
                .Set("playerRoleButton", BuildList.Button("Player", canvas))
                .Set("spectatorRoleButton", BuildList.Button("Spectator", canvas))
                .Set("roleValue", BuildList.Text("Role", canvas))
                .Set("colorButtons", new[] { "Teal", "Amber", "Coral", "Violet", "Moss", "Rose" }.Select(name =>
                {
                    // Each of the six names makes one button, in list order; besides its Label it
                    // gets an Outline and two more texts, Check and Lock, as its children.
                    var button = BuildList.Button(name, canvas);
                    button.gameObject.AddComponent<Outline>();
                    BuildList.Text("Check", button.transform, "(selected)");
                    BuildList.Text("Lock", button.transform, "(taken)");
                    return button;
                }).ToArray())
                .Set("colorName", BuildList.Text("ColorName", canvas))
                .Set("colorValidation", BuildList.Text("ColorValidation", canvas));

            var offline = BuildList.Node("Offline", canvas).transform;
            // The cast to RectTransform holds because Node gives Sessions a RectTransform when no
            // types are passed. The session template is built with no parent, outside the canvas.
            view.Set("offlineContent", offline.gameObject)
                .Set("soloButton", BuildList.Button("Solo", offline))
                .Set("hostButton", BuildList.Button("Host", offline))
                .Set("refreshButton", BuildList.Button("Refresh", offline))
                .Set("sessionsContent", (RectTransform)BuildList.Node("Sessions", offline).transform)
                .Set("sessionButtonPrefab", sessionButton ??= Engine.Asset(() => BuildList.Button("Session", null)))
                .Set("address", BuildList.Input("Address", offline))
                .Set("joinButton", BuildList.Button("Join", offline));

            var lobby = BuildList.Node("Lobby", canvas).transform;
            // Range(1, 4) yields Row1 to Row4; ToArray fixes the rows so that each Select below
            // adds one child per row, and the chip, name and colour arrays share each row's index.
            var rows = Enumerable.Range(1, 4).Select(i => BuildList.Node("Row" + i, lobby)).ToArray();
            view.Set("lobbyContent", lobby.gameObject)
                .Set("rosterRows", rows)
                .Set("rosterColorChips", rows.Select(row => BuildList.Node("Chip", row.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>()).ToArray())
                .Set("rosterNames", rows.Select(row => BuildList.Text("Name", row.transform)).ToArray())
                .Set("rosterColorNames", rows.Select(row => BuildList.Text("Color", row.transform)).ToArray())
                .Set("startButton", BuildList.Button("Start", lobby))
                .Set("leaveButton", BuildList.Button("Leave", lobby));
        }

        /// <summary>
        /// Canvas and CanvasGroup are added with the node, so canvasGroup is read from it;
        /// LoadingScreen is added afterwards and given the group, a Slider and two labels, all
        /// under this node.
        /// </summary>
        private static LoadingScreen LoadingScreen(Transform parent)
        {
            var node = BuildList.Node("LoadingScreen", parent, typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            return node.AddComponent<LoadingScreen>()
                .Set("canvasGroup", node.GetComponent<CanvasGroup>())
                .Set("progress", BuildList.Node("Progress", node.transform, typeof(RectTransform), typeof(Slider)).GetComponent<Slider>())
                .Set("stepLabel", BuildList.Text("Step", node.transform))
                .Set("errorLabel", BuildList.Text("Error", node.transform));
        }
    }
}
