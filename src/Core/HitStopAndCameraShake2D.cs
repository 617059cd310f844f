/*
 * Turns combat impact events into three kinds of feedback: a fading full-screen flash, a short hit
 * stop that lowers Time.timeScale, and camera shake. The shake either fires a Cinemachine impulse
 * or jitters a transform's local position. Requests arrive through the static CombatImpactFeedback
 * events subscribed in OnEnable, and the component also publishes ResolveShake and IsSlowMoEnabled
 * through ShakeResolvers so callers can apply the inspector's per-action toggles and overrides
 * held in shakeMap. Flash, hit stop with shake, and slow motion each run in their own coroutine
 * timed in unscaled time, and slowMoActive hands Time.timeScale to the slow-motion routine so hit
 * stop neither overrides nor resets it. Every time-scale change also scales fixedDeltaTime from
 * the value cached in Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TopDown.Combat;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.Core
{
    public class HitStopAndCameraShake2D : MonoBehaviour
    {
        [Header("Toggles")]
        [SerializeField] private bool enableHitStop = true;
        [SerializeField] private bool enableCameraShake = true;
        [SerializeField] private bool enableScreenFlash = true;

        [Header("References")]
        [SerializeField] private Transform cameraTarget;
        [SerializeField] private CinemachineImpulseSource impulseSource;

        [Header("Screen Flash")]
        [SerializeField] private int screenFlashSortingOrder = 500;

        [Header("Cinemachine Shake")]
        [SerializeField] private bool preferCinemachineImpulse = true;
        /// <summary>
        /// Scales the velocity passed to the impulse source; with magnitude 0.2 and multiplier 1.5
        /// the impulse velocity has length 0.3.
        /// </summary>
        [SerializeField] private float impulseForceMultiplier = 1f;

        [Header("Safety")]
        [SerializeField] private float minimumHitStopTimeScale = 0.01f;

        [Header("Per-Action Toggles")]
        [Tooltip("Each entry can enable/disable the shake/hit-stop for a specific ShakeAction, and optionally override its magnitude, duration, or hit-stop duration. Actions without an entry here remain enabled with the call site's defaults. Use the context menu \"Populate All Actions\" to fill this list with every available ShakeAction.")]
        [SerializeField] private List<ShakeEntry> shakeEntries = new List<ShakeEntry>();

        /// <summary>
        /// Handle of the running hit-stop and shake coroutine; while it is non-null, a new request
        /// must stop it and undo its time and camera changes first.
        /// </summary>
        private Coroutine feedbackRoutine;
        private Coroutine screenFlashRoutine;
        private Coroutine slowMoRoutine;
        private Image screenFlashImage;
        /// <summary>
        /// Target position captured when a manual shake begins; hasCachedOrigin and
        /// isManualShakeActive let RestoreCameraPosition write it back only when a shake actually
        /// moved the target.
        /// </summary>
        private Vector3 originalLocalPosition;
        private bool hasCachedOrigin;
        private bool isManualShakeActive;
        /// <summary>
        /// True while SlowMoRoutine owns Time.timeScale; the feedback code checks it before
        /// applying or restoring the time scale.
        /// </summary>
        private bool slowMoActive;
        /// <summary>
        /// Physics step captured in Awake before any scaling; ApplyTimeScale multiplies it, e.g.
        /// 0.02 at scale 0.1 gives 0.002, so physics steps shrink with time.
        /// </summary>
        private float baseFixedDeltaTime;

        /// <summary>
        /// Lookup built from shakeEntries by action; if the list names an action twice, the later
        /// entry wins because the indexer overwrites.
        /// </summary>
        private Dictionary<ShakeAction, ShakeEntry> shakeMap;

        private void Awake()
        {
            // Cached first, while time is still unscaled, because every restore returns
            // fixedDeltaTime to this value.
            baseFixedDeltaTime = Time.fixedDeltaTime;

            if (cameraTarget == null)
            {
                // Without an assigned target, manual shake moves this component's own transform.
                cameraTarget = transform;
            }

            if (impulseSource == null)
            {
                TryGetComponent(out impulseSource);
            }

            // Gives RestoreCameraPosition a valid origin from the start; ApplyShake captures it
            // again when each shake begins.
            CacheCameraOrigin();
            BuildShakeMap();
        }

        private void OnEnable()
        {
            CombatImpactFeedback.Requested += OnFeedbackRequested;
            CombatImpactFeedback.SlowMoRequested += OnSlowMoRequested;
            // Plain assignment, so with several instances enabled the last one enabled supplies
            // the resolvers.
            ShakeResolvers.ShakeResolver = ResolveShake;
            ShakeResolvers.SlowMoResolver = IsSlowMoEnabled;
        }

        private void OnDisable()
        {
            CombatImpactFeedback.Requested -= OnFeedbackRequested;
            CombatImpactFeedback.SlowMoRequested -= OnSlowMoRequested;

            // Delegate equality compares target instance and method, so a resolver installed by
            // another instance is left in place.
            if (ShakeResolvers.ShakeResolver == ResolveShake)
            {
                ShakeResolvers.ShakeResolver = null;
            }

            if (ShakeResolvers.SlowMoResolver == IsSlowMoEnabled)
            {
                ShakeResolvers.SlowMoResolver = null;
            }

            StopFeedbackRoutine();
            StopScreenFlashRoutine();
            StopSlowMoRoutine();
            // Stopped coroutines never reach their cleanup tails, so time scale, camera position
            // and flash alpha are put back here.
            RestoreTimeScale();
            RestoreCameraPosition();
            HideScreenFlash();
        }

        /// <summary>
        /// Removing a handler that is not subscribed has no effect, so repeating the unsubscribe
        /// after OnDisable is harmless.
        /// </summary>
        private void OnDestroy()
        {
            CombatImpactFeedback.Requested -= OnFeedbackRequested;
            CombatImpactFeedback.SlowMoRequested -= OnSlowMoRequested;
            StopFeedbackRoutine();
            StopScreenFlashRoutine();
            StopSlowMoRoutine();
            RestoreTimeScale();
            RestoreCameraPosition();
        }

        private void OnValidate()
        {
            // Inspector edits rebuild the lookup only in Play Mode; otherwise the map comes from
            // Awake or the first resolver call.
            if (!Application.isPlaying)
            {
                return;
            }

            BuildShakeMap();
        }

        private void BuildShakeMap()
        {
            shakeMap = new Dictionary<ShakeAction, ShakeEntry>();
            if (shakeEntries == null)
            {
                return;
            }

            foreach (ShakeEntry entry in shakeEntries)
            {
                shakeMap[entry.action] = entry;
            }
        }

        /// <summary>
        /// Returns whether the action may play and the request to play. Actions with no entry pass
        /// through enabled with the caller's defaults; a disabled entry returns false with the
        /// defaults unchanged. Overrides apply only when greater than zero, so 0 keeps the default:
        /// a default shake magnitude of 0.1 with override 0.3 gives 0.3, with override 0 gives 0.1.
        /// Hit-stop time scale and all flash settings always come from the defaults.
        /// </summary>
        private (bool enabled, CombatImpactFeedback.Request request) ResolveShake(ShakeAction action, CombatImpactFeedback.Request defaults)
        {
            // Covers a call arriving before Awake built the map.
            if (shakeMap == null)
            {
                BuildShakeMap();
            }

            if (shakeMap == null || !shakeMap.TryGetValue(action, out ShakeEntry entry))
            {
                return (true, defaults);
            }

            if (!entry.enabled)
            {
                return (false, defaults);
            }

            CombatImpactFeedback.Request request = new CombatImpactFeedback.Request(
                entry.hitStopDurationOverride > 0f ? entry.hitStopDurationOverride : defaults.HitStopDuration,
                defaults.HitStopTimeScale,
                entry.shakeDurationOverride > 0f ? entry.shakeDurationOverride : defaults.ShakeDuration,
                entry.shakeMagnitudeOverride > 0f ? entry.shakeMagnitudeOverride : defaults.ShakeMagnitude,
                defaults.ScreenFlashDuration,
                defaults.ScreenFlashAlpha,
                defaults.ScreenFlashColor);
            return (true, request);
        }

        /// <summary>
        /// Slow motion has no overrides; only the entry's enabled flag matters, and actions without
        /// an entry are allowed.
        /// </summary>
        private bool IsSlowMoEnabled(ShakeAction action)
        {
            if (shakeMap == null)
            {
                BuildShakeMap();
            }

            if (shakeMap == null || !shakeMap.TryGetValue(action, out ShakeEntry entry))
            {
                return true;
            }

            return entry.enabled;
        }

        /// <summary>
        /// Replaces the whole list, discarding existing toggles and overrides, with one enabled
        /// entry per ShakeAction value in enum order.
        /// </summary>
        [ContextMenu("Populate All Actions")]
        public void PopulateAllActions()
        {
            shakeEntries = new List<ShakeEntry>();
            foreach (ShakeAction action in Enum.GetValues(typeof(ShakeAction)))
            {
                shakeEntries.Add(new ShakeEntry { action = action, enabled = true });
            }

            BuildShakeMap();
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the Inspector, so a new
        /// component starts with every action listed.
        /// </summary>
        private void Reset()
        {
            PopulateAllActions();
        }

        private void OnFeedbackRequested(CombatImpactFeedback.Request request)
        {
            // The flash is tried before the early return, so a request with no hit stop and no
            // shake can still flash.
            TryPlayScreenFlash(request);

            if (request.HitStopDuration <= 0f && request.ShakeDuration <= 0f)
            {
                return;
            }

            // A new hit replaces the running one. Time (unless a slow-mo holds it) and camera are
            // reset first so the new routine caches a clean origin and does not stack on the old
            // offset.
            if (feedbackRoutine != null)
            {
                StopCoroutine(feedbackRoutine);
                if (!slowMoActive)
                {
                    RestoreTimeScale();
                }

                RestoreCameraPosition();
            }

            feedbackRoutine = StartCoroutine(FeedbackRoutine(request));
        }

        /// <summary>
        /// Hit stop and manual shake share one loop, each counting down its own remaining time by
        /// real frame time until both reach zero. Disabled toggles zero their durations, and the
        /// time scale is clamped: with the default minimum a requested 0 becomes 0.01 and 1.5
        /// becomes 1.
        /// </summary>
        private IEnumerator FeedbackRoutine(CombatImpactFeedback.Request request)
        {
            float hitStopRemaining = enableHitStop ? Mathf.Max(0f, request.HitStopDuration) : 0f;
            float shakeRemaining = enableCameraShake ? Mathf.Max(0f, request.ShakeDuration) : 0f;
            float hitStopTimeScale = Mathf.Clamp(request.HitStopTimeScale, minimumHitStopTimeScale, 1f);
            float shakeMagnitude = Mathf.Max(0f, request.ShakeMagnitude);

            // The impulse is fired once here; when it succeeds, the loop's last branch zeroes the
            // shake time on the first frame and the loop then runs only for hit stop.
            bool usesCinemachineImpulse = TryEmitCinemachineImpulse(shakeRemaining, shakeMagnitude);

            while (hitStopRemaining > 0f || shakeRemaining > 0f)
            {
                // Unscaled time keeps the countdown in real seconds while timeScale is lowered;
                // scaled time at 0.01 would stretch a 0.1 s hit stop to about 10 s.
                float deltaTime = Time.unscaledDeltaTime;

                if (hitStopRemaining > 0f)
                {
                    if (!slowMoActive)
                    {
                        // Reapplied every frame so the scale holds for the whole hit stop.
                        ApplyTimeScale(hitStopTimeScale);
                    }

                    hitStopRemaining -= deltaTime;
                }
                else if (!slowMoActive)
                {
                    // Once hit stop ends while manual shake continues, normal time comes back.
                    RestoreTimeScale();
                }

                if (!usesCinemachineImpulse && shakeRemaining > 0f)
                {
                    ApplyShake(shakeMagnitude);
                    shakeRemaining -= deltaTime;
                }
                else if (!usesCinemachineImpulse)
                {
                    // Manual shake has ended but hit stop continues, so the target returns to its
                    // origin.
                    RestoreCameraPosition();
                }
                else
                {
                    shakeRemaining = 0f;
                }

                yield return null;
            }

            // Also covers the case where the loop never ran because both durations were zero after
            // the toggles.
            if (!slowMoActive)
            {
                RestoreTimeScale();
            }

            RestoreCameraPosition();
            feedbackRoutine = null;
        }

        private void OnSlowMoRequested(CombatImpactFeedback.SlowMoRequest request)
        {
            // Slow motion is gated by the hit-stop toggle, not by a toggle of its own.
            if (!enableHitStop)
            {
                return;
            }

            // Stopping also clears slowMoActive; the new routine sets it again at once.
            StopSlowMoRoutine();
            slowMoRoutine = StartCoroutine(SlowMoRoutine(request));
        }

        /// <summary>
        /// Eases the time scale from 1 down to the clamped target, holds it for HoldDuration real
        /// seconds, and eases back to 1. It then hands time back to the feedback code by clearing
        /// slowMoActive.
        /// </summary>
        private IEnumerator SlowMoRoutine(CombatImpactFeedback.SlowMoRequest request)
        {
            slowMoActive = true;

            float target = Mathf.Clamp(request.TimeScale, minimumHitStopTimeScale, 1f);
            // The ramp always starts from 1, so a slow motion that replaces a running one jumps to
            // near normal speed on its first frame before easing down.
            yield return RampTimeScale(1f, target, request.EaseInDuration);
            ApplyTimeScale(target);

            float hold = Mathf.Max(0f, request.HoldDuration);
            float elapsed = 0f;
            while (elapsed < hold)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            yield return RampTimeScale(target, 1f, request.EaseOutDuration);

            RestoreTimeScale();
            slowMoActive = false;
            slowMoRoutine = null;
        }

        /// <summary>
        /// Linear ramp in real time; a duration of 0 or less jumps straight to the end value.
        /// Example: from 1 to 0.2 over 0.5 s, after 0.25 s progress is 0.5 and the scale is 0.6.
        /// </summary>
        private IEnumerator RampTimeScale(float from, float to, float duration)
        {
            float safeDuration = Mathf.Max(0f, duration);
            if (safeDuration <= 0f)
            {
                ApplyTimeScale(to);
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < safeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / safeDuration);
                ApplyTimeScale(Mathf.Lerp(from, to, progress));
                yield return null;
            }

            ApplyTimeScale(to);
        }

        private bool TryEmitCinemachineImpulse(float duration, float magnitude)
        {
            // Returning false makes FeedbackRoutine fall back to the manual shake.
            if (!preferCinemachineImpulse || impulseSource == null || duration <= 0f || magnitude <= 0f)
            {
                return false;
            }

            if (impulseSource.ImpulseDefinition != null)
            {
                // Written on the source's shared definition, so this duration also stays set for
                // later impulses from the same source.
                impulseSource.ImpulseDefinition.ImpulseDuration = duration;
            }

            Vector2 impulseDirection = UnityEngine.Random.insideUnitCircle;
            // A near-zero random vector is replaced so normalizing it cannot give a zero velocity.
            if (impulseDirection.sqrMagnitude <= 0.0001f)
            {
                impulseDirection = Vector2.right;
            }

            impulseSource.GenerateImpulseWithVelocity(impulseDirection.normalized * magnitude * impulseForceMultiplier);
            return true;
        }

        private void TryPlayScreenFlash(CombatImpactFeedback.Request request)
        {
            // A duration or alpha of zero or less means the request asks for no flash.
            if (!enableScreenFlash || request.ScreenFlashDuration <= 0f || request.ScreenFlashAlpha <= 0f)
            {
                return;
            }

            EnsureScreenFlashImage();
            if (screenFlashImage == null)
            {
                return;
            }

            // A new flash restarts at full alpha instead of layering on the fading one.
            StopScreenFlashRoutine();
            screenFlashRoutine = StartCoroutine(
                ScreenFlashRoutine(request.ScreenFlashColor, Mathf.Clamp01(request.ScreenFlashAlpha), request.ScreenFlashDuration));
        }

        /// <summary>
        /// Builds the overlay once, as a child of this object, and reuses it afterwards;
        /// screenFlashSortingOrder is read only at creation.
        /// </summary>
        private void EnsureScreenFlashImage()
        {
            if (screenFlashImage != null)
            {
                return;
            }

            GameObject canvasObject = new GameObject("Combat Screen Flash", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = screenFlashSortingOrder;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject imageObject = new GameObject("Flash", typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(canvasObject.transform, false);

            RectTransform imageTransform = imageObject.GetComponent<RectTransform>();
            // Anchors at 0 and 1 with zero offsets stretch the image over the whole canvas.
            imageTransform.anchorMin = Vector2.zero;
            imageTransform.anchorMax = Vector2.one;
            imageTransform.offsetMin = Vector2.zero;
            imageTransform.offsetMax = Vector2.zero;

            screenFlashImage = imageObject.GetComponent<Image>();
            // Keeps the flash from catching pointer events meant for UI beneath it.
            screenFlashImage.raycastTarget = false;
            // Starts invisible so nothing shows until a flash routine sets an alpha.
            HideScreenFlash();
        }

        /// <summary>
        /// Fades alpha from the requested value to 0 along a smoothstep curve in real time; at half
        /// the duration smoothstep is 0.5, so an alpha of 0.8 has dropped to 0.4. The 0.01 s floor
        /// avoids dividing by zero.
        /// </summary>
        private IEnumerator ScreenFlashRoutine(Color flashColor, float alpha, float duration)
        {
            float safeDuration = Mathf.Max(0.01f, duration);
            float elapsed = 0f;

            while (elapsed < safeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / safeDuration);
                Color color = flashColor;
                color.a = alpha * (1f - Mathf.SmoothStep(0f, 1f, progress));
                screenFlashImage.color = color;
                yield return null;
            }

            HideScreenFlash();
            screenFlashRoutine = null;
        }

        private void ApplyTimeScale(float targetScale)
        {
            Time.timeScale = targetScale;
            Time.fixedDeltaTime = baseFixedDeltaTime * targetScale;
        }

        private void RestoreTimeScale()
        {
            Time.timeScale = 1f;
            Time.fixedDeltaTime = baseFixedDeltaTime;
        }

        /// <summary>
        /// Offsets the target within a circle of radius magnitude in X and Y; the Vector2 converts
        /// with z 0, so depth is unchanged.
        /// </summary>
        private void ApplyShake(float magnitude)
        {
            if (cameraTarget == null)
            {
                return;
            }

            // Origin captured only on the first frame of a shake, so every frame's offset is taken
            // from that origin and offsets do not accumulate.
            if (!isManualShakeActive)
            {
                CacheCameraOrigin();
            }

            Vector3 offset = (Vector3)UnityEngine.Random.insideUnitCircle * magnitude;
            cameraTarget.localPosition = originalLocalPosition + offset;
            isManualShakeActive = true;
        }

        private void RestoreCameraPosition()
        {
            // Without an active manual shake this does nothing, so it does not write the target
            // while an impulse drives the shake.
            if (!isManualShakeActive || cameraTarget == null || !hasCachedOrigin)
            {
                return;
            }

            cameraTarget.localPosition = originalLocalPosition;
            isManualShakeActive = false;
        }

        private void CacheCameraOrigin()
        {
            if (cameraTarget == null)
            {
                return;
            }

            originalLocalPosition = cameraTarget.localPosition;
            hasCachedOrigin = true;
        }

        private void StopFeedbackRoutine()
        {
            if (feedbackRoutine == null)
            {
                return;
            }

            StopCoroutine(feedbackRoutine);
            feedbackRoutine = null;
        }

        private void StopScreenFlashRoutine()
        {
            if (screenFlashRoutine == null)
            {
                return;
            }

            StopCoroutine(screenFlashRoutine);
            screenFlashRoutine = null;
        }

        /// <summary>
        /// Clears slowMoActive even when no routine is running; it does not restore the time scale
        /// itself.
        /// </summary>
        private void StopSlowMoRoutine()
        {
            if (slowMoRoutine != null)
            {
                StopCoroutine(slowMoRoutine);
                slowMoRoutine = null;
            }

            slowMoActive = false;
        }

        private void HideScreenFlash()
        {
            if (screenFlashImage == null)
            {
                return;
            }

            // Keeps the color's RGB and zeroes only its alpha.
            Color hiddenColor = screenFlashImage.color;
            hiddenColor.a = 0f;
            screenFlashImage.color = hiddenColor;
        }
    }
}
