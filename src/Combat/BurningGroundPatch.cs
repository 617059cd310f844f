/*
 * A damage-over-time area: Spawn builds a new object at a point, clamps the settings, and attaches
 * either the given VFX prefab or a generated orange glow. Each frame Update ages the patch and
 * fades the glow; once per tick interval it runs one overlap query that damages each living enemy
 * inside the radius once. When the duration runs out the object destroys itself.
 */
using UnityEngine;

namespace TopDown.Combat
{
    public class BurningGroundPatch : MonoBehaviour
    {
        /// <summary>
        /// Every patch shares this buffer and reuses it each tick to avoid allocating; if more than
        /// 16 colliders overlap the circle, only the first 16 are reported.
        /// </summary>
        private static readonly Collider2D[] OverlapResults = new Collider2D[16];
        private static Sprite cachedCircleSprite;

        /// <summary>
        /// Holds the entity ids already hit in the current tick, so an enemy with several colliders
        /// in the circle takes damage only once.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<EntityId> damagedThisTick = new();
        private float radius = 0.9f;
        private float duration = 3f;
        private float tickInterval = 0.5f;
        private int damagePerTick = 1;
        private LayerMask enemyLayers;

        private float elapsed;
        private float nextTickTime;
        private SpriteRenderer fallbackGlow;

        /// <summary>
        /// The clamps handle zero or negative input: the radius is at least 0.1, the duration 0.25
        /// s, the interval 0.1 s and the damage 1.
        /// </summary>
        public static BurningGroundPatch Spawn(Vector2 position, float radius, float duration, float tickInterval, int damagePerTick, LayerMask enemyLayers, GameObject vfxPrefab)
        {
            GameObject patchObject = new GameObject("Burning Ground");
            patchObject.transform.position = position;
            BurningGroundPatch patch = patchObject.AddComponent<BurningGroundPatch>();
            patch.radius = Mathf.Max(0.1f, radius);
            patch.duration = Mathf.Max(0.25f, duration);
            patch.tickInterval = Mathf.Max(0.1f, tickInterval);
            patch.damagePerTick = Mathf.Max(1, damagePerTick);
            patch.enemyLayers = enemyLayers;

            if (vfxPrefab != null)
            {
                GameObject vfxObject = Object.Instantiate(vfxPrefab, patchObject.transform);
                vfxObject.transform.localPosition = Vector3.zero;
            }
            else
            {
                patch.CreateFallbackGlow();
            }

            return patch;
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            if (elapsed >= duration)
            {
                Destroy(gameObject);
                return;
            }

            if (fallbackGlow != null)
            {
                // The glow dims linearly with remaining life while the flicker swings between 0.85
                // and 1.15; halfway through a 3 s patch, alpha sits between 0.17 and 0.23.
                float remaining = 1f - (elapsed / duration);
                float flicker = 0.85f + Mathf.PingPong(Time.time * 6f, 0.3f);
                Color glow = fallbackGlow.color;
                glow.a = 0.4f * remaining * flicker;
                fallbackGlow.color = glow;
            }

            // nextTickTime starts at zero, so the first tick fires on the first frame; a 0.5 s
            // interval and a 3 s duration give about six ticks.
            if (Time.time < nextTickTime)
            {
                return;
            }

            nextTickTime = Time.time + tickInterval;
            DamageTick();
        }

        private void DamageTick()
        {
            damagedThisTick.Clear();

            int count = Physics2D.OverlapCircleNonAlloc(transform.position, radius, OverlapResults, enemyLayers);
            for (int i = 0; i < count; i++)
            {
                Collider2D hit = OverlapResults[i];
                if (hit == null)
                {
                    continue;
                }

                // Colliders can sit on child objects, so the health component is looked up through
                // the parents, and dead enemies are skipped.
                TopDown.Enemies.EnemyHealth enemyHealth = hit.GetComponentInParent<TopDown.Enemies.EnemyHealth>();
                if (enemyHealth == null || enemyHealth.IsDead)
                {
                    continue;
                }

                if (!damagedThisTick.Add(enemyHealth.transform.GetEntityId()))
                {
                    continue;
                }

                enemyHealth.ApplyDamage(damagePerTick);
            }
        }

        private void CreateFallbackGlow()
        {
            // When no VFX prefab is assigned, paint a soft fading-edge ground glow so the burning area stays readable.
            GameObject glowObject = new GameObject("Glow");
            glowObject.transform.SetParent(transform, false);
            // The generated sprite is one unit wide (32 pixels at 32 per unit), so scaling it by
            // twice the radius makes the glow match the damage circle.
            glowObject.transform.localScale = Vector3.one * (radius * 2f);
            fallbackGlow = glowObject.AddComponent<SpriteRenderer>();
            fallbackGlow.sprite = CreateSoftCircleSprite();
            fallbackGlow.color = new Color(1f, 0.45f, 0.1f, 0.4f);
            fallbackGlow.sortingOrder = 4;
        }

        private static Sprite CreateSoftCircleSprite()
        {
            // The texture is built once and cached in a static field, so every fallback glow
            // shares one sprite.
            if (cachedCircleSprite != null)
            {
                return cachedCircleSprite;
            }

            const int size = 32;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(half, half)) / half;
                    // Alpha is the squared falloff from the centre: 1 at the middle, 0 at the rim,
                    // and 0.25 at half the radius, which gives the circle a soft edge.
                    float alpha = Mathf.Clamp01(1f - distance);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
                }
            }

            texture.Apply(false, false);
            cachedCircleSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return cachedCircleSprite;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.4f, 0.1f, 0.6f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
