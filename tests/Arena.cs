using System.Linq;
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.Spawning;
using UnityEngine;

namespace TopDown.Tests
{
    /// <summary>What the game-scene tests share: SampleScene from the start, the player, enemies from the scene's prefabs.</summary>
    internal static class Arena
    {
        /// <summary>SampleScene with the spawner off and its first enemies gone.</summary>
        public static Game Quiet(string prefsJson = null, int seed = 1)
        {
            var game = new Game("SampleScene", prefsJson, seed);
            game.Play("1\n");
            Object.FindAnyObjectByType<WaveSpawner>().enabled = false;
            foreach (EnemyScoreGiver enemy in Object.FindObjectsByType<EnemyScoreGiver>(FindObjectsSortMode.None)) Object.Destroy(enemy.gameObject);
            game.Play("1\n");
            return game;
        }

        public static GameObject Player => GameObject.FindGameObjectWithTag("Player");

        /// <summary>Whether <paramref name="animator"/> is in its base layer's state <paramref name="state"/>.</summary>
        public static bool Plays(Animator animator, string state) =>
            animator.GetCurrentAnimatorStateInfo(0).fullPathHash == Animator.StringToHash("Base Layer." + state);

        /// <summary>A copy of the scene's enemy prefab <paramref name="name"/> at <paramref name="at"/>; a still one does not move by itself.</summary>
        public static EnemyHealth Place(string name, Vector2 at, bool still = false) => Place<EnemyHealth>(name, at, still);

        /// <summary>The same, for an enemy without an EnemyHealth (the turret): its <typeparamref name="T"/>.</summary>
        public static T Place<T>(string name, Vector2 at, bool still = false) where T : Component
        {
            T prefab = Resources.FindObjectsOfTypeAll<T>().First(h => h.name == name);
            T enemy = Object.Instantiate(prefab, at, Quaternion.identity);
            if (still && enemy.TryGetComponent(out EnemySimpleChase chase)) chase.enabled = false;
            return enemy;
        }
    }
}
