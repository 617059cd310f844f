// Stand-in for the Unity engine's Sprite. Not the engine: a sprite is a rectangle of a readable
// texture with a pivot and a pixels-per-unit.

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect }

    public class Sprite : Object
    {
        private Texture2D spriteTexture;
        private Rect spriteRect;
        private Vector2 pivotPixels;
        private float unitPixels;
        private Vector4 spriteBorder;

        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, Vector4 border)
        {
            spriteTexture = texture;
            spriteRect = rect;
            pivotPixels = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            unitPixels = pixelsPerUnit;
            spriteBorder = border;
        }

        /// <summary>A sprite over <paramref name="rect"/> of <paramref name="texture"/>; <paramref name="pivot"/> is 0..1 of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.FullRect, default);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create needs a texture.");
                return null;
            }
            if (rect.x < 0f || rect.y < 0f || rect.width <= 0f || rect.height <= 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite(texture, rect, pivot, pixelsPerUnit <= 0f ? 100f : pixelsPerUnit, border);
        }

        public Texture2D texture => spriteTexture;

        /// <summary>The sprite's rectangle in the texture, in pixels.</summary>
        public Rect rect => spriteRect;

        public Rect textureRect => spriteRect;

        /// <summary>The pivot in pixels from the rect's bottom left corner.</summary>
        public Vector2 pivot => pivotPixels;

        public float pixelsPerUnit => unitPixels;
        public Vector4 border => spriteBorder;

        /// <summary>The sprite's box in its own units, about the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = spriteRect.size / unitPixels;
                Vector2 center = (spriteRect.size * 0.5f - pivotPixels) / unitPixels;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }
}
