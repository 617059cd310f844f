/*
 * Moves a Rigidbody2D enemy to keep its distance to a target within a band, strafing sideways
 * while bobbing a visual and firing ShurikenProjectile shots. The target is the override transform
 * or an object found by the player tag, and the lookup repeats each Update while none is held.
 * Update handles facing, hover and starting shots. FixedUpdate moves the body with MovePosition
 * along a radial-plus-strafe direction, optionally adjusted by EnemyObstacleAvoidance2D. Each shot
 * runs in a coroutine that shows the tell color and VFX for tellDuration, then fires and restores
 * the color. Disabling or destroying the enemy stops a pending tell and restores the color.
 */
using System.Collections;
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Enemies
{
    // Simple ghost-type enemy that orbits around the player and shoots at them.
    // The player can counter the ghost projectiles with the existing sword parry.
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemyGhostShooter : MonoBehaviour
    {
        /// <summary>
        /// An empty or whitespace tag disables the lookup, leaving only targetOverride.
        /// </summary>
        [SerializeField]
        private string playerTag = "Player";

        [Header("Targeting")]
        [SerializeField]
        private Transform targetOverride;

        /// <summary>
        /// The band is clamped in GetRadialMovementDirection: the minimum is at least 0.05, and the
        /// maximum at least minimum + 0.05. For example, min 5 and max 4 become 5 and 5.05.
        /// </summary>
        [SerializeField]
        private float minimumOrbitDistance = 3.5f;

        [SerializeField]
        private float maximumOrbitDistance = 5.5f;

        [SerializeField]
        private float moveSpeed = 2.8f;

        /// <summary>
        /// Weights the sideways push against the radial one before normalizing. Outside the band,
        /// 0.65 bends the path about 33° off the radial line. Inside the band only strafe remains,
        /// so the value does not change speed there.
        /// </summary>
        [SerializeField]
        private float orbitStrength = 0.65f;

        [SerializeField]
        private float strafeDirectionChangeInterval = 1.4f;

        [SerializeField]
        private float shootRange = 6f;

        [Header("Hover")]
        [SerializeField]
        private Transform hoverVisual;

        [SerializeField]
        private float hoverAmplitude = 0.08f;

        [SerializeField]
        private float hoverFrequency = 1.8f;

        [Header("Facing")]
        [SerializeField]
        private SpriteRenderer facingRenderer;

        [SerializeField]
        private bool flipWhenTargetIsLeft = true;

        [Header("Shooting")]
        [SerializeField]
        private ShurikenProjectile projectilePrefab;

        [SerializeField]
        private Transform projectileSpawnPoint;

        [SerializeField]
        private LayerMask projectileHitLayers;

        [SerializeField]
        private float shotCooldown = 1.1f;

        /// <summary>
        /// Example: 1.1 ± 0.15 gives a 0.95–1.25 s wait, floored at 0.05.
        /// </summary>
        [SerializeField]
        private float randomShotJitter = 0.15f;

        // Shoot tell: a short pre-fire glow gives the player time to
        // react (or to commit to a parry). The original color is restored
        // once the tell ends.

        [Header("Shoot Tell")]
        [SerializeField]
        private float tellDuration = 0.25f;

        [SerializeField]
        private Color tellColor = new Color(0.35f, 0.9f, 1f, 1f);

        [SerializeField]
        private bool restoreOriginalColorAfterTell = true;

        [SerializeField]
        private SpriteRenderer tellRenderer;

        [SerializeField]
        private GameObject tellVfxPrefab;

        [SerializeField]
        private Transform tellVfxSpawnPoint;

        [SerializeField]
        private float tellVfxLifetime = 0.5f;

        [SerializeField]
        private bool alignTellVfxToTarget = true;

        private Rigidbody2D cachedRigidbody2D;
        private EnemyObstacleAvoidance2D obstacleAvoidance;
        private Transform targetTransform;
        /// <summary>
        /// Captured once in Awake; each bob is added to this base, so offsets never accumulate.
        /// </summary>
        private Vector3 hoverBaseLocalPosition;
        /// <summary>
        /// Non-null only while a tell is pending; TryStartShoot uses it to block overlapping shots.
        /// </summary>
        private Coroutine fireRoutine;
        private Color originalTellColor = Color.white;
        private float hoverPhase;
        private float nextShotTime;
        private float strafeSign = 1f;
        private float nextStrafeSwitchTime;
        /// <summary>
        /// Stays false when there is no tell renderer, and then no restore happens.
        /// </summary>
        private bool hasOriginalTellColor;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("EnemyGhostShooter requires a Rigidbody2D.", this);
            }

            TryGetComponent(out obstacleAvoidance);

            if (hoverVisual != null)
            {
                hoverBaseLocalPosition = hoverVisual.localPosition;
            }

            if (tellRenderer == null)
            {
                TryGetComponent(out tellRenderer);
            }

            // Fallback order for facing: the inspector value, then the tell renderer, then this
            // object's own SpriteRenderer.
            if (facingRenderer == null)
            {
                facingRenderer = tellRenderer;
            }

            if (facingRenderer == null)
            {
                TryGetComponent(out facingRenderer);
            }

            if (tellRenderer != null)
            {
                originalTellColor = tellRenderer.color;
                hasOriginalTellColor = true;
            }

            // A random phase per instance keeps several ghosts from bobbing in step.
            hoverPhase = Random.Range(0f, Mathf.PI * 2f);
            // The first strafe switch is scheduled here; FixedUpdate re-rolls it after that.
            nextStrafeSwitchTime = Time.time + strafeDirectionChangeInterval;
        }

        private void Start()
        {
            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private void Update()
        {
            EnsureTargetReference();
            UpdateFacing();
            UpdateHover();
            TryStartShoot();
        }

        private void FixedUpdate()
        {
            if (cachedRigidbody2D == null || targetTransform == null)
            {
                return;
            }

            Vector2 currentPosition = cachedRigidbody2D.position;
            Vector2 toTarget = (Vector2)targetTransform.position - currentPosition;
            float distance = toTarget.magnitude;
            // When the ghost sits exactly on the target, the direction is zero. Radial and strafe
            // both come out zero, so the zero check below skips movement.
            Vector2 toTargetDirection = Mathf.Approximately(distance, 0f) ? Vector2.zero : toTarget / distance;

            if (Time.time >= nextStrafeSwitchTime)
            {
                // The sign is re-rolled, not toggled, so it can stay the same for several
                // intervals.
                strafeSign = Random.value < 0.5f ? -1f : 1f;
                nextStrafeSwitchTime = Time.time + strafeDirectionChangeInterval;
            }

            Vector2 radialDirection = GetRadialMovementDirection(toTargetDirection, distance);
            Vector2 strafeDirection = GetStrafeDirection(toTargetDirection);
            Vector2 desiredDirection = radialDirection + strafeDirection * orbitStrength;

            if (Mathf.Approximately(desiredDirection.sqrMagnitude, 0f))
            {
                return;
            }

            desiredDirection = obstacleAvoidance != null
                ? obstacleAvoidance.GetAdjustedDirection(desiredDirection, currentPosition)
                : desiredDirection;
            // Normalizing after avoidance keeps the step length at moveSpeed whatever length the
            // adjusted vector has.
            desiredDirection.Normalize();

            // Example: moveSpeed 2.8 with a 0.02 s fixed step moves 0.056 units per step.
            cachedRigidbody2D.MovePosition(currentPosition + desiredDirection * (moveSpeed * Time.fixedDeltaTime));
        }

        private Vector2 GetRadialMovementDirection(Vector2 toTargetDirection, float distance)
        {
            float minimumDistance = Mathf.Max(0.05f, minimumOrbitDistance);
            float maximumDistance = Mathf.Max(minimumDistance + 0.05f, maximumOrbitDistance);

            if (distance > maximumDistance)
            {
                return toTargetDirection;
            }

            if (distance < minimumDistance)
            {
                return -toTargetDirection;
            }

            return Vector2.zero;
        }

        private Vector2 GetStrafeDirection(Vector2 toTargetDirection)
        {
            if (Mathf.Approximately(toTargetDirection.sqrMagnitude, 0f))
            {
                return Vector2.zero;
            }

            // Rotates 90° counter-clockwise, so (1, 0) becomes (0, 1). A strafeSign of -1 turns it
            // clockwise.
            return new Vector2(-toTargetDirection.y, toTargetDirection.x) * strafeSign;
        }

        private void TryStartShoot()
        {
            if (projectilePrefab == null || targetTransform == null || fireRoutine != null || Time.time < nextShotTime)
            {
                return;
            }

            Vector2 spawnPosition = projectileSpawnPoint != null ? projectileSpawnPoint.position : transform.position;
            Vector2 toTarget = (Vector2)targetTransform.position - spawnPosition;
            // Range is checked again at fire time. If the target leaves range during the tell, no
            // projectile is fired, but the cooldown is already spent.
            if (toTarget.magnitude > shootRange)
            {
                return;
            }

            // The cooldown counts from the tell's start, so the tell overlaps it instead of adding
            // to it.
            float cooldown = Mathf.Max(0.05f, shotCooldown + Random.Range(-randomShotJitter, randomShotJitter));
            nextShotTime = Time.time + cooldown;

            // Without a tell the routine fires and ends inside StartCoroutine, so no handle is
            // kept for it.
            Coroutine routine = StartCoroutine(FireRoutine());
            fireRoutine = tellDuration > 0f ? routine : null;
        }

        private IEnumerator FireRoutine()
        {
            if (tellDuration > 0f)
            {
                ApplyTellVisual(true);
                SpawnTellVfx();
                yield return new WaitForSeconds(tellDuration);
                ApplyTellVisual(false);
            }

            FireProjectile();
            // Clearing the handle lets TryStartShoot start the next shot once the cooldown has
            // passed.
            fireRoutine = null;
        }

        private void FireProjectile()
        {
            if (projectilePrefab == null || targetTransform == null)
            {
                return;
            }

            Vector2 spawnPosition = projectileSpawnPoint != null ? projectileSpawnPoint.position : transform.position;
            Vector2 toTarget = (Vector2)targetTransform.position - spawnPosition;

            if (toTarget.magnitude > shootRange)
            {
                return;
            }

            // Falls back to straight down when the spawn point sits on the target.
            Vector2 shotDirection = Mathf.Approximately(toTarget.sqrMagnitude, 0f) ? Vector2.down : toTarget.normalized;

            ShurikenProjectile projectile = Instantiate(projectilePrefab, spawnPosition, Quaternion.identity);
            projectile.Launch(shotDirection, projectileHitLayers, transform, -1f, false);
        }

        private void UpdateHover()
        {
            if (hoverVisual == null)
            {
                return;
            }

            // Example: amplitude 0.08 swings between -0.08 and 0.08. Frequency 1.8 rad/s gives a
            // period of about 3.49 s.
            float bobOffset = Mathf.Sin((Time.time + hoverPhase) * hoverFrequency) * hoverAmplitude;
            hoverVisual.localPosition = hoverBaseLocalPosition + Vector3.up * bobOffset;
        }

        private void UpdateFacing()
        {
            if (facingRenderer == null || targetTransform == null)
            {
                return;
            }

            bool targetIsLeft = targetTransform.position.x < transform.position.x;
            // Setting flipWhenTargetIsLeft to false inverts the result.
            facingRenderer.flipX = flipWhenTargetIsLeft ? targetIsLeft : !targetIsLeft;
        }

        private void ApplyTellVisual(bool enabled)
        {
            if (tellRenderer == null)
            {
                return;
            }

            if (enabled)
            {
                tellRenderer.color = tellColor;
            }
            else if (restoreOriginalColorAfterTell && hasOriginalTellColor)
            {
                tellRenderer.color = originalTellColor;
            }
        }

        private void SpawnTellVfx()
        {
            if (tellVfxPrefab == null)
            {
                return;
            }

            // Spawn point fallback order: the tell VFX point, then the projectile spawn point,
            // then this transform.
            Transform spawnTransformOverride = tellVfxSpawnPoint != null ? tellVfxSpawnPoint : projectileSpawnPoint;
            Vector3 spawnPosition = spawnTransformOverride != null ? spawnTransformOverride.position : transform.position;
            Quaternion spawnRotation = GetTellVfxRotation(spawnPosition);

            GameObject vfxInstance = Instantiate(tellVfxPrefab, spawnPosition, spawnRotation);
            // The VFX is destroyed after its lifetime, on its own schedule and independent of the
            // tell.
            Destroy(vfxInstance, tellVfxLifetime);
        }

        private Quaternion GetTellVfxRotation(Vector3 spawnPosition)
        {
            if (!alignTellVfxToTarget || targetTransform == null)
            {
                return Quaternion.identity;
            }

            Vector2 toTarget = (Vector2)targetTransform.position - (Vector2)spawnPosition;
            if (Mathf.Approximately(toTarget.sqrMagnitude, 0f))
            {
                return Quaternion.identity;
            }

            // Example: a target straight above gives Atan2(1, 0) = 90°.
            float angleDegrees = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, 0f, angleDegrees);
        }

        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private Transform FindPlayerTransform()
        {
            if (string.IsNullOrWhiteSpace(playerTag))
            {
                return null;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
            return playerObject != null ? playerObject.transform : null;
        }

        /// <summary>
        /// Restores the tell color when a shot is interrupted mid-tell. nextShotTime is left as it
        /// was.
        /// </summary>
        private void StopFireRoutine()
        {
            if (fireRoutine == null)
            {
                return;
            }

            StopCoroutine(fireRoutine);
            fireRoutine = null;
            ApplyTellVisual(false);
        }

        private void OnDisable()
        {
            StopFireRoutine();
        }

        /// <summary>
        /// After OnDisable has already run, this call finds no handle and returns.
        /// </summary>
        private void OnDestroy()
        {
            StopFireRoutine();
        }
    }
}
