/*
 * Drives a locally owned spectator camera that either flies freely or orbits behind a chosen live
 * player. ApplyRole is the entry point: it activates the camera, sets up the Spectator input map,
 * locks the cursor and, in follow mode, picks a target. Update then reads look input into shared
 * pitch and yaw every frame and either orbits the follow target or moves the camera freely. Follow
 * targets are recomputed from live candidates on each cycle. The voice-mode choice is stored per
 * machine in PlayerPrefs.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public sealed class NetworkSpectator : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding the integer value of the chosen SpectatorVoiceMode.
        /// </summary>
        private const string VoiceModeKey = "ProjectS.SpectatorVoiceMode";

        [SerializeField] private Camera viewCamera;
        [SerializeField] private InputActionAsset actions;
        [SerializeField, Min(0.1f)] private float moveSpeed = 8f;
        [SerializeField, Min(1f)] private float boostMultiplier = 4f;
        [SerializeField, Min(1f)] private float lookSensitivity = 12f;

        [Header("Following")]
        // Orbit offset behind a followed player, in that player's yaw space.
        [Tooltip("How far behind the followed player the camera orbits.")]
        [SerializeField, Min(0.5f)] private float followDistance = 3.4f;
        [SerializeField] private float followHeight = 1.9f;
        [SerializeField, Min(0f)] private float followSmoothing = 10f;

        // Per-machine instance (one spectator per client) for UI lookup.
        public static NetworkSpectator Local { get; private set; }
        public bool InputActive { get; private set; }
        public SpectatorVoiceMode VoiceMode { get; private set; }
        public Camera ViewCamera => viewCamera;
        public NetworkPlayer FollowTarget => followTarget;
        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a destroyed target reads as not following.
        /// </summary>
        public bool IsFollowing => followTarget;
        // True only when a spectator viewpoint exists.
        public bool IsViewReady => viewCamera && viewCamera.gameObject.activeInHierarchy;

        private InputActionAsset runtimeActions;
        private InputActionMap runtimeMap;
        private InputAction move;
        private InputAction look;
        private InputAction ascend;
        private InputAction descend;
        private InputAction boost;
        private InputAction speed;
        private InputAction cycle;
        /// <summary>
        /// Pitch and yaw are accumulated degrees shared by free-look and follow, so switching modes
        /// keeps the current view angle.
        /// </summary>
        private float pitch;
        private float yaw;
        /// <summary>
        /// Free-fly base speed, adjusted at runtime by the Speed action and kept within 1 to 40.
        /// </summary>
        private float currentSpeed;
        private NetworkPlayer followTarget;

        private void Awake()
        {
            currentSpeed = moveSpeed;
            // A stored value outside the enum range snaps to the nearest end, Global or Spatial,
            // so a corrupted pref still yields a valid mode.
            VoiceMode = (SpectatorVoiceMode)Mathf.Clamp(
                PlayerPrefs.GetInt(VoiceModeKey, (int)SpectatorVoiceMode.Global),
                (int)SpectatorVoiceMode.Global,
                (int)SpectatorVoiceMode.Spatial);
            if (!viewCamera) viewCamera = GetComponentInChildren<Camera>(true);
        }

        private void OnDestroy()
        {
            if (Local == this) Local = null;
            DisposeInput();
        }

        internal void ApplyRole(bool localOwner, bool gameplay, bool spectating, bool follow = false)
        {
            // The camera only shows for the local owner during gameplay, and spectating is forced
            // off for anyone else.
            bool local = localOwner && gameplay;
            spectating = local && spectating;
            if (viewCamera) viewCamera.gameObject.SetActive(local);
            if (spectating)
            {
                Local = this;
                EnsureInput();
                SetInputActive(true);
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                // Without follow the view goes back to free-fly; with follow an existing target is
                // kept and a new one is chosen only if there is none.
                if (!follow)
                {
                    followTarget = null;
                }
                else if (!followTarget)
                {
                    CycleFollowTarget(1);
                }
            }
            else
            {
                if (Local == this) Local = null;
                followTarget = null;
                SetInputActive(false);
            }
        }

        // Step through `candidates` by 1 (next) or -1 (previous), wrapping.
        // Pure for tests: mode changes and departures never leave the index
        // dangling because the target is recomputed from live candidates.
        public static NetworkPlayer NextFollowTarget(System.Collections.Generic.IReadOnlyList<NetworkPlayer> candidates,
            NetworkPlayer current, int step)
        {
            if (candidates == null || candidates.Count == 0) return null;
            // If current appears more than once, the last match wins.
            int index = -1;
            for (int i = 0; i < candidates.Count; i++)
                if (candidates[i] == current) index = i;
            // A missing or departed current restarts at the first candidate when stepping forward,
            // or the last when stepping back.
            if (index < 0) return candidates[step >= 0 ? 0 : candidates.Count - 1];
            // The double modulo keeps negative steps in range: with 3 candidates, index 0 and step
            // -1 gives ((−1 % 3) + 3) % 3 = 2.
            int next = ((index + step) % candidates.Count + candidates.Count) % candidates.Count;
            return candidates[next];
        }

        public static System.Collections.Generic.List<NetworkPlayer> FollowCandidates(
            System.Collections.Generic.IReadOnlyList<NetworkPlayer> players, NetworkPlayer exclude)
        {
            var candidates = new System.Collections.Generic.List<NetworkPlayer>();
            if (players == null) return candidates;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                // Skips destroyed entries, the excluded player, non-playable roles and the dead.
                if (!player || player == exclude || !player.IsPlayableRole || player.IsDead) continue;
                candidates.Add(player);
            }
            return candidates;
        }

        public void CycleFollowTarget(int step)
        {
            // Excludes this object's own NetworkPlayer so the spectator never follows itself.
            NetworkPlayer self = GetComponent<NetworkPlayer>();
            followTarget = NextFollowTarget(FollowCandidates(NetworkPlayer.LivePlayers, self),
                followTarget, step);
        }

        public void SetInputActive(bool active)
        {
            // Stays false when no action map exists, even if activation was requested, so Update
            // never reads unresolved actions.
            InputActive = active && runtimeMap != null;
            if (InputActive) runtimeMap.Enable();
            else runtimeMap?.Disable();
        }

        public void ToggleVoiceMode()
        {
            VoiceMode = VoiceMode == SpectatorVoiceMode.Global
                ? SpectatorVoiceMode.Spatial : SpectatorVoiceMode.Global;
            PlayerPrefs.SetInt(VoiceModeKey, (int)VoiceMode);
            // Saved immediately so the choice survives a crash or quit.
            PlayerPrefs.Save();
        }

        private void Update()
        {
            if (!InputActive || !viewCamera) return;

            var lookInput = look.ReadValue<Vector2>();
            // Mouse LookDelta is already per-frame pixels; stick look still needs deltaTime.
            float lookScale = look.activeControl?.device is Mouse ? 0.08f : Time.unscaledDeltaTime;
            // Clamping short of ±90 keeps the view from flipping over the vertical.
            pitch = Mathf.Clamp(pitch - lookInput.y * lookSensitivity * lookScale, -89f, 89f);
            yaw += lookInput.x * lookSensitivity * lookScale;
            // CycleTarget is optional in the map, hence the null check.
            if (cycle != null && cycle.WasPressedThisFrame()) CycleFollowTarget(1);

            // While following, the free-fly movement below is skipped entirely.
            if (followTarget)
            {
                UpdateFollow();
                return;
            }

            viewCamera.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
            // Speed input is added per frame at twice its value; for example, one scroll step of 1
            // lifts 8 to 10.
            currentSpeed = Mathf.Clamp(currentSpeed + speed.ReadValue<float>() * 2f, 1f, 40f);
            var planar = move.ReadValue<Vector2>();
            float vertical = ascend.ReadValue<float>() - descend.ReadValue<float>();
            float multiplier = boost.IsPressed() ? boostMultiplier : 1f;
            // Unscaled time keeps the spectator moving when the game's time scale is changed.
            viewCamera.transform.position += CalculateVelocity(
                viewCamera.transform.right, viewCamera.transform.forward,
                planar, vertical, currentSpeed, multiplier) * Time.unscaledDeltaTime;
        }

        // Third-person orbit behind the followed player. The mouse still
        // steers yaw/pitch (clamped like free-look).
        private void UpdateFollow()
        {
            // The target can despawn or die mid-view; fall back to the next target.
            if (!followTarget || followTarget.IsDead) CycleFollowTarget(1);
            // Stops when no candidate is left, leaving the camera where it is.
            if (!followTarget) return;

            Vector3 anchor = followTarget.transform.position + Vector3.up * followHeight;
            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 desired = anchor + rotation * new Vector3(0f, 0f,
                -Mathf.Max(0.5f, followDistance));
            float smoothing = followSmoothing <= 0f
                ? 1f : 1f - Mathf.Exp(-followSmoothing * Time.unscaledDeltaTime);
            Transform t = viewCamera.transform;
            t.position = Vector3.Lerp(t.position, desired, smoothing);
            // The camera always faces the anchor, even while the lerp is still catching up.
            t.rotation = Quaternion.LookRotation(anchor - t.position, Vector3.up);
        }

        private void EnsureInput()
        {
            // Runs once; later calls are no-ops once a map exists, and nothing happens without an
            // assigned asset.
            if (runtimeMap != null || !actions) return;
            // Works on an instantiated asset, and the name suffix marks this runtime instance.
            runtimeActions = PurrNet.UnityProxy.Instantiate(actions);
            runtimeActions.name = actions.name + " (Spectator Runtime)";
            runtimeMap = runtimeActions.FindActionMap("Spectator");
            if (runtimeMap == null)
            {
                Debug.LogError("Spectator action map missing from "
                    + actions.name + "; spectator camera will have no input.", this);
                return;
            }
            // Required actions throw if absent; only CycleTarget may be missing.
            move = runtimeMap.FindAction("Move", true);
            look = runtimeMap.FindAction("Look", true);
            ascend = runtimeMap.FindAction("Ascend", true);
            descend = runtimeMap.FindAction("Descend", true);
            boost = runtimeMap.FindAction("Boost", true);
            speed = runtimeMap.FindAction("Speed", true);
            cycle = runtimeMap.FindAction("CycleTarget", false);
        }

        private void DisposeInput()
        {
            runtimeMap?.Disable();
            if (runtimeActions)
            {
                // Outside play mode Unity does not allow deferred Destroy, so the asset is
                // destroyed immediately instead.
                if (Application.isPlaying) PurrNet.UnityProxy.Destroy(runtimeActions);
                else Object.DestroyImmediate(runtimeActions);
            }
            // Clearing both references lets EnsureInput build the input again later.
            runtimeActions = null;
            runtimeMap = null;
        }

        public static Vector3 CalculateVelocity(Vector3 right, Vector3 forward,
            Vector2 planar, float vertical, float speed, float multiplier)
        {
            Vector3 velocity = right * planar.x + forward * planar.y + Vector3.up * vertical;
            // Zero input returns zero, because normalizing a zero vector has no direction.
            if (velocity.sqrMagnitude <= 0f) return Vector3.zero;
            // Normalizing caps diagonal and partial-stick input at full speed: planar (1,1) with
            // speed 8 and multiplier 4 moves at 32 units per second. Negative speed is floored to
            // 0 and the multiplier to 1.
            return velocity.normalized * Mathf.Max(0f, speed) * Mathf.Max(1f, multiplier);
        }
    }
}
