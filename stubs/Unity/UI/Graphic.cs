// Stand-in for the Unity engine's Graphic and Image (uGUI). Not the engine: nothing is drawn; each
// graphic describes itself on the textual screen (IScreenItem) and may take the pointer (raycastTarget).
namespace UnityEngine.UI
{
    /// <summary>A UI element drawn in a colour over its RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : Behaviour, IScreenItem
    {
        private Color colorValue = Color.white;

        public Color color
        {
            get => colorValue;
            set => colorValue = value;
        }

        /// <summary>Whether the pointer stops on this graphic (and reaches the button it belongs to).</summary>
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>What this graphic draws, given its screen rectangle and the colour drawn; null for nothing.</summary>
        internal abstract string DescribeShown(Rect rect, Color shownColor);

        string IScreenItem.Describe()
        {
            if (!UILayout.Shown(this, out float groupAlpha)) return null;
            Color shown = colorValue;
            shown.a *= groupAlpha;
            if (shown.a < 0.5f / 255f) return null;
            if (!UILayout.TryGetScreenRect(rectTransform, out Rect rect)) return null;
            return DescribeShown(rect, shown);
        }

        int IScreenItem.Order => UILayout.DrawOrder(transform);
    }

    /// <summary>A sprite (or a plain white quad) tinted by its colour, optionally filled in part.</summary>
    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Filled,
        }

        public enum FillMethod
        {
            Horizontal,
        }

        public enum OriginHorizontal
        {
            Left,
            Right,
        }

        private float fillAmountValue = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }

        /// <summary>For a horizontal fill, an <see cref="OriginHorizontal"/> value: the side the fill grows from.</summary>
        public int fillOrigin { get; set; }

        public float fillAmount
        {
            get => fillAmountValue;
            set => fillAmountValue = Mathf.Clamp01(value);
        }

        internal override string DescribeShown(Rect rect, Color shownColor)
        {
            string fill = "";
            if (type == Type.Filled)
            {
                if (fillAmountValue <= 0f) return null;
                // Only the filled part is drawn: a horizontal fill keeps the share of the width at its origin side.
                float width = rect.width * fillAmountValue;
                float x = fillOrigin == (int)OriginHorizontal.Right ? rect.xMax - width : rect.x;
                rect = new Rect(x, rect.y, width, rect.height);
                fill = $" fill {ScreenText.F(fillAmountValue)} from {(OriginHorizontal)fillOrigin}";
            }
            string art = sprite != null ? $" sprite {sprite.name}" : "";
            return $"image {UILayout.Describe(rect)} {ScreenText.F(shownColor)}{art}{fill}";
        }
    }
}
