// Stand-in for the Unity engine's Selectable and Button (uGUI). Not the engine: a click on a button
// (the left mouse button pressed and released over it, see UIPointer) invokes its onClick.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>A UI control the pointer can use while it is interactable.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>Called by the pointer handling on a click over this control.</summary>
        internal virtual void OnClick()
        {
        }
    }

    public class Button : Selectable
    {
        private UnityEvent onClickEvent = new UnityEvent();

        public UnityEvent onClick
        {
            get => onClickEvent;
            set => onClickEvent = value;
        }

        internal override void OnClick() => onClickEvent.Invoke();
    }
}
