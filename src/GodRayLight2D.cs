/*
 * Places a pool of sprite-type Light2D objects over the visible stripes of a god-ray renderer so
 * the scene is lit along each ray. Each LateUpdate reads width, gap, angle, scroll offset and
 * intensities from the GodRayController on the same object. It intersects the renderer bounds with
 * the main camera's view and positions one light per stripe, up to maxLights. All lights share one
 * generated cookie, rebaked only when the controller's vertical fade or edgeSoftness changes.
 * Pooled lights are hidden objects tagged with a marker, so leftovers from a script reload can be
 * found and destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;

[ExecuteAlways]
[RequireComponent(typeof(GodRayController))]
[RequireComponent(typeof(Renderer))]
public class GodRayLight2D : MonoBehaviour
{
    [Header("Luz suave por rayo (no pixel art)")]
    [SerializeField, Tooltip("Color de la luz. Por defecto un calido parecido al del rayo.")]
    private Color lightColor = new Color(1f, 0.95f, 0.75f, 1f);

    [SerializeField, Range(0f, 5f), Tooltip("Intensidad de cada luz cuando el rayo esta a intensidad base.")]
    private float lightIntensity = 0.35f;

    [SerializeField, Range(1f, 3f), Tooltip("Cuanto mas ancha es la luz respecto al rayo pixelado (1 = igual).")]
    private float lightWidthScale = 1.4f;

    [SerializeField, Range(0f, 1f), Tooltip("Suavidad de los bordes laterales de la luz: 0 = borde duro, 1 = degradado desde el centro.")]
    private float edgeSoftness = 0.6f;

    [SerializeField, Range(1, 64), Tooltip("Limite de luces simultaneas (una por franja visible en camara).")]
    private int maxLights = 32;

    [Header("Normal maps (sprites lit)")]
    [SerializeField, Tooltip("Si está activo, las luces del rayo usan normal maps de los sprites (Sprite-Lit).")]
    private bool enableNormalMaps = true;

    [SerializeField, Range(0.1f, 10f), Tooltip("Distancia Z ficticia para el cálculo de normales 2D.")]
    private float normalMapDistance = 3f;

    private const int CookieWidth = 128;
    private const int CookieHeight = 256;

    /// <summary>
    /// NaN means nothing is baked yet: Mathf.Approximately against NaN is false, so the first
    /// EnsureCookie call always bakes, and DestroyCookie resets these to force a rebake.
    /// </summary>
    private float _bakedFade = Mathf.NaN;
    private float _bakedSoftness = Mathf.NaN;

    private GodRayController _controller;
    private Renderer _renderer;
    private Camera _camera;
    /// <summary>
    /// Index i holds the light for the i-th visible stripe of the current frame; an entry reads as
    /// null when its light object was destroyed elsewhere.
    /// </summary>
    private readonly List<Light2D> _pool = new List<Light2D>();
    private int[] _allSortingLayers;
    /// <summary>
    /// Set once the orphan search has run for the current enable cycle.
    /// </summary>
    private bool _orphansPurged;
    private Texture2D _cookieTexture;
    private Sprite _cookieSprite;
    /// <summary>
    /// Reflection handles are static, so a successful lookup is shared by every instance.
    /// </summary>
    private static FieldInfo _normalMapQualityField;
    private static FieldInfo _normalMapDistanceField;
    private static FieldInfo _useNormalMapField;

    private void Awake()
    {
        EnsureInit();
    }

    private void OnEnable()
    {
        EnsureInit();
        // Cleared so the next LateUpdate runs the orphan search again after a re-enable.
        _orphansPurged = false;
    }

    /// <summary>
    /// Lights and the cookie are destroyed rather than hidden, and LateUpdate rebuilds them lazily
    /// once the component is enabled again.
    /// </summary>
    private void OnDisable()
    {
        ClearPool();
        DestroyCookie();
    }

    private void LateUpdate()
    {
        EnsureInit();

        // Camera.main can be null when no camera is tagged MainCamera; the frame is then skipped
        // and existing lights keep their last state.
        if (_controller == null || _renderer == null || _camera == null)
            return;

        // Limpia luces huerfanas de un compile previo (con domain reload las
        // referencias de _pool se pierden al recargar scripts).
        if (!_orphansPurged)
        {
            // The search only runs in edit mode; in play mode the flag is simply set.
            if (!Application.isPlaying)
                PurgeOrphanLights();
            _orphansPurged = true;
        }

        EnsureCookie();

        float baseIntensity = _controller.BaseIntensity;
        // Ratio of current to base controller intensity, e.g. applied 0.5 with base 1 gives 0.5,
        // so a lightIntensity of 0.35 becomes 0.175; a base at or near zero yields 0, which hides
        // all lights.
        float intensityRatio = baseIntensity > 0.0001f
            ? Mathf.Max(0f, _controller.AppliedIntensity / baseIntensity)
            : 0f;

        UpdateLights(intensityRatio);
    }

    private void EnsureInit()
    {
        if (_controller == null)
            TryGetComponent(out _controller);

        if (_renderer == null)
            TryGetComponent(out _renderer);

        if (_camera == null)
            _camera = Camera.main;

        // Sorting layers are captured only once, so layers added later are not targeted by this
        // instance.
        if (_allSortingLayers == null)
        {
            SortingLayer[] layers = SortingLayer.layers;
            _allSortingLayers = new int[layers.Length];
            for (int i = 0; i < layers.Length; i++)
                _allSortingLayers[i] = layers[i].id;
        }
    }

    /// <summary>
    /// Bakes the shared cookie: every pixel is the product of a vertical ramp from full down to 1 -
    /// fade and a horizontal smoothstep ramp from zero at the sides to full at the center.
    /// </summary>
    private void EnsureCookie()
    {
        float fade = _controller.VerticalFade;

        bool needsBake = _cookieTexture == null
            || _cookieSprite == null
            || !Mathf.Approximately(_bakedFade, fade)
            || !Mathf.Approximately(_bakedSoftness, edgeSoftness);

        if (!needsBake)
            return;

        // The texture is allocated once and reused; later bakes only overwrite its pixels, so the
        // sprite built on it stays valid.
        if (_cookieTexture == null)
        {
            _cookieTexture = new Texture2D(CookieWidth, CookieHeight, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _cookieTexture.wrapMode = TextureWrapMode.Clamp;
            _cookieTexture.filterMode = FilterMode.Bilinear;
            _cookieTexture.name = "GodRayLight2D Cookie";
        }

        // The floor prevents a divide by zero; at softness 0 the ramp reaches full right at the
        // edge, giving a hard border.
        float softness = Mathf.Max(edgeSoftness, 0.0001f);
        Color32[] pixels = new Color32[CookieWidth * CookieHeight];

        for (int y = 0; y < CookieHeight; y++)
        {
            // Perfil vertical: piso de intensidad arriba, pleno abajo. Con el
            // escalado no uniforme del Transform (Y = longitud del rayo) el
            // cookie rota junto con el rayo y el fade sigue el sentido del rayo.
            float v = y / (float)(CookieHeight - 1);
            // Row 0 is the bottom of the texture, so with fade 0.4 the bottom row is 1 and the top
            // row is 0.6.
            float vertical = Mathf.Lerp(1f, 1f - fade, v);

            for (int x = 0; x < CookieWidth; x++)
            {
                float u = x / (float)(CookieWidth - 1);
                // This is 1 at the center column and 0 at both sides, e.g. u = 0.25 gives 0.5.
                float distanceFromCenter = 1f - Mathf.Abs(2f * u - 1f);
                // With softness 0.6, a distance of 0.3 maps to 0.5 and SmoothStep returns 0.5;
                // distances at or beyond softness are full.
                float horizontal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distanceFromCenter / softness));

                float value = Mathf.Clamp01(horizontal * vertical);
                byte b = (byte)Mathf.RoundToInt(value * 255f);
                // All four channels carry the same value, so the cookie scales light without
                // tinting it.
                pixels[y * CookieWidth + x] = new Color32(b, b, b, b);
            }
        }

        _cookieTexture.SetPixels32(pixels);
        _cookieTexture.Apply(false, false);

        // The sprite is 128 by 256 pixels at 256 pixels per unit, i.e. 0.5 by 1 local units, which
        // CookieLocalWidth and the Y scale in UpdateLights rely on.
        if (_cookieSprite == null)
        {
            _cookieSprite = Sprite.Create(
                _cookieTexture,
                new Rect(0f, 0f, CookieWidth, CookieHeight),
                new Vector2(0.5f, 0.5f),
                CookieHeight);
            _cookieSprite.hideFlags = HideFlags.HideAndDontSave;
            _cookieSprite.name = "GodRayLight2D Cookie Sprite";

            // The sprite is only created when the previous one is missing, so lights already in
            // the pool are pointed at the new one.
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null)
                    _pool[i].lightCookieSprite = _cookieSprite;
            }
        }

        _bakedFade = fade;
        _bakedSoftness = edgeSoftness;
    }

    /// <summary>
    /// Projects the renderer bounds and the camera rectangle onto the stripe axis a and the ray
    /// axis b, intersects them, assigns one light per stripe index inside the result, then hides
    /// unused pool entries.
    /// </summary>
    private void UpdateLights(float intensityRatio)
    {
        float angleRad = _controller.RayAngle * Mathf.Deg2Rad;
        float c = Mathf.Cos(angleRad);
        float s = Mathf.Sin(angleRad);

        // a = eje en el que se repiten las franjas,
        // b = direccion a lo largo del rayo.
        Vector2 a = new Vector2(c, -s);
        // a and b are the X and Y axes rotated by -RayAngle, matching lightRotation below, so each
        // light's local X spans the stripe width and its local Y the ray length.
        Vector2 b = new Vector2(s, c);

        Bounds bounds = _renderer.bounds;
        Vector2 boundsCenter = bounds.center;
        Vector2 camPos = _camera.transform.position;
        // The camera rectangle comes from orthographicSize and aspect, so this culling assumes an
        // orthographic camera.
        float camHalfHeight = _camera.orthographicSize;
        float camHalfWidth = camHalfHeight * _camera.aspect;

        float shaderOffset = _controller.ScrollOffset;
        float stride = _controller.RayWidth + _controller.RayGap;

        // Proyeccion del bounds del rayo sobre `a`, recortada con la proyeccion
        // del rectangulo de camara sobre el mismo eje: con rayos largos que se
        // salen de cuadro no tiene sentido poner luces enormes fuera de escena.
        float boundsProjA = Vector2.Dot(boundsCenter, a) + shaderOffset;
        // An axis-aligned box's half extent along a unit axis is |a.x|*ex + |a.y|*ey; adding
        // shaderOffset to both centers puts them in the scrolled space where stripes start at
        // multiples of stride.
        float boundsRadiusA = Mathf.Abs(a.x) * bounds.extents.x + Mathf.Abs(a.y) * bounds.extents.y;
        float camProjA = Vector2.Dot(camPos, a) + shaderOffset;
        float camRadiusA = Mathf.Abs(a.x) * camHalfWidth + Mathf.Abs(a.y) * camHalfHeight;

        // Intersection of the two intervals; when they do not overlap, maxA is not greater than
        // minA and no light is shown.
        float minA = Mathf.Max(boundsProjA - boundsRadiusA, camProjA - camRadiusA);
        float maxA = Mathf.Min(boundsProjA + boundsRadiusA, camProjA + camRadiusA);

        // Extension a lo largo del rayo: bounds del rayo recortado con la camara.
        float boundsCenterProjB = Vector2.Dot(boundsCenter, b);
        float boundsRadiusB = Mathf.Abs(b.x) * bounds.extents.x + Mathf.Abs(b.y) * bounds.extents.y;
        float camCenterProjB = Vector2.Dot(camPos, b);
        float camRadiusB = Mathf.Abs(b.x) * camHalfWidth + Mathf.Abs(b.y) * camHalfHeight;

        float minB = Mathf.Max(boundsCenterProjB - boundsRadiusB, camCenterProjB - camRadiusB);
        float maxB = Mathf.Min(boundsCenterProjB + boundsRadiusB, camCenterProjB + camRadiusB);

        float intensity = lightIntensity * intensityRatio;
        bool shouldBeVisible = maxA > minA && maxB > minB && intensity > 0.001f;

        int usedCount = 0;

        if (shouldBeVisible)
        {
            // Stripe k covers [k*stride, (k+1)*stride) in scrolled space; e.g. stride 1.5 with
            // minA -2 and maxA 3 gives stripes -2 through 2, five lights.
            int stripeMin = Mathf.FloorToInt(minA / stride);
            int stripeMax = Mathf.FloorToInt(maxA / stride);

            // Every light is centered on, and as long as, the visible part of the ray rather than
            // the whole ray.
            float stripeCenterProjB = (minB + maxB) * 0.5f;
            float stripeLength = maxB - minB;
            float lightZ = transform.position.z;
            Quaternion lightRotation = Quaternion.Euler(0f, 0f, -_controller.RayAngle);

            // Ancho local del sprite del cookie (128 px a 256 px por unidad).
            const float CookieLocalWidth = 0.5f;

            // usedCount doubles as the pool index, and the maxLights cap drops the highest stripes
            // first.
            for (int stripe = stripeMin; stripe <= stripeMax && usedCount < maxLights; usedCount++, stripe++)
            {
                float hash = StripeHash(stripe);
                // StripeHash gives each stripe index a stable value in [0, 1), so widths vary per
                // stripe but not between frames; with variation 0.2, hash 0 gives 0.8 of RayWidth
                // and hash 0.5 gives exactly RayWidth.
                float width = _controller.RayWidth * Mathf.Lerp(1f - _controller.RayWidthVariation, 1f + _controller.RayWidthVariation, hash);
                // Keeps a widened stripe narrower than the stride.
                width = Mathf.Min(width, stride * 0.95f);

                // The stripe starts at its multiple of stride; subtracting shaderOffset on the
                // next line converts the center back to world space.
                float stripeCenterProjA = stripe * stride + width * 0.5f;
                Vector2 worldPos = a * (stripeCenterProjA - shaderOffset) + b * stripeCenterProjB;

                Light2D light = GetOrCreateLight(usedCount);

                Transform t = light.transform;
                // The 0.5-unit cookie width is divided out of X: width 0.2 with lightWidthScale
                // 1.4 gives local X 0.56, i.e. 0.28 world units.
                t.SetPositionAndRotation(new Vector3(worldPos.x, worldPos.y, lightZ), lightRotation);
                // X: ancho de la franja. Y: longitud visible del rayo.
                t.localScale = new Vector3(width * lightWidthScale / CookieLocalWidth, stripeLength, 1f);

                light.color = lightColor;
                light.intensity = intensity;
            }
        }

        // Unused entries are deactivated, not destroyed, so they can be reused in a later frame.
        for (int i = usedCount; i < _pool.Count; i++)
        {
            if (_pool[i] != null && _pool[i].gameObject.activeSelf)
                _pool[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns an active light for pool slot index, padding the list with nulls and creating a
    /// hidden, unsaved light object when the slot is empty or its object was destroyed.
    /// </summary>
    private Light2D GetOrCreateLight(int index)
    {
        while (_pool.Count <= index)
            _pool.Add(null);

        Light2D light = _pool[index];

        if (light == null)
        {
            GameObject go = new GameObject("GodRayLight2D (auto)")
            {
                hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSave
            };

            // The marker's Owner lets PurgeOrphanLights tell this instance's lights from
            // leftovers.
            go.AddComponent<GodRayPooledLightMarker>().Owner = this;

            light = go.AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Sprite;
            light.lightCookieSprite = _cookieSprite;
            light.targetSortingLayers = _allSortingLayers;

            ApplyNormalMapSettings(light);

            _pool[index] = light;
        }
        else
        {
            // Asegura reflejo de cambios en caliente (Play Mode directo sin reload).
            ApplyNormalMapSettings(light);
        }

        if (!light.gameObject.activeSelf)
            light.gameObject.SetActive(true);

        return light;
    }

    // Las luces del pool no se serializan en la escena,
    // pero aun asi pueden sobrevivir a un domain reload -> quedar como huerfanas
    // que duplican la luz (una propia + una vieja). Se busca por escena incluido
    // el contenido no guardado.
    private void PurgeOrphanLights()
    {
        // FindObjectsOfTypeAll also returns inactive and hidden objects, which pooled lights are.
        GodRayPooledLightMarker[] markers = Resources.FindObjectsOfTypeAll<GodRayPooledLightMarker>();
        for (int i = 0; i < markers.Length; i++)
        {
            GodRayPooledLightMarker marker = markers[i];
            if (marker == null)
                continue;

            // A light is an orphan when its owner is gone, or when it belongs to this instance but
            // is no longer in the pool.
            bool isOrphan = marker.Owner == null
                || (marker.Owner == this && !_pool.Contains(marker.GetComponent<Light2D>()));

            if (!isOrphan)
                continue;

            if (Application.isPlaying)
                Destroy(marker.gameObject);
            else
                DestroyImmediate(marker.gameObject);
        }
    }

    // OnDisable tambien corre en Script Reload (modo Enter Play Mode con domain
    // reload no desactivado), donde Destroy diferido dejaria huerfanas las luces.
    private void ClearPool()
    {
        DestroyPoolObjects(!Application.isPlaying);
    }

    /// <summary>
    /// Either way the list is emptied, so later frames recreate lights starting from index 0.
    /// </summary>
    private void DestroyPoolObjects(bool immediate)
    {
        for (int i = 0; i < _pool.Count; i++)
        {
            if (_pool[i] == null)
                continue;

            if (immediate)
                DestroyImmediate(_pool[i].gameObject);
            else
                Destroy(_pool[i].gameObject);
        }

        _pool.Clear();
    }

    private void DestroyCookie()
    {
        if (_cookieSprite != null)
        {
            // The cookie objects use HideAndDontSave and are destroyed immediately in both modes.
            DestroyImmediate(_cookieSprite);
            _cookieSprite = null;
        }

        if (_cookieTexture != null)
        {
            DestroyImmediate(_cookieTexture);
            _cookieTexture = null;
        }

        _bakedFade = float.NaN;
        _bakedSoftness = float.NaN;
    }

    /// <summary>
    /// Writes the normal map quality, distance and enable flag into Light2D's non-public fields by
    /// name through reflection; a field that is not found leaves its handle null and that setting
    /// is skipped.
    /// </summary>
    private void ApplyNormalMapSettings(Light2D light)
    {
        if (light == null)
            return;

        // A failed lookup stays null, so it is retried on the next call.
        if (_normalMapQualityField == null)
        {
            _normalMapQualityField = typeof(Light2D).GetField(
                "m_NormalMapQuality",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        if (_normalMapDistanceField == null)
        {
            _normalMapDistanceField = typeof(Light2D).GetField(
                "m_NormalMapDistance",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        if (_useNormalMapField == null)
        {
            _useNormalMapField = typeof(Light2D).GetField(
                "m_UseNormalMap",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        // Enabled maps use Fast quality; when disabled, both the quality and the flag are turned
        // off.
        Light2D.NormalMapQuality quality = enableNormalMaps
            ? Light2D.NormalMapQuality.Fast
            : Light2D.NormalMapQuality.Disabled;

        _normalMapQualityField?.SetValue(light, quality);
        _normalMapDistanceField?.SetValue(light, normalMapDistance);
        _useNormalMapField?.SetValue(light, enableNormalMaps);
    }

    /// <summary>
    /// Deterministic hash of the stripe index into [0, 1): the final step goes through Frac, so the
    /// same stripe always gets the same value.
    /// </summary>
    private static float StripeHash(float k)
    {
        float px = Frac(k * 123.34f);
        float py = Frac(k * 3252.7773f);
        float dot = px * (px + 45.32f) + py * (py + 45.32f);
        px += dot;

        return Frac(px * (py + dot));
    }

    /// <summary>
    /// Fractional part measured from the floor, so negative inputs also land in [0, 1), e.g. -1.25
    /// gives 0.75.
    /// </summary>
    private static float Frac(float value)
    {
        return value - Mathf.Floor(value);
    }
}
