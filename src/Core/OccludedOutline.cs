/*
 * Draws a character outline by adding a child SpriteRenderer that copies the body's sprite with a
 * per-instance outline material and a sorting order above props. It can also switch the body to a
 * shared stencil-writing material with stencil reference 1. Awake resolves the body, swaps its
 * material, then builds the outline, and LateUpdate keeps the copy's sprite, flip and visibility
 * matched to the body each frame. Both materials are built from shaders looked up by name, and a
 * missing shader logs a warning instead of throwing.
 */
using UnityEngine;

namespace TopDown.Core
{
    public class OccludedOutline : MonoBehaviour
    {
        private const string CharacterStencilShaderName = "TopDown/SpriteStencilWrite";
        private const string OutlineShaderName = "TopDown/SpriteOccludedOutline";
        private const string PaletteSwapShaderKeyword = "PaletteSwap";

        [SerializeField] private Color outlineColor = Color.white;
        [SerializeField, Range(0f, 1f)] private float alphaCutoff = 0.1f;
        [Tooltip("Outline thickness in texels of the sprite (1 = one pixel-art pixel).")]
        [SerializeField] private float outlineTexels = 1f;
        [Tooltip("Sorting order of the outline copy. Must be above every prop (props Y-sort around ~10000).")]
        [SerializeField] private int outlineSortingOrder = 30000;
        [Tooltip("Character body renderer. Auto-resolved from this object (or children) when empty.")]
        [SerializeField] private SpriteRenderer bodyRenderer;
        [Tooltip("Swap the body material to one that writes stencil Ref 1 so the visible body rejects the outline. Palette-swap bodies already write it from their own shader.")]
        [SerializeField] private bool markBodyAsStencilSource = true;

        /// <summary>
        /// One material shared by every character body; ResetStatics clears it at the start of each
        /// play session.
        /// </summary>
        private static Material sharedCharacterStencilMaterial;

        private SpriteRenderer outlineRenderer;
        private Material outlineMaterial;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so with domain reload turned
        /// off a material from an earlier play session is not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            sharedCharacterStencilMaterial = null;
        }

        private void Awake()
        {
            // Looks on this object first, then among its children.
            if (bodyRenderer == null && !TryGetComponent(out bodyRenderer))
            {
                bodyRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            if (bodyRenderer == null)
            {
                // Disabling stops LateUpdate, so nothing touches a missing body.
                enabled = false;
                return;
            }

            if (markBodyAsStencilSource)
            {
                ApplyBodyStencilMaterial();
            }

            CreateOutlineRenderer();
        }

        private void OnDestroy()
        {
            if (outlineMaterial != null)
            {
                Destroy(outlineMaterial);
                outlineMaterial = null;
            }

            // The outline sits under the body, which can outlive this component.
            if (outlineRenderer != null)
            {
                Destroy(outlineRenderer.gameObject);
            }
        }

        private void ApplyBodyStencilMaterial()
        {
            Material current = bodyRenderer.sharedMaterial;
            // Case-sensitive substring test against the shader name.
            if (current != null && current.shader != null && current.shader.name.Contains(PaletteSwapShaderKeyword))
            {
                // The palette-swap shader writes the stencil bit itself.
                return;
            }

            if (sharedCharacterStencilMaterial == null)
            {
                Shader stencilShader = Shader.Find(CharacterStencilShaderName);
                if (stencilShader == null)
                {
                    Debug.LogWarning($"OccludedOutline: shader '{CharacterStencilShaderName}' not found.", this);
                    // The body keeps its current material, and the outline is still created
                    // afterwards.
                    return;
                }

                sharedCharacterStencilMaterial = new Material(stencilShader);
                sharedCharacterStencilMaterial.SetFloat("_StencilRef", 1f);
            }

            // Every body given the stencil material points at this same shared object.
            bodyRenderer.sharedMaterial = sharedCharacterStencilMaterial;
        }

        private void CreateOutlineRenderer()
        {
            Shader outlineShader = Shader.Find(OutlineShaderName);
            if (outlineShader == null)
            {
                Debug.LogWarning($"OccludedOutline: shader '{OutlineShaderName}' not found.", this);
                enabled = false;
                return;
            }

            outlineMaterial = new Material(outlineShader);
            outlineMaterial.SetColor("_OutlineColor", outlineColor);
            outlineMaterial.SetFloat("_AlphaCutoff", alphaCutoff);
            // Thickness is floored at 0.01, so zero or negative inspector values still pass a
            // positive size to the shader.
            outlineMaterial.SetFloat("_OutlineTexels", Mathf.Max(0.01f, outlineTexels));

            GameObject outlineObject = new GameObject("Occlusion Outline");
            // Parented with an identity local transform so the copy follows the body's position,
            // rotation and scale.
            outlineObject.transform.SetParent(bodyRenderer.transform, false);
            outlineObject.transform.localPosition = Vector3.zero;
            outlineObject.transform.localRotation = Quaternion.identity;
            outlineObject.transform.localScale = Vector3.one;

            outlineRenderer = outlineObject.AddComponent<SpriteRenderer>();
            outlineRenderer.sharedMaterial = outlineMaterial;
            outlineRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            // Sorting layer follows the body, but the order is the configured value, read only
            // here.
            outlineRenderer.sortingOrder = outlineSortingOrder;

            SyncWithBody();
        }

        /// <summary>
        /// LateUpdate runs after animation for the frame, so sprite changes made by an Animator are
        /// copied before rendering.
        /// </summary>
        private void LateUpdate()
        {
            SyncWithBody();
        }

        private void SyncWithBody()
        {
            if (outlineRenderer == null || bodyRenderer == null)
            {
                return;
            }

            // The outline is hidden whenever the body is disabled or has no sprite.
            outlineRenderer.enabled = bodyRenderer.enabled && bodyRenderer.sprite != null;
            outlineRenderer.sprite = bodyRenderer.sprite;
            outlineRenderer.flipX = bodyRenderer.flipX;
            outlineRenderer.flipY = bodyRenderer.flipY;
        }

        /// <summary>
        /// Stores the color as well, so a call made before the material exists is applied when
        /// CreateOutlineRenderer builds it.
        /// </summary>
        public void SetOutlineColor(Color color)
        {
            outlineColor = color;
            if (outlineMaterial != null)
            {
                outlineMaterial.SetColor("_OutlineColor", color);
            }
        }
    }
}
