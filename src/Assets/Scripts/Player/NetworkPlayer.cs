/*
 * Keeps one networked player avatar's identity, role, motion and emote state in step across peers,
 * and switches its local components on or off to match. The owning client sends input-derived
 * state to the server through server RPCs, with presentation throttled to one send per 0.05 s over
 * an unreliable channel. The server checks the sender and clamps the values, then writes SyncVars
 * that replicate to every peer, and each peer's Update turns them into animation and presentation.
 * ApplyOwnership works out which components are active from locality, scene, role and death, and
 * runs again on spawn, owner change, role change, death and revival. A static list of live
 * instances backs the local-camera lookup and the username and color uniqueness checks, and
 * LivePlayersChanged fires when membership or displayed identity changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interaction;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Physical;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using Session;
using UnityEngine;

namespace Player
{
    [UnityEngine.Scripting.Preserve]
    public sealed class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Registry shared by every instance. Destroyed Unity objects compare equal to null, so
        /// each accessor prunes them with RemoveAll before use.
        /// </summary>
        static readonly List<NetworkPlayer> livePlayers = new();

        [SerializeField] private PlayerMotor motor;
        [SerializeField] private Camera playerCamera;
        [Tooltip("Gameplay HUD. It lives under the player camera, which a spectator " +
                 "reuses as its own view, so it has to be switched off by role rather " +
                 "than by camera.")]
        [SerializeField] private GameObject interactionHud;
        [SerializeField] private PlayerPresentation presentation;
        [SerializeField] private InteractionController interactions;
        [SerializeField] private NetworkSpectator spectator;
        /// <summary>
        /// Server-side flag that stays false while ResolveHost could not decide, so Update retries
        /// the resolution every frame until it succeeds.
        /// </summary>
        bool hostResolved;
        [SerializeField] private CharacterController characterController;
        [SerializeField] private NetworkRagdoll ragdoll;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private RagdollHandle ragdollHandle;
        [SerializeField] private NetworkHealth health;
        [SerializeField] private Animator emoteAnimator;

        [SerializeField] private SyncVar<string> username = new();
        [SerializeField] private SyncVar<byte> colorId = new();
        [SerializeField] private SyncVar<bool> identityReady = new();
        [SerializeField] private SyncVar<byte> role = new();
        [SerializeField] private SyncVar<bool> host = new();
        [SerializeField] private SyncVar<float> lookPitch = new();
        [SerializeField] private SyncVar<float> locomotionSpeed = new();
        [SerializeField] private SyncVar<bool> grounded = new();
        [SerializeField] private SyncVar<bool> crouching = new();
        [SerializeField] private SyncVar<byte> emoteId = new();
        [SerializeField] private SyncVar<ushort> emoteSequence = new();
        [SerializeField] private SyncVar<bool> heldItem = new();

        /// <summary>
        /// Last emoteSequence value applied to the animator. The server bumps the counter on every
        /// emote change, so a mismatch means a new start or cancel, even when the same emote id
        /// repeats.
        /// </summary>
        ushort observedEmoteSequence;
        float emoteStartedAt;
        float emoteEndsAt;
        /// <summary>
        /// Makes held movement during an emote send a single cancel RPC rather than one per frame;
        /// it is cleared once the resulting sequence change arrives.
        /// </summary>
        bool emoteCancelPending;
        bool usernameSent;
        [Inject] private GameSession session;
        const float PresentationInterval = 0.05f;
        /// <summary>
        /// Extrapolation from one motion packet lasts 0.15 s, three send intervals, after which the
        /// authoritative velocity and yaw read zero.
        /// </summary>
        const float RemoteMotionTimeout = 0.15f;
        const float MaximumReportedSpeed = 12f;
        const float MaximumReportedYaw = 1080f;
        /// <summary>
        /// Starting at negative infinity makes the elapsed time infinite, so the 0.15 s window
        /// check fails until the first packet arrives.
        /// </summary>
        float remoteMotionReceivedAt = float.NegativeInfinity;
        bool initialized;
        float nextPresentationSend;
        Vector3 remotePlanarVelocity;
        float remoteYawDegreesPerSecond;
        WorldMarkerView worldMarker;

        public static Camera LocalViewCamera
        {
            // Returns the first owned player whose camera is active. It returns null when
            // ApplyOwnership has switched that camera off, as it does for a local spectator or a
            // dead player.
            get
            {
                livePlayers.RemoveAll(player => !player);
                foreach (var player in livePlayers)
                {
                    if (!player.isOwner || !player.playerCamera || !player.playerCamera.isActiveAndEnabled) continue;
                    return player.playerCamera;
                }
                return null;
            }
        }

        public static IReadOnlyList<NetworkPlayer> LivePlayers
        {
            get
            {
                // Hands out the live list itself, so callers see later additions and removals.
                livePlayers.RemoveAll(player => !player);
                return livePlayers;
            }
        }
        public static event Action LivePlayersChanged;

        public SessionPlayer SessionPlayer
        {
            get
            {
                // Id is the owner's PlayerID text, or the object id when there is no owner. Name
                // falls back to "Player" until the identity RPC sets it. Speaking searches
                // children, inactive ones included, and counts a missing provider as not speaking.
                string id = owner?.ToString() ?? objectId.ToString();
                string name = username.value ?? "Player";
                return new SessionPlayer(
                    id,
                    name,
                    host.value,
                    isOwner,
                    GetComponentInChildren<Voice.PurrNetVoiceProvider>(true)?.IsSpeaking == true,
                    ColorId,
                    Role);
            }
        }

        public string Username => username.value ?? "Player";
        public bool IsLocalPlayer => isOwner;
        public bool IsPlayableRole => Role == SessionRole.Player;
        public bool IsDead => health && health.IsDead;
        public bool IdentityReady => identityReady.value;
        /// <summary>
        /// The synced byte is clamped to 0..1, so any larger value reads as role 1.
        /// </summary>
        public SessionRole Role => (SessionRole)Mathf.Clamp(role.value, 0, 1);
        /// <summary>
        /// Any scene not named "Menu" counts as gameplay; ApplyOwnership uses the same test.
        /// </summary>
        public bool IsGameplayPresentation => gameObject.scene.name != "Menu";

        public bool IsPresentationReady
        {
            get
            {
                // Only the owning client renders a view, so every other peer reports false.
                if (!isOwner) return false;
                if (Role == SessionRole.Spectator)
                    return spectator && spectator.IsViewReady;
                return playerCamera && playerCamera.gameObject.activeInHierarchy;
            }
        }

        // The owner avoids a round trip for immediate local aiming; observers use
        // the synced value the owner publishes.
        public float LookPitch => isOwner && motor ? motor.LookPitch : lookPitch.value;
        /// <summary>
        /// Pitch is applied about the local X axis after the body's yaw. For example, pitch 0 gives
        /// transform.forward.
        /// </summary>
        public Vector3 LookDirection => transform.rotation * Quaternion.Euler(LookPitch, 0, 0) * Vector3.forward;

        // The owner predicts from CharacterController; the server extrapolates from the
        // last packet so remote AI chasers do not consume persistently stale velocity.
        public Vector3 AuthoritativePlanarVelocity =>
            isOwner && motor ? motor.PlanarVelocity :
            isServer && Time.unscaledTime - remoteMotionReceivedAt <= RemoteMotionTimeout ? remotePlanarVelocity :
            Vector3.zero;
        /// <summary>
        /// Uses the same source rules as AuthoritativePlanarVelocity: the owner reads the motor,
        /// the server reads the clamped packet rate within 0.15 s, and everyone else gets zero.
        /// </summary>
        public float AuthoritativeYawDegreesPerSecond =>
            isOwner && motor ? motor.YawDegreesPerSecond :
            isServer && Time.unscaledTime - remoteMotionReceivedAt <= RemoteMotionTimeout ? remoteYawDegreesPerSecond : 0f;
        public PlayerEmote CurrentEmote => (PlayerEmote)emoteId.value;
        /// <summary>
        /// The clock starts when this peer observes the sequence change. For example, 0.5 s into a
        /// 2 s emote gives 0.25. The value is clamped to 0..1 and is zero with no emote.
        /// </summary>
        public float EmoteProgress => CurrentEmote == PlayerEmote.None ? 0f :
            Mathf.Clamp01((Time.time - emoteStartedAt) / PlayerEmotes.Duration(CurrentEmote));

        /// <summary>
        /// The synced byte is clamped to the palette range 0..5 before lookup.
        /// </summary>
        public PlayerColorId ColorId => (PlayerColorId)Mathf.Clamp(colorId.value, 0, 5);
        public Color PlayerColor => PlayerColorPalette.GetColor(ColorId);

        protected override void OnSpawned()
        {
            // Injection runs first so that session is set before ApplyOwnership reads it for the
            // identity RPC.
            this.Inject();
            if (!livePlayers.Contains(this)) livePlayers.Add(this);
            username.onChanged += OnPresentationChanged;
            colorId.onChanged += OnColorChanged;
            role.onChanged += OnRoleChanged;
            host.onChanged += OnHostChanged;
            if (!presentation) presentation = GetComponent<PlayerPresentation>();
            if (!interactions) interactions = GetComponent<InteractionController>();
            if (!spectator) spectator = GetComponent<NetworkSpectator>();
            if (!characterController) characterController = GetComponent<CharacterController>();
            if (!ragdoll) ragdoll = GetComponent<NetworkRagdoll>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
            if (!ragdollHandle) ragdollHandle = GetComponent<RagdollHandle>();
            if (!health) health = GetComponent<NetworkHealth>();
            // The IsDead check after subscribing means a player spawned already dead gets its
            // death handling at once.
            if (health)
            {
                health.Died += OnDied;
                health.Revived += OnRevived;
                if (health.IsDead) OnDied();
            }
            if (!emoteAnimator) emoteAnimator = GetComponentInChildren<Animator>(true);
            // ApplyOwnership returns early until this flag is set, so component state is only
            // applied once the references above have been filled in.
            initialized = true;
            if (presentation) presentation.SetPlayerColor(PlayerColor);
            ApplyOwnership(owner, isServer);
            LivePlayersChanged?.Invoke();
        }

        protected override void OnOwnerChanged(PlayerID? oldOwner, PlayerID? newOwner, bool asServer)
        {
            ApplyOwnership(newOwner, asServer);
        }

        void OnDied()
        {
            // Only the server toggles the ragdoll; every peer then recomputes its components,
            // because the player no longer counts as alive.
            if (isServer && ragdoll) ragdoll.SetRagdolled(true);
            ApplyOwnership(owner, isServer);
        }

        void OnRevived() => ApplyOwnership(owner, isServer);

        public void ServerRevive()
        {
            // Server only, and ignored unless the player is dead. The ragdoll is released before
            // health is reset.
            if (!isServer || !health || !health.IsDead) return;
            if (ragdoll) ragdoll.SetRagdolled(false);
            health.ServerResetHealth();
        }

        /// <summary>
        /// The synced host flag becomes true only when the owner equals the server process's own
        /// local player, meaning the avatar of a listen host.
        /// </summary>
        void ResolveHost(PlayerID? player)
        {
            if (!isServer) return;
            if (player == null || !networkManager) { hostResolved = false; return; }

            // The dedicated server is always a spectator: nobody "is the host" there,
            // and a server-only PlayerID must not compare equal to localPlayer.
            if (networkManager.isServerOnly)
            {
                host.value = false;
                hostResolved = true;
                return;
            }

            // Until the local id is assigned, resolving "host" against the unset zero id
            // would match every player, so try again later.
            var local = networkManager.localPlayer;
            // The cast reads the raw id; zero means the local id is not assigned yet.
            if ((ulong)local.id == 0) { hostResolved = false; return; }

            host.value = player.Value == local;
            hostResolved = true;
        }

        /// <summary>
        /// Motor, camera and HUD need all four of: local, gameplay scene, player role and alive.
        /// Interactions, the collider and ragdoll permission depend only on role and alive. For
        /// example, a dead local player in gameplay loses camera and motor, while
        /// spectator.ApplyRole receives spectating true and dead true.
        /// </summary>
        void ApplyOwnership(PlayerID? player, bool asServer)
        {
            if (!initialized) return;
            if (asServer) ResolveHost(player);

            bool isLocal = player.HasValue && player == localPlayer;
            bool playable = gameObject.scene.name != "Menu";
            bool activePlayer = IsPlayableRole;
            bool alive = !IsDead;
            motor.SetInputActive(isLocal && playable && activePlayer && alive);
            motor.enabled = isLocal && playable && activePlayer && alive;
            if (interactions)
            {
                interactions.enabled = activePlayer;
                interactions.SetAlive(alive);
            }

            // The collider is disabled for spectators and for dead players.
            if (characterController) characterController.enabled = activePlayer && alive;
            if (ragdoll && isServer) ragdoll.ServerSetRagdollAllowed(activePlayer);
            if (playerCamera) playerCamera.gameObject.SetActive(isLocal && playable && activePlayer && alive);
            if (presentation) presentation.SetLocalPlayer(isLocal, playable && activePlayer && alive);
            spectator?.ApplyRole(isLocal, playable, Role == SessionRole.Spectator || !alive, !alive);
            if (interactionHud) interactionHud.SetActive(isLocal && playable && activePlayer && alive);
            // Identity is sent once per instance, only by the owning client after spawn.
            // usernameSent blocks a resend on the later role, death or owner calls.
            if (!isLocal || usernameSent || !isSpawned) return;
            usernameSent = true;
            // Without an injected session, the client sends "Player" and color 0.
            string localUsername = session ? session.Username : "Player";
            byte preferredColor = session ? (byte)session.PreferredColor : (byte)0;
            SetIdentityServerRpc(localUsername, preferredColor);
        }

        protected override void OnDespawned()
        {
            username.onChanged -= OnPresentationChanged;
            colorId.onChanged -= OnColorChanged;
            role.onChanged -= OnRoleChanged;
            host.onChanged -= OnHostChanged;
            if (health)
            {
                health.Died -= OnDied;
                health.Revived -= OnRevived;
            }
            // Reverses the OnSpawned subscriptions and also drops destroyed entries from the
            // registry.
            livePlayers.RemoveAll(player => !player || player == this);
            LivePlayersChanged?.Invoke();
        }

        protected override void OnDestroy()
        {
            // The finally block removes the registry entry even if the base call throws. The event
            // fires only when something was actually removed, so there is no second notification
            // after OnDespawned.
            try { base.OnDestroy(); }
            finally
            {
                if (livePlayers.RemoveAll(player => !player || player == this) > 0)
                    LivePlayersChanged?.Invoke();
            }
        }

        void Update()
        {
            if (isServer && !hostResolved) ResolveHost(owner);
            // The server ends an expired emote; emoteEndsAt came from the emote's duration in
            // SetServerEmote.
            if (isServer && emoteId.value != 0 && Time.time >= emoteEndsAt) SetServerEmote(PlayerEmote.None);

            if (isOwner)
            {
                // Requests are dropped while the player has movement intent, locked input or an
                // active interaction; the server repeats similar checks.
                var requestedEmote = motor.ConsumeEmote();
                if (requestedEmote != PlayerEmote.None && !motor.HasMovementIntent && !motor.ExternalInputLocked &&
                    (!interactions || interactions.ActiveInteraction == null))
                    SetEmoteServerRpc((byte)requestedEmote);
                if (emoteId.value != 0 && motor.MovementActionThisFrame && !emoteCancelPending)
                {
                    emoteCancelPending = true;
                    SetEmoteServerRpc((byte)PlayerEmote.None);
                }
                if (motor.MarkWasPressedThisFrame && interactions)
                    PlaceMarkerServerRpc(interactions.InteractionOrigin, interactions.LookDirection);
                bool heldItem = interactions && interactions.HeldItem;
                // The throttle uses unscaled time, so sends continue at 20 per second even when
                // the time scale is zero.
                if (Time.unscaledTime >= nextPresentationSend)
                {
                    nextPresentationSend = Time.unscaledTime + PresentationInterval;
                    SetPresentationServerRpc(motor.LookPitch, motor.PlanarSpeed, motor.IsGrounded,
                        motor.IsCrouching, heldItem, motor.PlanarVelocity, motor.YawDegreesPerSecond);
                }
            }

            // Runs on every peer, the server included, so each one animates from the synced state.
            UpdateEmoteAnimation();
            UpdateBlockoutPresentation();
        }

        [ServerRpc]
        void SetIdentityServerRpc(string value, byte requestedColor, RPCInfo info = default)
        {
            // Only the object's owner may set its identity.
            if (info.sender != owner) return;

            // Seated players take their identity from the session's join reservation.
            SessionJoinRequest slot = default;
            // A seat reservation overrides the client-sent name and color and supplies the role.
            // Unseated joins become players.
            bool seated = owner != null && session && session.TryGetJoinRequest(owner.Value, out slot);
            if (seated)
            {
                value = slot.username;
                requestedColor = slot.preferredColor;
                role.value = (byte)slot.role;
            }
            else role.value = (byte)SessionRole.Player;
            // Compares against the other players that already have an identity, never against this
            // one.
            var currentPlayers = LivePlayers.Where(x => x != this && x.identityReady.value)
                .Select(x => x.SessionPlayer).ToArray();
            // An invalid name kicks the owner. A valid one is made unique against the current
            // players.
            if (SessionRules.TryNormalizeUsername(value, out string normalized, out string error))
            {
                username.value = SessionRules.ResolveUniqueUsername(normalized, currentPlayers);
                // A color byte outside PlayerColorId falls back to 0 before the availability
                // check.
                byte colorValue = Enum.IsDefined(typeof(PlayerColorId), (PlayerColorId)requestedColor) ? requestedColor : (byte)0;
                var requested = (PlayerColorId)colorValue;
                // Spectators share a neutral presentation color and must not reserve a
                // seat color away from actual players.
                if (Role == SessionRole.Player)
                    colorId.value = (byte)SessionRules.ResolveAvailableColor(
                        requested, currentPlayers.Where(x => x.Role == SessionRole.Player));
                // Set last, so other players include this one in their checks only once its name
                // and color are final.
                identityReady.value = true;
            }
            else if (owner != null) networkManager.playerModule.KickPlayer(owner.Value);
        }

        void OnRoleChanged(byte _) => ApplyOwnership(owner, isServer);

        public void RequestColorChange(PlayerColorId requested)
        {
            if (isOwner) SetColorServerRpc((byte)requested);
        }

        [ServerRpc]
        void SetColorServerRpc(byte requested, RPCInfo info = default)
        {
            // Accepted only from the owner, after identity is set, for the player role, with a
            // defined color, while the session is in the lobby.
            if (info.sender != owner || !identityReady.value ||
                Role != SessionRole.Player || !Enum.IsDefined(typeof(PlayerColorId), (PlayerColorId)requested) ||
                !session || session.State != SessionState.Lobby || owner == null)
                return;
            var taken = LivePlayers.Where(x => x != this && x.identityReady.value && x.Role == SessionRole.Player)
                .Select(x => x.SessionPlayer);
            if (!SessionRules.IsColorAvailable((PlayerColorId)requested, taken))
            {
                ColorRejectedTargetRpc(owner.Value, "Color already in use.");
                return;
            }
            // The synced color is written, then reserved in the session, then confirmed to the
            // owner. On rejection colorId stays unchanged.
            colorId.value = requested;
            session.ReserveColor(owner.Value, (PlayerColorId)requested);
            ColorAcceptedTargetRpc(owner.Value, requested);
        }

        [TargetRpc]
        void ColorAcceptedTargetRpc(PlayerID player, byte accepted)
        {
            // The owner check guards the session update so that only the owning client stores the
            // accepted color.
            if (isOwner && session) session.AcceptPreferredColor((PlayerColorId)accepted);
        }

        public void ServerShake(float amount)
        {
            // Only positive amounts are sent, and only to the owning client.
            if (isServer && amount > 0f && owner != null) ShakeTargetRpc(owner.Value, amount);
        }

        [TargetRpc]
        void ShakeTargetRpc(PlayerID player, float amount)
        {
            if (isOwner && presentation) presentation.AddTrauma(amount);
        }

        [TargetRpc]
        void ColorRejectedTargetRpc(PlayerID player, string error)
        {
            if (isOwner && session) session.RejectPreferredColor(error);
        }

        [ServerRpc(Channel.Unreliable)]
        void SetPresentationServerRpc(float pitch, float speed, bool isGrounded, bool isCrouching, bool hasHeldItem,
            Vector3 planarVelocity, float yawDegreesPerSecond,
            RPCInfo info = default)
        {
            // Any non-finite value drops the whole packet, so NaN never reaches the SyncVars or
            // the extrapolation.
            if (info.sender != owner || !float.IsFinite(pitch) || !float.IsFinite(speed) ||
                !float.IsFinite(planarVelocity.x) || !float.IsFinite(planarVelocity.y) || !float.IsFinite(planarVelocity.z) ||
                !float.IsFinite(yawDegreesPerSecond)) return;
            // Pitch is clamped to ±85, speed to 0..12 and yaw rate to ±1080. Velocity is flattened
            // to XZ and capped at length 12, so a reported (20,5,0) becomes (12,0,0).
            lookPitch.value = Mathf.Clamp(pitch, -85f, 85f);
            locomotionSpeed.value = Mathf.Clamp(speed, 0f, MaximumReportedSpeed);
            grounded.value = isGrounded;
            crouching.value = isCrouching;
            heldItem.value = hasHeldItem;
            remotePlanarVelocity = Vector3.ClampMagnitude(new Vector3(planarVelocity.x, 0f, planarVelocity.z), MaximumReportedSpeed);
            remoteYawDegreesPerSecond = Mathf.Clamp(yawDegreesPerSecond, -MaximumReportedYaw, MaximumReportedYaw);
            // This timestamp opens the 0.15 s extrapolation window read by the Authoritative
            // properties.
            remoteMotionReceivedAt = Time.unscaledTime;
        }

        [ServerRpc]
        void SetEmoteServerRpc(byte value, RPCInfo info = default)
        {
            // Values above 4 are ignored. Starting an emote needs synced speed of at most 0.1 and
            // an interaction controller that can start with nothing authoritative; a cancel skips
            // those checks.
            if (info.sender != owner || value > 4) return;
            if (value != (byte)PlayerEmote.None && (locomotionSpeed.value > 0.1f ||
                (interactions && (!interactions.CanStartInteraction || interactions.HasAuthoritativeInteraction))))
                return;
            SetServerEmote((PlayerEmote)value);
        }

        void SetServerEmote(PlayerEmote value)
        {
            // Cancelling when nothing is playing returns without bumping the sequence. Otherwise
            // the counter increments, wrapping as a ushort, so peers replay even a repeated emote.
            if (!isServer || ((byte)value == 0 && emoteId.value == 0)) return;
            emoteId.value = (byte)value;
            emoteSequence.value++;
            emoteEndsAt = value == PlayerEmote.None ? 0f : Time.time + PlayerEmotes.Duration(value);
        }

        internal void ServerCancelEmote()
        {
            if (isServer) SetServerEmote(PlayerEmote.None);
        }

        void UpdateEmoteAnimation()
        {
            // Restarts the local emote clock and crossfades on layer 0 from the start: 0.12 s back
            // to idle, 0.08 s into an emote.
            if (observedEmoteSequence == emoteSequence.value) return;
            observedEmoteSequence = emoteSequence.value;
            emoteStartedAt = Time.time;
            emoteCancelPending = false;
            if (emoteAnimator) emoteAnimator.CrossFade(PlayerEmotes.StateName((PlayerEmote)emoteId.value),
                emoteId.value == 0 ? 0.12f : 0.08f, 0, 0f);
        }

        void UpdateBlockoutPresentation()
        {
            // The owner uses motor values directly and others use the synced ones. Held item is
            // true if either the local controller or the synced flag reports it.
            if (presentation)
                presentation.SetMotionState(LookPitch,
                    isOwner && motor ? motor.PlanarSpeed : locomotionSpeed.value,
                    isOwner && motor ? motor.IsGrounded : grounded.value,
                    isOwner && motor ? motor.IsCrouching : crouching.value,
                    CurrentEmote, EmoteProgress,
                    interactions && interactions.HeldItem || heldItem.value);
        }

        [ServerRpc]
        void PlaceMarkerServerRpc(Vector3 requestedOrigin, Vector3 requestedDirection, RPCInfo info = default)
        {
            // The cast covers 20 units on all layers, ignoring triggers. A miss places the marker
            // at the range end facing back: origin (0,1,0) aiming +Z gives (0,1,20) with normal
            // (0,0,-1).
            if (info.sender != owner || !interactions || !interactions.CanStartInteraction) return;
            if (!interactions.TryValidateActionAim(requestedOrigin, requestedDirection, out var origin, out var direction)) return;
            var position = origin + direction * 20f;
            var normal = -direction;
            if (Physics.Raycast(origin, direction, out var hit, 20f, ~0, QueryTriggerInteraction.Ignore))
            {
                position = hit.point;
                normal = hit.normal;
            }
            ShowMarkerObserversRpc(position, normal, PlayerColor, username.value);
        }

        /// <summary>
        /// runLocally makes the server show the marker too. Each player keeps one marker, and a new
        /// one replaces the old.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        void ShowMarkerObserversRpc(Vector3 position, Vector3 normal, Color color, string label)
        {
            if (worldMarker) Destroy(worldMarker.gameObject);
            worldMarker = WorldMarkerView.Create(position, normal, color, label);
        }

        void OnPresentationChanged(string _) => LivePlayersChanged?.Invoke();
        /// <summary>
        /// A color change also repaints this avatar before listeners are notified.
        /// </summary>
        void OnColorChanged(byte _)
        {
            if (presentation) presentation.SetPlayerColor(PlayerColor);
            LivePlayersChanged?.Invoke();
        }
        void OnHostChanged(bool _) => LivePlayersChanged?.Invoke();
    }
}
