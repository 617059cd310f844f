/*
 * Plays SampleScene runs to game over: Run.Kill earns points, LoseEveryLife spends the three
 * lives, and the tests then read the panel, initials and board texts through Ui.Text. One score
 * qualifies against a single saved entry, so it goes through initials entry, saving and a restart
 * on R. The other meets a full board whose lowest entry is 1000, so the board shows at once and
 * Escape leads to the menu scene (build index 0). Highlighted picks out board lines drawn in the
 * highlight colour, which marks the row just entered.
 */
using System.Linq;
using TopDown.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>The end of a run in SampleScene (job 17): game over, initials, the high-score board, restart or menu.</summary>
    public class GameOverTests
    {
        /// <summary>Ten saved scores, the lowest 1000: a run of 200 does not qualify.</summary>
        private static readonly string FullBoard = Ui.Prefs(("meta.highScores",
            Ui.Scores(Enumerable.Range(0, 10).Select(i => ("P" + (char)('A' + i) + "X", 1900 - 100 * i)).ToArray())));

        [Fact]
        public void AQualifyingScoreAsksForInitialsSavesThemAndRestartsOnR()
        {
            using Game game = Arena.Quiet(Ui.Prefs(("meta.highScores", Ui.Scores(("KEN", 900)))));
            // Two kills, which the panel later shows as a score of 200.
            Run.Kill(game, 2);
            LoseEveryLife(game);

            Assert.Equal("GAME OVER", Ui.Text("Panel/Title"));
            Assert.Equal("SCORE: 200", Ui.Text("Panel/Score"));
            Assert.Equal("NEW HIGH SCORE!", Ui.Text("Panel/NewHigh"));
            // A time scale of zero keeps the run frozen while the game-over screen is up; the
            // restart brings it back to 1.
            Assert.Equal(0f, Time.timeScale);

            // Typed letters fill and advance; Backspace only steps back; arrows move and cycle (A wraps to Z).
            game.Play(Ui.Press("K", "O", "Backspace", "UpArrow", "RightArrow", "DownArrow"));
            // Traced: K fills slot 0 and moves on, O fills slot 1 and moves on, Backspace steps
            // back to slot 1 and keeps the O, UpArrow turns O into P, RightArrow moves to slot 2,
            // and DownArrow turns its A into Z, giving KPZ.
            Assert.Equal("KPZ", string.Concat(Enumerable.Range(0, 3).Select(i => Ui.Text($"Letter_{i}"))));
            game.Play(Ui.Press("Enter"));

            Assert.Contains("KPZ", game.Prefs);
            Assert.Null(Ui.Text("Letter_0"));
            Assert.Equal("HIGH SCORES", Ui.Text("Leaderboard/Title"));
            Assert.Equal(new[] { "KEN", "KPZ" }, new[] { Ui.Text("Row 1/Name"), Ui.Text("Row 2/Name") });
            // Only the row just entered is highlighted; the older KEN row above it is not.
            Assert.Contains("Row 2/Name: text \"KPZ\" rect", Highlighted(game));
            Assert.DoesNotContain("Row 1/", Highlighted(game));

            game.Play(Ui.Press("R"));
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
            Assert.Null(Ui.Text("Panel/Title"));
            Assert.Equal("SCORE: 0", Ui.Text("ScoreLabel"));
            Assert.Equal(3, Arena.Player.GetComponent<OneHitHealth>().CurrentLives);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void AScoreOffTheBoardShowsItStraightAwayAndEscapeGoesToTheMenu()
        {
            using Game game = Arena.Quiet(FullBoard);
            Run.Kill(game, 2);
            LoseEveryLife(game);

            Assert.Equal("SCORE: 200", Ui.Text("Panel/Score"));
            Assert.Null(Ui.Text("Panel/NewHigh"));
            Assert.Null(Ui.Text("Letter_0"));
            Assert.Equal("PAX", Ui.Text("Row 1/Name"));
            Assert.Equal("PJX", Ui.Text("Row 10/Name"));
            Assert.Empty(Highlighted(game));

            // The frames after Escape let the menu scene load before its texts are read.
            game.Play(Ui.Press("Escape") + "2\n");
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
            Assert.Equal("RONIN SURVIVORS", Ui.Text("Title"));
            Assert.False(AudioListener.pause);
        }

        /// <summary>Three hits, each after the last one's invulnerability, then the game-over screen's beat.</summary>
        private static void LoseEveryLife(Game game)
        {
            var health = Arena.Player.GetComponent<OneHitHealth>();
            for (int hit = 0; hit < 3; hit++)
            {
                health.TakeHit(Vector2.left);
                // Fifty frames let each hit's invulnerability run out, so the next TakeHit costs a
                // life.
                game.Play("50\n");
            }
            Assert.True(health.IsDead);
        }

        /// <summary>The board's texts drawn in the highlight colour.</summary>
        private static string Highlighted(Game game) =>
            string.Join("\n", game.Screen("Leaderboard/Row").Split('\n').Where(l => l.Contains("rgba(1, 0.85, 0.3, 1)")));
    }
}
