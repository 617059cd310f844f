/*
 * Plays music, ambience and one-shot sound effects from AudioCue assets through a single component
 * that persists across scene loads. Music and ambience each own one AudioSource; each new request
 * stops that channel's running fade coroutine and starts one that fades the current clip out on
 * unscaled time, swaps the clip, then fades the new one in to the cue's volume. Sound effects use
 * a pool of child AudioSources created in Awake, grown on demand up to a cap, then reused in
 * round-robin order. The static entry points route through Instance, which finds or creates the
 * component, so callers need no scene reference.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace TopDown.Audio
{
    public class GameAudio : MonoBehaviour
    {
        [Header("Music")]
        [SerializeField] private AudioSource musicSource;
        [SerializeField] private AudioCue defaultMusicCue;
        [SerializeField] private bool playDefaultMusicOnStart = true;
        [SerializeField] private bool loopDefaultMusic = true;
        /// <summary>
        /// Seconds for each half of a music switch, fade-out and then fade-in, so a switch can take
        /// up to twice this; zero or less swaps instantly.
        /// </summary>
        [SerializeField] private float musicFadeDuration = 0.5f;
        [SerializeField] private AudioMixerGroup musicMixerGroup;

        [Header("Ambience")]
        [SerializeField] private AudioSource ambienceSource;
        [SerializeField] private AudioCue defaultAmbienceCue;
        [SerializeField] private bool playDefaultAmbienceOnStart = true;
        [SerializeField] private float ambienceFadeDuration = 1.5f;
        [SerializeField] private AudioMixerGroup ambienceMixerGroup;

        [Header("SFX")]
        [SerializeField] private AudioMixerGroup sfxMixerGroup;
        /// <summary>
        /// PrewarmSfxPool raises maxSfxPoolSize to initialSfxPoolSize if it was set lower, so the
        /// cap never sits below the prewarmed count.
        /// </summary>
        [SerializeField, Min(1)] private int initialSfxPoolSize = 8;
        [SerializeField, Min(1)] private int maxSfxPoolSize = 24;

        /// <summary>
        /// Shared by every GameAudio: the first one to run Awake registers itself here, and later
        /// ones destroy their own GameObject.
        /// </summary>
        private static GameAudio instance;
        private readonly List<AudioSource> sfxPool = new List<AudioSource>();
        /// <summary>
        /// Handles of running fade coroutines, kept so a new request can stop the old fade first;
        /// each routine sets its handle back to null when it finishes.
        /// </summary>
        private Coroutine musicFadeRoutine;
        private Coroutine ambienceFadeRoutine;
        /// <summary>
        /// Next pool slot to reuse once every source is busy and the pool is at its cap; it wraps
        /// by modulo and stays below sfxPool.Count because the pool only grows.
        /// </summary>
        private int sfxStealIndex;

        public static GameAudio Instance
        {
            // Looks up an existing component first, and creates one only if none is found. A
            // created host gets the serialized defaults, and its Awake runs inside AddComponent,
            // so instance is already set by the time it is returned.
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<GameAudio>();
                }

                if (instance == null)
                {
                    GameObject host = new GameObject("GameAudio");
                    instance = host.AddComponent<GameAudio>();
                }

                return instance;
            }
        }

        private void Awake()
        {
            // The early return keeps a duplicate from creating sources or touching the shared
            // fields before it is destroyed.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            // Keeps music and ambience playing through scene changes.
            DontDestroyOnLoad(gameObject);

            EnsureMusicSource();
            EnsureAmbienceSource();
            PrewarmSfxPool();
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the field, so destroying a duplicate leaves the
            // live one registered.
            if (instance == this)
            {
                instance = null;
            }
        }

        private void Start()
        {
            // loopDefaultMusic applies only to this default track; PlayMusicLoop always loops.
            if (playDefaultMusicOnStart && defaultMusicCue != null)
            {
                PlayMusic(defaultMusicCue, loopDefaultMusic, musicFadeDuration);
            }

            if (playDefaultAmbienceOnStart && defaultAmbienceCue != null)
            {
                PlayAmbience(defaultAmbienceCue, ambienceFadeDuration);
            }
        }

        public static void PlaySfx(AudioCue cue, Vector3 position)
        {
            Instance.PlaySfxInternal(cue, position);
        }

        public static void PlaySfx(AudioCue cue, Vector3 position, int clipIndex)
        {
            Instance.PlaySfxInternal(cue, position, clipIndex);
        }

        public static void PlaySfx(AudioCue cue, Vector3 position, int clipIndex, float volumeScale, float pitchScale)
        {
            Instance.PlaySfxInternal(cue, position, clipIndex, volumeScale, pitchScale);
        }

        public static void PlaySfx(AudioCue cue, Vector3 position, float volumeScale, float pitchScale = 1f)
        {
            // Guards the random pick below, which draws an index from 0 up to ClipCount - 1; with
            // ClipCount 3 it yields 0, 1 or 2.
            if (cue == null || cue.ClipCount <= 0)
            {
                return;
            }

            Instance.PlaySfxInternal(cue, position, Random.Range(0, cue.ClipCount), volumeScale, pitchScale);
        }

        public static void PlayMusicLoop(AudioCue cue, float fadeDuration = 0.5f)
        {
            Instance.PlayMusic(cue, true, fadeDuration);
        }

        public static void PlayAmbienceLoop(AudioCue cue, float fadeDuration = 1.5f)
        {
            Instance.PlayAmbience(cue, fadeDuration);
        }

        public static void StopAmbience(float fadeDuration = 1.5f)
        {
            // A null cue makes the ambience routine fade out, stop the source and clear its clip.
            Instance.PlayAmbience(null, fadeDuration);
        }

        public void PlayAmbience(AudioCue cue, float fadeDuration = 1.5f)
        {
            // Unlike PlayMusic, the cue is not checked here, because null means stop. An invalid
            // cue therefore fades out the current ambience and leaves the source silent.
            EnsureAmbienceSource();
            if (ambienceFadeRoutine != null)
            {
                StopCoroutine(ambienceFadeRoutine);
            }

            ambienceFadeRoutine = StartCoroutine(AmbienceFadeRoutine(cue, fadeDuration));
        }

        public void PlayMusic(AudioCue cue, bool loop, float fadeDuration = 0.5f)
        {
            // A cue without a usable clip returns before anything changes, so the current track
            // keeps playing.
            if (cue == null || !cue.TryGetClip(out AudioClip clip))
            {
                return;
            }

            EnsureMusicSource();
            if (musicFadeRoutine != null)
            {
                // Stopping a fade midway leaves the volume partway down; the new routine fades out
                // from that current volume.
                StopCoroutine(musicFadeRoutine);
            }

            musicFadeRoutine = StartCoroutine(MusicFadeRoutine(cue, clip, loop, fadeDuration));
        }

        private void PlaySfxInternal(AudioCue cue, Vector3 position)
        {
            if (cue == null || !cue.TryGetClip(out AudioClip clip))
            {
                return;
            }

            PlayPooledClip(cue, position, clip, 1f, 1f);
        }

        private void PlaySfxInternal(AudioCue cue, Vector3 position, int clipIndex)
        {
            if (cue == null || !cue.TryGetClip(clipIndex, out AudioClip clip))
            {
                return;
            }

            PlayPooledClip(cue, position, clip, 1f, 1f);
        }

        private void PlaySfxInternal(AudioCue cue, Vector3 position, int clipIndex, float volumeScale, float pitchScale)
        {
            if (cue == null || !cue.TryGetClip(clipIndex, out AudioClip clip))
            {
                return;
            }

            PlayPooledClip(cue, position, clip, volumeScale, pitchScale);
        }

        /// <summary>
        /// Volume scale is clamped to 0..1 and pitch scale floored at 0.01. For example, cue volume
        /// 0.8 with scale 1.5 gives 0.8, and pitch scale 0 gives a pitch of cue pitch times 0.01. A
        /// stolen source is reconfigured and restarted, which cuts off its previous sound.
        /// </summary>
        private void PlayPooledClip(AudioCue cue, Vector3 position, AudioClip clip, float volumeScale, float pitchScale)
        {
            AudioSource src = GetPooledSfxSource();
            if (src == null)
            {
                return;
            }

            src.transform.position = position;
            src.clip = clip;
            // A mixer group on the cue takes priority over the pool's default SFX group.
            src.outputAudioMixerGroup = cue.MixerGroup != null ? cue.MixerGroup : sfxMixerGroup;
            src.volume = cue.Volume * Mathf.Clamp01(volumeScale);
            src.pitch = cue.GetPitch() * Mathf.Max(0.01f, pitchScale);
            src.spatialBlend = cue.SpatialBlend;
            src.minDistance = cue.MinDistance;
            src.maxDistance = cue.MaxDistance;
            // Pooled sources are reused, so a loop flag left on would keep the source busy and out
            // of the pool.
            src.loop = false;
            src.Play();
        }

        private void PrewarmSfxPool()
        {
            if (maxSfxPoolSize < initialSfxPoolSize)
            {
                maxSfxPoolSize = initialSfxPoolSize;
            }

            // Starting from the current count means a repeat call only tops the pool up to the
            // initial size.
            for (int i = sfxPool.Count; i < initialSfxPoolSize; i++)
            {
                sfxPool.Add(CreatePooledSfxSource());
            }
        }

        private AudioSource GetPooledSfxSource()
        {
            // Search order is first idle source, then growth, then stealing. Null entries, meaning
            // destroyed sources, are skipped here.
            for (int i = 0; i < sfxPool.Count; i++)
            {
                AudioSource src = sfxPool[i];
                if (src != null && !src.isPlaying)
                {
                    return src;
                }
            }

            if (sfxPool.Count < maxSfxPoolSize)
            {
                AudioSource grow = CreatePooledSfxSource();
                sfxPool.Add(grow);
                return grow;
            }

            // Prevents a modulo by zero on an empty pool.
            if (sfxPool.Count == 0)
            {
                return null;
            }

            // With a cap of 24 and all 24 sources playing, successive calls take slots 0, 1 and so
            // on to 23, then wrap to 0. A slot holding a destroyed source comes back null, and
            // PlayPooledClip then drops that sound.
            AudioSource stolen = sfxPool[sfxStealIndex];
            sfxStealIndex = (sfxStealIndex + 1) % sfxPool.Count;
            return stolen;
        }

        private AudioSource CreatePooledSfxSource()
        {
            GameObject srcObj = new GameObject("SFX_Source");
            // Parenting with worldPositionStays false keeps each source a child of this persistent
            // object, so it lives and dies with it.
            srcObj.transform.SetParent(transform, false);

            AudioSource src = srcObj.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.outputAudioMixerGroup = sfxMixerGroup;
            return src;
        }

        private IEnumerator MusicFadeRoutine(AudioCue cue, AudioClip clip, bool loop, float fadeDuration)
        {
            // Unscaled time keeps the fade running while Time.timeScale is 0. With 0.5 s and a
            // start volume of 0.8, the volume is 0.4 after 0.25 s and 0 at 0.5 s; the new clip
            // then rises from 0 to the cue volume over another 0.5 s.
            float safeFadeDuration = Mathf.Max(0f, fadeDuration);

            // The fade-out is skipped when nothing is playing, so the first track starts fading in
            // at once.
            if (musicSource.isPlaying && safeFadeDuration > 0f)
            {
                float startVolume = musicSource.volume;
                float elapsed = 0f;
                while (elapsed < safeFadeDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    musicSource.volume = Mathf.Lerp(startVolume, 0f, Mathf.Clamp01(elapsed / safeFadeDuration));
                    yield return null;
                }
            }

            musicSource.clip = clip;
            musicSource.outputAudioMixerGroup = cue.MixerGroup != null ? cue.MixerGroup : musicMixerGroup;
            // Music always plays at pitch 1; the cue's pitch settings apply only to pooled
            // effects.
            musicSource.pitch = 1f;
            musicSource.loop = loop;
            musicSource.volume = safeFadeDuration > 0f ? 0f : cue.Volume;
            musicSource.Play();

            if (safeFadeDuration > 0f)
            {
                float elapsed = 0f;
                while (elapsed < safeFadeDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    musicSource.volume = Mathf.Lerp(0f, cue.Volume, Mathf.Clamp01(elapsed / safeFadeDuration));
                    yield return null;
                }
            }

            musicSource.volume = cue.Volume;
            // Clearing the handle marks the music channel as idle for the next PlayMusic call.
            musicFadeRoutine = null;
        }

        private void EnsureMusicSource()
        {
            if (musicSource != null)
            {
                return;
            }

            // Fallback when no source is assigned: a non-spatial looping source on this object,
            // routed to the music group.
            musicSource = gameObject.AddComponent<AudioSource>();
            musicSource.playOnAwake = false;
            musicSource.loop = true;
            musicSource.spatialBlend = 0f;
            musicSource.outputAudioMixerGroup = musicMixerGroup;
        }

        private IEnumerator AmbienceFadeRoutine(AudioCue cue, float fadeDuration)
        {
            float safeFadeDuration = Mathf.Max(0f, fadeDuration);

            // The same two-phase fade as music, except that the cue is checked only after the
            // fade-out, so stop requests still fade. Ambience always loops.
            if (ambienceSource.isPlaying && safeFadeDuration > 0f)
            {
                float startVolume = ambienceSource.volume;
                float elapsed = 0f;
                while (elapsed < safeFadeDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    ambienceSource.volume = Mathf.Lerp(startVolume, 0f, Mathf.Clamp01(elapsed / safeFadeDuration));
                    yield return null;
                }
            }

            if (cue == null || !cue.TryGetClip(out AudioClip clip))
            {
                // Stopping and clearing the clip makes isPlaying false, so the next request skips
                // its fade-out.
                ambienceSource.Stop();
                ambienceSource.clip = null;
                ambienceFadeRoutine = null;
                yield break;
            }

            ambienceSource.clip = clip;
            ambienceSource.outputAudioMixerGroup = cue.MixerGroup != null ? cue.MixerGroup : ambienceMixerGroup;
            ambienceSource.pitch = 1f;
            ambienceSource.loop = true;
            ambienceSource.volume = safeFadeDuration > 0f ? 0f : cue.Volume;
            ambienceSource.Play();

            if (safeFadeDuration > 0f)
            {
                float elapsed = 0f;
                while (elapsed < safeFadeDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    ambienceSource.volume = Mathf.Lerp(0f, cue.Volume, Mathf.Clamp01(elapsed / safeFadeDuration));
                    yield return null;
                }
            }

            ambienceSource.volume = cue.Volume;
            ambienceFadeRoutine = null;
        }

        private void EnsureAmbienceSource()
        {
            if (ambienceSource != null)
            {
                return;
            }

            // Fallback when no source is assigned: a non-spatial looping source on this object,
            // routed to the ambience group.
            ambienceSource = gameObject.AddComponent<AudioSource>();
            ambienceSource.playOnAwake = false;
            ambienceSource.loop = true;
            ambienceSource.spatialBlend = 0f;
            ambienceSource.outputAudioMixerGroup = ambienceMixerGroup;
        }
    }
}
