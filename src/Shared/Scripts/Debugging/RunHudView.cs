/*
 * Runs the in-game HUD. A static hook registered before the first scene load spawns the HUD prefab
 * from Resources into each gameplay scene that lacks one. The view finds the run, objective and
 * incident controllers lazily, retrying every frame until each is found. It subscribes to their
 * events, and to the injected session's roster, so panels repaint on change. Update also polls the
 * roster and spectator panels every 0.25 s and the timer every frame, and OnDestroy removes the
 * same subscriptions.
 */
using System;
using System.Linq;
using Creator;
using Gameplay;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Player;
using PurrNet;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Debugging
{
    public sealed class RunHudView : MonoBehaviour
    {
        [SerializeField] private TMP_Text phaseLabel;
        [SerializeField] private TMP_Text timerLabel;
        [SerializeField] private TMP_Text quotaLabel;
        [SerializeField] private TMP_Text objectivesLabel;
        [SerializeField] private TMP_Text warningLabel;
        [SerializeField] private TMP_Text rosterLabel;
        [SerializeField] private TMP_Text spectatorLabel;
        [SerializeField] private Button spectatorVoiceButton;
        [SerializeField] private GameObject objectivesPanel;
        [SerializeField] private GameObject quotaPanel;
        [SerializeField] private GameObject warningPanel;
        [SerializeField] private GameObject rosterPanel;
        [SerializeField] private GameObject spectatorPanel;
        [Inject] private GameSession session;

        private RunController run;
        private bool sessionBound;
        private ObjectiveController objectives;
        private IncidentDirector incidents;
        private QuotaRequirement quota;
        private float nextRosterRefresh;
        private int lastSecond = int.MinValue;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Removing the handler before adding it keeps a single subscription if Register runs
            // more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode _)
        {
            // Nothing is spawned for non-gameplay scenes or when a RunHudView already exists, so a
            // second HUD is not added; a missing prefab also spawns none.
            if (!PrototypeScenes.IsGameplay(scene.name) || FindFirstObjectByType<RunHudView>()) return;
            var prefab = Resources.Load<RunHudView>("RunHud");
            if (!prefab) return;

            var instance = UnityProxy.Instantiate(prefab);
            // Moving the instance into the loaded scene makes it unload together with that scene.
            SceneManager.MoveGameObjectToScene(instance.gameObject, scene);
        }

        /// <summary>
        /// Injection runs in Awake so that session is set before Start first tries to bind to it.
        /// </summary>
        private void Awake() => this.Inject();

        private void Start()
        {
            NetworkIncident.LiveChanged += RefreshWarnings;
            spectatorVoiceButton?.onClick.AddListener(ToggleSpectatorVoice);
            BindControllers();
            RefreshAll();
        }

        /// <summary>
        /// Each controller is looked up only while its field is still empty, and its events are
        /// subscribed on the lookup that finds it. The return value tells Update whether anything
        /// new was bound, so it can repaint everything.
        /// </summary>
        private bool BindControllers()
        {
            var changed = false;
            if (!run && (run = FindFirstObjectByType<RunController>()))
            {
                run.StateChanged += RefreshAll;
                run.PhaseChanged += RefreshAll;
                run.TimerChanged += RefreshTimer;
                changed = true;
            }
            if (!objectives && (objectives = FindFirstObjectByType<ObjectiveController>()))
            {
                objectives.Changed += RefreshObjectives;
                changed = true;
            }
            if (!incidents && (incidents = FindFirstObjectByType<IncidentDirector>()))
            {
                incidents.Changed += RefreshWarnings;
                changed = true;
            }
            if (!sessionBound && session)
            {
                session.RosterChanged += RefreshRoster;
                sessionBound = true;
                changed = true;
            }
            // A newly found objective controller is what lets BindQuota find a quota, so binding
            // is retried after any new binding.
            if (changed) BindQuota();
            return changed;
        }

        private void OnDestroy()
        {
            if (run)
            {
                run.StateChanged -= RefreshAll;
                run.PhaseChanged -= RefreshAll;
                run.TimerChanged -= RefreshTimer;
            }
            if (objectives) objectives.Changed -= RefreshObjectives;
            if (quota && quota.Counter) quota.Counter.Changed -= OnQuotaChanged;
            if (incidents) incidents.Changed -= RefreshWarnings;
            NetworkIncident.LiveChanged -= RefreshWarnings;
            if (sessionBound && session) session.RosterChanged -= RefreshRoster;
        }

        private void Update()
        {
            if (BindControllers()) RefreshAll();
            // Roster and spectator state are polled every 0.25 s of unscaled time, on top of the
            // event-driven refreshes.
            if (Time.unscaledTime >= nextRosterRefresh)
            {
                nextRosterRefresh = Time.unscaledTime + 0.25f;
                RefreshRoster();
                RefreshSpectator();
            }
            // The timer is checked every frame but rewrites its label only when the whole second
            // changes.
            RefreshTimer();
        }

        private void RefreshTimer()
        {
            if (!run || !timerLabel) return;
            // Time is rounded up and formatted as minutes:seconds, so 75.2 s becomes 76 and shows
            // 01:16; a phase with no positive duration shows --:--.
            var remaining = Mathf.CeilToInt(run.RemainingSeconds);
            if (remaining == lastSecond) return;
            lastSecond = remaining;
            timerLabel.text = run.CurrentPhase != null && run.CurrentPhase.duration > 0f
                ? $"{remaining / 60:00}:{remaining % 60:00}"
                : "--:--";
        }

        private void RefreshAll()
        {
            if (phaseLabel)
            {
                // With a run but no current phase, the run state is shown; with no run, the label
                // reads RUN OFFLINE.
                phaseLabel.text = run && run.CurrentPhase != null
                    ? $"DAY {run.DayIndex}  •  {run.CurrentPhase.displayName.ToUpperInvariant()}"
                    : run ? run.State.ToString().ToUpperInvariant() : "RUN OFFLINE";
            }
            // Resetting the cached second forces the next RefreshTimer to rewrite the label, since
            // a new phase may switch between a countdown and --:--.
            lastSecond = int.MinValue;
            RefreshObjectives();
            RefreshWarnings();
            RefreshRoster();
            RefreshSpectator();
        }

        private void RefreshObjectives()
        {
            // Objectives are listed only while the run is Running, and only those in the active
            // group; otherwise the panel is hidden.
            var current = objectives && run && run.State == RunState.Running
                ? objectives.Objectives
                    .Where(value => value && value.Group == objectives.ActiveGroup)
                    .ToArray()
                : Array.Empty<Objective>();
            if (objectivesPanel) objectivesPanel.SetActive(current.Length > 0);
            if (objectivesLabel)
            {
                // Progress is treated as a 0..1 fraction, so 0.456 prints as 46%.
                objectivesLabel.text = string.Join("\n", current.Select(value =>
                    $"{Icon(value.Result)} {value.DisplayName}  {value.Progress * 100f:0}%"));
            }
            RefreshQuota();
        }

        private void RefreshQuota()
        {
            // The quota is bound lazily here because it may not have been found when the
            // controllers were first bound.
            BindQuota();
            var active = quota && run && run.State == RunState.Running;
            if (quotaPanel) quotaPanel.SetActive(active);
            if (!quotaLabel || !active) return;
            quotaLabel.text =
                $"QUOTA  {quota.Counter.Value:0} / {quota.CurrentPeriod.targetAmount:0}   " +
                $"{quota.DaysRemaining(run ? run.DayIndex : 1)} day(s) remaining";
        }

        private void BindQuota()
        {
            // After a quota is found it is kept, so its counter's Changed event is subscribed only
            // once.
            if (quota || !objectives) return;
            quota = objectives.Objectives
                .Select(value => value ? value.Quota : null)
                .FirstOrDefault(value => value);
            if (quota && quota.Counter) quota.Counter.Changed += OnQuotaChanged;
        }

        /// <summary>
        /// Quota changes also repaint the objectives, and RefreshObjectives calls RefreshQuota a
        /// second time.
        /// </summary>
        private void OnQuotaChanged(float _)
        {
            RefreshQuota();
            RefreshObjectives();
        }

        private void RefreshWarnings()
        {
            // Only the first active live incident is shown; with none, the warning panel is hidden
            // and the label is left as it was.
            var active = NetworkIncident.Live
                .FirstOrDefault(value => value && value.IsActive);
            if (warningPanel) warningPanel.SetActive(active);
            if (warningLabel && active) warningLabel.text = "! " + active.Definition.DisplayName.ToUpperInvariant() + " !";
        }

        private void RefreshRoster()
        {
            // The roster panel appears only when the session has at least one active player; a
            // filled dot marks a speaking player.
            var shown = session && session.ActivePlayers.Count > 0;
            if (rosterPanel) rosterPanel.SetActive(shown);
            if (!rosterLabel || !shown) return;
            rosterLabel.text = string.Join("\n", session.ActivePlayers.Select(value =>
                (value.IsSpeaking ? "●" : "○") + " " + value.Username));
        }

        private void RefreshSpectator()
        {
            // The spectator panel, voice button and label appear only while a local spectator
            // exists.
            var spectator = NetworkSpectator.Local;
            if (spectatorPanel) spectatorPanel.SetActive(spectator);
            if (spectatorVoiceButton) spectatorVoiceButton.gameObject.SetActive(spectator);
            if (spectatorLabel && spectator)
            {
                spectatorLabel.text =
                    "SPECTATOR  •  WASD + Mouse  •  Q/E vertical  •  " +
                    $"Shift boost  •  Voice: {spectator.VoiceMode}";
            }
        }

        private void ToggleSpectatorVoice()
        {
            // Nothing is toggled without a local spectator; the panel is refreshed at once instead
            // of waiting for the next poll.
            NetworkSpectator.Local?.ToggleVoiceMode();
            RefreshSpectator();
        }

        private static string Icon(RequirementResult result) =>
            result == RequirementResult.Met ? "✓" :
            result == RequirementResult.Failed ? "✕" : "□";
    }
}
