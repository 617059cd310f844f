using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// A run's progression in SampleScene (jobs 14 to 16): score and combo, souls and XP, upgrade cards.
    /// Like PlayerTests, the spawner is switched off after the first frame and enemies are placed from
    /// the scene's prefabs; a kill is the enemy's own death (its health emptied), which the scene's
    /// score giver and soul dropper answer.
    /// </summary>
    public class RunTests
    {
        // ---- jobs ----

        [Fact]
        public void KillsScoreTimesTheComboWhichDrainsAndAHitCutsIt()
        {
            using Game game = Arena.Quiet();
            Run.Kill(game, 4);
            Assert.Equal("SCORE: 400", Ui.Text("ScoreLabel"));
            Assert.Equal("Kills: x4", Ui.Text("KillsCombo/Kills"));
            Assert.Equal("x1", Ui.Text("MultiplierCombo/Multiplier"));

            // The fifth kill reaches x2 and already scores at it.
            Run.Kill(game, 1);
            Assert.Equal("SCORE: 600", Ui.Text("ScoreLabel"));
            Assert.Equal("x2", Ui.Text("MultiplierCombo/Multiplier"));
            Assert.Contains("DecayFill: image", game.Play("179\nscreen DecayFill\n"));
            Assert.Contains("fill 0.5 from Right", game.Screen("DecayFill"));

            // With the Determination card a hit keeps half the chain (5 → 2, back to x1); the score stays.
            Arena.Player.GetComponent<PlayerUpgrades>().Apply(UpgradeType.Determination, 0.5f);
            Arena.Player.GetComponent<OneHitHealth>().TakeHit(Vector2.left);
            game.Play("1\n");
            Assert.Equal("Kills: x2", Ui.Text("KillsCombo/Kills"));
            Assert.Equal("x1", Ui.Text("MultiplierCombo/Multiplier"));
            Assert.Equal("SCORE: 600", Ui.Text("ScoreLabel"));

            // Six seconds without a kill break the combo and its HUD goes away.
            game.Play("190\n");
            Assert.Equal(0, ScoreTracker.Instance.ComboKills);
            Assert.Null(Ui.Text("KillsCombo/Kills"));
            Assert.Equal("SCORE: 600", Ui.Text("ScoreLabel"));
        }

        [Fact]
        public void KilledEnemiesDropSoulsThatAPlayerNearbyPullsInForSoulsAndXp()
        {
            using Game game = Arena.Quiet();
            // Near the player: the soul pops out, is pulled in and collected.
            Run.Kill(game, 1, new Vector2(1.5f, 0f));
            SoulPickup soul = Object.FindAnyObjectByType<SoulPickup>();
            Assert.InRange(Vector2.Distance(soul.transform.position, new Vector2(1.5f, 0.75f)), 0f, 0.45f);
            game.Play("60\n");
            Assert.True(soul == null);
            Assert.Equal("Souls: 1", Ui.Text("Meta Currency HUD Canvas/Souls"));
            Assert.Contains("\"meta.souls\":1", game.Prefs.Replace(" ", ""));
            Assert.Equal(1, Arena.Player.GetComponent<PlayerExperience>().CurrentXp);
            Assert.Contains("XP Fill: image", game.Play("60\nscreen XP\n"));
            Assert.Contains("fill 0.13 from Left", game.Screen("XP Fill"));

            // Out of the magnet's reach the soul waits until the player walks up to it.
            Run.Kill(game, 1, new Vector2(6f, 0f));
            soul = Object.FindAnyObjectByType<SoulPickup>();
            game.Play("60\n");
            Vector3 resting = soul.transform.position;
            game.Play("30\n");
            Assert.Equal(resting.x, soul.transform.position.x, 3);
            game.Play("70 D\n");
            Assert.True(soul == null);
            Assert.Equal("Souls: 2", Ui.Text("Meta Currency HUD Canvas/Souls"));

            // Eight XP reach level 2.
            Run.Kill(game, 6);
            game.Play("60\n");
            var experience = Arena.Player.GetComponent<PlayerExperience>();
            Assert.Equal((2, 0, 15), (experience.Level, experience.CurrentXp, experience.XpToNext));
            Assert.Equal("Lv. 2", Ui.Text("Level Text"));
            Assert.Equal("Souls: 8", Ui.Text("Meta Currency HUD Canvas/Souls"));
        }

        [Fact]
        public void ALevelUpPausesOnThreeCardsAndTheChosenUpgradeApplies()
        {
            // A seed whose draws offer the faster feet first.
            using Game game = Arena.Quiet(seed: 4);
            GameObject player = Arena.Player;
            game.Play("30 D\n");
            float walked = player.transform.position.x;
            Run.Kill(game, 8);
            game.Play("60\n");

            Assert.Equal("CHOOSE AN UPGRADE", Ui.Text("Upgrade Reward UI/Title"));
            string[] cards = Run.CardTitles();
            Assert.Equal(3, cards.Length);
            Assert.Equal(0f, Time.timeScale);

            // Keys move the selection (D or the right arrow), Enter takes it (Space would too, and dodge as well): the faster feet.
            int speed = System.Array.IndexOf(cards, Localization.Get("upgrade.MoveSpeed.title"));
            Assert.True(speed >= 0, string.Join(", ", cards));
            for (int i = 0; i < speed; i++) game.Play(i % 2 == 0 ? "1 D\n1\n" : "1 RightArrow\n1\n");
            Assert.Equal("Upgrade Reward UI/Card_" + speed, Run.SelectedCard());
            game.Play("1 Enter\n1\n");
            Assert.Null(Ui.Text("Upgrade Reward UI/Title"));
            Assert.Equal(1f, Time.timeScale);
            float start = player.transform.position.x;
            game.Play("30 D\n");
            Assert.Equal(1.12f, (player.transform.position.x - start) / walked, 2);

            // The mouse picks the extra life on a later level-up (the cards are drawn at random, so Enter takes
            // another until it is offered): hover selects, a click confirms.
            int life = -1;
            for (int draw = 0; draw < 10 && life < 0; draw++)
            {
                if (draw > 0) game.Play("1 Enter\n1\n");
                var experience = player.GetComponent<PlayerExperience>();
                experience.AddExperience(experience.XpToNext - experience.CurrentXp);
                game.Play("1\n");
                life = System.Array.IndexOf(Run.CardTitles(), Localization.Get("upgrade.ExtraLife.title"));
            }
            Assert.True(life >= 0, string.Join(", ", Run.CardTitles()));
            Vector2 at = Run.Centre("Upgrade Reward UI/Card_" + life);
            game.Play($"1 Mouse={at.x},{at.y}\n");
            Assert.Equal("Upgrade Reward UI/Card_" + life, Run.SelectedCard());
            game.Play(Ui.Click(at.x, at.y));
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(4, player.GetComponent<OneHitHealth>().MaxLives);
            Assert.Equal("HP: 4/4", Ui.Text("Lives Text"));
        }

        [Fact]
        public void CardsTakenOffByDisablingTheControllerLeaveTimeRunningAndComeBackWithIt()
        {
            using Game game = Arena.Quiet();
            Arena.Player.GetComponent<PlayerExperience>().AddExperience(8);
            game.Play("1\n");
            Assert.Equal("CHOOSE AN UPGRADE", Ui.Text("Upgrade Reward UI/Title"));

            var rewards = Object.FindAnyObjectByType<UpgradeRewardController>();
            rewards.enabled = false;
            game.Play("5\n");
            Assert.Null(Ui.Text("Upgrade Reward UI/Title"));
            Assert.Equal(1f, Time.timeScale);

            rewards.enabled = true;
            game.Play("1\n");
            Assert.Equal("CHOOSE AN UPGRADE", Ui.Text("Upgrade Reward UI/Title"));
            Assert.Equal(0f, Time.timeScale);
        }

        // ---- the rules under them ----

        [Theory]
        [InlineData(4, 50, false, 5, 300)]
        [InlineData(34, 0, false, 35, 500)]
        [InlineData(3, 0, true, 5, 600)]
        public void AKillScoresBaseAndBonusTimesTheMultiplierItReaches(int before, int bonus, bool counter, int comboAfter, int points)
        {
            using Game game = Arena.Quiet();
            for (int i = 0; i < before; i++) ScoreTracker.AddKill();
            int score = ScoreTracker.Instance.Score;

            if (counter) ScoreTracker.AddCounterKill();
            else ScoreTracker.AddKill(bonus);
            Assert.Equal(comboAfter, ScoreTracker.Instance.ComboKills);
            Assert.Equal(points, ScoreTracker.Instance.Score - score);
        }

        [Theory]
        [InlineData(new float[0], 0, 1)]
        [InlineData(new[] { 0.5f, 0.25f }, 6, 2)]
        [InlineData(new[] { 1.5f }, 13, 3)]
        public void AHitKeepsTheFlooredShareOfTheHighestFractionGranted(float[] granted, int kept, int multiplier)
        {
            using Game game = Arena.Quiet();
            for (int i = 0; i < 13; i++) ScoreTracker.AddKill();
            foreach (float fraction in granted) ScoreTracker.SetKeepComboFractionOnHit(fraction);

            Arena.Player.GetComponent<OneHitHealth>().TakeHit(Vector2.left);
            Assert.Equal(kept, ScoreTracker.Instance.ComboKills);
            Assert.Equal(multiplier, ScoreTracker.Instance.ComboMultiplier);
        }

        [Fact]
        public void TheComboBreaksSixSecondsAfterTheLastKillAndAHitDoesNotRestartItsClock()
        {
            using Game game = Arena.Quiet();
            ScoreTracker.AddKill();
            game.Play("350\n");
            Assert.Equal(1, ScoreTracker.Instance.ComboKills);
            ScoreTracker.AddKill();
            ScoreTracker.AddKill();
            ScoreTracker.SetKeepComboFractionOnHit(0.5f);
            game.Play("180\n");
            Arena.Player.GetComponent<OneHitHealth>().TakeHit(Vector2.left);
            Assert.Equal(1, ScoreTracker.Instance.ComboKills);

            game.Play("175\n");
            Assert.Equal(1, ScoreTracker.Instance.ComboKills);
            game.Play("10\n");
            Assert.Equal(0, ScoreTracker.Instance.ComboKills);
            Assert.Equal(300, ScoreTracker.Instance.Score);
        }

        [Theory]
        [InlineData(7, 1, 7, 8, 0)]
        [InlineData(8, 2, 0, 15, 1)]
        [InlineData(30, 3, 7, 23, 2)]
        public void XpCarriesOverLevelsThatCostMoreEachTimeAndEachLevelUpScores(int gained, int level, int xp, int toNext, int levelUps)
        {
            using Game game = Arena.Quiet();
            var experience = Arena.Player.GetComponent<PlayerExperience>();
            experience.AddExperience(gained);
            Assert.Equal((level, xp, toNext), (experience.Level, experience.CurrentXp, experience.XpToNext));
            Assert.Equal(100 * levelUps, ScoreTracker.Instance.Score);
        }

        /// <summary>
        /// Level-ups in a row until the built-in pool runs dry, taking each time the card at the round's turn:
        /// every roll offers three different cards (fewer when fewer are left), each below its stack limit,
        /// with its gate met and no Heal at full lives; a card taken before shows the level it would reach.
        /// With nothing left a level-up shows no cards and does not pause.
        /// </summary>
        [Fact]
        public void RolledCardsRespectStackLimitsSynergyGatesAndFullLives()
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            var health = player.GetComponent<OneHitHealth>();
            var experience = player.GetComponent<PlayerExperience>();
            health.TakeHit(Vector2.left);
            game.Play("60\n");
            var types = System.Enum.GetValues(typeof(UpgradeType)).Cast<UpgradeType>()
                .ToDictionary(t => Localization.Get("upgrade." + t + ".title"));
            var maxStacks = new Dictionary<UpgradeType, int>
            {
                [UpgradeType.ExtraLife] = 5, [UpgradeType.Heal] = 99, [UpgradeType.MoveSpeed] = 5, [UpgradeType.ParryWindow] = 4,
                [UpgradeType.DodgeWindow] = 4, [UpgradeType.DodgeCooldown] = 3, [UpgradeType.SoulMagnet] = 3, [UpgradeType.Determination] = 1,
                [UpgradeType.CounterBurningGround] = 1, [UpgradeType.ParryRiposte] = 2, [UpgradeType.CounterChain] = 2, [UpgradeType.SlowMoMaster] = 2,
            };
            var gates = new Dictionary<UpgradeType, (UpgradeType type, int stacks)>
            {
                [UpgradeType.CounterBurningGround] = (UpgradeType.DodgeWindow, 1),
                [UpgradeType.ParryRiposte] = (UpgradeType.ParryWindow, 2),
                [UpgradeType.CounterChain] = (UpgradeType.DodgeWindow, 2),
                [UpgradeType.SlowMoMaster] = (UpgradeType.CounterChain, 1),
            };
            var taken = types.Values.ToDictionary(t => t, t => 0);
            var offered = new HashSet<UpgradeType>();
            List<UpgradeType> Eligible() => taken.Keys.Where(t => taken[t] < maxStacks[t]
                && (!gates.TryGetValue(t, out var gate) || taken[gate.type] >= gate.stacks)
                && !(t == UpgradeType.Heal && health.CurrentLives >= health.MaxLives)).ToList();

            for (int round = 0; Eligible().Count > 0; round++)
            {
                List<UpgradeType> eligible = Eligible();
                experience.AddExperience(experience.XpToNext);
                game.Play("1\n");
                string[] titles = Run.CardTitles();
                Assert.Equal(System.Math.Min(3, eligible.Count), titles.Distinct().Count());
                foreach (string title in titles)
                {
                    string[] parts = title.Split("  (Lv. ");
                    UpgradeType type = types[parts[0]];
                    offered.Add(type);
                    Assert.Contains(type, eligible);
                    Assert.Equal(taken[type] > 0 ? (taken[type] + 1).ToString(CultureInfo.InvariantCulture) + ")" : null, parts.Length > 1 ? parts[1] : null);
                }
                int pick = round % titles.Length;
                for (int i = 0; i < pick; i++) game.Play("1 D\n1\n");
                game.Play("1 Space\n1\n");
                taken[types[titles[pick].Split("  (Lv. ")[0]]]++;
            }

            experience.AddExperience(experience.XpToNext);
            game.Play("1\n");
            Assert.Null(Ui.Text("Upgrade Reward UI/Title"));
            Assert.Equal(1f, Time.timeScale);
            // Every card came up on the way, the gated ones once their gates opened.
            Assert.Equal(types.Count, offered.Count);
        }
    }

    /// <summary>What the run's tests share: a quiet arena, kills, the player and the reward cards on screen.</summary>
    internal static class Run
    {
        /// <summary>Kills <paramref name="count"/> chasers, one a frame, each placed still at <paramref name="at"/> (by default beside the player).</summary>
        public static void Kill(Game game, int count, Vector2? at = null)
        {
            for (int i = 0; i < count; i++)
            {
                EnemyHealth chaser = Arena.Place("Chaser", at ?? (Vector2)Arena.Player.transform.position + new Vector2(1.5f, 0f), still: true);
                chaser.ApplyDamage(chaser.MaxHealth);
                game.Play("1\n");
            }
        }

        /// <summary>The reward cards' titles, left to right.</summary>
        public static string[] CardTitles() =>
            Enumerable.Range(0, 3).Select(i => Ui.Text($"Card_{i}/CardTitle")).Where(t => t != null).ToArray();

        /// <summary>The path of the card drawn in the selected colour.</summary>
        public static string SelectedCard() => Lines()
            .Where(l => l.Contains("/Card_") && l.Contains(": image ") && l.Contains("rgba(0.16, 0.2, 0.3, 1)"))
            .Select(l => l.Substring(0, l.IndexOf(": image "))).Single();

        /// <summary>The screen centre of the image whose path ends with <paramref name="path"/>.</summary>
        public static Vector2 Centre(string path)
        {
            string line = Lines().First(l => l.Contains(path + ": image rect ("));
            int open = line.IndexOf("rect (") + 6;
            float[] r = line.Substring(open, line.IndexOf(')', open) - open).Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Vector2(r[0] + r[2] / 2f, r[1] + r[3] / 2f);
        }

        private static IEnumerable<string> Lines() => ScreenText.Capture().Split('\n');
    }
}
