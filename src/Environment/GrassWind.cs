using UnityEngine;

namespace TopDown.Environment
{
    // Centralized wind "gust" state shared by all grass patches. The gust phase advances
    // on unscaled time, so it keeps moving regardless of time scale. Global strength and
    // speed multipliers can be adjusted from code without touching the patch components.
    public static class GrassWind
    {
        const float GustSpeed = 0.6f;

        /// <summary>
        /// Example: at 10 s of unscaled time the phase is 6.0; pausing via Time.timeScale does not
        /// freeze it.
        /// </summary>
        public static float GustPhase => Time.unscaledTime * GustSpeed;

        /// <summary>
        /// Read by the grass patches; nothing here clamps it, so zero or negative values pass
        /// straight through.
        /// </summary>
        public static float StrengthMultiplier = 1f;
        public static float SpeedMultiplier = 1f;
    }
}
