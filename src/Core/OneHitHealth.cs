/*
 * Decides whether a game object survives incoming hits, either dying on the first hit or counting
 * down a pool of lives, and drives the feedback for each hit. Hits enter through TakeHit or
 * TakeUnblockableHit, which drop the hit while dead, invulnerable or protected, then offer it to
 * the dodge counter before ApplyHit locks actions, cancels a parry, knocks back and spawns a hit
 * effect. ApplyHit then either removes a life through LoseLife or goes straight to Die, and
 * LoseLife calls Die when the count reaches zero. A survived hit starts post-hit invulnerability
 * and a sprite blink, while death fires Died and then destroys, deactivates or reloads the scene.
 * Disabling or destroying the component stops its coroutines and puts the sprite colour back.
 */
using System;
using System.Collections;
using TopDown.Audio;
using TopDown.Combat;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDown.Core
{
    /// <summary>
    /// The three events are raised synchronously from the hit path, so Died handlers run before Die
    /// applies the chosen death behaviour.
    /// </summary>
    public class OneHitHealth : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Applied at the end of Die: Destroy removes the game object, Disable deactivates it
        /// (running OnDisable at once), and ReloadScene reloads the active scene after
        /// reloadDelaySeconds.
        /// </summary>
        public enum DeathBehaviour
        {
            Destroy,
            Disable,
            ReloadScene
        }

        /// <summary>
        /// OneHit makes any landed hit fatal; Lives removes one life per hit and dies only at zero.
        /// AddMaxLives can switch a OneHit health to Lives at runtime.
        /// </summary>
        public enum HitMode
        {
            OneHit,
            Lives
        }

        public event Action<OneHitHealth> Died;
        /// <summary>
        /// Raised only in Lives mode, from LoseLife, including for the hit that takes the last
        /// life; a OneHit death raises Died alone.
        /// </summary>
        public event Action<OneHitHealth> HitTaken;
        /// <summary>
        /// Arguments are this health, current lives and maximum lives; raised from Start,
        /// AddMaxLives, RestoreLives and every life lost.
        /// </summary>
        public event Action<OneHitHealth, int, int> LivesChanged;

        [Header("Hit Mode")]
        [SerializeField] private HitMode hitMode = HitMode.OneHit;
        /// <summary>
        /// Read only through MaxLives, which clamps it to at least 1, so zero or a negative value
        /// behaves as a single life.
        /// </summary>
        [SerializeField] private int maxLives = 3;
        /// <summary>
        /// Only survived hits in Lives mode start this window; zero or less skips it.
        /// </summary>
        [SerializeField] private float postHitInvulnerabilitySeconds = 0.75f;

        [Header("Hit Feedback")]
        [SerializeField] private SpriteRenderer damageFlashRenderer;
        [SerializeField] private bool flashOnLifeLost = true;
        [SerializeField] private Color damageFlashColor = new Color(1.0f, 0.35f, 0.35f, 1.0f);
        /// <summary>
        /// Split into 2 × blink-count equal steps of real time, e.g. 0.28 s with 3 blinks gives six
        /// steps of about 0.047 s, so the blink also runs while time is scaled to zero.
        /// </summary>
        [SerializeField] private float damageFlashDuration = 0.28f;
        [SerializeField] private int damageFlashBlinkCount = 3;
        [SerializeField] private GameObject hitVfxPrefab;
        [SerializeField] private Vector3 hitVfxSpawnOffset;
        [SerializeField] private float hitVfxLifetime = 0.45f;
        [SerializeField] private float hitKnockbackDistance = 0.35f;
        [SerializeField] private float hitKnockbackDuration = 0.08f;

        [Header("Hit Audio")]
        [SerializeField] private AudioCue hitCue;
        [SerializeField] private AudioCue deathCue;

        [Header("Hit Action Lockout")]
        [SerializeField] private PlayerActionGate actionGate;
        /// <summary>
        /// Applied on every landed hit, fatal ones included.
        /// </summary>
        [SerializeField] private float hitActionLockoutSeconds = 0.24f;

        [Header("Perfect Dodge Counter")]
        [SerializeField] private PlayerDodgeCounter dodgeCounter;

        [Header("Death")]
        [SerializeField] private DeathBehaviour deathBehaviour = DeathBehaviour.Disable;
        /// <summary>
        /// Waited in scaled time, so it does not elapse while Time.timeScale is zero.
        /// </summary>
        [SerializeField] private float reloadDelaySeconds = 0.5f;
        [SerializeField] private GameObject bloodVfxPrefab;
        [SerializeField] private Vector3 bloodSpawnOffset;

        [Header("Blood VFX (randomized)")]
        [Tooltip("Random blood splat played when the player loses a life (survives). Add several variants for variety.")]
        [SerializeField] private RandomOneShotVfx bloodOnHit = new RandomOneShotVfx();
        [Tooltip("Random blood burst played when the player dies.")]
        [SerializeField] private RandomOneShotVfx bloodOnDeath = new RandomOneShotVfx();
        [SerializeField] private float bloodVfxLifetime = 1.25f;
        [SerializeField] private bool randomizeBloodRotation = true;

        [Header("Ground Blood Decals")]
        [SerializeField] private bool spawnGroundBloodOnHit = true;
        [SerializeField] private bool spawnGroundBloodOnDeath = true;
        [SerializeField, Range(0.0f, 1.0f)] private float groundBloodHitChance = 0.75f;
        [SerializeField, Range(0.0f, 1.0f)] private float groundBloodDeathChance = 1.0f;
        [SerializeField] private GameObject groundBloodDecalPrefab;
        [Tooltip("Optional pool of stain prefabs picked at random (pools, streaks, droplets). Falls back to the single prefab above when empty.")]
        [SerializeField] private GameObject[] groundBloodDecalVariants;
        [SerializeField] private Vector3 groundBloodSpawnOffset;
        [SerializeField] private float groundBloodMinScale = 0.65f;
        [SerializeField] private float groundBloodMaxScale = 1.25f;
        [SerializeField] private float groundBloodMinLifetime = 12.0f;
        [SerializeField] private float groundBloodMaxLifetime = 20.0f;
        [SerializeField] private float groundBloodFadeDuration = 3.0f;
        [SerializeField] private int maxActiveGroundBloodDecals = 40;
        [SerializeField] private int groundBloodSortingOrder = 5;
        [SerializeField] private Color groundBloodColor = new Color(0.55f, 0.0f, 0.0f, 0.82f);
        [Tooltip("Color the stain 'dries' into over the first part of its life (dark, brownish red).")]
        [SerializeField] private Color groundBloodDriedColor = new Color(0.32f, 0.04f, 0.03f, 0.85f);
        [Tooltip("Fraction of the visible lifetime spent transitioning from fresh to dried color.")]
        [SerializeField, Range(0.0f, 1.0f)] private float groundBloodDryFraction = 0.35f;

        [Header("Ground Blood Spray")]
        [Tooltip("Extra small droplets flung along the hit direction (min..max picked per splash). Set both to 0 to disable.")]
        [SerializeField] private int groundBloodMinDroplets = 2;
        [SerializeField] private int groundBloodMaxDroplets = 4;
        [SerializeField] private float groundBloodSprayDistanceMin = 0.25f;
        [SerializeField] private float groundBloodSprayDistanceMax = 1.1f;
        [Tooltip("Angular cone (degrees) of the spray around the hit direction.")]
        [SerializeField] private float groundBloodSpraySpreadDegrees = 55f;
        [Tooltip("Droplet size relative to the main stain.")]
        [SerializeField] private float groundBloodDropletScale = 0.45f;
        [Tooltip("Farthest droplets land up to this many seconds later, as if flying through the air.")]
        [SerializeField] private float groundBloodDropletStaggerSeconds = 0.12f;
        [Tooltip("Optional SFX played when a ground blood splash actually spawns.")]
        [SerializeField] private AudioCue groundBloodSplatCue;

        /// <summary>
        /// Coroutine handles are kept so a restarted routine can stop the running one and
        /// OnDisable/OnDestroy can stop them all.
        /// </summary>
        private Coroutine reloadCoroutine;
        private Coroutine invulnerabilityCoroutine;
        private Coroutine damageFlashCoroutine;
        /// <summary>
        /// Colour the renderer returns to between and after blinks; the flag records whether it has
        /// been captured.
        /// </summary>
        private Color damageFlashBaseColor = Color.white;
        private bool hasDamageFlashBaseColor;
        private PlayerParry playerParry;
        private PlayerController playerController;
        private int currentLives;
        private bool isDead;
        private bool isInvulnerable;
        /// <summary>
        /// Set at the start of each landed hit; the blood Play calls write back into it through
        /// their out parameter, so the ground decal spawned after them uses the value they return.
        /// </summary>
        private Vector2 lastHitDirection;

        public bool IsDead => isDead;
        public bool IsInvulnerable => isInvulnerable;
        /// <summary>
        /// In OneHit mode the field is ignored and the count is 1 while alive, 0 once dead.
        /// </summary>
        public int CurrentLives => hitMode == HitMode.Lives ? currentLives : isDead ? 0 : 1;
        public int MaxLives => hitMode == HitMode.Lives ? Mathf.Max(1, maxLives) : 1;
        /// <summary>
        /// True when the next hit that lands takes the last life (in either mode), so callers can
        /// tell before the hit that it will be fatal; an invulnerable health takes no hit.
        /// </summary>
        public bool WillDieFromNextHit => !isDead && !isInvulnerable && CurrentLives <= 1;

        /// <summary>
        /// Lives start full, and the flash colour is cached only after the renderer is resolved, so
        /// it captures the sprite's colour before any blink.
        /// </summary>
        private void Awake()
        {
            currentLives = MaxLives;

            if (damageFlashRenderer == null)
            {
                TryGetComponent(out damageFlashRenderer);
            }

            CacheDamageFlashBaseColor();

            TryGetComponent(out playerParry);
            TryGetComponent(out playerController);

            if (actionGate == null)
            {
                TryGetComponent(out actionGate);
            }

            if (dodgeCounter == null)
            {
                TryGetComponent(out dodgeCounter);
            }
        }

        /// <summary>
        /// Start runs after the Awake and OnEnable calls of objects loaded with it, so subscribers
        /// registered there receive the starting counts.
        /// </summary>
        private void Start()
        {
            LivesChanged?.Invoke(this, CurrentLives, MaxLives);
        }

        /// <summary>
        /// Ignored for non-positive amounts or once dead. In Lives mode with 2 of 3 lives,
        /// AddMaxLives(1) gives 3 of 4; with healAddedLives false it gives 2 of 4.
        /// </summary>
        public void AddMaxLives(int amount, bool healAddedLives = true)
        {
            if (amount <= 0 || isDead)
            {
                return;
            }

            // A OneHit health becomes a one-life Lives health first, so the amount is added to
            // that single life rather than to the serialized maxLives; e.g. AddMaxLives(2) from
            // OneHit gives 3 of 3.
            if (hitMode != HitMode.Lives)
            {
                hitMode = HitMode.Lives;
                currentLives = Mathf.Max(currentLives, 1);
                maxLives = 1;
            }

            maxLives = Mathf.Max(1, maxLives + amount);
            currentLives = healAddedLives
                ? Mathf.Min(MaxLives, currentLives + amount)
                : Mathf.Min(currentLives, MaxLives);

            LivesChanged?.Invoke(this, CurrentLives, MaxLives);
        }

        /// <summary>
        /// Only works in Lives mode while alive and caps at the maximum, e.g. 1 of 3 plus 5 gives 3
        /// of 3; LivesChanged is raised even when nothing changed.
        /// </summary>
        public void RestoreLives(int amount)
        {
            if (amount <= 0 || isDead || hitMode != HitMode.Lives)
            {
                return;
            }

            currentLives = Mathf.Min(MaxLives, currentLives + amount);
            LivesChanged?.Invoke(this, CurrentLives, MaxLives);
        }

        /// <summary>
        /// A zero direction makes the knockback fall back to pushing opposite the facing direction.
        /// </summary>
        public void TakeHit()
        {
            TakeHit(Vector2.zero, null);
        }

        /// <summary>
        /// Checks run in order dead, invulnerable, perfect parry window, weapon clash guard; only a
        /// hit passing all of them is offered to the dodge counter, and only one the counter does
        /// not take is applied.
        /// </summary>
        public void TakeHit(Vector2 hitDirection, Transform attackerRoot = null)
        {
            if (isDead || isInvulnerable || IsProtectedByParry() || WeaponClashGuard.IsProtected(transform))
            {
                return;
            }

            if (TryConvertToCounter(hitDirection, attackerRoot))
            {
                return;
            }

            ApplyHit(hitDirection);
        }

        /// <summary>
        /// Same path as TakeHit except the perfect parry window is not checked, so an active parry
        /// does not stop this hit; the dodge counter can still take it.
        /// </summary>
        public void TakeUnblockableHit(Vector2 hitDirection, Transform attackerRoot = null)
        {
            if (isDead || isInvulnerable || WeaponClashGuard.IsProtected(transform))
            {
                return;
            }

            if (TryConvertToCounter(hitDirection, attackerRoot))
            {
                return;
            }

            ApplyHit(hitDirection);
        }

        /// <summary>
        /// True means the dodge counter consumed the hit and no damage is applied; without a
        /// counter it is always false.
        /// </summary>
        private bool TryConvertToCounter(Vector2 hitDirection, Transform attackerRoot = null)
        {
            return dodgeCounter != null && dodgeCounter.TryInterceptWithCounter(hitDirection, attackerRoot);
        }

        /// <summary>
        /// Replaces any running invulnerability timer, post-hit ones included, and counts from now:
        /// with 0.5 s left, a call with 0.2 ends it after 0.2 s. Ignored once dead or for a
        /// non-positive duration.
        /// </summary>
        public void BeginTemporaryInvulnerability(float duration)
        {
            if (isDead || duration <= 0.0f)
            {
                return;
            }

            if (invulnerabilityCoroutine != null)
            {
                StopCoroutine(invulnerabilityCoroutine);
            }

            invulnerabilityCoroutine = StartCoroutine(TemporaryInvulnerabilityRoutine(duration));
        }

        private IEnumerator TemporaryInvulnerabilityRoutine(float duration)
        {
            isInvulnerable = true;
            yield return new WaitForSeconds(duration);
            isInvulnerable = false;
            invulnerabilityCoroutine = null;
        }

        /// <summary>
        /// Lockout, parry cancel, knockback and the hit effect happen for every landed hit before
        /// the mode decides between losing a life and dying.
        /// </summary>
        private void ApplyHit(Vector2 hitDirection)
        {
            lastHitDirection = hitDirection;
            actionGate?.ApplyDamageLockout(hitActionLockoutSeconds);
            playerParry?.CancelParryAfterDamage();
            ApplyHitKnockback(hitDirection);
            SpawnHitVfx();

            if (hitMode == HitMode.Lives)
            {
                LoseLife();
            }
            else
            {
                Die();
            }
        }

        private bool IsProtectedByParry()
        {
            return playerParry != null && playerParry.IsPerfectParryWindowActive;
        }

        /// <summary>
        /// The count is floored at 0, and both events fire before the zero check, so the fatal hit
        /// still reports 0 lives ahead of Died. Only a survived hit gets the hit blood, decal,
        /// invulnerability, blink and hit cue; a fatal one gets Die's effects instead.
        /// </summary>
        private void LoseLife()
        {
            currentLives = Mathf.Max(0, currentLives - 1);
            HitTaken?.Invoke(this);
            LivesChanged?.Invoke(this, currentLives, MaxLives);

            if (currentLives <= 0)
            {
                Die();
                return;
            }

            SpawnBloodVfx();
            bloodOnHit.Play(transform.position + bloodSpawnOffset, lastHitDirection, out lastHitDirection);
            SpawnGroundBloodDecal(false);
            StartInvulnerability();
            PlayDamageFlash();
            GameAudio.PlaySfx(hitCue, transform.position);
        }

        /// <summary>
        /// isDead is set before Died fires, so any hit triggered from a Died handler is rejected by
        /// the isDead check in TakeHit.
        /// </summary>
        private void Die()
        {
            isDead = true;
            Died?.Invoke(this);
            SpawnBloodVfx();
            bloodOnDeath.Play(transform.position + bloodSpawnOffset, lastHitDirection, out lastHitDirection);
            SpawnGroundBloodDecal(true);
            GameAudio.PlaySfx(deathCue, transform.position);

            // Disable runs OnDisable immediately, stopping coroutines and restoring the sprite
            // colour; with ReloadScene the object stays active, and disabling it before the delay
            // ends cancels the reload.
            switch (deathBehaviour)
            {
                case DeathBehaviour.Destroy:
                    Destroy(gameObject);
                    break;

                case DeathBehaviour.Disable:
                    gameObject.SetActive(false);
                    break;

                case DeathBehaviour.ReloadScene:
                    reloadCoroutine = StartCoroutine(ReloadSceneRoutine());
                    break;
            }
        }

        /// <summary>
        /// A new hit restarts the full window rather than extending what is left.
        /// </summary>
        private void StartInvulnerability()
        {
            if (postHitInvulnerabilitySeconds <= 0.0f)
            {
                return;
            }

            if (invulnerabilityCoroutine != null)
            {
                StopCoroutine(invulnerabilityCoroutine);
            }

            invulnerabilityCoroutine = StartCoroutine(InvulnerabilityRoutine());
        }

        private IEnumerator InvulnerabilityRoutine()
        {
            isInvulnerable = true;
            yield return new WaitForSeconds(postHitInvulnerabilitySeconds);
            isInvulnerable = false;
            invulnerabilityCoroutine = null;
        }

        /// <summary>
        /// A running blink is stopped and the base colour put back first, so a new blink never
        /// starts from the flash colour.
        /// </summary>
        private void PlayDamageFlash()
        {
            if (!flashOnLifeLost || damageFlashRenderer == null || damageFlashDuration <= 0.0f)
            {
                return;
            }

            if (damageFlashCoroutine != null)
            {
                StopCoroutine(damageFlashCoroutine);
                damageFlashCoroutine = null;
            }

            RestoreDamageFlashColor();
            damageFlashCoroutine = StartCoroutine(DamageFlashRoutine());
        }

        /// <summary>
        /// A base alpha below 0.05 is raised to 1, so blinking returns the sprite to a visible
        /// colour rather than a nearly transparent one.
        /// </summary>
        private void CacheDamageFlashBaseColor()
        {
            if (damageFlashRenderer == null)
            {
                hasDamageFlashBaseColor = false;
                return;
            }

            damageFlashBaseColor = damageFlashRenderer.color;
            if (damageFlashBaseColor.a < 0.05f)
            {
                damageFlashBaseColor.a = 1.0f;
            }

            hasDamageFlashBaseColor = true;
        }

        /// <summary>
        /// Skipped without a PlayerController or when distance or duration is about zero.
        /// </summary>
        private void ApplyHitKnockback(Vector2 hitDirection)
        {
            if (playerController == null || Mathf.Approximately(hitKnockbackDistance, 0.0f) || Mathf.Approximately(hitKnockbackDuration, 0.0f))
            {
                return;
            }

            // A zero hit direction falls back to the reverse of the facing direction; if that is
            // also zero there is no knockback.
            Vector2 knockbackDirection = hitDirection;
            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0.0f))
            {
                knockbackDirection = -playerController.FacingDirection;
            }

            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0.0f))
            {
                return;
            }

            // The direction is normalised, so the pushed distance does not depend on the length of
            // the hit vector.
            playerController.ApplyKnockback(knockbackDirection.normalized, hitKnockbackDistance, hitKnockbackDuration);
        }

        private void SpawnHitVfx()
        {
            if (hitVfxPrefab == null)
            {
                return;
            }

            GameObject vfx = Instantiate(hitVfxPrefab, transform.position + hitVfxSpawnOffset, Quaternion.identity);
            Destroy(vfx, hitVfxLifetime);
        }

        /// <summary>
        /// The base colour is cached here when it was not captured in Awake; the blink count is at
        /// least 1, alternating flash colour and base colour for equal steps.
        /// </summary>
        private IEnumerator DamageFlashRoutine()
        {
            if (!hasDamageFlashBaseColor)
            {
                CacheDamageFlashBaseColor();
            }

            int blinkCount = Mathf.Max(1, damageFlashBlinkCount);
            float blinkStepDuration = damageFlashDuration / (blinkCount * 2f);

            for (int i = 0; i < blinkCount; i++)
            {
                damageFlashRenderer.color = damageFlashColor;
                yield return new WaitForSecondsRealtime(blinkStepDuration);

                damageFlashRenderer.color = damageFlashBaseColor;
                yield return new WaitForSecondsRealtime(blinkStepDuration);
            }

            RestoreDamageFlashColor();
            damageFlashCoroutine = null;
        }

        private IEnumerator ReloadSceneRoutine()
        {
            yield return new WaitForSeconds(reloadDelaySeconds);

            // Reloaded by build index, so the scene must be in the build settings.
            Scene activeScene = SceneManager.GetActiveScene();
            SceneManager.LoadScene(activeScene.buildIndex);
        }

        private void StopReloadCoroutine()
        {
            if (reloadCoroutine == null)
            {
                return;
            }

            StopCoroutine(reloadCoroutine);
            reloadCoroutine = null;
        }

        /// <summary>
        /// isInvulnerable is cleared here because a stopped routine never reaches its own reset
        /// line.
        /// </summary>
        private void StopInvulnerabilityCoroutine()
        {
            if (invulnerabilityCoroutine == null)
            {
                return;
            }

            StopCoroutine(invulnerabilityCoroutine);
            invulnerabilityCoroutine = null;
            isInvulnerable = false;
        }

        /// <summary>
        /// The colour is restored even when no blink was running.
        /// </summary>
        private void StopDamageFlashCoroutine()
        {
            if (damageFlashCoroutine != null)
            {
                StopCoroutine(damageFlashCoroutine);
                damageFlashCoroutine = null;
            }

            RestoreDamageFlashColor();
        }

        /// <summary>
        /// Without a cached base colour only a near-transparent alpha is repaired, and the RGB is
        /// left as it is.
        /// </summary>
        private void RestoreDamageFlashColor()
        {
            if (damageFlashRenderer == null)
            {
                return;
            }

            if (hasDamageFlashBaseColor)
            {
                damageFlashRenderer.color = damageFlashBaseColor;
                return;
            }

            Color fallbackColor = damageFlashRenderer.color;
            if (fallbackColor.a < 0.05f)
            {
                fallbackColor.a = 1.0f;
                damageFlashRenderer.color = fallbackColor;
            }
        }

        /// <summary>
        /// Plays on both survived and fatal hits, with a random rotation about Z when enabled.
        /// </summary>
        private void SpawnBloodVfx()
        {
            if (bloodVfxPrefab == null)
            {
                return;
            }

            Quaternion rotation = randomizeBloodRotation
                ? Quaternion.Euler(0.0f, 0.0f, UnityEngine.Random.Range(0.0f, 360.0f))
                : Quaternion.identity;

            GameObject vfx = Instantiate(bloodVfxPrefab, transform.position + bloodSpawnOffset, rotation);
            Destroy(vfx, bloodVfxLifetime);
        }

        /// <summary>
        /// Each case has its own enable flag; a fatal hit uses the death chance and the larger
        /// droplet range, everything else in the request is shared.
        /// </summary>
        private void SpawnGroundBloodDecal(bool isDeath)
        {
            if (isDeath && !spawnGroundBloodOnDeath)
            {
                return;
            }

            if (!isDeath && !spawnGroundBloodOnHit)
            {
                return;
            }

            BloodGroundDecalSpawner.Spawn(new BloodGroundDecalSpawner.Request
            {
                DecalPrefab = groundBloodDecalPrefab,
                DecalVariants = groundBloodDecalVariants,
                Position = transform.position + groundBloodSpawnOffset,
                Direction = lastHitDirection,
                Chance = isDeath ? groundBloodDeathChance : groundBloodHitChance,
                MinScale = groundBloodMinScale,
                MaxScale = groundBloodMaxScale,
                MinLifetime = groundBloodMinLifetime,
                MaxLifetime = groundBloodMaxLifetime,
                FadeDuration = groundBloodFadeDuration,
                MaxActiveDecals = maxActiveGroundBloodDecals,
                SortingOrder = groundBloodSortingOrder,
                Color = groundBloodColor,
                DriedColor = groundBloodDriedColor,
                DryFraction = groundBloodDryFraction,
                MinDroplets = isDeath ? groundBloodMinDroplets + 1 : groundBloodMinDroplets,
                MaxDroplets = isDeath ? groundBloodMaxDroplets + 2 : groundBloodMaxDroplets,
                SprayDistanceMin = groundBloodSprayDistanceMin,
                SprayDistanceMax = groundBloodSprayDistanceMax,
                SpraySpreadDegrees = groundBloodSpraySpreadDegrees,
                DropletScaleMultiplier = groundBloodDropletScale,
                DropletMaxStaggerSeconds = groundBloodDropletStaggerSeconds,
                SplatCue = groundBloodSplatCue
            });
        }

        /// <summary>
        /// OnDisable runs before OnDestroy for an active object, so in that case the OnDestroy
        /// calls find the handles already null and only restore the colour again.
        /// </summary>
        private void OnDisable()
        {
            StopReloadCoroutine();
            StopInvulnerabilityCoroutine();
            StopDamageFlashCoroutine();
        }

        private void OnDestroy()
        {
            StopReloadCoroutine();
            StopInvulnerabilityCoroutine();
            StopDamageFlashCoroutine();
        }
    }
}
