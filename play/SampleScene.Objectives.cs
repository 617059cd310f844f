// The game scene's arena furniture and goals: rocks on the Obstacle layer that the enemies steer around,
// the arena objectives (survive the timed arena, charge the two seals; a charged seal refills the
// player's lives, and with both goals met the spawner stops), and the switch for the overhead health bars.
using TopDown.Spawning;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        static partial void Objectives(Arena arena)
        {
            // On the straight paths from the corner spawn points to the player's start.
            Obstacle("Rock1", new Vector2(5f, 3f), new Vector2(1.5f, 1.5f));
            Obstacle("Rock2", new Vector2(-5f, -3f), new Vector2(1.5f, 1.5f));

            var objectives = new GameObject("ArenaObjectives");
            ArenaSealObjective[] seals =
            {
                Seal(objectives.transform, "SealNorthWest", new Vector2(-8f, 5f)),
                Seal(objectives.transform, "SealSouthEast", new Vector2(8f, -5f)),
            };
            objectives.AddComponent<ArenaObjectiveController>()
                .Set("waveSpawner", arena.Spawner)
                .Set("playerTransform", arena.Player.transform)
                .Set("sealObjectives", seals)
                .Set("playerLayers", (LayerMask)(1 << PlayerLayer))
                .Set("runtimeHudFont", UiFont);
            arena.NormalModeObjects.Add(objectives);

            new GameObject("OverheadHealthBarSettings").AddComponent<OverheadHealthBarSettings>();
        }

        /// <summary>A solid box on the Obstacle layer: a unit box and its blank unit sprite, scaled to the size.</summary>
        private static void Obstacle(string name, Vector2 position, Vector2 size)
        {
            var rock = new GameObject(name) { layer = ObstacleLayer };
            rock.transform.position = position;
            rock.transform.localScale = new Vector3(size.x, size.y, 1f);
            rock.AddComponent<BoxCollider2D>().size = Vector2.one;
            rock.AddComponent<SpriteRenderer>().sprite = BlankSprite(name);
        }

        /// <summary>
        /// A seal: the square zone the player stands in to charge it, with its rune pillar, whose "Glow"
        /// sprite fills as the seal charges.
        /// </summary>
        private static ArenaSealObjective Seal(Transform parent, string name, Vector2 position)
        {
            GameObject seal = SceneData.Child(parent, name, position);
            GameObject pillar = SceneData.Child(seal.transform, "Rune Pillar", new Vector2(0f, 1.35f));
            GameObject glow = SceneData.Child(pillar.transform, "Glow");
            glow.AddComponent<SpriteRenderer>().sprite = BlankSprite("RuneGlow", 16);
            var view = pillar.AddComponent<RunePillarProgressView>();
            return seal.AddComponent<ArenaSealObjective>()
                .Set("sealId", name)
                .Set("runePillarProgressView", view);
        }
    }
}
