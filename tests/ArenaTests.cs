using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.Spawning;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// The timed arena of SampleScene and its objectives (job 13). The arena lasts three minutes; rather than
    /// play them all, the tests move the spawner's arena clock to just before the moment they look at.
    /// </summary>
    public class ArenaTests
    {
        // ---- the job ----

        [Fact]
        public void TheTimedArenaSpawnsOffCameraBringsTheBossesOnTimeAndEndsAtThreeMinutes()
        {
            using var game = new Game("SampleScene");
            var spawner = Object.FindAnyObjectByType<WaveSpawner>();
            var lives = Arena.Player.GetComponent<OneHitHealth>();

            // The first burst comes on the first frame, from a spawn point out of the player's sight.
            game.Play("1\n");
            EnemyHealth first = Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None).Single();
            Assert.True(Vector2.Distance(first.transform.position, Arena.Player.transform.position) >= 7.5f);
            Assert.True(OffCamera(first.transform.position));

            SetArenaClock(spawner, 89.9f);
            EnemyMinibossRonin ronin = PlayUntil(game, lives, () => Object.FindAnyObjectByType<EnemyMinibossRonin>());
            Assert.InRange(spawner.ArenaElapsedSeconds, 90f, 90.1f);
            game.Play("1\n");
            Assert.Contains("text \"Ashen Ronin 6/6\"", game.Screen("Boss Health HUD"));

            // The shadow duelist's time comes while the ronin still fights: it waits for the ronin to fall.
            SetArenaClock(spawner, 134.9f);
            game.Play("30\n");
            Assert.Null(Object.FindAnyObjectByType<EnemyShadowDuelist>());
            ronin.GetComponent<EnemyHealth>().ApplyCounterDamage(6);
            PlayUntil(game, lives, () => Object.FindAnyObjectByType<EnemyShadowDuelist>());
            game.Play("1\n");
            Assert.Contains("text \"Shadow Duelist 6/6\"", game.Screen("Boss Health HUD"));
            Assert.DoesNotContain("Ashen Ronin", game.Screen("Boss Health HUD"));

            SetArenaClock(spawner, 179.9f);
            PlayUntil(game, lives, () => spawner.IsArenaComplete ? spawner : null);
            Assert.Contains("Timed arena complete.", game.Log);
        }

        [Fact]
        public void TheSealChargesWhileThePlayerStandsInItDrainsOutsideAndRefillsTheLivesWhenFull()
        {
            using Game game = Arena.Quiet();
            var seal = Object.FindObjectsByType<ArenaSealObjective>(FindObjectsSortMode.None).Single(s => s.SealId == "SealSouthEast");
            var lives = Arena.Player.GetComponent<OneHitHealth>();

            Arena.Player.transform.position = new Vector3(8.5f, -5.5f, 0f);
            string charging = game.Play("120\nscreen SealSouthEast\n");
            // 20 seconds charge a seal: two seconds in it give a tenth.
            Assert.Equal(0.1f, seal.Progress, 2);
            Assert.Contains("SealSouthEast Zone: line 4 points (6.9, -6.1) .. (6.9, -3.9) loop rgba(1, 0.85, 0.25, 0.85)", charging);
            Assert.Contains("SealSouthEast Progress: line 5 points", charging);

            // Outside it drains 0.08 a second.
            Arena.Player.transform.position = Vector3.zero;
            string idle = game.Play("60\nscreen SealSouthEast\n");
            Assert.Equal(0.02f, seal.Progress, 2);
            Assert.Contains("SealSouthEast Zone: line 4 points (6.9, -6.1) .. (6.9, -3.9) loop rgba(0.35, 0.9, 1, 0.65)", idle);

            lives.TakeHit();
            game.Play("50\n");
            lives.TakeHit();
            game.Play("20\n");
            Assert.Equal(1, lives.CurrentLives);
            seal.AddProgress(0.95f);
            Arena.Player.transform.position = new Vector3(7.5f, -4.5f, 0f);
            string full = game.Play("60\nscreen\n");
            Assert.True(seal.Complete);
            Assert.Equal(3, lives.CurrentLives);
            Assert.Contains("text \"HP: 3/3\"", full);
            Assert.Contains("SealSouthEast Zone: line 4 points (6.9, -6.1) .. (6.9, -3.9) loop rgba(0.4, 1, 0.45, 0.9)", full);
        }

        // ---- the rules under them ----

        [Fact]
        public void SpawnsComeFromPointsAwayFromThePlayerAndUnlockEnemiesStageByStageWithinTheirLimits()
        {
            using var game = new Game("SampleScene");
            game.Play("1\n");
            var spawner = Object.FindAnyObjectByType<WaveSpawner>();
            // Near the east points: (15, 9) and (15, 0) are too close to spawn at.
            Arena.Player.transform.position = new Vector3(12f, 4f, 0f);
            DestroyEnemies();

            var spawnsByStage = new Dictionary<int, List<string>>();
            var points = new List<Vector2>();
            for (int stage = 1; stage <= 3; stage++)
            {
                // The last 20 seconds of each 30-second stage; each new enemy is noted, then taken away.
                float stageEnd = stage * 30f;
                SetArenaClock(spawner, stageEnd - 20f);
                var names = spawnsByStage[stage] = new List<string>();
                while (spawner.ArenaElapsedSeconds < stageEnd - 0.1f)
                {
                    game.Play("1\n");
                    foreach (EnemyScoreGiver enemy in Object.FindObjectsByType<EnemyScoreGiver>(FindObjectsSortMode.None))
                    {
                        names.Add(enemy.name.Replace("(Clone)", ""));
                        points.Add(enemy.transform.position);
                        Assert.True(Vector2.Distance(enemy.transform.position, Arena.Player.transform.position) >= 7.5f, "spawned near the player");
                        Assert.True(OffCamera(enemy.transform.position), "spawned in sight");
                        Object.DestroyImmediate(enemy.gameObject);
                    }
                }
            }

            // Ghosts come from stage two, swordsmen from stage three.
            Assert.Empty(spawnsByStage[1].Except(new[] { "Chaser", "Turret" }));
            Assert.Contains("Ghost", spawnsByStage[2]);
            Assert.DoesNotContain("Swordsman", spawnsByStage[2]);
            Assert.Contains("Swordsman", spawnsByStage[3]);
            Assert.All(spawnsByStage.Values, names => Assert.True(names.Count(n => n == "Turret") <= 1));
            Assert.True(spawnsByStage[3].Count(n => n == "Swordsman") <= 3);
            Assert.DoesNotContain(new Vector2(15f, 9f), points);
            Assert.DoesNotContain(new Vector2(15f, 0f), points);
            // No spawn takes the point of the spawn before it.
            Assert.All(Enumerable.Range(1, points.Count - 1), i => Assert.NotEqual(points[i - 1], points[i]));
        }

        [Fact]
        public void AliveEnemiesStayWithinTwelveWhileABossFightsAndWithinTwentyFourOtherwise()
        {
            using var game = new Game("SampleScene");
            game.Play("1\n");
            var spawner = Object.FindAnyObjectByType<WaveSpawner>();

            // From 150 s the ronin comes at once, and bursts of three every 1.4 s fill the twelve places.
            SetArenaClock(spawner, 150f);
            Assert.Equal(12, MostAliveWhileParkingNewcomers(game, 420));
            EnemyMinibossRonin ronin = Object.FindObjectsByType<EnemyMinibossRonin>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();
            Assert.True(spawner.HasActiveMiniboss);

            // Both bosses gone (the shadow duelist comes as soon as the ronin falls): the cap is 24 again.
            Object.Destroy(ronin.gameObject);
            game.Play("1\n");
            MostAliveWhileParkingNewcomers(game, 2);
            Object.Destroy(Object.FindObjectsByType<EnemyShadowDuelist>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single().gameObject);
            Assert.Equal(24, MostAliveWhileParkingNewcomers(game, 420));
            Assert.False(spawner.HasActiveMiniboss);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithTheArenaSurvivedAndBothSealsChargedTheSpawnerStopsAndTheBossClockWithIt(bool bothSeals)
        {
            using var game = new Game("SampleScene");
            game.Play("1\n");
            var spawner = Object.FindAnyObjectByType<WaveSpawner>();
            var objectives = Object.FindAnyObjectByType<ArenaObjectiveController>();
            foreach (ArenaSealObjective seal in Object.FindObjectsByType<ArenaSealObjective>(FindObjectsSortMode.None).Take(bothSeals ? 2 : 1))
            {
                seal.AddProgress(1f);
            }

            SetArenaClock(spawner, 179.9f);
            game.Play("10\n");
            Assert.True(objectives.SurvivalComplete);
            Assert.Equal(bothSeals, objectives.AllObjectivesComplete);
            // The boss of the run's fifth minute: its countdown stops with the spawner, and the HUD clears.
            float bossIn = spawner.BossSpawnRemainingSeconds;
            string hud = game.Play("60\nscreen Arena Objective HUD\n");
            Assert.Equal(bothSeals, spawner.BossSpawnRemainingSeconds == bossIn);
            Assert.Equal(!bothSeals, hud.Contains("Objective Text: text \"Boss: 04:5"));
        }

        // ---- helpers ----

        /// <summary>
        /// Moves the spawner's arena clock (its private count of the seconds played, which nothing public
        /// sets): the arena then goes on from there as if those seconds had passed.
        /// </summary>
        private static void SetArenaClock(WaveSpawner spawner, float seconds) =>
            typeof(WaveSpawner).GetField("arenaElapsedSeconds", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(spawner, seconds);

        private static T PlayUntil<T>(Game game, OneHitHealth lives, System.Func<T> found) where T : class
        {
            for (int frame = 0; frame < 120; frame++)
            {
                lives.RestoreLives(3);
                game.Play("1\n");
                T it = found();
                if (it != null) return it;
            }
            Assert.Fail("not found within two seconds: " + typeof(T).Name);
            return null;
        }

        private static bool OffCamera(Vector3 position)
        {
            Vector3 viewport = Camera.main.WorldToViewportPoint(position);
            return viewport.x < 0.08f || viewport.x > 0.92f || viewport.y < 0.08f || viewport.y > 0.92f;
        }

        /// <summary>
        /// Plays <paramref name="frames"/> frames; each enemy is parked (made inactive, so it costs nothing and
        /// stays alive for the spawner) as it comes. Returns the most enemies alive at once.
        /// </summary>
        private static int MostAliveWhileParkingNewcomers(Game game, int frames)
        {
            int most = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                game.Play("1\n");
                foreach (EnemyScoreGiver enemy in Object.FindObjectsByType<EnemyScoreGiver>(FindObjectsSortMode.None)) enemy.gameObject.SetActive(false);
                most = Mathf.Max(most, Object.FindObjectsByType<EnemyScoreGiver>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length);
            }
            return most;
        }

        private static void DestroyEnemies()
        {
            foreach (EnemyScoreGiver enemy in Object.FindObjectsByType<EnemyScoreGiver>(FindObjectsSortMode.None)) Object.DestroyImmediate(enemy.gameObject);
        }
    }
}
