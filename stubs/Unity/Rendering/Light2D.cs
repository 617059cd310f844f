// Stand-in for the Universal Render Pipeline's 2D light (Light2D). Not the engine: nothing is lit;
// the light keeps its settings and describes itself for the textual screen (see Screen.cs).
using System.Text;

namespace UnityEngine.Rendering.Universal
{
    public class Light2D : Behaviour, IScreenItem
    {
        public enum LightType { Sprite, Point }
        public enum NormalMapQuality { Disabled, Fast }

        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float pointLightOuterRadius { get; set; } = 1f;
        public Sprite lightCookieSprite { get; set; }
        public int[] targetSortingLayers { get; set; } = { 0 };

        int IScreenItem.Order => 0;

        string IScreenItem.Describe()
        {
            if (!isActiveAndEnabled || intensity <= 0f || color.a <= 0f) return null;
            var sb = new StringBuilder();
            sb.Append("light ").Append(lightType).Append(" at ").Append(ScreenText.F((Vector2)transform.position));
            sb.Append(" intensity ").Append(ScreenText.F(intensity));
            if (color != Color.white) sb.Append(' ').Append(ScreenText.F(color));
            if (lightType == LightType.Point) sb.Append(" radius ").Append(ScreenText.F(pointLightOuterRadius));
            return sb.ToString();
        }
    }
}
