/*
 * Checks the high-score view and HighScoreStore's ranking rules. Each test seeds the saved list
 * through the prefs JSON given to Game, opens the Scores view with the shared input script, and
 * reads the drawn texts back by object path; the last test also calls the store directly, so the
 * store's answers and the view must agree.
 */
using System.Linq;
using TopDown.Progression;
using Xunit;

namespace TopDown.Tests
{
    public class LeaderboardTests
    {
        /// <summary>From the main menu to the Scores view: Up wraps to Quit, then Settings, then Scores.</summary>
        private static readonly string OpenScores = "5\n" + Ui.Press("UpArrow", "UpArrow", "UpArrow", "Enter");

        [Fact]
        public void ScoresViewListsTheSavedEntriesWithRankInitialsAndScore()
        {
            using var game = new Game(prefsJson: Ui.Prefs(("meta.highScores", Ui.Scores(("KEN", 900), ("AYA", 450), ("JOE", 120)))));
            game.Play(OpenScores);
            Assert.Equal("HIGH SCORES", Ui.Text("Leaderboard/Title"));
            Assert.Equal(new[] { "RANK", "NAME", "SCORE" }, new[] { "Rank", "Name", "Score" }.Select(c => Ui.Text("Header/" + c)));
            Assert.Equal(new[] { "1 KEN 900", "2 AYA 450", "3 JOE 120" },
                Enumerable.Range(1, 3).Select(i => $"{Ui.Text($"Row {i}/Rank")} {Ui.Text($"Row {i}/Name")} {Ui.Text($"Row {i}/Score")}"));
            // Ui.Text gives null when no drawn object matches, so this proves no fourth row exists
            // for a three-entry list.
            Assert.Null(Ui.Text("Row 4/Name"));
            Assert.Equal("Back", Ui.Text("Button_0/Label_0"));
        }

        [Fact]
        public void WithNoScoresSavedTheViewShowsOnlyTitleAndHeader()
        {
            using var game = new Game();
            game.Play(OpenScores);
            Assert.Equal("HIGH SCORES", Ui.Text("Leaderboard/Title"));
            Assert.Equal("SCORE", Ui.Text("Header/Score"));
            Assert.DoesNotContain("Leaderboard/Row", game.Screen("Leaderboard"));
        }

        [Fact]
        public void ANewScoreQualifiesOnlyByBeatingTheTenthAndLandsAtItsRank()
        {
            // Builds PAX 1000, PBX 900 and so on down to PJX 100: ten entries 100 apart, so the
            // tenth score is 100 and 101 is the smallest that qualifies.
            var ten = Enumerable.Range(0, 10).Select(i => ("P" + (char)('A' + i) + "X", 1000 - 100 * i)).ToArray();
            using var game = new Game(prefsJson: Ui.Prefs(("meta.highScores", Ui.Scores(ten))));
            Assert.False(HighScoreStore.Qualifies(100));
            Assert.True(HighScoreStore.Qualifies(101));
            // A score that does not qualify is refused with 0 instead of a rank.
            Assert.Equal(0, HighScoreStore.Submit("zed", 0));

            // 550 sorts after the five scores 1000 to 600, so Submit returns the one-based rank 6;
            // the list stays at ten by dropping 100, leaving 200 last, and "k9" is stored as KAA.
            Assert.Equal(6, HighScoreStore.Submit("k9", 550));
            var entries = HighScoreStore.GetEntries();
            Assert.Equal(10, entries.Count);
            Assert.Equal(("KAA", 550), (entries[5].initials, entries[5].score));
            Assert.Equal(200, entries[9].score);

            game.Play(OpenScores);
            Assert.Equal("KAA", Ui.Text("Row 6/Name"));
            Assert.Equal("PEX", Ui.Text("Row 5/Name"));
        }
    }
}
