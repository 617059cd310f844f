/*
 * Makes a collider-bearing prop respond to slashes. It exposes its surface material, impact sound,
 * optional impact VFX and attacker knockback values through the combat interfaces it implements.
 * On a hit it shakes its visual transform back and forth along the slash direction with decaying
 * amplitude. Awake records the visual's resting local position. Each hit restarts the shake from
 * that rest position, and disabling the component stops any shake and puts the visual back.
 */
using System.Collections;
using TopDown.Audio;
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Environment
{
    [RequireComponent(typeof(Collider2D))]
    public class SlashableProp : MonoBehaviour, ISlashHittable, ISlashAttackerKnockback, ISlashImpactCustomization
    {
        [Header("Material")]
        [Tooltip("Elige el tipo de superficie. Asigna el AudioCue (y VFX opcional) debajo.")]
        [SerializeField] PropImpactMaterial material;
        [SerializeField] AudioCue impactCue;
        [Tooltip("Si está vacío, se usa el Impact Vfx Prefab del SlashHitbox.")]
        [SerializeField] GameObject impactVfxPrefab;
        [SerializeField] float impactVfxLifetime = 0.35f;

        [Header("Attacker Knockback")]
        [SerializeField] float attackerKnockbackDistance = 0.28f;
        [SerializeField] float attackerKnockbackDuration = 0.09f;

        [Header("Prop Reaction")]
        [Tooltip("Pequeño temblor del visual al ser golpeado. Desactívalo en paredes del arena.")]
        [SerializeField] bool shakeVisual = true;
        [SerializeField] float shakeDistance = 0.04f;
        [SerializeField] float shakeDuration = 0.08f;
        [SerializeField] Transform visualTransform;

        Vector3 visualBaseLocalPosition;
        Coroutine shakeRoutine;
        /// <summary>
        /// Always true, so every slash on this prop is reported as producing feedback.
        /// </summary>
        public bool ShouldEmitSlashFeedback => true;

        public float AttackerKnockbackDistance => attackerKnockbackDistance;
        public float AttackerKnockbackDuration => attackerKnockbackDuration;
        public PropImpactMaterial Material => material;
        public AudioCue ImpactCue => impactCue;

        void Awake()
        {
            if (visualTransform == null)
            {
                // Falls back to shaking the prop's own transform.
                visualTransform = transform;
            }

            // Captured once, so any shake ends by snapping the visual back to this position.
            visualBaseLocalPosition = visualTransform.localPosition;
        }

        void OnDisable()
        {
            StopShake();

            // When shaking is off the visual was never moved, so there is nothing to restore.
            if (visualTransform != null && shakeVisual)
            {
                visualTransform.localPosition = visualBaseLocalPosition;
            }
        }

        public bool TryGetImpactVfx(out GameObject prefab, out float lifetime)
        {
            prefab = impactVfxPrefab;
            lifetime = impactVfxLifetime;
            // Returns false when no prefab is assigned, even though lifetime is still filled in.
            return impactVfxPrefab != null;
        }

        public bool TryGetImpactCue(out AudioCue cue)
        {
            cue = impactCue;
            return impactCue != null;
        }

        public void OnSlashHit(Vector2 slashDirection, Vector2 hitPoint)
        {
            if (!shakeVisual || visualTransform == null || Mathf.Approximately(shakeDistance, 0f))
            {
                return;
            }

            Vector2 direction = slashDirection;

            // A zero slash direction would normalize to zero and give no shake, so it defaults to
            // right.
            if (Mathf.Approximately(direction.sqrMagnitude, 0f))
            {
                direction = Vector2.right;
            }

            // Stops a running shake first so two coroutines never write the position at once.
            StopShake();
            shakeRoutine = StartCoroutine(ShakeRoutine(direction.normalized));
        }

        IEnumerator ShakeRoutine(Vector2 direction)
        {
            // The 0.01 floor prevents a division by zero below.
            float duration = Mathf.Max(0.01f, shakeDuration);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                float remainingForce = 1f - t;
                Vector3 offset = direction * (shakeDistance * remainingForce);

                // The sign flips every 1/40 second. With duration 0.08, at elapsed 0.03 the
                // amplitude is 0.04 × 0.625 = 0.025, and (int)1.2 = 1 is odd, so the offset is
                // negated.
                if ((int)(elapsed * 40f) % 2 == 1)
                {
                    offset = -offset;
                }

                visualTransform.localPosition = visualBaseLocalPosition + offset;
                yield return null;
            }

            // The last frame already has zero amplitude, and this resets the position exactly
            // after the loop.
            visualTransform.localPosition = visualBaseLocalPosition;
            shakeRoutine = null;
        }

        void StopShake()
        {
            if (shakeRoutine == null)
            {
                return;
            }

            StopCoroutine(shakeRoutine);
            shakeRoutine = null;
        }
    }
}
