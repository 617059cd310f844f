/*
 * Shuts the player down when OneHitHealth raises Died: disables the combat, parry and dodge
 * components, zeroes body velocity, clears facing locks and locks movement, fires the Death
 * trigger, spawns an optional effect and plays a scripted tint-and-squash on the sprite.
 * References not set in the Inspector are looked up on the same GameObject in Awake. The Died
 * subscription lasts from OnEnable to OnDisable, and disabling or destroying the component stops
 * the scripted animation wherever it has reached.
 */
using System.Collections;
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Core
{
    [RequireComponent(typeof(OneHitHealth))]
    [RequireComponent(typeof(PlayerController))]
    public class PlayerDeathHandler : MonoBehaviour
    {
        [SerializeField] private OneHitHealth health;
        [SerializeField] private PlayerController playerController;
        [SerializeField] private PlayerCombat playerCombat;
        [SerializeField] private PlayerParry playerParry;
        [SerializeField] private PlayerDodgeRoll playerDodgeRoll;
        [SerializeField] private PlayerAnimationController animationController;
        [SerializeField] private Rigidbody2D velocitySource;
        [SerializeField] private SpriteRenderer visualRenderer;

        [Header("Death Visuals")]
        [SerializeField] private GameObject deathVfxPrefab;
        /// <summary>
        /// Seconds before the spawned effect object is destroyed.
        /// </summary>
        [SerializeField] private float deathVfxLifetime = 1.25f;
        [SerializeField] private bool playScriptedDeathAnimation = true;
        /// <summary>
        /// Length of the scripted tint-and-squash; values below 0.01 s are raised to 0.01.
        /// </summary>
        [SerializeField] private float scriptedAnimationDuration = 0.65f;
        /// <summary>
        /// Absolute color the sprite blends to, not a multiplier on its current color.
        /// </summary>
        [SerializeField] private Color deathTint = new Color(1f, 0.35f, 0.35f, 1f);
        [SerializeField] private Vector3 deathLocalOffset = new Vector3(0f, -0.05f, 0f);
        /// <summary>
        /// Multiplied per axis onto the starting scale: the default makes the sprite 105% as wide
        /// and 75% as tall.
        /// </summary>
        [SerializeField] private Vector3 deathScaleMultiplier = new Vector3(1.05f, 0.75f, 1f);

        private Coroutine deathAnimationRoutine;
        /// <summary>
        /// Set in Awake only when a SpriteRenderer was found; the scripted animation will not start
        /// without it.
        /// </summary>
        private bool hasVisualDefaults;

        private void Awake()
        {
            if (health == null)
            {
                TryGetComponent(out health);
            }

            if (playerController == null)
            {
                TryGetComponent(out playerController);
            }

            if (playerCombat == null)
            {
                TryGetComponent(out playerCombat);
            }

            if (playerParry == null)
            {
                TryGetComponent(out playerParry);
            }

            if (playerDodgeRoll == null)
            {
                TryGetComponent(out playerDodgeRoll);
            }

            if (animationController == null)
            {
                TryGetComponent(out animationController);
            }

            if (velocitySource == null)
            {
                TryGetComponent(out velocitySource);
            }

            if (visualRenderer == null)
            {
                TryGetComponent(out visualRenderer);
            }

            CacheVisualDefaults();
        }

        private void OnEnable()
        {
            if (health != null)
            {
                health.Died += OnPlayerDied;
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.Died -= OnPlayerDied;
            }

            StopDeathAnimationRoutine();
        }

        private void OnDestroy()
        {
            StopDeathAnimationRoutine();
        }

        private void OnPlayerDied(OneHitHealth _)
        {
            // Disabled components get no further Update calls, so combat, parry and dodge stop
            // acting before movement is locked.
            DisableActionComponents();
            StopBodyMotion();

            if (playerController != null)
            {
                // Dropping lock counts first keeps facing from staying pinned by actions that were
                // cut off.
                playerController.ClearFacingLocks();
                playerController.SetMovementLocked(true);
            }

            // The trigger fires only if the Animator declares it.
            animationController?.TriggerDeathAnimation();
            SpawnDeathVfx();
            StartScriptedDeathAnimation();
        }

        private void DisableActionComponents()
        {
            if (playerCombat != null)
            {
                playerCombat.enabled = false;
            }

            if (playerParry != null)
            {
                playerParry.enabled = false;
            }

            if (playerDodgeRoll != null)
            {
                playerDodgeRoll.enabled = false;
            }
        }

        private void StopBodyMotion()
        {
            if (velocitySource == null)
            {
                return;
            }

            velocitySource.linearVelocity = Vector2.zero;
            velocitySource.angularVelocity = 0f;
        }

        private void SpawnDeathVfx()
        {
            if (deathVfxPrefab == null)
            {
                return;
            }

            GameObject vfx = Instantiate(deathVfxPrefab, transform.position, Quaternion.identity);
            // The effect is placed at the player's position without a parent and removed after
            // deathVfxLifetime.
            Destroy(vfx, deathVfxLifetime);
        }

        private void CacheVisualDefaults()
        {
            if (visualRenderer == null)
            {
                return;
            }

            hasVisualDefaults = true;
        }

        private void StartScriptedDeathAnimation()
        {
            if (!playScriptedDeathAnimation || visualRenderer == null || !hasVisualDefaults)
            {
                return;
            }

            // Restarts the routine if death is raised again while it is running.
            StopDeathAnimationRoutine();
            deathAnimationRoutine = StartCoroutine(ScriptedDeathAnimationRoutine());
        }

        private IEnumerator ScriptedDeathAnimationRoutine()
        {
            Transform visualTransform = visualRenderer.transform;
            // Start values are read when the routine begins, so it blends from whatever color and
            // pose the sprite has at death.
            Color startColor = visualRenderer.color;
            Vector3 startPosition = visualTransform.localPosition;
            Vector3 startScale = visualTransform.localScale;

            Color targetColor = deathTint;
            Vector3 targetPosition = startPosition + deathLocalOffset;
            Vector3 targetScale = new Vector3(
                startScale.x * deathScaleMultiplier.x,
                startScale.y * deathScaleMultiplier.y,
                startScale.z * deathScaleMultiplier.z);

            float duration = Mathf.Max(0.01f, scriptedAnimationDuration);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                // Uses scaled Time.deltaTime, so a time scale of 0 pauses the blend.
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                float eased = Mathf.SmoothStep(0f, 1f, t);

                visualRenderer.color = Color.Lerp(startColor, targetColor, eased);
                visualTransform.localPosition = Vector3.Lerp(startPosition, targetPosition, eased);
                visualTransform.localScale = Vector3.Lerp(startScale, targetScale, eased);

                yield return null;
            }

            // Snaps to the exact final values; nothing here restores the sprite afterwards.
            visualRenderer.color = targetColor;
            visualTransform.localPosition = targetPosition;
            visualTransform.localScale = targetScale;
            deathAnimationRoutine = null;
        }

        private void StopDeathAnimationRoutine()
        {
            if (deathAnimationRoutine == null)
            {
                return;
            }

            StopCoroutine(deathAnimationRoutine);
            deathAnimationRoutine = null;
        }
    }
}
