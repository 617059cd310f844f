/*
 * Counts down a lifetime started by Begin, then returns the object to VfxPool if it carries a
 * pooled handle, or destroys it otherwise.
 */
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// Returns a pooled VFX instance or destroys a limited-lifetime instance after its duration.
    /// </summary>
    public class VfxLifetime : MonoBehaviour
    {
        [SerializeField]
        private bool useUnscaledTime = true;

        [SerializeField]
        private float lifetime;

        private PooledVfxHandle poolHandle;
        private float remaining;
        private bool running;

        public void Begin(float seconds)
        {
            lifetime = seconds;
            // A zero or negative duration leaves the timer stopped, so this component neither
            // despawns nor destroys the object.
            remaining = Mathf.Max(0f, seconds);
            running = remaining > 0f;
            TryGetComponent(out poolHandle);
        }

        private void Update()
        {
            if (!running)
            {
                return;
            }

            remaining -= useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            if (remaining > 0f)
            {
                return;
            }

            // The timer stops before despawning, so a pooled instance stays idle until Begin is
            // called again.
            running = false;
            if (poolHandle != null && poolHandle.IsPooled)
            {
                VfxPool.Despawn(poolHandle);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
