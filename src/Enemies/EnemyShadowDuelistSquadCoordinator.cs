/*
 * Coordinates a group of shadow duelists so that one living member fights while the rest wait in
 * rings around the player. All state is static (the registered list, the current fighter and a
 * cached camera), so every duelist reads and writes the same squad. Register, Unregister and
 * RequestFormationRefresh drop dead or non-group members, settle the fighter, then give each
 * waiting member a ring direction and layer. Duelists later call TryGetFormationPoint to turn that
 * slot into a world position around the player, which can sway and can be kept inside the camera
 * view. The player position comes from the first duelist that reports a target, so no player
 * reference is held here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Enemies
{
    public static class EnemyShadowDuelistSquadCoordinator
    {
        /// <summary>
        /// List order matters: waiting slot indices follow it, and with no known player position
        /// the first living entry becomes the fighter.
        /// </summary>
        private static readonly List<EnemyShadowDuelist> registeredDuelists = new List<EnemyShadowDuelist>();

        /// <summary>
        /// Eight waiting slots per ring, 45 degrees apart; the ninth waiting duelist starts layer 1
        /// again at angle zero.
        /// </summary>
        private const int FirstRingCapacity = 8;
        /// <summary>
        /// Public and mutable, so other code can switch view clamping on or off for every formation
        /// point at runtime.
        /// </summary>
        public static bool ClampFormationToView = true;
        /// <summary>
        /// World units kept between formation points and the view edge; it is also the slack used
        /// when testing whether the player is in view.
        /// </summary>
        private const float ViewClampMargin = 1.1f;

        /// <summary>
        /// The one duelist allowed to fight; null when no living member is registered.
        /// </summary>
        private static EnemyShadowDuelist activeFighter;
        /// <summary>
        /// Filled from Camera.main the first time a point is clamped.
        /// </summary>
        private static Camera viewCamera;

        public static IReadOnlyList<EnemyShadowDuelist> RegisteredDuelists => registeredDuelists;

        public static bool IsActiveFighter(EnemyShadowDuelist duelist)
        {
            // The null check stops a null argument from matching an empty fighter slot.
            return duelist != null && activeFighter == duelist;
        }

        public static void Register(EnemyShadowDuelist duelist)
        {
            // Duplicates are ignored, so repeated calls from the same duelist never give it two
            // slots.
            if (duelist == null || registeredDuelists.Contains(duelist))
            {
                return;
            }

            registeredDuelists.Add(duelist);
            // Pruning right after the add also drops the new duelist if it is dead or not in group
            // mode.
            RemoveInvalidDuelists();

            // Keep the closest duelist as the active fighter until it engages the player;
            // the others stay in the formation.
            if (activeFighter == null || !activeFighter.IsAlive || !activeFighter.GroupModeEnabled)
            {
                activeFighter = GetClosestLivingDuelistToPlayer();
            }
            else
            {
                TryPromoteClosestBeforeEngagement();
            }

            // This re-checks the fighter after its own pruning, then pushes roles and slots to
            // every member.
            AssignRolesAndFormationSlots();
        }

        public static void Unregister(EnemyShadowDuelist duelist)
        {
            if (duelist == null)
            {
                return;
            }

            // Removing an unknown duelist does nothing, but the formation is still rebuilt below.
            registeredDuelists.Remove(duelist);

            if (activeFighter == duelist)
            {
                activeFighter = null;
                // The leaving duelist is already out of the list, so it cannot be picked again.
                activeFighter = GetClosestLivingDuelistToPlayer();
            }

            AssignRolesAndFormationSlots();
        }

        public static void NotifyDied(EnemyShadowDuelist duelist)
        {
            // Death is handled exactly like leaving the squad.
            Unregister(duelist);
        }

        private static void AssignRolesAndFormationSlots()
        {
            RemoveInvalidDuelists();

            if (activeFighter == null || !activeFighter.IsAlive || !activeFighter.GroupModeEnabled)
            {
                activeFighter = GetClosestLivingDuelistToPlayer();
            }
            else
            {
                TryPromoteClosestBeforeEngagement();
            }

            // Counts only non-fighters, so slots stay contiguous: with four members and the
            // fighter second, the other three get slots 0, 1 and 2.
            int waitingIndex = 0;

            for (int index = 0; index < registeredDuelists.Count; index++)
            {
                EnemyShadowDuelist duelist = registeredDuelists[index];

                if (duelist == null)
                {
                    continue;
                }

                bool isActiveFighter = duelist == activeFighter;
                duelist.SetSquadRole(isActiveFighter);

                if (isActiveFighter)
                {
                    duelist.ClearSquadFormationSlot();
                }
                else
                {
                    AssignFormationSlot(duelist, waitingIndex);
                    waitingIndex++;
                }
            }
        }

        private static void AssignFormationSlot(EnemyShadowDuelist duelist, int waitingSlotIndex)
        {
            if (duelist == null)
            {
                return;
            }

            // The Max keeps the modulo and division below from failing if the capacity constant is
            // ever zero.
            int firstRingCapacity = Mathf.Max(1, FirstRingCapacity);
            int slotInRing = waitingSlotIndex % firstRingCapacity;
            int extraLayer = waitingSlotIndex / firstRingCapacity;
            // Example: waiting index 10 gives slotInRing 2 and layer 1, so the angle is 2 × 45 =
            // 90 degrees and the direction is (0, 1).
            float angle = slotInRing * (Mathf.PI * 2f / firstRingCapacity);
            Vector2 slotDirection = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            duelist.SetSquadFormationSlot(slotDirection, extraLayer);
        }

        public static bool TryGetFormationPoint(
            EnemyShadowDuelist duelist,
            float firstRingDistance,
            float secondLineDistanceStep,
            bool orbitEnabled,
            float orbitAngleDegrees,
            float orbitCycleDuration,
            out Vector2 formationPoint)
        {
            // Callers get a zero point whenever this returns false: for the fighter, an unslotted
            // duelist, no known player position or a zero direction.
            formationPoint = Vector2.zero;

            if (duelist == null
                || duelist.IsSquadActiveFighter
                || !duelist.TryGetSquadFormationSlot(out Vector2 slotDirection, out int extraLayer))
            {
                return false;
            }

            if (!TryGetPlayerPosition(out Vector2 playerPosition))
            {
                return false;
            }

            if (Mathf.Approximately(slotDirection.sqrMagnitude, 0f))
            {
                return false;
            }

            // Example: a first ring of 3 and a step of 1.5 at layer 2 give 3 + 1.5 × 2 = 6 units;
            // the 0.1 floors keep points off the player.
            float distance = Mathf.Max(0.1f, firstRingDistance)
                             + Mathf.Max(0.1f, secondLineDistanceStep) * Mathf.Max(0, extraLayer);

            // The orbit sways the slot back and forth by up to orbitAngleDegrees; it does not
            // circle continuously.
            Vector2 orbitedDirection = orbitEnabled
                ? Rotate(slotDirection.normalized, GetOrbitAngleDegrees(orbitAngleDegrees, orbitCycleDuration))
                : slotDirection.normalized;

            formationPoint = playerPosition + orbitedDirection * distance;

            if (ClampFormationToView)
            {
                formationPoint = ClampToView(formationPoint, playerPosition);
            }

            return true;
        }

        // Keeps formation points inside the camera view.
        // Only applies while the camera can actually see the player.
        private static Vector2 ClampToView(Vector2 point, Vector2 playerPosition)
        {
            // While Camera.main is null the lookup repeats on every call; once found, the camera
            // stays cached.
            if (viewCamera == null)
            {
                viewCamera = Camera.main;
            }

            // The bounds come from orthographicSize, so a perspective camera leaves the point
            // unclamped.
            if (viewCamera == null || !viewCamera.orthographic)
            {
                return point;
            }

            float halfHeight = viewCamera.orthographicSize;
            // Example: size 5, aspect 16/9 and the camera at the origin give x in about [-7.79,
            // 7.79] and y in [-3.9, 3.9].
            float halfWidth = halfHeight * viewCamera.aspect;
            Vector2 center = viewCamera.transform.position;

            float minX = center.x - halfWidth + ViewClampMargin;
            float maxX = center.x + halfWidth - ViewClampMargin;
            float minY = center.y - halfHeight + ViewClampMargin;
            float maxY = center.y + halfHeight - ViewClampMargin;

            // Collapse to the center when the view is smaller than the margins.
            if (minX > maxX)
            {
                minX = maxX = (minX + maxX) * 0.5f;
            }

            if (minY > maxY)
            {
                minY = maxY = (minY + maxY) * 0.5f;
            }

            // Only clamp when the camera can actually see the player.
            if (playerPosition.x < minX - ViewClampMargin
                || playerPosition.x > maxX + ViewClampMargin
                || playerPosition.y < minY - ViewClampMargin
                || playerPosition.y > maxY + ViewClampMargin)
            {
                // The player test adds the margin back, so it checks against the full view edges
                // rather than the inner bounds.
                return point;
            }

            return new Vector2(Mathf.Clamp(point.x, minX, maxX), Mathf.Clamp(point.y, minY, maxY));
        }

        private static float GetOrbitAngleDegrees(float orbitAngleDegrees, float orbitCycleDuration)
        {
            // A zero angle or a non-positive cycle turns the sway off.
            if (Mathf.Approximately(orbitAngleDegrees, 0f) || orbitCycleDuration <= 0f)
            {
                return 0f;
            }

            // Example: 30 degrees over a 4 s cycle gives +30 at t = 1 s, 0 at t = 2 s and -30 at t
            // = 3 s.
            return Mathf.Sin(Time.time * Mathf.PI * 2f / Mathf.Max(0.1f, orbitCycleDuration)) * orbitAngleDegrees;
        }

        private static Vector2 Rotate(Vector2 direction, float angleDegrees)
        {
            if (Mathf.Approximately(angleDegrees, 0f))
            {
                return direction;
            }

            float radians = angleDegrees * Mathf.Deg2Rad;
            float sine = Mathf.Sin(radians);
            float cosine = Mathf.Cos(radians);

            // Standard 2D rotation: positive degrees turn counter-clockwise.
            return new Vector2(
                direction.x * cosine - direction.y * sine,
                direction.x * sine + direction.y * cosine);
        }
        
        public static void RequestFormationRefresh()
        {
            AssignRolesAndFormationSlots();
        }
        
        public static void RefreshFormationIfNeeded(EnemyShadowDuelist duelist)
        {
            // Rebuilds only when this duelist is unknown, the fighter is invalid or has changed,
            // or this duelist has no role yet, so it can run often at low cost.
            if (duelist == null || !duelist.GroupModeEnabled)
            {
                return;
            }

            if (!registeredDuelists.Contains(duelist))
            {
                // Register already rebuilds roles and slots.
                Register(duelist);
                return;
            }

            if (activeFighter == null || !activeFighter.IsAlive || !activeFighter.GroupModeEnabled)
            {
                activeFighter = GetClosestLivingDuelistToPlayer();
                AssignRolesAndFormationSlots();
                return;
            }

            EnemyShadowDuelist previousFighter = activeFighter;

            TryPromoteClosestBeforeEngagement();

            if (previousFighter != activeFighter)
            {
                AssignRolesAndFormationSlots();
                return;
            }

            if (!duelist.IsSquadActiveFighter && !duelist.HasSquadFormationSlot)
            {
                AssignRolesAndFormationSlots();
            }
        }

        private static void TryPromoteClosestBeforeEngagement()
        {
            // A fighter that has claimed engagement keeps the role even if another duelist moves
            // closer.
            if (activeFighter != null && activeFighter.HasClaimedSquadEngagement)
            {
                return;
            }

            EnemyShadowDuelist closestDuelist = GetClosestLivingDuelistToPlayer();

            if (closestDuelist != null && closestDuelist != activeFighter)
            {
                activeFighter = closestDuelist;
            }
        }

        private static EnemyShadowDuelist GetClosestLivingDuelistToPlayer()
        {
            if (!TryGetPlayerPosition(out Vector2 playerPosition))
            {
                // Without a player position, the first living entry in list order is used.
                for (int index = 0; index < registeredDuelists.Count; index++)
                {
                    EnemyShadowDuelist duelist = registeredDuelists[index];

                    if (duelist != null && duelist.IsAlive)
                    {
                        return duelist;
                    }
                }

                return null;
            }

            EnemyShadowDuelist closest = null;
            float bestDistanceSqr = float.MaxValue;

            for (int index = 0; index < registeredDuelists.Count; index++)
            {
                EnemyShadowDuelist duelist = registeredDuelists[index];

                if (duelist == null || !duelist.IsAlive)
                {
                    continue;
                }

                float distanceSqr = ((Vector2)duelist.transform.position - playerPosition).sqrMagnitude;

                // The strict comparison lets the earlier entry win a tie.
                if (distanceSqr < bestDistanceSqr)
                {
                    bestDistanceSqr = distanceSqr;
                    closest = duelist;
                }
            }

            return closest;
        }

        private static bool TryGetPlayerPosition(out Vector2 playerPosition)
        {
            for (int index = 0; index < registeredDuelists.Count; index++)
            {
                EnemyShadowDuelist duelist = registeredDuelists[index];

                if (duelist != null && duelist.TryGetTargetPosition(out playerPosition))
                {
                    return true;
                }
            }

            playerPosition = Vector2.zero;
            return false;
        }

        private static void RemoveInvalidDuelists()
        {
            // Filters in place; this is the only place members leave the list apart from
            // Unregister.
            registeredDuelists.RemoveAll(duelist =>
                duelist == null || !duelist.IsAlive || !duelist.GroupModeEnabled);
        }
    }
}
