/*
 * Moves a rigidbody toward the player each physics step and damages the player on contact. The
 * target comes from an override or the "Player" tag at Start, and the tag lookup repeats every
 * step while no target is found. An optional obstacle-avoidance component can bend the direction,
 * and the next position can be clamped to the play area. Collision and trigger callbacks share one
 * layer-filtered damage check.
 */
using TopDown.Core;
using UnityEngine;

namespace TopDown.Enemies
{
    /// <summary>
    /// Simple enemy that chases the player and damages them on contact.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemySimpleChase : MonoBehaviour
    {
        [SerializeField] private float moveSpeed = 3.5f;
        /// <summary>
        /// Compared squared: 0.05 becomes 0.0025.
        /// </summary>
        [SerializeField] private float stoppingDistance = 0.05f;
        [SerializeField] private LayerMask playerLayers;
        [Tooltip("Clamp movement to the arena play area (kinematic bodies ignore the static walls).")]
        [SerializeField] private bool clampToPlayArea = true;
        [SerializeField] private float playAreaInset = 0.5f;
        [SerializeField] private Transform targetOverride;

        private Rigidbody2D cachedRigidbody2D;
        private EnemyObstacleAvoidance2D obstacleAvoidance;
        private Transform targetTransform;

        private void Awake()
        {
            if (!TryGetComponent(out cachedRigidbody2D))
            {
                Debug.LogError($"{nameof(EnemySimpleChase)} requires a {nameof(Rigidbody2D)}.", this);
            }

            // Optional; without it the chase is a straight line.
            TryGetComponent(out obstacleAvoidance);
        }

        private void Start()
        {
            targetTransform = targetOverride != null
                ? targetOverride
                : FindPlayerTransform();
        }

        private void FixedUpdate()
        {
            if (targetTransform == null)
            {
                // The tag lookup scans the scene, so it runs only while the target is missing.
                targetTransform = FindPlayerTransform();

                if (targetTransform == null)
                {
                    return;
                }
            }

            Vector2 currentPosition = cachedRigidbody2D.position;
            Vector2 toTarget = (Vector2)targetTransform.position - currentPosition;

            if (toTarget.sqrMagnitude <= stoppingDistance * stoppingDistance)
            {
                return;
            }

            Vector2 direction = obstacleAvoidance != null
                ? obstacleAvoidance.GetAdjustedDirection(toTarget, currentPosition)
                : toTarget.normalized;

            // Example: speed 3.5 with a 0.02 s fixed step moves a unit direction 0.07 units per
            // step.
            Vector2 nextPosition = currentPosition + direction * (moveSpeed * Time.fixedDeltaTime);

            // Kinematic bodies ignore the walls' static colliders, so contain movement explicitly.
            if (clampToPlayArea)
            {
                nextPosition = PlayArea.Clamp(nextPosition, playAreaInset);
            }

            cachedRigidbody2D.MovePosition(nextPosition);
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            TryDamageTarget(collision.collider);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryDamageTarget(other);
        }

        private void TryDamageTarget(Collider2D other)
        {
            // Example: layer 8 gives bit 256, which must be set in playerLayers.
            int layerMask = 1 << other.gameObject.layer;
            if ((layerMask & playerLayers.value) == 0)
            {
                return;
            }

            // Any IDamageable on the collider's object takes the hit, once per contact or trigger
            // entry.
            if (other.TryGetComponent(out IDamageable damageable))
            {
                damageable.TakeHit();
            }
        }

        private static Transform FindPlayerTransform()
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            return playerObject != null ? playerObject.transform : null;
        }
    }
}
