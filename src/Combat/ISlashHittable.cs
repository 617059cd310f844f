using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Scenery that reacts to a slash (grass, props) instead of taking damage.
    /// </summary>
    public interface ISlashHittable
    {
        void OnSlashHit(Vector2 slashDirection, Vector2 hitPoint);

        /// <summary>Whether the slash plays its impact VFX, sound and hit-stop on this target.</summary>
        bool ShouldEmitSlashFeedback { get; }
    }
}
