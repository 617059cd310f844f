/*
 * Holds a set of audio clips plus volume, pitch range, 3D falloff and mixer routing, and hands out
 * a clip and a pitch for each play. Callers pick a clip at random or by index, and GetPitch draws
 * a new pitch on every call, so two plays of one cue can differ.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace TopDown.Audio
{
    /// <summary>
    /// Reusable sound configuration that owns clips, playback settings, and mixer routing.
    /// </summary>
    [CreateAssetMenu(menuName = "TopDown/Audio/Audio Cue", fileName = "AudioCue")]
    public class AudioCue : ScriptableObject
    {
        [SerializeField]
        private AudioClip[] clips;

        [SerializeField, Range(0f, 1f)]
        private float volume = 1f;

        [SerializeField]
        private Vector2 pitchRange = Vector2.one;

        [SerializeField, Range(0f, 1f)]
        private float spatialBlend;

        [SerializeField]
        private float minDistance = 1f;

        [SerializeField]
        private float maxDistance = 18f;

        [SerializeField]
        private AudioMixerGroup mixerGroup;

        public float Volume => volume;
        public float SpatialBlend => spatialBlend;
        public float MinDistance => minDistance;
        public float MaxDistance => maxDistance;
        public AudioMixerGroup MixerGroup => mixerGroup;
        public int ClipCount => clips == null ? 0 : clips.Length;

        /// <summary>
        /// Picks from all slots with equal chance. The integer Random.Range excludes its upper
        /// bound, so the index stays within 0..Length-1, and an empty slot at that index yields
        /// false.
        /// </summary>
        public bool TryGetClip(out AudioClip clip)
        {
            clip = null;
            if (clips == null || clips.Length == 0)
            {
                return false;
            }

            clip = clips[Random.Range(0, clips.Length)];
            return clip != null;
        }

        public bool TryGetClip(int index, out AudioClip clip)
        {
            clip = null;
            if (clips == null || clips.Length == 0)
            {
                return false;
            }

            // Wraps any index into range. With three clips, 4 maps to 1, and -1 gives -1 % 3 = -1,
            // then -1 + 3 = 2.
            int safeIndex = index % clips.Length;
            if (safeIndex < 0)
            {
                safeIndex += clips.Length;
            }

            clip = clips[safeIndex];
            return clip != null;
        }

        public float GetPitch()
        {
            // Ordering the ends lets a reversed range such as (1.2, 0.9) still work. Equal ends
            // skip the random draw, and the 0.01 floor keeps the pitch above zero.
            float min = Mathf.Min(pitchRange.x, pitchRange.y);
            float max = Mathf.Max(pitchRange.x, pitchRange.y);
            return Mathf.Max(0.01f, Mathf.Approximately(min, max) ? min : Random.Range(min, max));
        }
    }
}
