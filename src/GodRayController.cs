/*
 * Drives the look of one god-ray renderer by writing shader parameters into a per-instance
 * MaterialPropertyBlock, and repeats the shader's stripe pattern on the CPU so lighting code can
 * sample ray coverage at any world point. Enabled instances register in a shared static list,
 * which GetMaxCoverage walks in a single pass. In play mode, Update quantizes time to animFps for
 * scrolling and flicker. It multiplies the coroutine-driven intensity by flicker and fade-in
 * progress, then pushes the result through ApplyLook, which records it as AppliedIntensity. In
 * edit mode the scroll is reset and the base intensity is shown.
 */
using System.Collections.Generic;
using UnityEngine;

// Controla la apariencia de UN rayo god ray (por instancia, vía MaterialPropertyBlock)
// y expone la información geométrica que GodRayLight2D necesita para generar las
// fuentes de luz Global de URP que realmente iluminan el suelo.
//
// El shader (God Rays 2D/PixelShaderURP) dibuja bandas paralelas, inclinadas y
// discretizadas en pixel art, con scroll, ruido de pixel art y dithering.
[ExecuteAlways]
[RequireComponent(typeof(Renderer))]
public class GodRayController : MonoBehaviour
{
    // ------------------------------------------------------------------
    // Registro de controladores activos (lo consume GodRayLight2D).
    // ------------------------------------------------------------------
    private static readonly List<GodRayController> ActiveControllers = new List<GodRayController>();

    /// <summary>
    /// Read-only view of the registry, so consumers can iterate it but cannot add or remove
    /// entries.
    /// </summary>
    public static IReadOnlyList<GodRayController> Active => ActiveControllers;

    // ------------------------------------------------------------------
    // Propiedades públicas usadas por GodRayLight2D para calcular la luz.
    // ------------------------------------------------------------------
    public float RayAngle => rayAngle;
    public float RayWidth => rayWidth;
    public float RayWidthVariation => rayWidthVariation;
    public float RayGap => rayGap;
    public float ScrollOffset => _scrollOffset;
    public float VerticalFade => verticalFade;
    public Color RayColor => rayColor;
    public float BaseIntensity => baseIntensity;
    /// <summary>
    /// Last intensity written to the shader, with flicker and fade included; GetRayCoverage divides
    /// it by baseIntensity so the computed light follows what is actually drawn.
    /// </summary>
    public float AppliedIntensity { get; private set; }

    // ------------------------------------------------------------------
    // IDs de propiedades del shader (alineados con PixelShaderURP.shader).
    // ------------------------------------------------------------------
    private static readonly int ColorID         = Shader.PropertyToID("_Color");
    private static readonly int IntensityID     = Shader.PropertyToID("_Intensity");
    private static readonly int RayAngleID      = Shader.PropertyToID("_RayAngle");
    private static readonly int RayWidthID      = Shader.PropertyToID("_RayWidth");
    private static readonly int RayWidthVariationID = Shader.PropertyToID("_RayWidthVariation");
    private static readonly int RayGapID        = Shader.PropertyToID("_RayGap");
    private static readonly int ScrollSpeedID   = Shader.PropertyToID("_ScrollSpeed");
    private static readonly int ScrollOffsetID  = Shader.PropertyToID("_ScrollOffset");
    private static readonly int NoiseScaleID    = Shader.PropertyToID("_NoiseScale");
    private static readonly int NoiseSpeedID    = Shader.PropertyToID("_NoiseSpeed");
    private static readonly int PixelStepsID    = Shader.PropertyToID("_PixelSteps");
    private static readonly int PixelsPerUnitID = Shader.PropertyToID("_PixelsPerUnit");
    private static readonly int AnimFpsID       = Shader.PropertyToID("_AnimFPS");
    private static readonly int DitherID        = Shader.PropertyToID("_Dither");
    private static readonly int VerticalFadeID  = Shader.PropertyToID("_VerticalFade");

    // ------------------------------------------------------------------
    // Estado interno.
    // ------------------------------------------------------------------
    private Renderer _renderer;
    private MaterialPropertyBlock _mpb;
    /// <summary>
    /// Random phase added to the flicker clock so several controllers do not pulse in step.
    /// </summary>
    private float _noiseOffset;
    /// <summary>
    /// Seconds since the last OnEnable; drives the automatic fade-in.
    /// </summary>
    private float _fadeTimer;
    /// <summary>
    /// Target intensity before flicker and fade-in; FadeIn and FadeOut move it over time.
    /// </summary>
    private float _currentIntensity;
    /// <summary>
    /// Shared by the shader and GetRayCoverage, so lit areas line up with the visible stripes.
    /// </summary>
    private float _scrollOffset;

    // ------------------------------------------------------------------
    // Inspector — Look del rayo (por instancia, NO modifica el material).
    // ------------------------------------------------------------------
    [Header("Look del rayo (por instancia, no modifica el material)")]
    [SerializeField] private Color rayColor = new Color(1f, 0.92f, 0.6f, 1f);
    [SerializeField, Range(0f, 3f)]  private float baseIntensity = 0.6f;
    [SerializeField, Range(0f, 90f), Tooltip("Inclinacion de los rayos en grados.")]
    private float rayAngle = 20f;
    [SerializeField, Range(0.05f, 4f), Tooltip("Ancho de cada rayo en unidades de mundo (1 unidad = 32 pixeles del arte).")]
    private float rayWidth = 0.8f;
    [SerializeField, Range(0f, 1f), Tooltip("Variacion de ancho entre rayos: 0 = todos iguales, 1 = desde casi nada hasta el doble del ancho base.")]
    private float rayWidthVariation = 0.5f;
    [SerializeField, Range(0.05f, 6f), Tooltip("Espacio entre rayos en unidades de mundo.")]
    private float rayGap = 1.2f;
    [SerializeField, Range(-2f, 2f), Tooltip("Velocidad de desplazamiento lateral de los rayos.")]
    private float scrollSpeed = 0.05f;
    [SerializeField, Range(0.1f, 20f), Tooltip("Escala del ruido de polvo dentro del rayo.")]
    private float noiseScale = 3f;
    [SerializeField, Range(0f, 2f)] private float noiseSpeed = 0.4f;

    [Header("Pixel art")]
    [SerializeField, Range(1f, 128f), Tooltip("PPU del arte del juego. Con 32 cada pixel del rayo coincide con un pixel del tilemap.")]
    private float pixelsPerUnit = 32f;
    [SerializeField, Range(2f, 16f), Tooltip("Niveles de brillo del rayo. Menos niveles = look mas retro.")]
    private float pixelSteps = 4f;
    [SerializeField, Tooltip("Dithering Bayer 4x4 entre bandas de brillo.")]
    private bool dither = true;
    [SerializeField, Range(1f, 30f), Tooltip("La animacion (scroll, ruido, parpadeo) avanza en pasos a estos FPS.")]
    private float animFps = 10f;
    [SerializeField, Range(0f, 1f), Tooltip("Degradado vertical en pantalla: 0 = sin fade, 1 = invisible en el borde inferior y brillo completo en el superior.")]
    private float verticalFade = 0.7f;

    [Header("Parpadeo (shimmer de polvo/luz, solo en Play)")]
    [SerializeField] private bool enableFlicker = true;
    [SerializeField] private float flickerAmount = 0.15f;
    [SerializeField] private float flickerSpeed = 0.6f;

    [Header("Fade")]
    [SerializeField] private float fadeInDuration = 1.5f;

    // ------------------------------------------------------------------
    // Unity lifecycle.
    // ------------------------------------------------------------------
    private void Awake()
    {
        EnsureInit();
        // Up to 100 seconds of flicker phase offset per instance.
        _noiseOffset      = Random.Range(0f, 100f);
        _currentIntensity = baseIntensity;
    }

    private void OnEnable()
    {
        // Re-enabling the component restarts the fade-in from zero.
        _fadeTimer = 0f;
        EnsureInit();
        // In edit mode the base intensity is shown, so Inspector changes preview immediately.
        ApplyLook(Application.isPlaying ? _currentIntensity : baseIntensity);

        // Guard against duplicate registration, so one controller is never sampled twice per
        // query.
        if (!ActiveControllers.Contains(this))
        {
            ActiveControllers.Add(this);
        }
    }

    private void OnDisable()
    {
        // An interrupted fade leaves _currentIntensity at whatever partial value it had reached.
        StopAllCoroutines();
        ActiveControllers.Remove(this);
    }

    // ------------------------------------------------------------------
    // API pública consumida por GodRayLight2D: cobertura geométrica
    // de los rayos en un punto del mundo, replicando el patrón
    // de rayos del shader (función Stripe del PixelShaderURP.shader).
    // Devuelve 0..1 y se atenúa con la intensidad actual (fade in/out).
    // ------------------------------------------------------------------
    public float GetRayCoverage(Vector2 worldPos)
    {
        // Ratio of drawn to base intensity, clamped to 0..1; for example, base 0.6 and applied 0.3
        // give 0.5. Flicker above base clamps to 1, and a zero base yields 0 instead of dividing
        // by zero.
        float effective = baseIntensity > 0.0001f
            ? Mathf.Clamp01(AppliedIntensity / baseIntensity)
            : 0f;
        if (effective <= 0.001f) return 0f;

        float angle = rayAngle * Mathf.Deg2Rad;
        float cosA = Mathf.Cos(angle);
        float sinA = Mathf.Sin(angle);

        // Coordenada transformada perpendicular a los rayos, en unidades de mundo,
        // con el mismo desplazamiento lateral de animación que el shader.
        float px = cosA * worldPos.x - sinA * worldPos.y + _scrollOffset;
        float scale = rayWidth + rayGap;
        if (scale <= 0.0001f) return 0f;

        // Index of the width-plus-gap period that contains the point; with the defaults, scale is
        // 2.0, so px 4.5 gives grid 2.
        int grid = Mathf.FloorToInt(px / scale);
        float randWidth = StripeHash(grid);
        // The hash picks a width between (1 - v) and (1 + v) times rayWidth, which keeps each
        // stripe's width fixed for the same grid index.
        float width = rayWidth
                      * Mathf.Lerp(1f - rayWidthVariation, 1f + rayWidthVariation, randWidth);
        // Caps the stripe at 95% of its period, so at least a small gap always remains between
        // neighbouring stripes.
        width = Mathf.Min(width, scale * 0.95f);

        // Offset inside the period, in the range 0 to scale; continuing the example, 4.5 - 4.0 =
        // 0.5.
        float col = px - grid * scale;
        if (col < 0f || col > width) return 0f;

        // Triangular profile that peaks at the stripe centre, then smoothed; col 0.5 with width
        // 0.8 gives 1 - |1.25 - 1| = 0.75, which smooths to about 0.84.
        float cover = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Abs(2f * (col / Mathf.Max(0.0001f, width)) - 1f));
        return cover * effective;
    }

    // Cobertura máxima y el rayo dominante en un punto del mundo, entre todos
    // los controladores activos. Una sola pasada para todo el sistema.
    public static float GetMaxCoverage(Vector2 worldPos, out GodRayController dominant)
    {
        // Ties keep the earlier controller; if no ray covers the point, dominant stays null and
        // the result is 0.
        dominant = null;
        float maxCoverage = 0f;
        for (int i = 0; i < ActiveControllers.Count; i++)
        {
            var ctrl = ActiveControllers[i];
            // Entries whose object was destroyed, or that are currently inactive, are skipped.
            if (ctrl == null || !ctrl.isActiveAndEnabled) continue;
            float cov = ctrl.GetRayCoverage(worldPos);
            if (cov > maxCoverage)
            {
                maxCoverage = cov;
                dominant = ctrl;
            }
        }
        return maxCoverage;
    }

    // Mismo hash de segundo orden que el shader (Stripe), para que la variación
    // de ancho por rayo coincida entre CPU y GPU.
    private static float StripeHash(float k)
    {
        float px = Frac(k * 123.34f);
        float py = Frac(k * 3252.7773f);
        float dot = px * (px + 45.32f) + py * (py + 45.32f);
        px += dot;
        py += dot;
        return Frac(px * py);
    }

    /// <summary>
    /// Floor-based, so negative inputs wrap upward; for example, -1.25 gives 0.75.
    /// </summary>
    private static float Frac(float value)
    {
        return value - Mathf.Floor(value);
    }

    private void Update()
    {
        EnsureInit();

        // Edit mode shows a static, unscrolled preview at base intensity.
        if (!Application.isPlaying)
        {
            _scrollOffset = 0f;
            ApplyLook(baseIntensity);
            return;
        }

        // Tiempo cuantizado a animFps: en pixel art los sprites animan a 10 FPS,
        // si el shader cambiara cada frame de render se notaria borroso/saturado.
        float shaderTime = Mathf.Floor(Time.timeSinceLevelLoad * animFps) / animFps;
        _scrollOffset = shaderTime * scrollSpeed;

        // Uses raw deltaTime, so the fade-in ramps smoothly rather than in animFps steps; with a
        // 1.5 s duration, progress is 0.5 after 0.75 s.
        _fadeTimer += Time.deltaTime;
        float fadeProgress = fadeInDuration <= 0f ? 1f : Mathf.Clamp01(_fadeTimer / fadeInDuration);

        float flicker = 1f;
        if (enableFlicker)
        {
            // Stepped at animFps like the scroll; the multiplier swings between 1 - flickerAmount
            // and 1 + flickerAmount.
            float flickerTime = Mathf.Floor((Time.time + _noiseOffset) * animFps) / animFps;
            flicker = 1f + Mathf.Sin(flickerTime * flickerSpeed) * flickerAmount;
        }

        ApplyLook(_currentIntensity * flicker * fadeProgress);
    }

    // ------------------------------------------------------------------
    // API pública de fade (runtime).
    // ------------------------------------------------------------------
    public void FadeOut(float duration)
    {
        // Fades run only in play mode. Stopping the running fade keeps two routines from fighting,
        // and starting from the current value avoids a jump when a fade is reversed partway.
        if (!Application.isPlaying) return;
        StopAllCoroutines();
        StartCoroutine(FadeRoutine(duration, _currentIntensity, 0f));
    }

    public void FadeIn(float duration)
    {
        if (!Application.isPlaying) return;
        StopAllCoroutines();
        StartCoroutine(FadeRoutine(duration, _currentIntensity, baseIntensity));
    }

    // ------------------------------------------------------------------
    // Helpers internos.
    // ------------------------------------------------------------------

    private void EnsureInit()
    {
        // Lazy setup, called from Awake, OnEnable and Update so ApplyLook has a block and renderer
        // in edit mode as well.
        if (_renderer == null)
        {
            TryGetComponent(out _renderer);
        }

        if (_mpb == null)
        {
            _mpb = new MaterialPropertyBlock();
        }
    }

    private void ApplyLook(float intensity)
    {
        // Without a Renderer nothing is written, and AppliedIntensity keeps its previous value.
        if (_renderer == null) return;

        // Reads the renderer's existing block first, so properties set there by other code are
        // kept.
        _renderer.GetPropertyBlock(_mpb);

        _mpb.SetColor(ColorID,              rayColor);
        _mpb.SetFloat(IntensityID,          intensity);
        _mpb.SetFloat(RayAngleID,           rayAngle);
        _mpb.SetFloat(RayWidthID,           rayWidth);
        _mpb.SetFloat(RayWidthVariationID,  rayWidthVariation);
        _mpb.SetFloat(RayGapID,             rayGap);
        // Scroll speed is sent as zero because the offset is computed here, which keeps the shader
        // and GetRayCoverage on the same value.
        _mpb.SetFloat(ScrollSpeedID,        0f);
        _mpb.SetFloat(ScrollOffsetID,       _scrollOffset);
        _mpb.SetFloat(NoiseScaleID,         noiseScale);
        _mpb.SetFloat(NoiseSpeedID,         noiseSpeed);
        _mpb.SetFloat(PixelStepsID,         pixelSteps);
        _mpb.SetFloat(PixelsPerUnitID,      pixelsPerUnit);
        _mpb.SetFloat(AnimFpsID,            animFps);
        _mpb.SetFloat(DitherID,             dither ? 1f : 0f);
        _mpb.SetFloat(VerticalFadeID,       verticalFade);

        _renderer.SetPropertyBlock(_mpb);
        AppliedIntensity = intensity;
    }

    /// <summary>
    /// A duration of zero or less skips the loop and snaps straight to the target; on the last step
    /// t/duration can pass 1, but Lerp clamps it.
    /// </summary>
    private System.Collections.IEnumerator FadeRoutine(float duration, float from, float to)
    {
        float t = 0f;
        while (t < duration)
        {
            t += Time.deltaTime;
            _currentIntensity = Mathf.Lerp(from, to, t / duration);
            yield return null;
        }
        _currentIntensity = to;
    }
}
