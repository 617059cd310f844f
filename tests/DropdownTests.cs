/*
 * Clicks through the DropdownSample scene to check the message its button writes. It shows an
 * error until the dropdown with the placeholder has a choice, and otherwise shows the indices of
 * both chosen options.
 */
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDown.Tests
{
    public class DropdownTests
    {
        // Screen points: the plain dropdown at (480, 400), the one with the placeholder at (800, 400), each
        // option i a dropdown height (40) further down; the button at (640, 280).
        private static readonly string ClickButton = Ui.Click(640, 280);

        /// <summary>
        /// Opens the dropdown at height 400, then clicks option i at 360 - 40 i: option 1 lands at
        /// 320 and option 2 at 280.
        /// </summary>
        private static string Choose(float x, int option) => Ui.Click(x, 400) + Ui.Click(x, 360 - 40 * option);

        [Fact]
        public void TheButtonShowsAnErrorUntilBothDropdownsHaveAChoiceThenTheirValues()
        {
            using var game = new Game("DropdownSample");
            Assert.Equal(2, SceneManager.GetActiveScene().buildIndex);
            // Two frames pass before the first click.
            game.Play("2\n" + ClickButton);
            Assert.Equal("Error: Please make a selection", Ui.Text("Canvas/Text (TMP)"));

            game.Play(Choose(480, 1) + Choose(800, 2) + ClickButton);
            Assert.Equal("Option B", Ui.Text("Canvas/Dropdown/Label"));
            Assert.Equal("Option C", Ui.Text("Dropdown with Placeholder/Label"));
            Assert.Equal("Selected values:\n1 - 2", Ui.Text("Canvas/Text (TMP)"));
        }

        [Fact]
        public void OnlyThePlaceholderDropdownDecidesTheError()
        {
            using var game = new Game("DropdownSample");
            game.Play("2\n" + Choose(480, 2) + ClickButton);
            Assert.Equal("Error: Please make a selection", Ui.Text("Canvas/Text (TMP)"));

            game.Play(Choose(800, 0) + ClickButton);
            // Option 0 of the placeholder dropdown counts as a choice and clears the error.
            Assert.Equal("Selected values:\n2 - 0", Ui.Text("Canvas/Text (TMP)"));
        }
    }
}
