using TopDown.Audio;
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// A slash target that replaces the slash's own impact VFX or sound.
    /// </summary>
    public interface ISlashImpactCustomization
    {
        bool TryGetImpactVfx(out GameObject prefab, out float lifetime);
        bool TryGetImpactCue(out AudioCue cue);
    }
}
