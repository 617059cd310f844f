/*
 * Turns a perfect dodge into a counter-attack. Each frame Update checks whether an enemy slash
 * hitbox overlaps the ghost circle. It does this only while the dodge roll reports its
 * perfect-dodge window open, no counter is running and the cooldown has passed.
 * TryInterceptWithCounter gives other systems the same entry. Both paths reach BeginCounter, which
 * stamps the cooldown, interrupts the roll and starts CounterRoutine. That coroutine locks
 * movement, pins and strikes the first target, may hop on to further nearest enemies, and undoes
 * pins, facing lock and movement lock in its finally block; StopCounter repeats that cleanup on
 * disable or destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TopDown.Audio;
using TopDown.Core;
using TopDown.Enemies;

namespace TopDown.Combat
{
    // Perfect-dodge counter (Bayonetta witch-time style).
    //
    // Fires when an enemy attack hitbox reaches the dodge ghost during the
    // perfect-dodge window, or when another system asks for an intercept. The
    // roll is cancelled, slow motion kicks in and the player is placed on the
    // target's side facing it, then lands a series of finisher strikes that
    // damage every enemy around the strike point. Upgrades can chain the
    // counter on to further enemies and leave burning ground behind.
    [RequireComponent(typeof(Rigidbody2D))]
    public class PlayerDodgeCounter : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private PlayerDodgeRoll dodgeRoll;
        /// <summary>
        /// Grants invulnerability when the counter starts and again on each chained target; the
        /// null-conditional calls skip it when it is absent.
        /// </summary>
        [SerializeField] private OneHitHealth health;
        /// <summary>
        /// Used for the movement lock, the facing lock pushed on every reposition, and as the
        /// fallback source of the ghost drag direction.
        /// </summary>
        [SerializeField] private PlayerController playerController;
        /// <summary>
        /// Plays strike number i of each target's finisher and ends the counter animation on
        /// cleanup.
        /// </summary>
        [SerializeField] private PlayerAnimationController animationController;
        /// <summary>
        /// Only used to play the parry VFX at the player's position when a counter starts.
        /// </summary>
        [SerializeField] private PlayerParry playerParry;
        /// <summary>
        /// Source of every player position used here. Ghost detection, chain search, target search
        /// and the strike area query all return no result while it is null.
        /// </summary>
        [SerializeField] private Rigidbody2D body;

        [Header("Targeting")]
        [SerializeField] private LayerMask enemyLayers;
        [Tooltip("Layers of incoming enemy ATTACK hitboxes (e.g. the enemy_melee layer). The counter only triggers when a real enemy attack is overlapping during the perfect-dodge window - not just by being near an enemy.")]
        [SerializeField] private LayerMask incomingAttackLayers;
        /// <summary>
        /// Shared by the fallback target search and the chain search. Both measure from the
        /// player's body position, not from the ghost centre.
        /// </summary>
        [SerializeField] private float counterRange = 2.8f;

        [Header("Dodge Ghost (Bayonetta-style)")]
        [Tooltip("While the perfect-dodge window is active, an incoming enemy attack within this radius is countered, even if its hit would have missed your shrunken hurtbox.")]
        [SerializeField] private bool useGhostDetection = true;
        /// <summary>
        /// Overlap radius tested around GhostCenter every frame while detection is allowed.
        /// </summary>
        [SerializeField] private float ghostRadius = 1.4f;
        [Tooltip("Drag the ghost circle behind the player along the dodge direction, so it trails into the space you just vacated (where the dodged attack is). Makes catching attacks you roll away from more forgiving.")]
        [SerializeField] private bool dragGhostBehind = true;
        [Tooltip("How far behind the player (opposite the dodge direction) the ghost center trails.")]
        [SerializeField] private float ghostTrailDistance = 0.6f;
        [Header("Mikiri Mode")]
        [Tooltip("Sekiro-style: the counter only triggers if you dodge TOWARD the incoming attack (into it), not away from it.")]
        [SerializeField] private bool requireDodgeTowardAttack;
        [Tooltip("How aligned the dodge must be with the direction to the attacker. 1 = exactly toward it, 0 = perpendicular allowed, -1 = any direction. ~0.25-0.5 feels like a Mikiri.")]
        [Range(-1f, 1f)]
        [SerializeField] private float dodgeTowardAttackMinDot = 0.35f;

        [Header("Reposition")]
        [Tooltip("Instantly snap to the far side of the target (matches a fixed reposition animation). If false, dashes across over dashDuration.")]
        [SerializeField] private bool teleportReposition = true;
        /// <summary>
        /// Horizontal gap on the far side of the target. For a target at x=3 with the player at
        /// x&lt;=3, the player goes to x=3.7 and faces left.
        /// </summary>
        [SerializeField] private float behindOffset = 0.7f;
        /// <summary>
        /// Only used when teleportReposition is off; DashTo clamps it to at least 0.01 s.
        /// </summary>
        [SerializeField] private float dashDuration = 0.09f;

        [Header("Finisher Strikes")]
        [SerializeField] private int   strikeCount = 2;
        /// <summary>
        /// Clamped to at least 1. Enemies without EnemyHealth receive it as that many separate
        /// single hits.
        /// </summary>
        [SerializeField] private int   counterDamagePerStrike = 2;
        [Tooltip("Radius of each finisher slash. Damages the countered enemy and any others nearby.")]
        [SerializeField] private float strikeRadius = 1.1f;
        [Tooltip("Time between the two slashes. Set this close to the length of one Player_Special_Attack clip so each animation plays fully before the next strike triggers (e.g. ~0.30-0.40s).")]
        [SerializeField] private float strikeInterval = 0.33f;
        /// <summary>
        /// Renewed in full on every chained target, not extended.
        /// </summary>
        [SerializeField] private float invulnerabilityDuration = 0.7f;
        [Tooltip("Extra time after the last slash before locomotion control returns (lets the final clip finish).")]
        [SerializeField] private float recovery = 0.2f;
        [Tooltip("How far each finisher slash pushes the enemy away from the player.")]
        [SerializeField] private float strikeKnockbackDistance = 0.22f;
        [Tooltip("Duration of the per-strike push. Keep short so it reads as a hit reaction, not a slide.")]
        [SerializeField] private float strikeKnockbackDuration = 0.08f;

        [Header("Burning Ground (upgrade card)")]
        [Tooltip("Optional VFX prefab placed on the burning patch (e.g. a fire loop). A soft glow is generated when empty.")]
        [SerializeField] private GameObject burningGroundVfxPrefab;

        [Header("Fire Finisher")]
        [Tooltip("Enemies killed by the counter dissolve/burn away (requires a burn material on their SamuraiSliceDeathEffect).")]
        [SerializeField] private bool burnSliceOnKill = true;
        /// <summary>
        /// These burning ground values only take effect after EnableBurningGround has been called.
        /// They then go into BurningGroundPatch.Spawn, which runs once per struck enemy root per
        /// counter.
        /// </summary>
        [SerializeField] private float burningGroundRadius = 0.9f;
        [SerializeField] private float burningGroundDuration = 3f;
        [SerializeField] private float burningGroundTickInterval = 0.5f;
        [SerializeField, Min(1)] private int burningGroundDamagePerTick = 1;

        [Header("Impact Feedback")]
        [SerializeField] private float hitStopDuration = 0.06f;
        [SerializeField] private float hitStopTimeScale = 0.08f;
        [SerializeField] private float shakeDuration = 0.14f;
        [SerializeField] private float shakeMagnitude = 0.16f;
        [SerializeField] private Color screenFlashColor = new Color(0.85f, 0.95f, 1f, 1f);
        [SerializeField] private float screenFlashDuration = 0.12f;
        [SerializeField] private float screenFlashAlpha = 0.4f;
        /// <summary>
        /// Instantiated at each strike centre and destroyed after counterSlashVfxLifetime seconds.
        /// </summary>
        [SerializeField] private GameObject counterSlashVfxPrefab;
        [SerializeField] private float counterSlashVfxLifetime = 0.4f;

        [Header("Counter Dust VFX")]
        [Tooltip("Random dust puff spawned when the counter fires (like the attack dust). Enable 'Mirror Horizontally For Left' on it so a left-facing counter mirrors instead of flipping upside-down.")]
        [SerializeField] private RandomOneShotVfx counterDust = new RandomOneShotVfx();
        [Tooltip("Drop the dust this far below the player's center so it lands at the feet and isn't hidden behind the body sprite (which sorts above it).")]
        [SerializeField] private float counterDustFeetOffset = 0.4f;
        [Tooltip("Offset the dust along the facing direction (toward the enemy). Negative values place it behind the player.")]
        [SerializeField] private float counterDustDistance;
        [Tooltip("Spawn the dust on every finisher strike instead of just once when the counter starts.")]
        [SerializeField] private bool counterDustPerStrike;

        [Header("Slow Motion (witch time)")]
        [Tooltip("Brief slow-motion burst when the counter triggers, for a dramatic Bayonetta-style punish.")]
        [SerializeField] private bool enableSlowMo = true;
        /// <summary>
        /// The target time scale handed to the slow-motion request. The three durations below form
        /// its ease-in, hold and ease-out.
        /// </summary>
        [SerializeField, Range(0.05f, 1f)] private float slowMoTimeScale = 0.3f;
        [SerializeField] private float slowMoEaseIn = 0.04f;
        /// <summary>
        /// The bonus from AddSlowMoHold is added to this hold when the request is built.
        /// </summary>
        [SerializeField] private float slowMoHold = 0.16f;
        [SerializeField] private float slowMoEaseOut = 0.28f;

        [Header("Audio")]
        [Tooltip("Plays when the perfect-dodge counter triggers (catch / witch-time start).")]
        [SerializeField] private AudioCue counterCue;
        [Tooltip("Plays on each finisher slash during the counter. Leave empty to skip strike sounds.")]
        [SerializeField] private AudioCue counterStrikeCue;

        [Header("Cooldown")]
        [SerializeField] private float counterCooldown = 0.4f;

        /// <summary>
        /// Kept so that StopCounter can halt a counter that is still running.
        /// </summary>
        private Coroutine counterRoutine;
        private bool isCountering;
        /// <summary>
        /// True while this component has one facing lock pushed on the player controller, so each
        /// push is matched by exactly one pop.
        /// </summary>
        private bool facingLockActive;
        private float nextCounterTime;
        /// <summary>
        /// Shared by all three overlap queries. The non-allocating calls fill at most 16 entries,
        /// so further colliders in range are ignored.
        /// </summary>
        private readonly Collider2D[] overlapResults = new Collider2D[16];
        /// <summary>
        /// Holds the entity ids already damaged by the current strike, so an enemy with several
        /// colliders is hit only once per strike.
        /// </summary>
        private readonly HashSet<EntityId> strikeHitTargetIds = new HashSet<EntityId>();
        /// <summary>
        /// Holds the roots already targeted in this counter, so the chain search can prefer fresh
        /// enemies.
        /// </summary>
        private readonly HashSet<EntityId> chainedTargetRoots = new HashSet<EntityId>();
        /// <summary>
        /// Holds the roots that already got a burning patch in this counter, which limits each
        /// enemy to one patch.
        /// </summary>
        private readonly HashSet<EntityId> burningPatchRoots = new HashSet<EntityId>();
        /// <summary>
        /// Shadow duelists pinned by FreezeTarget; the list is released in full on cleanup.
        /// </summary>
        private readonly List<EnemyShadowDuelist> pinnedCounterTargets = new List<EnemyShadowDuelist>(4);
        /// <summary>
        /// Static, so every instance and both damageable lookups share it. Callers read it right
        /// after filling it.
        /// </summary>
        private static readonly List<IDamageable> damageableBuffer = new List<IDamageable>();
        /// <summary>
        /// Upgrade state built up by the hooks below. Nothing in this class resets it.
        /// </summary>
        private int extraChainTargets;
        private float bonusSlowMoHold;
        private bool burningGroundEnabled;

        // ---- Upgrade hooks ----

        /// <summary>Chains to up to this many ADDITIONAL enemies after the first finisher.</summary>
        public void AddChainTargets(int amount)
        {
            // Negative amounts count as zero. For example, two calls with 1 give three targets in
            // total.
            extraChainTargets += Mathf.Max(0, amount);
        }

        /// <summary>Extends the witch-time hold.</summary>
        public void AddSlowMoHold(float seconds)
        {
            // Negative amounts count as zero, so the hold only grows.
            bonusSlowMoHold += Mathf.Max(0f, seconds);
        }

        public void EnableBurningGround()
        {
            // Once on, it stays on for this component.
            burningGroundEnabled = true;
        }

        /// <summary>
        /// Raised after StartCoroutine returns. By then the coroutine has run up to its first
        /// yield, so isCountering is true and slow motion has been requested.
        /// </summary>
        public event Action CounterStarted;

        public bool IsCountering => isCountering;
        public float GhostRadius => ghostRadius;
        public bool GhostDetectionEnabled => useGhostDetection;
        public LayerMask IncomingAttackLayers => incomingAttackLayers;

        /// <summary>
        /// World position of the dodge ghost circle. It sits at the player and,
        /// with dragGhostBehind on, trails opposite their dodge/move direction.
        /// </summary>
        public Vector2 GhostCenter
        {
            get
            {
                // Falls back to the transform when there is no rigidbody.
                Vector2 center = body != null ? body.position : (Vector2)transform.position;
                if (dragGhostBehind)
                {
                    Vector2 drag = GetGhostDragDirection();
                    // The threshold keeps a zero vector from being normalised. With no drag
                    // direction the ghost stays on the player.
                    if (drag.sqrMagnitude > 0.0001f)
                        center -= drag.normalized * ghostTrailDistance;
                }
                return center;
            }
        }

        /// <summary>
        /// Movement direction honored by drag-behind: the active dodge's direction,
        /// falling back to the movement input, then the facing.
        /// </summary>
        private Vector2 GetGhostDragDirection()
        {
            // Priority order: the active dodge direction, then the current movement input, then
            // the facing direction.
            if (dodgeRoll != null && dodgeRoll.IsDodging && dodgeRoll.DodgeDirection.sqrMagnitude > 0.0001f)
                return dodgeRoll.DodgeDirection;
            if (playerController != null)
            {
                if (playerController.MoveInput.sqrMagnitude > 0.0001f) return playerController.MoveInput;
                if (playerController.FacingDirection.sqrMagnitude > 0.0001f) return playerController.FacingDirection;
            }
            return Vector2.zero;
        }

        private void Awake()
        {
            // Fills only references left empty in the inspector, and only from this same
            // GameObject.
            if (dodgeRoll == null)      TryGetComponent(out dodgeRoll);
            if (health == null)         TryGetComponent(out health);
            if (playerController == null)TryGetComponent(out playerController);
            if (animationController == null) TryGetComponent(out animationController);
            if (playerParry == null)    TryGetComponent(out playerParry);
            if (body == null)           TryGetComponent(out body);
        }

        private void Update()
        {
            // The cheap gate runs before the physics query, so the overlap test happens only
            // inside an open perfect-dodge window.
            if (!useGhostDetection || !CanStartCounter())
                return;

            if (TryGhostDetect(out Transform targetTransform, out IDamageable targetDamageable, out Vector2 hitDirection))
                BeginCounter(targetTransform, targetDamageable, hitDirection);
        }

        private void OnDisable()  => StopCounter();
        private void OnDestroy()  => StopCounter();

        /// <summary>
        /// Tries to catch an enemy's incoming slash attempt using the player's
        /// signature counter attack.
        /// </summary>
        public bool TryInterceptWithCounter(Vector2 hitDirection, Transform preferredAttackerRoot = null)
        {
            // Same gate as ghost detection, so outside callers cannot start a counter outside the
            // window or during the cooldown.
            if (!CanStartCounter())
                return false;

            // A preferred attacker is used directly, with no range or direction check, as long as
            // its hierarchy holds an enabled damageable.
            if (preferredAttackerRoot != null
                && TryGetEnabledDamageableInHierarchy(preferredAttackerRoot, out IDamageable preferredDamageable, out Transform preferredTransform))
            {
                BeginCounter(preferredTransform, preferredDamageable, hitDirection);
                return true;
            }

            // Without a usable preferred attacker, the best enemy is picked by direction and
            // distance around the player.
            if (!TryFindTarget(hitDirection, out Transform targetTransform, out IDamageable targetDamageable))
                return false;

            BeginCounter(targetTransform, targetDamageable, hitDirection);
            return true;
        }

        // True when no counter is running, the cooldown has passed and the
        // perfect-dodge window is open.
        private bool CanStartCounter()
            => !isCountering
            && Time.time >= nextCounterTime
            && dodgeRoll != null
            && dodgeRoll.IsPerfectDodgeWindowActive;

        private void BeginCounter(Transform targetTransform, IDamageable targetDamageable, Vector2 hitDirection)
        {
            // The cooldown is stamped before the coroutine starts, so it runs alongside the
            // counter.
            nextCounterTime = Time.time + counterCooldown;

            // Cancel the roll so it never double-drives movement, then run the
            // counter.
            dodgeRoll.InterruptDodgeForCounter();
            // The coroutine runs at once until its first yield, which sets isCountering and the
            // movement lock within this call.
            counterRoutine = StartCoroutine(CounterRoutine(targetTransform, targetDamageable, hitDirection));
            CounterStarted?.Invoke();
        }

        private bool TryGhostDetect(out Transform targetTransform, out IDamageable targetDamageable, out Vector2 hitDirection)
        {
            targetTransform = null;
            targetDamageable = null;
            hitDirection = Vector2.zero;

            // The dodge-toward check below reads body.position, so detection returns early when
            // there is no rigidbody.
            if (body == null)
                return false;

            // Test the ghost (trailed-behind) center against incoming enemy attack
            // hitboxes only - never enemy bodies.
            Vector2 center = GhostCenter;
            int count = Physics2D.OverlapCircleNonAlloc(center, ghostRadius, overlapResults, incomingAttackLayers);
            float nearestSqr = float.PositiveInfinity;
            Transform attackerRoot = null;

            for (int i = 0; i < count; i++)
            {
                Collider2D hit = overlapResults[i];
                // Skips the player's own hitboxes by comparing hierarchy roots.
                if (hit == null || hit.transform.root == transform.root)
                    continue;

                // Team membership is read from the SlashHitbox above the collider. Enemy-layer
                // colliders of any other team are ignored.
                SlashHitbox slash = hit.GetComponentInParent<SlashHitbox>();
                if (slash == null || slash.ClashTeam != WeaponClashTeam.Enemy)
                    continue;

                Transform root = slash.ClashRoot;
                if (root == null || root == transform.root)
                    continue;

                // The nearest attacker is chosen by the distance of its clash root to the ghost
                // centre, not the hitbox's position.
                float sqr = ((Vector2)root.position - center).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    attackerRoot = root;
                }
            }

            if (attackerRoot == null)
                return false;

            // An attacker with no active, enabled damageable cannot be countered, even when its
            // hitbox overlaps.
            if (!TryGetEnabledDamageableInHierarchy(attackerRoot, out targetDamageable, out targetTransform))
                return false;

            if (requireDodgeTowardAttack && !IsDodgingTowardAttack(targetTransform))
            {
                // Attack is there but the dodge wasn't into it: no counter.
                targetTransform = null;
                targetDamageable = null;
                return false;
            }

            // hitDirection points from the attacker toward the ghost. For an attacker 2 units
            // straight above, it is (0,-1). When the two coincide it falls back to down.
            Vector2 delta = (Vector2)targetTransform.position - center;
            hitDirection = delta.sqrMagnitude > 0.0001f ? -delta.normalized : Vector2.down;
            return true;
        }

        // Mikiri check: the dodge movement is roughly toward the attacker.
        private bool IsDodgingTowardAttack(Transform attacker)
        {
            if (dodgeRoll == null || attacker == null)
                return false;

            Vector2 dodgeDir = dodgeRoll.DodgeDirection;
            // Measured from the body, not the ghost centre. A trailed ghost can catch an attack
            // that this check still rejects.
            Vector2 toAttacker = (Vector2)attacker.position - body.position;
            if (dodgeDir.sqrMagnitude <= 0.0001f || toAttacker.sqrMagnitude <= 0.0001f)
                return false;

            // For example, a dodge toward (1,0) with the attacker at (1,1) gives a dot of about
            // 0.71, which passes the default 0.35.
            return Vector2.Dot(dodgeDir.normalized, toAttacker.normalized) >= dodgeTowardAttackMinDot;
        }

        private IEnumerator CounterRoutine(Transform targetTransform, IDamageable targetDamageable, Vector2 hitDirection)
        {
            // Invulnerability, movement lock, sound, parry VFX and slow motion are all applied
            // before the first yield.
            isCountering = true;
            health?.BeginTemporaryInvulnerability(invulnerabilityDuration);
            playerController?.SetMovementLocked(true);
            GameAudio.PlaySfx(counterCue, transform.position);
            playerParry?.PlayParryVfx(body != null ? (Vector3)body.position : transform.position);
            TriggerSlowMo();

            try
            {
                // The first target is pinned, then one physics step passes before any
                // repositioning.
                FreezeTarget(targetTransform);
                yield return new WaitForFixedUpdate();

                // These per-counter sets are cleared here, so ids from an earlier counter never
                // block this one.
                chainedTargetRoots.Clear();
                burningPatchRoots.Clear();
                if (targetTransform != null)
                    chainedTargetRoots.Add(targetTransform.root.GetEntityId());

                Transform currentTarget = targetTransform;
                // The first target plus one per chain upgrade. With no upgrades the loop runs
                // once.
                int totalTargets = 1 + Mathf.Max(0, extraChainTargets);

                for (int chainIndex = 0; chainIndex < totalTargets; chainIndex++)
                {
                    // A chain hop stops the whole chain when no live enemy is in range around the
                    // player's current spot.
                    if (chainIndex > 0)
                    {
                        // Fly on to the next nearest enemy.
                        if (!TryFindChainTarget(out currentTarget))
                            break;

                        chainedTargetRoots.Add(currentTarget.root.GetEntityId());
                        FreezeTarget(currentTarget);
                        health?.BeginTemporaryInvulnerability(invulnerabilityDuration);
                        yield return new WaitForFixedUpdate();
                        // With the default 0.33 interval this waits 0.165 s. WaitForSeconds uses
                        // scaled time, so slow motion stretches it.
                        yield return new WaitForSeconds(Mathf.Max(0f, strikeInterval * 0.5f));
                    }

                    // The player is placed on the far side of the target and facing is locked
                    // toward it.
                    ComputeSideReposition(currentTarget, hitDirection, out Vector2 behindPosition, out Vector2 faceDir);
                    ApplyFacingAndReposition(behindPosition, faceDir, teleportReposition);

                    // In dash mode the strikes start only after the player reaches the far side.
                    if (!teleportReposition)
                        yield return DashTo(behindPosition);

                    // A single dust puff per target when per-strike dust is off.
                    if (!counterDustPerStrike)
                        SpawnCounterDust(faceDir);

                    int strikes = Mathf.Max(1, strikeCount);
                    for (int i = 0; i < strikes; i++)
                    {
                        // The side is worked out again before each strike, so a target pushed by
                        // the previous strike's knockback is followed.
                        if (currentTarget != null)
                        {
                            ComputeSideReposition(currentTarget, hitDirection, out behindPosition, out faceDir);
                            ApplyFacingAndReposition(behindPosition, faceDir, teleportReposition);
                        }

                        // If the target has been destroyed, the strike lands at the last computed
                        // reposition point.
                        Vector2 strikeCenter = currentTarget != null ? (Vector2)currentTarget.position : behindPosition;

                        animationController?.PlayCounterStrike(i, faceDir);
                        SpawnCounterVfx(strikeCenter);
                        GameAudio.PlaySfx(counterStrikeCue, strikeCenter);
                        if (counterDustPerStrike)
                            SpawnCounterDust(faceDir);
                        // Damage and stagger are applied after the animation, VFX and sound for
                        // the same strike are started.
                        StrikeAoe(strikeCenter, faceDir);
                        EmitFeedback();

                        // There is no wait after a target's last strike. The next chain hop or the
                        // recovery wait follows at once.
                        if (i < strikes - 1)
                            yield return new WaitForSeconds(Mathf.Max(0f, strikeInterval));
                    }
                }

                // Hold the finisher open until the last slash clip has played out.
                yield return new WaitForSeconds(Mathf.Max(0f, recovery));
            }
            finally
            {
                // Runs when the coroutine finishes and restores pins, facing, movement and the
                // running flag in that order.
                ReleasePinnedCounterTargets();
                animationController?.EndCounterAnimation();
                ReleaseFacingLock();
                playerController?.SetMovementLocked(false);
                isCountering = false;
                counterRoutine = null;
            }
        }

        private void ComputeSideReposition(Transform target, Vector2 fallbackAwayDirection, out Vector2 behindPosition, out Vector2 faceDir)
        {
            // With no target, a point one hit-direction length back from the player stands in for
            // its position.
            Vector2 targetPosition = target != null
                ? (Vector2)target.position
                : body.position - fallbackAwayDirection;

            // When the player and target share the same x, the player is placed on the target's
            // right and faces left.
            float sideSign = body.position.x <= targetPosition.x ? 1f : -1f;
            behindPosition = new Vector2(targetPosition.x + sideSign * behindOffset, targetPosition.y);
            faceDir = new Vector2(-sideSign, 0f);
        }

        private void ApplyFacingAndReposition(Vector2 behindPosition, Vector2 faceDir, bool snapTeleport)
        {
            // The previous lock is popped before a new one is pushed, so repeated repositioning
            // never stacks locks.
            ReleaseFacingLock();
            if (playerController != null)
            {
                playerController.PushFacingLock(faceDir);
                facingLockActive = true;
            }

            // Dash mode leaves the body where it is; DashTo moves it instead.
            if (snapTeleport && body != null)
                body.position = behindPosition;
        }

        private bool TryFindChainTarget(out Transform chainTarget)
        {
            // Prefer an enemy not yet hit by this chain; if every enemy in range
            // has already been chained, fall back to the nearest one rather than
            // dropping the chain.
            return TryFindChainTarget(excludeAlreadyChained: true, out chainTarget)
                || TryFindChainTarget(excludeAlreadyChained: false, out chainTarget);
        }

        private bool TryFindChainTarget(bool excludeAlreadyChained, out Transform chainTarget)
        {
            chainTarget = null;
            if (body == null)
                return false;

            // Take the nearest live enemy within range of the player, optionally
            // skipping anything already chained this combo.
            int count = Physics2D.OverlapCircleNonAlloc(body.position, counterRange, overlapResults, enemyLayers);
            // Stays at MaxValue until a candidate is found. The method then reports success only
            // if chainTarget was set.
            float nearestSqr = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider2D hit = overlapResults[i];
                if (hit == null)
                    continue;

                // Only enemies with a living EnemyHealth above the collider count as chain
                // targets.
                EnemyHealth enemyHealth = hit.GetComponentInParent<EnemyHealth>();
                if (enemyHealth == null || enemyHealth.IsDead)
                    continue;

                if (excludeAlreadyChained
                    && chainedTargetRoots.Contains(enemyHealth.transform.root.GetEntityId()))
                    continue;

                // Distance is taken to the EnemyHealth's transform, not to the collider that was
                // overlapped.
                float sqr = ((Vector2)enemyHealth.transform.position - body.position).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    chainTarget = enemyHealth.transform;
                }
            }

            return chainTarget != null;
        }

        // Stagger and pin a shadow duelist target for the duration of the counter.
        private void FreezeTarget(Transform targetTransform)
        {
            if (targetTransform == null) return;

            // Only shadow duelists get pinned; other targets are struck without being frozen.
            EnemyShadowDuelist shadow = targetTransform.GetComponentInParent<EnemyShadowDuelist>();
            if (shadow != null)
            {
                Vector2 pull = (Vector2)targetTransform.position - body.position;
                pull = pull.sqrMagnitude > 0.0001f ? pull.normalized : Vector2.zero;
                // -pull points from the target toward the player, so the stagger leans the pinned
                // target toward the counter.
                shadow.StaggerFromCounter(-pull, pinInPlace: true);
                TrackPinnedCounterTarget(shadow);
            }
        }

        private void TrackPinnedCounterTarget(EnemyShadowDuelist shadow)
        {
            // Duplicates are ignored, so a target pinned again by a chain is released only once.
            if (shadow == null || pinnedCounterTargets.Contains(shadow))
                return;

            pinnedCounterTargets.Add(shadow);
        }

        private void ReleasePinnedCounterTargets()
        {
            // Destroyed entries are skipped, and the list is always emptied afterwards.
            for (int i = 0; i < pinnedCounterTargets.Count; i++)
            {
                EnemyShadowDuelist shadow = pinnedCounterTargets[i];
                if (shadow != null)
                    shadow.ReleaseCounterPin();
            }

            pinnedCounterTargets.Clear();
        }

        private IEnumerator DashTo(Vector2 targetPosition)
        {
            if (body == null)
                yield break;

            Vector2 startPosition = body.position;
            float elapsed = 0f;
            // Example: 0.09 s with a 0.02 s fixed step moves through t of about 0.22, 0.44, 0.67,
            // 0.89 and 1.0 over five physics steps.
            float safeDuration = Mathf.Max(0.01f, dashDuration);

            while (elapsed < safeDuration)
            {
                elapsed += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(elapsed / safeDuration);
                body.MovePosition(Vector2.Lerp(startPosition, targetPosition, t));
                yield return new WaitForFixedUpdate();
            }

            // A final MovePosition makes sure the dash ends exactly on the target point.
            body.MovePosition(targetPosition);
        }

        private void StrikeAoe(Vector2 center, Vector2 faceDir)
        {
            if (body == null)
                return;

            // Cleared per strike, so the same enemy is damaged once by each strike rather than
            // once per counter.
            strikeHitTargetIds.Clear();
            int count = Physics2D.OverlapCircleNonAlloc(center, Mathf.Max(0.05f, strikeRadius), overlapResults, enemyLayers);
            for (int i = 0; i < count; i++)
            {
                Collider2D hit = overlapResults[i];
                // Colliders in the player's own hierarchy are skipped.
                if (hit == null || hit.transform.root == transform.root)
                    continue;
                if (!TryGetDamageable(hit, out IDamageable damageable, out Transform damageableTransform))
                    continue;
                // HashSet.Add returns false for an id already seen, which drops extra colliders of
                // the same damageable.
                if (!strikeHitTargetIds.Add(damageableTransform.GetEntityId()))
                    continue;

                ApplyCounterDamageTo(damageable, damageableTransform);
            }
        }

        private void ApplyCounterDamageTo(IDamageable damageable, Transform damageableTransform)
        {
            int damage = Mathf.Max(1, counterDamagePerStrike);
            Vector2 knockDir = (Vector2)damageableTransform.position - body.position;
            // The push points from the player to the enemy. It falls back to down when they
            // coincide.
            knockDir = knockDir.sqrMagnitude > 0.0001f ? knockDir.normalized : Vector2.down;

            // Every enemy swept by the strike is staggered and pushed away from
            // the player along the same outward direction before taking damage.
            if (damageable is EnemyHealth enemyHealth)
            {
                if (enemyHealth.TryGetComponent(out EnemyShadowDuelist shadow))
                {
                    shadow.StaggerFromCounter(knockDir, pinInPlace: false);
                    shadow.ApplyCounterStrikeKnockback(knockDir, strikeKnockbackDistance, strikeKnockbackDuration);
                }

                // Whether this strike will kill is decided before the damage is applied, because
                // IsDead can only be read afterwards. Suppressing the next dismemberment death
                // lets the burn slice below play instead. For example, with 2 health and damage 2
                // the strike counts as killing.
                bool killing = burnSliceOnKill && !enemyHealth.IsDead && enemyHealth.CurrentHealth <= damage;
                // Dismemberment is suppressed only when the strike is predicted to kill and burn
                // slicing is on.
                if (killing && enemyHealth.TryGetComponent(out EnemyDismemberment dismemberment))
                    dismemberment.SuppressNextDeath();

                // Damage goes through ApplyCounterDamage, which takes the same outward direction.
                enemyHealth.ApplyCounterDamage(damage, knockDir);

                // Add returns true only the first time for a root, so each enemy leaves at most
                // one patch per counter.
                if (burningGroundEnabled && burningPatchRoots.Add(damageableTransform.root.GetEntityId()))
                {
                    BurningGroundPatch.Spawn(
                        damageableTransform.position,
                        burningGroundRadius,
                        burningGroundDuration,
                        burningGroundTickInterval,
                        burningGroundDamagePerTick,
                        enemyLayers,
                        burningGroundVfxPrefab);
                }

                // IsDead is read after the damage, so the burn slice plays only on an actual kill.
                if (enemyHealth.IsDead)
                    PlayBurnSlice(damageableTransform, knockDir);
            }
            else
            {
                // Damageables other than EnemyHealth only expose single hits, so damage is
                // delivered as that many separate TakeHit calls.
                for (int hitIndex = 0; hitIndex < damage; hitIndex++)
                {
                    damageable.TakeHit();
                }
            }
        }

        // Play the burning slice death effect on the just-killed enemy. Skipped
        // when burnSliceOnKill is off.
        private void PlayBurnSlice(Transform enemyTransform, Vector2 sliceDirection)
        {
            // The kill paths already check burnSliceOnKill, but this method checks it again for
            // any caller.
            if (!burnSliceOnKill || enemyTransform == null)
                return;

            // Searches inactive children too, so a death effect object that starts disabled is
            // still found.
            enemyTransform.GetComponentInChildren<SamuraiSliceDeathEffect>(true)?.TryPlay(sliceDirection, burnSliceOnKill);
        }

        private bool TryFindTarget(Vector2 hitDirection, out Transform targetTransform, out IDamageable targetDamageable)
        {
            targetTransform = null;
            targetDamageable = null;

            if (body == null)
                return false;

            Vector2 center = body.position;
            // A zero hit direction gives every candidate a dot of 0, so the choice falls to the
            // nearest enemy.
            Vector2 safeDirection = Mathf.Approximately(hitDirection.sqrMagnitude, 0f)
                ? Vector2.zero
                : hitDirection.normalized;

            int count = Physics2D.OverlapCircleNonAlloc(center, counterRange, overlapResults, enemyLayers);
            float bestPriority = float.NegativeInfinity;

            for (int i = 0; i < count; i++)
            {
                Collider2D hit = overlapResults[i];
                if (hit == null)
                    continue;
                // Colliders in the player's own hierarchy are skipped.
                if (hit.transform.root == transform.root)
                    continue;
                if (!TryGetDamageable(hit, out IDamageable damageable, out Transform damageableTransform))
                    continue;

                Vector2 toTarget = (Vector2)damageableTransform.position - center;
                float distance = toTarget.magnitude;
                // The overlap tests colliders, but the distance uses the damageable's transform,
                // which may lie outside the range.
                if (distance > counterRange)
                    continue;

                float dot = safeDirection == Vector2.zero ? 0f : Vector2.Dot(toTarget.normalized, -safeDirection);
                // Enemies lying opposite the hit direction, on the side the hit came from, score
                // higher. An enemy 2 units straight that way scores 0 and beats one 1 unit off to
                // the side at -1.
                float priority = dot * 2f - distance;

                if (priority > bestPriority)
                {
                    bestPriority = priority;
                    targetTransform = damageableTransform;
                    targetDamageable = damageable;
                }
            }

            return targetDamageable != null;
        }

        /// <summary>
        /// Returns the first active, enabled Behaviour damageable under root, including inactive
        /// children.
        /// </summary>
        private static bool TryGetEnabledDamageableInHierarchy(Transform root, out IDamageable damageable, out Transform damageableTransform)
        {
            damageable = null;
            damageableTransform = null;
            if (root == null)
                return false;

            root.GetComponentsInChildren(true, damageableBuffer);
            for (int i = 0; i < damageableBuffer.Count; i++)
            {
                IDamageable candidate = damageableBuffer[i];
                // A disabled or inactive Behaviour is passed over. A damageable that is not a
                // Behaviour is accepted and reported with the root transform.
                if (candidate is Behaviour behaviour)
                {
                    if (!behaviour.isActiveAndEnabled)
                        continue;
                    damageable = candidate;
                    damageableTransform = behaviour.transform;
                    return true;
                }

                if (candidate == null)
                    continue;
                damageable = candidate;
                damageableTransform = root;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rule as the hierarchy lookup above, but it walks up from the collider through its
        /// parents.
        /// </summary>
        private static bool TryGetDamageable(Collider2D collider, out IDamageable damageable, out Transform damageableTransform)
        {
            damageable = null;
            damageableTransform = null;
            collider.GetComponentsInParent(true, damageableBuffer);
            for (int i = 0; i < damageableBuffer.Count; i++)
            {
                IDamageable candidate = damageableBuffer[i];
                if (candidate is Behaviour behaviour)
                {
                    if (!behaviour.isActiveAndEnabled)
                        continue;
                    damageable = candidate;
                    damageableTransform = behaviour.transform;
                    return true;
                }

                if (candidate == null)
                    continue;
                damageable = candidate;
                // A damageable that is not a Behaviour is reported with the collider's own
                // transform.
                damageableTransform = collider.transform;
                return true;
            }

            return false;
        }

        private void SpawnCounterVfx(Vector2 position)
        {
            if (counterSlashVfxPrefab == null)
                return;

            // Spawned with no rotation and destroyed after a fixed lifetime.
            GameObject vfx = Instantiate(counterSlashVfxPrefab, position, Quaternion.identity);
            Destroy(vfx, counterSlashVfxLifetime);
        }

        // Spawn the counter dust at the player's feet: offset ahead along the
        // facing, but lowered below the body center so it reads on the ground
        // instead of being hidden behind the (higher-Y, so higher-order) body
        // sprite. Skipped when no dust clips are wired.
        private void SpawnCounterDust(Vector2 faceDir)
        {
            if (!counterDust.HasVariants || body == null)
                return;

            // For example, facing (-1,0) with distance 0 and offset 0.4 puts the dust 0.4 units
            // straight below the body centre.
            Vector2 feet = body.position + faceDir * counterDustDistance + Vector2.down * counterDustFeetOffset;
            counterDust.Play(feet, faceDir);
        }

        private void TriggerSlowMo()
        {
            if (!enableSlowMo)
                return;
            // Skipped entirely when slow motion is off; the hold includes any upgrade bonus.
            CombatImpactFeedback.RaiseSlowMo(ShakeAction.PlayerWitchTime,
                new CombatImpactFeedback.SlowMoRequest(
                    slowMoTimeScale,
                    slowMoEaseIn,
                    slowMoHold + bonusSlowMoHold,
                    slowMoEaseOut));
        }

        private void EmitFeedback()
        {
            // Raised once per strike, so each finisher slash adds its own hit-stop, shake and
            // flash.
            CombatImpactFeedback.Raise(ShakeAction.PlayerCounterKill, new CombatImpactFeedback.Request(
                hitStopDuration,
                hitStopTimeScale,
                shakeDuration,
                shakeMagnitude,
                screenFlashDuration,
                screenFlashAlpha,
                screenFlashColor));
        }

        private void StopCounter()
        {
            // Halts the coroutine first, so its remaining steps cannot run after the manual
            // cleanup below.
            if (counterRoutine != null)
            {
                StopCoroutine(counterRoutine);
                counterRoutine = null;
            }

            // Pins and the facing lock are released even when no counter was running.
            ReleasePinnedCounterTargets();
            ReleaseFacingLock();

            // The animation end and the movement unlock happen only if a counter was in progress.
            if (isCountering)
            {
                animationController?.EndCounterAnimation();
                if (playerController != null)
                    playerController.SetMovementLocked(false);
            }

            isCountering = false;
        }

        private void ReleaseFacingLock()
        {
            // Does nothing unless this component still holds a pushed lock.
            if (!facingLockActive || playerController == null)
                return;

            playerController.PopFacingLock();
            facingLockActive = false;
        }
    }
}
