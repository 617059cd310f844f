/*
 * Turns a dodge input into a short roll by moving the Rigidbody2D along a straight lerp over
 * physics steps. During the roll it shrinks the hurtbox and opens a timed perfect-dodge window
 * that other code reads through IsPerfectDodgeWindowActive. OnDodgePerformed checks the cooldown,
 * any roll in progress, and either the action gate or the controller's movement lock, then starts
 * DodgeRoutine; the stored coroutine handle doubles as the dodging flag. The routine takes the
 * movement lock, an optional facing lock and the gate's Dodge action. Both normal completion and
 * StopDodgeRoutine (disable, destroy, interrupt, or a gate cancel for Parry or Hitstun) restore
 * the hurtbox and release all three.
 */
using System.Collections;
using TopDown.Audio;
using TopDown.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.Combat
{
    /// <summary>
    /// Awake logs an error if either required component is absent, but DodgeRoutine uses both
    /// without null checks.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(PlayerController))]
    public class PlayerDodgeRoll : MonoBehaviour
    {
        [Header("Input")]
        [SerializeField] private InputActionReference dodgeAction;
        /// <summary>
        /// Optional. When unassigned, Awake looks for one on the same GameObject; with none found,
        /// the controller's movement lock alone decides whether a roll may start.
        /// </summary>
        [SerializeField] private PlayerActionGate actionGate;

        [Header("Audio")]
        [SerializeField] private AudioCue dodgeCue;

        [Header("Roll Motion")]
        [SerializeField] private float dodgeDistance = 1.8f;
        [SerializeField] private float dodgeDuration = 0.12f;
        /// <summary>
        /// Counted from the start of the roll, not its end; with 0.12 s of motion and 0.04 s of
        /// recovery, a 0.4 s cooldown leaves about 0.24 s after the roll finishes.
        /// </summary>
        [SerializeField] private float dodgeCooldown = 0.4f;
        /// <summary>
        /// Seconds after reaching the end point during which movement stays locked and the hurtbox
        /// stays shrunk.
        /// </summary>
        [SerializeField] private float postDodgeRecovery = 0.04f;
        [SerializeField] private bool lockFacingDuringDodge = true;

        [Header("Perfect Dodge")]
        [Tooltip("Window from the start of the roll during which an incoming hit is negated and converted into a counter.")]
        [SerializeField] private float perfectDodgeWindowDuration = 0.12f;

        [Header("Hurtbox Scaling")]
        [SerializeField] private Collider2D hurtboxCollider;
        /// <summary>
        /// When false, the collider keeps its original offset during the roll and only its size or
        /// radius changes.
        /// </summary>
        [SerializeField] private bool useCustomHurtboxOffsetDuringDodge;
        [SerializeField] private Vector2 hurtboxOffsetDuringDodge;
        /// <summary>
        /// Multiplies box and capsule size or circle radius; 0.55 turns a 1 by 2 box into 0.55 by
        /// 1.1.
        /// </summary>
        [SerializeField] private float hurtboxScaleDuringDodge = 0.55f;

        private Rigidbody2D cachedRigidbody2D;
        private PlayerController playerController;
        private PlayerAnimationController playerAnimationController;
        private Coroutine dodgeRoutine;
        private float nextDodgeTime;
        private float perfectDodgeWindowEnd;
        /// <summary>
        /// Records whether this component pushed a facing lock, so exactly one matching pop happens
        /// however the roll ends.
        /// </summary>
        private bool dodgeFacingLockActive;
        private Vector2 currentDodgeDirection = Vector2.down;

        private HurtboxType hurtboxType;
        /// <summary>
        /// Captured once in CacheHurtboxDefaults and written back when a roll ends, so changes made
        /// to the collider after Awake are overwritten at that point.
        /// </summary>
        private Vector2 originalSize;
        private float originalRadius;
        private Vector2 originalOffset;

        /// <summary>
        /// Needs both a running roll and Time.time not yet past the end, so stopping the roll
        /// closes the window even if time remains.
        /// </summary>
        public bool IsPerfectDodgeWindowActive => dodgeRoutine != null && Time.time <= perfectDodgeWindowEnd;
        public Collider2D HurtboxCollider => hurtboxCollider;
        public bool IsDodging => dodgeRoutine != null;
        public Vector2 DodgeDirection => currentDodgeDirection;

        /// <summary>
        /// Extra seconds added to the perfect-dodge window. Applied by equipped upgrades.
        /// </summary>
        public void AddPerfectDodgeWindowBonus(float seconds)
        {
            // Zero or negative amounts are ignored, so this can only widen the window.
            if (seconds <= 0f)
            {
                return;
            }

            // Adding 0.05 to 0.12 gives 0.17 s, but the window also needs the roll running, which
            // lasts 0.12 + 0.04 = 0.16 s by default, so it effectively ends at 0.16 s.
            perfectDodgeWindowDuration = Mathf.Max(0.01f, perfectDodgeWindowDuration + seconds);
        }

        /// <summary>
        /// Seconds removed from the dodge cooldown. Applied by equipped upgrades.
        /// Minimum cooldown is clamped at 0.05 s to prevent instant-chain rolling.
        /// </summary>
        public void ReduceDodgeCooldown(float seconds)
        {
            if (seconds <= 0f)
            {
                return;
            }

            // A 0.4 s cooldown reduced by 0.5 becomes 0.05 s rather than going negative.
            dodgeCooldown = Mathf.Max(0.05f, dodgeCooldown - seconds);
        }

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("PlayerDodgeRoll requires a Rigidbody2D.", this);
            }

            if (!TryGetComponent(out playerController))
            {
                Debug.LogError("PlayerDodgeRoll requires a PlayerController.", this);
            }

            if (actionGate == null)
            {
                TryGetComponent(out actionGate);
            }

            // Optional; the evade animation trigger is skipped when absent.
            TryGetComponent(out playerAnimationController);

            if (hurtboxCollider == null)
            {
                TryGetComponent(out hurtboxCollider);
            }

            // Runs after the hurtbox fallback so it caches the resolved collider.
            CacheHurtboxDefaults();
        }

        private void OnEnable()
        {
            // Returning here also skips the gate's cancel subscription, so without a dodge action
            // this component does not react to gate cancels.
            if (dodgeAction == null)
            {
                return;
            }

            dodgeAction.action.Enable();
            dodgeAction.action.performed += OnDodgePerformed;
            if (actionGate != null)
            {
                actionGate.CancelRequested += OnActionCancelRequested;
            }
        }

        private void OnDisable()
        {
            if (actionGate != null)
            {
                actionGate.CancelRequested -= OnActionCancelRequested;
            }

            if (dodgeAction != null)
            {
                dodgeAction.action.performed -= OnDodgePerformed;
                dodgeAction.action.Disable();
            }

            // Runs even with no roll active; StopDodgeRoutine then still resets the hurtbox,
            // clears the movement lock and ends the gate's Dodge action.
            StopDodgeRoutine();
        }

        private void OnDestroy()
        {
            StopDodgeRoutine();
        }

        private void OnDodgePerformed(InputAction.CallbackContext _)
        {
            // Rejects presses during cooldown or while a roll, including its recovery, is still
            // running.
            if (Time.time < nextDodgeTime || dodgeRoutine != null)
            {
                return;
            }

            // When a gate exists, its answer alone decides; the movement-lock check applies only
            // without a gate.
            if (actionGate != null)
            {
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Dodge))
                {
                    return;
                }
            }
            else if (playerController != null && playerController.IsMovementLocked)
            {
                return;
            }

            // Storing the handle makes IsDodging true before the routine's first step runs.
            dodgeRoutine = StartCoroutine(DodgeRoutine());
        }

        private IEnumerator DodgeRoutine()
        {
            // Set at roll start, so the cooldown overlaps the roll itself.
            nextDodgeTime = Time.time + dodgeCooldown;
            perfectDodgeWindowEnd = Time.time + Mathf.Max(0f, perfectDodgeWindowDuration);
            playerController.SetMovementLocked(true);
            GameAudio.PlaySfx(dodgeCue, transform.position);

            // Chosen before the facing lock is pushed, so the lock faces the roll direction.
            Vector2 rollDirection = GetRollDirection();
            currentDodgeDirection = rollDirection;

            if (lockFacingDuringDodge)
            {
                playerController.PushFacingLock(rollDirection);
                dodgeFacingLockActive = true;
            }

            playerAnimationController?.TriggerEvadeAnimation();

            SetDodgeHurtboxState(true);

            Vector2 startPosition = cachedRigidbody2D.position;
            // The end point is fixed at start; from (0,0) with input up-right, normalized to
            // (0.707, 0.707), a 1.8 distance ends at about (1.27, 1.27).
            Vector2 endPosition = startPosition + rollDirection * dodgeDistance;
            float elapsed = 0f;

            while (elapsed < dodgeDuration)
            {
                // Advances by the physics step, so the roll's length in time does not depend on
                // frame rate.
                elapsed += Time.fixedDeltaTime;
                // With a 0.02 s step and a 0.12 s duration, t runs 0.17, 0.33 and so on up to 1;
                // the clamp means a rounding-induced extra step only repeats the end point.
                float t = Mathf.Clamp01(elapsed / dodgeDuration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, t));

                yield return new WaitForFixedUpdate();
            }

            // Places the body exactly on the end point after the loop.
            cachedRigidbody2D.MovePosition(endPosition);

            yield return new WaitForSeconds(postDodgeRecovery);

            // dodgeRoutine is cleared last, so IsDodging stays true through the recovery wait.
            SetDodgeHurtboxState(false);
            playerController.SetMovementLocked(false);
            ReleaseDodgeFacingLock();
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Dodge);
            dodgeRoutine = null;
        }

        private Vector2 GetRollDirection()
        {
            // Movement input takes priority, then facing, then straight down when both are near
            // zero.
            Vector2 moveInput = playerController.MoveInput;
            if (!Mathf.Approximately(moveInput.sqrMagnitude, 0f))
            {
                return moveInput.normalized;
            }

            Vector2 facingDirection = playerController.FacingDirection;
            if (!Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
            {
                return facingDirection.normalized;
            }

            return Vector2.down;
        }

        private void CacheHurtboxDefaults()
        {
            if (hurtboxCollider == null)
            {
                hurtboxType = HurtboxType.Unsupported;
                return;
            }

            // Colliders other than box, capsule or circle become Unsupported, and
            // SetDodgeHurtboxState then leaves them untouched.
            switch (hurtboxCollider)
            {
                case BoxCollider2D box:
                    hurtboxType = HurtboxType.Box;
                    originalSize = box.size;
                    originalOffset = box.offset;
                    break;
                case CapsuleCollider2D capsule:
                    hurtboxType = HurtboxType.Capsule;
                    originalSize = capsule.size;
                    originalOffset = capsule.offset;
                    break;
                case CircleCollider2D circle:
                    hurtboxType = HurtboxType.Circle;
                    originalRadius = circle.radius;
                    originalOffset = circle.offset;
                    break;
                default:
                    hurtboxType = HurtboxType.Unsupported;
                    break;
            }
        }

        private void SetDodgeHurtboxState(bool enabled)
        {
            if (hurtboxCollider == null || hurtboxType == HurtboxType.Unsupported)
            {
                return;
            }

            // The custom offset applies only while shrinking; restoring always returns the cached
            // original.
            Vector2 targetOffset = enabled && useCustomHurtboxOffsetDuringDodge
                ? hurtboxOffsetDuringDodge
                : originalOffset;

            switch (hurtboxType)
            {
                case HurtboxType.Box:
                    BoxCollider2D box = (BoxCollider2D)hurtboxCollider;
                    box.size = enabled ? originalSize * hurtboxScaleDuringDodge : originalSize;
                    box.offset = targetOffset;
                    break;

                case HurtboxType.Capsule:
                    CapsuleCollider2D capsule = (CapsuleCollider2D)hurtboxCollider;
                    capsule.size = enabled ? originalSize * hurtboxScaleDuringDodge : originalSize;
                    capsule.offset = targetOffset;
                    break;

                case HurtboxType.Circle:
                    CircleCollider2D circle = (CircleCollider2D)hurtboxCollider;
                    // A 0.5 radius becomes 0.275 at the default scale.
                    circle.radius = enabled ? originalRadius * hurtboxScaleDuringDodge : originalRadius;
                    circle.offset = targetOffset;
                    break;
            }
        }

        /// <summary>
        /// Called when an incoming attack connects with the player during the dodge so the roll ends
        /// cleanly and the perfect-dodge window closes.
        /// </summary>
        public void InterruptDodgeForCounter()
        {
            // StopDodgeRoutine also clears the routine, which closes the window by itself; zeroing
            // the end keeps the stored time in the past as well.
            perfectDodgeWindowEnd = 0f;
            StopDodgeRoutine();
        }

        /// <summary>
        /// Also callable with no roll running; the cleanup below then still executes.
        /// </summary>
        private void StopDodgeRoutine()
        {
            if (dodgeRoutine != null)
            {
                StopCoroutine(dodgeRoutine);
                dodgeRoutine = null;
            }

            SetDodgeHurtboxState(false);

            if (playerController != null)
            {
                playerController.SetMovementLocked(false);
            }

            ReleaseDodgeFacingLock();
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Dodge);
        }

        private void OnActionCancelRequested(PlayerActionGate.PlayerAction requestedAction)
        {
            // Other requested actions leave the roll running.
            if (requestedAction == PlayerActionGate.PlayerAction.Parry
                || requestedAction == PlayerActionGate.PlayerAction.Hitstun)
            {
                StopDodgeRoutine();
            }
        }

        private void ReleaseDodgeFacingLock()
        {
            if (!dodgeFacingLockActive || playerController == null)
            {
                return;
            }

            playerController.PopFacingLock();
            dodgeFacingLockActive = false;
        }

        private enum HurtboxType
        {
            /// <summary>
            /// Marks a missing or unhandled collider type, so resizing is skipped.
            /// </summary>
            Unsupported,
            Box,
            Capsule,
            Circle
        }
    }
}
