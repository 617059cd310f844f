/*
 * Shows a blood puddle sprite that can appear after a delay, shifts from a fresh color toward a
 * dried color, fades its alpha out and then destroys its own GameObject. Initialize sets the
 * timing and colors and then restarts one coroutine, LifetimeRoutine, which drives the whole
 * timeline. Disabling or destroying the object stops that coroutine. When the renderer has no
 * sprite, a soft round sprite is drawn in code once and shared by every decal through a static
 * field.
 */
using System.Collections;
using UnityEngine;

namespace TopDown.Combat
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class BloodGroundDecal : MonoBehaviour
    {
        private const int FallbackTextureSize = 48;

        /// <summary>
        /// Shared by every instance and built by GetFallbackSprite the first time it is needed, so
        /// the texture is generated once and then reused.
        /// </summary>
        private static Sprite fallbackSprite;

        [SerializeField] private SpriteRenderer spriteRenderer;
        /// <summary>
        /// These inspector defaults only matter until Initialize runs, because Initialize
        /// overwrites both timings.
        /// </summary>
        [SerializeField] private float lifetimeSeconds = 16f;
        [SerializeField] private float fadeDurationSeconds = 3f;

        private Coroutine lifetimeRoutine;
        private Color baseColor;
        private Color driedColor;
        /// <summary>
        /// Share of the visible time, from 0 to 1, spent blending from baseColor to driedColor; for
        /// the rest of the visible time the dried shade is held.
        /// </summary>
        private float dryFraction;
        /// <summary>
        /// Delay before the puddle shows; it runs before lifetimeSeconds and is not taken from it.
        /// </summary>
        private float appearDelaySeconds;

        private void Awake()
        {
            CacheRenderer();
            EnsureFallbackSprite();
            baseColor = spriteRenderer.color;
        }

        private void OnDisable()
        {
            StopLifetimeRoutine();
        }

        private void OnDestroy()
        {
            StopLifetimeRoutine();
        }

        public void Initialize(float lifetime, float fadeDuration, Color color, int sortingOrder)
        {
            // Single-color shortcut: the fresh and dried colors match, drying takes no time and
            // the puddle appears at once.
            Initialize(lifetime, fadeDuration, color, color, 0f, sortingOrder, 0f);
        }

        public void Initialize(float lifetime, float fadeDuration, Color freshColor, Color targetDriedColor,
                               float dryOverLifeFraction, int sortingOrder, float appearDelay)
        {
            CacheRenderer();
            EnsureFallbackSprite();

            // Lifetime is at least 0.1 s and the fade is clamped to it, so visibleDuration is
            // never negative; e.g. lifetime 2 with fade 5 gives a 2 s fade and no visible hold.
            lifetimeSeconds = Mathf.Max(0.1f, lifetime);
            fadeDurationSeconds = Mathf.Clamp(fadeDuration, 0f, lifetimeSeconds);
            baseColor = freshColor;
            driedColor = targetDriedColor;
            dryFraction = Mathf.Clamp01(dryOverLifeFraction);
            appearDelaySeconds = Mathf.Max(0f, appearDelay);
            spriteRenderer.color = freshColor;
            spriteRenderer.sortingOrder = sortingOrder;
            // Con retardo de aparición, el charco nace invisible.
            spriteRenderer.enabled = appearDelaySeconds <= 0f;
            // Calling Initialize again restarts the timeline from the start instead of running two
            // routines on the same renderer.
            StopLifetimeRoutine();
            lifetimeRoutine = StartCoroutine(LifetimeRoutine());
        }

        private void CacheRenderer()
        {
            if (spriteRenderer == null)
            {
                TryGetComponent(out spriteRenderer);
            }
        }

        private void EnsureFallbackSprite()
        {
            // A sprite already set on the renderer is kept; the fallback only fills an empty
            // renderer.
            if (spriteRenderer == null || spriteRenderer.sprite != null)
            {
                return;
            }

            spriteRenderer.sprite = GetFallbackSprite();
        }

        private IEnumerator LifetimeRoutine()
        {
            if (appearDelaySeconds > 0f)
            {
                yield return new WaitForSeconds(appearDelaySeconds);
                spriteRenderer.enabled = true;
            }

            // Worked timeline: lifetime 16, fade 3 and dryFraction 0.5 give 13 s visible, made of
            // 6.5 s of drying and 6.5 s holding the dried color, followed by 3 s of fading.
            float visibleDuration = Mathf.Max(0f, lifetimeSeconds - fadeDurationSeconds);
            float dryDuration = visibleDuration * dryFraction;
            // settledColor carries the last drying color into the fade, so the puddle fades out
            // from its dried shade. When there is no drying, it fades from the fresh color.
            Color settledColor = baseColor;

            // La sangre se oscurece hacia el color seco durante su vida visible.
            if (dryDuration > 0f)
            {
                float elapsedDrying = 0f;
                while (elapsedDrying < dryDuration)
                {
                    elapsedDrying += Time.deltaTime;
                    // The clamp keeps the last frame from blending past driedColor when its
                    // deltaTime overshoots dryDuration.
                    float progress = Mathf.Clamp01(elapsedDrying / dryDuration);
                    settledColor = Color.Lerp(baseColor, driedColor, Mathf.SmoothStep(
                                                  0f, 1f, progress));
                    spriteRenderer.color = settledColor;
                    yield return null;
                }
            }

            float remainingVisibleTime = visibleDuration - dryDuration;
            if (remainingVisibleTime > 0f)
            {
                yield return new WaitForSeconds(remainingVisibleTime);
            }

            float elapsed = 0f;
            // With fadeDurationSeconds at zero this loop never runs, and the object is destroyed
            // right after the hold.
            while (elapsed < fadeDurationSeconds)
            {
                elapsed += Time.deltaTime;
                float progress = fadeDurationSeconds <= 0f ? 1f : Mathf.Clamp01(elapsed / fadeDurationSeconds);
                Color faded = settledColor;
                // Only alpha is scaled, from the settled alpha down to zero; RGB keeps the settled
                // color.
                faded.a *= 1f - progress;
                spriteRenderer.color = faded;
                yield return null;
            }

            // Destroys the whole GameObject, not just this component.
            Destroy(gameObject);
        }

        private void StopLifetimeRoutine()
        {
            if (lifetimeRoutine == null)
            {
                return;
            }

            StopCoroutine(lifetimeRoutine);
            // Clearing the handle lets StopLifetimeRoutine be called more than once, as it is from
            // both OnDisable and OnDestroy.
            lifetimeRoutine = null;
        }

        private static Sprite GetFallbackSprite()
        {
            if (fallbackSprite != null)
            {
                return fallbackSprite;
            }

            // The texture is 48x48 RGBA with no mipmaps. Clamp wrapping keeps bilinear filtering
            // from pulling opaque pixels across the transparent border.
            var texture = new Texture2D(FallbackTextureSize, FallbackTextureSize, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Vector2 center = new Vector2((FallbackTextureSize - 1) * 0.5f, (FallbackTextureSize - 1) * 0.5f);
            for (int y = 0; y < FallbackTextureSize; y++)
            {
                for (int x = 0; x < FallbackTextureSize; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center) / 24f;
                    float noise = Mathf.Sin(x * 0.73f + y * 1.37f) * 0.08f;
                    // Distance is divided by 24, half the texture width. Alpha stays 1 while
                    // distance plus the sine ripple is at most 0.55 and reaches 0 at 0.83; e.g.
                    // distance 0.69 with no ripple gives (0.69-0.55)/0.28 = 0.5 before smoothing.
                    float alpha = 1f - Mathf.Clamp01((distance + noise - 0.55f) / 0.28f);
                    float eased = Mathf.SmoothStep(0f, 1f, alpha);
                    // Pixels are white, so the renderer's color decides the tint.
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, eased));
                }
            }

            texture.Apply();
            // Pixels-per-unit equals the texture size, so the sprite is one world unit across and
            // pivoted at its center.
            fallbackSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, FallbackTextureSize, FallbackTextureSize),
                new Vector2(0.5f, 0.5f),
                FallbackTextureSize);
            fallbackSprite.name = "Runtime Blood Ground Decal";
            return fallbackSprite;
        }
    }
}
