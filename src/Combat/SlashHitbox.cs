/*
 * Turns a trigger collider into a damage window that lasts for one slash. BeginWindow arms it with
 * a layer mask, a direction, a clash team and an owner root. EndWindow, a parry or a weapon clash
 * disarms it. While the window is armed, contacts arrive from OnTriggerEnter2D and from a sweep
 * that runs each physics step in FixedUpdate, and both paths feed ProcessHit. ProcessHit first
 * tries to turn a contact into a weapon clash with another armed attack, then into a parry, and
 * only after that into a slash hit or damage. It records collider, target and root identities so
 * the same target is not hit twice in one window, and armed instances are kept in a shared static
 * list and registered with WeaponClashGuard.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TopDown.Audio;
using TopDown.Core;
using TopDown.Enemies;

namespace TopDown.Combat
{
    /// <summary>
    /// Ventana de daño del slash. Debe vivir en el prefab de ataque del enemigo o del jugador.
    /// Daña solo lo que entra mientras la ventana está activa y solo **una vez por objetivo** (HashSet por slash).
    /// </summary>
    [RequireComponent(typeof(Collider2D), typeof(Rigidbody2D))]
    public class SlashHitbox : MonoBehaviour, IParryableAttack, IWeaponClashable
    {
        /// <summary>
        /// BeginWindow overwrites this through ResolveHitLayers, so the inspector value only lasts
        /// until the first window opens. It gates ProcessHit and feeds the damage sweep filter.
        /// </summary>
        [SerializeField] private LayerMask enemyLayers;
        [SerializeField] private GameObject impactVfxPrefab;
        /// <summary>
        /// Also serves as the fallback lifetime when a custom impact VFX reports a lifetime of zero
        /// or less.
        /// </summary>
        [SerializeField] private float impactVfxLifetime = 0.35f;
        [SerializeField] private bool emitFeedbackOnHit = true;
        /// <summary>
        /// Hit-stop for ordinary hits. EmitFeedback sends 0 instead when the target implements
        /// ISlashAttackerKnockback.
        /// </summary>
        [SerializeField] private float hitStopDuration = 0.03f;
        [SerializeField] private float hitStopTimeScale = 0.08f;
        [SerializeField] private float shakeDuration = 0.08f;
        [SerializeField] private float shakeMagnitude = 0.08f;
        [Header("Audio")]
        [SerializeField] private AudioCue impactCue;
        [SerializeField] private AudioCue weaponClashCue;
        /// <summary>
        /// Team used by the two shorter BeginWindow overloads. The full overload takes the team
        /// from its caller.
        /// </summary>
        [SerializeField] private WeaponClashTeam defaultClashTeam;
        [Header("Weapon Clash")]
        [SerializeField] private bool enableWeaponClash = true;
        [SerializeField] private float clashHitStopDuration = 0.035f;
        [SerializeField] private float clashHitStopTimeScale = 0.08f;
        [SerializeField] private float clashShakeDuration = 0.12f;
        [SerializeField] private float clashShakeMagnitude = 0.12f;
        [SerializeField] private Color clashScreenFlashColor = new Color(0.85f, 0.95f, 1f, 1f);
        [SerializeField] private float clashScreenFlashDuration = 0.13f;
        [SerializeField] private float clashScreenFlashAlpha = 0.55f;
        /// <summary>
        /// Distance handed to WeaponClashGuard.TryFindOpponent when a contact on a hit layer is
        /// checked for a registered opposing attack.
        /// </summary>
        [SerializeField] private float registeredClashSearchDistance = 0.08f;
        [Header("Environment")]
        [Tooltip("Siempre incluye la layer Obstacle en la ventana de hit (props, pilares, árboles…).")]
        [SerializeField] private bool alwaysIncludeObstacleLayer = true;
        [Header("Debug Gizmo")]
        [SerializeField] private bool drawHitboxGizmoInPlayMode = true;
        [SerializeField] private Color activeGizmoColor = new Color(1f, 0.2f, 0.1f, 0.35f);
        [SerializeField] private Color inactiveGizmoColor = new Color(1f, 0.9f, 0.1f, 0.12f);

        /// <summary>
        /// Guard at collider level: a collider reported by both the trigger and the sweep in one
        /// window gets past the early checks of ProcessHit only once.
        /// </summary>
        private readonly HashSet<Collider2D> alreadyHit = new HashSet<Collider2D>();
        /// <summary>
        /// Guard at target level, keyed by GetStableTargetId. Two colliders that resolve to the
        /// same component or root therefore produce a single hit.
        /// </summary>
        private readonly HashSet<EntityId> alreadyHitTargetIds = new HashSet<EntityId>();
        /// <summary>
        /// Roots already struck in this window. CanClashWith reads these on both sides, so a slash
        /// that already landed on a body cannot then clash with that body's weapon.
        /// </summary>
        private readonly HashSet<EntityId> alreadyHitRootIds = new HashSet<EntityId>();
        /// <summary>
        /// Fixed buffer for the overlap scan in TryResolveCurrentWeaponClash. Overlaps beyond 12
        /// are not reported.
        /// </summary>
        private readonly Collider2D[] clashOverlapResults = new Collider2D[12];
        /// <summary>
        /// Sweep buffer. Collider2D.Cast writes at most 8 hits per physics step into it.
        /// </summary>
        private readonly RaycastHit2D[] sweepResults = new RaycastHit2D[8];
        /// <summary>
        /// Built once in Awake with no layer mask and triggers included, so the overlap scan sees
        /// attack hitboxes on any layer.
        /// </summary>
        private ContactFilter2D clashContactFilter;
        /// <summary>
        /// Rebuilt in each BeginWindow from the resolved hit layers, so the sweep and the trigger
        /// layer test agree.
        /// </summary>
        private ContactFilter2D damageSweepFilter;
        /// <summary>
        /// Always a unit vector, or Vector2.down when the caller passes a zero direction.
        /// </summary>
        private Vector2 slashDirection = Vector2.down;
        /// <summary>
        /// Position at the previous physics step. It is valid only while hasSweepPosition is true,
        /// so the first step after a window opens only records a start point.
        /// </summary>
        private Vector2 lastSweepPosition;
        private bool hasSweepPosition;
        /// <summary>
        /// A move shorter than this in one step is not swept, and only the trigger reports contacts
        /// for it.
        /// </summary>
        private const float MinSweepDistance = 0.02f;
        /// <summary>
        /// Shared by all instances. int.MinValue means the layer has not been looked up yet, which
        /// keeps a missing layer's -1 result distinct from that state so it is cached too.
        /// </summary>
        private static int cachedObstacleLayer = int.MinValue;

        private Collider2D triggerCollider;

        private Rigidbody2D triggerRigidbody;
        /// <summary>
        /// Raised by Parry after the window has closed, carrying the direction the parry came from.
        /// </summary>
        public event Action<Vector2> Parried;
        /// <summary>
        /// Raised once per resolved clash, carrying the unit direction in which this attacker
        /// should be pushed.
        /// </summary>
        public event Action<Vector2> Clashed;
        /// <summary>
        /// Owner root for the current window. ClashRoot falls back to transform.root whenever this
        /// is null.
        /// </summary>
        private Transform clashRoot;
        private WeaponClashTeam clashTeam;
        private bool isActiveWindow;
        /// <summary>
        /// Set when a clash resolves. EndWindow does not clear it, so CanWeaponClash stays false
        /// until the next BeginWindow.
        /// </summary>
        private bool hasResolvedClash;
        /// <summary>
        /// Limits the attacker pushback from ISlashAttackerKnockback targets to once per window.
        /// </summary>
        private bool hasAppliedPropKnockback;
        /// <summary>
        /// Shared across every instance. Entries are added in BeginWindow and removed on EndWindow,
        /// disable or destroy.
        /// </summary>
        private static readonly List<SlashHitbox> activeHitboxes = new List<SlashHitbox>();

        /// <summary>
        /// All three conditions must hold: clashes disabled, a closed window or a clash already
        /// resolved each block any new clash.
        /// </summary>
        public bool CanWeaponClash => enableWeaponClash && isActiveWindow && !hasResolvedClash;

        public WeaponClashTeam ClashTeam => clashTeam;

        public Transform ClashRoot => clashRoot != null ? clashRoot : transform.root;

        public Collider2D ClashCollider => triggerCollider;

        public Vector2 ClashDirection => slashDirection;

        public bool IsActiveWindow => isActiveWindow;

        public static IReadOnlyList<SlashHitbox> ActiveHitboxes => activeHitboxes;

        /// <summary>
        /// Disabling mid-window removes the hitbox from the shared list and from the guard, but
        /// leaves isActiveWindow unchanged.
        /// </summary>
        private void OnDisable()
        {
            activeHitboxes.Remove(this);
            WeaponClashGuard.Unregister(this);
        }

        /// <summary>
        /// Repeats the OnDisable cleanup. List.Remove does nothing when the entry is already gone.
        /// </summary>
        private void OnDestroy()
        {
            activeHitboxes.Remove(this);
            WeaponClashGuard.Unregister(this);
        }

        /// <summary>
        /// Configures the required components and leaves the collider disabled until BeginWindow.
        /// Without a collider it logs an error and returns before touching the rigidbody.
        /// </summary>
        private void Awake()
        {
            if (!TryGetComponent(out triggerCollider))
            {
                UnityEngine.Debug.LogError("SlashHitbox requires a Collider2D.", this);
                return;
            }

            // Making the collider a trigger means contacts arrive through OnTriggerEnter2D rather
            // than as collisions.
            triggerCollider.isTrigger = true;
            triggerCollider.enabled = false;

            if (!TryGetComponent(out triggerRigidbody))
            {
                // Adds a body at runtime if the object has none.
                triggerRigidbody = gameObject.AddComponent<Rigidbody2D>();
            }

            // A kinematic body with no gravity follows its transform instead of being moved by
            // physics, while still letting the trigger report contacts.
            triggerRigidbody.bodyType = RigidbodyType2D.Kinematic;
            triggerRigidbody.gravityScale = 0f;
            triggerRigidbody.simulated = true;
            clashContactFilter = new ContactFilter2D
            {
                useLayerMask = false,
                useDepth = false,
                useTriggers = true
            };
        }

        /// <summary>
        /// Activa la ventana de daño.
        /// </summary>
        public void BeginWindow(LayerMask layerMask)
        {
            // Uses the transform's right axis as the slash direction.
            BeginWindow(layerMask, transform.right);
        }

        public void BeginWindow(LayerMask layerMask, Vector2 direction)
        {
            // Uses defaultClashTeam and the hierarchy root as the owner.
            BeginWindow(layerMask, direction, defaultClashTeam, transform.root);
        }

        /// <summary>
        /// Resets every per-slash set and flag, builds the sweep filter, then enables the collider
        /// and registers the hitbox. Calling this on a window that is already open starts a fresh
        /// one, so targets already struck can be hit again.
        /// </summary>
        public void BeginWindow(LayerMask layerMask, Vector2 direction, WeaponClashTeam team, Transform ownerRoot)
        {
            enemyLayers = ResolveHitLayers(layerMask);
            // Example: a direction of (3,4) becomes (0.6,0.8), and (0,0) becomes Vector2.down.
            slashDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            clashTeam = team;
            clashRoot = ownerRoot != null ? ownerRoot : transform.root;
            alreadyHit.Clear();
            alreadyHitTargetIds.Clear();
            alreadyHitRootIds.Clear();
            hasResolvedClash = false;
            hasAppliedPropKnockback = false;
            isActiveWindow = true;
            // Forces the next FixedUpdate to record a start position instead of sweeping from
            // where the last window ended.
            hasSweepPosition = false;
            damageSweepFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = enemyLayers,
                useTriggers = true,
                useDepth = false
            };

            if (triggerCollider != null)
            {
                triggerCollider.enabled = true;
            }

            // The guard keeps a reopened window from adding a second entry to the shared list.
            if (!activeHitboxes.Contains(this))
            {
                activeHitboxes.Add(this);
            }

            WeaponClashGuard.Register(this);
        }

        /// <summary>
        /// Cierra la ventana e impide más hits en este slash.
        /// </summary>
        public void EndWindow()
        {
            // Closes the window and clears the hit sets. hasResolvedClash is kept, so a slash that
            // clashed stays unable to clash until it is reopened.
            activeHitboxes.Remove(this);
            WeaponClashGuard.Unregister(this);
            isActiveWindow = false;
            alreadyHit.Clear();
            alreadyHitTargetIds.Clear();
            alreadyHitRootIds.Clear();
            if (triggerCollider != null)
            {
                triggerCollider.enabled = false;
            }
        }

        /// <summary>
        /// A parry on a window that is already closed does nothing, so a second parry in the same
        /// step raises no second event.
        /// </summary>
        public void Parry(Vector2 direction)
        {
            if (!isActiveWindow)
            {
                return;
            }

            // Un parry corta la ventana entera: cartucho de un golpe, sin segundo hit colateral.
            EndWindow();
            // Raised after EndWindow, so listeners already see the window as closed.
            Parried?.Invoke(direction);
        }

        /// <summary>
        /// Covers ground the trigger could skip between physics steps. The collider is cast from
        /// its current position back toward where it was on the previous step, and each hit goes
        /// through ProcessHit like a trigger contact.
        /// </summary>
        private void FixedUpdate()
        {
            if (!isActiveWindow || triggerCollider == null || !triggerCollider.enabled)
            {
                hasSweepPosition = false;
                return;
            }

            Vector2 currentPosition = transform.position;
            if (!hasSweepPosition)
            {
                lastSweepPosition = currentPosition;
                hasSweepPosition = true;
                return;
            }

            // Example: previous position (0,0) and current (0.3,0) give a delta of (0.3,0), a
            // distance of 0.3 and a cast of 0.3 units in direction (-1,0).
            Vector2 sweepDelta = currentPosition - lastSweepPosition;
            lastSweepPosition = currentPosition;

            float distance = sweepDelta.magnitude;
            // The position has already been updated above, so a series of short moves never adds
            // up to a later sweep.
            if (distance < MinSweepDistance)
            {
                return;
            }

            int hitCount = triggerCollider.Cast(
                -sweepDelta / distance,
                damageSweepFilter,
                sweepResults,
                distance
            );

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D sweepHit = sweepResults[i].collider;
                if (sweepHit != null)
                {
                    ProcessHit(sweepHit);
                }
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            ProcessHit(other);
        }

        /// <summary>
        /// The order of checks matters. Clash checks run before the layer test, so a weapon on any
        /// layer can clash. The collider guard runs only after the clash and layer checks, so
        /// contacts rejected there are not recorded. Parries are checked before damage, so a
        /// parrying player or duelist takes no hit.
        /// </summary>
        private void ProcessHit(Collider2D other)
        {
            if (!isActiveWindow)
            {
                return;
            }

            // Closest point on the other collider to this hitbox's pivot. It positions the VFX and
            // audio and is passed to the hit callbacks.
            Vector2 hitPoint = other.ClosestPoint(transform.position);
            if (TryResolveWeaponClash(other, hitPoint))
            {
                return;
            }

            // Also checks every collider currently overlapping this hitbox, so a clash is found
            // even when the reported contact is a body rather than the opposing weapon.
            if (TryResolveCurrentWeaponClash(hitPoint))
            {
                return;
            }

            // Bit test against the resolved mask. Example: a collider on layer 8 needs bit 256 set
            // in enemyLayers.
            if ((1 << other.gameObject.layer & enemyLayers.value) == 0)
            {
                return;
            }

            // For a body on a hit layer, asks the guard for a registered opposing attack nearby,
            // preferring the one owned by that body's root.
            if (TryResolveRegisteredWeaponClash(other.transform.root, hitPoint))
            {
                return;
            }

            // Only the first arrival of this collider in the window gets further. Later trigger or
            // sweep reports for it stop here.
            if (!alreadyHit.Add(other))
            {
                return;
            }

            if (TryParryWithPlayer(other))
            {
                SpawnImpactVfx(hitPoint);
                EmitFeedback();
                return;
            }

            // TryParryIncomingSlash decides whether this enemy parries. A true result means the
            // slash was consumed and deals no damage.
            if (TryParryWithShadowDuelist(other, hitPoint))
            {
                SpawnImpactVfx(hitPoint);
                EmitFeedback();
                return;
            }

            if (TryGetSlashHittable(other, out ISlashHittable slashHittable))
            {
                // Stops here when another collider of the same target was already hit in this
                // window.
                if (!alreadyHitTargetIds.Add(GetStableTargetId(slashHittable, other)))
                {
                    return;
                }

                // Marks the root so CanClashWith refuses, for the rest of the window, a clash with
                // this body's weapon.
                RememberHitRoot(other.transform.root);
                slashHittable.OnSlashHit(slashDirection, hitPoint);
                if (slashHittable.ShouldEmitSlashFeedback)
                {
                    // Defaults, overridden per target when it implements
                    // ISlashImpactCustomization. Each override applies only when its Try method
                    // returns true.
                    GameObject vfxPrefab = impactVfxPrefab;
                    float vfxLifetime = impactVfxLifetime;
                    AudioCue feedbackImpactCue = impactCue;
                    if (slashHittable is ISlashImpactCustomization impactCustomization)
                    {
                        if (impactCustomization.TryGetImpactVfx(out GameObject customVfx, out float customLifetime))
                        {
                            vfxPrefab = customVfx;
                            vfxLifetime = customLifetime;
                        }

                        if (impactCustomization.TryGetImpactCue(out AudioCue customCue))
                        {
                            feedbackImpactCue = customCue;
                        }
                    }

                    SpawnImpactVfx(hitPoint, vfxPrefab, vfxLifetime);
                    // Targets that push the attacker back still get shake, but the hit-stop
                    // duration is sent as zero.
                    bool includeHitStop = !(slashHittable is ISlashAttackerKnockback);
                    EmitFeedback(includeHitStop);
                    GameAudio.PlaySfx(feedbackImpactCue, hitPoint);
                }
                // The first pushing target in a window pushes the attacker opposite the slash.
                // Later ones in the same window do not.
                if (!hasAppliedPropKnockback && slashHittable is ISlashAttackerKnockback knockbackAttacker)
                {
                    hasAppliedPropKnockback = true;
                    TryKnockbackAttacker(-slashDirection, knockbackAttacker.AttackerKnockbackDistance, knockbackAttacker.AttackerKnockbackDuration);
                }
                return;
            }

            if (TryGetDamageable(other, out IDamageable damageable))
            {
                if (!alreadyHitTargetIds.Add(GetStableTargetId(damageable, other)))
                {
                    return;
                }

                RememberHitRoot(other.transform.root);
                // The kill check is read before TakeHit, so it reflects the target as it was
                // before this hit.
                SamuraiSliceDeathEffect sliceEffect = GetSamuraiSliceEffect(other);
                bool shouldPlaySliceEffect = sliceEffect != null && WillHitKillTarget(damageable);
                // OneHitHealth also receives the owner root, EnemyHealth receives the direction,
                // and any other damageable gets the call with no arguments.
                if (damageable is OneHitHealth oneHitHealth)
                {
                    oneHitHealth.TakeHit(slashDirection, ClashRoot);
                }
                else if (damageable is EnemyHealth enemyHealth)
                {
                    enemyHealth.TakeHit(slashDirection);
                }
                else
                {
                    damageable.TakeHit();
                }
                if (shouldPlaySliceEffect)
                {
                    sliceEffect.TryPlay(slashDirection);
                }
                SpawnImpactVfx(hitPoint);
                EmitFeedback();
                GameAudio.PlaySfx(impactCue, hitPoint);
            }
        }

        /// <summary>
        /// Called by the opposing attack when it resolves a clash with this one. A zero direction
        /// falls back to -slashDirection, pushing the attacker back along its own slash.
        /// </summary>
        public void ResolveWeaponClash(Vector2 knockbackDirection)
        {
            if (!CanWeaponClash)
            {
                return;
            }

            // Set before EndWindow and the event, so CanWeaponClash stays false here after the
            // window closes.
            hasResolvedClash = true;
            EndWindow();
            Clashed?.Invoke(Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f)
                ? -slashDirection
                : knockbackDirection.normalized);
        }

        /// <summary>
        /// Only a player in the perfect-parry window turns the slash aside. When that happens the
        /// window closes, Parried fires, and the player's parry knockback is applied relative to
        /// this hitbox's position.
        /// </summary>
        private bool TryParryWithPlayer(Collider2D other)
        {
            PlayerParry playerParry = other.GetComponentInParent<PlayerParry>();
            if (playerParry == null || !playerParry.IsPerfectParryWindowActive)
            {
                return false;
            }

            // Points from the hitbox to the player. When both share a position, it falls back to
            // -slashDirection.
            Vector2 parryDirection = ((Vector2)other.transform.position - (Vector2)transform.position).normalized;
            if (Mathf.Approximately(parryDirection.sqrMagnitude, 0f))
            {
                parryDirection = -slashDirection;
            }

            Parry(parryDirection);
            playerParry.ApplySuccessfulParryKnockback(transform.position);
            return true;
        }

        private bool TryParryWithShadowDuelist(Collider2D other, Vector2 hitPoint)
        {
            EnemyShadowDuelist shadowDuelist = other.GetComponentInParent<EnemyShadowDuelist>();
            return shadowDuelist != null && shadowDuelist.TryParryIncomingSlash(this, slashDirection, hitPoint);
        }

        private void SpawnImpactVfx(Vector2 spawnPosition)
        {
            SpawnImpactVfx(spawnPosition, impactVfxPrefab, impactVfxLifetime);
        }

        private void SpawnImpactVfx(Vector2 spawnPosition, GameObject prefab, float lifetime)
        {
            if (prefab == null)
            {
                return;
            }

            GameObject instance = Instantiate(prefab, spawnPosition, Quaternion.identity);
            // A lifetime of zero or less uses impactVfxLifetime instead.
            Destroy(instance, lifetime > 0f ? lifetime : impactVfxLifetime);
        }

        /// <summary>
        /// Example: with includeHitStop false the request carries hit-stop 0 instead of 0.03, while
        /// the shake stays at 0.08 for 0.08.
        /// </summary>
        private void EmitFeedback(bool includeHitStop = true)
        {
            if (!emitFeedbackOnHit)
            {
                return;
            }

            CombatImpactFeedback.Raise(
                ShakeAction.PlayerSliceHit,
                new CombatImpactFeedback.Request(includeHitStop ? hitStopDuration : 0f, hitStopTimeScale, shakeDuration, shakeMagnitude)
            );
        }

        /// <summary>
        /// Direct clash with the attack that owns this contact. Every eligibility rule lives in
        /// CanClashWith.
        /// </summary>
        private bool TryResolveWeaponClash(Collider2D other, Vector2 hitPoint)
        {
            if (!CanWeaponClash || !TryGetWeaponClashable(other, out IWeaponClashable otherAttack) || !CanClashWith(otherAttack))
            {
                return false;
            }

            return ResolveWeaponClashAgainst(otherAttack, hitPoint);
        }

        /// <summary>
        /// Shared end point of all three clash paths. This side is marked resolved and closed
        /// before the opponent is told, so CanWeaponClash is already false here if the opponent's
        /// resolution reaches back. The two sides get opposite unit directions: this one moves away
        /// from the opponent's root, and the opponent gets the negation.
        /// </summary>
        private bool ResolveWeaponClashAgainst(IWeaponClashable otherAttack, Vector2 hitPoint)
        {
            if (!CanWeaponClash || !CanClashWith(otherAttack))
            {
                return false;
            }

            hasResolvedClash = true;
            Vector2 knockbackDirection = GetClashKnockbackDirection(otherAttack);
            // Passes both roots to the guard before either side's window is closed.
            WeaponClashGuard.Protect(ClashRoot, otherAttack.ClashRoot, 0.08f);
            EndWindow();
            otherAttack.ResolveWeaponClash(-knockbackDirection);
            Clashed?.Invoke(knockbackDirection);
            SpawnImpactVfx(hitPoint);
            EmitWeaponClashFeedback();
            GameAudio.PlaySfx(weaponClashCue, hitPoint);
            return true;
        }

        private bool TryResolveRegisteredWeaponClash(Transform preferredOpponentRoot, Vector2 hitPoint)
        {
            if (!WeaponClashGuard.TryFindOpponent(
                    this,
                    preferredOpponentRoot,
                    registeredClashSearchDistance,
                    out IWeaponClashable otherAttack))
            {
                return false;
            }

            return ResolveWeaponClashAgainst(otherAttack, hitPoint);
        }

        /// <summary>
        /// Catches clashes in which the reported contact is not the opposing weapon. It scans every
        /// trigger overlapping this collider and resolves the first one that qualifies.
        /// </summary>
        private bool TryResolveCurrentWeaponClash(Vector2 hitPoint)
        {
            if (!CanWeaponClash || triggerCollider == null)
            {
                return false;
            }

            int overlapCount = Physics2D.OverlapCollider(triggerCollider, clashContactFilter, clashOverlapResults);
            for (int i = 0; i < overlapCount; i++)
            {
                Collider2D other = clashOverlapResults[i];
                if (other != null && TryResolveWeaponClash(other, hitPoint))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rules, in order: the other must be a distinct attack that can clash; it must have a
        /// different owner root; neither side may have already hit the other's root in this window;
        /// and the teams must differ unless either is Neutral. Example: two Neutral attacks from
        /// different roots can clash, but two attacks of the same non-Neutral team cannot.
        /// </summary>
        private bool CanClashWith(IWeaponClashable otherAttack)
        {
            if (otherAttack == null || ReferenceEquals(otherAttack, this) || !otherAttack.CanWeaponClash)
            {
                return false;
            }

            Transform otherRoot = otherAttack.ClashRoot;
            if (otherRoot != null && ClashRoot != null && otherRoot == ClashRoot)
            {
                return false;
            }

            if (HasAlreadyHitTargetRoot(otherRoot) ||
                otherAttack is SlashHitbox otherSlashHitbox && otherSlashHitbox.HasAlreadyHitTargetRoot(ClashRoot))
            {
                return false;
            }

            return clashTeam == WeaponClashTeam.Neutral ||
                   otherAttack.ClashTeam == WeaponClashTeam.Neutral ||
                   clashTeam != otherAttack.ClashTeam;
        }

        /// <summary>
        /// Points from the opponent's root toward this root, normalized. Example: this root at
        /// (2,0) and the opponent at (0,0) give (1,0). Coincident roots fall back to
        /// -slashDirection, and a zero result there falls back to Vector2.left.
        /// </summary>
        private Vector2 GetClashKnockbackDirection(IWeaponClashable otherAttack)
        {
            Transform otherRoot = otherAttack.ClashRoot;
            Vector2 direction = otherRoot != null && ClashRoot != null
                ? (Vector2)(ClashRoot.position - otherRoot.position)
                : -slashDirection;

            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = -slashDirection;
            }

            return Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.left : direction.normalized;
        }

        private void EmitWeaponClashFeedback()
        {
            CombatImpactFeedback.Raise(
                ShakeAction.WeaponClash,
                new CombatImpactFeedback.Request(
                    clashHitStopDuration,
                    clashHitStopTimeScale,
                    clashShakeDuration,
                    clashShakeMagnitude,
                    clashScreenFlashDuration,
                    clashScreenFlashAlpha,
                    clashScreenFlashColor
                )
            );
        }

        /// <summary>
        /// Lookup order is the collider's own object, then its attached rigidbody's object, then
        /// its parents. TryGetSlashHittable and TryGetWeaponClashable follow the same order.
        /// </summary>
        private static SamuraiSliceDeathEffect GetSamuraiSliceEffect(Collider2D other)
        {
            if (other.TryGetComponent(out SamuraiSliceDeathEffect sliceEffect))
            {
                return sliceEffect;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out sliceEffect))
            {
                return sliceEffect;
            }

            return other.GetComponentInParent<SamuraiSliceDeathEffect>();
        }

        /// <summary>
        /// Does nothing for zero distance, zero duration or a missing root. The player is tried
        /// first, and the shadow duelist only when the root has no PlayerController. A root with
        /// neither component gets no push.
        /// </summary>
        private void TryKnockbackAttacker(Vector2 direction, float distance, float duration)
        {
            if (Mathf.Approximately(distance, 0f) || Mathf.Approximately(duration, 0f))
            {
                return;
            }

            Transform attacker = ClashRoot;
            if (attacker == null)
            {
                return;
            }

            Vector2 safeDirection = direction;

            if (Mathf.Approximately(safeDirection.sqrMagnitude, 0f))
            {
                safeDirection = -slashDirection;
            }

            if (Mathf.Approximately(safeDirection.sqrMagnitude, 0f))
            {
                return;
            }

            safeDirection.Normalize();

            if (attacker.TryGetComponent(out PlayerController player))
            {
                player.ApplyKnockback(safeDirection, distance, duration);
                return;
            }

            if (attacker.TryGetComponent(out EnemyShadowDuelist shadowDuelist))
            {
                shadowDuelist.ApplyPropImpactKnockback(safeDirection, distance, duration);
            }
        }

        /// <summary>
        /// Example: if Obstacle were layer 8, a mask of 1 would become 257. When the layer is
        /// undefined, NameToLayer gives -1 and the mask is returned unchanged.
        /// </summary>
        private LayerMask ResolveHitLayers(LayerMask layerMask)
        {
            if (!alwaysIncludeObstacleLayer)
            {
                return layerMask;
            }

            if (cachedObstacleLayer == int.MinValue)
            {
                cachedObstacleLayer = LayerMask.NameToLayer("Obstacle");
            }

            if (cachedObstacleLayer >= 0)
            {
                layerMask |= 1 << cachedObstacleLayer;
            }

            return layerMask;
        }

        private static bool TryGetSlashHittable(Collider2D other, out ISlashHittable slashHittable)
        {
            if (other.TryGetComponent(out slashHittable))
            {
                return true;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out slashHittable))
            {
                return true;
            }

            slashHittable = other.GetComponentInParent<ISlashHittable>();
            return slashHittable != null;
        }

        private static bool TryGetWeaponClashable(Collider2D other, out IWeaponClashable weaponClashable)
        {
            if (other.TryGetComponent(out weaponClashable))
            {
                return true;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out weaponClashable))
            {
                return true;
            }

            weaponClashable = other.GetComponentInParent<IWeaponClashable>();
            return weaponClashable != null;
        }

        /// <summary>
        /// Concrete types are tried first, in a fixed order, and any other enabled IDamageable
        /// comes last. The first match wins, so an object carrying EnemyHealth is treated as
        /// EnemyHealth even if it also holds another damageable.
        /// </summary>
        private static bool TryGetDamageable(Collider2D other, out IDamageable damageable)
        {
            damageable = null;

            if (TryGetEnabledDamageable<EnemyHealth>(other, out EnemyHealth enemyHealth))
            {
                damageable = enemyHealth;
                return true;
            }

            if (TryGetEnabledDamageable<OneHitHealth>(other, out OneHitHealth oneHitHealth))
            {
                damageable = oneHitHealth;
                return true;
            }

            if (TryGetEnabledDamageable<EnemySwordsmanDuelist>(other, out EnemySwordsmanDuelist duelist))
            {
                damageable = duelist;
                return true;
            }

            if (TryGetEnabledDamageable<EnemyTurretShooter>(other, out EnemyTurretShooter turretShooter))
            {
                damageable = turretShooter;
                return true;
            }

            return TryGetEnabledInterfaceDamageable(other, out damageable);
        }

        /// <summary>
        /// A Unity object uses its own id. Otherwise the id comes from the root of the attached
        /// rigidbody, then from the collider's root, and EntityId.None when no collider is given.
        /// </summary>
        private static EntityId GetStableTargetId(object target, Collider2D fallbackCollider)
        {
            if (target is UnityEngine.Object unityObject)
            {
                return unityObject.GetEntityId();
            }

            if (fallbackCollider != null && fallbackCollider.attachedRigidbody != null)
            {
                return fallbackCollider.attachedRigidbody.transform.root.GetEntityId();
            }

            if (fallbackCollider != null)
            {
                return fallbackCollider.transform.root.GetEntityId();
            }

            return EntityId.None;
        }

        /// <summary>
        /// Public so that an opposing SlashHitbox can query it from CanClashWith. The argument is
        /// reduced to its root before the lookup.
        /// </summary>
        public bool HasAlreadyHitTargetRoot(Transform targetRoot)
        {
            if (targetRoot == null)
            {
                return false;
            }

            return alreadyHitRootIds.Contains(targetRoot.root.GetEntityId());
        }

        private void RememberHitRoot(Transform targetRoot)
        {
            if (targetRoot != null)
            {
                alreadyHitRootIds.Add(targetRoot.root.GetEntityId());
            }
        }

        /// <summary>
        /// Each step accepts only an enabled component on an active object. A disabled match at one
        /// step falls through to the next.
        /// </summary>
        private static bool TryGetEnabledDamageable<T>(Collider2D other, out T damageable)
            where T : Behaviour, IDamageable
        {
            if (other.TryGetComponent(out damageable) && damageable.isActiveAndEnabled)
            {
                return true;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out damageable) && damageable.isActiveAndEnabled)
            {
                return true;
            }

            damageable = other.GetComponentInParent<T>();
            return damageable != null && damageable.isActiveAndEnabled;
        }

        private static bool TryGetEnabledInterfaceDamageable(Collider2D other, out IDamageable damageable)
        {
            if (other.TryGetComponent(out damageable) && IsDamageableActive(damageable))
            {
                return true;
            }

            Rigidbody2D attachedBody = other.attachedRigidbody;
            if (attachedBody != null && attachedBody.TryGetComponent(out damageable) && IsDamageableActive(damageable))
            {
                return true;
            }

            damageable = other.GetComponentInParent<IDamageable>();
            return damageable != null && IsDamageableActive(damageable);
        }

        /// <summary>
        /// Implementations that are not Behaviours always count as active.
        /// </summary>
        private static bool IsDamageableActive(IDamageable damageable)
        {
            return !(damageable is Behaviour behaviour) || behaviour.isActiveAndEnabled;
        }

        /// <summary>
        /// Decides whether the slice death effect plays. Unlisted types give false, and EnemyHealth
        /// must also be able to take damage right now.
        /// </summary>
        private static bool WillHitKillTarget(IDamageable damageable)
        {
            return damageable switch
            {
                OneHitHealth oneHitHealth => oneHitHealth.WillDieFromNextHit,
                EnemySwordsmanDuelist duelist => duelist.WillDieFromCurrentHit,
                EnemyHealth enemyHealth => enemyHealth.CanReceiveDamageNow && enemyHealth.WillDieFromNextHit,
                EnemyTurretShooter turretShooter => turretShooter.CanBeDestroyedByHit,
                _ => false
            };
        }

        /// <summary>
        /// Draws only in play mode: a translucent fill in the window colour, then an outline with
        /// the alpha raised 2.5 times. Example: the active alpha 0.35 becomes 0.875, and any alpha
        /// of 0.4 or more clamps to 1.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!drawHitboxGizmoInPlayMode || !Application.isPlaying)
            {
                return;
            }

            Collider2D colliderToDraw = triggerCollider;
            // Looks the collider up again when Awake has not cached one.
            if (colliderToDraw == null && !TryGetComponent(out colliderToDraw))
            {
                return;
            }

            Color color = isActiveWindow ? activeGizmoColor : inactiveGizmoColor;
            Gizmos.color = color;
            DrawColliderGizmo(colliderToDraw, true);

            color.a = Mathf.Clamp01(color.a * 2.5f);
            Gizmos.color = color;
            DrawColliderGizmo(colliderToDraw, false);
        }

        private void DrawColliderGizmo(Collider2D colliderToDraw, bool filled)
        {
            switch (colliderToDraw)
            {
                case BoxCollider2D boxCollider:
                    DrawBoxColliderGizmo(boxCollider, filled);
                    break;
                case CircleCollider2D circleCollider:
                    DrawCircleColliderGizmo(circleCollider, filled);
                    break;
                default:
                    DrawBoundsGizmo(colliderToDraw, filled);
                    break;
            }
        }

        /// <summary>
        /// Uses the transform matrix so the offset, size, rotation and scale match the box. It then
        /// restores the previous Gizmos matrix so later gizmo calls are unaffected.
        /// </summary>
        private void DrawBoxColliderGizmo(BoxCollider2D boxCollider, bool filled)
        {
            Matrix4x4 previousMatrix = Gizmos.matrix;
            Gizmos.matrix = transform.localToWorldMatrix;

            if (filled)
            {
                Gizmos.DrawCube(boxCollider.offset, boxCollider.size);
            }
            else
            {
                Gizmos.DrawWireCube(boxCollider.offset, boxCollider.size);
            }

            Gizmos.matrix = previousMatrix;
        }

        private void DrawCircleColliderGizmo(CircleCollider2D circleCollider, bool filled)
        {
            Vector3 center = transform.TransformPoint(circleCollider.offset);
            // Uses the larger of the two axis scales. Example: radius 0.5 with scale (2,1) draws a
            // radius of 1.
            float radius = circleCollider.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y);

            if (filled)
            {
                Gizmos.DrawSphere(center, radius);
            }
            else
            {
                Gizmos.DrawWireSphere(center, radius);
            }
        }

        /// <summary>
        /// Other shapes use their world-space, axis-aligned bounds, so rotated or irregular
        /// colliders are drawn larger than their real shape.
        /// </summary>
        private static void DrawBoundsGizmo(Collider2D colliderToDraw, bool filled)
        {
            if (filled)
            {
                Gizmos.DrawCube(colliderToDraw.bounds.center, colliderToDraw.bounds.size);
            }
            else
            {
                Gizmos.DrawWireCube(colliderToDraw.bounds.center, colliderToDraw.bounds.size);
            }
        }
    }
}
