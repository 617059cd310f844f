/*
 * Plays the arena scene frame by frame and reads its text screen to check combat feedback and
 * visual effects. These cover time-scale holds and slow motion, camera shake, the screen flash,
 * pooled and one-shot sprite effects, after-images, sorting by height, the occlusion outline,
 * shadows, god rays and the lantern light. Each test builds a game and drives it with input
 * scripts and screen queries, and some call feedback, pool or health methods directly.
 * EffectsScene pulls positions, sorting orders and alphas out of the last screen line that starts
 * with a given prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Enemies;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// Combat feedback (job 21) and visual effects (job 22) in SampleScene: hit-stop, camera shake, screen
    /// flash and slow motion with the scene's per-action entries; VFX prefabs pooled and one-shot; y-sorting,
    /// the occlusion outline, sprite shadows, god rays and the lantern's light.
    /// </summary>
    public class EffectsTests
    {
        // ---- jobs ----

        [Fact]
        public void ALandedSlashHoldsTimeBrieflyAndShakesTheCamera()
        {
            using Game game = Arena.Quiet();
            // The player's reference is taken once, because its position is read on every frame
            // below.
            GameObject player = Arena.Player;
            // Pressing D for one frame turns the player to face the chaser placed to its right.
            game.Play("1 D\n");
            Arena.Place("Chaser", new Vector2(2.3f, 0f), still: true);

            var scales = new List<float>();
            var cameraOffsets = new List<float>();
            // Each of the 14 frames records the time scale and how far the camera sits from the
            // player horizontally; any distance above zero means the camera is shaking.
            for (int frame = 0; frame < 14; frame++)
            {
                // Only the first frame presses J, so exactly one slash lands.
                string screen = game.Play(frame == 0 ? "1 J\nscreen Main Camera\n" : "1\nscreen Main Camera\n");
                scales.Add(Time.timeScale);
                cameraOffsets.Add(Mathf.Abs(EffectsScene.At(screen, "Main Camera: camera").x - player.transform.position.x));
            }

            // The slash hitbox holds time at 0.08 for 0.03 s: two frames.
            Assert.Equal(2, scales.Count(s => Mathf.Approximately(s, 0.08f)));
            Assert.Equal(1f, scales.Last());
            Assert.Contains(cameraOffsets, offset => offset > 0.02f);
            // By the fourteenth frame the shake has died out and the camera is back over the
            // player.
            Assert.Equal(0f, cameraOffsets.Last());
        }

        [Fact]
        public void SlashesSpawnSteppingPooledDustAndImpactsThatExpire()
        {
            using Game game = Arena.Quiet();
            game.Play("1 D\n");
            Arena.Place("Chaser", new Vector2(2.3f, 0f), still: true);

            // Two frames after the slash, the dust and the impact sheet show their first frame and
            // the blood burst is a particle system.
            string hit = game.Play("1 J\n2\nscreen Vfx\n");
            Assert.Contains("VfxPool/AttackDustVfx(Clone): sprite 'Dust_0'", hit);
            Assert.Contains("SlashImpactVfx(Clone): sprite 'SlashImpact_0'", hit);
            Assert.Contains("BloodBurstVfx(Clone): particles", hit);
            // Three more frames move both sheets on to their second frame.
            string later = game.Play("3\nscreen Vfx\n");
            Assert.Contains("VfxPool/AttackDustVfx(Clone): sprite 'Dust_1'", later);
            Assert.Contains("SlashImpactVfx(Clone): sprite 'SlashImpact_1'", later);
            // The dust instance is kept so that the later checks can compare it with what the pool
            // hands out.
            PooledVfxHandle dust = Object.FindAnyObjectByType<PooledVfxHandle>();

            // The sheets end themselves (the dust goes back to the pool), the particles end with their lifetime.
            game.Play("40\n");
            Assert.Equal(string.Empty, game.Screen("Vfx"));
            // The dust has been deactivated for reuse, not destroyed.
            Assert.False(dust.gameObject.activeSelf);

            game.Play("1 J\n1\n");
            PooledVfxHandle[] handles = Object.FindObjectsByType<PooledVfxHandle>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // The search includes inactive objects, and it still finds only the one earlier dust
            // handle, so the second slash reused it and restarted it at frame 0.
            Assert.Same(dust, Assert.Single(handles));
            Assert.Contains("VfxPool/AttackDustVfx(Clone): sprite 'Dust_0'", game.Screen("Vfx"));
        }

        [Fact]
        public void TheShadowDuelistLeavesFadingAfterImagesInItsSpecialsAndFlashesThroughItsPalette()
        {
            using Game game = Arena.Quiet();
            EnemyHealth shadow = Arena.Place("ShadowDuelist", new Vector2(2f, 0f), still: true);
            // Phase two (half health) unlocks its specials; it lives through whatever the test does.
            shadow.ApplyCounterDamage(3, Vector2.right);
            shadow.SetImmortal(true);
            GameObject player = Arena.Player;
            var lives = player.GetComponent<OneHitHealth>();

            // The player holds the centre and slashes toward it every 40 frames until a special leaves ghosts.
            string ghost = null;
            for (int frame = 0; frame < 600 && ghost == null; frame++)
            {
                // Lives are restored each frame, so the duelist's attacks cannot end the loop
                // before a special is seen.
                lives.RestoreLives(3);
                player.transform.position = Vector3.zero;
                Vector2 to = shadow.transform.position;
                // The key follows the larger component of the direction. For example, (2, 0.5)
                // gives D, and (-0.3, -1) gives S.
                string toward = Mathf.Abs(to.x) > Mathf.Abs(to.y) ? (to.x > 0f ? "D" : "A") : (to.y > 0f ? "W" : "S");
                // Within each 40-frame cycle, frame 0 turns the player, frame 1 slashes and the
                // rest only wait.
                game.Play(frame % 40 == 0 ? $"1 {toward}\n" : frame % 40 == 1 ? "1 J\n" : "1\n");
                ghost = game.Screen("AfterImage").Split('\n').FirstOrDefault(l => l.StartsWith("ShadowDuelist(Clone)_AfterImage: sprite 'ShadowDuelist'"));
            }
            Assert.NotNull(ghost);
            Assert.Equal(0.65f, EffectsScene.Alpha(ghost, "ShadowDuelist(Clone)_AfterImage:"), 2);
            // Each ghost is drawn one sorting order below the body it copies.
            Assert.Equal(EffectsScene.Order(game.Screen("ShadowDuelist(Clone)"), "ShadowDuelist(Clone): sprite") - 1, EffectsScene.Order(ghost, "ShadowDuelist(Clone)_AfterImage:"));
            // The special ends within a fifth of a second; its last ghosts fade in a third.
            game.Play("45\n");
            Assert.Equal(string.Empty, game.Screen("AfterImage"));

            // Staggered by a counter, it is open to hits and blinks through its palette applier's flash.
            shadow.GetComponent<EnemyShadowDuelist>().StaggerFromCounter(Vector2.left);
            var body = new List<string>();
            for (int frame = 0; frame < 12; frame++)
            {
                game.Play("1\n");
                body.Add(game.Screen("ShadowDuelist(Clone)").Split('\n').First(l => l.StartsWith("ShadowDuelist(Clone): sprite")));
            }
            // Within twelve frames the body shows the flash on some frames and no flash on others,
            // so it blinks.
            Assert.Contains(body, line => line.Contains(" flash 1 rgba("));
            Assert.Contains(body, line => !line.Contains(" flash "));
        }

        // ---- the rules under them ----

        [Theory]
        [InlineData(ShakeAction.TurretDestroyed, 5, true)]
        [InlineData(ShakeAction.EnemyPhaseChange, 2, true)]
        [InlineData(ShakeAction.EnemyShurikenHit, 0, false)]
        public void TheScenesEntriesOverrideOrSwitchOffAnAction(ShakeAction action, int heldFrames, bool slows)
        {
            using Game game = Arena.Quiet();
            // The same request gives a different hold for each action: 5 frames, 2 frames, or no
            // hold at all when the scene switches the action off.
            CombatImpactFeedback.Raise(action, new CombatImpactFeedback.Request(0.03f, 0.08f, 0f, 0f));
            // The time scale read straight after Raise is counted too, so the switched-off action
            // must not slow even that first reading.
            var scales = new List<float> { Time.timeScale };
            for (int frame = 0; frame < 6; frame++)
            {
                game.Play("1\n");
                scales.Add(Time.timeScale);
            }
            Assert.Equal(heldFrames, scales.Count(s => s < 1f));

            // Slow motion starts at once when the action's entry allows it; otherwise time stays
            // at 1.
            CombatImpactFeedback.RaiseSlowMo(action, new CombatImpactFeedback.SlowMoRequest(0.3f, 0f, 0.1f, 0f));
            Assert.Equal(slows ? 0.3f : 1f, Time.timeScale);
            game.Play("8\n");
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void APerfectDodgeSlowsTimeToItsScaleAndEasesBack()
        {
            using Game game = Arena.Quiet();
            // The chaser sits below the player, which is the side the hit at TakeHit comes from.
            Arena.Place("Chaser", new Vector2(0f, -2.5f), still: true);
            // The dodge is pressed, and the hit lands three frames later, while the perfect-dodge
            // window is still open.
            game.Play("1 Space\n3\n");
            Arena.Player.GetComponent<OneHitHealth>().TakeHit(Vector2.down);

            var scales = new List<float>();
            for (int frame = 0; frame < 30; frame++)
            {
                // A slash landing in the hold, while the counter's own shake runs, leaves the slow-mo as it is.
                if (frame == 4) CombatImpactFeedback.Raise(ShakeAction.PlayerSliceHit, new CombatImpactFeedback.Request(0.03f, 0.08f, 0.1f, 0.05f));
                game.Play("1\n");
                scales.Add(Time.timeScale);
            }
            // The counter asks for 0.3 over 0.04 s in, 0.16 s held and 0.28 s out: about 29 frames in all.
            Assert.Equal(0.3f, scales.Min(), 3);
            // Frames 1 to 11 must all sit at 0.3, which covers the extra raise on frame 4.
            Assert.All(scales.Skip(1).Take(11), scale => Assert.Equal(0.3f, scale, 3));
            // Between 26 and 30 of the 30 frames run slowed, and the last one is back at full
            // speed.
            Assert.InRange(scales.Count(s => s < 1f), 26, 30);
            Assert.Equal(1f, scales.Last());
        }

        [Fact]
        public void ATurretTellsItsShotAndAPerfectParryOfItFlashesTheScreen()
        {
            using Game game = Arena.Quiet();
            Arena.Place<EnemyTurretShooter>("Turret", new Vector2(5f, 0f));
            ShurikenProjectile shot = null;
            string tell = string.Empty;
            // Up to 120 frames pass, and each frame's TellGlint screen is collected until a
            // shuriken exists, so the tell seen before the shot is kept.
            for (int frame = 0; frame < 120 && shot == null; frame++)
            {
                tell += game.Play("1\nscreen TellGlint\n");
                shot = Object.FindAnyObjectByType<ShurikenProjectile>();
            }
            // The turret's tell glints (a looping sheet) at its muzzle, turned to the player, and is gone after its lifetime.
            Assert.Contains("TellGlintVfx(Clone): sprite 'TellGlint_1' at (4.5, ", tell);
            while (shot.transform.position.x > 1.2f) game.Play("1\n");

            string flash = game.Play("1 L\n1\nscreen Flash\n");
            // The last number in the flash image's colour is its alpha, and it must lie between
            // 0.1 and 0.45 one frame after the parry.
            Match alpha = Regex.Match(flash, @"Combat Screen Flash/Flash: image .* rgba\(0\.75, 0\.95, 1, ([0-9.]+)\)");
            Assert.True(alpha.Success, flash);
            Assert.InRange(float.Parse(alpha.Groups[1].Value, CultureInfo.InvariantCulture), 0.1f, 0.45f);
            Assert.Contains("ParryVfx(Clone): sprite 'ParrySpark_", game.Screen("ParryVfx"));
            game.Play("10\n");
            Assert.Equal(string.Empty, game.Screen("Flash"));
            Assert.Equal(string.Empty, game.Screen("TellGlint"));
        }

        [Fact]
        public void ThePoolHandsBackFinishedInstancesAndSkipsDestroyedOnes()
        {
            using Game game = Arena.Quiet();
            // Resources.FindObjectsOfTypeAll also returns prefab assets and inactive objects, so
            // the dust prefab is found without it being in the scene.
            GameObject prefab = Resources.FindObjectsOfTypeAll<SpriteSheetVfx>().First(v => v.name == "AttackDustVfx").gameObject;

            GameObject a = VfxPool.Spawn(prefab, Vector3.zero, Quaternion.identity);
            GameObject b = VfxPool.Spawn(prefab, Vector3.one, Quaternion.identity);
            // Two spawns with no idle instances give two separate objects.
            Assert.NotSame(a, b);
            game.Play("20\n");
            Assert.False(a.activeSelf);
            // After 20 frames both sheets have finished and gone back as inactive.
            Assert.False(b.activeSelf);

            // Last back, first out; a destroyed idle instance is passed over.
            Object.Destroy(b);
            // Object.Destroy takes effect only at the end of a frame, so one frame runs before the
            // next spawn.
            game.Play("1\n");
            GameObject c = VfxPool.Spawn(prefab, new Vector3(2f, 0f, 0f), Quaternion.identity);
            // The destroyed instance is skipped, so the earlier one is reused and moved to the new
            // position.
            Assert.Same(a, c);
            Assert.Equal(new Vector3(2f, 0f, 0f), c.transform.position);
            // With the pool now empty, the next spawn creates a new object.
            Assert.NotSame(a, VfxPool.Spawn(prefab, Vector3.zero, Quaternion.identity));
        }

        [Theory]
        [InlineData(-3f, 1.6f, true, false)]
        [InlineData(-3f, 2.6f, false, true)]
        [InlineData(0f, 2.6f, false, false)]
        public void TheLanternSortsByYAndTheOutlineShowsOnlyWhereItHidesThePlayer(float x, float y, bool playerInFront, bool outlined)
        {
            using Game game = Arena.Quiet();
            Arena.Player.GetComponent<Rigidbody2D>().position = new Vector2(x, y);
            string screen = game.Play("1\nscreen\n");

            int player = EffectsScene.Order(screen, "Player: sprite 'Player'");
            int lanternBase = EffectsScene.Order(screen, "StoneLantern/Visual/Lower:");
            Assert.Equal(lanternBase + 1, EffectsScene.Order(screen, "StoneLantern/Visual/Upper:"));
            // The player's order is 10000 - round(y × 100); y 1.6 gives 9840 and y 2.6 gives 9740.
            Assert.Equal(10000 - Mathf.RoundToInt(y * 100f), player);
            // A larger order than the lantern base draws the player in front.
            Assert.Equal(playerInFront, player > lanternBase);
            Assert.Equal(player - 1, EffectsScene.Order(screen, "Player/shadow (auto)/part_0:"));
            // At x 0 the player is behind the lantern by order but not under it, so no outline
            // appears.
            Assert.Equal(outlined, screen.Contains("Player/Occlusion Outline: sprite 'Player'"));
            // The outline line lists the rectangles where the player is hidden and draws at order
            // 30000, above everything sorted by y.
            if (outlined) Assert.Contains("where hidden (-3.38, 2.1)-(-2.63, 3) (-3.38, 3)-(-2.63, 3.1) order 30000", screen);
        }

        [Fact]
        public void GodRaysFadeInWhileThePlayerIsInTheirZoneAndShadowsDarkenUnderAStripe()
        {
            using Game game = Arena.Quiet();
            var rays = Object.FindAnyObjectByType<GodRayController>();
            // At the start the player is outside the ray zone, so nothing is applied or drawn.
            Assert.Equal(0f, rays.AppliedIntensity);
            Assert.Equal(string.Empty, game.Screen("GodRay"));

            var body = Arena.Player.GetComponent<Rigidbody2D>();
            body.position = new Vector2(4f, 3f);
            // After 100 frames in the zone, the intensity has risen to between 0.5 and 0.7.
            game.Play("100\n");
            Assert.InRange(rays.AppliedIntensity, 0.5f, 0.7f);
            Assert.Contains("GodRayLight2D (auto): light Sprite", game.Screen("GodRayLight2D"));
            // Each light's cookie is full at its bottom row and dimmed by the vertical fade (0.7) at its top.
            Texture2D cookie = Object.FindObjectsByType<UnityEngine.Rendering.Universal.Light2D>(FindObjectsSortMode.None)
                .First(l => l.name == "GodRayLight2D (auto)").lightCookieSprite.texture;
            Assert.Equal(1f, cookie.GetPixels(64, 0, 1, 1)[0].a, 2);
            // The top row keeps 1 - 0.7 = 0.3 of its alpha.
            Assert.Equal(0.3f, cookie.GetPixels(64, 255, 1, 1)[0].a, 2);

            // A point in a stripe and one in the gap beside it: the shadow's alpha follows the coverage.
            Vector2 lit = Enumerable.Range(0, 40).Select(i => new Vector2(2.2f + i * 0.1f, 2.5f)).OrderByDescending(p => rays.GetRayCoverage(p)).First();
            // Among all controllers, this one gives the point coverage above 0.8.
            Assert.True(GodRayController.GetMaxCoverage(lit, out GodRayController dominant) > 0.8f);
            Assert.Same(rays, dominant);
            // The player is placed half a unit above the lit point.
            body.position = lit + new Vector2(0f, 0.5f);
            string shadow = game.Play("1\nscreen Player/shadow\n");
            Assert.Contains("rotated 35", shadow);
            Assert.True(EffectsScene.Alpha(shadow, "Player/shadow (auto)/part_0:") > 0.4f, shadow);

            body.position = Vector2.zero;
            game.Play("90\n");
            // After 90 frames back at the origin, the rays have faded out completely.
            Assert.Equal(0f, rays.AppliedIntensity);
            Assert.Equal(string.Empty, game.Screen("GodRay"));
            // Out of the rays, the shadow returns to its plain alpha of 0.22.
            Assert.Equal(0.22f, EffectsScene.Alpha(game.Screen("Player/shadow"), "Player/shadow (auto)/part_0:"), 3);
        }

        [Fact]
        public void TheLanternLightFlickersAroundItsBase()
        {
            using Game game = Arena.Quiet();
            var intensities = new List<float>();
            for (int frame = 0; frame < 30; frame++)
            {
                Match m = Regex.Match(game.Play("1\nscreen Lantern Light\n"), @"intensity ([0-9.]+) .* radius ([0-9.]+)");
                intensities.Add(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            // More than ten different values over 30 frames show the light is changing, and every
            // value stays within 0.25 of its base.
            Assert.True(intensities.Distinct().Count() > 10);
            Assert.All(intensities, i => Assert.InRange(i, 0.75f, 1.25f));
        }
    }

    /// <summary>The game scene made quiet for a test, and readings of its screen.</summary>
    internal static class EffectsScene
    {
        /// <summary>
        /// Takes the last line that starts with the prefix; Last throws InvalidOperationException
        /// when no line matches.
        /// </summary>
        private static string Line(string screen, string start) =>
            screen.Split('\n').Last(l => l.StartsWith(start));

        /// <summary>
        /// Reads the x and y from the line's " at (x, y)" part; for example, " at (1.4, -0.5)"
        /// gives (1.4, -0.5).
        /// </summary>
        public static Vector2 At(string screen, string start)
        {
            Match m = Regex.Match(Line(screen, start), @" at \((-?[0-9.]+), (-?[0-9.]+)\)");
            return new Vector2(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the integer after " order " at the very end of the line, so a line with a later
        /// field does not match.
        /// </summary>
        public static int Order(string screen, string start) =>
            int.Parse(Regex.Match(Line(screen, start), @" order (-?\d+)\s*$").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes the fourth component of the first rgba on the line; the pattern has no minus
        /// signs, so it matches non-negative colours only.
        /// </summary>
        public static float Alpha(string screen, string start) =>
            float.Parse(Regex.Match(Line(screen, start), @"rgba\([0-9.]+, [0-9.]+, [0-9.]+, ([0-9.]+)\)").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>The clips playing on the screen, in screen order.</summary>
        public static string[] Sounds(string screen) =>
            Regex.Matches(screen, @"sound '([^']+)'").Select(m => m.Groups[1].Value).ToArray();
    }
}
