/*
 * Runs two-player combat and HUD scenarios. Alice's Game in this process is driven directly, while
 * Bob's PlayerProcess takes the same kind of commands through Send and Screen. The helpers run
 * Alice's game in small steps while polling Bob's screen or Alice's copy of his player, Other.
 * BobAtTheCombatBay teleports Bob through Alice's F1 panel, Aim and Nudge turn him, and
 * BobRagdolled sends him through the bay's test trigger. Where Bob sees something is compared with
 * Alice's state through SeenBy and the view's camera line.
 */
using System;
using System.Text.RegularExpressions;
using Interaction;
using Physical;
using UnityEngine;
using Xunit;
using static ProjectS.Tests.CoopTests;

namespace ProjectS.Tests
{
    /// <summary>Combat between two players: Alice hosts in this process and Bob joins from a UnityPlayer process; Alice's
    /// F1 panel takes Bob to the combat bay's entrance at (0, 0, -8), facing -z.</summary>
    public class CoopCombatTests
    {
        static (Game alice, PlayerProcess bob) BobAtTheCombatBay()
        {
            var (alice, bob) = AliceHereBobThere();
            // The F1 panel picks the Combat teleport point and Bob, teleports him and closes.
            // Until then runs Alice's game until her copy of Bob is past z -7.9, next to the
            // entrance at -8.
            alice.Do("press F1", "run 0.2", "choose TeleportPoint Combat", "choose Player Bob", "click TeleportSelectedPlayer", "press F1");
            Until(alice, () => Other.transform.position.z < -7.9f);
            return (alice, bob);
        }

        /// <summary>Bob's screen once it shows (or, with <paramref name="shows"/> false, no longer shows) <paramref name="text"/>,
        /// while Alice plays on, for at most 20 seconds.</summary>
        static string Sees(Game alice, PlayerProcess bob, string text, bool shows = true)
        {
            string screen = bob.Screen();
            // Runs up to 200 steps of 0.1 s of Alice's time, about 20 s, reading Bob's screen
            // after each. The loop stops once the text's presence matches shows, and the assertion
            // fails on timeout.
            for (int i = 0; i < 200 && screen.Contains(text) != shows; i++, screen = bob.Screen()) alice.Run(0.1);
            Assert.Equal(shows, screen.Contains(text));
            return screen;
        }

        /// <summary>Bob turns or steps (<paramref name="control"/>, e.g. "Player/Look", at <paramref name="value"/>) a little at a
        /// time, stopping to read his screen, until his prompt shows <paramref name="prompt"/>.</summary>
        static void Nudge(Game alice, PlayerProcess bob, string control, string value, string prompt)
        {
            string screen = bob.Screen();
            // Each of up to 400 steps holds Bob's control for 0.05 s, zeroes it and runs Alice for
            // 0.05 s, about 20 s of her time in all. The prompt is checked on the screen returned
            // with those commands.
            for (int i = 0; i < 400 && !screen.Contains(prompt); i++, alice.Run(0.05))
                screen = bob.Screen($"set {control} {value}", "run 0.05", $"set {control} 0 0");
            Assert.Contains(prompt, screen);
        }

        /// <summary>Bob turns in one frame to look at <paramref name="target"/> from where Alice has his eyes.</summary>
        static void Aim(Game alice, PlayerProcess bob, Vector3 target)
        {
            // The vector runs from Bob's eyes, 1.6 m above where Alice has him, to the target.
            Vector3 to = target - Other.transform.position - Vector3.up * 1.6f;
            // DeltaAngle gives the signed shortest turn, so a turn from 350° to 10° is +20°, not
            // -340°.
            float yaw = Mathf.DeltaAngle(Other.transform.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            // Positive pitch means looking down, the same sign Face uses. A target 1 m below the
            // eyes and 1 m away horizontally gives 45°.
            float pitch = Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            // Both turns are sent as look input scaled by 1/0.12 and held for 0.01 s.
            // FormattableString.Invariant writes the numbers with '.' whatever the current
            // culture.
            bob.Send(FormattableString.Invariant($"set Player/Look {yaw / 0.12f} {(Other.LookPitch - pitch) / 0.12f}"), "run 0.01", "set Player/Look 0 0");
            // Alice's copy of Bob must settle within 0.5° of the wanted pitch, so the next step
            // starts from the new view.
            Until(alice, () => Mathf.Abs(Other.LookPitch - pitch) < 0.5f);
        }

        /// <summary>A living body is ragdolled by the bay's trigger: Bob steps in, turns left to it (or, <paramref name="square"/>,
        /// steps left until it is ahead, his body square to the bay, its arms then hanging free) and presses [F].</summary>
        static NetworkRagdoll BobRagdolled(Game alice, PlayerProcess bob, bool square = false)
        {
            // A 0.2 s step forward brings Bob into the bay. He then turns left at -3, or steps
            // left at -1 when square, until the test-ragdoll prompt shows.
            bob.Send("set Player/Move 0 1", "run 0.2", "set Player/Move 0 0");
            Nudge(alice, bob, square ? "Player/Move" : "Player/Look", square ? "-1 0" : "-3 0", "Prompt: Press [F] — Test ragdoll");
            bob.Send("press Player/SecondaryInteract");
            var ragdoll = Other.GetComponent<NetworkRagdoll>();
            // Pressing [F] ragdolls him, and the helper waits until Alice's copy of him is
            // ragdolled too.
            Until(alice, () => ragdoll.IsRagdolled);
            return ragdoll;
        }

        static int Seconds(string screen)
        {
            // Reads the HUD timer's MM:SS, so Timer: 01:05 gives 65. A screen without a timer
            // leaves the groups empty, and int.Parse throws FormatException.
            var timer = Regex.Match(screen, @"Timer: (\d\d):(\d\d)");
            return int.Parse(timer.Groups[1].Value) * 60 + int.Parse(timer.Groups[2].Value);
        }

        [Fact]
        public void J34_J19_AliceShootsBobDead_BobSpectatesFollowingAlice()
        {
            var (alice, bob) = BobAtTheCombatBay();
            using (alice) using (bob)
            {
                CombatTests.PickUp(alice, "Handgun");
                // Alice stands 3 m to Bob's -x side on the entrance line z -8 and aims 1.2 m up.
                // Three rounds kill him.
                CombatTests.Face(alice, new Vector3(-3f, 0.05f, -8f), new Vector3(0f, 1.2f, -8f));
                for (int i = 0; i < 3; i++) alice.Do("press Player/MainInteract", "run 0.4");
                Assert.True(Other.IsDead);
                Assert.True(Other.GetComponent<NetworkRagdoll>().IsRagdolled);
                // Half a second later Bob's own screen shows spectator mode.
                Assert.Contains("SpectatorText: SPECTATOR", bob.Screen("run 0.5"));
                Vector3 behind = Local.transform.position + new Vector3(0f, 1.9f, -3.4f);
                // After cycling targets, Bob's camera sits at Alice's position offset by (0, 1.9,
                // -3.4) in world axes, written with two decimals as the view prints it.
                Assert.Contains(FormattableString.Invariant($"camera at ({behind.x:F2}, {behind.y:F2}, {behind.z:F2})"), bob.Screen("press Spectator/CycleTarget", "run 1", "view"));
            }
        }

        [Fact]
        public void J35_J36_AliceSawsOffBobsArms_SheSeesHisRagdollThenHimStandingArmless_BobHasNoHandLeftAndHoldsNothing()
        {
            var (alice, bob) = BobAtTheCombatBay();
            using (alice) using (bob)
            {
                CombatTests.PickUp(alice, "Bonesaw");
                var ragdoll = BobRagdolled(alice, bob);
                // Alice stands 2 m to each side of Bob along his right axis, -2 for the left arm
                // and +2 for the right, and holds the saw 1 s on each ragdoll arm.
                foreach (var (arm, side) in new[] { ("LeftArm", -2f), ("RightArm", 2f) })
                {
                    Vector3 at = Other.transform.Find("Ragdoll/" + arm).position;
                    CombatTests.Face(alice, Other.transform.position + Other.transform.right * side + Vector3.up * 0.05f, at);
                    alice.Do("hold Player/MainInteract", "run 1", "release Player/MainInteract");
                }
                // Alice sees Bob's ragdoll body and the arm cut off it in his colour (amber), and not his animated body.
                string lying = alice.Do("view");
                Assert.Matches(@"  Torso at [^\n]*, #F0A33A\r?\n", lying);
                Assert.Matches(@"  DetachedBodyPart at [^\n]*, #F0A33A\r?\n", lying);
                Assert.DoesNotContain("Pelvis at", lying);
                // With both arms cut, Bob has no hands available.
                Assert.Equal(0, Other.GetComponent<InteractionController>().AvailableHands);
                // Once he stands up, Alice steps 2 m off on +z and looks 1 m up his body.
                Until(alice, () => !ragdoll.IsRagdolled);
                CombatTests.Face(alice, Other.transform.position + new Vector3(0f, 0.05f, 2f), Other.transform.position + Vector3.up);
                string standing = alice.Do("run 0.2", "view");
                // Standing, his animated body (Pelvis) is drawn in his colour again, and no
                // EmoteLeftArm or RightLowerArm line appears.
                Assert.Matches(@"  Pelvis at [^\n]*, #F0A33A\r?\n", standing);
                Assert.DoesNotContain("EmoteLeftArm", standing);
                Assert.DoesNotContain("RightLowerArm", standing);
                // At the items bay's entrance Bob looks down at the pistol ahead of him.
                alice.Do("press F1", "run 0.2", "choose TeleportPoint Items", "choose Player Bob", "click TeleportSelectedPlayer", "press F1");
                // He looks down in steps until his prompt says a hand is required, and he still
                // holds nothing.
                Nudge(alice, bob, "Player/Look", "0 -3", "Prompt: A hand is required.");
                Assert.Null(Other.GetComponent<InteractionController>().HeldItem);
            }
        }

        [Fact]
        public void J34_J36_TheDummyAliceShootsDeadLiesOnBobsScreenAsOnHers_AndMovesThereWhenSheDragsIt()
        {
            var (alice, bob) = BobAtTheCombatBay();
            using (alice) using (bob)
            {
                var dummy = Game.Prop<NetworkHealth>("Dummy").transform;
                bob.Send("set Player/Look 0 -100", "run 0.01", "set Player/Look 0 0");
                CombatTests.PickUp(alice, "Handgun");
                CombatTests.Face(alice, new Vector3(0f, 0.05f, -9.8f), new Vector3(0f, 1.15f, -11.4f));
                for (int i = 0; i < 3; i++) alice.Do("press Player/MainInteract", "run 0.4");
                // Alice drops the handgun and waits 1 s; the dead dummy's head must then be below
                // 1 m.
                alice.Do("press Player/ReleaseItem", "run 1");
                var head = dummy.Find("Head");
                Assert.True(head.position.y < 1f);
                // Bob's view places the head within 1 cm of where Alice has it. Once the head is
                // being dragged, the allowed gap widens to 0.2 m.
                Assert.InRange(Vector3.Distance(SeenBy(bob, "Head"), head.position), 0f, 0.01f);
                CombatTests.Face(alice, new Vector3(0f, 0.05f, -9.8f), head.position);
                // With empty hands she grabs the head and walks back 0.5 s, pulling it forward of
                // z -11.
                alice.Do("hold Player/MainInteract", "run 0.2", "set Player/Move 0 -1", "run 0.5", "set Player/Move 0 0");
                Assert.True(head.position.z > -11f);
                Assert.InRange(Vector3.Distance(SeenBy(bob, "Head"), head.position), 0f, 0.2f);
            }
        }

        [Fact]
        public void J33_J35_BobAimsAtTheDeadDummysArmWhereHisViewShowsIt_AndSawsItOff()
        {
            var (alice, bob) = BobAtTheCombatBay();
            using (alice) using (bob)
            {
                var dummy = Game.Prop<NetworkHealth>("Dummy");
                // Bob aims at the Bonesaw, presses MainInteract and steps forward for 0.35 s.
                Aim(alice, bob, Game.Prop<PhysicalItem>("Bonesaw").transform.position);
                bob.Send("press Player/MainInteract", "set Player/Move 0 1", "run 0.35", "set Player/Move 0 0");
                CombatTests.PickUp(alice, "Handgun");
                CombatTests.Face(alice, new Vector3(0f, 0.05f, -9.8f), new Vector3(0f, 1.15f, -11.4f));
                for (int i = 0; i < 3; i++) alice.Do("press Player/MainInteract", "run 0.4");
                alice.Run(1);
                // The arm is read where Bob's own view shows it and checked against Alice's to
                // within 1 cm. Bob then aims there and holds until Alice's dummy shows the LeftArm
                // severed.
                Vector3 arm = SeenBy(bob, "LeftArm");
                Assert.InRange(Vector3.Distance(arm, dummy.transform.Find("LeftArm").position), 0f, 0.01f);
                Aim(alice, bob, arm);
                Sees(alice, bob, "Prompt: Hold [LMB] — Cut");
                bob.Send("hold Player/MainInteract");
                Until(alice, () => dummy.GetComponent<NetworkDismemberment>().IsSevered(DismembermentRegion.LeftArm));
            }
        }

        [Fact]
        public void J36_AliceDragsBobsRagdolledBody_AndBobsCameraRidesItWhereSheHasIt()
        {
            var (alice, bob) = BobAtTheCombatBay();
            using (alice) using (bob)
            {
                BobRagdolled(alice, bob, square: true);
                Transform torso = Other.transform.Find("Ragdoll/Torso");
                // Alice stands behind him, where no arm is between her and his torso, and drags it back with her.
                Vector3 start = torso.position;
                // Alice stands 1.5 m behind him along his forward axis.
                CombatTests.Face(alice, Other.transform.position - Other.transform.forward * 1.5f + Vector3.up * 0.05f, torso.position);
                alice.Do("hold Player/MainInteract", "run 0.2", "set Player/Move 0 -1", "run 1.5", "set Player/Move 0 0");
                // The torso must move more than 0.1 m during 1.5 s of backward walking.
                Assert.True(Vector3.Distance(torso.position, start) > 0.1f);
                // Point reads the camera from Bob's view. It must be within 0.1 m of a point 0.35
                // m above the torso where Alice has it.
                Vector3 camera = Point(bob.Screen("run 0.3", "view"), @"camera at \((\S+), (\S+), (\S+)\)", "Bob's view has no camera.");
                Assert.InRange(Vector3.Distance(camera, torso.position + Vector3.up * 0.35f), 0f, 0.1f);
            }
        }

        [Fact]
        public void J41_J43_J49_BobsHudShowsAlicesPhaseTimerAndPulse()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                // Bob's timer must agree with Alice's to within one second.
                string there = Sees(alice, bob, "Phase: DAY 1  •  SHIFT"), here = alice.Screen();
                Assert.InRange(Seconds(here) - Seconds(there), -1, 1);
                // The pulse warning must appear and then clear on Bob's screen. Advancing the
                // phase from Alice's panel then shows EVALUATION there.
                Sees(alice, bob, "WarningText: ! PULSE !");
                Sees(alice, bob, "PULSE", shows: false);
                alice.Do("press F1", "run 0.2", "click AdvancePhase", "press F1");
                Sees(alice, bob, "•  EVALUATION");
            }
        }

        [Fact]
        public void J50_J51_BobsF1PanelIsReadOnly_AndHisMetricsShowHisRoundTrip()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                string screen = bob.Screen("press F1", "run 0.3");
                // Bob's panel reports the action as unavailable and shows the teleport button
                // disabled.
                Assert.Contains("ActionStatus: Unavailable: Remote players have read-only diagnostics.", screen);
                Assert.Contains("<TeleportSelectedPlayer> TeleportSelectedPlayer (disabled)", screen);
                // The negative lookahead rejects a round trip printed as 0ms, while 0.4ms still
                // matches. The tick must read 30Hz, and Bob is shown as client.
                Assert.Matches(@"RTT (?!0ms)[\d.]+ms   tick 30Hz   client", screen);
            }
        }
    }
}
