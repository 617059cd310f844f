/*
 * Drives the game with scripted input to check the debug overlay and the debug pause. F1 shows and
 * hides the combat lines, whose colours mark the ghost circle, hurtboxes and the player hitbox. P
 * freezes time and sound, and a second P gives them back; disabling the pause controller also
 * gives them back.
 */
using TopDown.DebugTools;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>The debug tools of SampleScene (job 25): the combat overlay on F1 and the debug pause on P.</summary>
    public class DebugToolsTests
    {
        /// <summary>
        /// Each overlay line ends with one of these colours; the ghost circle uses the active
        /// colour only inside the perfect-dodge window.
        /// </summary>
        private const string GhostIdle = "rgba(0.2, 0.7, 1, 0.35)";
        private const string GhostActive = "rgba(0.3, 1, 1, 0.95)";
        private const string Hurtbox = "rgba(1, 0.85, 0.2, 0.85)";
        private const string PlayerHitbox = "rgba(0.4, 1, 0.4, 0.95)";

        [Fact]
        public void F1TogglesTheOverlayLinesAndPPausesAndResumesTime()
        {
            using Game game = Arena.Quiet();
            Assert.Equal(string.Empty, game.Screen("DebugLine"));

            string shown = game.Play("1 F1\n1\nscreen DebugLine\n");
            Assert.Contains("line 40 points (1.4, 0.6) .. (1.38, 0.38) loop " + GhostIdle, shown);
            Assert.Contains("line 40 points (0.35, 0) .. (0.35, -0.05) loop " + Hurtbox, shown);
            // The player hitbox line appears only while a slash is out, so J is pressed and two
            // frames run before the screen is read.
            Assert.Contains("line 4 points (-0.7, -1.08) .. (0.7, -1.08) loop " + PlayerHitbox, game.Play("1 J\n2\nscreen DebugLine\n"));
            game.Play("1 F1\n1\n");
            Assert.Equal(string.Empty, game.Screen("DebugLine"));

            GameObject player = Arena.Player;
            // Twenty frames of holding D while paused must leave the player where it stood.
            game.Play("1 P\n20 D\n");
            Assert.Equal(0f, Time.timeScale);
            Assert.True(DebugPauseController.IsPaused);
            Assert.Equal(-1.25f, player.transform.position.y, 3);
            Assert.Equal(0f, player.transform.position.x);
            Assert.True(AudioListener.pause);

            game.Play("1 P\n20 D\n");
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            // After resuming, the same twenty frames of D carry the player past x 1.5.
            Assert.True(player.transform.position.x > 1.5f);
        }

        [Fact]
        public void TheGhostCircleLightsUpInThePerfectDodgeWindow()
        {
            using Game game = Arena.Quiet();
            game.Play("1 F1\n1\n");
            Assert.Contains(GhostActive, game.Play("1 Space\n1\nscreen DebugLine_0\n"));
            Assert.Contains(GhostIdle, game.Play("30\nscreen DebugLine_0\n"));
        }

        [Fact]
        public void SwitchingThePauseOffWhilePausedGivesTimeAndSoundBack()
        {
            using Game game = Arena.Quiet();
            game.Play("1 P\n1\n");
            Assert.Equal(0f, Time.timeScale);
            // No frame runs before the checks below, so disabling the controller must restore time
            // scale, sound and the flag by itself.
            Object.FindAnyObjectByType<DebugPauseController>().enabled = false;
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            Assert.False(DebugPauseController.IsPaused);
        }
    }
}
