/*
 * Drives the pause menu in the arena. The theory opens it with Escape or the gamepad start button,
 * checks that time, audio and the player stand still, then takes one entry and checks the scene,
 * quit flag and time scale it leaves behind. The fact checks that pausing waits while the upgrade
 * cards are open.
 */
using System.Linq;
using TopDown.Progression;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>The pause menu in SampleScene (job 18).</summary>
    public class PauseTests
    {
        /// <summary>
        /// Each row picks one entry by index, from 0 Resume to 3 Quit Game, and one row opens the
        /// menu with the gamepad instead.
        /// </summary>
        [Theory]
        [InlineData("Escape", 0)]
        [InlineData("Gamepad.start", 1)]
        [InlineData("Escape", 2)]
        [InlineData("Escape", 3)]
        public void PauseStopsTimeAndEachEntryDoesWhatItSays(string toggle, int entry)
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            game.Play("10 D\n" + Ui.Press(toggle));
            Assert.Equal("PAUSED", Ui.Text("Pause Panel/Title"));
            Assert.Equal(new[] { "Resume", "Restart", "Main Menu", "Quit Game" },
                new[] { 0, 1, 2, 3 }.Select(i => Ui.Text($"Buttons/Button_{i}/Label")));
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            float x = player.transform.position.x;
            game.Play("20 D\n");
            // With timeScale at 0, twenty frames of held D must not move the player at all.
            Assert.Equal(x, player.transform.position.x);

            // W/S move the selection, after a short re-arm; Enter takes it.
            for (int i = 0; i < entry; i++) game.Play("1 S\n10\n");
            game.Play(Ui.Press("Enter") + "2\n");

            // Quit ends the run there and then, with the menu still on its last frame.
            Assert.Equal(entry == 3, Ui.Text("Pause Panel/Title") != null);
            // Only Main Menu leaves the arena at build index 1; Restart reloads that same index.
            Assert.Equal(entry != 2, SceneManager.GetActiveScene().buildIndex == 1);
            Assert.Equal(entry == 3, PlayerLoop.QuitRequested);
            // Every entry, Quit included, must undo the pause's stop of time and audio.
            Assert.False(AudioListener.pause);
            Assert.Equal(1f, Time.timeScale);
            switch (entry)
            {
                case 0:
                    Assert.True(player != null);
                    game.Play("20 D\n");
                    Assert.True(player.transform.position.x > x + 1f);
                    break;
                case 1:
                    // Restart destroys the old player, so the captured reference now compares
                    // equal to null; a new player stands at the origin and the spawner is enabled.
                    Assert.True(player == null);
                    Assert.Equal(Vector3.zero, Arena.Player.transform.position);
                    Assert.True(Object.FindAnyObjectByType<WaveSpawner>().enabled);
                    break;
                case 2:
                    Assert.Equal("RONIN SURVIVORS", Ui.Text("Title"));
                    break;
            }
        }

        [Fact]
        public void PauseDoesNotOpenOverTheUpgradeCardsAndEscapeAgainResumes()
        {
            using Game game = Arena.Quiet();
            // Eight experience points open the upgrade cards here, and the pause stays shut while
            // they are shown.
            Arena.Player.GetComponent<PlayerExperience>().AddExperience(8);
            game.Play(Ui.Press("Escape"));
            Assert.Null(Ui.Text("Pause Panel/Title"));
            Assert.Equal("CHOOSE AN UPGRADE", Ui.Text("Upgrade Reward UI/Title"));

            // Enter takes a card and closes the cards, after which Escape pauses as usual.
            game.Play(Ui.Press("Enter", "Escape"));
            Assert.Equal("PAUSED", Ui.Text("Pause Panel/Title"));
            game.Play(Ui.Press("Escape"));
            Assert.Null(Ui.Text("Pause Panel/Title"));
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
