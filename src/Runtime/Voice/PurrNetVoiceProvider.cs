/*
 * Connects a MetaVc voice component to PurrNet networking: once the object is spawned, owned and
 * its parent player's identity is ready, it starts the voice client as either the local sender or
 * a remote receiver. Outgoing frames go through RelayFrame to the server, which forwards them to
 * observers with an added age estimate. Receivers hand frames to MetaVc and keep a speaking flag
 * that expires after a timeout. Update retries startup and switches remote playback between
 * spatial and flat audio for spectators.
 */
using MetaVoiceChat;
using MetaVoiceChat.NetProviders;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using PurrNet;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;

namespace Voice
{
    [RequireComponent(typeof(MetaVc))]
    [Preserve]
    public sealed class PurrNetVoiceProvider : NetworkBehaviour, INetProvider
    {
        /// <summary>
        /// Set only by the local player's provider in TryStart and cleared on its despawn, so any
        /// instance can report the local deafened state.
        /// </summary>
        private static PurrNetVoiceProvider _local;
        private bool started;
        private bool initialized;
        private bool isLocalPlayer;
        private bool remoteSpeaking;
        /// <summary>
        /// Unscaled time after which a remote speaking flag counts as stale.
        /// </summary>
        private float remoteSpeakingUntil;
        private Player.NetworkPlayer participant;
        private AudioSource[] playbackSources;

        [SerializeField]
        [Min(0.05f)]
        private float remoteActivityTimeout = 0.3f;

        [SerializeField] private VoiceActivityInputFilter activityFilter;

        [Inject]
        private VoiceService voiceService;

        public MetaVc MetaVc { get; private set; }

        /// <summary>
        /// Local speech comes from the input filter. Remote speech comes from the last received
        /// frame's flag and holds only until remoteSpeakingUntil.
        /// </summary>
        public bool IsSpeaking => isLocalPlayer
            ? activityFilter && activityFilter.IsActuallySpeaking
            : IsRemoteSpeechActive(remoteSpeaking, remoteSpeakingUntil, Time.unscaledTime);

        public float InputLevelDb => isLocalPlayer && activityFilter
            ? activityFilter.InputLevelDb
            : VoiceActivityInputFilter.SilentLevelDb;

        public bool IsLocalPlayerDeafened => _local && _local.MetaVc && _local.MetaVc.isDeafened.Value;

        protected override void OnSpawned()
        {
            this.Inject();
            MetaVc = GetComponent<MetaVc>();
            participant = GetComponentInParent<Player.NetworkPlayer>();
            playbackSources = GetComponentsInChildren<AudioSource>(true);
            if (!activityFilter)
                activityFilter = GetComponent<VoiceActivityInputFilter>();
            initialized = true;
            TryStart(owner);
        }

        protected override void OnOwnerChanged(PlayerID? oldOwner, PlayerID? newOwner, bool asServer) => TryStart(newOwner);

        private void TryStart(PlayerID? player)
        {
            // Any unmet condition leaves started false, so Update calls this again each frame
            // until every condition holds.
            if (!initialized || started || player == null || !isSpawned || participant && !participant.IdentityReady)
                return;
            started = true;
            isLocalPlayer = player == base.localPlayer;
            // 1000 bytes is used when the transport is local, the player is remote, or the MTU
            // query throws. Otherwise an MTU of 1200 gives 1072, and an MTU of 300 gives 256
            // because of the floor.
            var maxPayload = 1000;
            if (isLocalPlayer && networkManager.currentTransport is not LocalTransport)
            {
                try { maxPayload = Mathf.Max(256, networkManager.GetMTU(PlayerID.Server, Channel.ReliableOrdered, false) - 128); }
                catch (System.Exception) { }
            }
            MetaVc.StartClient(this, isLocalPlayer, maxPayload);
            if (!isLocalPlayer) return;
            _local = this;
            voiceService?.RegisterLocal(this);
        }

        protected override void OnDespawned()
        {
            if (_local == this)
            {
                _local = null;
                voiceService?.UnregisterLocal(this);
            }

            // StopClient runs only if StartClient ran for this spawn.
            if (started)
                MetaVc?.StopClient();

            activityFilter?.ResetActivity();
            isLocalPlayer = false;
            remoteSpeaking = false;
            remoteSpeakingUntil = 0f;
            started = false;
            initialized = false;
        }

        private void Update()
        {
            if (!started)
                TryStart(owner);
            // This clears an expired flag even when no non-speaking frame ever arrives.
            if (!isLocalPlayer && remoteSpeaking && Time.unscaledTime > remoteSpeakingUntil)
                remoteSpeaking = false;
            if (isLocalPlayer || playbackSources == null)
                return;

            // A local spectator in any mode other than Spatial hears voices flat, with
            // spatialBlend 0.
            var spectatorHearsFlat = Player.NetworkSpectator.Local &&
                                     Player.NetworkSpectator.Local.VoiceMode != Player.SpectatorVoiceMode.Spatial;
            var spatialBlend = spectatorHearsFlat ? 0f : 1f;
            foreach (var source in playbackSources)
            {
                // Destroyed sources and sources already at the target blend are skipped.
                if (!source || Mathf.Approximately(source.spatialBlend, spatialBlend))
                    continue;
                source.spatialBlend = spatialBlend;
            }
        }

        internal void ConfigureActivity(float gain, float sensitivityDb) => activityFilter?.Configure(gain, sensitivityDb);

        public void RelayFrame(int index, double timestamp, System.ReadOnlySpan<byte> data)
        {
            // On a local transport no frames leave this instance.
            if (networkManager.currentTransport is LocalTransport)
                return;
            // The sender's frame time, capped at 0.25 s, estimates how long the frame waited
            // before sending.
            var senderFrameLatency = Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            var payload = data.ToArray();
            // An empty frame never counts as speaking.
            var speaking = data.Length > 0 && IsSpeaking;
            if (isServer)
                ReceiveFrameObserversRpc(index, timestamp, senderFrameLatency, payload, speaking);
            else
                RelayFrameServerRpc(index, timestamp, senderFrameLatency, payload, speaking);
        }

        [ServerRpc(Channel.ReliableOrdered)]
        private void RelayFrameServerRpc(int index, double timestamp, float senderFrameLatency, byte[] data, bool speaking)
        {
            if (!float.IsFinite(senderFrameLatency))
                return;

            // The server adds its own frame time. For example, a sender time of 0.016 plus a
            // server time of 0.020 passes 0.036 s to observers.
            var serverAgeCompensation = Mathf.Clamp(senderFrameLatency, 0f, 0.25f) +
                                        Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            ReceiveFrameObserversRpc(index, timestamp, serverAgeCompensation, data, speaking && data.Length != 0);
        }

        [ObserversRpc(Channel.ReliableOrdered)]
        private void ReceiveFrameObserversRpc(int index, double timestamp, float latency, byte[] data, bool speaking)
        {
            // When a host receives its own broadcast, it removes the server frame time it just
            // added. The result is then floored at zero.
            if (isServer)
                latency -= Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            MetaVc?.ReceiveFrame(index, timestamp, Mathf.Max(0f, latency), data);
            remoteSpeaking = speaking;
            remoteSpeakingUntil = speaking
                ? Time.unscaledTime + remoteActivityTimeout
                : 0f;
        }

        /// <summary>
        /// The boundary is inclusive, so a now equal to activeUntil still counts as speaking.
        /// </summary>
        public static bool IsRemoteSpeechActive(bool speaking, float activeUntil, float now) => speaking && now <= activeUntil;
    }
}
