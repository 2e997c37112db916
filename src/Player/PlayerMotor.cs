/*
 * Drives a first-person character: each frame it reads a runtime input asset made from the
 * serialized one, applies look input as yaw on the body and pitch on a camera pivot, and blends
 * planar velocity toward the move input at separate ground, reversal, deceleration and air rates
 * before handing it, with vertical speed, to the CharacterController. Controller collision
 * callbacks feed two paths: shoving rigidbodies, first through the interaction component and
 * otherwise by a rate-limited velocity change, and latching onto a moving platform whose pose
 * change is applied at the start of the next Update. Other systems throttle it through
 * SetExternalConstraints and read results such as ConsumeEmote. A second component places, tints
 * and pulses another player's nameplate toward the local view camera.
 */
using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerMotor : MonoBehaviour
    {
        [SerializeField] private InputActionAsset actions; [SerializeField] private Transform cameraPivot;
        [SerializeField, Min(0f)] private float walkSpeed = 4f, sprintSpeed = 6f, jumpHeight = 1.2f, gravity = 24f;
        [SerializeField, Min(0f)] private float lookSensitivity = .12f, gamepadLookDegreesPerSecond = 140f;
        [SerializeField, Min(0f)] private float groundAcceleration = 52f, groundDeceleration = 68f, reversalAcceleration = 84f, airAcceleration = 16f;
        [SerializeField, Range(.1f, 1f)] private float jumpReleaseMultiplier = .5f; [SerializeField, Min(1f)] private float fallGravityMultiplier = 1.35f;
        [SerializeField, Min(0f)] private float coyoteTime = .10f; [SerializeField, Min(0f)] private float jumpBufferTime = .10f;
        [SerializeField, Min(.5f)] private float standingHeight = 1.8f, crouchingHeight = 1.1f; [SerializeField, Min(0f)] private float crouchingSpeed = 2.5f;
        [Tooltip("Newtons the player imparts to a dynamic body it walks into."), SerializeField, Min(0f)] private float pushForce = 140f;
        [Tooltip("Ceiling on the horizontal speed a shove can give something, in metres per second. A safety net rather than a tuning knob: no amount of contact should ever be able to send a body out of the map. Never slows something already travelling faster."), SerializeField, Min(0f)] private float maximumPushSpeed = 5f;
        private CharacterController controller; private Interaction.InteractionController interactions;
        /// <summary>
        /// All actions are looked up from runtimeActions, so enabling or disabling the map never
        /// touches the serialized asset.
        /// </summary>
        private InputActionAsset runtimeActions; private InputActionMap playerMap; private InputAction move, look, jump, sprint, crouch, emoteWheel, mark;
        /// <summary>
        /// Maps a rigidbody's instance ID to the Time.fixedTime of its last shove, allowing at most
        /// one shove per body per fixed step.
        /// </summary>
        private readonly Dictionary<int, float> lastPushFixedTime = new Dictionary<int, float>();
        /// <summary>
        /// Negative infinity makes Time.time minus either stamp infinite, so the coyote and jump
        /// buffer checks fail until a real landing and a real press.
        /// </summary>
        private float verticalSpeed, lastGroundedAt = float.NegativeInfinity, jumpPressedAt = float.NegativeInfinity, externalSpeedMultiplier = 1f;
        private bool externalInputLocked, externalSprintAllowed = true, externalJumpAllowed = true, crouchRequested;
        private PlayerEmote pendingEmote;
        private Vector2 emoteWheelDirection;
        private Transform platform;
        private Vector3 platformPosition, planarVelocity;
        private Quaternion platformRotation;
        private Vector3 cameraPivotRest;
        private int platformContactFrame = -1;
        [Tooltip("Frames of lost ground contact tolerated before the platform is released. One frame of isGrounded flicker used to drop the cached pose and permanently discard that frame's delta."), SerializeField, Min(1)] private int platformContactGrace = 4;
        public float LookPitch { get; private set; }
        public float PlanarSpeed { get; private set; }
        public Vector3 PlanarVelocity => planarVelocity;
        public float YawDegreesPerSecond { get; private set; }
        public bool IsGrounded => controller && controller.enabled && controller.isGrounded;
        public bool IsCrouching { get; private set; }
        private bool inputActive;
        public bool InputActive => inputActive;
        public bool ExternalInputLocked => externalInputLocked;
        public bool IsEmoteWheelOpen { get; private set; }
        public Vector2 EmoteWheelDirection => emoteWheelDirection;
        public PlayerEmote HighlightedEmote => PlayerEmotes.FromDirection(emoteWheelDirection);
        public bool HasMovementIntent { get; private set; }
        public bool MovementActionThisFrame { get; private set; }
        public bool MarkWasPressedThisFrame { get; private set; }
        private void Awake()
        {
            controller = GetComponent<CharacterController>(); InitializeActions();
            cameraPivotRest = cameraPivot ? cameraPivot.localPosition : Vector3.zero;
        }
        /// <summary>
        /// Builds the runtime asset once and returns early if it exists or no asset is assigned.
        /// The true argument makes each lookup throw when the map or an action is missing, instead
        /// of leaving a null to fail later.
        /// </summary>
        private void InitializeActions()
        {
            if (runtimeActions || !actions) return;
            runtimeActions = UnityProxy.Instantiate(actions);
            runtimeActions.name = actions.name + " (Player Runtime)";
            playerMap = runtimeActions.FindActionMap("Player", true);
            move = playerMap.FindAction("Move", true); look = playerMap.FindAction("Look", true);
            jump = playerMap.FindAction("Jump", true); sprint = playerMap.FindAction("Sprint", true); crouch = playerMap.FindAction("Crouch", true);
            emoteWheel = playerMap.FindAction("EmoteWheel", true);
            mark = playerMap.FindAction("Mark", true);
        }
        /// <summary>
        /// Throws for an unknown action name and returns null when there is no asset to build from.
        /// </summary>
        public InputAction GetAction(string actionName) { InitializeActions(); return playerMap?.FindAction(actionName, true); }
        /// <summary>
        /// Also locks and hides the cursor while active. If no map can be built, inputActive stays
        /// false.
        /// </summary>
        public void SetInputActive(bool active)
        {
            if (inputActive == active) return; InitializeActions();
            if (playerMap == null) return; inputActive = active;
            if (active) { playerMap.Enable(); Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            else { playerMap.Disable(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }
        /// <summary>
        /// The clamp means outside code can only slow the player, never speed it up. Locking zeroes
        /// planar velocity but leaves vertical speed alone, and it closes an open wheel without
        /// committing an emote.
        /// </summary>
        public void SetExternalConstraints(float speedMultiplier, bool inputLocked, bool sprintAllowed = true, bool jumpAllowed = true)
        {
            externalSpeedMultiplier = Mathf.Clamp(speedMultiplier, 0f, 1f); externalInputLocked = inputLocked;
            externalSprintAllowed = sprintAllowed; externalJumpAllowed = jumpAllowed;
            if (inputLocked) planarVelocity = Vector3.zero;
            if (inputLocked) CloseEmoteWheel(false);
        }
        private void OnDisable() { if (inputActive) SetInputActive(false); }
        /// <summary>
        /// Outside play mode the runtime asset is destroyed immediately, because deferred
        /// destruction is not available there.
        /// </summary>
        private void OnDestroy()
        {
            if (!runtimeActions) return;
            if (Application.isPlaying) UnityProxy.Destroy(runtimeActions);
            else Object.DestroyImmediate(runtimeActions);
        }
        private void Update()
        {
            // Cleared before the early return so a press seen in an active frame does not linger
            // while input is inactive.
            MarkWasPressedThisFrame = false;
            if (!inputActive || !controller.enabled) return;
            // Grounded state is sampled before this frame's Move, and the platform's motion is
            // applied first so the player's own movement starts from the carried position.
            bool wasGrounded = controller.isGrounded; ApplyPlatformDelta(wasGrounded);
            // While the wheel is open the look input steers the wheel instead of the camera.
            if (!externalInputLocked) { UpdateEmoteWheel(); if (!IsEmoteWheelOpen) Look(); } else CloseEmoteWheel(false);
            if (wasGrounded) lastGroundedAt = Time.time;
            if (!externalInputLocked && externalJumpAllowed && jump.WasPressedThisFrame()) jumpPressedAt = Time.time;
            if (!externalInputLocked && crouch.WasPressedThisFrame()) crouchRequested = !crouchRequested;
            // Crouch stays in force while the capsule is still shorter than standing and CanStand
            // finds no headroom. The 0.01 tolerance absorbs the final approach of MoveTowards on
            // the height.
            IsCrouching = crouchRequested || (controller.height < standingHeight - .01f && !CanStand());
            Vector2 input = externalInputLocked ? Vector2.zero : move.ReadValue<Vector2>();
            HasMovementIntent = input.sqrMagnitude > .01f;
            MovementActionThisFrame = HasMovementIntent || (!externalInputLocked && (jump.WasPressedThisFrame() || crouch.WasPressedThisFrame() || sprint.WasPressedThisFrame()));

            MarkWasPressedThisFrame = !externalInputLocked && !IsEmoteWheelOpen && mark.WasPressedThisFrame();
            // Crouch takes priority over sprint, and the external multiplier scales the result:
            // sprinting at 6 with a multiplier of 0.5 gives 3.
            float speed = (IsCrouching ? crouchingSpeed : externalSprintAllowed && sprint.IsPressed() ? sprintSpeed : walkSpeed) * externalSpeedMultiplier;
            // Only input longer than one is normalized, so keyboard diagonals at about 1.41 are
            // cut to 1 while a half-tilted stick keeps half speed.
            Vector3 desired = transform.right * input.x + transform.forward * input.y; if (desired.sqrMagnitude > 1f) desired.Normalize(); desired *= speed;
            // A dot product under 0.25 means the desired direction is more than about 75.5 degrees
            // from the current velocity, which selects the sharper reversal rate.
            bool reversing = desired.sqrMagnitude > .001f && planarVelocity.sqrMagnitude > .001f && Vector3.Dot(planarVelocity.normalized, desired.normalized) < .25f;
            bool speeding = desired.sqrMagnitude > planarVelocity.sqrMagnitude;
            // In the air only airAcceleration applies. On the ground the order is reversal, then
            // speeding up, then slowing down.
            float acceleration = wasGrounded ? reversing ? reversalAcceleration : speeding ? groundAcceleration : groundDeceleration : airAcceleration;
            // At 60 frames per second groundAcceleration 52 changes velocity by about 0.87 m/s per
            // frame, so walk speed 4 is reached in about 0.08 s.
            planarVelocity = Vector3.MoveTowards(planarVelocity, desired, acceleration * Time.deltaTime); PlanarSpeed = planarVelocity.magnitude;
            // Both windows must hold. Pressing jump 0.08 s after stepping off a ledge still jumps
            // with coyoteTime 0.10.
            bool canJump = Time.time - jumpPressedAt <= jumpBufferTime && Time.time - lastGroundedAt <= coyoteTime;
            // Both stamps are reset so one press yields one jump. With gravity 24 and jumpHeight
            // 1.2 the launch speed is sqrt(57.6), about 7.59 m/s, and because rising uses unscaled
            // gravity the apex lands at 1.2 m. The next line holds a grounded player at -2 so the
            // controller keeps ground contact, and cuts upward speed when jump is released early.
            if (canJump) { jumpPressedAt = lastGroundedAt = float.NegativeInfinity; verticalSpeed = Mathf.Sqrt(2f * gravity * jumpHeight); }
            else if (wasGrounded && verticalSpeed < 0f) verticalSpeed = -2f; if (!externalInputLocked && externalJumpAllowed && jump.WasReleasedThisFrame() && verticalSpeed > 0f) verticalSpeed *= jumpReleaseMultiplier;
            // Falling uses scaled gravity, 24 times 1.35 or 32.4 m/s², so descents are quicker
            // than ascents.
            verticalSpeed -= gravity * (verticalSpeed < 0f ? fallGravityMultiplier : 1f) * Time.deltaTime;
            controller.Move((planarVelocity + Vector3.up * verticalSpeed) * Time.deltaTime);
            // Height changes at 5 m/s, so going from 1.8 to 1.1 takes about 0.14 s.
            controller.height = Mathf.MoveTowards(controller.height, IsCrouching ? crouchingHeight : standingHeight, Time.deltaTime * 5f);
            // Centering at half the height keeps the capsule's bottom at the transform's local
            // origin as the height changes.
            Vector3 center = controller.center; center.y = controller.height * .5f; controller.center = center;
            if (cameraPivot)
            {
                // When crouched at 1.1 the sink is -0.7, lowering the pivot by that much from its
                // rest position.
                float sink = controller.height - standingHeight;
                Vector3 target = cameraPivotRest + Vector3.up * sink;
                // Exponential smoothing with a frame-rate-independent factor, which closes about
                // 14 percent of the gap per frame at 100 frames per second.
                cameraPivot.localPosition = Vector3.Lerp(cameraPivot.localPosition, target, 1f - Mathf.Exp(-14f * Time.deltaTime));
            }
        }
        /// <summary>
        /// A mouse accumulates deltas scaled by 0.015 and clamped to the unit circle. A stick sets
        /// the direction outright once it passes a 0.2 dead zone, and releasing the stick keeps the
        /// last direction. Releasing the wheel commits an emote only when the player is not moving.
        /// </summary>
        private void UpdateEmoteWheel()
        {
            if (emoteWheel.WasPressedThisFrame()) { IsEmoteWheelOpen = true; emoteWheelDirection = Vector2.zero; }
            if (!IsEmoteWheelOpen) return;
            Vector2 look = this.look.ReadValue<Vector2>();
            if (this.look.activeControl?.device is Mouse) emoteWheelDirection = Vector2.ClampMagnitude(emoteWheelDirection + look * .015f, 1f);
            else if (look.sqrMagnitude > .04f) emoteWheelDirection = Vector2.ClampMagnitude(look, 1f);
            if (emoteWheel.WasReleasedThisFrame()) CloseEmoteWheel(move.ReadValue<Vector2>().sqrMagnitude <= .01f);
        }
        /// <summary>
        /// Clearing the direction stops HighlightedEmote from reporting a stale choice after the
        /// wheel closes.
        /// </summary>
        private void CloseEmoteWheel(bool commit)
        {
            if (!IsEmoteWheelOpen) return;
            if (commit) pendingEmote = PlayerEmotes.FromDirection(emoteWheelDirection);
            IsEmoteWheelOpen = false; emoteWheelDirection = Vector2.zero;
        }
        /// <summary>
        /// Mouse deltas are already per frame and are only scaled, while stick values are rates
        /// multiplied by deltaTime. Yaw speed is reported after smoothing. Subtracting delta.y
        /// makes upward input lower the pitch, which looks up, and the pitch is clamped to plus or
        /// minus 85 degrees.
        /// </summary>
        private void Look()
        {
            Vector2 look = this.look.ReadValue<Vector2>(); Vector2 delta = this.look.activeControl?.device is Mouse ? look * lookSensitivity : look * gamepadLookDegreesPerSecond * Time.deltaTime;
            transform.Rotate(Vector3.up, delta.x); float instantaneous = Time.deltaTime > 0f ? delta.x / Time.deltaTime : 0f; YawDegreesPerSecond = Mathf.Lerp(YawDegreesPerSecond, instantaneous, 1f - Mathf.Exp(-25f * Time.deltaTime)); LookPitch = Mathf.Clamp(LookPitch - delta.y, -85f, 85f); cameraPivot.localRotation = Quaternion.Euler(LookPitch, 0f, 0f);
        }
        /// <summary>
        /// Ignores bodies the player is holding and motion that is purely vertical. A positive dot
        /// with the flattened normal means the controller is moving away from the surface, so
        /// nothing is pushed. The interaction component gets the first chance to handle the push,
        /// and ServerPushBody runs only when it declines.
        /// </summary>
        private void PushHitBody(ControllerColliderHit hit)
        {
            Rigidbody body = hit.collider ? hit.collider.attachedRigidbody : null;
            if (!body) return;
            if (IsOwnHeldItem(hit.collider)) return;
            Vector3 push = new Vector3(hit.moveDirection.x, 0f, hit.moveDirection.z);
            if (push.sqrMagnitude < .0001f) return;
            push.Normalize();
            if (Vector3.Dot(push, new Vector3(hit.normal.x, 0f, hit.normal.z)) > 0f) return;
            if (!interactions) interactions = GetComponent<InteractionController>();
            if (interactions && interactions.TryRequestPush(body, hit.point)) return;
            ServerPushBody(body, hit.point, push);
        }

        /// <summary>
        /// Compares the point with the nearest point on the controller's bounding box. With
        /// maximumError 0.5 the squared distance must be at most 0.25.
        /// </summary>
        internal bool IsPushPointReachable(Vector3 point, float maximumError)
        {
            return controller && controller.enabled
                && (controller.bounds.ClosestPoint(point) - point).sqrMagnitude <= maximumError * maximumError;
        }

        /// <summary>
        /// The velocity change is force times step over mass: 140 N on a 10 kg body with a 0.02 s
        /// step adds 0.28 m/s. Kinematic bodies are skipped because setting their velocity would
        /// not move them.
        /// </summary>
        internal void ServerPushBody(Rigidbody body, Vector3 point, Vector3 direction)
        {
            if (!body || body.isKinematic) return;
            int identity = body.GetInstanceID();
            // A stored time at or past the current fixedTime means this body was already shoved
            // during this fixed step.
            if (lastPushFixedTime.TryGetValue(identity, out float lastPushed) && lastPushed >= Time.fixedTime) return;
            lastPushFixedTime[identity] = Time.fixedTime;
            // Pruning removes only entries older than one second, so the map can stay above 64
            // while many bodies are pushed together.
            if (lastPushFixedTime.Count > 64) PrunePushHistory();
            // Clamp against what the body is already doing, never against
            // zero: shoving something fast should still shove it fast.
            float before = Planar(body.linearVelocity).magnitude;
            body.linearVelocity += direction * (pushForce * Time.fixedDeltaTime / body.mass);
            // A body at 1 m/s is capped at 5, while one already moving at 8 m/s is capped at 8.
            ClampPushedSpeed(body, Mathf.Max(maximumPushSpeed, before));
        }

        private static Vector3 Planar(Vector3 value) { return new Vector3(value.x, 0f, value.z); }

        /// <summary>
        /// Only the horizontal part is limited, and vertical velocity is kept. A ceiling of zero or
        /// less turns the clamp off.
        /// </summary>
        private static void ClampPushedSpeed(Rigidbody body, float ceiling)
        {
            if (ceiling <= 0f) return;
            Vector3 velocity = body.linearVelocity;
            Vector3 planar = Planar(velocity);
            if (planar.sqrMagnitude <= ceiling * ceiling) return;
            planar = planar.normalized * ceiling;
            body.linearVelocity = new Vector3(planar.x, velocity.y, planar.z);
        }

        private void PrunePushHistory()
        {
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, float> entry in lastPushFixedTime)
                if (entry.Value < Time.fixedTime - 1f) stale.Add(entry.Key);
            foreach (int identity in stale) lastPushFixedTime.Remove(identity);
        }

        // The 0.95 radius factor forgives contact skin: standing requires
        // actual headroom, never a kiss.
        private readonly Collider[] clearanceHits = new Collider[8];
        /// <summary>
        /// Tests a capsule of full standing height at the controller's horizontal center. With a
        /// radius of 0.5 the test radius is 0.475 and the half segment is 0.425. Every layer is
        /// tested and triggers are ignored, and the player's own children and held item do not
        /// block standing. The buffer holds eight results, so any overlaps past the eighth go
        /// unchecked.
        /// </summary>
        private bool CanStand()
        {
            float radius = Mathf.Max(.01f, controller.radius * .95f);
            Vector3 center = transform.TransformPoint(new Vector3(controller.center.x, standingHeight * .5f, controller.center.z));
            float halfSegment = Mathf.Max(0f, standingHeight * .5f - radius);
            int count = Physics.OverlapCapsuleNonAlloc(center + Vector3.up * halfSegment, center - Vector3.up * halfSegment, radius, clearanceHits, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = clearanceHits[i];
                if (hit && !hit.transform.IsChildOf(transform) && !IsOwnHeldItem(hit)) return false;
            }
            return true;
        }
        /// <summary>
        /// Looks up the interaction component lazily and treats everything as not held when there
        /// is none.
        /// </summary>
        private bool IsOwnHeldItem(Collider candidate)
        {
            if (!interactions) interactions = GetComponent<InteractionController>();
            if (!interactions) return false;
            PhysicalItem item = candidate.GetComponentInParent<PhysicalItem>();
            return item && item.IsHeldBy(interactions);
        }
        /// <summary>
        /// Every hit is considered for pushing, but only surfaces whose normal points at least 0.5
        /// upward, roughly 60 degrees of slope or flatter, count as standing on a platform. A new
        /// platform caches its pose so the first applied delta is zero.
        /// </summary>
        private void OnControllerColliderHit(ControllerColliderHit hit)
        {
            PushHitBody(hit);
            if (hit.normal.y < .5f) return;
            MovingPlatform found = hit.collider.GetComponentInParent<MovingPlatform>(); if (!found) return;
            if (platform != found.transform) { platform = found.transform; platform.GetPositionAndRotation(out platformPosition, out platformRotation); }
            platformContactFrame = Time.frameCount;
        }
        /// <summary>
        /// Releases the platform after more than platformContactGrace frames without contact.
        /// Otherwise it rotates the player's offset from the platform pivot by the platform's
        /// rotation change and moves through the controller so collisions still apply. The yaw
        /// change turns the player's facing too, and storing the new pose makes each delta count
        /// only once.
        /// </summary>
        private void ApplyPlatformDelta(bool grounded)
        {
            if (!platform || Time.frameCount - platformContactFrame > platformContactGrace) { platform = null; return; }
            platform.GetPositionAndRotation(out Vector3 current, out Quaternion rotation);
            Quaternion delta = rotation * Quaternion.Inverse(platformRotation);
            Vector3 moved = current + delta * (transform.position - platformPosition);
            controller.Move(moved - transform.position); float yawDelta = delta.eulerAngles.y;
            if (!Mathf.Approximately(yawDelta, 0f)) transform.Rotate(Vector3.up, yawDelta, Space.World);
            platformPosition = current; platformRotation = rotation;
        }
        /// <summary>
        /// Clears the emote as it is read, so each committed emote is returned to only one caller.
        /// </summary>
        public PlayerEmote ConsumeEmote()
        {
            PlayerEmote emote = pendingEmote;
            pendingEmote = PlayerEmote.None;
            return emote;
        }
    }

    /// <summary>
    /// Shows another player's name above them, facing the local camera, and tints it while that
    /// player speaks.
    /// </summary>
    public sealed class PlayerNameplateView : MonoBehaviour
    {
        [SerializeField] private NetworkPlayer player;
        [SerializeField] private PlayerPresentation presentation;
        [SerializeField] private Voice.PurrNetVoiceProvider voice;
        [SerializeField] private TMPro.TMP_Text label;
        [SerializeField] private UnityEngine.UI.Image backplate;
        private Vector3 restScale;
        private Color displayedColor;
        private string displayedName;
        /// <summary>
        /// Unassigned references fall back to a search of the hierarchy. The searches for voice,
        /// label and backplate also find inactive objects.
        /// </summary>
        private void Awake()
        {
            if (!player) player = GetComponentInParent<NetworkPlayer>();
            if (!presentation) presentation = GetComponentInParent<PlayerPresentation>();
            if (!voice) voice = GetComponentInParent<Voice.PurrNetVoiceProvider>(true);
            if (!label) label = GetComponentInChildren<TMPro.TMP_Text>(true);
            if (!backplate) backplate = GetComponentInChildren<UnityEngine.UI.Image>(true);
            restScale = transform.localScale;
            displayedColor = player ? player.PlayerColor : Color.white;
            // Legibility is the only job here; the nameplate must never
            // block raycasts meant for interactions.
            if (backplate) backplate.raycastTarget = false;
            if (label) label.raycastTarget = false;
        }
        /// <summary>
        /// Shows the plate only for remote players in the Player role during gameplay presentation,
        /// and toggles objects only when their state differs. The label text is rewritten only when
        /// the name changes. Unscaled time keeps fading and pulsing going at a time scale of zero.
        /// While speaking, the scale swings 2.5 percent at 8 rad/s, about 1.27 Hz.
        /// </summary>
        private void LateUpdate()
        {
            if (!player || !presentation || !label) return;
            bool show = !player.IsLocalPlayer && player.IsGameplayPresentation && player.Role == Session.SessionRole.Player;
            if (label.gameObject.activeSelf != show) label.gameObject.SetActive(show);
            if (backplate && backplate.gameObject.activeSelf != show) backplate.gameObject.SetActive(show);
            if (!show) return;
            if (displayedName != player.Username) { displayedName = player.Username; label.text = displayedName; }
            bool speaking = voice && voice.IsSpeaking;
            displayedColor = Color.Lerp(displayedColor, ResolveNameColor(player.PlayerColor, speaking), 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
            label.color = displayedColor;
            transform.position = presentation.NameplatePosition;
            Camera viewer = NetworkPlayer.LocalViewCamera;
            if (viewer && viewer.isActiveAndEnabled) transform.rotation = viewer.transform.rotation;
            float pulse = speaking ? 1f + Mathf.Sin(Time.unscaledTime * 8f) * .025f : 1f;
            transform.localScale = Vector3.Lerp(transform.localScale, restScale * pulse, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
        }
        /// <summary>
        /// Speaking overrides the player's own colour with the palette's speaking colour.
        /// </summary>
        public static Color ResolveNameColor(Color playerColor, bool speaking) { return speaking ? PlayerColorPalette.SpeakingBlue : playerColor; }
    }
}
