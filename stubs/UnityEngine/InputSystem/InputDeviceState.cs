// Stand-in only (not Unity API): the entry point through which the stand-in player plays the devices. It drives the
// named action ("Map/Action", or "Action" in any map) in every live InputActionAsset, and keys and buttons directly.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputDeviceState
    {
        public static int Press(string actionPath) => Set(actionPath, new Vector2(1f, 0f));
        public static int Release(string actionPath) => Set(actionPath, Vector2.zero);
        public static int Set(string actionPath, float value) => Set(actionPath, new Vector2(value, 0f));

        public static int Set(string actionPath, Vector2 value)
        {
            int driven = 0;
            foreach (InputActionAsset asset in InputActionAsset.Live)
            {
                InputAction action = asset.FindAction(actionPath);
                if (action == null) continue;
                action.Drive(value);
                driven++;
            }
            return driven;
        }

        public static void PressKey(Key key) => PressButton(Keyboard.current[key]);
        public static void ReleaseKey(Key key) => ReleaseButton(Keyboard.current[key]);
        public static void PressButton(ButtonControl button) => Drive(button, 1f);
        public static void ReleaseButton(ButtonControl button) => Drive(button, 0f);
        public static Gamepad ConnectGamepad() => Gamepad.current ??= new Gamepad();

        static void Drive(ButtonControl button, float value)
        {
            button.state.Set(new Vector2(value, 0f));
            button.device.MarkUpdated();
        }
    }
}
