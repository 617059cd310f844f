/*
 * Plays a one-time death finisher when a projectile lands the killing hit. TryPlay accepts only
 * the first call; it settles the knockback direction and the effect position, then starts a
 * coroutine. The coroutine disables the listed behaviours and colliders, slides the target along
 * the projectile direction, optionally hides the sprite, spawns a timed VFX instance and invokes
 * the caller's callback. Awake fills in references left empty in the inspector, so those fields
 * are ready before any TryPlay call.
 */
using System.Collections;
using UnityEngine;

namespace TopDown.Combat
{
    public class ShurikenFinisherDeathEffect : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private GameObject finisherVfxPrefab;
        [SerializeField] private float vfxLifetime = 1.25f;
        [SerializeField] private bool hideRendererOnPlay;
        [SerializeField] private bool spawnAtHitPoint = true;
        [SerializeField] private bool alignVfxToProjectileDirection = true;
        [SerializeField] private Rigidbody2D targetRigidbody;
        [SerializeField] private MonoBehaviour[] behavioursToDisable;
        [SerializeField] private Collider2D[] collidersToDisable;
        [SerializeField] private bool disableCollidersDuringEffect = true;
        [SerializeField] private float preVfxKnockbackDistance = 0.45f;
        [SerializeField] private float preVfxKnockbackDuration = 0.12f;

        /// <summary>
        /// Set on the first accepted TryPlay and never cleared here, so a target plays its finisher
        /// at most once.
        /// </summary>
        private bool hasPlayed;
        private Coroutine finisherRoutine;

        private void Awake()
        {
            if (targetRenderer == null)
            {
                TryGetComponent(out targetRenderer);
            }

            if (targetRigidbody == null)
            {
                TryGetComponent(out targetRigidbody);
            }

            // Falls back to every Collider2D on this object and its children when none were
            // assigned.
            if (collidersToDisable == null || collidersToDisable.Length == 0)
            {
                collidersToDisable = GetComponentsInChildren<Collider2D>();
            }
        }

        public bool TryPlay(Collider2D hitCollider, Vector2 projectileDirection, Vector3 projectilePosition)
        {
            return TryPlay(hitCollider, projectileDirection, projectilePosition, null);
        }

        /// <summary>
        /// Returns false on repeat calls, so callers can tell whether this call started the
        /// finisher.
        /// </summary>
        public bool TryPlay(Collider2D hitCollider, Vector2 projectileDirection, Vector3 projectilePosition, System.Action onFinished)
        {
            if (hasPlayed)
            {
                return false;
            }

            hasPlayed = true;

            // A zero-length direction cannot be normalized, so it becomes Vector2.right; later
            // steps always receive a unit vector.
            Vector2 direction = Mathf.Approximately(projectileDirection.sqrMagnitude, 0f)
                ? Vector2.right
                : projectileDirection.normalized;

            // The hit point is taken before the lock disables colliders. It is the point on the
            // struck collider nearest the projectile's position.
            Vector3 spawnPosition = spawnAtHitPoint && hitCollider != null
                ? (Vector3)hitCollider.ClosestPoint(projectilePosition)
                : transform.position;

            finisherRoutine = StartCoroutine(FinisherRoutine(direction, spawnPosition, onFinished));
            return true;
        }

        private IEnumerator FinisherRoutine(Vector2 projectileDirection, Vector3 spawnPosition, System.Action onFinished)
        {
            // Locking comes before the knockback so that disabled scripts and colliders cannot
            // fight the scripted movement.
            SetFinisherLockState(true);

            yield return KnockbackRoutine(projectileDirection);

            if (hideRendererOnPlay && targetRenderer != null)
            {
                targetRenderer.enabled = false;
            }

            SpawnFinisherVfx(spawnPosition, projectileDirection);
            // Runs only if the coroutine reaches its end, after the VFX has been spawned.
            onFinished?.Invoke();

            finisherRoutine = null;
        }

        private IEnumerator KnockbackRoutine(Vector2 direction)
        {
            // A zero duration would divide by zero below, and a zero distance would have no
            // visible effect, so either one skips the knockback.
            if (Mathf.Approximately(preVfxKnockbackDistance, 0f) || Mathf.Approximately(preVfxKnockbackDuration, 0f))
            {
                yield break;
            }

            if (targetRigidbody == null)
            {
                Vector3 startPosition = transform.position;
                Vector3 endPosition = startPosition + (Vector3)(direction * preVfxKnockbackDistance);
                float elapsed = 0f;

                // Per-frame eased slide. With duration 0.12 and elapsed 0.06, t is 0.5, SmoothStep
                // gives 0.5, and the target sits 0.225 units along the default 0.45.
                while (elapsed < preVfxKnockbackDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / preVfxKnockbackDuration);
                    transform.position = Vector3.Lerp(startPosition, endPosition, Mathf.SmoothStep(0f, 1f, t));
                    yield return null;
                }

                // Snaps exactly to the end, since the last frame's step may land slightly off it.
                transform.position = endPosition;
                yield break;
            }

            // Clears the existing velocity so it does not add drift on top of the scripted
            // MovePosition path.
            targetRigidbody.linearVelocity = Vector2.zero;
            Vector2 rigidbodyStart = targetRigidbody.position;
            Vector2 rigidbodyEnd = rigidbodyStart + (direction * preVfxKnockbackDistance);
            float fixedElapsed = 0f;

            // Advances in physics steps. With a 0.02 fixed step, a duration of 0.12 takes six
            // steps.
            while (fixedElapsed < preVfxKnockbackDuration)
            {
                fixedElapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(fixedElapsed / preVfxKnockbackDuration);
                targetRigidbody.MovePosition(Vector2.Lerp(rigidbodyStart, rigidbodyEnd, Mathf.SmoothStep(0f, 1f, t)));
                yield return new WaitForFixedUpdate();
            }

            targetRigidbody.MovePosition(rigidbodyEnd);
        }

        private void SetFinisherLockState(bool locked)
        {
            if (behavioursToDisable != null)
            {
                for (int i = 0; i < behavioursToDisable.Length; i++)
                {
                    if (behavioursToDisable[i] != null)
                    {
                        behavioursToDisable[i].enabled = !locked;
                    }
                }
            }

            // The behaviours are toggled whatever the flag, but colliders only when
            // disableCollidersDuringEffect is set. Null entries are skipped in both arrays.
            if (!disableCollidersDuringEffect || collidersToDisable == null)
            {
                return;
            }

            for (int i = 0; i < collidersToDisable.Length; i++)
            {
                if (collidersToDisable[i] != null)
                {
                    collidersToDisable[i].enabled = !locked;
                }
            }
        }

        private void SpawnFinisherVfx(Vector3 spawnPosition, Vector2 projectileDirection)
        {
            if (finisherVfxPrefab == null)
            {
                return;
            }

            Quaternion rotation = GetSpawnRotation(projectileDirection);
            GameObject instance = Instantiate(finisherVfxPrefab, spawnPosition, rotation);
            // Schedules the instance for destruction vfxLifetime seconds after spawning.
            Destroy(instance, vfxLifetime);
        }

        private Quaternion GetSpawnRotation(Vector2 projectileDirection)
        {
            if (!alignVfxToProjectileDirection || Mathf.Approximately(projectileDirection.sqrMagnitude, 0f))
            {
                return Quaternion.identity;
            }

            // Turns the direction into a Z rotation for the 2D view. For example, (0, 1) gives 90
            // degrees and (-1, 0) gives 180.
            float angle = Mathf.Atan2(projectileDirection.y, projectileDirection.x) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, 0f, angle);
        }

        private void OnDisable()
        {
            // Stopping the routine here skips the VFX and the callback. Because hasPlayed stays
            // true, TryPlay will not start the finisher again.
            if (finisherRoutine != null)
            {
                StopCoroutine(finisherRoutine);
                finisherRoutine = null;
            }
        }
    }
}
