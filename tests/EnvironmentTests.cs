using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TopDown.Environment;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// The environment of SampleScene (job 23): the grass patch bends under whoever walks through it, sways in
    /// the wind and is cut by a slash; the stone lantern shakes when slashed and pushes the slasher back.
    /// </summary>
    public class EnvironmentTests
    {
        // ---- job ----

        [Fact]
        public void GrassBendsUnderThePlayerAndASlashCutsItLeavingAStump()
        {
            using Game game = Arena.Quiet();
            Arena.Player.GetComponent<Rigidbody2D>().position = new Vector2(-1.2f, -1.95f);

            // Walking left onto the fourth blade: it leans away (to the left) while the player stands on it.
            string walk = game.Play("12 A\n10\nscreen Grass_4\n");
            Assert.InRange(Rotation(walk), 5.5f, 6f);

            // The slash (its dash carries it on) cuts the blades ahead: the stumps stay, the tops fly and fade.
            string cut = game.Play("1 A\n1 J\n4\nscreen Grass\n");
            Assert.Contains("GrassPatch/Grass_1/Blade: sprite 'GrassBlade' part (0, 0, 12, 10) at (-3.6, -2) order", cut);
            Assert.True(EffectsScene.At(cut, "Grass_1_CutPiece: sprite 'GrassBlade' part (0, 10, 12, 10)").y > -1.7f, cut);
            Assert.Contains("GrassPatch/Grass_4/Blade: sprite 'GrassBlade' at", cut);

            Assert.InRange(EffectsScene.Alpha(game.Play("20\n"), "Grass_1_CutPiece:"), 0.05f, 0.95f);
            game.Play("20\n");
            Assert.DoesNotContain("CutPiece", game.Screen());
            Assert.Contains("GrassPatch/Grass_1/Blade: sprite 'GrassBlade' part (0, 0, 12, 10) at (-3.6, -2) order", game.Screen("Grass_1"));
        }

        // ---- the rules under it ----

        [Fact]
        public void ABladeLeansAwayFromItsBenderAndTheWindTakesItBackWhenLeft()
        {
            using Game game = Arena.Quiet();
            var body = Arena.Player.GetComponent<Rigidbody2D>();
            body.position = new Vector2(-4.0f, -1.85f);
            // The bend (the job's test checks its size) is held while the player stays.
            float leaning = Rotation(game.Play("20\nscreen Grass_1/\n"));
            Assert.Equal(leaning, Rotation(game.Play("5\nscreen Grass_1/\n")));

            // Once the player is gone the blade settles back and sways with the field again.
            body.position = Vector2.zero;
            var sway = new List<float>();
            for (int frame = 0; frame < 30; frame++) sway.Add(Rotation(game.Play("1\nscreen Grass_1/\n")));
            Assert.True(sway.Skip(15).Distinct().Count() > 5);
            Assert.All(sway.Skip(15), angle => Assert.InRange(angle, -5f, 5f));
        }

        [Fact]
        public void CutGrassTakesOneCutOnlyAndNeitherBendsNorSwaysAgain()
        {
            using Game game = Arena.Quiet();
            CuttableGrass grass = Object.FindObjectsByType<CuttableGrass>(FindObjectsSortMode.None).First(g => g.name == "Grass_1");
            grass.TakeHit();
            grass.TakeHit();
            Assert.False(grass.WantsWind);
            Assert.False(grass.GetComponent<Collider2D>().enabled);

            Arena.Player.GetComponent<Rigidbody2D>().position = new Vector2(-3.6f, -1.85f);
            game.Play("10\n");
            string screen = game.Screen("Grass_1");
            Assert.Single(Regex.Matches(screen, "Grass_1_CutPiece:"));
            Assert.Contains("GrassPatch/Grass_1/Blade: sprite 'GrassBlade' part (0, 0, 12, 10) at (-3.6, -2) order", screen);
        }

        [Fact]
        public void ASlashedLanternShakesPushesTheSlasherBackAndSoundsOfStoneWithoutHitStop()
        {
            using Game game = Arena.Quiet();
            GameObject player = Arena.Player;
            player.GetComponent<Rigidbody2D>().position = new Vector2(-1.2f, 2.3f);
            game.Play("1 A\n10\n");
            float start = player.transform.position.x;

            var lanternX = new List<float>();
            var scales = new List<float>();
            string sounds = string.Empty;
            for (int frame = 0; frame < 12; frame++)
            {
                string screen = game.Play(frame == 0 ? "1 J\nscreen\n" : "1\nscreen\n");
                lanternX.Add(EffectsScene.At(screen, "StoneLantern/Visual/Lower:").x);
                scales.Add(Time.timeScale);
                sounds += screen;
            }
            game.Play("20\n");

            Assert.Contains(lanternX, x => x != -3f);
            Assert.Equal(-3f, lanternX.Last());
            // The dash of 1.25, then the lantern's 0.28 back.
            Assert.Equal(start - 1.25f + 0.28f, player.transform.position.x, 2);
            Assert.Contains("StoneImpact", EffectsScene.Sounds(sounds));
            Assert.DoesNotContain("SlashImpact", EffectsScene.Sounds(sounds));
            Assert.Contains("StoneChipsVfx(Clone): sprite 'StoneChips_0'", sounds);
            Assert.All(scales, s => Assert.Equal(1f, s));
        }

        private static float Rotation(string screen)
        {
            Match m = Regex.Match(screen, @"rotated (-?[0-9.]+)");
            return m.Success ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0f;
        }
    }
}
