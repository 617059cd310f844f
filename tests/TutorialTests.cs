using System.Linq;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// The tutorial (job 20), started from the main menu's Tutorial as `play/` registers it, played with the
    /// keys. The sparring duelist slashes only on the controller's cue; a slash's blade opens a fixed time
    /// after it starts, so a key pressed so many frames after the start is a parry or dodge timed as a
    /// player would.
    /// </summary>
    public class TutorialTests
    {
        /// <summary>Frames from a slash's start: a parry then is perfect, a dodge then counters.</summary>
        private const int OnTheBlade = 14;

        /// <summary>Frames from a slash's start: a dodge then is away before the blade (no counter).</summary>
        private const int Early = 6;

        // ---- the job ----

        [Fact]
        public void TutorialTeachesParryDodgeAndCounterAgainstAnImmortalScriptedDuelistThenReturnsToTheMenu()
        {
            using var game = new Game();
            Tutorial.Start(game);

            // The arena is off; the sparring partner comes without a boss bar and waits for its cue.
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
            Assert.False(BossRush.Active<WaveSpawner>());
            Assert.Null(Ui.Text("Level Text"));
            Assert.Null(Ui.Text("Announce"));
            EnemyShadowDuelist duelist = Tutorial.Duelist();
            Assert.Equal("TutorialDuelist(Clone)", duelist.name);
            game.Play("80\n");
            Assert.Equal("BLOCK: press Parry just before the strike lands", Ui.Text("Tutorial Canvas/Prompt"));
            Assert.Equal("0 / 3", Ui.Text("Tutorial Canvas/Progress"));
            Assert.Null(Ui.Text("Boss Bar/Name"));

            for (int parry = 1; parry <= 3; parry++)
            {
                Tutorial.Slash(game, OnTheBlade, "L");
                if (parry < 3) Assert.Equal($"{parry} / 3", Ui.Text("Tutorial Canvas/Progress"));
            }
            Assert.Equal("WELL DONE!", Ui.Text("Tutorial Canvas/Prompt"));
            Assert.Null(Ui.Text("Tutorial Canvas/Progress"));

            // Between the steps the duelist does not strike: it never slashes on its own.
            game.Play("30\n");
            Assert.False(duelist.IsBusyWithAction);

            // Early dodges: each that the blade does not catch counts (one that comes back and still lands
            // does not).
            var playerHealth = Arena.Player.GetComponent<OneHitHealth>();
            int hits = 0, dodged = 0;
            playerHealth.HitTaken += _ => hits++;
            for (int slash = 0; dodged < 3 && slash < 8; slash++)
            {
                int hitsBefore = hits;
                Tutorial.Slash(game, Early, "Space");
                if (hits == hitsBefore) dodged++;
                if (slash == 0) Assert.Equal("DODGE: avoid the strike with a well-timed dodge", Ui.Text("Tutorial Canvas/Prompt"));
                if (dodged < 3) Assert.Equal($"{dodged} / 3", Ui.Text("Tutorial Canvas/Progress"));
            }
            Assert.Equal("WELL DONE!", Ui.Text("Tutorial Canvas/Prompt"));

            for (int counter = 1; counter <= 3; counter++)
            {
                Tutorial.Slash(game, OnTheBlade, "Space");
                if (counter == 1) Assert.Equal("DODGE COUNTER: dodge INTO the attack at the last instant to counter", Ui.Text("Tutorial Canvas/Prompt"));
                if (counter < 3) Assert.Equal($"{counter} / 3", Ui.Text("Tutorial Canvas/Progress"));
            }
            Assert.Equal("TUTORIAL COMPLETE!", Ui.Text("Tutorial Canvas/Prompt"));

            // Three counters struck it for more than its health, yet it stands at 1.
            EnemyHealth health = duelist.GetComponent<EnemyHealth>();
            Assert.Equal(1, health.CurrentHealth);
            Assert.False(health.IsDead);
            Assert.Equal(3, playerHealth.CurrentLives);

            // 2.5 s on the message (a little more in frames: the last counter's slow motion), then the menu.
            game.Play("180\n");
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
            Assert.Equal("RONIN SURVIVORS", Ui.Text("Main Menu Canvas/Title"));
        }

        // ---- the rules under it ----

        /// <summary>
        /// Only what the player really does counts: a parry pressed with no slash coming, or too early so
        /// the blade lands, does not; a hit is healed the next frame; in the dodge step a slash taken
        /// standing does not count, a counter does; in the counter step neither a plain dodge nor a perfect
        /// parry does.
        /// </summary>
        [Fact]
        public void EachStepCountsOnlyItsOwnMoveDoneInTime()
        {
            using var game = new Game();
            Tutorial.Start(game);
            var health = Arena.Player.GetComponent<OneHitHealth>();
            game.Play("80\n");

            var livesWhenHit = new System.Collections.Generic.List<int>();
            health.HitTaken += _ => livesWhenHit.Add(health.CurrentLives);
            // Slashes until one lands (a slash that backs off before it strikes can miss).
            void UntilHit(int frames, string key)
            {
                int hits = livesWhenHit.Count;
                for (int slash = 0; slash < 4 && livesWhenHit.Count == hits; slash++) Tutorial.Slash(game, frames, key);
                Assert.Equal(hits + 1, livesWhenHit.Count);
            }

            // Parry step: a press with nothing coming, then one too early (the blade lands), count nothing;
            // the hit is healed straight away.
            game.Play(Ui.Press("L"));
            Assert.Equal("0 / 3", Ui.Text("Tutorial Canvas/Progress"));
            UntilHit(2, "L");
            Assert.Equal(new[] { 2 }, livesWhenHit);
            Assert.Equal(3, health.CurrentLives);
            Assert.Equal("0 / 3", Ui.Text("Tutorial Canvas/Progress"));
            for (int parry = 0; parry < 3; parry++) Tutorial.Slash(game, OnTheBlade, "L");

            // Dodge step: standing still is a hit, not a dodge; a counter counts as a dodge.
            UntilHit(0, null);
            Assert.Equal("DODGE: avoid the strike with a well-timed dodge", Ui.Text("Tutorial Canvas/Prompt"));
            Assert.Equal("0 / 3", Ui.Text("Tutorial Canvas/Progress"));
            Tutorial.Slash(game, OnTheBlade, "Space");
            Assert.Equal("1 / 3", Ui.Text("Tutorial Canvas/Progress"));
            Tutorial.Slash(game, OnTheBlade, "Space");
            Tutorial.Slash(game, OnTheBlade, "Space");

            // Counter step: a plain dodge does not count; neither does a perfect parry.
            Tutorial.Slash(game, Early, "Space");
            Assert.Equal("DODGE COUNTER: dodge INTO the attack at the last instant to counter", Ui.Text("Tutorial Canvas/Prompt"));
            Assert.Equal("0 / 3", Ui.Text("Tutorial Canvas/Progress"));
            Tutorial.Slash(game, OnTheBlade, "L");
            Assert.Equal("0 / 3", Ui.Text("Tutorial Canvas/Progress"));
            Tutorial.Slash(game, OnTheBlade, "Space");
            Assert.Equal("1 / 3", Ui.Text("Tutorial Canvas/Progress"));
        }
    }

    /// <summary>What the tutorial tests share: the start from the menu, the duelist and its slashes.</summary>
    internal static class Tutorial
    {
        /// <summary>The menu's second entry, Tutorial, then the game scene's first frames.</summary>
        public static void Start(Game game) => game.Play("5\n" + Ui.Press("S", "Enter"));

        public static EnemyShadowDuelist Duelist() => Object.FindObjectsByType<EnemyShadowDuelist>(FindObjectsSortMode.None).Single();

        /// <summary>
        /// Waits for the duelist's next slash (the controller's cue), presses <paramref name="key"/> (none if
        /// null) <paramref name="frames"/> frames after it starts, then plays until the slash is over and two
        /// frames more (the controller scores a dodge the frame after).
        /// </summary>
        public static void Slash(Game game, int frames, string key)
        {
            EnemyShadowDuelist duelist = Duelist();
            for (int frame = 0; !duelist.IsBusyWithAction; frame++)
            {
                if (frame > 600) throw new Xunit.Sdk.XunitException("no slash came");
                game.Play("1\n");
            }
            if (frames > 0) game.Play($"{frames}\n");
            if (key != null) game.Play($"1 {key}\n");
            while (duelist.IsBusyWithAction) game.Play("1\n");
            game.Play("2\n");
        }
    }
}
