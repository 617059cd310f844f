// The game scene's arena: the main camera (following the player through a virtual camera), the play
// area whose bounds clamp the enemies, and the wave spawner with its spawn points and enemy pool.
using System;
using System.Reflection;
using TopDown.Core;
using TopDown.Spawning;
using Unity.Cinemachine;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        /// <summary>The play area's size in world units, centred on the origin where the player starts.</summary>
        private static readonly Vector2 PlayAreaSize = new Vector2(36f, 24f);

        static partial void ArenaObjects(Arena arena)
        {
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.position = new Vector3(0f, 0f, -10f);
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            cameraObject.AddComponent<AudioListener>();
            arena.Camera = camera;

            var follow = new GameObject("CM Follow Camera");
            follow.transform.position = new Vector3(0f, 0f, -10f);
            follow.AddComponent<CinemachineCamera>().Follow = arena.Player.transform;

            // The floor: its collider's bounds are the walkable area (a trigger, so nothing bumps into it).
            var floor = new GameObject("PlayArea");
            var bounds = floor.AddComponent<BoxCollider2D>();
            bounds.size = PlayAreaSize;
            bounds.isTrigger = true;
            floor.AddComponent<PlayAreaBounds>().Set("boundsCollider", bounds);

            var spawnerObject = new GameObject("WaveSpawner");
            Vector2[] points =
            {
                new Vector2(-15f, 9f), new Vector2(0f, 10f), new Vector2(15f, 9f), new Vector2(15f, 0f),
                new Vector2(15f, -9f), new Vector2(0f, -10f), new Vector2(-15f, -9f), new Vector2(-15f, 0f),
            };
            var spawnPoints = new Transform[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                spawnPoints[i] = SceneData.Child(spawnerObject.transform, "SpawnPoint" + (i + 1), points[i]).transform;
            }
            Transform bossPoint = SceneData.Child(spawnerObject.transform, "BossSpawnPoint", new Vector2(0f, 7f)).transform;

            arena.Spawner = spawnerObject.AddComponent<WaveSpawner>()
                .Set("enemyPrefab", arena.ChaserPrefab)
                .Set("enemyPool", EnemyPool(
                    ("Chaser", arena.ChaserPrefab, 1, 3f, 0f, -1),
                    ("Turret", arena.TurretPrefab, 1, 1f, 0.25f, 1),
                    ("Ghost", arena.GhostPrefab, 2, 1.5f, 0.25f, -1),
                    ("Swordsman", arena.SwordsmanPrefab, 3, 1f, 0.25f, 3)))
                .Set("spawnPoints", spawnPoints)
                .Set("playerTransform", arena.Player.transform)
                .Set("gameplayCamera", camera)
                .Set("spawnBlockLayers", (LayerMask)((1 << EnemyLayer) | (1 << ObstacleLayer)))
                .Set("minibossPrefab", arena.RoninPrefab)
                .Set("shadowDuelistPrefab", arena.ShadowDuelistPrefab)
                .Set("bossPrefab", arena.RoninPrefab)
                .Set("bossSpawnPointOverride", bossPoint);
            arena.BossSpawnPoint = bossPoint;
            arena.NormalModeObjects.Add(spawnerObject);
        }

        /// <summary>
        /// WaveSpawner's weighted pool, as its serialized array of entries (id, prefab, unlock stage, base
        /// weight, weight gained each stage, most spawns each stage or -1). An entry whose prefab is not
        /// built is never picked.
        /// </summary>
        private static Array EnemyPool(params (string id, GameObject prefab, int unlock, float weight, float gain, int max)[] entries)
        {
            Type entryType = typeof(WaveSpawner).GetNestedType("EnemySpawnDefinition", BindingFlags.NonPublic);
            Array pool = Array.CreateInstance(entryType, entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                object entry = Activator.CreateInstance(entryType, true)
                    .Set("id", entries[i].id)
                    .Set("prefab", entries[i].prefab)
                    .Set("unlockWave", entries[i].unlock)
                    .Set("baseWeight", entries[i].weight)
                    .Set("weightGainPerWave", entries[i].gain)
                    .Set("maxSpawnsPerWave", entries[i].max);
                pool.SetValue(entry, i);
            }
            return pool;
        }
    }
}
