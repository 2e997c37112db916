/*
 * Runs one persistent multiplayer session on top of PurrNet's NetworkManager. It loads saved
 * preferences, starts a solo, LAN-host or LAN-client connection, tracks the lobby roster and the
 * server-side join assignments, follows the host into gameplay scenes, and returns to the menu on
 * leave or failure. Each public operation calls BeginOperation, which cancels the previous
 * operation and bumps a generation counter. Every async continuation checks IsCurrent, so a
 * superseded one touches no state. Initialize, run through GetProcess, must finish before Update
 * or any connect method, because it creates the LAN discovery and hooks the network events.
 * Discovery scans while offline and advertises while a LAN host sits in the lobby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Creator;
using Cysharp.Threading.Tasks;
using Mosaic.Feather.Runtime;
using Mosaic.Processing.Runtime;
using Mosaic.Processing.Runtime.Abstractions;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using Player;
using PurrNet;
using PurrNet.Modules;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Session
{
    /// <summary>
    /// Session lifecycle.  The main menu owns connection state, LAN
    /// discovery, and session identity; loaded maps are pure gameplay content.
    /// </summary>
    public sealed class GameSession : MonoBehaviour, Mosaic.Feather.Runtime.Abstractions.Dependency.IDependency, IProcessProvider
    {
        /// <summary>
        /// Player and spectator caps are checked separately in OnPlayerJoined. MaxConnections is
        /// their sum (4 + 4), and it also bounds the UDP transport and networkManager.playerCount.
        /// </summary>
        public const int MaxPlayers = 4;
        public const int MaxSpectators = 4;
        public const int MaxConnections = 8;

        // Step rates are an authored contract, not tuning freedom on the wire:
        // 20 Hz is the floor a Step may rely on, 120 Hz the ceiling beyond
        // which replication precision no longer earns its cost.
        public const int MinimumTickRate = 20;
        public const int MaximumTickRate = 120;

        /// <summary>
        /// PlayerPrefs keys for the persisted username, colour and join role, read back in
        /// Initialize.
        /// </summary>
        const string UsernameKey = "ProjectS.Username";
        const string PlayerColorKey = "ProjectS.PlayerColor";
        const string JoinRoleKey = "ProjectS.JoinRole";
        /// <summary>
        /// StartAsync requires this active scene, and LoadMenuSafelyAsync loads it directly as a
        /// fallback.
        /// </summary>
        const string MenuScene = "Menu";

        /// <summary>
        /// All three references must be assigned, or Initialize throws before subscribing to
        /// anything.
        /// </summary>
        [SerializeField] NetworkManager networkManager;
        [SerializeField] LocalTransport localTransport;
        [SerializeField] UDPTransport udpTransport;
        [Tooltip("Simulation and network tick rate in Hz. The single authored knob — nothing in the project should assume a particular value; derive from NetworkManager.tickModule instead. Applied before the transport starts, because PurrNet refuses the change once a tick manager runs."), SerializeField, Range(MinimumTickRate, MaximumTickRate)] int tickRate = 30;
        /// <summary>
        /// Drives the gameplay load for hosts, the followed load for clients and the return to the
        /// menu.
        /// </summary>
        [Inject(Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes.BucketMode.Undefined)] readonly SceneFlow sceneFlow;

        /// <summary>
        /// Cached copy of the last live roster, returned by Roster when no NetworkPlayer is live.
        /// NotifyRosterChanged overwrites it only with a non-empty live list or while offline.
        /// </summary>
        readonly List<SessionPlayer> roster = new List<SessionPlayer>();
        /// <summary>
        /// Server-side record of each joined player's request (username, colour, role). It is
        /// filled in OnPlayerJoined, rewritten by ReserveColor and read for capacity checks and
        /// ExpectedPlayerCount.
        /// </summary>
        readonly Dictionary<PlayerID, SessionJoinRequest> assignments = new Dictionary<PlayerID, SessionJoinRequest>();
        LanDiscovery discovery;
        ScenesModule scenes;
        SessionAuthenticator authenticator;
        /// <summary>
        /// Set only at the end of Initialize; Update and OnDestroy rely on it to know the events
        /// and discovery exist.
        /// </summary>
        bool initialized;
        /// <summary>
        /// While leaving or recovering is set, OnClientConnectionState and OnUdpDisconnected ignore
        /// the disconnects caused by stopping the network deliberately.
        /// </summary>
        bool leaving;
        bool recovering;
        /// <summary>
        /// Only the instance that survived Awake sets this, so a destroyed duplicate skips all
        /// cleanup in OnDestroy.
        /// </summary>
        bool primary;
        /// <summary>
        /// Set when a LAN client sees the host start a gameplay scene. If this happens while
        /// connecting, StartAsync follows into gameplay instead of entering the lobby.
        /// </summary>
        bool pendingNetworkGameplay;
        /// <summary>
        /// Guards FollowNetworkGameplayAsync against running twice for one scene load.
        /// </summary>
        bool followingNetworkGameplay;
        /// <summary>
        /// Incremented by BeginOperation; an async step holding an older value is stale.
        /// </summary>
        int operationGeneration;
        /// <summary>
        /// Linked to destroyCancellationToken, so destroying the object also cancels the running
        /// operation.
        /// </summary>
        CancellationTokenSource operationCancellation;
        string attemptedEndpoint = "session";
        /// <summary>
        /// Client-side UDP disconnect reason from the latest attempt, cleared in StartAsync. The
        /// local transport never sets it, so solo failures get the generic text.
        /// </summary>
        DisconnectReason? lastDisconnectReason;

        public string Username { get; private set; } = "Dwarf";
        public SessionState State { get; private set; }
        public SessionMode Mode { get; private set; }
        public PlayerColorId PreferredColor { get; private set; }
        public SessionRole PreferredJoinRole { get; private set; }
        public SessionRole PendingJoinRole { get; private set; }
        /// <summary>
        /// Solo counts as host because it starts both a server and a client on the local transport.
        /// </summary>
        public bool IsHost => (Mode == SessionMode.Solo || Mode == SessionMode.LanHost) && State != SessionState.Offline;
        /// <summary>
        /// True across the whole connect, load, leave or recovery window, not only while awaiting.
        /// </summary>
        public bool IsOperationActive => leaving || recovering || State == SessionState.Connecting || State == SessionState.Loading;

        /// <summary>Number of active players this lobby reserved. The host is
        /// always one of them, whether or not its NetworkPlayer has
        /// replicated yet, so the count never drops below one.</summary>
        public int CurrentPlayerCount => Mathf.Clamp(ActivePlayers.Count, 1, MaxPlayers);
        public int SpectatorCount => Spectators.Count;
        /// <summary>
        /// Each read filters Roster into a new array, so counts can change between two reads.
        /// </summary>
        public IReadOnlyList<SessionPlayer> ActivePlayers => Roster.Where(player => player.Role == SessionRole.Player).ToArray();
        public IReadOnlyList<SessionPlayer> Spectators => Roster.Where(player => player.Role == SessionRole.Spectator).ToArray();
        /// <summary>
        /// Counts only the server's assignments, so it is meaningful on the host alone; a client
        /// with none gets an ExpectedPlayerCount of 1.
        /// </summary>
        internal int AssignedPlayerCount => assignments.Values.Count(x => x.role == SessionRole.Player);
        public int ExpectedPlayerCount => Mathf.Max(1, AssignedPlayerCount);
        /// <summary>
        /// Clamps a serialized value outside the range, e.g. 10 becomes 20 and 200 becomes 120.
        /// </summary>
        public int TickRate => Mathf.Clamp(tickRate, MinimumTickRate, MaximumTickRate);

        /// <summary>Push the authored step rate onto the NetworkManager. Called once per
        /// transport startup, before the tick module exists to be refused.</summary>
        void ApplyTickRate()
        {
            // Does nothing when no NetworkManager is assigned.
            if (!networkManager) return;
            int value = TickRate;
            // Writes only when the value differs, leaving an already matching manager untouched.
            if (networkManager.tickRate != value) networkManager.tickRate = value;
        }
        internal int AssignedSpectatorCount => assignments.Values.Count(x => x.role == SessionRole.Spectator);
        /// <summary>
        /// First local entry in Roster, or null when none is local, for example offline with an
        /// empty cached roster.
        /// </summary>
        public SessionPlayer? LocalPlayer
        {
            get
            {
                foreach (SessionPlayer player in Roster)
                    if (player.IsLocal) return player;
                return null;
            }
        }

        /// <summary>Returns true once name rules pass and no other
        /// player carries it. The caller owns
        /// the error message, so a rejected name stays put for a retry.</summary>
        public bool SetUsername(string value, out string error)
        {
            // SessionRules normalizes the name and supplies the error text on failure.
            if (!SessionRules.TryNormalizeUsername(value, out string normalized, out error))
                return false;
            // Only non-local players count as duplicates, so re-submitting one's own name passes.
            // The check uses Roster, which offline may be the cached list.
            if (SessionRules.IsDuplicate(normalized, Roster.Where(player => !player.IsLocal)))
            {
                error = "That username is already in use.";
                return false;
            }
            // The normalized form, not the raw input, is stored and persisted at once.
            Username = normalized;
            PlayerPrefs.SetString(UsernameKey, normalized);
            PlayerPrefs.Save();
            return true;
        }

        /// <summary>Main-menu choices become the next lobby's value; in a lobby the local
        /// player requests a server-approved change.  Loading and gameplay lock it.</summary>
        public bool SetPreferredColor(PlayerColorId color, out string error)
        {
            // Rejects integers cast to PlayerColorId that name no member.
            if (!Enum.IsDefined(typeof(PlayerColorId), color))
            {
                error = "Choose a valid player color."; return false;
            }
            // Connecting is locked too, since no local NetworkPlayer exists yet to send the
            // request.
            if (State is SessionState.Loading or SessionState.InGame or SessionState.Connecting)
            {
                error = "Player color is locked while loading or playing."; return false;
            }
            // Offline the choice is simply saved as the next lobby's colour.
            if (State == SessionState.Offline)
            {
                SavePreferredColor(color);
                error = string.Empty;
                return true;
            }

            // Online the change goes through the local NetworkPlayer. A true result only means the
            // request was sent: the preference changes in AcceptPreferredColor, and
            // RejectPreferredColor raises ColorSelectionFailed.
            NetworkPlayer local = NetworkPlayer.LivePlayers.FirstOrDefault(player => player.SessionPlayer.IsLocal);
            if (!local)
            {
                error = "Local player is not ready.";
                return false;
            }
            local.RequestColorChange(color);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Role can change only offline; it becomes both the stored preference and the role used by
        /// the next join.
        /// </summary>
        public bool SetPreferredJoinRole(SessionRole role, out string error)
        {
            if (!Enum.IsDefined(typeof(SessionRole), role))
            {
                error = "Choose Player or Spectator.";
                return false;
            }
            if (State != SessionState.Offline)
            {
                error = "Role is locked while connected.";
                return false;
            }
            PreferredJoinRole = role;
            PendingJoinRole = role;
            // Stored as a byte value widened to int; Initialize rejects undefined values when
            // reading it back.
            PlayerPrefs.SetInt(JoinRoleKey, (byte)role);
            PlayerPrefs.Save();
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Persists the approved colour and raises RosterChanged so listeners redraw the lobby.
        /// </summary>
        internal void AcceptPreferredColor(PlayerColorId color)
        {
            SavePreferredColor(color);
            RosterChanged?.Invoke();
        }

        internal void RejectPreferredColor(string error) => ColorSelectionFailed?.Invoke(error);

        void SavePreferredColor(PlayerColorId color)
        {
            PreferredColor = color;
            PlayerPrefs.SetInt(PlayerColorKey, (byte)color);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Prefers the live NetworkPlayers, building a new array per read, and otherwise falls back
        /// to the cached list.
        /// </summary>
        public IReadOnlyList<SessionPlayer> Roster
        {
            get
            {
                return NetworkPlayer.LivePlayers.Count > 0
                    ? NetworkPlayer.LivePlayers.Select(player => player.SessionPlayer).ToArray()
                    : roster;
            }
        }

        /// <summary>
        /// Empty until Initialize has created discovery.
        /// </summary>
        public IReadOnlyList<LanSessionInfo> LanSessions => discovery?.Sessions ?? Array.Empty<LanSessionInfo>();

        public event Action<SessionState> StateChanged;
        public event Action RosterChanged;
        public event Action LanSessionsChanged;
        public event Action<string> ConnectionFailed;
        /// <summary>
        /// Raised only from RecoverToMenuAsync with closed set, i.e. when a client disconnect
        /// triggers recovery. Other failures go to ConnectionFailed.
        /// </summary>
        public event Action<string> SessionClosed;
        public event Action<string> ColorSelectionFailed;

        /// <summary>
        /// Exposes this instance to the dependency container.
        /// </summary>
        [Provide(Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes.BucketMode.Undefined)]
        GameSession Provide() => this;

        /// <summary>
        /// Resolves any registered GameSession. If another instance exists, the throw sends control
        /// to the catch, which destroys this object. Any exception from the lookup also ends there,
        /// and primary stays false.
        /// </summary>
        void Awake()
        {
            try
            {
                GameSession existing = Mosaic.Feather.Runtime.DependencyLocation.FeatherDL
                    .Resolve<GameSession>().AnySafe();
                if (existing && existing != this) throw new InvalidOperationException();
                primary = true;
                PurrNet.UnityProxy.DontDestroyOnLoad(gameObject);
            }
            catch
            {
                // Only the first instance survives; a duplicate removes itself.
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>
        /// Discovery is ticked with unscaled real time. A LAN host in the lobby refreshes its
        /// advertisement every frame so counts and joinability stay current.
        /// </summary>
        void Update()
        {
            if (!initialized || discovery == null) return;
            discovery.Tick(Time.realtimeSinceStartup);
            if (Mode == SessionMode.LanHost && State == SessionState.Lobby)
                discovery.UpdateAdvertisement(CreateAdvertisement());
        }

        /// <summary>
        /// Duplicates return at once, so they cannot unbind or dispose what the primary instance
        /// owns.
        /// </summary>
        void OnDestroy()
        {
            if (!primary) return;
            // Events are detached only when Initialize attached them.
            if (initialized)
            {
                networkManager.onClientConnectionState -= OnClientConnectionState;
                networkManager.onPlayerJoined -= OnPlayerJoined;
                networkManager.onPlayerLeft -= OnPlayerLeft;
                udpTransport.onDisconnected -= OnUdpDisconnected;
                NetworkPlayer.LivePlayersChanged -= NotifyRosterChanged;
            }
            UnsubscribeSceneEvents();
            operationCancellation?.Cancel();
            operationCancellation?.Dispose();
            discovery?.Dispose();
            // Removes the binding that Awake's lookup relied on, so a later instance can register.
            Mosaic.Feather.Runtime.DependencyLocation.FeatherDL.Unbind<GameSession>()
                .FromBucket(Mosaic.Feather.Runtime.Settings.FeatherSettings.DefaultBucketIdentifier).Unbind();
        }

        /// <summary>
        /// Initialization runs as a process step rather than in Awake.
        /// </summary>
        public IProcess GetProcess() => new Process()
            .AddProcessable(new ActionProcessable(Initialize));

        /// <summary>
        /// Idempotent: a second call returns immediately.
        /// </summary>
        void Initialize()
        {
            if (initialized) return;
            if (!networkManager || !localTransport || !udpTransport)
                throw new InvalidOperationException("GameSession transports are not configured.");
            Username = PlayerPrefs.GetString(UsernameKey, "Dwarf");
            // An undefined stored colour falls back to Teal, and an undefined role falls back to
            // Player.
            PlayerColorId savedColor = (PlayerColorId)PlayerPrefs.GetInt(PlayerColorKey, 0);
            PreferredColor = Enum.IsDefined(typeof(PlayerColorId), savedColor) ? savedColor : PlayerColorId.Teal;
            SessionRole savedRole = (SessionRole)PlayerPrefs.GetInt(JoinRoleKey, (int)SessionRole.Player);
            PreferredJoinRole = Enum.IsDefined(typeof(SessionRole), savedRole) ? savedRole : SessionRole.Player;
            PendingJoinRole = PreferredJoinRole;
            // The authenticator must sit on the same GameObject; OnPlayerJoined reads join
            // requests from it.
            authenticator = GetComponent<SessionAuthenticator>();
            if (!authenticator) throw new InvalidOperationException("Session authenticator is not configured.");
            networkManager.onClientConnectionState += OnClientConnectionState;
            networkManager.onPlayerJoined += OnPlayerJoined;
            networkManager.onPlayerLeft += OnPlayerLeft;
            udpTransport.onDisconnected += OnUdpDisconnected;
            NetworkPlayer.LivePlayersChanged += NotifyRosterChanged;
            // Scanning starts immediately because the session begins offline.
            discovery = new LanDiscovery();
            discovery.SessionsChanged += NotifyLanSessionsChanged;
            discovery.StartScanning();
            initialized = true;
        }

        public async Cysharp.Threading.Tasks.UniTask PlaySoloAsync()
        {
            if (!CanConnect()) return;
            // BeginOperation runs before Mode changes, so any previous operation is cancelled
            // first.
            var operation = BeginOperation();
            Mode = SessionMode.Solo;
            discovery.Stop();
            await StartAsync(localTransport, true, operation.generation, operation.token);
        }

        public async Cysharp.Threading.Tasks.UniTask HostLanAsync()
        {
            if (!CanConnect()) return;
            var operation = BeginOperation();
            Mode = SessionMode.LanHost;
            // The host also starts a client on this transport, hence the loopback address. Port
            // and connection limit configure the listening side.
            udpTransport.address = "127.0.0.1";
            udpTransport.serverPort = SessionRules.DefaultGamePort;
            udpTransport.maxConnections = MaxConnections;
            discovery.Stop();
            await StartAsync(udpTransport, true, operation.generation, operation.token);
            // Advertising starts only if StartAsync reached the lobby. After a failure, recovery
            // restarts scanning instead.
            if (State == SessionState.Lobby) discovery.StartAdvertising(CreateAdvertisement());
        }

        public Cysharp.Threading.Tasks.UniTask JoinLanAsync(LanSessionInfo session)
        {
            // Pre-checks the advertised slots for the pending role. For example, role Player with
            // PlayerCount 4 and MaxPlayers 4 fails without connecting. The server still enforces
            // capacity in OnPlayerJoined.
            bool playerFull = PendingJoinRole == SessionRole.Player && session.PlayerCount >= session.MaxPlayers;
            bool spectatorFull = PendingJoinRole != SessionRole.Player && session.SpectatorCount >= session.MaxSpectators;
            if (!session.IsJoinable || playerFull || spectatorFull)
            {
                ConnectionFailed?.Invoke(PendingJoinRole == SessionRole.Player
                    ? "That LAN session has no active-player slots." : "That LAN session has no spectator slots.");
                return Cysharp.Threading.Tasks.UniTask.CompletedTask;
            }
            return JoinLanAsync(session.Address, session.Port);
        }

        public async Cysharp.Threading.Tasks.UniTask JoinLanAsync(string address, ushort port = SessionRules.DefaultGamePort)
        {
            if (!CanConnect()) return;
            // CanConnect runs first, so an active session reports that rather than an address
            // error. Port 0 is rejected.
            if (string.IsNullOrWhiteSpace(address) || port == 0)
            {
                ConnectionFailed?.Invoke("Enter a valid host address.");
                return;
            }
            var operation = BeginOperation();
            Mode = SessionMode.LanClient;
            udpTransport.address = address.Trim();
            udpTransport.serverPort = port;
            discovery.Stop();
            await StartAsync(udpTransport, false, operation.generation, operation.token);
        }

        public Cysharp.Threading.Tasks.UniTask RefreshLanSessionsAsync()
        {
            // Refreshing is ignored once connected, because discovery is stopped then.
            if (State == SessionState.Offline) discovery.Refresh();
            return Cysharp.Threading.Tasks.UniTask.CompletedTask;
        }

        public async Cysharp.Threading.Tasks.UniTask StartGameAsync()
        {
            // Only a host in the lobby can start. Discovery stops so the lobby is no longer
            // advertised during the load.
            if (!IsHost || State != SessionState.Lobby) return;
            var operation = BeginOperation();
            discovery.Stop();
            SetState(SessionState.Loading);
            try
            {
                await sceneFlow.LoadGameplayAsync();
                if (IsCurrent(operation.generation)) SetState(SessionState.InGame);
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns to the lobby unless recovery already took the session
                // offline.
                if (IsCurrent(operation.generation) && State != SessionState.Offline)
                    SetState(SessionState.Lobby);
            }
            catch (Exception exception)
            {
                // Other failures return to the lobby, report the message and re-advertise a LAN
                // host's lobby.
                if (IsCurrent(operation.generation))
                {
                    SetState(SessionState.Lobby);
                    ConnectionFailed?.Invoke(exception.Message);
                    if (Mode == SessionMode.LanHost) discovery.StartAdvertising(CreateAdvertisement());
                }
            }
        }

        public async Cysharp.Threading.Tasks.UniTask LeaveAsync()
        {
            // LeaveAsync needs no precondition: it can interrupt any operation, and BeginOperation
            // cancels whatever was running.
            var operation = BeginOperation();
            // Set before stopping the network so the resulting disconnect callbacks do not start a
            // recovery.
            leaving = true;
            try
            {
                UnsubscribeSceneEvents();
                discovery.Stop();
                // Stopping both is harmless for a pure client; WaitForNetworkCleanupAsync then
                // confirms both sides are down.
                networkManager.StopClient();
                networkManager.StopServer();
                await WaitForNetworkCleanupAsync(operation.token);
                await LoadMenuSafelyAsync(operation.generation, operation.token);
            }
            catch (OperationCanceledException) when (!IsCurrent(operation.generation)) { }
            catch (Exception exception)
            {
                if (IsCurrent(operation.generation)) ConnectionFailed?.Invoke(exception.Message);
            }
            finally
            {
                // Reset happens only if no newer operation has started; otherwise that operation
                // owns the state.
                if (IsCurrent(operation.generation))
                {
                    roster.Clear();
                    assignments.Clear();
                    RosterChanged?.Invoke();
                    pendingNetworkGameplay = false;
                    followingNetworkGameplay = false;
                    SetState(SessionState.Offline);
                    discovery.StartScanning();
                    recovering = false;
                    leaving = false;
                    sceneFlow.CompleteNetworkLoad();
                }
            }
        }

        bool CanConnect()
        {
            // Both this state machine and the NetworkManager must be offline, so a transport still
            // shutting down blocks a new start.
            if (State == SessionState.Offline && networkManager.isOffline) return true;
            ConnectionFailed?.Invoke("Leave the current session first.");
            return false;
        }

        async Cysharp.Threading.Tasks.UniTask StartAsync(GenericTransport transport, bool host, int generation, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                Scene activeScene = SceneManager.GetActiveScene();
                // Sessions start only from the Menu scene, whose scene is handed to
                // ResetOriginalScene.
                if (activeScene.name != MenuScene)
                    throw new InvalidOperationException("A session can only start from the Menu scene.");
                networkManager.ResetOriginalScene(activeScene);
                // The endpoint text feeds every failure message, e.g. "address:port" for UDP or
                // "local session" for solo.
                attemptedEndpoint = ReferenceEquals(transport, udpTransport)
                    ? $"{udpTransport.address}:{udpTransport.serverPort}" : "local session";
                lastDisconnectReason = null;
                SetState(SessionState.Connecting);
                // The tick rate must be applied before the transport starts.
                ApplyTickRate();
                networkManager.transport = transport;
                // Subscribing before starting catches a gameplay load that arrives during the
                // connect.
                SubscribeSceneEvents();
                if (host)
                {
                    // A host starts the server first, then its own client.
                    networkManager.StartServer();
                    networkManager.StartClient();
                }
                else
                {
                    networkManager.StartClient();
                }
                await WaitForConnectionAsync(token);
                if (!IsCurrent(generation)) return;
                // Subscribes again after connecting; the unsubscribe inside keeps a single
                // handler, now on the manager's current scene module.
                SubscribeSceneEvents();
                await WaitForLocalPlayerAsync(token);
                // Hosts go to the lobby. A client that saw a gameplay load while connecting
                // follows it instead.
                if (host)
                {
                    if (IsCurrent(generation)) SetState(SessionState.Lobby);
                }
                else if (pendingNetworkGameplay)
                    await FollowNetworkGameplayAsync(generation, token);
                else if (IsCurrent(generation)) SetState(SessionState.Lobby);
            }
            catch (OperationCanceledException) when (!IsCurrent(generation)) { }
            catch (Exception exception)
            {
                // Failures tear the network down and report through ConnectionFailed, with closed
                // false.
                if (IsCurrent(generation)) await RecoverToMenuAsync(generation, exception.Message, false, token);
            }
        }

        async Cysharp.Threading.Tasks.UniTask WaitForConnectionAsync(CancellationToken token)
        {
            // Waits up to 10 s of real time. A Disconnected state before Connecting is ignored,
            // since the client may not have begun yet. A Disconnected state after Connecting ends
            // the wait early.
            float deadline = Time.realtimeSinceStartup + 10f;
            bool started = false;
            while (Time.realtimeSinceStartup < deadline)
            {
                ConnectionState state = networkManager.clientState;
                if (state == ConnectionState.Connected) return;
                if (state == ConnectionState.Connecting) started = true;
                if (started && state == ConnectionState.Disconnected) break;
                await Cysharp.Threading.Tasks.UniTask.Yield(Cysharp.Threading.Tasks.PlayerLoopTiming.Update, token);
            }
            // Reached on timeout or early disconnect; the message uses the last recorded UDP
            // reason.
            throw new InvalidOperationException(FormatConnectionFailure(attemptedEndpoint, lastDisconnectReason, false));
        }

        async Cysharp.Threading.Tasks.UniTask WaitForLocalPlayerAsync(CancellationToken token)
        {
            // A connection alone is not enough: the local NetworkPlayer must appear within 10 s or
            // a TimeoutException is thrown.
            float deadline = Time.realtimeSinceStartup + 10f;
            while (!NetworkPlayer.LivePlayers.Any(player => player.SessionPlayer.IsLocal))
            {
                if (Time.realtimeSinceStartup >= deadline)
                    throw new TimeoutException(FormatConnectionFailure(attemptedEndpoint, lastDisconnectReason, true));
                await Cysharp.Threading.Tasks.UniTask.Yield(Cysharp.Threading.Tasks.PlayerLoopTiming.Update, token);
            }
        }

        void OnClientConnectionState(ConnectionState state)
        {
            // Reacts only to a disconnect while a session is active and no leave or recovery is
            // underway. This includes the Connecting state, where the new operation makes
            // StartAsync's one stale and recovery reports through SessionClosed.
            if (state != ConnectionState.Disconnected || State == SessionState.Offline || leaving || recovering) return;
            var operation = BeginOperation();
            HandleSessionClosedAsync(operation.generation, operation.token).Forget();
        }

        async Cysharp.Threading.Tasks.UniTaskVoid HandleSessionClosedAsync(int generation, CancellationToken token)
        {
            await RecoverToMenuAsync(generation, FormatConnectionFailure(attemptedEndpoint, lastDisconnectReason, false), true, token);
        }

        void OnUdpDisconnected(Connection connection, DisconnectReason reason, bool asServer)
        {
            // Records only client-side disconnects that were not caused deliberately.
            if (!asServer && !leaving && !recovering) lastDisconnectReason = reason;
        }

        void OnPlayerJoined(PlayerID player, bool isReconnect, bool asServer)
        {
            // Server side only, first joins only; reconnects keep their existing assignment.
            if (!asServer || isReconnect) return;
            // Without a connection or a stored authenticator request, the player gets a default
            // Player request.
            if (!networkManager.playerModule.TryGetConnection(player, out Connection connection)
                || !authenticator.TryConsume(connection, out SessionJoinRequest request))
                request = new SessionJoinRequest("Player", PlayerColorId.Teal, SessionRole.Player);
            // The entry is added before counting, so counts include the newcomer. With four
            // players assigned, a fifth makes five, which is more than 4, and that player is
            // removed and kicked.
            assignments[player] = request;
            bool capacityReached = request.role == SessionRole.Player
                ? AssignedPlayerCount > MaxPlayers : AssignedSpectatorCount > MaxSpectators;
            // Any join during Loading or InGame is also rejected.
            if (networkManager.playerCount > MaxConnections ||
                capacityReached ||
                State == SessionState.Loading || State == SessionState.InGame)
            {
                assignments.Remove(player);
                networkManager.playerModule.KickPlayer(player);
            }
        }

        void OnPlayerLeft(PlayerID player, bool asServer)
        {
            if (asServer) assignments.Remove(player);
        }

        /// <summary>
        /// Exposes the server's stored request for a player; false for unknown players.
        /// </summary>
        internal bool TryGetJoinRequest(PlayerID player, out SessionJoinRequest request) => assignments.TryGetValue(player, out request);

        // A colour accepted in the lobby becomes the player's reservation, which seats it in the next scene.
        internal void ReserveColor(PlayerID player, PlayerColorId color)
        {
            // Unknown players are ignored. Known entries are replaced with a new request that
            // keeps the username and role.
            if (assignments.TryGetValue(player, out SessionJoinRequest request))
                assignments[player] = new SessionJoinRequest(request.username, color, request.role);
        }

        internal void HandleJoinDenied(SessionJoinDenial? denial)
        {
            // A null or unrecognised denial gets the generic rejection text.
            ConnectionFailed?.Invoke(denial switch
            {
                SessionJoinDenial.PlayerSlotsFull => "The lobby has no active-player slots.",
                SessionJoinDenial.SpectatorSlotsFull => "The lobby has no spectator slots.",
                SessionJoinDenial.RunAlreadyStarted => "The playtest has already started.",
                _ => "The host rejected the session request."
            });
        }

        void SubscribeSceneEvents()
        {
            // Unsubscribing first keeps at most one handler attached; scenes stays null if the
            // manager has no scene module.
            UnsubscribeSceneEvents();
            scenes = networkManager.sceneModule;
            if (scenes == null) return;
            scenes.onPreSceneLoaded += OnNetworkSceneLoading;
        }

        void UnsubscribeSceneEvents()
        {
            if (scenes == null) return;
            scenes.onPreSceneLoaded -= OnNetworkSceneLoading;
            scenes = null;
        }

        void OnNetworkSceneLoading(SceneID scene, bool asServer)
        {
            // Only client-side callbacks on LAN clients matter; hosts drive the load themselves
            // through StartGameAsync.
            if (asServer || Mode != SessionMode.LanClient || leaving || scenes == null) return;
            // Non-gameplay scenes and scenes without known state are ignored.
            if (!scenes.TryGetSceneState(scene, out SceneState sceneState) || !IsGameplayScene(sceneState.scene.name)) return;
            // Recorded and announced to sceneFlow before deciding whether to follow, so a
            // connecting StartAsync can pick it up.
            pendingNetworkGameplay = true;
            sceneFlow.BeginNetworkLoad(sceneState.scene.name);
            // Following starts here only from the lobby; during Connecting, StartAsync handles it.
            if (State != SessionState.Lobby || followingNetworkGameplay) return;
            // Tied to the current operation's token, falling back to the destroy token if none
            // exists yet.
            FollowNetworkGameplayAsync(operationGeneration, operationCancellation?.Token ?? destroyCancellationToken).Forget();
        }

        async Cysharp.Threading.Tasks.UniTask FollowNetworkGameplayAsync(int generation, CancellationToken token)
        {
            // Stale or duplicate calls return without changing state.
            if (!IsCurrent(generation) || followingNetworkGameplay) return;
            followingNetworkGameplay = true;
            SetState(SessionState.Loading);
            try
            {
                await sceneFlow.FollowNetworkGameplayAsync();
                // Moves to InGame only if nothing, such as a recovery, changed the state during
                // the load.
                if (IsCurrent(generation) && State == SessionState.Loading) SetState(SessionState.InGame);
            }
            catch (OperationCanceledException) when (!IsCurrent(generation)) { }
            catch (Exception exception)
            {
                if (IsCurrent(generation)) await RecoverToMenuAsync(generation, exception.Message, false, token);
            }
            finally
            {
                // Flags are cleared only for the current operation; a newer one has already reset
                // them in BeginOperation.
                if (IsCurrent(generation))
                {
                    pendingNetworkGameplay = false;
                    followingNetworkGameplay = false;
                }
            }
        }

        (int generation, CancellationToken token) BeginOperation()
        {
            // Cancels and disposes the previous operation's token. The new generation comes from
            // Interlocked.Increment: for example 3 becomes 4, and anything still holding 3 fails
            // IsCurrent.
            operationCancellation?.Cancel();
            operationCancellation?.Dispose();
            operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            pendingNetworkGameplay = false;
            followingNetworkGameplay = false;
            return (Interlocked.Increment(ref operationGeneration), operationCancellation.Token);
        }

        /// <summary>
        /// Volatile read so the comparison sees the latest increment.
        /// </summary>
        bool IsCurrent(int generation) => generation == Volatile.Read(ref operationGeneration);

        async Cysharp.Threading.Tasks.UniTask WaitForNetworkCleanupAsync(CancellationToken token)
        {
            // Waits up to 10 s for both client and server to report Disconnected, then throws with
            // both states if either is still up.
            float deadline = Time.realtimeSinceStartup + 10f;
            while ((networkManager.clientState != ConnectionState.Disconnected ||
                    networkManager.serverState != ConnectionState.Disconnected) &&
                   Time.realtimeSinceStartup < deadline)
                await Cysharp.Threading.Tasks.UniTask.Yield(Cysharp.Threading.Tasks.PlayerLoopTiming.Update, token);
            if (networkManager.clientState != ConnectionState.Disconnected ||
                networkManager.serverState != ConnectionState.Disconnected)
                throw new TimeoutException("Network cleanup timed out " +
                    $"(client={networkManager.clientState}, server={networkManager.serverState}).");
        }

        async Cysharp.Threading.Tasks.UniTask RecoverToMenuAsync(int generation, string message, bool closed, CancellationToken token)
        {
            // Returns if superseded; recovering then blocks further disconnect handling until
            // reset.
            if (!IsCurrent(generation)) return;
            recovering = true;
            string recoveryError = null;
            try
            {
                UnsubscribeSceneEvents();
                discovery.Stop();
                networkManager.StopClient();
                networkManager.StopServer();
                await WaitForNetworkCleanupAsync(token);
                // Loads the menu only if still current after cleanup.
                if (IsCurrent(generation)) await LoadMenuSafelyAsync(generation, token);
            }
            catch (OperationCanceledException) when (!IsCurrent(generation)) { }
            catch (Exception exception)
            {
                if (IsCurrent(generation)) recoveryError = exception.Message;
            }
            finally
            {
                if (IsCurrent(generation))
                {
                    roster.Clear();
                    assignments.Clear();
                    RosterChanged?.Invoke();
                    pendingNetworkGameplay = false;
                    followingNetworkGameplay = false;
                    SetState(SessionState.Offline);
                    discovery.StartScanning();
                    recovering = false;
                    sceneFlow.CompleteNetworkLoad();
                    // A failed menu load is appended, e.g. "Could not connect to host. Menu
                    // recovery failed: <error>".
                    string reason = string.IsNullOrEmpty(recoveryError)
                        ? message : $"{message} Menu recovery failed: {recoveryError}";
                    // closed picks the event, SessionClosed for a dropped session and
                    // ConnectionFailed for a failed attempt.
                    if (closed) SessionClosed?.Invoke(reason);
                    else ConnectionFailed?.Invoke(reason);
                }
            }
        }

        async Cysharp.Threading.Tasks.UniTask LoadMenuSafelyAsync(int generation, CancellationToken token)
        {
            // Stale cancellation propagates unchanged. Any other failure, including cancellation
            // of a current operation, falls back to loading Menu directly.
            try { await sceneFlow.ReturnToMenuAsync(); }
            catch (OperationCanceledException) when (!IsCurrent(generation)) { throw; }
            catch
            {
                token.ThrowIfCancellationRequested();
                AsyncOperation operation = SceneManager.LoadSceneAsync(MenuScene);
                // If Unity returns no operation, the original exception is rethrown.
                if (operation == null) throw;
                await operation.ToUniTask(cancellationToken: token);
            }
            finally { if (IsCurrent(generation)) sceneFlow.CompleteNetworkLoad(); }
        }

        static string FormatConnectionFailure(string endpoint, DisconnectReason? reason, bool connectedWithoutPlayer)
        {
            // A blank endpoint reads as "host". The spawn-failure message overrides any reason,
            // and a null reason gets the generic text. Example: Timeout with "local session" gives
            // "The connection to local session timed out."
            endpoint = string.IsNullOrWhiteSpace(endpoint) ? "host" : endpoint;
            if (connectedWithoutPlayer) return $"Connected to {endpoint}, but the lobby player did not spawn.";
            return reason switch
            {
                DisconnectReason.ServerRequest => $"The host at {endpoint} rejected the connection.",
                DisconnectReason.Timeout => $"The connection to {endpoint} timed out.",
                DisconnectReason.ClientRequest => $"The connection to {endpoint} was cancelled.",
                _ => $"Could not connect to {endpoint}."
            };
        }

        LanSessionInfo CreateAdvertisement()
        {
            // Advertise the active-player count, which is what a joiner's
            // player role is judged against.
            return new LanSessionInfo(
                string.Empty, SessionRules.DefaultGamePort, Username,
                ActivePlayers.Count, MaxPlayers,
                Spectators.Count, MaxSpectators,
                State == SessionState.Lobby &&
                (ActivePlayers.Count < MaxPlayers || Spectators.Count < MaxSpectators));
        }

        void SetState(SessionState value)
        {
            // Repeated states raise no StateChanged.
            if (State == value) return;
            State = value;
            StateChanged?.Invoke(value);
        }

        static bool IsGameplayScene(string sceneName) => PrototypeScenes.IsGameplay(sceneName);

        /// <summary>
        /// An empty live list while connected keeps the cached roster. Offline, the cache is
        /// cleared. RosterChanged is raised either way.
        /// </summary>
        void NotifyRosterChanged()
        {
            SessionPlayer[] liveRoster = NetworkPlayer.LivePlayers.Select(player => player.SessionPlayer).ToArray();
            if (liveRoster.Length > 0 || State == SessionState.Offline)
            {
                roster.Clear();
                roster.AddRange(liveRoster);
            }
            RosterChanged?.Invoke();
        }

        void NotifyLanSessionsChanged() => LanSessionsChanged?.Invoke();
    }
}
