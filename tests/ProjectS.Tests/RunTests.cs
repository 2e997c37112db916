/*
 * Tests the run flow in two ways. Scripted play sessions drive a Game harness that advances time,
 * sends input and returns a text dump of the screen. Direct calls go into the rule helpers for
 * transitions, start conditions, quota deadlines, objective groups, incident choice and
 * player-count scaling. Each play test opens its own in-game session with using, so the session is
 * disposed when the test ends. The play tests stand the local player at x -9.5 or -9.6 facing -x,
 * so the z coordinate alone picks the prop that F acts on.
 */
using System.Collections.Generic;
using System.Linq;
using Gameplay;
using Player;
using UnityEngine;
using Xunit;

namespace ProjectS.Tests
{
    public class RunTests
    {
        /// <summary>Stands the local player in front of a run control button and presses F on it.</summary>
        static string Use(Game game, string button)
        {
            // Single throws unless exactly one Transform in the scene carries the button's name,
            // so every button name must be unique. Only the z of its position is used, because x
            // and facing are fixed for all buttons.
            var target = GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == button).position;
            NetworkPlayer.LivePlayers.Single(p => p.IsLocalPlayer).transform.SetPositionAndRotation(new Vector3(-9.5f, 0.05f, target.z), Quaternion.Euler(0f, -90f, 0f));
            // The 0.2 s run lets the new pose take effect before the press, and the 0.5 s run
            // after it lets the press act before the screen text is returned.
            return game.Do("run 0.2", "press Player/SecondaryInteract", "run 0.5", "screen");
        }

        [Fact]
        public void J41_TheRunStartsWhenThePlayersAreReady_FailsWhenTimeRunsOut_AndTheButtonsStartAdvanceAndReset()
        {
            using var game = Game.InGame();
            string screen = game.Screen();
            // A fresh session is already in day 1's shift with 28 seconds on the timer, so running
            // exactly those 28 seconds with nothing done ends in failure.
            Assert.Contains("Phase: DAY 1  •  SHIFT", screen);
            Assert.Contains("Timer: 00:28", screen);
            game.Run(28);
            Assert.Contains("RESULT FAILED", game.Screen());

            // After the failure, the start button brings the run back to running. Advancing
            // straight to the evaluation fails it again because nothing has been gathered, and
            // reset leaves it idle.
            Assert.Contains("RESULT RUNNING", Use(game, "RunStart"));
            screen = Use(game, "RunAdvancePhase");
            Assert.Contains("•  EVALUATION", screen);
            Assert.Contains("RESULT FAILED", screen);
            Assert.Contains("RESULT IDLE", Use(game, "RunReset"));
        }

        [Fact]
        public void J42_ObjectivesShowProgress_AndTheQuotaIsDecidedInEachDaysEvaluation_CarryingTheExcessToDay2()
        {
            using var game = Game.InGame();
            var player = NetworkPlayer.LivePlayers.Single(p => p.IsLocalPlayer).transform;
            player.SetPositionAndRotation(new Vector3(-9.6f, 0.05f, -2f), Quaternion.Euler(0f, -90f, 0f));
            // Each pass holds F on the workable at z -2 for 3.2 s, long enough to finish it, then
            // waits 1.2 s for it to reset. Three passes raise the quota to 75, which is 25 per
            // completion.
            for (int i = 0; i < 3; i++) game.Do("hold Player/SecondaryInteract", "run 3.2", "release Player/SecondaryInteract", "run 1.2");
            string screen = game.Screen();
            Assert.Contains("□ Enable the safety  0%", screen);
            Assert.Contains("QUOTA  75 / 50", screen);
            // The quota line is still unchecked although 75 is at least 50, because the quota is
            // only decided in the day's evaluation.
            Assert.Contains("□ Quota", screen);
            Assert.Contains("RESULT RUNNING", screen);
            player.SetPositionAndRotation(new Vector3(-9.6f, 0.05f, 6f), Quaternion.Euler(0f, -90f, 0f));
            // One press at z 6, the safety switch, moves the run on to day 2 within a second. The
            // excess 75 - 50 = 25 carries over against day 2's quota of 100.
            screen = game.Do("run 0.2", "press Player/SecondaryInteract", "run 1", "screen");
            Assert.Contains("Phase: DAY 2  •  SHIFT", screen);
            Assert.Contains("QUOTA  25 / 100", screen);
            player.SetPositionAndRotation(new Vector3(-9.6f, 0.05f, -2f), Quaternion.Euler(0f, -90f, 0f));
            // Three more completions add 75 to the carried 25, reaching exactly 100.
            for (int i = 0; i < 3; i++) game.Do("hold Player/SecondaryInteract", "run 3.2", "release Player/SecondaryInteract", "run 1.2");
            // Waiting 18 s lets day 2 reach its evaluation, where 100 of 100 counts as met and the
            // run succeeds.
            screen = game.Do("run 18", "screen");
            Assert.Contains("RESULT SUCCEEDED", screen);
            Assert.Contains("QUOTA 100/100", screen);
        }

        [Fact]
        public void J43_APulseStartsDuringTheShift_ShowsOnTheHud_AndEndsAfterItsDuration()
        {
            using var game = Game.InGame();
            Assert.DoesNotContain("PULSE", game.Screen());
            // The pulse has begun by 2.5 s into the shift and is shown as a HUD warning. While it
            // runs, exactly one live NetworkIncident exists and is active.
            game.Run(2.5);
            Assert.Contains("WarningText: ! PULSE !", game.Screen());
            Assert.True(NetworkIncident.Live.Single().IsActive);
            // Five seconds later both the warning and the incident are gone, so the incident ends
            // by itself after its duration.
            game.Run(5);
            Assert.DoesNotContain("PULSE", game.Screen());
            Assert.Empty(NetworkIncident.Live);
        }

        [Fact]
        public void TransitionLookupTakesTheFirstForTheTrigger()
        {
            var transitions = new List<RunTransition>
            {
                new RunTransition { trigger = RunTransitionTrigger.ObjectivesMet, outcome = RunTransitionOutcome.Phase, targetPhase = 1 },
                new RunTransition { trigger = RunTransitionTrigger.ObjectivesMet, outcome = RunTransitionOutcome.Success }
            };
            // Both entries share the trigger, and the lookup returns the first in list order, the
            // Phase outcome, not the later Success.
            Assert.True(RunRules.TryFindTransition(transitions, RunTransitionTrigger.ObjectivesMet, out RunTransition found));
            Assert.Equal(RunTransitionOutcome.Phase, found.outcome);
            // No entry for the trigger gives false. A null list also gives false instead of
            // throwing.
            Assert.False(RunRules.TryFindTransition(transitions, RunTransitionTrigger.TimerExpired, out _));
            Assert.False(RunRules.TryFindTransition(null, RunTransitionTrigger.Manual, out _));
        }

        [Fact]
        public void TheRunStartsWithEveryExpectedPlayerOrAfterTheTimeout_NeverWithNobody()
        {
            // Arguments are read here as ready players, expected players, seconds waited and
            // timeout. Two of two start at once, and one of two at 19 s of 20 still waits.
            Assert.True(RunController.ShouldStart(2, 2, 0f, 20f));
            Assert.False(RunController.ShouldStart(1, 2, 19f, 20f));
            // At 20 s of 20 one player is enough, so the timeout is inclusive. Zero players never
            // start, even after 60 s.
            Assert.True(RunController.ShouldStart(1, 2, 20f, 20f));
            Assert.False(RunController.ShouldStart(0, 0, 60f, 20f));
        }

        [Fact]
        public void TheQuotaIsDecidedOnlyInTheEvaluationOfItsLastDay()
        {
            // Arguments (1, 3, 1) leave two days, and (1, 0, 5) yields 0.
            Assert.Equal(2, QuotaRequirement.CalculateDaysRemaining(1, 3, 1));
            Assert.Equal(0, QuotaRequirement.CalculateDaysRemaining(1, 0, 5));
            // The same 100 against 50 stays Pending outside an evaluation, and also in an
            // evaluation with a day still left. Only the evaluation with no days left decides the
            // quota.
            Assert.Equal(RequirementResult.Pending, QuotaRequirement.EvaluateDeadline(100, 50, 0, false));
            Assert.Equal(RequirementResult.Pending, QuotaRequirement.EvaluateDeadline(100, 50, 1, true));
            // At the deadline, equal counts are enough: 50 of 50 is Met and 49 of 50 is Failed.
            Assert.Equal(RequirementResult.Met, QuotaRequirement.EvaluateDeadline(50, 50, 0, true));
            Assert.Equal(RequirementResult.Failed, QuotaRequirement.EvaluateDeadline(49, 50, 0, true));
        }

        [Fact]
        public void AGroupFailsWithAnyFailure_IsMetWhenAllAreMet_AndWaitsOtherwise()
        {
            // Builds a bare Objective on its own GameObject and writes its private group and
            // result fields. The result is wrapped in a PurrNet SyncVar of byte, so the enum is
            // cast to byte.
            Objective Objective(string group, RequirementResult result) => Engine.Asset(() => new GameObject(group).AddComponent<Objective>()
                .Set("group", group).Set("result", new PurrNet.SyncVar<byte>((byte)result)));
            var controller = Engine.Asset(() => new GameObject("Objectives").AddComponent<ObjectiveController>()).Set("objectives", new List<Objective>
            {
                Objective("a", RequirementResult.Met), Objective("a", RequirementResult.Met),
                Objective("b", RequirementResult.Met), Objective("b", RequirementResult.Pending),
                Objective("c", RequirementResult.Pending), Objective("c", RequirementResult.Failed),
                Objective("", RequirementResult.Met)
            });
            // Group a is all Met, so Met. Group b has one Pending, so Pending. Group c mixes
            // Pending with Failed, and the failure wins.
            Assert.Equal(RequirementResult.Met, controller.GetGroupResult("a"));
            Assert.Equal(RequirementResult.Pending, controller.GetGroupResult("b"));
            Assert.Equal(RequirementResult.Failed, controller.GetGroupResult("c"));
            // A null group matches the objective whose group is the empty string, so it reports
            // Met. A group with no objectives at all reports Pending, not Met.
            Assert.Equal(RequirementResult.Met, controller.GetGroupResult(null));
            Assert.Equal(RequirementResult.Pending, controller.GetGroupResult("none"));
        }

        /// <summary>
        /// Builds an incident with only the given private fields set. A null phase becomes an empty
        /// phase list, and the default latest time is 0.
        /// </summary>
        static IncidentDefinition Incident(float weight = 1f, string phase = null, float earliest = 0f, float latest = 0f, string objective = null) =>
            ScriptableObject.CreateInstance<IncidentDefinition>().Set("weight", weight)
                .Set("allowedPhaseIds", phase == null ? new List<string>() : new List<string> { phase })
                .Set("earliestPhaseTime", earliest).Set("latestPhaseTime", latest).Set("requiredObjectiveId", objective);

        [Fact]
        public void WeightedChoiceFollowsTheWeightsInOrder()
        {
            var values = new[] { Incident(1f), Incident(3f) };
            // The weights total 4, so a roll is scaled to 0 to 4. A roll of 0.25 lands at 1.0,
            // still inside the first weight, while 0.3 lands at 1.2, inside the second. An empty
            // array gives -1.
            Assert.Equal(0, IncidentDirector.ChooseWeighted(values, 0.25));
            Assert.Equal(1, IncidentDirector.ChooseWeighted(values, 0.3));
            Assert.Equal(-1, IncidentDirector.ChooseWeighted(new IncidentDefinition[0], 0.5));
        }

        [Fact]
        public void AnIncidentIsAvailableInItsPhasesAndTimeWindow_AndAfterItsRequiredObjective()
        {
            Assert.True(Incident(phase: "shift").IsAvailable("shift", 0f, null));
            Assert.False(Incident(phase: "shift").IsAvailable("evaluation", 0f, null));
            // The time window bounds are inclusive at the end: latest 5 rejects 6 but accepts 5.
            // With an empty phase list, "shift" is still accepted.
            Assert.False(Incident(earliest: 5f).IsAvailable("shift", 4f, null));
            Assert.False(Incident(latest: 5f).IsAvailable("shift", 6f, null));
            Assert.True(Incident(latest: 5f).IsAvailable("shift", 5f, null));
            // An incident that needs an objective is unavailable when the objective argument is
            // null.
            Assert.False(Incident(objective: "quota").IsAvailable("shift", 0f, null));
        }

        [Fact]
        public void ScalingResolvesTheProfileOfOneToFourPlayers()
        {
            // Only the three-player entry is changed, to a multiplier of 2, and it is stored in
            // the profile's private field.
            var three = PlayerCountScalingValues.Default;
            three.incidentFrequencyMultiplier = 2f;
            var profile = ScriptableObject.CreateInstance<PlayerCountScalingProfile>().Set("threePlayers", three);
            Assert.Equal(2f, profile.Resolve(3).incidentFrequencyMultiplier);
            // A count of 0 resolves to a multiplier of 1, not to the three-player entry. Any count
            // above four resolves the same as four.
            Assert.Equal(1f, profile.Resolve(0).incidentFrequencyMultiplier);
            Assert.Equal(profile.Resolve(4), profile.Resolve(9));
        }
    }
}
