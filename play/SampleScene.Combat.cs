// The game scene's combat prefabs: the player's slash hitbox and shuriken, and the enemies' shuriken.
// Built as assets (inside PlayerLoop.Prefab), with the scene's impact VFX and cues.
using TopDown.Combat;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        static partial void CombatPrefabs(Arena arena)
        {
            EffectAssets a = arena.Effects;
            arena.PlayerSlashPrefab = SlashHitboxPrefab("PlayerSlashHitbox", PlayerAttackLayer, 1 << EnemyLayer, WeaponClashTeam.Player)
                .Set("impactVfxPrefab", a.SlashImpactVfx)
                .Set("impactCue", a.SlashImpact)
                .Set("weaponClashCue", a.WeaponClash);
            arena.PlayerShurikenPrefab = ShurikenPrefab("PlayerShuriken", PlayerAttackLayer, 1 << EnemyLayer, a);
            arena.EnemyShurikenPrefab = ShurikenPrefab("EnemyShuriken", EnemyProjectileLayer, 1 << PlayerLayer, a);
        }

        /// <summary>
        /// A slash hitbox: a trigger box (its +x is the swing's direction) on a kinematic body, off until
        /// its owner opens the window; the blank sprite stands for the slash art.
        /// </summary>
        private static SlashHitbox SlashHitboxPrefab(string name, int layer, int hitLayers, WeaponClashTeam team)
        {
            var go = new GameObject(name) { layer = layer };
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite("Slash");
            var box = go.AddComponent<BoxCollider2D>();
            box.size = new Vector2(1.1f, 1.4f);
            box.isTrigger = true;
            var body = go.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.gravityScale = 0f;
            return go.AddComponent<SlashHitbox>()
                .Set("enemyLayers", (LayerMask)hitLayers)
                .Set("defaultClashTeam", team);
        }

        /// <summary>A shuriken: a small trigger circle on a body without gravity; Launch gives it its speed and targets.</summary>
        private static ShurikenProjectile ShurikenPrefab(string name, int layer, int hitLayers, EffectAssets a)
        {
            var go = new GameObject(name) { layer = layer };
            go.AddComponent<SpriteRenderer>().sprite = BlankSprite("Shuriken", 8);
            var circle = go.AddComponent<CircleCollider2D>();
            circle.radius = 0.18f;
            circle.isTrigger = true;
            var body = go.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.freezeRotation = true;
            return go.AddComponent<ShurikenProjectile>()
                .Set("hittableLayers", (LayerMask)hitLayers)
                .Set("impactVfxPrefab", a.ShurikenSparkVfx)
                .Set("impactCue", a.ShurikenImpact);
        }
    }
}
