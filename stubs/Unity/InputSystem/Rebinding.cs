// Stand-in for the Input System package's binding overrides and interactive rebinding (overrides on
// bindings, their JSON save and load, display strings, RebindingOperation). Not the Input System: a
// plain version written from the calls the game makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keeps binding overrides on each binding's state, saves and loads them as JSON, and runs
    /// rebinding operations that the input update advances each frame, each ending when a cancel
    /// control or a fitting control is newly pressed.
    /// </summary>
    public static class InputActionRebindingExtensions
    {
        /// <summary>The control's short name ("W", "Left Shift", "A", "Left Stick"); a composite shows its parts.</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            BindingState b = action.data[bindingIndex];
            if (!b.isComposite) return DisplayString(b.effectivePath);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < action.data.Count && action.data[i].isPartOfComposite; i++)
            {
                parts.Add(DisplayString(action.data[i].effectivePath));
            }
            return string.Join("/", parts);
        }

        private static string DisplayString(string path) =>
            string.IsNullOrEmpty(path) ? string.Empty : InputFeed.Find(path)?.label ?? path;

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) =>
            action.data[bindingIndex].overridePath = path;

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) =>
            action.data[bindingIndex].overridePath = null;

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (BindingState b in asset.Bindings) b.overridePath = null;
        }

        /// <summary>Every override of the asset: {"bindings":[{"action":"Map/Action","id":…,"path":…,"interactions":"","processors":""}]}.</summary>
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var overrides = asset.maps.SelectMany(m => m.bindings
                .Where(b => b.overridePath != null)
                .Select(b => new { action = m.name + "/" + b.action?.name, id = b.id.ToString(), path = b.overridePath, interactions = string.Empty, processors = string.Empty }));
            return JsonSerializer.Serialize(new { bindings = overrides.ToArray() }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        /// <summary>Applies the overrides of <see cref="SaveBindingOverridesAsJson"/>'s form, matched by binding id; throws on JSON it can't read.</summary>
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool erase = true)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (erase) asset.RemoveAllBindingOverrides();
            if (!doc.RootElement.TryGetProperty("bindings", out JsonElement list)) return;
            foreach (JsonElement entry in list.EnumerateArray())
            {
                if (!entry.TryGetProperty("id", out JsonElement id) || !Guid.TryParse(id.GetString(), out Guid guid)) continue;
                BindingState b = asset.Bindings.FirstOrDefault(x => x.id == guid);
                if (b != null) b.overridePath = entry.TryGetProperty("path", out JsonElement path) ? path.GetString() : null;
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex) =>
            new RebindingOperation(action, bindingIndex);

        /// <summary>
        /// Waits for the next control pressed that fits (device path, expected type, not excluded), sets it as
        /// the binding's override and calls OnComplete; a press of its cancel path calls OnCancel instead. The
        /// press it takes is used up: it doesn't also count as pressed this frame for the game.
        /// </summary>
        public sealed class RebindingOperation : IDisposable
        {
            internal static readonly List<RebindingOperation> running = new List<RebindingOperation>();

            private readonly InputAction action;
            private readonly int bindingIndex;
            private readonly List<string> matchPaths = new List<string>();
            private readonly List<string> excludedPaths = new List<string>();
            private string cancelPath;
            private string expectedType;
            private Action<RebindingOperation> onComplete;
            private Action<RebindingOperation> onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                this.bindingIndex = bindingIndex;
            }

            public RebindingOperation WithControlsHavingToMatchPath(string path)
            {
                matchPaths.Add(path);
                return this;
            }

            public RebindingOperation WithControlsExcluding(string path)
            {
                excludedPaths.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                // One cancel binding, as the engine holds it: a later call replaces it.
                cancelPath = binding;
                return this;
            }

            public RebindingOperation WithExpectedControlType(string layoutName)
            {
                expectedType = layoutName;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                onComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                onCancel = callback;
                return this;
            }

            public RebindingOperation Start()
            {
                if (action.enabled) throw new InvalidOperationException($"Cannot rebind action '{action.map.name}/{action.name}' while it is enabled");
                if (!running.Contains(this)) running.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (running.Remove(this)) Call(onCancel);
            }

            public void Dispose() => running.Remove(this);

            internal static void UpdateAll()
            {
                foreach (RebindingOperation op in running.ToArray())
                {
                    if (running.Contains(op)) op.Update();
                }
            }

            private void Update()
            {
                List<InputControl> pressed = InputFeed.devices
                    .SelectMany(d => d.controls)
                    .Where(c => (c is ButtonControl || c is StickControl || c is DpadControl)
                        && c.Actuation(false) >= ButtonControl.PressPoint && c.Actuation(true) < ButtonControl.PressPoint)
                    .ToList();
                InputControl cancel = pressed.FirstOrDefault(c => cancelPath != null && Matches(c, cancelPath));
                if (cancel != null)
                {
                    UseUp(cancel);
                    Cancel();
                    return;
                }
                InputControl chosen = pressed.FirstOrDefault(Fits);
                if (chosen == null) return;
                UseUp(chosen);
                running.Remove(this);
                action.ApplyBindingOverride(bindingIndex, chosen.BindingPath);
                Call(onComplete);
            }

            private void Call(Action<RebindingOperation> callback)
            {
                try
                {
                    callback?.Invoke(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            private bool Fits(InputControl c)
            {
                if (matchPaths.Count > 0 && !matchPaths.Any(p => Matches(c, p))) return false;
                if (excludedPaths.Any(p => Matches(c, p))) return false;
                // In this stub only "Button" and "Vector2" narrow the choice, and any other layout
                // name accepts every pressed control, whereas the Input System checks that the
                // control's layout matches the expected type.
                switch (expectedType)
                {
                    case "Button": return c is ButtonControl;
                    case "Vector2": return c is InputControl<Vector2>;
                    default: return true;
                }
            }

            /// <summary>"&lt;Keyboard&gt;" matches every control of the device, "&lt;Keyboard&gt;/escape" one control.</summary>
            private static bool Matches(InputControl c, string path) =>
                path.IndexOf('/') < 0
                    ? string.Equals(path, "<" + c.device.layout + ">", StringComparison.OrdinalIgnoreCase)
                    : string.Equals(path, c.BindingPath, StringComparison.OrdinalIgnoreCase);

            private static void UseUp(InputControl c)
            {
                foreach (AxisControl leaf in c.Leaves) leaf.previous = leaf.value;
            }
        }
    }
}
