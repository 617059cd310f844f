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
            Assert.DoesNotContain(game.Log, line => line.Contains("Cyrillic fallback"));
        }
    }
}
