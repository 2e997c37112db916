// The run of the gameplay scene (J41-J43): its RunDefinition asset (two days, each a timed shift with incidents, then a
// timed evaluation of the quota), the ObjectiveController with the shift's objectives and the quota, the IncidentDirector
// with the pulse incident, and the RunController created after them (scene objects spawn in creation order); the run
// control buttons in the stations bay, facing its entrance; the run status and requirement boards on a canvas. The
// shift asks for the stations bay's safety switch to be enabled; each completed Workable adds to the quota counter.
using System.Collections.Generic;
using Debugging;
using Gameplay;
using UnityEngine;
using UnityEngine.Events;

namespace Design
{
    internal static class RunSetup
    {
        internal static void Build(UnityEvent workCompleted, ObjectiveState safetyState)
        {
            var counter = new GameObject("QuotaCounter").AddComponent<ObjectiveCounter>().Set("displayName", "Quota");
            workCompleted.AddListener(counter.gameObject.AddComponent<ObjectiveCounterContribution>().Set("counter", counter).Add);
            var hold = new GameObject("HoldShift").AddComponent<TimerRequirement>()
                .Set("mode", TimerRequirementMode.ElapsedAtLeast)
                .Set("seconds", 10f);
            var safety = new GameObject("Safety").AddComponent<ObjectStateRequirement>().Set("state", safetyState);
            var quota = new GameObject("Quota").AddComponent<QuotaRequirement>()
                .Set("counter", counter)
                .Set("periods", new List<QuotaPeriod>
                {
                    new QuotaPeriod { targetAmount = 50f, deadlineDays = 1 },
                    new QuotaPeriod { targetAmount = 100f, deadlineDays = 1 }
                })
                .Set("rollover", QuotaRolloverMode.CarryExcess)
                .Set("evaluationPhaseId", "evaluation");
            var objectives = new GameObject("Objectives").AddComponent<ObjectiveController>().Set("objectives", new List<Objective>
            {
                Objective(hold, "hold-shift", "Hold the shift", "shift"),
                Objective(safety, "safety", "Enable the safety", "shift"),
                Objective(quota, "quota", "Meet the quota", "evaluation")
            });

            var incidents = BuildList.Node("IncidentDirector", null, typeof(Transform), typeof(IncidentDirector));
            incidents.transform.position = new Vector3(-12f, 2.5f, 2f);
            incidents.GetComponent<IncidentDirector>()
                .Set("definitions", new List<IncidentDefinition> { PulseIncidentPrefab.Get().GetComponent<NetworkIncident>().Definition })
                .Set("baseAttemptInterval", 4f)
                .Set("objectives", objectives);

            var run = new GameObject("RunController").AddComponent<RunController>()
                .Set("definition", Definition())
                .Set("objectives", objectives)
                .Set("incidents", incidents.GetComponent<IncidentDirector>())
                .Set("startWhenPlayersReady", true);

            var actions = new[] { PrototypeRunControlAction.Start, PrototypeRunControlAction.Reset, PrototypeRunControlAction.AdvancePhase };
            for (int i = 0; i < actions.Length; i++)
            {
                var button = BuildList.Prop("Run" + actions[i], null, new Vector3(-11f, 0.85f, 1.4f + 0.6f * i), new Vector3(0.3f, 1.7f, 0.4f), typeof(PrototypeRunControlInteraction));
                button.transform.rotation = Quaternion.LookRotation(Vector3.right);
                button.GetComponent<PrototypeRunControlInteraction>().Set("action", actions[i]).Set("run", run);
            }

            var boards = BuildList.Node("RunBoards", null, typeof(RectTransform), typeof(Canvas)).transform;
            var status = BuildList.Text("RunStatus", boards);
            status.gameObject.AddComponent<PrototypeRunStatusBoard>().Set("run", run).Set("objectives", objectives).Set("label", status);
            var requirements = BuildList.Text("Requirements", boards);
            requirements.gameObject.AddComponent<PrototypeRequirementBoard>().Set("run", run).Set("label", requirements).Set("rows", new List<PrototypeRequirementRow>
            {
                new PrototypeRequirementRow { label = "Hold the shift 10 s", requirement = hold },
                new PrototypeRequirementRow { label = "Safety enabled", requirement = safety },
                new PrototypeRequirementRow { label = "Quota", requirement = quota }
            });
        }

        private static Objective Objective(ObjectiveRequirement requirement, string id, string displayName, string group) =>
            requirement.gameObject.AddComponent<Objective>()
                .Set("id", id)
                .Set("displayName", displayName)
                .Set("group", group)
                .Set("requirement", requirement);

        /// <summary>The RunDefinition asset: met objectives move the shift on to the evaluation, day 1's evaluation on to day 2's
        /// shift and day 2's to success (each advancing the quota period); failed objectives or the timer running out fail the
        /// run. Day 2's shift has no objectives of its own (day 1's stay met), so it goes on to its evaluation when its time is up.</summary>
        private static RunDefinition Definition()
        {
            RunTransition To(RunTransitionTrigger trigger, RunTransitionOutcome outcome, bool advanceQuotaPeriod = false, int targetPhase = 1) =>
                new RunTransition { trigger = trigger, outcome = outcome, targetPhase = targetPhase, advanceQuotaPeriod = advanceQuotaPeriod };
            var definition = ScriptableObject.CreateInstance<RunDefinition>().Set("phases", new List<RunPhaseDefinition>
            {
                new RunPhaseDefinition
                {
                    id = "shift", displayName = "Shift", duration = 30f, allowsIncidents = true, objectiveGroup = "shift",
                    transitions =
                    {
                        To(RunTransitionTrigger.ObjectivesMet, RunTransitionOutcome.Phase),
                        To(RunTransitionTrigger.ObjectivesFailed, RunTransitionOutcome.Failure),
                        To(RunTransitionTrigger.TimerExpired, RunTransitionOutcome.Failure)
                    }
                },
                new RunPhaseDefinition
                {
                    id = "evaluation", displayName = "Evaluation", duration = 10f, allowsIncidents = false, objectiveGroup = "evaluation", advancesDayOnExit = true,
                    transitions =
                    {
                        To(RunTransitionTrigger.ObjectivesMet, RunTransitionOutcome.Phase, true, 2),
                        To(RunTransitionTrigger.ObjectivesFailed, RunTransitionOutcome.Failure),
                        To(RunTransitionTrigger.TimerExpired, RunTransitionOutcome.Failure)
                    }
                },
                new RunPhaseDefinition { id = "shift", displayName = "Shift", duration = 30f, allowsIncidents = true },
                new RunPhaseDefinition
                {
                    id = "evaluation", displayName = "Evaluation", duration = 10f, allowsIncidents = false, objectiveGroup = "evaluation",
                    transitions =
                    {
                        To(RunTransitionTrigger.ObjectivesMet, RunTransitionOutcome.Success, true),
                        To(RunTransitionTrigger.ObjectivesFailed, RunTransitionOutcome.Failure),
                        To(RunTransitionTrigger.TimerExpired, RunTransitionOutcome.Failure)
                    }
                }
            });
            definition.name = "RunDefinition";
            return definition;
        }
    }
}
