using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>Input scripts and screen reading for the menu tests.</summary>
    internal static class Ui
    {
        /// <summary>The colour a highlighted menu button, shop row or settings row is drawn in.</summary>
        private const string Highlight = "rgba(0.2, 0.45, 0.7, 1)";

        /// <summary>Each control pressed for one frame, then let go for one.</summary>
        public static string Press(params string[] controls) => string.Concat(controls.Select(c => $"1 {c}\n1\n"));

        /// <summary>A left click at a screen point (press over it, release a frame later).</summary>
        public static string Click(float x, float y) => $"1 Mouse={x},{y} Mouse.leftButton\n1\n";

        /// <summary>PlayerPrefs as the prefs file holds them.</summary>
        public static string Prefs(params (string key, object value)[] entries) =>
            JsonSerializer.Serialize(entries.ToDictionary(e => e.key, e => e.value));

        /// <summary>A high-score list as HighScoreStore saves it.</summary>
        public static string Scores(params (string initials, int score)[] entries) =>
            "{\"entries\":[" + string.Join(",", entries.Select(e => $"{{\"initials\":\"{e.initials}\",\"score\":{e.score}}}")) + "]}";

        /// <summary>The text shown by the object whose path ends with <paramref name="path"/>, or null if none is shown.</summary>
        public static string Text(string path)
        {
            foreach (string line in Lines())
            {
                int at = line.IndexOf(": text \"");
                if (at < 0 || !line.Substring(0, at).EndsWith(path)) continue;
                int end = line.LastIndexOf("\" rect (");
                return line.Substring(at + 8, end - at - 8).Replace("\\n", "\n").Replace("\\\"", "\"");
            }
            return null;
        }

        /// <summary>The path of the highlighted image whose path holds <paramref name="filter"/>.</summary>
        public static string Highlighted(string filter) =>
            Lines().Where(l => l.Contains(": image ") && l.Contains(Highlight))
                .Select(l => l.Substring(0, l.IndexOf(": image ")))
                .Single(p => p.Contains(filter));

        private static IEnumerable<string> Lines() => ScreenText.Capture().Split('\n');
    }

    public class MenuTests
    {
        [Fact]
        public void MenuMovesWithKeysStickDpadAndMouseActivatesAndGoesBack()
        {
            using var game = new Game();
            game.Play("5\n" + Ui.Press("S", "DownArrow", "Gamepad.dpad.down", "Gamepad.leftStick=0,-1"));
            Assert.EndsWith("Button_4", Ui.Highlighted("Buttons/"));
            game.Play(Ui.Press("UpArrow", "Space"));
            Assert.Equal("HIGH SCORES", Ui.Text("Leaderboard/Title"));
            Assert.Equal("Back", Ui.Text("Button_0/Label_0"));

            game.Play(Ui.Press("Gamepad.buttonEast"));
            Assert.Equal("Play", Ui.Text("Button_0/Label_0"));
            game.Play("1 Mouse=640,398\n");
            Assert.EndsWith("Button_2", Ui.Highlighted("Buttons/"));
            game.Play(Ui.Click(640, 398));
            Assert.Equal("SHOP", Ui.Text("Main Menu Canvas/Title"));

            game.Play("1 Mouse=10,10\n" + Ui.Press("Escape", "W"));
            Assert.Equal("RONIN SURVIVORS", Ui.Text("Main Menu Canvas/Title"));
            Assert.EndsWith("Button_5", Ui.Highlighted("Buttons/"));
            game.Play(Ui.Press("Gamepad.buttonSouth"));
            Assert.True(PlayerLoop.QuitRequested);
        }
    }
}
