/*
 * Tests single-player item handling in the items bay, with each test booting its own game in a
 * fresh data folder. InTheBay starts a solo game, takes its only player, puts it on the z = 4 line
 * at a chosen x and looks down. From there, StandAt moves the player along the line to face
 * another prop. Tests then press inputs through Game.Do and check the printed prompt lines, the
 * player's hands and slots, and the props' states and positions. Dispose shuts each game down
 * after its test.
 */
using System;
using System.Linq;
using Interaction;
using Physical;
using Player;
using UnityEngine;
using Xunit;
using static ProjectS.Tests.Game;

namespace ProjectS.Tests
{
    /// <summary>The items bay's props stand side by side across x, 1.5 m beyond the line z = 4; a player on that line
    /// looking 45 degrees down faces the prop at its own x.</summary>
    public class ItemsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test boots a separate Game with its
        /// own temporary data path.
        /// </summary>
        readonly Game game = new Game();
        /// <summary>
        /// This is null until InTheBay has run.
        /// </summary>
        InteractionController player;

        public void Dispose() => game.Dispose();

        /// <summary>
        /// Returns the game so a test can chain a call onto it.
        /// </summary>
        Game InTheBay(float x)
        {
            game.Run(0.5);
            game.Do("click Solo", "run 1", "click Start", "run 2");
            // Single fits because a solo game has exactly one live player.
            player = NetworkPlayer.LivePlayers.Single().GetComponent<InteractionController>();
            StandAt(x);
            // Looks down at the prop ahead, then zeroes the look input so the view stops turning.
            game.Do("set Player/Look 0 -375", "set Player/Look 0 0");
            return game;
        }

        void StandAt(float x, float z = 4f)
        {
            // The transform is set directly and the player's height is kept. The default z of 4 is
            // the line that faces the props.
            player.transform.position = new Vector3(x, player.transform.position.y, z);
            // A tenth of a second lets the aim and prompt catch up with the new spot.
            game.Run(0.1);
        }

        /// <summary>
        /// The 0.4 s run gives the pick-up time to finish before the next step.
        /// </summary>
        void PickUp() => game.Do("press Player/MainInteract", "run 0.4");

        [Fact]
        public void J20_AUsableItemShowsItsKeyAndPrompt_ThroughAWallItIsBlocked()
        {
            InTheBay(-3f);
            Assert.Contains("Prompt: Press [LMB] — Pick up", game.Screen());
            StandAt(1f);
            // At x 1 a wall stands between the player and the prop, so the prompt reports Blocked.
            Assert.Contains("Prompt: Blocked.", game.Screen());
            StandAt(2f);
            Assert.Contains("Prompt: Press [LMB] — Grip (needs two)", game.Screen());
        }

        [Fact]
        public void J21_AnInstantUseCompletesAtOnce_AHoldUseShowsProgress_ReleasingEarlyCancels()
        {
            InTheBay(-2f);
            // The fuse's pick-up completes within the frame of the press.
            Assert.Contains("Prompt: Complete — Pick up", game.Do("press Player/MainInteract", "screen"));
            Assert.Equal(Prop<PhysicalItem>("Fuse"), player.HeldItem);
            StandAt(-1f);
            // At the fuse box, a 0.5 s hold on F shows progress on the place prompt.
            Assert.Contains("Prompt: Holding [F] — Place item 5", game.Do("hold Player/SecondaryInteract", "run 0.5", "screen"));
            Assert.Contains("Prompt: Hold [F] — Place item", game.Do("release Player/SecondaryInteract", "screen"));
            // Releasing early resets progress to zero, and the fuse stays in hand with the socket
            // left empty.
            Assert.Equal(0f, player.Progress);
            Assert.Equal(Prop<PhysicalItem>("Fuse"), player.HeldItem);
            Assert.Null(Prop<ItemSocket>("FuseBox").Occupant);
        }

        [Fact]
        public void J22_MainPicksUpAnItem_HeldBeforeTheCamera_FDoesNot_AndAnotherIsRefused()
        {
            InTheBay(-3f);
            // F does nothing here, so only main interact picks up.
            game.Do("press Player/SecondaryInteract", "run 0.4");
            Assert.Null(player.HeldItem);
            PickUp();
            var wrench = Prop<PhysicalItem>("Wrench");
            Assert.Equal(wrench, player.HeldItem);
            Transform camera = Camera.main.transform;
            // The held wrench sits 1.15 m ahead of the camera, within 5 cm.
            Assert.True(Vector3.Distance(camera.position + camera.forward * 1.15f, wrench.transform.position) < 0.05f);
            Assert.Matches(@"Wrench at \(-3\.00, 0\.7\d, 4\.8\d\) .*, 1\.2 m", game.Do("view"));
            StandAt(-2f);
            // A second pick-up with full hands is refused, and the fuse stays Free.
            Assert.Contains("Prompt: Hands are full.", game.Do("press Player/MainInteract", "screen"));
            Assert.Equal(wrench, player.HeldItem);
            Assert.Equal(PhysicalItemState.Free, Prop<PhysicalItem>("Fuse").State);
        }

        [Fact]
        public void J23_ATapDrops_AHoldThrowsFurtherTheLongerTheCharge()
        {
            InTheBay(-3f);
            var wrench = Prop<PhysicalItem>("Wrench");
            PickUp();
            game.Do("press Player/ReleaseItem", "run 0.5");
            Assert.Null(player.HeldItem);
            Assert.Equal(PhysicalItemState.Free, wrench.State);
            // A tap drops the wrench just ahead, with its z between 4.7 and 4.9.
            Assert.InRange(wrench.transform.position.z, 4.7f, 4.9f);

            float Throw(float seconds)
            {
                // Standing 1.5 m short of the wrench's current z lets the look-down aim land on it
                // again, even after an earlier throw.
                StandAt(-3f, wrench.transform.position.z - 1.5f);
                float from = player.transform.position.z;
                PickUp();
                // The player looks up before charging, and the prompt is read while the charge is
                // still held.
                game.Do("set Player/Look 0 375", "set Player/Look 0 0", "hold Player/ReleaseItem", $"run {seconds}");
                string charging = game.Screen();
                // After release, the player looks back down so the next Throw can aim again, and
                // 1.5 s lets the wrench land.
                game.Do("release Player/ReleaseItem", "set Player/Look 0 -375", "set Player/Look 0 0", "run 1.5");
                Assert.Null(player.HeldItem);
                // A 0.45 s charge shows a partial charge on the prompt, and 1.3 s shows MAX.
                Assert.Contains(seconds < 1f ? "Prompt: Holding [G] — Throw 2" : "Prompt: Release [G] — Throw MAX", charging);
                return wrench.transform.position.z - from;
            }
            float near = Throw(0.45f), far = Throw(1.3f);
            // The longer charge must carry more than 2 m further than the short one.
            Assert.True(far > near + 2f, $"thrown {near:0.0} m, then {far:0.0} m");
        }

        [Fact]
        public void J24_SlotsStowDrawAndSwap_AndTheBarShowsKeysAndNames()
        {
            InTheBay(-3f);
            var wrench = Prop<PhysicalItem>("Wrench");
            var fuse = Prop<PhysicalItem>("Fuse");
            PickUp();
            // Slot1 stows the held wrench into slot 0 and empties the hand. The bar shows the four
            // keys, with a name under any key that holds an item.
            string bar = game.Do("press Player/Slot1", "screen");
            Assert.Contains("Key: 1\n  Item: Wrench\n  Key: 2\n  Key: 3\n  Key: 4", bar.Replace("\r", ""));
            Assert.Null(player.HeldItem);
            StandAt(-2f);
            PickUp();
            // Slot2 stows the fuse into slot 1, then Slot1 draws the wrench and leaves slot 0
            // empty.
            game.Do("press Player/Slot2", "press Player/Slot1");
            Assert.Equal((wrench, (PhysicalItem)null, fuse), (player.HeldItem, player.SlotItem(0), player.SlotItem(1)));
            // Drawing slot 1 with the wrench in hand swaps them, so the fuse is drawn and the
            // wrench goes into the free slot 0.
            game.Do("press Player/Slot2");
            Assert.Equal((fuse, wrench, (PhysicalItem)null), (player.HeldItem, player.SlotItem(0), player.SlotItem(1)));
            // One scroll step swaps them back, and the zero set afterward stops further scrolling.
            game.Do("set Player/SlotScroll 1", "set Player/SlotScroll 0");
            Assert.Equal((wrench, (PhysicalItem)null, fuse), (player.HeldItem, player.SlotItem(0), player.SlotItem(1)));
            // Holster stows the held wrench into slot 0, beside the fuse in slot 1.
            bar = game.Do("press Player/Holster", "screen");
            Assert.Equal((null, wrench, fuse), (player.HeldItem, player.SlotItem(0), player.SlotItem(1)));
            Assert.Contains("Key: 1\n  Item: Wrench\n  Key: 2\n  Item: Fuse", bar.Replace("\r", ""));
        }

        [Fact]
        public void J26_HoldingMainInteractDragsTheCabinet_NotWithAFullHand()
        {
            InTheBay(-3f);
            PickUp();
            StandAt(3f);
            var cabinet = Prop<PhysicalItem>("Cabinet");
            // While the wrench is in hand, holding main interact on the cabinet is refused.
            Assert.Contains("Prompt: Hands are full.", game.Do("hold Player/MainInteract", "run 0.2", "screen"));
            Assert.Equal(PhysicalItemState.Free, cabinet.State);
            // Holstering empties the hand so that the drag can start.
            game.Do("release Player/MainInteract", "press Player/Holster", "run 0.3");
            Assert.Contains("Prompt: Dragging — release [LMB] to stop", game.Do("hold Player/MainInteract", "run 0.2", "screen"));
            game.Do("set Player/Move 0 -1", "run 0.5", "set Player/Move 0 0", "run 0.5");
            Assert.Equal(PhysicalItemState.Dragged, cabinet.State);
            // Walking back for 0.5 s pulls the cabinet from 5.5 into the range 3.5 to 4.5.
            Assert.InRange(cabinet.transform.position.z, 3.5f, 4.5f);
            // Releasing main interact ends the drag and sets the cabinet Free again.
            Assert.Contains("Prompt: Hold [LMB] — Drag", game.Do("release Player/MainInteract", "screen"));
            Assert.Equal(PhysicalItemState.Free, cabinet.State);
        }

        [Fact]
        public void J27_TheFuseSnapsIntoItsSocket_TheWrenchDoesNotFit_AnOccupiedSocketRefuses()
        {
            InTheBay(-3f);
            PickUp();
            // The wrench goes into slot 0, so that the fuse can then be picked up at x -2.
            game.Do("press Player/Slot1");
            StandAt(-2f);
            PickUp();
            StandAt(-1f);
            var socket = Prop<ItemSocket>("FuseBox");
            // At the fuse box, drawing the wrench swaps it into the hand, and the socket refuses
            // it.
            Assert.Contains("Prompt: That item does not fit.", game.Do("press Player/Slot1", "run 0.1", "screen"));
            Assert.Equal(Prop<PhysicalItem>("Wrench"), player.HeldItem);
            // Drawing the fuse from slot 2 and holding F for 1.1 s places it.
            game.Do("press Player/Slot2", "run 0.3", "hold Player/SecondaryInteract", "run 1.1", "release Player/SecondaryInteract");
            var fuse = Prop<PhysicalItem>("Fuse");
            Assert.Equal((fuse, PhysicalItemState.Socketed), (socket.Occupant, fuse.State));
            // The fuse snaps exactly to the socket's snap point.
            Assert.Equal(socket.SnapPoint.position, fuse.transform.position);
            Assert.Contains("Prompt: Hold [F] — Remove item", game.Do("run 0.4", "screen"));
            // With the fuse in place, offering the wrench again is refused because the socket is
            // occupied.
            Assert.Contains("Prompt: Socket is occupied.", game.Do("press Player/Slot1", "run 0.1", "screen"));
        }

        [Fact]
        public void J28_EachShotWearsThePistol_WornOutItRefusesUntilAReload()
        {
            // At x 0 the player faces the pistol, and picking it up shows 12 rounds loaded and 36
            // spare.
            InTheBay(0f);
            PickUp();
            var condition = Prop<ItemCondition>("Pistol");
            var pistol = Prop<FirearmInteraction>("Pistol");
            Assert.Contains("Prompt: Press [LMB] — Fire  12/36", game.Screen());
            for (int shot = 1; shot <= 3; shot++)
            {
                game.Do("press Player/MainInteract", "run 0.4");
                // Durability falls by 5 with each shot: 10, then 5, then 0.
                Assert.Equal(15f - 5f * shot, condition.Durability);
            }
            Assert.Contains("Prompt: Worn out. Reload to clear", game.Do("press Player/MainInteract", "run 0.4", "screen"));
            // The fourth press fires nothing, so 12 - 3 = 9 rounds remain.
            Assert.Equal(9, pistol.Rounds);
            game.Do("press Player/Reload", "run 2");
            Assert.True(condition.IsUsable);
            // Reloading for 2 s clears the wear and refills to 12 from the spare rounds, which
            // leaves 36 - 3 = 33.
            Assert.Contains("Prompt: Press [LMB] — Fire  12/33", game.Screen());
        }

        [Fact]
        public void J29_TheNotesTitleAndBodyAreOnTheScreen()
        {
            // At x 4 the player faces the notes, and their title and body appear on the screen.
            string screen = InTheBay(4f).Screen();
            Assert.Contains("Title: Shift notes", screen);
            Assert.Contains("Body: The fuse goes in the box. Reload the pistol when it jams.", screen);
        }
    }
}
