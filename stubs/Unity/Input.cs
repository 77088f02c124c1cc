/*
 * Stand-in for the engine's keyboard input: the IMGUI Event and KeyCode (with the engine's own
 * numbers), the clipboard, and the Input System's callback context, key controls and keyboard.
 * The host fills them in from the keys it reads.
 */
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
    }

    /// <summary>One key press as the UI sees it.</summary>
    public sealed class Event
    {
        public KeyCode keyCode { get; set; }

        public char character { get; set; }

        public bool alt { get; set; }

        public bool control { get; set; }

        public bool command { get; set; }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Escape,
        Tab,
    }

    public class InputControl
    {
    }

    public sealed class InputAction
    {
        /// <summary>What an action's callback is handed: the control that fired it and its value.</summary>
        public readonly struct CallbackContext
        {
            private readonly object value;

            public CallbackContext(InputControl control, object value)
            {
                this.control = control;
                this.value = value;
            }

            public InputControl control { get; }

            public TValue ReadValue<TValue>() where TValue : struct => value is TValue read ? read : default;
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; private set; }

        public Controls.ButtonControl anyKey { get; } = new Controls.ButtonControl();

        public void MakeCurrent() => current = this;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        public bool isPressed { get; set; }
    }

    public sealed class KeyControl : ButtonControl
    {
        public KeyControl(Key keyCode) => this.keyCode = keyCode;

        public Key keyCode { get; }
    }
}
