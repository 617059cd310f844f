/*
 * Drives a quiet arena one command string at a time through Game.Play and checks each SampleScene
 * enemy by its component state and by the screen text that Game.Screen or a "screen" command
 * returns. Each test opens a Game with Arena.Quiet, which the using statement disposes. It places
 * an enemy from its prefab with Arena.Place and steps frames while pressing the player's keys. It
 * then asserts on health, lives, animator states, colours, positions and spawned objects. The
 * helpers at the end share that setup. StateOf names the animator's state through Arena.Plays,
 * WaitForBladeToOpenIn times presses against a swordsman's blade, and two helpers script a
 * phase-two shadow duelist and the player's slashes at it.
 */
using System.Collections.Generic;
using System.Linq;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using TopDown.Play;
using TopDown.Progression;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// The enemies of SampleScene (job 12): each is placed from the scene's prefab in a quiet arena (the
    /// spawner off, its first enemies gone) and meets the player standing at the origin.
    /// </summary>
    public class EnemyTests
    {
        // ---- the job ----

        [Fact]
        public void HitsDropAChasersBarThenItsArmAndAKillingSlashTakesItsHeadAndSlicesIt()
        {
            using Game game = Arena.Quiet();
            // Placed with still: true, the chaser stays on the x axis at 4, in the line of the
            // shurikens thrown right.
            EnemyHealth chaser = Arena.Place("Chaser", new Vector2(4f, 0f), still: true);
            // The decal count is taken before any hit, so the final check only needs the killing
            // slash to add at least one decal.
            int decals = Object.FindObjectsByType<BloodGroundDecal>(FindObjectsSortMode.None).Length;

            // Five shurikens of six health: the bar shrinks each hit, and at one health left the arm
            // flies off and the stump bleeds.
            game.Play("1 D\n");
            var bars = new List<string>();
            // The loop makes MaxHealth - 1 throws; at six health that is five, which leaves the
            // one health asserted after it.
            for (int hit = 1; hit < chaser.MaxHealth; hit++)
            {
                // After each throw, 40 frames pass so the shuriken can cross the 4 units and the
                // bar can redraw before it is read.
                game.Play("1 K\n40\n");
                bars.Add(game.Screen("Chaser(Clone)/Overhead Health Bar/Fill"));
            }
            Assert.Equal(1, chaser.CurrentHealth);
            // Five distinct bar lines from five hits means the fill's screen text changed after
            // every hit.
            Assert.Equal(5, bars.Distinct().Count());
            Assert.Contains("scale (0.12, 0.09)", bars.Last());
            Assert.Contains("Chaser(Clone)_Arm: sprite 'Arm'", game.Screen("_Arm"));
            Assert.Contains("Chaser(Clone)/Arm Stump Stain", game.Screen("Arm Stump Stain"));

            // At 1.8 to the right of the player at the origin, the chaser is within the reach of a
            // slash; the slash runs three frames before the screen is read.
            chaser.transform.position = new Vector3(1.8f, 0f, 0f);
            string screen = game.Play("1 J\n3\nscreen\n");
            // Unity's overloaded == makes a destroyed component compare equal to null, so this
            // checks that the slash destroyed the chaser.
            Assert.True(chaser == null);
            Assert.Contains("Chaser(Clone)_Head: sprite 'Head'", screen);
            Assert.Contains("Slice_First", screen);
            Assert.Contains("Slice_Second", screen);
            // No sprite line is left for the chaser itself; only its head, arm and slice pieces
            // remain on screen.
            Assert.DoesNotContain("Chaser(Clone): sprite", screen);
            Assert.True(Object.FindObjectsByType<BloodGroundDecal>(FindObjectsSortMode.None).Length > decals);
        }

        [Fact]
        public void ShurikensBreakATurretLifeByLifeAndItsOwnDestructionPlaysOnce()
        {
            using Game game = Arena.Quiet();
            // A slash takes a life and doesn't slice it; then it stands out of its range, so it doesn't shoot back.
            OneHitHealth turret = Arena.Place<OneHitHealth>("Turret", new Vector2(2.3f, 0f));
            // The turret at 2.3 is in slash reach of the player facing right; five lives left
            // means the slash took exactly one life.
            game.Play("1 D\n1 J\n5\n");
            Assert.Equal(5, turret.CurrentLives);
            Assert.True(turret.GetComponent<SpriteRenderer>().enabled);
            // Moved 8.5 past the player, the turret is out of its own range, so the shurikens
            // thrown at it draw no fire back.
            turret.transform.position = Arena.Player.transform.position + new Vector3(8.5f, 0f, 0f);
            // Throws stop at one life left or after ten, so a turret that never loses lives fails
            // the next assert instead of looping forever; each throw gets 60 frames to land.
            for (int throws = 0; turret.CurrentLives > 1 && throws < 10; throws++) game.Play("1 K\n60\n");
            Assert.Equal(1, turret.CurrentLives);

            // The last life: it breaks with its own sound and camera shake, scores and drops its soul once.
            string screens = game.Play("1 K\n");
            // The shake counts if, in any of the 60 frames after the last hit, the camera's x
            // strays more than 0.02 from the player's x.
            bool shaken = false;
            for (int frame = 0; frame < 60; frame++)
            {
                string screen = game.Play("1\nscreen\n");
                screens += screen;
                shaken |= Mathf.Abs(EffectsScene.At(screen, "Main Camera: camera").x - Arena.Player.transform.position.x) > 0.02f;
            }
            // Accumulating every frame's screen lets the sound asserts catch the death sound
            // whichever frame it plays in.
            Assert.True(turret == null);
            Assert.Contains("sound 'TurretDeath'", screens);
            Assert.DoesNotContain("sound 'EnemyDeath'", screens);
            Assert.True(shaken);
            Assert.Equal(100, ScoreTracker.Instance.Score);
            Assert.Single(Object.FindObjectsByType<SoulPickup>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// Each row gives the enemy and the red, green and blue values its sprite takes while it
        /// glows before a throw.
        /// </summary>
        [Theory]
        [InlineData("Turret", 1f, 0.4f, 0.4f)]
        [InlineData("Ghost", 0.35f, 0.9f, 1f)]
        public void TheTurretAndTheGhostGlowBeforeEachShurikenTheyThrow(string name, float r, float g, float b)
        {
            using Game game = Arena.Quiet();
            var enemy = Arena.Place<EnemyScoreGiver>(name, new Vector2(4f, 1f));
            var sprite = enemy.GetComponentInChildren<SpriteRenderer>();
            var lives = Arena.Player.GetComponent<OneHitHealth>();

            var shots = new HashSet<ShurikenProjectile>();
            // Starting far in the past means a shot that appears before any glow fails the range
            // check: the frame minus -100 is at least 100.
            int lastGlow = -100;
            // The loop ends when the player first loses a life (the first hit) or after 180
            // frames.
            for (int frame = 0; frame < 180 && lives.CurrentLives == 3; frame++)
            {
                game.Play("1\n");
                if (sprite.color == new Color(r, g, b, 1f)) lastGlow = frame;
                foreach (ShurikenProjectile shot in Object.FindObjectsByType<ShurikenProjectile>(FindObjectsSortMode.None))
                {
                    // HashSet.Add is true only the first time a shot is seen, so each shot is
                    // checked once, on the frame it appears. It must come at most two frames after
                    // the latest glow.
                    if (shot.OwnerRoot == enemy.transform && shots.Add(shot)) Assert.InRange(frame - lastGlow, 0, 2);
                }
            }

            Assert.NotEmpty(shots);
            // Two lives left shows the loop ended on a hit and not on the frame limit.
            Assert.Equal(2, lives.CurrentLives);
        }

        [Theory]
        [InlineData("Turret")]
        [InlineData("Ghost")]
        public void WithoutATellTheTurretAndTheGhostStillShootAgainAndAgain(string name)
        {
            using Game game = Arena.Quiet();
            var enemy = Arena.Place<EnemyScoreGiver>(name, new Vector2(4f, 1f));
            (name == "Turret" ? (Component)enemy.GetComponent<EnemyTurretShooter>() : enemy.GetComponent<EnemyGhostShooter>()).Set("tellDuration", 0f);
            var lives = Arena.Player.GetComponent<OneHitHealth>();

            // Four seconds hold three cooldowns or more.
            var shots = new HashSet<ShurikenProjectile>();
            for (int frame = 0; frame < 240; frame++)
            {
                // Restoring lives every frame keeps the player alive, so the enemy keeps a target
                // for all 240 frames.
                lives.RestoreLives(3);
                game.Play("1\n");
                // Shots are gathered on every frame, and the set counts each projectile once
                // however many frames it lives.
                shots.UnionWith(Object.FindObjectsByType<ShurikenProjectile>(FindObjectsSortMode.None).Where(s => s.OwnerRoot == enemy.transform));
            }
            // At the 60 frames a second that the four seconds imply, 240 frames must yield between
            // three and five shots.
            Assert.InRange(shots.Count, 3, 5);
        }

        [Fact]
        public void TheSwordsmanTellsThenStrikesOnlyWhileItsAttackClipHoldsTheBladeOpen()
        {
            using Game game = Arena.Quiet();
            EnemyHealth swordsman = Arena.Place("Swordsman", new Vector2(1.65f, 0f));
            var blade = swordsman.GetComponentInChildren<EnemyParryableMeleeAttack>().GetComponent<Collider2D>();
            var animator = swordsman.GetComponentInChildren<Animator>();
            var lives = Arena.Player.GetComponent<OneHitHealth>();

            var states = new List<string>();
            bool tellShown = false;
            // The loop stops at the first strike that costs the player a life, or after 300
            // frames.
            for (int frame = 0; frame < 300 && lives.CurrentLives == 3; frame++)
            {
                string screen = game.Play("1\nscreen AttackTell\n");
                string state = StateOf(animator);
                // Only changes of state are recorded, which gives the order of states the
                // swordsman passed through.
                if (states.Count == 0 || states[^1] != state) states.Add(state);
                tellShown |= state == "Tell" && screen.Contains("SwordsmanAttackTell(Clone): sprite 'AttackTell'");
                // This is checked on every frame: an enabled blade collider is allowed only while
                // the state starts with Attack, which covers both Attack and AttackB.
                Assert.True(!blade.enabled || state.StartsWith("Attack"), "the blade is open outside an attack clip: " + state);
            }

            Assert.Equal(2, lives.CurrentLives);
            Assert.True(tellShown);
            // The last attack state in the sequence is the strike that cost the life, and the
            // state just before it must be Tell.
            int struck = states.FindLastIndex(state => state.StartsWith("Attack"));
            Assert.Equal("Tell", states[struck - 1]);
        }

        [Fact]
        public void AShurikenBlockedAfterTheSwordsmansCooldownHoldsTheBlockBeforeItsNextTellAndStrike()
        {
            using Game game = Arena.Quiet();
            EnemyHealth swordsman = Arena.Place("Swordsman", new Vector2(1.65f, 0f));
            var blade = swordsman.GetComponentInChildren<EnemyParryableMeleeAttack>().GetComponent<Collider2D>();
            var animator = swordsman.GetComponentInChildren<Animator>();

            // The player, unhurt by its first strike, throws as it walks again (its cooldown is over by then).
            game.Play("1 D\n");
            // Ten seconds of invulnerability let the swordsman's first strike pass without costing
            // a life.
            Arena.Player.GetComponent<OneHitHealth>().BeginTemporaryInvulnerability(10f);
            bool struck = false;
            // The loop waits until the blade has been enabled at least once and the animator is
            // back in Move, which means the strike and its cooldown are over.
            for (int frame = 0; frame < 200 && !(struck && StateOf(animator) == "Move"); frame++)
            {
                game.Play("1\n");
                struck |= blade.enabled;
            }
            // K throws the shuriken to the right, where the player was turned by the earlier D.
            game.Play("1 K\n");

            var states = new List<string>();
            for (int frame = 0; frame < 60; frame++)
            {
                game.Play("1\n");
                string state = StateOf(animator);
                if (states.Count == 0 || states[^1] != state) states.Add(state);
            }
            // Over the next 60 frames the distinct states must open as Move, Block, Move, Tell,
            // followed by an attack clip.
            Assert.Equal(new[] { "Move", "Block", "Move", "Tell" }, states.Take(4));
            Assert.StartsWith("Attack", states[4]);
        }

        [Fact]
        public void AParriedSwordsmanTurnsVulnerableAndTakesTheSlashItBlockedBefore()
        {
            using Game game = Arena.Quiet();
            EnemyHealth swordsman = Arena.Place("Swordsman", new Vector2(1.65f, 0f));
            var duelist = swordsman.GetComponent<EnemySwordsmanDuelist>();
            var animator = swordsman.GetComponentInChildren<Animator>();
            var player = Arena.Player;
            int parries = 0;
            // The handler counts each perfect parry the player's PlayerParry reports.
            player.GetComponent<PlayerParry>().PerfectParrySucceeded += () => parries++;

            // Not vulnerable: the slash is blocked, no health lost.
            game.Play("1 D\n1 J\n5\n");
            Assert.Equal(swordsman.MaxHealth, swordsman.CurrentHealth);
            Assert.Equal("Block", StateOf(animator));
            game.Play("30\n");

            // Parry pressed a few frames before the attack clip opens the blade.
            WaitForBladeToOpenIn(game, animator, 0.07f);
            game.Play("1 L\n20\n");
            Assert.Equal(1, parries);
            Assert.True(duelist.IsVulnerable);
            Assert.Equal(3, player.GetComponent<OneHitHealth>().CurrentLives);

            // The swordsman is moved back into slash reach, since the parry and the block may have
            // moved it.
            swordsman.transform.position = player.transform.position + new Vector3(1.8f, 0f, 0f);
            game.Play("1 J\n10\n");
            // Losing exactly one health shows the vulnerable state let through a slash that was
            // blocked before.
            Assert.Equal(swordsman.MaxHealth - 1, swordsman.CurrentHealth);
        }

        [Fact]
        public void ASlashMeetingTheSwordsmansOpenBladeClashesAndPushesBothApartUnhurt()
        {
            // A seed whose draws let the swordsman open its blade into the slash (with or without the scene's effects).
            using Game game = Arena.Quiet(seed: 2);
            EnemyHealth swordsman = Arena.Place("Swordsman", new Vector2(1.65f, 0f));
            var blade = swordsman.GetComponentInChildren<EnemyParryableMeleeAttack>().GetComponent<Collider2D>();
            var animator = swordsman.GetComponentInChildren<Animator>();
            var player = Arena.Player;

            game.Play("1 D\n");
            // The slash's window (from 0.03 s after the press) is open when the blade opens.
            WaitForBladeToOpenIn(game, animator, 0.04f);
            float before = swordsman.transform.position.x;
            game.Play("1 J\n30\n");

            Assert.False(blade.enabled);
            Assert.Equal(swordsman.MaxHealth, swordsman.CurrentHealth);
            Assert.Equal(3, player.GetComponent<OneHitHealth>().CurrentLives);
            // The clash must push the swordsman right, away from the player, by more than 0.3.
            Assert.True(swordsman.transform.position.x > before + 0.3f);
        }

        [Fact]
        public void TheRoninShowsItsBossBarChangesPhaseAsItsHealthDropsAndDashSlashes()
        {
            using Game game = Arena.Quiet();
            EnemyHealth ronin = Arena.Place("Ronin", new Vector2(4f, 0f));
            var sprite = ronin.GetComponentInChildren<SpriteRenderer>();
            // The boss bar text shows the name and current/max health, 6/6 at the start.
            Assert.Contains("text \"Ashen Ronin 6/6\"", game.Play("1\nscreen Boss\n"));
            Assert.Equal(Color.white, sprite.color);

            // Three counter damage takes the ronin from 6 to 3, into phase two and its orange
            // tint.
            ronin.ApplyCounterDamage(3, Vector2.right);
            Assert.Contains("text \"Ashen Ronin 3/6\"", game.Screen("Boss"));
            Assert.Equal(new Color(1f, 0.78f, 0.48f, 1f), sprite.color);

            // Phase two unlocks the dash slash: after its cooldown a yellow windup, then a dash of 1.65
            // toward the player with the blade open.
            var lives = Arena.Player.GetComponent<OneHitHealth>();
            var path = new List<Vector3>();
            bool windup = false;
            for (int frame = 0; frame < 330; frame++)
            {
                // The player outlasts the ronin's strikes (a dead player is no target).
                lives.RestoreLives(3);
                game.Play("1\n");
                // The exact yellow (1, 0.85, 0.15) marks the dash windup.
                windup |= sprite.color == new Color(1f, 0.85f, 0.15f, 1f);
                path.Add(ronin.transform.position);
            }
            Assert.True(windup);
            // The dash covers its 1.65 in 0.18 s (11 frames); its walk (3.45 a second in phase two) covers 0.7.
            float dash = Enumerable.Range(0, path.Count - 12).Max(i => (path[i] - path[i + 12]).magnitude);
            Assert.InRange(dash, 1.4f, 1.7f);
        }

        [Fact]
        public void AHitIntoPhaseThreeDuringTheRoninsDashWindupLeavesItInPhaseThreesColour()
        {
            using Game game = Arena.Quiet();
            EnemyHealth ronin = Arena.Place("Ronin", new Vector2(4f, 0f));
            var sprite = ronin.GetComponentInChildren<SpriteRenderer>();
            var lives = Arena.Player.GetComponent<OneHitHealth>();
            game.Play("1\n");
            // The first hit takes the ronin to 3/6, phase two, the phase that has the dash windup.
            ronin.ApplyCounterDamage(3, Vector2.right);

            // The windup blinks yellow; a hit then takes it from 3/6 to 1/6, phase three.
            var windup = new Color(1f, 0.85f, 0.15f, 1f);
            // Frames are stepped until the sprite shows the windup yellow; the assert below fails
            // if it never does within 330.
            for (int frame = 0; frame < 330 && sprite.color != windup; frame++)
            {
                lives.RestoreLives(3);
                game.Play("1\n");
            }
            Assert.Equal(windup, sprite.color);
            // Two more damage takes 3/6 to 1/6, phase three, while the windup colour is showing.
            ronin.ApplyCounterDamage(2, Vector2.right);

            lives.RestoreLives(3);
            // After 40 frames the windup is over, and the colour must be phase three's red, not
            // yellow and not phase two's orange.
            game.Play("40\n");
            Assert.Equal(new Color(1f, 0.38f, 0.32f, 1f), sprite.color);
        }

        [Fact]
        public void TheShadowDuelistSlashesThrowsLungesParriesAndDodges()
        {
            using Game game = Arena.Quiet(seed: 7);
            EnemyHealth shadow = PlaceShadowDuelistInPhaseTwo();
            var animator = shadow.GetComponent<Animator>();

            var states = new HashSet<string>();
            var slashes = new HashSet<SlashHitbox>();
            var shurikens = new HashSet<ShurikenProjectile>();
            bool lunged = false;
            for (int frame = 0; frame < 480; frame++)
            {
                HoldTheCentreAndSlashToward(game, shadow, frame);
                states.Add(StateOf(animator));
                // Enemy-team slash hitboxes are the duelist's own slashes, as opposed to the
                // player's.
                slashes.UnionWith(Object.FindObjectsByType<SlashHitbox>(FindObjectsSortMode.None).Where(s => s.ClashTeam == WeaponClashTeam.Enemy));
                shurikens.UnionWith(Object.FindObjectsByType<ShurikenProjectile>(FindObjectsSortMode.None).Where(s => s.OwnerRoot == shadow.transform));
                // Any EnemyUnblockableHitbox in the scene is taken as the lunge.
                lunged |= Object.FindAnyObjectByType<EnemyUnblockableHitbox>() != null;
            }

            Assert.Contains("Player_Attack1", states);
            Assert.Contains("Player_Attack2", states);
            Assert.NotEmpty(slashes);
            Assert.NotEmpty(shurikens);
            Assert.True(lunged);
            Assert.Contains("Player_Parry", states);
            Assert.Contains("Player_Evade", states);
        }

        [Theory]
        [InlineData("parry")]
        [InlineData("slash")]
        [InlineData("lunge")]
        public void ACounterStaggerEndsTheShadowDuelistsParrySlashOrLungeForGood(string action)
        {
            using Game game = Arena.Quiet(seed: 7);
            EnemyHealth shadow = PlaceShadowDuelistInPhaseTwo();
            var duelist = shadow.GetComponent<EnemyShadowDuelist>();
            var animator = shadow.GetComponent<Animator>();
            bool EnemySlash() => Object.FindObjectsByType<SlashHitbox>(FindObjectsSortMode.None).Any(s => s.ClashTeam == WeaponClashTeam.Enemy);
            bool Lunge() => Object.FindAnyObjectByType<EnemyUnblockableHitbox>() != null;

            // The player slashes at it until it is caught in the action (a slash just as its clip
            // starts, before the blade comes out); then a counter strike staggers it.
            string state = StateOf(animator);
            for (int frame = 0; frame < 900; frame++)
            {
                string before = state;
                HoldTheCentreAndSlashToward(game, shadow, frame);
                state = StateOf(animator);
                // parry counts while the duelist is in Player_Parry and busy. slash counts only on
                // the frame it first enters an attack state, before any enemy slash or lunge
                // hitbox exists. Any other action waits for a lunge hitbox.
                bool caught = action switch
                {
                    "parry" => state == "Player_Parry" && duelist.IsBusyWithAction,
                    "slash" => state.StartsWith("Player_Attack") && !before.StartsWith("Player_Attack") && !EnemySlash() && !Lunge(),
                    _ => Lunge(),
                };
                if (caught) break;
            }
            // If 900 frames pass without catching the action, the duelist is not busy and this
            // fails.
            Assert.True(duelist.IsBusyWithAction);
            // pinInPlace: false staggers the duelist without holding it where it stands.
            duelist.StaggerFromCounter(Vector2.right, pinInPlace: false);

            // Its parry window shuts, no blade comes out and the lunge's hitbox goes.
            bool slashed = false;
            for (int frame = 0; frame < 40; frame++)
            {
                Arena.Player.GetComponent<OneHitHealth>().RestoreLives(3);
                game.Play("1\n");
                // Across the 40 frames after the stagger, no enemy slash hitbox may appear even
                // once.
                slashed |= EnemySlash();
            }
            Assert.False(duelist.IsBlockingIncomingDamage);
            Assert.False(slashed);
            Assert.False(Lunge());
        }

        [Fact]
        public void InASquadOfShadowDuelistsOnlyOneEngagesWhileTheOthersWaitInARing()
        {
            using Game game = Arena.Quiet();
            // The first duelist is 3 from the player, the second about 4.12 (the square root of
            // 17) and the third 4.5, so the first starts closest.
            EnemyHealth[] squad =
            {
                Arena.Place("ShadowDuelist", new Vector2(3f, 0f)),
                Arena.Place("ShadowDuelist", new Vector2(-4f, 1f)),
                Arena.Place("ShadowDuelist", new Vector2(0f, -4.5f)),
            };
            var duelists = squad.Select(s => s.GetComponent<EnemyShadowDuelist>()).ToArray();
            var lives = Arena.Player.GetComponent<OneHitHealth>();

            var attackers = new HashSet<int>();
            for (int frame = 0; frame < 480; frame++)
            {
                lives.RestoreLives(3);
                game.Play("1\n");
                // Exactly one duelist must be the active fighter on every frame, not just at the
                // end.
                Assert.Single(duelists, d => d.IsSquadActiveFighter);
                for (int i = 0; i < squad.Length; i++)
                {
                    // An index is recorded whenever that duelist's animator is in an attack state.
                    if (StateOf(squad[i].GetComponent<Animator>()).StartsWith("Player_Attack")) attackers.Add(i);
                }
            }

            // The closest engages; the others hold their ring slots 1.5 from the player.
            Assert.Equal(new[] { 0 }, attackers);
            Assert.True(duelists[0].IsSquadActiveFighter);
            foreach (EnemyHealth waiting in squad.Skip(1))
            {
                // The waiting duelists must stand 1.2 to 2 from the player, around their ring
                // distance of 1.5.
                Assert.InRange(Vector2.Distance(waiting.transform.position, Arena.Player.transform.position), 1.2f, 2f);
            }
        }

        [Fact]
        public void AChaserSteersAroundTheRockInItsWayAndStopsAtThePlayAreasEdge()
        {
            using Game game = Arena.Quiet();
            // The rock at (5, 3) stands on the straight line from (10, 6) to the player.
            EnemyHealth chaser = Arena.Place("Chaser", new Vector2(10f, 6f));
            // The rect runs from 4.25 to 5.75 in x and from 2.25 to 3.75 in y, a square of side
            // 1.5 centred on the rock at (5, 3).
            var rock = new Rect(4.25f, 2.25f, 1.5f, 1.5f);
            var lives = Arena.Player.GetComponent<OneHitHealth>();

            float closest = float.MaxValue;
            for (int frame = 0; frame < 240; frame++)
            {
                game.Play("1\n");
                Assert.False(rock.Contains(chaser.transform.position), "the chaser walked into the rock at " + chaser.transform.position);
                closest = Mathf.Min(closest, Vector2.Distance(chaser.transform.position, Vector2.zero));
            }
            // Coming within 0.8 of the origin shows the chaser still reached the player after
            // going around the rock.
            Assert.True(closest < 0.8f);

            // The play area is 36 by 24 around the origin; the chaser keeps half a unit inside it.
            lives.RestoreLives(3);
            // The player is put outside the 36 by 24 area, whose edges are at ±18 and ±12. Half a
            // unit inside puts the chaser at (17.5, -11.5).
            Arena.Player.transform.position = new Vector3(30f, -20f, 0f);
            game.Play("480\n");
            Assert.Equal(new Vector2(17.5f, -11.5f), (Vector2)chaser.transform.position);
        }

        // ---- the rules under them ----

        [Theory]
        [InlineData("Chaser", "", "slash", 5)]
        [InlineData("Chaser", "immortal", "slash", 1)]
        [InlineData("Chaser", "clash guard", "slash", 6)]
        [InlineData("Swordsman", "", "slash", 6)]
        [InlineData("Swordsman", "", "counter", 4)]
        public void SlashesStopAtTheClashGuardAndTheSwordsmansGuardCountersDoNotAndImmortalityLeavesOneHealth(string enemy, string state, string hit, int healthLeft)
        {
            using Game game = Arena.Quiet();
            // The enemy is placed still at 6, out of the player's reach, so only the direct calls
            // below change its health.
            EnemyHealth health = Arena.Place(enemy, new Vector2(6f, 0f), still: true);
            game.Play("1\n");
            if (state == "immortal")
            {
                // Going from full to one health, the immortal flag then keeps the slash from
                // taking that last point.
                health.ApplyCounterDamage(health.MaxHealth - 1);
                health.SetImmortal(true);
            }
            // The clash guard on the enemy against the player makes the next slash do nothing: the
            // chaser stays at six.
            if (state == "clash guard") WeaponClashGuard.Protect(health.transform, Arena.Player.transform);

            // A plain slash takes one from the chaser (6 to 5), but the swordsman blocks it. Two
            // counter damage gets through its guard (6 to 4).
            if (hit == "slash") health.TakeHit(Vector2.right);
            else health.ApplyCounterDamage(2, Vector2.right);

            Assert.Equal(healthLeft, health.CurrentHealth);
            Assert.False(health.IsDead);
            if (state == "clash guard")
            {
                // The guard lasts 0.08 s.
                game.Play("6\n");
                health.TakeHit(Vector2.right);
                Assert.Equal(healthLeft - 1, health.CurrentHealth);
            }
        }

        [Fact]
        public void TheHalvesOfASlicedGhostFacingLeftMoveApart()
        {
            using Game game = Arena.Quiet();
            // Right of the player the ghost faces it (flipX); held still, a slash down cuts it in two halves side by side.
            EnemyHealth ghost = Arena.Place("Ghost", new Vector2(0.3f, -1.9f));
            game.Play("1\n");
            // With its shooter disabled, the ghost throws nothing during the slash.
            ghost.GetComponent<EnemyGhostShooter>().enabled = false;
            Assert.True(ghost.GetComponentInChildren<SpriteRenderer>().flipX);
            // At one health left, the slash kills and slices it.
            ghost.ApplyCounterDamage(ghost.MaxHealth - 1);

            game.Play("1 J\n3\n");
            Assert.True(ghost == null);
            // Ordering the pieces by name keeps halves[0] and halves[1] the same pieces between
            // the two readings.
            SpriteRenderer[] halves = Object.FindObjectsByType<SamuraiSlicePieceMotion>(FindObjectsSortMode.None)
                .Select(piece => piece.GetComponent<SpriteRenderer>()).OrderBy(piece => piece.name).ToArray();
            // The gap is signed and taken straight after the cut; the later check compares
            // absolute values.
            float gap = halves[1].bounds.center.x - halves[0].bounds.center.x;
            game.Play("40\n");
            // Forty frames later the halves must be more than 0.5 further apart than they were.
            Assert.True(Mathf.Abs(halves[1].bounds.center.x - halves[0].bounds.center.x) > Mathf.Abs(gap) + 0.5f);
        }

        // ---- helpers ----

        /// <summary>A shadow duelist in phase two (half health), which unlocks its parries and specials; it lives through the player's slashes.</summary>
        private static EnemyHealth PlaceShadowDuelistInPhaseTwo()
        {
            EnemyHealth shadow = Arena.Place("ShadowDuelist", new Vector2(2f, 0f));
            // Three damage takes it to half health, which puts it in phase two.
            shadow.ApplyCounterDamage(3, Vector2.right);
            // Immortal, it cannot be killed by the player's slashes in the long loops.
            shadow.SetImmortal(true);
            return shadow;
        }

        /// <summary>One frame of the player holding the centre, unhurt, and slashing toward the duelist every 40 frames.</summary>
        private static void HoldTheCentreAndSlashToward(Game game, EnemyHealth shadow, int frame)
        {
            // Lives and position are reset every frame, so the duelist's hits and knockback never
            // change the setup.
            Arena.Player.GetComponent<OneHitHealth>().RestoreLives(3);
            Arena.Player.transform.position = Vector3.zero;
            Vector2 to = shadow.transform.position;
            // The key follows the larger axis of the duelist's position from the origin: D or A
            // for x, and W or S for y.
            string toward = Mathf.Abs(to.x) > Mathf.Abs(to.y) ? (to.x > 0f ? "D" : "A") : (to.y > 0f ? "W" : "S");
            // Each 40-frame cycle turns toward the duelist on its first frame, slashes on the
            // second and idles for the rest.
            game.Play(frame % 40 == 0 ? $"1 {toward}\n" : frame % 40 == 1 ? "1 J\n" : "1\n");
        }

        /// <summary>The state a swordsman's or a shadow duelist's (the player's data) animator is in.</summary>
        private static string StateOf(Animator animator) =>
            new[] { "Move", "Tell", "Attack", "AttackB", "Feint", "Block", "Vulnerable", "Idle_BT", "Walk_BT", "Run_BT", "Player_Attack1", "Player_Attack2", "Player_Evade", "Player_Parry", "Player_Death" }
                .FirstOrDefault(state => Arena.Plays(animator, state)) ?? "?";

        /// <summary>Plays frames until the swordsman's attack clip is <paramref name="secondsBefore"/> from opening its blade.</summary>
        private static void WaitForBladeToOpenIn(Game game, Animator animator, float secondsBefore)
        {
            // At most 600 frames are stepped before the test fails for lack of an attack.
            for (int frame = 0; frame < 600; frame++)
            {
                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
                // These are the seconds into the Attack and AttackB clips at which the blade
                // opens, and -1 marks any other state.
                float opens = Arena.Plays(animator, "Attack") ? 0.17f : Arena.Plays(animator, "AttackB") ? 0.158f : -1f;
                // Seconds elapsed in the clip are normalizedTime times length. For the Attack clip
                // with secondsBefore 0.07, this returns once 0.10 s have played.
                if (opens > 0f && info.normalizedTime * info.length >= opens - secondsBefore) return;
                game.Play("1\n");
            }
            Assert.Fail("the swordsman never attacked");
        }
    }
}
