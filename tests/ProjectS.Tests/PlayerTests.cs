/*
 * Tests the local player in the game scene. Game.InGame provides the running game, and Local,
 * brought in by the static import, is the local player. Tests move the player with Place or with
 * input actions (set, hold, press, release), then check transforms, the "view" text and the
 * screen. Hex formats a colour the way the marker label prints it.
 */
using System.Linq;
using Physical;
using Player;
using UnityEngine;
using Xunit;
using static ProjectS.Tests.Game;

namespace ProjectS.Tests
{
    public class PlayerTests
    {
        /// <summary>
        /// Teleports the player and sets its yaw, with no pitch. Callers run the game afterwards so
        /// the move takes effect.
        /// </summary>
        static void Place(Vector3 position, float yaw)
        {
            Local.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        }

        [Fact]
        public void J13_ThePlayerWalksSprintsTurnsJumpsAndCrouches()
        {
            using var game = Game.InGame();
            // The player spawns with the camera at (-3, 1.6, 0), facing +z.
            Assert.Contains("--- view: camera at (-3.00, 1.60, 0.00) facing (0.00, 0.00, 1.00) ---", game.Do("view"));
            game.Do("set Player/Move 0 1", "run 0.5", "set Player/Move 0 0", "run 0.3");
            float walked = Local.transform.position.z;
            game.Do("hold Player/Sprint", "set Player/Move 0 1", "run 0.5", "set Player/Move 0 0", "release Player/Sprint", "run 0.3");
            // Half a second of walking covers 1.5 to 2.5 m. The same time sprinting must cover at
            // least 0.5 m more than walking did, up to 3.5 m.
            Assert.InRange(walked, 1.5f, 2.5f);
            Assert.InRange(Local.transform.position.z - walked, walked + 0.5f, 3.5f);

            game.Do("set Player/Look 10 0", "run 0.5", "set Player/Look 0 0");
            // Half a second of Look at 10 turns the yaw to 30–40 degrees. The view must report the
            // camera's new forward with a level y.
            Assert.InRange(Local.transform.eulerAngles.y, 30f, 40f);
            Assert.Contains($"facing ({Camera.main.transform.forward.x:0.00}, 0.00, {Camera.main.transform.forward.z:0.00})", game.Do("view"));

            // 0.2 s after the jump starts, the player is above 0.8. After another second, it is
            // back on the ground.
            game.Do("hold Player/Jump", "run 0.2");
            Assert.True(Local.transform.position.y > 0.8f);
            game.Do("release Player/Jump", "run 1");
            Assert.InRange(Local.transform.position.y, -0.1f, 0.1f);
            // Crouch toggles. The first press lowers the camera to 0.5–1.2, and the second
            // restores it to 1.5–1.7.
            game.Do("press Player/Crouch", "run 1");
            Assert.Contains("camera at", game.Do("view"));
            Assert.InRange(Camera.main.transform.position.y, 0.5f, 1.2f);
            game.Do("press Player/Crouch", "run 1");
            Assert.InRange(Camera.main.transform.position.y, 1.5f, 1.7f);
        }

        [Fact]
        public void J14_WalkingIntoTheCratePushesIt_AKinematicBodyIsNotPushed()
        {
            using var game = Game.InGame();
            // Among the bodies named Crate, the one past x 8 is picked.
            var crate = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Single(body => body.name == "Crate" && body.position.x > 8f);
            // Standing at x 8 and facing +x, the crate is straight ahead. The brief downward look
            // brings it into the view at (11, 0.4, 0).
            Place(new Vector3(8f, 0.05f, 0f), 90f);
            Assert.Contains("Crate at (11.00, 0.40, 0.00)", game.Do("set Player/Look 0 -10", "run 0.2", "set Player/Look 0 0", "view"));
            game.Do("set Player/Move 0 1", "run 1", "set Player/Move 0 0", "run 0.5");
            // A second of walking pushes the crate past x 11.5.
            Assert.True(crate.position.x > 11.5f);

            crate.isKinematic = true;
            Vector3 before = crate.position;
            // The player is placed 1.5 m short of the now kinematic crate, at ground height, and
            // walks into it. The crate's position must not change at all.
            Place(crate.position - new Vector3(1.5f, 0.35f, 0f), 90f);
            game.Do("set Player/Move 0 1", "run 1", "set Player/Move 0 0");
            Assert.Equal(before, crate.position);
        }

        [Fact]
        public void J15_ThePlatformCarriesThePlayerStandingOnIt()
        {
            using var game = Game.InGame();
            var platform = Object.FindFirstObjectByType<MovingPlatform>().transform;
            // The player is dropped 0.25 m above the platform and given half a second to land
            // before measuring.
            Place(platform.position + Vector3.up * 0.25f, 90f);
            game.Run(0.5);
            float player = Local.transform.position.z, deck = platform.position.z;
            game.Run(1);
            Assert.True(Mathf.Abs(platform.position.z - deck) > 0.5f);
            // In one second, the player's z change must match the platform's within 0.1. The
            // platform must have moved more than 0.5.
            Assert.InRange(Local.transform.position.z - player, platform.position.z - deck - 0.1f, platform.position.z - deck + 0.1f);
        }

        [Fact]
        public void J16_TheEmoteWheelShowsWhileHeld_AndReleasingSetsTheAimedEmote_OrCancelsWhileMoving()
        {
            using var game = Game.InGame();
            Assert.DoesNotContain("Label: Wave", game.Screen());
            // Holding the wheel and looking up shows its labels.
            string open = game.Do("hold Player/EmoteWheel", "set Player/Look 0 100", "run 0.3", "screen");
            Assert.Contains("Label: Wave", open);
            Assert.Contains("Label: Dance", open);
            game.Do("set Player/Look 0 0", "release Player/EmoteWheel", "run 0.2");
            // Releasing with the last aim straight up sets the emote FromDirection gives for (0,
            // 1). The wheel then closes.
            Assert.Equal(PlayerEmotes.FromDirection(new Vector2(0f, 1f)), Local.CurrentEmote);
            Assert.DoesNotContain("Label: Wave", game.Screen());

            // The wheel is opened again, but the player is moving when it is released, so no emote
            // is set.
            game.Do("run 5", "hold Player/EmoteWheel", "set Player/Look 0 100", "run 0.3", "set Player/Look 0 0", "set Player/Move 0 1", "release Player/EmoteWheel", "run 0.2");
            Assert.Equal(PlayerEmote.None, Local.CurrentEmote);
        }

        [Fact]
        public void J17_MarkPlacesAMarkerInThePlayersColourForFourSeconds()
        {
            using var game = Game.InGame("type Username Alice", "click Coral");
            string screen = game.Do("press Player/Mark", "run 0.2", "screen");
            Assert.Contains("[World]", screen);
            // The label is the name followed by the colour in the Hex format below.
            Assert.Contains("Marker Label: Alice (" + Hex(Local.PlayerColor), screen);
            // After four more seconds, the marker is gone.
            game.Run(4);
            Assert.DoesNotContain("Marker Label", game.Screen());
        }

        [Fact]
        public void J18_TheLocalPlayerHasNoNamePlateOfItsOwn_AndLookingDownSeesItsLegsButNotItsHeadOrTorso()
        {
            using var game = Game.InGame("type Username Alice");
            // The player's own nameplate label is inactive, and its name never shows on the
            // screen.
            Assert.False(Local.GetComponentInChildren<PlayerNameplateView>().transform.Find("Label").gameObject.activeSelf);
            Assert.DoesNotContain("Alice (#", game.Screen());
            // A large downward look for one frame pitches the camera fully down. The legs are in
            // view, but the torso and head are not.
            string view = game.Do("set Player/Look 0 -700", "run 0.01", "set Player/Look 0 0", "run 0.3", "view");
            Assert.Contains("LeftLeg at (-3.12, 0.60, 0.00)", view);
            Assert.DoesNotContain("Torso at", view);
            Assert.DoesNotContain("Head at", view);
        }

        [Fact]
        public void J19_ASpectatorFliesAndKeepsItsVoiceMode_AndAKilledPlayerBecomesOne()
        {
            using (var game = Game.InGame("click Spectator"))
            {
                Assert.Contains("SPECTATOR", game.Screen());
                game.Do("set Spectator/Move 0 1", "hold Spectator/Ascend", "run 0.5", "set Spectator/Move 0 0", "release Spectator/Ascend");
                // Half a second of flying forward while ascending takes the spectator camera past
                // z 3 and above y 4.
                Assert.True(Camera.main.transform.position.z > 3f && Camera.main.transform.position.y > 4f);
                Assert.Contains("Voice: Spatial", game.Do("click SpectatorVoice", "run 0.1", "screen"));
                // The restarted game opens a new solo game, and the Spatial voice mode is still
                // set.
                using var restarted = game.Restart();
                restarted.Do("run 0.5", "click Solo", "run 1", "click Start", "run 2");
                Assert.Contains("Voice: Spatial", restarted.Screen());
            }
            using (var game = Game.InGame())
            {
                Assert.DoesNotContain("SPECTATOR", game.Screen());
                // A local player killed on the server becomes a spectator. NetworkSpectator.Local
                // is then its own component.
                Local.GetComponent<NetworkHealth>().ServerKill();
                game.Run(0.2);
                Assert.Contains("SPECTATOR", game.Screen());
                Assert.Same(NetworkSpectator.Local, Local.GetComponent<NetworkSpectator>());
            }
        }

        /// <summary>
        /// Each channel is scaled to 255 and truncated by the int cast. For example, r 0.5 gives
        /// 127, printed as 7F.
        /// </summary>
        static string Hex(Color c) => $"#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}";
    }
}
