/*
 * Runs a three-phase miniboss on top of EnemyHealth, an optional EnemySwordsmanDuelist and a
 * parryable melee attack. Every HealthChanged maps normalized health to a phase through two
 * thresholds; a change retints the sprite, passes the phase's move, cooldown and tell multipliers
 * to the duelist, and spawns an attached VFX. A coroutine started in OnEnable wakes every
 * dashCooldown seconds and, from the unlock phase on, locks the duelist, plays a blinking backstep
 * windup, then drives the Rigidbody2D toward the player with the melee hitbox active before
 * unlocking. Start builds a boss bar that is destroyed on death, and OnDisable undoes the
 * subscriptions, lock, hitbox and tint.
 */
using System.Collections;
using TopDown.Combat;
using TopDown.UI;
using TMPro;
using UnityEngine;

namespace TopDown.Enemies
{
    /// <summary>
    /// Guarantees the EnemyHealth that Awake falls back to when the field is unassigned.
    /// </summary>
    [RequireComponent(typeof(EnemyHealth))]
    public class EnemyMinibossRonin : MonoBehaviour
    {
        [SerializeField] private EnemyHealth health;
        [SerializeField] private EnemySwordsmanDuelist duelist;
        [SerializeField] private EnemyParryableMeleeAttack meleeAttack;
        [SerializeField] private Rigidbody2D cachedRigidbody2D;
        [SerializeField] private SpriteRenderer visualRenderer;
        [SerializeField] private string displayName = "Ashen Ronin";
        /// <summary>
        /// Used only by EnsureTargetReference to find the dash target lazily.
        /// </summary>
        [SerializeField] private string playerTag = "Player";
        [SerializeField] private TMP_FontAsset bossBarFont;

        [Header("Boss Bar")]
        [SerializeField] private bool createRuntimeBossBar = true;
        [SerializeField] private Color bossBarFillColor = new Color(0.9f, 0.15f, 0.08f, 1f);

        [Header("Phases")]
        [SerializeField, Range(0.05f, 0.95f)] private float phaseTwoHealthPercent = 0.66f;
        [SerializeField, Range(0.05f, 0.95f)] private float phaseThreeHealthPercent = 0.33f;
        [SerializeField] private Color phaseOneColor = Color.white;
        [SerializeField] private Color phaseTwoColor = new Color(1f, 0.78f, 0.48f, 1f);
        [SerializeField] private Color phaseThreeColor = new Color(1f, 0.38f, 0.32f, 1f);
        [SerializeField] private GameObject phaseChangeVfxPrefab;
        [SerializeField] private float phaseChangeVfxLifetime = 0.8f;

        [Header("Phase Tuning")]
        [SerializeField] private float phaseOneMoveSpeedMultiplier = 1f;
        [SerializeField] private float phaseOneAttackCooldownMultiplier = 1f;
        [SerializeField] private float phaseOneTellDurationMultiplier = 1f;
        [SerializeField] private float phaseTwoMoveSpeedMultiplier = 1.15f;
        [SerializeField] private float phaseTwoAttackCooldownMultiplier = 0.85f;
        [SerializeField] private float phaseTwoTellDurationMultiplier = 0.9f;
        [SerializeField] private float phaseThreeMoveSpeedMultiplier = 1.28f;
        [SerializeField] private float phaseThreeAttackCooldownMultiplier = 0.7f;
        [SerializeField] private float phaseThreeTellDurationMultiplier = 0.78f;

        [Header("Dash Slash")]
        [SerializeField] private bool enableDashSlash = true;
        /// <summary>
        /// Floored at 1 in CanUseDashSlash; with the default of 2 the boss never dashes in phase
        /// one.
        /// </summary>
        [SerializeField] private int dashUnlockPhase = 2;
        [SerializeField] private float dashCooldown = 4.5f;
        [SerializeField] private float dashTellDuration = 0.38f;
        [SerializeField] private float dashDuration = 0.18f;
        [SerializeField] private float dashDistance = 1.65f;
        /// <summary>
        /// When this exceeds dashDuration the hitbox stays on after the movement ends; a shorter
        /// value has no effect, since the hitbox lasts at least the dash.
        /// </summary>
        [SerializeField] private float dashHitboxDuration = 0.26f;
        [SerializeField] private GameObject dashTellVfxPrefab;
        [SerializeField] private float dashTellVfxLifetime = 0.5f;
        [SerializeField] private Color dashWindupFlashColor = new Color(1f, 0.85f, 0.15f, 1f);
        [SerializeField] private float dashWindupBlinkInterval = 0.07f;
        [SerializeField] private float dashWindupBackstepDistance = 0.18f;
        [SerializeField] private float dashTellShakeDuration = 0.12f;
        [SerializeField] private float dashTellShakeMagnitude = 0.06f;

        private BossHealthBar bossHealthBar;
        /// <summary>
        /// Cached after the first successful tag lookup and looked up again only once Unity reports
        /// it as null.
        /// </summary>
        private Transform targetTransform;
        /// <summary>
        /// Handle of the dash loop; OnEnable starts a loop only while it is null, which keeps two
        /// loops from running together.
        /// </summary>
        private Coroutine dashRoutine;
        private int currentPhase = 1;
        /// <summary>
        /// Sprite color the windup blinks against; ApplyPhase also overwrites it so a phase change
        /// during a windup is kept.
        /// </summary>
        private Color dashWindupBaseColor;
        private bool hasDashWindupBaseColor;

        private void Awake()
        {
            if (health == null)
            {
                TryGetComponent(out health);
            }

            if (duelist == null)
            {
                TryGetComponent(out duelist);
            }

            if (meleeAttack == null)
            {
                // Searches inactive children as well, so a hitbox object that starts disabled is
                // still found.
                meleeAttack = GetComponentInChildren<EnemyParryableMeleeAttack>(true);
            }

            if (cachedRigidbody2D == null)
            {
                TryGetComponent(out cachedRigidbody2D);
            }

            if (visualRenderer == null)
            {
                TryGetComponent(out visualRenderer);
            }
        }

        private void OnEnable()
        {
            if (health != null)
            {
                // Subscribed here and removed in OnDisable, so handlers are attached only while
                // the component is enabled.
                health.HealthChanged += OnHealthChanged;
                health.Died += OnDied;
            }

            if (dashRoutine == null)
            {
                dashRoutine = StartCoroutine(DashSlashRoutine());
            }
        }

        private void Start()
        {
            // Runs after Awake and OnEnable; sets the phase-one tint and tuning without playing
            // phase-change VFX.
            ApplyPhase(1, false);

            if (createRuntimeBossBar && health != null)
            {
                bossHealthBar = BossHealthBar.CreateRuntime(health, displayName, bossBarFont, bossBarFillColor);
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.HealthChanged -= OnHealthChanged;
                health.Died -= OnDied;
            }

            if (dashRoutine != null)
            {
                StopCoroutine(dashRoutine);
                dashRoutine = null;
            }

            // A dash stopped partway never reaches its own unlock and EndAttack, so both are
            // undone here along with the windup tint.
            duelist?.SetExternalActionLock(false);
            meleeAttack?.EndAttack();
            RestoreDashWindupColor();
        }

        private void OnHealthChanged(EnemyHealth changedHealth, int currentHealth, int maxHealth)
        {
            // Reads NormalizedHealth rather than the passed values; no change is applied when the
            // phase is the same.
            int nextPhase = GetPhase(changedHealth.NormalizedHealth);
            if (nextPhase == currentPhase)
            {
                return;
            }

            ApplyPhase(nextPhase, true);
        }

        private void OnDied(EnemyHealth enemy)
        {
            if (bossHealthBar != null)
            {
                // Destroys the root of the bar's hierarchy, so the whole runtime bar goes with it.
                Destroy(bossHealthBar.transform.root.gameObject);
            }
        }

        /// <summary>
        /// With thresholds 0.66 and 0.33 and 6 health, 4/6 ≈ 0.667 gives phase 1, 3/6 and 2/6 ≈
        /// 0.333 give phase 2, and 1/6 gives phase 3.
        /// </summary>
        private int GetPhase(float healthPercent)
        {
            if (healthPercent <= phaseThreeHealthPercent)
            {
                return 3;
            }

            if (healthPercent <= phaseTwoHealthPercent)
            {
                return 2;
            }

            return 1;
        }

        private void ApplyPhase(int phase, bool playFeedback)
        {
            // Clamping keeps the tint and tuning switches on their three cases even for values
            // outside 1..3.
            currentPhase = Mathf.Clamp(phase, 1, 3);

            if (visualRenderer != null)
            {
                visualRenderer.color = currentPhase switch
                {
                    2 => phaseTwoColor,
                    3 => phaseThreeColor,
                    _ => phaseOneColor
                };
                // A dash windup running now blinks back to, and restores, the new phase color.
                dashWindupBaseColor = visualRenderer.color;
            }

            if (duelist != null)
            {
                switch (currentPhase)
                {
                    case 2:
                        duelist.ApplyPhaseTuning(
                            phaseTwoMoveSpeedMultiplier,
                            phaseTwoAttackCooldownMultiplier,
                            phaseTwoTellDurationMultiplier);
                        break;
                    case 3:
                        duelist.ApplyPhaseTuning(
                            phaseThreeMoveSpeedMultiplier,
                            phaseThreeAttackCooldownMultiplier,
                            phaseThreeTellDurationMultiplier);
                        break;
                    default:
                        duelist.ApplyPhaseTuning(
                            phaseOneMoveSpeedMultiplier,
                            phaseOneAttackCooldownMultiplier,
                            phaseOneTellDurationMultiplier);
                        break;
                }
            }

            if (playFeedback)
            {
                SpawnPhaseChangeVfx();
            }
        }

        private void SpawnPhaseChangeVfx()
        {
            if (phaseChangeVfxPrefab == null)
            {
                return;
            }

            SpawnAttachedVfx(phaseChangeVfxPrefab, phaseChangeVfxLifetime);
        }

        private IEnumerator DashSlashRoutine()
        {
            // Ends once the boss is dead; with no health component the loop keeps waiting while
            // CanUseDashSlash rejects every dash.
            while (health == null || !health.IsDead)
            {
                // Cooldown comes first, so the earliest dash is one full cooldown after the loop
                // starts.
                yield return new WaitForSeconds(dashCooldown);

                if (!CanUseDashSlash())
                {
                    continue;
                }

                EnsureTargetReference();
                if (targetTransform == null)
                {
                    continue;
                }

                // The direction is fixed before the windup, so the dash aims where the player was
                // then, not where they are when it launches.
                Vector2 dashDirection = GetDirectionToTarget();
                duelist?.SetExternalActionLock(true);
                yield return DashWindupRoutine(dashDirection);

                // Phase, death or disabling may have changed during the windup; backing out here
                // has to release the lock it set.
                if (!CanUseDashSlash() || targetTransform == null || cachedRigidbody2D == null)
                {
                    duelist?.SetExternalActionLock(false);
                    continue;
                }

                yield return PerformDashSlash(dashDirection);
            }
        }

        private bool CanUseDashSlash()
        {
            return enableDashSlash
                && currentPhase >= Mathf.Max(1, dashUnlockPhase)
                && health != null
                && !health.IsDead
                && isActiveAndEnabled;
        }

        private IEnumerator DashWindupRoutine(Vector2 dashDirection)
        {
            SpawnDashTellVfx();
            // Raises the dash-tell shake through the shared combat feedback channel, using the
            // tell shake duration and magnitude.
            CombatImpactFeedback.Raise(ShakeAction.MinibossDashTell, new CombatImpactFeedback.Request(
                0f,
                1f,
                dashTellShakeDuration,
                dashTellShakeMagnitude,
                0f,
                0f,
                default(Color)));

            float duration = Mathf.Max(0.01f, dashTellDuration);
            float elapsed = 0f;
            float blinkInterval = Mathf.Max(0.01f, dashWindupBlinkInterval);
            Vector2 startPosition = cachedRigidbody2D != null ? cachedRigidbody2D.position : (Vector2)transform.position;
            // The backstep runs opposite to the dash direction; a negative distance counts as
            // zero.
            Vector2 backstepPosition = startPosition - dashDirection * Mathf.Max(0f, dashWindupBackstepDistance);

            if (visualRenderer != null)
            {
                dashWindupBaseColor = visualRenderer.color;
                hasDashWindupBaseColor = true;
            }

            bool showFlash = true;
            // With the default 0.38 s tell and 0.07 s interval this runs six passes, and the last
            // pass moves to t ≈ 0.92, so the backstep stops just short of its full distance.
            while (elapsed < duration)
            {
                if (cachedRigidbody2D != null && dashWindupBackstepDistance > 0f)
                {
                    float t = Mathf.Clamp01(elapsed / duration);
                    cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, backstepPosition, Mathf.SmoothStep(0f, 1f, t)));
                }

                if (visualRenderer != null)
                {
                    visualRenderer.color = showFlash ? dashWindupFlashColor : dashWindupBaseColor;
                    showFlash = !showFlash;
                }

                yield return new WaitForSeconds(blinkInterval);
                elapsed += blinkInterval;
            }

            // The final blink may leave the flash color on, so the base color is put back here.
            RestoreDashWindupColor();
        }

        private IEnumerator PerformDashSlash(Vector2 direction)
        {
            Vector2 startPosition = cachedRigidbody2D.position;
            // Guards the zero-direction case even though GetDirectionToTarget already returns a
            // fallback, since this takes any vector.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.right;
            }

            meleeAttack?.BeginAttack();

            float elapsed = 0f;
            float duration = Mathf.Max(0.01f, dashDuration);
            Vector2 endPosition = startPosition + direction * Mathf.Max(0f, dashDistance);

            while (elapsed < duration)
            {
                // Advances by the fixed timestep once per physics step; with a 0.02 s step, a 0.18
                // s dash takes 9 steps.
                elapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, t));
                yield return new WaitForFixedUpdate();
            }

            // With the defaults, the hitbox stays active 0.26 − 0.18 = 0.08 s after the movement
            // ends.
            if (dashHitboxDuration > dashDuration)
            {
                yield return new WaitForSeconds(dashHitboxDuration - dashDuration);
            }

            meleeAttack?.EndAttack();
            duelist?.SetExternalActionLock(false);
        }

        private Vector2 GetDirectionToTarget()
        {
            if (targetTransform == null)
            {
                return Vector2.right;
            }

            // Normalizing a zero offset gives a zero vector when boss and player overlap, so the
            // fallback to the right is used.
            Vector2 direction = ((Vector2)targetTransform.position - (Vector2)transform.position).normalized;
            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return direction;
            }

            return Vector2.right;
        }

        private void RestoreDashWindupColor()
        {
            // Only a windup that stored a color can be restored; clearing the flag makes a second
            // call do nothing.
            if (!hasDashWindupBaseColor || visualRenderer == null)
            {
                return;
            }

            visualRenderer.color = dashWindupBaseColor;
            hasDashWindupBaseColor = false;
        }

        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            GameObject taggedPlayer = GameObject.FindGameObjectWithTag(playerTag);
            if (taggedPlayer != null)
            {
                targetTransform = taggedPlayer.transform;
            }
        }

        private void SpawnDashTellVfx()
        {
            // Reuses the phase-change prefab when no dash-tell prefab is set.
            GameObject vfxPrefab = dashTellVfxPrefab != null ? dashTellVfxPrefab : phaseChangeVfxPrefab;
            if (vfxPrefab == null)
            {
                return;
            }

            SpawnAttachedVfx(vfxPrefab, dashTellVfxLifetime);
        }

        private void SpawnAttachedVfx(GameObject prefab, float lifetime)
        {
            if (prefab == null)
            {
                return;
            }

            GameObject vfxInstance = Instantiate(prefab, transform.position, Quaternion.identity);
            // Reuses a FollowTransformLifetime already on the prefab, or adds one, so the VFX
            // follows the boss with zero offset for its lifetime.
            if (!vfxInstance.TryGetComponent(out FollowTransformLifetime followLifetime))
            {
                followLifetime = vfxInstance.AddComponent<FollowTransformLifetime>();
            }

            followLifetime.Initialize(transform, Vector3.zero, lifetime, false);
        }
    }
}
