/*
 * Reuses instances of VFX prefabs. Spawn pops an inactive instance from a stack keyed by the
 * prefab's entity id, or instantiates a new one, and Despawn deactivates an instance and pushes it
 * back. Every instance is parented under one shared root object, which is created on demand.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Lightweight per-prefab GameObject pool for short-lived combat VFX.
    /// </summary>
    public static class VfxPool
    {
        private static readonly Dictionary<EntityId, Stack<PooledVfxHandle>> pools =
            new Dictionary<EntityId, Stack<PooledVfxHandle>>();
        private static Transform root;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            pools.Clear();
            root = null;
        }

        public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
            {
                return null;
            }

            EntityId key = prefab.GetEntityId();
            if (!pools.TryGetValue(key, out Stack<PooledVfxHandle> stack))
            {
                stack = new Stack<PooledVfxHandle>();
                pools[key] = stack;
            }

            PooledVfxHandle handle = null;
            // Entries whose objects were destroyed compare equal to null and are thrown away until
            // a live one turns up.
            while (stack.Count > 0)
            {
                PooledVfxHandle candidate = stack.Pop();
                if (candidate != null)
                {
                    handle = candidate;
                    break;
                }
            }

            if (handle == null)
            {
                GameObject instance = Object.Instantiate(prefab);
                if (!instance.TryGetComponent(out handle))
                {
                    handle = instance.AddComponent<PooledVfxHandle>();
                }

                handle.PoolKey = key;
                handle.IsPooled = true;
            }

            Transform tr = handle.transform;
            // Reparenting with worldPositionStays false, then setting the world pose and a unit
            // local scale, gives every reuse the same transform whatever its earlier state was.
            tr.SetParent(EnsureRoot(), false);
            tr.SetPositionAndRotation(position, rotation);
            tr.localScale = Vector3.one;
            handle.gameObject.SetActive(true);
            return handle.gameObject;
        }

        public static void Despawn(PooledVfxHandle handle)
        {
            if (handle == null)
            {
                return;
            }

            handle.gameObject.SetActive(false);
            handle.transform.SetParent(EnsureRoot(), false);

            if (!pools.TryGetValue(handle.PoolKey, out Stack<PooledVfxHandle> stack))
            {
                stack = new Stack<PooledVfxHandle>();
                pools[handle.PoolKey] = stack;
            }

            stack.Push(handle);
        }

        private static Transform EnsureRoot()
        {
            // Unity's null check also catches a destroyed root, which is then recreated.
            if (root == null)
            {
                GameObject rootGo = new GameObject("VfxPool");
                root = rootGo.transform;
            }

            return root;
        }
    }
}
