// The pause menu (Assets/Design/Resources/PauseMenu.prefab) that PauseMenuView loads into each gameplay scene:
// a popup with the voice settings, Resume and Return.
using Debugging;
using UnityEngine;
using UnityEngine.UI;

namespace Design
{
    internal static class PauseMenuAsset
    {
        internal static Object Build()
        {
            var canvas = BuildList.Node("PauseMenu", null, typeof(RectTransform), typeof(Canvas)).transform;
            var popup = BuildList.Node("Popup", canvas).transform;
            T Control<T>(string name) where T : Component => BuildList.Node(name, popup, typeof(RectTransform), typeof(T)).GetComponent<T>();
            return canvas.gameObject.AddComponent<PauseMenuView>()
                .Set("popupRoot", popup.gameObject)
                .Set("muteToggle", Control<Toggle>("Mute"))
                .Set("deafenToggle", Control<Toggle>("Deafen"))
                .Set("transmissionButton", BuildList.Button("Transmission", popup))
                .Set("transmissionValue", BuildList.Text("TransmissionValue", popup))
                .Set("inputDeviceButton", BuildList.Button("InputDevice", popup))
                .Set("inputDeviceValue", BuildList.Text("InputDeviceValue", popup))
                .Set("microphoneVolumeSlider", Control<Slider>("MicrophoneVolume"))
                .Set("microphoneVolumeValue", BuildList.Text("MicrophoneVolumeValue", popup))
                .Set("sensitivitySlider", Control<Slider>("Sensitivity"))
                .Set("sensitivityValue", BuildList.Text("SensitivityValue", popup))
                .Set("sensitivityMeterFill", Control<Image>("SensitivityMeter"))
                .Set("resumeButton", BuildList.Button("Resume", popup))
                .Set("returnButton", BuildList.Button("Return", popup));
        }
    }
}
