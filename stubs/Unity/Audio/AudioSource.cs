// Stand-in for the Unity engine's AudioSource. Not the engine: a source "plays" its clip for the clip's
// length (scaled by pitch, in real time: time scale does not slow sound), written from the calls the game
// makes. Nothing is heard; a playing source shows as a line of the textual screen.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour, IScreenItem
    {
        [NonSerialized] private bool playing;
        [NonSerialized] private float playedTime;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying => playing;

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            playedTime = 0f;
        }

        public void Stop()
        {
            playing = false;
            playedTime = 0f;
        }

        private void OnEnable()
        {
            if (playOnAwake) Play();
        }

        private void OnDisable() => Stop();

        /// <summary>Moves the clip on by <paramref name="seconds"/> of real time; a clip that doesn't loop stops at its end.</summary>
        internal void Advance(float seconds)
        {
            if (!playing) return;
            if (clip == null)
            {
                Stop();
                return;
            }
            playedTime += seconds * Math.Abs(pitch);
            if (playedTime < clip.length) return;
            if (loop && clip.length > 0f) playedTime %= clip.length;
            else Stop();
        }

        string IScreenItem.Describe()
        {
            if (!playing || clip == null || AudioListener.pause || volume <= 0f) return null;
            return $"sound '{clip.name}' volume {ScreenText.F(volume)} pitch {ScreenText.F(pitch)}";
        }

        int IScreenItem.Order => 0;
    }

    public static partial class PlayerLoop
    {
        static partial void UpdateAudio()
        {
            if (AudioListener.pause) return;
            float dt = Time.unscaledDeltaTime;
            foreach (AudioSource source in SceneObjects<AudioSource>(false))
            {
                if (source.isActiveAndEnabled) source.Advance(dt);
            }
        }
    }
}
