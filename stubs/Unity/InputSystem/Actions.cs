// Stand-in for the Input System package's actions: the project-wide actions asset read from its JSON
// file, action maps, actions (values, started/performed/canceled), bindings and action references.
// Not the Input System: a plain version written from the calls the game makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Reads the actions asset's JSON into maps, actions and bindings; on each update,
    /// InputSystem.UpdateActions turns the fed controls' values into each project-wide action's
    /// value and its started, performed and canceled events.
    /// </summary>
    public static class InputSystem
    {
        private const string ActionsFile = "InputSystem_Actions.inputactions";

        private static InputActionAsset projectActions;
        private static bool read;

        /// <summary>The project-wide actions, read once from the asset file beside the game's assembly and enabled; null without the file.</summary>
        public static InputActionAsset actions
        {
            get
            {
                if (!read)
                {
                    read = true;
                    string file = Path.Combine(AppContext.BaseDirectory, ActionsFile);
                    if (File.Exists(file))
                    {
                        projectActions = InputActionAsset.Read(File.ReadAllText(file));
                        foreach (InputAction action in projectActions.Actions) action.Enable();
                    }
                }
                return projectActions;
            }
        }

        internal static void Forget()
        {
            read = false;
            projectActions = null;
        }

        internal static void UpdateActions()
        {
            if (projectActions == null) return;
            foreach (InputAction action in projectActions.Actions.ToArray()) action.Update();
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();

        internal IEnumerable<InputAction> Actions => maps.SelectMany(m => m.actions);
        internal IEnumerable<BindingState> Bindings => maps.SelectMany(m => m.bindings);

        /// <summary>Finds "Map/Action", a bare action name, or an action id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0)
            {
                string mapName = actionNameOrId.Substring(0, slash);
                string actionName = actionNameOrId.Substring(slash + 1);
                found = maps.FirstOrDefault(m => Same(m.name, mapName))?.actions.FirstOrDefault(a => Same(a.name, actionName));
            }
            else if (Guid.TryParse(actionNameOrId, out Guid id))
            {
                found = Actions.FirstOrDefault(a => a.id == id);
            }
            else
            {
                found = Actions.FirstOrDefault(a => Same(a.name, actionNameOrId));
            }
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Reads an asset in the .inputactions JSON form: name, maps (actions, bindings), control schemes.</summary>
        internal static InputActionAsset Read(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            var asset = new InputActionAsset { name = Text(root, "name") };
            foreach (JsonElement m in Items(root, "maps"))
            {
                var map = new InputActionMap { name = Text(m, "name") };
                foreach (JsonElement a in Items(m, "actions"))
                {
                    // Only the type "Button" is told apart here. Any other type, PassThrough
                    // included, acts as a Value action with conflict resolution by magnitude,
                    // whereas the Input System skips conflict resolution for pass-through actions.
                    map.actions.Add(new InputAction(map, Text(a, "name"), Id(a), Text(a, "type") == "Button"));
                }
                foreach (JsonElement b in Items(m, "bindings"))
                {
                    string actionName = Text(b, "action");
                    // Processors, interactions and binding groups in the JSON are not read. No
                    // processor or interaction changes a value here as it would in the Input
                    // System, and control schemes take no part.
                    var binding = new BindingState
                    {
                        id = Id(b),
                        name = Text(b, "name"),
                        path = Text(b, "path"),
                        isComposite = Flag(b, "isComposite"),
                        isPartOfComposite = Flag(b, "isPartOfComposite"),
                        action = map.actions.FirstOrDefault(x => x.name == actionName || x.id.ToString() == actionName),
                    };
                    map.bindings.Add(binding);
                    binding.action?.data.Add(binding);
                }
                asset.maps.Add(map);
            }
            return asset;
        }

        private static IEnumerable<JsonElement> Items(JsonElement e, string property) =>
            e.TryGetProperty(property, out JsonElement list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : Enumerable.Empty<JsonElement>();

        private static string Text(JsonElement e, string property) =>
            e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : string.Empty;

        private static bool Flag(JsonElement e, string property) => e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.True;

        private static Guid Id(JsonElement e) => Guid.TryParse(Text(e, "id"), out Guid id) ? id : Guid.NewGuid();
    }

    internal sealed class InputActionMap
    {
        public string name;
        public readonly List<InputAction> actions = new List<InputAction>();
        public readonly List<BindingState> bindings = new List<BindingState>();
    }

    /// <summary>A binding as the asset holds it, with its override.</summary>
    internal sealed class BindingState
    {
        public Guid id;
        public string name;
        public string path;
        public string overridePath;
        public bool isComposite;
        public bool isPartOfComposite;
        public InputAction action;

        public string effectivePath => overridePath ?? path;
    }

    public readonly struct InputBinding
    {
        internal InputBinding(BindingState state)
        {
            id = state.id;
            overridePath = state.overridePath;
            effectivePath = state.effectivePath;
        }

        public Guid id { get; }
        public string overridePath { get; }
        public string effectivePath { get; }
    }

    public sealed class InputAction
    {
        internal readonly InputActionMap map;
        internal readonly string name;
        internal readonly Guid id;
        internal readonly bool isButton;
        internal readonly List<BindingState> data = new List<BindingState>();

        private bool wasActive;
        private bool inProgress;
        private Vector2 lastValue;

        internal InputAction(InputActionMap map, string name, Guid id, bool isButton)
        {
            this.map = map;
            this.name = name;
            this.id = id;
            this.isButton = isButton;
        }

        /// <summary>
        /// The context carries nothing here, unlike the Input System's, whose context gives the
        /// action, phase, control and ReadValue. Handlers can only read the action itself.
        /// </summary>
        public struct CallbackContext
        {
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public bool enabled { get; private set; }

        /// <summary>The action's bindings in the asset's order, a composite followed by its parts.</summary>
        public IReadOnlyList<InputBinding> bindings => data.Select(b => new InputBinding(b)).ToArray();

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            inProgress = false;
            lastValue = Vector2.zero;
            // A button already held when the action is enabled waits for its next press; a value
            // already actuated starts at the next update.
            Value(out float magnitude);
            wasActive = isButton && magnitude >= ButtonControl.PressPoint;
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            bool wasInProgress = inProgress;
            inProgress = false;
            wasActive = false;
            if (wasInProgress) Fire(canceled);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            float magnitude = 0f;
            Vector2 value = enabled ? Value(out magnitude) : Vector2.zero;
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)value;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)magnitude;
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)(magnitude >= ButtonControl.PressPoint);
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{map.name}/{name}'");
        }

        public bool IsPressed() => ReadValue<bool>();

        internal void Update()
        {
            if (!enabled) return;
            Vector2 value = Value(out float magnitude);
            bool active = isButton ? magnitude >= ButtonControl.PressPoint : magnitude > 0f;
            if (active && (isButton ? !wasActive : !inProgress))
            {
                inProgress = true;
                lastValue = value;
                Fire(started);
                if (inProgress) Fire(performed);
            }
            else if (active && !isButton && value != lastValue)
            {
                lastValue = value;
                Fire(performed);
            }
            else if (!active && inProgress)
            {
                inProgress = false;
                lastValue = Vector2.zero;
                Fire(canceled);
            }
            wasActive = active;
        }

        /// <summary>The value of the most actuated binding (a 2D vector composite adds up its parts).</summary>
        private Vector2 Value(out float magnitude)
        {
            Vector2 best = Vector2.zero;
            magnitude = 0f;
            for (int i = 0; i < data.Count; i++)
            {
                BindingState b = data[i];
                if (b.isPartOfComposite) continue;
                Vector2 v;
                if (b.isComposite)
                {
                    // The parts are added up as they are, so up and right together give (1, 1)
                    // with a magnitude of about 1.41. The Input System's 2D vector composite
                    // normalizes that by default to about (0.71, 0.71).
                    v = new Vector2(Part(i, "right") - Part(i, "left"), Part(i, "up") - Part(i, "down"));
                }
                else
                {
                    InputControl c = InputFeed.Find(b.effectivePath);
                    if (c == null) continue;
                    v = c is InputControl<Vector2> vector ? vector.ReadValue() : new Vector2(((AxisControl)c).value, 0f);
                }
                if (v.magnitude > magnitude)
                {
                    best = v;
                    magnitude = v.magnitude;
                }
            }
            return best;
        }

        private float Part(int composite, string part)
        {
            float value = 0f;
            for (int i = composite + 1; i < data.Count && data[i].isPartOfComposite; i++)
            {
                if (!string.Equals(data[i].name, part, StringComparison.OrdinalIgnoreCase)) continue;
                InputControl c = InputFeed.Find(data[i].effectivePath);
                if (c != null) value = Math.Max(value, c.Actuation(false));
            }
            return value;
        }

        private static void Fire(Action<CallbackContext> handlers)
        {
            if (handlers == null) return;
            foreach (Action<CallbackContext> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(new CallbackContext());
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>An asset that points at an action; the host's scenes make one per action with <see cref="Create"/>.</summary>
    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action) =>
            new InputActionReference { action = action, name = action != null ? action.map.name + "/" + action.name : string.Empty };
    }
}
