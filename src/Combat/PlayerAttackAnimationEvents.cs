/*
 * Turns the player's attack animation events into a short-lived slash hitbox, a swing sound and a
 * dust puff, and knocks the player back when that slash is parried or clashes.
 * AnimationEvent_SpawnSlashHitbox accepts at most one spawn per attack id, replaces any earlier
 * hitbox, aims the new one along the last attack direction and opens its hit window. A coroutine
 * closes the window after hitboxActiveWindow seconds, while a timed Destroy removes the instance
 * after instanceLifetime. The end event, disabling or destroying tears the hitbox down at once.
 * While the window is open, the hitbox's Parried and Clashed events drive the knockback handlers.
 */
using TopDown.Audio;
using TopDown.Core;
using System.Collections;
using UnityEngine;

namespace TopDown.Combat
{
    public class PlayerAttackAnimationEvents : MonoBehaviour
    {
        // Consumes player-authored animation events and turns them into gameplay actions.
        [SerializeField]
        private PlayerCombat playerCombat;

        [SerializeField]
        private SlashHitbox slashHitboxPrefab;

        [SerializeField]
        private Transform spawnPoint;

        [SerializeField]
        private LayerMask enemyLayers;

        [SerializeField]
        private float spawnDistance = 0.8f;

        [SerializeField]
        private float hitboxActiveWindow = 0.08f;

        [SerializeField]
        private float instanceLifetime = 0.3f;

        [Header("Attack Dust VFX")]
        [Tooltip("Random dust puff spawned when the player swings. Add several variants for variety.")]
        [SerializeField]
        private RandomOneShotVfx attackDust = new RandomOneShotVfx();

        [Tooltip("Where the dust spawns. Falls back to the hitbox spawn point, then this transform.")]
        [SerializeField]
        private Transform dustSpawnPoint;

        [Tooltip("Push the dust this far along the attack direction from the spawn point.")]
        [SerializeField]
        private float dustSpawnDistance = 0.35f;

        [Tooltip("Spawn dust automatically on the same frame the slash hitbox appears. "
            + "Turn off if you drive it from a dedicated animation event instead.")]
        [SerializeField]
        private bool autoSpawnDustOnSlash = true;

        [Header("Parried Knockback")]
        [SerializeField]
        private bool knockbackOwnerWhenParried = true;

        [SerializeField]
        private float parriedKnockbackDistance = 0.26f;

        [SerializeField]
        private float parriedKnockbackDuration = 0.08f;

        [Header("Weapon Clash Knockback")]
        [SerializeField]
        private bool knockbackOwnerWhenClashed = true;

        [SerializeField]
        private float clashKnockbackDistance = 0.48f;

        [SerializeField]
        private float clashKnockbackDuration = 0.12f;

        [Header("Audio")]
        [SerializeField]
        private AudioCue swordSwingCue;

        /// <summary>
        /// Handle to the running CloseWindowRoutine, kept so StopAndCleanupHitbox can cancel it.
        /// </summary>
        private Coroutine closeWindowCoroutine;
        private SlashHitbox currentHitbox;
        private PlayerController playerController;
        /// <summary>
        /// -1 means no attack has been consumed yet, so the first attack id is accepted.
        /// </summary>
        private int lastConsumedAttackId = -1;

        private void Awake()
        {
            // Resolve combat reference if it was not assigned in the inspector.
            if (playerCombat == null)
            {
                TryGetComponent(out playerCombat);
            }

            // The knockback handlers need this; without it both return without acting.
            TryGetComponent(out playerController);
        }

        private void OnDisable()
        {
            StopAndCleanupHitbox();
            // Resetting lets the same attack id spawn a hitbox again after the component is
            // re-enabled.
            lastConsumedAttackId = -1;
        }

        private void OnDestroy()
        {
            StopAndCleanupHitbox();
        }

        // Called by animation event at the swing start.
        public void AnimationEvent_SpawnSlashHitbox()
        {
            if (slashHitboxPrefab == null)
            {
                return;
            }

            if (!TryConsumeCurrentAttackEvent())
            {
                return;
            }

            // Ensure one active hitbox instance per attack.
            StopAndCleanupHitbox();

            // Falls back to straight down when there is no combat reference or the stored
            // direction is zero; otherwise the unit vector is used.
            Vector2 direction = playerCombat != null ? playerCombat.LastAttackDirection : Vector2.down;

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            Vector3 origin = spawnPoint != null ? spawnPoint.position : transform.position;
            // Example: a spawn point at (2, 1), a downward direction and spawnDistance 0.8 put the
            // hitbox at (2, 0.2).
            Vector3 spawnPosition = origin + (Vector3)(direction * spawnDistance);

            GameAudio.PlaySfx(swordSwingCue, spawnPosition);

            if (autoSpawnDustOnSlash)
            {
                SpawnAttackDust(direction);
            }

            // Turns the direction into a z rotation in degrees: right gives 0, up gives 90 and
            // down gives -90.
            Quaternion rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);

            currentHitbox = Instantiate(slashHitboxPrefab, spawnPosition, rotation);
            // These subscriptions are for this instance only; both the close routine and the
            // cleanup unsubscribe before ending the window.
            currentHitbox.Parried += OnSlashParried;
            currentHitbox.Clashed += OnSlashClashed;
            currentHitbox.BeginWindow(enemyLayers, direction, WeaponClashTeam.Player, transform.root);

            // The window closes after hitboxActiveWindow (0.08 s by default), but the object stays
            // until the instanceLifetime timer (0.3 s) unless cleanup destroys it sooner.
            closeWindowCoroutine = StartCoroutine(CloseWindowRoutine(currentHitbox));
            Destroy(currentHitbox.gameObject, instanceLifetime);
        }

        private bool TryConsumeCurrentAttackEvent()
        {
            if (playerCombat == null)
            {
                // With no combat reference every event is accepted, since there is no attack id to
                // compare.
                return true;
            }

            // Events fired while no attack is active, or fired again for the same attack id, are
            // ignored.
            if (!playerCombat.IsAttackActive)
            {
                return false;
            }

            int attackId = playerCombat.LastAttackId;

            if (attackId == lastConsumedAttackId)
            {
                return false;
            }

            lastConsumedAttackId = attackId;
            return true;
        }

        // Called by animation event at swing end (optional but useful for clean authoring).
        public void AnimationEvent_EndSlashHitbox()
        {
            StopAndCleanupHitbox();
        }

        // Called by animation event to spawn a random dust puff for the current attack.
        public void AnimationEvent_SpawnAttackDust()
        {
            // Uses the same direction fallback as the slash, so the dust follows the last attack
            // direction or points down.
            Vector2 direction = playerCombat != null ? playerCombat.LastAttackDirection : Vector2.down;

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            SpawnAttackDust(direction);
        }

        private void SpawnAttackDust(Vector2 direction)
        {
            if (!attackDust.HasVariants)
            {
                return;
            }

            // The dust origin falls back from dustSpawnPoint to the hitbox spawn point and then to
            // this transform, and is then pushed dustSpawnDistance along the direction.
            Vector3 origin = dustSpawnPoint != null
                ? dustSpawnPoint.position
                : spawnPoint != null ? spawnPoint.position : transform.position;

            attackDust.Play(origin + (Vector3)(direction * dustSpawnDistance), direction);
        }

        private IEnumerator CloseWindowRoutine(SlashHitbox hitbox)
        {
            yield return new WaitForSeconds(hitboxActiveWindow);

            // The hitbox may already be destroyed by its lifetime timer, and this check covers
            // that.
            if (hitbox != null)
            {
                hitbox.Parried -= OnSlashParried;
                hitbox.Clashed -= OnSlashClashed;
                hitbox.EndWindow();
            }

            closeWindowCoroutine = null;

            // Clears the field only while it still refers to this routine's hitbox, so a different
            // hitbox stored there is kept.
            if (currentHitbox == hitbox)
            {
                currentHitbox = null;
            }
        }

        private void StopAndCleanupHitbox()
        {
            if (closeWindowCoroutine != null)
            {
                StopCoroutine(closeWindowCoroutine);
                closeWindowCoroutine = null;
            }

            if (currentHitbox != null)
            {
                currentHitbox.Parried -= OnSlashParried;
                currentHitbox.Clashed -= OnSlashClashed;
                currentHitbox.EndWindow();
                // Destroys the hitbox immediately instead of waiting for the lifetime timer.
                Destroy(currentHitbox.gameObject);
                currentHitbox = null;
            }
        }

        private void OnSlashParried(Vector2 parryDirection)
        {
            if (!knockbackOwnerWhenParried || playerController == null)
            {
                return;
            }

            // Pushes the player opposite the parry direction; a zero direction uses the reverse of
            // the facing direction.
            Vector2 knockbackDirection = Mathf.Approximately(parryDirection.sqrMagnitude, 0f)
                ? -playerController.FacingDirection
                : -parryDirection.normalized;
            playerController.ApplyKnockback(
                knockbackDirection,
                parriedKnockbackDistance,
                parriedKnockbackDuration);
        }

        private void OnSlashClashed(Vector2 knockbackDirection)
        {
            if (!knockbackOwnerWhenClashed || playerController == null)
            {
                return;
            }

            // Unlike the parry handler, the clash direction is used as given rather than reversed.
            // The reverse facing direction is the fallback for zero length, and the result is
            // normalized before use.
            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
            {
                knockbackDirection = -playerController.FacingDirection;
            }

            playerController.ApplyKnockback(
                knockbackDirection.normalized,
                clashKnockbackDistance,
                clashKnockbackDuration);
        }
    }
}
