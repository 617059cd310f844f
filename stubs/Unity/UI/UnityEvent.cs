// Stand-in for the Unity engine's UnityEvent and UnityAction. Not the engine: a list of calls. Persistent
// calls (those a scene or prefab file would hold) are copied by Instantiate with their target remapped to
// the copy; runtime listeners (AddListener) stay with the object they were added to.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent : ICopiedOnInstantiate
    {
        private List<UnityAction> persistentCalls = new List<UnityAction>();
        private List<UnityAction> runtimeCalls = new List<UnityAction>();

        public void AddListener(UnityAction call) => runtimeCalls.Add(call);
        /// <summary>
        /// Host-facing: adds a call as a scene file would hold it (a method on an object), which is
        /// copied along with an instantiated prefab and then calls the copy of its target.
        /// </summary>
        public void AddPersistentListener(UnityAction call) => persistentCalls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in persistentCalls.ToArray())
            {
                // A call whose target object is destroyed is skipped.
                if (call.Target is Object target && target == null) continue;
                call();
            }
            foreach (UnityAction call in runtimeCalls.ToArray()) call();
        }

        object ICopiedOnInstantiate.CopyWith(Func<object, object> remap)
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy.runtimeCalls = new List<UnityAction>();
            copy.persistentCalls = new List<UnityAction>();
            foreach (UnityAction call in persistentCalls)
            {
                object target = call.Target;
                object mapped = target == null ? null : remap(target);
                copy.persistentCalls.Add(ReferenceEquals(mapped, target)
                    ? call
                    : (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), mapped, call.Method));
            }
            return copy;
        }
    }
}
