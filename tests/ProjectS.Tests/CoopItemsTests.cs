/*
 * Runs two-player item, beam, cabinet, workable and voice scenarios across this process and a
 * UnityPlayer process. Each test opens a session with a CoopTests helper, moves a player to a bay
 * entrance with ToBay, then sends inputs as command strings: Alice's through Game.Do or Run, Bob's
 * through PlayerProcess.Send. Results are checked two ways: on component state in this process's
 * scene, and on the screen or view text that each process prints. This process's game only
 * advances inside Run or Do, so the waiting helpers keep Alice's game ticking between reads of
 * Bob's screen.
 */
using System.Linq;
using Debugging;
using Gameplay;
using Interaction;
using Physical;
using Player;
using UnityEngine;
using Xunit;
using static ProjectS.Tests.CoopTests;
using static ProjectS.Tests.Game;

namespace ProjectS.Tests
{
    /// <summary>Items, the beam, the workable and voice between two processes, as the README's LAN section plays them:
    /// Alice's F1 panel takes a player to a bay's entrance; from there each walks to a prop and looks at it.</summary>
    public class CoopItemsTests
    {
        /// <summary>
        /// Walk takes two axis values appended by each caller. Every use of LookDown is later
        /// followed by a zero look input, so the view turns once and then stops turning.
        /// </summary>
        const string Walk = "set Player/Move", LookDown = "set Player/Look 0 -375";

        /// <summary>
        /// Teleports a player with Alice's F1 debug panel, so it needs Alice to be this process's
        /// Game. It returns only once the teleport has arrived in this process.
        /// </summary>
        static void ToBay(Game alice, string player, string bay)
        {
            // The panel can only choose a player that this process already lists as live.
            Until(alice, () => NetworkPlayer.LivePlayers.Any(p => p.Username == player));
            // The short run lets the panel come up before the choices are made, and the second F1
            // toggles the panel again before any walking starts.
            alice.Do("press F1", "run 0.2", "choose Player " + player, "choose TeleportPoint " + bay, "click TeleportSelectedPlayer", "press F1");
            // Single throws if the name is missing or belongs to more than one live player.
            Transform moved = NetworkPlayer.LivePlayers.Single(p => p.Username == player).transform;
            Vector3 entrance = Prop<DebugTeleportPoint>(bay).transform.position;
            // The entrance is compared at the player's own height, so only x and z count. For
            // example, an entrance at (1, 0, 2) and a player at (1, 0.9, 2.03) are 0.03 apart,
            // which passes.
            Until(alice, () => Vector3.Distance(moved.position, new Vector3(entrance.x, moved.position.y, entrance.z)) < 0.05f);
        }

        /// <summary>Bob's screen once it shows <paramref name="text"/>, while Alice's game runs on.</summary>
        static string BobSees(Game alice, PlayerProcess bob, string text)
        {
            // Starting empty makes the loop read Bob's screen at least once.
            string screen = "";
            // There are at most 20 reads, 0.2 s of Alice's game apart, which is about 4 s before
            // the assertion fails.
            for (int i = 0; i < 20 && !screen.Contains(text); i++) { alice.Run(0.2); screen = bob.Screen(); }
            Assert.Contains(text, screen);
            // The last screen is returned so the caller can check more lines of it.
            return screen;
        }

        static void BothSee(Game alice, PlayerProcess bob, string pattern)
        {
            // Alice runs 0.2 s first so her view reflects the latest state. The pattern is a
            // regular expression checked against each process's own view.
            Assert.Matches(pattern, alice.Do("run 0.2", "view"));
            Assert.Matches(pattern, bob.Screen("view"));
        }

        [Fact]
        public void J20_J22_J21_BobPicksUpTheFuseAndHoldsItIntoTheBox_AliceSeesItMove()
        {
            var (alice, bob) = AliceHereBobThere();
            // Disposing shuts down both games, even when an assertion throws.
            using (alice) using (bob)
            {
                // The fuse is Alice's copy, because the state checks below read this process's
                // scene.
                var fuse = Prop<PhysicalItem>("Fuse");
                ToBay(alice, "Bob", "Items");
                // From the entrance Bob steps forward, then left for 0.5 s, stops, and looks down
                // at the fuse.
                bob.Send(Walk + " 0 1", "run 0.25", Walk + " -1 0", "run 0.5", Walk + " 0 0", LookDown, "run 0.01", "set Player/Look 0 0");
                BobSees(alice, bob, "Prompt: Press [LMB] — Pick up");
                bob.Send("press Player/MainInteract");
                // Other is Bob's player as this process sees it, so the fuse must sit at his carry
                // point within 5 cm.
                Until(alice, () => fuse.State == PhysicalItemState.Carried
                    && Vector3.Distance(fuse.transform.position, Other.GetComponent<InteractionController>().CarryPosition) < 0.05f);
                // The regex lets x lie anywhere from -1.00 to -2.99, but pins the carried height
                // at 0.79.
                BothSee(alice, bob, @"Fuse at \(-[12]\.\d\d, 0\.79, 4\.\d\d\)");

                // Stepping right brings Bob before the fuse box, and holding F for 0.5 s places
                // the fuse there.
                bob.Send(Walk + " 1 0", "run 0.25", Walk + " 0 0", "run 0.2", "hold Player/SecondaryInteract", "run 0.5");
                BobSees(alice, bob, "Prompt: Holding [F] — Place item");
                Until(alice, () => fuse.State == PhysicalItemState.Socketed);
                // Once socketed, the fuse sits at one exact point in both views.
                BothSee(alice, bob, @"Fuse at \(-1\.00, 0\.40, 5\.50\)");
            }
        }

        [Fact]
        public void J24_J23_BobStowsAndDrawsTheWrench_ThenThrowsIt_AliceSeesItGoAndFly()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                var wrench = Prop<PhysicalItem>("Wrench");
                var hands = Other.GetComponent<InteractionController>();
                ToBay(alice, "Bob", "Items");
                // The left walk is 0.75 s here instead of the fuse's 0.5 s, which takes Bob
                // further left, to the wrench.
                bob.Send(Walk + " 0 1", "run 0.25", Walk + " -1 0", "run 0.75", Walk + " 0 0", LookDown, "run 0.01", "set Player/Look 0 0");
                BobSees(alice, bob, "Prompt: Press [LMB] — Pick up");
                bob.Send("press Player/MainInteract");
                Until(alice, () => hands.HeldItem == wrench);
                bob.Send("press Player/Slot1");
                // The implicit Unity bool on HeldItem is false when nothing is held, so this waits
                // until the wrench has left the hand for slot 0.
                Until(alice, () => hands.SlotItem(0) == wrench && !hands.HeldItem);
                // Removing carriage returns lets the expected newline match either line ending.
                Assert.Contains("Key: 1\n  Item: Wrench", BobSees(alice, bob, "Item: Wrench").Replace("\r", ""));
                // A stowed item no longer appears in Alice's view.
                Assert.DoesNotContain("Wrench at", alice.Do("run 0.2", "view"));

                bob.Send("press Player/Slot1");
                Until(alice, () => hands.HeldItem == wrench);
                BothSee(alice, bob, @"Wrench at \(-[23]\.\d\d, 0\.79, 4\.\d\d\)");
                // Bob looks up, charges the throw by holding release for 1.2 s, then lets go.
                bob.Send("set Player/Look 0 375", "run 0.01", "set Player/Look 0 0", "hold Player/ReleaseItem", "run 1.2", "release Player/ReleaseItem");
                // Waiting for the rigidbody to sleep ensures the wrench has landed before its
                // position is read.
                Until(alice, () => wrench.State == PhysicalItemState.Free && wrench.GetComponent<Rigidbody>().IsSleeping());
                // The landing z of 10.00 to 11.99, measured from a pickup near z 4, shows that the
                // throw carried.
                BothSee(alice, bob, @"Wrench at \(-[23]\.\d\d, 0\.05, 1[01]\.\d\d\)");
            }
        }

        [Fact]
        public void J25_TheBeamStaysWithOneGrip_AndMovesWithBoth()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                var beam = Prop<PhysicalItem>("Beam");
                ToBay(alice, "Bob", "Items");
                // The rightward walk of 0.6 s brings Bob to the beam.
                bob.Send(Walk + " 0 1", "run 0.25", Walk + " 1 0", "run 0.6", Walk + " 0 0", LookDown, "run 0.01", "set Player/Look 0 0");
                BobSees(alice, bob, "Prompt: Press [LMB] — Grip (needs two)");
                ToBay(alice, "Alice", "Items");
                // Alice stops 0.4 s to the right. The prompt is read right after this, with no
                // extra run.
                alice.Do(Walk + " 0 1", "run 0.25", Walk + " 1 0", "run 0.4", Walk + " 0 0", LookDown, "set Player/Look 0 0");
                Assert.Contains("Prompt: Press [LMB] — Grip (needs two)", alice.Screen());

                // Alice grips alone and walks back and forth to try to move the beam.
                alice.Do("press Player/MainInteract", "run 0.3", Walk + " 0 -1", "run 0.3", Walk + " 0 1", "run 0.3", Walk + " 0 0");
                Assert.Equal((PhysicalItemState.CoCarried, 1), (beam.State, beam.HolderCount));
                // With one grip the beam stays CoCarried at its exact starting point, so a lone
                // holder does not move it.
                Assert.Equal(new Vector3(1.5f, 0.1f, 5.6f), beam.transform.position);

                bob.Send("press Player/MainInteract");
                // Bob's grip makes two holders, and after that both walks can move the beam.
                Until(alice, () => beam.HolderCount == 2);
                bob.Send(Walk + " 0 -1", "run 0.5", Walk + " 0 0");
                alice.Do(Walk + " 0 -1", "run 0.5", Walk + " 0 0", "run 0.5");
                // Walking back for 0.5 s each brings the beam's z down into 2.5 to 3.5, and the
                // view shows it raised to a height of 0.7x.
                Assert.InRange(beam.transform.position.z, 2.5f, 3.5f);
                BothSee(alice, bob, @"Beam at \(\d\.\d\d, 0\.7\d, [23]\.\d\d\)");
            }
        }

        [Fact]
        public void J26_BobJoinsAlicesDragOfTheCabinet_AndLettingGoLeavesHerDragging()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                var cabinet = Prop<PhysicalItem>("Cabinet");
                ToBay(alice, "Alice", "Items");
                // Alice walks to the cabinet and holds main interact, which starts a one-holder
                // drag before Bob joins.
                alice.Do(Walk + " 1 0", "run 0.75", Walk + " 0 1", "run 0.25", Walk + " 0 0", LookDown, "set Player/Look 0 0", "hold Player/MainInteract", "run 0.3");
                Assert.Equal((PhysicalItemState.Dragged, 1), (cabinet.State, cabinet.HolderCount));
                ToBay(alice, "Bob", "Items");
                // Bob comes at the cabinet from another side and turns left and down to face it.
                bob.Send(Walk + " 1 0", "run 1", Walk + " 0 1", "run 0.69", Walk + " 0 0", "set Player/Look -750 -280", "run 0.01", "set Player/Look 0 0");
                BobSees(alice, bob, "Prompt: Hold [LMB] — Drag");

                bob.Send("hold Player/MainInteract", "run 1");
                // Bob's hold adds a second holder to Alice's drag instead of starting a new one.
                Until(alice, () => cabinet.HolderCount == 2);
                BobSees(alice, bob, "Prompt: Dragging — release [LMB] to stop");
                bob.Send("release Player/MainInteract");
                // Releasing removes only Bob, and the state staying Dragged shows that Alice still
                // drags.
                Until(alice, () => cabinet.HolderCount == 1);
                Assert.Equal(PhysicalItemState.Dragged, cabinet.State);
            }
        }

        [Fact]
        public void J38_AliceAndBobWorkTheWorkableTwiceAsFastAsOne()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                var workable = Prop<Workable>("Workable");
                ToBay(alice, "Bob", "Stations");
                // Both players are sent to the Stations bay, and each walks to the workable by a
                // different path.
                bob.Send(Walk + " -1 0", "run 0.5", Walk + " 0 1", "run 0.4", Walk + " 0 0");
                BobSees(alice, bob, "Prompt: Hold [F] — Work");
                ToBay(alice, "Alice", "Stations");
                // Alice also turns left to face the workable.
                alice.Do(Walk + " -1 0", "run 0.3", Walk + " 0 1", "run 0.4", Walk + " 0 0", "set Player/Look -250 0", "set Player/Look 0 0");
                Assert.Contains("Prompt: Holding [F] — Work", alice.Do("hold Player/SecondaryInteract", "run 0.5", "screen"));

                bob.Send("hold Player/SecondaryInteract");
                // Progress is sampled only after both holders count, so the gain below covers
                // two-user work alone.
                Until(alice, () => workable.ActiveUsers == 2);
                float before = workable.Progress;
                alice.Run(0.6);
                Assert.InRange(workable.Progress - before, 0.35f, 0.45f);
                Until(alice, () => workable.IsComplete);
                // Completion must show on both screens, Alice's here and Bob's through BobSees.
                Assert.Contains("Prompt: Complete", alice.Screen());
                BobSees(alice, bob, "Prompt: Complete");
            }
        }

        [Fact]
        public void J47_AlicesPushToTalkReachesBob_HisRosterAndHerNamePlateShowHerSpeaking()
        {
            // The roles are reversed here: Bob plays in this process and listens, and Alice speaks
            // from the other process.
            var (bob, alice) = BobHereAliceThere();
            using (bob) using (alice)
            {
                // Bob turns toward Alice. Her name plate shows a colour and her distance, and this
                // first colour is the one that must change.
                Assert.Contains("Label: Alice (#39B7AD, 2.1 m)", bob.Do("set Player/Look -750 0", "set Player/Look 0 0", "run 0.3", "screen"));
                // Alice holds push-to-talk while a test tone is fed to her microphone.
                alice.Send("hold Player/PushToTalk", "mic 220 0.5 2");
                // Other is Alice as Bob's process sees her, and her voice provider must report
                // speaking.
                Until(bob, () => Other.GetComponent<Voice.PurrNetVoiceProvider>().IsSpeaking);
                string screen = bob.Do("run 0.5", "screen");
                Assert.Contains("RosterText: ● Alice", screen);
                Assert.Contains("Alice | REMOTE | SPEAKING", screen);
                // While she speaks, the name plate colour differs from the one read before.
                Assert.Contains("Label: Alice (#54C6FE, 2.1 m)", screen);
            }
        }
    }
}
