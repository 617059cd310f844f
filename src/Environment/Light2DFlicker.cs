using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace TopDown.Environment
{
    // Drives a Light2D's intensity (and optionally its radius) with smooth Perlin noise so lights
    // read as a living source (candles, street lamps, neon, glows) instead of a static sticker.
    [RequireComponent(typeof(Light2D))]
    public class Light2DFlicker : MonoBehaviour
    {
        [Header("Intensity")]
        [SerializeField] float baseIntensity = 1f;
        [SerializeField] float intensityJitter = 0.25f;
        [SerializeField] float intensitySpeed = 6f;

        [Header("Radius (optional)")]
        [SerializeField] bool flickerRadius = true;
        [SerializeField] float radiusJitter = 0.15f;
        [SerializeField] float radiusSpeed = 4f;

        Light2D light2D;
        float baseOuterRadius;
        float noiseSeedIntensity;
        float noiseSeedRadius;

        void Awake()
        {
            light2D = GetComponent<Light2D>();

            // Zero or negative means "use whatever intensity the Light2D was authored with".
            if (baseIntensity <= 0f)
            {
                baseIntensity = light2D.intensity;
            }

            // Captured once; later edits to the light's radius are overwritten by the flicker
            // every frame.
            baseOuterRadius = light2D.pointLightOuterRadius;

            // Decorrelate the two channels and let two lights sharing a scene flicker out of phase.
            noiseSeedIntensity = Random.value * 100f;
            noiseSeedRadius = Random.value * 100f;
        }

        void Update()
        {
            float t = Time.time;

            // Perlin output (about 0..1) remapped to -1..1, so intensity swings by up to
            // intensityJitter either side of base.
            float intensityNoise = Mathf.PerlinNoise(noiseSeedIntensity, t * intensitySpeed) * 2f - 1f;
            // Clamped at zero so a jitter larger than the base never produces negative light.
            light2D.intensity = Mathf.Max(0f, baseIntensity + (intensityNoise * intensityJitter));

            if (flickerRadius)
            {
                float radiusNoise = Mathf.PerlinNoise(noiseSeedRadius, t * radiusSpeed) * 2f - 1f;
                // Floor of 0.1 keeps the outer radius from collapsing to zero or below.
                light2D.pointLightOuterRadius = Mathf.Max(0.1f, baseOuterRadius + (radiusNoise * radiusJitter));
            }
        }
    }
}
