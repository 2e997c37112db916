/*
 * Holds the voice settings for one persistent instance: mute, deafen, transmission mode, input
 * device, gain and sensitivity. It saves them in PlayerPrefs and pushes them onto the local
 * player's voice provider. Awake destroys the object if another instance is already resolvable;
 * otherwise it keeps the object across scene loads. The process returned by GetProcess runs
 * Initialize, which loads the saved values and enables the push-to-talk action. The provider calls
 * RegisterLocal to receive the current settings, after which Update recomputes input mute every
 * frame. Setters save at once and forward changes to a registered provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mosaic.Feather.Runtime;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using Mosaic.Processing.Runtime;
using Mosaic.Processing.Runtime.Abstractions;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Voice
{
    public sealed class VoiceService : MonoBehaviour, Mosaic.Feather.Runtime.Abstractions.Dependency.IDependency, IProcessProvider
    {
        /// <summary>
        /// PlayerPrefs keys under which each setting is saved; changing them loses values stored
        /// under the old keys.
        /// </summary>
        private const string MuteKey = "ProjectS.Voice.Muted";
        private const string DeafenKey = "ProjectS.Voice.Deafened";
        private const string TransmissionKey = "ProjectS.Voice.Transmission";
        private const string InputDeviceKey = "ProjectS.Voice.InputDevice";
        private const string InputGainKey = "ProjectS.Voice.InputGain";
        private const string SensitivityKey = "ProjectS.Voice.SensitivityDb";

        [SerializeField]
        private InputActionAsset actions;

        [SerializeField]
        private VoiceTransmissionMode transmissionMode;

        private InputAction pushToTalk;
        private float inputGain = 1f;
        private float sensitivityDb = -45f;
        private PurrNetVoiceProvider local;
        /// <summary>
        /// Mute chosen by the user, kept apart from the push-to-talk mute that Update layers on top
        /// of it.
        /// </summary>
        private bool explicitMute;
        private bool deafened;
        private string selectedInputDevice;
        private bool initialized;
        private bool primary;

        public IReadOnlyList<string> InputDevices => Microphone.devices;
        public VoiceTransmissionMode TransmissionMode
        {
            get => transmissionMode;
            set
            {
                transmissionMode = value;
                PlayerPrefs.SetInt(TransmissionKey, (int)value);
                PlayerPrefs.Save();
            }
        }
        public bool IsMuted => explicitMute;
        /// <summary>
        /// With a registered provider the value comes from its MetaVc; otherwise it comes from the
        /// saved field.
        /// </summary>
        public bool IsDeafened => local ? local.MetaVc.isDeafened.Value : deafened;
        /// <summary>
        /// Falls back to the first available device when the saved one is absent or empty, and
        /// gives null when no microphones exist.
        /// </summary>
        public string SelectedInputDevice => InputDevices.Contains(selectedInputDevice)
            ? selectedInputDevice
            : InputDevices.FirstOrDefault();
        public float InputGain => inputGain;
        public float SensitivityDb => sensitivityDb;
        public float InputLevelDb => local ? local.InputLevelDb : VoiceActivityInputFilter.SilentLevelDb;
        public bool IsLocalSpeaking => local && local.IsSpeaking;

        [Provide]
        private VoiceService Provide() => this;

        private void Awake()
        {
            try
            {
                // A resolve failure or a different existing instance both land in the catch and
                // destroy this object; primary then stays false, so OnDestroy skips cleanup.
                var existing = Mosaic.Feather.Runtime.DependencyLocation.FeatherDL.Resolve<VoiceService>().AnySafe();
                if (existing && existing != this) throw new InvalidOperationException();
                primary = true;
                UnityProxy.DontDestroyOnLoad(gameObject);
            }
            catch
            {
                DestroyImmediate(gameObject);
            }
        }

        public IProcess GetProcess()
        {
            return new Process().AddProcessable(new ActionProcessable(Initialize));
        }

        private void Initialize()
        {
            // The guard makes repeated process runs harmless.
            if (initialized) return;
            if (!actions) throw new InvalidOperationException("Voice input actions are not configured.");
            explicitMute = PlayerPrefs.GetInt(MuteKey, 0) != 0;
            deafened = PlayerPrefs.GetInt(DeafenKey, 0) != 0;
            // The stored mode is clamped to 0 or 1 before the cast, so an out-of-range saved int
            // still maps to a defined value.
            transmissionMode = (VoiceTransmissionMode)Mathf.Clamp(PlayerPrefs.GetInt(TransmissionKey, (int)transmissionMode), 0, 1);
            selectedInputDevice = PlayerPrefs.GetString(InputDeviceKey, string.Empty);
            inputGain = Mathf.Clamp(PlayerPrefs.GetFloat(InputGainKey, 1f), 0f, 2f);
            sensitivityDb = Mathf.Clamp(PlayerPrefs.GetFloat(SensitivityKey, -45f),
                VoiceActivityInputFilter.MinimumLevelDb, VoiceActivityInputFilter.MaximumLevelDb);
            // Passing true makes a missing Player map or PushToTalk action throw before
            // initialized is set, so a later run tries again.
            pushToTalk = actions.FindActionMap("Player", true).FindAction("PushToTalk", true);
            pushToTalk.Enable();
            initialized = true;
        }

        private void OnDestroy()
        {
            // Only the primary instance unbinds the service, so a destroyed duplicate leaves the
            // registered one bound.
            if (!primary) return;
            pushToTalk?.Disable();
            Mosaic.Feather.Runtime.DependencyLocation.FeatherDL.Unbind<VoiceService>().FromBucket(Mosaic.Feather.Runtime.Settings.FeatherSettings.DefaultBucketIdentifier).Unbind();
        }

        private void Update()
        {
            if (!initialized || !local)
                return;
            // Runs every frame so push-to-talk follows the key; && binds tighter than ||, so an
            // explicit mute wins regardless of the key.
            local.MetaVc.isInputMuted.Value = explicitMute || transmissionMode == VoiceTransmissionMode.PushToTalk && !pushToTalk.IsPressed();
        }

        internal void RegisterLocal(PurrNetVoiceProvider provider)
        {
            local = provider;
            // The new provider first gets deafen, gain and sensitivity, then the mute state and
            // the saved device, so it starts with the user's settings.
            local.MetaVc.isDeafened.Value = deafened;
            local.ConfigureActivity(inputGain, sensitivityDb);
            ApplyMuteState();
            if (!string.IsNullOrEmpty(selectedInputDevice))
                SelectInputDevice(selectedInputDevice);
        }

        internal void UnregisterLocal(PurrNetVoiceProvider provider)
        {
            // Comparing with the current provider means an older provider unregistering late does
            // not clear a newer one.
            if (local == provider)
                local = null;
        }

        public void SetMuted(bool value)
        {
            explicitMute = value;
            PlayerPrefs.SetInt(MuteKey, value ? 1 : 0);
            PlayerPrefs.Save();
            ApplyMuteState();
        }

        public void SetDeafened(bool value)
        {
            deafened = value;
            PlayerPrefs.SetInt(DeafenKey, value ? 1 : 0);
            PlayerPrefs.Save();
            if (local)
                local.MetaVc.isDeafened.Value = value;
        }

        /// <summary>
        /// Per-player output mute is applied directly to that player and is not saved.
        /// </summary>
        public void SetPlayerMuted(PurrNetVoiceProvider player, bool value) => player.MetaVc.isOutputMuted.Value = value;
        public void SetInputGain(float value)
        {
            inputGain = Mathf.Clamp(value, 0f, 2f);
            PlayerPrefs.SetFloat(InputGainKey, inputGain);
            PlayerPrefs.Save();
            // Forwards the clamped values so the registered provider matches what was saved.
            local?.ConfigureActivity(inputGain, sensitivityDb);
        }
        public void SetSensitivityDb(float value)
        {
            sensitivityDb = Mathf.Clamp(value, VoiceActivityInputFilter.MinimumLevelDb, VoiceActivityInputFilter.MaximumLevelDb);
            PlayerPrefs.SetFloat(SensitivityKey, sensitivityDb);
            PlayerPrefs.Save();
            local?.ConfigureActivity(inputGain, sensitivityDb);
        }
        public void SelectInputDevice(string device)
        {
            // Empty or unknown names are ignored without saving, so a stored device that is
            // currently missing stays stored.
            if (string.IsNullOrEmpty(device) || !InputDevices.Contains(device)) return;
            selectedInputDevice = device;
            PlayerPrefs.SetString(InputDeviceKey, device);
            PlayerPrefs.Save();
            // The device is saved even when there is no provider or mic input component, and
            // RegisterLocal applies it later.
            if (!local || !local.TryGetComponent(out MetaVoiceChat.Input.Mic.VcMicAudioInput input)) return;
            input.SetSelectedDevice(device);
            local.ConfigureActivity(inputGain, sensitivityDb);
        }

        private void ApplyMuteState()
        {
            if (!local)
                return;
            // Same rule as Update, applied immediately when the mute setting or the provider
            // changes rather than on the next frame.
            local.MetaVc.isInputMuted.Value = explicitMute ||
                                              transmissionMode == VoiceTransmissionMode.PushToTalk &&
                                              !pushToTalk.IsPressed();
        }
    }
}
