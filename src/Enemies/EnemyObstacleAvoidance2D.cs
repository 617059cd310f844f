/*
 * Steers an enemy around nearby obstacles. A caller passes its wanted direction and position, and
 * GetAdjustedDirection returns a unit direction bent away from colliders found by a circle sensor
 * set slightly ahead. Each call also updates a stuck timer from how far the position moved since
 * the previous call. Once that timer passes a threshold, a sideways nudge is added, and its side
 * flips each time a new stuck episode begins. The last wanted and adjusted directions are kept
 * only for drawing editor gizmos.
 */
using UnityEngine;

namespace TopDown.Enemies
{
    [DisallowMultipleComponent]
    public class EnemyObstacleAvoidance2D : MonoBehaviour
    {
        /// <summary>
        /// Size of the reusable overlap buffer; OverlapCircleNonAlloc drops any colliders beyond
        /// this many, so they add no avoidance.
        /// </summary>
        private const int MaxObstacleHits = 12;

        [Header("Detection")]
        [SerializeField] private LayerMask obstacleLayers;
        [SerializeField] private float detectionRadius = 0.65f;
        [SerializeField] private float lookAheadDistance = 0.35f;
        [SerializeField] private bool ignoreTriggerColliders = true;

        [Header("Steering")]
        [SerializeField] private float avoidanceWeight = 1.15f;
        [SerializeField] private float sideStepWeight = 0.45f;

        [Header("Stuck Assist")]
        [SerializeField] private float stuckCheckDuration = 0.45f;
        [SerializeField] private float stuckMovementEpsilon = 0.01f;
        [SerializeField] private float stuckNudgeWeight = 0.8f;

        [Header("Debug Gizmos")]
        [SerializeField] private bool drawGizmos = true;
        [SerializeField] private Color detectionGizmoColor = new Color(1f, 0.7f, 0.15f, 0.45f);
        [SerializeField] private Color avoidanceGizmoColor = new Color(0.2f, 0.9f, 1f, 0.75f);

        /// <summary>
        /// Preallocated so sensor queries do not allocate; only the first hitCount entries from the
        /// latest query are meaningful.
        /// </summary>
        private readonly Collider2D[] obstacleHits = new Collider2D[MaxObstacleHits];
        private Collider2D[] ownColliders;
        private Vector2 lastPosition;
        private Vector2 lastDesiredDirection = Vector2.down;
        private Vector2 lastAdjustedDirection = Vector2.down;
        private float stuckTimer;
        /// <summary>
        /// Side of the stuck nudge, +1 or -1; it starts at 1 and flips on entering stuck, so the
        /// first stuck episode nudges with -1.
        /// </summary>
        private int stuckSideSign = 1;
        private bool hasLastPosition;
        private bool wasStuck;

        private void Awake()
        {
            // Cached so the enemy's own colliders are skipped when they fall inside the sensor
            // circle.
            ownColliders = GetComponents<Collider2D>();
        }

        public Vector2 GetAdjustedDirection(Vector2 desiredDirection, Vector2 currentPosition)
        {
            // A zero input means the caller is not trying to move, so the stuck state is reset and
            // standing still on purpose never builds up stuck time.
            if (Mathf.Approximately(desiredDirection.sqrMagnitude, 0f))
            {
                ClearStuckState(currentPosition);
                return Vector2.zero;
            }

            float desiredDirectionMagnitude = desiredDirection.magnitude;
            Vector2 normalizedDesiredDirection = desiredDirection / desiredDirectionMagnitude;
            lastDesiredDirection = normalizedDesiredDirection;

            UpdateStuckState(currentPosition);

            Vector2 avoidanceVector = GetAvoidanceVector(currentPosition, normalizedDesiredDirection);
            // Example: desired (1,0) and avoidance (-0.5,0.2) with weight 1.15 give (0.425,0.23),
            // which is normalized below.
            Vector2 adjustedDirection = normalizedDesiredDirection + avoidanceVector * avoidanceWeight;

            if (wasStuck)
            {
                // Perpendicular of the desired direction, rotated 90 degrees counterclockwise,
                // then mirrored when stuckSideSign is -1.
                Vector2 sideDirection = new Vector2(-normalizedDesiredDirection.y, normalizedDesiredDirection.x)
                    * stuckSideSign;
                adjustedDirection += sideDirection * stuckNudgeWeight;
            }

            // Avoidance can cancel the desired direction exactly, for instance with a wall dead
            // ahead, and a zero vector has no usable normal, so the unadjusted direction is
            // returned.
            if (Mathf.Approximately(adjustedDirection.sqrMagnitude, 0f))
            {
                lastAdjustedDirection = normalizedDesiredDirection;
                return normalizedDesiredDirection;
            }

            lastAdjustedDirection = adjustedDirection.normalized;
            return lastAdjustedDirection;
        }

        private Vector2 GetAvoidanceVector(Vector2 currentPosition, Vector2 desiredDirection)
        {
            // An empty layer mask or a non-positive radius turns avoidance off entirely.
            if (obstacleLayers.value == 0 || detectionRadius <= 0f)
                return Vector2.zero;

            // The sensor is shifted along the travel direction, so obstacles ahead are found
            // sooner than those behind.
            Vector2 sensorCenter = currentPosition + desiredDirection * Mathf.Max(0f, lookAheadDistance);
            int hitCount = Physics2D.OverlapCircleNonAlloc(
                sensorCenter,
                detectionRadius,
                obstacleHits,
                obstacleLayers);

            Vector2 totalAvoidance = Vector2.zero;

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D obstacle = obstacleHits[i];
                if (obstacle == null || ShouldIgnoreObstacle(obstacle))
                    continue;

                // Distances are measured from the enemy's position, not from the sensor centre.
                Vector2 closestPoint = obstacle.ClosestPoint(currentPosition);
                Vector2 awayVector = currentPosition - closestPoint;

                // ClosestPoint yields the position itself when the point lies inside the collider,
                // so the code falls back to the bounds centre and then to a perpendicular of the
                // desired direction.
                if (Mathf.Approximately(awayVector.sqrMagnitude, 0f))
                    awayVector = currentPosition - (Vector2)obstacle.bounds.center;

                if (Mathf.Approximately(awayVector.sqrMagnitude, 0f))
                    awayVector = new Vector2(-desiredDirection.y, desiredDirection.x);

                float distance = Mathf.Max(0.001f, awayVector.magnitude);
                // Weight falls linearly from 1 at contact to 0 at detectionRadius; with radius
                // 0.65 and distance 0.26 it is 1 - 0.4 = 0.6, and sensed colliders farther than
                // the radius add nothing.
                float distanceWeight = 1f - Mathf.Clamp01(distance / Mathf.Max(0.001f, detectionRadius));
                Vector2 awayDirection = awayVector / distance;
                Vector2 sideDirection = new Vector2(-awayDirection.y, awayDirection.x);

                // The sidestep is turned to agree with the desired direction, so the enemy slides
                // past the obstacle instead of backing away.
                if (Vector2.Dot(sideDirection, desiredDirection) < 0f)
                    sideDirection = -sideDirection;

                // Contributions are summed, not averaged, so several close obstacles can outweigh
                // the desired direction.
                totalAvoidance += (awayDirection + sideDirection * sideStepWeight) * distanceWeight;
            }

            return totalAvoidance;
        }

        private bool ShouldIgnoreObstacle(Collider2D obstacle)
        {
            if (ignoreTriggerColliders && obstacle.isTrigger)
                return true;

            if (ownColliders == null)
                return false;

            for (int i = 0; i < ownColliders.Length; i++)
            {
                if (ownColliders[i] == obstacle)
                    return true;
            }

            return false;
        }

        private void UpdateStuckState(Vector2 currentPosition)
        {
            // The first call only records a position, because there is no earlier one to compare
            // against.
            if (!hasLastPosition)
            {
                ClearStuckState(currentPosition);
                return;
            }

            float distanceMoved = Vector2.Distance(currentPosition, lastPosition);
            if (distanceMoved <= stuckMovementEpsilon)
            {
                // The timer grows by fixedDeltaTime, so stuckCheckDuration reads as seconds only
                // when this runs once per physics step.
                stuckTimer += Time.fixedDeltaTime;
            }
            else
            {
                // Movement drains the timer twice as fast as it fills, so brief progress does not
                // reset it at once; with fixedDeltaTime 0.02, a timer of 0.3 drops to 0.26.
                stuckTimer = Mathf.Max(0f, stuckTimer - Time.fixedDeltaTime * 2f);
            }

            lastPosition = currentPosition;
            bool isStuck = stuckTimer >= stuckCheckDuration;

            // The side flips only on the transition into stuck, so it stays fixed during one
            // episode and alternates between episodes.
            if (isStuck && !wasStuck)
                stuckSideSign *= -1;

            wasStuck = isStuck;
        }

        private void ClearStuckState(Vector2 currentPosition)
        {
            lastPosition = currentPosition;
            stuckTimer = 0f;
            hasLastPosition = true;
            wasStuck = false;
        }

        private void OnDrawGizmosSelected()
        {
            if (!drawGizmos)
                return;

            // Uses the transform's position, while both directions come from the last
            // GetAdjustedDirection call.
            Vector2 origin = transform.position;
            Vector2 sensorCenter = origin + lastDesiredDirection * Mathf.Max(0f, lookAheadDistance);

            Gizmos.color = detectionGizmoColor;
            Gizmos.DrawWireSphere(sensorCenter, detectionRadius);
            Gizmos.DrawLine(origin, sensorCenter);

            Gizmos.color = avoidanceGizmoColor;
            Gizmos.DrawLine(origin, origin + lastAdjustedDirection);
        }
    }
}
