using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Environment
{
    // Drives the idle sway of every enabled grass blade from one Update instead of one per
    // blade. Blades register while enabled; each frame the ones that want wind get the same
    // time and gust phase, so the whole field moves as one wave.
    public static class GrassWindManager
    {
        private static readonly List<CuttableGrass> Grass = new List<CuttableGrass>();
        private static Driver driver;

        public static void Register(CuttableGrass grass)
        {
            if (grass == null || Grass.Contains(grass))
            {
                return;
            }

            Grass.Add(grass);

            // Created lazily and kept across scenes; recreated if something destroyed it.
            if (driver == null)
            {
                driver = new GameObject("GrassWindManager").AddComponent<Driver>();
            }
        }

        public static void Unregister(CuttableGrass grass)
        {
            Grass.Remove(grass);
        }

        private sealed class Driver : MonoBehaviour
        {
            private void Awake()
            {
                DontDestroyOnLoad(gameObject);
            }

            private void Update()
            {
                float time = Time.time;
                float gustPhase = GrassWind.GustPhase;

                // Backwards so destroyed blades that never unregistered can be dropped in place.
                for (int i = Grass.Count - 1; i >= 0; i--)
                {
                    CuttableGrass grass = Grass[i];
                    if (grass == null)
                    {
                        Grass.RemoveAt(i);
                        continue;
                    }

                    if (grass.WantsWind)
                    {
                        grass.TickWind(time, gustPhase);
                    }
                }
            }
        }
    }
}
