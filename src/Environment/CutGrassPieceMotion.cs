/*
 * Animates one sprite piece after a slash. Initialize captures the current transform and builds a
 * two-phase path. Update then eases the piece out to a raised hang point and drops it while it
 * spins and, optionally, fades. Destroy removes the object once both phases have had time to
 * finish, and nothing moves until Initialize has run.
 */
using UnityEngine;

namespace TopDown.Environment
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class CutGrassPieceMotion : MonoBehaviour
    {
        SpriteRenderer spriteRenderer;
        Vector3 startPosition;
        Vector3 hangPosition;
        Vector3 endPosition;
        Quaternion startRotation;
        float spinAngle;
        Color startColor;
        /// <summary>
        /// These are defaults only; Initialize overwrites both durations.
        /// </summary>
        float hangDuration = 0.12f;
        float fallDuration = 0.45f;
        bool fadeOut = true;
        float elapsed;
        bool isInitialized;

        void Awake()
        {
            TryGetComponent(out spriteRenderer);
        }

        public void Initialize(
            Vector2 slashDirection,
            float launchDistance,
            float liftHeight,
            float fallDistance,
            float spinDegrees,
            float newHangDuration,
            float newFallDuration,
            bool shouldFadeOut)
        {
            if (spriteRenderer == null)
            {
                TryGetComponent(out spriteRenderer);
            }

            // A zero-length slash direction falls back to straight up, so the launch offset and
            // the spin sign stay defined.
            Vector2 safeDirection = Mathf.Approximately(slashDirection.sqrMagnitude, 0f)
                ? Vector2.up
                : slashDirection.normalized;

            startPosition = transform.position;
            // Example: start (0,0,0), direction (1,0), launchDistance 0.5 and liftHeight 0.3 give
            // hang (0.5,0.3,0); fallDistance 1 then gives end (0.5,-0.7,0).
            hangPosition = startPosition + (Vector3)(safeDirection * launchDistance) + Vector3.up * liftHeight;
            endPosition = hangPosition + Vector3.down * fallDistance;
            startRotation = transform.rotation;
            // Mathf.Sign returns 1 for zero, and the 0.01 bias keeps a purely vertical slash
            // spinning positive; direction (-1,0) with 90 degrees gives -90.
            spinAngle = spinDegrees * Mathf.Sign(safeDirection.x + 0.01f);
            startColor = spriteRenderer != null ? spriteRenderer.color : Color.white;
            // The 0.01 floor keeps the progress divisions in Update from dividing by zero.
            hangDuration = Mathf.Max(0.01f, newHangDuration);
            fallDuration = Mathf.Max(0.01f, newFallDuration);
            fadeOut = shouldFadeOut;
            elapsed = 0f;
            isInitialized = true;

            // Example: 0.12 + 0.45 + 0.05 gives a lifetime of 0.62 seconds, leaving a short margin
            // after the fall completes.
            Destroy(gameObject, hangDuration + fallDuration + 0.05f);
        }

        void Update()
        {
            if (!isInitialized)
            {
                return;
            }

            elapsed += Time.deltaTime;

            // The hang phase only moves the piece; rotation and alpha stay untouched until the
            // fall begins.
            if (elapsed <= hangDuration)
            {
                float hangProgress = Mathf.Clamp01(elapsed / hangDuration);
                transform.position = Vector3.Lerp(startPosition, hangPosition, Mathf.SmoothStep(0f, 1f, hangProgress));
                return;
            }

            float fallElapsed = elapsed - hangDuration;
            float fallProgress = Mathf.Clamp01(fallElapsed / fallDuration);
            float easedFallProgress = Mathf.SmoothStep(0f, 1f, fallProgress);
            transform.position = Vector3.Lerp(hangPosition, endPosition, easedFallProgress);
            // The angle is eased itself, not slerped, so a spin past 180 degrees turns the whole way.
            transform.rotation = startRotation * Quaternion.Euler(0f, 0f, spinAngle * easedFallProgress);

            if (fadeOut && spriteRenderer != null)
            {
                // Starting from the captured color keeps RGB fixed and fades only alpha toward
                // zero.
                Color color = startColor;
                color.a = Mathf.Lerp(startColor.a, 0f, easedFallProgress);
                spriteRenderer.color = color;
            }
        }
    }
}
