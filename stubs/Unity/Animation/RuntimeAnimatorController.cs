// Stand-in for the Unity engine's animator controller asset. Not the engine: a plain controller read
// from a JSON data file (parameters, one layer of states with a clip length, loop flag, exit state and
// clip events, and transitions on parameter conditions), written from the calls the game makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    /// <summary>
    /// Unity's AnimatorControllerParameter also reports the parameter's type and default values;
    /// this stub gives only the name and a hash computed by this stub's own StringToHash.
    /// </summary>
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>
    /// Unity's RuntimeAnimatorController exposes its animation clips through animationClips; this
    /// stub has no clips, only the states, parameters and transitions read from its data file.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        private static readonly Dictionary<string, RuntimeAnimatorController> loaded = new Dictionary<string, RuntimeAnimatorController>();
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        internal const string LayerName = "Base Layer";

        internal ControllerParameter[] Parameters { get; private set; } = Array.Empty<ControllerParameter>();
        internal ControllerState[] States { get; private set; } = Array.Empty<ControllerState>();
        internal ControllerTransition[] Transitions { get; private set; } = Array.Empty<ControllerTransition>();
        internal ControllerState DefaultState { get; private set; }

        /// <summary>
        /// Loads a controller data file (a path relative to the game's folder, with or without the
        /// ".controller.json" ending), once per path.
        /// </summary>
        public static RuntimeAnimatorController Load(string path)
        {
            if (loaded.TryGetValue(path, out RuntimeAnimatorController cached)) return cached;
            string file = Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
            if (!File.Exists(file) && File.Exists(file + ".controller.json")) file += ".controller.json";
            if (!File.Exists(file))
            {
                Debug.LogError($"Animator controller '{path}' was not found.");
                return null;
            }
            string name = Path.GetFileName(file);
            if (name.EndsWith(".controller.json")) name = name.Substring(0, name.Length - ".controller.json".Length);
            RuntimeAnimatorController controller = FromJson(File.ReadAllText(file), name);
            loaded[path] = controller;
            return controller;
        }

        /// <summary>Builds a controller from the JSON text of a controller data file.</summary>
        public static RuntimeAnimatorController FromJson(string json, string name)
        {
            ControllerData data = JsonSerializer.Deserialize<ControllerData>(json, Options) ?? new ControllerData();
            var controller = new RuntimeAnimatorController { name = data.Name ?? name };
            controller.Parameters = data.Parameters?.ToArray() ?? Array.Empty<ControllerParameter>();
            controller.States = data.States?.ToArray() ?? Array.Empty<ControllerState>();
            foreach (ControllerState state in controller.States)
            {
                state.ShortNameHash = Animator.StringToHash(state.Name);
                state.FullPathHash = Animator.StringToHash(LayerName + "." + state.Name);
                state.Events = (state.Events ?? new List<ControllerEvent>()).OrderBy(e => e.Time).ToList();
            }
            foreach (ControllerState state in controller.States)
            {
                if (state.Exit != null) state.ExitState = controller.RequireState(state.Exit);
            }
            var transitions = new List<ControllerTransition>();
            foreach (ControllerTransition t in data.Transitions ?? new List<ControllerTransition>())
            {
                t.FromState = string.IsNullOrEmpty(t.From) || t.From == "Any" ? null : controller.RequireState(t.From);
                t.ToState = controller.RequireState(t.To);
                t.Conditions ??= new List<ControllerCondition>();
                foreach (ControllerCondition c in t.Conditions) c.Hash = Animator.StringToHash(c.Parameter);
                transitions.Add(t);
            }
            // Transitions from any state are tried before those from the current state.
            controller.Transitions = transitions.Where(t => t.FromState == null).Concat(transitions.Where(t => t.FromState != null)).ToArray();
            controller.DefaultState = data.DefaultState != null ? controller.RequireState(data.DefaultState) : controller.States.FirstOrDefault();
            return controller;
        }

        internal ControllerState FindState(int hash) => States.FirstOrDefault(s => s.ShortNameHash == hash || s.FullPathHash == hash);

        internal ControllerState FindState(string stateName) =>
            States.FirstOrDefault(s => s.Name == stateName || LayerName + "." + s.Name == stateName);

        private ControllerState RequireState(string stateName) =>
            FindState(stateName) ?? throw new InvalidDataException($"Animator controller '{name}': no state '{stateName}'.");
    }

    internal sealed class ControllerData
    {
        public string Name { get; set; }
        public List<ControllerParameter> Parameters { get; set; }
        public string DefaultState { get; set; }
        public List<ControllerState> States { get; set; }
        public List<ControllerTransition> Transitions { get; set; }
    }

    internal sealed class ControllerParameter
    {
        public string Name { get; set; }
        public AnimatorControllerParameterType Type { get; set; }
        public float Default { get; set; }
    }

    internal sealed class ControllerState
    {
        /// <summary>The state's name; its clip plays for <see cref="Length"/> seconds.</summary>
        public string Name { get; set; }
        public float Length { get; set; } = 1f;
        public bool Loop { get; set; }

        /// <summary>The state a clip that doesn't loop goes to when it ends; none holds the last frame.</summary>
        public string Exit { get; set; }

        public List<ControllerEvent> Events { get; set; }

        internal int ShortNameHash;
        internal int FullPathHash;
        internal ControllerState ExitState;
    }

    internal sealed class ControllerEvent
    {
        public float Time { get; set; }
        public string Function { get; set; }
    }

    internal sealed class ControllerTransition
    {
        /// <summary>The state it leaves, or "Any" (or none) for any state.</summary>
        public string From { get; set; }
        public string To { get; set; }
        public List<ControllerCondition> Conditions { get; set; }

        internal ControllerState FromState;
        internal ControllerState ToState;
    }

    internal enum ConditionMode
    {
        If,
        IfNot,
        Equals,
    }

    internal sealed class ControllerCondition
    {
        public string Parameter { get; set; }
        public ConditionMode Mode { get; set; }
        public float Threshold { get; set; }

        internal int Hash;
    }
}
