// The game scene's two modes that the main menu starts (Play sets the Boss Rush request, Tutorial the
// tutorial request): the Boss Rush controller with its hit combo and combo HUD, and the tutorial
// controller with its sparring duelist. Each consumes its request at Start; without one it switches
// itself off and the timed arena runs. Both switch off the arena's own objects (the wave spawner with the
// upgrade cards, the XP bar, the objectives). A death in either mode re-arms its request, so the
// game-over screen's restart (a reload of this scene) starts the same mode again.
using TopDown.Core;
using TopDown.Enemies;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        static partial void Modes(Arena arena)
        {
            // The bosses in turn: the miniboss ronin, then the shadow duelist (a boss bar each). The hit
            // combo sits beside the controller, as its fallback lookup expects.
            var bossRush = new GameObject("Boss Rush");
            var hitCombo = bossRush.AddComponent<BossRushHitCombo>()
                .Set("soulPrefab", arena.SoulPrefab)
                .Set("rewardCue", arena.Effects.SoulCollect);
            bossRush.AddComponent<BossRushController>()
                .Set("playerHealth", arena.PlayerHealth)
                .Set("normalModeObjects", arena.NormalModeObjects.ToArray())
                .Set("hitCombo", hitCombo)
                .Set("bossPrefabs", new[] { arena.RoninPrefab, arena.ShadowDuelistPrefab })
                .Set("bossSpawnPoint", arena.BossSpawnPoint)
                .Set("font", UiFont);

            // Its outline gradient is the one the script starts with, as the scene holds it.
            new GameObject("Boss Rush Combo HUD").AddComponent<BossRushComboHud>()
                .Set("hitCombo", hitCombo)
                .Set("font", UiFont);

            // The sparring partner: the shadow duelist (with the scene's effects) without its boss bar (the
            // controller makes its copy scripted and immortal), facing the player's start from the boss spawn point.
            GameObject tutorialDuelist = PlayerLoop.Prefab(() =>
            {
                GameObject duelist = Object.Instantiate(arena.ShadowDuelistPrefab);
                duelist.name = "TutorialDuelist";
                duelist.GetComponent<EnemyShadowDuelist>().Set("createRuntimeBossBar", false);
                return duelist;
            });
            new GameObject("Tutorial").AddComponent<TutorialController>()
                .Set("playerHealth", arena.PlayerHealth)
                .Set("normalModeObjects", arena.NormalModeObjects.ToArray())
                .Set("duelistPrefab", tutorialDuelist)
                .Set("duelistSpawnPoint", arena.BossSpawnPoint)
                .Set("font", UiFont);
        }
    }
}
