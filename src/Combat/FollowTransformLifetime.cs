/*
 * Keeps this object at a target's position plus an offset, optionally copying the target's
 * rotation, and destroys it once its lifetime ends or the target is gone. Awake schedules
 * destruction from the serialized lifetime. Initialize, when called, replaces the target, offset
 * and lifetime and snaps into place at once.
 */
using UnityEngine;

namespace TopDown.Combat
{
    public class FollowTransformLifetime : MonoBehaviour
    {
        [SerializeField]
        private float lifetime = 0.8f;

        [SerializeField]
        private Transform target;

        [SerializeField]
        private Vector3 offset;

        [SerializeField]
        private bool followRotation;

        private float destroyAtTime;

        public void Initialize(
            Transform followTarget,
            Vector3 followOffset,
            float duration,
            bool shouldFollowRotation = false)
        {
            target = followTarget;
            offset = followOffset;
            followRotation = shouldFollowRotation;
            // Lifetimes are clamped to at least 0.01 s, so a zero or negative duration still lasts
            // a brief moment instead of none.
            lifetime = Mathf.Max(0.01f, duration);
            destroyAtTime = Time.time + lifetime;
            FollowTarget();
        }

        private void Awake()
        {
            destroyAtTime = Time.time + Mathf.Max(0.01f, lifetime);
        }

        /// <summary>
        /// Runs after the frame's Update calls, so it reads the target's position after that
        /// frame's movement.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.time >= destroyAtTime || target == null)
            {
                Destroy(gameObject);
                return;
            }

            FollowTarget();
        }

        private void FollowTarget()
        {
            if (target == null)
            {
                return;
            }

            transform.position = target.position + offset;

            if (followRotation)
            {
                transform.rotation = target.rotation;
            }
        }
    }
}
