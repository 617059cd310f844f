using System.Linq;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// Boss Rush (job 19), started from the main menu's Play as `play/` registers it. A boss fight is
    /// long, so where a test only needs a boss gone it empties the boss's health through its public API
    /// (ApplyCounterDamage, as a counter strike would); the countdowns, spawns, rewards and screens around
    /// it are the controller's own.
    /// </summary>
    public class BossRushTests
    {
        /// <summary>MoveSpeed (+12%) equipped in slot 1 at level 1, and two rush lives bought.</summary>
        private const string SpeedAndTwoLives = "{\"rushLives\":2,\"purchased\":[2],\"slotLevels\":[1,0,0,0],\"equipped\":[2,-1,-1,-1]}";

        // ---- the job ----

        [Fact]
        public void PlayRunsTheRushWithTheLoadoutThroughBothBossesToVictoryThenEnterRestartsAndEscapeLeaves()
        {
            using var game = new Game(prefsJson: Ui.Prefs(("meta.bossrush.loadout", SpeedAndTwoLives)));
            BossRush.Start(game);

            // The arena's objects are off: no spawner, no enemy, no XP bar, no objectives.
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
            Assert.False(BossRush.Active<WaveSpawner>());
            Assert.False(BossRush.Active<ArenaObjectiveController>());
            Assert.False(BossRush.Active<TopDown.UI.ExperienceBarHud>());
            Assert.Empty(Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None));
            Assert.Null(Ui.Text("Level Text"));

            // The loadout: two more lives, and 12% faster feet (a second of walking covers 6.72, not 6).
            Assert.Equal("Boss 1/2 in 3...", Ui.Text("Announce"));
            Assert.Equal("HP: 5/5", Ui.Text("Lives Text"));
            game.Play("60 D\n");
            Assert.InRange(Arena.Player.transform.position.x, 6.5f, 6.9f);
            game.Play("5\n");
            Assert.Equal("Boss 1/2 in 2...", Ui.Text("Announce"));

            // The ronin comes at the boss spawn point; a hit taken during the fight is healed when it falls.
            EnemyHealth ronin = BossRush.NextBoss(game);
            Assert.Equal("Ronin(Clone)", ronin.name);
            Assert.Null(Ui.Text("Announce"));
            Assert.Equal("Ashen Ronin 6/6", Ui.Text("Boss Bar/Name"));
            Arena.Player.GetComponent<OneHitHealth>().TakeHit(Vector2.left);
            game.Play("1\n");
            Assert.Equal("HP: 4/5", Ui.Text("Lives Text"));
            BossRush.Defeat(game, ronin);
            Assert.Equal("BOSS DEFEATED!\n+1 crystals", Ui.Text("Announce"));
            Assert.Equal("HP: 5/5", Ui.Text("Lives Text"));
            Assert.Equal("Crystals: 1", Ui.Text("Meta Currency HUD Canvas/Crystals"));
            Assert.Contains("\"meta.crystals\":1", game.Prefs.Replace(" ", ""));

            game.Play("91\n");
            Assert.Equal("Boss 2/2 in 3...", Ui.Text("Announce"));
            EnemyHealth duelist = BossRush.NextBoss(game);
            Assert.Equal("ShadowDuelist(Clone)", duelist.name);
            Assert.Equal("Shadow Duelist 6/6", Ui.Text("Boss Bar/Name"));
            BossRush.Defeat(game, duelist);

            // The score is the hit combo's: 6 damage at x2 (50), then 6 more at x3 (75).
            Assert.Equal("BOSS RUSH COMPLETE!", Ui.Text("Victory Panel/Title"));
            Assert.Equal("SCORE: 125", Ui.Text("Victory Panel/Score"));
            Assert.Equal("+2 crystals", Ui.Text("Victory Panel/Crystals"));

            // Enter: the rush again, loadout and all, with the crystals kept.
            game.Play(Ui.Press("Enter"));
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
            Assert.Equal(1f, Time.timeScale);
            Assert.Null(Ui.Text("Victory Panel/Title"));
            Assert.Equal("Boss 1/2 in 3...", Ui.Text("Announce"));
            Assert.Equal("HP: 5/5", Ui.Text("Lives Text"));
            Assert.Equal("Crystals: 2", Ui.Text("Meta Currency HUD Canvas/Crystals"));

            // Escape on the next victory screen: back to the menu.
            BossRush.Defeat(game, BossRush.NextBoss(game));
            BossRush.Defeat(game, BossRush.NextBoss(game));
            Assert.Equal("BOSS RUSH COMPLETE!", Ui.Text("Victory Panel/Title"));
            game.Play(Ui.Press("Escape"));
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal("Crystals: 4", Ui.Text("Main Menu Canvas/Crystals"));
        }

        /// <summary>
        /// Real blows on both bosses: a parry and a slash on the ronin, a dodge counter on the shadow duelist.
        /// The duelist is put in its scripted mode (the tutorial's) so that its slash comes on cue.
        /// </summary>
        [Fact]
        public void TheComboHudCountsParriesHitsAndCountersOnTheBossesAndAHitBreaksIt()
        {
            using var game = new Game();
            BossRush.Start(game);
            var combo = Object.FindAnyObjectByType<BossRushHitCombo>();
            EnemyHealth ronin = BossRush.NextBoss(game);

            // A perfect parry as the blade comes (150 points); the parried ronin is open to a slash (25).
            BossRush.AtStrike(game, ronin, 5, "L");
            Assert.Equal("Hits: x1", Ui.Text("HitsCombo/Hits"));
            Assert.Equal("SCORE: 150", Ui.Text("ScoreLabel"));
            string toward = ronin.transform.position.x > Arena.Player.transform.position.x ? "D" : "A";
            game.Play($"1 {toward}\n1 J\n20\n");
            Assert.Equal(5, ronin.CurrentHealth);
            Assert.Equal("Hits: x2", Ui.Text("HitsCombo/Hits"));
            Assert.Equal("SCORE: 175", Ui.Text("ScoreLabel"));

            // The ronin falls (its health emptied: 5 more steps). The combo lasts six seconds after its last
            // step: it still shows when the next boss comes (4.5 s on), and has run out 1.7 s later.
            BossRush.Defeat(game, ronin);
            var duelist = BossRush.NextBoss(game).GetComponent<EnemyShadowDuelist>();
            duelist.SetScriptedMode(true);
            Assert.Equal("Hits: x7  x2", Ui.Text("HitsCombo/Hits"));
            game.Play("100\n");
            Assert.Equal(0, combo.CurrentHits);
            Assert.Null(Ui.Text("HitsCombo/Hits"));

            // A dodge at its slash counters: a step for the counter (200), then one a point of the damage
            // its strike lands (2, for 25).
            int score = ScoreTracker.Instance.Score;
            BossRush.ForcedSlash(game, duelist, 14, "Space");
            Assert.Equal(4, duelist.GetComponent<EnemyHealth>().CurrentHealth);
            Assert.Equal("Hits: x3", Ui.Text("HitsCombo/Hits"));
            Assert.Equal(200 + 25, ScoreTracker.Instance.Score - score);

            // Standing still at the next slash: the hit breaks the combo, and the HUD goes after its flash.
            BossRush.ForcedSlash(game, duelist, 14, null);
            Assert.Equal("HP: 2/3", Ui.Text("Lives Text"));
            Assert.Equal(0, combo.CurrentHits);
            game.Play("30\n");
            Assert.Null(Ui.Text("HitsCombo/Hits"));
        }

        [Fact]
        public void DyingEndsInTheGameOverScreenWhoseRestartIsAgainABossRushAndTheCrystalStays()
        {
            // Ten saved scores above this run's: the board shows straight away.
            using var game = new Game(prefsJson: Ui.Prefs(("meta.highScores",
                Ui.Scores(Enumerable.Range(0, 10).Select(i => ("P" + (char)('A' + i) + "X", 1900 - 100 * i)).ToArray()))));
            BossRush.Start(game);
            BossRush.Defeat(game, BossRush.NextBoss(game));
            Assert.Contains("\"meta.crystals\":1", game.Prefs.Replace(" ", ""));

            var health = Arena.Player.GetComponent<OneHitHealth>();
            for (int hit = 0; hit < 3; hit++)
            {
                health.TakeHit(Vector2.left);
                game.Play("50\n");
            }
            Assert.Equal("GAME OVER", Ui.Text("Panel/Title"));
            Assert.Equal("Y / Enter to restart  ·  Esc / B for menu", Ui.Text("Panel/Hint"));

            game.Play(Ui.Press("Enter"));
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
            Assert.Null(Ui.Text("Panel/Title"));
            Assert.True(BossRushController.IsActive);
            Assert.Equal("Boss 1/2 in 3...", Ui.Text("Announce"));
            Assert.Empty(Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None));
            Assert.Equal("Crystals: 1", Ui.Text("Meta Currency HUD Canvas/Crystals"));
        }

        // ---- the rules under it ----

        /// <summary>
        /// Each equipped card is applied once per level of its slot, up to the card's stack limit; a card
        /// left in a locked slot is not applied; bought rush lives raise the lives and fill them.
        /// MoveSpeed adds 12% each time (compounding): its three stacks make 1.12³.
        /// </summary>
        [Theory]
        [InlineData("{\"rushLives\":0,\"purchased\":[2],\"slotLevels\":[3,0,0,0],\"equipped\":[2,-1,-1,-1]}", 1.404928f, 3)]
        [InlineData("{\"rushLives\":3,\"purchased\":[2],\"slotLevels\":[1,0,0,0],\"equipped\":[-1,2,-1,-1]}", 1f, 6)]
        public void EachSlotAppliesItsCardOncePerLevelAndRushLivesAreAdded(string loadout, float speedFactor, int lives)
        {
            using var game = new Game(prefsJson: Ui.Prefs(("meta.bossrush.loadout", loadout)));
            BossRush.Start(game);
            GameObject player = Arena.Player;
            Assert.Equal(6f * 1.45f * speedFactor, player.GetComponent<PlayerController>().CurrentMaxSpeed, 4);
            var health = player.GetComponent<OneHitHealth>();
            Assert.Equal((lives, lives), (health.CurrentLives, health.MaxLives));
        }

        /// <summary>
        /// The riposte card stacks at most twice: in a level-3 slot it is applied twice, so a perfect parry of the
        /// ronin's blade (which the blade resolves itself as it touches the player) deals 2 damage back.
        /// </summary>
        [Fact]
        public void ACardInASlotAboveItsStackLimitStopsAtTheLimit()
        {
            string riposte = "{\"rushLives\":0,\"purchased\":[9],\"slotLevels\":[3,0,0,0],\"equipped\":[9,-1,-1,-1]}";
            using var game = new Game(prefsJson: Ui.Prefs(("meta.bossrush.loadout", riposte)));
            BossRush.Start(game);
            EnemyHealth ronin = BossRush.NextBoss(game);
            BossRush.AtStrike(game, ronin, 5, "L");
            Assert.Equal("Ashen Ronin 4/6", Ui.Text("Boss Bar/Name"));
        }

        /// <summary>
        /// A step a point of damage to any enemy; each 10 steps pay 5 souls, dropped one at a time (a
        /// twelfth of a second apart) around the boss; a large hit pays every reward it crosses and carries
        /// the rest. A hit taken resets both the combo and the progress to the next reward.
        /// </summary>
        [Fact]
        public void StepsPayFiveSoulsEachTenOneAtATimeAroundTheBossAndAHitResetsTheProgress()
        {
            using var game = new Game();
            BossRush.Start(game);
            EnemyHealth ronin = BossRush.NextBoss(game);
            var combo = Object.FindAnyObjectByType<BossRushHitCombo>();

            BossRush.Damage(9);
            Assert.Equal(9, combo.CurrentHits);
            Assert.Empty(Souls());

            // 16 more: past 10 and 20, two rewards (10 souls), 5 carried.
            BossRush.Damage(16);
            Assert.Equal(25, combo.CurrentHits);
            Assert.Single(Souls());
            Assert.InRange(Vector2.Distance(Souls()[0].transform.position, ronin.transform.position + new Vector3(0f, 0.2f)), 0.7f, 1.15f);
            game.Play("4\n");
            Assert.Single(Souls());
            game.Play("1\n");
            Assert.Equal(2, Souls().Length);
            game.Play("40\n");
            Assert.Equal(10, Souls().Length);

            // The 5 carried and 5 more: the next reward.
            BossRush.Damage(5);
            game.Play("30\n");
            Assert.Equal(15, Souls().Length);

            // A hit: the combo and its progress are gone, so 9 steps pay nothing.
            Arena.Player.GetComponent<OneHitHealth>().TakeHit(Vector2.left);
            Assert.Equal(0, combo.CurrentHits);
            BossRush.Damage(9);
            game.Play("30\n");
            Assert.Equal(15, Souls().Length);

        }

        private static SoulPickup[] Souls() => Object.FindObjectsByType<SoulPickup>(FindObjectsSortMode.None);
    }

    /// <summary>What the Boss Rush tests share: the start from the menu, the bosses, their blades.</summary>
    internal static class BossRush
    {
        /// <summary>The menu's first entry, Play, then the game scene's first frames.</summary>
        public static void Start(Game game) => game.Play("5\n" + Ui.Press("Enter"));

        /// <summary>Whether the scene's one <typeparamref name="T"/> is on.</summary>
        public static bool Active<T>() where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single().gameObject.activeInHierarchy;

        /// <summary>Plays on through the countdown until the next boss stands in the arena.</summary>
        public static EnemyHealth NextBoss(Game game)
        {
            for (int frame = 0; frame < 400; frame++)
            {
                EnemyHealth boss = Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None).FirstOrDefault(e => !e.IsDead);
                if (boss != null)
                {
                    game.Play("1\n");
                    return boss;
                }
                game.Play("1\n");
            }
            throw new Xunit.Sdk.XunitException("no boss came");
        }

        /// <summary>Empties the boss's health through its public API (the test's shortcut for a fight).</summary>
        public static void Defeat(Game game, EnemyHealth boss)
        {
            boss.ApplyCounterDamage(boss.CurrentHealth);
            game.Play("1\n");
        }

        /// <summary>
        /// Damage to an enemy away from the fight: a chaser from the scene's prefab, still, out of reach and
        /// immortal (so it drops no souls of its own).
        /// </summary>
        public static void Damage(int amount)
        {
            EnemyHealth chaser = Arena.Place("Chaser", new Vector2(-15f, -10f), still: true);
            chaser.SetImmortal(true);
            chaser.ApplyCounterDamage(amount);
        }

        /// <summary>
        /// Waits for the ronin's next strike (its animator entering Attack or AttackB; the blade opens 0.17 or
        /// 0.16 s in),
        /// then <paramref name="frames"/> frames later presses <paramref name="key"/> (none if null) and plays on
        /// until the strike is over.
        /// </summary>
        public static void AtStrike(Game game, EnemyHealth ronin, int frames, string key)
        {
            var animator = ronin.GetComponentInChildren<Animator>();
            for (int frame = 0; !Arena.Plays(animator, "Attack") && !Arena.Plays(animator, "AttackB"); frame++)
            {
                if (frame > 600) throw new Xunit.Sdk.XunitException("the ronin did not strike");
                game.Play("1\n");
            }
            game.Play($"{frames}\n" + (key != null ? $"1 {key}\n" : "") + "30\n");
        }

        /// <summary>
        /// The scripted duelist's slash, forced as the tutorial does (once it is in reach and free, after a pause);
        /// <paramref name="frames"/> frames after it starts, <paramref name="key"/> is pressed (none if null), then
        /// the slash plays out.
        /// </summary>
        public static void ForcedSlash(Game game, EnemyShadowDuelist duelist, int frames, string key)
        {
            Transform player = Arena.Player.transform;
            for (int frame = 0; duelist.IsBusyWithAction || Vector2.Distance(duelist.transform.position, player.position) > 3.2f; frame++)
            {
                if (frame > 600) throw new Xunit.Sdk.XunitException("the duelist did not come");
                game.Play("1\n");
            }
            game.Play("66\n");
            for (int frame = 0; !duelist.TryForceSlash(); frame++)
            {
                if (frame > 300) throw new Xunit.Sdk.XunitException("the duelist refused to slash");
                game.Play("1\n");
            }
            game.Play($"{frames}\n" + (key != null ? $"1 {key}\n" : ""));
            while (duelist.IsBusyWithAction) game.Play("1\n");
            game.Play("2\n");
        }
    }
}
