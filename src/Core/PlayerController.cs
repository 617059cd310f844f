/*
 * Moves a Rigidbody2D from input actions and keeps the facing direction that other components
 * read. Update samples the move and run actions, clamps input to length 1 and updates facing
 * unless a facing lock is held; FixedUpdate then moves the body with MovePosition unless movement
 * is locked or a knockback is playing. Facing locks are counted, so each PushFacingLock needs a
 * matching PopFacingLock, while ClearFacingLocks drops them all at once. ApplyKnockback runs a
 * coroutine that eases the body to a target point over fixed steps and suspends normal movement
 * until it finishes.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.Core
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class PlayerController : MonoBehaviour, IMovementStateProvider
    {
        [SerializeField] private InputActionReference moveAction;
        [SerializeField] private InputActionReference runAction;
        /// <summary>
        /// Base units per second; AddMoveSpeedPercent changes it at runtime.
        /// </summary>
        [SerializeField] private float moveSpeed = 6f;
        [SerializeField] private float runSpeedMultiplier = 1.45f;

        private Rigidbody2D cachedRigidbody2D;
        private Vector2 moveInput;
        private Vector2 facingDirection = Vector2.down;
        private Vector2 lockedFacingDirection = Vector2.down;
        private bool isMovementLocked;
        private bool runPressed;
        /// <summary>
        /// Depth of nested facing locks; facing stays frozen while it is above 0.
        /// </summary>
        private int facingLockCount;
        private bool isKnockbackActive;
        private Coroutine knockbackRoutine;

        public Vector2 FacingDirection => facingDirection;
        public bool IsMovementLocked => isMovementLocked;
        public bool IsFacingLocked => facingLockCount > 0;
        public Vector2 MoveInput => moveInput;
        public bool IsMoving => !Mathf.Approximately(moveInput.sqrMagnitude, 0f);
        public bool IsActivelyMoving => IsMoving && !isMovementLocked && !isKnockbackActive;
        /// <summary>
        /// Needs both the run action held and non-zero move input.
        /// </summary>
        public bool IsRunning => IsMoving && runPressed;
        /// <summary>
        /// Always the running top speed (6 * 1.45 = 8.7 by default) whether or not the player is
        /// running; used as the divisor for velocity-based animation speed.
        /// </summary>
        public float CurrentMaxSpeed => moveSpeed * runSpeedMultiplier;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("PlayerController requires a Rigidbody2D.", this);
            }
        }

        private void OnEnable()
        {
            ToggleAction(moveAction, true);
            ToggleAction(runAction, true);
        }

        private void OnDisable()
        {
            ToggleAction(moveAction, false);
            ToggleAction(runAction, false);

            // Cleared so readers see no stale input or run state while the component is disabled.
            moveInput = Vector2.zero;
            runPressed = false;
            ClearFacingLocks();
            StopKnockbackRoutine();
        }

        private void OnDestroy()
        {
            StopKnockbackRoutine();
        }

        private void Update()
        {
            if (moveAction == null)
            {
                moveInput = Vector2.zero;
                return;
            }

            Vector2 rawInput = moveAction.action.ReadValue<Vector2>();
            // The clamp keeps diagonal keyboard input from moving faster: (1,1) becomes about
            // (0.71,0.71).
            moveInput = Vector2.ClampMagnitude(rawInput, 1f);
            runPressed = runAction != null && runAction.action.IsPressed();

            // Input is still read while facing is locked; only facing is held at the locked
            // direction.
            if (IsFacingLocked)
            {
                facingDirection = lockedFacingDirection;
                return;
            }

            // Zero input keeps the previous facing, so an idle player still faces its last
            // direction.
            if (!Mathf.Approximately(moveInput.sqrMagnitude, 0f))
            {
                facingDirection = moveInput.normalized;
            }
        }

        private void FixedUpdate()
        {
            if (cachedRigidbody2D == null || isMovementLocked || isKnockbackActive)
            {
                return;
            }

            float speedMultiplier = IsRunning ? runSpeedMultiplier : 1f;
            // E.g. full input while running at a 0.02 s fixed step: 1 * 6 * 1.45 * 0.02 = 0.174
            // units per step.
            Vector2 displacement = moveInput * (moveSpeed * speedMultiplier * Time.fixedDeltaTime);
            cachedRigidbody2D.MovePosition(cachedRigidbody2D.position + displacement);
        }

        public void AddMoveSpeedPercent(float percent)
        {
            if (Mathf.Approximately(percent, 0f))
            {
                return;
            }

            // Percent is a fraction that compounds: 0.1 adds 10%, -0.5 halves; the 0.1 floor keeps
            // speed positive, e.g. -1.2 applied to 6 gives -1.2, which becomes 0.1.
            moveSpeed = Mathf.Max(0.1f, moveSpeed * (1f + percent));
        }

        public void SetMovementLocked(bool locked)
        {
            // Locking zeroes input for this frame only; Update reads the actions again next frame,
            // while FixedUpdate stays idle as long as the lock holds.
            isMovementLocked = locked;
            if (isMovementLocked)
            {
                moveInput = Vector2.zero;
                runPressed = false;
            }
        }

        public void PushFacingLock(Vector2 direction)
        {
            // The count rises even for a zero direction, which freezes the current facing instead
            // of setting a new one.
            facingLockCount++;
            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                lockedFacingDirection = direction.normalized;
                facingDirection = lockedFacingDirection;
            }
            else
            {
                lockedFacingDirection = facingDirection;
            }
        }

        public void PopFacingLock()
        {
            // Extra pops are ignored so the count never goes negative.
            if (facingLockCount <= 0)
            {
                return;
            }

            facingLockCount--;
        }

        public void ClearFacingLocks()
        {
            facingLockCount = 0;
            if (!Mathf.Approximately(facingDirection.sqrMagnitude, 0f))
            {
                lockedFacingDirection = facingDirection;
            }
        }

        public void ApplyKnockback(Vector2 direction, float distance, float duration)
        {
            if (cachedRigidbody2D == null)
            {
                return;
            }

            // A zero direction, distance or duration does nothing; negative distance or duration
            // are used as their absolute values.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f) ||
                Mathf.Approximately(distance, 0f) ||
                Mathf.Approximately(duration, 0f))
            {
                return;
            }

            // A new knockback replaces a running one and starts from the body's current position.
            StopKnockbackRoutine();
            knockbackRoutine = StartCoroutine(
                KnockbackRoutine(direction.normalized, Mathf.Abs(distance), Mathf.Abs(duration)));
        }

        private IEnumerator KnockbackRoutine(Vector2 direction, float distance, float duration)
        {
            isKnockbackActive = true;

            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + (direction * distance);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                // Advances by the fixed step and waits for the next physics step, so a 0.2 s
                // knockback at 0.02 s takes 10 steps, eased by SmoothStep at both ends.
                elapsed += Time.fixedDeltaTime;
                float normalized = Mathf.Clamp01(elapsed / duration);
                float eased = Mathf.SmoothStep(0f, 1f, normalized);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, eased));
                yield return new WaitForFixedUpdate();
            }

            // Snaps to the exact end point after the loop.
            cachedRigidbody2D.MovePosition(endPosition);
            isKnockbackActive = false;
            knockbackRoutine = null;
        }

        private void StopKnockbackRoutine()
        {
            if (knockbackRoutine == null)
            {
                return;
            }

            StopCoroutine(knockbackRoutine);
            knockbackRoutine = null;
            // The flag is cleared here because the coroutine's own reset lines never run once it
            // is stopped.
            isKnockbackActive = false;
        }

        private static void ToggleAction(InputActionReference actionReference, bool enabled)
        {
            if (actionReference == null)
            {
                return;
            }

            if (enabled)
            {
                actionReference.action.Enable();
            }
            else
            {
                actionReference.action.Disable();
            }
        }
    }
}
