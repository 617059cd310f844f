/*
 * Exercises language switching and text lookup. L, the right shoulder and a click on the language
 * button each step to the next language, relabel whatever menu or view is open at once and save
 * the index under loc.language; a saved index is read back at the next start, and Localization.Get
 * and Format are called directly for their fallbacks.
 */
using System.Linq;
using TMPro;
using TopDown.Loc;
using Xunit;

namespace TopDown.Tests
{
    public class LocalizationTests
    {
        private static string Labels() =>
            string.Join(" ", Enumerable.Range(0, 6).Select(i => Ui.Text($"Button_{i}/Label_{i}"))) + " | " + Ui.Text("LanguageLabel");

        [Fact]
        public void LRbAndTheLanguageButtonCycleTheLanguageRelabelAtOnceAndSaveIt()
        {
            using var game = new Game();
            game.Play("5\n" + Ui.Press("L"));
            Assert.Equal("Jugar Tutorial Tienda Puntajes Ajustes Salir | Idioma: Español", Labels());
            Assert.Contains("\"loc.language\": 1", game.Prefs);
            game.Play(Ui.Press("Gamepad.rightShoulder"));
            Assert.Equal("Играть Обучение Магазин Рекорды Настройки Выход | Язык: Русский", Labels());
            Assert.Equal("Души: 0", Ui.Text("Canvas/Souls"));
            // From Russian the next step wraps back to English, this time by clicking the language
            // button's screen point.
            game.Play(Ui.Click(1024, 92));
            Assert.Equal("Play Tutorial Shop Scores Settings Quit | Language: English", Labels());
            Assert.Contains("\"loc.language\": 0", game.Prefs);

            // The Cyrillic font is still the first TMP fallback after returning to English, and no
            // [Localization] message was logged along the way.
            Assert.Equal("BoldPixels (Cyrillic)", TMP_Settings.fallbackFontAssets.First().name);
            Assert.DoesNotContain(game.Log, l => l.Contains("[Localization]"));
        }

        /// <summary>
        /// Index 7 matches no language, so the game falls back to English rather than failing.
        /// </summary>
        [Theory]
        [InlineData(1, "Idioma: Español", "Jugar")]
        [InlineData(7, "Language: English", "Play")]
        public void TheSavedLanguageIsRestoredAtTheNextStart(int saved, string language, string play)
        {
            using var game = new Game(prefsJson: Ui.Prefs(("loc.language", saved)));
            game.Play("2\n");
            Assert.Equal(language, Ui.Text("LanguageLabel"));
            Assert.Equal(play, Ui.Text("Button_0/Label_0"));
        }

        [Fact]
        public void AnOpenViewFollowsTheLanguageAtOnce()
        {
            using var game = new Game(prefsJson: Ui.Prefs(("meta.highScores", Ui.Scores(("KEN", 900)))));
            game.Play("5\n" + Ui.Press("UpArrow", "UpArrow", "UpArrow", "Enter", "L", "L"));
            Assert.Equal("РЕКОРДЫ", Ui.Text("Leaderboard/Title"));
            Assert.Equal("МЕСТО", Ui.Text("Header/Rank"));
            Assert.Equal("Назад", Ui.Text("Button_0/Label_0"));
            // Player initials are data rather than text keys, so they are shown untranslated.
            Assert.Equal("KEN", Ui.Text("Row 1/Name"));
        }

        [Fact]
        public void AMissingKeyShowsTheKeyAndTooFewArgumentsShowTheTextUnformatted()
        {
            using var game = new Game(prefsJson: Ui.Prefs(("loc.language", 2)));
            // Language 2 is Russian here; an unknown key comes back as itself, and Format with
            // fewer arguments than placeholders returns the template untouched.
            Assert.Equal("menu.nothing", Localization.Get("menu.nothing"));
            Assert.Equal("Слот {0} · Ур {1} · {2}", Localization.Format("rushshop.slot_row", 2));
            Assert.Equal("Слот 2 · Ур 1 · Пусто", Localization.Format("rushshop.slot_row", 2, 1, Localization.Get("rushshop.empty_slot")));
        }
    }
}
