/*
 * Checks sound cues in the quiet arena, where the spawner is off and its enemies are gone, by
 * stepping frames and watching the AudioSources under GameAudio. Onsets compares each source's
 * clip and playing flag with the frame before, so it gets the clips that start during a run of
 * input lines. The first test walks, slashes a still chaser, blocks and kills one, and checks each
 * action's clips. The second plays a test cue again and again to check how far the pool grows and
 * which sounds it cuts.
 */
using System.Collections.Generic;
using System.Linq;
using TopDown.Audio;
using TopDown.Enemies;
using TopDown.Play;
using UnityEngine;
using Xunit;

namespace TopDown.Tests
{
    /// <summary>
    /// Sound in SampleScene (job 24): the cues the scripts play go through GameAudio's pooled sources and show
    /// on the screen while they last.
    /// </summary>
    public class AudioTests
    {
        [Fact]
        public void StepsAlternateAndSwingsHitsAndParriesPlayTheirCues()
        {
            using Game game = Arena.Quiet();
            List<string> walking = Onsets(game, Enumerable.Repeat("1 D", 40));
            // Only the first six onsets are checked for strict alternation; the next line requires
            // every onset in the 40 frames to be a footstep.
            Assert.Equal(new[] { "Footstep_L", "Footstep_R", "Footstep_L", "Footstep_R", "Footstep_L", "Footstep_R" }, walking.Take(6));
            Assert.All(walking, clip => Assert.StartsWith("Footstep_", clip));
            Assert.Contains("GameAudio/SFX_Source: sound 'Footstep_", game.Screen("SFX"));

            game.Play("20\n");
            // It is placed 2.3 to the player's right and kept still, so the slash on the next
            // frame reaches it.
            Arena.Place("Chaser", (Vector2)Arena.Player.transform.position + new Vector2(2.3f, 0f), still: true);
            List<string> slash = Onsets(game, new[] { "1 J" }.Concat(Enumerable.Repeat("1", 5)));
            // The sort always puts SwordSwing first and the rest alphabetically, so the check
            // ignores start order and requires each of the three exactly once.
            Assert.Equal(new[] { "SwordSwing", "EnemyHit", "SlashImpact" }, slash.OrderBy(c => c == "SwordSwing" ? 0 : 1).ThenBy(c => c));

            game.Play("40\n");
            // After 40 frames the slash's sounds have ended, so the block onset below is not mixed
            // with them.
            Assert.Empty(EffectsScene.Sounds(game.Screen("SFX")));
            Assert.Equal(new[] { "BlockStance" }, Onsets(game, new[] { "1 L", "1" }));

            // A kill beside the player: its death, then the soul it drops is pulled in and picked up.
            game.Play("40\n");
            EnemyHealth chaser = Arena.Place("Chaser", (Vector2)Arena.Player.transform.position + new Vector2(1.5f, 0f), still: true);
            chaser.ApplyDamage(chaser.MaxHealth);
            // Distinct keeps the first onset of each clip in order, so repeated soul pickups still
            // count as one SoulCollect after EnemyDeath.
            Assert.Equal(new[] { "EnemyDeath", "SoulCollect" }, Onsets(game, Enumerable.Repeat("1", 60)).Distinct());
            // After all of this the pool has not grown past eight sources.
            Assert.Equal(8, Object.FindAnyObjectByType<GameAudio>().GetComponentsInChildren<AudioSource>().Count(s => s.name == "SFX_Source"));
        }

        [Fact]
        public void ThePoolReusesIdleSourcesGrowsToItsCapThenCutsTheOldestSound()
        {
            using Game game = Arena.Quiet();
            var cue = ScriptableObject.CreateInstance<AudioCue>().Set("clips", new[] { AudioClip.Placeholder("Gong", 1f) });
            var audio = Object.FindAnyObjectByType<GameAudio>();
            int Sources() => audio.GetComponentsInChildren<AudioSource>().Count(s => s.name == "SFX_Source");

            for (int i = 0; i < 5; i++)
            {
                GameAudio.PlaySfx(cue, Vector3.zero);
                // Seventy frames are enough for the gong to end, since sixty are at the end of the
                // test. Each play therefore finds an idle source and reuses it.
                game.Play("70\n");
            }
            Assert.Equal(8, Sources());

            var bell = ScriptableObject.CreateInstance<AudioCue>().Set("clips", new[] { AudioClip.Placeholder("Bell", 1f) });
            for (int i = 0; i < 24; i++) GameAudio.PlaySfx(cue, Vector3.zero);
            for (int i = 0; i < 6; i++) GameAudio.PlaySfx(bell, Vector3.zero);
            // Thirty requests with no frame between them: the pool grows to its cap of 24 and no
            // further.
            Assert.Equal(24, Sources());
            game.Play("1\n");
            string[] sounds = EffectsScene.Sounds(game.Screen("SFX"));
            Assert.Equal(new[] { "Bell", "Gong" }, sounds.Distinct().OrderBy(n => n));
            Assert.Equal(6, sounds.Count(n => n == "Bell"));
            // 24 gongs fill the 24 sources; each of the 6 bells then cuts the oldest gong, leaving
            // 18 gongs and 6 bells, 24 sounds.
            Assert.Equal(24, sounds.Length);
            game.Play("60\n");
            Assert.Equal(string.Empty, game.Screen("SFX"));
        }

        /// <summary>Plays <paramref name="lines"/> a frame at a time; returns each clip as it starts.</summary>
        private static List<string> Onsets(Game game, IEnumerable<string> lines)
        {
            var started = new List<string>();
            // Holds each source's clip and playing flag from the previous frame.
            var playing = new Dictionary<AudioSource, (AudioClip clip, bool on)>();
            foreach (string line in lines)
            {
                game.Play(line + "\n");
                foreach (AudioSource source in Object.FindAnyObjectByType<GameAudio>().GetComponentsInChildren<AudioSource>())
                {
                    // A source counts as started when it plays now but did not play this same clip
                    // last frame. Reuse for a new clip counts, but a restart of the same clip
                    // without a silent frame between is missed.
                    bool was = playing.TryGetValue(source, out (AudioClip clip, bool on) before) && before.on && before.clip == source.clip;
                    if (source.isPlaying && !was) started.Add(source.clip.name);
                    playing[source] = (source.clip, source.isPlaying);
                }
            }
            return started;
        }
    }
}
