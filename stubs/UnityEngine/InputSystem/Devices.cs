// Stand-in for the Input System devices (UnityEngine.InputSystem: InputControl, InputDevice, Keyboard, Mouse, Gamepad,
// ButtonControl): state is driven by InputDeviceState; a change shows in the frame after it, as Unity processes input
// at the start of a frame. Keyboard and mouse are present; a gamepad only once InputDeviceState.ConnectGamepad is called.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    sealed class InputState
    {
        const float PressPoint = 0.5f;
        // Each engine run (Boot to Shutdown) counts frames from 0 again, so state from an earlier run is forgotten.
        internal static int run;
        static InputState() => Engine.shutdown += () => { run++; InputActionAsset.ForgetAll(); Gamepad.current = null; };

        int stateRun, pressedFrame = -1, releasedFrame = -1;
        Vector2 current;

        public Vector2 value { get { Sync(); return current; } }
        public bool pressed => value.magnitude >= PressPoint;
        public bool pressedThisFrame { get { Sync(); return pressedFrame == Time.frameCount; } }
        public bool releasedThisFrame { get { Sync(); return releasedFrame == Time.frameCount; } }

        public void Set(Vector2 next)
        {
            bool was = pressed;
            current = next;
            if (was == pressed) return;
            if (pressed) pressedFrame = Time.frameCount + 1;
            else releasedFrame = Time.frameCount + 1;
        }

        void Sync()
        {
            if (stateRun == run) return;
            stateRun = run;
            current = Vector2.zero;
            pressedFrame = releasedFrame = -1;
        }
    }

    public class InputControl
    {
        readonly InputDevice owner;
        internal InputControl(InputDevice owner) => this.owner = owner;
        public InputDevice device => owner ?? (InputDevice)this;
    }

    public abstract class InputDevice : InputControl
    {
        int updatedRun, updatedFrame = -1;
        protected InputDevice() : base(null) { }
        public bool wasUpdatedThisFrame => updatedRun == InputState.run && updatedFrame == Time.frameCount;
        internal void MarkUpdated() { updatedRun = InputState.run; updatedFrame = Time.frameCount + 1; }
    }

    public enum Key { Escape, F1, F3 }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, ButtonControl> keys = new();
        public static Keyboard current { get; } = new();

        public ButtonControl this[Key key] => keys.TryGetValue(key, out var control) ? control : keys[key] = new ButtonControl(this);
        public ButtonControl escapeKey => this[Key.Escape];
        public ButtonControl f1Key => this[Key.F1];
        public ButtonControl f3Key => this[Key.F3];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new();
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
        public Gamepad() => startButton = new ButtonControl(this);
        public ButtonControl startButton { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal readonly InputState state = new();
        internal ButtonControl(InputDevice device) : base(device) { }
        public bool isPressed => state.pressed;
        public bool wasPressedThisFrame => state.pressedThisFrame;
    }
}
