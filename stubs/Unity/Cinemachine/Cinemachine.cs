// Stand-in for the Cinemachine package (impulse source and a following camera). Not the package: an
// impulse shakes the main camera's view for its duration (a decaying back-and-forth offset along the
// impulse's velocity, in unscaled time); a CinemachineCamera keeps the main camera on its target.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    [Serializable]
    public class CinemachineImpulseDefinition
    {
        public float ImpulseDuration = 0.2f;
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        private const float ShakeFrequency = 15f;
        private static readonly List<(Vector3 velocity, float start, float duration)> live = new List<(Vector3, float, float)>();

        public CinemachineImpulseDefinition ImpulseDefinition = new CinemachineImpulseDefinition();

        public void GenerateImpulseWithVelocity(Vector3 velocity)
        {
            float duration = ImpulseDefinition != null ? ImpulseDefinition.ImpulseDuration : 0.2f;
            if (duration > 0f) live.Add((velocity, Time.unscaledTime, duration));
        }

        /// <summary>The sum of the live impulses' offsets now: each starts at its velocity and swings back and forth, fading to nothing.</summary>
        internal static Vector3 OffsetNow()
        {
            float now = Time.unscaledTime;
            Vector3 sum = Vector3.zero;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                float age = now - live[i].start;
                if (age < 0f || age >= live[i].duration)
                {
                    live.RemoveAt(i);
                    continue;
                }
                float fade = 1f - age / live[i].duration;
                sum += live[i].velocity * (fade * Mathf.Cos(2f * Mathf.PI * ShakeFrequency * age));
            }
            return sum;
        }
    }

    /// <summary>A virtual camera: it follows its target on x and y and puts the main camera where it is.</summary>
    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow { get; set; }

        private void LateUpdate()
        {
            if (Follow != null)
            {
                Vector3 target = Follow.position;
                transform.position = new Vector3(target.x, target.y, transform.position.z);
            }
            Camera cam = Camera.main;
            if (cam != null && cam.transform != transform)
            {
                Vector3 here = transform.position;
                cam.transform.position = new Vector3(here.x, here.y, cam.transform.position.z);
            }
        }
    }
}
