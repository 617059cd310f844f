// Stand-in for the Unity engine's Gradient, ParticleSystem and ColorUtility. Not the engine: a
// gradient blends its keys; a particle system keeps whether it is playing and for how long, and no
// particle is simulated.
using System;
using System.Linq;
using System.Globalization;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>The colour at <paramref name="time"/> (0..1), blended linearly between the keys on each side.</summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys != null && colorKeys.Length > 0)
            {
                (int i, float t) = Segment(colorKeys.Select(k => k.time).ToArray(), time);
                c = Color.Lerp(colorKeys[i].color, colorKeys[Math.Min(i + 1, colorKeys.Length - 1)].color, t);
            }
            if (alphaKeys != null && alphaKeys.Length > 0)
            {
                (int i, float t) = Segment(alphaKeys.Select(k => k.time).ToArray(), time);
                c.a = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[Math.Min(i + 1, alphaKeys.Length - 1)].alpha, t);
            }
            else
            {
                c.a = 1f;
            }
            return c;
        }

        /// <summary>The key a time starts from and how far it is towards the next: before the first key the first, past the last the last.</summary>
        private static (int index, float t) Segment(float[] times, float time)
        {
            if (time >= times[times.Length - 1]) return (times.Length - 1, 0f);
            for (int i = 1; i < times.Length; i++)
            {
                if (time >= times[i - 1] && time <= times[i])
                {
                    float span = times[i] - times[i - 1];
                    return (i - 1, span > 0f ? (time - times[i - 1]) / span : 1f);
                }
            }
            return (0, 0f);
        }
    }

    public enum ParticleSystemStopBehavior { StopEmitting }

    public class ParticleSystem : Component, IScreenItem
    {
        private bool looping = true;
        private float systemDuration = 5f;
        private float lifetime = 5f;
        private bool emitting;
        private float startedAt;
        private float stoppedAt = float.NegativeInfinity;

        /// <summary>Plays when its object first wakes, as a particle system set to play on awake does.</summary>
        private void Awake() => Play(true);

        public MainModule main => new MainModule(this);

        public void Play(bool withChildren)
        {
            emitting = true;
            startedAt = Time.time;
            if (withChildren) ForChildren(p => p.Play(false));
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (emitting)
            {
                // Particles already emitted live on, fading.
                emitting = false;
                stoppedAt = Time.time;
            }
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        private void ForChildren(Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p != this) action(p);
            }
        }

        /// <summary>Emitting now (a one-shot emits for its duration), or showing particles not yet faded.</summary>
        private bool Alive
        {
            get
            {
                float now = Time.time;
                if (emitting && (looping || now - startedAt < systemDuration)) return true;
                float lastEmit = emitting ? startedAt + systemDuration : stoppedAt;
                return now - lastEmit < lifetime;
            }
        }

        int IScreenItem.Order => GetComponent<ParticleSystemRenderer>()?.sortingOrder ?? 0;

        string IScreenItem.Describe()
        {
            if (destroyed || !gameObject.activeInHierarchy || !Alive) return null;
            return $"particles at {ScreenText.F((Vector2)transform.position)}" + (emitting ? string.Empty : " fading");
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public bool loop
            {
                get => system.looping;
                set => system.looping = value;
            }

            public float duration => system.systemDuration;
            public MinMaxCurve startLifetime => new MinMaxCurve(system.lifetime);
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMax = constant; }

            public float constantMax { get; }
        }
    }

    public static class ColorUtility
    {
        /// <summary>The colour as six upper-case hex digits, RRGGBB.</summary>
        public static string ToHtmlStringRGB(Color color) =>
            Byte(color.r).ToString("X2", CultureInfo.InvariantCulture)
            + Byte(color.g).ToString("X2", CultureInfo.InvariantCulture)
            + Byte(color.b).ToString("X2", CultureInfo.InvariantCulture);

        private static int Byte(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    }
}
