// Stand-in for the Unity engine's Selectable and Button (uGUI). Not the engine: a click on a button
// (the left mouse button pressed and released over it, see UIPointer) invokes its onClick.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>A UI control the pointer can use.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : Behaviour
    {
        /// <summary>Called by the pointer handling on a click over this control.</summary>
        internal virtual void OnClick()
        {
        }
    }

    public class Button : Selectable
    {
        private UnityEvent onClickEvent = new UnityEvent();

        public UnityEvent onClick => onClickEvent;

        internal override void OnClick() => onClickEvent.Invoke();
    }
}
