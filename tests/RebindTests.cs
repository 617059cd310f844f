/*
 * These tests drive the game from its main menu with scripted key presses and check the Controls
 * settings screen. They cover capturing a new key, refusing a key another row already uses,
 * cancelling a capture, resetting to defaults, the gamepad tab and unreadable saved data. Each
 * test reads the row texts on screen and the game's saved prefs. A few tests build a second game
 * from the first one's prefs to check what a new start sees.
 */
using System.Linq;
using Xunit;

namespace TopDown.Tests
{
    public class RebindTests
    {
        /// <summary>From the main menu to Settings: Up wraps to Quit, then Settings.</summary>
        private static readonly string OpenSettings = "5\n" + Ui.Press("UpArrow", "UpArrow", "Enter");

        /// <summary>
        /// Binding id carried by the Slash override in the reset test; that override shows up on
        /// row 5.
        /// </summary>
        private const string SlashKeyId = "d8f498bc-64af-4270-9940-d1a858b1e346";

        /// <summary>
        /// Rows count from 0, so row 0 is Move Up and row 1 is Move Down.
        /// </summary>
        private static string Row(int i) => Ui.Text($"Control Row {i}/Binding");

        /// <summary>
        /// Builds the saved-bindings JSON with one object per tuple, with the action prefixed by
        /// "Player/". For example, ("Slash", id, "&lt;Keyboard&gt;/u") gives
        /// {"bindings":[{"action":"Player/Slash","id":…,"path":"&lt;Keyboard&gt;/u",…}]}. Values
        /// are pasted in unescaped, so they must hold no quote or backslash.
        /// </summary>
        private static string Overrides(params (string action, string id, string path)[] bindings) =>
            "{\"bindings\":[" + string.Join(",", bindings.Select(b => $"{{\"action\":\"Player/{b.action}\",\"id\":\"{b.id}\",\"path\":\"{b.path}\",\"interactions\":\"\",\"processors\":\"\"}}")) + "]}";

        [Fact]
        public void ARebindIsSavedAndTheNextStartShowsTheNewKey()
        {
            // Declared outside the using block so the prefs outlive the first game's disposal.
            string saved;
            using (var game = new Game())
            {
                game.Play(OpenSettings);
                Assert.Equal(("Move Up", "W"), (Ui.Text("Control Row 0/Action"), Row(0)));
                game.Play(Ui.Press("Enter"));
                // While a capture waits, the row shows the prompt in place of its binding.
                Assert.Equal("Press a control · Esc / B to cancel", Row(0));
                game.Play(Ui.Press("I"));
                Assert.Equal("Binding saved", Ui.Text("Controls Settings/Status"));
                Assert.Equal("I", Row(0));
                // Read inside the block, before the game is disposed.
                saved = game.Prefs;
            }
            Assert.Contains("settings.input.bindings.v1", saved);

            // A fresh game built from the saved prefs stands for the next start.
            using var next = new Game(prefsJson: saved);
            next.Play(OpenSettings);
            Assert.Equal("I", Row(0));
        }

        [Fact]
        public void AKeyAnotherRowUsesIsRefusedAndNothingIsSaved()
        {
            using var game = new Game();
            // S moves to row 1 (Move Down) and Enter starts a capture. J is refused because it is
            // row 5's default, as the reset test shows.
            game.Play(OpenSettings + Ui.Press("S", "Enter", "J"));
            Assert.Equal("That control is already assigned", Ui.Text("Controls Settings/Status"));
            Assert.Equal("S", Row(1));
            // A refused key writes no settings.input entry at all.
            Assert.DoesNotContain("settings.input", game.Prefs);
        }

        [Fact]
        public void CancellingACaptureKeepsTheBindingAndTheView()
        {
            using var game = new Game();
            game.Play(OpenSettings + Ui.Press("Enter", "Escape"));
            Assert.Equal("Rebind cancelled", Ui.Text("Controls Settings/Status"));
            Assert.Equal("W", Row(0));
            // Escape ends only the capture; the menu still shows the CONTROLS view.
            Assert.Equal("CONTROLS", Ui.Text("Main Menu Canvas/Title"));
        }

        [Fact]
        public void ResetToDefaultsDropsTheSavedOverrides()
        {
            // The saved override moves Slash from its default J to U.
            using var game = new Game(prefsJson: Ui.Prefs(("settings.input.bindings.v1", Overrides(("Slash", SlashKeyId, "<Keyboard>/u")))));
            game.Play(OpenSettings);
            Assert.Equal("U", Row(5));
            // Row 9, after the nine keyboard rows, is Reset to Defaults: Up twice from the top (Back, then Reset).
            game.Play(Ui.Press("UpArrow", "UpArrow"));
            Assert.Equal("Reset to Defaults", Ui.Text("Control Row 9/Action"));
            game.Play(Ui.Press("Enter"));
            Assert.Equal("Default controls restored", Ui.Text("Controls Settings/Status"));
            Assert.Equal("J", Row(5));
            // Reset removes the whole settings.input entry instead of saving the defaults.
            Assert.DoesNotContain("settings.input", game.Prefs);
        }

        [Fact]
        public void TheGamepadTabTakesOnlyGamepadControlsAndChecksConflictsAmongThem()
        {
            using var game = new Game();
            // D switches to the gamepad tab, whose row 0 is Move on the left stick.
            game.Play(OpenSettings + Ui.Press("D"));
            Assert.Equal(("Move", "Left Stick"), (Ui.Text("Control Row 0/Action"), Row(0)));
            // Slash (row 3): a key is ignored while the capture waits for the gamepad; North is taken.
            game.Play(Ui.Press("S", "S", "S", "Enter", "K"));
            Assert.Equal("Press a control · Esc / B to cancel", Row(3));
            game.Play(Ui.Press("Gamepad.buttonNorth"));
            Assert.Equal("Binding saved", Ui.Text("Controls Settings/Status"));
            // Kept to check that Dodge did not receive the same label.
            string north = Row(3);
            // Dodge (row 6) can't take North too.
            game.Play(Ui.Press("S", "S", "S", "Enter", "Gamepad.buttonNorth"));
            Assert.Equal("That control is already assigned", Ui.Text("Controls Settings/Status"));
            Assert.NotEqual(north, Row(6));
        }

        [Fact]
        public void UnreadableSavedBindingsAreClearedWithAWarning()
        {
            // Malformed JSON under the bindings key.
            using var game = new Game(prefsJson: Ui.Prefs(("settings.input.bindings.v1", "{not json")));
            game.Play(OpenSettings);
            Assert.Contains(game.Log, l => l.Contains("Saved input bindings could not be loaded"));
            Assert.Equal("W", Row(0));
            // The bad entry is removed, not just ignored.
            Assert.DoesNotContain("settings.input", game.Prefs);
        }
    }
}
