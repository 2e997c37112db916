/*
 * Gives editor and development builds an F1-toggled panel for driving a networked run by hand:
 * starting, resetting and advancing it, changing timer and quota, forcing objectives, triggering
 * incidents, spawning prefabs and teleporting players. Scene controllers are looked up again each
 * frame until found, and the dropdowns are rebuilt whenever a new one appears. Every public action
 * first checks host-and-server authority, and many also need the run to be Running, before calling
 * a server method and usually writing an Applied or Unavailable line to the status text. While
 * open, a diagnostics block about whatever the camera is aimed at is rebuilt at most five times a
 * second.
 */
using Gameplay;
using Physical;
using Player;
using Session;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using PurrNet;

namespace Debugging
{
    public sealed class PrototypeDebugPanel : MonoBehaviour
    {
        /// <summary>
        /// Only the two flags decide the result: the local session must be the host and the network
        /// manager must be acting as server.
        /// </summary>
        public static bool CanUseDebug(bool isHost, bool isServer, SessionRole role)
        {
            return isHost && isServer;
        }

        /// <summary>
        /// Explains why actions are unavailable. A host that is not yet server is told to wait, and
        /// any non-host gets a read-only message worded by its role.
        /// </summary>
        public static string DebugAccessMessage(bool isHost, bool isServer, SessionRole role)
        {
            if (isHost)
            {
                return isServer ? "Host debug authority ready." : "Waiting for server authority.";
            }
            return role == SessionRole.Spectator
                ? "Spectators have read-only diagnostics."
                : "Remote players have read-only diagnostics.";
        }

        [SerializeField] private GameObject panelRoot;
        [SerializeField] private TMPro.TMP_Text diagnostics;
        [SerializeField] private TMPro.TMP_Text actionStatus;
        /// <summary>
        /// Their interactable flag is set from CanMutate each time the panel opens, and the first
        /// one receives UI focus on open.
        /// </summary>
        [SerializeField] private Button[] mutationButtons;
        /// <summary>
        /// Counter changed by the quota actions; when unassigned, Start takes it from the first
        /// objective that has a quota.
        /// </summary>
        [SerializeField] private ObjectiveCounter quotaCounter;
        [SerializeField] private DebugSpawnCatalog spawnCatalog;
        /// <summary>
        /// Indexed the same way as teleportDropdown once nulls are filtered out; when empty, Start
        /// fills it from every DebugTeleportPoint in the scene.
        /// </summary>
        [SerializeField] private Transform[] teleportPoints;
        [SerializeField] private TMPro.TMP_Dropdown phaseDropdown;
        [SerializeField] private TMPro.TMP_Dropdown objectiveDropdown;
        [SerializeField] private TMPro.TMP_Dropdown incidentDropdown;
        [SerializeField] private TMPro.TMP_Dropdown spawnDropdown;
        [SerializeField] private TMPro.TMP_Dropdown playerDropdown;
        [SerializeField] private TMPro.TMP_Dropdown teleportDropdown;
        [SerializeField] private TMPro.TMP_InputField counterInput;
        private RunController run;
        private ObjectiveController objectives;
        private IncidentDirector incidents;
        private GameSession session;
        private bool open;
        /// <summary>
        /// Uses unscaled time, so refreshes continue while the time scale is zero.
        /// </summary>
        private float nextDiagnosticsRefresh;
        /// <summary>
        /// Compared against new text so the label is only reassigned when the content changes.
        /// </summary>
        private string lastDiagnostics;
        /// <summary>
        /// Recomputed on every read because host status, server status and the local player can
        /// change during a session. A missing session counts as non-host, and a missing local
        /// player counts as a spectator.
        /// </summary>
        private bool CanMutate => CanUseDebug(session && session.IsHost,
            NetworkManager.main && NetworkManager.main.isServer,
            session?.LocalPlayer?.Role ?? SessionRole.Spectator);

        private void Start()
        {
            // Outside the editor and development builds the component disables itself, so Update
            // never runs and the panel stays hidden.
            if (!Application.isEditor && !Debug.isDebugBuild)
            {
                enabled = false;
                if (panelRoot) panelRoot.SetActive(false);
                return;
            }
            run = FindFirstObjectByType<RunController>();
            objectives = FindFirstObjectByType<ObjectiveController>();
            incidents = FindFirstObjectByType<IncidentDirector>();
            session = FindFirstObjectByType<GameSession>();
            // Stops at the first non-null objective whose Quota is set.
            if (!quotaCounter && objectives)
                foreach (Objective candidate in objectives.Objectives)
                    if (candidate && candidate.Quota) { quotaCounter = candidate.Quota.Counter; break; }
            if (!spawnCatalog)
                spawnCatalog = Resources.Load<DebugSpawnCatalog>("PrototypeDebugSpawnCatalog");
            if (teleportPoints == null || teleportPoints.Length == 0)
                teleportPoints = FindObjectsByType<DebugTeleportPoint>(FindObjectsSortMode.None)
                    .Select(value => value.transform).ToArray();
            // Dropdowns are filled before the panel is hidden, so they are ready when it first
            // opens.
            RefreshChoices();
            panelRoot?.SetActive(false);
        }

        private void Update()
        {
            // Dropdowns are rebuilt only on frames where a reference that was missing has just
            // been found.
            if (EnsureReferences()) RefreshChoices();
            // The null check covers frames with no keyboard device.
            if (Keyboard.current?.f1Key.wasPressedThisFrame == true) SetOpen(!open);
            if (open && Time.unscaledTime >= nextDiagnosticsRefresh)
            {
                // Opening the panel resets this time to zero, so the first refresh happens on the
                // next frame.
                nextDiagnosticsRefresh = Time.unscaledTime + .2f;
                RefreshDiagnostics();
            }
        }

        /// <summary>
        /// Start and reset need only authority and a run controller. The phase and timer actions
        /// below also need the run to be Running.
        /// </summary>
        public void StartRun() => Mutate("Run started", () => run?.ServerStartRun());
        public void ResetRun() => Mutate("Run reset", () => run?.ServerResetRun());
        public void AdvancePhase() => MutateRunning("Phase advanced", () => run?.ServerAdvancePhase());
        public void AddThirtySeconds() => MutateRunning("Added 30 seconds", () => run?.ServerAdjustTimer(30));
        public void RemoveThirtySeconds() => MutateRunning("Removed 30 seconds", () => run?.ServerAdjustTimer(-30));
        /// <summary>
        /// Works in any run state. Evaluating right away lets the run react to the new total
        /// without waiting for its own check.
        /// </summary>
        public void AddQuota() => Mutate("Quota +25", () => { quotaCounter?.ServerAdd(25); run?.ServerEvaluateNow(); });

        public void SetQuota()
        {
            if (!CheckAuthority()) return;
            // Parsing uses the invariant culture, so "12.5" is read as 12.5 whatever the machine
            // locale. An empty field, a missing input or a missing counter reports failure.
            if (!quotaCounter || !float.TryParse(counterInput?.text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out float value))
            { Report("Enter a valid quota value.", false); return; }
            quotaCounter.ServerSet(value);
            run?.ServerEvaluateNow();
            Report($"Quota set to {value:0.##}", true);
        }

        public void SelectPhase()
        {
            if (!CheckRunning()) return;
            // With no dropdown, phase 0 is requested. The index is passed straight through because
            // the phase list is not filtered for nulls.
            int index = phaseDropdown ? phaseDropdown.value : 0;
            bool applied = run && run.ServerSetPhase(index);
            // CurrentPhase is read only when the set succeeded, which implies run exists.
            Report(applied ? "Phase set to " + run.CurrentPhase.displayName : "Phase selection was rejected.", applied);
        }

        public void CompleteFirstObjective() => MutateRunning("First objective forced met", () =>
        {
            // Always acts on list index 0, and a null entry there is skipped.
            if (objectives && objectives.Objectives.Count > 0) objectives.Objectives[0]?.ServerForceMet();
            run?.ServerEvaluateNow();
        });

        public void FailFirstObjective() => MutateRunning("First objective forced failed", () =>
        {
            if (objectives && objectives.Objectives.Count > 0) objectives.Objectives[0]?.ServerForceFailed();
            run?.ServerEvaluateNow();
        });

        public void CompleteSelectedObjective() => MutateSelectedObjective(true);
        public void FailSelectedObjective() => MutateSelectedObjective(false);

        public void TriggerFirstIncident()
        {
            if (!CheckRunning()) return;
            // Gives false when there is no director or no definitions; otherwise the director's
            // own result picks the message.
            bool applied = incidents && incidents.Definitions.Count > 0 && incidents.ServerTrigger(incidents.Definitions[0]);
            Report(applied ? "Triggered first incident" : "Incident could not be triggered.", applied);
        }

        public void TriggerSelectedIncident()
        {
            // TryGetIncident has already reported any failure.
            if (!TryGetIncident(out IncidentDefinition definition)) return;
            bool applied = incidents.ServerTrigger(definition);
            Report(applied ? "Triggered " + definition.DisplayName : "Could not trigger " + definition.DisplayName + ".", applied);
        }

        public void StopSelectedIncident()
        {
            if (!TryGetIncident(out IncidentDefinition definition)) return;
            bool applied = incidents.ServerStop(definition);
            Report(applied ? "Stopped " + definition.DisplayName : definition.DisplayName + " is not active.", applied);
        }

        public void StopAllIncidents() => Mutate("Stopped all incidents", () => incidents?.ServerStopAll());

        public void SpawnFirst()
        {
            // Returns with no status message when authority or a usable first catalog entry is
            // missing.
            if (!CanMutate || !spawnCatalog || spawnCatalog.Prefabs.Count == 0 || !spawnCatalog.Prefabs[0]) return;
            Camera camera = NetworkPlayer.LocalViewCamera;
            // Places the object two units in front of the local view camera, or at the panel's own
            // position when there is no camera.
            Vector3 position = camera ? camera.transform.position + camera.transform.forward * 2f : transform.position;
            // The object is instantiated locally and then handed to the network manager to be
            // spawned.
            GameObject spawned = UnityProxy.Instantiate(spawnCatalog.Prefabs[0], position, Quaternion.identity);
            NetworkManager.main.Spawn(spawned);
        }

        public void SpawnSelected()
        {
            if (!CheckAuthority()) return;
            // Options list only non-null prefabs, so the index is checked against that filtered
            // count and resolved through the same filter. With prefabs [A, null, B] the options
            // are A and B: value 1 resolves to B, and value 2 is rejected.
            if (!spawnCatalog || !spawnDropdown || spawnDropdown.value >= spawnCatalog.Prefabs.Count(value => value))
            { Report("Select a registered prefab.", false); return; }
            GameObject prefab = spawnCatalog.Prefabs.Where(value => value).ElementAt(spawnDropdown.value);
            Spawn(prefab);
            RefreshChoices();
            Report("Spawned " + prefab.name, true);
        }

        public void TeleportLocalPlayer()
        {
            // Moves only a local player in the Player role, always to the first point, and reports
            // nothing.
            if (!CanMutate || teleportPoints == null || teleportPoints.Length == 0 || !teleportPoints[0]) return;
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                if (player.IsLocalPlayer && player.Role == SessionRole.Player)
                    ServerTeleport(player, teleportPoints[0]);
        }

        /// <summary>
        /// Moves the player through its InteractionController. Returns false when the player,
        /// destination or controller is missing, so callers can report that.
        /// </summary>
        private static bool ServerTeleport(NetworkPlayer player, Transform destination)
        {
            if (!player || !destination) return false;
            var controller = player.GetComponent<Interaction.InteractionController>();
            if (!controller) return false;
            controller.ServerPlaceAt(destination.position, destination.rotation, false);
            return true;
        }

        public void TeleportSelectedPlayer()
        {
            if (!CheckAuthority()) return;
            if (!playerDropdown || !teleportDropdown || teleportPoints == null || teleportDropdown.value >= teleportPoints.Length)
            { Report("Select a player and teleport point.", false); return; }
            // Players are matched by the selected option's username text. With duplicate
            // usernames, the first live match is used.
            string chosen = playerDropdown.value < playerDropdown.options.Count ? playerDropdown.options[playerDropdown.value].text : null;
            NetworkPlayer player = NetworkPlayer.LivePlayers
                .FirstOrDefault(value => value && value.Role == SessionRole.Player && value.Username == chosen);
            if (!player || !teleportPoints[teleportDropdown.value])
            { Report("Selected player or teleport point is unavailable.", false); return; }
            if (!ServerTeleport(player, teleportPoints[teleportDropdown.value]))
            { Report(player.Username + " cannot be teleported.", false); return; }
            Report("Teleported " + player.Username, true);
        }

        /// <summary>
        /// Opening unlocks and shows the cursor, focuses the first button and rebuilds the
        /// dropdowns. Closing hides and locks the cursor whatever its state was before.
        /// </summary>
        private void SetOpen(bool value)
        {
            open = value;
            panelRoot?.SetActive(value);
            // Interactivity is only set here, so an authority change while the panel is open shows
            // after it is reopened.
            foreach (Button button in mutationButtons) if (button) button.interactable = CanMutate;
            Cursor.lockState = value ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = value;
            if (value && mutationButtons.Length > 0) EventSystem.current?.SetSelectedGameObject(mutationButtons[0].gameObject);
            if (value)
            {
                RefreshChoices();
                Report(CanMutate ? "Host debug authority ready." :
                    DebugAccessMessage(session && session.IsHost,
                        NetworkManager.main && NetworkManager.main.isServer,
                        session?.LocalPlayer?.Role ?? SessionRole.Spectator),
                    CanMutate);
                nextDiagnosticsRefresh = 0;
            }
        }

        private void RefreshDiagnostics()
        {
            if (!diagnostics) return;
            Camera camera = NetworkPlayer.LocalViewCamera;
            global::PurrNet.NetworkIdentity focused = null;
            // Casts up to 10 units along the camera's forward direction and takes the
            // NetworkIdentity on the hit collider or one of its parents. Item, socket and
            // workstation components are then looked up on that identity's object only.
            if (camera && Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 10))
                focused = hit.collider.GetComponentInParent<global::PurrNet.NetworkIdentity>();
            PhysicalItem item = focused ? focused.GetComponent<PhysicalItem>() : null;
            ItemSocket socket = focused ? focused.GetComponent<ItemSocket>() : null;
            Workstation workstation = focused ? focused.GetComponent<Workstation>() : null;
            // The phase shows -1 when there is no run, and the owner reads "server" when the
            // identity has no owner.
            string value = (CanMutate ? "HOST AUTHORITY" : "READ ONLY") + "\n" +
                $"Run: {(run ? run.State : RunState.Idle)}  Phase: {(run ? run.PhaseIndex : -1)}\n" +
                "Focused: " + (focused ? focused.name : "none") + "\n" +
                "Owner: " + (focused && focused.owner.HasValue ? focused.owner.Value.ToString() : "server") +
                (item ? $"  Item: {item.State}  Holders: {item.HolderCount}" + "  Socket: " + (item.Socket ? item.Socket.name : "none") : string.Empty) +
                (socket ? "  Socket occupant: " + (socket.Occupant ? socket.Occupant.name : "none") : string.Empty) +
                (workstation ? "  Workstation: " + (workstation.Occupant.HasValue ? workstation.Occupant.Value.ToString() : "empty") : string.Empty);
            if (value == lastDiagnostics) return;
            lastDiagnostics = value;
            diagnostics.text = value;
        }

        /// <summary>
        /// Looks up only the controllers that are still missing. Returns true if any of them was
        /// found on this call.
        /// </summary>
        private bool EnsureReferences()
        {
            bool changedAny = false;
            if (!run && (run = FindFirstObjectByType<RunController>())) changedAny = true;
            if (!objectives && (objectives = FindFirstObjectByType<ObjectiveController>())) changedAny = true;
            if (!incidents && (incidents = FindFirstObjectByType<IncidentDirector>())) changedAny = true;
            if (!session && (session = FindFirstObjectByType<GameSession>())) changedAny = true;
            return changedAny;
        }

        /// <summary>
        /// An action that needs a run controller but not a running run. The action's own outcome is
        /// not checked, so success is reported once it returns.
        /// </summary>
        private void Mutate(string message, Action action)
        {
            EnsureReferences();
            if (!CheckAuthority()) return;
            if (!run) { Report("No run controller in this scene.", false); return; }
            action?.Invoke();
            Report(message, true);
        }

        /// <summary>
        /// Authority is tested first, so a client without it sees the access message rather than
        /// the run-state message.
        /// </summary>
        private void MutateRunning(string message, Action action)
        {
            EnsureReferences();
            if (!CheckAuthority()) return;
            if (!CheckRunning()) return;
            action?.Invoke();
            Report(message, true);
        }

        private void MutateSelectedObjective(bool met)
        {
            if (!CheckRunning()) return;
            // Counts and indexes only non-null objectives, the same filter used to fill the
            // objective dropdown.
            if (!objectives || !objectiveDropdown || objectiveDropdown.value >= objectives.Objectives.Count(value => value))
            { Report("Select an objective.", false); return; }
            Objective objective = objectives.Objectives.Where(value => value).ElementAt(objectiveDropdown.value);
            if (met) objective?.ServerForceMet(); else objective?.ServerForceFailed();
            // Evaluates immediately so the run reacts to the forced result without waiting.
            run.ServerEvaluateNow();
            Report(objective.DisplayName + " forced " + (met ? "met" : "failed"), true);
        }

        /// <summary>
        /// Every failure path reports its own message, so callers just return on false.
        /// </summary>
        private bool TryGetIncident(out IncidentDefinition definition)
        {
            definition = null;
            if (!CheckRunning()) return false;
            if (!incidents || !incidentDropdown || incidentDropdown.value >= incidents.Definitions.Count(value => value))
            { Report("Select an incident.", false); return false; }
            definition = incidents.Definitions.Where(value => value).ElementAt(incidentDropdown.value);
            // Unity's implicit bool conversion makes this false for a destroyed or null
            // definition.
            return definition;
        }

        /// <summary>
        /// On failure, reports the reason from DebugAccessMessage, using the same inputs as
        /// CanMutate.
        /// </summary>
        private bool CheckAuthority()
        {
            if (CanMutate) return true;
            Report(DebugAccessMessage(session && session.IsHost,
                NetworkManager.main && NetworkManager.main.isServer,
                session?.LocalPlayer?.Role ?? SessionRole.Spectator), false);
            return false;
        }

        /// <summary>
        /// Passes only when authority holds and a run exists in the Running state.
        /// </summary>
        private bool CheckRunning()
        {
            if (!CheckAuthority()) return false;
            if (run && run.State == RunState.Running) return true;
            Report("Start the run first.", false);
            return false;
        }

        /// <summary>
        /// Nothing is written when no status label is assigned.
        /// </summary>
        private void Report(string message, bool applied)
        {
            if (actionStatus) actionStatus.text = (applied ? "Applied" : "Unavailable") + ": " + message;
        }

        private void Spawn(GameObject prefab)
        {
            if (!prefab) return;
            Camera camera = NetworkPlayer.LocalViewCamera;
            Vector3 position = camera ? camera.transform.position + camera.transform.forward * 2 : transform.position;
            NetworkManager.main.Spawn(UnityProxy.Instantiate(prefab, position, Quaternion.identity));
        }

        private void RefreshChoices()
        {
            // Phase names are not filtered. Every other list drops null entries, and the selection
            // code indexes through that same filter. The player list shows only the Player role,
            // which TeleportSelectedPlayer matches.
            SetOptions(phaseDropdown, run && run.Definition ? run.Definition.Phases.Select(value => value.displayName).ToArray() : Array.Empty<string>());
            SetOptions(objectiveDropdown, objectives?.Objectives.Where(value => value).Select(value => value.DisplayName).ToArray());
            SetOptions(incidentDropdown, incidents?.Definitions.Where(value => value).Select(value => value.DisplayName).ToArray());
            SetOptions(spawnDropdown, spawnCatalog?.Prefabs.Where(value => value).Select(value => value.name).ToArray());
            SetOptions(playerDropdown, NetworkPlayer.LivePlayers.Where(value => value && value.Role == SessionRole.Player).Select(value => value.Username).ToArray());
            SetOptions(teleportDropdown, teleportPoints?.Where(value => value).Select(value => value.name).ToArray());
        }

        /// <summary>
        /// Keeps the previously selected index across the rebuild. A null list leaves the dropdown
        /// with no options.
        /// </summary>
        private static void SetOptions(TMPro.TMP_Dropdown dropdown, string[] values)
        {
            if (!dropdown) return;
            int selected = dropdown.value;
            dropdown.ClearOptions();
            dropdown.AddOptions((values ?? Array.Empty<string>()).ToList());
            dropdown.value = selected;
        }
    }
}
