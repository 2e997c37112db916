/*
 * Drives an on-screen interaction prompt, a progress bar and a reticle from the state of an
 * InteractionController. Controller events and per-frame checks (input device switch, throw
 * charging, reloading, banner expiry) only set a dirty flag. Update then rebuilds the text once
 * through RefreshContent, which also sets the target panel size, the visibility and the reticle
 * flags. Every frame, alpha, scale, size, fill and reticle ease toward those targets with
 * exponential smoothing on unscaled time. A short "Complete" banner starts when an interaction
 * finishes, or when a reload ends with the same firearm still held, and it is cleared once a new
 * interaction becomes active.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Interaction
{
    /// <summary>Small operator prompt; contains no interaction rules.</summary>
    public sealed class InteractionPromptView : MonoBehaviour
    {
        /// <summary>
        /// If left unassigned, Awake searches the parents for one; with none found, every refresh
        /// returns early and the prompt stays hidden.
        /// </summary>
        [SerializeField] private InteractionController controller;
        [SerializeField] private InputActionAsset actions;
        [SerializeField] private CanvasGroup promptGroup;
        [SerializeField] private RectTransform promptContainer;
        [SerializeField] private TMP_Text promptLabel;
        [SerializeField] private TMP_Text contextLabel;
        [SerializeField] private Image progressFill;
        [SerializeField] private Image reticle;
        /// <summary>
        /// The active colour serves both an engaged target and a merely focused one; the blocked
        /// colour shows only when nothing is focusable and a blocked reason exists.
        /// </summary>
        [SerializeField] private Color idleReticle = new(0.94f, 0.88f, 0.75f, 0.75f);
        [SerializeField] private Color activeReticle = new(0.22f, 0.67f, 0.61f, 1f);
        [SerializeField] private Color blockedReticle = new(0.82f, 0.34f, 0.30f, 0.9f);
        [Header("Feel")]
        [SerializeField, Min(1f)] private float fadeSharpness = 14f;
        [SerializeField, Min(1f)] private float reticleSharpness = 20f;
        [SerializeField, Min(1f)] private float resizeSharpness = 16f;
        [SerializeField, Min(1f)] private float progressSharpness = 18f;
        /// <summary>
        /// Seconds of unscaled time that the completion banner stays up; at 0 no banner appears,
        /// because the countdown starts at zero.
        /// </summary>
        [SerializeField, Min(0f)] private float completionHold = 0.32f;
        /// <summary>
        /// Extra scale at the middle of the banner, since sin(remaining/hold·π) rises from 0 to 1
        /// and falls back to 0 over the hold.
        /// </summary>
        [SerializeField, Min(0f)] private float completionPulse = 0.035f;
        [SerializeField] private float hiddenScale = 0.97f;
        [SerializeField, Min(1f)] private float idleReticleSize = 8f;
        [SerializeField, Min(1f)] private float activeReticleSize = 12f;
        [SerializeField, Min(1f)] private float engagedReticleSize = 16f;
        /// <summary>
        /// These are looked up on the motor in Awake; when null, the binding labels fall back to
        /// fixed per-device text.
        /// </summary>
        private InputAction mainInteract;
        private InputAction secondaryInteract;
        private InputAction releaseItem;
        /// <summary>
        /// Set by whichever device sent input most recently; RefreshContent picks binding groups
        /// and fallbacks from it.
        /// </summary>
        private bool gamepad;
        private float targetVisibility;
        private float displayedProgress;
        /// <summary>
        /// Starts true so that the first Update builds the content.
        /// </summary>
        private bool contentDirty = true;
        /// <summary>
        /// Last strings written to the labels, kept so that unchanged text is not assigned again.
        /// </summary>
        private string displayedText = string.Empty;
        private string displayedContext = string.Empty;
        private string completedPrompt = string.Empty;
        /// <summary>
        /// A value above zero means the banner is showing; it then takes priority over every other
        /// prompt and suppresses the drop hint.
        /// </summary>
        private float completionRemaining;
        /// <summary>
        /// Remembers the active target's prompt so the banner can still name it after the target is
        /// gone.
        /// </summary>
        private string activeHoldPrompt = string.Empty;
        private string blockedReason = string.Empty;
        /// <summary>
        /// The firearm seen reloading on a previous frame; TrackReload uses it to notice when the
        /// reload ends.
        /// </summary>
        private Physical.FirearmInteraction watchedReload;
        private bool reticleFocused;
        private bool reticleBlocked;
        private bool reticleEngaged;
        /// <summary>
        /// A displayed size of zero means nothing has been laid out yet, so RefreshLayout snaps to
        /// the target instead of growing from zero.
        /// </summary>
        private float displayedWidth;
        private float displayedHeight;
        private float targetWidth;
        private float targetHeight;

        private void Awake()
        {
            if (!controller) controller = GetComponentInParent<InteractionController>();
            var motor = controller ? controller.GetComponent<Player.PlayerMotor>() : null;
            mainInteract = motor ? motor.GetAction("MainInteract") : null;
            secondaryInteract = motor ? motor.GetAction("SecondaryInteract") : null;
            releaseItem = motor ? motor.GetAction("ReleaseItem") : null;
            // Starts fully transparent so nothing flashes before the first rebuild.
            if (promptGroup) promptGroup.alpha = 0f;
        }
        private void OnEnable()
        {
            if (!controller) return;
            // Both events only mark the content dirty; MarkContentDirty also drops the banner once
            // an interaction is active.
            controller.PromptStateChanged += MarkContentDirty;
            controller.ProgressChanged += MarkContentDirty;
            controller.InteractionFinished += OnInteractionFinished;
            // Forces a rebuild, because events raised while the component was disabled were
            // missed.
            contentDirty = true;
        }
        private void OnDisable()
        {
            if (!controller) return;
            controller.PromptStateChanged -= MarkContentDirty;
            controller.ProgressChanged -= MarkContentDirty;
            controller.InteractionFinished -= OnInteractionFinished;
        }
        private void Update()
        {
            // A device switch changes every binding label, so the text is rebuilt.
            if (TrackInputDevice()) contentDirty = true;
            // Throw charge and reload percentages are polled every frame so that their text stays
            // current.
            if (controller && controller.IsChargingThrow) contentDirty = true;
            if (controller && controller.IsReloading) contentDirty = true;
            // Runs before the countdown, so a banner started here already loses this frame's
            // delta.
            TrackReload();

            if (completionRemaining > 0f)
            {
                // Uses unscaled time, so the banner still expires when the time scale is zero.
                completionRemaining = Mathf.Max(0f, completionRemaining - Time.unscaledDeltaTime);
                // When the countdown reaches zero, a rebuild removes the banner text.
                if (completionRemaining <= 0f) contentDirty = true;
            }
            if (contentDirty)
            {
                contentDirty = false;
                // Visibility changes only on a rebuild; it is 1 whenever the prompt or the context
                // is non-empty.
                targetVisibility = RefreshContent() ? 1f : 0f;
            }

            RefreshProgress();
            RefreshLayout();
            if (promptGroup)
            {
                promptGroup.alpha = Mathf.Lerp(promptGroup.alpha, targetVisibility,
                    1f - Mathf.Exp(-fadeSharpness * Time.unscaledDeltaTime));
                // Snaps to the target once within 0.001, because the lerp alone only approaches
                // it.
                if (Mathf.Abs(promptGroup.alpha - targetVisibility) < 0.001f) promptGroup.alpha = targetVisibility;
                // The prompt never captures pointer input or UI focus.
                promptGroup.blocksRaycasts = false;
                promptGroup.interactable = false;
            }
            if (promptContainer)
            {
                var visibility = promptGroup ? promptGroup.alpha : targetVisibility;
                // For example, with hold 0.32 and 0.16 remaining: sin(0.5π) = 1, so 0.035 is added
                // to the scale.
                var pulse = completionRemaining > 0f && completionHold > 0f
                    ? Mathf.Sin(completionRemaining / completionHold * Mathf.PI) * completionPulse : 0f;
                // At alpha 0.5 the ease gives 0.75, so the scale is 0.97 + 0.03·0.75 ≈ 0.9925.
                var scale = Mathf.Lerp(hiddenScale, 1f, EaseOut(visibility)) + pulse;
                promptContainer.localScale = Vector3.one * scale;
            }
            if (reticle)
            {
                var blend = 1f - Mathf.Exp(-reticleSharpness * Time.unscaledDeltaTime);
                // Priority: engaged, then blocked, then focused, then idle.
                var target = reticleEngaged ? activeReticle
                    : reticleBlocked ? blockedReticle
                    : reticleFocused ? activeReticle : idleReticle;
                var size = reticleEngaged ? engagedReticleSize
                    : reticleFocused || reticleBlocked ? activeReticleSize : idleReticleSize;
                reticle.color = Color.Lerp(reticle.color, target, blend);
                reticle.rectTransform.sizeDelta = Vector2.Lerp(
                    reticle.rectTransform.sizeDelta, Vector2.one * size, blend);
            }
        }

        /// <summary>
        /// Quadratic ease-out on a value clamped to 0–1: 0.5 maps to 0.75 and 1 maps to 1.
        /// </summary>
        private static float EaseOut(float value)
        {
            var clamped = Mathf.Clamp01(value);
            return 1f - (1f - clamped) * (1f - clamped);
        }

        private void MarkContentDirty()
        {
            contentDirty = true;
            // A new active interaction ends any leftover banner immediately.
            if (controller && controller.ActiveInteraction) ClearCompletionBanner();
        }

        /// <summary>Recompose every band atomically whenever authoritative state
        /// changes, including from the keyboard and mouse to the gamepad.</summary>
        private bool RefreshContent()
        {
            // Returning false hides the prompt.
            if (!controller || !promptLabel) return false;

            var mainBinding = GetBindingDisplayString(mainInteract, gamepad ? "Gamepad" : "Keyboard&Mouse", gamepad ? "RT" : "Left Click");
            var secondaryBinding = GetBindingDisplayString(secondaryInteract, gamepad ? "Gamepad" : "Keyboard&Mouse", gamepad ? "X" : "E");
            var releaseBinding = GetBindingDisplayString(releaseItem, gamepad ? "Gamepad" : "Keyboard&Mouse", gamepad ? "B" : "G");
            // On each channel, an option from the held item takes precedence over the best option
            // in the world.
            var mainTarget = controller.TryGetHeldUseOption(InteractionChannel.Main, out var heldMainOption, out _)
                ? heldMainOption.Target : controller.GetBestOption(InteractionChannel.Main);
            var secondaryTarget = controller.TryGetHeldUseOption(InteractionChannel.Secondary, out var heldSecondaryOption, out _)
                ? heldSecondaryOption.Target : controller.GetBestOption(InteractionChannel.Secondary);
            var activeTarget = controller.ActiveInteraction;
            var hasFocus = activeTarget || mainTarget || secondaryTarget;
            // The blocked reason is kept only when nothing can be focused.
            blockedReason = hasFocus ? string.Empty : controller.BlockedReason;
            
            var prompt = string.Empty;
            var context = string.Empty;
            // Priority chain: banner, reload, throw charge, active interaction, then idle focus
            // with its station, secondary and blocked fallbacks.
            if (completionRemaining > 0f)
            {
                prompt = "Complete — " + completedPrompt;
            }
            else if (controller.ReloadingFirearm is { } reloading)
            {
                // For example, ReloadProgress 0.456 is shown as 46%.
                prompt = $"Reloading  {Mathf.RoundToInt(reloading.ReloadProgress * 100f)}%";
                // Clearing the reason keeps the reticle out of its blocked state during a reload.
                blockedReason = string.Empty;
            }
            else if (controller.IsChargingThrow && controller.HeldItem && controller.HeldItem.Definition)
            {
                var charge = controller.ThrowCharge;
                prompt = charge >= 1f
                    ? $"Release [{releaseBinding}] — Throw MAX"
                    : $"Holding [{releaseBinding}] — Throw {Mathf.RoundToInt(charge * 100f)}% → MAX";
            }
            else if (activeTarget)
            {
                var binding = activeTarget.Channel == InteractionChannel.Main ? mainBinding : secondaryBinding;
                activeHoldPrompt = activeTarget.Prompt;
                // Hold mode shows live progress, Continuous mode names how to stop, and every
                // other mode uses the generic verb form.
                prompt = activeTarget.Mode switch
                {
                    InteractionMode.Hold =>
                        $"Holding [{binding}] — {activeTarget.Prompt} {Mathf.RoundToInt(controller.Progress * 100f)}%",
                    InteractionMode.Continuous => BuildContinuousInstruction(binding, activeTarget.Prompt),
                    _ => BuildInstruction(activeTarget.Mode, binding, activeTarget.Prompt)
                };
            }
            else
            {
                // A target that is not actionable shows its prompt text without a binding.
                if (mainTarget)
                    prompt = mainTarget.IsActionable
                        ? BuildInstruction(mainTarget.Mode, mainBinding, mainTarget.Prompt)
                        : mainTarget.Prompt;

                // Leaving a station takes the secondary slot in place of a secondary target; it
                // becomes the main line when no main prompt exists.
                if (controller.CurrentStation)
                {
                    var leave = $"Press [{secondaryBinding}] — Leave {controller.CurrentStation.LeaveNoun}";
                    if (string.IsNullOrEmpty(prompt)) prompt = leave;
                    else context = leave;
                    blockedReason = string.Empty;
                }
                else if (secondaryTarget)
                {
                    var direct = secondaryTarget.IsActionable
                        ? BuildInstruction(secondaryTarget.Mode, secondaryBinding, secondaryTarget.Prompt)
                        : secondaryTarget.Prompt;
                    if (string.IsNullOrEmpty(prompt)) prompt = direct;
                    else context = direct;
                }

                // Used only when nothing above produced a prompt: first the blocked target's own
                // prompt, then the blocked reason.
                var blockedTarget = controller.BlockedTarget;
                if (string.IsNullOrEmpty(prompt) && blockedTarget && !blockedTarget.IsActionable)
                    prompt = blockedTarget.Prompt;
                else if (string.IsNullOrEmpty(prompt) && !string.IsNullOrEmpty(blockedReason))
                    prompt = blockedReason;
            }

            // The drop hint follows the held item, including during a reload; it becomes the main
            // line only if nothing else was produced.
            if (completionRemaining <= 0f && !controller.IsChargingThrow && controller.HeldItem && !controller.InputBlocked)
            {
                var drop = controller.HeldItem.Definition && controller.HeldItem.Definition.CanThrow
                    ? $"Tap [{releaseBinding}] Drop · Hold [{releaseBinding}] Throw"
                    : $"Press [{releaseBinding}] Drop";
                if (string.IsNullOrEmpty(prompt)) prompt = drop;
                else context = AppendLine(context, drop);
            }

            if (displayedText != prompt)
            {
                displayedText = prompt;
                promptLabel.text = prompt;
            }
            if (displayedContext != context)
            {
                displayedContext = context;
                if (contextLabel) contextLabel.text = context;
            }
            // Without a context label, the context is appended to the main label on a new line.
            if (!contextLabel) promptLabel.text = AppendLine(prompt, context);
            if (promptContainer)
            {
                // The text is measured at a 680 wrap width and 64 padding is added, clamped to
                // 420–760; a 300-wide line therefore gives a width of 420.
                var panelWidth = 680f;
                var promptSize = promptLabel.GetPreferredValues(prompt, panelWidth, 0f);
                var contextSize = contextLabel && !string.IsNullOrEmpty(context)
                    ? contextLabel.GetPreferredValues(context, panelWidth, 0f) : Vector2.zero;
                targetWidth = Mathf.Clamp(Mathf.Max(promptSize.x, contextSize.x) + 64f, 420f, 760f);
                var showProgress = ShouldShowProgress();
                // A base of 96, plus 30 for a context line and 14 for the bar; the 140 cap equals
                // the largest sum.
                targetHeight = Mathf.Clamp(
                    96f + (!string.IsNullOrEmpty(context) ? 30f : 0f) + (showProgress ? 14f : 0f),
                    96f, 140f);
            }
            reticleFocused = hasFocus;
            reticleEngaged = activeTarget;
            reticleBlocked = !hasFocus && !string.IsNullOrEmpty(blockedReason);
            return prompt.Length > 0 || context.Length > 0;
        }

        private void RefreshLayout()
        {
            // Nothing to animate until RefreshContent has set a width.
            if (!promptContainer || targetWidth <= 0f) return;
            var blend = 1f - Mathf.Exp(-resizeSharpness * Time.unscaledDeltaTime);
            if (displayedWidth <= 0f) displayedWidth = targetWidth;
            if (displayedHeight <= 0f) displayedHeight = targetHeight;
            displayedWidth = Mathf.Lerp(displayedWidth, targetWidth, blend);
            displayedHeight = Mathf.Lerp(displayedHeight, targetHeight, blend);
            promptContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, displayedWidth);
            promptContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, displayedHeight);
        }

        private void RefreshProgress()
        {
            if (!controller || !progressFill) return;
            var show = ShouldShowProgress();
            // The parent is shown or hidden so the bar's background goes with it, while the fill
            // itself is kept active.
            var holder = progressFill.transform.parent ? progressFill.transform.parent.gameObject : progressFill.gameObject;
            if (!progressFill.gameObject.activeSelf) progressFill.gameObject.SetActive(true);
            if (holder.activeSelf != show) holder.SetActive(show);
            if (!show)
            {
                displayedProgress = 0f;
                progressFill.fillAmount = 0f;
                return;
            }
            var reloading = controller.ReloadingFirearm;
            // Source priority: reload progress, then throw charge, then interaction progress
            // clamped to 0–1.
            var target = reloading ? reloading.ReloadProgress
                : controller.IsChargingThrow ? controller.ThrowCharge
                : Mathf.Clamp01(controller.Progress);
            displayedProgress = Mathf.Lerp(displayedProgress, target,
                1f - Mathf.Exp(-progressSharpness * Time.unscaledDeltaTime));
            progressFill.fillAmount = displayedProgress;
        }

        /// <summary>
        /// Acts on the frame after a reload stops; the banner appears only if the same firearm is
        /// still held, otherwise only a rebuild is requested.
        /// </summary>
        private void TrackReload()
        {
            if (!controller) return;
            var reloading = controller.ReloadingFirearm;
            if (reloading)
            {
                watchedReload = reloading;
                return;
            }
            if (!watchedReload) return;
            var held = controller.HeldItem
                ? controller.HeldItem.GetComponent<Physical.FirearmInteraction>() : null;
            if (held == watchedReload)
            {
                completedPrompt = $"Reloaded  {watchedReload.Rounds}/{watchedReload.Reserve}";
                activeHoldPrompt = string.Empty;
                completionRemaining = completionHold;
            }
            watchedReload = null;
            contentDirty = true;
        }

        /// <summary>
        /// The bar shows while charging a throw, while reloading, or while a Hold-mode interaction
        /// is being held.
        /// </summary>
        private bool ShouldShowProgress()
        {
            if (!controller) return false;
            if (controller.IsChargingThrow) return true;
            if (controller.IsReloading) return true;
            var active = controller.ActiveInteraction;
            return active && active.Mode == InteractionMode.Hold && controller.IsHoldingInteraction;
        }

        /// <summary>
        /// Keyboard and mouse are checked last, so they win when several devices update in the same
        /// frame; returns true only when the device type changed.
        /// </summary>
        private bool TrackInputDevice()
        {
            var previous = gamepad;
            if (Gamepad.current != null && Gamepad.current.wasUpdatedThisFrame) gamepad = true;
            if ((Keyboard.current != null && Keyboard.current.wasUpdatedThisFrame) ||
                (Mouse.current != null && Mouse.current.wasUpdatedThisFrame)) gamepad = false;
            return previous != gamepad;
        }

        /// <summary>
        /// A cancelled interaction clears the banner; a completed one shows it with the remembered
        /// prompt, or the target's prompt if none was remembered.
        /// </summary>
        private void OnInteractionFinished(NetworkInteraction target, bool completed)
        {
            if (!target) return;
            if (!completed)
            {
                activeHoldPrompt = string.Empty;
                completionRemaining = 0f;
                contentDirty = true;
                return;
            }

            completedPrompt = string.IsNullOrEmpty(activeHoldPrompt)
                ? target.Prompt
                : activeHoldPrompt;
            activeHoldPrompt = string.Empty;
            completionRemaining = completionHold;
            contentDirty = true;
        }

        /// <summary>
        /// Does nothing when no banner is showing, which avoids a needless rebuild.
        /// </summary>
        private void ClearCompletionBanner()
        {
            if (completionRemaining <= 0f) return;
            completionRemaining = 0f;
            contentDirty = true;
        }

        /// <summary>
        /// Empty current text returns the line alone, without a leading newline.
        /// </summary>
        private static string AppendLine(string current, string line)
        {
            return string.IsNullOrEmpty(current) ? line : current + "\n" + line;
        }

        /// <summary>
        /// Returns the first non-composite binding whose groups string contains the group as a
        /// substring; composite parts are skipped, and a null action or a blank result falls back
        /// to the given text.
        /// </summary>
        public static string GetBindingDisplayString(InputAction action, string group, string fallback)
        {
            if (action == null) return fallback;
            for (var index = 0; index < action.bindings.Count; index++)
            {
                var binding = action.bindings[index];
                if (binding.isComposite || binding.isPartOfComposite ||
                    string.IsNullOrEmpty(binding.groups) || !binding.groups.Contains(group)) continue;
                var display = action.GetBindingDisplayString(index, InputBinding.DisplayStringOptions.DontIncludeInteractions);
                if (!string.IsNullOrWhiteSpace(display)) return display;
            }
            return fallback;
        }

        /// <summary>
        /// Instant mode reads "Press"; every other mode reads "Hold".
        /// </summary>
        public static string BuildInstruction(InteractionMode mode, string binding, string prompt)
        {
            var verb = mode == InteractionMode.Instant ? "Press" : "Hold";
            return $"{verb} [{binding}] — {prompt}";
        }

        /// <summary>A continuous prompt explicitly names its end.</summary>
        public static string BuildContinuousInstruction(string binding, string prompt)
        {
            // A case-insensitive prefix is replaced by its capitalised form: "drag crate" becomes
            // "Dragging crate — release [RT] to stop".
            var working = prompt.StartsWith("Drag", System.StringComparison.OrdinalIgnoreCase)
                ? "Dragging" + prompt.Substring(4)
                : prompt.StartsWith("Carry", System.StringComparison.OrdinalIgnoreCase)
                    ? "Carrying" + prompt.Substring(5) : prompt;
            return $"{working} — release [{binding}] to stop";
        }
    }
}
