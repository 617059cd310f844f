/*
 * Animates one cut half of a sliced sprite: Initialize records its start pose and targets, then
 * Update eases it toward an offset position and extra Z rotation while either driving a dissolve
 * material or fading alpha. The object destroys itself shortly after its lifetime ends and frees
 * the runtime sprite, texture and materials it was handed.
 */
using UnityEngine;

namespace TopDown.Combat
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class SamuraiSlicePieceMotion : MonoBehaviour
    {
        // Dissolve amount for burn-away deaths (counter kills), driven over the piece's
        // flight on its own material instance.
        private static readonly int DissolveAmountId = Shader.PropertyToID("_DissolveAmount");

        private SpriteRenderer spriteRenderer;
        private Sprite generatedSprite;
        private Texture2D generatedTexture;
        private Material burnMaterial;
        private Material ownedMaterial;
        private Vector3 startPosition;
        private Vector3 targetPosition;
        private Quaternion startRotation;
        private Quaternion targetRotation;
        private Color startColor;
        private float duration = 0.7f;
        private float elapsed;
        private bool fadeOut = true;
        private bool isInitialized;
        private bool isBurning;

        private void Awake()
        {
            // Awake also runs inside AddComponent on an active object, so the renderer is normally
            // found before Initialize is called.
            TryGetComponent(out spriteRenderer);
        }

        public void Initialize(Vector3 moveOffset, float rotationDegrees, float lifetime, bool shouldFadeOut,
            Sprite runtimeSprite, Texture2D runtimeTexture = null, Material burnMaterialInstance = null,
            Material ownedMaterialInstance = null)
        {
            if (spriteRenderer == null)
            {
                TryGetComponent(out spriteRenderer);
            }

            generatedSprite = runtimeSprite;
            generatedTexture = runtimeTexture;
            burnMaterial = burnMaterialInstance;
            ownedMaterial = ownedMaterialInstance;
            isBurning = burnMaterial != null;
            // Floored at 0.01 s so elapsed / duration never divides by zero.
            duration = Mathf.Max(0.01f, lifetime);
            fadeOut = shouldFadeOut;
            startPosition = transform.position;
            // The offset is in world units, while the extra rotation turns about the piece's own Z
            // axis.
            targetPosition = startPosition + moveOffset;
            startRotation = transform.rotation;
            targetRotation = startRotation * Quaternion.Euler(0f, 0f, rotationDegrees);
            startColor = spriteRenderer != null ? spriteRenderer.color : Color.white;
            elapsed = 0f;
            isInitialized = true;
            // Destruction is set 0.05 s after the animation ends so the last frames can reach
            // normalized time 1.
            Destroy(gameObject, duration + 0.05f);
        }

        private void Update()
        {
            if (!isInitialized)
            {
                return;
            }

            elapsed += Time.deltaTime;
            float normalizedTime = Mathf.Clamp01(elapsed / duration);
            // SmoothStep eases in and out: at a quarter of the duration the piece has covered
            // 0.15625 of its path, at half exactly half.
            float easedTime = Mathf.SmoothStep(0f, 1f, normalizedTime);

            transform.position = Vector3.Lerp(startPosition, targetPosition, easedTime);
            transform.rotation = Quaternion.Slerp(startRotation, targetRotation, easedTime);

            // Burning pieces skip the alpha fade; the dissolve alone hides them.
            if (isBurning)
            {
                // Linear 1:1 with normalized time so the dissolve finishes just before
                // the piece is destroyed.
                burnMaterial.SetFloat(DissolveAmountId, normalizedTime);
                return;
            }

            if (fadeOut && spriteRenderer != null)
            {
                Color color = startColor;
                color.a = Mathf.Lerp(startColor.a, 0f, easedTime);
                spriteRenderer.color = color;
            }
        }

        private void OnDestroy()
        {
            if (generatedSprite != null)
            {
                Destroy(generatedSprite);
            }

            if (generatedTexture != null)
            {
                Destroy(generatedTexture);
            }

            if (burnMaterial != null)
            {
                Destroy(burnMaterial);
            }

            // Avoids a second Destroy when the same material was passed as both burn and owned.
            if (ownedMaterial != null && ownedMaterial != burnMaterial)
            {
                Destroy(ownedMaterial);
            }
        }
    }
}
