// Stand-in for the Input System's input update: the host's feed of held controls becomes the devices'
// state at the start of each frame, then rebinding operations and actions see it. Not the Input System.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The host's hands on the devices. A control is a <see cref="Key"/> name ("W", "Enter", "LeftShift"),
    /// "Device.control" ("Mouse.leftButton", "Gamepad.buttonSouth", "Gamepad.start", "Gamepad.dpad.up"),
    /// "Mouse" (the pointer position) or "Gamepad.leftStick"/"Gamepad.rightStick". What is held now
    /// becomes the devices' state at the start of the next frame.
    /// </summary>
    public static class InputFeed
    {
        internal static readonly Keyboard keyboard = new Keyboard();
        internal static readonly Gamepad gamepad = new Gamepad();
        internal static readonly Mouse mouse = new Mouse();
        internal static readonly InputDevice[] devices = { keyboard, gamepad, mouse };

        private static readonly Dictionary<AxisControl, float> fed = new Dictionary<AxisControl, float>();

        /// <summary>Holds a control until it is released.</summary>
        public static void Hold(string control)
        {
            foreach (AxisControl leaf in Resolve(control).Leaves) fed[leaf] = 1f;
        }

        /// <summary>Lets a control go (a stick returns to rest; the pointer stays where it is).</summary>
        public static void Release(string control)
        {
            InputControl c = Resolve(control);
            if (c == mouse.position) return;
            foreach (AxisControl leaf in c.Leaves) fed.Remove(leaf);
        }

        /// <summary>Sets a stick (-1..1 each way) or the pointer position (screen pixels).</summary>
        public static void SetVector(string control, Vector2 value)
        {
            if (!(Resolve(control) is Vector2Control v)) throw new ArgumentException($"'{control}' is not a stick or a position.");
            fed[v.x] = value.x;
            fed[v.y] = value.y;
        }

        /// <summary>A fresh start: nothing held, devices at rest, no rebinding running, the actions asset read again on next use.</summary>
        public static void Reset()
        {
            fed.Clear();
            foreach (AxisControl leaf in devices.SelectMany(d => d.Leaves)) leaf.value = leaf.previous = 0f;
            InputActionRebindingExtensions.RebindingOperation.running.Clear();
            InputSystem.Forget();
        }

        /// <summary>The control a binding path names, e.g. "&lt;Keyboard&gt;/leftShift", or null.</summary>
        internal static InputControl Find(string bindingPath)
        {
            if (string.IsNullOrEmpty(bindingPath) || bindingPath[0] != '<') return null;
            int close = bindingPath.IndexOf(">/", StringComparison.Ordinal);
            if (close < 0) return null;
            string layout = bindingPath.Substring(1, close - 1);
            InputDevice device = devices.FirstOrDefault(d => string.Equals(d.layout, layout, StringComparison.OrdinalIgnoreCase));
            return device?.Find(bindingPath.Substring(close + 2));
        }

        private static InputControl Resolve(string name)
        {
            name = name.Trim();
            int dot = name.IndexOf('.');
            InputControl c;
            if (string.Equals(name, "Mouse", StringComparison.OrdinalIgnoreCase))
            {
                c = mouse.position;
            }
            else if (dot > 0)
            {
                c = Find("<" + name.Substring(0, dot) + ">/" + name.Substring(dot + 1).Replace('.', '/'));
            }
            else
            {
                string key = Enum.GetNames(typeof(Key)).FirstOrDefault(k => k != nameof(Key.None) && string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                c = key != null ? keyboard[Enum.Parse<Key>(key)] : null;
            }
            return c ?? throw new ArgumentException($"Unknown control '{name}'.");
        }

        internal static void Update()
        {
            foreach (AxisControl leaf in devices.SelectMany(d => d.Leaves))
            {
                leaf.previous = leaf.value;
                leaf.value = fed.TryGetValue(leaf, out float v) ? v : 0f;
            }
            InputActionRebindingExtensions.RebindingOperation.UpdateAll();
            InputSystem.UpdateActions();
        }
    }
}

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        static partial void UpdateInput() => InputSystem.InputFeed.Update();
    }
}
