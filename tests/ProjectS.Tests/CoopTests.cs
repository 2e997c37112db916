/*
 * Sets up LAN co-op sessions between this process's Game and a UnityPlayer process on loopback,
 * and holds the helpers that other test classes import statically. Local, Other and InGame read
 * this process's live player list and active scene, Until polls a condition while advancing a
 * Game, and Point and SeenBy pull coordinates out of printed view text. AliceHereBobThere and
 * BobHereAliceThere play the lobby in a fixed order: host, then join, then wait for identities,
 * then start unless told not to. They return both games for the caller to dispose.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Actors;
using Player;
using PurrNet;
using Session;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ProjectS.Tests
{
    /// <summary>Co-op as the README's LAN section plays it: Alice hosts, Bob joins, Alice starts; one of them plays in
    /// this process, the other in a UnityPlayer process on loopback.</summary>
    public class CoopTests
    {
        /// <summary>
        /// Gives null when no local player is live, and throws if more than one player is local.
        /// </summary>
        internal static NetworkPlayer Local => NetworkPlayer.LivePlayers.SingleOrDefault(p => p.IsLocalPlayer);
        /// <summary>
        /// With exactly two players this is the remote one. It throws if more than one player is
        /// not local.
        /// </summary>
        internal static NetworkPlayer Other => NetworkPlayer.LivePlayers.SingleOrDefault(p => !p.IsLocalPlayer);
        /// <summary>
        /// Requires the gameplay scene, the local player ready to present, and the other player
        /// existing, checked with the implicit Unity bool.
        /// </summary>
        internal static bool InGame => SceneManager.GetActiveScene().name == "SharedPrototypeShowcase" && Local?.IsPresentationReady == true && Other;

        /// <summary>
        /// Advances the game by up to 200 steps of 0.1 s, about 20 s of game time. The condition is
        /// evaluated again for the assertion, so one that turns true on the last step still passes.
        /// </summary>
        internal static void Until(Game game, Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) game.Run(0.1);
            Assert.True(done());
        }

        /// <summary>Alice hosts, Bob joins (and, in the lobby, clicks <paramref name="bobsColour"/>), Alice starts.</summary>
        internal static (Game alice, PlayerProcess bob) AliceHereBobThere(PlayerColorId? bobsColour = null)
        {
            // Real time keeps this host's frames paced with the clock while the other process
            // runs.
            var alice = new Game(realTime: true);
            alice.Do("run 0.5", "type Username Alice", "click Host");
            var bob = new PlayerProcess();
            // The 2 s run after Refresh gives loopback discovery time to list Alice's session
            // before Bob clicks it and joins.
            bob.Send("run 0.5", "type Username Bob", "click Refresh", "run 2", "click Session", "click Join");
            // Start is clicked only once this process knows Bob's identity.
            Until(alice, () => Other?.IdentityReady == true);
            if (bobsColour is PlayerColorId colour)
            {
                // Any colour pick is made, and seen on Alice's side, before Start, so the game
                // begins with it.
                bob.Send("click " + colour);
                Until(alice, () => Other.ColorId == colour);
            }
            alice.Do("click Start");
            Until(alice, () => InGame);
            // Both sides must have reached the scene: Alice's is checked directly, and Bob's
            // through the scene header on his screen.
            Until(alice, () => bob.Screen().Contains("--- screen: SharedPrototypeShowcase ---"));
            return (alice, bob);
        }

        /// <summary>Where Bob's view shows the object of that name, once he has run a moment while Alice's game waits; one with
        /// no colour of its own (a player's body parts, named as the dummy's, show the player's colour).</summary>
        internal static Vector3 SeenBy(PlayerProcess bob, string name)
            => Point(bob.Screen("run 0.1", "view"), $@"(?m)^  {name} at \((\S+), (\S+), (\S+)\)[^#\n]* m\r?$", name + " is not in Bob's view.");

        /// <summary>The point whose three coordinates the first match of <paramref name="pattern"/> in <paramref name="text"/> holds.</summary>
        internal static Vector3 Point(string text, string pattern, string missing)
        {
            // Only the first match is used, and groups 1 to 3 must hold the x, y and z text.
            var at = Regex.Match(text, pattern);
            Assert.True(at.Success, missing);
            // The invariant culture parses "-1.00" with a dot, whatever the machine's culture is.
            float Axis(int i) => float.Parse(at.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(Axis(1), Axis(2), Axis(3));
        }

        /// <summary>
        /// The role names the lobby button Bob clicks before joining. When start is false, both
        /// players are left in the lobby.
        /// </summary>
        internal static (Game bob, PlayerProcess alice) BobHereAliceThere(string role = "Player", bool start = true)
        {
            var alice = new PlayerProcess();
            // The remote host must reach the lobby before Bob's game boots and looks for it.
            Assert.Contains("Status: LAN lobby", alice.Screen("run 0.5", "type Username Alice", "click Host", "run 1"));
            var bob = new Game(realTime: true);
            bob.Do("run 0.5", "type Username Bob", "click " + role, "click Refresh", "run 2", "click Session", "click Join");
            // Both identities must be ready, Bob's own and Alice's as seen by Bob.
            Until(bob, () => Local?.IdentityReady == true && Other?.IdentityReady == true);
            if (!start) return (bob, alice);
            alice.Send("click Start");
            Until(bob, () => InGame);
            return (bob, alice);
        }

        [Fact]
        public void J12_J8_ASpectatorGetsTheRoleTheHostReserved_AndItsNameReachesTheHost()
        {
            // The session is left unstarted so the host's lobby can be checked first.
            var (bob, alice) = BobHereAliceThere("Spectator", start: false);
            using (bob) using (alice)
            {
                Assert.Equal(SessionRole.Spectator, Local.Role);
                string host = alice.Screen("run 0.5");
                // The host's lobby lists Bob with the reserved role, and shows the Observer colour
                // in place of a player colour.
                Assert.Contains("Name: Bob  [Spectator]", host);
                Assert.Contains("Color: Observer", host);
                alice.Send("click Start");
                Until(bob, () => InGame);
                Assert.Contains("SpectatorText: SPECTATOR", bob.Do("run 0.5", "screen"));
            }
        }

        [Fact]
        public void J13_EachSeesTheOtherPlayerMove()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                // Bob walks forward for 1 s, but Alice's game has not yet run, so her first view
                // still lists no player.
                bob.Send("set Player/Move 0 1", "run 1", "set Player/Move 0 0");
                Assert.DoesNotContain("Player at", alice.Do("view"));
                // Alice's game must run until Bob's move arrives and he is past z 3.
                Until(alice, () => Other.transform.position.z > 3f);
                Assert.Contains("Player at (-1.00, ", alice.Do("view"));
                // Before Alice moves, Bob's view does not show her at x -3.00.
                Assert.DoesNotContain("Player at (-3.00", bob.Screen("view"));
                alice.Do("set Player/Move 0 1", "run 2", "set Player/Move 0 0");
                // After Alice walks forward for 2 s, Bob sees her at x -3.00.
                Assert.Contains("Player at (-3.00, ", bob.Screen("run 0.5", "view"));
            }
        }

        [Fact]
        public void J2_J12_J16_BobsLobbyColourIsKeptInTheGame_AndAliceSeesHisBodyInItPointing()
        {
            var (alice, bob) = AliceHereBobThere(PlayerColorId.Violet);
            using (alice) using (bob)
            {
                // The Violet picked in the lobby is still Bob's colour once in the game.
                Until(alice, () => Other.ColorId == PlayerColorId.Violet);
                CombatTests.Face(alice, new Vector3(-3f, 0.05f, -3f), Other.transform.position + Vector3.up);
                // The torso line ends with Bob's colour, which shows his body is drawn in it.
                Assert.Matches(@"  Torso at \(-1\.00, 1\.20, 0\.00\) [^\n]*, #957ACC\r?\n", alice.Do("view"));
                Assert.Contains("Label: Bob (#947ACB", alice.Screen());
                bob.Send("press Player/Mark");
                // Bob's marker reaches Alice's screen first, and then his own screen is checked
                // for it.
                Until(alice, () => alice.Screen().Contains("Marker Label: Bob (#957ACC"));
                Assert.Contains("Marker Label: Bob (#957ACC", bob.Screen());
                // Bob looks down, then points: the arm that Point turns is tilted on Alice's view.
                bob.Send("set Player/Look 0 -200", "run 0.01", "set Player/Look 0 0", "run 0.3",
                    "hold Player/EmoteWheel", "set Player/Look 100 0", "run 0.3", "set Player/Look 0 0", "release Player/EmoteWheel");
                // Holding the emote wheel and moving the look right selects Point when the wheel
                // is released.
                Until(alice, () => Other.CurrentEmote == PlayerEmote.Point);
                // The extra 0.2 s lets the pose settle before the arm is read.
                alice.Run(0.2);
                Assert.Matches(@"  EmoteLeftArm at [^\n]* facing \([-\d.]+, 0\.[1-9]\d, 0\.9\d\)[^\n]*, #957ACC, playing Point\r?\n", alice.Do("view"));
            }
        }

        [Fact]
        public void J17_EachSeesTheOthersMarker()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                bob.Send("press Player/Mark");
                // Each marker must cross the network in one direction, Bob's to Alice and then
                // Alice's to Bob.
                Until(alice, () => alice.Screen().Contains("Marker Label: Bob ("));
                alice.Do("press Player/Mark", "run 0.2");
                Assert.Contains("Marker Label: Alice (", bob.Screen("run 0.5"));
            }
        }

        [Fact]
        public void J44_J45_BobSeesTheNpcsWhereAliceHasThemAsTheyWalkSitLeaveAndFlee()
        {
            var (alice, bob) = AliceHereBobThere();
            using (alice) using (bob)
            {
                BasicActor wanderer = Game.Prop<BasicActor>("Wanderer"), courier = Game.Prop<BasicActor>("Courier");
                var guard = Game.Prop<ActorBrain>("Guard");
                // Compares where Bob sees an NPC with where Alice's host copy has it, within 0.5
                // m.
                void Alike(Component npc) => Assert.InRange(Vector3.Distance(SeenBy(bob, npc.name), npc.transform.position), 0f, 0.5f);
                // The courier must be moving when it is compared, so the check is made while it
                // walks.
                Until(alice, () => courier.Speed > 1f);
                Alike(courier);
                Until(alice, () => wanderer.IsSeated);
                Alike(wanderer);
                // The implicit Unity bool turns false once the courier's object is destroyed, and
                // then Bob's view must drop it too.
                Until(alice, () => !courier);
                Assert.DoesNotContain("Courier at", bob.Screen("run 0.1", "view"));
                // Alice is placed directly at a point beyond the guard and sprints forward, which
                // makes the guard flee.
                Local.transform.position = new Vector3(-3f, 0f, 18f);
                alice.Do("hold Player/Sprint", "set Player/Move 0 1");
                // The guard is compared only once it is in FleeState and moving faster than 1 m/s.
                Until(alice, () => guard.CurrentState is FleeState && guard.Actor.Speed > 1f);
                Alike(guard);
            }
        }

        [Fact]
        public void J10_WhenTheHostQuitsTheJoinerIsBackOnTheMenuWithTheReason()
        {
            var (alice, bob) = AliceHereBobThere();
            using (bob)
            {
                // Only Alice is disposed here, because Bob's game must keep running to show the
                // disconnect.
                alice.Dispose();
                string screen = "";
                // Bob's screen is polled up to 20 times, 0.5 s apart, until a status from the host
                // appears.
                for (int i = 0; i < 20 && !screen.Contains("Status: The host"); i++) screen = bob.Screen("run 0.5");
                Assert.Contains("--- screen: Menu ---", screen);
                Assert.Contains("Status: The host at 127.0.0.1:5000 rejected the connection.", screen);
            }
        }

        [Fact]
        public void J51_AJoinersClockFollowsTheHostsTickAndMeasuresItsRoundTrip()
        {
            // Bob joins without starting, so only the lobby connection drives the clock.
            var (bob, alice) = BobHereAliceThere(start: false);
            using (bob) using (alice)
            {
                var ticks = NetworkManager.main.tickModule;
                // Round-trip time stays at zero until a first measurement arrives.
                Until(bob, () => ticks.rtt > 0);
                Assert.InRange(ticks.rtt, 0.0001, 0.5);
                // Bob's tick is synced to Alice's, which began earlier, so it leads his local tick
                // by more than one tick rate's worth of ticks.
                Assert.True(ticks.syncedPreciseTick - ticks.localTick > ticks.tickRate, "Alice hosted at least a second before Bob joined.");
            }
        }
    }
}
