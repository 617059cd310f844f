/*
 * Keeps a persistent blood stain on a dismembered enemy's stump and drips blood from it at
 * randomized intervals. Configure sets everything up, and until it runs, LateUpdate does nothing
 * visible. Each frame the stain is re-placed to match the body sprite's facing, sorting and
 * visibility. Drips stop while the enemy's health reports it dead. Both sprites are generated
 * procedurally once and cached in static fields shared by every instance.
 */
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Enemies
{
    // ─────────────────────────────────────────────────────────
    // ArmStumpBleed
    // Muñón del enemigo tras desmembrarlo:
    // mancha de sangre que persiste sobre el cuerpo
    // (no un splatter efímero) + goteo periódico desde el muñón.
    // La mancha vive como hijo de este objeto y se destruye con él.
    // ─────────────────────────────────────────────────────────
    public class ArmStumpBleed : MonoBehaviour
    {
        /// <summary>
        /// Shared cache: the first call builds the stain shape at random, and every later stump
        /// reuses that same shape.
        /// </summary>
        static Sprite stainSprite;
        static Sprite dropletSprite;

        SpriteRenderer bodyRenderer;
        SpriteRenderer stainRenderer;
        Transform stainTransform;
        EnemyHealth enemyHealth;

        /// <summary>
        /// Stain offset for an unflipped body. SyncWithBody mirrors its x when the body faces left.
        /// </summary>
        Vector2 localOffset;
        Color dripColor;
        float dripInterval = 0.35f;
        /// <summary>
        /// Counts up toward dripInterval, and can be negative after a drip to add a random delay.
        /// </summary>
        float dripTimer;

        public void Configure(
            SpriteRenderer body,
            Vector2 stainOffset,
            float stainRotationDegrees,
            Color stainColor,
            float stainScale,
            Color bloodDripColor,
            float bloodDripInterval)
        {
            bodyRenderer = body;
            localOffset = stainOffset;
            dripColor = bloodDripColor;
            // Clamped so a zero or negative interval cannot spawn a droplet every frame.
            dripInterval = Mathf.Max(0.05f, bloodDripInterval);
            // Without an EnemyHealth on this object the field stays null, and the stump drips
            // forever.
            TryGetComponent<EnemyHealth>(out enemyHealth);

            GameObject stainObject = new GameObject("Arm Stump Stain");
            stainTransform = stainObject.transform;
            stainTransform.SetParent(transform, false);
            // A floor of 0.05 keeps a zero or negative scale from collapsing or inverting the
            // stain. At scale 1 the 8-pixel sprite at 32 pixels per unit spans 0.25 units.
            stainTransform.localScale = Vector3.one * Mathf.Max(0.05f, stainScale);
            stainTransform.localRotation = Quaternion.Euler(0f, 0f, stainRotationDegrees);

            stainRenderer = stainObject.AddComponent<SpriteRenderer>();
            stainRenderer.sprite = GetStainSprite();
            stainRenderer.color = stainColor;

            // Applied right away so the stain is placed correctly before the first LateUpdate.
            SyncWithBody();
        }

        void LateUpdate()
        {
            // Runs before the death check, so the stain keeps tracking the body after death even
            // though dripping stops.
            SyncWithBody();

            if (enemyHealth != null && enemyHealth.IsDead)
            {
                return;
            }

            dripTimer += Time.deltaTime;

            // If Configure never ran, the timer still fires, but SpawnDripDroplet returns early
            // because stainTransform is null.
            if (dripTimer >= dripInterval)
            {
                // Timer menor que cero = retraso aleatorio antes de la siguiente gota.
                dripTimer = -Random.Range(0f, dripInterval * 0.6f);
                // With an interval of 0.35, the reset value lies in (-0.21, 0], so the next drip
                // comes after 0.35 to 0.56 seconds.
                SpawnDripDroplet();
            }
        }

        // Sigue la orientación del cuerpo: al mirar a la izquierda el muñón reflejado
        // también queda reflejado; la mancha acompaña su posición y el orden de render.
        void SyncWithBody()
        {
            if (stainTransform == null || bodyRenderer == null)
            {
                return;
            }

            bool flip = bodyRenderer.flipX;
            stainTransform.localPosition = new Vector3(
                flip ? -localOffset.x : localOffset.x,
                localOffset.y,
                0f);

            // Sorting order is body + 1 so the stain draws over the body. Droplets use + 2 to draw
            // over the stain.
            stainRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            stainRenderer.sortingOrder = bodyRenderer.sortingOrder + 1;
            // Hides the stain whenever the body sprite is disabled or inactive, so it never floats
            // alone.
            stainRenderer.enabled = bodyRenderer.enabled && bodyRenderer.gameObject.activeInHierarchy;
        }

        void SpawnDripDroplet()
        {
            if (stainTransform == null)
            {
                return;
            }

            // Jitters each droplet within 0.05 units of the stain's world position.
            Vector2 scatter = Random.insideUnitCircle * 0.05f;
            // Created with no parent at a world position, so later enemy movement does not carry
            // the droplet along.
            GameObject dropletObject = new GameObject("Stump Drip")
            {
                transform =
                {
                    position = (Vector2)stainTransform.position + scatter,
                    localScale = Vector3.one * Random.Range(0.6f, 1.2f)
                }
            };

            SpriteRenderer dropletRenderer = dropletObject.AddComponent<SpriteRenderer>();
            dropletRenderer.sprite = GetDropletSprite();
            dropletRenderer.color = dripColor;

            // Without a body renderer the droplet keeps default sorting.
            if (bodyRenderer != null)
            {
                dropletRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
                dropletRenderer.sortingOrder = bodyRenderer.sortingOrder + 2;
            }

            BloodTrailDroplet droplet = dropletObject.AddComponent<BloodTrailDroplet>();
            // Passes a random value in 0.35–0.6 and a vector pointing mostly downward, with a
            // small random sideways part.
            droplet.Configure(
                Random.Range(0.35f, 0.6f),
                Vector2.down * Random.Range(0.9f, 1.6f) + Vector2.right * Random.Range(-0.15f, 0.15f));
        }

        void OnDestroy()
        {
            if (stainTransform != null)
            {
                Destroy(stainTransform.gameObject);
            }
        }

        // Mancha blanca de borde irregular; el color lo aplica el SpriteRenderer.
        static Sprite GetStainSprite()
        {
            if (stainSprite != null)
            {
                return stainSprite;
            }

            Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            Vector2 center = new Vector2(3.5f, 3.5f);

            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // Pixels are kept white when their distance from the center is at most 3.9
                    // minus a random 0–1.6. Pixel (3,3) at about 0.71 is always kept, and corner
                    // (0,0) at about 4.95 is always clear, so only the rim varies.
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    float noise = Random.value * 1.6f;
                    bool inside = distance <= 3.5f + 0.4f - noise;
                    texture.SetPixel(x, y, inside ? Color.white : Color.clear);
                }
            }

            // The sprite is white and gets tinted through the renderer color, so one texture
            // serves any stain color.
            texture.Apply(false, false);
            stainSprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 32f);
            return stainSprite;
        }

        // Gota chica para el goteo continuo.
        static Sprite GetDropletSprite()
        {
            if (dropletSprite != null)
            {
                return dropletSprite;
            }

            Texture2D texture = new Texture2D(3, 3, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            for (int y = 0; y < 3; y++)
            {
                for (int x = 0; x < 3; x++)
                {
                    // Clearing the four corners of the 3×3 grid leaves a plus-shaped droplet.
                    bool isCorner = (x == 0 || x == 2) && (y == 0 || y == 2);
                    texture.SetPixel(x, y, isCorner ? Color.clear : Color.white);
                }
            }

            texture.Apply(false, false);
            dropletSprite = Sprite.Create(texture, new Rect(0f, 0f, 3f, 3f), new Vector2(0.5f, 0.5f), 32f);
            return dropletSprite;
        }
    }
}
