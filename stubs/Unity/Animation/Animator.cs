// Stand-in for the Unity engine's Animator. Not the engine: a plain state machine over one layer, read
// from a RuntimeAnimatorController's data, written from the calls the game makes. It draws nothing; it
// keeps parameters, moves between states on triggers, conditions, clip ends and Play, and sends each
// clip event by name to the components on its GameObject when the state's time passes the event.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int fullPathHash, float normalizedTime, float length)
        {
            this.fullPathHash = fullPathHash;
            this.normalizedTime = normalizedTime;
            this.length = length;
        }

        public int fullPathHash { get; }

        /// <summary>Time in the state over the clip's length; its whole part counts the loops played.</summary>
        public float normalizedTime { get; }
        public float length { get; }
    }

    public partial class Animator : Behaviour
    {
        private const float Tolerance = 1e-4f;

        private RuntimeAnimatorController controller;

        // What a running animator holds; none of it is copied by Instantiate, and disabling resets it.
        [NonSerialized] private Dictionary<int, float> values;
        [NonSerialized] private ControllerState current;
        [NonSerialized] private float stateTime;
        [NonSerialized] private float firedUpTo;
        [NonSerialized] private int entries;

        /// <summary>The controller whose data the animator plays; the host assigns it.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                values = null;
                current = null;
            }
        }

        public float speed { get; set; } = 1f;

        public int layerCount => controller != null ? 1 : 0;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (controller == null) return Array.Empty<AnimatorControllerParameter>();
                var list = new AnimatorControllerParameter[controller.Parameters.Length];
                for (int i = 0; i < list.Length; i++)
                {
                    list[i] = new AnimatorControllerParameter { name = controller.Parameters[i].Name };
                }
                return list;
            }
        }

        /// <summary>A fixed hash of a name; like the engine's, about half of all names hash negative.</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char ch in name ?? string.Empty)
            {
                h = (h ^ ch) * 16777619;
            }
            return (int)h;
        }

        public void SetTrigger(int id) => Set(id, 1f);
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);
        public void SetInteger(int id, int value) => Set(id, value);
        public void SetFloat(int id, float value) => Set(id, value);

        /// <summary>Moves the float toward <paramref name="value"/>, taking about <paramref name="dampTime"/> seconds.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (dampTime <= 0f || !Running())
            {
                Set(id, value);
                return;
            }
            values.TryGetValue(id, out float now);
            Set(id, now + (value - now) * Mathf.Clamp01(deltaTime / (dampTime + deltaTime)));
        }

        // Readers for the host and tests.

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!Running()) return default;
            float length = current.Length;
            return new AnimatorStateInfo(current.FullPathHash, length > 0f ? stateTime / length : 1f, length);
        }

        public bool IsInTransition(int layerIndex) => false;

        public bool HasState(int layerIndex, int stateID) => controller != null && controller.FindState(stateID) != null;

        public void Play(string stateName, int layer, float normalizedTime)
        {
            if (controller == null) return;
            ControllerState state = controller.FindState(stateName);
            if (state == null)
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found: {stateName}");
                return;
            }
            Enter(state, normalizedTime);
        }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (controller == null) return;
            ControllerState state = controller.FindState(stateNameHash);
            if (state == null)
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found: {stateNameHash}");
                return;
            }
            Enter(state, normalizedTime);
        }

        /// <summary>No blending here: the state starts at once, from its beginning.</summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) => Play(stateHashName, layer, 0f);

        /// <summary>Evaluates the animator now, <paramref name="deltaTime"/> seconds on (times speed).</summary>
        public void Update(float deltaTime) => Advance(deltaTime);

        // Unity's default: a disabled animator forgets its state and parameters and starts over when enabled.
        private void OnDisable()
        {
            values = null;
            current = null;
        }

        private bool Running()
        {
            if (controller == null) return false;
            if (values != null && current != null) return true;
            values = new Dictionary<int, float>();
            foreach (ControllerParameter p in controller.Parameters) values[StringToHash(p.Name)] = p.Type == AnimatorControllerParameterType.Trigger ? 0f : p.Default;
            current = null;
            if (controller.DefaultState != null) Enter(controller.DefaultState, 0f);
            return current != null;
        }

        private void Set(int id, float value)
        {
            if (controller == null) return;
            Running();
            if (!values.ContainsKey(id))
            {
                Debug.LogWarning($"Parameter 'Hash {id}' does not exist.");
                return;
            }
            values[id] = value;
        }

        private void Enter(ControllerState state, float normalizedTime)
        {
            if (values == null && !Running()) return;
            current = state;
            stateTime = (float.IsNaN(normalizedTime) || float.IsInfinity(normalizedTime) ? 0f : normalizedTime) * state.Length;
            firedUpTo = stateTime - Tolerance;
            entries++;
        }

        internal void Advance(float deltaTime)
        {
            if (!Running()) return;
            TakeTransition();
            stateTime += deltaTime * speed;
            int entered = entries;
            FireEvents(stateTime + Tolerance);
            if (entered != entries || destroyed) return;
            if (!current.Loop && current.ExitState != null && stateTime >= current.Length)
            {
                Enter(current.ExitState, 0f);
                TakeTransition();
            }
        }

        /// <summary>Takes the first transition whose conditions hold; the triggers it reads are used up.</summary>
        private void TakeTransition()
        {
            foreach (ControllerTransition t in controller.Transitions)
            {
                if (t.FromState != null && t.FromState != current) continue;
                if (!ConditionsHold(t)) continue;
                foreach (ControllerCondition c in t.Conditions)
                {
                    ControllerParameter p = Array.Find(controller.Parameters, x => StringToHash(x.Name) == c.Hash);
                    if (p != null && p.Type == AnimatorControllerParameterType.Trigger) values[c.Hash] = 0f;
                }
                Enter(t.ToState, 0f);
                return;
            }
        }

        private bool ConditionsHold(ControllerTransition t)
        {
            foreach (ControllerCondition c in t.Conditions)
            {
                if (!values.TryGetValue(c.Hash, out float v)) return false;
                bool holds = c.Mode switch
                {
                    ConditionMode.If => v != 0f,
                    ConditionMode.IfNot => v == 0f,
                    ConditionMode.Equals => Mathf.Approximately(v, c.Threshold),
                    _ => false,
                };
                if (!holds) return false;
            }
            return true;
        }

        /// <summary>Sends every event whose time (in each loop of the clip) lies in (firedUpTo, upTo].</summary>
        private void FireEvents(float upTo)
        {
            ControllerState state = current;
            float length = state.Length;
            if (state.Events.Count == 0 || length <= 0f)
            {
                firedUpTo = upTo;
                return;
            }
            int entered = entries;
            float from = firedUpTo;
            int firstCycle = state.Loop ? Math.Max(0, (int)Math.Floor(firedUpTo / length)) : 0;
            int lastCycle = state.Loop ? (int)Math.Floor(upTo / length) : 0;
            for (int cycle = firstCycle; cycle <= lastCycle; cycle++)
            {
                foreach (ControllerEvent e in state.Events)
                {
                    float at = cycle * length + e.Time;
                    // Events at one time all fire (a clip may send several at once).
                    if (at <= from || at > upTo) continue;
                    firedUpTo = at;
                    Send(e.Function);
                    if (entered != entries || destroyed || owner == null) return;
                }
            }
            firedUpTo = upTo;
        }

        private void Send(string function)
        {
            foreach (Component c in owner.components.ToArray())
            {
                if (!c.destroyed) Messages.Send(c, function);
            }
        }
    }

    public static partial class PlayerLoop
    {
        static partial void UpdateAnimators()
        {
            float dt = Time.deltaTime;
            foreach (Animator animator in SceneObjects<Animator>(false))
            {
                if (animator.isActiveAndEnabled) animator.Advance(dt);
            }
        }
    }
}
