// The game scene's chaser and turret prefabs: the chaser, which runs at the player and hurts on contact (with
// the health bar over its head), and the turret, which turns to the player and shoots shurikens after a tell
// (no bar: it would turn with the turret). The turret's health is the OneHitHealth its script links, in
// lives, so it takes several hits and its own destruction feedback plays. Each scores its kill, drops souls
// and shows its death as every enemy does (SampleScene.Duelists.cs); the chaser also steers around
// obstacles. Both sort with the player. Built as assets (inside PlayerLoop.Prefab).
using TopDown.Core;
using TopDown.Enemies;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        static partial void EnemyPrefabs(Arena arena)
        {
            EffectAssets a = arena.Effects;
            GameObject chaser = EnemyBody("Chaser");
            chaser.AddComponent<CircleCollider2D>().radius = 0.4f;
            AvoidObstacles(chaser);
            var chase = chaser.AddComponent<EnemySimpleChase>().Set("playerLayers", (LayerMask)(1 << PlayerLayer));
            Health(chaser, a);
            chaser.AddComponent<OverheadHealthBar>();
            KillRewards(chaser, arena);
            DeathParts(chaser, chaser.GetComponent<SpriteRenderer>(), a, dismember: true, chase);
            chaser.AddComponent<YSortRenderer2D>().Set("orderOffset", YSortBase);
            arena.ChaserPrefab = chaser;

            GameObject turret = EnemyBody("Turret");
            turret.AddComponent<BoxCollider2D>().size = new Vector2(0.9f, 0.9f);
            Transform muzzle = SceneData.Child(turret.transform, "Muzzle", new Vector2(0.5f, 0f)).transform;
            // Six lives, as many hits as an enemy's health; no blood, and destroyed when broken, so the spawner
            // frees its place.
            turret.AddComponent<OneHitHealth>()
                .Set("hitMode", OneHitHealth.HitMode.Lives)
                .Set("maxLives", 6)
                .Set("deathBehaviour", OneHitHealth.DeathBehaviour.Destroy)
                .Set("damageFlashRenderer", turret.GetComponent<SpriteRenderer>())
                .Set("hitCue", a.EnemyHit)
                .Set("spawnGroundBloodOnHit", false)
                .Set("spawnGroundBloodOnDeath", false);
            turret.AddComponent<EnemyTurretShooter>()
                .Set("projectilePrefab", arena.EnemyShurikenPrefab)
                .Set("projectileSpawnPoint", muzzle)
                .Set("projectileHitLayers", (LayerMask)(1 << PlayerLayer))
                .Set("tellVfxPrefab", a.TellGlintVfx)
                .Set("deathVfxPrefab", a.DebrisVfx)
                .Set("deathCue", a.TurretDeath);
            KillRewards(turret, arena);
            DeathParts(turret, turret.GetComponent<SpriteRenderer>(), a, dismember: false);
            turret.AddComponent<YSortRenderer2D>().Set("orderOffset", YSortBase);
            arena.TurretPrefab = turret;
        }

        /// <summary>An enemy's root on the Enemy layer: a kinematic body (it moves itself) and a blank sprite.</summary>
        private static GameObject EnemyBody(string name)
        {
            GameObject go = KinematicEnemy(name);
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite(name);
            return go;
        }

        /// <summary>An enemy's root on the Enemy layer, with the kinematic body it moves itself by.</summary>
        private static GameObject KinematicEnemy(string name)
        {
            var go = new GameObject(name) { layer = EnemyLayer };
            var body = go.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.gravityScale = 0f;
            body.freezeRotation = true;
            return go;
        }
    }
}
