// Stand-in for the Unity engine's RectTransform layout and RectTransformUtility (uGUI). Not the engine:
// a plain version written from the calls the game makes. Each rectangle is worked out in screen pixels
// from its parents up to the root canvas, which covers the whole 1280x720 screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RectTransform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>The size beyond the span between the anchors, in the parent's units.</summary>
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Where the pivot sits, measured from the anchors' reference point.</summary>
        public Vector2 anchoredPosition { get; set; }

        /// <summary>The lower-left corner's offset from the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        /// <summary>The upper-right corner's offset from the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Whether the screen point (pixels, origin at the bottom-left) falls inside the rectangle as
        /// shown on screen. The camera is unused: every canvas here is a screen-space overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect != null && UILayout.TryGetScreenRect(rect, out Rect r) && r.Contains(screenPoint);
        }
    }

    /// <summary>The layout of the canvases on the screen; the host reads rectangles from here.</summary>
    public static class UILayout
    {
        public const float ScreenWidth = 1280f;
        public const float ScreenHeight = 720f;

        /// <summary>
        /// The rectangle a RectTransform covers on screen, in pixels with the origin at the bottom-left
        /// (the mouse's coordinates); false when it is under no canvas.
        /// </summary>
        public static bool TryGetScreenRect(RectTransform rectTransform, out Rect rect)
        {
            return TryLayout(rectTransform, out rect, out _);
        }

        /// <summary>The topmost canvas above (or on) a transform: the one that covers the screen.</summary>
        internal static Canvas RootCanvas(Transform t)
        {
            Canvas root = null;
            for (; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null) root = c;
            }
            return root;
        }

        /// <summary>The pixels per unit a canvas' children are laid out in, as its CanvasScaler says.</summary>
        internal static float ScaleFactor(Canvas canvas)
        {
            var scaler = canvas.GetComponent<UI.CanvasScaler>();
            if (scaler == null || !scaler.enabled || scaler.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1f;
            Vector2 reference = scaler.referenceResolution;
            if (reference.x <= 0f || reference.y <= 0f) return 1f;
            // Blends the width and height ratios on a log scale, so a 0.5 match sits midway between them.
            float logWidth = System.MathF.Log2(ScreenWidth / reference.x);
            float logHeight = System.MathF.Log2(ScreenHeight / reference.y);
            float log = logWidth + (logHeight - logWidth) * Mathf.Clamp01(scaler.matchWidthOrHeight);
            return Mathf.Pow(2f, log);
        }

        /// <summary>
        /// Lays a RectTransform out from its root canvas down. <paramref name="unit"/> is the pixels one
        /// of its own local units spans (the canvas scale times every local scale on the way).
        /// </summary>
        internal static bool TryLayout(Transform target, out Rect rect, out Vector2 unit)
        {
            rect = default;
            unit = Vector2.one;
            var chain = new List<Transform>();
            int rootIndex = -1;
            for (Transform t = target; t != null; t = t.parent)
            {
                chain.Add(t);
                if (t.GetComponent<Canvas>() != null) rootIndex = chain.Count - 1;
            }
            if (rootIndex < 0) return false;

            float scale = ScaleFactor(chain[rootIndex].GetComponent<Canvas>());
            rect = new Rect(0f, 0f, ScreenWidth, ScreenHeight);
            unit = new Vector2(scale, scale);
            for (int i = rootIndex - 1; i >= 0; i--)
            {
                if (!(chain[i] is RectTransform rt)) continue;
                Vector2 anchorLow = rect.min + Vector2.Scale(rect.size, rt.anchorMin);
                Vector2 anchorHigh = rect.min + Vector2.Scale(rect.size, rt.anchorMax);
                Vector2 span = anchorHigh - anchorLow;
                Vector2 pivotPoint = anchorLow + Vector2.Scale(span, rt.pivot) + Vector2.Scale(rt.anchoredPosition, unit);
                Vector2 local = new Vector2(rt.localScale.x, rt.localScale.y);
                Vector2 size = Vector2.Scale(span + Vector2.Scale(rt.sizeDelta, unit), local);
                unit = Vector2.Scale(unit, local);
                Vector2 min = pivotPoint - Vector2.Scale(size, rt.pivot);
                // A negative size (mirrored or collapsed) still covers the span between its corners.
                rect = new Rect(Mathf.Min(min.x, min.x + size.x), Mathf.Min(min.y, min.y + size.y), Mathf.Abs(size.x), Mathf.Abs(size.y));
            }
            return true;
        }

        /// <summary>
        /// The drawing order: the root canvas' sortingOrder, then the place in its hierarchy (later
        /// draws on top), as one number.
        /// </summary>
        internal static int DrawOrder(Transform t)
        {
            Canvas root = RootCanvas(t);
            if (root == null) return 0;
            int index = 0;
            bool found = false;
            Walk(root.transform, t, ref index, ref found);
            return root.sortingOrder * 10000 + Mathf.Min(index, 9999);
        }

        private static void Walk(Transform node, Transform target, ref int index, ref bool found)
        {
            if (node == target)
            {
                found = true;
                return;
            }
            index++;
            foreach (Transform child in node.children)
            {
                Walk(child, target, ref index, ref found);
                if (found) return;
            }
        }

        /// <summary>
        /// Whether a UI object is drawn at all (active, under an enabled canvas), and the alpha its
        /// CanvasGroups multiply its colour by.
        /// </summary>
        internal static bool Shown(Behaviour b, out float groupAlpha)
        {
            groupAlpha = 1f;
            if (!b.isActiveAndEnabled) return false;
            bool underCanvas = false;
            for (Transform t = b.transform; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.components)
                {
                    if (c.destroyed) continue;
                    if (c is Canvas canvas)
                    {
                        if (!canvas.enabled) return false;
                        underCanvas = true;
                    }
                    else if (c is CanvasGroup group && group.enabled)
                    {
                        groupAlpha *= Mathf.Clamp01(group.alpha);
                    }
                }
            }
            return underCanvas;
        }

        internal static string Describe(Rect r) =>
            $"rect ({ScreenText.F(r.x)}, {ScreenText.F(r.y)}, {ScreenText.F(r.width)}, {ScreenText.F(r.height)})";

        internal static string Quote(string s) =>
            "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";
    }
}
