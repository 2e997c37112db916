/*
 * Plays the combat bay with one Game per test. Each test drives the local player with input
 * commands (press, hold, set, run) and reads back health, ragdoll, dismemberment and held-item
 * state, along with the text of the screen and the view. Face and PickUp are the shared steps:
 * PickUp stands in line with an item, looks at it with Face and presses MainInteract, and
 * CoopCombatTests reuses both. Assertions check state right after a command and again after
 * simulated time, so their numbers depend on the run durations passed to game.Do.
 */
using System.Collections.Generic;
using System.Linq;
using Interaction;
using Perception;
using Physical;
using Player;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static ProjectS.Tests.Game;

namespace ProjectS.Tests
{
    /// <summary>The combat bay's weapons lie on the floor along z = -10 and the dummy stands at (0, 0, -11.5) facing the
    /// entrance; the player stands where a test puts it and looks at a point with the mouse.</summary>
    public class CombatTests
    {
        /// <summary>
        /// Stands 1.6 m in front of the dummy along z and 0.05 m above the floor, like every stand
        /// passed to Face. Torso, LeftArm and Head are aim points on the standing dummy, with
        /// LeftArm 0.32 m to its -x side.
        /// </summary>
        static readonly Vector3 BeforeTheDummy = new Vector3(0f, 0.05f, -9.8f);
        static readonly Vector3 Torso = new Vector3(0f, 1.15f, -11.4f), LeftArm = new Vector3(-0.32f, 1.15f, -11.45f), Head = new Vector3(0f, 1.65f, -11.4f);

        static InteractionController Interactions => Local.GetComponent<InteractionController>();
        /// <summary>
        /// Dummy is looked up through Prop on every use. Bone finds a child of the dummy by name,
        /// so its position follows the parts the ragdoll moves.
        /// </summary>
        static NetworkHealth Dummy => Prop<NetworkHealth>("Dummy");
        static Transform Bone(string name) => Dummy.transform.Find(name);

        /// <summary>Stands the player at <paramref name="stand"/>, turned and (with the mouse) pitched to look at <paramref name="target"/>.</summary>
        internal static void Face(Game game, Vector3 stand, Vector3 target)
        {
            // Only the horizontal part of the line to the target sets the facing; pitch is sent
            // separately as look input.
            Vector3 flat = target - stand;
            flat.y = 0f;
            Local.transform.SetPositionAndRotation(stand, Quaternion.LookRotation(flat));
            // Pitch is measured from eyes 1.6 m above the stand, positive when the target is below
            // them. For BeforeTheDummy and Torso, atan2(1.65 - 1.15, 1.6) ≈ 17.4°. The motor's
            // current LookPitch is subtracted so only the remaining turn is sent.
            float pitch = Mathf.Atan2(stand.y + 1.6f - target.y, flat.magnitude) * Mathf.Rad2Deg - Local.GetComponent<PlayerMotor>().LookPitch;
            // The look input is held at -pitch / 1.2 for 0.15 s, then zeroed with 0.1 s more to
            // settle. With LookPitch 0 in the example above, the input is about -14.5.
            game.Do($"set Player/Look 0 {-pitch / 1.2f}", "run 0.15", "set Player/Look 0 0", "run 0.1");
        }

        internal static void PickUp(Game game, string item)
        {
            // The stand keeps the item's x and sits at z -8.5, 1.5 m from the weapons' row at z
            // -10, so the item lies straight ahead and below the eyes.
            Vector3 at = Prop<PhysicalItem>(item).transform.position;
            Face(game, new Vector3(at.x, 0.05f, -8.5f), at);
            game.Do("press Player/MainInteract", "run 0.4");
            Assert.Equal(item, Interactions.HeldItem.name);
        }

        [Fact]
        public void J30_MainInteractFiresARound_TheDummyTakesDamageWhereItIsHit_ALooseBodyHitIsPushed_AndTheShotIsHeard()
        {
            using var game = Game.InGame();
            var heard = new List<StimulusEmission>();
            // Emitted is a static event, so the handler is removed in finally even when an
            // assertion fails; otherwise later tests in the process would keep adding to this
            // list.
            PerceptionStimulus.Emitted += heard.Add;
            try
            {
                PickUp(game, "Handgun");
                Face(game, BeforeTheDummy, LeftArm);
                // One round at the left arm leaves 66 of the dummy's 100 health. Right after the
                // press, before any time runs, the magazine reads 11 with 36 in reserve.
                Assert.Contains("Prompt: Complete — Fire  11/36", game.Do("press Player/MainInteract", "screen"));
                Assert.Equal(66f, Dummy.Health);
                Assert.Contains(heard, noise => noise.Source.name == "Handgun" && noise.Type.name == "Gunshot");

                Face(game, BeforeTheDummy, Torso);
                game.Do("run 0.1", "press Player/MainInteract", "run 0.4");
                Assert.True(Dummy.IsDead);
                // The torso round killed the dummy. A third round into the dead body pushes its
                // Torso bone past z -11.6, and the count reads 9/36 after three shots from 12.
                game.Do("press Player/MainInteract", "run 0.4");
                Assert.True(Bone("Torso").position.z < -11.6f);
                Assert.Contains("Prompt: Press [LMB] — Fire  9/36", game.Screen());
            }
            finally { PerceptionStimulus.Emitted -= heard.Add; }
        }

        [Fact]
        public void J31_ReloadRefillsTheMagazineFromTheReserve_AFullMagazineIsNotReloaded()
        {
            using var game = Game.InGame();
            PickUp(game, "Handgun");
            var handgun = Interactions.HeldItem.GetComponent<FirearmInteraction>();
            // Reloading a full magazine is refused, so IsReloading stays false.
            game.Do("press Player/Reload", "run 0.1");
            Assert.False(handgun.IsReloading);
            Face(game, BeforeTheDummy, Torso);
            game.Do("press Player/MainInteract", "run 0.4");
            // One shot leaves 11/36, and 0.7 s into the reload the prompt must read between 40%
            // and 59%. After 1.2 s more the magazine is refilled from the reserve: 11 + 1 = 12 and
            // 36 - 1 = 35.
            Assert.Matches(@"Prompt: Reloading  [45]\d%", game.Do("press Player/Reload", "run 0.7", "screen"));
            Assert.Contains("Prompt: Press [LMB] — Fire  12/35", game.Do("run 1.2", "screen"));
        }

        [Fact]
        public void J32_ASwingStrikesAfterItsContactDelay_KnocksAFreeBodyBack_AndASecondSwingWithinTheCooldownIsRefused()
        {
            using var game = Game.InGame();
            PickUp(game, "Machete");
            Face(game, BeforeTheDummy, Torso);
            // Right after the press the swing has not landed, so health is still 100; the blow
            // lands within 0.2 s and kills.
            game.Do("press Player/MainInteract");
            Assert.Equal(100f, Dummy.Health);
            game.Do("run 0.2");
            Assert.True(Dummy.IsDead);
            Vector3 torso = Bone("Torso").position;
            // This press comes 0.3 s after the first swing and is refused, so the Torso does not
            // move. The next press, 0.6 s after the first swing, knocks the torso more than 0.1 m
            // along -z.
            game.Do("run 0.1", "press Player/MainInteract", "run 0.3");
            Assert.Equal(torso, Bone("Torso").position);
            game.Do("press Player/MainInteract", "run 0.3");
            Assert.True(Bone("Torso").position.z < torso.z - 0.1f);
        }

        [Fact]
        public void J33_HoldingMainInteractWithTheBonesawCutsARagdolledLimbOff_TheLivingDummyIsNotRagdolled()
        {
            using var game = Game.InGame();
            PickUp(game, "Bonesaw");
            Face(game, BeforeTheDummy, LeftArm);
            // While the dummy lives, the bonesaw only reports that the body is not ragdolled.
            // After ServerKill, 0.5 s passes before Face aims at where the LeftArm bone now lies.
            Assert.Contains("Prompt: Body is not ragdolled.", game.Screen());
            Dummy.ServerKill();
            game.Do("run 0.5");
            // This stand is 0.8 m to the dummy's -x side, the side of the left arm.
            Face(game, new Vector3(-0.8f, 0.05f, -10.2f), Bone("LeftArm").position);
            Assert.Contains("Prompt: Hold [LMB] — Cut", game.Screen());
            // Half a second into the hold the cut shows 50–59%. Holding 0.6 s more completes it
            // and leaves exactly one DetachedBodyPart in the scene.
            Assert.Matches("Prompt: Holding \\[LMB\\] — Cut 5\\d%", game.Do("hold Player/MainInteract", "run 0.5", "screen"));
            game.Do("run 0.6", "release Player/MainInteract");
            Assert.True(Dummy.GetComponent<NetworkDismemberment>().IsSevered(DismembermentRegion.LeftArm));
            Assert.Single(Object.FindObjectsByType<DetachedBodyPart>(FindObjectsSortMode.None));
        }

        [Fact]
        public void J34_TheDummyDiesRagdolledWithItsAIOff_DropsItsLootOnce_AndDespawnsAfterItsDelay()
        {
            using var game = Game.InGame();
            // The dummy is kept in a local so the same object can still be checked after it
            // despawns.
            var dummy = Dummy;
            PickUp(game, "Handgun");
            Face(game, BeforeTheDummy, Torso);
            game.Do("press Player/MainInteract", "run 0.4", "press Player/MainInteract", "run 0.4");
            Assert.True(dummy.IsDead);
            Assert.True(dummy.GetComponent<NetworkRagdoll>().IsRagdolled);
            Assert.False(dummy.GetComponent<NavMeshAgent>().enabled);
            // Died is subscribed only after the death, so the zero count shows that firing into
            // the dead body does not raise it again.
            int died = 0;
            dummy.Died += () => died++;
            game.Do("press Player/MainInteract", "run 1");
            Assert.Equal(0, died);
            // Exactly one wallet clone must exist, showing the loot dropped once, and it must lie
            // within 2 m of the body.
            var wallet = Assert.Single(PhysicalItem.LiveItems, item => item.name == "Wallet(Clone)");
            Assert.True(Vector3.Distance(wallet.transform.position, dummy.transform.position) < 2f);
            // 19 s more lets the despawn delay pass; Assert.False on the dummy then holds because
            // the object has been destroyed.
            game.Run(19);
            Assert.False(dummy);
        }

        [Fact]
        public void J35_AHeadShotSeversTheFatalHeadAndKills_ItLiesAsADetachedPart_AndASeveredRegionIsNotSeveredAgain()
        {
            using var game = Game.InGame();
            PickUp(game, "Handgun");
            Face(game, BeforeTheDummy, Head);
            game.Do("press Player/MainInteract", "run 0.5");
            var dismemberment = Dummy.GetComponent<NetworkDismemberment>();
            Assert.True(dismemberment.IsSevered(DismembermentRegion.Head));
            Assert.True(dismemberment.HasFatalDismemberment);
            Assert.True(Dummy.IsDead);
            // The severed head lies as a DetachedBodyPart in colour #39B7AD, and no Head line
            // remains in the view.
            string view = game.Do("view");
            Assert.Matches(@"DetachedBodyPart at [^\n]*, #39B7AD\r?\n", view);
            Assert.DoesNotContain("Head at", view);
            // Severing the same region again returns AlreadySevered rather than cutting a second
            // time.
            Assert.Equal(DismembermentResult.AlreadySevered, dismemberment.ServerSeverRegion(DismembermentRegion.Head, Vector3.up));
        }

        [Fact]
        public void APlayerWhoLosesTheHandsTheHeldItemNeedsDropsIt()
        {
            using var game = Game.InGame();
            PickUp(game, "Handgun");
            var body = Local.GetComponent<NetworkDismemberment>();
            // With one arm gone the handgun stays held. Losing the second arm drops it, and the
            // item becomes Free.
            body.ServerSeverRegion(DismembermentRegion.LeftArm, Vector3.up);
            Assert.Equal("Handgun", Interactions.HeldItem.name);
            body.ServerSeverRegion(DismembermentRegion.RightArm, Vector3.up);
            Assert.Null(Interactions.HeldItem);
            Assert.Equal(PhysicalItemState.Free, Prop<PhysicalItem>("Handgun").State);
        }

        [Fact]
        public void J36_TheTriggerMakesThePlayerLimpUntilItStandsUp_AndEmptyHandsDragTheDeadDummyUntilLookingAway()
        {
            using var game = Game.InGame();
            var ragdoll = Local.GetComponent<NetworkRagdoll>();
            PickUp(game, "Handgun");
            // From (1, 0.05, -9) the player looks toward (2.5, 1.5, -10), where SecondaryInteract
            // sets off the bay's ragdoll trigger.
            Face(game, new Vector3(1f, 0.05f, -9f), new Vector3(2.5f, 1.5f, -10f));
            game.Do("press Player/SecondaryInteract", "run 0.5");
            // While ragdolled, the motor's input is locked, the handgun is dropped as a free item
            // and the camera sits at (1.00, 1.50, -9.00). After 3 s the player stands and input
            // unlocks.
            Assert.True(ragdoll.IsRagdolled);
            Assert.True(Local.GetComponent<PlayerMotor>().ExternalInputLocked);
            Assert.Null(Interactions.HeldItem);
            Assert.Equal(PhysicalItemState.Free, Prop<PhysicalItem>("Handgun").State);
            Assert.Contains("camera at (1.00, 1.50, -9.00)", game.Do("view"));
            game.Run(3);
            Assert.False(ragdoll.IsRagdolled);
            Assert.False(Local.GetComponent<PlayerMotor>().ExternalInputLocked);

            Dummy.ServerKill();
            // Half a second of backward walking with free hands gives the reference distance. Both
            // distances are measured from BeforeTheDummy's z, where Face puts the player before
            // the dragged walk.
            game.Do("set Player/Move 0 -1", "run 0.5", "set Player/Move 0 0");
            float walked = Local.transform.position.z - BeforeTheDummy.z;
            Face(game, BeforeTheDummy, Torso);
            // Holding MainInteract with empty hands on the dead torso grabs it and shows the
            // dragging prompt.
            Assert.Contains("Prompt: Dragging body — release [LMB] to stop", game.Do("hold Player/MainInteract", "run 0.2", "screen"));
            game.Do("set Player/Move 0 -1", "run 0.5", "set Player/Move 0 0");
            Assert.IsType<RagdollHandle>(Interactions.ActiveInteraction);
            // While dragging the body, the same 0.5 s walk must cover between 50% and 70% of the
            // free one, and the torso is pulled forward of z -10.5.
            Assert.InRange(Local.transform.position.z - BeforeTheDummy.z, walked * 0.5f, walked * 0.7f);
            Assert.True(Bone("Torso").position.z > -10.5f);
            // A sharp look upward breaks the grip and clears the active interaction.
            game.Do("set Player/Look 0 100", "run 0.1", "set Player/Look 0 0");
            Assert.Null(Interactions.ActiveInteraction);
        }
    }
}
