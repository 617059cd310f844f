// Stand-in for the Unity engine's UI pointer handling (uGUI's EventSystem and raycasters). Not the engine:
// each frame, right after input, the mouse's left button pressed and released over the same control (the
// topmost thing under the pointer: raycast-target graphics, buttons, dropdowns and option items, by canvas
// order then hierarchy order) clicks it.
using System;
using System.Linq;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        static partial void UpdateUI() => UIPointer.Update();
    }

    internal static class UIPointer
    {
        /// <summary>The control the left button went down on, if any.</summary>
        private static Component pressed;

        public static void Update()
        {
            InputSystem.Mouse mouse = InputSystem.Mouse.current;
            if (mouse == null) return;
            Vector2 point = mouse.position.ReadValue();

            if (mouse.leftButton.wasPressedThisFrame)
            {
                Component handler = Handler(Topmost(point));
                TMP_Dropdown[] open = PlayerLoop.SceneObjects<TMP_Dropdown>(false).Where(d => d.IsOpen).ToArray();
                if (open.Length > 0 && !(handler is TMP_Dropdown.OptionItem))
                {
                    // An open option list takes a press outside its items: the list closes, and nothing else gets the press.
                    foreach (TMP_Dropdown d in open) d.Hide();
                    pressed = null;
                }
                else
                {
                    pressed = handler;
                }
            }

            if (mouse.leftButton.wasReleasedThisFrame)
            {
                Component handler = Handler(Topmost(point));
                Component was = pressed;
                pressed = null;
                if (handler != null && ReferenceEquals(handler, was)) Click(handler);
            }
        }

        /// <summary>The topmost thing under the point that takes the pointer, or null.</summary>
        private static Component Topmost(Vector2 point)
        {
            Component best = null;
            int bestOrder = int.MinValue;
            foreach (Component c in PlayerLoop.SceneObjects<Component>(false))
            {
                bool candidate = c is Graphic g ? g.raycastTarget : c is Selectable || c is TMP_Dropdown.OptionItem;
                if (!candidate) continue;
                var b = (Behaviour)c;
                if (!UILayout.Shown(b, out _)) continue;
                if (!UILayout.TryGetScreenRect((RectTransform)b.transform, out Rect rect) || !rect.Contains(point)) continue;
                int order = c is TMP_Dropdown.OptionItem item ? item.Order : UILayout.DrawOrder(c.transform);
                if (order >= bestOrder)
                {
                    best = c;
                    bestOrder = order;
                }
            }
            return best;
        }

        /// <summary>The control a hit belongs to: an option item or a selectable on it or above it.</summary>
        private static Component Handler(Component hit)
        {
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent)
            {
                TMP_Dropdown.OptionItem item = t.GetComponent<TMP_Dropdown.OptionItem>();
                if (item != null) return item;
                Selectable selectable = t.GetComponent<Selectable>();
                if (selectable != null && selectable.enabled) return selectable;
            }
            return null;
        }

        private static void Click(Component handler)
        {
            if (handler == null || !((Behaviour)handler).isActiveAndEnabled) return;
            try
            {
                if (handler is TMP_Dropdown.OptionItem item)
                {
                    if (item.dropdown != null) item.dropdown.Choose(item.index);
                }
                else if (handler is Selectable selectable)
                {
                    selectable.OnClick();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
