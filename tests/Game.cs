/*
 * Each Game boots a fresh run. It writes the optional prefs JSON to its own temp file, resets the
 * player loop, rolls back the game assembly's static fields and sends Debug output to Log. It then
 * boots the host with the scene, seed and prefs path. Play feeds input scripts and returns what
 * they printed. The assembly attribute turns off parallel tests because the statics and player
 * loop belong to the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TopDown.Play;
using UnityEngine;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TopDown.Tests
{
    /// <summary>A run of the game from the start, as `play/` starts it, with its own prefs file.</summary>
    public sealed class Game : IDisposable
    {
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// A new GUID per instance, so no two runs read or write the same saved prefs.
        /// </summary>
        public readonly string PrefsFile = Path.Combine(Path.GetTempPath(), "topdown-test-" + Guid.NewGuid().ToString("N") + ".json");

        public Game(string scene = null, string prefsJson = null, int seed = 1)
        {
            if (prefsJson != null) File.WriteAllText(PrefsFile, prefsJson);
            PlayerLoop.Reset();
            // Must come before Boot: the first call in the process only records the initial static
            // values, and later calls write them back.
            FreshStart.Restore(typeof(TopDown.Core.PlayerController).Assembly);
            Debug.Sink = Log.Add;
            Scenes.Register();
            Host.Boot(typeof(TopDown.Core.PlayerController).Assembly, scene, seed, PrefsFile);
        }

        /// <summary>Plays an input script; returns every screen it printed, the last one included.</summary>
        public string Play(string script)
        {
            var output = new StringWriter();
            Host.RunScript(new StringReader(script), output);
            return output.ToString();
        }

        public string Screen(string filter = null) => ScreenText.Capture(filter);

        /// <summary>
        /// Empty when no prefsJson was given and the game has saved nothing yet.
        /// </summary>
        public string Prefs => File.Exists(PrefsFile) ? File.ReadAllText(PrefsFile) : string.Empty;

        public void Dispose()
        {
            Debug.Sink = Console.WriteLine;
            File.Delete(PrefsFile);
        }
    }
}
