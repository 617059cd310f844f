// The game scene's feedback, effects, environment, audio and debug tools, as the scene file and the
// effect prefabs hold them: hit-stop and camera shake (with its per-action entries), the audio manager and
// the cues the scripts play, the VFX prefabs they spawn, a patch of cuttable grass, a slashable stone
// lantern with a flickering light, a shaft of god rays with its zone and the debug overlay and pause. The
// cues and VFX are assets, built before the player and the prefabs that name them. The project's shaders
// are not read, so what three of them do to the sprites they draw is said here (Shader.DefineSpriteLook).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Core;
using TopDown.DebugTools;
using TopDown.Environment;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        // The project's shaders that the scripts ask for by name.
        private const string StencilWriteShader = "TopDown/SpriteStencilWrite";
        private const string OccludedOutlineShader = "TopDown/SpriteOccludedOutline";
        private const string PaletteSwapShader = "TopDown/SpritePaletteSwap";
        private const string GodRayShader = "God Rays 2D/PixelShaderURP";

        /// <summary>Y-sorted sprites, characters and props alike, sort around this order (the outline sits above them all).</summary>
        private const int YSortBase = 10000;

        // Where the scene's set pieces stand (the player starts at the origin).
        private static readonly Vector2 GrassPatchCentre = new Vector2(-3f, -2f);
        private static readonly Vector2 LanternPosition = new Vector2(-3f, 2f);
        private static readonly Vector2 GodRayZoneCentre = new Vector2(4f, 3f);
        private static readonly Vector2 GodRayZoneSize = new Vector2(4f, 3f);

        /// <summary>The sounds and effect prefabs of the scene.</summary>
        public sealed class EffectAssets
        {
            public AudioCue Footstep, SwordSwing, SlashImpact, WeaponClash, ShurikenThrow, ShurikenImpact, Dodge,
                BlockStance, Parry, Counter, CounterStrike, PlayerHit, PlayerDeath, EnemyHit, EnemyDeath, TurretDeath,
                SoulCollect, LanternImpact;

            public GameObject SlashImpactVfx, AttackDustVfx, BloodBurstVfx, ParryVfx, ShurikenSparkVfx, LanternChipsVfx,
                DebrisVfx, SoulCollectVfx, TellGlintVfx, SmokePuffVfx;
        }

        static partial void Effects(Arena arena)
        {
            DefineShaderLooks();
            CombatFeedback(arena);
            var audio = new GameObject("GameAudio");
            audio.AddComponent<GameAudio>();

            Grass();
            Lantern(arena.Effects);
            GodRays();

            var debug = new GameObject("DebugTools");
            debug.AddComponent<CombatDebugOverlay>();
            debug.AddComponent<DebugPauseController>();
        }

        // ---- hit-stop, camera shake, screen flash, slow motion ----

        /// <summary>
        /// The feedback listener: an impulse source shakes the camera; the main camera is the target of the
        /// fallback shake. Its entries hold every action (as "Populate All Actions" fills them), tuned: a turret's
        /// destruction holds time longer than the turret asks, and a shuriken hit neither stops time nor shakes.
        /// </summary>
        private static void CombatFeedback(Arena arena)
        {
            var go = new GameObject("CombatFeedback");
            var impulse = go.AddComponent<CinemachineImpulseSource>();
            var entries = new List<ShakeEntry>();
            foreach (ShakeAction action in System.Enum.GetValues(typeof(ShakeAction)))
            {
                var entry = new ShakeEntry { action = action, enabled = true };
                if (action == ShakeAction.TurretDestroyed) entry.hitStopDurationOverride = 0.08f;
                if (action == ShakeAction.EnemyShurikenHit) entry.enabled = false;
                entries.Add(entry);
            }
            go.AddComponent<HitStopAndCameraShake2D>()
                .Set("cameraTarget", arena.Camera.transform)
                .Set("impulseSource", impulse)
                .Set("shakeEntries", entries);
        }

        // ---- sounds ----

        private static void Cues(EffectAssets a)
        {
            a.Footstep = Cue("Footstep", ("Footstep_L", 0.18f), ("Footstep_R", 0.18f));
            a.SwordSwing = Cue("SwordSwing", ("SwordSwing", 0.25f));
            a.SlashImpact = Cue("SlashImpact", ("SlashImpact", 0.3f));
            a.WeaponClash = Cue("WeaponClash", ("WeaponClash", 0.4f));
            a.ShurikenThrow = Cue("ShurikenThrow", ("ShurikenThrow", 0.2f));
            a.ShurikenImpact = Cue("ShurikenImpact", ("ShurikenImpact", 0.2f));
            a.Dodge = Cue("Dodge", ("DodgeRoll", 0.3f));
            a.BlockStance = Cue("BlockStance", ("BlockStance", 0.2f));
            a.Parry = Cue("Parry", ("Parry", 0.5f));
            a.Counter = Cue("Counter", ("Counter", 0.4f));
            a.CounterStrike = Cue("CounterStrike", ("CounterStrike", 0.25f));
            a.PlayerHit = Cue("PlayerHit", ("PlayerHit", 0.4f));
            a.PlayerDeath = Cue("PlayerDeath", ("PlayerDeath", 1f));
            a.EnemyHit = Cue("EnemyHit", ("EnemyHit", 0.3f));
            a.EnemyDeath = Cue("EnemyDeath", ("EnemyDeath", 0.6f));
            a.TurretDeath = Cue("TurretDeath", ("TurretDeath", 0.8f));
            a.SoulCollect = Cue("SoulCollect", ("SoulCollect", 0.3f));
            a.LanternImpact = Cue("StoneImpact", ("StoneImpact", 0.35f));
        }

        /// <summary>An AudioCue asset with placeholder clips, at the scripts' default volume and pitch.</summary>
        private static AudioCue Cue(string name, params (string clip, float seconds)[] clips)
        {
            var cue = ScriptableObject.CreateInstance<AudioCue>();
            cue.name = name;
            return cue.Set("clips", clips.Select(c => AudioClip.Placeholder(c.clip, c.seconds)).ToArray());
        }

        // ---- effect prefabs ----

        private static EffectAssets EffectPrefabs()
        {
            var assets = new EffectAssets
            {
                SlashImpactVfx = SheetVfx("SlashImpactVfx", "SlashImpact", 4, 16f),
                AttackDustVfx = SheetVfx("AttackDustVfx", "Dust", 5, 20f, pooled: true),
                BloodBurstVfx = ParticleVfx("BloodBurstVfx"),
                ParryVfx = SheetVfx("ParryVfx", "ParrySpark", 3, 16f),
                ShurikenSparkVfx = SheetVfx("ShurikenSparkVfx", "Spark", 3, 20f),
                LanternChipsVfx = SheetVfx("StoneChipsVfx", "StoneChips", 4, 16f),
                DebrisVfx = ParticleVfx("DebrisVfx"),
                SoulCollectVfx = SheetVfx("SoulCollectVfx", "SoulSpark", 4, 16f),
                TellGlintVfx = SheetVfx("TellGlintVfx", "TellGlint", 2, 12f, loop: true),
                SmokePuffVfx = SheetVfx("SmokePuffVfx", "SmokePuff", 4, 16f),
            };
            Cues(assets);
            return assets;
        }

        /// <summary>
        /// A sprite-sheet effect: it steps through its frames and ends itself (back to the pool when pooled); a
        /// looping one (a tell's glint) lasts as long as whoever spawns it says.
        /// </summary>
        private static GameObject SheetVfx(string name, string frameName, int frameCount, float fps, bool pooled = false, bool loop = false)
        {
            var go = new GameObject(name);
            go.AddComponent<SpriteRenderer>().sortingOrder = YSortBase + 5000;
            var frames = new Sprite[frameCount];
            for (int i = 0; i < frameCount; i++) frames[i] = BlankSprite(frameName + "_" + i, 16);
            go.AddComponent<SpriteSheetVfx>()
                .Set("frames", frames)
                .Set("framesPerSecond", fps)
                .Set("loop", loop);
            if (pooled) go.AddComponent<PooledVfxHandle>();
            return go;
        }

        /// <summary>A particle burst that doesn't end itself: whoever spawns it gives it a lifetime.</summary>
        private static GameObject ParticleVfx(string name)
        {
            var go = new GameObject(name);
            ParticleSystem particles = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = false;
            go.AddComponent<ParticleSystemRenderer>().sortingOrder = YSortBase + 5000;
            return go;
        }

        /// <summary>A one-shot that picks among <paramref name="variants"/>, pooled when they are sprite sheets.</summary>
        private static RandomOneShotVfx OneShot(float fallbackLifetime, bool align, params GameObject[] variants) =>
            new RandomOneShotVfx()
                .Set("variants", variants)
                .Set("alignToDirection", align)
                .Set("randomizeRotation", !align)
                .Set("fallbackLifetime", fallbackLifetime);

        // ---- the grass patch ----

        private static void Grass()
        {
            var patch = new GameObject("GrassPatch");
            patch.transform.position = GrassPatchCentre;
            Sprite blade = BottomPivotSprite("GrassBlade", 12, 20);
            Vector2[] spots =
            {
                new Vector2(-0.6f, 0f), new Vector2(-0.2f, 0f), new Vector2(0.2f, 0f), new Vector2(0.6f, 0f),
                new Vector2(-0.4f, -0.35f), new Vector2(0f, -0.35f), new Vector2(0.4f, -0.35f),
            };
            for (int i = 0; i < spots.Length; i++)
            {
                GameObject grass = SceneData.Child(patch.transform, "Grass_" + (i + 1), spots[i]);
                grass.layer = ObstacleLayer;
                var box = grass.AddComponent<BoxCollider2D>();
                box.size = new Vector2(0.3f, 0.3f);
                box.offset = new Vector2(0f, 0.15f);
                box.isTrigger = true;
                GameObject visual = SceneData.Child(grass.transform, "Blade");
                var sprite = visual.AddComponent<SpriteRenderer>();
                sprite.sprite = blade;
                var sort = grass.AddComponent<YSortRenderer2D>()
                    .Set("targetRenderer", sprite)
                    .Set("orderOffset", YSortBase);
                grass.AddComponent<CuttableGrass>()
                    .Set("grassRenderer", sprite)
                    .Set("grassCollider", box)
                    .Set("visualTransform", visual.transform)
                    .Set("ySortRenderer", sort)
                    .Set("bendTriggerLayers", (LayerMask)((1 << PlayerLayer) | (1 << EnemyLayer)));
            }
        }

        /// <summary>A blank sprite whose pivot is the middle of its bottom edge, as planted art is cut.</summary>
        private static Sprite BottomPivotSprite(string name, int width, int height)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0f), 32);
            sprite.name = name;
            return sprite;
        }

        // ---- the stone lantern: a slashable prop that hides what stands behind it, with its light ----

        private static void Lantern(EffectAssets a)
        {
            var lantern = new GameObject("StoneLantern") { layer = ObstacleLayer };
            lantern.transform.position = LanternPosition;
            var footprint = lantern.AddComponent<BoxCollider2D>();
            footprint.size = new Vector2(0.7f, 0.4f);
            footprint.offset = new Vector2(0f, 0.2f);

            GameObject visual = SceneData.Child(lantern.transform, "Visual");
            var lower = SceneData.Child(visual.transform, "Lower").AddComponent<SpriteRenderer>();
            lower.sprite = BottomPivotSprite("LanternBase", 24, 32);
            var upper = SceneData.Child(visual.transform, "Upper", new Vector2(0f, 1f)).AddComponent<SpriteRenderer>();
            upper.sprite = BottomPivotSprite("LanternTop", 24, 24);
            upper.sortingOrder = 1;

            var light = SceneData.Child(visual.transform, "Lantern Light", new Vector2(0f, 1.35f)).AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Point;
            light.color = new Color(1f, 0.75f, 0.45f, 1f);
            light.pointLightOuterRadius = 3f;
            light.gameObject.AddComponent<Light2DFlicker>();

            lantern.AddComponent<YSortGroup2D>();
            lantern.AddComponent<OcclusionStencilOccluder>();
            lantern.AddComponent<SpriteShadow2D>()
                .Set("source", lower)
                .Set("additionalSources", new[] { upper });
            lantern.AddComponent<SlashableProp>()
                .Set("material", PropImpactMaterial.Stone)
                .Set("impactCue", a.LanternImpact)
                .Set("impactVfxPrefab", a.LanternChipsVfx)
                .Set("visualTransform", visual.transform);
        }

        // ---- god rays and their zone ----

        private static void GodRays()
        {
            var zone = new GameObject("GodRayZone");
            zone.transform.position = GodRayZoneCentre;
            var area = zone.AddComponent<BoxCollider2D>();
            area.size = GodRayZoneSize;
            area.isTrigger = true;

            GameObject rays = SceneData.Child(zone.transform, "GodRays");
            var shaft = rays.AddComponent<SpriteRenderer>();
            shaft.sprite = BlankSprite("GodRays", 32);
            rays.transform.localScale = new Vector3(GodRayZoneSize.x, GodRayZoneSize.y, 1f);
            shaft.sharedMaterial = new Material(Shader.Find(GodRayShader)) { name = "GodRays" };
            shaft.sortingOrder = YSortBase + 4000;
            var controller = rays.AddComponent<GodRayController>().Set("rayAngle", 35f);
            rays.AddComponent<GodRayLight2D>();
            zone.AddComponent<GodRayZoneTrigger>().Set("rayControllers", new[] { controller });
        }

        // ---- what the project's shaders do to the sprites they draw ----

        private static void DefineShaderLooks()
        {
            Shader.DefineSpriteLook(OccludedOutlineShader, OutlineLook);
            Shader.DefineSpriteLook(PaletteSwapShader, (sprite, line) =>
            {
                var block = new MaterialPropertyBlock();
                sprite.GetPropertyBlock(block);
                float flash = block.GetFloat(Shader.PropertyToID("_FlashAmount"));
                return flash <= 0f ? line : line + " flash " + Num(flash) + " " + Colour(block.GetColor(Shader.PropertyToID("_FlashColor")));
            });
            Shader.DefineSpriteLook(GodRayShader, (sprite, line) =>
            {
                var block = new MaterialPropertyBlock();
                sprite.GetPropertyBlock(block);
                float intensity = block.GetFloat(Shader.PropertyToID("_Intensity"));
                return intensity <= 0f ? null : line + " rays intensity " + Num(intensity);
            });
        }

        /// <summary>
        /// The occluded outline: a copy of the body drawn above everything, where the stencil holds 2 (a prop
        /// drawn after the body covers it); the body writes 1, so the outline shows only where a prop hides it.
        /// </summary>
        private static string OutlineLook(SpriteRenderer outline, string line)
        {
            SpriteRenderer body = outline.transform.parent != null ? outline.transform.parent.GetComponent<SpriteRenderer>() : null;
            if (body == null) return null;
            Bounds shape = outline.bounds;
            var hidden = new List<string>();
            foreach (SpriteRenderer prop in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
            {
                Material material = prop.sharedMaterial;
                if (!prop.enabled || prop.sprite == null || material == null || material.shader == null
                    || material.shader.name != StencilWriteShader || material.GetFloat("_StencilRef") != 2f) continue;
                if (!DrawnAfter(prop, body) || DrawnAfter(prop, outline)) continue;
                Bounds cover = prop.bounds;
                float xMin = Mathf.Max(shape.min.x, cover.min.x), xMax = Mathf.Min(shape.max.x, cover.max.x);
                float yMin = Mathf.Max(shape.min.y, cover.min.y), yMax = Mathf.Min(shape.max.y, cover.max.y);
                if (xMax > xMin && yMax > yMin) hidden.Add($"({Num(xMin)}, {Num(yMin)})-({Num(xMax)}, {Num(yMax)})");
            }
            return hidden.Count == 0 ? null : line + " where hidden " + string.Join(" ", hidden);
        }

        private static bool DrawnAfter(SpriteRenderer a, SpriteRenderer b)
        {
            int layerA = SortingLayer.GetLayerValueFromID(a.sortingLayerID), layerB = SortingLayer.GetLayerValueFromID(b.sortingLayerID);
            return layerA != layerB ? layerA > layerB : a.sortingOrder > b.sortingOrder;
        }

        private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static string Colour(Color c) => $"rgba({Num(c.r)}, {Num(c.g)}, {Num(c.b)}, {Num(c.a)})";
    }
}
