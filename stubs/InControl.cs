// Stand-in for the InControl input library: the active controller with its sticks and triggers,
// and the player actions that the game's bindings are built from. The host sets their values.
using UnityEngine;

namespace InControl
{
    public class InputControl
    {
        public float Value { get; set; }
    }

    public class InputDevice
    {
        /// <summary>The device that stands for "no controller".</summary>
        public static readonly InputDevice Null = new InputDevice();

        public InputControl RightStickX { get; } = new InputControl();
        public InputControl RightStickY { get; } = new InputControl();
        public InputControl LeftTrigger { get; } = new InputControl();
    }

    public static class InputManager
    {
        public static InputDevice ActiveDevice { get; set; } = InputDevice.Null;
    }

    public class PlayerAction
    {
        private int pressedFrame = -1;

        /// <summary>True in the one frame after the host's Press.</summary>
        public bool WasPressed => pressedFrame == Time.frameCount;

        public void Press() => pressedFrame = Time.frameCount + 1;
    }
}
