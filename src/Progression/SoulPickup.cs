/*
 * Runs a collectible soul: when enabled it pops outward in a random direction and slows to rest,
 * and each frame it ages and checks the tagged player. Once the player is inside the magnet radius
 * it speeds up toward them, and within collectDistance it is collected. Collecting adds experience
 * (not while BossRushController.IsActive), banks currency through MetaProgress, plays a cue and an
 * optional effect, then destroys the object. A soul that is not collected fades out over its last
 * fadeDuration seconds and is destroyed when its age reaches lifetime.
 */
using TopDown.Audio;
using TopDown.Core;
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDown.Progression
{
    public class SoulPickup : MonoBehaviour
    {
        [Header("Value")]
        [SerializeField, Min(1f)] private int experienceValue = 1;
        [Tooltip("Souls banked into persistent meta-currency (for the shop) when collected.")]
        [SerializeField, Min(0f)] private int currencyValue = 1;

        [Header("Magnet")]
        [SerializeField] private float magnetRange = 2.4f;
        [SerializeField] private float magnetSpeed = 11f;
        /// <summary>
        /// Speed ramps from 0 toward magnetSpeed at this rate, so reaching 11 at 26 per second
        /// takes about 0.42 seconds.
        /// </summary>
        [SerializeField] private float magnetAcceleration = 26f;
        [SerializeField] private float collectDistance = 0.3f;

        [Header("Spawn Pop")]
        [SerializeField] private float popSpeed = 3.5f;
        [SerializeField] private float popDamping = 9f;

        [Header("Lifetime")]
        [SerializeField] private float lifetime = 25f;
        [SerializeField] private float fadeDuration = 1.5f;

        [Header("Idle Motion")]
        [SerializeField] private float bobAmplitude = 0.08f;
        [SerializeField] private float bobFrequency = 2.5f;

        [Header("Collect Feedback")]
        [SerializeField] private GameObject collectVfxPrefab;
        [SerializeField] private float collectVfxLifetime = 0.6f;
        [SerializeField] private AudioCue collectCue;

        [Header("Sorting")]
        [Tooltip("Particle/sprite sort order. Must sit above ground blood decals (typically 5) and well below character Y-sort (~10000).")]
        [SerializeField] private int sortingOrder = 20;

        [Header("Targeting")]
        [SerializeField] private string playerTag = "Player";

        /// <summary>
        /// Magnet radius multiplier applied to every soul pickup. Static so upgrades can grant it
        /// before any pickup exists.
        /// </summary>
        public static float GlobalMagnetRangeMultiplier { get; private set; } = 1f;

        public static void AddGlobalMagnetRangeBonus(float fraction)
        {
            // Negative fractions are clamped to zero, so bonuses only add up; two 0.25 bonuses
            // give 1.5 until ResetGlobalMagnetRange sets it back to 1.
            GlobalMagnetRangeMultiplier += Mathf.Max(0f, fraction);
        }

        public static void ResetGlobalMagnetRange()
        {
            GlobalMagnetRangeMultiplier = 1f;
        }

        private Transform player;
        private PlayerExperience playerExperience;
        private Vector2 popVelocity;
        private float currentMagnetSpeed;
        private float age;
        /// <summary>
        /// Starts at zero, so a missing player is searched for on the first frame and then every
        /// 0.5 seconds.
        /// </summary>
        private float playerSearchTimer;
        private bool collected;
        private SpriteRenderer[] renderers;
        private Transform bobTarget;
        private Vector3 bobBaseLocalPosition;

        public void Configure(int xpValue)
        {
            experienceValue = Mathf.Max(1, xpValue);
        }

        /// <summary>
        /// Currency may be zero but experience is kept at least 1; the one-argument overload leaves
        /// currencyValue as authored.
        /// </summary>
        public void Configure(int xpValue, int soulCurrency)
        {
            experienceValue = Mathf.Max(1, xpValue);
            currencyValue = Mathf.Max(0, soulCurrency);
        }

        private void Awake()
        {
            renderers = GetComponentsInChildren<SpriteRenderer>(true);
            ApplySortingOrder();

            // Capture the first child's authored local position so the idle bob is a pure offset
            // that returns to rest.
            if (transform.childCount > 0)
            {
                // Only this child bobs, so the bob never adds to the root's pop or magnet
                // movement.
                bobTarget = transform.GetChild(0);
                bobBaseLocalPosition = bobTarget.localPosition;
            }
        }

        private void ApplySortingOrder()
        {
            ParticleSystemRenderer[] particleRenderers = GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < particleRenderers.Length; i++)
            {
                if (particleRenderers[i] == null) continue;
                // Max only raises the order, so a child authored above sortingOrder keeps its own
                // value.
                particleRenderers[i].sortingOrder = Mathf.Max(particleRenderers[i].sortingOrder, sortingOrder);
                // No sorting bias, so the sort order alone keeps the particles above ground decals.
                particleRenderers[i].sortingFudge = 0f;
            }

            if (renderers == null) return;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                renderers[i].sortingOrder = Mathf.Max(renderers[i].sortingOrder, sortingOrder);
            }
        }

        private void OnEnable()
        {
            // OnEnable resets all per-life state, so a re-enabled object pops and ages from the
            // start again.
            float angle = Random.Range(0f, Mathf.PI * 2f);
            popVelocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * popSpeed;
            currentMagnetSpeed = 0f;
            age = 0f;
            collected = false;
            CachePlayer();
        }

        private void Update()
        {
            if (collected) return;

            float delta = Time.deltaTime;
            age += delta;

            // The lifetime check comes before movement, so an expired soul cannot be collected on
            // its last frame.
            if (age >= lifetime)
            {
                Destroy(gameObject);
                return;
            }

            if (player == null)
            {
                playerSearchTimer -= delta;
                if (playerSearchTimer <= 0f)
                {
                    CachePlayer();
                    playerSearchTimer = 0.5f;
                }
            }

            // Spawn pop: burst outward, decay to a standstill.
            if (popVelocity.sqrMagnitude > 0.0001f)
            {
                transform.position += (Vector3)(popVelocity * delta);
                // Each frame the velocity moves toward zero by popDamping times delta; at 60 fps
                // that is 9/60 = 0.15, a 15% drop per frame, and the pop stops once speed is under
                // 0.01.
                popVelocity = Vector2.Lerp(popVelocity, Vector2.zero, Mathf.Clamp01(popDamping * delta));
            }

            if (player != null)
            {
                Vector2 toPlayer = (Vector2)player.position - (Vector2)transform.position;
                float distance = toPlayer.magnitude;

                // Distance is measured after this frame's pop, so a pop that lands near the player
                // collects at once.
                if (distance <= collectDistance)
                {
                    Collect();
                    return;
                }

                if (distance <= magnetRange * GlobalMagnetRangeMultiplier)
                {
                    currentMagnetSpeed = Mathf.MoveTowards(currentMagnetSpeed, magnetSpeed, magnetAcceleration * delta);
                    float step = currentMagnetSpeed * delta;
                    transform.position += (Vector3)(toPlayer.normalized * step);
                }
                else
                {
                    // Leaving the radius drops the speed, so coming back in starts the ramp from
                    // zero again.
                    currentMagnetSpeed = 0f;
                }
            }

            ApplyIdleBob();
            ApplyFadeOut();
        }

        private void ApplyIdleBob()
        {
            if (bobAmplitude <= 0f || bobTarget == null) return;
            // The hash term shifts each soul's phase so nearby souls do not bob in step;
            // bobFrequency is in cycles per second, so 2.5 gives a 0.4 second bob.
            float offset = Mathf.Sin((age + GetEntityId().GetHashCode() * 0.001f) * bobFrequency * Mathf.PI * 2f) * bobAmplitude;
            bobTarget.localPosition = bobBaseLocalPosition + new Vector3(0f, offset, 0f);
        }

        private void ApplyFadeOut()
        {
            // With lifetime 25 and fadeDuration 1.5, fading starts at age 23.5; at age 24.25 the
            // remaining time is 0.75, so alpha is 0.5.
            float remaining = lifetime - age;
            if (remaining > fadeDuration || fadeDuration <= 0f || renderers == null) return;
            float alpha = Mathf.Clamp01(remaining / fadeDuration);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                Color color = renderers[i].color;
                color.a = alpha;
                renderers[i].color = color;
            }
        }

        private void Collect()
        {
            // The flag also stops Update, so the rewards are paid only once even before the
            // destroy takes effect.
            if (collected) return;
            collected = true;
            // Experience is skipped if no PlayerExperience was found, but currency is banked in
            // every case, including boss rush.
            if (playerExperience != null && !BossRushController.IsActive) playerExperience.AddExperience(experienceValue);
            MetaProgress.AddSouls(currencyValue);
            GameAudio.PlaySfx(collectCue, transform.position);

            if (collectVfxPrefab != null)
            {
                GameObject vfx = Instantiate(collectVfxPrefab, transform.position, Quaternion.identity);
                // The effect is a separate object, so it plays on after this pickup is destroyed.
                Destroy(vfx, collectVfxLifetime);
            }

            Destroy(gameObject);
        }

        private void CachePlayer()
        {
            if (string.IsNullOrEmpty(playerTag)) return;
            GameObject playerObject = GameObject.FindGameObjectWithTag(playerTag);
            if (playerObject == null) return;
            player = playerObject.transform;
            playerObject.TryGetComponent(out playerExperience);
            // Looks on the tagged object first, then its children; playerExperience stays null if
            // neither has the component.
            if (playerExperience == null) playerExperience = playerObject.GetComponentInChildren<PlayerExperience>();
        }
    }
}
