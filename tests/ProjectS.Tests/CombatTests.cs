using System.Linq;
using Interaction;
using Physical;
using Player;
using UnityEngine;
using Xunit;

namespace ProjectS.Tests
{
    public class CombatTests
    {
        static NetworkPlayer Local => NetworkPlayer.LivePlayers.Single(p => p.IsLocalPlayer);
        static InteractionController Interactions => Local.GetComponent<InteractionController>();
        static NetworkHealth Dummy => Object.FindObjectsByType<NetworkHealth>(FindObjectsSortMode.None).Single(h => h.name == "Dummy");

        /// <summary>Stands the player at <paramref name="stand"/>, turned and (with the mouse) pitched to look at <paramref name="target"/>.</summary>
        static void Face(Game game, Vector3 stand, Vector3 target)
        {
            Vector3 flat = target - stand;
            flat.y = 0f;
            Local.transform.SetPositionAndRotation(stand, Quaternion.LookRotation(flat));
            float pitch = Mathf.Atan2(stand.y + 1.6f - target.y, flat.magnitude) * Mathf.Rad2Deg - Local.GetComponent<PlayerMotor>().LookPitch;
            game.Do($"set Player/Look 0 {-pitch / 1.2f}", "run 0.15", "set Player/Look 0 0", "run 0.1");
        }

        [Fact]
        public void J36_TheTriggerMakesThePlayerLimpUntilItStandsUp_AndEmptyHandsDragTheDeadDummyUntilLookingAway()
        {
            using var game = Game.InGame();
            var ragdoll = Local.GetComponent<NetworkRagdoll>();
            Face(game, new Vector3(1f, 0.05f, -9f), new Vector3(2.5f, 1.5f, -10f));
            game.Do("press Player/SecondaryInteract", "run 0.5");
            Assert.True(ragdoll.IsRagdolled);
            Assert.True(Local.GetComponent<PlayerMotor>().ExternalInputLocked);
            Assert.Contains("camera at (1.00, 1.50, -9.00)", game.Do("view"));
            game.Run(3);
            Assert.False(ragdoll.IsRagdolled);
            Assert.False(Local.GetComponent<PlayerMotor>().ExternalInputLocked);

            Dummy.ServerKill();
            var stand = new Vector3(0f, 0.05f, -9.8f);
            game.Do("set Player/Move 0 -1", "run 0.5", "set Player/Move 0 0");
            float walked = Local.transform.position.z - stand.z;
            Face(game, stand, new Vector3(0f, 1.15f, -11.4f));
            game.Do("hold Player/MainInteract", "run 0.2", "set Player/Move 0 -1", "run 0.5", "set Player/Move 0 0");
            Assert.IsType<RagdollHandle>(Interactions.ActiveInteraction);
            Assert.InRange(Local.transform.position.z - stand.z, walked * 0.5f, walked * 0.7f);
            Assert.True(Dummy.transform.Find("Torso").position.z > -10.5f);
            game.Do("set Player/Look 0 100", "run 0.1", "set Player/Look 0 0");
            Assert.Null(Interactions.ActiveInteraction);
        }
    }
}
