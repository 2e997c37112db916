/*
 * Applies a user gain to each captured audio frame in place, measures the frame's loudness in
 * decibels and decides whether the local player is speaking. On each frame, Filter first has
 * ApplyGainAndMeasure rewrite the samples and return a level. ResolveSpeaking then compares that
 * level with the sensitivity threshold. It keeps speaking true for a hold time after the last loud
 * frame, tracked in speakingUntil. Configure and ResetActivity let an owner change the settings or
 * clear that state.
 */
using MetaVoiceChat;
using MetaVoiceChat.Input;
using UnityEngine;

namespace Voice
{
    public sealed class VoiceActivityInputFilter : VcInputFilter
    {
        /// <summary>
        /// Range the sensitivity threshold may take; the silent level lies below it, so a frame at
        /// the floor never counts as speech.
        /// </summary>
        public const float MinimumLevelDb = -60f;
        public const float MaximumLevelDb = 0f;
        public const float SilentLevelDb = -80f;

        [SerializeField]
        [Range(0f, 2f)]
        private float inputGain = 1f;

        [SerializeField]
        [Range(MinimumLevelDb, MaximumLevelDb)]
        private float sensitivityDb = -45f;

        [SerializeField]
        [Min(0f)]
        private float releaseHold = 0.15f;

        [SerializeField]
        private MetaVc metaVc;

        public float InputLevelDb { get; private set; } = SilentLevelDb;

        /// <summary>
        /// Unscaled time until which speech is held; 0 means no hold is active.
        /// </summary>
        private float speakingUntil;
        public float InputGain
        {
            get => inputGain;
            set => inputGain = Mathf.Clamp(value, 0f, 2f);
        }

        public float SensitivityDb
        {
            get => sensitivityDb;
            set => sensitivityDb = Mathf.Clamp(value, MinimumLevelDb, MaximumLevelDb);
        }

        public bool IsActuallySpeaking { get; private set; }

        protected override void Filter(int index, ref float[] samples)
        {
            InputLevelDb = ApplyGainAndMeasure(samples, inputGain);
            // A missing MetaVc counts as muted, so no speech is reported without one.
            var transmissionAllowed = metaVc && !metaVc.isInputMuted.Value;
            IsActuallySpeaking = ResolveSpeaking(InputLevelDb, sensitivityDb, transmissionAllowed, Time.unscaledTime, releaseHold, ref speakingUntil);
        }

        public void Configure(float gain, float thresholdDb)
        {
            InputGain = gain;
            SensitivityDb = thresholdDb;
        }

        public void ResetActivity()
        {
            InputLevelDb = SilentLevelDb;
            IsActuallySpeaking = false;
            speakingUntil = 0f;
        }

        public static float ApplyGainAndMeasure(float[] samples, float gain)
        {
            if (samples == null || samples.Length == 0)
                return SilentLevelDb;
            gain = Mathf.Clamp(gain, 0f, 2f);
            double squaredSum = 0;
            for (var i = 0; i < samples.Length; i++)
            {
                // Clamping after the gain keeps samples inside [-1, 1]: a gain of 2 on 0.7 stores
                // 1, not 1.4.
                var amplified = Mathf.Clamp(samples[i] * gain, -1f, 1f);
                samples[i] = amplified;
                squaredSum += amplified * amplified;
            }
            var rms = Mathf.Sqrt((float)(squaredSum / samples.Length));
            // RMS is floored at 0.0001 (-80 dB) so Log10 never sees zero; for example, an RMS of
            // 0.01 gives 20*log10(0.01) = -40 dB.
            return Mathf.Clamp(20f * Mathf.Log10(Mathf.Max(rms, 0.0001f)), SilentLevelDb, MaximumLevelDb);
        }

        public static bool ResolveSpeaking(float levelDb, float thresholdDb, bool transmissionAllowed, float now, float hangover, ref float activeUntil)
        {
            if (!transmissionAllowed)
            {
                activeUntil = 0f;
                return false;
            }
            // Each frame at or above the threshold pushes the deadline forward: with a threshold
            // of -45, a -40 dB frame at time 10 and a hold of 0.15 keep speaking true until 10.15.
            if (levelDb >= Mathf.Clamp(thresholdDb, MinimumLevelDb, MaximumLevelDb))
                activeUntil = now + Mathf.Max(0f, hangover);
            // The activeUntil > 0 check stops a cleared deadline from matching when now is 0.
            return activeUntil > 0f && now <= activeUntil;
        }
    }
}
