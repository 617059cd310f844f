// Stand-in for the Unity engine's Time, Application, Debug and Random. Not the engine: a plain version
// written from the calls the game makes.
using System;

namespace UnityEngine
{
    public static class Time
    {
        private static float frameTime;
        private static float frameDelta;
        private static float unscaledFrameDelta;
        private static float levelLoadTime;
        private static float fixedClock;

        internal static bool inFixedStep;
        internal static int fixedStepCount;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float unscaledDeltaTime => unscaledFrameDelta;
        public static float time => inFixedStep ? fixedClock : frameTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float timeSinceLevelLoad => frameTime - levelLoadTime;

        internal static void ResetClock()
        {
            frameTime = frameDelta = unscaledFrameDelta = levelLoadTime = fixedClock = 0f;
            unscaledTime = 0f;
            frameCount = 0;
            fixedStepCount = 0;
            inFixedStep = false;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }

        internal static void OnLevelLoaded() => levelLoadTime = frameTime;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledFrameDelta = dt;
            unscaledTime += dt;
            frameDelta = Math.Min(dt, maximumDeltaTime) * timeScale;
            frameTime += frameDelta;
        }

        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || fixedClock + fixedDeltaTime > frameTime + 1e-6f) return false;
            fixedClock += fixedDeltaTime;
            fixedStepCount++;
            inFixedStep = true;
            return true;
        }

        internal static void EndFixedStep() => inFixedStep = false;
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, whereas Unity gives false outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>
        /// Only sets a flag on PlayerLoop here; Unity shuts the running player down.
        /// </summary>
        public static void Quit() => PlayerLoop.QuitRequested = true;
    }

    public static class Debug
    {
        /// <summary>Where log lines go; the host prints them as they happen.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public static void Log(object message) => Sink?.Invoke(Convert.ToString(message));
        public static void LogWarning(object message) => Sink?.Invoke("Warning: " + message);
        public static void LogError(object message) => Sink?.Invoke("Error: " + message);
        public static void LogException(Exception exception) => Sink?.Invoke("Exception: " + exception);
        /// <summary>
        /// The context is dropped here; Unity uses it to tie the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => LogError(message);
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 0 here, so every run repeats; Unity picks a new seed at each start.
        /// </summary>
        private static System.Random rng = new System.Random(0);

        public static void InitState(int seed) => rng = new System.Random(seed);

        public static float value => (float)rng.NextDouble();

        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * Mathf.PI * 2f;
                float r = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r);
            }
        }
    }
}
