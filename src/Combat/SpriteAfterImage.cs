/*
 * Leaves a trail of copies behind a sprite. While emitting, SpriteAfterImage copies the source
 * renderer into a new GameObject at a fixed interval, and each copy carries an AfterImageGhost
 * that fades its alpha to zero and then destroys it. The ghosts have no parent, so they stay where
 * they were captured while the source moves on.
 */
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Spawns fading sprite ghosts behind a moving source sprite while gameplay movement is active.
    /// </summary>
    public class SpriteAfterImage : MonoBehaviour
    {
        [SerializeField]
        private SpriteRenderer source;

        [Tooltip("Seconds between ghost snapshots while emitting.")]
        [SerializeField]
        private float spawnInterval = 0.045f;

        [Tooltip("How long each ghost takes to fade out.")]
        [SerializeField]
        private float fadeDuration = 0.32f;

        [Tooltip("Tint applied to ghosts. Alpha is the starting opacity.")]
        [SerializeField]
        private Color tint = new Color(0.55f, 0.35f, 1f, 0.65f);

        [Tooltip("Render ghosts behind the live sprite (negative) or in front (positive).")]
        [SerializeField]
        private int sortingOrderOffset = -1;

        private bool isEmitting;
        private float spawnTimer;
        private MaterialPropertyBlock sourcePropertyBlock;

        public bool IsEmitting => isEmitting;

        private void Awake()
        {
            // When no renderer is assigned, falls back to one on this object, then to one in its
            // children.
            if (source == null && !TryGetComponent(out source))
            {
                source = GetComponentInChildren<SpriteRenderer>();
            }
        }

        public void SetEmitting(bool emitting)
        {
            // A ghost spawns at once and the timer restarts only on the change from not emitting
            // to emitting, so repeated SetEmitting(true) calls add no extra ghosts.
            if (emitting && !isEmitting)
            {
                spawnTimer = 0f;
                SpawnGhost();
            }

            isEmitting = emitting;
        }

        private void Update()
        {
            if (!isEmitting || source == null)
            {
                return;
            }

            spawnTimer += Time.deltaTime;
            // The interval is floored at 0.01 s. Resetting the timer to zero drops any overshoot,
            // so at most one ghost spawns per frame.
            if (spawnTimer >= Mathf.Max(0.01f, spawnInterval))
            {
                spawnTimer = 0f;
                SpawnGhost();
            }
        }

        private void SpawnGhost()
        {
            if (source == null || source.sprite == null)
            {
                return;
            }

            GameObject ghostObject = new GameObject($"{source.gameObject.name}_AfterImage");
            Transform ghostTransform = ghostObject.transform;
            ghostTransform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // The ghost has no parent, so the source's world scale becomes its local scale.
            ghostTransform.localScale = source.transform.lossyScale;

            SpriteRenderer ghostRenderer = ghostObject.AddComponent<SpriteRenderer>();
            ghostRenderer.sprite = source.sprite;
            ghostRenderer.flipX = source.flipX;
            ghostRenderer.flipY = source.flipY;
            ghostRenderer.sharedMaterial = source.sharedMaterial;
            ghostRenderer.sortingLayerID = source.sortingLayerID;
            ghostRenderer.sortingOrder = source.sortingOrder + sortingOrderOffset;
            ghostRenderer.color = tint;

            if (sourcePropertyBlock == null)
            {
                sourcePropertyBlock = new MaterialPropertyBlock();
            }

            // Per-renderer overrides on the source are copied only when the block holds any;
            // otherwise the ghost renders with the shared material alone.
            source.GetPropertyBlock(sourcePropertyBlock);
            if (!sourcePropertyBlock.isEmpty)
            {
                ghostRenderer.SetPropertyBlock(sourcePropertyBlock);
            }

            AfterImageGhost ghost = ghostObject.AddComponent<AfterImageGhost>();
            ghost.Initialize(tint, Mathf.Max(0.02f, fadeDuration));
        }
    }

    [RequireComponent(typeof(SpriteRenderer))]
    public class AfterImageGhost : MonoBehaviour
    {
        private SpriteRenderer ghostRenderer;
        private Color startColor;
        private float duration;
        private float elapsed;

        public void Initialize(Color color, float fadeDuration)
        {
            TryGetComponent(out ghostRenderer);
            startColor = color;
            duration = Mathf.Max(0.02f, fadeDuration);
            elapsed = 0f;
        }

        private void Update()
        {
            // Without a renderer there is nothing to fade, so the object is removed at once.
            if (ghostRenderer == null)
            {
                Destroy(gameObject);
                return;
            }

            // Fading uses unscaled time, so ghosts finish fading even while Time.timeScale is
            // zero, whereas spawning uses scaled time. With a starting alpha of 0.65 and a 0.32 s
            // fade, the alpha is 0.325 after 0.16 s.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            Color faded = startColor;
            faded.a = Mathf.Lerp(startColor.a, 0f, t);
            ghostRenderer.color = faded;

            if (t >= 1f)
            {
                Destroy(gameObject);
            }
        }
    }
}
