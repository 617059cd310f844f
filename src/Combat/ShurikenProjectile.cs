/*
 * Moves a thrown 2D projectile from launch to removal. Launch sets direction, speed, hit layers,
 * owner and a lifetime timer, and LateUpdate spins the sprite and pins its shadow. Each trigger
 * contact is tried in turn as a player perfect parry, then a shadow duelist parry unless the shot
 * is unblockable, then a damage hit, then a slashable prop hit. A landed hit either destroys the
 * projectile or embeds it in the host, where it rides along, sorts just above the host sprite and
 * fades out. The hasLaunched and isStuck flags decide which of these paths may run.
 */
using TopDown.Audio;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Environment;
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Both components are required because flight uses the body's velocity and hits arrive only
    /// through trigger callbacks on the collider.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(Collider2D))]
    public class ShurikenProjectile : MonoBehaviour, IParryableProjectile
    {
        /// <summary>
        /// Layers this projectile can hit. Launch overwrites it on every launch or deflect, and
        /// ResolveHitLayers may add the Obstacle layer when a contact is checked.
        /// </summary>
        [SerializeField] private LayerMask hittableLayers;
        [SerializeField] private GameObject impactVfxPrefab;
        [Tooltip("Same weapon impact cue as the slash (on top of EnemyHealth hitCue).")]
        [SerializeField] private AudioCue impactCue;
        /// <summary>
        /// Kept at a fixed world offset and upright by UpdateShadowTransform. Awake falls back to
        /// the first child when this is left empty. Once stuck, renderers on it sort one step below
        /// the host.
        /// </summary>
        [SerializeField] private Transform shadowTransform;
        /// <summary>
        /// Object rotated each frame while flying. Awake defaults it to this transform, in which
        /// case the shadow child turns with it and UpdateShadowTransform undoes that each frame
        /// when enabled.
        /// </summary>
        [SerializeField] private Transform spinTransform;
        /// <summary>
        /// Default flight speed in units per second; Launch uses it unless a positive speedOverride
        /// is passed.
        /// </summary>
        [SerializeField] private float speed = 14f;
        /// <summary>
        /// Seconds before an unstuck projectile destroys itself; the countdown restarts on each
        /// launch.
        /// </summary>
        [SerializeField] private float lifeSeconds = 1.5f;
        [SerializeField] private float impactVfxLifetime = 0.25f;
        [SerializeField] private bool emitFeedbackOnHit = true;
        [SerializeField] private float hitStopDuration = 0.015f;
        [SerializeField] private float hitStopTimeScale = 0.12f;
        [SerializeField] private float shakeDuration = 0.05f;
        [SerializeField] private float shakeMagnitude = 0.045f;
        [SerializeField] private bool keepShadowWorldOffset = true;
        /// <summary>
        /// Applied in world space as is, so the shadow stays at the same spot below the projectile
        /// whatever the projectile's rotation.
        /// </summary>
        [SerializeField] private Vector2 shadowWorldOffset = new(0f, -0.174f);
        [SerializeField] private bool keepShadowRotationUpright = true;

        [Header("Visual Rotation")]
        [SerializeField] private bool alignToTravelDirection = true;
        [SerializeField] private bool spinWhileFlying = true;
        [SerializeField] private float spinDegreesPerSecond = 720f;

        [Header("Y Sort")]
        [Tooltip("Off por defecto: en top-down el Y-sort mundial mete el shuriken detrás del suelo.")]
        [SerializeField] private bool enableYSort;
        [SerializeField] private YSortRenderer2D ySortRenderer;
        [Header("Embed On Hit")]
        [Tooltip("Si está activo, el shuriken se clava en enemigos/jugador/props un rato (salvo parry/bloqueo).")]
        [SerializeField] private bool stickOnHit = true;
        [Tooltip("Tiempo totalmente visible tras clavarse, antes del fade.")]
        [SerializeField, Min(0f)] private float stickDuration = 1.25f;
        [Tooltip("Fade-out al desaparecer una vez clavado.")]
        [SerializeField, Min(0.05f)] private float stickFadeOutDuration = 0.85f;
        [Tooltip("Cuánto se hunde el shuriken en la dirección de vuelo al clavarse.")]
        [SerializeField] private float embedDepth = 0.06f;
        [Tooltip("También detecta la layer Obstacle (props, paredes) aunque no esté en hittableLayers.")]
        [SerializeField] private bool alwaysIncludeObstacleLayer = true;
        [Tooltip("Al clavarse, el shuriken se dibuja este número de sorting steps por encima del sprite hit.")]
        [SerializeField] private int stuckSortingOrderOffset = 1;

        [Header("Player Deflect")]
        [Tooltip("Multiplicador de velocidad al devolver el shuriken con parry (hacia el enemigo, inbloqueable).")]
        [SerializeField, Min(1f)] private float deflectedSpeedMultiplier = 1.85f;
        
        private Rigidbody2D cachedRigidbody2D;
        private Collider2D cachedCollider2D;
        private SpriteRenderer[] cachedSpriteRenderers;
        /// <summary>
        /// True from Launch until the projectile sticks; trigger handling and per-frame spin only
        /// run while it is set.
        /// </summary>
        private bool hasLaunched;
        /// <summary>
        /// Set when embedded. It blocks further trigger handling and keeps the lifetime timer from
        /// destroying the projectile during the fade.
        /// </summary>
        private bool isStuck;
        /// <summary>
        /// Set only by a player deflect. It makes the shadow duelist parry check get skipped and
        /// routes EnemyHealth damage through counter damage.
        /// </summary>
        private bool isUnblockable;
        /// <summary>
        /// Last normalized launch direction. It is used for the embed offset, the prop hit
        /// direction and a reverse throw when a player parry finds no enemy.
        /// </summary>
        private Vector2 travelDirection = Vector2.down;
        private Coroutine lifetimeCoroutine;
        private Coroutine stickFadeCoroutine;
        /// <summary>
        /// Passed to OneHitHealth as the hit source and exposed through OwnerRoot; Deflect without
        /// an owner sets it to null.
        /// </summary>
        private Transform ownerRoot;
        /// <summary>
        /// Enemy found from an owner at launch. A later launch with no enemy owner does not clear
        /// it, so a player parry can still aim back at it.
        /// </summary>
        private Transform sourceEnemy;
        /// <summary>
        /// Host sprite renderer whose sorting layer and order the stuck projectile follows each
        /// frame.
        /// </summary>
        private SpriteRenderer stuckSortRelativeTo;

        public Transform OwnerRoot => ownerRoot;
        public bool IsUnblockable => isUnblockable;

        /// <summary>
        /// Caches components and fills defaults before any launch. Forcing the collider into
        /// trigger mode makes contacts arrive in OnTriggerEnter2D instead of as physical
        /// collisions. Sprite renderers are gathered including inactive children, and this one
        /// array is reused by Y sorting, stuck sorting and the fade.
        /// </summary>
        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("ShurikenProjectile requires a Rigidbody2D.", this);
            }
            
            if (TryGetComponent(out cachedCollider2D))
            {
                cachedCollider2D.isTrigger = true;
            }
            
            if (shadowTransform == null && transform.childCount > 0)
            {
                shadowTransform = transform.GetChild(0);
            }

            if (spinTransform == null)
            {
                spinTransform = transform;
            }
            
            cachedSpriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            EnsureYSort();
        }

        /// <summary>
        /// Does nothing unless enableYSort is set. It then finds or adds a YSortRenderer2D and
        /// targets the first non-null child renderer whose name does not contain shadow. It anchors
        /// sorting on this transform and applies it once.
        /// </summary>
        private void EnsureYSort()
        {
            if (!enableYSort)
            {
                return;
            }

            if (ySortRenderer == null)
            {
                TryGetComponent(out ySortRenderer);
            }
            
            if (ySortRenderer == null)
            {
                ySortRenderer = gameObject.AddComponent<YSortRenderer2D>();
            }

            if (cachedSpriteRenderers != null && cachedSpriteRenderers.Length > 0)
            {
                SpriteRenderer mainSpriteRenderer = null;
                for (int i = 0; i < cachedSpriteRenderers.Length; i++)
                {
                    SpriteRenderer spriteRenderer = cachedSpriteRenderers[i];
                    if (spriteRenderer == null)
                    {
                        continue;
                    }

                    if (spriteRenderer.name.ToLowerInvariant().Contains("shadow"))
                    {
                        continue;
                    }

                    mainSpriteRenderer = spriteRenderer;
                    break;
                }

                if (mainSpriteRenderer != null)
                {
                    ySortRenderer.SetTargetRenderer(mainSpriteRenderer);
                }
            }

            ySortRenderer.SetSortingAnchor(transform);
            ySortRenderer.ApplySorting();
        }

        /// <summary>
        /// Resets the projectile for a fresh flight, and every deflect goes through it too. A zero
        /// direction normalizes to zero and falls back to down. A positive speedOverride replaces
        /// speed, so the default -1 keeps the serialized speed. The body is made dynamic and
        /// simulated again, the collider is re-enabled, and the lifetime timer restarts after any
        /// earlier countdown is stopped.
        /// </summary>
        public void Launch(Vector2 direction, LayerMask layerMask, Transform owner = null,
            float speedOverride = -1f, bool unblockable = false)
        {
            hittableLayers = layerMask;
            ownerRoot = owner;
            isStuck = false;
            isUnblockable = unblockable;
            // Runs before the direction is checked; with a null owner, sourceEnemy keeps its
            // earlier value.
            RememberSourceEnemy(owner);
            Vector2 safeDirection = direction.normalized;
            if (Mathf.Approximately(safeDirection.sqrMagnitude, 0f))
            {
                safeDirection = Vector2.down;
            }

            hasLaunched = true;
            travelDirection = safeDirection;
            
            if (cachedCollider2D != null)
            {
                cachedCollider2D.enabled = true;
            }

            if (cachedRigidbody2D != null)
            {
                cachedRigidbody2D.simulated = true;
                cachedRigidbody2D.bodyType = RigidbodyType2D.Dynamic;
                cachedRigidbody2D.linearVelocity = safeDirection *
                                                   (speedOverride > 0f ? speedOverride : speed);
            }

            if (alignToTravelDirection)
            {
                // Points the local x axis along travel; while flying, the spin then adds to this
                // orientation each frame.
                transform.right = safeDirection;
            }
            
            UpdateShadowTransform();
            StartLifetimeTimer();
        }

        /// <summary>Deflect legacy (enemigo devuelve el shuriken).</summary>
        public void Deflect(Vector2 direction, LayerMask newHittableLayers)
        {
            // With no owner, Launch sets ownerRoot to null and restores the default speed and a
            // blockable shot.
            Launch(direction, newHittableLayers);
        }

        /// <summary>Deflect legacy con owner explícito.</summary>
        public void Deflect(Vector2 direction, LayerMask newHittableLayers, Transform newOwner)
        {
            Launch(direction, newHittableLayers, newOwner);
        }

        /// <summary>
        /// Parry perfecto del jugador: devuelve el shuriken hacia el enemigo (owner = jugador,
        /// más rápido e inbloqueable). Si no hay enemigo vivo, lo manda hacia donde vino.
        /// </summary>
        public void DeflectByPlayer(Transform playerRoot, LayerMask enemyHitLayers)
        {
            Transform targetEnemy = ResolveEnemyReturnTarget();
            Vector2 direction;
            if (targetEnemy != null)
            {
                direction = (Vector2)targetEnemy.position - (Vector2)transform.position;
            }
            else
            {
                direction = -travelDirection;
            }

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            Launch(direction, enemyHitLayers, playerRoot, speed * deflectedSpeedMultiplier, unblockable: true);
        }

        /// <summary>
        /// Looks for EnemyHealth on the owner, then in its children, then in its parents, and
        /// stores the transform that holds it. The owner itself is stored only in the first case.
        /// </summary>
        private void RememberSourceEnemy(Transform owner)
        {
            if (owner == null)
            {
                return;
            }

            if (owner.TryGetComponent(out EnemyHealth _))
            {
                sourceEnemy = owner;
                return;
            }

            EnemyHealth ownerHealth = owner.GetComponentInChildren<EnemyHealth>();
            if (ownerHealth != null)
            {
                sourceEnemy = ownerHealth.transform;
                return;
            }

            ownerHealth = owner.GetComponentInParent<EnemyHealth>();
            if (ownerHealth != null)
            {
                sourceEnemy = ownerHealth.transform;
            }
        }

        /// <summary>
        /// Prefers the remembered source enemy when its EnemyHealth, or one in its children, is
        /// alive and active; in both cases the source transform itself is returned. Otherwise it
        /// scans every active EnemyHealth in the scene and picks the nearest living one by squared
        /// distance, which ranks the same as true distance without a square root. Returns null when
        /// no living enemy exists.
        /// </summary>
        private Transform ResolveEnemyReturnTarget()
        {
            if (sourceEnemy != null)
            {
                if (sourceEnemy.TryGetComponent(out EnemyHealth enemy) &&
                    !enemy.IsDead &&
                    sourceEnemy.gameObject.activeInHierarchy)
                {
                    return sourceEnemy;
                }

                EnemyHealth childEnemy = sourceEnemy.GetComponentInChildren<EnemyHealth>();
                if (childEnemy != null && !childEnemy.IsDead && childEnemy.gameObject.activeInHierarchy)
                {
                    return sourceEnemy;
                }
            }

            EnemyHealth[] enemies = FindObjectsByType<EnemyHealth>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            Transform closest = null;
            float closestDistance = float.MaxValue;
            Vector2 startPosition = transform.position;
            for (int i = 0; i < enemies.Length; i++)
            {
                EnemyHealth enemy = enemies[i];
                if (enemy == null || enemy.IsDead)
                {
                    continue;
                }

                float distance = ((Vector2)enemy.transform.position - startPosition).sqrMagnitude;
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = enemy.transform;
                }
            }

            return closest;
        }

        /// <summary>
        /// Handles each contact in a fixed priority: player perfect parry, then shadow duelist
        /// parry, then damage, then prop. Contacts are ignored before launch and once stuck, so a
        /// projectile resting in the scene or embedded in a host never reacts.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!hasLaunched || isStuck)
            {
                return;
            }

            LayerMask effectiveLayers = ResolveHitLayers(hittableLayers);
            // Bit test on the layer index: a collider on layer 8 gives 1 << 8 = 256, and the
            // contact passes only if bit 256 is set in the mask.
            if (((1 << other.gameObject.layer) & effectiveLayers.value) == 0)
            {
                return;
            }
            
            // The player parry is tried even for unblockable shots.
            if (TryParryWithPlayer(other)) 
            {
                SpawnImpactVfx(other);
                EmitFeedback();
                return;
            }

            // Unblockable shots skip this check, so a player-deflected shuriken goes straight to
            // damage handling on the duelist.
            if (!isUnblockable && TryParryWithShadowDuelist(other))
            {
                SpawnImpactVfx(other);
                EmitFeedback();
                return;
            }

            if (TryGetDamageable(other, out IDamageable damageable))
            {
                // Point on the host's collider closest to the projectile centre, used for VFX,
                // audio and the embed position.
                Vector2 hitPoint = other.ClosestPoint(transform.position);
                // Uses the live velocity direction while moving and falls back to the stored
                // launch direction when the body is stopped.
                Vector2 projectileDirection = cachedRigidbody2D != null &&
                                              !Mathf.Approximately(
                                                  cachedRigidbody2D.linearVelocity.sqrMagnitude, 0f)
                    ? cachedRigidbody2D.linearVelocity.normalized
                    : travelDirection;
                ShurikenFinisherDeathEffect finisherEffect = GetShurikenFinisherEffect(other);
                // The finisher path runs only when the host has a ShurikenFinisherDeathEffect, the
                // hit is predicted to kill and TryPlay accepts. Damage is then applied through the
                // callback handed to TryPlay, and the projectile is destroyed rather than stuck.
                if (finisherEffect != null && WillHitKillTarget(damageable) &&
                    finisherEffect.TryPlay(other, projectileDirection, transform.position,
                        () => ApplyDamageLikeSlash(damageable, projectileDirection)))
                {
                    PlayWeaponImpactFeedback(hitPoint);
                    Destroy(gameObject);
                    return;
                }

                // A hit that lands no damage, for example on an already dead target, still plays
                // impact feedback but destroys the projectile instead of embedding it.
                if (!TryApplyDamageLikeSlash(damageable, projectileDirection))
                {
                    PlayWeaponImpactFeedback(hitPoint);
                    Destroy(gameObject);
                    return;
                }

                PlayWeaponImpactFeedback(hitPoint);
                if (stickOnHit)
                {
                    StickInto(other, hitPoint);
                    return;
                }

                Destroy(gameObject);
                return;
            }

            // Reached only when no damageable was found. If the collider has no SlashableProp
            // either, nothing happens and the projectile keeps flying until another contact or the
            // end of its lifetime.
            TryStickIntoProp(other);
        }

        /// <summary>Prop destructible (SlashableProp): notifica el impacto al prop y se clava.</summary>
        private bool TryStickIntoProp(Collider2D other)
        {
            if (!TryGetSlashableProp(other, out SlashableProp prop))
            {
                return false;
            }

            Vector2 hitPoint = other.ClosestPoint(transform.position);
            Vector2 hitDirection = travelDirection;
            if (Mathf.Approximately(hitDirection.sqrMagnitude, 0f))
            {
                hitDirection = Vector2.right;
            }

            prop.OnSlashHit(hitDirection, hitPoint);

            GameObject impactPrefab = impactVfxPrefab;
            float impactLifetime = impactVfxLifetime;
            if (prop.TryGetImpactVfx(out GameObject propImpactPrefab, out float propImpactLifetime))
            {
                impactPrefab = propImpactPrefab;
                impactLifetime = propImpactLifetime;
            }

            AudioCue hitCue = impactCue;
            if (prop.TryGetImpactCue(out AudioCue propCue))
            {
                hitCue = propCue;
            }

            if (impactPrefab != null)
            {
                Destroy(Instantiate(impactPrefab, hitPoint, Quaternion.identity), impactLifetime);
            }

            EmitFeedback();
            GameAudio.PlaySfx(hitCue, hitPoint);

            if (stickOnHit)
            {
                StickInto(other, hitPoint);
            }
            else
            {
                Destroy(gameObject);
            }

            return true;
        }

        /// <summary>
        /// Searches the collider, then its attached rigidbody, then its parents; the parent search
        /// also covers the collider's own object.
        /// </summary>
        private static bool TryGetSlashableProp(Collider2D other, out SlashableProp prop)
        {
            if (other.TryGetComponent(out prop))
            {
                return true;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out prop))
            {
                return true;
            }

            prop = other.GetComponentInParent<SlashableProp>();
            return prop != null;
        }

        /// <summary>
        /// Adds the Obstacle layer when alwaysIncludeObstacleLayer is on. The layer index is looked
        /// up once and stored in a static field shared by all instances, where int.MinValue means
        /// it has not been looked up yet. If the project has no such layer, NameToLayer gives -1
        /// and the mask stays unchanged.
        /// </summary>
        private LayerMask ResolveHitLayers(LayerMask layerMask)
        {
            if (!alwaysIncludeObstacleLayer)
            {
                return layerMask;
            }

            if (cachedObstacleLayer == int.MinValue)
            {
                cachedObstacleLayer = LayerMask.NameToLayer("Obstacle");
            }

            if (cachedObstacleLayer >= 0)
            {
                layerMask |= 1 << cachedObstacleLayer;
            }

            return layerMask;
        }

        private static int cachedObstacleLayer = int.MinValue;

        /// <summary>
        /// Void wrapper so the damage call fits the callback passed to the finisher effect; its
        /// result is discarded.
        /// </summary>
        private void ApplyDamageLikeSlash(IDamageable damageable, Vector2 hitDirection)
        {
            TryApplyDamageLikeSlash(damageable, hitDirection);
        }

        /// <summary>
        /// Applies one hit and reports whether it landed, judged by comparing state before and
        /// after. OneHitHealth counts as hit if it died or lost a life, for example 3 lives
        /// dropping to 2. EnemyHealth takes counter damage of 1 for unblockable shots and otherwise
        /// compares health. Any other damageable gets a plain TakeHit and always counts as landed.
        /// Dead targets return false without being hit.
        /// </summary>
        private bool TryApplyDamageLikeSlash(IDamageable damageable, Vector2 hitDirection)
        {
            if (damageable is OneHitHealth oneHitHealth)
            {
                if (oneHitHealth.IsDead)
                {
                    return false;
                }

                int livesBefore = oneHitHealth.CurrentLives;
                // The owner is passed as the hit source, which is the player after a player
                // deflect.
                oneHitHealth.TakeHit(hitDirection, ownerRoot);
                return oneHitHealth.IsDead || oneHitHealth.CurrentLives < livesBefore;
            }

            if (damageable is EnemyHealth enemyHealth)
            {
                if (enemyHealth.IsDead)
                {
                    return false;
                }

                if (isUnblockable)
                {
                    return enemyHealth.ApplyCounterDamage(1, hitDirection);
                }

                int healthBefore = enemyHealth.CurrentHealth;
                enemyHealth.TakeHit(hitDirection);
                return enemyHealth.IsDead || enemyHealth.CurrentHealth < healthBefore;
            }

            damageable.TakeHit();
            return true;
        }

        /// <summary>
        /// Always uses the shuriken's own VFX and cue, unlike the prop path, where the prop can
        /// override them.
        /// </summary>
        private void PlayWeaponImpactFeedback(Vector2 hitPoint)
        {
            if (impactVfxPrefab != null)
            {
                Destroy(Instantiate(impactVfxPrefab, hitPoint, Quaternion.identity), impactVfxLifetime);
            }

            EmitFeedback();
            GameAudio.PlaySfx(impactCue, hitPoint);
        }

        /// <summary>
        /// Freezes the projectile and embeds it in the host. The lifetime timer is stopped first so
        /// it cannot destroy the projectile mid-fade. The body is stopped and removed from
        /// simulation and the collider disabled, so no further triggers arrive. spinWhileFlying is
        /// cleared on this instance, so it stays off even if the projectile is launched again.
        /// </summary>
        private void StickInto(Collider2D other, Vector2 hitPoint)
        {
            isStuck = true;
            hasLaunched = false;
            StopLifetimeTimer();

            if (cachedRigidbody2D != null)
            {
                cachedRigidbody2D.linearVelocity = Vector2.zero;
                cachedRigidbody2D.angularVelocity = 0f;
                cachedRigidbody2D.simulated = false;
            }

            if (cachedCollider2D != null)
            {
                cachedCollider2D.enabled = false;
            }

            spinWhileFlying = false;
            Vector2 facingDirection = travelDirection;
            if (Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
            {
                facingDirection = Vector2.right;
            }
            else
            {
                facingDirection.Normalize();
            }

            Transform attachParent = ResolveAttachParent(other);
            // Parenting with world position kept makes it ride along with the host. The position
            // is then set embedDepth past the hit point along travel: hit (2,0), direction (1,0)
            // and depth 0.06 give (2.06,0).
            transform.SetParent(attachParent, true);
            transform.position = hitPoint + facingDirection * embedDepth;
            if (alignToTravelDirection)
            {
                transform.right = facingDirection;
            }

            MatchSortingToHost(other);
            UpdateShadowTransform();

            // Stopping any earlier fade first keeps two fades from running at once if sticking
            // happens again.
            if (stickFadeCoroutine != null)
            {
                StopCoroutine(stickFadeCoroutine);
            }

            stickFadeCoroutine = StartCoroutine(StickFadeOutRoutine());
        }

        /// <summary>
        /// Holds full visibility for stickDuration, then fades each cached renderer's alpha
        /// linearly from its own starting value to zero over at least 0.05 seconds, and destroys
        /// the object. Colors are captured once after the wait, so only alpha changes during the
        /// fade. Example: with 0.85 seconds, at 0.425 elapsed the factor is 0.5, and a sprite at
        /// alpha 1 shows at 0.5.
        /// </summary>
        private System.Collections.IEnumerator StickFadeOutRoutine()
        {
            if (stickDuration > 0f)
            {
                yield return new WaitForSeconds(stickDuration);
            }

            if (cachedSpriteRenderers == null || cachedSpriteRenderers.Length == 0)
            {
                cachedSpriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            }

            Color[] startColors = new Color[cachedSpriteRenderers.Length];
            for (int i = 0; i < cachedSpriteRenderers.Length; i++)
            {
                startColors[i] = cachedSpriteRenderers[i] != null
                    ? cachedSpriteRenderers[i].color
                    : Color.white;
            }

            float fadeDuration = Mathf.Max(0.05f, stickFadeOutDuration);
            float elapsed = 0f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.deltaTime;
                float normalized = 1f - Mathf.Clamp01(elapsed / fadeDuration);
                for (int i = 0; i < cachedSpriteRenderers.Length; i++)
                {
                    SpriteRenderer spriteRenderer = cachedSpriteRenderers[i];
                    if (spriteRenderer == null)
                    {
                        continue;
                    }

                    Color color = startColors[i];
                    color.a = startColors[i].a * normalized;
                    spriteRenderer.color = color;
                }

                // Re-applies the host's sorting on each fade frame as well as in LateUpdate.
                RefreshStuckSorting();
                yield return null;
            }

            stickFadeCoroutine = null;
            Destroy(gameObject);
        }

        private void MatchSortingToHost(Collider2D other)
        {
            stuckSortRelativeTo = ResolveHostSpriteRenderer(other);
            RefreshStuckSorting();
        }

        /// <summary>
        /// Looks on the collider, then its attached rigidbody, then its parents. A null collider
        /// returns null, and stuck sorting is then left alone.
        /// </summary>
        private static SpriteRenderer ResolveHostSpriteRenderer(Collider2D other)
        {
            if (other == null)
            {
                return null;
            }

            if (other.TryGetComponent(out SpriteRenderer directRenderer))
            {
                return directRenderer;
            }

            Rigidbody2D attachedRigidbody = other.attachedRigidbody;
            if (attachedRigidbody != null && attachedRigidbody.TryGetComponent(out SpriteRenderer rigidbodyRenderer))
            {
                return rigidbodyRenderer;
            }

            return other.GetComponentInParent<SpriteRenderer>();
        }

        /// <summary>
        /// Copies the host's sorting layer, puts the projectile just above the host and its shadows
        /// just below. Example: host order 10 with the default offset gives 11 for the projectile
        /// and 9 for shadow renderers. A shadow renderer is either the shadow transform or one
        /// whose name contains shadow in any case.
        /// </summary>
        private void RefreshStuckSorting()
        {
            if (stuckSortRelativeTo == null || cachedSpriteRenderers == null || cachedSpriteRenderers.Length == 0)
            {
                return;
            }

            int layerId = stuckSortRelativeTo.sortingLayerID;
            int baseOrder = stuckSortRelativeTo.sortingOrder;
            int projectileOrder = baseOrder + Mathf.Max(1, stuckSortingOrderOffset);

            for (int i = 0; i < cachedSpriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = cachedSpriteRenderers[i];
                if (spriteRenderer == null)
                {
                    continue;
                }

                spriteRenderer.sortingLayerID = layerId;
                if (shadowTransform != null && spriteRenderer.transform == shadowTransform)
                {
                    spriteRenderer.sortingOrder = baseOrder - 1;
                    continue;
                }

                if (spriteRenderer.name.IndexOf("shadow", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    spriteRenderer.sortingOrder = baseOrder - 1;
                    continue;
                }

                spriteRenderer.sortingOrder = projectileOrder;
            }
        }

        /// <summary>
        /// Prefers the attached rigidbody's transform so the projectile follows the moving body.
        /// Otherwise it uses the nearest parent MonoBehaviour's transform, but only if that
        /// component is an IDamageable; else it uses the collider's own transform. Only the first
        /// MonoBehaviour found is checked.
        /// </summary>
        private static Transform ResolveAttachParent(Collider2D other)
        {
            if (other.attachedRigidbody != null)
            {
                return other.attachedRigidbody.transform;
            }

            MonoBehaviour host = other.GetComponentInParent<MonoBehaviour>();
            if (host is IDamageable)
            {
                return host.transform;
            }

            return other.transform;
        }
        
        /// <summary>
        /// Counts as a parry only while the player's perfect parry window is open. The player is
        /// pushed back from the projectile's position, and the player component then handles the
        /// deflection.
        /// </summary>
        private bool TryParryWithPlayer(Collider2D other)
        {
            PlayerParry playerParry = other.GetComponentInParent<PlayerParry>();
            if (playerParry == null ||
                !playerParry.IsPerfectParryWindowActive)
            {
                return false;
            }

            playerParry.ApplySuccessfulParryKnockback(transform.position);
            playerParry.DeflectProjectileAsPlayer(this);
            
            return true;
        }

        /// <summary>
        /// Finds a shadow duelist above the collider and lets it decide. If the duelist declines,
        /// the contact continues into damage handling.
        /// </summary>
        private bool TryParryWithShadowDuelist(Collider2D other)
        {
            EnemyShadowDuelist shadowDuelist = other.GetComponentInParent<EnemyShadowDuelist>();
            if (shadowDuelist == null)
            {
                return false;
            }

            Vector2 hitPoint = other.ClosestPoint(transform.position);
            return shadowDuelist.TryParryIncomingProjectile(this, hitPoint);
        }

        /// <summary>
        /// Runs each frame after movement. Stuck projectiles refresh sorting and shadow, flying
        /// ones spin and refresh the shadow, and a projectile never launched does nothing.
        /// </summary>
        private void LateUpdate()
        {
            if (isStuck)
            {
                RefreshStuckSorting();
                UpdateShadowTransform();
                return;
            }

            if (!hasLaunched)
            {
                return;
            }

            UpdateVisualRotation();
            UpdateShadowTransform();
        }

        private void StartLifetimeTimer()
        {
            StopLifetimeTimer();
            lifetimeCoroutine = StartCoroutine(LifetimeRoutine());
        }

        /// <summary>
        /// Checks isStuck again after the wait; StickInto also stops this routine.
        /// </summary>
        private System.Collections.IEnumerator LifetimeRoutine()
        {
            yield return new WaitForSeconds(lifeSeconds);
            if (!isStuck)
            {
                Destroy(gameObject);
            }
        }

        private void StopLifetimeTimer()
        {
            if (lifetimeCoroutine == null)
            {
                return;
            }

            StopCoroutine(lifetimeCoroutine);
            lifetimeCoroutine = null;
        }

        private void StopStickFadeCoroutine()
        {
            if (stickFadeCoroutine == null)
            {
                return;
            }

            StopCoroutine(stickFadeCoroutine);
            stickFadeCoroutine = null;
        }
        
        /// <summary>
        /// Unity stops a disabled object's coroutines anyway; this also clears the stored handles,
        /// and OnDestroy does the same.
        /// </summary>
        private void OnDisable()
        {
            StopLifetimeTimer();
            StopStickFadeCoroutine();
        }

        private void OnDestroy()
        {
            StopLifetimeTimer();
            StopStickFadeCoroutine();
        }

        /// <summary>
        /// Used on parries: spawns the VFX at the closest point on the parrying collider, with no
        /// audio cue.
        /// </summary>
        private void SpawnImpactVfx(Collider2D other)
        {
            if (impactVfxPrefab == null)
            {
                return;
            }
            
            Vector2 hitPoint = other.ClosestPoint(transform.position);
            Destroy(Instantiate(impactVfxPrefab, hitPoint, Quaternion.identity), impactVfxLifetime);
        }

        /// <summary>
        /// Raises hit stop and shake through CombatImpactFeedback with the EnemyShurikenHit action,
        /// whoever threw or deflected the shuriken. emitFeedbackOnHit turns it off entirely.
        /// </summary>
        private void EmitFeedback()
        {
            if (!emitFeedbackOnHit)
            {
                return;
            }

            CombatImpactFeedback.Raise(ShakeAction.EnemyShurikenHit,
                new CombatImpactFeedback.Request(
                    hitStopDuration,
                    hitStopTimeScale,
                    shakeDuration,
                    shakeMagnitude));
        }
        
        /// <summary>
        /// Places the shadow at the projectile position plus the world offset and resets its
        /// rotation, so a child shadow neither circles around nor spins with the rotating parent.
        /// </summary>
        private void UpdateShadowTransform()
        {
            if (shadowTransform == null || !keepShadowWorldOffset)
            {
                return;
            }
            
            shadowTransform.position = transform.position + (Vector3)shadowWorldOffset;
            if (keepShadowRotationUpright)
            {
                shadowTransform.rotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Rotates around local z by degrees per second times frame time; at 720 and 60 frames per
        /// second that is 12 degrees per frame.
        /// </summary>
        private void UpdateVisualRotation()
        {
            if (!spinWhileFlying || spinTransform == null || Mathf.Approximately(spinDegreesPerSecond, 0f))
            {
                return;
            }

            spinTransform.Rotate(0f, 0f, spinDegreesPerSecond * Time.deltaTime, Space.Self);
        }

        /// <summary>
        /// Tries the four concrete health types first, in the order shown, each only if active and
        /// enabled. It then accepts any IDamageable on the collider, its rigidbody or its parents,
        /// without an enabled check.
        /// </summary>
        private static bool TryGetDamageable(Collider2D other, out IDamageable damageable)
        {
            damageable = null;

            if (TryGetEnabledDamageable<EnemyHealth>(other, out EnemyHealth enemyHealth))
            {
                damageable = enemyHealth;
                return true;
            }

            if (TryGetEnabledDamageable<OneHitHealth>(other, out OneHitHealth oneHitHealth))
            {
                damageable = oneHitHealth;
                return true;
            }

            if (TryGetEnabledDamageable<EnemySwordsmanDuelist>(other, out EnemySwordsmanDuelist swordsmanEnemy))
            {
                damageable = swordsmanEnemy;
                return true;
            }

            if (TryGetEnabledDamageable<EnemyTurretShooter>(other, out EnemyTurretShooter turretShooter))
            {
                damageable = turretShooter;
                return true;
            }

            if (other.TryGetComponent(out damageable))
            {
                return true;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out damageable))
            {
                return true;
            }

            damageable = other.GetComponentInParent<IDamageable>();
            return damageable != null;
        }

        /// <summary>
        /// Same three-place search as the other lookups, but a found component counts only if it is
        /// active and enabled. A disabled one on the collider lets the search go on to the
        /// rigidbody and parents.
        /// </summary>
        private static bool TryGetEnabledDamageable<T>(Collider2D other, out T damageable)
            where T : Behaviour, IDamageable
        {
            if (other.TryGetComponent(out damageable) && damageable.isActiveAndEnabled)
            {
                return true;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null &&
                attachedBody.TryGetComponent(out damageable) &&
                damageable.isActiveAndEnabled)
            {
                return true;
            }

            damageable = other.GetComponentInParent<T>();
            return damageable != null && damageable.isActiveAndEnabled;
        }

        /// <summary>
        /// Searches the collider, then its rigidbody, then its parents; null means no finisher is
        /// available.
        /// </summary>
        private static ShurikenFinisherDeathEffect GetShurikenFinisherEffect(Collider2D other)
        {
            if (other.TryGetComponent(out ShurikenFinisherDeathEffect effect))
            {
                return effect;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out effect))
            {
                return effect;
            }

            return other.GetComponentInParent<ShurikenFinisherDeathEffect>();
        }

        /// <summary>
        /// Predicts a kill before damage is applied, so the finisher can replace the normal hit.
        /// Cases are tested in order and the first match wins. Any other damageable returns false,
        /// which skips the finisher. EnemyHealth also requires that it can take damage right now.
        /// </summary>
        private static bool WillHitKillTarget(IDamageable damageable)
        {
            return damageable switch
            {
                OneHitHealth oneHitHealth => oneHitHealth.WillDieFromNextHit,
                EnemySwordsmanDuelist duelist => duelist.WillDieFromCurrentHit,
                EnemyHealth enemyHealth => enemyHealth.CanReceiveDamageNow && enemyHealth.WillDieFromNextHit,
                EnemyTurretShooter turret => turret.CanBeDestroyedByHit,
                _ => false
            };
        }
    }
}
