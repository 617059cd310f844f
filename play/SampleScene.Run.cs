// The game scene's run: the score tracker and its HUDs (score, combo, souls and crystals, the XP bar), the
// soul pickup that killed enemies drop, the upgrade cards offered on a level-up, the game-over screen with
// its high-score board, and the pause menu. The HUDs and screens build their own canvases at runtime; the
// scene holds only the scripts and their references.
using TopDown.Progression;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        static partial void RunHud(Arena arena)
        {
            new GameObject("ScoreTracker").AddComponent<ScoreTracker>();

            var hud = new GameObject("Run HUD");
            hud.AddComponent<ScoreHud>().Set("font", UiFont);
            hud.AddComponent<ComboHud>().Set("font", UiFont);
            hud.AddComponent<MetaCurrencyHud>().Set("font", UiFont);

            // The XP bar belongs to the timed arena: Boss Rush and the tutorial switch it off.
            var experienceBar = new GameObject("Experience Bar");
            experienceBar.AddComponent<ExperienceBarHud>()
                .Set("experience", arena.Player.GetComponent<PlayerExperience>())
                .Set("font", UiFont);
            arena.NormalModeObjects.Add(experienceBar);

            // On the wave spawner's object, as the script suggests: it lives and is switched off with the
            // arena. Its card pool is left empty, so the script's built-in pool is used.
            arena.Spawner.gameObject.AddComponent<UpgradeRewardController>()
                .Set("waveSpawner", arena.Spawner)
                .Set("playerUpgrades", arena.Player.GetComponent<PlayerUpgrades>())
                .Set("playerHealth", arena.PlayerHealth)
                .Set("playerExperience", arena.Player.GetComponent<PlayerExperience>())
                .Set("font", UiFont);

            new GameObject("Game Over").AddComponent<GameOverController>()
                .Set("playerHealth", arena.PlayerHealth)
                .Set("font", UiFont);

            new GameObject("Pause Menu").AddComponent<PauseMenuController>().Set("font", UiFont);
        }

        /// <summary>
        /// The soul pickup: a root that moves (popped out, then pulled to the player) and a child sprite
        /// that bobs. Collected by distance, so it needs no collider. An asset, built before the enemies
        /// that drop it.
        /// </summary>
        private static SoulPickup SoulPrefab(EffectAssets a)
        {
            var soul = new GameObject("Soul");
            SceneData.Child(soul.transform, "Visual").AddComponent<SpriteRenderer>().sprite = BlankSprite("Soul", 8);
            return soul.AddComponent<SoulPickup>()
                .Set("collectCue", a.SoulCollect)
                .Set("collectVfxPrefab", a.SoulCollectVfx);
        }
    }
}
