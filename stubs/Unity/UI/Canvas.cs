// Stand-in for the Unity engine's Canvas, CanvasGroup, CanvasScaler and GraphicRaycaster (uGUI). Not the
// engine: data only, read by the stand-in's layout (UILayout) and pointer handling (UIPointer).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    /// <summary>The root of a UI tree; a topmost canvas covers the whole screen.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        /// <summary>Canvases with a higher order draw (and take the pointer) above the others.</summary>
        public int sortingOrder { get; set; }
    }

    /// <summary>Fades a UI subtree: its alpha multiplies every colour below it.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        private float alphaValue = 1f;

        public float alpha
        {
            get => alphaValue;
            set => alphaValue = Mathf.Clamp01(value);
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Sets a canvas' scale factor from the screen size (see UILayout.ScaleFactor).</summary>
    [RequireComponent(typeof(Canvas))]
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        /// <summary>0 scales with the width ratio, 1 with the height ratio, between blends them.</summary>
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>Marks a canvas as taking the pointer; the stand-in's pointer handling needs nothing from it.</summary>
    [RequireComponent(typeof(Canvas))]
    public sealed class GraphicRaycaster : Behaviour
    {
    }
}
