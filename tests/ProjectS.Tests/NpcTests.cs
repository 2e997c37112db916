/*
 * Tests NPCs in the game scene. InTheGame starts a solo lobby, clicks Start, and takes the first
 * ActorBrain found as the guard. Watch steps the game one 1/60 s frame at a time, and Apart gives
 * horizontal distance. Most tests collect what the guard senses by subscribing to
 * PerceptionSensor.Observed, then check the sense, source, severity and the guard's state changes.
 * The last test calls the stimulus cooldown directly, without a game.
 */
using System.Collections.Generic;
using System.Linq;
using Actors;
using Perception;
using Physical;
using Player;
using UnityEngine;
using Xunit;

namespace ProjectS.Tests
{
    public class NpcTests
    {
        static Game InTheGame(out ActorBrain guard)
        {
            var game = new Game();
            game.Run(0.5);
            // Nothing runs after Start, so each test advances the game itself.
            game.Do("click Solo", "run 1", "click Start");
            guard = Object.FindFirstObjectByType<ActorBrain>();
            return game;
        }

        /// <summary>Runs frame by frame, up to <paramref name="seconds"/> or until <paramref name="done"/>.</summary>
        static void Watch(Game game, double seconds, System.Func<bool> done)
        {
            // The condition is checked before every frame, so it can stop the loop on the first
            // frame. At 60 s, that is about 3600 frames at most.
            for (double t = 0; t < seconds && !done(); t += 1.0 / 60) game.Run(1.0 / 60);
        }

        /// <summary>
        /// Projecting onto the ground plane drops height. For example, an offset of (3, 2, 4) gives
        /// 5.
        /// </summary>
        static float Apart(Component a, Component b) => Vector3.ProjectOnPlane(a.transform.position - b.transform.position, Vector3.up).magnitude;

        [Fact]
        public void J44_TheWandererSitsAndWaitsAtItsPoints_TheCourierRunsItsRouteAndLeaves()
        {
            using var game = InTheGame(out _);
            var wanderer = Object.FindFirstObjectByType<Wanderer>().GetComponent<BasicActor>();
            var courier = Object.FindFirstObjectByType<ActorTaskDemo>().GetComponent<BasicActor>();
            var points = Object.FindObjectsByType<PointOfInterest>(FindObjectsSortMode.None).ToDictionary(p => p.name);
            var courierTasks = new List<ActorTaskType>();
            // seated and waited add each frame's deltaTime only while the wanderer is at the chair
            // or table. height keeps the largest absolute y seen.
            float seated = 0f, waited = 0f, height = 0f;
            Watch(game, 60, () =>
            {
                height = Mathf.Max(height, Mathf.Abs(wanderer.transform.position.y));
                if (wanderer.IsSeated && Apart(wanderer, points["Chair"]) < 0.01f) seated += Time.deltaTime;
                if (wanderer.CurrentTask == ActorTaskType.Wait && Apart(wanderer, points["Table"]) < 0.3f) waited += Time.deltaTime;
                // Once the courier has left, its object compares as false, so recording stops.
                // Tasks are added only when they change, so the list is the order of distinct
                // tasks.
                if (courier && courierTasks.LastOrDefault() != courier.CurrentTask)
                {
                    courierTasks.Add(courier.CurrentTask);
                    if (courier.CurrentTask == ActorTaskType.LookAt) Assert.True(Apart(courier, points["RoutePoint"]) < 0.3f);
                }
                // Finish early once the courier is gone and the wanderer has spent a second seated
                // and a second waiting.
                return !courier && seated >= 1f && waited >= 1f;
            });
            Assert.True(seated >= 1f && waited >= 1f, $"seated {seated} s, waited {waited} s");
            Assert.True(height < 0.01f, $"off the ground by {height} m");
            Assert.Equal(new[] { ActorTaskType.GoTo, ActorTaskType.LookAt, ActorTaskType.Flee, ActorTaskType.Leave }, courierTasks);
            Assert.False(courier);
        }

        [Fact]
        public void J45_TheGuardInvestigatesASprintFleesWhenAlarmedCalmsDownAndIsUnableWhenKilled()
        {
            using var game = InTheGame(out var guard);
            // The player is placed near the guard, then given a second to settle before tracking
            // starts.
            NetworkPlayer.LivePlayers.Single().transform.position = new Vector3(-3f, 0f, 18f);
            game.Run(1);
            var states = new List<string> { guard.CurrentState.GetType().Name };
            // Records the guard's state type name each time it changes. It always returns false,
            // so on its own it never stops Watch early.
            bool Track()
            {
                if (states.Last() != guard.CurrentState.GetType().Name) states.Add(guard.CurrentState.GetType().Name);
                return false;
            }
            // Sprint forward for 1.5 s, then back for 1.5 s.
            game.Do("hold Player/Sprint", "set Player/Move 0 1");
            Watch(game, 1.5, Track);
            game.Do("set Player/Move 0 -1");
            Watch(game, 1.5, Track);
            game.Do("set Player/Move 0 0", "release Player/Sprint", "run 0.5");
            float awareness = guard.Blackboard.Awareness;
            game.Run(1);
            // Over one quiet second, awareness must fall by 0.14 to 0.16.
            Assert.InRange(awareness - guard.Blackboard.Awareness, 0.14f, 0.16f);
            // Track is always false, so it runs each frame for its recording. The stop comes from
            // the second condition: more than two states with NormalServiceState last.
            Watch(game, 6, () => Track() || states.Count > 2 && states.Last() == nameof(NormalServiceState));
            int fled = states.LastIndexOf(nameof(FleeState));
            // The guard first investigates, and at some point after that it flees.
            Assert.True(states.IndexOf(nameof(InvestigateState)) == 1 && fled > 1, string.Join(" ", states));
            // After its last flee, the guard investigates again and then returns to normal
            // service, with nothing else in between.
            Assert.Equal(new[] { nameof(InvestigateState), nameof(NormalServiceState) }, states.Skip(fled + 1));
            // The guard ends within 0.3 m of the most recent remembered position, looking at it.
            Assert.True(Vector3.Distance(guard.transform.position, guard.Blackboard.MostRecent.Value.Position) < 0.3f);
            Assert.Equal(ActorTaskType.LookAt, guard.Actor.CurrentTask);

            guard.Health.ServerKill();
            game.Run(0.2);
            // A killed guard switches to UnableState and drops its task.
            Assert.IsType<UnableState>(guard.CurrentState);
            Assert.Equal(ActorTaskType.None, guard.Actor.CurrentTask);
        }

        /// <summary>
        /// Places the player, settles for a second, then records every observation while it sprints
        /// for the given time. It runs 0.5 s after stopping to catch late observations, then
        /// unsubscribes, so each call's list holds only its own run.
        /// </summary>
        static List<PerceptionObservation> Sprint(Game game, ActorBrain guard, Vector3 from, float seconds)
        {
            var observed = new List<PerceptionObservation>();
            NetworkPlayer.LivePlayers.Single().transform.position = from;
            game.Run(1);
            var sensor = guard.GetComponent<PerceptionSensor>();
            System.Action<PerceptionObservation> observe = observed.Add;
            sensor.Observed += observe;
            game.Do("hold Player/Sprint", "set Player/Move 0 1", "run " + seconds, "set Player/Move 0 0", "release Player/Sprint", "run 0.5");
            sensor.Observed -= observe;
            return observed;
        }

        [Fact]
        public void J46_HearingFallsOffWithDistanceAndThroughTheWall_HiddenPlayersAndOwnNoisesGoUnheard()
        {
            using var game = InTheGame(out var guard);
            var player = NetworkPlayer.LivePlayers.Single().gameObject;
            // Sprinting from this spot produces no observation at all. Neither does sprinting from
            // a closer spot while the player is concealed.
            Assert.Empty(Sprint(game, guard, new Vector3(0.7f, 0f, 19f), 1f));
            PerceptionConcealment.Conceal(player);
            Assert.Empty(Sprint(game, guard, new Vector3(-3f, 0f, 19f), 1f));
            PerceptionConcealment.Reveal(player);

            // From z 12, a 1.6 s sprint is heard. Every observation is hearing from the player, at
            // a position past z 18, with severity below 1.
            var heard = Sprint(game, guard, new Vector3(-3f, 0f, 12f), 1.6f);
            Assert.NotEmpty(heard);
            Assert.All(heard, o => Assert.True(o.Sense == PerceptionSense.Hearing && o.Source == player && o.Position.z > 18f && o.Severity < 1f));

            var own = new List<PerceptionObservation>();
            guard.GetComponent<PerceptionSensor>().Observed += own.Add;
            // An emission naming the guard's own object does not reach its own sensor.
            PerceptionStimulus.Broadcast(new StimulusEmission(null, guard.gameObject, guard.transform.position, 1f, 20f));
            Assert.Empty(own);
        }

        [Fact]
        public void J46_TheDummyHurtBehindTheGuardIsHeardAndInvestigated_TheSameInTheCombatBayIsNot()
        {
            using var game = InTheGame(out var guard);
            var dummy = Game.Prop<NetworkHealth>("Dummy");
            var heard = new List<PerceptionObservation>();
            guard.GetComponent<PerceptionSensor>().Observed += heard.Add;
            // Moves the dummy, turns the player toward it with CombatTests.Face, and swings. The
            // sign of arm puts the player on one side of the dummy or the other.
            void Strike(Vector3 at, float arm)
            {
                dummy.transform.position = at;
                CombatTests.Face(game, at + new Vector3(arm * 7f, 0.05f, 0f), at + new Vector3(arm, 1.15f, 0f));
                game.Do("press Player/MainInteract", "run 0.5");
            }
            CombatTests.PickUp(game, "Machete");
            // Behind the guard, out of its sight; the player, struck from the side, too far off for its jump there to be heard.
            Strike(new Vector3(-4.5f, 0f, 29.5f), -0.32f);
            // After one hit, the dummy is at 45 health. Only the dummy is heard, and the guard
            // goes to investigate.
            Assert.Equal(45f, dummy.Health);
            Assert.NotEmpty(heard);
            Assert.All(heard, o => Assert.True(o.Sense == PerceptionSense.Hearing && o.Source == dummy.gameObject));
            Assert.IsType<InvestigateState>(guard.CurrentState);

            // The list is cleared so the second strike is judged alone. That strike kills the
            // dummy, yet nothing is heard.
            heard.Clear();
            Strike(new Vector3(0f, 0f, -11.5f), 0.32f);
            Assert.True(dummy.IsDead);
            Assert.Empty(heard);
        }

        [Fact]
        public void J46_TheGuardSeesACrateKnockedIntoTheWall()
        {
            using var game = InTheGame(out var guard);
            NetworkPlayer.LivePlayers.Single().transform.position = new Vector3(-3f, 0f, 18f);
            game.Run(1);
            var seen = new List<PerceptionObservation>();
            guard.GetComponent<PerceptionSensor>().Observed += seen.Add;
            // Walk forward for 0.75 s, then sideways for 0.8 s into the crate, then stop and let
            // it settle.
            game.Do("set Player/Move 0 1", "run 0.75", "set Player/Move 1 0", "run 0.8", "set Player/Move 0 0", "run 0.5");
            // Single requires exactly one collision emitter, and that object is taken as the
            // crate.
            var crate = Object.FindObjectsByType<Perception.CollisionStimulusEmitter>(FindObjectsSortMode.None).Single().gameObject;
            // The first thing observed is the crate, by sight, with severity 0.3 to 0.6, and the
            // guard investigates it.
            Assert.Equal(PerceptionSense.Sight, seen.First().Sense);
            Assert.Equal(crate, seen.First().Source);
            Assert.InRange(seen.First().Severity, 0.3f, 0.6f);
            Assert.IsType<InvestigateState>(guard.CurrentState);
        }

        [Fact]
        public void AStimulusWithNoCooldownIsNotDimmedByRepeating()
        {
            // next and scale are carried by ref across the calls. Twenty calls 0.1 s apart, with
            // these arguments, each succeed and apply a full 1, so repetition never dims the
            // stimulus.
            float next = 0f, scale = 1f;
            for (int i = 0; i < 20; i++)
            {
                Assert.True(PerceptionStimulus.TryConsumeCooldown(i * 0.1f, ref next, ref scale, 0f, 0.35f, out float applied));
                Assert.Equal(1f, applied);
            }
        }
    }
}
