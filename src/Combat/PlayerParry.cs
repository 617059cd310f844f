/*
 * Runs a timed block stance when the parry input starts. OnParryStarted checks the cooldown, any
 * active stance, and the action gate or movement lock, pushes an optional facing lock and starts
 * ParryRoutine. During the first perfectParryWindow seconds of the blockDuration stance, each
 * frame sweeps a circle around the parry origin, deflecting projectiles and parrying melee attacks
 * on the configured layers. A per-stance id set lets each target be handled only once. Each
 * success triggers flash, sound, the PerfectParrySucceeded event, a small self-knockback and VFX,
 * plus optional riposte damage for melee. The stance ends by itself, or early through
 * CancelParryAfterDamage, disable or destroy, and those paths release the facing lock and the
 * gate's Parry action.
 */
using System.Collections;
using System.Collections.Generic;
using TopDown.Audio;
using TopDown.Core;
using TopDown.Enemies;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.Combat
{
    /// <summary>
    /// Awake logs an error when the controller is missing; most later uses still check for null.
    /// </summary>
    [RequireComponent(typeof(PlayerController))]
    public class PlayerParry : MonoBehaviour
    {
        [Header("Input")]
        [SerializeField] private InputActionReference parryAction;
        /// <summary>
        /// Optional. When unassigned, Awake looks for one on the same GameObject; with none, the
        /// controller's movement lock gates the parry instead.
        /// </summary>
        [SerializeField] private PlayerActionGate actionGate;

        [Header("Parry Timing")]
        [SerializeField] private float blockDuration = 0.24f;
        [SerializeField] private float perfectParryWindow = 0.1f;
        /// <summary>
        /// Counted from stance start; 0.3 s against a 0.24 s stance allows a new parry about 0.06 s
        /// after the old one ends.
        /// </summary>
        [SerializeField] private float parryCooldown = 0.3f;
        /// <summary>
        /// Minimum delay before parrying again after CancelParryAfterDamage.
        /// </summary>
        [SerializeField] private float postDamageParryLockout = 0.12f;
        [SerializeField] private bool lockFacingDuringParry = true;

        [Header("Parry Detection")]
        [SerializeField] private Transform parryOrigin;
        [SerializeField] private LayerMask projectileLayers;
        [SerializeField] private LayerMask meleeAttackLayers;
        /// <summary>
        /// Passed to deflected projectiles as the layers they may hit after being sent back.
        /// </summary>
        [SerializeField] private LayerMask deflectedProjectileHitLayers;
        /// <summary>
        /// Radius of the detection circle, in world units around the parry origin.
        /// </summary>
        [SerializeField] private float parryRadius = 1f;

        [Header("Parry Feedback")]
        [SerializeField] private GameObject parryVfxPrefab;
        [SerializeField] private Vector3 parryVfxOffset;
        [SerializeField] private float parryVfxLifetime = 0.35f;
        [SerializeField] private bool screenFlashOnSuccessfulParry = true;
        [SerializeField] private Color screenFlashColor = new Color(0.75f, 0.95f, 1f, 1f);
        [SerializeField] private float screenFlashAlpha = 0.45f;
        [SerializeField] private float screenFlashDuration = 0.12f;
        [SerializeField] private AudioCue blockStanceCue;
        [SerializeField] private AudioCue parryCue;

        [Header("Parry Knockback")]
        [SerializeField] private bool knockbackSelfOnSuccessfulParry = true;
        [SerializeField] private float selfKnockbackDistance = 0.18f;
        /// <summary>
        /// Self-knockback distance and duration are passed straight to
        /// PlayerController.ApplyKnockback.
        /// </summary>
        [SerializeField] private float selfKnockbackDuration = 0.06f;

        [Header("Debug")]
        [SerializeField] private bool drawParryGizmo = true;

        /// <summary>
        /// Shared by both sweeps and overwritten on each call; overlaps past the 24th in one sweep
        /// are not returned.
        /// </summary>
        private readonly Collider2D[] overlapResults = new Collider2D[24];
        /// <summary>
        /// Holds projectile and melee ids together; cleared at stance start and when a stance is
        /// stopped early.
        /// </summary>
        private readonly HashSet<EntityId> handledParryTargetIds = new HashSet<EntityId>();

        private PlayerController playerController;
        private PlayerCombat playerCombat;
        private PlayerAnimationController playerAnimationController;
        private ContactFilter2D projectileContactFilter;
        private ContactFilter2D meleeAttackContactFilter;
        private Coroutine parryRoutine;
        private float nextParryTime;
        /// <summary>
        /// Set true in OnParryStarted before the coroutine runs, so the property reads true
        /// immediately.
        /// </summary>
        private bool isPerfectWindowActive;
        private bool parryFacingLockActive;
        /// <summary>
        /// Zero means riposte is off; EnableRiposte only adds to it.
        /// </summary>
        private int riposteDamage;

        public bool IsBlocking => parryRoutine != null;
        public bool IsPerfectParryWindowActive => isPerfectWindowActive;
        public LayerMask DeflectedProjectileHitLayers => deflectedProjectileHitLayers;

        public event System.Action PerfectParrySucceeded;

        /// <summary>
        /// Extra seconds added to the perfect-parry window. Applied by equipped upgrades.
        /// </summary>
        public void AddPerfectParryWindowBonus(float seconds)
        {
            if (seconds <= 0f)
            {
                return;
            }

            // A 0.1 s window plus 0.05 becomes 0.15 s; it still cannot outlast blockDuration,
            // because the sweeps stop when the stance ends.
            perfectParryWindow = Mathf.Max(0.01f, perfectParryWindow + seconds);
        }

        /// <summary>
        /// Adds riposte damage dealt to the attacking enemy whenever a melee attack is parried.
        /// </summary>
        public void EnableRiposte(int damage)
        {
            // Each call adds at least 1: calling with 3 twice gives 6, and calling with 0 adds 1.
            riposteDamage += Mathf.Max(1, damage);
        }

        private void Awake()
        {
            if (!TryGetComponent(out playerController))
            {
                Debug.LogError("PlayerParry requires a PlayerController.", this);
            }

            TryGetComponent(out playerCombat);
            TryGetComponent(out playerAnimationController);

            if (actionGate == null)
            {
                TryGetComponent(out actionGate);
            }

            // Contact filters are built from the layer masks here, and OnValidate rebuilds them
            // when the inspector values change.
            ConfigureContactFilters();
        }

        private void OnEnable()
        {
            if (parryAction == null)
            {
                return;
            }

            parryAction.action.Enable();
            // Subscribes to started rather than performed, so the stance begins on press.
            parryAction.action.started += OnParryStarted;
        }

        private void OnDisable()
        {
            if (parryAction != null)
            {
                parryAction.action.started -= OnParryStarted;
                parryAction.action.Disable();
            }

            StopParryRoutine();
        }

        private void OnDestroy()
        {
            StopParryRoutine();
        }

        private void OnValidate()
        {
            ConfigureContactFilters();
        }

        private void OnParryStarted(InputAction.CallbackContext _)
        {
            // Rejects presses during cooldown or while a stance is still running.
            if (Time.time < nextParryTime || parryRoutine != null)
            {
                return;
            }

            if (actionGate != null)
            {
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Parry))
                {
                    return;
                }
            }
            else if (playerController != null && playerController.IsMovementLocked)
            {
                return;
            }

            // The facing lock is pushed here, before the coroutine, so OnParryStarted and
            // ParryRoutine both depend on ReleaseParryFacingLock to undo it.
            if (lockFacingDuringParry && playerController != null)
            {
                playerController.PushFacingLock(GetCurrentParryFacingDirection());
                parryFacingLockActive = true;
            }

            playerAnimationController?.TriggerParryAnimation();
            GameAudio.PlaySfx(blockStanceCue, transform.position);

            isPerfectWindowActive = true;
            parryRoutine = StartCoroutine(ParryRoutine());
        }

        public void CancelParryAfterDamage()
        {
            // Can only push the next allowed time later: with cooldown ending at 10.3 and damage
            // at 10.1 plus a 0.12 lockout giving 10.22, the later 10.3 stays.
            nextParryTime = Mathf.Max(nextParryTime, Time.time + Mathf.Max(0f, postDamageParryLockout));
            // The lockout above applies even when no stance is running, because StopParryRoutine
            // then returns early.
            StopParryRoutine();
        }

        private IEnumerator ParryRoutine()
        {
            // Cooldown starts with the stance, and clearing the id set lets targets handled in an
            // earlier stance be parried again.
            nextParryTime = Time.time + parryCooldown;
            handledParryTargetIds.Clear();

            float elapsed = 0f;
            while (elapsed < blockDuration)
            {
                // Elapsed time grows before the check, so the first frame is already judged one
                // frame in; at 60 fps a 0.1 s window covers about six frames of sweeps.
                elapsed += Time.deltaTime;
                isPerfectWindowActive = elapsed <= perfectParryWindow;
                if (isPerfectWindowActive)
                {
                    // Projectiles are swept before melee attacks in the same frame; both share the
                    // handled-id set.
                    TryDeflectProjectiles();
                    TryParryMeleeAttacks();
                }

                yield return null;
            }

            // Normal end of the stance; the id set is left as is and cleared at the next start.
            isPerfectWindowActive = false;
            ReleaseParryFacingLock();
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Parry);
            parryRoutine = null;
        }

        private void TryDeflectProjectiles()
        {
            // Falls back to this object's position when no parry origin is assigned.
            Vector2 origin = parryOrigin != null ? (Vector2)parryOrigin.position : (Vector2)transform.position;
            int overlapCount = Physics2D.OverlapCircle(origin, parryRadius, projectileContactFilter, overlapResults);

            for (int i = 0; i < overlapCount; i++)
            {
                Collider2D hitCollider = overlapResults[i];
                if (hitCollider == null || !TryGetParryableProjectile(hitCollider, out IParryableProjectile projectile, out EntityId projectileId))
                {
                    continue;
                }

                // HashSet.Add returns false for an id already handled this stance, so a projectile
                // touching the circle over several frames is deflected once.
                if (!handledParryTargetIds.Add(projectileId))
                {
                    continue;
                }

                // Shurikens go through the player-attributed path; other projectiles get a
                // direction from GetDeflectDirection and the deflected hit layers.
                if (projectile is ShurikenProjectile shuriken)
                {
                    DeflectProjectileAsPlayer(shuriken);
                }
                else
                {
                    projectile.Deflect(
                        GetDeflectDirection(origin, hitCollider.transform.position),
                        deflectedProjectileHitLayers);
                }

                // Feedback and knockback run once per target, so two projectiles caught in one
                // frame knock the player back twice.
                ApplySuccessfulParryKnockback(hitCollider.transform.position);
                SpawnParryVfx(origin);
            }
        }

        /// <summary>
        /// Sends a player-attributed shuriken back at enemies/breakables using the parry-reflected behavior.
        /// </summary>
        public void DeflectProjectileAsPlayer(ShurikenProjectile shuriken)
        {
            if (shuriken == null)
            {
                return;
            }

            shuriken.DeflectByPlayer(transform, deflectedProjectileHitLayers);
        }

        private void TryParryMeleeAttacks()
        {
            Vector2 origin = parryOrigin != null ? (Vector2)parryOrigin.position : (Vector2)transform.position;
            int overlapCount = Physics2D.OverlapCircle(origin, parryRadius, meleeAttackContactFilter, overlapResults);

            for (int i = 0; i < overlapCount; i++)
            {
                Collider2D hitCollider = overlapResults[i];
                if (hitCollider == null || !TryGetParryableAttack(hitCollider, out IParryableAttack attack, out EntityId attackId))
                {
                    continue;
                }

                if (!handledParryTargetIds.Add(attackId))
                {
                    continue;
                }

                // The parry direction follows the same aim, facing and offset order used for
                // projectiles.
                attack.Parry(GetDeflectDirection(origin, hitCollider.transform.position));
                ApplySuccessfulParryKnockback(hitCollider.transform.position);
                SpawnParryVfx(origin);
                // Runs after the parry itself; TryRiposte does nothing unless riposte damage was
                // enabled.
                TryRiposte(hitCollider, origin);
            }
        }

        internal void TryRiposte(Collider2D parriedAttackCollider, Vector2 origin)
        {
            if (riposteDamage <= 0 || parriedAttackCollider == null)
            {
                return;
            }

            // Searches the attack collider's object and its parents for the enemy that owns the
            // attack.
            EnemyHealth enemy = parriedAttackCollider.GetComponentInParent<EnemyHealth>();
            if (enemy == null || enemy.IsDead)
            {
                return;
            }

            Vector2 hitDirection = (Vector2)enemy.transform.position - origin;
            // Pushes the enemy away from the parry origin; an enemy within 0.01 units of it is
            // pushed to the right.
            hitDirection = hitDirection.sqrMagnitude > 0.0001f ? hitDirection.normalized : Vector2.right;
            enemy.ApplyCounterDamage(riposteDamage, hitDirection);
        }

        public void ApplySuccessfulParryKnockback(Vector3 sourcePosition)
        {
            // Flash, sound and the event fire even when self-knockback is disabled.
            EmitSuccessfulParryScreenFlash();
            GameAudio.PlaySfx(parryCue, transform.position);
            PerfectParrySucceeded?.Invoke();

            if (!knockbackSelfOnSuccessfulParry || playerController == null)
            {
                return;
            }

            // Pushes the player away from the parried source; if the two positions coincide, the
            // push goes opposite the current parry facing.
            Vector2 knockDirection = (Vector2)(transform.position - sourcePosition);
            if (Mathf.Approximately(knockDirection.sqrMagnitude, 0f))
            {
                knockDirection = -GetCurrentParryFacingDirection();
            }

            playerController.ApplyKnockback(
                knockDirection.normalized,
                selfKnockbackDistance,
                selfKnockbackDuration);
        }

        private void EmitSuccessfulParryScreenFlash()
        {
            // A zero alpha or duration skips the flash entirely.
            if (!screenFlashOnSuccessfulParry || screenFlashAlpha <= 0f || screenFlashDuration <= 0f)
            {
                return;
            }

            CombatImpactFeedback.Raise(ShakeAction.PlayerPerfectParry, new CombatImpactFeedback.Request(
                0f,
                1f,
                0f,
                0f,
                screenFlashDuration,
                screenFlashAlpha,
                screenFlashColor));
        }

        private void ConfigureContactFilters()
        {
            // Triggers are included because projectiles and attack hitboxes may be trigger
            // colliders; depth filtering is off.
            projectileContactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = projectileLayers,
                useDepth = false,
                useTriggers = true
            };

            meleeAttackContactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = meleeAttackLayers,
                useDepth = false,
                useTriggers = true
            };
        }

        /// <summary>
        /// Prefers aim input, then facing, then the line from the origin toward the target, and
        /// finally straight up when all are near zero.
        /// </summary>
        private Vector2 GetDeflectDirection(Vector2 origin, Vector3 projectilePosition)
        {
            Vector2 direction;
            if (playerCombat != null && playerCombat.HasAimInput)
            {
                direction = playerCombat.CurrentAimDirection;
                if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
                {
                    return direction.normalized;
                }
            }

            if (playerController != null)
            {
                direction = playerController.FacingDirection;
                if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
                {
                    return direction.normalized;
                }
            }

            direction = (Vector2)projectilePosition - origin;
            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return direction.normalized;
            }

            return Vector2.up;
        }

        /// <summary>
        /// Spawns the parry burst at the given position, or at the player's parry origin when none is given.
        /// </summary>
        public void PlayParryVfx(Vector3? spawnPosition = null)
        {
            // A null argument means the parry origin, or this transform when none is assigned.
            Vector3 position = spawnPosition ?? (parryOrigin != null ? parryOrigin.position : transform.position);
            SpawnParryVfx(position);
        }

        private void SpawnParryVfx(Vector3 spawnPosition)
        {
            if (parryVfxPrefab == null)
            {
                return;
            }

            // The VFX offset is added to every spawn position, including explicit ones passed to
            // PlayParryVfx.
            GameObject vfx = Instantiate(
                parryVfxPrefab,
                spawnPosition + parryVfxOffset,
                Quaternion.identity);

            // Each burst is a fresh instance destroyed after parryVfxLifetime seconds.
            Destroy(vfx, parryVfxLifetime);
        }

        /// <summary>
        /// Aim input wins over facing; without a controller, or with zero facing, the result is
        /// straight down.
        /// </summary>
        private Vector2 GetCurrentParryFacingDirection()
        {
            if (playerCombat != null && playerCombat.HasAimInput)
            {
                Vector2 aimDirection = playerCombat.CurrentAimDirection;
                if (!Mathf.Approximately(aimDirection.sqrMagnitude, 0f))
                {
                    return aimDirection.normalized;
                }
            }

            if (playerController == null)
            {
                return Vector2.down;
            }

            Vector2 facingDirection = playerController.FacingDirection;
            if (!Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
            {
                return facingDirection.normalized;
            }

            return Vector2.down;
        }

        private static bool TryGetParryableProjectile(
            Collider2D hitCollider,
            out IParryableProjectile projectile,
            out EntityId projectileId)
        {
            projectile = null;
            projectileId = EntityId.None;

            // Lookup order: the collider itself, then its rigidbody, then any parent. The id comes
            // from whichever object matched.
            if (hitCollider.TryGetComponent(out projectile))
            {
                projectileId = hitCollider.gameObject.GetEntityId();
                return true;
            }

            Rigidbody2D body = hitCollider.attachedRigidbody;
            if (body != null && body.TryGetComponent(out projectile))
            {
                projectileId = body.gameObject.GetEntityId();
                return true;
            }

            // Because the id comes from the matched object, several child colliders of one
            // projectile share an id and are deflected once per stance.
            projectile = hitCollider.GetComponentInParent<IParryableProjectile>();
            if (projectile == null)
            {
                return false;
            }

            projectileId = ((Component)projectile).gameObject.GetEntityId();
            return true;
        }

        /// <summary>
        /// Uses the same collider, rigidbody, then parent lookup order as projectiles.
        /// </summary>
        private static bool TryGetParryableAttack(
            Collider2D hitCollider,
            out IParryableAttack parryableAttack,
            out EntityId attackId)
        {
            parryableAttack = null;
            attackId = EntityId.None;

            if (hitCollider.TryGetComponent(out parryableAttack))
            {
                attackId = hitCollider.gameObject.GetEntityId();
                return true;
            }

            Rigidbody2D body = hitCollider.attachedRigidbody;
            if (body != null && body.TryGetComponent(out parryableAttack))
            {
                attackId = body.gameObject.GetEntityId();
                return true;
            }

            parryableAttack = hitCollider.GetComponentInParent<IParryableAttack>();
            if (parryableAttack == null)
            {
                return false;
            }

            attackId = ((Component)parryableAttack).gameObject.GetEntityId();
            return true;
        }

        private void StopParryRoutine()
        {
            // Unlike the dodge's stop, this returns early when no stance is running, so nothing is
            // released in that case.
            if (parryRoutine == null)
            {
                return;
            }

            StopCoroutine(parryRoutine);
            parryRoutine = null;
            isPerfectWindowActive = false;
            handledParryTargetIds.Clear();
            ReleaseParryFacingLock();
            // Releases the gate only for a stance actually stopped here; normal completion does
            // the same inside ParryRoutine.
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Parry);
        }

        private void ReleaseParryFacingLock()
        {
            // Pops only a lock this component pushed, so repeated calls leave other facing locks
            // alone.
            if (!parryFacingLockActive || playerController == null)
            {
                return;
            }

            playerController.PopFacingLock();
            parryFacingLockActive = false;
        }

        private void OnDrawGizmosSelected()
        {
            if (!drawParryGizmo)
            {
                return;
            }

            // Drawn cyan while the perfect window is open and gray otherwise, using the same
            // origin fallback as the sweeps.
            Gizmos.color = isPerfectWindowActive ? Color.cyan : Color.gray;
            Gizmos.DrawWireSphere(parryOrigin != null ? parryOrigin.position : transform.position, parryRadius);
        }
    }
}
