// Stand-in for the Input System package's devices and controls (Keyboard, Gamepad, Mouse, Key, the
// control types). Not the Input System: a plain version written from the calls the game makes. Nothing is
// read from hardware: the host feeds the controls through InputFeed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Devices build their controls once, by name and label, through Add, which also makes a
    /// stick's x and y and a dpad's four buttons. ButtonControl compares the stored values against
    /// a press point. This Key enum holds only a subset of the Input System's keys.
    /// </summary>
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>One control of a device: a key, button, axis, stick or the pointer position.</summary>
    public abstract class InputControl
    {
        internal InputDevice device;
        internal InputControl parent;
        internal string controlName;
        internal string label;

        /// <summary>The path inside its device, e.g. "dpad/up".</summary>
        internal string LocalPath => parent != null ? parent.LocalPath + "/" + controlName : controlName;

        /// <summary>The binding path, e.g. "&lt;Gamepad&gt;/dpad/up".</summary>
        internal string BindingPath => "<" + device.layout + ">/" + LocalPath;

        /// <summary>How far the control is actuated now (or in the previous frame): 0 at rest.</summary>
        internal abstract float Actuation(bool previous);

        /// <summary>The controls whose values are stored (itself for a key, button or axis).</summary>
        internal abstract IEnumerable<AxisControl> Leaves { get; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        internal float value;
        internal float previous;

        public override float ReadValue() => value;
        internal override float Actuation(bool previousFrame) => Math.Abs(previousFrame ? previous : value);
        internal override IEnumerable<AxisControl> Leaves => new[] { this };
    }

    public class ButtonControl : AxisControl
    {
        /// <summary>The value from which a button counts as pressed.</summary>
        internal const float PressPoint = 0.5f;

        /// <summary>
        /// The press point is fixed at 0.5 here. The Input System takes a button's default from its
        /// settings' default button press point, which a project can change.
        /// </summary>
        public bool isPressed => value >= PressPoint;
        public bool wasPressedThisFrame => value >= PressPoint && previous < PressPoint;
        public bool wasReleasedThisFrame => value < PressPoint && previous >= PressPoint;
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }

        public override Vector2 ReadValue() => new Vector2(x.value, y.value);
        internal override float Actuation(bool previous) => previous ? new Vector2(x.previous, y.previous).magnitude : ReadValue().magnitude;
        internal override IEnumerable<AxisControl> Leaves => new[] { x, y };
    }

    /// <summary>
    /// Unlike the Input System's stick, this one has no up, down, left and right button controls,
    /// so paths such as leftStick/up find nothing.
    /// </summary>
    public sealed class StickControl : Vector2Control
    {
    }

    public sealed class DpadControl : InputControl<Vector2>
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        public override Vector2 ReadValue() => new Vector2(right.value - left.value, up.value - down.value);

        internal override float Actuation(bool previous) =>
            previous ? new Vector2(right.previous - left.previous, up.previous - down.previous).magnitude : ReadValue().magnitude;

        internal override IEnumerable<AxisControl> Leaves => new AxisControl[] { up, down, left, right };
    }

    /// <summary>A device: its controls by path, looked up without regard to case.</summary>
    public abstract class InputDevice
    {
        internal readonly string layout;
        internal readonly List<InputControl> controls = new List<InputControl>();
        private readonly Dictionary<string, InputControl> byPath = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        internal InputDevice(string layout)
        {
            this.layout = layout;
        }

        internal InputControl Find(string localPath) => byPath.TryGetValue(localPath, out InputControl c) ? c : null;

        internal IEnumerable<AxisControl> Leaves => controls.OfType<AxisControl>();

        protected T Add<T>(string name, string label, InputControl parent = null) where T : InputControl, new()
        {
            var c = new T { device = this, parent = parent, controlName = name, label = label };
            if (c is Vector2Control v)
            {
                v.x = Add<AxisControl>("x", label + " X", c);
                v.y = Add<AxisControl>("y", label + " Y", c);
            }
            else if (c is DpadControl d)
            {
                d.up = Add<ButtonControl>("up", label + " Up", c);
                d.down = Add<ButtonControl>("down", label + " Down", c);
                d.left = Add<ButtonControl>("left", label + " Left", c);
                d.right = Add<ButtonControl>("right", label + " Right", c);
            }
            controls.Add(c);
            byPath[c.LocalPath] = c;
            return c;
        }
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        internal Keyboard() : base("Keyboard")
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                string name = key.ToString();
                // Labels come from the enum name through KeyLabel, whereas the Input System's key
                // display names follow the keyboard layout in use.
                keys[key] = Add<KeyControl>(char.ToLowerInvariant(name[0]) + name.Substring(1), KeyLabel(name));
            }
        }

        public static Keyboard current => InputFeed.keyboard;

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl c) ? c : throw new ArgumentOutOfRangeException(nameof(key));

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl lKey => this[Key.L];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl yKey => this[Key.Y];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        /// <summary>"LeftShift" shows as "Left Shift", "Digit1" as "1".</summary>
        private static string KeyLabel(string name)
        {
            if (name.StartsWith("Digit")) return name.Substring(5);
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }
    }

    public sealed class Gamepad : InputDevice
    {
        internal Gamepad() : base("Gamepad")
        {
            buttonSouth = Add<ButtonControl>("buttonSouth", "A");
            buttonEast = Add<ButtonControl>("buttonEast", "B");
            Add<ButtonControl>("buttonWest", "X");
            buttonNorth = Add<ButtonControl>("buttonNorth", "Y");
            startButton = Add<ButtonControl>("start", "Start");
            Add<ButtonControl>("select", "Select");
            Add<ButtonControl>("leftShoulder", "LB");
            rightShoulder = Add<ButtonControl>("rightShoulder", "RB");
            Add<ButtonControl>("leftTrigger", "LT");
            Add<ButtonControl>("rightTrigger", "RT");
            Add<ButtonControl>("leftStickPress", "LS");
            Add<ButtonControl>("rightStickPress", "RS");
            dpad = Add<DpadControl>("dpad", "D-Pad");
            leftStick = Add<StickControl>("leftStick", "Left Stick");
            Add<StickControl>("rightStick", "Right Stick");
        }

        public static Gamepad current => InputFeed.gamepad;

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl rightShoulder { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
    }

    /// <summary>
    /// This mouse has only the position and three buttons, with no delta, scroll or other controls
    /// that the Input System's mouse also has.
    /// </summary>
    public sealed class Mouse : InputDevice
    {
        internal Mouse() : base("Mouse")
        {
            position = Add<Vector2Control>("position", "Position");
            leftButton = Add<ButtonControl>("leftButton", "Left Button");
            Add<ButtonControl>("rightButton", "Right Button");
            Add<ButtonControl>("middleButton", "Middle Button");
        }

        public static Mouse current => InputFeed.mouse;

        /// <summary>The pointer in screen pixels (the host's screen is 1280×720).</summary>
        public Vector2Control position { get; }
        public ButtonControl leftButton { get; }
    }
}
