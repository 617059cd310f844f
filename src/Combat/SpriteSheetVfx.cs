using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Self-terminating sprite-sheet VFX. Cycles through a Sprite[] at a
    /// configurable frame rate and destroys its GameObject when the sheet
    /// runs out (or loops forever when <see cref="loop"/> is true).
    ///
    /// Used for hit slashes, blood splats, and any other one-shot visual
    /// effect that doesn't need a full particle system. Plays on either
    /// real or scaled time — useful for combat VFX that should freeze with
    /// hit-stop so the impact frame stays visible.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class SpriteSheetVfx : MonoBehaviour
    {
        [SerializeField] private Sprite[] frames;
        [SerializeField] private float framesPerSecond = 16f;
        [Tooltip("Play at real time so hit-stop / slow-motion doesn't freeze the splat. Leave off to make VFX respect slow-mo.")]
        [SerializeField] private bool useUnscaledTime = true;
        [Tooltip("Randomly mirror horizontally on spawn for cheap variety between instances.")]
        [SerializeField] private bool randomFlipX = true;
        [SerializeField] private bool loop;

        private SpriteRenderer spriteRenderer;
        private PooledVfxHandle poolHandle;
        private bool poolHandleResolved;
        private float frameTimer;
        private int frameIndex;
        private bool finished;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        private void OnEnable()
        {
            // Reset here so a pooled instance replays from the first frame each time it is
            // enabled.
            frameIndex = 0;
            frameTimer = 0f;
            finished = false;

            if (randomFlipX && spriteRenderer != null)
            {
                spriteRenderer.flipX = Random.value < 0.5f;
            }

            if (spriteRenderer != null && frames != null && frames.Length > 0)
            {
                spriteRenderer.sprite = frames[0];
            }
        }

        private void Update()
        {
            if (finished) return;
            // Missing or empty frames end the effect at once instead of indexing into nothing.
            if (frames == null || frames.Length == 0 || spriteRenderer == null)
            {
                Finish();
                return;
            }

            // A zero or negative rate would stall forever and never finish, so it is clamped to a
            // tiny positive value.
            float fps = Mathf.Max(0.01f, framesPerSecond);
            float delta = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            frameTimer += delta * fps;

            // Whole frames due this tick. At 16 fps, a 0.2 s hitch adds 3.2, so three frames are
            // skipped and 0.2 carries over to keep timing steady.
            int framesToAdvance = Mathf.FloorToInt(frameTimer);
            if (framesToAdvance <= 0) return;

            frameTimer -= framesToAdvance;
            frameIndex += framesToAdvance;

            if (frameIndex >= frames.Length)
            {
                if (loop)
                {
                    // Wraps overshoot so catch-up frames stay in order. With 6 frames, index 8
                    // becomes 2.
                    frameIndex %= frames.Length;
                }
                else
                {
                    // A large step can overshoot the end, so the last frame is shown rather than
                    // skipped.
                    spriteRenderer.sprite = frames[frames.Length - 1];
                    Finish();
                    return;
                }
            }

            spriteRenderer.sprite = frames[frameIndex];
        }

        private void Finish()
        {
            if (finished) return;
            finished = true;

            // The lookup runs once and is cached across pooled reuse. The flag tells "no handle"
            // apart from "not looked up yet".
            if (!poolHandleResolved)
            {
                TryGetComponent(out poolHandle);
                poolHandleResolved = true;
            }

            if (poolHandle != null && poolHandle.IsPooled)
            {
                VfxPool.Despawn(poolHandle);
                return;
            }

            Destroy(gameObject);
        }
    }
}
