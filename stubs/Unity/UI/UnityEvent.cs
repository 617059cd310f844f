// Stand-in for the Unity engine's UnityEvent and UnityAction. Not the engine: a list of calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private List<UnityAction> persistentCalls = new List<UnityAction>();

        /// <summary>Host-facing: adds a call as a scene file would hold it (a method on an object).</summary>
        public void AddPersistentListener(UnityAction call) => persistentCalls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in persistentCalls.ToArray())
            {
                // A call whose target object is destroyed is skipped.
                if (call.Target is Object target && target == null) continue;
                call();
            }
        }
    }
}
