/*
 * Tracks an enemy's integer health, decides whether each incoming hit counts, and plays hit or
 * death feedback. Feedback covers randomized blood, ground stains with droplet spray, optional VFX
 * prefabs, audio cues and a blinking sprite tint. TakeHit ignores the hit while WeaponClashGuard
 * protects this transform or a shadow duelist blocks, and passes it to the swordsman duelist when
 * damage can't be taken now; otherwise it applies one point through ApplyDamage.
 * ApplyCounterDamage skips those gates but shares the same clamp, events and death-or-feedback
 * branch. HealthChanged and the static DamageApplied fire before Died, so listeners see the final
 * health value first.
 */
using TopDown.Combat;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Enemies
{
    public class EnemyHealth : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Read only through MaxHealth, which floors it at 1, so a value of 0 or less gives a
        /// one-hit enemy.
        /// </summary>
        [SerializeField] private int maxHealth = 6;
        [SerializeField] private DeathBehaviour deathBehaviour = DeathBehaviour.Destroy;
        /// <summary>
        /// When set and a swordsman duelist is present, damage lands only while that duelist
        /// reports IsVulnerable; without a duelist the flag has no effect.
        /// </summary>
        [SerializeField] private bool requireSwordsmanVulnerableState;
        [SerializeField] private GameObject hitVfxPrefab;
        [SerializeField] private GameObject deathVfxPrefab;
        [SerializeField] private float hitVfxLifetime = 0.4f;
        [SerializeField] private float deathVfxLifetime = 1.25f;
        /// <summary>
        /// Added to the enemy position for the randomized blood bursts only; ground stains use
        /// groundBloodSpawnOffset instead.
        /// </summary>
        [SerializeField] private Vector3 bloodSpawnOffset;

        [Header("Blood VFX (randomized)")]
        [Tooltip("Random blood splat played when the enemy is hit (survives). Add several variants for variety.")]
        [SerializeField] private RandomOneShotVfx bloodOnHit = new RandomOneShotVfx();
        [Tooltip("Random blood burst played when the enemy dies.")]
        [SerializeField] private RandomOneShotVfx bloodOnDeath = new RandomOneShotVfx();

        [SerializeField] private SpriteRenderer damageFlashRenderer;
        [SerializeField] private bool flashOnHit = true;
        [SerializeField] private Color damageFlashColor = new Color(1f, 0.25f, 0.18f, 1f);
        [SerializeField] private float damageFlashDuration = 0.16f;
        /// <summary>
        /// Values below 1 count as 1; each blink is one tinted step and one base step, so the flash
        /// duration is split into blinkCount × 2 equal waits.
        /// </summary>
        [SerializeField] private int damageFlashBlinkCount = 2;

        [Header("Audio")]
        [SerializeField] private TopDown.Audio.AudioCue hitCue;
        [SerializeField] private TopDown.Audio.AudioCue deathCue;

        [Header("Ground Blood Decals")]
        [SerializeField] private bool spawnGroundBloodOnHit = true;
        [SerializeField] private bool spawnGroundBloodOnDeath = true;
        [SerializeField] private GameObject groundBloodDecalPrefab;
        [Tooltip("Optional pool of stain prefabs picked at random (pools, streaks, droplets). Falls back to the single prefab above when empty.")]
        [SerializeField] private GameObject[] groundBloodDecalVariants;
        [SerializeField] private Vector3 groundBloodSpawnOffset;
        [Tooltip("Optional SFX played when a ground blood splash actually spawns.")]
        [SerializeField] private TopDown.Audio.AudioCue groundBloodSplatCue;
        /// <summary>
        /// Passed as the spawn chance; hits and deaths use separate chances so a death can always
        /// leave a stain while hits only sometimes do.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float groundBloodHitChance = 0.75f;
        [SerializeField, Range(0f, 1f)] private float groundBloodDeathChance = 1f;
        [SerializeField] private float groundBloodMinScale = 0.65f;
        [SerializeField] private float groundBloodMaxScale = 1.25f;
        [SerializeField] private float groundBloodMinLifetime = 12f;
        [SerializeField] private float groundBloodMaxLifetime = 20f;
        [SerializeField] private float groundBloodFadeDuration = 3f;
        [SerializeField] private int maxActiveGroundBloodDecals = 40;
        [SerializeField] private int groundBloodSortingOrder = 5;
        [SerializeField] private Color groundBloodColor = new Color(0.55f, 0f, 0f, 0.82f);
        [Tooltip("Color the stain 'dries' into over the first part of its life (dark, brownish red).")]
        [SerializeField] private Color groundBloodDriedColor = new Color(0.32f, 0.04f, 0.03f, 0.85f);
        [Tooltip("Fraction of the visible lifetime spent transitioning from fresh to dried color.")]
        [SerializeField, Range(0f, 1f)] private float groundBloodDryFraction = 0.35f;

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

        /// <summary>
        /// Both gates are looked up once in Awake on the same GameObject and stay null when the
        /// component is absent, which turns their checks off.
        /// </summary>
        private EnemySwordsmanDuelist swordsmanGate;
        private EnemyShadowDuelist shadowGate;
        private Coroutine damageFlashRoutine;
        /// <summary>
        /// Sprite color the flash returns to; hasDamageFlashBaseColor marks whether it was actually
        /// read from a renderer.
        /// </summary>
        private Color damageFlashBaseColor = Color.white;
        private bool hasDamageFlashBaseColor;

        private int currentHealth;
        private bool isDead;
        /// <summary>
        /// Set by the direction overloads, then replaced by the splash direction that the blood
        /// burst reports, so ground stains and later readers use that direction.
        /// </summary>
        private Vector2 lastHitDirection;
        private bool immortal;

        public event System.Action<EnemyHealth> Died;
        public event System.Action<EnemyHealth, int, int> HealthChanged;
        /// <summary>
        /// Static, so it fires for every enemy instance; subscribers must unsubscribe themselves.
        /// </summary>
        public static event System.Action<EnemyHealth, int> DamageApplied;
        public int CurrentHealth => currentHealth;
        public int MaxHealth => Mathf.Max(1, maxHealth);
        public Vector2 LastHitDirection => lastHitDirection;
        public bool IsDead => isDead;
        public bool CanReceiveDamageNow => CanReceiveDamage();
        /// <summary>
        /// For example, 3 of 6 health gives 0.5; MaxHealth is at least 1, so this never divides by
        /// zero.
        /// </summary>
        public float NormalizedHealth => Mathf.Clamp01(currentHealth / (float)MaxHealth);
        /// <summary>
        /// True at 1 health or less, so callers can tell before the hit lands that it will be
        /// fatal. False while immortal, since the hit then leaves 1 health.
        /// </summary>
        public bool WillDieFromNextHit => !isDead && !immortal && currentHealth <= 1;

        private enum DeathBehaviour
        {
            Destroy,
            Disable
        }

        private void Awake()
        {
            // Health is set only here, and isDead is never cleared in this class, so an enemy
            // disabled on death stays dead if it is reactivated.
            currentHealth = MaxHealth;
            TryGetComponent(out swordsmanGate);
            TryGetComponent(out shadowGate);

            // Falls back to a SpriteRenderer on the same object when none is assigned.
            if (damageFlashRenderer == null)
            {
                TryGetComponent(out damageFlashRenderer);
            }

            // Runs after the renderer lookup so the base color comes from the renderer actually
            // used.
            CacheDamageFlashBaseColor();
        }

        private void OnDisable()
        {
            // Stopping the flash and restoring the color keeps a disable mid-blink from leaving
            // the sprite tinted.
            StopDamageFlashRoutine();
        }

        public void TakeHit(Vector2 hitDirection)
        {
            lastHitDirection = hitDirection;
            TakeHit();
        }

        public void TakeHit()
        {
            if (WeaponClashGuard.IsProtected(transform))
            {
                return;
            }

            if (shadowGate != null && shadowGate.IsBlockingIncomingDamage)
            {
                return;
            }

            // A hit the enemy can't take counts as a hit on the duelist instead. Without a
            // duelist, the shadow check above has already returned, so CanReceiveDamage passes and
            // the hit still lands.
            if (!CanReceiveDamageNow && swordsmanGate != null)
            {
                swordsmanGate.TakeHit();
                return;
            }

            ApplyDamage(1);
        }

        /// <summary>
        /// Goes through ApplyDamage with every gate, so it returns false when the enemy is dead,
        /// protected or blocking.
        /// </summary>
        public bool TakeHitFromSwordsmanVulnerability()
        {
            return ApplyDamage(1);
        }

        public bool ApplyCounterDamage(int amount, Vector2 hitDirection)
        {
            lastHitDirection = hitDirection;
            return ApplyCounterDamage(amount);
        }

        /// <summary>
        /// Skips WeaponClashGuard and CanReceiveDamage; only death or a non-positive amount stops
        /// it, so counters land through guards and blocks.
        /// </summary>
        public bool ApplyCounterDamage(int amount)
        {
            if (isDead || amount <= 0)
            {
                return false;
            }

            // For example, 2 health taking 5 becomes 0, or 1 while immortal.
            currentHealth = ClampAfterDamage(currentHealth - amount);
            HealthChanged?.Invoke(this, currentHealth, MaxHealth);
            DamageApplied?.Invoke(this, amount);

            // The death branch returns before hit feedback, so a fatal hit plays only the death
            // effects.
            if (currentHealth <= 0)
            {
                Die();
                return true;
            }

            PlayHitFeedback();
            return true;
        }

        public bool ApplyDamage(int amount)
        {
            // Checked in this order, so a dead enemy or a non-positive amount returns false before
            // the guard and gates are queried.
            if (isDead || amount <= 0 || WeaponClashGuard.IsProtected(transform) || !CanReceiveDamage())
            {
                return false;
            }

            currentHealth = ClampAfterDamage(currentHealth - amount);
            HealthChanged?.Invoke(this, currentHealth, MaxHealth);
            DamageApplied?.Invoke(this, amount);

            if (currentHealth <= 0)
            {
                Die();
                return true;
            }

            PlayHitFeedback();
            return true;
        }

        public void SetImmortal(bool value)
        {
            immortal = value;
        }

        private int ClampAfterDamage(int newHealth)
        {
            // Immortal floors health at 1 instead of 0, so the death branch in both damage paths
            // can't be reached.
            return Mathf.Max(immortal ? 1 : 0, newHealth);
        }

        private bool CanReceiveDamage()
        {
            if (shadowGate != null && shadowGate.IsBlockingIncomingDamage)
            {
                return false;
            }

            // Damage is accepted when vulnerability isn't required, when there is no duelist, or
            // when the duelist is vulnerable.
            return !requireSwordsmanVulnerableState || swordsmanGate == null || swordsmanGate.IsVulnerable;
        }

        private void Die()
        {
            // Guards against a second death if a damage path reaches here again before the object
            // is gone.
            if (isDead)
            {
                return;
            }

            isDead = true;
            // The splash direction reported by the burst replaces lastHitDirection before the
            // ground stain reads it.
            bloodOnDeath.Play(transform.position + bloodSpawnOffset, lastHitDirection, out Vector2 deathSplash);
            lastHitDirection = deathSplash;
            SpawnGroundBloodDecal(true);
            // Raised before the object is deactivated or destroyed, so listeners can still read
            // its state and position.
            Died?.Invoke(this);
            SpawnVfx(deathVfxPrefab, deathVfxLifetime);
            TopDown.Audio.GameAudio.PlaySfx(deathCue, transform.position);

            if (deathBehaviour == DeathBehaviour.Disable)
            {
                gameObject.SetActive(false);
                return;
            }

            // Destroy is deferred to the end of the frame, so code after this call in the same
            // frame still sees the object.
            Destroy(gameObject);
        }

        private void PlayHitFeedback()
        {
            bloodOnHit.Play(transform.position + bloodSpawnOffset, lastHitDirection, out Vector2 hitSplash);
            lastHitDirection = hitSplash;
            SpawnGroundBloodDecal(false);
            SpawnVfx(hitVfxPrefab, hitVfxLifetime);
            TopDown.Audio.GameAudio.PlaySfx(hitCue, transform.position);

            // Blood, VFX and audio play even when the flash is turned off or has no renderer.
            if (!flashOnHit || damageFlashRenderer == null || damageFlashDuration <= 0f)
            {
                return;
            }

            // A hit during a running flash stops it and resets to the base color, so the blink
            // restarts rather than overlapping.
            if (damageFlashRoutine != null)
            {
                StopCoroutine(damageFlashRoutine);
                damageFlashRoutine = null;
            }

            RestoreDamageFlashColor();
            damageFlashRoutine = StartCoroutine(DamageFlashRoutine());
        }

        private void CacheDamageFlashBaseColor()
        {
            if (damageFlashRenderer == null)
            {
                hasDamageFlashBaseColor = false;
                return;
            }

            damageFlashBaseColor = damageFlashRenderer.color;
            // A nearly transparent starting color is made opaque so the restored sprite stays
            // visible after the flash.
            if (damageFlashBaseColor.a < 0.05f)
            {
                damageFlashBaseColor.a = 1f;
            }

            hasDamageFlashBaseColor = true;
        }

        private void StopDamageFlashRoutine()
        {
            if (damageFlashRoutine != null)
            {
                StopCoroutine(damageFlashRoutine);
                damageFlashRoutine = null;
            }

            RestoreDamageFlashColor();
        }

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

            // Without a cached base color this only lifts a near-zero alpha to 1 and leaves the
            // tint as it is.
            Color fallback = damageFlashRenderer.color;
            if (fallback.a < 0.05f)
            {
                fallback.a = 1f;
                damageFlashRenderer.color = fallback;
            }
        }

        private System.Collections.IEnumerator DamageFlashRoutine()
        {
            // Caches the base color now if it wasn't cached yet, so the blink has a color to
            // return to.
            if (!hasDamageFlashBaseColor)
            {
                CacheDamageFlashBaseColor();
            }

            int blinkCount = Mathf.Max(1, damageFlashBlinkCount);
            // With the defaults of 0.16 s and 2 blinks, each of the four steps lasts 0.04 s.
            float blinkStepDuration = damageFlashDuration / (blinkCount * 2f);

            for (int i = 0; i < blinkCount; i++)
            {
                damageFlashRenderer.color = damageFlashColor;
                // Real-time waits keep the blink running at its set speed even when Time.timeScale
                // is slowed or zero.
                yield return new WaitForSecondsRealtime(blinkStepDuration);

                damageFlashRenderer.color = damageFlashBaseColor;
                yield return new WaitForSecondsRealtime(blinkStepDuration);
            }

            RestoreDamageFlashColor();
            // Clearing the handle tells PlayHitFeedback and StopDamageFlashRoutine that no flash
            // is running.
            damageFlashRoutine = null;
        }

        private void SpawnGroundBloodDecal(bool isDeath)
        {
            // Hit and death stains have separate on/off switches; a switched-off case returns
            // before any request is built.
            if (isDeath && !spawnGroundBloodOnDeath)
            {
                return;
            }

            if (!isDeath && !spawnGroundBloodOnHit)
            {
                return;
            }

            // Bundles every stain setting into one request; the chance, MinDroplets and
            // MaxDroplets switch on isDeath, and Direction carries the splash direction just
            // stored.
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

        private void SpawnVfx(GameObject prefab, float lifetime)
        {
            if (prefab == null)
            {
                return;
            }

            // Spawned unparented at the enemy position with no rotation, so it stays where the hit
            // happened; it is destroyed after lifetime seconds.
            GameObject instance = Instantiate(prefab, transform.position, Quaternion.identity);
            Destroy(instance, lifetime);
        }
    }
}
