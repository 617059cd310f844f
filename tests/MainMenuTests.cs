/*
 * Checks what the main menu draws after five frames, then where its six buttons land once the
 * entry order is flipped.
 */
using TopDown.Play;
using TopDown.UI;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    public class MainMenuTests
    {
        [Fact]
        public void MainMenuShowsTitleEntriesLanguageAndCounters()
        {
            using var game = new Game();
            string screen = game.Play("5\n");
            Assert.Contains("\"RONIN SURVIVORS\"", screen);
            foreach (string entry in new[] { "Play", "Tutorial", "Shop", "Scores", "Settings", "Quit" })
            {
                Assert.Contains($"text \"{entry}\"", screen);
            }
            Assert.Contains("\"Language: English\"", screen);
            Assert.Contains("\"Souls: 0\"", screen);
            Assert.Contains("\"Crystals: 0\"", screen);
            // With English active, no Cyrillic fallback message should be logged.
            Assert.DoesNotContain(game.Log, line => line.Contains("Cyrillic fallback"));
        }

        [Fact]
        public void WithTheFirstEntryAtTheBottomTheStackStaysCenteredOnScreen()
        {
            using var game = new Game();
            game.Play("5\n");
            // The flag is only read when the buttons are built, so changing it after start has no
            // effect until the next rebuild.
            Object.FindAnyObjectByType<MainMenuController>().Set("firstEntryOnTop", false);
            // Scores and back build the buttons again.
            string screen = game.Play(Ui.Press("UpArrow", "UpArrow", "UpArrow", "Enter", "Escape") + "screen Buttons/\n");
            // The six 92-high buttons sit 116 apart, (584 − 4) / 5, and Play keeps index 0 while
            // Quit keeps index 5.
            Assert.Contains("Buttons/Button_0/Label_0: text \"Play\" rect (320, 4, 640, 92)", screen);
            Assert.Contains("Buttons/Button_5/Label_5: text \"Quit\" rect (320, 584, 640, 92)", screen);
        }
    }
}
