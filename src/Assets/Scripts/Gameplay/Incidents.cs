/*
 * Defines authored incident types, a server-side director that picks and spawns them, and the
 * networked incident object that runs for a set time. While the run is Running and the current
 * phase allows it, the director makes attempts at an interval scaled by the run's incident
 * frequency. Each attempt filters definitions by whether they are already active, cooldown, phase,
 * timing and objective state, then picks one by weight and spawns its prefab. An incident times
 * out or is cancelled, reports back so the director's active list and synced count shrink, and
 * despawns itself. A static registry lists every spawned incident on each peer.
 */
using PurrNet;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

namespace Gameplay {
    /// <summary>Authorable definition of one incident type.</summary>
    [CreateAssetMenu(menuName = "Project S/Run/Incident Definition")]
    public sealed class IncidentDefinition : ScriptableObject {
        [SerializeField] private string id = "incident";
        [SerializeField] private string displayName = "Incident";
        [SerializeField] private NetworkIncident prefab;
        /// <summary>
        /// An empty list allows every phase.
        /// </summary>
        [SerializeField] private List<string> allowedPhaseIds = new();
        [SerializeField] private string requiredObjectiveId;
        [SerializeField] private RequirementResult requiredObjectiveResult = RequirementResult.Met;
        [SerializeField, Min(.01f)] private float weight = 1f;
        [SerializeField, Min(0f)] private float cooldown = 10f;
        [SerializeField, Min(0f)] private float earliestPhaseTime;
        /// <summary>
        /// Zero means no upper bound in IsAvailable.
        /// </summary>
        [SerializeField, Min(0f)] private float latestPhaseTime;
        [SerializeField, Min(.05f)] private float duration = 5f;
        [SerializeField] private bool cancelOnPhaseExit = true;

        public string Id => id;
        public string DisplayName => displayName;
        public NetworkIncident Prefab => prefab;
        /// <summary>
        /// The getters clamp to the same floors as the Min attributes, so runtime code never sees a
        /// zero weight or duration.
        /// </summary>
        public float Weight => Mathf.Max(.01f, weight);
        public float Cooldown => Mathf.Max(0f, cooldown);
        public float Duration => Mathf.Max(.05f, duration);
        public bool CancelOnPhaseExit => cancelOnPhaseExit;

        public bool IsAvailable(string phaseId, float phaseElapsed, ObjectiveController objectives) {
            if (allowedPhaseIds.Count > 0 && !allowedPhaseIds.Contains(phaseId)) {
                return false;
            }
            // Elapsed is phase time in seconds; with earliest 5 and latest 0, the incident can
            // fire at any point from 5 s on.
            if (phaseElapsed < earliestPhaseTime || (latestPhaseTime > 0f && phaseElapsed > latestPhaseTime)) {
                return false;
            }
            if (string.IsNullOrEmpty(requiredObjectiveId)) {
                return true;
            }
            // A missing controller or an unknown id makes the incident unavailable; otherwise the
            // objective's current result must equal the configured one.
            Objective objective = objectives ? objectives.FindObjective(requiredObjectiveId) : null;
            return objective && objective.Result == requiredObjectiveResult;
        }
    }

    /// <summary>Schedules server-authoritative incidents according to the run phase.</summary>
    [Preserve]
    public sealed class IncidentDirector : NetworkBehaviour {
        [SerializeField] private List<IncidentDefinition> definitions = new();
        /// <summary>
        /// Caps simultaneous incidents for both random scheduling and ServerTrigger.
        /// </summary>
        [SerializeField, Min(1)] private int maximumConcurrent = 2;
        [SerializeField, Min(.25f)] private float baseAttemptInterval = 8f;
        [SerializeField] private ObjectiveController objectives;
        /// <summary>
        /// Mirrors active.Count so that clients, whose active list is never filled, can read how
        /// many incidents are running.
        /// </summary>
        [SerializeField] private SyncVar<int> activeCount = new(0);

        /// <summary>
        /// Server-side bookkeeping; ServerIncidentEnded removes an entry when its incident ends.
        /// </summary>
        private readonly List<NetworkIncident> active = new();
        /// <summary>
        /// Unscaled time at which each definition may fire again, set when it starts.
        /// </summary>
        private readonly Dictionary<IncidentDefinition, float> cooldownUntil = new();
        /// <summary>
        /// Reused for every attempt so that no new list is allocated.
        /// </summary>
        private readonly List<IncidentDefinition> candidates = new();
        private System.Random random;
        private RunController run;
        private string phaseId;
        private float phaseStartedAt;
        private float nextAttempt;
        private bool phaseAllowsIncidents;

        public int ActiveCount => activeCount.value;
        public event Action Changed;
        public IReadOnlyList<IncidentDefinition> Definitions => definitions;
        public IReadOnlyList<NetworkIncident> ActiveIncidents => active;

        protected override void OnSpawned() {
            activeCount.onChanged += OnActiveCountChanged;
        }

        protected override void OnDespawned() {
            activeCount.onChanged -= OnActiveCountChanged;
        }

        private void Update() {
            // If any gate fails, the timer is not rescheduled; once the cap is reached and the
            // interval has passed, an attempt happens as soon as a slot frees.
            if (!isServer || !run || run.State != RunState.Running || !phaseAllowsIncidents || Time.unscaledTime < nextAttempt || active.Count >= maximumConcurrent) {
                return;
            }

            // Scheduled before trying, so an attempt that picks nothing still waits a full
            // interval instead of retrying every frame.
            ScheduleNextAttempt();
            TryStartRandomIncident();
        }

        internal void ServerBegin(RunController controller) {
            if (!isServer) {
                return;
            }
            run = controller;
            // Seeding from the run seed makes the weighted picks repeat for the same seed, given
            // the same candidate lists.
            random = new System.Random(controller.RunSeed);
            cooldownUntil.Clear();
            ScheduleNextAttempt();
        }

        internal void ServerPhaseStarted(string id, bool allowed) {
            if (!isServer) {
                return;
            }
            phaseId = id ?? string.Empty;
            phaseAllowsIncidents = allowed;
            phaseStartedAt = Time.unscaledTime;
            // Each phase start resets the attempt timer, so the first incident of a phase comes at
            // least one interval in.
            ScheduleNextAttempt();
        }

        internal void ServerPhaseEnding() {
            if (!isServer) {
                return;
            }
            // Walks backward because ServerCancel calls back into ServerIncidentEnded, which
            // removes the entry from active during the loop.
            for (int i = active.Count - 1; i >= 0; i--) {
                if (active[i] && active[i].Definition && active[i].Definition.CancelOnPhaseExit) {
                    active[i].ServerCancel();
                }
            }
        }

        public bool ServerTrigger(IncidentDefinition definition) {
            // A definition that is already running is refused, so this path allows at most one
            // active incident per definition.
            if (!isServer || !definition || !definition.Prefab || active.Count >= maximumConcurrent || ContainsActive(definition)) {
                return false;
            }

            NetworkIncident incident = UnityProxy.Instantiate(definition.Prefab, transform.position, transform.rotation);
            networkManager.Spawn(incident.gameObject);
            incident.ServerStart(this, definition);
            active.Add(incident);
            activeCount.value = active.Count;
            // The cooldown starts at trigger time, not at the end: a cooldown of 10 triggered at
            // time 100 is ready again at 110.
            cooldownUntil[definition] = Time.unscaledTime + definition.Cooldown;
            return true;
        }

        internal void ServerIncidentEnded(NetworkIncident incident) {
            if (!isServer) {
                return;
            }
            active.Remove(incident);
            activeCount.value = active.Count;
        }

        public bool ServerStop(IncidentDefinition definition) {
            if (!isServer || !definition) {
                return false;
            }
            // Cancels only the most recently added match, and the cancel removes it from active
            // through ServerIncidentEnded.
            for (int i = active.Count - 1; i >= 0; i--) {
                if (active[i] && active[i].Definition == definition) {
                    active[i].ServerCancel();
                    return true;
                }
            }
            return false;
        }

        public void ServerStopAll() {
            if (!isServer) {
                return;
            }
            for (int i = active.Count - 1; i >= 0; i--) {
                if (active[i]) {
                    active[i].ServerCancel();
                }
            }
        }

        public void ServerResetDirector() {
            if (!isServer) {
                return;
            }
            for (int i = active.Count - 1; i >= 0; i--) {
                if (active[i]) {
                    active[i].ServerCancel();
                }
            }
            // The cancels have already removed their entries; clearing also drops destroyed
            // incidents that the loop skipped.
            active.Clear();
            activeCount.value = 0;
            cooldownUntil.Clear();
            phaseAllowsIncidents = false;
            // With run cleared, Update does nothing until ServerBegin is called again.
            run = null;
        }

        private void TryStartRandomIncident() {
            candidates.Clear();
            float phaseElapsed = Time.unscaledTime - phaseStartedAt;
            foreach (IncidentDefinition definition in definitions) {
                if (!definition || !definition.Prefab || ContainsActive(definition)) {
                    continue;
                }
                if (cooldownUntil.TryGetValue(definition, out float ready) && Time.unscaledTime < ready) {
                    continue;
                }
                if (definition.IsAvailable(phaseId, phaseElapsed, objectives)) {
                    candidates.Add(definition);
                }
            }

            // If random is null the roll falls back to 0, which picks the first candidate with a
            // weight.
            int selected = ChooseWeighted(candidates, random?.NextDouble() ?? 0d);
            if (selected >= 0) {
                ServerTrigger(candidates[selected]);
            }
        }

        private bool ContainsActive(IncidentDefinition definition) {
            foreach (NetworkIncident incident in active) {
                if (incident && incident.Definition == definition) {
                    return true;
                }
            }
            return false;
        }

        private void ScheduleNextAttempt() {
            // A higher multiplier shortens the wait: base 8 with multiplier 2 waits 4 s; the .01
            // floor caps the wait at 800 s and avoids dividing by zero.
            float tension = run ? Mathf.Max(.01f, run.IncidentFrequencyMultiplier) : 1f;
            nextAttempt = Time.unscaledTime + baseAttemptInterval / tension;
        }

        public static int ChooseWeighted(IReadOnlyList<IncidentDefinition> values, double roll) {
            if (values == null || values.Count == 0) {
                return -1;
            }

            float total = 0f;
            for (int i = 0; i < values.Count; i++) {
                total += values[i] ? values[i].Weight : 0f;
            }
            // Null entries add no weight, so a list holding only nulls has nothing to pick.
            if (total <= 0f) {
                return -1;
            }

            // Subtracting the weights in order finds the slot the marker falls into: weights 1 and
            // 3 with roll .5 give marker 2, which drops to 1 and then to -2, so index 1 is chosen;
            // a roll of 0 picks the first non-null entry.
            float marker = Mathf.Clamp01((float)roll) * total;
            for (int i = 0; i < values.Count; i++) {
                if (!values[i]) {
                    continue;
                }
                marker -= values[i].Weight;
                if (marker <= 0f) {
                    return i;
                }
            }
            // Reached only if rounding leaves the marker just above zero after the last weight.
            return values.Count - 1;
        }

        private void OnActiveCountChanged(int _) => Changed?.Invoke();
    }

    /// <summary>Base class for temporary activity that pauses work or exposes a distraction.</summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [Preserve]
    public class NetworkIncident : NetworkBehaviour {
        /// <summary>
        /// Shared by every incident on this peer and filled on spawn, so clients can list incidents
        /// too.
        /// </summary>
        private static readonly List<NetworkIncident> live = new();

        [SerializeField] private IncidentDefinition definition;
        [SerializeField] private SyncVar<bool> active = new(false);
        private IncidentDirector director;
        private float endsAt;
        /// <summary>
        /// Latches once the incident ends, so ServerStart and ServerEnd do their work at most once.
        /// </summary>
        private bool ended;

        public static IReadOnlyList<NetworkIncident> Live => live;
        public static event Action LiveChanged;
        public IncidentDefinition Definition => definition;
        public bool IsActive => active.value;

        protected override void OnSpawned() {
            if (!live.Contains(this)) {
                live.Add(this);
            }
            LiveChanged?.Invoke();
        }

        internal void ServerStart(IncidentDirector owner, IncidentDefinition configured) {
            if (!isServer || ended) {
                return;
            }
            director = owner;
            // Keeps the prefab's serialized definition when none is passed.
            if (configured) {
                definition = configured;
            }
            active.value = true;
            // Falls back to one second when no definition is set.
            endsAt = Time.unscaledTime + (definition ? definition.Duration : 1f);
            OnIncidentStarted();
        }

        private void Update() {
            if (isServer && active.value && Time.unscaledTime >= endsAt) {
                ServerComplete();
            }
        }

        public void ServerComplete() => ServerEnd(false);
        public void ServerCancel() => ServerEnd(true);

        private void ServerEnd(bool cancelled) {
            if (!isServer || ended) {
                return;
            }
            // Set first so that the director callback and the despawn below cannot end the
            // incident a second time.
            ended = true;
            active.value = false;
            OnIncidentEnded(cancelled);
            // Null when ServerStart never ran, in which case no director is told.
            director?.ServerIncidentEnded(this);
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            if (identity && identity.isSpawned) {
                identity.Despawn();
            }
        }

        protected virtual void OnIncidentStarted() { }
        protected virtual void OnIncidentEnded(bool cancelled) { }

        protected override void OnDespawned() {
            // Also prunes destroyed entries left in the shared list.
            live.RemoveAll(value => !value || value == this);
            LiveChanged?.Invoke();
        }

        protected override void OnDestroy() {
            try {
                // The finally block still removes this entry if the base teardown throws, and it
                // notifies listeners only when something was actually removed, so a despawn that
                // already cleaned up does not fire the event twice.
                base.OnDestroy();
            } finally {
                if (live.RemoveAll(value => !value || value == this) > 0) {
                    LiveChanged?.Invoke();
                }
            }
        }
    }
}
