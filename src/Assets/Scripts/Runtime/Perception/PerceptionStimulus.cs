using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Perception
{
    // One broadcast of "something happened here", produced by a command — sound, motion, a door
    // opening — rather than by actor instinct. Produced on the server only, so a tagged game
    // object and its exact position never leave the authoritative world.
    [Preserve]
    public sealed class PerceptionStimulus : NetworkBehaviour
    {
        [SerializeField]
        private PerceptionEventType type;

        // Where the event is perceived FROM. When absent the stimulus's own transform is used, so
        // a prop spawned at the event still broadcasts from the right place without wiring.
        [SerializeField]
        private Transform origin;

        [Tooltip("How notable this is to SEE, 0..1.")]
        [Range(0f, 1f)]
        [SerializeField]
        private float severity = 0.5f;

        [Tooltip("How loud at the source. Compared against a listener's threshold after distance and occlusion are subtracted. Zero means silent — seen but not heard.")]
        [Min(0)]
        [SerializeField]
        private float loudness;

        [Tooltip("Minimum seconds between emissions from this source. Stops a repeatedly slammed door or a bouncing crate flooding every listener in range.")]
        [Min(0)]
        [SerializeField]
        private float cooldownSeconds = 0.15f;

        [Tooltip("How much a repeat within the cooldown window fades. Repeated noises become less interesting rather than merely less frequent.")]
        [Range(0f, 1f)]
        [SerializeField]
        private float repeatFalloff = 0.35f;

        // Severity multiplier carried between repeat emissions.
        private float repeatScale = 1f;
        private float nextEmitAt;

        // Authoritative, server-side broadcast. Every PerceptionSensor on the server listens.
        public static event System.Action<StimulusEmission> Emitted;

        // Rate limiting and repeat falloff as arithmetic over primitives, so the rule that stops a
        // slammed door or a bouncing crate flooding the world is the rule the tests assert and not
        // a second path in motion code that could drift from it.
        public static bool TryConsumeCooldown(
            float now,
            ref float nextAllowedAt,
            ref float scale,
            float cooldown,
            float falloff,
            out float appliedScale)
        {
            appliedScale = 0f;
            // Calls inside the window leave the scale and the next allowed time untouched.
            if (now < nextAllowedAt) return false;

            // A long quiet gap forgives earlier repetition. Without this a source that was noisy a
            // few minutes ago would stay dimmed forever.
            float elapsed = now - nextAllowedAt;
            // A gap longer than four cooldowns resets the fade. With the default 0.15 s, that is a
            // quiet spell of more than 0.6 s past the allowed time. A cooldown of zero or less
            // always resets, so repeats never fade.
            if (cooldown <= 0f || elapsed > cooldown * 4f)
                scale = 1f;

            appliedScale = Mathf.Clamp01(scale);
            // With falloff 0.35, successive repeats apply 1, 0.65, 0.4225 and so on.
            scale = Mathf.Clamp01(scale * (1f - Mathf.Clamp01(falloff)));
            nextAllowedAt = now + Mathf.Max(0f, cooldown);
            // A faded-out repeat is refused even though the cooldown has already been pushed
            // forward. At 0.35, the twelfth close repeat (0.65^11 ≈ 0.009) is the first one
            // dropped.
            return appliedScale > 0.01f;
        }

        // Severity and Loudness are independent axes: a torch flicker is moderately interesting to
        // look at and silent; a distant muffled bump is audible and not visible. Keeping them
        // separate is what lets one emission express "seen but not heard" and "heard but unseen".
        public void Emit()
        {
            Emit(severity, loudness);
        }

        public void Emit(float emitSeverity, float emitLoudness)
        {
            // Clients return silently, so only the server's cooldown state ever advances.
            if (!isServer) return;
            // Without a type nothing is broadcast and no cooldown is spent.
            if (!type) return;

            float now = Time.time;
            float scale;
            if (!TryConsumeCooldown(now, ref nextEmitAt, ref repeatScale, cooldownSeconds, repeatFalloff, out scale))
                return;

            // Severity and loudness fade by the same repeat scale.
            Broadcast(new StimulusEmission(
                type,
                gameObject,
                origin ? origin.position : transform.position,
                emitSeverity * scale,
                emitLoudness * scale));
        }

        // Exposed separately from Emit() so tests and other publishers can raise a stimulus
        // without needing a spawned, server-connected instance in the scene.
        public static void Broadcast(StimulusEmission emission)
        {
            Emitted?.Invoke(emission);
        }
    }
}
