// The stand-in's host side: starts the player as the engine would (start-up hooks, first scene), then
// plays an input script frame by frame and prints the textual screen. Not the engine.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityStandIn
{
    public static class Host
    {
        /// <summary>Starts the player: start-up hooks of the game's assembly, then the first scene.</summary>
        public static void Boot(Assembly game, object firstScene, int seed, string prefsFile)
        {
            UnityEngine.Random.InitState(seed);
            PlayerPrefs.FilePath = prefsFile;
            PlayerPrefs.Reload();
            RuntimeInitializeOnLoadMethodAttribute.Run(game, RuntimeInitializeLoadType.SubsystemRegistration);
            RuntimeInitializeOnLoadMethodAttribute.Run(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RuntimeInitializeOnLoadMethodAttribute.Run(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            RuntimeInitializeOnLoadMethodAttribute.Run(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            PlayerLoop.LoadNow(firstScene ?? 0);
            RuntimeInitializeOnLoadMethodAttribute.Run(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs frames until <paramref name="frames"/> have passed or the game quits.</summary>
        public static void Frames(int frames)
        {
            for (int i = 0; i < frames && !PlayerLoop.QuitRequested; i++) PlayerLoop.RunFrame();
        }

        /// <summary>Plays an input script (gaps.md §7), writing each `screen` to <paramref name="output"/>.</summary>
        public static void RunScript(TextReader script, TextWriter output)
        {
            string line;
            while (!PlayerLoop.QuitRequested && (line = script.ReadLine()) != null)
            {
                int hash = line.IndexOf('#');
                string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "screen")
                {
                    output.Write(ScreenText.Capture(words.Length > 1 ? words[1] : null));
                    continue;
                }
                if (!int.TryParse(words[0], out int frames))
                {
                    Console.Error.WriteLine($"Script: '{line}' is neither 'N control…' nor 'screen'.");
                    continue;
                }
                for (int i = 1; i < words.Length; i++) Control(words[i], true);
                Frames(frames);
                for (int i = 1; i < words.Length; i++) Control(words[i], false);
            }
            output.Write(ScreenText.Capture());
        }

        private static void Control(string word, bool down)
        {
            int eq = word.IndexOf('=');
            if (eq < 0)
            {
                if (down) InputFeed.Hold(word);
                else InputFeed.Release(word);
                return;
            }
            string name = word.Substring(0, eq);
            string[] xy = word.Substring(eq + 1).Split(',');
            var value = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
            // A pointer stays where it was put; a stick springs back when let go.
            if (down) InputFeed.SetVector(name, value);
            else if (name != "Mouse") InputFeed.SetVector(name, Vector2.zero);
        }
    }
}
