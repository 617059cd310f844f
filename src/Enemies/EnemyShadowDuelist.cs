/*
 * Runs a boss-style duelist enemy for a top-down 2D game. A coroutine brain wakes every
 * decisionInterval and starts at most one action coroutine at a time: a parry, dodge, special
 * attack, slash or projectile throw. Between actions, FixedUpdate steers the body by distance
 * keeping, strafing, squad formation slots and separation from allies and the player. Actions
 * share the isBusy flag, the actionRoutine handle and the actionGeneration counter. Interruptions
 * such as parried slashes, clashes and counter staggers bump actionGeneration so running move and
 * dash loops stop at their next check. EnemyHealth events drive knockback and a three-phase
 * progression that unlocks abilities and recolors the sprite.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using TopDown.Combat;
using TopDown.Audio;
using TopDown.Core;
using TopDown.Rendering;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Enemies
{
    /// <summary>
    /// Awake fills any unassigned health, rigidbody, hurtbox, renderer and animator references from
    /// this GameObject, so the required components only have to exist on the same object.
    /// </summary>
    [RequireComponent(typeof(EnemyHealth))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemyShadowDuelist : MonoBehaviour, IMovementStateProvider, IDodgeCounterTarget
    {
        [Header("Identity")]
        [SerializeField] private string displayName = "Shadow Duelist";
        /// <summary>
        /// EnsureTargetReference searches for an object with this tag only while targetTransform is
        /// null. Once a target is found, it stays cached for the lifetime of the component.
        /// </summary>
        [SerializeField] private string playerTag = "Player";
        /// <summary>
        /// In group mode this replaces preferredDistance for the squad's active fighter. It also
        /// feeds the engagement claim distance: with the defaults, 0.9 + 0.25 = 1.15, which loses
        /// to squadEngagementClaimDistance 1.25.
        /// </summary>
        [SerializeField] private float activePreferredDistance = 0.9f;
        [Header("Squad Mode")]
        [SerializeField] private bool groupModeEnabled = false;
        /// <summary>
        /// The keep-away distance for a duelist that is not the active fighter.
        /// GetCurrentPreferredDistance raises it to at least 0.1.
        /// </summary>
        [SerializeField] private float waitingPreferredDistance = 1.5f;
        /// <summary>
        /// These four flags are read by the CanUse...Action gates, and only while
        /// IsWaitingForSquadTurn is true. An active fighter or a solo duelist may always try every
        /// action.
        /// </summary>
        [SerializeField] private bool waitingCanAttack = false;
        [SerializeField] private bool waitingCanParry = true;
        [SerializeField] private bool waitingCanDodge = true;
        [SerializeField] private bool waitingCanThrowProjectile = false;
        /// <summary>
        /// Replaces strafeWeight while waiting. It only has an effect when no formation slot
        /// movement is produced, because strafing is skipped whenever a slot is in use.
        /// </summary>
        [SerializeField] private float waitingStrafeWeight = 0.85f;
        [SerializeField] private float waitingMovementSpeedMultiplier = 0.9f;
        /// <summary>
        /// When true and the duelist is waiting, its movement comes from the coordinator's
        /// formation point instead of the approach, retreat and strafe logic.
        /// </summary>
        [SerializeField] private bool useSquadFormationSlots = true;
        /// <summary>
        /// Inside this distance to the slot the slot movement is zero, but the slot still counts as
        /// in use, so the duelist holds still instead of approaching or retreating. The code treats
        /// it as at least 0.01.
        /// </summary>
        [SerializeField] private float formationSlotArriveDistance = 0.12f;
        [SerializeField] private float formationSlotWeight = 1.25f;
        /// <summary>
        /// This value, the line step and the three orbit values below are passed straight to
        /// EnemyShadowDuelistSquadCoordinator.TryGetFormationPoint, which turns them into the slot
        /// position.
        /// </summary>
        [SerializeField] private float formationFirstLineDistance = 1.5f;
        [SerializeField] private float formationSecondLineDistanceStep = 0.7f;
        [SerializeField] private bool formationOrbitEnabled = true;
        [SerializeField] private float formationOrbitAngleDegrees = 18f;
        [SerializeField] private float formationOrbitCycleDuration = 6f;
        /// <summary>
        /// The tangential jitter amplitude. The radial jitter uses 45% of it, so the default 0.12
        /// gives about ±0.12 sideways and ±0.054 toward or away from the player.
        /// </summary>
        [SerializeField] private float formationJitterRadius = 0.12f;
        [SerializeField] private float formationJitterSpeed = 1.15f;
        /// <summary>
        /// Slot movement scales linearly from 0 at the arrive distance to 1 at this distance. With
        /// 0.12 and 0.5, a slot 0.31 away gives half strength. The code keeps it at least 0.01
        /// above the arrive distance.
        /// </summary>
        [SerializeField] private float formationArriveSlowdownDistance = 0.5f;
        /// <summary>
        /// Claim and release form a hysteresis band in UpdateSquadEngagementClaim. With the
        /// defaults the fighter claims at 1.25 or closer and only releases beyond 2.25, so small
        /// back-and-forth movement does not toggle the claim.
        /// </summary>
        [SerializeField] private float squadEngagementClaimDistance = 1.25f;
        [SerializeField] private float squadEngagementReleaseDistance = 2.25f;

        [Header("Ally Separation")]
        [SerializeField] private float allySeparationRadius = 0.7f;
        [SerializeField] private float allySeparationWeight = 0.75f;

        [Header("Player Priority Spacing")]
        [SerializeField] private bool usePlayerPrioritySpacing = true;
        /// <summary>
        /// The player's personal space. Inside it, ApplyPlayerPrioritySpacing removes any movement
        /// toward the player and adds an outward push that grows as the duelist gets closer.
        /// </summary>
        [SerializeField] private float playerPersonalSpaceRadius = 0.68f;
        /// <summary>
        /// Inside this smaller radius a second, steeper push curve applies. The larger of the two
        /// curves wins.
        /// </summary>
        [SerializeField] private float playerHardAvoidRadius = 0.34f;
        [SerializeField] private float playerSeparationWeight = 1.35f;
        /// <summary>
        /// Replaces playerSeparationWeight while waiting for a squad turn, so waiting duelists give
        /// the player more room than the active fighter.
        /// </summary>
        [SerializeField] private float waitingPlayerSeparationWeight = 1.9f;

        [Header("Boss Bar")]
        [SerializeField] private bool createRuntimeBossBar = true;
        [SerializeField] private TMP_FontAsset bossBarFont;
        [SerializeField] private Color bossBarFillColor = new Color(0.42f, 0.08f, 0.88f, 1f);

        [Header("Phase Thresholds")]
        [SerializeField, Range(0.05f, 0.95f)] private float phaseTwoHealthPercent = 0.66f;
        [SerializeField, Range(0.05f, 0.95f)] private float phaseThreeHealthPercent = 0.33f;
        /// <summary>
        /// RestoreVisualColor tints the sprite with the current phase's color. Phase three's color
        /// also doubles as the attack tell color in GetTellColor.
        /// </summary>
        [SerializeField] private Color phaseOneColor = new Color(0.35f, 0.28f, 0.48f, 1f);
        [SerializeField] private Color phaseTwoColor = new Color(0.55f, 0.36f, 0.9f, 1f);
        [SerializeField] private Color phaseThreeColor = new Color(0.9f, 0.28f, 1f, 1f);
        [SerializeField] private float phaseChangeVfxLifetime = 0.8f;

        [Header("Movement")]
        [SerializeField] private float moveSpeed = 2.15f;
        [SerializeField] private float runSpeedMultiplier = 1.3f;
        /// <summary>
        /// The run speed ramps between these two distances in GetDistanceSpeedMultiplier. At 2.5
        /// units away the ramp is (2.5 − 1.6) / 1.8 = 0.5, giving a multiplier of 1.15, or about
        /// 2.47 units per second with moveSpeed 2.15.
        /// </summary>
        [SerializeField] private float runSpeedStartDistance = 1.6f;
        [SerializeField] private float fullRunSpeedDistance = 3.4f;
        /// <summary>
        /// Together with distanceTolerance this defines a comfort band of 1.0 to 1.5 units with the
        /// defaults. The duelist approaches beyond the band, backs off inside it and only strafes
        /// within it.
        /// </summary>
        [SerializeField] private float preferredDistance = 1.25f;
        [SerializeField] private float distanceTolerance = 0.25f;
        [SerializeField] private float strafeWeight = 0.52f;
        /// <summary>
        /// Once this cooldown has passed, each FixedUpdate step has an 8% chance to flip the strafe
        /// side, so side switches come at irregular intervals.
        /// </summary>
        [SerializeField] private float sideSwitchCooldown = 0.8f;
        /// <summary>
        /// BrainRoutine reads this once into a cached WaitForSeconds of at least 0.02 s. A change
        /// only takes effect when the routine restarts.
        /// </summary>
        [SerializeField] private float decisionInterval = 0.14f;

        [SerializeField] private float slashSpawnDistance = 0.1f;
        /// <summary>
        /// The hitbox deals damage only during its active window. The instance itself is destroyed
        /// after the longer lifetime.
        /// </summary>
        [SerializeField] private float hitboxActiveWindow = 0.08f;
        [SerializeField] private float hitboxInstanceLifetime = 0.3f;
        [SerializeField] private float slashRange = 1.15f;
        /// <summary>
        /// SlashRoutine sets this at the start of the attack, so the cooldown runs during the tell
        /// and the swing too. ApplyPhaseThreeAggression scales it down once.
        /// </summary>
        [SerializeField] private float slashCooldown = 0.95f;
        [SerializeField] private float slashTellDuration = 0.22f;
        /// <summary>
        /// SlashRoutine multiplies this by 1.8 when forceLongDash is set, giving 0.9 with the
        /// default.
        /// </summary>
        [SerializeField] private float slashDashDistance = 0.5f;
        [SerializeField] private float slashDashDuration = 0.06f;
        [SerializeField] private float postSlashRecovery = 0.16f;
        /// <summary>
        /// If the animation event that spawns the slash hitbox has not fired after this delay,
        /// FallbackSlashHitboxRoutine spawns the hitbox instead.
        /// </summary>
        [SerializeField] private float fallbackHitboxSpawnDelay = 0.14f;
        [SerializeField] private float slashTellVfxLifetime = 0.45f;
        [Tooltip("Screenshake del backstep previo al ataque normal. 0 = sin shake.")]
        [SerializeField] private float slashBackstepShakeMagnitude = 0f;

        [Header("Audio (Player-Like)")]
        [SerializeField] private AudioCue swingCue = null;
        [SerializeField] private AudioCue blockStanceCue = null;
        [SerializeField] private AudioCue parryCue = null;
        [SerializeField] private AudioCue dodgeCue = null;
        [SerializeField] private AudioCue shurikenThrowCue = null;

        [Header("Dodge Roll")]
        [SerializeField] private int dodgeUnlockPhase = 1;
        [SerializeField] private float dodgeCooldown = 2.7f;
        [SerializeField] private float dodgeDistance = 1.5f;
        [SerializeField] private float dodgeDuration = 0.25f;
        [SerializeField] private float postDodgeRecovery = 0.08f;
        /// <summary>
        /// SetDodgeHurtboxState multiplies the cached box or capsule size, or the circle radius, by
        /// this value while a dodge is running.
        /// </summary>
        [SerializeField] private float hurtboxScaleDuringDodge = 0.55f;
        [SerializeField] private Color dodgeFlashColor = new Color(0.58f, 0.48f, 1f, 1f);
        [SerializeField] private float dodgeVfxLifetime = 0.35f;
        [SerializeField] private GameObject dodgeVfxPrefab = null;

        [Header("Dodge Counter Shuriken (fase 2+)")]
        [Tooltip("Fase mínima a partir de la cual cada dodge normal puede rematar con un shuriken rápido.")]
        [SerializeField] private int dodgeShurikenPhase = 2;
        [Tooltip("Probabilidad (0-1) de disparar un shuriken rápido al terminar un dodge normal. 0 = desactivado.")]
        [SerializeField, Range(0f, 1f)] private float dodgeShurikenChance = 0.5f;
        [Tooltip("Tell breve antes del shuriken post-dodge.")]
        [SerializeField] private float dodgeShurikenTellDuration = 0.1f;

        [Header("Reactive Dodge")]
        [Tooltip("Espejo del parry reactivo: al detectar el slash del jugador puede esquivar alejándose en vez de recibir el golpe.")]
        [SerializeField] private bool enableReactiveDodge = true;
        /// <summary>
        /// TryReactiveDodge only passes when Random.value is at or below this chance and the
        /// current phase has reached reactiveDodgePhase.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float reactiveDodgeChance = 0.25f;
        [SerializeField] private int reactiveDodgePhase = 2;

        [Header("Parry")]
        [SerializeField] private int parryUnlockPhase = 2;
        [SerializeField] private float parryCooldown = 3f;
        [SerializeField] private float parryDuration = 0.24f;
        [SerializeField] private float parryRadius = 0.55f;
        /// <summary>
        /// After a parry window ends, IsBlockingIncomingDamage stays true for this long through
        /// parryDamageBlockUntil.
        /// </summary>
        [SerializeField] private float parryDamageBlockGrace = 0.08f;
        [SerializeField] private bool enableReactiveParry = true;
        [SerializeField, Range(0f, 1f)] private float reactiveParryChance = 0.42f;
        /// <summary>
        /// Only the reactive melee parry reads this. The reactive projectile parry has no
        /// equivalent check.
        /// </summary>
        [SerializeField] private bool allowReactiveParryWhileMeasuring = true;
        /// <summary>
        /// ParryRoutine scans these two masks every frame with an overlap circle of parryRadius.
        /// </summary>
        [SerializeField] private LayerMask incomingProjectileLayers;
        [SerializeField] private LayerMask incomingMeleeLayers;
        /// <summary>
        /// How long ReactiveParryRoutine keeps the duelist busy and in its parry window after a
        /// reactive parry.
        /// </summary>
        [SerializeField] private float reactiveParryRecovery = 0.18f;
        [SerializeField] private GameObject parryVfxPrefab = null;
        [SerializeField] private float parryVfxLifetime = 0.35f;
        /// <summary>
        /// ApplySelfKnockbackFrom uses these. If either value is zero, the self knockback after a
        /// parry is skipped.
        /// </summary>
        [SerializeField] private float selfKnockbackOnParryDistance = 0.16f;
        [SerializeField] private float selfKnockbackOnParryDuration = 0.06f;

        [Header("Vulnerable Feedback")]
        [SerializeField] private float vulnerableDuration = 0.8f;
        [Tooltip("Hollow Knight-style fill flash color (needs SpritePaletteSwap material). White = solid white silhouette.")]
        [SerializeField] private Color vulnerableFlashColor = Color.white;
        [SerializeField] private float vulnerableFlashInterval = 0.07f;
        /// <summary>
        /// The knockback VulnerableRoutine applies after a parry, unless the duelist is
        /// counter-pinned or the knockback is disabled by the caller.
        /// </summary>
        [SerializeField] private float parriedKnockbackDistance = 0.38f;
        [SerializeField] private float parriedKnockbackDuration = 0.12f;
        [SerializeField] private float vulnerableVfxLifetime = 0.55f;
        [SerializeField] private GameObject vulnerableVfxPrefab = null;
        [SerializeField] private GameObject phaseChangeVfxPrefab = null;

        [Header("Damage Knockback")]
        [SerializeField] private float damageKnockbackDistance = 0.18f;
        [SerializeField] private float damageKnockbackDuration = 0.07f;
        [SerializeField] private float vulnerableDamageKnockbackDistance = 0.32f;
        [SerializeField] private float vulnerableDamageKnockbackDuration = 0.10f;

        [Header("Weapon Clash")]
        [SerializeField] private float clashKnockbackDistance = 0.46f;
        [SerializeField] private float clashKnockbackDuration = 0.12f;

        [Header("Player-Like Slash")]
        [SerializeField] private SlashHitbox slashHitboxPrefab = null;
        /// <summary>
        /// Layers the spawned hitboxes and shurikens are told to hit. Deflected projectiles are
        /// also redirected at these layers.
        /// </summary>
        [SerializeField] private LayerMask playerLayers;
        /// <summary>
        /// GetLayerFromMask puts each spawned slash hitbox on the lowest layer set in this mask. An
        /// empty mask keeps the prefab's own layer.
        /// </summary>
        [SerializeField] private LayerMask parryableMeleeLayer;
        [SerializeField] private Transform slashSpawnPoint = null;
        [SerializeField] private GameObject slashTellVfxPrefab = null;
        [Tooltip("Probabilidad (0-1) de hacer un backstep estilo iaido antes de un ataque normal. 0 = nunca.")]
        [SerializeField, Range(0f, 1f)] private float slashBackstepChance = 0.35f;
        [Tooltip("Distancia del backstep previo al ataque normal, en unidades de mundo.")]
        [SerializeField] private float slashBackstepDistance = 0.15f;

        [Header("Shuriken")]
        [SerializeField] private int projectileUnlockPhase = 3;
        [SerializeField] private float projectileCooldown = 4.8f;
        [SerializeField] private float projectilePreferredRange = 2.6f;
        [SerializeField] private float projectileTellDuration = 0.28f;
        [SerializeField] private float projectileRecovery = 0.16f;
        [SerializeField] private float projectileTellVfxLifetime = 0.4f;
        [SerializeField] private ShurikenProjectile projectilePrefab = null;
        [SerializeField] private Transform projectileSpawnPoint = null;
        [SerializeField] private GameObject projectileTellVfxPrefab = null;
        [Tooltip("Probabilidad (0-1) de hacer un backstep estilo iaido antes de lanzar el shuriken suelto. 0 = nunca.")]
        [SerializeField, Range(0f, 1f)] private float projectileBackstepChance = 0.35f;
        [SerializeField] private float projectileBackstepDistance = 0.15f;

        [Header("Special Attacks")]
        [SerializeField] private int specialUnlockPhase = 2;
        [SerializeField] private float specialAttackCooldown = 6f;
        [SerializeField, Range(0f, 1f)] private float specialAttackChance = 0.5f;
        /// <summary>
        /// A flags value; PickSpecial offers only the kinds whose bits are set here.
        /// </summary>
        [SerializeField] private SpecialAttackKind enabledSpecials;

        [Header("Phase 3 Aggression")]
        [Tooltip("En fase 3 el cooldown de specials se multiplica por esto (0.65 ≈ 6s → 4s).")]
        [SerializeField, Range(0.1f, 1f)] private float phase3SpecialCooldownMultiplier = 0.65f;
        [Tooltip("Chance de special mínima garantizada en fase 3.")]
        [SerializeField, Range(0f, 1f)] private float phase3SpecialChance = 0.7f;
        [Tooltip("En fase 3 el cooldown del slash y su recovery se multiplican por esto (-20% por defecto).")]
        [SerializeField, Range(0.1f, 1f)] private float phase3SlashCooldownMultiplier = 0.8f;

        [Header("Special: Perilous Lunge (Unblockable)")]
        [SerializeField] private EnemyUnblockableHitbox perilousLungeHitboxPrefab = null;
        /// <summary>
        /// PickSpecial offers the lunge only when the target is at most this far away and
        /// perilousLungeHitboxPrefab is assigned.
        /// </summary>
        [SerializeField] private float perilousRange = 3.2f;
        [SerializeField] private float perilousTellDuration = 0.50f;
        [SerializeField] private Color perilousTellColor = new Color(1f, 0.2f, 0.15f, 1f);
        [SerializeField] private float perilousTellVfxLifetime = 0.6f;
        /// <summary>
        /// StartTellPulse spawns at least one pulse, so 0 behaves like 1.
        /// </summary>
        [SerializeField] private int perilousTellPulseCount = 1;
        [SerializeField] private float perilousTellPulseInterval = 0.16f;
        [SerializeField] private float perilousBackstepDistance = 0.22f;
        [SerializeField] private float perilousTellShakeMagnitude = 0.07f;
        /// <summary>
        /// SweepDash covers this distance linearly over the duration, carrying the unblockable
        /// hitbox along with the body.
        /// </summary>
        [SerializeField] private float perilousDashDistance = 2.6f;
        [SerializeField] private float perilousDashDuration = 0.12f;
        [SerializeField] private float perilousHitboxActiveWindow = 0.16f;
        [SerializeField] private float perilousRecovery = 0.30f;
        [SerializeField] private GameObject perilousTellVfxPrefab = null;

        [Header("Special: Iaido Dash-Through")]
        [SerializeField] private float iaidoRange = 3.5f;
        [SerializeField] private float iaidoTellDuration = 0.45f;
        [SerializeField] private Color iaidoTellColor = new Color(1f, 0.95f, 0.6f, 1f);
        [SerializeField] private float iaidoTellVfxLifetime = 0.55f;
        [SerializeField] private int iaidoTellPulseCount = 2;
        [SerializeField] private float iaidoTellPulseInterval = 0.18f;
        [SerializeField] private float iaidoBackstepDistance = 0.12f;
        [SerializeField] private float iaidoTellShakeMagnitude = 0.06f;
        /// <summary>
        /// The minimum dash duration, at least 0.02 s. ComputeIaidoDashDuration uses distance over
        /// iaidoDashSpeed inside the range from this value to iaidoMaxDashDuration.
        /// </summary>
        [SerializeField] private float iaidoDashDuration = 0.10f;
        [Tooltip("Constant dash speed (units/sec). Far dashes take longer instead of getting faster, so they stay dodgeable and the hitbox can't tunnel past the player.")]
        [SerializeField] private float iaidoDashSpeed = 22f;
        [Tooltip("Upper clamp for the dash duration so very long dashes don't feel sluggish.")]
        [SerializeField] private float iaidoMaxDashDuration = 0.32f;
        /// <summary>
        /// ComputeIaidoDashDistance adds this to the target distance so the dash ends past the
        /// player. The result is capped at iaidoMaxDashDistance: a target 2 units away gives a 2.9
        /// unit dash, and one 4 away gives 4.5.
        /// </summary>
        [SerializeField] private float iaidoBehindOffset = 0.9f;
        [SerializeField] private float iaidoMaxDashDistance = 4.5f;
        [SerializeField] private float iaidoHitboxActiveWindow = 0.14f;
        [SerializeField] private float iaidoRecovery = 0.28f;
        /// <summary>
        /// After each dash that completes without interruption, the chain continues only if the
        /// dash count is still under iaidoMaxChainDashes and Random.value is at most this chance.
        /// With a max of 2, the second dash happens about half the time.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float iaidoRechargeChance = 0.5f;
        [SerializeField] private int iaidoMaxChainDashes = 2;
        [SerializeField] private float iaidoRechargeDelay = 0.35f;
        [Tooltip("Freeze the animator on the blade-out pose while the dash slides through, for a held quick-draw (iaido) look.")]
        [SerializeField] private bool iaidoHoldFrameDuringDash = true;

        [Tooltip("EXACT frame control: jump the slash to a precise point of the clip and freeze there, instead of timing the freeze with the delay below. More consistent across framerates.")]
        [SerializeField] private bool iaidoHoldUseExactFrame = true;
        [Tooltip("Which point of the slash clip to hold (0 = first frame, 1 = last frame). This is THE knob to pick the frozen pose. Only used when 'Hold Use Exact Frame' is on.")]
        [SerializeField, Range(0f, 1f)] private float iaidoHoldNormalizedTime = 0.45f;
        [Tooltip("Animator layer the slash plays on. On the shared controller the attacks live on the 'Actions' layer (index 1).")]
        [SerializeField] private int iaidoHoldAnimatorLayer = 1;
        [Tooltip("Fallback (when 'Hold Use Exact Frame' is off): delay after the slash starts before freezing, so the held pose is the blade-out frame and not the wind-up.")]
        [SerializeField] private float iaidoHoldFrameDelay = 0.06f;
        [SerializeField] private GameObject iaidoTellVfxPrefab = null;

        // Keeps the enemy off the map perimeter. The kinematic body ignores the static boundary walls, so the dash (e.g. Iaido) could
        // travel past the inner arc of the arena and slip over the wall. When enabled, chase movement and sweep dashes are clamped
        // to the play area.
        [Tooltip("Keeps the enemy inside the arena by clamping both its chase movement and dash attacks (e.g. Iaido) to the play area, inset by the value below. Needed because the kinematic body ignores the static perimeter walls.")]
        [SerializeField] private bool clampDashToPlayArea = true;
        [Tooltip("How many world units to inset from the arena walls (roughly the body radius) when clamping movement.")]
        [SerializeField] private float dashPlayAreaInset = 0.5f;

        [Header("Special: Flurry")]
        [SerializeField] private float flurryRange = 1.3f;
        /// <summary>
        /// FlurryRoutine raises this to at least 1. Each hit re-aims at the target and replaces the
        /// previous hitbox.
        /// </summary>
        [SerializeField] private int flurryHitCount = 3;
        [SerializeField] private int flurryTellPulseCount = 3;
        [SerializeField] private float flurryTellPulseInterval = 0.08f;
        [SerializeField] private float flurryTellDuration = 0.26f;
        /// <summary>
        /// The pause between hits subtracts the step time, so with 0.22 and 0.07 the wait after
        /// each non-final step is 0.15 s.
        /// </summary>
        [SerializeField] private float flurryHitInterval = 0.22f;
        /// <summary>
        /// The final flurry step travels 1.4 times this distance, 0.49 with the default.
        /// </summary>
        [SerializeField] private float flurryStepDistance = 0.35f;
        [SerializeField] private float flurryStepDuration = 0.07f;
        [SerializeField] private float flurryHitboxActiveWindow = 0.10f;
        [SerializeField] private float flurryRecovery = 0.24f;
        [Tooltip("Probabilidad (0-1) de backstep antes del flurry. 0 = nunca.")]
        [SerializeField, Range(0f, 1f)] private float flurryBackstepChance = 0.35f;
        [SerializeField] private float flurryBackstepDistance = 0.15f;
        [SerializeField] private GameObject flurryTellVfxPrefab = null;

        [Header("Special: Shuriken Volley")]
        [SerializeField] private int volleyProjectileCount = 3;
        [SerializeField] private bool volleySequential = true;
        [SerializeField] private float volleyShotInterval = 0.18f;
        [SerializeField] private float volleySpreadDegrees = 24f;
        /// <summary>
        /// The minimum distance for PickSpecial to offer the volley, so it is a ranged option.
        /// </summary>
        [SerializeField] private float volleyRange = 3f;
        [SerializeField] private float volleyTellDuration = 0.30f;
        [SerializeField] private float volleyRecovery = 0.30f;
        [Tooltip("Probabilidad (0-1) de backstep antes de la ráfaga de shurikens. 0 = nunca.")]
        [SerializeField, Range(0f, 1f)] private float volleyBackstepChance = 0.35f;
        [SerializeField] private float volleyBackstepDistance = 0.15f;

        [Header("Special: Evasive Volley (doble dodge + shuriken rápido)")]
        [Tooltip("Elegible cuando el jugador está más cerca que esto (dodges de retirada).")]
        [SerializeField] private float evasiveVolleyCloseRange = 1.6f;
        [Tooltip("Si el jugador está más lejos que esto, los dodges van HACIA él para cerrar distancia.")]
        [SerializeField] private float evasiveVolleyApproachDistance = 3.5f;
        [Tooltip("Pausa entre los dos dodges encadenados.")]
        [SerializeField] private float evasiveVolleyDodgeGap = 0.1f;
        [Tooltip("Tell corto antes del shuriken final.")]
        [SerializeField] private float evasiveVolleyTellDuration = 0.12f;
        [SerializeField] private float evasiveVolleyRecovery = 0.25f;
        [Tooltip("Velocidad del shuriken rápido (el normal va a 14).")]
        [SerializeField] private float fastShurikenSpeed = 20f;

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

        [Header("References")]
        [SerializeField] private EnemyHealth health;
        [SerializeField] private Rigidbody2D cachedRigidbody2D;
        [SerializeField] private Collider2D hurtboxCollider;
        [SerializeField] private SpriteRenderer visualRenderer;
        [Tooltip("Optional motion afterimage emitted while performing special attacks.")]
        [SerializeField] private SpriteAfterImage specialAttackAfterImage;
        [SerializeField] private Animator animator;
        /// <summary>
        /// The damping time for the Speed float in UpdateMovementAnimation.
        /// </summary>
        [SerializeField] private float speedDampTime = 0.08f;

        /// <summary>
        /// Holds the name hashes of every parameter the animator controller really has, so
        /// HasAnimatorParameter can skip setters for absent parameters.
        /// </summary>
        private readonly HashSet<int> animatorParameterHashes = new HashSet<int>();
        /// <summary>
        /// A shared buffer for the parry overlap queries. Each query considers at most 24
        /// colliders.
        /// </summary>
        private readonly Collider2D[] overlapResults = new Collider2D[24];

        private BossHealthBar bossHealthBar;
        private EnemyObstacleAvoidance2D obstacleAvoidance;
        private Transform targetTransform;
        private Coroutine brainRoutine;
        private Coroutine actionRoutine;
        private Coroutine hitboxCloseRoutine;
        private Coroutine vulnerableRoutine;
        private Coroutine damageKnockbackRoutine;
        /// <summary>
        /// Each interruption or counter pin increments this. Movement loops and routines capture it
        /// at start and stop once it differs.
        /// </summary>
        private int actionGeneration;
        /// <summary>
        /// StartActionRoutine clears this and InterruptCurrentAction or BeginCounterPin sets it.
        /// IsActionInterrupted and SweepDash read it; MoveOverTime does not.
        /// </summary>
        private bool actionCancelled;
        /// <summary>
        /// While true, FixedUpdate and VulnerableRoutine keep snapping the body to pinnedPosition.
        /// Only ReleaseCounterPin or OnDisable clears it.
        /// </summary>
        private bool counterPinned;
        private Vector2 pinnedPosition;
        private Coroutine counterStrikeKnockbackRoutine;
        private SpritePaletteSwapApplier paletteSwapApplier;
        private MaterialPropertyBlock spriteFlashPropertyBlock;
        private bool supportsSpriteHitFlash;
        private SlashHitbox currentHitbox;
        private EnemyUnblockableHitbox perilousHitbox;
        /// <summary>
        /// UpdateFacing only replaces this with non-zero directions, so it is the fallback
        /// direction whenever the target direction or another vector is zero.
        /// </summary>
        private Vector2 lastFacingDirection = Vector2.down;
        /// <summary>
        /// The aim of the slash and specials, set before each swing. SpawnSlashHitbox reads it
        /// later when placing the hitbox.
        /// </summary>
        private Vector2 lastAttackDirection = Vector2.down;
        /// <summary>
        /// CacheHurtboxDefaults stores these in Awake. Box and capsule colliders use the size,
        /// circles use the radius, and every kind restores the offset.
        /// </summary>
        private Vector2 originalHurtboxSize;
        private Vector2 originalHurtboxOffset;
        private float originalHurtboxRadius;
        /// <summary>
        /// Toggles between 0 and 1 on each normal slash and flurry hit, so the animator alternates
        /// between two swing variants.
        /// </summary>
        private int attackVariant;
        private int currentPhase = 1;
        /// <summary>
        /// Either 1 or −1. It picks which side the duelist strafes to and skews the dodge and
        /// approach-dodge directions.
        /// </summary>
        private int preferredSideSign = 1;
        private Coroutine tellPulseRoutine;
        private Collider2D bodyCollider;
        /// <summary>
        /// Remembers which player collider had collision ignored during an Iaido dash, so
        /// EndIaidoPassThrough can turn that pair back on.
        /// </summary>
        private Collider2D iaidoIgnoredPlayerCollider;
        private bool iaidoIgnoringPlayerCollision;
        private bool iaidoAnimationHeld;
        private readonly List<SpecialAttackKind> specialCandidates = new List<SpecialAttackKind>(4);
        /// <summary>
        /// The animator speed saved by HoldIaidoAnimationFrame, restored by
        /// ReleaseIaidoAnimationFrame.
        /// </summary>
        private float cachedAnimatorSpeedBeforeHold = 1f;
        /// <summary>
        /// Starts true, so a duelist is the active fighter until SetSquadRole says otherwise.
        /// Outside group mode the value is never consulted.
        /// </summary>
        private bool isSquadActiveFighter = true;
        private Vector2 squadFormationSlotDirection = Vector2.zero;
        /// <summary>
        /// ApplyCrippleSpeedMultiplier multiplies into this value. It scales chase speed in
        /// FixedUpdate but not action dashes.
        /// </summary>
        private float crippleSpeedMultiplier = 1f;

        /// <summary>
        /// These are absolute Time.time stamps. A ready check is Time.time &gt;= stamp, and each
        /// action sets its own stamp as it starts.
        /// </summary>
        private float nextSlashTime;
        private float nextDodgeTime;
        private float nextParryTime;
        private float nextProjectileTime;
        private float nextSpecialTime;
        private float nextSideSwitchTime;
        /// <summary>
        /// IsBlockingIncomingDamage compares Time.time against this stamp. ExtendParryDamageBlock
        /// only ever moves it later, and StopAllRoutinesAndHitboxes resets it to 0.
        /// </summary>
        private float parryDamageBlockUntil;
        /// <summary>
        /// A random offset from 0 to 2π, set in Awake, so duelists sharing a formation do not
        /// jitter in step with each other.
        /// </summary>
        private float formationJitterPhase;
        private bool isBusy;
        private bool isActivelyMoving;
        private bool hitboxSpawnedThisAttack;
        private bool hasSquadFormationSlot;
        private bool hasClaimedSquadEngagement;
        private bool isParryWindowActive;
        private bool reactiveParryInProgress;
        /// <summary>
        /// Makes ApplyPhaseThreeAggression a one-time change, because it multiplies the serialized
        /// cooldown fields in place.
        /// </summary>
        private bool phase3AggressionApplied;
        private int squadFormationRingIndex;
        /// <summary>
        /// IsCounterableAttack, reactive parry and reactive dodge all read this. FixedUpdate keeps
        /// overwriting it with Measure or Pressure whenever no action runs.
        /// </summary>
        private ShadowState shadowState = ShadowState.Measure;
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
        /// Cached shader property IDs for the flash amount and color, written through a
        /// MaterialPropertyBlock when no palette swap applier is present.
        /// </summary>
        private static readonly int FlashAmountId = Shader.PropertyToID("_FlashAmount");
        private static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");
        /// <summary>
        /// When true, BrainRoutine starts no actions and both reactive parry entry points refuse.
        /// TryForceSlash still works.
        /// </summary>
        private bool scriptedMode;

        public void SetScriptedMode(bool enabled)
        {
            scriptedMode = enabled;
        }

        /// <summary>
        /// Starts a normal slash right away, bypassing cooldown and distance checks. It refuses
        /// while another action, a counter pin or the vulnerable state is active, or when health is
        /// missing or dead.
        /// </summary>
        public bool TryForceSlash()
        {
            if (isBusy || counterPinned || vulnerableRoutine != null || health == null || health.IsDead) return false;
            StartActionRoutine(SlashRoutine(false));
            return true;
        }

        /// <summary>
        /// The order matters here. The palette applier and renderer must be fetched before
        /// CacheSpriteHitFlashSupport, the hurtbox before CacheHurtboxDefaults, and the animator
        /// before CacheAnimatorParameters.
        /// </summary>
        private void Awake()
        {
            if (health == null) TryGetComponent(out health);
            if (cachedRigidbody2D == null) TryGetComponent(out cachedRigidbody2D);
            if (hurtboxCollider == null) TryGetComponent(out hurtboxCollider);
            if (visualRenderer == null) TryGetComponent(out visualRenderer);
            TryGetComponent(out paletteSwapApplier);
            CacheSpriteHitFlashSupport();
            if (specialAttackAfterImage == null) TryGetComponent(out specialAttackAfterImage);
            if (animator == null) TryGetComponent(out animator);
            if (slashSpawnPoint == null) slashSpawnPoint = transform;
            // With no dedicated spawn point, projectiles come from the slash spawn point, which
            // itself falls back to this transform.
            if (projectileSpawnPoint == null) projectileSpawnPoint = slashSpawnPoint;
            TryGetComponent(out obstacleAvoidance);
            // The first non-trigger collider under this object. BeginIaidoPassThrough pairs it
            // with the player's solid collider.
            bodyCollider = GetSolidColliderOn(transform);
            CacheHurtboxDefaults();
            CacheAnimatorParameters();
            formationJitterPhase = Random.Range(0f, Mathf.PI * 2f);
        }

        public bool GroupModeEnabled => groupModeEnabled;
        public bool IsAlive => health != null && !health.IsDead;
        public bool IsSquadActiveFighter => !groupModeEnabled || isSquadActiveFighter;
        public bool HasSquadFormationSlot => hasSquadFormationSlot;
        /// <summary>
        /// True during an open parry window, and also for the grace time stamped by
        /// ExtendParryDamageBlock after it closes.
        /// </summary>
        public bool IsBlockingIncomingDamage => isParryWindowActive || Time.time < parryDamageBlockUntil;
        /// <summary>
        /// CommitAttack is also set by both parry routines, so a duelist that is parrying also
        /// reports an attack that can be countered.
        /// </summary>
        public bool IsCounterableAttack
            => isBusy
               && shadowState == ShadowState.CommitAttack
               && health != null
               && !health.IsDead;
        /// <summary>
        /// Reading this property refreshes the claim first, so each read can change
        /// hasClaimedSquadEngagement.
        /// </summary>
        public bool HasClaimedSquadEngagement
        {
            get
            {
                UpdateSquadEngagementClaim();
                return hasClaimedSquadEngagement;
            }
        }
        public bool IsBusyWithAction => isBusy;

        /// <summary>
        /// The brain only starts when brainRoutine is null. StopAllRoutinesAndHitboxes in OnDisable
        /// clears that handle, so re-enabling restarts the brain.
        /// </summary>
        private void OnEnable()
        {
            if (health != null)
            {
                health.HealthChanged += OnHealthChanged;
                health.Died += OnDied;
            }

            if (groupModeEnabled) EnemyShadowDuelistSquadCoordinator.Register(this);
            if (brainRoutine == null) brainRoutine = StartCoroutine(BrainRoutine());
        }

        private void Start()
        {
            // Sets the phase one color and PhaseShift state without effects. FixedUpdate replaces
            // the state on its next tick where no action runs.
            ApplyPhase(1, false);

            if (createRuntimeBossBar && health != null)
            {
                bossHealthBar = BossHealthBar.CreateRuntime(health, displayName, bossBarFont, bossBarFillColor);
            }
        }

        private void OnDisable()
        {
            // The pin is cleared before the rest of the cleanup, so a duelist that is enabled
            // again is not frozen in place.
            counterPinned = false;
            if (health != null)
            {
                health.HealthChanged -= OnHealthChanged;
                health.Died -= OnDied;
            }

            if (groupModeEnabled) EnemyShadowDuelistSquadCoordinator.Unregister(this);
            StopAllRoutinesAndHitboxes();
            StopDamageKnockback();
            RestoreHurtbox();
            ClearSpriteHitFlash();
            RestoreVisualColor();
        }

        /// <summary>
        /// Runs the same cleanup as OnDisable minus the unsubscribe and unregister, so hitboxes,
        /// collision ignores and the animator freeze do not survive destruction.
        /// </summary>
        private void OnDestroy()
        {
            StopAllRoutinesAndHitboxes();
            StopDamageKnockback();
            RestoreHurtbox();
            ClearSpriteHitFlash();
            RestoreVisualColor();
        }

        /// <summary>
        /// The loop keeps running while health is missing, and ends once health reports death.
        /// Without a target or rigidbody it only waits.
        /// </summary>
        private IEnumerator BrainRoutine()
        {
            WaitForSeconds wait = new WaitForSeconds(Mathf.Max(0.02f, decisionInterval));

            while (health == null || !health.IsDead)
            {
                EnsureTargetReference();

                if (targetTransform == null || cachedRigidbody2D == null)
                {
                    yield return wait;
                    continue;
                }

                if (groupModeEnabled)
                {
                    // The coordinator is asked to refresh formation on every brain tick in group
                    // mode, before the decision is made.
                    EnemyShadowDuelistSquadCoordinator.RefreshFormationIfNeeded(this);
                }

                // Only an idle duelist decides: not scripted, no running action, not vulnerable
                // and not pinned.
                if (!scriptedMode && !isBusy && vulnerableRoutine == null && !counterPinned)
                {
                    TryStartDecisionAction();
                }

                yield return wait;
            }
        }

        public bool IsActivelyMoving => isActivelyMoving;

        /// <summary>
        /// Each call compounds: two calls with 0.5 leave 0.25. Each argument is clamped to [0.1,
        /// 1], and nothing shown here raises the value again.
        /// </summary>
        public void ApplyCrippleSpeedMultiplier(float multiplier)
        {
            crippleSpeedMultiplier *= Mathf.Clamp(multiplier, 0.1f, 1f);
        }

        /// <summary>
        /// Chase movement only runs when no action owns the body. Action coroutines move the
        /// rigidbody themselves, and this method just drops the moving animation for them.
        /// </summary>
        private void FixedUpdate()
        {
            if (counterPinned)
            {
                // A pinned duelist is snapped back every physics step, which overrides any
                // movement coroutine that is still running.
                HoldCounterPin();
                isActivelyMoving = false;
                UpdateMovementAnimation(false, 0f, false);
                return;
            }

            if (isBusy || vulnerableRoutine != null || targetTransform == null || cachedRigidbody2D == null
                || health == null || health.IsDead)
            {
                isActivelyMoving = false;
                UpdateMovementAnimation(false, 0f, false);
                return;
            }

            shadowState = GetPassiveState();

            float distance = GetTargetDistance();
            Vector2 movementDirection = GetMovementDirection();
            bool isRunning = shadowState == ShadowState.Pressure;
            float movementSpeedMultiplier = GetDistanceSpeedMultiplier(distance, isRunning);
            // A waiting squad member moves at 90% of its normal speed with the default multiplier.
            if (IsWaitingForSquadTurn()) movementSpeedMultiplier *= Mathf.Max(0f, waitingMovementSpeedMultiplier);
            float effectiveMoveSpeed = moveSpeed * movementSpeedMultiplier * crippleSpeedMultiplier;

            if (obstacleAvoidance != null)
            {
                // Obstacle avoidance adjusts the direction before it is clamped, so its output is
                // still limited to unit length.
                movementDirection = obstacleAvoidance.GetAdjustedDirection(movementDirection, cachedRigidbody2D.position);
            }

            if (!Mathf.Approximately(movementDirection.sqrMagnitude, 0f))
            {
                // The combined steering vector can exceed length 1 after adding strafe, separation
                // and spacing, so it is clamped to keep speed at or below effectiveMoveSpeed.
                movementDirection = Vector2.ClampMagnitude(movementDirection, 1f);
                Vector2 nextPosition = cachedRigidbody2D.position + movementDirection * (effectiveMoveSpeed * Time.fixedDeltaTime);
                if (clampDashToPlayArea) nextPosition = PlayArea.Clamp(nextPosition, dashPlayAreaInset);
                cachedRigidbody2D.MovePosition(nextPosition);
                isActivelyMoving = true;
                // The Speed parameter gets the distance multiplier when running, clamped to at
                // most 1, and a fixed 0.55 when walking.
                UpdateMovementAnimation(true, isRunning ? Mathf.Clamp01(movementSpeedMultiplier) : 0.55f, isRunning);
            }
            else
            {
                isActivelyMoving = false;
                UpdateMovementAnimation(false, 0f, false);
            }

            // Facing always points at the target, even while strafing or backing off.
            UpdateFacing(GetDirectionToTarget());
        }

        /// <summary>
        /// The checks run in a fixed priority: parry, dodge, special, slash, projectile. The first
        /// one that passes starts its routine. Because of short-circuiting, an action's random roll
        /// only happens when its earlier guards pass.
        /// </summary>
        private void TryStartDecisionAction()
        {
            float distance = GetTargetDistance();

            if (CanUseParryAction() && ShouldParry(distance))
            {
                StartActionRoutine(ParryRoutine());
                return;
            }

            if (CanUseDodgeAction() && ShouldDodge(distance))
            {
                StartActionRoutine(DodgeRoutine());
                return;
            }

            SpecialAttackKind specialKind;
            if (CanUseAttackAction() && ShouldUseSpecial(distance, out specialKind))
            {
                StartActionRoutine(SpecialAttackRoutine(specialKind));
                return;
            }

            if (CanUseAttackAction() && ShouldSlash(distance))
            {
                StartActionRoutine(SlashRoutine(false));
                return;
            }

            if (CanUseProjectileAction() && ShouldThrowProjectile(distance))
            {
                StartActionRoutine(ProjectileRoutine());
            }
        }

        /// <summary>
        /// Nothing here stops a running action. Callers either start only when not busy, or stop
        /// actionRoutine themselves first, as the reactive parry and dodge paths do.
        /// </summary>
        private void StartActionRoutine(IEnumerator routine)
        {
            actionCancelled = false;
            actionRoutine = StartCoroutine(routine);
        }

        /// <summary>
        /// Only being too far counts as Pressure. Being too close still reads as Measure, which
        /// also turns off running in FixedUpdate.
        /// </summary>
        private ShadowState GetPassiveState()
        {
            float distance = GetTargetDistance();
            float currentPreferredDistance = GetCurrentPreferredDistance();

            if (distance > currentPreferredDistance + distanceTolerance)
            {
                return ShadowState.Pressure;
            }

            return ShadowState.Measure;
        }

        /// <summary>
        /// Builds the raw steering vector. The slot pull or the approach/retreat term comes first,
        /// then strafe (skipped when a slot is used), then ally separation, and player spacing is
        /// applied last.
        /// </summary>
        private Vector2 GetMovementDirection()
        {
            if (targetTransform == null)
            {
                return Vector2.zero;
            }

            Vector2 toTarget = GetDirectionToTarget();
            float distance = GetTargetDistance();
            float currentPreferredDistance = GetCurrentPreferredDistance();
            Vector2 movement = Vector2.zero;

            // While a formation slot is used, the plain approach and retreat terms are skipped
            // entirely, even when the slot movement is zero.
            bool usingFormationSlot = TryGetFormationSlotMovement(out Vector2 formationSlotMovement);
            if (usingFormationSlot)
            {
                movement += formationSlotMovement * formationSlotWeight;
            }
            else if (distance > currentPreferredDistance + distanceTolerance)
            {
                movement += toTarget;
            }
            else if (distance < currentPreferredDistance - distanceTolerance)
            {
                movement -= toTarget;
            }

            // The flip roll runs once per call, so with FixedUpdate at 50 Hz it passes about four
            // times a second once the cooldown allows it.
            if (Time.time >= nextSideSwitchTime && Random.value < 0.08f)
            {
                preferredSideSign *= -1;
                nextSideSwitchTime = Time.time + sideSwitchCooldown;
            }

            if (!usingFormationSlot)
            {
                // A perpendicular of the target direction. With the target straight up (0, 1) and
                // sign 1, the strafe points left at (−1, 0).
                Vector2 strafeDirection = new Vector2(-toTarget.y, toTarget.x) * preferredSideSign;
                movement += strafeDirection * GetCurrentStrafeWeight();
            }

            movement += GetAllySeparationVector() * allySeparationWeight;
            // Player spacing runs last so that it can cancel any part of the separation or strafe
            // that points at the player.
            movement = ApplyPlayerPrioritySpacing(movement);

            return movement;
        }

        /// <summary>
        /// Inside the personal space it removes the toward-player component and adds an outward
        /// push. Example with the defaults at 0.17 units: the soft curve gives 1 − 0.17/0.68 =
        /// 0.75, the hard curve 1 − 0.17/0.34 = 0.5. The larger, 0.75, times 1.35 adds about 1.01
        /// pointing away.
        /// </summary>
        private Vector2 ApplyPlayerPrioritySpacing(Vector2 movement)
        {
            if (!usePlayerPrioritySpacing || targetTransform == null || playerPersonalSpaceRadius <= 0f)
            {
                return movement;
            }

            Vector2 awayFromPlayer = (Vector2)transform.position - (Vector2)targetTransform.position;
            float playerDistance = awayFromPlayer.magnitude;

            if (playerDistance >= playerPersonalSpaceRadius)
            {
                return movement;
            }

            // When the duelist sits exactly on the player, it pushes back along its own facing,
            // and as a last resort to the left.
            if (Mathf.Approximately(awayFromPlayer.sqrMagnitude, 0f))
            {
                awayFromPlayer = -lastFacingDirection;
            }

            if (Mathf.Approximately(awayFromPlayer.sqrMagnitude, 0f))
            {
                awayFromPlayer = Vector2.left;
            }

            Vector2 awayNormalized = awayFromPlayer.normalized;
            Vector2 playerDirection = -awayNormalized;
            float playerDot = Vector2.Dot(movement, playerDirection);

            // Only a component toward the player is removed. Motion away from or around the player
            // is kept.
            if (playerDot > 0f)
            {
                movement -= playerDirection * playerDot;
            }

            float penetration = 1f - Mathf.Clamp01(playerDistance / playerPersonalSpaceRadius);
            float hardAvoidance = playerHardAvoidRadius > 0f
                ? 1f - Mathf.Clamp01(playerDistance / playerHardAvoidRadius)
                : 0f;

            float separationWeight = IsWaitingForSquadTurn()
                ? waitingPlayerSeparationWeight
                : playerSeparationWeight;

            return movement + awayNormalized * (separationWeight * Mathf.Max(penetration, hardAvoidance));
        }

        /// <summary>
        /// Returns true whenever a formation point exists for a waiting duelist, even when movement
        /// is zero because the slot has been reached.
        /// </summary>
        private bool TryGetFormationSlotMovement(out Vector2 movement)
        {
            movement = Vector2.zero;

            if (!useSquadFormationSlots || !IsWaitingForSquadTurn())
            {
                return false;
            }

            if (!EnemyShadowDuelistSquadCoordinator.TryGetFormationPoint(
                    this,
                    formationFirstLineDistance,
                    formationSecondLineDistanceStep,
                    formationOrbitEnabled,
                    formationOrbitAngleDegrees,
                    formationOrbitCycleDuration,
                    out Vector2 formationPoint))
            {
                return false;
            }

            // The jitter is added to the target point rather than the motion, so even a duelist
            // parked on its slot drifts gently.
            formationPoint += GetFormationJitterOffset(formationPoint);

            Vector2 toSlot = formationPoint - (Vector2)transform.position;
            float slotDistance = toSlot.magnitude;

            if (slotDistance <= Mathf.Max(0.01f, formationSlotArriveDistance))
            {
                return true;
            }

            float arriveSlowdownDistance = Mathf.Max(formationSlotArriveDistance + 0.01f, formationArriveSlowdownDistance);
            // An InverseLerp from the arrive distance to the slowdown distance. Beyond the
            // slowdown distance the scale saturates at 1, so the pull never exceeds unit length.
            float arriveScale = Mathf.InverseLerp(formationSlotArriveDistance, arriveSlowdownDistance, slotDistance);
            movement = toSlot.normalized * Mathf.Clamp01(arriveScale);
            return true;
        }

        /// <summary>
        /// Wobbles the slot on a tangent-and-radial ellipse around the player. The radial part runs
        /// at 0.73 times the tangent's frequency, so the path does not repeat on a short cycle.
        /// </summary>
        private Vector2 GetFormationJitterOffset(Vector2 formationPoint)
        {
            if (formationJitterRadius <= 0f || formationJitterSpeed <= 0f)
            {
                return Vector2.zero;
            }

            Vector2 radial = targetTransform != null
                ? formationPoint - (Vector2)targetTransform.position
                : squadFormationSlotDirection;

            // When the slot lies exactly on the player, the slot direction from the coordinator is
            // used instead, and then plain right.
            if (Mathf.Approximately(radial.sqrMagnitude, 0f))
            {
                radial = squadFormationSlotDirection;
            }

            radial = Mathf.Approximately(radial.sqrMagnitude, 0f) ? Vector2.right : radial.normalized;
            Vector2 tangent = new Vector2(-radial.y, radial.x);
            float phase = Time.time * formationJitterSpeed + formationJitterPhase;
            Vector2 radialJitter = radial * (Mathf.Sin(phase * 0.73f) * formationJitterRadius * 0.45f);
            Vector2 tangentJitter = tangent * (Mathf.Cos(phase) * formationJitterRadius);
            return radialJitter + tangentJitter;
        }

        /// <summary>
        /// Only active in group mode. It iterates the coordinator's registered list and skips
        /// itself, dead allies and allies beyond the radius.
        /// </summary>
        private Vector2 GetAllySeparationVector()
        {
            if (!groupModeEnabled || allySeparationRadius <= 0f)
            {
                return Vector2.zero;
            }

            IReadOnlyList<EnemyShadowDuelist> duelists = EnemyShadowDuelistSquadCoordinator.RegisteredDuelists;
            Vector2 separation = Vector2.zero;
            Vector2 position = transform.position;
            float maxDistanceSqr = allySeparationRadius * allySeparationRadius;

            for (int i = 0; i < duelists.Count; i++)
            {
                EnemyShadowDuelist ally = duelists[i];
                if (ally == null || ally == this || !ally.IsAlive)
                {
                    continue;
                }

                Vector2 away = position - (Vector2)ally.transform.position;
                float distanceSqr = away.sqrMagnitude;

                if (distanceSqr > maxDistanceSqr)
                {
                    continue;
                }

                // Two duelists on the same spot get pushed sideways relative to this duelist's
                // facing, since an away vector of zero has no direction.
                if (Mathf.Approximately(distanceSqr, 0f))
                {
                    away = new Vector2(-lastFacingDirection.y, lastFacingDirection.x);
                    distanceSqr = away.sqrMagnitude;
                }

                float distance = Mathf.Sqrt(distanceSqr);
                float push = 1f - Mathf.Clamp01(distance / allySeparationRadius);
                separation += away.normalized * push;
            }

            return separation;
        }

        /// <summary>
        /// Only running uses the ramp. Walking always returns 1, and a runSpeedMultiplier below 1
        /// is treated as 1.
        /// </summary>
        private float GetDistanceSpeedMultiplier(float distance, bool isRunning)
        {
            if (!isRunning)
            {
                return 1f;
            }

            // Keeping the far end at least 0.01 past the start keeps the InverseLerp from
            // collapsing to a zero-width range when the two settings are equal or reversed.
            float farEnoughDistance = Mathf.Max(runSpeedStartDistance + 0.01f, fullRunSpeedDistance);
            float normalizedDistance = Mathf.InverseLerp(runSpeedStartDistance, farEnoughDistance, distance);
            return Mathf.Lerp(1f, Mathf.Max(1f, runSpeedMultiplier), normalizedDistance);
        }

        /// <summary>
        /// Solo duelists use preferredDistance. In group mode a waiting fighter uses the waiting
        /// distance and the active one uses the active distance, both at least 0.1.
        /// </summary>
        private float GetCurrentPreferredDistance()
        {
            if (!groupModeEnabled)
            {
                return preferredDistance;
            }

            if (!isSquadActiveFighter)
            {
                return Mathf.Max(0.1f, waitingPreferredDistance);
            }

            return Mathf.Max(0.1f, activePreferredDistance);
        }

        private float GetCurrentStrafeWeight()
        {
            if (!IsWaitingForSquadTurn())
            {
                return strafeWeight;
            }

            return waitingStrafeWeight;
        }

        private bool IsWaitingForSquadTurn()
        {
            return groupModeEnabled && !isSquadActiveFighter;
        }

        private bool CanUseAttackAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanAttack;
        }

        private bool CanUseParryAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanParry;
        }

        private bool CanUseDodgeAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanDodge;
        }

        private bool CanUseProjectileAction()
        {
            return !IsWaitingForSquadTurn() || waitingCanThrowProjectile;
        }

        /// <summary>
        /// Slash needs only its cooldown and range. There is no random roll, so it fires on the
        /// first tick the target is in range, unless a special fires first.
        /// </summary>
        private bool ShouldSlash(float distance)
        {
            return Time.time >= nextSlashTime && distance <= slashRange;
        }

        /// <summary>
        /// A dodge needs the phase, the cooldown, a target inside 75% of the preferred distance
        /// (0.9375 with the default 1.25) and a 65% roll.
        /// </summary>
        private bool ShouldDodge(float distance)
        {
            return currentPhase >= dodgeUnlockPhase
                   && Time.time >= nextDodgeTime
                   && distance < GetCurrentPreferredDistance() * 0.75f
                   && Random.value < 0.65f;
        }

        /// <summary>
        /// A proactive parry needs the phase, the cooldown, the target within parryRadius + 0.25
        /// (0.8 with the defaults) and a 28% roll.
        /// </summary>
        private bool ShouldParry(float distance)
        {
            return currentPhase >= parryUnlockPhase
                   && Time.time >= nextParryTime
                   && distance <= parryRadius + 0.25f
                   && Random.value < 0.28f;
        }

        /// <summary>
        /// Only ever extends the block. A shorter duration never cuts short a block that is already
        /// running.
        /// </summary>
        private void ExtendParryDamageBlock(float duration)
        {
            parryDamageBlockUntil = Mathf.Max(parryDamageBlockUntil, Time.time + Mathf.Max(0f, duration));
        }

        /// <summary>
        /// Returns true when the slash was parried or reactively dodged, and false when the hit
        /// should land. The dodge is only tried when the parry checks fail.
        /// </summary>
        public bool TryParryIncomingSlash(SlashHitbox incomingHitbox, Vector2 slashDirection, Vector2 hitPoint)
        {
            if (scriptedMode) return false;
            if (!CanReactiveParry(incomingHitbox))
            {
                return TryReactiveDodge(incomingHitbox);
            }

            // This is set before Parry is called so that nothing triggered by the parry can start
            // another reactive parry in the meantime.
            reactiveParryInProgress = true;
            incomingHitbox.Parry(slashDirection);

            // The running action is stopped without InterruptCurrentAction. The parry window flag
            // is cleared here because a stopped ParryRoutine never reaches its own reset.
            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
                isParryWindowActive = false;
            }

            // A stopped special may have left its afterimage emitting or the animator frozen, so
            // both are undone before the parry animation plays.
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();
            // The damage block is stamped here as well as in ReactiveParryRoutine, so it is
            // already active before that coroutine's first step runs.
            ExtendParryDamageBlock(reactiveParryRecovery + parryDamageBlockGrace);
            StartActionRoutine(ReactiveParryRoutine(hitPoint));
            return true;
        }

        public bool TryParryIncomingProjectile(ShurikenProjectile projectile, Vector2 hitPoint)
        {
            if (scriptedMode) return false;
            // Unblockable shurikens are refused before any parry roll, so they always hit.
            if (projectile != null && projectile.IsUnblockable) return false;
            if (!CanReactiveParryProjectile(projectile))
            {
                return false;
            }

            reactiveParryInProgress = true;
            // The deflected projectile is sent toward the current target, now hitting
            // playerLayers, with this duelist passed as the new owner.
            projectile.Deflect(GetDirectionToTarget(), playerLayers, transform);

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
                isParryWindowActive = false;
            }

            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();
            ExtendParryDamageBlock(reactiveParryRecovery + parryDamageBlockGrace);
            StartActionRoutine(ReactiveParryRoutine(hitPoint));
            return true;
        }

        /// <summary>
        /// Mirrors the reactive parry, but it only runs after that parry was refused, and it starts
        /// a full DodgeRoutine, including its cooldown and possible counter shuriken.
        /// </summary>
        private bool TryReactiveDodge(SlashHitbox incomingHitbox)
        {
            if (!enableReactiveDodge || incomingHitbox == null || health == null || health.IsDead)
            {
                return false;
            }

            if (!CanUseDodgeAction() || currentPhase < reactiveDodgePhase || Time.time < nextDodgeTime
                || vulnerableRoutine != null || counterPinned || reactiveParryInProgress)
            {
                return false;
            }

            // While an action runs, a dodge is only allowed if the state still reads Measure or
            // Pressure, which excludes committed attacks, evades and vulnerability.
            if (isBusy && shadowState != ShadowState.Measure && shadowState != ShadowState.Pressure)
            {
                return false;
            }

            if (Random.value > reactiveDodgeChance)
            {
                return false;
            }

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
                isParryWindowActive = false;
            }

            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();
            // The block covers the whole dodge move plus 0.05 s, 0.3 s with the defaults, so the
            // slash that prompted the dodge cannot land as it starts.
            ExtendParryDamageBlock(dodgeDuration + 0.05f);
            StartActionRoutine(DodgeRoutine());
            return true;
        }

        /// <summary>
        /// An open parry window parries with no roll or cooldown check. Otherwise every gate must
        /// pass, and the reactiveParryChance roll comes last.
        /// </summary>
        private bool CanReactiveParry(SlashHitbox incomingHitbox)
        {
            if (incomingHitbox == null || health == null || health.IsDead)
            {
                return false;
            }

            if (!CanUseParryAction())
            {
                return false;
            }

            if (isParryWindowActive)
            {
                return true;
            }

            if (!enableReactiveParry)
            {
                return false;
            }

            if (currentPhase < parryUnlockPhase || Time.time < nextParryTime || vulnerableRoutine != null)
            {
                return false;
            }

            if (isBusy && !allowReactiveParryWhileMeasuring)
            {
                return false;
            }

            if (isBusy && shadowState != ShadowState.Measure && shadowState != ShadowState.Pressure)
            {
                return false;
            }

            if (reactiveParryInProgress)
            {
                return false;
            }

            return Random.value <= reactiveParryChance;
        }

        /// <summary>
        /// Same gates as the melee version, except that allowReactiveParryWhileMeasuring is not
        /// consulted here.
        /// </summary>
        private bool CanReactiveParryProjectile(ShurikenProjectile projectile)
        {
            if (projectile == null || health == null || health.IsDead)
            {
                return false;
            }

            if (!CanUseParryAction())
            {
                return false;
            }

            if (isParryWindowActive)
            {
                return true;
            }

            if (!enableReactiveParry)
            {
                return false;
            }

            if (currentPhase < parryUnlockPhase || Time.time < nextParryTime || vulnerableRoutine != null)
            {
                return false;
            }

            if (isBusy && shadowState != ShadowState.Measure && shadowState != ShadowState.Pressure)
            {
                return false;
            }

            if (reactiveParryInProgress)
            {
                return false;
            }

            return Random.value <= reactiveParryChance;
        }

        /// <summary>
        /// Sets the parry cooldown and holds the duelist busy in CommitAttack for the recovery. The
        /// parry window stays open during this time, so more slashes in that span are parried
        /// automatically.
        /// </summary>
        private IEnumerator ReactiveParryRoutine(Vector2 hitPoint)
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextParryTime = Time.time + parryCooldown;
            isParryWindowActive = true;
            ExtendParryDamageBlock(reactiveParryRecovery + parryDamageBlockGrace);

            UpdateFacing(GetDirectionToTarget());
            TriggerAnimator(parryTriggerHash);
            SpawnVfx(parryVfxPrefab, hitPoint, parryVfxLifetime);
            GameAudio.PlaySfx(parryCue, transform.position);
            ApplySelfKnockbackFrom(hitPoint);
            // Raises a small camera shake for the reactive parry. The four request values are
            // passed as-is to CombatImpactFeedback.
            CombatImpactFeedback.Raise(TopDown.Combat.ShakeAction.EnemyReactiveParry, new CombatImpactFeedback.Request(0.015f, 0.25f, 0.08f, 0.055f));

            yield return new WaitForSeconds(Mathf.Max(0.01f, reactiveParryRecovery));

            isParryWindowActive = false;
            // A final grace period after the window closes; reactiveParryInProgress is only
            // cleared now, so a new reactive parry cannot start during the recovery.
            ExtendParryDamageBlock(parryDamageBlockGrace);
            reactiveParryInProgress = false;

            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// A 45% roll at or beyond projectilePreferredRange, so the plain throw is for targets that
        /// keep their distance.
        /// </summary>
        private bool ShouldThrowProjectile(float distance)
        {
            return currentPhase >= projectileUnlockPhase
                   && projectilePrefab != null
                   && Time.time >= nextProjectileTime
                   && distance >= projectilePreferredRange
                   && Random.value < 0.45f;
        }

        /// <summary>
        /// Commits to a direction, plays the tell, then triggers the swing while a lunge and a
        /// fallback hitbox timer run side by side. The hitbox comes from the animation event or the
        /// fallback, whichever is first.
        /// </summary>
        private IEnumerator SlashRoutine(bool forceLongDash)
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            hitboxSpawnedThisAttack = false;
            nextSlashTime = Time.time + slashCooldown;

            // The aim is locked here, before the tell. The lunge and the hitbox both use it even
            // if the player moves during the windup.
            lastAttackDirection = GetDirectionToTarget();
            UpdateFacing(lastAttackDirection);
            SpawnAttachedVfx(slashTellVfxPrefab, transform, slashTellVfxLifetime);

            // The backstep version moves away from the target while flashing. The plain version
            // only flashes, and both last slashTellDuration.
            if (slashBackstepChance > 0f && Random.value <= slashBackstepChance)
            {
                yield return WindupTell(slashTellDuration, GetTellColor(), slashBackstepDistance, slashBackstepShakeMagnitude);
            }
            else
            {
                yield return FlashForDuration(slashTellDuration, GetTellColor());
            }

            attackVariant = attackVariant == 0 ? 1 : 0;
            SetAnimatorInteger(attackVariantHash, attackVariant);
            TriggerAnimator(attackTriggerHash);

            // Started after the animator trigger, so an animation event in the clip can still
            // spawn the hitbox first and set hitboxSpawnedThisAttack.
            Coroutine fallbackRoutine = StartCoroutine(FallbackSlashHitboxRoutine());

            float dashDistance = forceLongDash ? (slashDashDistance * 1.8f) : slashDashDistance;
            yield return MoveOverTime(lastAttackDirection, dashDistance, slashDashDuration);

            yield return new WaitForSeconds(postSlashRecovery);

            // Stops the fallback if it has not fired yet and removes any hitbox still alive, so
            // nothing from this slash outlives the recovery.
            if (fallbackRoutine != null) StopCoroutine(fallbackRoutine);
            StopAndCleanupHitbox();
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// If neither the clip event nor a previous spawn has happened by the delay, the hitbox is
        /// spawned here.
        /// </summary>
        private IEnumerator FallbackSlashHitboxRoutine()
        {
            yield return new WaitForSeconds(Mathf.Max(0.01f, fallbackHitboxSpawnDelay));

            if (!hitboxSpawnedThisAttack)
            {
                SpawnSlashHitbox();
            }
        }

        /// <summary>
        /// These are called by animation events on the slash clip. The spawn event is ignored once
        /// this attack's hitbox exists or was suppressed by an interrupt.
        /// </summary>
        public void AnimationEvent_SpawnSlashHitbox()
        {
            SpawnSlashHitbox();
        }

        public void AnimationEvent_EndSlashHitbox()
        {
            StopAndCleanupHitbox();
        }

        /// <summary>
        /// Spawns at most one hitbox per attack. It clears any older hitbox, aims along
        /// lastAttackDirection (down if zero), subscribes to parry and clash, and schedules both
        /// the window close and the object's destruction.
        /// </summary>
        private void SpawnSlashHitbox()
        {
            if (slashHitboxPrefab == null || hitboxSpawnedThisAttack)
            {
                return;
            }

            StopAndCleanupHitbox();
            hitboxSpawnedThisAttack = true;

            Vector2 direction = Mathf.Approximately(lastAttackDirection.sqrMagnitude, 0f) ? Vector2.down : lastAttackDirection.normalized;
            Vector3 spawnPosition = (slashSpawnPoint != null ? slashSpawnPoint.position : transform.position) + (Vector3)(direction * slashSpawnDistance);
            GameAudio.PlaySfx(swingCue, spawnPosition);
            Quaternion rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);

            currentHitbox = Instantiate(slashHitboxPrefab, spawnPosition, rotation);
            currentHitbox.gameObject.layer = GetLayerFromMask(parryableMeleeLayer, currentHitbox.gameObject.layer);
            currentHitbox.Parried += OnSlashParried;
            currentHitbox.Clashed += OnSlashClashed;
            // The root transform is passed along with the enemy team value, which BeginWindow
            // receives for its clash handling.
            currentHitbox.BeginWindow(playerLayers, direction, WeaponClashTeam.Enemy, transform.root);
            hitboxCloseRoutine = StartCoroutine(CloseHitboxRoutine(currentHitbox, hitboxActiveWindow));
            Destroy(currentHitbox.gameObject, hitboxInstanceLifetime);
        }

        /// <summary>
        /// Ends the damage window and unsubscribes but leaves destruction to the Destroy timer set
        /// at spawn. currentHitbox is only cleared if it still refers to this hitbox.
        /// </summary>
        private IEnumerator CloseHitboxRoutine(SlashHitbox hitbox, float activeWindow)
        {
            yield return new WaitForSeconds(Mathf.Max(0.01f, activeWindow));

            if (hitbox != null)
            {
                hitbox.EndWindow();
                hitbox.Parried -= OnSlashParried;
                hitbox.Clashed -= OnSlashClashed;
            }

            if (currentHitbox == hitbox)
            {
                currentHitbox = null;
            }

            hitboxCloseRoutine = null;
        }

        /// <summary>
        /// Used by a counter strike. It interrupts the current action, optionally pins the body in
        /// place, and enters the vulnerable state without the parry knockback.
        /// </summary>
        public void StaggerFromCounter(Vector2 hitDirection, bool pinInPlace = true)
        {
            if (health == null || health.IsDead)
            {
                return;
            }

            InterruptCurrentAction();
            if (pinInPlace)
            {
                BeginCounterPin();
            }
            EnterVulnerableState(hitDirection, applyKnockback: false);
        }

        /// <summary>
        /// A new call replaces any counter knockback still running. A zero direction falls back to
        /// away from the target.
        /// </summary>
        public void ApplyCounterStrikeKnockback(Vector2 awayFromPlayer, float distance, float duration)
        {
            if (cachedRigidbody2D == null || health == null || health.IsDead)
            {
                return;
            }

            if (Mathf.Approximately(distance, 0f) || Mathf.Approximately(duration, 0f))
            {
                return;
            }

            Vector2 direction = awayFromPlayer;
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = -GetDirectionToTarget();
            }
            else
            {
                direction.Normalize();
            }

            if (counterStrikeKnockbackRoutine != null)
            {
                StopCoroutine(counterStrikeKnockbackRoutine);
            }

            counterStrikeKnockbackRoutine = StartCoroutine(CounterStrikeKnockbackRoutine(direction, distance, duration));
        }

        /// <summary>
        /// When pinned, it starts from the pin and drags the pin along with it, so HoldCounterPin
        /// follows the knockback instead of snapping back.
        /// </summary>
        private IEnumerator CounterStrikeKnockbackRoutine(Vector2 direction, float distance, float duration)
        {
            Vector2 startPosition = counterPinned ? pinnedPosition : cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + direction * distance;
            float elapsed = 0f;
            float safeDuration = Mathf.Max(0.01f, duration);

            while (elapsed < safeDuration)
            {
                if (health == null || health.IsDead || cachedRigidbody2D == null)
                {
                    counterStrikeKnockbackRoutine = null;
                    yield break;
                }

                // Each step advances by the fixed timestep and eases through SmoothStep, so the
                // body accelerates and settles rather than moving at constant speed.
                elapsed += Time.fixedDeltaTime;
                float normalized = Mathf.Clamp01(elapsed / safeDuration);
                Vector2 nextPosition = Vector2.Lerp(startPosition, endPosition, Mathf.SmoothStep(0f, 1f, normalized));
                cachedRigidbody2D.MovePosition(nextPosition);
                if (counterPinned)
                {
                    pinnedPosition = nextPosition;
                }

                yield return new WaitForFixedUpdate();
            }

            if (cachedRigidbody2D != null)
            {
                cachedRigidbody2D.MovePosition(endPosition);
                if (counterPinned)
                {
                    pinnedPosition = endPosition;
                }
            }

            counterStrikeKnockbackRoutine = null;
        }

        /// <summary>
        /// Calling it again only re-snaps to the existing pin. The first call cancels the running
        /// action through actionCancelled and a generation bump.
        /// </summary>
        public void BeginCounterPin()
        {
            if (counterPinned)
            {
                HoldCounterPin();
                return;
            }

            counterPinned = true;
            actionCancelled = true;
            pinnedPosition = cachedRigidbody2D != null ? cachedRigidbody2D.position : (Vector2)transform.position;
            actionGeneration++;
            HoldCounterPin();
        }

        /// <summary>
        /// Only lowers the flag. Routines that already stopped because of the pin do not resume.
        /// </summary>
        public void ReleaseCounterPin()
        {
            counterPinned = false;
        }

        private void HoldCounterPin()
        {
            if (!counterPinned || cachedRigidbody2D == null)
            {
                return;
            }

            // Both the rigidbody target and the transform are set, so the position is right this
            // frame as well as after the next physics step.
            cachedRigidbody2D.linearVelocity = Vector2.zero;
            cachedRigidbody2D.MovePosition(pinnedPosition);
            transform.position = new Vector3(pinnedPosition.x, pinnedPosition.y, transform.position.z);
        }

        /// <summary>
        /// The slash hitbox raised its parried event, so the attack is torn down and the duelist is
        /// knocked back into the vulnerable state.
        /// </summary>
        private void OnSlashParried(Vector2 parryDirection)
        {
            InterruptCurrentAction();
            EnterVulnerableState(parryDirection, true);
        }

        /// <summary>
        /// A clash interrupts the attack and only knocks the duelist back. There is no vulnerable
        /// state.
        /// </summary>
        private void OnSlashClashed(Vector2 knockbackDirection)
        {
            InterruptCurrentAction();
            ApplyWeaponClashKnockback(knockbackDirection);
        }

        /// <summary>
        /// Cancels whatever action is running. The generation bump stops move and dash loops at
        /// their next check, and every visual, collider, hitbox and animator side effect an action
        /// may have left behind is undone here.
        /// </summary>
        private void InterruptCurrentAction()
        {
            actionCancelled = true;
            actionGeneration++;
            StopAndCleanupHitbox();
            // An interrupted slash spawns no hitbox later, from its fallback routine or a late clip
            // event, and an interrupted lunge leaves no unblockable hitbox behind.
            hitboxSpawnedThisAttack = true;
            CleanupUnblockableHitbox(perilousHitbox);
            EndIaidoPassThrough();
            StopTellPulse();
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();
            RestoreVisualColor();
            // A dodge cut short would otherwise leave the hurtbox shrunk.
            RestoreHurtbox();

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
            }

            // isBusy and the parry flags are cleared directly, because the stopped routine never
            // reaches its own cleanup lines.
            isBusy = false;
            isParryWindowActive = false;
            reactiveParryInProgress = false;

            if (cachedRigidbody2D != null)
            {
                cachedRigidbody2D.linearVelocity = Vector2.zero;
            }
        }

        /// <summary>
        /// The standard dodge: cooldown, evade animation, shrunken hurtbox and tinted sprite while
        /// moving away and to the side. From dodgeShurikenPhase on, it may end with a fast
        /// shuriken.
        /// </summary>
        private IEnumerator DodgeRoutine()
        {
            isBusy = true;
            shadowState = ShadowState.Evade;
            nextDodgeTime = Time.time + dodgeCooldown;

            TriggerAnimator(evadeTriggerHash);

            SpawnVfx(dodgeVfxPrefab, transform.position, dodgeVfxLifetime);
            GameAudio.PlaySfx(dodgeCue, transform.position);
            SetDodgeHurtboxState(true);
            // The direction is taken after the hurtbox shrinks and is mostly away from the target,
            // with a 28% lean toward the preferred side.
            Vector2 dodgeDirection = GetDodgeDirection();
            UpdateFacing(dodgeDirection);

            if (visualRenderer != null)
            {
                visualRenderer.color = dodgeFlashColor;
            }

            yield return MoveOverTime(dodgeDirection, dodgeDistance, dodgeDuration);

            RestoreVisualColor();

            // Phase 2+: cada dodge normal puede rematar con un shuriken rápido.
            if (currentPhase >= dodgeShurikenPhase
                && dodgeShurikenChance > 0f
                && projectilePrefab != null
                && Random.value <= dodgeShurikenChance)
            {
                UpdateFacing(GetDirectionToTarget());
                yield return FlashForDuration(Mathf.Max(0.02f, dodgeShurikenTellDuration), GetTellColor());
                SpawnShuriken(GetDirectionToTarget(), speedOverride: fastShurikenSpeed);
                GameAudio.PlaySfx(shurikenThrowCue, ProjectileSpawnPosition());
            }

            // The hurtbox stays shrunk through the counter throw and the recovery, and is only
            // restored at the end.
            yield return new WaitForSeconds(postDodgeRecovery);
            SetDodgeHurtboxState(false);
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Holds a parry window for parryDuration, scanning for parryable projectiles and melee
        /// attacks every frame and deflecting or parrying each one found.
        /// </summary>
        private IEnumerator ParryRoutine()
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextParryTime = Time.time + parryCooldown;

            UpdateFacing(GetDirectionToTarget());
            TriggerAnimator(parryTriggerHash);
            GameAudio.PlaySfx(blockStanceCue, transform.position);

            float elapsed = 0f;
            isParryWindowActive = true;
            ExtendParryDamageBlock(parryDuration + parryDamageBlockGrace);

            // Uses frame time, so the window counts in rendered frames while the scans run once
            // per frame.
            while (elapsed < parryDuration)
            {
                elapsed += Time.deltaTime;
                TryDeflectProjectiles();
                TryParryMeleeAttacks();
                yield return null;
            }

            isParryWindowActive = false;
            ExtendParryDamageBlock(parryDamageBlockGrace);
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Every parryable, blockable projectile in the circle is sent back toward the target in
        /// the same frame, each with its own animation, vfx, sound and self knockback.
        /// </summary>
        private void TryDeflectProjectiles()
        {
            int count = Physics2D.OverlapCircleNonAlloc(transform.position, parryRadius, overlapResults, incomingProjectileLayers.value);

            for (int i = 0; i < count; i++)
            {
                Collider2D hitCollider = overlapResults[i];
                if (hitCollider == null)
                {
                    continue;
                }

                // TryGetParryableProjectile looks for the component on the collider, its
                // rigidbody, and then its parents.
                if (!TryGetParryableProjectile(hitCollider, out IParryableProjectile projectile))
                {
                    continue;
                }

                if (projectile is ShurikenProjectile shuriken && shuriken.IsUnblockable)
                {
                    continue;
                }

                projectile.Deflect(GetDirectionToTarget(), playerLayers, transform);
                TriggerAnimator(parryTriggerHash);
                ExtendParryDamageBlock(parryDamageBlockGrace);
                ApplySelfKnockbackFrom(hitCollider.transform.position);
                SpawnVfx(parryVfxPrefab, transform.position, parryVfxLifetime);
                GameAudio.PlaySfx(parryCue, transform.position);
            }
        }

        /// <summary>
        /// Parries each parryable attack overlapping the circle, skipping colliders that share this
        /// duelist's root so it cannot parry its own hitbox.
        /// </summary>
        private void TryParryMeleeAttacks()
        {
            int count = Physics2D.OverlapCircleNonAlloc(transform.position, parryRadius, overlapResults, incomingMeleeLayers.value);

            for (int i = 0; i < count; i++)
            {
                Collider2D hitCollider = overlapResults[i];
                if (hitCollider == null || hitCollider.transform.root == transform.root)
                {
                    continue;
                }

                if (!TryGetParryableAttack(hitCollider, out IParryableAttack attack))
                {
                    continue;
                }

                Vector2 toAttack = ((Vector2)hitCollider.transform.position - cachedRigidbody2D.position).normalized;
                // The attack is parried along the direction from the duelist to it, or toward the
                // target when the two positions coincide.
                attack.Parry(Mathf.Approximately(toAttack.sqrMagnitude, 0f) ? GetDirectionToTarget() : toAttack);
                TriggerAnimator(parryTriggerHash);
                ExtendParryDamageBlock(parryDamageBlockGrace);
                ApplySelfKnockbackFrom(hitCollider.transform.position);
                SpawnVfx(parryVfxPrefab, transform.position, parryVfxLifetime);
                GameAudio.PlaySfx(parryCue, transform.position);
            }
        }

        /// <summary>
        /// Reached only after ShouldThrowProjectile has checked projectilePrefab. The aim is read
        /// again at release time, after the tell, so it tracks a moving player.
        /// </summary>
        private IEnumerator ProjectileRoutine()
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextProjectileTime = Time.time + projectileCooldown;

            UpdateFacing(GetDirectionToTarget());
            SpawnAttachedVfx(projectileTellVfxPrefab, transform, projectileTellVfxLifetime);

            if (projectileBackstepChance > 0f && Random.value <= projectileBackstepChance)
            {
                yield return WindupTell(projectileTellDuration, GetTellColor(), projectileBackstepDistance, 0f);
            }
            else
            {
                yield return FlashForDuration(projectileTellDuration, GetTellColor());
            }

            Transform spawnTransform = projectileSpawnPoint != null ? projectileSpawnPoint : transform;
            ShurikenProjectile projectile = Instantiate(projectilePrefab, spawnTransform.position, Quaternion.identity);
            projectile.Launch(GetDirectionToTarget(), playerLayers, transform);
            GameAudio.PlaySfx(shurikenThrowCue, spawnTransform.position);

            yield return new WaitForSeconds(projectileRecovery);
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// A bitwise test, so any combination of kinds can be enabled at once in enabledSpecials.
        /// </summary>
        private bool IsSpecialEnabled(SpecialAttackKind kind)
        {
            return (enabledSpecials & kind) != 0;
        }

        /// <summary>
        /// The chance roll comes before candidate selection. The cooldown is only stamped when
        /// SpecialAttackRoutine starts, so a failed roll can retry on the next brain tick.
        /// </summary>
        private bool ShouldUseSpecial(float distance, out SpecialAttackKind kind)
        {
            kind = SpecialAttackKind.None;

            if (enabledSpecials == SpecialAttackKind.None
                || currentPhase < specialUnlockPhase
                || Time.time < nextSpecialTime
                || Random.value > specialAttackChance)
            {
                return false;
            }

            kind = PickSpecial(distance);
            return kind != SpecialAttackKind.None;
        }

        /// <summary>
        /// Builds the list of enabled kinds whose range and prefab allow them, then picks one
        /// uniformly. At 1.2 units with everything enabled: lunge, Iaido, flurry and evasive volley
        /// qualify, the volley does not (it needs 3 or more), so each has a one-in-four chance.
        /// </summary>
        private SpecialAttackKind PickSpecial(float distance)
        {
            specialCandidates.Clear();

            if (IsSpecialEnabled(SpecialAttackKind.PerilousLunge)
                && perilousLungeHitboxPrefab != null
                && distance <= perilousRange)
            {
                specialCandidates.Add(SpecialAttackKind.PerilousLunge);
            }

            if (IsSpecialEnabled(SpecialAttackKind.IaidoDashThrough)
                && slashHitboxPrefab != null
                && distance <= iaidoRange)
            {
                specialCandidates.Add(SpecialAttackKind.IaidoDashThrough);
            }

            if (IsSpecialEnabled(SpecialAttackKind.Flurry)
                && slashHitboxPrefab != null
                && distance <= flurryRange)
            {
                specialCandidates.Add(SpecialAttackKind.Flurry);
            }

            if (IsSpecialEnabled(SpecialAttackKind.ShurikenVolley)
                && projectilePrefab != null
                && distance >= volleyRange)
            {
                specialCandidates.Add(SpecialAttackKind.ShurikenVolley);
            }

            if (IsSpecialEnabled(SpecialAttackKind.EvasiveVolley)
                && projectilePrefab != null
                && (distance <= evasiveVolleyCloseRange || distance >= evasiveVolleyApproachDistance))
            {
                specialCandidates.Add(SpecialAttackKind.EvasiveVolley);
            }

            if (specialCandidates.Count == 0)
            {
                return SpecialAttackKind.None;
            }

            return specialCandidates[Random.Range(0, specialCandidates.Count)];
        }

        /// <summary>
        /// A wrapper that owns isBusy, CommitAttack and the special cooldown for every kind,
        /// running the chosen routine nested. The finally block turns off the afterimage and
        /// animator freeze when the nested routine ends or throws.
        /// </summary>
        private IEnumerator SpecialAttackRoutine(SpecialAttackKind kind)
        {
            isBusy = true;
            shadowState = ShadowState.CommitAttack;
            nextSpecialTime = Time.time + specialAttackCooldown;
            try
            {
                switch (kind)
                {
                    case SpecialAttackKind.PerilousLunge:
                        yield return PerilousLungeRoutine();
                        break;
                    case SpecialAttackKind.IaidoDashThrough:
                        yield return IaidoDashThroughRoutine();
                        break;
                    case SpecialAttackKind.Flurry:
                        yield return FlurryRoutine();
                        break;
                    case SpecialAttackKind.ShurikenVolley:
                        yield return ShurikenVolleyRoutine();
                        break;
                    case SpecialAttackKind.EvasiveVolley:
                        yield return EvasiveVolleyRoutine();
                        break;
                }
            }
            finally
            {
                specialAttackAfterImage?.SetEmitting(false);
                ReleaseIaidoAnimationFrame();
            }
            actionRoutine = null;
            isBusy = false;
        }

        /// <summary>
        /// Tells with a pulse, shake and backstep, re-aims, then sweeps forward with the
        /// unblockable hitbox riding along. The hitbox lingers for its active window after the dash
        /// and is then destroyed.
        /// </summary>
        private IEnumerator PerilousLungeRoutine()
        {
            lastAttackDirection = GetDirectionToTarget();
            UpdateFacing(lastAttackDirection);
            StartTellPulse(perilousTellVfxPrefab, perilousTellPulseCount, perilousTellPulseInterval, perilousTellVfxLifetime);
            yield return WindupTell(perilousTellDuration, perilousTellColor, perilousBackstepDistance, perilousTellShakeMagnitude);

            Vector2 direction = GetDirectionToTarget();
            lastAttackDirection = direction;
            UpdateFacing(direction);
            SetAnimatorInteger(attackVariantHash, attackVariant);
            TriggerAnimator(attackTriggerHash);

            EnemyUnblockableHitbox hitbox = SpawnUnblockableHitbox(direction);
            // Stored so InterruptCurrentAction and StopAllRoutinesAndHitboxes can remove the
            // hitbox if the lunge is cut short.
            perilousHitbox = hitbox;
            Transform hitboxTransform = hitbox != null ? hitbox.transform : null;

            specialAttackAfterImage?.SetEmitting(true);
            // The offset keeps the hitbox a little ahead of the body along the dash, the same
            // slashSpawnDistance used at spawn.
            yield return SweepDash(direction, perilousDashDistance, perilousDashDuration, hitboxTransform, direction * slashSpawnDistance);
            specialAttackAfterImage?.SetEmitting(false);

            if (hitbox != null)
            {
                yield return new WaitForSeconds(Mathf.Max(0f, perilousHitboxActiveWindow));
                CleanupUnblockableHitbox(hitbox);
            }

            yield return new WaitForSeconds(Mathf.Max(0f, perilousRecovery));
        }

        /// <summary>
        /// Each loop runs a tell, freezes the blade-out pose, spawns a hitbox and sweeps through
        /// and past the player with body collision ignored. It chains more dashes by chance up to
        /// the maximum, checking for interruption after every wait.
        /// </summary>
        private IEnumerator IaidoDashThroughRoutine()
        {
            int dashes = 0;
            int maxDashes = Mathf.Max(1, iaidoMaxChainDashes);
            // Captured once for the whole chain, so any interruption during any dash ends the
            // routine.
            int generation = actionGeneration;

            while (true)
            {
                if (IsActionInterrupted(generation)) yield break;

                lastAttackDirection = GetDirectionToTarget();
                UpdateFacing(lastAttackDirection);
                StartTellPulse(iaidoTellVfxPrefab, iaidoTellPulseCount, iaidoTellPulseInterval, iaidoTellVfxLifetime);
                yield return WindupTell(iaidoTellDuration, iaidoTellColor, iaidoBackstepDistance, iaidoTellShakeMagnitude);

                if (IsActionInterrupted(generation)) yield break;

                Vector2 dashDirection = GetDirectionToTarget();
                lastAttackDirection = dashDirection;
                UpdateFacing(dashDirection);
                // Example: target 2 units away gives 2 + 0.9 = 2.9, a duration of 2.9 / 22 ≈ 0.132
                // s, a hitbox window of max(0.14, 0.192) = 0.192 s and a lifetime of 0.292 s.
                float dashDistance = ComputeIaidoDashDistance();
                float dashDuration = ComputeIaidoDashDuration(dashDistance);
                float hitboxWindow = Mathf.Max(iaidoHitboxActiveWindow, dashDuration + 0.06f);

                SetAnimatorInteger(attackVariantHash, attackVariant);
                TriggerAnimator(attackTriggerHash);

                // Collision with the player is ignored before the dash, so the kinematic sweep can
                // pass through the player's body.
                BeginIaidoPassThrough();

                if (iaidoHoldFrameDuringDash)
                {
                    if (iaidoHoldUseExactFrame && animator != null)
                    {
                        yield return FreezeIaidoOnExactFrame();
                    }
                    else
                    {
                        if (iaidoHoldFrameDelay > 0f) yield return new WaitForSeconds(iaidoHoldFrameDelay);
                        if (IsActionInterrupted(generation)) yield break;
                        HoldIaidoAnimationFrame();
                    }
                }

                // The freeze step can yield, so an interruption during it must also undo the
                // freeze and the collision ignore here.
                if (IsActionInterrupted(generation))
                {
                    ReleaseIaidoAnimationFrame();
                    EndIaidoPassThrough();
                    yield break;
                }

                SpawnMeleeHitbox(dashDirection, hitboxWindow, hitboxWindow + 0.1f);
                Transform hitboxTransform = currentHitbox != null ? currentHitbox.transform : null;

                specialAttackAfterImage?.SetEmitting(true);
                // The hitbox moves with the body during the sweep. Its window outlasts the dash by
                // about 0.06 s, covering the end of the pass.
                yield return SweepDash(dashDirection, dashDistance, dashDuration, hitboxTransform, dashDirection * slashSpawnDistance);
                specialAttackAfterImage?.SetEmitting(false);
                ReleaseIaidoAnimationFrame();

                EndIaidoPassThrough();
                StopAndCleanupHitbox();

                if (IsActionInterrupted(generation)) yield break;

                dashes++;
                yield return new WaitForSeconds(Mathf.Max(0f, iaidoRecovery));

                if (IsActionInterrupted(generation)) yield break;

                // Ends when the dash count reaches the maximum, or when the roll exceeds
                // iaidoRechargeChance.
                if (dashes >= maxDashes || Random.value > iaidoRechargeChance)
                {
                    yield break;
                }

                yield return new WaitForSeconds(Mathf.Max(0f, iaidoRechargeDelay));
            }
        }

        /// <summary>
        /// Three signals count as an interruption: an explicit cancel, an active counter pin, or a
        /// generation changed since the routine captured it.
        /// </summary>
        private bool IsActionInterrupted(int generationAtStart)
        {
            return actionCancelled
                   || counterPinned
                   || generationAtStart != actionGeneration;
        }

        /// <summary>
        /// The target distance plus the behind offset, clamped to [0.1, iaidoMaxDashDistance]. With
        /// no target, GetTargetDistance returns float.MaxValue, which the clamp caps at the
        /// maximum.
        /// </summary>
        private float ComputeIaidoDashDistance()
        {
            float distanceToTarget = GetTargetDistance();
            if (float.IsInfinity(distanceToTarget) || float.IsNaN(distanceToTarget))
            {
                distanceToTarget = iaidoMaxDashDistance;
            }

            float desiredDistance = distanceToTarget + iaidoBehindOffset;
            return Mathf.Clamp(desiredDistance, 0.1f, iaidoMaxDashDistance);
        }

        /// <summary>
        /// A constant-speed duration bounded on both sides. 4.5 units at 22 units per second gives
        /// about 0.205 s; 1 unit gives 0.045 s, which is raised to the 0.1 s minimum.
        /// </summary>
        private float ComputeIaidoDashDuration(float dashDistance)
        {
            float minDuration = Mathf.Max(0.02f, iaidoDashDuration);
            if (iaidoDashSpeed <= 0.01f) return minDuration;
            float maxDuration = Mathf.Max(minDuration, iaidoMaxDashDuration);
            return Mathf.Clamp(dashDistance / iaidoDashSpeed, minDuration, maxDuration);
        }

        /// <summary>
        /// A tell, then several quick hits. Each hit re-aims, alternates the swing variant,
        /// replaces the hitbox and steps toward the player, with the last step longer.
        /// </summary>
        private IEnumerator FlurryRoutine()
        {
            lastAttackDirection = GetDirectionToTarget();
            UpdateFacing(lastAttackDirection);

            // Falls back to the normal slash tell prefab when no flurry-specific one is assigned.
            StartTellPulse(flurryTellVfxPrefab != null ? flurryTellVfxPrefab : slashTellVfxPrefab,
                flurryTellPulseCount, flurryTellPulseInterval, slashTellVfxLifetime);

            if (flurryBackstepChance > 0f && Random.value <= flurryBackstepChance)
            {
                yield return WindupTell(flurryTellDuration, GetTellColor(), flurryBackstepDistance, 0f);
            }
            else
            {
                yield return FlashForDuration(flurryTellDuration, GetTellColor());
            }

            int hits = Mathf.Max(1, flurryHitCount);
            specialAttackAfterImage?.SetEmitting(true);
            for (int i = 0; i < hits; i++)
            {
                Vector2 direction = GetDirectionToTarget();
                lastAttackDirection = direction;
                UpdateFacing(direction);
                attackVariant = attackVariant == 0 ? 1 : 0;
                SetAnimatorInteger(attackVariantHash, attackVariant);
                TriggerAnimator(attackTriggerHash);

                SpawnMeleeHitbox(direction, flurryHitboxActiveWindow, flurryHitboxActiveWindow + 0.12f);

                bool isLast = i == hits - 1;
                float stepDistance = isLast ? flurryStepDistance * 1.4f : flurryStepDistance;
                // MoveOverTime stops early if the generation changes, but this loop does not check
                // for interruption itself.
                yield return MoveOverTime(direction, stepDistance, flurryStepDuration);

                if (!isLast)
                {
                    yield return new WaitForSeconds(Mathf.Max(0f, flurryHitInterval - flurryStepDuration));
                }
            }

            specialAttackAfterImage?.SetEmitting(false);
            StopAndCleanupHitbox();
            yield return new WaitForSeconds(Mathf.Max(0f, flurryRecovery));
        }

        /// <summary>
        /// After a tell, fires either sequential aimed shots or one simultaneous fan, then waits
        /// for the volley recovery.
        /// </summary>
        private IEnumerator ShurikenVolleyRoutine()
        {
            UpdateFacing(GetDirectionToTarget());
            SpawnAttachedVfx(projectileTellVfxPrefab, transform, projectileTellVfxLifetime);

            if (volleyBackstepChance > 0f && Random.value <= volleyBackstepChance)
            {
                yield return WindupTell(volleyTellDuration, GetTellColor(), volleyBackstepDistance, 0f);
            }
            else
            {
                yield return FlashForDuration(volleyTellDuration, GetTellColor());
            }

            if (projectilePrefab != null)
            {
                int count = Mathf.Max(1, volleyProjectileCount);

                if (volleySequential)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Vector2 dir = GetDirectionToTarget();
                        UpdateFacing(dir);
                        SpawnShuriken(dir);
                        GameAudio.PlaySfx(shurikenThrowCue, ProjectileSpawnPosition());
                        if (i < count - 1)
                        {
                            yield return new WaitForSeconds(Mathf.Max(0f, volleyShotInterval));
                        }
                    }
                }
                else
                {
                    Vector2 toTarget = GetDirectionToTarget();
                    float baseAngle = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg;
                    float startAngle = baseAngle - volleySpreadDegrees * 0.5f;
                    // Spacing across the spread. Three shots over 24° give angles of −12°, 0° and
                    // +12° around the target direction; a single shot goes straight at the target.
                    float step = count > 1 ? volleySpreadDegrees / (count - 1) : 0f;

                    for (int i = 0; i < count; i++)
                    {
                        float angle = (count == 1 ? baseAngle : startAngle + step * i) * Mathf.Deg2Rad;
                        SpawnShuriken(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)));
                    }

                    GameAudio.PlaySfx(shurikenThrowCue, ProjectileSpawnPosition());
                }
            }

            yield return new WaitForSeconds(Mathf.Max(0f, volleyRecovery));
        }

        // Doble dodge (hacia el jugador si está lejos, de retirada si está cerca) que remata
        // con un shuriken rápido: la firma "se recoloca y castiga". Se interrumpe limpio si
        // el enemigo entra en contador (p. ej. parry) a mitad de la secuencia.
        private IEnumerator EvasiveVolleyRoutine()
        {
            // The whole sequence is tied to this generation, so a counter or interrupt during
            // either dodge or the tell ends it before the throw.
            int generation = actionGeneration;
            // Elegible también lejos (medio map): entonces toda la secuencia cierra distancia.
            bool approach = GetTargetDistance() >= evasiveVolleyApproachDistance;

            // Exactly two dodges. The direction is recomputed before each one, so the second
            // reacts to where the player has moved.
            for (int i = 0; i < 2; i++)
            {
                if (IsActionInterrupted(generation)) yield break;

                Vector2 dodgeDirection = approach ? GetApproachDodgeDirection() : GetDodgeDirection();
                yield return DodgeDash(dodgeDirection);

                if (IsActionInterrupted(generation)) yield break;

                if (i == 0 && evasiveVolleyDodgeGap > 0f)
                {
                    yield return new WaitForSeconds(evasiveVolleyDodgeGap);
                }
            }

            Vector2 toTarget = GetDirectionToTarget();
            UpdateFacing(toTarget);
            yield return FlashForDuration(Mathf.Max(0.02f, evasiveVolleyTellDuration), GetTellColor());

            if (IsActionInterrupted(generation)) yield break;

            SpawnShuriken(GetDirectionToTarget(), speedOverride: fastShurikenSpeed);
            GameAudio.PlaySfx(shurikenThrowCue, ProjectileSpawnPosition());

            yield return new WaitForSeconds(Mathf.Max(0f, evasiveVolleyRecovery));
        }

        /// <summary>
        /// A dodge step without the cooldown, recovery or counter throw of DodgeRoutine, used by
        /// the evasive volley. Both its dodges leave nextDodgeTime unchanged.
        /// </summary>
        private IEnumerator DodgeDash(Vector2 direction)
        {
            TriggerAnimator(evadeTriggerHash);
            SpawnVfx(dodgeVfxPrefab, transform.position, dodgeVfxLifetime);
            GameAudio.PlaySfx(dodgeCue, transform.position);
            SetDodgeHurtboxState(true);
            UpdateFacing(direction);

            if (visualRenderer != null)
            {
                visualRenderer.color = dodgeFlashColor;
            }

            yield return MoveOverTime(direction, dodgeDistance, dodgeDuration);

            RestoreVisualColor();
            // Unlike DodgeRoutine, the hurtbox is restored right after the move, so the duelist is
            // fully hittable during the gap between chained dodges.
            SetDodgeHurtboxState(false);
        }

        // Hacia el jugador con un toque de strafe, para cerrar medio map sin dejar de circular lateral.
        private Vector2 GetApproachDodgeDirection()
        {
            // 85% toward the target and 15% sideways before normalizing, so the approach mostly
            // closes distance with a slight curve.
            Vector2 toTarget = GetDirectionToTarget();
            Vector2 strafe = new Vector2(-toTarget.y, toTarget.x).normalized * preferredSideSign;
            return (toTarget * 0.85f + strafe * 0.15f).normalized;
        }

        private Vector3 ProjectileSpawnPosition()
        {
            return projectileSpawnPoint != null ? projectileSpawnPoint.position : transform.position;
        }

        /// <summary>
        /// A zero direction becomes straight down. Without an override, −1 is passed to Launch
        /// unchanged as speedOverride.
        /// </summary>
        private void SpawnShuriken(Vector2 direction, float speedOverride = -1f)
        {
            if (projectilePrefab == null)
            {
                return;
            }

            Vector2 shotDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            ShurikenProjectile projectile = Instantiate(
                projectilePrefab,
                ProjectileSpawnPosition(),
                Quaternion.identity);
            projectile.Launch(shotDirection, playerLayers, transform, speedOverride);
        }

        /// <summary>
        /// Alternates the tell color and the phase color every 0.06 s while easing a backstep away
        /// from the target. A 0.5 s tell runs 9 ticks; the last movement target is 0.48/0.5 = 96%
        /// of the way back.
        /// </summary>
        private IEnumerator WindupTell(float duration, Color tellColor, float backstepDistance, float shakeMagnitude)
        {
            float safeDuration = Mathf.Max(0.01f, duration);
            Vector2 startPosition = cachedRigidbody2D != null
                ? cachedRigidbody2D.position
                : (Vector2)transform.position;
            Vector2 backstepPosition = startPosition - GetDirectionToTarget() * Mathf.Max(0f, backstepDistance);
            float elapsed = 0f;
            bool showFlash = true;
            // Captured at the start of the tell, so an interruption stops the flashing and
            // backstep and restores the color.
            int generation = actionGeneration;

            if (shakeMagnitude > 0f)
            {
                CombatImpactFeedback.Raise(TopDown.Combat.ShakeAction.EnemySpecialTell, new CombatImpactFeedback.Request(0f, 1f, safeDuration, shakeMagnitude));
            }

            const float tickInterval = 0.06f;
            while (elapsed < safeDuration)
            {
                if (IsActionInterrupted(generation))
                {
                    RestoreVisualColor();
                    yield break;
                }

                // The backstep is skipped while pinned, so the tell cannot fight HoldCounterPin
                // over the body position.
                if (cachedRigidbody2D != null && backstepDistance > 0f && !counterPinned)
                {
                    float normalized = Mathf.Clamp01(elapsed / safeDuration);
                    float eased = Mathf.SmoothStep(0f, 1f, normalized);
                    cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, backstepPosition, eased));
                }

                if (visualRenderer != null)
                {
                    visualRenderer.color = showFlash ? tellColor : GetPhaseColor();
                }

                showFlash = !showFlash;
                elapsed += tickInterval;
                yield return new WaitForSeconds(tickInterval);
            }

            RestoreVisualColor();
        }

        /// <summary>
        /// A linear, fixed-timestep dash with the end point clamped to the play area before moving.
        /// An optional hitbox transform is kept at the body plus an offset. On interruption it
        /// stops where it is, without snapping to the end.
        /// </summary>
        private IEnumerator SweepDash(Vector2 direction, float distance, float duration, Transform hitboxTransform, Vector2 hitboxOffset)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }

            direction.Normalize();
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + direction * distance;

            int generation = actionGeneration;
            // Commit movement (quick-draw sweep) may exceed walkable speed, but must never slip past the arena wall.
            if (clampDashToPlayArea) endPosition = PlayArea.Clamp(endPosition, dashPlayAreaInset);

            float elapsed = 0f;
            float safeDuration = Mathf.Max(0.01f, duration);

            while (elapsed < safeDuration)
            {
                if (generation != actionGeneration || counterPinned || actionCancelled)
                {
                    yield break;
                }

                elapsed += Time.fixedDeltaTime;
                float normalized = Mathf.Clamp01(elapsed / safeDuration);
                Vector2 nextPosition = Vector2.Lerp(startPosition, endPosition, normalized);
                cachedRigidbody2D.MovePosition(nextPosition);

                if (hitboxTransform != null)
                {
                    hitboxTransform.position = nextPosition + hitboxOffset;
                }

                UpdateMovementAnimation(true, 1f, true);
                yield return new WaitForFixedUpdate();
            }

            if (generation != actionGeneration || counterPinned || actionCancelled)
            {
                yield break;
            }

            cachedRigidbody2D.MovePosition(endPosition);

            if (hitboxTransform != null)
            {
                hitboxTransform.position = endPosition + hitboxOffset;
            }
        }

        /// <summary>
        /// Like SpawnSlashHitbox, but without the one-per-attack guard, and with a caller-supplied
        /// window and lifetime. It always replaces the previous currentHitbox.
        /// </summary>
        private void SpawnMeleeHitbox(Vector2 direction, float activeWindow, float lifetime)
        {
            if (slashHitboxPrefab == null)
            {
                return;
            }

            StopAndCleanupHitbox();

            Vector2 normalizedDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            Vector3 spawnPosition = (slashSpawnPoint != null ? slashSpawnPoint.position : transform.position) + (Vector3)(normalizedDirection * slashSpawnDistance);
            GameAudio.PlaySfx(swingCue, spawnPosition);
            Quaternion rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(normalizedDirection.y, normalizedDirection.x) * Mathf.Rad2Deg);

            currentHitbox = Instantiate(slashHitboxPrefab, spawnPosition, rotation);
            currentHitbox.gameObject.layer = GetLayerFromMask(parryableMeleeLayer, currentHitbox.gameObject.layer);
            currentHitbox.Parried += OnSlashParried;
            currentHitbox.Clashed += OnSlashClashed;
            currentHitbox.BeginWindow(playerLayers, normalizedDirection, WeaponClashTeam.Enemy, transform.root);
            hitboxCloseRoutine = StartCoroutine(CloseHitboxRoutine(currentHitbox, activeWindow));
            Destroy(currentHitbox.gameObject, lifetime);
        }

        /// <summary>
        /// The unblockable hitbox gets no parry or clash subscription and no timed destruction. The
        /// caller must pass it to CleanupUnblockableHitbox.
        /// </summary>
        private EnemyUnblockableHitbox SpawnUnblockableHitbox(Vector2 direction)
        {
            if (perilousLungeHitboxPrefab == null)
            {
                return null;
            }

            Vector2 normalizedDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            Vector3 spawnPosition = (slashSpawnPoint != null ? slashSpawnPoint.position : transform.position) + (Vector3)(normalizedDirection * slashSpawnDistance);
            GameAudio.PlaySfx(swingCue, spawnPosition);
            Quaternion rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(normalizedDirection.y, normalizedDirection.x) * Mathf.Rad2Deg);

            EnemyUnblockableHitbox hitbox = Instantiate(perilousLungeHitboxPrefab, spawnPosition, rotation);
            hitbox.BeginWindow(playerLayers, normalizedDirection);
            return hitbox;
        }

        private void CleanupUnblockableHitbox(EnemyUnblockableHitbox hitbox)
        {
            if (hitbox == null) return;
            hitbox.EndWindow();
            Destroy(hitbox.gameObject);
        }

        /// <summary>
        /// Any earlier pulse sequence is stopped first, so only one tell pulse runs at a time.
        /// </summary>
        private void StartTellPulse(GameObject prefab, int pulseCount, float pulseInterval, float lifetime)
        {
            StopTellPulse();
            if (prefab == null) return;
            tellPulseRoutine = StartCoroutine(PulseAttachedVfxRoutine(prefab, pulseCount, pulseInterval, lifetime));
        }

        private void StopTellPulse()
        {
            if (tellPulseRoutine != null)
            {
                StopCoroutine(tellPulseRoutine);
                tellPulseRoutine = null;
            }
        }

        /// <summary>
        /// Spawns at least one attached vfx, with the given interval between pulses and no wait
        /// after the last.
        /// </summary>
        private IEnumerator PulseAttachedVfxRoutine(GameObject prefab, int pulseCount, float pulseInterval, float lifetime)
        {
            int pulses = Mathf.Max(1, pulseCount);
            for (int i = 0; i < pulses; i++)
            {
                SpawnAttachedVfx(prefab, transform, lifetime);
                if (i < pulses - 1)
                {
                    yield return new WaitForSeconds(Mathf.Max(0.01f, pulseInterval));
                }
            }

            tellPulseRoutine = null;
        }

        /// <summary>
        /// Ignores collision between this duelist's solid collider and the player's. It does
        /// nothing when already ignoring, or when either collider or the target is missing.
        /// </summary>
        private void BeginIaidoPassThrough()
        {
            if (iaidoIgnoringPlayerCollision || bodyCollider == null || targetTransform == null)
            {
                return;
            }

            Collider2D playerCollider = GetSolidColliderOn(targetTransform);
            if (playerCollider == null)
            {
                return;
            }

            Physics2D.IgnoreCollision(bodyCollider, playerCollider, true);
            iaidoIgnoredPlayerCollider = playerCollider;
            iaidoIgnoringPlayerCollision = true;
        }

        /// <summary>
        /// Turns the ignored pair back on and forgets it. It is safe to call repeatedly, and it is
        /// called from every cleanup path.
        /// </summary>
        private void EndIaidoPassThrough()
        {
            if (!iaidoIgnoringPlayerCollision)
            {
                return;
            }

            if (bodyCollider != null && iaidoIgnoredPlayerCollider != null)
            {
                Physics2D.IgnoreCollision(bodyCollider, iaidoIgnoredPlayerCollider, false);
            }

            iaidoIgnoredPlayerCollider = null;
            iaidoIgnoringPlayerCollision = false;
        }

        /// <summary>
        /// Waits up to 6 frames for the actions layer to leave its transition, then jumps the
        /// current state to iaidoHoldNormalizedTime and freezes it. Jumping during a transition
        /// would capture the locomotion state instead of the slash.
        /// </summary>
        private IEnumerator FreezeIaidoOnExactFrame()
        {
            if (animator == null) yield break;

            int layer = Mathf.Clamp(iaidoHoldAnimatorLayer, 0, Mathf.Max(0, animator.layerCount - 1));

            // The attack is entered via a transition from the locomotion idle; wait (briefly) until the Actions layer
            // has fully landed on the slash state before reading/jumping it, otherwise we'd capture the wrong state.
            int generation = actionGeneration;
            int guard = 0;
            while (animator.IsInTransition(layer) && guard < 6)
            {
                if (IsActionInterrupted(generation)) yield break;
                guard++;
                yield return null;
            }
            if (IsActionInterrupted(generation)) yield break;

            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
            animator.Play(state.fullPathHash, layer, Mathf.Clamp01(iaidoHoldNormalizedTime));
            // A zero-time update applies the jumped pose right away, before speed 0 freezes it.
            animator.Update(0f);
            HoldIaidoAnimationFrame();
        }

        /// <summary>
        /// Only the first hold caches the speed, so calling it twice cannot overwrite the saved
        /// speed with 0.
        /// </summary>
        private void HoldIaidoAnimationFrame()
        {
            if (animator == null || iaidoAnimationHeld) return;
            cachedAnimatorSpeedBeforeHold = animator.speed;
            animator.speed = 0f;
            iaidoAnimationHeld = true;
        }

        private void ReleaseIaidoAnimationFrame()
        {
            if (animator == null || !iaidoAnimationHeld) return;
            // A cached speed near zero is replaced by 1, so releasing never leaves the animator
            // frozen.
            animator.speed = cachedAnimatorSpeedBeforeHold <= 0.0001f ? 1f : cachedAnimatorSpeedBeforeHold;
            iaidoAnimationHeld = false;
        }

        /// <summary>
        /// Returns the first non-trigger collider in the hierarchy, otherwise the first collider of
        /// any kind, otherwise null.
        /// </summary>
        private static Collider2D GetSolidColliderOn(Transform root)
        {
            if (root == null) return null;

            Collider2D[] colliders = root.GetComponentsInChildren<Collider2D>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && !colliders[i].isTrigger)
                {
                    return colliders[i];
                }
            }

            return colliders.Length > 0 ? colliders[0] : null;
        }

        /// <summary>
        /// Linear fixed-step movement to a point computed at start. It stops on a generation change
        /// or an active pin but ignores actionCancelled. Knockbacks built on it therefore also end
        /// when an interrupt bumps the generation.
        /// </summary>
        private IEnumerator MoveOverTime(Vector2 direction, float distance, float duration)
        {
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.down;
            }

            direction.Normalize();
            Vector2 startPosition = cachedRigidbody2D.position;
            Vector2 endPosition = startPosition + direction * distance;
            int generation = actionGeneration;
            float elapsed = 0f;
            float safeDuration = Mathf.Max(0.01f, duration);

            while (elapsed < safeDuration)
            {
                if (generation != actionGeneration || counterPinned)
                {
                    yield break;
                }

                elapsed += Time.fixedDeltaTime;
                float normalized = Mathf.Clamp01(elapsed / safeDuration);
                cachedRigidbody2D.MovePosition(Vector2.Lerp(startPosition, endPosition, normalized));
                UpdateMovementAnimation(true, 1f, true);
                yield return new WaitForFixedUpdate();
            }

            if (generation != actionGeneration || counterPinned)
            {
                yield break;
            }

            cachedRigidbody2D.MovePosition(endPosition);
        }

        /// <summary>
        /// Any running vulnerable phase is restarted. The knockback points opposite the given
        /// direction, or away from the target when that direction is zero.
        /// </summary>
        private void EnterVulnerableState(Vector2 parryDirection, bool applyKnockback = true)
        {
            if (vulnerableRoutine != null)
            {
                StopCoroutine(vulnerableRoutine);
            }

            ClearSpriteHitFlash();
            Vector2 knockbackDirection = Mathf.Approximately(parryDirection.sqrMagnitude, 0f) ? -GetDirectionToTarget() : -parryDirection.normalized;
            vulnerableRoutine = StartCoroutine(VulnerableRoutine(knockbackDirection, applyKnockback));
        }

        /// <summary>
        /// Marks the duelist Vulnerable for vulnerableDuration. The brain and chase movement stay
        /// idle while the handle is set, the sprite flashes, and the pin is held if one is active.
        /// </summary>
        private IEnumerator VulnerableRoutine(Vector2 knockbackDirection, bool applyKnockback)
        {
            shadowState = ShadowState.Vulnerable;
            SpawnAttachedVfx(vulnerableVfxPrefab, transform, vulnerableVfxLifetime);
            CombatImpactFeedback.Raise(TopDown.Combat.ShakeAction.EnemyParriedVulnerable, new CombatImpactFeedback.Request(0.02f, 0.2f, 0.08f, 0.06f));

            if (applyKnockback && !counterPinned)
            {
                // The knockback coroutine is not tracked, so it runs alongside the flashing and
                // only stops through its own generation and pin checks.
                StartCoroutine(MoveOverTime(knockbackDirection, parriedKnockbackDistance, parriedKnockbackDuration));
            }

            float elapsed = 0f;
            float interval = Mathf.Max(0.01f, vulnerableFlashInterval);
            bool showFlash = true;

            while (elapsed < vulnerableDuration)
            {
                if (counterPinned)
                {
                    HoldCounterPin();
                }

                SetSpriteHitFlash(showFlash ? 1f : 0f, vulnerableFlashColor);

                showFlash = !showFlash;

                elapsed += interval;
                yield return new WaitForSeconds(interval);
            }

            ClearSpriteHitFlash();
            RestoreVisualColor();
            // The state returns to Measure or Pressure from distance, and clearing the handle lets
            // the brain act again.
            shadowState = GetPassiveState();
            vulnerableRoutine = null;
        }

        /// <summary>
        /// The palette swap applier counts as support on its own. Otherwise the renderer's shared
        /// material must expose the flash amount property.
        /// </summary>
        private void CacheSpriteHitFlashSupport()
        {
            supportsSpriteHitFlash = paletteSwapApplier != null;

            if (supportsSpriteHitFlash || visualRenderer == null)
            {
                return;
            }

            var material = visualRenderer.sharedMaterial;
            supportsSpriteHitFlash = material != null && material.HasProperty(FlashAmountId);
        }

        /// <summary>
        /// Goes through the palette swap applier when present; otherwise it writes the two flash
        /// properties through a property block.
        /// </summary>
        private void SetSpriteHitFlash(float amount, Color flashColor)
        {
            if (!supportsSpriteHitFlash)
            {
                return;
            }

            if (paletteSwapApplier != null)
            {
                paletteSwapApplier.SetFlash(amount, flashColor);
                return;
            }

            if (visualRenderer == null)
            {
                return;
            }

            if (spriteFlashPropertyBlock == null)
            {
                spriteFlashPropertyBlock = new MaterialPropertyBlock();
            }

            // The existing block is read first so that other per-renderer properties already set
            // on it survive the write.
            visualRenderer.GetPropertyBlock(spriteFlashPropertyBlock);
            spriteFlashPropertyBlock.SetFloat(FlashAmountId, Mathf.Clamp01(amount));
            spriteFlashPropertyBlock.SetColor(FlashColorId, flashColor);
            visualRenderer.SetPropertyBlock(spriteFlashPropertyBlock);
        }

        private void ClearSpriteHitFlash()
        {
            SetSpriteHitFlash(0f, Color.white);
        }

        /// <summary>
        /// Pushes the duelist away from the parried source, or backward from its facing when the
        /// source is on top of it. The move coroutine is not tracked.
        /// </summary>
        private void ApplySelfKnockbackFrom(Vector3 sourcePosition)
        {
            if (Mathf.Approximately(selfKnockbackOnParryDistance, 0f) || Mathf.Approximately(selfKnockbackOnParryDuration, 0f))
            {
                return;
            }

            Vector2 awayDirection = (Vector2)(transform.position - sourcePosition);
            if (Mathf.Approximately(awayDirection.sqrMagnitude, 0f))
            {
                awayDirection = -lastFacingDirection;
            }

            StartCoroutine(MoveOverTime(awayDirection.normalized, selfKnockbackOnParryDistance, selfKnockbackOnParryDuration));
        }

        /// <summary>
        /// Runs on every HealthChanged callback and ignores the two integer arguments. It replaces
        /// any running damage knockback, with a stronger push while vulnerable.
        /// </summary>
        private void ApplyDamageKnockbackFromTarget()
        {
            if (cachedRigidbody2D == null || health == null || health.IsDead)
            {
                return;
            }

            // Either the vulnerable routine handle or the Vulnerable state selects the stronger
            // pair, 0.32 over 0.10 s instead of 0.18 over 0.07 s with the defaults.
            bool isVulnerableDamageKnockback = vulnerableRoutine != null || shadowState == ShadowState.Vulnerable;
            float knockbackDistance = isVulnerableDamageKnockback
                ? vulnerableDamageKnockbackDistance
                : damageKnockbackDistance;
            float knockbackDuration = isVulnerableDamageKnockback
                ? vulnerableDamageKnockbackDuration
                : damageKnockbackDuration;

            if (Mathf.Approximately(knockbackDistance, 0f) || Mathf.Approximately(knockbackDuration, 0f))
            {
                return;
            }

            Vector2 awayDirection = targetTransform != null
                ? (Vector2)(transform.position - targetTransform.position)
                : -lastFacingDirection;

            if (Mathf.Approximately(awayDirection.sqrMagnitude, 0f))
            {
                awayDirection = -lastFacingDirection;
            }

            StopDamageKnockback();
            damageKnockbackRoutine = StartCoroutine(DamageKnockbackRoutine(awayDirection.normalized, knockbackDistance, knockbackDuration));
        }

        /// <summary>
        /// Sobrecarga pública para que palancas/props lanceables puedan empujar al enemigo.
        /// Reutiliza <see cref="DamageKnockbackRoutine"/> para no competir con otros knockback;
        /// si ya hay uno en curso, gana el último.
        /// </summary>
        public void ApplyPropImpactKnockback(Vector2 knockbackDirection, float distance, float duration)
        {
            if (cachedRigidbody2D == null || health == null || health.IsDead)
            {
                return;
            }

            if (Mathf.Approximately(distance, 0f) || Mathf.Approximately(duration, 0f))
            {
                return;
            }

            // A zero direction falls back to backward from the facing. If that is also zero, the
            // push is dropped.
            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
            {
                knockbackDirection = -lastFacingDirection;
            }

            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
            {
                return;
            }

            StopDamageKnockback();
            damageKnockbackRoutine = StartCoroutine(DamageKnockbackRoutine(knockbackDirection.normalized, distance, duration));
        }

        private void ApplyWeaponClashKnockback(Vector2 knockbackDirection)
        {
            ApplyPropImpactKnockback(knockbackDirection, clashKnockbackDistance, clashKnockbackDuration);
        }

        /// <summary>
        /// Wraps MoveOverTime so damageKnockbackRoutine clears itself when the move ends, even when
        /// it ends early.
        /// </summary>
        private IEnumerator DamageKnockbackRoutine(Vector2 direction, float distance, float duration)
        {
            yield return MoveOverTime(direction, distance, duration);
            damageKnockbackRoutine = null;
        }

        private void StopDamageKnockback()
        {
            if (damageKnockbackRoutine == null)
            {
                return;
            }

            StopCoroutine(damageKnockbackRoutine);
            damageKnockbackRoutine = null;
        }

        /// <summary>
        /// Alternates the tell color with the phase color every 0.06 s. A 0.22 s flash runs 4
        /// ticks, about 0.24 s. With no renderer or a non-positive duration it only waits at least
        /// 0.01 s.
        /// </summary>
        private IEnumerator FlashForDuration(float duration, Color flashColor)
        {
            if (visualRenderer == null || duration <= 0f)
            {
                yield return new WaitForSeconds(Mathf.Max(0.01f, duration));
                yield break;
            }

            float elapsed = 0f;
            float interval = 0.06f;
            bool showFlash = true;

            while (elapsed < duration)
            {
                visualRenderer.color = showFlash ? flashColor : GetPhaseColor();
                showFlash = !showFlash;
                elapsed += interval;
                yield return new WaitForSeconds(interval);
            }

            RestoreVisualColor();
        }

        /// <summary>
        /// Knockback is applied first, then the phase is recomputed from normalized health, and
        /// only a change triggers ApplyPhase with effects.
        /// </summary>
        private void OnHealthChanged(EnemyHealth changedHealth, int _, int __)
        {
            ApplyDamageKnockbackFromTarget();

            int nextPhase = GetPhase(changedHealth.NormalizedHealth);

            if (nextPhase != currentPhase)
            {
                ApplyPhase(nextPhase, true);
            }
        }

        /// <summary>
        /// Notifies the coordinator before tearing everything down, then plays the death trigger
        /// and removes the runtime boss bar.
        /// </summary>
        private void OnDied(EnemyHealth _)
        {
            if (groupModeEnabled) EnemyShadowDuelistSquadCoordinator.NotifyDied(this);

            StopAllRoutinesAndHitboxes();
            StopDamageKnockback();
            RestoreHurtbox();
            TriggerAnimator(deathTriggerHash);

            if (bossHealthBar != null)
            {
                Destroy(bossHealthBar.transform.root.gameObject);
            }
        }

        /// <summary>
        /// The thresholds are inclusive: exactly 0.33 is phase three and exactly 0.66 is phase two.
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

        /// <summary>
        /// The phase is clamped to 1–3. A phase change also recolors the sprite, may apply phase
        /// three aggression, and sets the state to PhaseShift until FixedUpdate overwrites it.
        /// </summary>
        private void ApplyPhase(int phase, bool playFeedback)
        {
            shadowState = ShadowState.PhaseShift;
            currentPhase = Mathf.Clamp(phase, 1, 3);
            RestoreVisualColor();
            ApplyPhaseThreeAggression();

            if (playFeedback)
            {
                SpawnAttachedVfx(phaseChangeVfxPrefab, transform, phaseChangeVfxLifetime);
                CombatImpactFeedback.Raise(TopDown.Combat.ShakeAction.EnemyPhaseChange, new CombatImpactFeedback.Request(0.02f, 0.35f, 0.1f, 0.07f));
            }
        }

        // Presion sostenida de fase 3: mas specials y slash con menos cooldown. Los cooldowns de
        // especiales se miden en segundos, asi que se escalan una sola vez al entrar en la fase.
        private void ApplyPhaseThreeAggression()
        {
            // Applied once per component. With the defaults the special cooldown goes 6 → 3.9 s,
            // the special chance rises to 0.7, the slash cooldown goes 0.95 → 0.76 s and the
            // recovery 0.16 → 0.128 s. Dropping back below phase three keeps these values.
            if (currentPhase < 3 || phase3AggressionApplied)
            {
                return;
            }

            phase3AggressionApplied = true;
            specialAttackCooldown *= phase3SpecialCooldownMultiplier;
            specialAttackChance = Mathf.Max(specialAttackChance, phase3SpecialChance);
            slashCooldown *= phase3SlashCooldownMultiplier;
            postSlashRecovery *= phase3SlashCooldownMultiplier;
        }

        /// <summary>
        /// 72% away from the target and 28% sideways toward preferredSideSign, then normalized. It
        /// expects targetTransform to be set.
        /// </summary>
        private Vector2 GetDodgeDirection()
        {
            Vector2 awayFromTarget = (Vector2)(transform.position - targetTransform.position);
            if (Mathf.Approximately(awayFromTarget.sqrMagnitude, 0f))
            {
                awayFromTarget = -lastFacingDirection;
            }

            Vector2 strafeDirection = new Vector2(-awayFromTarget.y, awayFromTarget.x).normalized * preferredSideSign;
            return (awayFromTarget.normalized * 0.72f + strafeDirection * 0.28f).normalized;
        }

        /// <summary>
        /// Measured from the rigidbody position. With no target, or when sitting on it, it falls
        /// back to the last facing direction.
        /// </summary>
        private Vector2 GetDirectionToTarget()
        {
            if (targetTransform == null)
            {
                return lastFacingDirection;
            }

            Vector2 direction = ((Vector2)targetTransform.position - cachedRigidbody2D.position).normalized;
            return Mathf.Approximately(direction.sqrMagnitude, 0f) ? lastFacingDirection : direction;
        }

        /// <summary>
        /// float.MaxValue with no target, so every range check behaves as if the target were far
        /// away.
        /// </summary>
        private float GetTargetDistance()
        {
            if (targetTransform == null)
            {
                return float.MaxValue;
            }

            return Vector2.Distance(cachedRigidbody2D.position, targetTransform.position);
        }

        public bool TryGetTargetPosition(out Vector2 targetPosition)
        {
            EnsureTargetReference();

            if (targetTransform == null)
            {
                targetPosition = Vector2.zero;
                return false;
            }

            targetPosition = targetTransform.position;
            return true;
        }

        /// <summary>
        /// Losing the active role drops any engagement claim immediately, and
        /// HasClaimedSquadEngagement keeps it false while waiting.
        /// </summary>
        public void SetSquadRole(bool activeFighter)
        {
            isSquadActiveFighter = activeFighter;

            if (!activeFighter)
            {
                hasClaimedSquadEngagement = false;
            }
        }

        /// <summary>
        /// Any ongoing action, vulnerability, live hitbox or open parry window counts as engaged.
        /// Otherwise distance decides, using separate claim and release distances so the claim does
        /// not flicker at the edge.
        /// </summary>
        private void UpdateSquadEngagementClaim()
        {
            if (!groupModeEnabled || !isSquadActiveFighter || !IsAlive)
            {
                hasClaimedSquadEngagement = false;
                return;
            }

            if (isBusy || vulnerableRoutine != null || currentHitbox != null || isParryWindowActive)
            {
                hasClaimedSquadEngagement = true;
                return;
            }

            EnsureTargetReference();

            if (targetTransform == null || cachedRigidbody2D == null)
            {
                hasClaimedSquadEngagement = false;
                return;
            }

            float distance = GetTargetDistance();
            // The claim distance is never smaller than the active comfort band's outer edge, so an
            // active fighter holding its distance can always claim.
            float claimDistance = Mathf.Max(activePreferredDistance + distanceTolerance, squadEngagementClaimDistance);

            if (!hasClaimedSquadEngagement && distance <= claimDistance)
            {
                hasClaimedSquadEngagement = true;
                return;
            }

            float releaseDistance = Mathf.Max(claimDistance + 0.1f, squadEngagementReleaseDistance);

            if (hasClaimedSquadEngagement && distance > releaseDistance)
            {
                hasClaimedSquadEngagement = false;
            }
        }

        /// <summary>
        /// A zero direction clears the slot. Otherwise the direction is normalized and a negative
        /// ring index becomes 0.
        /// </summary>
        public void SetSquadFormationSlot(Vector2 slotDirection, int ringIndex)
        {
            if (Mathf.Approximately(slotDirection.sqrMagnitude, 0f))
            {
                ClearSquadFormationSlot();
                return;
            }

            hasSquadFormationSlot = true;
            squadFormationSlotDirection = slotDirection.normalized;
            squadFormationRingIndex = Mathf.Max(0, ringIndex);
        }

        public void ClearSquadFormationSlot()
        {
            hasSquadFormationSlot = false;
            squadFormationSlotDirection = Vector2.zero;
            squadFormationRingIndex = 0;
        }

        public bool TryGetSquadFormationSlot(out Vector2 slotDirection, out int ringIndex)
        {
            slotDirection = squadFormationSlotDirection;
            ringIndex = squadFormationRingIndex;
            return hasSquadFormationSlot;
        }

        private void EnsureTargetReference()
        {
            if (targetTransform != null)
            {
                return;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);

            if (playerObject != null)
            {
                targetTransform = playerObject.transform;
            }
        }

        /// <summary>
        /// The facing is only replaced by a non-zero direction, but the animator direction floats
        /// are written on every call.
        /// </summary>
        private void UpdateFacing(Vector2 direction)
        {
            if (!Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                lastFacingDirection = direction.normalized;
            }

            SetAnimatorFloat(moveXHash, lastFacingDirection.x);
            SetAnimatorFloat(moveYHash, lastFacingDirection.y);
        }

        /// <summary>
        /// Running is reported only while moving. Speed is damped over speedDampTime per frame.
        /// </summary>
        private void UpdateMovementAnimation(bool isMoving, float normalizedSpeed, bool isRunning)
        {
            SetAnimatorBool(movingHash, isMoving);
            SetAnimatorBool(runningHash, isMoving && isRunning);

            if (animator != null && HasAnimatorParameter(speedHash))
            {
                animator.SetFloat(speedHash, normalizedSpeed, speedDampTime, Time.deltaTime);
            }
        }

        /// <summary>
        /// Only box, capsule and circle hurtboxes are resized; other collider types are left alone.
        /// The offset is reset to the cached value in both states.
        /// </summary>
        private void SetDodgeHurtboxState(bool enabled)
        {
            if (hurtboxCollider == null)
            {
                return;
            }

            if (hurtboxCollider is BoxCollider2D boxCollider)
            {
                boxCollider.size = enabled ? originalHurtboxSize * hurtboxScaleDuringDodge : originalHurtboxSize;
                boxCollider.offset = originalHurtboxOffset;
                return;
            }

            if (hurtboxCollider is CapsuleCollider2D capsuleCollider)
            {
                capsuleCollider.size = enabled ? originalHurtboxSize * hurtboxScaleDuringDodge : originalHurtboxSize;
                capsuleCollider.offset = originalHurtboxOffset;
                return;
            }

            if (hurtboxCollider is CircleCollider2D circleCollider)
            {
                circleCollider.radius = enabled ? originalHurtboxRadius * hurtboxScaleDuringDodge : originalHurtboxRadius;
                circleCollider.offset = originalHurtboxOffset;
            }
        }

        private void RestoreHurtbox()
        {
            SetDodgeHurtboxState(false);
        }

        /// <summary>
        /// Caches the unscaled shape once in Awake, so each dodge shrink is computed from the
        /// original size and the shrinks never compound.
        /// </summary>
        private void CacheHurtboxDefaults()
        {
            if (hurtboxCollider is BoxCollider2D boxCollider)
            {
                originalHurtboxSize = boxCollider.size;
                originalHurtboxOffset = boxCollider.offset;
                return;
            }

            if (hurtboxCollider is CapsuleCollider2D capsuleCollider)
            {
                originalHurtboxSize = capsuleCollider.size;
                originalHurtboxOffset = capsuleCollider.offset;
                return;
            }

            if (hurtboxCollider is CircleCollider2D circleCollider)
            {
                originalHurtboxRadius = circleCollider.radius;
                originalHurtboxOffset = circleCollider.offset;
            }
        }

        private void RestoreVisualColor()
        {
            if (visualRenderer != null)
            {
                visualRenderer.color = GetPhaseColor();
            }
        }

        private Color GetPhaseColor()
        {
            switch (currentPhase)
            {
                case 2:
                    return phaseTwoColor;
                case 3:
                    return phaseThreeColor;
                default:
                    return phaseOneColor;
            }
        }

        /// <summary>
        /// Phase three tells use the phase three color; earlier phases use the vulnerable flash
        /// color.
        /// </summary>
        private Color GetTellColor()
        {
            return currentPhase == 3 ? phaseThreeColor : vulnerableFlashColor;
        }

        private void SpawnVfx(GameObject prefab, Vector3 position, float lifetime)
        {
            if (prefab == null)
            {
                return;
            }

            GameObject vfx = Instantiate(prefab, position, Quaternion.identity);
            Destroy(vfx, lifetime);
        }

        /// <summary>
        /// The spawned vfx follows the given transform for its lifetime through
        /// FollowTransformLifetime, which is added when the prefab lacks it.
        /// </summary>
        private void SpawnAttachedVfx(GameObject prefab, Transform followTarget, float lifetime)
        {
            if (prefab == null || followTarget == null)
            {
                return;
            }

            GameObject vfx = Instantiate(prefab, followTarget.position, Quaternion.identity);

            if (!vfx.TryGetComponent<FollowTransformLifetime>(out FollowTransformLifetime followLifetime))
            {
                followLifetime = vfx.AddComponent<FollowTransformLifetime>();
            }

            followLifetime.Initialize(followTarget, Vector3.zero, lifetime);
        }

        /// <summary>
        /// Stops the pending window close, then unsubscribes, ends the window and destroys the live
        /// hitbox immediately rather than waiting for its timed destruction.
        /// </summary>
        private void StopAndCleanupHitbox()
        {
            if (hitboxCloseRoutine != null)
            {
                StopCoroutine(hitboxCloseRoutine);
                hitboxCloseRoutine = null;
            }

            if (currentHitbox != null)
            {
                currentHitbox.Parried -= OnSlashParried;
                currentHitbox.Clashed -= OnSlashClashed;
                currentHitbox.EndWindow();
                Destroy(currentHitbox.gameObject);
                currentHitbox = null;
            }
        }

        /// <summary>
        /// Stops every coroutine handle this class tracks, brain included, restores visuals,
        /// removes both hitbox kinds, restores player collision and resets the busy and parry
        /// flags. The counter knockback and tell-independent move coroutines are not in this list.
        /// </summary>
        private void StopAllRoutinesAndHitboxes()
        {
            specialAttackAfterImage?.SetEmitting(false);
            ReleaseIaidoAnimationFrame();

            if (brainRoutine != null)
            {
                StopCoroutine(brainRoutine);
                brainRoutine = null;
            }

            if (actionRoutine != null)
            {
                StopCoroutine(actionRoutine);
                actionRoutine = null;
            }

            if (vulnerableRoutine != null)
            {
                StopCoroutine(vulnerableRoutine);
                vulnerableRoutine = null;
            }

            ClearSpriteHitFlash();
            RestoreVisualColor();

            StopAndCleanupHitbox();
            CleanupUnblockableHitbox(perilousHitbox);
            EndIaidoPassThrough();
            StopTellPulse();
            isBusy = false;
            isParryWindowActive = false;
            // Zeroing the stamp ends any parry grace right away, so a disabled or dead duelist no
            // longer reports blocking.
            parryDamageBlockUntil = 0f;
            reactiveParryInProgress = false;
        }

        /// <summary>
        /// Each setter checks both the animator and the cached parameter set, so a missing
        /// parameter is skipped instead of reaching the animator.
        /// </summary>
        private void TriggerAnimator(int triggerHash)
        {
            if (animator != null && HasAnimatorParameter(triggerHash))
            {
                animator.SetTrigger(triggerHash);
            }
        }

        private void SetAnimatorFloat(int parameterHash, float value)
        {
            if (animator != null && HasAnimatorParameter(parameterHash))
            {
                animator.SetFloat(parameterHash, value);
            }
        }

        private void SetAnimatorInteger(int parameterHash, int value)
        {
            if (animator != null && HasAnimatorParameter(parameterHash))
            {
                animator.SetInteger(parameterHash, value);
            }
        }

        private void SetAnimatorBool(int parameterHash, bool value)
        {
            if (animator != null && HasAnimatorParameter(parameterHash))
            {
                animator.SetBool(parameterHash, value);
            }
        }

        private bool HasAnimatorParameter(int parameterHash)
        {
            return parameterHash != -1 && animatorParameterHashes.Contains(parameterHash);
        }

        /// <summary>
        /// Hashes every configured name, then records which hashes the controller defines. Without
        /// an animator the set stays empty and every setter does nothing.
        /// </summary>
        private void CacheAnimatorParameters()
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

        private static int StringToHashOrNegative(string parameterName)
        {
            // A blank name becomes -1, which HasAnimatorParameter rejects. A real StringToHash value
            // may be negative too, so only -1 marks a missing name.
            return string.IsNullOrWhiteSpace(parameterName) ? -1 : Animator.StringToHash(parameterName);
        }

        /// <summary>
        /// Picks the lowest set bit: a mask with layers 8 and 10 returns 8. An empty mask returns
        /// the fallback layer.
        /// </summary>
        private static int GetLayerFromMask(LayerMask layerMask, int fallbackLayer)
        {
            int mask = layerMask.value;

            if (mask == 0)
            {
                return fallbackLayer;
            }

            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    return i;
                }
            }

            return fallbackLayer;
        }

        /// <summary>
        /// Looks on the collider, then on its attached rigidbody's object, then up the parent
        /// chain, returning the first match.
        /// </summary>
        private static bool TryGetParryableProjectile(Collider2D hitCollider, out IParryableProjectile projectile)
        {
            if (hitCollider.TryGetComponent(out projectile))
            {
                return true;
            }

            Rigidbody2D attachedRigidbody = hitCollider.attachedRigidbody;
            if (attachedRigidbody != null && attachedRigidbody.TryGetComponent(out projectile))
            {
                return true;
            }

            projectile = hitCollider.GetComponentInParent<IParryableProjectile>();
            return projectile != null;
        }

        private static bool TryGetParryableAttack(Collider2D hitCollider, out IParryableAttack attack)
        {
            if (hitCollider.TryGetComponent(out attack))
            {
                return true;
            }

            Rigidbody2D attachedRigidbody = hitCollider.attachedRigidbody;
            if (attachedRigidbody != null && attachedRigidbody.TryGetComponent(out attack))
            {
                return true;
            }

            attack = hitCollider.GetComponentInParent<IParryableAttack>();
            return attack != null;
        }

        /// <summary>
        /// The brain's coarse mode. Measure and Pressure come from distance, Evade and CommitAttack
        /// from action routines, Vulnerable from VulnerableRoutine and PhaseShift from ApplyPhase.
        /// </summary>
        private enum ShadowState
        {
            Measure,
            Pressure,
            Evade,
            CommitAttack,
            Recover,
            Vulnerable,
            PhaseShift
        }

        /// <summary>
        /// Each kind is its own bit, so enabledSpecials can hold any combination and
        /// IsSpecialEnabled tests them with a bitwise and.
        /// </summary>
        [System.Flags]
        private enum SpecialAttackKind
        {
            None = 0,
            PerilousLunge = 1 << 0,
            IaidoDashThrough = 1 << 1,
            Flurry = 1 << 2,
            ShurikenVolley = 1 << 3,
            EvasiveVolley = 1 << 4
        }
    }
}
