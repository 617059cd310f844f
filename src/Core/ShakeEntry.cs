using System;
using TopDown.Combat;

namespace TopDown.Core
{
    /// <summary>
    /// Per-action setting of <see cref="HitStopAndCameraShake2D"/>. An override of zero or less
    /// keeps the call site's value.
    /// </summary>
    [Serializable]
    public class ShakeEntry
    {
        public ShakeAction action;
        public bool enabled = true;
        public float hitStopDurationOverride;
        public float shakeDurationOverride;
        public float shakeMagnitudeOverride;
    }
}
