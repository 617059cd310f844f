/*
 * Drives a melee enemy that holds a horizontal slot beside the player, attacks in a tell, strike
 * and recovery cycle, blocks ordinary hits, and opens itself to a finishing hit only after one of
 * its attacks is parried. Update finds the target, flips the visuals and weapon, picks a side and
 * starts attacks, while FixedUpdate moves the body toward the slot only in the Chase state.
 * Coroutines run each timed phase, and their handle fields double as busy flags that TakeHit,
 * TryStartAttack and CanAcceptExternalAction test for null. The duelState value is shared by
 * Update, FixedUpdate, the coroutines, the animation events and the public entry points, and it is
 * rechecked after every wait so a parry can cut an attack short.
 */
using TopDown.Audio;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Enemies
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemySwordsmanDuelist : MonoBehaviour, IDamageable
    {
        [Header("Targeting")]
        [SerializeField] private Transform targetOverride;
        /// <summary>
        /// Searched for only when targetOverride is unset. A blank tag makes FindPlayerTransform
        /// return null, and the enemy then does nothing in Update or FixedUpdate.
        /// </summary>
        [SerializeField] private string playerTag = "Player";

        /// <summary>
        /// World units per second. It is scaled by crippleSpeedMultiplier and overwritten by
        /// ApplyPhaseTuning relative to the value captured in Awake.
        /// </summary>
        [SerializeField] private float moveSpeed = 3f;
        /// <summary>
        /// The slot sits this far from the player on x, at the player's y. For example, a player at
        /// x=4 with side sign -1 gives a slot at x=2.35.
        /// </summary>
        [SerializeField] private float preferredLateralDistance = 1.65f;
        /// <summary>
        /// Used only as 1.5 times its value in the side-switch threshold. With the defaults that
        /// threshold is 1.65 + 0.375 = 2.025.
        /// </summary>
        [SerializeField] private float lateralDistanceTolerance = 0.25f;
        /// <summary>
        /// The full value gates attacks, 1.5 times it starts overlap resolution, and half of it
        /// counts as arrived at the slot on y.
        /// </summary>
        [SerializeField] private float verticalAlignmentTolerance = 0.22f;
        /// <summary>
        /// Below this x gap the enemy backs off. 0.8 times it (0.76 by default) is the closest gap
        /// at which an attack may start.
        /// </summary>
        [SerializeField] private float minimumBodyDistance = 0.95f;
        [SerializeField] private float slotArriveThreshold = 0.08f;
        /// <summary>
        /// Delay after a side change, or after overlap starts, before UpdateFacingAndSide may pick
        /// a new side.
        /// </summary>
        [SerializeField] private float sideSwitchCooldown = 0.5f;

        /// <summary>
        /// Horizontal offset of the hitbox in front of the body, mirrored by facing in
        /// UpdateAttackPose.
        /// </summary>
        [SerializeField] private float attackReach = 0.9f;
        /// <summary>
        /// The greatest x gap at which an attack starts. With the defaults, attacks start only with
        /// an x gap from 0.76 to 2 and a y gap of at most 0.22.
        /// </summary>
        [SerializeField] private float attackRange = 2f;
        [SerializeField] private bool useSeparateTellAnimation = true;
        [SerializeField] private float tellDuration = 0.32f;
        /// <summary>
        /// When true, the hitbox waits for animation events and attackAnimationDuration sets the
        /// window. When false, the hitbox opens at once for fallbackHitboxDuration.
        /// </summary>
        [SerializeField] private bool useAnimationEventsForAttackHitbox = true;
        [SerializeField] private float attackAnimationDuration = 0.32f;
        [SerializeField] private float fallbackHitboxDuration = 0.2f;
        [SerializeField] private float recoveryDuration = 0.28f;
        /// <summary>
        /// Counted from the start of AttackRoutine, not from its end, so the tell, strike and
        /// recovery all eat into it.
        /// </summary>
        [SerializeField] private float attackCooldown = 0.6f;
        [Header("Attack")]
        [SerializeField] private EnemyParryableMeleeAttack meleeAttack;
        [SerializeField] private Transform attackOrigin;
        [SerializeField] private float attackVerticalOffset;
        [Header("Attack Tell Feedback")]
        [SerializeField] private GameObject tellVfxPrefab;
        [SerializeField] private Vector3 tellVfxOffset;
        [SerializeField] private float tellVfxLifetime = 0.35f;
        [SerializeField] private bool spawnTellVfxAutomatically = true;

        [Header("Advanced Duel AI")]
        [SerializeField] private bool alternateAttackPattern = true;
        [SerializeField] private float patternBChanceWhenRandom = 0.5f;
        /// <summary>
        /// Pattern B scales tell, strike, recovery and cooldown by these factors. With the defaults
        /// B strikes sooner but recovers longer.
        /// </summary>
        [SerializeField] private float patternBTellMultiplier = 0.78f;
        [SerializeField] private float patternBAttackDurationMultiplier = 0.9f;
        [SerializeField] private float patternBRecoveryMultiplier = 1.22f;
        [SerializeField] private float patternBCooldownMultiplier = 0.9f;
        [SerializeField] private bool enableFeints = true;
        /// <summary>
        /// Rolled after the tell. A feint skips the strike entirely and holds still for
        /// feintRecoveryDuration instead.
        /// </summary>
        [SerializeField] private float feintChance = 0.18f;
        [SerializeField] private float feintRecoveryDuration = 0.22f;
        /// <summary>
        /// Each jitter adds a uniform random offset within plus or minus its value. The strike
        /// duration gets no jitter.
        /// </summary>
        [SerializeField] private float tellRandomJitter = 0.05f;
        [SerializeField] private float recoveryRandomJitter = 0.04f;
        [SerializeField] private float cooldownRandomJitter = 0.08f;

        [Header("Posture / Vulnerability")]
        [SerializeField] private float vulnerableDuration = 1.2f;
        /// <summary>
        /// Consulted only when no EnemyHealth is attached, since only then does TakeHit finish the
        /// enemy itself.
        /// </summary>
        [SerializeField] private bool destroyOnFinisher = true;
        [SerializeField] private bool flashWhileVulnerable = true;
        [SerializeField] private Color vulnerableFlashColor = new Color(1f, 0.92f, 0.15f, 1f);
        [SerializeField] private float vulnerableFlashInterval = 0.08f;
        [SerializeField] private float vulnerableVfxLifetime = 0.55f;
        [SerializeField] private float deathVfxLifetime = 1.25f;

        [Header("Block Feedback")]
        [SerializeField] private float playerKnockbackDistance = 0.35f;
        [SerializeField] private float playerKnockbackDuration = 0.08f;
        /// <summary>
        /// Self push after being parried. If either value is about zero, the push is skipped.
        /// </summary>
        [SerializeField] private float parriedKnockbackDistance = 0.28f;
        [SerializeField] private float parriedKnockbackDuration = 0.1f;
        [SerializeField] private float blockReactionDuration = 0.18f;
        [SerializeField] private float blockVfxLifetime = 0.35f;

        [Header("Stability")]
        [SerializeField] private float minimumBodyDistanceExitBuffer = 0.18f;
        /// <summary>
        /// Blocks side switching briefly after a block reaction, on its own timer separate from
        /// nextSideSwitchTime.
        /// </summary>
        [SerializeField] private float postBlockSideSwitchLockDuration = 0.2f;
        [SerializeField] private bool useKinematicBody = true;
        [SerializeField] private bool clearResidualPhysicsVelocity = true;
        [SerializeField] private bool forceReturnToLocomotionAfterBlock = true;
        /// <summary>
        /// Target state for ForceReturnToLocomotion. The full path is tried before the short name,
        /// and a blank name hashes to 0, which means unset.
        /// </summary>
        [SerializeField] private string locomotionStateName = "Move";
        [SerializeField] private string locomotionStateFullPath = "Base Layer.Move";
        /// <summary>
        /// Fraction of the strike duration at which the fallback hitbox opens. With the defaults
        /// that is 0.55 * 0.32 = 0.176 s.
        /// </summary>
        [SerializeField] private float fallbackHitboxOpenNormalizedTime = 0.55f;
        /// <summary>
        /// In event mode, the loop waits up to strike duration plus this value for a begin event,
        /// and up to strike duration plus the end wait for an end event. With the defaults these
        /// come to 0.52 s and 0.77 s.
        /// </summary>
        [SerializeField] private float eventBeginGraceDuration = 0.2f;
        [SerializeField] private float eventEndMaxExtraWaitDuration = 0.45f;
        /// <summary>
        /// Animator parameter names. A blank name hashes to -1 and is treated as missing, so that
        /// call is skipped.
        /// </summary>
        [SerializeField] private string tellTrigger = "Tell";
        [SerializeField] private string attackTrigger = "Attack";
        [SerializeField] private string attackPatternBTrigger = "AttackB";
        [SerializeField] private string feintTrigger = "Feint";
        [SerializeField] private string blockTrigger = "Block";
        [SerializeField] private string blockingBool = "IsBlocking";
        [SerializeField] private string vulnerableTrigger = "Vulnerable";
        [SerializeField] private string movingBool = "IsMoving";
        [SerializeField] private string moveSpeedFloat = "MoveSpeed";

        [Header("Animation (Optional)")]
        [SerializeField] private Animator animator;

        /// <summary>
        /// Its x scale sign is flipped to face the target. It defaults to this object's own
        /// transform.
        /// </summary>
        [SerializeField] private Transform visualRoot;
        [SerializeField] private bool invertVisualFlip;
        [Header("Vulnerable Feedback")]
        [SerializeField] private SpriteRenderer vulnerableFlashRenderer;
        [SerializeField] private GameObject vulnerableVfxPrefab;

        [Header("Death Feedback")]
        [SerializeField] private GameObject deathVfxPrefab;
        [SerializeField] private AudioCue deathCue;

        [SerializeField] private GameObject blockVfxPrefab;

        /// <summary>
        /// Layer that ForceReturnToLocomotion checks and crossfades on.
        /// </summary>
        [SerializeField] private int locomotionLayerIndex;

        [Header("Attack Event Safety")]
        [SerializeField] private bool useEventFallbackIfMissing;

        [Header("Debug Gizmos")]
        [SerializeField] private bool drawTuningGizmos = true;
        [SerializeField] private Color slotLineColor = new Color(0.25f, 0.95f, 0.95f, 0.9f);
        [SerializeField] private Color activeSlotColor = new Color(1f, 0.95f, 0.2f, 0.95f);
        [SerializeField] private Color attackRangeColor = new Color(1f, 0.45f, 0.2f, 0.9f);
        [SerializeField] private Color alignmentBandColor = new Color(0.25f, 1f, 0.35f, 0.8f);
        [SerializeField] private Color minDistanceColor = new Color(0.95f, 0.2f, 0.2f, 0.8f);

        private Rigidbody2D cachedRigidbody2D;
        private EnemyObstacleAvoidance2D obstacleAvoidance;
        private EnemyHealth linkedHealth;
        private Transform targetTransform;
        /// <summary>
        /// A non-null handle means that phase is running. Code that stops a routine clears or
        /// replaces its handle so these null checks stay accurate.
        /// </summary>
        private Coroutine attackRoutine;
        private Coroutine vulnerableRoutine;
        private Coroutine vulnerableFeedbackRoutine;
        private Coroutine blockRoutine;
        private Coroutine parriedKnockbackRoutine;
        /// <summary>
        /// Starts as Chase, the first enum value. Only Chase lets FixedUpdate move the body.
        /// </summary>
        private DuelState duelState;
        private float nextAttackTime;
        /// <summary>
        /// Set after each side change and when overlap starts. It is checked together with
        /// sideSwitchLockUntilTime.
        /// </summary>
        private float nextSideSwitchTime;
        /// <summary>
        /// +1 puts the slot to the player's right and -1 to the left.
        /// </summary>
        private int preferredSideSign = 1;
        private bool isFacingRight = true;
        private Vector3 visualBaseScale = Vector3.one;
        private Vector3 meleeAttackBaseScale = Vector3.one;
        /// <summary>
        /// Flipped on each alternating pick. Because it starts false, the first alternating attack
        /// is pattern B.
        /// </summary>
        private bool nextAttackUsesPatternB;
        /// <summary>
        /// Set by OnAttackParried and cleared only when the next AttackRoutine begins. Until then,
        /// late begin or tell animation events are ignored.
        /// </summary>
        private bool wasParriedThisAttack;
        /// <summary>
        /// Holds overlap mode across frames until the x gap exceeds GetBodyOverlapExitDistance.
        /// </summary>
        private bool isResolvingBodyOverlap;
        /// <summary>
        /// While set, Update starts no attacks and FixedUpdate holds the body still. A running
        /// attack routine is not stopped.
        /// </summary>
        private bool externalActionLock;
        /// <summary>
        /// Reset at each strike. These flags tell the event-mode loop in AttackRoutine which hitbox
        /// events arrived and whether the fallback already opened.
        /// </summary>
        private bool didReceiveAttackHitboxEvent;
        private bool didReceiveAttackHitboxEndEvent;
        private bool openedFallbackHitboxThisAttack;
        private float sideSwitchLockUntilTime;
        private Color vulnerableFlashBaseColor = Color.white;
        /// <summary>
        /// True only while a captured flash color is waiting to be restored.
        /// </summary>
        private bool hasVulnerableFlashBaseColor;
        private bool hasMeleeScale;
        /// <summary>
        /// Authoring values captured in Awake so that ApplyPhaseTuning scales from them instead of
        /// compounding.
        /// </summary>
        private float baseMoveSpeed;
        private float baseAttackCooldown;
        private float baseTellDuration;
        /// <summary>
        /// Filled once in Awake from the Animator. HasAnimatorParameter looks names up here before
        /// any SetTrigger, SetBool or SetFloat call.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> animatorParameterHashes = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Compounds across calls. Two calls of 0.5 give 0.25.
        /// </summary>
        private float crippleSpeedMultiplier = 1f;
        private int tellTriggerHash;
        private int attackTriggerHash;
        private int attackPatternBTriggerHash;
        private int feintTriggerHash;
        private int blockTriggerHash;
        private int blockingBoolHash;
        private int vulnerableTriggerHash;
        private int movingBoolHash;
        private int moveSpeedFloatHash;
        private int locomotionStateHash;
        private int locomotionStateFullPathHash;

        public bool IsVulnerable => duelState == DuelState.Vulnerable;
        /// <summary>
        /// Chase and Vulnerable are not busy. Tell, Attack and Recovery are, and so is the external
        /// lock.
        /// </summary>
        public bool IsBusy => externalActionLock || duelState == DuelState.Tell || duelState == DuelState.Attack || duelState == DuelState.Recovery;
        /// <summary>
        /// Also false while any attack, block or vulnerable routine is still running, even if the
        /// state has already moved on.
        /// </summary>
        public bool CanAcceptExternalAction => !IsVulnerable && !IsBusy && attackRoutine == null && blockRoutine == null && vulnerableRoutine == null;
        /// <summary>
        /// Without EnemyHealth, any hit while vulnerable is lethal, because TakeHit then destroys
        /// or disables the object.
        /// </summary>
        public bool WillDieFromCurrentHit => IsVulnerable && (linkedHealth == null || linkedHealth.WillDieFromNextHit);

        private void Awake()
        {
            // If the body is missing, FixedUpdate and UpdateFacingAndSide bail out early.
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError("EnemySwordsmanDuelist requires a Rigidbody2D.", this);
            }
            else
            {
                ConfigureControlledRigidbody();
            }

            // Both are optional. Without avoidance the enemy steers straight at the slot, and
            // without health TakeHit handles the finisher itself.
            TryGetComponent(out obstacleAvoidance);
            TryGetComponent(out linkedHealth);
            if (animator == null)
            {
                TryGetComponent(out animator);
            }

            if (meleeAttack == null)
            {
                meleeAttack = GetComponentInChildren<EnemyParryableMeleeAttack>(true);
            }

            if (visualRoot == null)
            {
                visualRoot = transform;
            }

            if (vulnerableFlashRenderer == null)
            {
                TryGetComponent(out vulnerableFlashRenderer);
            }

            // Captured before any flipping. Later flips use the absolute x, so a negative
            // authoring scale does not reverse facing.
            visualBaseScale = visualRoot.localScale;
            baseMoveSpeed = moveSpeed;
            baseAttackCooldown = attackCooldown;
            baseTellDuration = tellDuration;
            if (meleeAttack != null)
            {
                meleeAttackBaseScale = meleeAttack.transform.localScale;
                hasMeleeScale = true;
            }
            // A blank name becomes -1 and is treated as missing by HasAnimatorParameter.
            tellTriggerHash = StringToHashOrNegative(tellTrigger);
            attackTriggerHash = StringToHashOrNegative(attackTrigger);
            attackPatternBTriggerHash = StringToHashOrNegative(attackPatternBTrigger);
            feintTriggerHash = StringToHashOrNegative(feintTrigger);
            blockTriggerHash = StringToHashOrNegative(blockTrigger);
            blockingBoolHash = StringToHashOrNegative(blockingBool);
            vulnerableTriggerHash = StringToHashOrNegative(vulnerableTrigger);
            movingBoolHash = StringToHashOrNegative(movingBool);
            moveSpeedFloatHash = StringToHashOrNegative(moveSpeedFloat);
            // Must run after the animator is resolved above. The parameter set is read only here.
            CacheAnimatorParameters();
            // The locomotion hashes use 0, not -1, as the blank marker, matching the checks in
            // ForceReturnToLocomotion.
            locomotionStateHash = string.IsNullOrWhiteSpace(locomotionStateName) ? 0 : Animator.StringToHash(locomotionStateName);
            locomotionStateFullPathHash = string.IsNullOrWhiteSpace(locomotionStateFullPath) ? 0 : Animator.StringToHash(locomotionStateFullPath);
        }

        private void Start()
        {
            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private void Update()
        {
            // Searches again each frame while the target is missing, for example after the player
            // object is destroyed.
            EnsureTargetReference();

            if (targetTransform == null)
            {
                return;
            }

            // Facing and hitbox placement keep tracking even under the external lock. Only new
            // attacks are held back.
            UpdateFacingAndSide();
            UpdateAttackPose();
            if (externalActionLock)
            {
                return;
            }

            TryStartAttack();
        }

        private void FixedUpdate()
        {
            if (cachedRigidbody2D == null || targetTransform == null)
            {
                ClearResidualVelocity();
                return;
            }

            // Tell, Attack, Recovery and Vulnerable all hold the body still, so the enemy strikes
            // and recovers in place.
            if (externalActionLock || duelState != DuelState.Chase)
            {
                ClearResidualVelocity();
                UpdateMovementAnimation(false, 0f);
                return;
            }

            // Movement is driven only by MovePosition. Clearing velocity keeps collision responses
            // from adding drift.
            ClearResidualVelocity();

            Vector2 currentPosition = cachedRigidbody2D.position;
            Vector2 targetPosition = targetTransform.position;
            Vector2 slotTarget = new Vector2(targetPosition.x + preferredSideSign * preferredLateralDistance, targetPosition.y);
            Vector2 toSlot = slotTarget - currentPosition;
            Vector2 toPlayer = targetPosition - currentPosition;
            float relativeDistanceX = Mathf.Abs(toPlayer.x);
            float relativeDistanceY = Mathf.Abs(toPlayer.y);

            // Enter overlap when the x gap is under 0.95 and the y gap is under 0.33. Exit only
            // when the x gap exceeds 1.13 with the defaults, so the mode does not flicker at the
            // boundary.
            if (isResolvingBodyOverlap)
            {
                if (relativeDistanceX > GetBodyOverlapExitDistance())
                {
                    isResolvingBodyOverlap = false;
                }
            }
            else if (relativeDistanceX < minimumBodyDistance && relativeDistanceY < verticalAlignmentTolerance * 1.5f)
            {
                isResolvingBodyOverlap = true;
                nextSideSwitchTime = Time.time + sideSwitchCooldown;
            }

            Vector2 moveDirection;
            if (isResolvingBodyOverlap)
            {
                // This yields the side the enemy already stands on, so it backs away on its own
                // side instead of crossing through the player.
                int overlapSwitchSideSign = GetSideSignFromRelativeX(toPlayer.x);
                if (overlapSwitchSideSign != 0)
                {
                    preferredSideSign = overlapSwitchSideSign;
                }

                // Points away from the player on x. The push replaces the slot vector with a unit
                // step of full length.
                float separationSign = Mathf.Sign(currentPosition.x - targetPosition.x);
                if (Mathf.Approximately(separationSign, 0f))
                {
                    separationSign = preferredSideSign != 0 ? preferredSideSign : (isFacingRight ? -1f : 1f);
                }

                toSlot = new Vector2(separationSign, 0f);
            }
            else if (Mathf.Abs(toSlot.x) <= slotArriveThreshold &&
                     Mathf.Abs(toSlot.y) <= verticalAlignmentTolerance * 0.5f)
            {
                ClearResidualVelocity();
                UpdateMovementAnimation(false, 0f);
                return;
            }

            // Guards against normalizing a zero vector.
            if (Mathf.Approximately(toSlot.sqrMagnitude, 0f))
            {
                ClearResidualVelocity();
                UpdateMovementAnimation(false, 0f);
                return;
            }

            // Used only as the animation blend, for example 0.4 units from the slot gives 0.4. The
            // actual step length stays constant.
            float normalizedSpeed = Mathf.Clamp01(toSlot.magnitude);

            // Taken after normalizedSpeed, so the blend reflects distance to the slot, not the
            // adjusted direction.
            if (obstacleAvoidance != null)
            {
                toSlot = obstacleAvoidance.GetAdjustedDirection(toSlot, currentPosition);
            }

            moveDirection = toSlot.normalized;
            // With the defaults, 3 * 1 * 0.02 moves 0.06 units per physics step.
            Vector2 nextPosition = currentPosition + moveDirection * (moveSpeed * crippleSpeedMultiplier * Time.fixedDeltaTime);
            cachedRigidbody2D.MovePosition(nextPosition);
            UpdateMovementAnimation(true, normalizedSpeed);
        }

        public void TakeHit()
        {
            // When EnemyHealth exists, it decides the damage. A surviving enemy leaves the
            // vulnerable state at once, while a lethal hit is left to the health component.
            if (IsVulnerable)
            {
                if (linkedHealth != null)
                {
                    bool appliedDamage = linkedHealth.TakeHitFromSwordsmanVulnerability();
                    if (appliedDamage && !linkedHealth.IsDead)
                    {
                        ExitVulnerableStateAfterDamage();
                    }
                    return;
                }

                // Without EnemyHealth, the first vulnerable hit finishes the enemy here.
                SpawnDeathVfx();
                GameAudio.PlaySfx(deathCue, transform.position);
                if (destroyOnFinisher)
                {
                    Destroy(gameObject);
                }
                else
                {
                    gameObject.SetActive(false);
                }
                return;
            }

            // Hits during a block reaction are ignored entirely, with no damage and no new
            // feedback.
            if (blockRoutine != null)
            {
                return;
            }

            // Any hit while not vulnerable is blocked. The block routine also cancels an attack in
            // progress.
            TriggerAnimator(blockTriggerHash);
            SetAnimatorBool(blockingBoolHash, true);
            SpawnBlockVfx();
            KnockbackPlayerOnBlock();
            blockRoutine = StartCoroutine(BlockReactionRoutine());
        }

        public void OnAttackParried(Vector2 parryDirection)
        {
            if (IsVulnerable)
            {
                return;
            }

            // Set before stopping the routine so that late animation events stay ignored.
            wasParriedThisAttack = true;
            meleeAttack?.EndAttack();
            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                attackRoutine = null;
            }

            ApplyParriedKnockback(parryDirection);
            // A parry is honoured in any state except Vulnerable, even when no attack routine is
            // running.
            EnterVulnerableState();
        }

        public void BlockProjectileHit()
        {
            // Projectiles are blocked like melee hits but do not push the player. A vulnerable
            // enemy ignores them.
            if (IsVulnerable || blockRoutine != null)
            {
                return;
            }

            TriggerAnimator(blockTriggerHash);
            SetAnimatorBool(blockingBoolHash, true);
            SpawnBlockVfx();
            blockRoutine = StartCoroutine(BlockReactionRoutine());
        }

        /// <summary>
        /// Scales from the Awake values, so repeated calls replace rather than stack. Each factor
        /// is floored at 0.05, and a factor of 0.8 gives speed 2.4. A cooldown already stored in
        /// nextAttackTime is not changed.
        /// </summary>
        public void ApplyPhaseTuning(float moveSpeedMultiplier, float attackCooldownMultiplier, float tellDurationMultiplier)
        {
            moveSpeed = baseMoveSpeed * Mathf.Max(0.05f, moveSpeedMultiplier);
            attackCooldown = baseAttackCooldown * Mathf.Max(0.05f, attackCooldownMultiplier);
            tellDuration = baseTellDuration * Mathf.Max(0.05f, tellDurationMultiplier);
        }

        public void ApplyCrippleSpeedMultiplier(float multiplier)
        {
            // Each call can only slow the enemy, since its factor is clamped to the range 0.1 to
            // 1.
            crippleSpeedMultiplier *= Mathf.Clamp(multiplier, 0.1f, 1f);
        }

        public void SetExternalActionLock(bool isLocked)
        {
            externalActionLock = isLocked;
            if (externalActionLock)
            {
                // Only the hitbox is closed. The attack routine keeps its timers.
                meleeAttack?.EndAttack();
            }
        }

        private System.Collections.IEnumerator BlockReactionRoutine()
        {
            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                attackRoutine = null;
            }

            meleeAttack?.EndAttack();
            // Recovery holds the body still and counts as busy until the reaction ends.
            duelState = DuelState.Recovery;
            yield return new WaitForSeconds(blockReactionDuration);
            SetAnimatorBool(blockingBoolHash, false);
            if (forceReturnToLocomotionAfterBlock)
            {
                // Pulls the animator out of the block pose even if the controller has no exit
                // transition.
                ForceReturnToLocomotion();
            }
            // Keeps the enemy from swapping sides right after the block, while it may still be
            // pushed against the player.
            sideSwitchLockUntilTime = Time.time + postBlockSideSwitchLockDuration;
            duelState = DuelState.Chase;
            blockRoutine = null;
        }

        private void TryStartAttack()
        {
            // Tell, Attack and Recovery are covered by the routine handles rather than by the
            // state itself.
            if (attackRoutine != null ||
                blockRoutine != null ||
                duelState == DuelState.Vulnerable ||
                targetTransform == null)
            {
                return;
            }

            if (Time.time < nextAttackTime)
            {
                return;
            }

            Vector2 deltaToPlayer = (Vector2)targetTransform.position - cachedRigidbody2D.position;
            float absDeltaX = Mathf.Abs(deltaToPlayer.x);
            // Requires vertical alignment and an x gap between 0.8 times the minimum body distance
            // and the attack range. With the defaults that is a gap from 0.76 to 2.
            bool canAttack =
                Mathf.Abs(deltaToPlayer.y) <= verticalAlignmentTolerance &&
                absDeltaX <= attackRange &&
                absDeltaX >= minimumBodyDistance * 0.8f;

            if (!canAttack)
            {
                return;
            }

            attackRoutine = StartCoroutine(AttackRoutine(ChoosePatternB()));
        }

        private System.Collections.IEnumerator AttackRoutine(bool usePatternB)
        {
            wasParriedThisAttack = false;
            // Timings are fixed once per attack. For example, a pattern B tell is 0.32 * 0.78 =
            // 0.2496 plus or minus 0.05, so it lasts between 0.1996 and 0.2996 s.
            float currentTellDuration = JitteredTime(ApplyPatternMultiplier(tellDuration, usePatternB ? patternBTellMultiplier : 1f), tellRandomJitter);
            float currentAttackDuration = ApplyPatternMultiplier(
                useAnimationEventsForAttackHitbox ? attackAnimationDuration : fallbackHitboxDuration,
                usePatternB ? patternBAttackDurationMultiplier : 1f);
            float currentRecoveryDuration = JitteredTime(ApplyPatternMultiplier(recoveryDuration, usePatternB ? patternBRecoveryMultiplier : 1f), recoveryRandomJitter);
            float nextCooldown = JitteredTime(ApplyPatternMultiplier(attackCooldown, usePatternB ? patternBCooldownMultiplier : 1f), cooldownRandomJitter);
            // The next attack time is set now, so a parried or feinted attack still consumes the
            // cooldown.
            nextAttackTime = Time.time + nextCooldown;

            duelState = DuelState.Tell;
            if (useSeparateTellAnimation)
            {
                TriggerAnimator(tellTriggerHash);
            }
            if (spawnTellVfxAutomatically)
            {
                SpawnTellVfx();
            }

            yield return new WaitForSeconds(currentTellDuration);

            // A parry during the tell ends the routine without touching the state, which the
            // vulnerable routine now owns.
            if (wasParriedThisAttack || duelState == DuelState.Vulnerable)
            {
                attackRoutine = null;
                yield break;
            }

            // A feint skips the hitbox entirely and returns to Chase after a short hold.
            if (ShouldFeint())
            {
                TriggerAnimator(feintTriggerHash);
                duelState = DuelState.Recovery;
                yield return new WaitForSeconds(feintRecoveryDuration);
                duelState = DuelState.Chase;
                attackRoutine = null;
                yield break;
            }

            duelState = DuelState.Attack;
            int attackHash = attackTriggerHash;
            // Falls back to the A trigger if the controller lacks the B trigger. The B timings
            // still apply.
            if (usePatternB && HasAnimatorParameter(attackPatternBTriggerHash))
            {
                attackHash = attackPatternBTriggerHash;
            }
            TriggerAnimator(attackHash);
            // Places the hitbox before any begin event can open it.
            UpdateAttackPose();
            didReceiveAttackHitboxEvent = false;
            didReceiveAttackHitboxEndEvent = false;
            openedFallbackHitboxThisAttack = false;

            if (useAnimationEventsForAttackHitbox)
            {
                float elapsed = 0f;
                float beginGraceLimit = Mathf.Max(0f, currentAttackDuration + eventBeginGraceDuration);
                float hardTimeout = Mathf.Max(beginGraceLimit, currentAttackDuration + eventEndMaxExtraWaitDuration);

                // The loop exits at or after the strike duration. If both events arrived, it
                // leaves on the first such frame. If no begin event arrived, or only the fallback
                // opened, it waits until the begin grace limit, 0.52 s by default. If a begin
                // arrived without an end, it waits until the end arrives or the hard timeout, 0.77
                // s by default, is reached.
                while (elapsed < hardTimeout)
                {
                    if (wasParriedThisAttack || duelState == DuelState.Vulnerable)
                    {
                        break;
                    }

                    // Fallback: if no begin-event arrives when animation logic fails,
                    // open the hit window at a configurable normalized point of attack duration.
                    if (useEventFallbackIfMissing && !didReceiveAttackHitboxEvent && !openedFallbackHitboxThisAttack &&
                        elapsed >= currentAttackDuration * Mathf.Clamp01(fallbackHitboxOpenNormalizedTime))
                    {
                        meleeAttack?.BeginAttack();
                        openedFallbackHitboxThisAttack = true;
                    }

                    // Exit only when begin/end existed or fallback closes after extra timeout.
                    if (elapsed >= currentAttackDuration)
                    {
                        bool beginMissingWithinGrace = !didReceiveAttackHitboxEvent && elapsed < beginGraceLimit;
                        bool waitingForEnd = didReceiveAttackHitboxEvent && !didReceiveAttackHitboxEndEvent;
                        if (!beginMissingWithinGrace && !waitingForEnd)
                        {
                            break;
                        }
                    }

                    // Elapsed time uses scaled frame time, so it slows or pauses with the time
                    // scale.
                    elapsed += Time.deltaTime;
                    yield return null;
                }
            }
            else
            {
                // Without events, the hitbox is open for the whole strike.
                meleeAttack?.BeginAttack();
                float elapsed = 0f;
                while (elapsed < currentAttackDuration)
                {
                    if (wasParriedThisAttack || duelState == DuelState.Vulnerable)
                    {
                        break;
                    }

                    elapsed += Time.deltaTime;
                    yield return null;
                }
            }

            // Every exit path, including a break on parry, closes the hitbox.
            meleeAttack?.EndAttack();

            // The state is left alone here so that the Vulnerable state keeps it.
            if (wasParriedThisAttack || duelState == DuelState.Vulnerable)
            {
                attackRoutine = null;
                yield break;
            }

            duelState = DuelState.Recovery;
            yield return new WaitForSeconds(currentRecoveryDuration);

            duelState = DuelState.Chase;
            attackRoutine = null;
        }

        private void EnterVulnerableState()
        {
            // A repeat parry restarts the timer and the flash instead of running two vulnerable
            // routines.
            if (vulnerableRoutine != null)
            {
                StopCoroutine(vulnerableRoutine);
                StopVulnerableFeedback();
            }

            vulnerableRoutine = StartCoroutine(VulnerableRoutine());
        }

        private void ExitVulnerableStateAfterDamage()
        {
            if (vulnerableRoutine != null)
            {
                StopCoroutine(vulnerableRoutine);
                vulnerableRoutine = null;
            }

            duelState = DuelState.Chase;
            StopVulnerableFeedback();
            // A surviving enemy returns to Chase with an un-jittered cooldown before it can attack
            // again.
            nextAttackTime = Time.time + attackCooldown;
            UpdateMovementAnimation(false, 0f);
        }

        private System.Collections.IEnumerator VulnerableRoutine()
        {
            duelState = DuelState.Vulnerable;
            TriggerAnimator(vulnerableTriggerHash);
            StartVulnerableFeedback();
            yield return new WaitForSeconds(vulnerableDuration);
            StopVulnerableFeedback();
            duelState = DuelState.Chase;
            vulnerableRoutine = null;
        }

        private void UpdateFacingAndSide()
        {
            if (targetTransform == null || cachedRigidbody2D == null)
            {
                return;
            }

            Vector2 deltaToTarget = (Vector2)targetTransform.position - cachedRigidbody2D.position;
            // Facing is kept when the x gap is about zero, so the sprite does not flicker while
            // stacked with the player.
            if (!Mathf.Approximately(deltaToTarget.x, 0f))
            {
                isFacingRight = deltaToTarget.x > 0f;
            }

            float visualFacingSign = isFacingRight ? 1f : -1f;
            if (invertVisualFlip)
            {
                visualFacingSign *= -1f;
            }

            if (visualRoot != null)
            {
                // Uses the absolute base x, so repeated calls never build up a sign flip.
                visualRoot.localScale = new Vector3(
                    Mathf.Abs(visualBaseScale.x) * visualFacingSign,
                    visualBaseScale.y,
                    visualBaseScale.z);
            }

            // Flip weapon/attack part with the enemy
            if (hasMeleeScale && meleeAttack != null)
            {
                meleeAttack.transform.localScale = new Vector3(
                    Mathf.Abs(meleeAttackBaseScale.x) * visualFacingSign,
                    meleeAttackBaseScale.y,
                    meleeAttackBaseScale.z);
            }

            // Either timer blocks side changes, so the per-change cooldown and the post-block lock
            // are both honoured.
            if (Time.time < nextSideSwitchTime || Time.time < sideSwitchLockUntilTime)
            {
                return;
            }

            // Gives the side the enemy currently stands on. If the player walks past, the slot
            // moves to the nearer side instead of pulling the enemy around the player.
            int requestedSideSign = GetSideSignFromRelativeX(deltaToTarget.x);

            if (requestedSideSign == 0)
            {
                requestedSideSign = preferredSideSign;
            }

            // Only swap after the player drifts too far from the slot.
            bool shouldSwitchSides =
                Mathf.Abs(deltaToTarget.x) > preferredLateralDistance + lateralDistanceTolerance * 1.5f;

            // For example, if the enemy stands 2.5 left of the player, 2.5 is above 2.025, so the
            // side becomes -1 and the slot moves to the player's left.
            if (shouldSwitchSides)
            {
                preferredSideSign = requestedSideSign;
                nextSideSwitchTime = Time.time + sideSwitchCooldown;
            }
        }

        private static int GetSideSignFromRelativeX(float relativeX)
        {
            // Gaps under 0.06 return 0 so that callers keep their current side.
            const float sideDeadZone = 0.06f;
            if (Mathf.Abs(relativeX) < sideDeadZone)
            {
                return 0;
            }

            // Invert side mapping so the enemy orbits and auto-switches to the opposite side smoothly.
            return -Mathf.RoundToInt(Mathf.Sign(relativeX));
        }

        private void UpdateAttackPose()
        {
            if (meleeAttack == null)
            {
                return;
            }

            Vector3 origin = attackOrigin != null ? attackOrigin.position : transform.position;
            // For example, facing left with the origin at x=3 and the default reach puts the
            // hitbox at x=2.1, before the vertical offset is added.
            Vector3 attackPosition = origin + Vector3.right * ((isFacingRight ? 1f : -1f) * attackReach);
            attackPosition.y += attackVerticalOffset;
            meleeAttack.transform.position = attackPosition;
            // Resets rotation every frame, so the hitbox is never rotated and is flipped only by
            // scale in UpdateFacingAndSide.
            meleeAttack.transform.rotation = Quaternion.identity;
        }

        private void KnockbackPlayerOnBlock()
        {
            // A target without PlayerController gets no push.
            if (targetTransform == null || !targetTransform.TryGetComponent(out PlayerController playerController))
            {
                return;
            }

            Vector2 direction = ((Vector2)targetTransform.position - cachedRigidbody2D.position).normalized;
            // Normalizing a zero vector gives zero, so exact overlap pushes the player straight
            // up.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.up;
            }

            playerController.ApplyKnockback(direction, playerKnockbackDistance, playerKnockbackDuration);
        }

        private void ApplyParriedKnockback(Vector2 parryDirection)
        {
            // Also keeps ParriedKnockbackRoutine from dividing by a zero duration.
            if (cachedRigidbody2D == null || Mathf.Approximately(parriedKnockbackDistance, 0f) || Mathf.Approximately(parriedKnockbackDuration, 0f))
            {
                return;
            }

            // Fallback order: the parry direction, then away from the player, then the current
            // facing direction.
            Vector2 direction = parryDirection;
            if (Mathf.Approximately(direction.sqrMagnitude, 0f) && targetTransform != null)
            {
                direction = (Vector2)(transform.position - targetTransform.position);
            }

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = isFacingRight ? Vector2.right : Vector2.left;
            }

            // A new parry restarts the push from the current position.
            if (parriedKnockbackRoutine != null)
            {
                StopCoroutine(parriedKnockbackRoutine);
            }

            parriedKnockbackRoutine = StartCoroutine(ParriedKnockbackRoutine(direction.normalized));
        }

        private System.Collections.IEnumerator ParriedKnockbackRoutine(Vector2 direction)
        {
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + direction * parriedKnockbackDistance;
            float elapsed = 0f;

            // Steps once per physics tick with SmoothStep easing. A 0.1 s push at a 0.02 s step
            // takes 5 steps.
            while (elapsed < parriedKnockbackDuration)
            {
                elapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(elapsed / parriedKnockbackDuration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, Mathf.SmoothStep(0f, 1f, t)));
                yield return new WaitForFixedUpdate();
            }

            // Snaps to the end point in case the last eased step fell short.
            cachedRigidbody2D.MovePosition(endPosition);
            parriedKnockbackRoutine = null;
        }

        private float GetBodyOverlapExitDistance()
        {
            // With the defaults this is min(1.13, 1.57) = 1.13. If preferredLateralDistance were
            // 1.0, the return distance of 0.92 would be under 0.95, and exit would happen at 0.95
            // with no hysteresis.
            float configuredExitDistance = minimumBodyDistance + minimumBodyDistanceExitBuffer;
            float slotReturnDistance = preferredLateralDistance - slotArriveThreshold;
            if (slotReturnDistance < minimumBodyDistance)
            {
                return minimumBodyDistance;
            }

            // The exit gap never exceeds the near edge of the slot's arrival zone, so the
            // push-away stops before it carries the enemy past its slot.
            return Mathf.Min(configuredExitDistance, slotReturnDistance);
        }

        private void ConfigureControlledRigidbody()
        {
            // Top-down movement needs no gravity or spin. A kinematic body is moved only by
            // MovePosition, not by collisions.
            cachedRigidbody2D.gravityScale = 0f;
            cachedRigidbody2D.freezeRotation = true;
            if (useKinematicBody)
            {
                cachedRigidbody2D.bodyType = RigidbodyType2D.Kinematic;
            }
        }

        private void ClearResidualVelocity()
        {
            if (!clearResidualPhysicsVelocity || cachedRigidbody2D == null)
            {
                return;
            }

            cachedRigidbody2D.linearVelocity = Vector2.zero;
            cachedRigidbody2D.angularVelocity = 0f;
        }

        private void SpawnTellVfx()
        {
            if (tellVfxPrefab == null)
            {
                return;
            }

            // Refreshes the pose so the VFX appears at the current hitbox spot, with its x offset
            // mirrored by facing.
            UpdateAttackPose();

            Vector3 spawnPosition = meleeAttack != null
                ? meleeAttack.transform.position
                : transform.position;
            Vector3 offset = tellVfxOffset;
            offset.x *= isFacingRight ? 1f : -1f;
            GameObject tellVfx = Instantiate(tellVfxPrefab, spawnPosition + offset, tellVfxPrefab.transform.rotation);
            Destroy(tellVfx, tellVfxLifetime);
        }

        private void StartVulnerableFeedback()
        {
            // The VFX spawns even when flashing is disabled or no renderer is found.
            SpawnVulnerableVfx();

            if (!flashWhileVulnerable || vulnerableFlashRenderer == null)
            {
                return;
            }

            if (vulnerableFeedbackRoutine != null)
            {
                StopCoroutine(vulnerableFeedbackRoutine);
            }

            vulnerableFeedbackRoutine = StartCoroutine(VulnerableFeedbackRoutine());
        }

        private System.Collections.IEnumerator VulnerableFeedbackRoutine()
        {
            // Captures the color at the start so it can be put back after the flash.
            vulnerableFlashBaseColor = vulnerableFlashRenderer.color;
            hasVulnerableFlashBaseColor = true;
            // Each on and off cycle takes two intervals, 0.16 s with the defaults. The floor keeps
            // the loop from spinning with zero waits.
            WaitForSeconds flashWait = new WaitForSeconds(Mathf.Max(0.01f, vulnerableFlashInterval));

            while (duelState == DuelState.Vulnerable)
            {
                vulnerableFlashRenderer.color = vulnerableFlashColor;
                yield return flashWait;
                vulnerableFlashRenderer.color = vulnerableFlashBaseColor;
                yield return flashWait;
            }

            RestoreVulnerableFlashColor();
            vulnerableFeedbackRoutine = null;
        }

        private void StopVulnerableFeedback()
        {
            // Stopping the routine skips its own restore, so the color is restored here as well.
            if (vulnerableFeedbackRoutine != null)
            {
                StopCoroutine(vulnerableFeedbackRoutine);
                vulnerableFeedbackRoutine = null;
            }

            RestoreVulnerableFlashColor();
        }

        private void RestoreVulnerableFlashColor()
        {
            if (!hasVulnerableFlashBaseColor || vulnerableFlashRenderer == null)
            {
                return;
            }

            vulnerableFlashRenderer.color = vulnerableFlashBaseColor;
            // The flag makes each captured color restore only once.
            hasVulnerableFlashBaseColor = false;
        }

        private void SpawnVulnerableVfx()
        {
            if (vulnerableVfxPrefab == null)
            {
                return;
            }

            GameObject feedbackVfx = Instantiate(vulnerableVfxPrefab, transform.position, Quaternion.identity);
            Destroy(feedbackVfx, vulnerableVfxLifetime);
        }

        private void SpawnBlockVfx()
        {
            if (blockVfxPrefab == null)
            {
                return;
            }

            GameObject feedbackVfx = Instantiate(blockVfxPrefab, transform.position, Quaternion.identity);
            Destroy(feedbackVfx, blockVfxLifetime);
        }

        private void SpawnDeathVfx()
        {
            if (deathVfxPrefab == null)
            {
                return;
            }

            GameObject feedbackVfx = Instantiate(deathVfxPrefab, transform.position, Quaternion.identity);
            Destroy(feedbackVfx, deathVfxLifetime);
        }

        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            targetTransform = targetOverride != null ? targetOverride : FindPlayerTransform();
        }

        private Transform FindPlayerTransform()
        {
            if (string.IsNullOrWhiteSpace(playerTag))
            {
                return null;
            }

            // Runs each frame from EnsureTargetReference for as long as no target is found.
            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
            return playerObject != null ? playerObject.transform : null;
        }

        private void TriggerAnimator(int triggerHash)
        {
            // Skips names the controller does not define, so missing parameters cause no Animator
            // calls.
            if (animator == null || !HasAnimatorParameter(triggerHash))
            {
                return;
            }

            animator.SetTrigger(triggerHash);
        }

        private void SetAnimatorBool(int boolHash, bool value)
        {
            if (animator == null || !HasAnimatorParameter(boolHash))
            {
                return;
            }

            animator.SetBool(boolHash, value);
        }

        private bool ChoosePatternB()
        {
            if (alternateAttackPattern)
            {
                // Toggles, so the patterns go B, A, B and so on.
                nextAttackUsesPatternB = !nextAttackUsesPatternB;
                return nextAttackUsesPatternB;
            }

            // The chance is clamped to the range 0 to 1 before rolling.
            return Random.value <= Mathf.Clamp01(patternBChanceWhenRandom);
        }

        private bool ShouldFeint()
        {
            if (!enableFeints)
            {
                return false;
            }

            return Random.value <= Mathf.Clamp01(feintChance);
        }

        private static float ApplyPatternMultiplier(float baseValue, float multiplier)
        {
            // Floors the multiplier and the result at 0.01, so durations stay positive. For
            // example, 0.32 * 0.78 = 0.2496.
            return Mathf.Max(0.01f, baseValue * Mathf.Max(0.01f, multiplier));
        }

        private static float JitteredTime(float baseValue, float jitter)
        {
            if (Mathf.Approximately(jitter, 0f))
            {
                return Mathf.Max(0.01f, baseValue);
            }

            // For example, 0.28 with a jitter of 0.04 gives a duration between 0.24 and 0.32 s,
            // floored at 0.01.
            return Mathf.Max(0.01f, baseValue + Random.Range(-Mathf.Abs(jitter), Mathf.Abs(jitter)));
        }

        private void UpdateMovementAnimation(bool isMoving, float normalizedSpeed)
        {
            if (animator == null)
            {
                return;
            }

            if (HasAnimatorParameter(movingBoolHash))
            {
                animator.SetBool(movingBoolHash, isMoving);
            }

            if (HasAnimatorParameter(moveSpeedFloatHash))
            {
                animator.SetFloat(moveSpeedFloatHash, Mathf.Clamp01(normalizedSpeed));
            }
        }

        private bool HasAnimatorParameter(int parameterHash)
        {
            // -1 marks a blank parameter name, which never matches.
            return parameterHash != -1 && animatorParameterHashes.Contains(parameterHash);
        }

        private void CacheAnimatorParameters()
        {
            animatorParameterHashes.Clear();
            if (animator == null)
            {
                return;
            }

            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                animatorParameterHashes.Add(parameters[i].nameHash);
            }
        }

        private void ForceReturnToLocomotion()
        {
            if (animator == null)
            {
                return;
            }

            // The full path is tried first, then the short name, each with a 0.03 s fixed-time
            // crossfade.
            if (locomotionStateFullPathHash != 0 &&
                animator.HasState(locomotionLayerIndex, locomotionStateFullPathHash))
            {
                animator.CrossFadeInFixedTime(locomotionStateFullPathHash, 0.03f, locomotionLayerIndex);
                return;
            }

            if (locomotionStateHash != 0 &&
                animator.HasState(locomotionLayerIndex, locomotionStateHash))
            {
                animator.CrossFadeInFixedTime(locomotionStateHash, 0.03f, locomotionLayerIndex);
                return;
            }

            // Safety path: if explicit state lookup fails (custom state naming),
            // skip forced transition and let existing controller transitions continue.
        }

        // Optional animation events for real attack animation hooks.
        public void AnimationEvent_BeginMeleeHitbox()
        {
            // Late events after a parry or during the vulnerable state cannot reopen the hitbox.
            if (duelState == DuelState.Vulnerable || wasParriedThisAttack)
            {
                return;
            }
            // Tells the event-mode loop that a begin event arrived, so it waits for the matching
            // end.
            didReceiveAttackHitboxEvent = true;
            meleeAttack?.BeginAttack();
        }

        /// <summary>Optional animation hook that spawns the attack tell VFX during the Tell state.</summary>
        public void AnimationEvent_SpawnAttackTellVfx()
        {
            if (duelState != DuelState.Tell || wasParriedThisAttack)
            {
                return;
            }

            SpawnTellVfx();
        }

        public void AnimationEvent_EndMeleeHitbox()
        {
            // Unconditional, so the hitbox also closes after a parry. It lets the waiting loop
            // exit.
            didReceiveAttackHitboxEndEvent = true;
            meleeAttack?.EndAttack();
        }

        private static int StringToHashOrNegative(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? -1 : Animator.StringToHash(value);
        }

        /// <summary>
        /// Nulls every handle so that re-enabling starts clean, and resets the block and moving
        /// animator values.
        /// </summary>
        private void StopAllRunningRoutines()
        {
            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                attackRoutine = null;
            }

            if (vulnerableRoutine != null)
            {
                StopCoroutine(vulnerableRoutine);
                vulnerableRoutine = null;
            }

            StopVulnerableFeedback();

            if (blockRoutine != null)
            {
                StopCoroutine(blockRoutine);
                blockRoutine = null;
            }

            if (parriedKnockbackRoutine != null)
            {
                StopCoroutine(parriedKnockbackRoutine);
                parriedKnockbackRoutine = null;
            }

            SetAnimatorBool(blockingBoolHash, false);
            UpdateMovementAnimation(false, 0f);
        }

        private void OnDisable()
        {
            meleeAttack?.EndAttack();
            StopAllRunningRoutines();
            // The state is reset here and not in StopAllRunningRoutines. TakeHit's
            // SetActive(false) path also ends up here.
            duelState = DuelState.Chase;
        }

        private void OnDestroy()
        {
            meleeAttack?.EndAttack();
            StopAllRunningRoutines();
        }

        private void OnDrawGizmosSelected()
        {
            if (!drawTuningGizmos)
            {
                return;
            }

            Vector3 selfPosition = transform.position;
            // Finds its own target every draw, independent of the runtime targetTransform.
            Transform activeTarget = targetOverride;
            if (activeTarget == null)
            {
                GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
                activeTarget = playerObject != null ? playerObject.transform : null;
            }

            if (activeTarget == null)
            {
                return;
            }

            Vector3 playerPosition = activeTarget.position;
            Vector3 leftSlot = new Vector3(playerPosition.x - preferredLateralDistance, playerPosition.y, playerPosition.z);
            Vector3 rightSlot = new Vector3(playerPosition.x + preferredLateralDistance, playerPosition.y, playerPosition.z);
            // Outside play mode preferredSideSign stays at +1, so the right slot is the one
            // highlighted.
            Vector3 activeSlot = preferredSideSign < 0 ? leftSlot : rightSlot;

            Gizmos.color = slotLineColor;
            Gizmos.DrawLine(playerPosition, leftSlot);
            Gizmos.DrawLine(playerPosition, rightSlot);
            Gizmos.DrawWireSphere(leftSlot, 0.12f);
            Gizmos.DrawWireSphere(rightSlot, 0.12f);

            Gizmos.color = activeSlotColor;
            Gizmos.DrawWireSphere(activeSlot, 0.18f);

            Gizmos.color = alignmentBandColor;
            float topY = playerPosition.y + verticalAlignmentTolerance;
            float bottomY = playerPosition.y - verticalAlignmentTolerance;
            Gizmos.DrawLine(new Vector3(playerPosition.x - attackRange, topY, playerPosition.z), new Vector3(playerPosition.x + attackRange, topY, playerPosition.z));
            Gizmos.DrawLine(new Vector3(playerPosition.x - attackRange, bottomY, playerPosition.z), new Vector3(playerPosition.x + attackRange, bottomY, playerPosition.z));

            Gizmos.color = attackRangeColor;
            Gizmos.DrawWireCube(playerPosition, new Vector3(attackRange * 2f, verticalAlignmentTolerance * 2f, 0f));

            Gizmos.color = minDistanceColor;
            Gizmos.DrawWireSphere(selfPosition, minimumBodyDistance);
            Gizmos.DrawLine(selfPosition, playerPosition);
        }

        /// <summary>
        /// Chase is the only state that moves the body. Tell, Attack and Recovery count as busy,
        /// and Vulnerable is the only state in which TakeHit deals damage.
        /// </summary>
        private enum DuelState
        {
            Chase,
            Tell,
            Attack,
            Recovery,
            Vulnerable
        }
    }
}
