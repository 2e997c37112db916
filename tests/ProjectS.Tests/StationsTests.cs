/*
 * Drives the interactable props of the stations bay in a live game: a door, a locked door with its
 * key, a hold-to-work workable, a workstation seat, a hiding locker and the safety switch. Each
 * test faces a prop by its z through Face. It then checks the prompt text on the screen dump and
 * the state of the prop's component found with Prop. The static import of Game supplies Local and
 * Prop.
 */
using System.Linq;
using Debugging;
using Gameplay;
using Interaction;
using Perception;
using Player;
using UnityEngine;
using Xunit;
using static ProjectS.Tests.Game;

namespace ProjectS.Tests
{
    public class StationsTests
    {
        /// <summary>
        /// A property, so it reads the local player's controller afresh on each use.
        /// </summary>
        static InteractionController Interactions => Local.GetComponent<InteractionController>();

        /// <summary>Stands the player at the entrance side of the stations bay, facing the prop at <paramref name="z"/> (-x).</summary>
        static void Face(Game game, float z)
        {
            // The x of -9.6 and yaw of -90 face the props along -x. The 0.2 s run gives the game
            // time to pick up the new target before the prompt is read.
            Local.transform.SetPositionAndRotation(new Vector3(-9.6f, 0.05f, z), Quaternion.Euler(0f, -90f, 0f));
            game.Run(0.2);
        }

        [Fact]
        public void J37_FOpensAndClosesTheDoor_TheLockedDoorNeedsItsKey()
        {
            using var game = Game.InGame();
            var door = Prop<Door>("Door");
            Face(game, -6f);
            Assert.Contains("Prompt: Press [F] — Open", game.Screen());
            // One press with 0.6 s to swing flips the prompt to Close. The leaf's logged pose and
            // the acoustic occluder in the door's children both reflect the open state.
            Assert.Contains("Prompt: Press [F] — Close", game.Do("press Player/SecondaryInteract", "run 0.6", "screen"));
            Assert.True(door.IsOpen);
            Assert.Contains("Leaf at (-11.00, 1.00, -6.00) facing (1.00, 0.00, -0.09)", game.Do("view"));
            Assert.True(door.GetComponentInChildren<AcousticOccluder>().IsOpen);
            game.Do("press Player/SecondaryInteract", "run 0.6");
            Assert.False(door.IsOpen);

            Face(game, -4f);
            // Pressing at the locked door without the key opens nothing and only shows the locked
            // prompt.
            Assert.Contains("Prompt: Locked — you need the key.", game.Do("press Player/SecondaryInteract", "run 0.6", "screen"));
            var locked = Prop<Door>("LockedDoor");
            Assert.True(locked.IsLocked);

            // The player stands beside the key, pitches the view by -375, presses MainInteract to
            // take it, and pitches back by 375, ending up holding the item named Key.
            Local.transform.position = new Vector3(-8.45f, 0f, -4.8f);
            game.Do("set Player/Look 0 -375", "set Player/Look 0 0", "press Player/MainInteract", "run 0.4", "set Player/Look 0 375", "set Player/Look 0 0");
            Assert.Equal("Key", Interactions.HeldItem.name);
            Face(game, -4f);
            // With the key held the locked door asks for a hold. 0.5 s in, the prompt shows it is
            // being held, and 1.1 s of holding in all unlocks it.
            Assert.Contains("Prompt: Hold [F] — Unlock", game.Screen());
            Assert.Contains("Prompt: Holding [F] — Unlock", game.Do("hold Player/SecondaryInteract", "run 0.5", "screen"));
            game.Do("run 0.6", "release Player/SecondaryInteract", "run 0.2");
            Assert.False(locked.IsLocked);
            // Once unlocked, the same single press that works the plain door opens it.
            game.Do("press Player/SecondaryInteract", "run 0.2");
            Assert.True(locked.IsOpen);
        }

        [Fact]
        public void J38_HoldingFWorksTheWorkable_ReleasingKeepsTheProgress_AndTheResetMakesItWorkableAgain()
        {
            using var game = Game.InGame();
            var workable = Prop<Workable>("Workable");
            Face(game, -2f);
            // One second of holding gives a progress between 0.25 and 0.4, and releasing does not
            // clear it.
            Assert.Contains("Prompt: Holding [F] — Work 3", game.Do("hold Player/SecondaryInteract", "run 1", "screen"));
            game.Do("release Player/SecondaryInteract", "run 0.2");
            Assert.InRange(workable.Progress, 0.25f, 0.4f);
            // Another 2.2 s, 3.2 s in total, completes the workable. Then 1.2 s later it resets
            // itself to not complete with zero progress.
            game.Do("hold Player/SecondaryInteract", "run 2.2", "release Player/SecondaryInteract");
            Assert.True(workable.IsComplete);
            Assert.Contains("Complete", game.Screen());
            game.Run(1.2);
            Assert.False(workable.IsComplete);
            Assert.Equal(0f, workable.Progress);
        }

        [Fact]
        public void J39_TheWorkstationSeatsThePlayerWithTheCameraAtItsAnchor_AndFLeaves()
        {
            using var game = Game.InGame();
            var workstation = Prop<Workstation>("Workstation");
            Face(game, 0f);
            // One press seats the player, and the prompt then offers leaving.
            Assert.Contains("Prompt: Press [F] — Leave station", game.Do("press Player/SecondaryInteract", "run 1", "screen"));
            Assert.Same(workstation, Interactions.CurrentWorkstation);
            // The player sits within 1 cm of the seat anchor and the main camera within 5 cm of
            // the camera anchor.
            Assert.True(Vector3.Distance(workstation.SeatAnchor.position, Local.transform.position) < 0.01f);
            Assert.True(Vector3.Distance(workstation.CameraAnchor.position, Camera.main.transform.position) < 0.05f);
            Assert.True(Local.GetComponent<PlayerMotor>().ExternalInputLocked);
            Vector3 seated = Local.transform.position;
            // Move input for 0.3 s while seated shifts the player less than 1 cm, because the
            // motor's external input lock is on.
            game.Do("set Player/Move 0 1", "run 0.3", "set Player/Move 0 0");
            Assert.True(Vector3.Distance(seated, Local.transform.position) < 0.01f);

            // A second press leaves. The current station clears, the seat is free and the motor
            // lock is released.
            game.Do("press Player/SecondaryInteract", "run 0.3");
            Assert.Null(Interactions.CurrentStation);
            Assert.False(workstation.IsOccupied);
            Assert.False(Local.GetComponent<PlayerMotor>().ExternalInputLocked);
        }

        [Fact]
        public void J40_TheLockerHidesThePlayerFromPerception_AndLeavingRevealsIt()
        {
            using var game = Game.InGame();
            Face(game, 4f);
            Assert.Contains("Prompt: Press [F] — Hide", game.Screen());
            // Pressing hides the player, and perception then treats them as concealed. The camera
            // moves to the locker at x -11.45.
            Assert.Contains("Prompt: Press [F] — Leave hiding place", game.Do("press Player/SecondaryInteract", "run 0.5", "screen"));
            Assert.True(PerceptionConcealment.IsConcealed(Local.gameObject));
            Assert.Contains("camera at (-11.45, 1.60, 4.00)", game.Do("view"));
            // Leaving clears the concealment and the current station.
            game.Do("press Player/SecondaryInteract", "run 0.3");
            Assert.False(PerceptionConcealment.IsConcealed(Local.gameObject));
            Assert.Null(Interactions.CurrentStation);
        }

        [Fact]
        public void TheSafetySwitchTogglesItsState()
        {
            using var game = Game.InGame();
            var safety = Prop<PrototypeStateToggleInteraction>("SafetySwitch");
            Face(game, 6f);
            Assert.Contains("Prompt: Press [F] — Enable safety", game.Screen());
            // After one press the prompt offers the opposite action, and the value is held by the
            // ObjectiveState on the switch.
            Assert.Contains("Prompt: Press [F] — Disable safety", game.Do("press Player/SecondaryInteract", "run 0.5", "screen"));
            Assert.True(safety.GetComponent<ObjectiveState>().Value);
        }
    }
}
