/*
 * Drives the player in the arena through scripted input. Each script line gives a frame count and
 * the controls held for those frames, and "screen" lines dump the drawn objects. The first half
 * checks movement, slash, shuriken, dodge and counter, parry and lives through the components'
 * public state. The second half calls PlayerActionGate and OneHitHealth directly to pin down the
 * rules those actions rely on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Play;
using TopDown.Spawning;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// The player's actions in SampleScene (jobs 6 to 11). The timed arena starts with the scene and sends a
    /// chaser at once, then more every two seconds; most tests switch the spawner off after the first frame
    /// and clear its enemies, then place enemies from the scene's prefabs where they need them.
    /// </summary>
    public class PlayerTests
    {
        // ---- jobs ----

        [Fact]
        public void HoldingDWalksRightSprintRunsFasterAndFacingFollowsInput()
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            var controller = player.GetComponent<PlayerController>();

            game.Play("50 D\n");
            float walked = player.transform.position.x;
            // 50 frames are 0.83 s: about 41 fixed steps of 6 units a second.
            Assert.InRange(walked, 4.6f, 5.2f);
            // Only D is held, so the walk stays on the x axis.
            Assert.Equal(0f, player.transform.position.y);
            Assert.Equal(Vector2.right, controller.FacingDirection);
            Assert.True(Arena.Plays(player.GetComponent<Animator>(), "Walk_BT"));

            game.Play("50 D LeftShift\n");
            float ran = player.transform.position.x - walked;
            // The second 50 frames add sprint to D; the distance ratio against the first walk,
            // about 1.45, is the sprint multiplier.
            Assert.InRange(ran / walked, 1.4f, 1.5f);
            Assert.True(Arena.Plays(player.GetComponent<Animator>(), "Run_BT"));

            string screen = game.Play("10 W\nscreen Player\n");
            Assert.Equal(Vector2.up, controller.FacingDirection);
            // Ten frames are about 0.17 s, roughly one unit at walking speed, so 0.8 leaves a
            // margin.
            Assert.True(player.transform.position.y > 0.8f);
            Assert.Contains("Player: sprite 'Player' at (", screen);
        }

        [Fact]
        public void SlashDashesOpensTheHitboxAndKillsTheSpawnersEnemy()
        {
            // Uses the full scene rather than Arena.Quiet, so the target is the spawner's own
            // first enemy.
            using var game = new Game("SampleScene");
            game.Play("1\n");
            var spawner = Object.FindAnyObjectByType<WaveSpawner>();
            spawner.enabled = false;
            // The arena's first enemy (a chaser with this seed), held still in front of the player each slash.
            GameObject enemy = AliveEnemies(spawner).Single();
            enemy.GetComponent<EnemySimpleChase>().enabled = false;
            var health = enemy.GetComponent<EnemyHealth>();
            GameObject player = Arena.Player;

            game.Play("1 D\n");
            for (int slash = 1; slash <= health.MaxHealth; slash++)
            {
                float start = player.transform.position.x;
                // Placed again before each slash, because every dash carries the player 1.25 units
                // further right.
                enemy.transform.position = player.transform.position + new Vector3(2.3f, 0f, 0f);
                // The hitbox is dumped three frames into the slash, while it is shown; the 20
                // frames after let the slash finish before the next one.
                string screen = game.Play("1 J\n3\nscreen PlayerSlashHitbox\n20\n");
                Assert.Contains("PlayerSlashHitbox(Clone): sprite 'Slash'", screen);
                Assert.Equal(start + 1.25f, player.transform.position.x, 3);
                // The last slash destroys the enemy, so its health is only read before that slash.
                if (slash < health.MaxHealth) Assert.Equal(health.MaxHealth - slash, health.CurrentHealth);
            }

            Assert.True(enemy == null);
            // Destroyed objects left in the spawner's list compare equal to null, so this checks
            // that no entry is still alive.
            Assert.DoesNotContain(AliveEnemies(spawner), alive => alive != null);
            Assert.Equal(3, player.GetComponent<OneHitHealth>().CurrentLives);
        }

        [Fact]
        public void ASlashRebindSavedInTheSettingsMovesThePlayersSlashToTheNewKey()
        {
            // The id of the Slash binding; the saved override moves that binding to the U key.
            const string slashKey = "d8f498bc-64af-4270-9940-d1a858b1e346";
            string overrides = "{\"bindings\":[{\"action\":\"Player/Slash\",\"id\":\"" + slashKey
                + "\",\"path\":\"<Keyboard>/u\",\"interactions\":\"\",\"processors\":\"\"}]}";
            using Game game = Arena.Quiet(Ui.Prefs(("settings.input.bindings.v1", overrides)));
            var combat = Arena.Player.GetComponent<PlayerCombat>();

            game.Play("1 J\n");
            Assert.False(combat.IsAttackActive);
            game.Play("1 U\n");
            Assert.True(combat.IsAttackActive);
        }

        [Fact]
        public void ShurikenFliesHitsTheEnemyInItsPathAndSticksAndTheKillingOnePushesItIntoTheFinisher()
        {
            using Game game = Arena.Quiet();
            EnemyHealth chaser = Arena.Place("Chaser", new Vector2(5f, 0f));

            game.Play("1 D\n1 K\n5\n");
            var shuriken = Object.FindAnyObjectByType<ShurikenProjectile>();
            // Five frames after the throw, the shuriken is in flight between 1 and 3 units to the
            // right of the player.
            Assert.InRange(shuriken.transform.position.x, 1f, 3f);

            game.Play("15\n");
            Assert.Equal(chaser.MaxHealth - 1, chaser.CurrentHealth);
            // A shuriken that hits is parented to the enemy and moves with it.
            Assert.Same(chaser.transform, shuriken.transform.parent);

            // At its last point (a counter's damage takes it there), the killing shuriken pushes the chaser, walking at the player,
            // back along the throw and shows the finisher; then the kill scores and drops its soul.
            chaser.ApplyCounterDamage(chaser.CurrentHealth - 1);
            // nearest tracks the chaser's lowest x as it walks left toward the player; pushed
            // tracks the largest rise above that, which is the finisher's knockback.
            float nearest = chaser.transform.position.x, pushed = 0f;
            game.Play("1 K\n");
            for (int frame = 0; chaser != null && frame < 60; frame++)
            {
                nearest = Mathf.Min(nearest, chaser.transform.position.x);
                pushed = Mathf.Max(pushed, chaser.transform.position.x - nearest);
                game.Play("1\n");
            }
            Assert.True(chaser == null);
            Assert.Equal(0.45f, pushed, 2);
            Assert.Contains("SlashImpactVfx(Clone): sprite", game.Screen("SlashImpactVfx"));
            // Exactly one kill has been scored, and here it is worth 100.
            Assert.Equal(100, TopDown.Progression.ScoreTracker.Instance.Score);
            Assert.Single(Object.FindObjectsByType<TopDown.Progression.SoulPickup>(FindObjectsSortMode.None));
        }

        [Fact]
        public void DodgeRollsAndAHitInThePerfectWindowTurnsIntoTheCounter()
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            var roll = player.GetComponent<PlayerDodgeRoll>();

            // With no direction held, the roll carries the player from y 0 to −1.8 and is over
            // within 25 frames.
            game.Play("1 Space\n");
            Assert.True(roll.IsDodging);
            game.Play("25\n");
            Assert.Equal(-1.8f, player.transform.position.y, 3);
            Assert.False(roll.IsDodging);

            // A chaser in the roll's path: the roll runs into it inside the perfect-dodge window.
            EnemyHealth chaser = Arena.Place("Chaser", (Vector2)player.transform.position + new Vector2(1.2f, 0f), still: true);
            // D turns the player right, then D with Space rolls it right into the chaser; three
            // idle frames let the contact register.
            game.Play("1 D\n2 D Space\n3\n");
            var counter = player.GetComponent<PlayerDodgeCounter>();
            Assert.True(counter.IsCountering);
            game.Play("40\n"); // the counter's slow motion (the scene's combat feedback) stretches it
            // Teleported to the far side of the attacker, facing it, two strikes of two.
            Assert.Equal(chaser.transform.position.x + 0.7f, player.transform.position.x, 3);
            Assert.Equal(Vector2.left, player.GetComponent<PlayerController>().FacingDirection);
            Assert.Equal(chaser.MaxHealth - 4, chaser.CurrentHealth);
            Assert.Equal(3, player.GetComponent<OneHitHealth>().CurrentLives);
        }

        [Theory]
        [InlineData(1.2f, true)]
        [InlineData(4.0f, false)]
        public void ParryJustBeforeATurretShurikenArrivesSendsItBack(float parryAtDistance, bool deflected)
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            // The turret fires by itself; the loop waits up to 120 frames for its first shuriken.
            OneHitHealth turret = Arena.Place<OneHitHealth>("Turret", new Vector2(5f, 0f));

            ShurikenProjectile shot = null;
            for (int frame = 0; frame < 120 && shot == null; frame++)
            {
                game.Play("1\n");
                shot = Object.FindAnyObjectByType<ShurikenProjectile>();
            }
            Assert.NotNull(shot);
            while (shot.transform.position.x > parryAtDistance) game.Play("1\n");

            // L parries once the shot is within the row's distance, then 30 frames let the shot
            // either land or fly back.
            game.Play("1 L\n30\n");
            var health = player.GetComponent<OneHitHealth>();
            // At 1.2 units the parry catches the shot, which changes owner and hits the turret; at
            // 4.0 the parry comes too early and the shot takes a life.
            if (deflected)
            {
                Assert.Equal(3, health.CurrentLives);
                Assert.Same(player.transform, shot.OwnerRoot);
                Assert.Equal(turret.MaxLives - 1, turret.CurrentLives);
            }
            else
            {
                Assert.Equal(2, health.CurrentLives);
                Assert.Equal(turret.MaxLives, turret.CurrentLives);
            }
        }

        [Fact]
        public void EachLandedHitCostsALifeOnTheHudAndTheLastStopsThePlayer()
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            var health = player.GetComponent<OneHitHealth>();
            // Placed far off and held still, so it touches the player only when the loop moves it
            // next to the player.
            EnemyHealth chaser = Arena.Place("Chaser", new Vector2(20f, 20f), still: true);

            string[] huds = new string[3];
            for (int hit = 0; hit < 3; hit++)
            {
                // The chaser steps onto the player, then goes away until the invulnerability is over.
                chaser.transform.position = player.transform.position + new Vector3(0.6f, 0f, 0f);
                // Two frames let the contact register before the Lives HUD is read.
                huds[hit] = game.Play("2\nscreen Lives\n");
                chaser.transform.position = new Vector3(20f, 20f, 0f);
                game.Play("50\n");
            }

            Assert.Contains("text \"HP: 2/3\"", huds[0]);
            Assert.Contains("text \"HP: 1/3\"", huds[1]);
            Assert.Contains("text \"HP: 0/3\"", huds[2]);
            Assert.True(health.IsDead);
            Assert.False(player.GetComponent<PlayerCombat>().enabled);
            // After the third hit the player is at 0 of 3 lives: dead, with combat disabled and
            // its object deactivated.
            Assert.False(player.activeSelf);
            string screen = game.Play("1 J\n5\n");
            Assert.DoesNotContain("PlayerSlashHitbox", screen);
        }

        // ---- the rules under them ----

        [Theory]
        [InlineData(PlayerActionGate.PlayerAction.Attack, PlayerActionGate.PlayerAction.Dodge)]
        [InlineData(PlayerActionGate.PlayerAction.Parry, PlayerActionGate.PlayerAction.Parry)]
        [InlineData(PlayerActionGate.PlayerAction.Hitstun, PlayerActionGate.PlayerAction.Parry)]
        public void ActionGateLetsOnlyParryCutInAndHitstunRefusesAll(
            PlayerActionGate.PlayerAction running, PlayerActionGate.PlayerAction requested)
        {
            using Game game = Arena.Quiet();
            // Each row starts one action and then requests another: a running attack refuses a
            // dodge, a running parry refuses a second parry, and even a zero-second damage lockout
            // refuses a parry.
            var gate = Arena.Player.GetComponent<PlayerActionGate>();
            if (running == PlayerActionGate.PlayerAction.Hitstun) gate.ApplyDamageLockout(0f);
            else Assert.True(gate.TryStartAction(running));
            var cancelled = new List<PlayerActionGate.PlayerAction>();
            // Subscribed only after the first action starts, so the list records just the cancels
            // raised by the refused request.
            gate.CancelRequested += cancelled.Add;

            Assert.False(gate.TryStartAction(requested));
            Assert.Equal(running, gate.ActiveAction);
            // A refused request must leave the running action in place and raise no cancel for
            // Parry.
            Assert.DoesNotContain(PlayerActionGate.PlayerAction.Parry, cancelled);
        }

        [Fact]
        public void ParryPressedMidSlashCancelsTheDashAndFreesTheGate()
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            var combat = player.GetComponent<PlayerCombat>();

            game.Play("1 J\n");
            Assert.True(combat.IsAttackActive);
            // L one frame after J cuts the slash short: the dash's movement lock is released and
            // the block begins.
            game.Play("1 L\n");
            Assert.False(combat.IsAttackActive);
            Assert.False(player.GetComponent<PlayerController>().IsMovementLocked);
            Assert.True(player.GetComponent<PlayerParry>().IsBlocking);
            Assert.True(Arena.Plays(player.GetComponent<Animator>(), "Player_Parry"));
        }

        [Theory]
        [InlineData(3, 3)]
        [InlineData(10, 2)]
        public void AHitInThePerfectParryWindowIsIgnoredAndOneAfterItLands(int framesAfterPress, int livesLeft)
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            // One frame of L plus framesAfterPress − 1 idle frames puts the hit framesAfterPress
            // frames after the press.
            game.Play($"1 L\n{framesAfterPress - 1}\n");
            // The window is 0.1 s; at the 60 frames a second used above, 3 frames (0.05 s) fall
            // inside it and 10 frames (0.17 s) fall past it.
            Assert.Equal(framesAfterPress * PlayerLoop.FrameTime <= 0.1f, player.GetComponent<PlayerParry>().IsPerfectParryWindowActive);

            player.GetComponent<OneHitHealth>().TakeHit(Vector2.left);
            Assert.Equal(livesLeft, player.GetComponent<OneHitHealth>().CurrentLives);
        }

        [Theory]
        [InlineData(10, true)]
        [InlineData(4, false)]
        public void AHitInThePerfectDodgeWindowCountersOnlyWithAnEnemyInRange(int framesAfterPress, bool enemyNear)
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            // Placed 2.5 units below the player, the way the no-direction roll above heads.
            if (enemyNear) Arena.Place("Chaser", new Vector2(0f, -2.5f), still: true);
            game.Play($"1 Space\n{framesAfterPress - 1}\n");

            var health = player.GetComponent<OneHitHealth>();
            // Neither case meets both conditions. One has the chaser near but is hit ten frames
            // into the roll; the other is hit four frames in with no enemy near. In both, no
            // counter starts and the hit takes a life.
            health.TakeHit(Vector2.down);
            Assert.False(player.GetComponent<PlayerDodgeCounter>().IsCountering);
            Assert.Equal(2, health.CurrentLives);
        }

        [Fact]
        public void LivesWaitOutTheInvulnerabilityAndRefillWithinTheirMaximum()
        {
            using Game game = Arena.Quiet();
            var health = Arena.Player.GetComponent<OneHitHealth>();
            var changes = new List<int>();
            health.LivesChanged += (_, lives, max) => changes.Add(lives);

            // The second hit comes during the first hit's invulnerability and is ignored, so only
            // one change, to 2, is recorded.
            health.TakeHit();
            health.TakeHit();
            Assert.Equal(2, health.CurrentLives);
            game.Play("50\n");
            health.TakeHit();
            // After the third hit leaves 1 life, restoring 5 stops at the maximum of 3; adding a
            // maximum life then raises both to 4, which gives 2, 1, 3, 4.
            health.RestoreLives(5);
            health.AddMaxLives(1);
            Assert.Equal(new[] { 2, 1, 3, 4 }, changes);
            Assert.Equal(4, health.MaxLives);
            Assert.Contains("text \"HP: 4/4\"", game.Play("1\nscreen Lives\n"));

            // In one-hit mode (a scene's other setting) an added life counts from the one life it has.
            health.Set("hitMode", OneHitHealth.HitMode.OneHit).AddMaxLives(1);
            Assert.Contains("text \"HP: 2/2\"", game.Play("1\nscreen Lives\n"));
        }

        [Theory]
        [InlineData(1f, 0.35f)]
        [InlineData(0f, -0.35f)]
        public void AHitPushesThePlayerAlongItOrBackFromItsFacingAndLocksItsActionsOut(float hitX, float pushedX)
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            // The player faces right before the hit, and that facing decides the push when the hit
            // has no direction.
            game.Play("1 D\n");
            float start = player.transform.position.x;

            // A hit from (1, 0) pushes the player 0.35 units right along the hit; a zero direction
            // pushes it 0.35 back from its right facing, to the left.
            player.GetComponent<OneHitHealth>().TakeHit(new Vector2(hitX, 0f));
            Assert.Equal(PlayerActionGate.PlayerAction.Hitstun, player.GetComponent<PlayerActionGate>().ActiveAction);
            // The knockback moves the body, and J is refused during the hit's lockout.
            game.Play("10 J\n");
            Assert.Equal(start + pushedX, player.transform.position.x, 3);
            Assert.False(player.GetComponent<PlayerCombat>().IsAttackActive);
        }

        // ---- helpers ----

        /// <summary>The spawner's list of the enemies it counts as alive (nothing public shows it).</summary>
        private static List<GameObject> AliveEnemies(WaveSpawner spawner) =>
            (List<GameObject>)typeof(WaveSpawner).GetField("aliveEnemies", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spawner);
    }
}
