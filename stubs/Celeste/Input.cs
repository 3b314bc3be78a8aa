// Stand-in for Celeste's Input: virtual buttons and axes built on Settings.Instance's bindings; rumble does nothing.
using Monocle;

namespace Celeste {
    /// <summary>
    /// Buttons wrap Settings.Instance bindings; the axes and Aim, unbound here unlike the game's,
    /// only hold values written to them.
    /// </summary>
    public enum RumbleStrength { Light, Medium, Strong }
    public enum RumbleLength { Short, Medium, Long }

    public static class Input {
        public enum PrefixMode { Latest }

        public static int Gamepad = 0;
        public static VirtualButton Jump, Dash, Grab, Talk, MenuConfirm, MenuCancel, Pause, ESC;
        public static VirtualButton MenuUp, MenuDown;
        public static VirtualIntegerAxis MoveX, MoveY;
        public static VirtualJoystick Aim;

        public static void Initialize() {
            Settings s = Settings.Instance;
            Jump = new VirtualButton(s.Jump, Gamepad, 0.08f, 0f);
            Dash = new VirtualButton(s.Dash, Gamepad, 0.08f, 0f);
            Grab = new VirtualButton(s.Grab, Gamepad, 0f, 0f);
            Talk = new VirtualButton(s.Talk, Gamepad, 0.1f, 0f);
            MenuConfirm = new VirtualButton(s.Confirm, Gamepad, 0f, 0f);
            MenuCancel = new VirtualButton(s.Cancel, Gamepad, 0f, 0f);
            Pause = new VirtualButton(s.Pause, Gamepad, 0f, 0f);
            ESC = new VirtualButton(s.ESC, Gamepad, 0.1f, 0f);
            MenuUp = new VirtualButton(s.Up, Gamepad, 0f, 0.4f);
            MenuDown = new VirtualButton(s.Down, Gamepad, 0f, 0.4f);
            MoveX = new VirtualIntegerAxis();
            MoveY = new VirtualIntegerAxis();
            Aim = new VirtualJoystick();
        }

        public static bool GrabCheck => Grab.Check;

        public static void Rumble(RumbleStrength strength, RumbleLength length) { }

        public static void RumbleSpecific(float strength, float time) { }

        public static MTexture GuiButton(VirtualButton button, PrefixMode mode = PrefixMode.Latest, string fallback = "controls/keyboard/oemquestion") {
            // Always the fallback icon; the game shows the bound button's icon.
            return GFX.Gui[fallback];
        }
    }
}
