using System.Collections.Generic;
using TopDown.Audio;
using UnityEngine;

namespace TopDown.Combat
{
    // Spawns fading blood decals on the ground - the main blood cloud plus a
    // scattering of droplets traveling along the hit direction, or splashed all
    // around when there is no direction. The caller decides WHEN (e.g. only on
    // killing damage); this owns WHETHER (chance gate), WHERE and WHAT.
    // Decals are not children of the (usually destroyed) enemy, so multiple kills
    // keep accumulating on the floor. A simple cap (counting only decals this
    // system spawned) guards against runaway scene object counts/draw calls.
    public static class BloodGroundDecalSpawner
    {
        /// <summary>
        /// Oldest first; the cap destroys from the front. Entries may already be destroyed by their
        /// own lifetime and are only skipped when dequeued, so the count can overstate live decals.
        /// </summary>
        private static readonly Queue<BloodGroundDecal> activeDecals = new Queue<BloodGroundDecal>();

        // Settings shared by the main decal and its droplets.
        public struct Request
        {
            public GameObject DecalPrefab;
            public GameObject[] DecalVariants;
            public Vector3 Position;
            /// <summary>
            /// Anything with squared length at or below 0.0001 counts as no direction and gives a
            /// 360 degree splash.
            /// </summary>
            public Vector2 Direction;      // zero = radial splash
            /// <summary>
            /// Values at or below zero never spawn; values above one are clamped to always spawn.
            /// </summary>
            public float Chance;
            public float MinScale;
            public float MaxScale;
            public float MinLifetime;
            public float MaxLifetime;
            public float FadeDuration;
            public int MaxActiveDecals;
            public int SortingOrder;
            public Color Color;           // fresh
            public Color DriedColor;      // fully dried
            /// <summary>
            /// Passed through to the decal unchanged; this class does not range-check it.
            /// </summary>
            public float DryFraction;
            public int MinDroplets;       // spray dots around a hit
            public int MaxDroplets;
            public float SprayDistanceMin;
            public float SprayDistanceMax;
            public float SpraySpreadDegrees;
            public float DropletScaleMultiplier;
            /// <summary>
            /// Scaled by how far a droplet lands within the spray range, so the nearest droplets
            /// appear at once.
            /// </summary>
            public float DropletMaxStaggerSeconds; // appear delay of the farthest droplets, 0 = all at once
            public AudioCue SplatCue;
        }

        /// <summary>
        /// Legacy overload: no droplets, no variants, no direction, no cue, and a colour that never
        /// dries.
        /// </summary>
        public static void Spawn(GameObject decalPrefab, Vector3 position, float chance,
            float minScale, float maxScale, float minLifetime, float maxLifetime, float fadeDuration, int maxActiveDecals,
            int sortingOrder, Color color)
        {
            Spawn(new Request
            {
                DecalPrefab = decalPrefab,
                Position = position,
                Direction = Vector2.zero,
                Chance = chance,
                MinScale = minScale,
                MaxScale = maxScale,
                MinLifetime = minLifetime,
                MaxLifetime = maxLifetime,
                FadeDuration = fadeDuration,
                MaxActiveDecals = maxActiveDecals,
                SortingOrder = sortingOrder,
                Color = color,
                DriedColor = color,
                DryFraction = 0f
            });
        }

        public static void Spawn(Request request)
        {
            // One roll gates the whole splat: the main decal, every droplet and the sound either
            // all spawn or none do.
            if (request.Chance <= 0f || Random.value > Mathf.Clamp01(request.Chance))
            {
                return;
            }

            // Swapped min and max are tolerated, and scale never drops below 0.01 so a decal
            // cannot vanish or flip.
            float minScale = Mathf.Max(0.01f, Mathf.Min(request.MinScale, request.MaxScale));
            float maxScale = Mathf.Max(minScale, Mathf.Max(request.MinScale, request.MaxScale));
            float mainScale = Random.Range(minScale, maxScale);

            SpawnSingle(request, request.Position, mainScale, 0f);
            // Droplets size off the main decal's rolled scale, so a big splat gets big droplets.
            SpawnDroplets(request, mainScale);

            GameAudio.PlaySfx(request.SplatCue, request.Position);
        }

        // Little dots streaming along the hit direction: forward-biased along a
        // spray cone, smaller than the main decal and varied in size.
        private static void SpawnDroplets(Request request, float mainScale)
        {
            // Random.Range with ints excludes the upper bound, hence the +1; min 2 and max 5
            // yields 2 to 5 droplets. Negative counts clamp to zero.
            int count = Random.Range(Mathf.Max(0, Mathf.Min(request.MinDroplets, request.MaxDroplets)),
                Mathf.Max(0, Mathf.Max(request.MinDroplets, request.MaxDroplets)) + 1);
            if (count <= 0)
            {
                return;
            }

            bool hasDirection = request.Direction.sqrMagnitude > 0.0001f;
            float baseAngle = hasDirection
                ? Mathf.Atan2(request.Direction.y, request.Direction.x) * Mathf.Rad2Deg
                : Random.Range(0f, 360f);
            // Generic impacts are a radial splash, not a ballistics cone.
            float spread = hasDirection ? Mathf.Max(0f, request.SpraySpreadDegrees) : 360f;
            float distanceMin = Mathf.Max(0f, Mathf.Min(request.SprayDistanceMin, request.SprayDistanceMax));
            float distanceMax = Mathf.Max(distanceMin, Mathf.Max(request.SprayDistanceMin, request.SprayDistanceMax));
            // Kept above zero so the relative-distance division below stays finite when min equals
            // max.
            float distanceRange = Mathf.Max(0.0001f, distanceMax - distanceMin);

            for (int i = 0; i < count; i++)
            {
                // Rare wild dots scattered beyond the spray cone.
                bool wild = hasDirection && Random.value < 0.15f;

                // Triangular distribution along the cone: dots bunch toward the
                // middle of the cone instead of spreading evenly to the edges.
                float triangular = (Random.value + Random.value) * 0.5f;
                // Spread is the full cone width: 60 degrees puts non-wild dots within 30 degrees
                // of the hit direction.
                float angle = wild
                    ? Random.Range(0f, 360f)
                    : baseAngle + (triangular - 0.5f) * spread;

                // One distance per droplet; the power curve front-loads the
                // count near the hit.
                float distanceRoll = Mathf.Pow(Random.value, 1.4f);
                // Example: a roll of 0.5 gives about 0.38, so with range 0 to 2 that droplet lands
                // at about 0.76.
                float distance = distanceMin + distanceRange * distanceRoll;
                if (wild)
                {
                    // Wild dots skew short too, instead of a flat draw across
                    // the whole spray range.
                    distance = Mathf.Min(distance, distanceMin + distanceRange * 0.45f);
                }

                float rad = angle * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(rad) * distance, Mathf.Sin(rad) * distance, 0f);

                // Slight sideways jitter so the dots are not perfectly straight.
                float sideJitter = Random.Range(-1f, 1f) * distance * 0.25f;
                // Perpendicular to the travel direction; at most a quarter of the distance either
                // way.
                offset += new Vector3(-Mathf.Sin(rad), Mathf.Cos(rad), 0f) * sideJitter;

                Vector3 dropletPosition = request.Position + offset;
                // Random size per droplet; farther droplets shrink a little.
                float relativeDistance = (distance - distanceMin) / distanceRange;
                // Example: main 1, multiplier 0.3, random 0.8, farthest dot: 1*0.3*0.8*0.7 =
                // 0.168.
                float dropletScale = mainScale * Mathf.Max(0.05f, request.DropletScaleMultiplier)
                    * Random.Range(0.5f, 1f) * Mathf.Lerp(1f, 0.7f, relativeDistance);
                float stagger = request.DropletMaxStaggerSeconds > 0f
                    ? relativeDistance * request.DropletMaxStaggerSeconds * Random.Range(0.6f, 1f)
                    : 0f;
                SpawnSingle(request, dropletPosition, dropletScale, stagger);
            }
        }

        private static void SpawnSingle(Request request, Vector3 position, float scale, float appearDelay)
        {
            BloodGroundDecal decal = CreateDecal(PickPrefab(request), position);
            if (decal == null)
            {
                return;
            }

            decal.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            decal.transform.localScale = Vector3.one * scale;

            // Lifetime is floored at 0.1 seconds and tolerates swapped bounds, like scale.
            float minLifetime = Mathf.Max(0.1f, Mathf.Min(request.MinLifetime, request.MaxLifetime));
            float maxLifetime = Mathf.Max(minLifetime, Mathf.Max(request.MinLifetime, request.MaxLifetime));
            decal.Initialize(Random.Range(minLifetime, maxLifetime), request.FadeDuration,
                request.Color, request.DriedColor, request.DryFraction, request.SortingOrder,
                appearDelay);
            // Registered after Initialize so a cap overflow can only evict older decals, not this
            // one.
            RegisterDecal(decal, request.MaxActiveDecals);
        }

        private static GameObject PickPrefab(Request request)
        {
            if (request.DecalVariants == null || request.DecalVariants.Length == 0)
            {
                return request.DecalPrefab;
            }

            // Starts at a random index and walks forward, so null entries fall back to the next
            // variant and only an all-null array falls back to DecalPrefab.
            int start = Random.Range(0, request.DecalVariants.Length);
            for (int i = 0; i < request.DecalVariants.Length; i++)
            {
                GameObject variant = request.DecalVariants[(start + i) % request.DecalVariants.Length];
                if (variant != null)
                {
                    return variant;
                }
            }

            return request.DecalPrefab;
        }

        private static BloodGroundDecal CreateDecal(GameObject decalPrefab, Vector3 position)
        {
            // The decal is a separate, non-child object so it outlives the enemy and keeps accumulating on the floor after a death.
            GameObject decalObject = decalPrefab != null
                ? Object.Instantiate(decalPrefab, position, Quaternion.identity)
                : new GameObject("Blood Ground Decal");

            // Reapplied because the bare GameObject path is created at the origin.
            decalObject.transform.position = position;

            // Makes sure a renderer and a decal component exist whatever the prefab contains, or a
            // bare object when none was given.
            if (!decalObject.TryGetComponent(out SpriteRenderer _))
            {
                decalObject.AddComponent<SpriteRenderer>();
            }

            if (!decalObject.TryGetComponent(out BloodGroundDecal decal))
            {
                decal = decalObject.AddComponent<BloodGroundDecal>();
            }

            return decal;
        }

        private static void RegisterDecal(BloodGroundDecal decal, int maxActiveDecals)
        {
            if (decal == null)
            {
                return;
            }

            activeDecals.Enqueue(decal);
            int cap = Mathf.Max(1, maxActiveDecals);
            // Caps below one are treated as one, so the newest decal always survives.
            while (activeDecals.Count > cap)
            {
                BloodGroundDecal oldestDecal = activeDecals.Dequeue();
                if (oldestDecal != null)
                {
                    Object.Destroy(oldestDecal.gameObject);
                }
            }
        }
    }
}
