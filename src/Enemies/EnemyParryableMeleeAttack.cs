/*
 * Drives an enemy's melee hitbox. BeginAttack enables the trigger collider and registers with
 * WeaponClashGuard, and EndAttack undoes both. When a collider on playerLayers enters during a
 * swing, the code first checks for a clash with an overlapping opposing weapon, then for a perfect
 * parry from PlayerParry, and only then deals damage to an IDamageable. Each of these outcomes
 * calls EndAttack, so later trigger entries in the same swing are ignored. A clash ends both
 * attacks and pushes them apart; the owner's Rigidbody2D is then moved back over several physics
 * steps by a coroutine that is stopped on disable or destroy.
 */
using System.Collections;
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Enemies
{
    [RequireComponent(typeof(Collider2D))]
    public class EnemyParryableMeleeAttack : MonoBehaviour, IParryableAttack, IWeaponClashable
    {
        [SerializeField] private EnemySwordsmanDuelist owner;
        [SerializeField] private LayerMask playerLayers;
        [Header("Weapon Clash")]
        [SerializeField] private bool enableWeaponClash = true;
        [SerializeField] private bool knockbackOwnerWhenClashed = true;
        [SerializeField] private float clashKnockbackDistance = 0.42f;
        [SerializeField] private float clashKnockbackDuration = 0.12f;
        [SerializeField] private AudioCue weaponClashCue;

        /// <summary>
        /// Buffer for OverlapCollider; overlaps beyond 12 are dropped and cannot clash.
        /// </summary>
        private readonly Collider2D[] clashOverlapResults = new Collider2D[12];
        private Collider2D attackCollider;
        /// <summary>
        /// Built in Awake with no layer mask and triggers included, so trigger hitboxes like this
        /// one are found on any layer.
        /// </summary>
        private ContactFilter2D clashContactFilter;
        private Coroutine clashKnockbackRoutine;
        private Rigidbody2D ownerRigidbody;
        private bool isActive;

        /// <summary>
        /// Clash eligibility lasts only while a swing is active, in addition to the inspector
        /// toggle.
        /// </summary>
        public bool CanWeaponClash => enableWeaponClash && isActive;
        public WeaponClashTeam ClashTeam => WeaponClashTeam.Enemy;

        /// <summary>
        /// Roots are compared so that weapons belonging to the same character never clash with each
        /// other.
        /// </summary>
        public Transform ClashRoot => owner != null ? owner.transform.root : transform.root;

        public Collider2D ClashCollider => attackCollider;
        /// <summary>
        /// The local right axis serves as the swing's facing, and several fallbacks push opposite
        /// to it.
        /// </summary>
        public Vector2 ClashDirection => transform.right;

        private void Awake()
        {
            if (!TryGetComponent(out attackCollider))
            {
                Debug.LogError("EnemyParryableMeleeAttack requires a Collider2D.", this);
                return;
            }

            // Forced to be a disabled trigger whatever the inspector says, so it only detects hits
            // between BeginAttack and EndAttack.
            attackCollider.isTrigger = true;
            attackCollider.enabled = false;

            if (owner == null)
                owner = GetComponentInParent<EnemySwordsmanDuelist>();

            ownerRigidbody = GetComponentInParent<Rigidbody2D>();
            clashContactFilter = new ContactFilter2D
            {
                useLayerMask = false,
                useDepth = false,
                useTriggers = true
            };
        }

        private void OnDisable()
        {
            // Covers the object being disabled mid-swing, when EndAttack would not run; any
            // knockback in progress stops where it is.
            WeaponClashGuard.Unregister(this);
            StopClashKnockback();
        }

        private void OnDestroy()
        {
            WeaponClashGuard.Unregister(this);
            StopClashKnockback();
        }

        public void BeginAttack()
        {
            isActive = true;

            if (attackCollider != null)
                attackCollider.enabled = true;

            WeaponClashGuard.Register(this);
        }

        public void EndAttack()
        {
            WeaponClashGuard.Unregister(this);
            isActive = false;

            if (attackCollider != null)
                attackCollider.enabled = false;
        }

        public void Parry(Vector2 direction)
        {
            // Ignores parries when no swing is active, so the owner cannot be told twice about one
            // swing.
            if (!isActive)
                return;

            EndAttack();

            owner?.OnAttackParried(direction);
        }

        public void ResolveWeaponClash(Vector2 knockbackDirection)
        {
            if (!CanWeaponClash)
                return;

            EndAttack();

            // The attack is already ended here; the knockback is skipped if it is turned off,
            // there is no rigidbody, or the distance or duration is zero.
            if (!knockbackOwnerWhenClashed ||
                ownerRigidbody == null ||
                Mathf.Approximately(clashKnockbackDistance, 0f) ||
                Mathf.Approximately(clashKnockbackDuration, 0f))
                return;

            // A zero direction falls back to backwards along the swing.
            if (Mathf.Approximately(knockbackDirection.sqrMagnitude, 0f))
                knockbackDirection = -ClashDirection;

            // Replaces any knockback already running, so two coroutines never call MovePosition on
            // the same body.
            StopClashKnockback();
            clashKnockbackRoutine = StartCoroutine(ClashKnockbackRoutine(knockbackDirection.normalized));
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!isActive)
                return;

            // Turns the layer index into a mask bit; layer 8 becomes 256.
            int otherLayer = 1 << other.gameObject.layer;

            if ((playerLayers.value & otherLayer) == 0)
                return;

            // A clash is checked before parry and damage, so blade-on-blade contact cancels both
            // attacks and the player takes no hit.
            if (TryResolveCurrentWeaponClash())
                return;

            var parry = other.GetComponentInParent<PlayerParry>();

            // 🎯 IMPORTANTE: só parry perfeito importa
            if (parry != null && parry.IsPerfectParryWindowActive)
            {
                Vector2 parryDirection =
                    ((Vector2)other.transform.position - (Vector2)transform.position).normalized;

                // When both positions coincide, the normalized difference is zero, so
                // Vector2.right is used.
                if (Mathf.Approximately(parryDirection.sqrMagnitude, 0f))
                    parryDirection = Vector2.right;

                Parry(parryDirection);

                parry.ApplySuccessfulParryKnockback(transform.position);
                parry.TryRiposte(attackCollider, parry.transform.position);
                return;
            }

            // Only the entering collider's own object is searched for IDamageable, unlike the
            // parry lookup, which also searches parents.
            if (other.TryGetComponent<IDamageable>(out var target))
            {
                Vector2 hitDirection = ((Vector2)other.transform.position - (Vector2)transform.position).normalized;
                if (Mathf.Approximately(hitDirection.sqrMagnitude, 0f))
                    hitDirection = Vector2.right;

                // OneHitHealth receives the hit direction, while any other damageable gets the
                // parameterless call.
                if (target is OneHitHealth oneHitHealth)
                    oneHitHealth.TakeHit(hitDirection, null);
                else
                    target.TakeHit();

                EndAttack(); // ataque acabou
            }
        }

        private bool TryResolveCurrentWeaponClash()
        {
            if (!CanWeaponClash || attackCollider == null)
                return false;

            // Uses everything the attack collider currently overlaps, so a weapon already touching
            // it counts, not just the collider that entered.
            int hitCount = Physics2D.OverlapCollider(attackCollider, clashContactFilter, clashOverlapResults);
            for (int i = 0; i < hitCount; i++)
            {
                Collider2D hitCollider = clashOverlapResults[i];
                if (hitCollider == null || !TryGetWeaponClashable(hitCollider, out IWeaponClashable otherAttack))
                    continue;

                if (!CanClashWith(otherAttack))
                    continue;

                Vector2 clashKnockbackDirection = GetClashKnockbackDirection(otherAttack);

                // Only the first valid clash is resolved, because the method returns right
                // afterwards.
                WeaponClashGuard.Protect(ClashRoot, otherAttack.ClashRoot, 0.08f);
                ResolveWeaponClash(clashKnockbackDirection);
                // The other side gets the opposite direction, so the two are pushed apart along
                // the line between their roots.
                otherAttack.ResolveWeaponClash(-clashKnockbackDirection);

                CombatImpactFeedback.Raise(
                    ShakeAction.WeaponClash,
                    new CombatImpactFeedback.Request(
                        hitStopDuration: 0.035f,
                        hitStopTimeScale: 0.08f,
                        shakeDuration: 0.12f,
                        shakeMagnitude: 0.12f,
                        screenFlashDuration: 0.13f,
                        screenFlashAlpha: 0.55f,
                        screenFlashColor: new Color(0.85f, 0.95f, 1f, 1f)));
                GameAudio.PlaySfx(weaponClashCue, transform.position);

                return true;
            }

            return false;
        }

        private bool CanClashWith(IWeaponClashable otherAttack)
        {
            if (otherAttack == null || ReferenceEquals(otherAttack, this) || !otherAttack.CanWeaponClash)
                return false;

            Transform otherRoot = otherAttack.ClashRoot;
            if (otherRoot != null && ClashRoot != null && otherRoot == ClashRoot)
                return false;

            // A player slash that has already hit this enemy's root cannot then clash with it.
            if (otherAttack is SlashHitbox slashHitbox && slashHitbox.HasAlreadyHitTargetRoot(ClashRoot))
                return false;

            // Neutral weapons clash with either team; otherwise the two weapons must be on
            // different teams.
            return otherAttack.ClashTeam == WeaponClashTeam.Neutral || otherAttack.ClashTeam != ClashTeam;
        }

        private Vector2 GetClashKnockbackDirection(IWeaponClashable otherAttack)
        {
            Transform otherRoot = otherAttack.ClashRoot;
            // Points from the opponent's root toward this one; with this root at (2,0) and the
            // other at (0,0), the result normalizes to (1,0).
            Vector2 pushDirection = otherRoot != null && ClashRoot != null
                ? (Vector2)(ClashRoot.position - otherRoot.position)
                : -ClashDirection;

            if (Mathf.Approximately(pushDirection.sqrMagnitude, 0f))
                pushDirection = -ClashDirection;

            if (Mathf.Approximately(pushDirection.sqrMagnitude, 0f))
                pushDirection = Vector2.left;

            return pushDirection.normalized;
        }

        private static bool TryGetWeaponClashable(Collider2D hitCollider, out IWeaponClashable weaponClashable)
        {
            // Looks for the component on the collider, then on its attached rigidbody, then on its
            // parents.
            if (hitCollider.TryGetComponent(out weaponClashable))
                return true;

            Rigidbody2D attachedRigidbody = hitCollider.attachedRigidbody;
            if (attachedRigidbody != null && attachedRigidbody.TryGetComponent(out weaponClashable))
                return true;

            weaponClashable = hitCollider.GetComponentInParent<IWeaponClashable>();
            return weaponClashable != null;
        }

        private IEnumerator ClashKnockbackRoutine(Vector2 direction)
        {
            Vector2 startPosition = ownerRigidbody.position;
            Vector2 endPosition = startPosition + direction * clashKnockbackDistance;
            float elapsed = 0f;
            // Clamped so the division below never uses zero.
            float safeDuration = Mathf.Max(0.01f, clashKnockbackDuration);

            while (elapsed < safeDuration)
            {
                // Steps by fixedDeltaTime and waits for FixedUpdate, so MovePosition runs once per
                // physics step; a duration of 0.12 with a step of 0.02 takes six steps along the
                // SmoothStep curve.
                elapsed += Time.fixedDeltaTime;
                float normalizedTime = Mathf.Clamp01(elapsed / safeDuration);
                float easedTime = Mathf.SmoothStep(0f, 1f, normalizedTime);
                ownerRigidbody.MovePosition(Vector2.Lerp(startPosition, endPosition, easedTime));
                yield return new WaitForFixedUpdate();
            }

            // Lands exactly on the end point after the eased steps.
            ownerRigidbody.MovePosition(endPosition);
            clashKnockbackRoutine = null;
        }

        private void StopClashKnockback()
        {
            if (clashKnockbackRoutine == null)
                return;

            StopCoroutine(clashKnockbackRoutine);
            clashKnockbackRoutine = null;
        }
    }
}
