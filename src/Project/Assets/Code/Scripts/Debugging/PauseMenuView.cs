/*
 * Adds a pause popup to gameplay scenes that, while open, switches off input on the local player
 * motor or spectator and edits voice settings on VoiceService. A static hook registered before the
 * first scene load instantiates the menu prefab from Resources into each gameplay scene that has
 * none. Escape or gamepad Start toggles SetOpen, which disables gameplay input, unlocks the cursor
 * and loads current voice values into the controls without firing their listeners; closing hands
 * input back. Control changes write straight to the voice service, and while open, Update eases
 * the microphone level into the meter fill.
 */
using Player;
using Session;
using PurrNet;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Voice;
using Creator;
using TMPro;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Debugging
{
	public sealed class PauseMenuView : MonoBehaviour
	{
		const string ResourcePath = "PauseMenu";

		[SerializeField] GameObject popupRoot;
		[SerializeField] Toggle muteToggle;
		[SerializeField] Toggle deafenToggle;
		[SerializeField] Button transmissionButton;
		[SerializeField] TMP_Text transmissionValue;
		[SerializeField] Button inputDeviceButton;
		[SerializeField] TMP_Text inputDeviceValue;
		[SerializeField] Slider microphoneVolumeSlider;
		[SerializeField] TMP_Text microphoneVolumeValue;
		[SerializeField] Slider sensitivitySlider;
		[SerializeField] TMP_Text sensitivityValue;
		[SerializeField] Image sensitivityMeterFill;
		[SerializeField] Button resumeButton;
		[SerializeField] Button returnButton;
		[Inject] GameSession session;
		[Inject] VoiceService voice;

		PlayerMotor localMotor;
		NetworkSpectator localSpectator;
		bool isOpen;
		bool leaving;
		float displayedInputLevel;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void RegisterSceneBootstrap()
		{
			// Removing before adding keeps a single subscription if this method runs more than
			// once.
			SceneManager.sceneLoaded -= OnSceneLoaded;
			SceneManager.sceneLoaded += OnSceneLoaded;
		}

		static void OnSceneLoaded(Scene scene, LoadSceneMode _)
		{
			// FindFirstObjectByType searches every loaded scene, so additive loads never add a
			// second menu.
			if (!PrototypeScenes.IsGameplay(scene.name) || FindFirstObjectByType<PauseMenuView>())
				return;

			var prefab = Resources.Load<PauseMenuView>(ResourcePath);
			if (!prefab) return;

			// Moving the instance into the loaded scene ties its lifetime to that scene, so
			// unloading it runs OnDestroy.
			SceneManager.MoveGameObjectToScene(UnityProxy.Instantiate(prefab).gameObject, scene);
		}

		/// <summary>
		/// Fills the [Inject] fields before Start wires the listeners that use them.
		/// </summary>
		void Awake() { this.Inject(); }
		void Start()
		{
			popupRoot.SetActive(false);
			muteToggle.onValueChanged.AddListener(SetMuted);
			deafenToggle.onValueChanged.AddListener(SetDeafened);
			transmissionButton.onClick.AddListener(CycleTransmissionMode);
			inputDeviceButton.onClick.AddListener(CycleInputDevice);
			microphoneVolumeSlider.onValueChanged.AddListener(SetMicrophoneVolume);
			sensitivitySlider.onValueChanged.AddListener(SetSensitivity);
			resumeButton.onClick.AddListener(Close);
			returnButton.onClick.AddListener(ReturnToMenu);
		}

		void Update()
		{
			// While open, re-disables input if no motor is held or something switched the held
			// motor's input back on. When no motor has input active, this search repeats every
			// frame.
			if (isOpen && (!localMotor || localMotor.InputActive))
			{
				localMotor = FindLocalMotor();
				localMotor?.SetInputActive(false);
				localSpectator = NetworkSpectator.Local;
				localSpectator?.SetInputActive(false);
				ShowCursor();
			}

			// The null-conditional chains with ?? false let this work with no keyboard or no
			// gamepad connected.
			if ((Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) ||
				(Gamepad.current?.startButton.wasPressedThisFrame ?? false))
			{
				SetOpen(!isOpen);
			}

			if (isOpen)
				RefreshInputMeter();
		}

		/// <summary>
		/// Reapplies the free, visible cursor on regaining focus while the menu is open.
		/// </summary>
		void OnApplicationFocus(bool focused)
		{
			if (focused && isOpen)
				ShowCursor();
		}
		void OnDestroy()
		{
			// Hands input back if the menu dies while open, unless ReturnToMenu already started
			// leaving the session.
			if (isOpen && !leaving)
				RestoreGameplayInput();
		}

		void SetOpen(bool value)
		{
			// Repeat calls with the same state do nothing, so input is never disabled or restored
			// twice.
			if (isOpen == value)
				return;

			isOpen = value;
			popupRoot.SetActive(value);
			if (value)
			{
				localMotor = FindLocalMotor();
				localMotor?.SetInputActive(false);
				localSpectator = NetworkSpectator.Local;
				localSpectator?.SetInputActive(false);
				ShowCursor();
				RefreshVoiceSettings();
				// Gives gamepad and keyboard navigation a starting selection.
				EventSystem.current?.SetSelectedGameObject(resumeButton.gameObject);
			}
			else
			{
				RestoreGameplayInput();
				EventSystem.current?.SetSelectedGameObject(null);
			}
		}

		static PlayerMotor FindLocalMotor()
		{
			// Treats the first active motor with input on as the local one. With SortMode.None the
			// order is unspecified, and the result is null once every motor's input is off.
			var motors = FindObjectsByType<PlayerMotor>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
			foreach (var candidate in motors)
			{
				if (candidate.InputActive)
					return candidate;
			}

			return null;
		}

		void RestoreGameplayInput()
		{
			// Unity's null check skips objects destroyed while the menu was open.
			if (localMotor)
				localMotor.SetInputActive(true);
			if (localSpectator)
				localSpectator.SetInputActive(true);
			localMotor = null;
			localSpectator = null;
		}

		void Close() => SetOpen(false);

		void RefreshVoiceSettings()
		{
			localSpectator = NetworkSpectator.Local;
			// Voice controls count as available only for a non-spectator; spectators get the
			// listen-mode toggle instead.
			bool hasVoice = voice != null && !localSpectator;
			muteToggle.interactable = hasVoice;
			deafenToggle.interactable = hasVoice;
			transmissionButton.interactable = hasVoice || localSpectator;
			// The WithoutNotify setters keep these writes from calling SetMuted or the other
			// listeners back into the service.
			muteToggle.SetIsOnWithoutNotify(hasVoice && voice.IsMuted);
			deafenToggle.SetIsOnWithoutNotify(hasVoice && voice.IsDeafened);
			transmissionValue.text = localSpectator ? $"Listen: {localSpectator.VoiceMode}" :
				hasVoice ? FormatTransmission(voice.TransmissionMode) : "Unavailable";

			var devices = hasVoice ? voice.InputDevices : null;
			inputDeviceButton.interactable = devices is { Count: > 0 };
			// A null or empty selection shows the first device instead.
			inputDeviceValue.text = devices is { Count: > 0 }
				? (string.IsNullOrEmpty(voice.SelectedInputDevice) ? devices[0] : voice.SelectedInputDevice)
				: "No microphone detected";
			microphoneVolumeSlider.interactable = hasVoice;
			sensitivitySlider.interactable = hasVoice;
			microphoneVolumeSlider.SetValueWithoutNotify(hasVoice ? voice.InputGain : 1f);
			// Without voice, the sliders show neutral defaults: 1x gain and -45 dB.
			sensitivitySlider.SetValueWithoutNotify(hasVoice ? voice.SensitivityDb : -45f);
			RefreshSliderLabels();
			// Snaps the meter to the current level so it does not ease in from a stale value.
			displayedInputLevel = NormalizeInputLevel(hasVoice ? voice.InputLevelDb : VoiceActivityInputFilter.SilentLevelDb);
			ApplyInputMeterWidth();
			ConfigureNavigation();
		}

		void SetMuted(bool value) => voice?.SetMuted(value);
		void SetDeafened(bool value) => voice?.SetDeafened(value);
		void SetMicrophoneVolume(float value)
		{
			voice?.SetInputGain(value);
			RefreshSliderLabels();
		}
		void SetSensitivity(float value)
		{
			voice?.SetSensitivityDb(value);
			RefreshSliderLabels();
		}

		void RefreshSliderLabels()
		{
			if (microphoneVolumeValue)
				microphoneVolumeValue.text = $"{microphoneVolumeSlider.value:0.00}x";
			if (sensitivityValue)
				sensitivityValue.text = $"{sensitivitySlider.value:0} dB";
		}

		void RefreshInputMeter()
		{
			if (!sensitivityMeterFill)
				return;
			float target = NormalizeInputLevel(voice ? voice.InputLevelDb : VoiceActivityInputFilter.SilentLevelDb);
			displayedInputLevel = MoveMeterLevel(displayedInputLevel, target, Time.unscaledDeltaTime);
			ApplyInputMeterWidth();
			// The fill turns blue while the local player speaks; otherwise it uses a fixed
			// translucent colour.
			sensitivityMeterFill.color = voice && voice.IsLocalSpeaking ? PlayerColorPalette.SpeakingBlue : new Color32(57, 183, 173, 180);
		}

		void ApplyInputMeterWidth()
		{
			if (!sensitivityMeterFill)
				return;
			var rect = sensitivityMeterFill.rectTransform;
			// Sets the right anchor to the 0..1 level, keeping the vertical anchor as it is.
			rect.anchorMax = new Vector2(displayedInputLevel, rect.anchorMax.y);
		}

		/// <summary>
		/// InverseLerp clamps, so levels at or below the minimum give 0, levels at or above the
		/// maximum give 1, and the midpoint gives 0.5.
		/// </summary>
		public static float NormalizeInputLevel(float decibels) => Mathf.InverseLerp(VoiceActivityInputFilter.MinimumLevelDb, VoiceActivityInputFilter.MaximumLevelDb, decibels);

		public static float MoveMeterLevel(float current, float target, float deltaTime)
		{
			const float attackRate = 12f;
			const float releaseRate = 5.5f;
			// The meter rises fast and falls slowly. At deltaTime 0.1, a rise moves up to 1.2 and
			// reaches any target, while a fall from 1 toward 0 moves only 0.55, to 0.45. A
			// negative deltaTime moves nothing.
			float rate = target > current ? attackRate : releaseRate;
			return Mathf.MoveTowards(Mathf.Clamp01(current), Mathf.Clamp01(target), rate * Mathf.Max(0f, deltaTime));
		}

		void ConfigureNavigation()
		{
			var controls = new Selectable[]
			{
				muteToggle, deafenToggle, transmissionButton, inputDeviceButton,
				microphoneVolumeSlider, sensitivitySlider, resumeButton, returnButton
			};
			for (int i = 0; i < controls.Length; ++i)
			{
				var nav = controls[i].navigation;
				nav.mode = Navigation.Mode.Explicit;
				// Adding Length before the modulo keeps i = 0 non-negative, so up from the mute
				// toggle wraps to the return button and down from the return button wraps to mute.
				nav.selectOnUp = controls[(i - 1 + controls.Length) % controls.Length];
				nav.selectOnDown = controls[(i + 1) % controls.Length];
				controls[i].navigation = nav;
			}
		}

		void CycleTransmissionMode()
		{
			// A spectator's listen mode takes precedence over the voice transmission mode.
			if (localSpectator)
			{
				localSpectator.ToggleVoiceMode();
				transmissionValue.text = $"Listen: {localSpectator.VoiceMode}";
				return;
			}
			if (!voice) return;
			voice.TransmissionMode = voice.TransmissionMode == VoiceTransmissionMode.OpenMic
				? VoiceTransmissionMode.PushToTalk
				: VoiceTransmissionMode.OpenMic;
			transmissionValue.text = FormatTransmission(voice.TransmissionMode);
		}

		void CycleInputDevice()
		{
			if (!voice || voice.InputDevices.Count == 0)
				return;
			// Staying at -1 when the selection is not in the list makes the next pick index 0.
			// With three devices and index 2 selected, (2 + 1 + 3) % 3 = 0 wraps to the first.
			int current = -1;
			for (int i = 0; i < voice.InputDevices.Count; ++i)
			{
				if (voice.InputDevices[i] == voice.SelectedInputDevice)
					current = i;
			}
			string next = voice.InputDevices[(current + 1 + voice.InputDevices.Count) % voice.InputDevices.Count];
			voice.SelectInputDevice(next);
			inputDeviceValue.text = next;
		}

		async void ReturnToMenu()
		{
			// Setting leaving before the await makes repeat clicks return early and stops
			// OnDestroy from restoring input.
			if (!session || leaving)
				return;
			leaving = true;
			returnButton.interactable = false;
			ShowCursor();
			await session.LeaveAsync();
		}

		static void ShowCursor()
		{
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
		}
		static string FormatTransmission(VoiceTransmissionMode mode) =>
			mode == VoiceTransmissionMode.OpenMic ? "Open microphone" : "Push to talk";
	}
}
