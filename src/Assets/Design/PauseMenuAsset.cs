// The pause menu (Assets/Design/Resources/PauseMenu.prefab) that PauseMenuView loads into each gameplay scene:
// a popup with the voice settings (sliders in the voice settings' ranges), Resume and Return.
using Debugging;
using UnityEngine;
using UnityEngine.UI;
using Voice;

namespace Design
{
    internal static class PauseMenuAsset
    {
        internal static Object Build()
        {
            // The canvas is the asset's root object, though Build returns the PauseMenuView
            // component added to it.
            var canvas = BuildList.Node("PauseMenu", null, typeof(RectTransform), typeof(Canvas)).transform;
            var popup = BuildList.Node("Popup", canvas).transform;
            // Control makes a node under the popup with a RectTransform and one component of type
            // T, and returns that component.
            T Control<T>(string name) where T : Component => BuildList.Node(name, popup, typeof(RectTransform), typeof(T)).GetComponent<T>();
            // Range is Control<Slider> with its bounds set: microphone volume spans 0 to 2, and
            // sensitivity takes its limits from VoiceActivityInputFilter, so the slider stays
            // within the filter's level range.
            Slider Range(string name, float min, float max)
            {
                var slider = Control<Slider>(name);
                slider.minValue = min;
                slider.maxValue = max;
                return slider;
            }
            // Every control is a child of Popup, so popupRoot covers them all; the labels and
            // buttons come from BuildList, the toggles, sliders and meter image from Control.
            return canvas.gameObject.AddComponent<PauseMenuView>()
                .Set("popupRoot", popup.gameObject)
                .Set("muteToggle", Control<Toggle>("Mute"))
                .Set("deafenToggle", Control<Toggle>("Deafen"))
                .Set("transmissionButton", BuildList.Button("Transmission", popup))
                .Set("transmissionValue", BuildList.Text("TransmissionValue", popup))
                .Set("inputDeviceButton", BuildList.Button("InputDevice", popup))
                .Set("inputDeviceValue", BuildList.Text("InputDeviceValue", popup))
                .Set("microphoneVolumeSlider", Range("MicrophoneVolume", 0f, 2f))
                .Set("microphoneVolumeValue", BuildList.Text("MicrophoneVolumeValue", popup))
                .Set("sensitivitySlider", Range("Sensitivity", VoiceActivityInputFilter.MinimumLevelDb, VoiceActivityInputFilter.MaximumLevelDb))
                .Set("sensitivityValue", BuildList.Text("SensitivityValue", popup))
                .Set("sensitivityMeterFill", Control<Image>("SensitivityMeter"))
                .Set("resumeButton", BuildList.Button("Resume", popup))
                .Set("returnButton", BuildList.Button("Return", popup));
        }
    }
}
