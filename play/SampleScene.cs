// The game scene, `SampleScene`, built in code as its scene file and prefabs would hold it: objects are
// made, their serialized fields set, then the scene wakes them all.
using System.Collections.Generic;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Progression;
using TopDown.Spawning;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        // The project's layers (its tag manager).
        public const int PlayerLayer = 3;
        public const int EnemyLayer = 6;
        public const int ObstacleLayer = 7;
        public const int PlayerAttackLayer = 8;
        public const int EnemyAttackLayer = 9;
        public const int EnemyProjectileLayer = 10;

        /// <summary>What the parts of the game scene hand one another.</summary>
        public sealed class Arena
        {
            public GameObject Player;
            public OneHitHealth PlayerHealth;
            public Camera Camera;
            public WaveSpawner Spawner;
            public Transform BossSpawnPoint;
            public SlashHitbox PlayerSlashPrefab;
            public ShurikenProjectile PlayerShurikenPrefab;
            public ShurikenProjectile EnemyShurikenPrefab;
            public EffectAssets Effects;
            public SoulPickup SoulPrefab;
            public GameObject ChaserPrefab;
            public GameObject TurretPrefab;
            public GameObject GhostPrefab;
            public GameObject SwordsmanPrefab;
            public GameObject RoninPrefab;
            public GameObject ShadowDuelistPrefab;
            /// <summary>
            /// Readonly and created with the arena, so every part that gets the arena adds to this
            /// same list rather than replacing it.
            /// </summary>
            public readonly List<GameObject> NormalModeObjects = new List<GameObject>();
        }

        /// <summary>
        /// Gives each layer number above its name. SampleScene runs this before it builds any
        /// object.
        /// </summary>
        private static void DefineLayers()
        {
            LayerMask.DefineLayer(PlayerLayer, "Player");
            LayerMask.DefineLayer(EnemyLayer, "Enemy");
            LayerMask.DefineLayer(ObstacleLayer, "Obstacle");
            LayerMask.DefineLayer(PlayerAttackLayer, "PlayerAttack");
            LayerMask.DefineLayer(EnemyAttackLayer, "EnemyAttack");
            LayerMask.DefineLayer(EnemyProjectileLayer, "EnemyProjectile");
        }

        /// <summary>
        /// Registered under "SampleScene" by Register. The prefab parts run inside
        /// PlayerLoop.Prefab, then the scene parts run in the order below, and every part is handed
        /// the same arena.
        /// </summary>
        private static void SampleScene()
        {
            DefineLayers();
            var arena = new Arena();
            // The lambda fills the arena's prefab fields and returns the arena itself.
            PlayerLoop.Prefab(() =>
            {
                arena.Effects = EffectPrefabs();
                // Takes arena.Effects, so the effect prefabs must be built on the line before.
                arena.SoulPrefab = SoulPrefab(arena.Effects);
                CombatPrefabs(arena);
                EnemyPrefabs(arena);
                DuelistPrefabs(arena);
                return arena;
            });
            Player(arena);
            ArenaObjects(arena);
            Objectives(arena);
            RunHud(arena);
            Effects(arena);
            Modes(arena);
        }

        /// <summary>A blank sprite (art): a readable blank texture, one unit wide.</summary>
        public static Sprite BlankSprite(string name, int pixels = 32)
        {
            // Pixels per unit equals the texture's side, so the sprite is one unit square at any
            // size. With the default 32, it is a 32×32 texture at 32 pixels per unit. The pivot is
            // its center, and the texture has no mipmaps.
            var sprite = Sprite.Create(new Texture2D(pixels, pixels, TextureFormat.RGBA32, false), new Rect(0, 0, pixels, pixels), new Vector2(0.5f, 0.5f), pixels);
            // Every blank sprite looks alike, so the given name is what tells them apart.
            sprite.name = name;
            return sprite;
        }

        // Each part is built in its own file.
        static partial void CombatPrefabs(Arena arena);
        /// <summary>
        /// Like the declaration above, each of these is a void partial method. A call to one that
        /// has no body in any part of the class is dropped.
        /// </summary>
        static partial void EnemyPrefabs(Arena arena);
        static partial void DuelistPrefabs(Arena arena);
        static partial void Player(Arena arena);
        static partial void ArenaObjects(Arena arena);
        static partial void Objectives(Arena arena);
        static partial void RunHud(Arena arena);
        static partial void Modes(Arena arena);
        static partial void Effects(Arena arena);
    }
}
