/*
 * A short-lived blood dot that drifts at a fixed velocity, shrinks and fades, then destroys
 * itself; Configure takes the object's current scale and color as the starting point, so both must
 * be set before it is called.
 */
using UnityEngine;

namespace TopDown.Combat
{
    public class BloodTrailDroplet : MonoBehaviour
    {
        private float lifetime = 0.3f;
        private SpriteRenderer dropletRenderer;
        private Vector3 initialScale;
        private Color initialColor;
        private Vector2 drift;
        private float elapsed;

        public void Configure(float lifetimeSeconds, Vector2 driftVelocity)
        {
            lifetime = Mathf.Max(0.05f, lifetimeSeconds);
            drift = driftVelocity;
            TryGetComponent(out dropletRenderer);
            initialScale = transform.localScale;
            if (dropletRenderer != null)
            {
                initialColor = dropletRenderer.color;
            }
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            // Progress runs from 0 to 1 over the lifetime; at 0.5 the scale is 67.5% of the start
            // and alpha is 75%, because scale falls linearly to 35% while alpha falls with the
            // square of progress.
            float progress = elapsed / lifetime;
            if (progress >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            transform.position += (Vector3)(drift * Time.deltaTime);
            transform.localScale = initialScale * (1f - progress * 0.65f);
            if (dropletRenderer != null)
            {
                Color faded = initialColor;
                faded.a = initialColor.a * (1f - progress * progress);
                dropletRenderer.color = faded;
            }
        }
    }
}
