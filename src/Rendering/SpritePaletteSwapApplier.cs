/*
 * Pushes the serialized hue-swap and flash settings into the SpriteRenderer's per-renderer
 * MaterialPropertyBlock, so the sprite's shader can recolor one hue band and flash without a
 * separate material instance. Awake caches the renderer and applies the settings once. SetFlash
 * and ClearFlash change the flash state and apply again. In edit mode, OnValidate applies again
 * while the inspector is being edited.
 */
using UnityEngine;

namespace TopDown.Rendering
{
    public class SpritePaletteSwapApplier : MonoBehaviour
    {
        [Header("Source (the color you want to replace)")]
        [Tooltip("Hue in 0..1 (0.66 = blue, 0.0 = red, 0.33 = green, 0.08 = orange).")]
        [SerializeField, Range(0f, 1f)] private float sourceHue = 0.66f;
        [Tooltip("Half-width of the hue window to replace. Larger = catches more hues around the source.")]
        [SerializeField, Range(0f, 0.5f)] private float sourceHueRange = 0.10f;
        [Tooltip("Edge softness so the swap doesn't show a hard seam on anti-aliased outlines.")]
        [SerializeField, Range(0f, 0.5f)] private float hueFalloff = 0.04f;

        [Header("Filter")]
        [Tooltip("Saturation below this is ignored, so greys/white/black stay untouched.")]
        [SerializeField, Range(0f, 1f)] private float minSaturation = 0.30f;

        [Header("Target (the replacement hue)")]
        [SerializeField, Range(0f, 1f)] private float targetHue;

        [Header("Target intensity (optional)")]
        [Tooltip("Multiplies the replaced color's saturation. >1 makes the new hue more vivid. 1 = keep original.")]
        [SerializeField, Range(0f, 3f)] private float targetSaturationGain = 1f;
        [Tooltip("Multiplies the replaced color's brightness. >1 lifts dark source colors (e.g. dark navy -> bright red). 1 = keep original.")]
        [SerializeField, Range(0f, 3f)] private float targetValueGain = 1f;

        /// <summary>
        /// Reused for every Apply. It is null until Awake or OnValidate creates it, and Apply does
        /// nothing while it or the renderer is null.
        /// </summary>
        private MaterialPropertyBlock block;
        private SpriteRenderer spriteRenderer;
        /// <summary>
        /// Kept in 0..1 by SetFlash, and set back to 0 by ClearFlash.
        /// </summary>
        private float flashAmount;
        private Color flashColor = Color.white;

        /// <summary>
        /// The property names are hashed once per type, so Apply does no string lookups. Each name
        /// must match a property of the sprite material's shader, or that value has no effect.
        /// </summary>
        private static readonly int SourceHueId       = Shader.PropertyToID("_SourceHue");
        private static readonly int SourceHueRangeId  = Shader.PropertyToID("_SourceHueRange");
        private static readonly int TargetHueId       = Shader.PropertyToID("_TargetHue");
        private static readonly int HueFalloffId      = Shader.PropertyToID("_HueFalloff");
        private static readonly int MinSaturationId   = Shader.PropertyToID("_MinSaturation");
        private static readonly int TargetSatGainId   = Shader.PropertyToID("_TargetSatGain");
        private static readonly int TargetValGainId   = Shader.PropertyToID("_TargetValGain");
        private static readonly int FlashAmountId     = Shader.PropertyToID("_FlashAmount");
        private static readonly int FlashColorId      = Shader.PropertyToID("_FlashColor");

        private void Awake()
        {
            // With no SpriteRenderer, block stays null, so later SetFlash and Apply calls do
            // nothing.
            if (!TryGetComponent(out spriteRenderer))
            {
                Debug.LogWarning($"[SpritePaletteSwapApplier] No SpriteRenderer on {gameObject.name}.", this);
                return;
            }
            block = new MaterialPropertyBlock();
            Apply();
        }

        public void SetFlash(float amount, Color color)
        {
            // An amount of 1.4 is stored as 1, and -0.2 is stored as 0.
            flashAmount = Mathf.Clamp01(amount);
            flashColor = color;
            Apply();
        }

        public void ClearFlash()
        {
            SetFlash(0f, Color.white);
        }

        public void Apply()
        {
            if (spriteRenderer == null || block == null)
            {
                return;
            }

            // Reading the renderer's current block first keeps values that other code wrote to it.
            // SetPropertyBlock replaces the whole block, so skipping this read would erase those
            // values.
            spriteRenderer.GetPropertyBlock(block);
            block.SetFloat(SourceHueId, sourceHue);
            block.SetFloat(SourceHueRangeId, sourceHueRange);
            block.SetFloat(TargetHueId, targetHue);
            block.SetFloat(HueFalloffId, hueFalloff);
            block.SetFloat(MinSaturationId, minSaturation);
            block.SetFloat(TargetSatGainId, targetSaturationGain);
            block.SetFloat(TargetValGainId, targetValueGain);
            block.SetFloat(FlashAmountId, flashAmount);
            block.SetColor(FlashColorId, flashColor);
            spriteRenderer.SetPropertyBlock(block);
        }

        private void OnValidate()
        {
            // During play this returns, so inspector edits reach the renderer only on the next
            // Apply, SetFlash or ClearFlash.
            if (Application.isPlaying)
            {
                return;
            }
            // In edit mode OnValidate can run before Awake, so it looks up the renderer and
            // creates the block itself.
            if (!TryGetComponent(out spriteRenderer))
            {
                return;
            }
            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
            Apply();
        }
    }
}
