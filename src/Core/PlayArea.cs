/*
 * Holds one global rectangle for the play area and clamps points into it; while no bounds are set,
 * Clamp returns points unchanged.
 */
using UnityEngine;

namespace TopDown.Core
{
    /// <summary>
    /// Static world bounds of the current room's walkable play area (registered by
    /// PlayAreaBounds).
    /// </summary>
    public static class PlayArea
    {
        public static bool HasBounds { get; private set; }
        public static Rect Bounds { get; private set; }

        /// <summary>
        /// Only the X and Y extent of the bounds is kept, and the call overwrites any rectangle set
        /// before.
        /// </summary>
        public static void SetBounds(Bounds worldBounds)
        {
            Bounds = new Rect(
                worldBounds.min.x,
                worldBounds.min.y,
                worldBounds.size.x,
                worldBounds.size.y);
            HasBounds = true;
        }

        /// <summary>
        /// Only the flag is reset, so Bounds keeps its last rectangle.
        /// </summary>
        public static void Clear()
        {
            HasBounds = false;
        }

        public static Vector2 Clamp(Vector2 point, float inset = 0.0f)
        {
            if (!HasBounds)
            {
                return point;
            }

            float minX = Bounds.xMin + inset;
            float maxX = Bounds.xMax - inset;
            float minY = Bounds.yMin + inset;
            float maxY = Bounds.yMax - inset;
            // An inset larger than half the width collapses the axis to its centre: with x from 0
            // to 4 and an inset of 3, min 3 and max 1 both become 2, so every x clamps to 2.
            if (minX > maxX)
            {
                minX = maxX = (minX + maxX) * 0.5f;
            }
            if (minY > maxY)
            {
                minY = maxY = (minY + maxY) * 0.5f;
            }

            return new Vector2(
                Mathf.Clamp(point.x, minX, maxX),
                Mathf.Clamp(point.y, minY, maxY));
        }
    }
}
