/*
 * Runs the player's combat on a 2D rigidbody: a dash slash that moves the body along a snapped
 * direction over physics steps, a shuriken throw that spawns a projectile, and an aim stick that
 * drives a crosshair and guide line every frame. Input callbacks bound in OnEnable check their own
 * cooldown, then ask PlayerActionGate for permission, or check the controller's movement lock when
 * there is no gate. The slash coroutine holds a movement lock and a facing lock; StopSlashRoutine
 * releases both early on disable, destroy, or a parry or hitstun cancel. The aim direction read in
 * Update feeds both attacks, which fall back to the controller's facing while the stick is inside
 * the dead zone.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using TopDown.Audio;
using TopDown.Core;

namespace TopDown.Combat
{
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(PlayerController))]
    public class PlayerCombat : MonoBehaviour
    {
        /// <summary>
        /// Controls how the slash direction is quantized: Cardinal snaps to the two axes, EightWay
        /// to 45 degree steps, and Free keeps the normalized aim.
        /// </summary>
        private enum DirectionSnapMode
        {
            Cardinal,
            EightWay,
            Free
        }

        /// <summary>
        /// Offset moves the crosshair to crosshairRadius along the aim and rotates it; PivotRotate
        /// leaves it at the player's position and only rotates it.
        /// </summary>
        private enum CrosshairMode
        {
            Offset,
            PivotRotate
        }

        [Header("Input")]
        [SerializeField] private InputActionReference slashAction;
        [SerializeField] private InputActionReference shurikenAction;
        [SerializeField] private InputActionReference aimAction;

        /// <summary>
        /// Optional; Awake looks for one on the same GameObject if unset, and with none the
        /// handlers only check IsMovementLocked.
        /// </summary>
        [SerializeField] private PlayerActionGate actionGate;

        [Header("Dash Slash")]
        [SerializeField] private float dashDistance = 1.25f;
        [SerializeField] private float dashDuration = 0.06f;
        [SerializeField] private float postDashRecovery = 0.08f;
        /// <summary>
        /// Counted from the moment the slash starts, not when it ends, so with 0.2 and a 0.06 +
        /// 0.08 lock the next slash opens about 0.06 seconds after unlock.
        /// </summary>
        [SerializeField] private float slashCooldown = 0.2f;
        [SerializeField] private DirectionSnapMode slashDirectionSnapMode = DirectionSnapMode.EightWay;
        [SerializeField] private bool lockFacingDuringSlash = true;

        [Header("Shuriken")]
        [SerializeField] private ShurikenProjectile shurikenPrefab;
        [SerializeField] private Transform shurikenSpawnPoint;
        [SerializeField] private LayerMask shurikenHitLayers;
        [SerializeField] private float shurikenCooldown = 0.15f;
        [SerializeField] private AudioCue shurikenThrowCue;

        [Header("Aim & Crosshair")]
        [SerializeField] private Transform crosshairTransform;
        /// <summary>
        /// Also sets the length of the aim guide line.
        /// </summary>
        [SerializeField] private float crosshairRadius = 1.7f;
        [SerializeField] private CrosshairMode crosshairMode = CrosshairMode.Offset;
        [SerializeField] private bool smoothCrosshairRotation = true;
        [SerializeField] private float crosshairRotationSmoothTime = 0.05f;
        [SerializeField] private float crosshairMaxDegreesPerSecond = 1080f;
        /// <summary>
        /// Added to the computed angle, so with 90 an aim to the right (0 degrees) gives a rotation
        /// of 90 degrees.
        /// </summary>
        [SerializeField] private float crosshairRotationOffsetDegrees = 0f;
        [SerializeField] private LineRenderer aimGuideLine;
        /// <summary>
        /// Compared with the raw stick magnitude; below it aim counts as absent and the last aim
        /// direction is kept.
        /// </summary>
        [SerializeField] private float aimDeadZone = 0.2f;
        [SerializeField] private bool hideCrosshairWithoutAim = true;
        [SerializeField] private bool hideAimGuideWithoutAim = true;

        private Rigidbody2D cachedRigidbody2D;
        private PlayerController playerController;
        /// <summary>
        /// Non-null exactly while a dash slash runs; IsAttackActive and the slash guard read it.
        /// </summary>
        private Coroutine slashRoutine;

        private float nextSlashTime;
        private float nextShurikenTime;
        private bool hasAimInput;
        /// <summary>
        /// Alternates every slash, so variants go 0, 1, 0, 1.
        /// </summary>
        private bool nextAttackUsesSecondary;

        private Vector2 currentAimDirection = Vector2.down;
        private Vector2 lastAttackDirection = Vector2.down;
        private int lastAttackVariant;
        private int lastAttackId;

        /// <summary>
        /// Smoothed crosshair angle in degrees, seeded from the transform in Awake so smoothing
        /// starts from its existing rotation.
        /// </summary>
        private float currentCrosshairAngle;
        private float crosshairAngleVelocity;
        /// <summary>
        /// Records that this component pushed a facing lock, so it is popped once and only by this
        /// component.
        /// </summary>
        private bool slashFacingLockActive;
        /// <summary>
        /// Each component of a unit-length diagonal, 1 divided by the square root of 2.
        /// </summary>
        private const float DiagonalDirection = 0.70710678f;

        /// <summary>
        /// Raised only for slashes, with the snapped direction and the 0 or 1 variant, just before
        /// the dash coroutine starts.
        /// </summary>
        public event System.Action<Vector2, int> AttackStarted;

        public Vector2 CurrentAimDirection => currentAimDirection;
        public bool HasAimInput => hasAimInput;
        public Vector2 LastAttackDirection => lastAttackDirection;
        public int LastAttackVariant => lastAttackVariant;
        public int LastAttackId => lastAttackId;
        public bool IsAttackActive => slashRoutine != null;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("PlayerCombat requires a Rigidbody2D.", this);
            }

            if (!TryGetComponent(out playerController))
            {
                Debug.LogError("PlayerCombat requires a PlayerController.", this);
            }

            if (actionGate == null)
            {
                TryGetComponent(out actionGate);
            }

            if (aimGuideLine != null)
            {
                // Index 0 is the player position and index 1 the tip, as set in UpdateAimGuide.
                aimGuideLine.positionCount = 2;
            }

            if (crosshairTransform != null)
            {
                currentCrosshairAngle = crosshairTransform.eulerAngles.z;
            }
        }

        private void OnEnable()
        {
            BindAction(slashAction, OnSlashPerformed);
            BindAction(shurikenAction, OnShurikenPerformed);

            // The aim action gets no callback; it is polled each frame in RefreshAimAndCrosshair.
            ToggleAction(aimAction, true);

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

            UnbindAction(slashAction, OnSlashPerformed);
            UnbindAction(shurikenAction, OnShurikenPerformed);

            ToggleAction(aimAction, false);

            // Also unlocks movement and ends Attack on the gate, even when no slash was running.
            StopSlashRoutine();

            if (aimGuideLine != null)
            {
                aimGuideLine.enabled = false;
            }

            // Clears leftover angular velocity so smoothing starts fresh after re-enable.
            crosshairAngleVelocity = 0f;
        }

        private void OnDestroy()
        {
            StopSlashRoutine();
        }

        private void Update()
        {
            RefreshAimAndCrosshair();
        }

        private void OnSlashPerformed(InputAction.CallbackContext context)
        {
            // Both the cooldown and a running slash block a new one, so slashes never overlap.
            if (Time.time < nextSlashTime || slashRoutine != null)
            {
                return;
            }

            if (actionGate != null)
            {
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Attack))
                {
                    return;
                }
            }
            else if (playerController != null && playerController.IsMovementLocked)
            {
                return;
            }

            // Direction is fixed here and not re-read during the dash.
            Vector2 slashDirection = GetSlashDirection();
            lastAttackId++;
            lastAttackDirection = slashDirection;
            // The variant is taken before the toggle flips, so the first slash uses 0.
            lastAttackVariant = nextAttackUsesSecondary ? 1 : 0;
            nextAttackUsesSecondary = !nextAttackUsesSecondary;

            if (lockFacingDuringSlash && playerController != null)
            {
                playerController.PushFacingLock(slashDirection);
                slashFacingLockActive = true;
            }

            AttackStarted?.Invoke(lastAttackDirection, lastAttackVariant);
            // StartCoroutine runs DashSlashRoutine up to its first yield right away, so the
            // cooldown and movement lock are set before this returns.
            slashRoutine = StartCoroutine(DashSlashRoutine(slashDirection));
        }

        private void OnShurikenPerformed(InputAction.CallbackContext context)
        {
            // Cooldown and prefab are checked before the gate so a blocked throw never starts a
            // gate action.
            if (Time.time < nextShurikenTime || shurikenPrefab == null)
            {
                return;
            }

            if (actionGate != null)
            {
                if (!actionGate.TryStartAction(PlayerActionGate.PlayerAction.Shuriken))
                {
                    return;
                }
            }
            else if (playerController != null && playerController.IsMovementLocked)
            {
                return;
            }

            nextShurikenTime = Time.time + shurikenCooldown;

            Vector2 attackDirection = GetAttackDirection();
            // Falls back to the player's own transform when no spawn point is set.
            Transform spawn = shurikenSpawnPoint != null ? shurikenSpawnPoint : transform;
            // Spawned unrotated; the travel direction, hit layers and the player transform are
            // handed over through Launch.
            ShurikenProjectile projectile = Instantiate(
                shurikenPrefab,
                spawn.position,
                Quaternion.identity
            );

            projectile.Launch(attackDirection, shurikenHitLayers, transform);
            GameAudio.PlaySfx(shurikenThrowCue, spawn.position);
            // The Shuriken action is ended within the same call, so the gate holds it only while
            // this method runs.
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Shuriken);
        }

        private IEnumerator DashSlashRoutine(Vector2 direction)
        {
            nextSlashTime = Time.time + slashCooldown;

            if (playerController != null)
            {
                playerController.SetMovementLocked(true);
            }

            // A zero direction becomes down; anything else is normalized so dashDistance is exact.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }
            else
            {
                direction.Normalize();
            }

            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + (direction * dashDistance);

            float elapsed = 0f;
            // Advances by fixedDeltaTime per physics step: with 0.06 and a 0.02 step, t goes about
            // 0.33, 0.67, 1.0 over three steps.
            while (elapsed < dashDuration)
            {
                elapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(elapsed / dashDuration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, t));
                yield return new WaitForFixedUpdate();
            }

            // Places the body on the end point; when dashDuration is 0 or less the loop is skipped
            // and this is the only move.
            cachedRigidbody2D.MovePosition(endPosition);

            // Movement stays locked through the recovery pause.
            yield return new WaitForSeconds(postDashRecovery);

            if (playerController != null)
            {
                playerController.SetMovementLocked(false);
            }

            ReleaseSlashFacingLock();
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Attack);

            // Cleared last, so IsAttackActive stays true until every release above has run.
            slashRoutine = null;
        }

        /// <summary>
        /// Runs its releases whether or not a slash is active, so callers need no check first.
        /// </summary>
        private void StopSlashRoutine()
        {
            if (slashRoutine != null)
            {
                StopCoroutine(slashRoutine);
                slashRoutine = null;
            }

            if (playerController != null)
            {
                playerController.SetMovementLocked(false);
            }

            ReleaseSlashFacingLock();
            actionGate?.EndAction(PlayerActionGate.PlayerAction.Attack);
        }

        private void OnActionCancelRequested(PlayerActionGate.PlayerAction requestedAction)
        {
            // Only Parry and Hitstun requests cut a slash short; other requested actions leave it
            // running.
            if (requestedAction != PlayerActionGate.PlayerAction.Parry &&
                requestedAction != PlayerActionGate.PlayerAction.Hitstun)
            {
                return;
            }

            StopSlashRoutine();
        }

        private void RefreshAimAndCrosshair()
        {
            if (aimAction == null)
            {
                hasAimInput = false;
                return;
            }

            // When below the dead zone currentAimDirection is not touched, so it keeps the last
            // real aim.
            Vector2 aimInput = aimAction.action.ReadValue<Vector2>();
            if (aimInput.magnitude >= aimDeadZone)
            {
                hasAimInput = true;
                currentAimDirection = aimInput.normalized;
            }
            else
            {
                hasAimInput = false;
            }

            if (crosshairTransform == null)
            {
                // Without a crosshair only the guide line is updated.
                UpdateAimGuide(hasAimInput ? currentAimDirection : GetFallbackDirection(), hasAimInput || !hideAimGuideWithoutAim);
                return;
            }

            Vector2 targetDirection = hasAimInput ? currentAimDirection : GetFallbackDirection();

            bool shouldShowCrosshair = hasAimInput || !hideCrosshairWithoutAim;
            bool wasCrosshairVisible = crosshairTransform.gameObject.activeSelf;
            if (crosshairTransform.gameObject.activeSelf != shouldShowCrosshair)
            {
                crosshairTransform.gameObject.SetActive(shouldShowCrosshair);
            }

            // Snaps the angle when the crosshair has just become visible, so it does not sweep
            // from a stale angle.
            bool forceSnap = (!wasCrosshairVisible) && shouldShowCrosshair;
            UpdateCrosshairTransform(targetDirection, forceSnap);

            bool shouldShowAimGuide = hasAimInput || !hideAimGuideWithoutAim;
            UpdateAimGuide(targetDirection, shouldShowAimGuide);
        }

        private Vector2 GetAttackDirection()
        {
            if (hasAimInput)
            {
                return currentAimDirection;
            }

            return GetFallbackDirection();
        }

        /// <summary>
        /// Order: the controller's normalized facing, else the last aim direction when facing is
        /// zero or there is no controller.
        /// </summary>
        private Vector2 GetFallbackDirection()
        {
            if (playerController == null)
            {
                return currentAimDirection;
            }

            Vector2 facing = playerController.FacingDirection;
            if (!Mathf.Approximately(facing.sqrMagnitude, 0f))
            {
                return facing.normalized;
            }

            return currentAimDirection;
        }

        private Vector2 GetSlashDirection()
        {
            Vector2 attackDirection = GetAttackDirection();

            switch (slashDirectionSnapMode)
            {
                case DirectionSnapMode.Cardinal:
                    return SnapToCardinal(attackDirection);
                case DirectionSnapMode.EightWay:
                    return SnapToEightWay(attackDirection);
                case DirectionSnapMode.Free:
                default:
                    if (!Mathf.Approximately(attackDirection.sqrMagnitude, 0f))
                    {
                        return attackDirection.normalized;
                    }

                    return Vector2.down;
            }
        }

        private static Vector2 SnapToCardinal(Vector2 direction)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return Vector2.down;
            }

            // Ties go horizontal, so (0.5, 0.5) snaps to right.
            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
            {
                return new Vector2(Mathf.Sign(direction.x), 0f);
            }

            return new Vector2(0f, Mathf.Sign(direction.y));
        }

        private static Vector2 SnapToEightWay(Vector2 direction)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                return Vector2.down;
            }

            // Atan2 returns -180 to 180, shifted to 0 to 360, e.g. (-1, -1) gives -135 then 225,
            // and 225 / 45 = 5, the down-left case.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            if (angle < 0f)
            {
                angle += 360f;
            }

            // The % 8 folds a rounded 8 back to 0, e.g. 350 degrees gives 7.78, rounds to 8, and
            // becomes right.
            int segment = Mathf.RoundToInt(angle / 45f) % 8;
            switch (segment)
            {
                case 0: return Vector2.right;
                case 1: return new Vector2(DiagonalDirection, DiagonalDirection);
                case 2: return Vector2.up;
                case 3: return new Vector2(-DiagonalDirection, DiagonalDirection);
                case 4: return Vector2.left;
                case 5: return new Vector2(-DiagonalDirection, -DiagonalDirection);
                case 6: return Vector2.down;
                default: return new Vector2(DiagonalDirection, -DiagonalDirection);
            }
        }

        private void UpdateAimGuide(Vector2 direction, bool shouldShow)
        {
            if (aimGuideLine == null)
            {
                return;
            }

            if (aimGuideLine.enabled != shouldShow)
            {
                aimGuideLine.enabled = shouldShow;
            }

            if (!shouldShow)
            {
                return;
            }

            Vector3 origin = transform.position;
            // Normalized again so the tip sits exactly crosshairRadius from the player.
            Vector3 tipPosition = origin + (Vector3)(direction.normalized * crosshairRadius);

            aimGuideLine.SetPosition(0, origin);
            aimGuideLine.SetPosition(1, tipPosition);
        }

        private void UpdateCrosshairTransform(Vector2 direction, bool forceSnapRotation)
        {
            if (crosshairTransform == null)
            {
                return;
            }

            // A zero direction would make Atan2 give 0 (right), so down is used instead.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }

            // For example, an up direction gives 90 plus the offset.
            float targetAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + crosshairRotationOffsetDegrees;
            float smoothedAngle = GetSmoothedCrosshairAngle(targetAngle, forceSnapRotation);

            // Both modes use the same rotation; they differ only in where the crosshair is placed.
            if (crosshairMode == CrosshairMode.PivotRotate)
            {
                crosshairTransform.position = transform.position;
                crosshairTransform.rotation = Quaternion.Euler(0f, 0f, smoothedAngle);
            }
            else
            {
                crosshairTransform.position = transform.position + (Vector3)(direction.normalized * crosshairRadius);
                crosshairTransform.rotation = Quaternion.Euler(0f, 0f, smoothedAngle);
            }
        }

        private float GetSmoothedCrosshairAngle(float targetAngle, bool forceSnap)
        {
            // Snapping also clears velocity so the next smoothed frame does not overshoot.
            if (!smoothCrosshairRotation || forceSnap)
            {
                crosshairAngleVelocity = 0f;
                currentCrosshairAngle = targetAngle;
                return currentCrosshairAngle;
            }

            // A smooth time of zero is treated as a snap.
            if (Mathf.Approximately(crosshairRotationSmoothTime, 0f))
            {
                crosshairAngleVelocity = 0f;
                currentCrosshairAngle = targetAngle;
                return currentCrosshairAngle;
            }

            // SmoothDampAngle follows the shortest way around the circle, so 350 to 10 passes
            // through 0; it uses Time.deltaTime because this runs from Update.
            currentCrosshairAngle = Mathf.SmoothDampAngle(
                currentCrosshairAngle,
                targetAngle,
                ref crosshairAngleVelocity,
                crosshairRotationSmoothTime,
                crosshairMaxDegreesPerSecond,
                Time.deltaTime
            );

            return currentCrosshairAngle;
        }

        private void ReleaseSlashFacingLock()
        {
            // Without the flag this could pop a facing lock pushed by another component.
            if (!slashFacingLockActive || playerController == null)
            {
                return;
            }

            playerController.PopFacingLock();
            slashFacingLockActive = false;
        }

        private static void BindAction(InputActionReference actionReference, System.Action<InputAction.CallbackContext> callback)
        {
            if (actionReference == null)
            {
                return;
            }

            // UnbindAction reverses this order, removing the callback before disabling.
            actionReference.action.Enable();
            actionReference.action.performed += callback;
        }

        private static void UnbindAction(InputActionReference actionReference, System.Action<InputAction.CallbackContext> callback)
        {
            if (actionReference == null)
            {
                return;
            }

            actionReference.action.performed -= callback;
            actionReference.action.Disable();
        }

        /// <summary>
        /// Used for the aim action, which is polled instead of given a callback.
        /// </summary>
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
