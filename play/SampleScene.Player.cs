// The game scene's player: body, hurtbox, sprite, animator and the scripts of its actions, with their cues
// and effects, wired as the scene file holds them. Its input references point at the project-wide actions
// (InputSystem.actions), so rebinds saved by the settings panel reach gameplay.
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Core;
using TopDown.Progression;
using TopDown.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        /// <summary>
        /// Builds the player and stores it on the arena. RunHud and Modes read arena.Player and
        /// arena.PlayerHealth, so this has to run before them or they would get null.
        /// </summary>
        static partial void Player(Arena arena)
        {
            // Enemies find the player through masks built from PlayerLayer, such as the chaser's
            // playerLayers and the turret's projectileHitLayers, so this layer must stay in step
            // with those masks.
            var player = new GameObject("Player") { tag = "Player", layer = PlayerLayer };
            player.transform.position = Vector3.zero;

            // The body type is left at its default, unlike the enemies' kinematic bodies. Gravity
            // is off for the top-down view, and rotation is frozen so collisions cannot spin the
            // sprite.
            var body = player.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.freezeRotation = true;
            // This circle is also handed to the dodge roll as its hurtboxCollider, so it serves as
            // both the body's collider and the hurtbox.
            var hurtbox = player.AddComponent<CircleCollider2D>();
            hurtbox.radius = 0.35f;
            var sprite = player.AddComponent<SpriteRenderer>();
            sprite.sprite = BlankSprite("Player");
            player.AddComponent<Animator>().runtimeAnimatorController = RuntimeAnimatorController.Load("Animation/Player.controller.json");

            // Where thrown shurikens leave the hand, and the aim marks (shown only while the right stick aims).
            Transform hand = SceneData.Child(player.transform, "ShurikenSpawn", new Vector2(0f, 0.1f)).transform;
            GameObject crosshair = SceneData.Child(player.transform, "Crosshair");
            crosshair.AddComponent<SpriteRenderer>().sprite = BlankSprite("Crosshair", 8);
            // World-space points are used because the guide is a child of the moving player; local
            // points would carry the player's transform.
            var aimLine = SceneData.Child(player.transform, "AimGuide").AddComponent<LineRenderer>();
            aimLine.useWorldSpace = true;

            // This mask has only the enemy layer's bit set: layer n becomes 1 << n. It is reused
            // for shuriken hits, slash hitboxes, deflected projectiles and counters.
            int enemies = 1 << EnemyLayer;

            EffectAssets a = arena.Effects;
            var controller = player.AddComponent<PlayerController>()
                .Set("moveAction", ActionReference("Player/Move"))
                .Set("runAction", ActionReference("Player/Sprint"));
            // One gate instance is passed to combat, dodge, parry and health, so they all share
            // the same action state.
            var gate = player.AddComponent<PlayerActionGate>();
            var combat = player.AddComponent<PlayerCombat>()
                .Set("slashAction", ActionReference("Player/Slash"))
                .Set("shurikenAction", ActionReference("Player/Shuriken"))
                .Set("aimAction", ActionReference("Player/Aim"))
                .Set("actionGate", gate)
                .Set("shurikenPrefab", arena.PlayerShurikenPrefab)
                .Set("shurikenSpawnPoint", hand)
                .Set("shurikenHitLayers", (LayerMask)enemies)
                .Set("crosshairTransform", crosshair.transform)
                .Set("aimGuideLine", aimLine)
                .Set("shurikenThrowCue", a.ShurikenThrow);
            // The animation controller reads its speed from the rigidbody's velocity, not from
            // input.
            var animation = player.AddComponent<PlayerAnimationController>()
                .Set("playerCombat", combat)
                .Set("velocitySource", body);
            // The attack clips carry AnimationEvent_SpawnAttackDust beside the hitbox event, so the
            // dust is driven by the event and not spawned a second time with the hitbox.
            player.AddComponent<PlayerAttackAnimationEvents>()
                .Set("playerCombat", combat)
                .Set("slashHitboxPrefab", arena.PlayerSlashPrefab)
                .Set("enemyLayers", (LayerMask)enemies)
                .Set("autoSpawnDustOnSlash", false)
                .Set("swordSwingCue", a.SwordSwing)
                .Set("attackDust", OneShot(0f, true, a.AttackDustVfx));
            var dodge = player.AddComponent<PlayerDodgeRoll>()
                .Set("dodgeAction", ActionReference("Player/Dodge"))
                .Set("actionGate", gate)
                .Set("hurtboxCollider", hurtbox)
                .Set("dodgeCue", a.Dodge);
            // Parry watches two enemy layers: projectiles on EnemyProjectileLayer and melee
            // attacks on EnemyAttackLayer. Projectiles it deflects are retargeted to the enemy
            // mask.
            var parry = player.AddComponent<PlayerParry>()
                .Set("parryAction", ActionReference("Player/Parry"))
                .Set("actionGate", gate)
                .Set("projectileLayers", (LayerMask)(1 << EnemyProjectileLayer))
                .Set("meleeAttackLayers", (LayerMask)(1 << EnemyAttackLayer))
                .Set("deflectedProjectileHitLayers", (LayerMask)enemies)
                .Set("parryVfxPrefab", a.ParryVfx)
                .Set("blockStanceCue", a.BlockStance)
                .Set("parryCue", a.Parry);
            // Health is added here without settings because the dodge counter needs a reference to
            // it. It is configured further down, once the counter exists to be passed back.
            var health = player.AddComponent<OneHitHealth>();
            var counter = player.AddComponent<PlayerDodgeCounter>()
                .Set("dodgeRoll", dodge)
                .Set("health", health)
                .Set("playerController", controller)
                .Set("animationController", animation)
                .Set("playerParry", parry)
                .Set("body", body)
                .Set("enemyLayers", (LayerMask)enemies)
                .Set("incomingAttackLayers", (LayerMask)(1 << EnemyAttackLayer))
                .Set("counterCue", a.Counter)
                .Set("counterStrikeCue", a.CounterStrike)
                .Set("counterDust", OneShot(0f, true, a.AttackDustVfx));
            // This fills in the health added above, which completes the two-way link with the
            // counter. maxLives is not set, so the script's own default applies; the turret, by
            // contrast, sets 6.
            health
                .Set("hitMode", OneHitHealth.HitMode.Lives)
                .Set("damageFlashRenderer", sprite)
                .Set("actionGate", gate)
                .Set("dodgeCounter", counter)
                .Set("hitCue", a.PlayerHit)
                .Set("deathCue", a.PlayerDeath)
                .Set("bloodOnHit", OneShot(0.5f, false, a.BloodBurstVfx));
            // The death handler is given the movement, combat, parry, dodge and animation scripts,
            // plus the body and sprite, all from this same object.
            player.AddComponent<PlayerDeathHandler>()
                .Set("health", health)
                .Set("playerController", controller)
                .Set("playerCombat", combat)
                .Set("playerParry", parry)
                .Set("playerDodgeRoll", dodge)
                .Set("animationController", animation)
                .Set("velocitySource", body)
                .Set("visualRenderer", sprite);
            // Upgrades hold references to the scripts they can change. UpgradeRewardController in
            // RunHud finds this component with GetComponent on the player root.
            player.AddComponent<PlayerUpgrades>()
                .Set("health", health)
                .Set("controller", controller)
                .Set("parry", parry)
                .Set("dodgeRoll", dodge)
                .Set("dodgeCounter", counter);
            // This has no settings. ExperienceBarHud and UpgradeRewardController fetch it from the
            // player root with GetComponent.
            player.AddComponent<PlayerExperience>();
            player.AddComponent<FootstepAudio>().Set("footstepCue", a.Footstep);
            // The lives HUD reads the same OneHitHealth that GameOverController and the mode
            // controllers receive through arena.PlayerHealth.
            player.AddComponent<PlayerLivesHud>()
                .Set("health", health)
                .Set("font", UiFont);
            // Sorted with the characters and props, outlined where a prop hides it, with its shadow.
            player.AddComponent<YSortRenderer2D>().Set("orderOffset", YSortBase);
            player.AddComponent<OccludedOutline>();
            player.AddComponent<SpriteShadow2D>();

            // Both values are published only after the health is fully configured, so any builder
            // that reads them later gets the wired player.
            arena.Player = player;
            arena.PlayerHealth = health;
        }

        /// <summary>A reference to one of the project-wide actions (the asset's "Map/Action").</summary>
        private static InputActionReference ActionReference(string path) =>
            InputActionReference.Create(InputSystem.actions.FindAction(path, true));
    }
}
