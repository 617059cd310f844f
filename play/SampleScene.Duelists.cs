// The game scene's other enemy prefabs, as the wave spawner and the bosses expect them: the ghost shooter,
// the swordsman duelist, the miniboss ronin (the swordsman with the boss layer on top) and the shadow
// duelist; and the parts every enemy carries: its health with the scene's hit and death cues and blood, what
// shows its death (dismemberment, slice, shuriken finisher) and its steering (obstacle avoidance). Each
// scores its kill and drops the scene's soul. Built as assets (inside PlayerLoop.Prefab).
using System;
using System.Reflection;
using TopDown.Combat;
using TopDown.Enemies;
using TopDown.Core;
using TopDown.Progression;
using TopDown.Rendering;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        private static LayerMask Mask(int layer) => 1 << layer;

        static partial void DuelistPrefabs(Arena arena)
        {
            arena.GhostPrefab = Ghost(arena);
            arena.SwordsmanPrefab = Swordsman("Swordsman", arena);
            arena.RoninPrefab = Ronin(arena);
            arena.ShadowDuelistPrefab = ShadowDuelist(arena);
        }

        /// <summary>
        /// A ghost that orbits the player and throws shurikens after a glow: its sprite bobs on a child
        /// (the hover visual), which also carries the tell colour and the facing.
        /// </summary>
        private static GameObject Ghost(Arena arena)
        {
            EffectAssets a = arena.Effects;
            GameObject ghost = EnemyRoot("Ghost", out SpriteRenderer sprite);
            ghost.AddComponent<CircleCollider2D>().radius = 0.4f;
            Transform muzzle = SceneData.Child(ghost.transform, "Muzzle", new Vector2(0f, 0.3f)).transform;
            Health(ghost, a).Set("damageFlashRenderer", sprite);
            AvoidObstacles(ghost);
            var shooter = ghost.AddComponent<EnemyGhostShooter>()
                .Set("hoverVisual", sprite.transform)
                .Set("facingRenderer", sprite)
                .Set("tellRenderer", sprite)
                .Set("projectilePrefab", arena.EnemyShurikenPrefab)
                .Set("projectileSpawnPoint", muzzle)
                .Set("projectileHitLayers", Mask(PlayerLayer));
            ghost.AddComponent<OverheadHealthBar>().Set("bodyRenderer", sprite);
            KillRewards(ghost, arena);
            DeathParts(ghost, sprite, a, dismember: true, shooter);
            return ghost;
        }

        /// <summary>
        /// The swordsman duelist: it keeps a slot beside the player and strikes along x through its
        /// animator, whose attack clips open and close the melee hitbox (a child on the EnemyAttack layer,
        /// so the player's parry finds it). The animator sits on the sprite child with the relay of its
        /// events, and that child is the visual the duelist flips. Hits land only while it is vulnerable
        /// (after a parry); other hits are blocked.
        /// </summary>
        private static GameObject Swordsman(string name, Arena arena)
        {
            EffectAssets a = arena.Effects;
            GameObject root = EnemyRoot(name, out SpriteRenderer sprite);
            root.AddComponent<CircleCollider2D>().radius = 0.4f;

            // The blade reaches from 0.1 to 1.7 beside the body (the duelist keeps it attackReach 0.9 to the
            // player's side), so a strike started from the attack range (2) reaches the player.
            var melee = SceneData.Child(root.transform, "MeleeHitbox", new Vector2(0.9f, 0f));
            melee.layer = EnemyAttackLayer;
            var blade = melee.AddComponent<BoxCollider2D>();
            blade.size = new Vector2(1.6f, 0.8f);
            blade.isTrigger = true;
            var meleeAttack = melee.AddComponent<EnemyParryableMeleeAttack>()
                .Set("playerLayers", Mask(PlayerLayer))
                .Set("weaponClashCue", a.WeaponClash);

            var tell = new GameObject(name + "AttackTell");
            tell.AddComponent<SpriteRenderer>().sprite = BlankSprite("AttackTell", 8);

            Health(root, a)
                .Set("requireSwordsmanVulnerableState", true)
                .Set("damageFlashRenderer", sprite);
            AvoidObstacles(root);
            var animator = sprite.gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = RuntimeAnimatorController.Load("Animation/Swordsman.controller.json");
            var duelist = root.AddComponent<EnemySwordsmanDuelist>()
                .Set("meleeAttack", meleeAttack)
                .Set("animator", animator)
                .Set("visualRoot", sprite.transform)
                .Set("vulnerableFlashRenderer", sprite)
                .Set("tellVfxPrefab", tell)
                .Set("spawnTellVfxAutomatically", false)
                .Set("deathCue", a.EnemyDeath)
                .Set("deathVfxPrefab", a.DebrisVfx)
                .Set("vulnerableVfxPrefab", a.TellGlintVfx)
                .Set("blockVfxPrefab", a.ParryVfx);
            meleeAttack.Set("owner", duelist);
            sprite.gameObject.AddComponent<EnemySwordsmanAnimationEvents>().Set("swordsman", duelist);
            root.AddComponent<OverheadHealthBar>().Set("bodyRenderer", sprite);
            KillRewards(root, arena);
            // The duelist moves only while it chases, and a shuriken kills it only while vulnerable, so the
            // finisher holds none of it (disabling it would end the vulnerable state that lets the kill land).
            DeathParts(root, sprite, a, dismember: true);
            return root;
        }

        /// <summary>The miniboss: a swordsman whose boss layer changes phase as its health drops, dash-slashes and shows a boss bar.</summary>
        private static GameObject Ronin(Arena arena)
        {
            GameObject ronin = Swordsman("Ronin", arena);
            var duelist = ronin.GetComponent<EnemySwordsmanDuelist>();
            var boss = ronin.AddComponent<EnemyMinibossRonin>()
                .Set("health", ronin.GetComponent<EnemyHealth>())
                .Set("duelist", duelist)
                .Set("meleeAttack", ronin.GetComponentInChildren<EnemyParryableMeleeAttack>())
                .Set("cachedRigidbody2D", ronin.GetComponent<Rigidbody2D>())
                .Set("visualRenderer", ronin.GetComponentInChildren<SpriteRenderer>())
                .Set("bossBarFont", UiFont)
                .Set("phaseChangeVfxPrefab", arena.Effects.TellGlintVfx)
                .Set("dashTellVfxPrefab", arena.Effects.TellGlintVfx);
            // The sprite shows the phase colour; the hit flash would put the base colour back over it.
            ronin.GetComponent<EnemyHealth>().Set("flashOnHit", false);
            // Its dash moves the body, so a killing shuriken's finisher holds it.
            ronin.GetComponent<ShurikenFinisherDeathEffect>().Set("behavioursToDisable", new MonoBehaviour[] { boss });
            return ronin;
        }

        /// <summary>
        /// The shadow duelist: the player's double. It plays the player's animator data (same parameters;
        /// the attack clips' slash-hitbox events reach it), slashes with an enemy SlashHitbox, throws the
        /// enemies' shuriken, lunges with an unblockable hitbox, parries the player's slashes and
        /// shurikens and dodges. In group mode each duelist registers with the squad coordinator, which
        /// lets one engage while the others wait in a ring.
        /// </summary>
        private static GameObject ShadowDuelist(Arena arena)
        {
            EffectAssets a = arena.Effects;
            SlashHitbox slash = SlashHitboxPrefab("EnemySlashHitbox", EnemyAttackLayer, 1 << PlayerLayer, WeaponClashTeam.Enemy);

            var lunge = new GameObject("UnblockableLungeHitbox") { layer = EnemyAttackLayer };
            lunge.AddComponent<SpriteRenderer>().sprite = BlankSprite("Lunge");
            var lungeBox = lunge.AddComponent<BoxCollider2D>();
            lungeBox.size = new Vector2(1.4f, 1f);
            lungeBox.isTrigger = true;
            var lungeBody = lunge.AddComponent<Rigidbody2D>();
            lungeBody.bodyType = RigidbodyType2D.Kinematic;
            lungeBody.gravityScale = 0f;
            var unblockable = lunge.AddComponent<EnemyUnblockableHitbox>();

            GameObject shadow = KinematicEnemy("ShadowDuelist");
            var body = shadow.GetComponent<Rigidbody2D>();
            var hurtbox = shadow.AddComponent<CapsuleCollider2D>();
            hurtbox.size = new Vector2(0.6f, 0.9f);
            // The body draws with the palette-swap shader, which its palette applier feeds (its hit and
            // vulnerable flashes go through the applier).
            var sprite = shadow.AddComponent<SpriteRenderer>();
            sprite.sprite = BlankSprite("ShadowDuelist");
            sprite.sharedMaterial = new Material(Shader.Find(PaletteSwapShader)) { name = "ShadowDuelistPalette" };
            var animator = shadow.AddComponent<Animator>();
            animator.runtimeAnimatorController = RuntimeAnimatorController.Load("Animation/Player.controller.json");

            // The sprite shows the phase colour; the hit flash would put the base colour back over it.
            var health = Health(shadow, a).Set("flashOnHit", false);
            AvoidObstacles(shadow);
            var afterImage = shadow.AddComponent<SpriteAfterImage>().Set("source", sprite);
            Type specials = typeof(EnemyShadowDuelist).GetNestedType("SpecialAttackKind", BindingFlags.NonPublic);
            var duelist = shadow.AddComponent<EnemyShadowDuelist>()
                .Set("groupModeEnabled", true)
                .Set("bossBarFont", UiFont)
                .Set("health", health)
                .Set("cachedRigidbody2D", body)
                .Set("hurtboxCollider", hurtbox)
                .Set("visualRenderer", sprite)
                .Set("specialAttackAfterImage", afterImage)
                .Set("animator", animator)
                .Set("slashHitboxPrefab", slash)
                .Set("playerLayers", Mask(PlayerLayer))
                .Set("parryableMeleeLayer", Mask(EnemyAttackLayer))
                .Set("incomingProjectileLayers", Mask(PlayerAttackLayer))
                .Set("incomingMeleeLayers", Mask(PlayerAttackLayer))
                .Set("projectilePrefab", arena.EnemyShurikenPrefab)
                .Set("perilousLungeHitboxPrefab", unblockable)
                // Every special: perilous lunge, iaido dash-through, flurry, shuriken volley, evasive volley.
                .Set("enabledSpecials", Enum.ToObject(specials, 0b11111))
                .Set("swingCue", a.SwordSwing)
                .Set("blockStanceCue", a.BlockStance)
                .Set("parryCue", a.Parry)
                .Set("dodgeCue", a.Dodge)
                .Set("shurikenThrowCue", a.ShurikenThrow)
                .Set("dodgeVfxPrefab", a.SmokePuffVfx)
                .Set("parryVfxPrefab", a.ParryVfx)
                .Set("vulnerableVfxPrefab", a.TellGlintVfx)
                .Set("phaseChangeVfxPrefab", a.TellGlintVfx)
                .Set("slashTellVfxPrefab", a.TellGlintVfx)
                .Set("projectileTellVfxPrefab", a.TellGlintVfx)
                .Set("perilousTellVfxPrefab", a.TellGlintVfx)
                .Set("iaidoTellVfxPrefab", a.TellGlintVfx)
                .Set("flurryTellVfxPrefab", a.TellGlintVfx);
            shadow.AddComponent<OverheadHealthBar>().Set("bodyRenderer", sprite);
            KillRewards(shadow, arena);
            DeathParts(shadow, sprite, a, dismember: true, duelist);
            shadow.AddComponent<SpritePaletteSwapApplier>();
            shadow.AddComponent<YSortRenderer2D>().Set("orderOffset", YSortBase);
            return shadow;
        }

        /// <summary>
        /// An enemy's root on the Enemy layer: a kinematic body (it moves itself), with its blank sprite on
        /// a "Visual" child.
        /// </summary>
        private static GameObject EnemyRoot(string name, out SpriteRenderer sprite)
        {
            GameObject go = KinematicEnemy(name);
            GameObject visual = SceneData.Child(go.transform, "Visual");
            sprite = visual.AddComponent<SpriteRenderer>();
            sprite.sprite = BlankSprite(name);
            return go;
        }

        /// <summary>Steering around whatever stands on the Obstacle layer (the mover asks it each step).</summary>
        private static void AvoidObstacles(GameObject enemy) =>
            enemy.AddComponent<EnemyObstacleAvoidance2D>().Set("obstacleLayers", Mask(ObstacleLayer));

        /// <summary>An enemy's health: every enemy that counts hits bleeds and sounds the same.</summary>
        private static EnemyHealth Health(GameObject enemy, EffectAssets a) =>
            enemy.AddComponent<EnemyHealth>()
                .Set("hitCue", a.EnemyHit)
                .Set("deathCue", a.EnemyDeath)
                .Set("bloodOnHit", OneShot(0.5f, false, a.BloodBurstVfx));

        /// <summary>
        /// How an enemy's death shows: the slice that splits its sprite on a killing slash, the finisher that
        /// pushes it back along a killing shuriken's throw (holding the enemy's <paramref name="movers"/>, the
        /// scripts that move its body, so the push isn't walked over), and (for the fighters) the arm lost at
        /// one health and the head on death.
        /// </summary>
        private static void DeathParts(GameObject enemy, SpriteRenderer body, EffectAssets a, bool dismember, params MonoBehaviour[] movers)
        {
            if (dismember)
            {
                enemy.AddComponent<EnemyDismemberment>()
                    .Set("armSprite", BlankSprite("Arm", 8))
                    .Set("headSprite", BlankSprite("Head", 12))
                    .Set("bodyRenderer", body);
            }
            enemy.AddComponent<SamuraiSliceDeathEffect>().Set("targetRenderer", body);
            enemy.AddComponent<ShurikenFinisherDeathEffect>()
                .Set("targetRenderer", body)
                .Set("finisherVfxPrefab", a.SlashImpactVfx)
                .Set("behavioursToDisable", movers);
        }

        /// <summary>What a kill gives: its score and its souls.</summary>
        private static void KillRewards(GameObject enemy, Arena arena)
        {
            enemy.AddComponent<EnemyScoreGiver>();
            enemy.AddComponent<EnemySoulDropper>().Set("soulPrefab", arena.SoulPrefab);
        }
    }
}
