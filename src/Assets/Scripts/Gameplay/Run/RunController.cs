/*
 * Runs a sequence of phases from the definition on the server. Starting a run resets the run and
 * its objectives, scales time and incident frequency by player count, picks a seed and enters
 * phase 0. While running, Update evaluates about every quarter second and looks for a transition
 * for objective failure, then objective success, then timer expiry. A transition may advance the
 * day or the quota periods, and then either finishes the run or enters another phase. State,
 * phase, day, seed and the tick-based end time replicate, and changes to state, phase and end tick
 * fire the three events.
 */
using System;
using System.Linq;
using Interaction;
using Player;
using PurrNet;
using Session;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay
{
    /// <summary>Server-authoritative owner of the current run phase and authored transitions.</summary>
    [Preserve]
    public sealed class RunController : NetworkBehaviour
    {
        [SerializeField] private RunDefinition definition;
        [SerializeField] private PlayerCountScalingProfile scaling;
        [SerializeField] private ObjectiveController objectives;
        [SerializeField] private IncidentDirector incidents;
        [SerializeField]
        [Tooltip("Start the moment this controller spawns. Too early for multiplayer: the server reaches it before a joining client's player exists.")]
        private bool autoStart;
        [SerializeField]
        [Tooltip("Start once every player the session admitted has spawned and reported ready. Off by default: a run is normally begun deliberately at its control station. Turn this on for scenes that have no station, or the run can never begin at all.")]
        private bool startWhenPlayersReady;
        [SerializeField] [Min(0)]
        [Tooltip("Seconds to keep waiting for the expected players before starting with whoever arrived, so one bad join cannot strand everybody in an idle scene.")]
        private float readinessTimeout = 20f;

        [SerializeField]
        private SyncVar<byte> state = new SyncVar<byte>(0);
        /// <summary>
        /// A phase index of -1 means no phase is active, and CurrentPhase then returns null.
        /// </summary>
        [SerializeField]
        private SyncVar<int> phaseIndex = new SyncVar<int>(-1);
        [SerializeField]
        private SyncVar<int> dayIndex = new SyncVar<int>(1);
        [SerializeField]
        private SyncVar<int> runSeed = new SyncVar<int>(0);
        /// <summary>
        /// The absolute network tick at which the phase timer expires. A value of 0 means the phase
        /// has no timer.
        /// </summary>
        [SerializeField]
        private SyncVar<uint> phaseEndTick = new SyncVar<uint>(0u);
        [SerializeField]
        private SyncVar<float> incidentFrequency = new SyncVar<float>(1f);

        /// <summary>
        /// nextEvaluation throttles evaluation. waitingSince marks when waiting for players began,
        /// with 0 meaning not yet. autoStartAttempted stops the ready-start path from firing twice.
        /// availableTimeMultiplier lives only on the server and stretches phase durations.
        /// </summary>
        private float nextEvaluation;
        private float availableTimeMultiplier = 1f;
        private float waitingSince;
        private bool autoStartAttempted;
        private GameSession session;

        public RunState State => (RunState)state.value;
        public int PhaseIndex => phaseIndex.value;
        public int DayIndex => dayIndex.value;
        public int RunSeed => runSeed.value;
        public float IncidentFrequencyMultiplier => incidentFrequency.value;
        public RunDefinition Definition => definition;

        public RunPhaseDefinition CurrentPhase =>
            definition && definition.IsValidPhase(PhaseIndex) ? definition.Phases[PhaseIndex] : null;

        public float RemainingSeconds
        {
            get
            {
                if (State != RunState.Running || phaseEndTick.value == 0 || !networkManager || networkManager.tickModule == null)
                    return 0f;
                // Ticks left times seconds per tick. For example, end tick 1200, synced tick
                // 1150.5 and a tickDelta of 0.02 give 0.99 seconds. Clients compute this from the
                // replicated end tick.
                float left = (float)(phaseEndTick.value - networkManager.tickModule.syncedPreciseTick);
                return Mathf.Max(0f, left * networkManager.tickModule.tickDelta);
            }
        }

        public event Action StateChanged;
        public event Action PhaseChanged;
        public event Action TimerChanged;

        protected override void OnSpawned()
        {
            state.onChanged += OnStateChanged;
            phaseIndex.onChanged += OnPhaseChanged;
            phaseEndTick.onChanged += OnTimerChanged;
            if (isServer && autoStart)
                ServerStartRun();
        }

        protected override void OnDespawned()
        {
            state.onChanged -= OnStateChanged;
            phaseIndex.onChanged -= OnPhaseChanged;
            phaseEndTick.onChanged -= OnTimerChanged;
        }

        private void Update()
        {
            // The ready check runs every idle frame until it starts a run once. A later reset to
            // Idle does not trigger it again.
            if (isServer && State == RunState.Idle && startWhenPlayersReady && !autoStartAttempted)
                TryStartWhenReady();

            if (!isServer || State != RunState.Running || Time.unscaledTime < nextEvaluation)
                return;
            // Evaluation runs at most four times per unscaled second, unaffected by time scale.
            nextEvaluation = Time.unscaledTime + 0.25f;
            ServerEvaluateNow();
        }

        /// <summary>Players who are spawned and reported ready, against whom the run waits.</summary>
        public static int ReadyPlayerCount()
        {
            return NetworkPlayer.LivePlayers.Count(player =>
                player && player.Role == SessionRole.Player && player.IdentityReady);
        }

        /// <summary>
        /// Whether the run may begin now. Pure so the timeout and the all-ready rule are testable.
        ///
        /// Everybody the server expected to be playing, or the timeout has lapsed and play with
        /// whoever is present. Waiting forever would strand a whole session behind one client that
        /// never finished loading; starting with one player while others were expected would be
        /// wrong too.
        /// </summary>
        public static bool ShouldStart(int readyPlayers, int expectedPlayers, float waitedSeconds, float timeoutSeconds)
        {
            // For example, 2 of 3 ready players after 25 seconds with a 20-second timeout starts
            // the run. With 0 ready players it never starts, however long the wait.
            return readyPlayers > 0 && (readyPlayers >= expectedPlayers || waitedSeconds >= timeoutSeconds);
        }

        private void TryStartWhenReady()
        {
            if (!session)
                session = FindFirstObjectByType<GameSession>();
            if (waitingSince <= 0f)
                waitingSince = Time.unscaledTime;

            // Without a GameSession, one ready player is enough.
            int expected = session ? session.ExpectedPlayerCount : 1;
            if (!ShouldStart(ReadyPlayerCount(), expected, Time.unscaledTime - waitingSince, readinessTimeout))
                return;

            autoStartAttempted = true;
            ServerStartRun();
        }

        public void ServerEvaluateNow()
        {
            if (!isServer || State != RunState.Running)
                return;

            // Objectives are evaluated before the group result is read, so the result reflects
            // this pass.
            objectives?.ServerEvaluate(this);
            RequirementResult result = objectives
                ? objectives.GetGroupResult(CurrentPhase?.objectiveGroup)
                : RequirementResult.Pending;

            // Failure is checked before success, and the timer only when neither found a
            // transition. Any TryTransition that returns true ends this pass.
            if (result == RequirementResult.Failed && TryTransition(RunTransitionTrigger.ObjectivesFailed))
                return;
            if (result == RequirementResult.Met && TryTransition(RunTransitionTrigger.ObjectivesMet))
                return;
            if (phaseEndTick.value != 0 && RemainingSeconds <= 0f)
                TryTransition(RunTransitionTrigger.TimerExpired);
        }

        public void ServerStartRun(int seed = 0)
        {
            if (!isServer || !definition || definition.Phases.Count == 0)
                return;
            ServerResetRun();

            // The count of Player-role entries is clamped to 1..4, so a scaling entry always
            // resolves.
            int players = Mathf.Clamp(NetworkPlayer.LivePlayers.Count(x => x.Role == SessionRole.Player), 1, 4);
            PlayerCountScalingValues values = scaling ? scaling.Resolve(players) : PlayerCountScalingValues.Default;
            incidentFrequency.value = values.incidentFrequencyMultiplier;
            availableTimeMultiplier = values.availableTimeMultiplier;
            // A seed of 0 requests a random nonzero seed, from 1 to int.MaxValue - 1.
            runSeed.value = seed != 0 ? seed : UnityEngine.Random.Range(1, int.MaxValue);

            state.value = (byte)RunState.Running;
            EnterPhase(0);
            incidents?.ServerBegin(this);
        }

        public void ServerResetRun()
        {
            if (!isServer)
                return;
            incidents?.ServerResetDirector();
            state.value = (byte)RunState.Idle;
            phaseIndex.value = -1;
            // The day restarts at the definition's starting day, or at 1 without a definition.
            dayIndex.value = definition ? definition.StartingDay : 1;
            phaseEndTick.value = 0;
            objectives?.ServerResetObjectives(this);
        }

        public void ServerAdvancePhase()
        {
            if (!isServer)
                return;
            TryTransition(RunTransitionTrigger.Manual);
        }

        public bool ServerSetPhase(int index)
        {
            if (!isServer || State != RunState.Running || !definition || !definition.IsValidPhase(index))
                return false;
            EnterPhase(index);
            return true;
        }

        public void ServerAdjustTimer(float seconds)
        {
            if (!isServer || phaseEndTick.value == 0 || !networkManager || networkManager.tickModule == null)
                return;
            // Seconds are rounded to whole ticks, so -5 seconds at a tickDelta of 0.02 becomes
            // -250. The new end is clamped to at least the current local tick. A phase without a
            // timer is refused, so this never creates one.
            int delta = Mathf.RoundToInt(seconds / networkManager.tickModule.tickDelta);
            phaseEndTick.value = (uint)Mathf.Max(networkManager.tickModule.localTick, (int)phaseEndTick.value + delta);
        }

        public void ServerSucceed()
        {
            if (isServer)
                Finish(RunState.Succeeded);
        }

        public void ServerFail()
        {
            if (isServer)
                Finish(RunState.Failed);
        }

        private bool TryTransition(RunTransitionTrigger trigger)
        {
            RunPhaseDefinition phase = CurrentPhase;
            if (phase == null)
                return false;

            // An authored transition matching the trigger wins. The day and quota periods advance
            // first, then the outcome finishes the run or enters the target phase.
            if (RunRules.TryFindTransition(phase.transitions, trigger, out RunTransition transition))
            {
                if (phase.advancesDayOnExit)
                    dayIndex.value++;
                if (transition.advanceQuotaPeriod)
                    objectives?.ServerAdvanceQuotaPeriods();

                switch (transition.outcome)
                {
                    case RunTransitionOutcome.Success:
                        Finish(RunState.Succeeded);
                        break;
                    case RunTransitionOutcome.Failure:
                        Finish(RunState.Failed);
                        break;
                    default:
                        EnterPhase(transition.targetPhase);
                        break;
                }
                return true;
            }

            // Without an authored match, Manual and TimerExpired fall through to the next phase in
            // order, while objective triggers do nothing. On the last phase this returns false and
            // is retried on every later evaluation.
            if (trigger is RunTransitionTrigger.Manual or RunTransitionTrigger.TimerExpired && definition.IsValidPhase(PhaseIndex + 1))
            {
                if (phase.advancesDayOnExit)
                    dayIndex.value++;
                EnterPhase(PhaseIndex + 1);
                return true;
            }
            return false;
        }

        private void EnterPhase(int index)
        {
            // A target past the last phase finishes the run as succeeded.
            if (!definition.IsValidPhase(index))
            {
                Finish(RunState.Succeeded);
                return;
            }

            // Every player leaves the phase that is ending, so no active interaction
            // carries over into the next phase.
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                if (player && player.Role == SessionRole.Player)
                    player.GetComponent<InteractionController>()?.ServerCancelActiveInteraction();
            }

            incidents?.ServerPhaseEnding();

            phaseIndex.value = index;
            RunPhaseDefinition phase = definition.Phases[index];
            if (phase.duration > 0f && networkManager && networkManager.tickModule != null)
            {
                // For example, 60 seconds with a multiplier of 1.5 at a tickDelta of 0.02 is 4500
                // ticks. The multiplier floor of 0.01 keeps a positive duration at one tick or
                // more.
                int ticks = Mathf.CeilToInt(phase.duration * Mathf.Max(0.01f, availableTimeMultiplier) / networkManager.tickModule.tickDelta);
                phaseEndTick.value = networkManager.tickModule.localTick + (uint)ticks;
            }
            else
            {
                // An untimed phase can only be left through an objective transition or a manual
                // call.
                phaseEndTick.value = 0;
            }
            objectives?.ServerSetActiveGroup(phase.objectiveGroup);
            incidents?.ServerPhaseStarted(phase.id, phase.allowsIncidents);
        }

        private void Finish(RunState result)
        {
            // phaseIndex is left as it is, so CurrentPhase still reports the last phase after the
            // run ends.
            state.value = (byte)result;
            phaseEndTick.value = 0;
            incidents?.ServerResetDirector();
        }

        /// <summary>
        /// The new values are discarded, so listeners read the properties instead.
        /// </summary>
        private void OnStateChanged(byte _) => StateChanged?.Invoke();
        private void OnPhaseChanged(int _) => PhaseChanged?.Invoke();
        private void OnTimerChanged(uint _) => TimerChanged?.Invoke();
    }
}
