/*
 * Plays footstep sounds either after a set distance of movement or when an animation event fires,
 * alternating between two foot indices. Update measures the position change every frame to get a
 * speed in both modes, but adds up distance only in distance mode. IsMovingNow gates every step:
 * it defers to a movement provider on the same object when one exists and otherwise uses the
 * measured speed. Before a step goes to GameAudio.PlaySfx, it may be scaled down or skipped by its
 * distance to the scene's audio listener.
 */
using TopDown.Core;
using UnityEngine;

namespace TopDown.Audio
{
    /// <summary>
    /// Plays alternating footstep cues from gameplay-driven movement.
    /// </summary>
    public class FootstepAudio : MonoBehaviour
    {
        private enum FootstepTrigger
        {
            DistanceTravelled,
            AnimationEvent
        }

        [SerializeField]
        private AudioCue footstepCue;

        [SerializeField]
        private FootstepTrigger trigger = FootstepTrigger.DistanceTravelled;

        [SerializeField, Min(0.05f)]
        private float stepDistance = 0.55f;

        [SerializeField, Min(0f)]
        private float minMoveSpeed = 0.4f;

        [SerializeField]
        private Transform footPosition;

        [SerializeField]
        private bool suppressWhileMovementLocked = true;

        [Header("Per-emitter tuning")]
        [SerializeField, Range(0.1f, 3f)]
        private float pitchMultiplier = 1f;

        [SerializeField]
        private bool attenuateByListenerDistance;

        [SerializeField, Min(0f)]
        private float fullVolumeDistance = 2.5f;

        [SerializeField, Min(0f)]
        private float silenceDistance = 13f;

        private PlayerController playerController;
        private IMovementStateProvider movementProvider;
        private Transform listenerTransform;
        private Vector2 lastPosition;
        private float distanceAccumulator;
        private float currentSpeed;
        private int footIndex;
        private bool hasLastPosition;

        public bool Suppressed { get; set; }

        /// <summary>
        /// The player controller is looked up only when suppression is already on here, so turning
        /// suppressWhileMovementLocked on later at runtime has no effect.
        /// </summary>
        private void Awake()
        {
            TryGetComponent(out movementProvider);
            if (suppressWhileMovementLocked)
            {
                TryGetComponent(out playerController);
            }
        }

        private void OnEnable()
        {
            // Seeding the last position on enable keeps the first frame's delta from including the
            // jump from wherever the object was while disabled.
            lastPosition = transform.position;
            distanceAccumulator = 0f;
            currentSpeed = 0f;
            footIndex = 0;
            hasLastPosition = true;
        }

        private void OnDisable()
        {
            hasLastPosition = false;
            distanceAccumulator = 0f;
            currentSpeed = 0f;
        }

        private void Update()
        {
            Vector2 currentPosition = transform.position;
            if (!hasLastPosition)
            {
                lastPosition = currentPosition;
                hasLastPosition = true;
                return;
            }

            Vector2 delta = currentPosition - lastPosition;
            lastPosition = currentPosition;

            float deltaTime = Time.deltaTime;
            float deltaMagnitude = delta.magnitude;
            // Speed is updated even in animation-event mode, because IsMovingNow falls back to it
            // when there is no movement provider.
            currentSpeed = deltaTime > 0f ? deltaMagnitude / deltaTime : 0f;

            if (trigger != FootstepTrigger.DistanceTravelled)
            {
                return;
            }

            // Stopping, or a frame with no elapsed time, clears the accumulator, so a partial
            // stride never carries across a pause.
            if (deltaTime <= 0f || !IsMovingNow())
            {
                distanceAccumulator = 0f;
                return;
            }

            distanceAccumulator += deltaMagnitude;
            if (distanceAccumulator < stepDistance)
            {
                return;
            }

            // Subtracting instead of zeroing keeps the overshoot. With 0.55 per step, an
            // accumulated 0.6 plays one step and leaves 0.05. At most one step plays per frame.
            distanceAccumulator -= stepDistance;
            PlayStep();
        }

        public void AnimationEvent_Footstep()
        {
            if (trigger != FootstepTrigger.AnimationEvent)
            {
                return;
            }

            if (!IsMovingNow())
            {
                return;
            }

            PlayStep();
        }

        private bool IsMovingNow()
        {
            // Suppression and movement lock override everything else. A provider's
            // IsActivelyMoving takes precedence over the minMoveSpeed threshold.
            if (Suppressed || IsMovementLocked())
            {
                return false;
            }

            if (movementProvider != null)
            {
                return movementProvider.IsActivelyMoving;
            }

            return currentSpeed >= minMoveSpeed;
        }

        private void PlayStep()
        {
            Vector3 position = footPosition != null ? footPosition.position : transform.position;
            int soundIndex = footIndex;
            // The foot index flips between 0 and 1 before the volume check, so a step muted by
            // distance still advances the alternation.
            footIndex ^= 1;
            float volumeScale = GetDistanceVolumeScale(position);
            if (volumeScale <= 0.01f)
            {
                return;
            }

            GameAudio.PlaySfx(footstepCue, position, soundIndex, volumeScale, pitchMultiplier);
        }

        private float GetDistanceVolumeScale(Vector3 sourcePosition)
        {
            if (!attenuateByListenerDistance)
            {
                return 1f;
            }

            Transform listener = GetListenerTransform();
            if (listener == null)
            {
                return 1f;
            }

            // Sorting the two distances tolerates values entered in reverse order, and equal
            // values turn attenuation off instead of dividing by zero. Example: with near 2.5, far
            // 13 and the listener 7.75 away, the scale is (13 - 7.75) / 10.5 = 0.5.
            float nearDistance = Mathf.Min(fullVolumeDistance, silenceDistance);
            float farDistance = Mathf.Max(fullVolumeDistance, silenceDistance);
            if (Mathf.Approximately(farDistance, nearDistance))
            {
                return 1f;
            }

            // Vector2.Distance drops z, so only the distance in the plane counts.
            float distance = Vector2.Distance(sourcePosition, listener.position);
            return Mathf.Clamp01((farDistance - distance) / (farDistance - nearDistance));
        }

        private Transform GetListenerTransform()
        {
            // The listener is cached once found. The scene-wide FindAnyObjectByType search repeats
            // on each call only while none has been found or the cached one has been destroyed.
            if (listenerTransform != null)
            {
                return listenerTransform;
            }

            AudioListener listener = FindAnyObjectByType<AudioListener>();
            if (listener != null)
            {
                listenerTransform = listener.transform;
            }

            return listenerTransform;
        }

        private bool IsMovementLocked()
        {
            return playerController != null && playerController.IsMovementLocked;
        }
    }
}
