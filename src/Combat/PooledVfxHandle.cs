using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Lives on a transient effect GameObject and records the pool key it was spawned under
    /// and whether it came from a pool.
    /// </summary>
    public class PooledVfxHandle : MonoBehaviour
    {
        /// <summary>
        /// Set by whatever spawns the effect; nothing here reads them.
        /// </summary>
        public EntityId PoolKey { get; set; }
        public bool IsPooled { get; set; }
    }
}
