/*
 * Drives the player's Animator from movement and combat state. Each frame Update writes the facing
 * from PlayerController into MoveX/MoveY, then derives Speed, IsMoving and IsRunning either from
 * input or from Rigidbody2D velocity. Attacks arrive through PlayerCombat.AttackStarted
 * (subscribed while enabled) or TriggerAttackAnimation; both set facing, start a timed direction
 * lock that UpdateDirection honours, and fire the Attack trigger with AttackVariant. Parameter
 * names are hashed once in Awake, and a blank name becomes -1 so its setter is skipped. Counter
 * strikes use the Counter trigger when the controller declares it, otherwise they force-play named
 * states that EndCounterAnimation later undoes.
 */
using System.Collections.Generic;
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Core
{
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(PlayerController))]
    public class PlayerAnimationController : MonoBehaviour
    {
        /// <summary>
        /// Optional; when left empty OnEnable looks for a PlayerCombat on this object, and without
        /// one attacks only start through TriggerAttackAnimation.
        /// </summary>
        [SerializeField] private PlayerCombat playerCombat;
        /// <summary>
        /// Read only when useInputForMovementState is false; Awake fills it from this object's
        /// Rigidbody2D if unset.
        /// </summary>
        [SerializeField] private Rigidbody2D velocitySource;
        /// <summary>
        /// True: Speed and IsMoving come from PlayerController input; false: from measured velocity
        /// compared with CurrentMaxSpeed.
        /// </summary>
        [SerializeField] private bool useInputForMovementState = true;
        /// <summary>
        /// Input magnitude below this counts as standing still, e.g. a stick at 0.03 gives IsMoving
        /// false and Speed 0.
        /// </summary>
        [SerializeField] private float movementInputThreshold = 0.05f;
        /// <summary>
        /// Speed target while walking, scaled by input magnitude: full stick gives 0.55, half stick
        /// 0.275; running always sends 1.
        /// </summary>
        [SerializeField] private float walkSpeedAnimatorValue = 0.55f;

        [Header("Attack Direction Lock")]
        [SerializeField] private bool lockDirectionDuringAttack = true;
        /// <summary>
        /// Seconds after an attack or counter during which UpdateDirection keeps lastDirection
        /// instead of following PlayerController facing; negative values count as 0.
        /// </summary>
        [SerializeField] private float attackDirectionLockDuration = 0.55f;

        [Header("Animator Parameters")]
        [SerializeField] private string moveXParameter = "MoveX";
        [SerializeField] private string moveYParameter = "MoveY";
        [SerializeField] private string speedParameter = "Speed";
        [SerializeField] private string movingParameter = "IsMoving";
        [SerializeField] private string runningParameter = "IsRunning";
        [SerializeField] private string attackTriggerParameter = "Attack";
        [SerializeField] private string attackVariantParameter = "AttackVariant";
        [SerializeField] private string evadeTriggerParameter = "Evade";
        [SerializeField] private string parryTriggerParameter = "Parry";
        [SerializeField] private string deathTriggerParameter = "Death";
        /// <summary>
        /// Damping time passed to Animator.SetFloat so Speed eases toward its target instead of
        /// jumping.
        /// </summary>
        [SerializeField] private float speedDampTime = 0.08f;

        [Header("Counter / Special Attack States")]
        [Tooltip("Trigger that drives the counter blend-tree states in the Actions layer " +
                 "(mirrors the Attack trigger). When present, the counter is played via this trigger + " +
                 "AttackVariant, exactly like normal attacks.")]
        [SerializeField] private string counterTriggerParameter = "Counter";
        [Tooltip("FALLBACK ONLY state name prefix; final names are e.g. Player_Special_Attack1_E / _W and Attack2_E / _W.")]
        [SerializeField] private string counterStatePrefix = "Player_Special_Attack";
        [Tooltip("FALLBACK ONLY: layer that holds the special-attack states if the Counter trigger is not wired (Base Layer = 0).")]
        [SerializeField] private int counterLayerIndex = 0;
        [Tooltip("FALLBACK ONLY locomotion state to return to after the counter if the pre-counter state can't be restored.")]
        [SerializeField] private string counterReturnStateName = "Idle_BT";

        /// <summary>
        /// Last non-zero, normalized facing sent to MoveX/MoveY; starts pointing down so the first
        /// frame already has a direction.
        /// </summary>
        private Vector2 lastDirection = Vector2.down;
        private int counterTriggerHash;
        /// <summary>
        /// Full-path hash of the state on counterLayerIndex captured at the first strike of a
        /// fallback counter; hasCounterReturnState says whether it holds a captured value.
        /// </summary>
        private int counterReturnStateHash;
        private bool hasCounterReturnState;
        /// <summary>
        /// Set only when PlayCounterStrike took the Play fallback; EndCounterAnimation does nothing
        /// unless it is true.
        /// </summary>
        private bool usedCounterPlayFallback;
        private Animator cachedAnimator;
        private PlayerController playerController;
        /// <summary>
        /// Time.time until which the attack direction lock holds; the initial 0 means no lock at
        /// start.
        /// </summary>
        private float directionLockUntilTime;

        private int moveXHash;
        private int moveYHash;
        private int speedHash;
        private int movingHash;
        private int runningHash;
        private int attackTriggerHash;
        private int attackVariantHash;
        private int evadeTriggerHash;
        private int parryTriggerHash;
        private int deathTriggerHash;
        /// <summary>
        /// Hashes of the parameters the Animator controller actually declares, filled once in
        /// Awake; used where a trigger may be missing from the controller.
        /// </summary>
        private readonly HashSet<int> animatorParameterHashes = new HashSet<int>();

        private void Awake()
        {
            if (!TryGetComponent(out cachedAnimator))
            {
                Debug.LogError("PlayerAnimationController requires an Animator.", this);
            }

            if (!TryGetComponent(out playerController))
            {
                Debug.LogError("PlayerAnimationController requires a PlayerController.", this);
            }

            if (velocitySource == null)
            {
                TryGetComponent(out velocitySource);
            }

            // Runs after the Animator lookup because CacheAnimatorParameters reads
            // cachedAnimator's parameter list.
            CacheHashes();
        }

        private void OnEnable()
        {
            // The lookup sits here so every enable subscribes once, and the matching unsubscribe
            // in OnDisable keeps handlers from doubling when the component is toggled.
            if (playerCombat == null)
            {
                TryGetComponent(out playerCombat);
            }

            if (playerCombat != null)
            {
                playerCombat.AttackStarted += OnAttackStarted;
            }
        }

        private void OnDisable()
        {
            if (playerCombat != null)
            {
                playerCombat.AttackStarted -= OnAttackStarted;
            }
        }

        private void Update()
        {
            if (cachedAnimator == null || playerController == null)
            {
                return;
            }

            UpdateDirection();
            UpdateMovementStates();
        }

        public void TriggerEvadeAnimation()
        {
            if (cachedAnimator == null || evadeTriggerHash == -1)
            {
                return;
            }

            cachedAnimator.SetTrigger(evadeTriggerHash);
        }

        public void TriggerAttackAnimation(Vector2 direction, int attackVariant)
        {
            // Same path as the PlayerCombat.AttackStarted event, for callers that start attacks
            // without raising it.
            OnAttackStarted(direction, attackVariant);
        }

        // Special counter strike (mirrors TriggerAttackAnimation).
        //   strikeIndex : 0 = Attack1, 1 = Attack2.
        //   faceDir     : the locked press direction; it is snapped into MoveX/MoveY and the
        //                 attack-direction lock is refreshed so UpdateDirection can't flip facing mid-counter.
        // Preferred path: the Counter trigger drives the counter blend trees (exactly like normal attacks),
        // with AttackVariant selecting Attack1/Attack2. Fallback path: force-play the directional counter
        // state on counterLayerIndex.
        public void PlayCounterStrike(int strikeIndex, Vector2 faceDir)
        {
            if (cachedAnimator == null)
            {
                return;
            }

            // A zero faceDir keeps the current facing and leaves the lock timer alone. The timer
            // is set even when lockDirectionDuringAttack is off, but UpdateDirection only honours
            // it while that flag is on.
            if (!Mathf.Approximately(faceDir.sqrMagnitude, 0f))
            {
                lastDirection = faceDir.normalized;
                directionLockUntilTime = Time.time + Mathf.Max(0f, attackDirectionLockDuration);
                PushDirectionToAnimator();
            }

            // Negative indices clamp to 0 and larger ones wrap: 0→0, 1→1, 2→0, 3→1, -4→0.
            int variant = Mathf.Max(0, strikeIndex) % 2;

            // Checks the cached parameter list, so the trigger path is chosen only when the
            // controller really declares Counter, not merely when the name is non-blank.
            if (HasAnimatorParameter(counterTriggerHash))
            {
                usedCounterPlayFallback = false;
                if (attackVariantHash != -1)
                {
                    cachedAnimator.SetInteger(attackVariantHash, variant); // 0 = Attack1, 1 = Attack2
                }

                cachedAnimator.SetTrigger(counterTriggerHash); // drive the Actions-layer counter blend tree
                return;
            }

            usedCounterPlayFallback = true;

            // Only the first strike (index 0 or below) records the return state, so a second
            // strike played from inside a counter state does not overwrite it with that counter
            // state.
            if (strikeIndex <= 0)
            {
                counterReturnStateHash = cachedAnimator.GetCurrentAnimatorStateInfo(counterLayerIndex).fullPathHash;
                hasCounterReturnState = true;
            }

            // Only the sign of x matters: negative picks W, zero or positive picks E, so pure
            // up/down facing plays the E state. E.g. strikeIndex 1 with faceDir (-1,0) and the
            // default prefix plays Player_Special_Attack2_W.
            string face = faceDir.x < 0f ? "W" : "E";
            string stateName = $"{counterStatePrefix}{variant + 1}_{face}"; // Attack1 = idx0, Attack2 = idx1
            // Play jumps straight into the state at normalized time 0 on counterLayerIndex,
            // bypassing the controller's transitions.
            cachedAnimator.Play(stateName, counterLayerIndex, 0f);
        }

        // Leave the counter pose: restore whatever locomotion/attack state we were in before the
        // counter (falls back to counterReturnStateName).
        public void EndCounterAnimation()
        {
            // After the trigger path the Animator's own transitions end the counter, so there is
            // nothing to restore.
            if (cachedAnimator == null || !usedCounterPlayFallback)
            {
                return; // blend-tree counter is self-driving.
            }

            // A zero hash counts as nothing captured; the configured state name is played instead,
            // and if that is blank the layer is left as it is.
            if (hasCounterReturnState && counterReturnStateHash != 0)
            {
                cachedAnimator.Play(counterReturnStateHash, counterLayerIndex, 0f);
            }
            else if (!string.IsNullOrEmpty(counterReturnStateName))
            {
                cachedAnimator.Play(counterReturnStateName, counterLayerIndex, 0f);
            }

            // Both flags reset, so further calls do nothing until the next fallback strike.
            hasCounterReturnState = false;
            usedCounterPlayFallback = false;
        }

        public void TriggerParryAnimation()
        {
            if (cachedAnimator == null || parryTriggerHash == -1)
            {
                return;
            }

            cachedAnimator.SetTrigger(parryTriggerHash);
        }

        public void TriggerDeathAnimation()
        {
            // Unlike evade and parry, death also checks the cached parameter list, so a controller
            // without that trigger gets no SetTrigger call.
            if (cachedAnimator == null || !HasAnimatorParameter(deathTriggerHash))
            {
                return;
            }

            cachedAnimator.SetTrigger(deathTriggerHash);
        }

        private void OnAttackStarted(Vector2 direction, int attackVariant)
        {
            // A zero direction keeps the previous facing but the attack still fires.
            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                lastDirection = direction.normalized;
                PushDirectionToAnimator();
            }

            if (lockDirectionDuringAttack)
            {
                // Each attack restarts the window from the current time, so a follow-up attack
                // inside the window extends the lock.
                directionLockUntilTime = Time.time + Mathf.Max(0f, attackDirectionLockDuration);
            }

            if (cachedAnimator != null && attackVariantHash != -1)
            {
                cachedAnimator.SetInteger(attackVariantHash, attackVariant);
            }

            if (cachedAnimator != null && attackTriggerHash != -1)
            {
                cachedAnimator.SetTrigger(attackTriggerHash);
            }
        }

        /// <summary>
        /// While the lock runs, the stored facing is re-sent unchanged; otherwise it follows
        /// PlayerController.FacingDirection and keeps the last value when that is zero.
        /// </summary>
        private void UpdateDirection()
        {
            if (lockDirectionDuringAttack && Time.time < directionLockUntilTime)
            {
                PushDirectionToAnimator();
                return;
            }

            Vector2 currentFacing = playerController.FacingDirection;
            if (!Mathf.Approximately(currentFacing.sqrMagnitude, 0f))
            {
                lastDirection = currentFacing.normalized;
            }

            PushDirectionToAnimator();
        }

        /// <summary>
        /// Writes lastDirection into MoveX/MoveY, skipping either one whose name was blank.
        /// </summary>
        private void PushDirectionToAnimator()
        {
            if (moveXHash != -1)
            {
                cachedAnimator.SetFloat(moveXHash, lastDirection.x);
            }

            if (moveYHash != -1)
            {
                cachedAnimator.SetFloat(moveYHash, lastDirection.y);
            }
        }

        private void UpdateMovementStates()
        {
            float speedValue;
            bool isMoving;

            if (useInputForMovementState)
            {
                float moveMagnitude = playerController.MoveInput.magnitude;
                // A movement lock forces the idle values even while the stick is held.
                isMoving = moveMagnitude >= movementInputThreshold && !playerController.IsMovementLocked;

                if (!isMoving)
                {
                    speedValue = 0f;
                }
                else
                {
                    // E.g. walking at magnitude 0.8 gives 0.55 * 0.8 = 0.44.
                    speedValue = playerController.IsRunning
                        ? 1f
                        : walkSpeedAnimatorValue * Mathf.Clamp01(moveMagnitude);
                }
            }
            else
            {
                // Speed is velocity over CurrentMaxSpeed, clamped to 0..1; with default
                // PlayerController values the max is 8.7, so walking at 6 gives about 0.69 and
                // running at 8.7 gives 1.
                float velocityMagnitude = velocitySource != null ? velocitySource.linearVelocity.magnitude : 0f;
                float maxSpeed = playerController.CurrentMaxSpeed;

                // A zero max speed yields 0 instead of dividing by zero.
                speedValue = Mathf.Approximately(maxSpeed, 0f)
                    ? 0f
                    : Mathf.Clamp01(velocityMagnitude / maxSpeed);
                isMoving = !Mathf.Approximately(velocityMagnitude, 0f);
            }

            if (speedHash != -1)
            {
                cachedAnimator.SetFloat(speedHash, speedValue, speedDampTime, Time.deltaTime);
            }

            if (movingHash != -1)
            {
                cachedAnimator.SetBool(movingHash, isMoving);
            }

            if (runningHash != -1)
            {
                // PlayerController.IsRunning only needs input and the run button, so isMoving is
                // also required here to keep a locked player from showing as running.
                cachedAnimator.SetBool(runningHash, isMoving && playerController.IsRunning);
            }
        }

        /// <summary>
        /// Each name becomes its Animator hash, or -1 when blank; the declared-parameter set is
        /// rebuilt afterwards.
        /// </summary>
        private void CacheHashes()
        {
            moveXHash = StringToHashOrNegative(moveXParameter);
            moveYHash = StringToHashOrNegative(moveYParameter);
            speedHash = StringToHashOrNegative(speedParameter);
            movingHash = StringToHashOrNegative(movingParameter);
            runningHash = StringToHashOrNegative(runningParameter);
            attackTriggerHash = StringToHashOrNegative(attackTriggerParameter);
            attackVariantHash = StringToHashOrNegative(attackVariantParameter);
            evadeTriggerHash = StringToHashOrNegative(evadeTriggerParameter);
            parryTriggerHash = StringToHashOrNegative(parryTriggerParameter);
            deathTriggerHash = StringToHashOrNegative(deathTriggerParameter);
            counterTriggerHash = StringToHashOrNegative(counterTriggerParameter);
            CacheAnimatorParameters();
        }

        private bool HasAnimatorParameter(int parameterHash)
        {
            // The -1 check keeps a blank name from ever counting as present.
            return parameterHash != -1 && animatorParameterHashes.Contains(parameterHash);
        }

        private void CacheAnimatorParameters()
        {
            animatorParameterHashes.Clear();

            if (cachedAnimator == null)
            {
                return;
            }

            AnimatorControllerParameter[] parameters = cachedAnimator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                animatorParameterHashes.Add(parameters[i].nameHash);
            }
        }

        private static int StringToHashOrNegative(string parameterName)
        {
            return string.IsNullOrWhiteSpace(parameterName) ? -1 : Animator.StringToHash(parameterName);
        }
    }
}
