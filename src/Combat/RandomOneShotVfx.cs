using TopDown.Audio;
using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// A one-shot visual effect: a pool of alternative prefabs (e.g. several blood or dust
    /// variants), one picked at random each time, spawned at a world position optionally
    /// aligned to a direction, then self-destructed.
    ///
    /// It is not a Component on its own — the owning script holds it as a serialized field
    /// and calls <see cref="Play(Vector3, Vector2)"/>.
    ///
    /// The picked prefab can be either:
    ///  • a SpriteSheetVfx prefab (preferred) — spawned through the shared VfxPool so
    ///    repeated hits reuse instances, or
    ///  • a Particles / Animator prefab — instantiated normally and, when
    ///    <see cref="fallbackLifetime"/> is set, force-cleaned after that many seconds.
    /// </summary>
    [System.Serializable]
    public class RandomOneShotVfx
    {
        [Tooltip("One is picked at random each time. Add several blood/dust variants here.")]
        [SerializeField] private GameObject[] variants;
        [Tooltip("Random uniform scale range applied on spawn (x = min, y = max). Use (1,1) for none.")]
        [SerializeField] private Vector2 uniformScaleRange = Vector2.one;
        [Tooltip("Rotate the VFX to face the hit / attack direction.")]
        [SerializeField] private bool alignToDirection;
        [Tooltip("Give the VFX a fully random Z rotation (good for splats). Ignored if 'Align To Direction' is on.")]
        [SerializeField] private bool randomizeRotation = true;
        [Tooltip("For side-on effects: when the direction points left, mirror the VFX horizontally instead of rotating it 180° (a 180° spin also flips it vertically, making it look upside-down). Keeps the effect upright. Overrides 'Align To Direction' for the horizontal axis.")]
        [SerializeField] private bool mirrorHorizontallyForLeft;
        [Tooltip("Always mirror the VFX horizontally. Use to flip which way a directional effect (e.g. counter smoke) trails. Combines with 'Mirror Horizontally For Left' (both on = cancels out when facing left).")]
        [SerializeField] private bool flipHorizontal;
        [Tooltip("Extra +/- degrees of random rotation on top of the base orientation.")]
        [SerializeField] private float rotationJitterDegrees;
        [Tooltip("Reuse instances from a shared pool (only used for SpriteSheetVfx prefabs). Uncheck for particle/animator prefabs.")]
        [SerializeField] private bool usePool = true;
        [Tooltip("If > 0, the spawned instance is force-cleaned after this many seconds. Set this for particle/animator prefabs that don't stop themselves.")]
        [SerializeField] private float fallbackLifetime;
        [Tooltip("Optional SFX played when a variant actually spawns. Leave empty to stay silent.")]
        [SerializeField] private AudioCue sfxCue;

        /// <summary>
        /// True when at least one slot holds a prefab; an array of only empty slots counts as
        /// having no variants, matching what PickVariant can return.
        /// </summary>
        public bool HasVariants
        {
            get
            {
                if (variants == null) return false;
                for (int i = 0; i < variants.Length; i++)
                    if (variants[i] != null) return true;
                return false;
            }
        }

        /// <summary>Spawns a random variant. Returns the spawned instance (null if none available).</summary>
        public GameObject Play(Vector3 position, Vector2 direction = default)
        {
            return Play(position, direction, out _);
        }

        /// <summary>
        /// Spawns a random variant and reports the actual world-space direction the visual
        /// points along — including every orientation rule (mirror / spin-to-align / random
        /// jitter), not just the caller's <paramref name="direction"/>. Callers can use this
        /// so damage and impulse line up with the sprite that was drawn.
        /// </summary>
        public GameObject Play(Vector3 position, Vector2 direction, out Vector2 firedDirection)
        {
            // Assigned before the early return so the out value is the caller's direction when
            // nothing spawns.
            firedDirection = direction;
            GameObject prefab = PickVariant();
            if (prefab == null) return null;

            // Is the visual travelling leftwards? mirrorHorizontallyForLeft is meant for
            // prefabs whose native forward is RIGHT, so flag = direction.x < 0. flipHorizontal
            // INVERTS that flag — it's for prefabs whose native forward is LEFT, so they
            // mirror when the attack faces RIGHT. Effective flag = XOR of the two:
            // both on at a left-facing direction = back to NOT mirrored.
            bool flipHorizontalEffective = (mirrorHorizontallyForLeft && direction.x < -0.0001f)
                                           ^ flipHorizontal;

            // Base orientation drives only rotation — mirror and rotate are kept as
            // separate concepts because a 180° flip on top of a -1 X scale would also
            // invert Y, turning the VFX upside down when facing left. Scale X handles the
            // mirror, rotation handles alignment to the attack direction (or random spin
            // for splat variants).
            Quaternion rotation = Quaternion.identity;
            // The 0.0001 squared-magnitude floor treats a zero or near-zero direction as "no
            // direction", which falls through to random spin instead of Atan2(0,0).
            if (alignToDirection && !mirrorHorizontallyForLeft && direction.sqrMagnitude > 0.0001f)
            {
                // Guard: with mirrorHorizontallyForLeft on, alignToDirection is skipped so
                // we never compound a rotation with a horizontal mirror.
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                rotation = Quaternion.Euler(0f, 0f, angle);
            }
            else if (randomizeRotation)
            {
                rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            }

            // Jitter multiplies onto whichever base was chosen, including identity, so it still
            // applies when neither align nor randomize is on.
            if (rotationJitterDegrees > 0f)
                rotation *= Quaternion.Euler(0f, 0f, Random.Range(-rotationJitterDegrees, rotationJitterDegrees));

            // Derive the FINAL world-space facing once the rotation jitter has been applied.
            firedDirection = (Vector2)(rotation * (flipHorizontalEffective ? Vector3.left : Vector3.right));

            // Pooling is only taken for SpriteSheetVfx prefabs; with usePool on, a particle or
            // animator prefab still goes through Object.Instantiate.
            bool isSpriteSheetVfx = prefab.GetComponent<SpriteSheetVfx>() != null;
            GameObject instance = usePool && isSpriteSheetVfx
                ? VfxPool.Spawn(prefab, position, rotation)
                : Object.Instantiate(prefab, position, rotation);

            // The pool may hand back nothing; in that case no scale, lifetime or sound is applied.
            if (instance == null) return null;

            // Min/Max let the range be entered in either order, e.g. (1.4, 0.8) samples between
            // 0.8 and 1.4.
            float minScale = Mathf.Min(uniformScaleRange.x, uniformScaleRange.y);
            float maxScale = Mathf.Max(uniformScaleRange.x, uniformScaleRange.y);
            // Scale is only written when it differs from 1 or a mirror is needed, so a prefab's
            // authored scale survives when the range is (1,1) and no flip applies.
            bool needsScale = !Mathf.Approximately(minScale, 1f) || !Mathf.Approximately(maxScale, 1f);

            if (needsScale || flipHorizontalEffective)
            {
                // Example: range (0.8,1.2) rolling 1.1 with the flip on gives localScale (-1.1,
                // 1.1, 1.1).
                float scale = needsScale ? Random.Range(minScale, maxScale) : 1f;
                instance.transform.localScale = new Vector3(
                    flipHorizontalEffective ? -scale : scale,
                    scale,
                    scale
                );
            }

            // Generic particle/animator prefabs don't know about the pool, so they get a
            // VfxLifetime fallback (only when explicitly asked — SpriteSheetVfx prefabs are
            // left out so they are not double-cleaned by this timer).
            if (fallbackLifetime > 0f && !isSpriteSheetVfx)
            {
                VfxLifetime lifetime;
                // Reuses a VfxLifetime already on the prefab rather than adding a second one.
                if (!instance.TryGetComponent(out lifetime))
                    lifetime = instance.AddComponent<VfxLifetime>();
                lifetime.Begin(fallbackLifetime);
            }

            // Fire-and-forget SFX at the spawn point.
            GameAudio.PlaySfx(sfxCue, position);

            return instance;
        }

        /// <summary>
        /// Returns null when the array is empty or every slot is empty.
        /// </summary>
        private GameObject PickVariant()
        {
            if (variants == null || variants.Length == 0) return null;
            // A single slot is returned as is, even when it is empty.
            if (variants.Length == 1) return variants[0];

            // Starts at a random slot and walks forward with wrap-around, so empty slots are
            // skipped and the next filled one is taken; the slot just after a gap is therefore
            // picked more often.
            int start = Random.Range(0, variants.Length);
            for (int i = 0; i < variants.Length; i++)
            {
                GameObject candidate = variants[(start + i) % variants.Length];
                if (candidate != null) return candidate;
            }
            return null;
        }
    }
}
