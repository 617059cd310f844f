/*
 * A turret faces its target, which is the override or the object carrying playerTag, looked up
 * again while missing. When the target is within shootRange and the cooldown has passed, it runs
 * FireRoutine: the cooldown is set, an optional colour and VFX tell plays for tellDuration, and
 * then a shuriken is launched toward the target's position at that moment. The turret can be
 * destroyed through TakeHit or through the Died event of a OneHitHealth on the same object, and a
 * shared flag plays the destruction feedback at most once. A coroutine handle is kept only while a
 * tell is pending, and disabling or destroying the turret stops that coroutine and restores the
 * tell colour.
 */
using System.Collections;
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Enemies
{
    public class EnemyTurretShooter : MonoBehaviour, IDamageable
    {
        [Header("Targeting")]
        [SerializeField] private Transform targetOverride;
        [SerializeField] private string playerTag = "Player";
        /// <summary>
        /// Range is checked only when a shot starts, so a target that leaves range during the tell
        /// is still shot at.
        /// </summary>
        [SerializeField] private float shootRange = 8f;
        [SerializeField] private float rotationOffsetDegrees;
        [SerializeField] private bool rotateTowardsTarget = true;

        [Header("Shooting")]
        [SerializeField] private ShurikenProjectile projectilePrefab;
        [SerializeField] private Transform projectileSpawnPoint;
        [SerializeField] private LayerMask projectileHitLayers;
        [SerializeField] private float shotCooldown = 1.35f;
        /// <summary>
        /// Zero or less skips the tell, and the projectile fires in the same frame the shot starts.
        /// </summary>
        [SerializeField] private float tellDuration = 0.2f;

        [Header("Tell Visual")]
        [SerializeField] private SpriteRenderer tellRenderer;
        [SerializeField] private Color tellColor = new Color(1f, 0.4f, 0.4f, 1f);
        [SerializeField] private bool restoreOriginalColorAfterTell = true;

        [SerializeField] private GameObject tellVfxPrefab;
        [SerializeField] private Transform tellVfxSpawnPoint;
        [SerializeField] private float tellVfxLifetime = 0.5f;
        [SerializeField] private bool alignTellVfxToTarget = true;

        [Header("Durability")]
        [SerializeField] private bool indestructible;
        [SerializeField] private bool disableInsteadOfDestroyOnHit;

        [Header("Death Feedback")]
        [SerializeField] private GameObject deathVfxPrefab;
        [SerializeField] private float deathVfxLifetime = 1.25f;
        [SerializeField] private AudioCue deathCue;
        [SerializeField] private float deathShakeDuration = 0.18f;
        [SerializeField] private float deathShakeMagnitude = 0.14f;
        [SerializeField] private float deathHitStopDuration;
        [SerializeField] private float deathHitStopTimeScale = 1f;

        private Transform targetTransform;
        private OneHitHealth linkedOneHitHealth;
        private Coroutine fireRoutine;
        private float nextShotTime;
        /// <summary>
        /// Captured once in Awake and restored after each tell when restoring is enabled.
        /// </summary>
        private Color originalTellColor = Color.white;
        private bool hasOriginalTellColor;
        private bool hasPlayedDestructionFeedback;

        public bool CanBeDestroyedByHit => !indestructible;

        private void Awake()
        {
            // Optional: without a OneHitHealth, only TakeHit leads to destruction.
            TryGetComponent(out linkedOneHitHealth);

            if (tellRenderer == null)
            {
                TryGetComponent(out tellRenderer);
            }

            if (tellRenderer != null)
            {
                originalTellColor = tellRenderer.color;
                hasOriginalTellColor = true;
            }
        }

        private void OnEnable()
        {
            if (linkedOneHitHealth != null)
            {
                // Subscribed on enable, and unsubscribed in both OnDisable and OnDestroy so a
                // disabled turret gets no Died calls.
                linkedOneHitHealth.Died += OnLinkedOneHitHealthDied;
            }
        }

        private void Start()
        {
            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private void Update()
        {
            EnsureTargetReference();
            UpdateRotation();

            // A shot starts only when no tell is pending, the cooldown has passed and a target
            // exists.
            if (fireRoutine != null || Time.time < nextShotTime || targetTransform == null)
            {
                return;
            }

            if (Vector2.Distance(transform.position, targetTransform.position) <= shootRange)
            {
                // Without a tell the routine fires and ends inside StartCoroutine, so no handle is
                // kept for it.
                Coroutine routine = StartCoroutine(FireRoutine());
                fireRoutine = tellDuration > 0f ? routine : null;
            }
        }

        public void TakeHit()
        {
            if (indestructible)
            {
                return;
            }

            // Feedback runs before the object is deactivated or destroyed, so it uses the turret's
            // current position.
            PlayDestructionFeedback(spawnVfx: true);

            if (disableInsteadOfDestroyOnHit)
            {
                // Deactivating triggers OnDisable, which stops any pending shot. The feedback flag
                // stays set, so a re-enabled turret will not play its death feedback again.
                gameObject.SetActive(false);
                return;
            }

            Destroy(gameObject);
        }

        private void OnLinkedOneHitHealthDied(OneHitHealth health)
        {
            // On this path no death VFX is spawned; only the sound and the optional shake are
            // played.
            PlayDestructionFeedback(spawnVfx: false);
        }

        private void PlayDestructionFeedback(bool spawnVfx)
        {
            if (hasPlayedDestructionFeedback)
            {
                return;
            }

            hasPlayedDestructionFeedback = true;

            if (spawnVfx)
            {
                SpawnDeathVfx();
            }

            GameAudio.PlaySfx(deathCue, transform.position);

            // Hit-stop values are sent only together with the shake, so a hit-stop duration alone
            // has no effect when either shake value is zero.
            if (deathShakeDuration > 0f && deathShakeMagnitude > 0f)
            {
                CombatImpactFeedback.Raise(ShakeAction.TurretDestroyed, new CombatImpactFeedback.Request(
                    deathHitStopDuration,
                    deathHitStopTimeScale,
                    deathShakeDuration,
                    deathShakeMagnitude));
            }
        }

        private void SpawnDeathVfx()
        {
            if (deathVfxPrefab == null)
            {
                return;
            }

            var deathVfx = Instantiate(deathVfxPrefab, transform.position, Quaternion.identity);
            Destroy(deathVfx, deathVfxLifetime);
        }

        private IEnumerator FireRoutine()
        {
            // The cooldown counts from the start of the routine, so the tell falls inside it. With
            // 1.35 s of cooldown and a 0.2 s tell, shots start 1.35 s apart.
            nextShotTime = Time.time + shotCooldown;

            if (tellDuration > 0f)
            {
                ApplyTellVisual(enabled: true);
                SpawnTellVfx();
                yield return new WaitForSeconds(tellDuration);
            }

            FireProjectile();
            ApplyTellVisual(enabled: false);
            // Clearing the handle lets Update start the next shot once the cooldown has passed.
            fireRoutine = null;
        }

        private void FireProjectile()
        {
            if (projectilePrefab == null)
            {
                return;
            }

            Vector2 spawnPosition = projectileSpawnPoint != null
                ? (Vector2)projectileSpawnPoint.position
                : (Vector2)transform.position;
            // Aims from the spawn point, not from the turret's centre, using the target's position
            // after the tell.
            Vector2 direction = GetCurrentTargetDirection(spawnPosition);
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                // Fires straight down when there is no target or the target sits on the spawn
                // point.
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            var projectile = Instantiate(projectilePrefab, spawnPosition, Quaternion.identity);
            projectile.Launch(direction, projectileHitLayers, transform);
        }

        private void UpdateRotation()
        {
            if (!rotateTowardsTarget || targetTransform == null)
            {
                return;
            }

            Vector2 direction = GetCurrentTargetDirection(transform.position);
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return;
            }

            // Atan2 gives 0° for a target to the right and 90° for one above. The offset is added
            // on top, so art that faces up needs −90 to point at the target.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + rotationOffsetDegrees;
            transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }

        private Vector2 GetCurrentTargetDirection(Vector2 origin)
        {
            if (targetTransform == null)
            {
                return Vector2.zero;
            }

            return (Vector2)targetTransform.position - origin;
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
                return;
            }

            if (restoreOriginalColorAfterTell && hasOriginalTellColor)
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

            // The tell VFX spawns at the tell point, else at the projectile point, else at the
            // turret's position.
            Transform selectedSpawnPoint = tellVfxSpawnPoint != null ? tellVfxSpawnPoint : projectileSpawnPoint;
            Vector3 spawnPosition = selectedSpawnPoint != null ? selectedSpawnPoint.position : transform.position;
            var tellVfx = Instantiate(tellVfxPrefab, spawnPosition, GetTellVfxRotation(spawnPosition));
            // A lifetime of zero or less leaves the tell VFX in the scene.
            if (tellVfxLifetime > 0f)
            {
                Destroy(tellVfx, tellVfxLifetime);
            }
        }

        private Quaternion GetTellVfxRotation(Vector3 spawnPosition)
        {
            if (!alignTellVfxToTarget || targetTransform == null)
            {
                return Quaternion.identity;
            }

            Vector2 direction = GetCurrentTargetDirection(spawnPosition);
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return Quaternion.identity;
            }

            // Unlike UpdateRotation, no rotationOffsetDegrees is applied here.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, 0f, angle);
        }

        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            // Called every Update, so a missing target is searched for by tag each frame until one
            // is found.
            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private Transform FindPlayerTransform()
        {
            // A blank tag disables the tag search, leaving only the override as a target.
            if (string.IsNullOrWhiteSpace(playerTag))
            {
                return null;
            }

            var player = GameObject.FindGameObjectWithTag(playerTag);
            return player != null ? player.transform : null;
        }

        private void StopFireRoutine()
        {
            if (fireRoutine == null)
            {
                return;
            }

            // Stopping here means FireProjectile never runs for this shot, while the cooldown set
            // at the routine's start still applies.
            StopCoroutine(fireRoutine);
            fireRoutine = null;
            ApplyTellVisual(enabled: false);
        }

        private void OnDisable()
        {
            if (linkedOneHitHealth != null)
            {
                linkedOneHitHealth.Died -= OnLinkedOneHitHealthDied;
            }

            StopFireRoutine();
        }

        private void OnDestroy()
        {
            if (linkedOneHitHealth != null)
            {
                linkedOneHitHealth.Died -= OnLinkedOneHitHealthDied;
            }

            StopFireRoutine();
        }
    }
}
