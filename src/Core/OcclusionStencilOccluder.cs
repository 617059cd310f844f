/*
 * Runs once in Awake. It fetches a static stencil-write material with _StencilRef 2, created on
 * first use and shared by every occluder, and assigns it to each child SpriteRenderer whose name
 * matches no skip word. Renderers added after Awake keep their own material.
 */
using System;
using UnityEngine;

namespace TopDown.Core
{
    /// <summary>
    /// Attach to a prop root: every child SpriteRenderer (except those whose name contains a skip word)
    /// switches to the stencil-write material, so it "occludes" for the character outline.
    /// </summary>
    public class OcclusionStencilOccluder : MonoBehaviour
    {
        private const string StencilShaderName = "TopDown/SpriteStencilWrite";

        [Tooltip("Child renderers whose name contains any of these words keep their material (ground shadows shouldn't trigger the outline; glow/fill overlays use special shaders, e.g. the rune pillar progress bar).")]
        [SerializeField] private string[] skipNamesContaining = { "shadow", "glow", "fill" };
        /// <summary>
        /// When true, inactive children are converted too, so ones enabled later already carry the
        /// occluder material.
        /// </summary>
        [SerializeField] private bool includeInactiveRenderers = true;

        /// <summary>
        /// Cleared by ResetStatics at the start of each play session so no material carries over
        /// between sessions.
        /// </summary>
        private static Material sharedOccluderMaterial;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            sharedOccluderMaterial = null;
        }

        private void Awake()
        {
            Material material = GetOccluderMaterial();
            if (material == null)
            {
                return;
            }

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(includeInactiveRenderers);
            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = renderers[i];
                if (spriteRenderer == null || ShouldSkip(spriteRenderer.name))
                {
                    continue;
                }

                spriteRenderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so "RockShadow" matches "shadow". Null or empty words
        /// are ignored, and a null list skips nothing.
        /// </summary>
        private bool ShouldSkip(string rendererName)
        {
            if (skipNamesContaining == null)
            {
                return false;
            }

            for (int i = 0; i < skipNamesContaining.Length; i++)
            {
                string word = skipNamesContaining[i];
                if (!string.IsNullOrEmpty(word) && rendererName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static Material GetOccluderMaterial()
        {
            if (sharedOccluderMaterial != null)
            {
                return sharedOccluderMaterial;
            }

            Shader shader = Shader.Find(StencilShaderName);
            // The cache stays null, so each later Awake looks the shader up again; this occluder
            // leaves every material unchanged.
            if (shader == null)
            {
                Debug.LogWarning($"OcclusionStencilOccluder: shader '{StencilShaderName}' not found.");
                return null;
            }

            sharedOccluderMaterial = new Material(shader);
            sharedOccluderMaterial.SetFloat("_StencilRef", 2f);
            return sharedOccluderMaterial;
        }
    }
}
