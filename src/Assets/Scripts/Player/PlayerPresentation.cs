/*
 * Drives a player's procedural look each frame. It poses a set of animated bones from their
 * captured rest pose, switches between an animated body and a ragdoll body, tints body renderers,
 * and moves a camera transform with bob, lean, impulse and shake. Awake must run first, because it
 * captures the rest poses and caches the lookups that later calls use. Callers push state in
 * through SetMotionState, SetRagdolled, SetLocalPlayer and the impulse or trauma methods.
 * LateUpdate then derives velocity from how far the transform moved since the last frame and feeds
 * it to ApplyBodyMotion and ApplyCameraMotion.
 */
using Interaction;
using Physical;
using UnityEngine;

namespace Player
{
    public sealed class PlayerPresentation : MonoBehaviour
    {
        [Header("View")]
        [SerializeField] private Transform cameraMotion;
        /// <summary>
        /// Read only while ragdolled, to convert the ragdoll pelvis position into the local space
        /// the camera target uses.
        /// </summary>
        [SerializeField] private Transform cameraPivot;

        [Header("Bodies")]
        [SerializeField] private GameObject animatedBody;
        [SerializeField] private GameObject ragdollBody;
        [SerializeField] private Renderer headRenderer;
        /// <summary>
        /// Set to shadows-only for the local player, so they stay out of view but still cast
        /// shadows. Null entries are skipped.
        /// </summary>
        [SerializeField] private Renderer[] localHiddenRenderers;
        /// <summary>
        /// When assigned and ragdolled, this replaces pelvis for the Pelvis property, the nameplate
        /// anchor and the camera target.
        /// </summary>
        [SerializeField] private Transform ragdollPelvis;

        [Header("Animated bones")]
        [SerializeField] private Transform pelvis;
        [SerializeField] private Transform torso;
        [SerializeField] private Transform head;
        [SerializeField] private Transform leftArm;
        [SerializeField] private Transform leftLowerArm;
        [SerializeField] private Transform rightArm;
        [SerializeField] private Transform rightLowerArm;
        [SerializeField] private Transform leftLeg;
        [SerializeField] private Transform leftLowerLeg;
        [SerializeField] private Transform rightLeg;
        [SerializeField] private Transform rightLowerLeg;
        /// <summary>
        /// Scales the leg swing, lean, turn lag, bob, emote offsets, impulse gain and shake. The
        /// held-item arm spread and the lower-arm bend ignore it.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float motionIntensity = 0.8f;
        [SerializeField, Min(0f)] private float headBobAmplitude = 0.026f;
        /// <summary>
        /// Rate at which step advances per unit of speed. step drives both the leg swing and the
        /// head bob phase.
        /// </summary>
        [SerializeField, Min(0f)] private float headBobFrequency = 2.05f;
        /// <summary>
        /// Exponential follow rate toward a station anchor. At 14 and a 1/60 s frame, each frame
        /// closes about 21% of the remaining gap.
        /// </summary>
        [SerializeField, Min(0f)] private float stationCameraSharpness = 14f;

        [Header("Impact")]
        [SerializeField, Min(0f)] private float cameraImpulseDip = 0.05f;
        [SerializeField, Min(0f)] private float cameraImpulsePitch = 2.4f;
        /// <summary>
        /// Impulse decays at a rate proportional to its own size, so large impulses fall fast and
        /// small ones settle toward a floor rate.
        /// </summary>
        [SerializeField, Min(0.1f)] private float cameraImpulseDecay = 7f;
        [SerializeField, Min(0.1f)] private float maximumCameraImpulse = 2f;

        private Transform[] animatedBones;
        private Vector3[] restPositions;
        private Quaternion[] restRotations;
        private Vector3 animatedBodyRestPosition;
        private Quaternion animatedBodyRestRotation;
        private Vector3 animatedBodyRestScale;
        private Vector3 cameraRest;
        /// <summary>
        /// Last frame's pose, used to derive velocity and yaw rate. RestoreCameraWorldPose reseeds
        /// it so that a teleport does not read as a huge velocity.
        /// </summary>
        private Vector3 previousPosition;
        private Quaternion previousRotation;
        private Vector3 previousLocalVelocity;
        private Vector3 smoothedLean;
        private float lookPitch;
        private float reportedSpeed;
        /// <summary>
        /// Accumulated gait phase. The leg swing uses sin(step·π), so two units of step make one
        /// full leg cycle.
        /// </summary>
        private float step;
        /// <summary>
        /// Downward camera dip, set on touchdown or on entering ragdoll, and drained at 0.24 per
        /// second.
        /// </summary>
        private float landing;
        private float turnLag;
        private float interactionCompletion;
        private float impulse;
        private PlayerEmote currentEmote;
        private float emoteProgress;
        private bool heldItem;
        private bool grounded;
        private bool crouching;
        private float crouchBlend;
        private bool wasGrounded;
        /// <summary>
        /// Set by SetLocalPlayer. LateUpdate declares a local variable with the same name, but
        /// ApplyBodyMotion and ApplyCameraMotion read this field.
        /// </summary>
        private bool local;
        private bool gameplayPresentation;
        private bool ragdolled;
        private Transform stationCameraAnchor;
        private Transform emotePointArm;
        private Renderer leftArmRenderer;
        private Renderer rightArmRenderer;
        private Renderer[] colorRenderers;
        private MaterialPropertyBlock colorBlock;
        private Color currentColor = Color.white;
        /// <summary>
        /// Bit flags of severed regions. IsMissing tests them with a bitwise AND.
        /// </summary>
        private DismembermentRegion severedRegions;

        [Header("Impact shake")]
        [Tooltip("Trauma lost per second. Shake must always be transient: a shake that never decays stops reading as feedback and just becomes the new normal.")]
        [SerializeField, Min(0.1f)] private float traumaDecay = 1.6f;

        /// <summary>
        /// Peak offset at trauma 1. Shake scales with trauma squared, so trauma 0.5 gives a quarter
        /// of this value.
        /// </summary>
        [SerializeField, Min(0f)] private float maximumShakeOffset = 0.055f;
        [SerializeField, Min(0f)] private float maximumShakeRoll = 2.5f;

        public Transform Pelvis => ragdolled && ragdollPelvis ? ragdollPelvis : pelvis;
        public bool IsRagdolled => ragdolled;

        /// <summary>
        /// Falls back in order: 1.15 above the ragdoll pelvis when ragdolled, then 0.42 above the
        /// head bone, then 2.15 above the root.
        /// </summary>
        public Vector3 NameplatePosition =>
            ragdolled && ragdollPelvis ? ragdollPelvis.position + Vector3.up * 1.15f :
            head ? head.position + Vector3.up * 0.42f : transform.position + Vector3.up * 2.15f;

        public float MotionIntensity
        {
            get => motionIntensity;
            // Clamped so that setting 1.5 stores 1 and setting -0.2 stores 0.
            set => motionIntensity = Mathf.Clamp01(value);
        }

        public DismembermentRegion SeveredRegions => severedRegions;

        private void Awake()
        {
            // The bone order here fixes the index shared by restPositions, restRotations and the
            // lookup in OffsetRotation.
            animatedBones = new[] { pelvis, torso, head, leftArm, leftLowerArm, rightArm, rightLowerArm, leftLeg, leftLowerLeg, rightLeg, rightLowerLeg };
            restPositions = new Vector3[animatedBones.Length];
            restRotations = new Quaternion[animatedBones.Length];
            for (var i = 0; i < animatedBones.Length; i++)
            {
                if (animatedBones[i])
                {
                    restPositions[i] = animatedBones[i].localPosition;
                    restRotations[i] = animatedBones[i].localRotation;
                }
            }

            if (animatedBody)
            {
                animatedBodyRestPosition = animatedBody.transform.localPosition;
                animatedBodyRestRotation = animatedBody.transform.localRotation;
                animatedBodyRestScale = animatedBody.transform.localScale;
            }

            // Falls back to the origin when no camera transform is assigned. ApplyCameraMotion
            // returns early in that case anyway.
            cameraRest = cameraMotion ? cameraMotion.localPosition : Vector3.zero;
            if (animatedBody)
            {
                emotePointArm = animatedBody.transform.Find("EmoteLeftArm");
            }
            if (leftArm)
            {
                leftArmRenderer = leftArm.GetComponent<Renderer>();
            }
            if (rightArm)
            {
                rightArmRenderer = rightArm.GetComponent<Renderer>();
            }
            // Renderers whose name contains "Cap" are left untinted. Inactive children are
            // included, so the hidden ragdoll body is tinted as well.
            var animatedRenderers = animatedBody ? System.Array.FindAll(animatedBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap")) : System.Array.Empty<Renderer>();
            var ragdollRenderers = ragdollBody ? System.Array.FindAll(ragdollBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap")) : System.Array.Empty<Renderer>();
            colorRenderers = new Renderer[animatedRenderers.Length + ragdollRenderers.Length];
            animatedRenderers.CopyTo(colorRenderers, 0);
            ragdollRenderers.CopyTo(colorRenderers, animatedRenderers.Length);
            colorBlock = new MaterialPropertyBlock();
            // Seeding the previous pose here keeps the first LateUpdate from measuring movement
            // away from the origin.
            previousPosition = transform.position;
            previousRotation = transform.rotation;
        }

        public void SetLocalPlayer(bool value, bool visible)
        {
            local = value;
            gameplayPresentation = visible;
            // value marks the local player and visible turns the gameplay bodies on or off. Both
            // flags feed into this refresh.
            RefreshBodyVisibility();
            if (headRenderer)
            {
                headRenderer.shadowCastingMode = value ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            }
            if (localHiddenRenderers != null)
            {
                foreach (var renderer in localHiddenRenderers)
                {
                    if (renderer)
                    {
                        renderer.shadowCastingMode = value ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                }
            }
        }

        /// <summary>
        /// Entering ragdoll sets the largest landing dip and adds a camera impulse. Leaving it only
        /// swaps which body is visible.
        /// </summary>
        public void SetRagdolled(bool value)
        {
            ragdolled = value;
            if (value)
            {
                // 0.045 is the same upper bound that LateUpdate clamps a touchdown dip to.
                landing = 0.045f;
                AddCameraImpulse(1.2f);
            }
            RefreshBodyVisibility();
        }

        public void SetPlayerColor(Color color)
        {
            currentColor = color;
            RefreshColorRenderers();
        }

        public void SetDismembermentState(DismembermentRegion value)
        {
            severedRegions = value;
            RefreshColorRenderers();
        }

        private void RefreshColorRenderers()
        {
            // The renderer list is rebuilt on every call, so renderers added to either body since
            // Awake are tinted too.
            var animatedRenderers = animatedBody ? System.Array.FindAll(animatedBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap")) : System.Array.Empty<Renderer>();
            var ragdollRenderers = ragdollBody ? System.Array.FindAll(ragdollBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap")) : System.Array.Empty<Renderer>();
            colorRenderers = new Renderer[animatedRenderers.Length + ragdollRenderers.Length];
            animatedRenderers.CopyTo(colorRenderers, 0);
            ragdollRenderers.CopyTo(colorRenderers, animatedRenderers.Length);
            if (colorRenderers == null)
            {
                return;
            }
            foreach (var renderer in colorRenderers)
            {
                if (renderer)
                {
                    // Reading the existing block first keeps any other per-renderer properties.
                    // Writing both _BaseColor and _Color lets shaders that use either name pick up
                    // the tint.
                    renderer.GetPropertyBlock(colorBlock);
                    colorBlock.SetColor("_BaseColor", currentColor);
                    colorBlock.SetColor("_Color", currentColor);
                    renderer.SetPropertyBlock(colorBlock);
                }
            }
        }

        public void SetStationCameraAnchor(Transform value)
        {
            stationCameraAnchor = value;
        }

        /// <summary>
        /// With no mode given, completion is treated as Continuous, which gives strength 0.45.
        /// </summary>
        internal void PlayInteractionCompletion() => PlayInteractionCompletion(InteractionMode.Continuous);
        internal void PlayInteractionCompletion(InteractionMode mode)
        {
            interactionCompletion = 1f;
            // Hold gives the strongest kick. Any mode other than Hold or Continuous gets 0.6.
            var strength = mode switch { InteractionMode.Hold => 1f, InteractionMode.Continuous => 0.45f, _ => 0.6f };
            AddCameraImpulse(strength);
        }

        /// <summary>Transient weighty feedback for a landed hit or burst, decaying back to rest.</summary>
        public void AddCameraImpulse(float strength)
        {
            // Zero and negative strengths are ignored. With intensity 0.8, two calls of 1.2 add
            // 0.96 each for a total of 1.92. A third call would clip the total to the default cap
            // of 2.
            if (strength <= 0f) return;
            impulse += strength * motionIntensity;
            impulse = Mathf.Min(impulse, maximumCameraImpulse);
        }

        // Trauma decays over time and is re-added by callers, so spamming a hit keeps the camera
        // shaking instead of stacking forever.
        private float trauma;
        /// <summary>
        /// Advances by 26 per second, but only while trauma is above zero, so the shake phase
        /// freezes between hits.
        /// </summary>
        private float shakeTime;

        public void AddTrauma(float amount)
        {
            if (amount <= 0f) return;
            // Clamped to the range 0 to 1, so 0.7 plus 0.5 stores 1.
            trauma = Mathf.Clamp01(trauma + amount);
        }

        public float Trauma => trauma;

        // Static and pure so the magnitude curve is testable without a live camera. Sine frequencies
        // are non-integer ratios so the offset never repeats obviously over a testing session.
        public static Vector3 ShakeOffset(float trauma, float time, float maximumOffset)
        {
            // Squaring makes light trauma subtle: trauma 0.3 yields 0.09 of the maximum offset.
            var amount = trauma * trauma;
            return new Vector3(
                maximumOffset * amount * Mathf.Sin(time * 1.7f),
                maximumOffset * amount * Mathf.Sin(time * 2.3f),
                0f);
        }

        public static float ShakeRoll(float trauma, float time, float maximumRoll)
        {
            return maximumRoll * trauma * trauma * Mathf.Sin(time * 1.1f);
        }

        /// <summary>
        /// Falls back to the root pose when no camera transform is assigned.
        /// </summary>
        public Pose CaptureCameraWorldPose()
        {
            if (!cameraMotion)
            {
                return new Pose(transform.position, transform.rotation);
            }
            return new Pose(cameraMotion.position, cameraMotion.rotation);
        }

        public void RestoreCameraWorldPose(Pose pose)
        {
            // Clears the previous pose and the transient camera effects before placing the camera
            // in world space. Trauma, shakeTime and step are kept.
            previousPosition = transform.position;
            previousRotation = transform.rotation;
            previousLocalVelocity = Vector3.zero;
            impulse = 0f;
            smoothedLean = Vector3.zero;
            landing = 0f;
            turnLag = 0f;
            interactionCompletion = 0f;
            if (cameraMotion)
            {
                cameraMotion.SetPositionAndRotation(pose.position, pose.rotation);
            }
        }

        /// <summary>
        /// Only stores the inputs, which take effect on the next LateUpdate. Speed is floored at 0
        /// and emote progress is clamped to the range 0 to 1.
        /// </summary>
        public void SetMotionState(float pitch, float speed, bool isGrounded, bool isCrouching, PlayerEmote emote, float normalizedEmoteProgress, bool hasHeldItem)
        {
            lookPitch = pitch;
            reportedSpeed = Mathf.Max(0f, speed);
            grounded = isGrounded;
            crouching = isCrouching;
            currentEmote = emote;
            emoteProgress = Mathf.Clamp01(normalizedEmoteProgress);
            heldItem = hasHeldItem;
        }

        private void LateUpdate()
        {
            // The floor on dt keeps the divisions below finite on a zero-length frame.
            var dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var motion = transform.position - previousPosition;
            // Velocity in the player's own axes: x is sideways, y is vertical and z is forward.
            var local = transform.InverseTransformDirection(motion / dt);
            // Horizontal speed is capped by the reported speed, so pushes or teleports faster than
            // that do not drive a faster gait.
            var motionSpeed = Mathf.Min(new Vector2(local.x, local.z).magnitude, reportedSpeed);
            // Gait runs from 0 to 1 and is full at 4 units per second, so speed 2 gives 0.5. It is
            // zero while airborne, ragdolled or anchored to a station.
            var gait = grounded && !ragdolled && !stationCameraAnchor ? Mathf.Clamp01(motionSpeed / 4f) : 0f;
            if (!wasGrounded && grounded)
            {
                // The dip comes from the vertical speed at touchdown: falling at 5 gives 0.04. The
                // clamp keeps it between 0.018 and 0.045.
                landing = Mathf.Clamp(Mathf.Abs(local.y) * 0.008f, 0.018f, 0.045f);
            }
            wasGrounded = grounded;
            landing = Mathf.MoveTowards(landing, 0f, dt * 0.24f);
            // Yaw rate in degrees per second. DeltaAngle takes the short way round, so a turn from
            // 359 to 1 reads as +2.
            var yaw = Mathf.DeltaAngle(previousRotation.eulerAngles.y, transform.eulerAngles.y) / dt;
            // The target lean opposes the turn: 100 degrees per second gives -1.2, clamped to
            // ±2.5. Smoothing with 1 - exp(-9·dt) converges at the same speed at any frame rate.
            turnLag = Mathf.Lerp(turnLag, Mathf.Clamp(-yaw * 0.012f, -2.5f, 2.5f), 1f - Mathf.Exp(-9f * dt));
            previousPosition = transform.position;
            previousRotation = transform.rotation;
            // Ragdoll physics owns the ragdoll body, so only the animated body is posed.
            if (!ragdolled)
            {
                ApplyBodyMotion(local, gait, dt);
            }
            ApplyCameraMotion(gait, dt);
            // Stored after both motion passes, because ApplyBodyMotion needs last frame's velocity
            // to compute acceleration.
            previousLocalVelocity = local;
        }

        private void ApplyBodyMotion(Vector3 localVelocity, float gait, float dt)
        {
            // Every frame starts from the rest pose, so offsets never build up across frames.
            ResetAnimatedPose();
            crouchBlend = Mathf.MoveTowards(crouchBlend, crouching ? 1f : 0f, dt * 8f);
            if (animatedBody)
            {
                var scale = animatedBodyRestScale;
                // Crouch blends in over 1/8 s and squashes the body to 72% of its rest height at
                // full crouch.
                scale.y *= Mathf.Lerp(1f, 0.72f, crouchBlend);
                animatedBody.transform.localScale = scale;
            }
            step += gait * reportedSpeed * headBobFrequency * dt;
            // Leg swing reaches 26 degrees at full gait and intensity, which is 20.8 degrees at
            // the default intensity of 0.8.
            var cycle = Mathf.Sin(step * Mathf.PI) * gait * 26f * motionIntensity;
            // The XOR is true only when exactly one leg is severed. With both legs or neither, the
            // swing is not damped.
            var oneLegMissing = IsMissing(DismembermentRegion.LeftLeg) ^ IsMissing(DismembermentRegion.RightLeg);
            if (oneLegMissing)
            {
                cycle *= 0.45f;
            }
            var acceleration = (localVelocity - previousLocalVelocity) / dt;
            // Lean opposes acceleration: speeding up forward at 20 per second squared gives -1.8
            // degrees of pitch. Pitch is clamped to ±7 and roll to ±8 before the intensity scale.
            var stateLean = new Vector3(Mathf.Clamp(-acceleration.z * 0.09f, -7f, 7f), 0f, Mathf.Clamp(-acceleration.x * 0.11f, -8f, 8f)) * motionIntensity;
            smoothedLean = Vector3.Lerp(smoothedLean, stateLean, 1f - Mathf.Exp(-11f * dt));

            OffsetRotation(pelvis, Quaternion.Euler(0f, 0f, -smoothedLean.z * 0.35f));
            if (oneLegMissing)
            {
                // This call replaces the previous pelvis rotation, keeping the same lean and
                // adding a ±5 degree tilt whose sign depends on which leg is missing.
                OffsetRotation(pelvis, Quaternion.Euler(0f, 0f, -smoothedLean.z * 0.35f + (IsMissing(DismembermentRegion.LeftLeg) ? -5f : 5f) * motionIntensity));
            }
            OffsetRotation(torso, Quaternion.Euler(smoothedLean.x + lookPitch * 0.08f, turnLag * motionIntensity, smoothedLean.z));
            OffsetRotation(leftLeg, Quaternion.Euler(cycle, 0f, 0f));
            // Each lower leg bends only while its upper leg swings back, at 35% of that swing.
            OffsetRotation(leftLowerLeg, Quaternion.Euler(Mathf.Max(0f, -cycle) * 0.35f, 0f, 0f));
            OffsetRotation(rightLeg, Quaternion.Euler(-cycle, 0f, 0f));
            OffsetRotation(rightLowerLeg, Quaternion.Euler(Mathf.Max(0f, cycle) * 0.35f, 0f, 0f));
            // Each arm swings opposite the leg on the same side. Holding an item spreads both arms
            // by 18 degrees.
            OffsetRotation(leftArm, Quaternion.Euler(-cycle * 0.65f, 0f, heldItem ? -18f : 0f));
            OffsetRotation(leftLowerArm, Quaternion.Euler(-8f * gait, 0f, 0f));
            OffsetRotation(rightArm, Quaternion.Euler(cycle * 0.65f, 0f, heldItem ? 18f : 0f));
            OffsetRotation(rightLowerArm, Quaternion.Euler(-8f * gait, 0f, 0f));
            if (currentEmote == PlayerEmote.Point && emotePointArm)
            {
                emotePointArm.localRotation *= Quaternion.Euler(Mathf.Clamp(-lookPitch * 0.65f, -38f, 38f), 0f, 0f);
            }

            if (leftArmRenderer)
            {
                // Reapplied every frame from the local flag, so a local player's arms cast shadows
                // without being drawn.
                leftArmRenderer.shadowCastingMode = local ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            }
            if (rightArmRenderer)
            {
                rightArmRenderer.shadowCastingMode = local ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        private void ApplyCameraMotion(float gait, float dt)
        {
            // Transient effects below decay only on frames that pass this check.
            if (!local || !cameraMotion)
            {
                return;
            }

            interactionCompletion = Mathf.MoveTowards(interactionCompletion, 0f, dt * 5f);
            // The decay speed is proportional to impulse but never drops below 0.2 of it. At
            // impulse 2 with decay 7, impulse first falls at 14 per second.
            impulse = Mathf.MoveTowards(impulse, 0f, dt * cameraImpulseDecay * Mathf.Max(0.2f, impulse));
            trauma = Mathf.Max(0f, trauma - traumaDecay * dt);
            if (trauma > 0f) shakeTime += dt * 26f;
            // A station anchor takes over the camera in world space and skips bob, impulse and
            // shake.
            if (stationCameraAnchor)
            {
                cameraMotion.SetPositionAndRotation(
                    Vector3.Lerp(cameraMotion.position, stationCameraAnchor.position, 1f - Mathf.Exp(-stationCameraSharpness * dt)),
                    Quaternion.Slerp(cameraMotion.rotation, stationCameraAnchor.rotation, 1f - Mathf.Exp(-stationCameraSharpness * dt)));
                return;
            }
            Vector3 target;
            Quaternion targetRotation;
            if (ragdolled && ragdollPelvis && cameraPivot)
            {
                // Follows a point 0.35 above the ragdoll pelvis, converted into the pivot's local
                // space.
                target = cameraPivot.InverseTransformPoint(ragdollPelvis.position + Vector3.up * 0.35f);
                var impact = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(impulse));
                targetRotation = Quaternion.Euler(impact * cameraImpulsePitch, 0f, 0f);
            }
            else
            {
                var emote = CalculateEmoteCameraOffset(currentEmote, emoteProgress, motionIntensity);
                var completion = Mathf.SmoothStep(0f, 1f, interactionCompletion) * motionIntensity;
                // The local target sums the rest point, the walking bob with the landing dip, the
                // emote offset, and a 0.006 dip for interaction completion.
                target = cameraRest + CalculateBob(step, gait, headBobAmplitude, landing, motionIntensity) + emote.position + Vector3.down * (completion * 0.006f);
                var impact = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(impulse));
                target += Vector3.down * (impact * cameraImpulseDip);
                // Roll sways through one full cycle every four units of step and adds the turn
                // lag.
                var roll = Mathf.Cos(step * Mathf.PI * 0.5f) * gait * 0.65f + turnLag;
                targetRotation = Quaternion.Euler(emote.rotation.eulerAngles + new Vector3(completion * 0.35f + impact * cameraImpulsePitch, turnLag * 0.35f * motionIntensity, roll * motionIntensity));
            }
            // Rate 18 closes about 26% of the gap per frame at 60 fps.
            cameraMotion.localPosition = Vector3.Lerp(cameraMotion.localPosition, target, 1f - Mathf.Exp(-18f * dt));
            cameraMotion.localRotation = Quaternion.Slerp(cameraMotion.localRotation, targetRotation, 1f - Mathf.Exp(-18f * dt));

            // Shake applies after the smoothed pose is settled rather than being folded into it, on
            // purpose: smoothing a random offset would rubber-band the shake instead of letting it read
            // as impact. It rides on top of whatever the pose is doing this frame.
            if (trauma <= 0f)
            {
                return;
            }
            cameraMotion.localPosition += ShakeOffset(trauma, shakeTime, maximumShakeOffset) * motionIntensity;
            cameraMotion.localRotation *= Quaternion.Euler(0f, 0f, ShakeRoll(trauma, shakeTime, maximumShakeRoll) * motionIntensity);
        }

        // Pure functions are isolated for play-mode checks; no frame delay and no per-frame allocation.
        public static Vector3 CalculateBob(float phase, float gait, float amplitude, float landingDip, float intensity)
        {
            // Inputs are clamped here, so callers may pass raw values.
            intensity = Mathf.Clamp01(intensity);
            gait = Mathf.Clamp01(gait);
            if (intensity <= 0f)
            {
                return Vector3.zero;
            }
            // Vertical lift peaks once per unit of phase. Sideways sway is 38% of the amplitude
            // and repeats every four units of phase.
            var amount = new Vector3(Mathf.Cos(phase * Mathf.PI * 0.5f) * amplitude * 0.38f, Mathf.Abs(Mathf.Sin(phase * Mathf.PI)) * amplitude, 0f) * gait;
            // The landing dip applies even at zero gait, so a landing from a standstill still
            // dips.
            amount.y -= landingDip;
            return amount * intensity;
        }

        public static Pose CalculateEmoteCameraOffset(PlayerEmote emote, float progress, float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            progress = Mathf.Clamp01(progress);
            // At progress 0 or 1 the envelope is zero anyway, so returning identity there changes
            // nothing visible.
            if (emote == PlayerEmote.None || intensity <= 0f || progress <= 0f || progress >= 1f)
            {
                return new Pose(Vector3.zero, Quaternion.identity);
            }
            // The envelope ramps in over the first 15% and out over the last 20%. At progress 0.5
            // the smaller ratio is 2.5, which clamps to 1. At progress 0.9 the ratio is 0.5, which
            // smoothstep leaves at 0.5.
            var envelope = Mathf.SmoothStep(0f, 1f, Mathf.Min(progress / 0.15f, (1f - progress) / 0.2f));
            Vector3 position;
            Vector3 rotation;
            switch (emote)
            {
                case PlayerEmote.Wave:
                    // Makes two full side-to-side cycles over the emote.
                    var wave = Mathf.Sin(progress * Mathf.PI * 4f) * envelope;
                    position = new Vector3(wave * 0.012f, 0f, 0f);
                    rotation = new Vector3(0f, 0f, -wave * 0.7f);
                    break;
                case PlayerEmote.Cheer:
                    // Makes a single rise and fall.
                    var lift = Mathf.Sin(progress * Mathf.PI) * envelope;
                    position = new Vector3(0f, lift * 0.018f, 0f);
                    rotation = new Vector3(-lift * 0.45f, 0f, 0f);
                    break;
                case PlayerEmote.Point:
                    // Holds a constant lean that fades in and out with the envelope.
                    position = new Vector3(0.01f, 0f, 0.018f) * envelope;
                    rotation = new Vector3(-0.35f, 0.45f, -0.45f) * envelope;
                    break;
                case PlayerEmote.Dance:
                    // Makes three sway cycles, with a small lift on each swing.
                    var sway = Mathf.Sin(progress * Mathf.PI * 6f) * envelope;
                    position = new Vector3(sway * 0.014f, Mathf.Abs(sway) * 0.004f, 0f);
                    rotation = new Vector3(0f, sway * 0.35f, -sway * 0.9f);
                    break;
                default:
                    return new Pose(Vector3.zero, Quaternion.identity);
            }
            return new Pose(position * intensity, Quaternion.Euler(rotation * intensity));
        }

        private void ResetAnimatedPose()
        {
            if (animatedBody)
            {
                animatedBody.transform.localPosition = animatedBodyRestPosition;
                animatedBody.transform.localRotation = animatedBodyRestRotation;
                animatedBody.transform.localScale = animatedBodyRestScale;
            }
            for (var i = 0; i < animatedBones.Length; i++)
            {
                if (animatedBones[i])
                {
                    animatedBones[i].localPosition = restPositions[i];
                    animatedBones[i].localRotation = restRotations[i];
                }
            }
        }

        /// <summary>
        /// Sets a listed bone's rotation to its rest rotation times the offset, replacing any
        /// earlier offset. Transforms not found among animatedBones are left unchanged.
        /// </summary>
        private void OffsetRotation(Transform target, Quaternion offset)
        {
            if (!target)
            {
                return;
            }
            for (var i = 0; i < animatedBones.Length; i++)
            {
                if (animatedBones[i] == target)
                {
                    target.localRotation = restRotations[i] * offset;
                    return;
                }
            }
        }

        private void RefreshBodyVisibility()
        {
            if (animatedBody)
            {
                // With gameplay presentation off, neither body is shown.
                animatedBody.SetActive(gameplayPresentation && !ragdolled);
            }
            if (ragdollBody)
            {
                ragdollBody.SetActive(gameplayPresentation && ragdolled);
            }
        }

        private bool IsMissing(DismembermentRegion region) => (severedRegions & region) != 0;
    }
}
