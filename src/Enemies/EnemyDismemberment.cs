/*
 * Listens to the EnemyHealth events and turns them into separate limb objects. When health first
 * drops to one below max, the arm sprite is spawned and launched, and cripple effects are added.
 * On death the head, plus the arm if it is still on, is launched, and a headless corpse object
 * with HeadlessCorpsePlayback is spawned. Each piece is a new unparented GameObject placed at the
 * enemy pivot plus an offset that mirrors with the body renderer's flipX. Its DismemberedPart gets
 * randomized speeds, spin and a direction taken from the last hit. The corpse sorting formula is a
 * shared static method that the playback component reapplies every frame.
 */
using TopDown.Audio;
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Enemies
{
    // Visually severs the enemy limbs in 2D: an arm falls off when the enemy
    // drops to one heart, the head flies away on death (the arm is launched too
    // if it was still attached) and a headless body spawns that plays its
    // falling frames, stays as the corpse and then fades out.
    // Losing the arm also adds a bleeding stump and slows the enemy down.
    // Requires EnemyHealth; pieces are generated at runtime from the sprites
    // assigned below.
    [RequireComponent(typeof(EnemyHealth))]
    public class EnemyDismemberment : MonoBehaviour
    {
        // Corpse sorting order is derived from the ground Y: the lower the
        // corpse rests on screen, the further in front it is drawn.
        private const int CorpseSortingOrderScale = 100;
        /// <summary>
        /// Worked example: groundY 2.5 gives 10000 - 250 = 9750, while groundY -1 gives 10000 + 100
        /// = 10100, so the lower corpse draws in front. The offset keeps the order positive while
        /// groundY stays under 100.
        /// </summary>
        private const int CorpseSortingOrderOffset = 10000;

        [Header("Part Sprites")]
        [SerializeField]
        private Sprite armSprite;

        [SerializeField]
        private Sprite headSprite;

        [Header("Audio")]
        [Tooltip("Played each time a severed part hits the ground. Later bounces use quieter volume.")]
        [SerializeField]
        private AudioCue partLandCue;

        [Tooltip("Optional one-shot when a part is torn off (gore pop). Leave empty to skip.")]
        [SerializeField]
        private AudioCue partSeverBloodCue;

        [Tooltip("Rotation of the stain blob in degrees.")]
        [SerializeField]
        private float stumpStainRotation;

        [Header("Spawn Offsets (local, X mirrors with facing)")]
        [Tooltip("Where the arm detaches from, relative to the enemy pivot.")]
        [SerializeField]
        private Vector2 armOffset = new Vector2(0.16f, 0.5f);

        [Tooltip("Where the head detaches from, relative to the enemy pivot.")]
        [SerializeField]
        private Vector2 headOffset = new Vector2(0f, 0.72f);

        [Header("Launch Arc")]
        [SerializeField]
        private float launchSpeedMin = 2.2f;

        [SerializeField]
        private float launchSpeedMax = 3.6f;

        [SerializeField]
        private float upwardSpeedMin = 3.2f;

        [SerializeField]
        private float upwardSpeedMax = 4.6f;

        [SerializeField]
        private float gravityStrength = 13f;

        [Tooltip("Random cone (degrees) applied around the hit direction.")]
        [SerializeField]
        private float directionJitterDegrees = 32f;

        [SerializeField]
        private float spinSpeedMin = 320f;

        [SerializeField]
        private float spinSpeedMax = 720f;

        [Header("Blood Trail")]
        [SerializeField]
        private Color bloodTrailColor = new Color(0.62f, 0.05f, 0.06f, 0.95f);

        [Tooltip("Seconds between trail droplets while the part is airborne.")]
        [SerializeField]
        private float bloodTrailInterval = 0.03f;

        [Header("Parts On The Ground")]
        [SerializeField]
        private float partRestSeconds = 8f;

        [SerializeField]
        private float partFadeSeconds = 2f;

        [Tooltip("Volume multiplier applied per ground impact (1st = 1, 2nd = falloff, 3rd = falloff^2...).")]
        [SerializeField]
        [Range(0.1f, 1f)]
        private float partLandBounceVolumeFalloff = 0.55f;

        [Header("Crippled (arm lost)")]
        [Tooltip("Dark blood stain drawn over the shoulder to sell the missing arm, plus a periodic blood drip.")]
        [SerializeField]
        private bool bleedFromStump = true;

        [Header("Stump Stain Placement")]
        [Tooltip("Local position of the blood stain over the missing arm (positive X = right side; mirrors when the sprite faces left). Drag the cyan handle in the Scene view to tune per prefab.")]
        [SerializeField]
        private Vector2 stumpStainOffset = new Vector2(0.16f, 0.5f);

        [SerializeField]
        private Color stumpStainColor = new Color(0.22f, 0.02f, 0.03f, 1f);

        [Tooltip("Scale of the stain blob (1 = about a quarter tile).")]
        [SerializeField]
        private float stumpStainScale = 1f;

        [SerializeField]
        private Color stumpDripColor = new Color(0.62f, 0.05f, 0.06f, 0.95f);

        [Tooltip("Seconds between blood drip droplets while the crippled enemy is alive.")]
        [SerializeField]
        private float stumpDripInterval = 0.35f;

        [Tooltip("Movement speed multiplier applied while the enemy is missing an arm (1 = no slow).")]
        [SerializeField]
        [Range(0.1f, 1f)]
        private float crippledSpeedMultiplier = 0.65f;

        [Header("Headless Body")]
        [Tooltip("Falling animation frames of the headless body; the last frame stays as the corpse.")]
        [SerializeField]
        private Sprite[] headlessBodyFrames;

        [Tooltip("Renderer used to copy facing/material/sorting onto parts and corpse. Auto-found when empty.")]
        [SerializeField]
        private SpriteRenderer bodyRenderer;

        [SerializeField]
        private float headlessFramesPerSecond = 10f;

        [SerializeField]
        private float corpseRestSeconds = 8f;

        [SerializeField]
        private float corpseFadeSeconds = 2f;

        private EnemyHealth enemyHealth;
        /// <summary>
        /// Optional; used only to call Suppress when a headless corpse is spawned.
        /// </summary>
        private SamuraiSliceDeathEffect sliceDeathEffect;
        /// <summary>
        /// Set once, either at one heart or at death, so the arm is never launched twice.
        /// </summary>
        private bool armDetached;
        /// <summary>
        /// Set by SuppressNextDeath and read only in OnDied; nothing in this class clears it again.
        /// </summary>
        private bool suppressed;

        private void Awake()
        {
            // RequireComponent guarantees EnemyHealth when the component is added normally; the
            // null checks elsewhere still cover a missing one.
            TryGetComponent(out enemyHealth);
            TryGetComponent(out sliceDeathEffect);

            // When no SpriteRenderer is found, parts keep the default sorting layer and never
            // mirror their offsets.
            if (bodyRenderer == null)
            {
                TryGetComponent(out bodyRenderer);
            }
        }

        private void OnEnable()
        {
            // Awake runs before OnEnable, so enemyHealth is already resolved here. Events raised
            // while the component is disabled are not seen.
            if (enemyHealth != null)
            {
                enemyHealth.HealthChanged += OnHealthChanged;
                enemyHealth.Died += OnDied;
            }
        }

        private void OnDisable()
        {
            if (enemyHealth != null)
            {
                enemyHealth.HealthChanged -= OnHealthChanged;
                enemyHealth.Died -= OnDied;
            }
        }

        /// <summary>
        /// Must be called before EnemyHealth raises Died to skip the death pieces and the corpse.
        /// </summary>
        public void SuppressNextDeath()
        {
            suppressed = true;
        }

        private void OnHealthChanged(EnemyHealth health, int currentHealth, int maxHealth)
        {
            if (armDetached)
            {
                return;
            }

            // Example: max 3 and current 1 gives true. Max 1 and current 1 gives false, so a
            // one-heart enemy keeps its arm until death. A hit going from 2 straight to 0 also
            // skips this, leaving the arm to OnDied.
            bool reducedToOneHeart = currentHealth == 1 && currentHealth < maxHealth;
            if (!reducedToOneHeart)
            {
                return;
            }

            // The flag is set before launching, so a null armSprite still counts as detached and
            // still applies the cripple effects.
            armDetached = true;
            LaunchPart(armSprite, armOffset, 1f);
            ApplyCrippleEffects();
        }

        private void ApplyCrippleEffects()
        {
            // The component check stops a second ArmStumpBleed from being added if one already
            // exists.
            if (bleedFromStump && !TryGetComponent<ArmStumpBleed>(out _))
            {
                gameObject.AddComponent<ArmStumpBleed>().Configure(
                    bodyRenderer,
                    stumpStainOffset,
                    stumpStainRotation,
                    stumpStainColor,
                    stumpStainScale,
                    stumpDripColor,
                    stumpDripInterval);
            }

            // A multiplier of 1 skips the calls. Each duelist type is checked on its own, and an
            // enemy with neither gets no slow.
            if (crippledSpeedMultiplier < 1f)
            {
                if (TryGetComponent(out EnemyShadowDuelist shadowDuelist))
                {
                    shadowDuelist.ApplyCrippleSpeedMultiplier(crippledSpeedMultiplier);
                }

                if (TryGetComponent(out EnemySwordsmanDuelist swordsmanDuelist))
                {
                    swordsmanDuelist.ApplyCrippleSpeedMultiplier(crippledSpeedMultiplier);
                }
            }
        }

        private void OnDied(EnemyHealth health)
        {
            if (suppressed)
            {
                return;
            }

            // An arm still attached at death uses energy 0.85, while the head gets 1.15, so the
            // head tends to fly further.
            if (!armDetached)
            {
                armDetached = true;
                LaunchPart(armSprite, armOffset, 0.85f);
            }

            LaunchPart(headSprite, headOffset, 1.15f);
            // Parts are launched first, then the corpse. The corpse suppresses the slice death
            // effect only if it actually spawns.
            SpawnHeadlessCorpse();
        }

        private void LaunchPart(Sprite partSprite, Vector2 localOffset, float energyMultiplier)
        {
            if (partSprite == null)
            {
                return;
            }

            // Example: armOffset (0.16, 0.5) with flipX set spawns the arm at (-0.16, 0.5) from
            // the pivot.
            bool faceFlipped = bodyRenderer != null && bodyRenderer.flipX;
            Vector3 worldOffset = new Vector3(faceFlipped ? -localOffset.x : localOffset.x, localOffset.y, 0f);

            // The object has no parent, so it stays in the scene when the enemy object is
            // destroyed.
            var partObject = new GameObject(name + "_" + partSprite.name);
            partObject.transform.position = transform.position + worldOffset;
            partObject.transform.rotation = Quaternion.identity;

            var partRenderer = partObject.AddComponent<SpriteRenderer>();
            partRenderer.sprite = partSprite;

            if (bodyRenderer != null)
            {
                // Same sorting layer and facing as the body the limb just left.
                partRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
                partRenderer.flipX = faceFlipped;
            }

            GameAudio.PlaySfx(partSeverBloodCue, partObject.transform.position);

            Vector2 launchDirection = ResolveLaunchDirection();

            // Both speeds scale with energy. For the head, 2.2–3.6 × 1.15 gives 2.53–4.14. The
            // offset's Y is passed on floored at 0.05, so it is never zero or negative.
            partObject.AddComponent<DismemberedPart>().Initialize(
                launchDirection,
                Random.Range(launchSpeedMin, launchSpeedMax) * energyMultiplier,
                Random.Range(upwardSpeedMin, upwardSpeedMax) * energyMultiplier,
                Mathf.Max(0.05f, localOffset.y),
                gravityStrength,
                Random.Range(spinSpeedMin, spinSpeedMax),
                bloodTrailColor,
                bloodTrailInterval,
                partRestSeconds,
                partFadeSeconds,
                partLandCue,
                partLandBounceVolumeFalloff);
        }

        private Vector2 ResolveLaunchDirection()
        {
            // A direction with length under 0.01 (squared under 0.0001) counts as missing and is
            // replaced by a random unit direction.
            Vector2 baseDirection = enemyHealth != null ? enemyHealth.LastHitDirection : Vector2.zero;
            if (baseDirection.sqrMagnitude < 0.0001f)
            {
                baseDirection = Random.insideUnitCircle.normalized;
            }

            // Rotates about Z by up to ±directionJitterDegrees. Example: hit direction (1, 0) with
            // jitter 32 gives about (0.85, 0.53).
            float jitter = Random.Range(-directionJitterDegrees, directionJitterDegrees);
            return (Vector2)(Quaternion.Euler(0f, 0f, jitter) * baseDirection.normalized);
        }

        private void SpawnHeadlessCorpse()
        {
            // Without frames there is no corpse, and the slice effect is left active.
            if (headlessBodyFrames == null || headlessBodyFrames.Length == 0)
            {
                return;
            }

            if (sliceDeathEffect != null)
            {
                // The headless remains replace the slice death effect.
                sliceDeathEffect.Suppress();
            }

            var corpseObject = new GameObject(name + "_Headless");
            corpseObject.transform.position = transform.position;

            var corpseRenderer = corpseObject.AddComponent<SpriteRenderer>();
            corpseRenderer.sprite = headlessBodyFrames[0];

            if (bodyRenderer != null)
            {
                corpseRenderer.flipX = bodyRenderer.flipX;
                Color corpseColor = bodyRenderer.color;
                // Alpha is forced to 1 so the corpse starts opaque even if the body was partly
                // transparent. HeadlessCorpsePlayback later fades from this color.
                corpseColor.a = 1f;
                corpseRenderer.color = corpseColor;

                corpseRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
                corpseRenderer.sharedMaterial = bodyRenderer.sharedMaterial;
            }

            // Uses the enemy pivot's Y as the ground height.
            ApplyCorpseSorting(corpseRenderer, corpseObject.transform.position.y);

            corpseObject.AddComponent<HeadlessCorpsePlayback>().Configure(
                headlessBodyFrames,
                headlessFramesPerSecond,
                corpseRestSeconds,
                corpseFadeSeconds);
        }

        /// <summary>
        /// Shared with HeadlessCorpsePlayback. A null renderer is ignored.
        /// </summary>
        internal static void ApplyCorpseSorting(SpriteRenderer corpseRenderer, float groundY)
        {
            if (corpseRenderer == null)
            {
                return;
            }

            corpseRenderer.sortingOrder = CorpseSortingOrderOffset - Mathf.RoundToInt(groundY * CorpseSortingOrderScale);
        }
    }

    // Plays an animation sprite array forward and then leaves the last frame on
    // screen as the corpse, fading the renderer out after the rest time.
    public class HeadlessCorpsePlayback : MonoBehaviour
    {
        private SpriteRenderer corpseRenderer;
        private Sprite[] frames;
        private float framesPerSecond = 10f;
        private float restSeconds = 8f;
        private float fadeSeconds = 2f;
        private float elapsed;
        private Color initialColor = Color.white;

        /// <summary>
        /// Must be called right after AddComponent; until then the fields keep their defaults, and
        /// Update does nothing while frames is null. Inputs are clamped to at least 1 fps, 0.5 s
        /// rest and 0.05 s fade.
        /// </summary>
        public void Configure(Sprite[] animationFrames, float fps, float restLifetimeSeconds, float fadeDurationSeconds)
        {
            frames = animationFrames;
            framesPerSecond = Mathf.Max(1f, fps);
            restSeconds = Mathf.Max(0.5f, restLifetimeSeconds);
            fadeSeconds = Mathf.Max(0.05f, fadeDurationSeconds);

            TryGetComponent(out corpseRenderer);
            if (corpseRenderer != null)
            {
                // The renderer's color at configure time becomes the base that is faded out.
                // SpawnHeadlessCorpse sets that color before calling Configure.
                initialColor = corpseRenderer.color;
            }

            EnemyDismemberment.ApplyCorpseSorting(corpseRenderer, transform.position.y);
        }

        /// <summary>
        /// Reading the position every frame keeps the order right if the corpse object is moved.
        /// </summary>
        private void LateUpdate()
        {
            // Re-apply the ground-based sorting order every frame.
            EnemyDismemberment.ApplyCorpseSorting(corpseRenderer, transform.position.y);
        }

        private void Update()
        {
            if (corpseRenderer == null || frames == null || frames.Length == 0)
            {
                return;
            }

            elapsed += Time.deltaTime;

            // Example: 10 fps with 6 frames at elapsed 0.25 gives floor(2.5) = 2. From 0.5 s on,
            // the index clamps to 5, the final corpse frame.
            int frameIndex = Mathf.Min(Mathf.FloorToInt(elapsed * framesPerSecond), frames.Length - 1);
            corpseRenderer.sprite = frames[frameIndex];

            // Example: 6 frames at 10 fps lasts 0.6 s, so the fade starts at 0.6 + 8 = 8.6 s. With
            // a 2 s fade, the object is destroyed once elapsed reaches 10.6 s.
            float animationDuration = frames.Length / framesPerSecond;
            float fadeStart = animationDuration + restSeconds;
            if (elapsed <= fadeStart)
            {
                return;
            }

            float fadeProgress = (elapsed - fadeStart) / fadeSeconds;
            if (fadeProgress >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            Color fadedColor = initialColor;
            // Alpha scales from the captured base. At elapsed 9.6 in the example above, progress
            // is 0.5, so alpha is halved.
            fadedColor.a = initialColor.a * (1f - fadeProgress);
            corpseRenderer.color = fadedColor;
        }
    }
}
