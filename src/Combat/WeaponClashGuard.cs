/*
 * Keeps a static list of weapon hitboxes that may clash and a table of hierarchy roots that are
 * shielded for a short time after a clash. TryFindOpponent scans the list for a live candidate
 * that can clash, sits under a different root, matches an optional preferred root, is on a
 * compatible team and has a collider within range. Protect stores an expiry time for each root's
 * entity id, and IsProtected checks it, removing an entry once it has lapsed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Runtime registry for weapon hitboxes that can legally make a blade-to-blade clash.
    /// </summary>
    public static class WeaponClashGuard
    {
        private static readonly List<IWeaponClashable> ActiveClashables = new List<IWeaponClashable>();
        /// <summary>
        /// Maps a hierarchy root's entity id to the Time.time up to which that root counts as
        /// protected.
        /// </summary>
        private static readonly Dictionary<EntityId, float> ProtectedRoots = new Dictionary<EntityId, float>();

        public static void Register(IWeaponClashable clashable)
        {
            // A second registration of the same entry is ignored, so one Unregister call removes
            // it fully.
            if (clashable == null || ActiveClashables.Contains(clashable))
            {
                return;
            }

            ActiveClashables.Add(clashable);
        }

        public static void Unregister(IWeaponClashable clashable)
        {
            if (clashable == null)
            {
                return;
            }

            ActiveClashables.Remove(clashable);
        }

        public static void Protect(Transform firstRoot, Transform secondRoot, float duration = 0.08f)
        {
            Protect(firstRoot, duration);
            Protect(secondRoot, duration);
        }

        public static bool TryFindOpponent(
            IWeaponClashable source,
            Transform preferredOpponentRoot,
            float maxColliderDistance,
            out IWeaponClashable opponent)
        {
            opponent = null;

            if (source == null
                || !source.CanWeaponClash
                || source.ClashCollider == null)
            {
                return false;
            }

            Transform sourceRoot = NormalizeRoot(source.ClashRoot);
            Transform preferredRoot = NormalizeRoot(preferredOpponentRoot);

            // Iterating backwards lets destroyed Unity objects be removed in place without
            // skipping the next item; these compare equal to null only through Unity's overload.
            // The first match found from the end of the list wins.
            for (int i = ActiveClashables.Count - 1; i >= 0; i--)
            {
                IWeaponClashable candidate = ActiveClashables[i];
                if (ReferenceEquals(candidate, null)
                    || (candidate is Object unityObject && unityObject == null))
                {
                    ActiveClashables.RemoveAt(i);
                    continue;
                }

                if (ReferenceEquals(candidate, source)
                    || !candidate.CanWeaponClash
                    || candidate.ClashCollider == null)
                {
                    continue;
                }

                Transform candidateRoot = NormalizeRoot(candidate.ClashRoot);
                // Two hitboxes under the same hierarchy root never clash with each other.
                if (sourceRoot != null
                    && candidateRoot != null
                    && sourceRoot == candidateRoot)
                {
                    continue;
                }

                if (preferredRoot != null && candidateRoot != preferredRoot)
                {
                    continue;
                }

                if (!CanTeamsClash(source.ClashTeam, candidate.ClashTeam)
                    || !AreCollidersClose(source.ClashCollider, candidate.ClashCollider, maxColliderDistance))
                {
                    continue;
                }

                opponent = candidate;
                return true;
            }

            return false;
        }

        public static bool IsProtected(Transform transformToCheck)
        {
            if (transformToCheck == null)
            {
                return false;
            }

            Transform root = transformToCheck.root != null ? transformToCheck.root : transformToCheck;
            EntityId rootId = root.GetEntityId();
            if (!ProtectedRoots.TryGetValue(rootId, out float protectedUntil))
            {
                return false;
            }

            // Expiry is checked lazily: an entry is removed only when a lookup finds it past due.
            if (Time.time <= protectedUntil)
            {
                return true;
            }

            ProtectedRoots.Remove(rootId);
            return false;
        }

        private static void Protect(Transform root, float duration)
        {
            if (root == null)
            {
                return;
            }

            Transform normalizedRoot = root.root != null ? root.root : root;
            EntityId rootId = normalizedRoot.GetEntityId();
            // A new window can only extend an existing one. At Time.time 10 with duration 0.08 the
            // stamp is 10.08, so an existing stamp of 10.2 is kept.
            float protectedUntil = Time.time + Mathf.Max(0.01f, duration);
            if (!ProtectedRoots.TryGetValue(rootId, out float existingProtectedUntil)
                || protectedUntil > existingProtectedUntil)
            {
                ProtectedRoots[rootId] = protectedUntil;
            }
        }

        private static bool CanTeamsClash(WeaponClashTeam first, WeaponClashTeam second)
        {
            // Neutral can clash with any team, and two equal non-Neutral teams never clash.
            return first == WeaponClashTeam.Neutral
                || second == WeaponClashTeam.Neutral
                || first != second;
        }

        private static bool AreCollidersClose(Collider2D first, Collider2D second, float maxDistance)
        {
            if (first == null || second == null)
            {
                return false;
            }

            ColliderDistance2D distanceResult = first.Distance(second);
            // Overlapping colliders count as close outright. Otherwise the gap must not exceed
            // maxDistance, and a negative limit is treated as zero.
            return distanceResult.isOverlapped
                || distanceResult.distance <= Mathf.Max(0f, maxDistance);
        }

        private static Transform NormalizeRoot(Transform transformToNormalize)
        {
            return transformToNormalize != null ? transformToNormalize.root : null;
        }
    }
}
