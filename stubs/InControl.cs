// Stand-in for InControl (the active device's D-pad and the game's player actions), written for this mod's callers.
using System.Collections.Generic;

namespace InControl
{
    public class OneAxisInputControl
    {
        private static readonly List<OneAxisInputControl> pending = new List<OneAxisInputControl>(), now = new List<OneAxisInputControl>();
        public bool WasPressed { get; private set; }
        // Stand-in: WasPressed is true during the next frame only.
        public void Press() { pending.Add(this); }
        internal static void BeginFrame()
        {
            EndFrame();
            now.AddRange(pending);
            pending.Clear();
            foreach (OneAxisInputControl c in now) c.WasPressed = true;
        }
        internal static void EndFrame()
        {
            foreach (OneAxisInputControl c in now) c.WasPressed = false;
            now.Clear();
        }
    }

    public class InputControl : OneAxisInputControl { }

    public class InputDevice
    {
        public InputControl DPadDown { get; } = new InputControl();
    }

    public static class InputManager
    {
        public static InputDevice ActiveDevice { get; } = new InputDevice();
    }

    public class PlayerAction : OneAxisInputControl
    {
        public PlayerAction(string name) { Name = name; }
        public string Name { get; }
    }
}
