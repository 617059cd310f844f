// The game scene's first enemy prefabs: the chaser, which runs at the player and hurts on contact (with the
// health bar over its head), and the turret, which turns to the player and shoots shurikens after a tell
// (no bar: it would turn with the turret). Each scores its kill and drops a soul (the soul prefab is set
// by the run's part), and shows its death as every enemy does (SampleScene.Duelists.cs); the chaser also
// steers around obstacles. Built as assets (inside PlayerLoop.Prefab).
using TopDown.Enemies;
using TopDown.Progression;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        static partial void EnemyPrefabs(Arena arena)
        {
            GameObject chaser = EnemyBody("Chaser");
            chaser.AddComponent<CircleCollider2D>().radius = 0.4f;
            AvoidObstacles(chaser);
            chaser.AddComponent<EnemySimpleChase>().Set("playerLayers", (LayerMask)(1 << PlayerLayer));
            chaser.AddComponent<EnemyHealth>();
            chaser.AddComponent<OverheadHealthBar>();
            chaser.AddComponent<EnemyScoreGiver>();
            chaser.AddComponent<EnemySoulDropper>();
            DeathParts(chaser, chaser.GetComponent<SpriteRenderer>(), dismember: true);
            arena.ChaserPrefab = chaser;

            GameObject turret = EnemyBody("Turret");
            turret.AddComponent<BoxCollider2D>().size = new Vector2(0.9f, 0.9f);
            Transform muzzle = SceneData.Child(turret.transform, "Muzzle", new Vector2(0.5f, 0f)).transform;
            turret.AddComponent<EnemyHealth>();
            turret.AddComponent<EnemyTurretShooter>()
                .Set("projectilePrefab", arena.EnemyShurikenPrefab)
                .Set("projectileSpawnPoint", muzzle)
                .Set("projectileHitLayers", (LayerMask)(1 << PlayerLayer));
            turret.AddComponent<EnemyScoreGiver>();
            turret.AddComponent<EnemySoulDropper>();
            DeathParts(turret, turret.GetComponent<SpriteRenderer>(), dismember: false);
            arena.TurretPrefab = turret;
        }

        /// <summary>An enemy's root on the Enemy layer: a kinematic body (it moves itself) and a blank sprite.</summary>
        private static GameObject EnemyBody(string name)
        {
            var go = new GameObject(name) { layer = EnemyLayer };
            var body = go.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.gravityScale = 0f;
            body.freezeRotation = true;
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite(name);
            return go;
        }
    }
}
