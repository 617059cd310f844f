/*
 * Spawns enemies around the player from a coroutine in one of two modes. In Waves mode, each wave
 * spawns more enemies at a shorter interval, then waits until all are gone before raising
 * WaveCleared. In TimedArena mode, each frame advances a clock and stage counter, drops a miniboss
 * and a shadow duelist at set times, and spawns capped bursts on a cooldown. Update runs a
 * separate clock that spawns one boss. Prefabs come from a weighted pool with per-wave caps and
 * fall back to enemyPrefab. Spawn points are chosen for distance, occupancy, camera visibility and
 * not repeating the last point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Spawning
{
    public class WaveSpawner : MonoBehaviour
    {
        /// <summary>
        /// One inspector entry in the enemy pool. Id is the key for its per-wave count, so entries
        /// that share an Id also share one count against their limits.
        /// </summary>
        [Serializable]
        private class EnemySpawnDefinition
        {
            [SerializeField] private GameObject prefab;
            [SerializeField] private string id = "Enemy";
            /// <summary>
            /// A value below 1 is treated as 1 by both IsAvailable and GetWeight.
            /// </summary>
            [SerializeField] private int unlockWave = 1;
            [SerializeField] private float baseWeight = 1f;
            [SerializeField] private float weightGainPerWave = 0f;
            [SerializeField] private int maxSpawnsPerWave = -1;

            public GameObject Prefab => prefab;
            /// <summary>
            /// A blank id falls back to "Enemy", so blank entries and entries that keep the default
            /// id share one count.
            /// </summary>
            public string Id => string.IsNullOrWhiteSpace(id) ? "Enemy" : id;

            public bool IsAvailable(int wave)
            {
                if (prefab == null)
                {
                    return false;
                }

                return wave >= Mathf.Max(1, unlockWave);
            }

            public float GetWeight(int wave)
            {
                // Example: baseWeight 1, gain 0.5, unlockWave 3, wave 5 gives unlockedWaves 2 and
                // weight 2. Before the unlock wave the count is 0. A negative result is raised to
                // 0, and the pool then skips the entry.
                int unlockedWaves = Mathf.Max(0, wave - Mathf.Max(1, unlockWave));
                return Mathf.Max(0f, baseWeight + weightGainPerWave * unlockedWaves);
            }

            public bool ReachedWaveLimit(Dictionary<string, int> waveSpawnCounts)
            {
                // A negative limit means unlimited. A limit of 0 blocks the entry outright,
                // because the missing count and any count of 0 or more reach it.
                if (maxSpawnsPerWave < 0)
                {
                    return false;
                }

                // With no count recorded for this Id in the current wave, the count is 0, which
                // reaches only a limit of 0.
                waveSpawnCounts.TryGetValue(Id, out int spawnCount);
                return spawnCount >= maxSpawnsPerWave;
            }
        }

        private enum SpawnMode
        {
            Waves,
            TimedArena
        }

        /// <summary>
        /// Spawned when the weighted pool is off or yields nothing. If this is null too, the spawn
        /// is skipped.
        /// </summary>
        [SerializeField] private GameObject enemyPrefab;
        [SerializeField] private bool useWeightedEnemyPool = true;
        [SerializeField] private EnemySpawnDefinition[] enemyPool;
        [SerializeField] private Transform[] spawnPoints;
        [SerializeField] private Transform playerTransform;
        [SerializeField] private Camera gameplayCamera;
        /// <summary>
        /// Read only when WaveLoopRoutine begins, so a change takes effect after spawning restarts.
        /// </summary>
        [SerializeField] private SpawnMode spawnMode = SpawnMode.TimedArena;
        [SerializeField] private bool autoStart = true;

        [Header("Difficulty Scaling")]
        [SerializeField] private int baseEnemiesPerWave = 3;
        [SerializeField] private int additionalEnemiesPerWave = 2;
        [SerializeField] private float baseSpawnInterval = 0.9f;
        [SerializeField] private float spawnIntervalReductionPerWave = 0.06f;
        [SerializeField] private float minimumSpawnInterval = 0.2f;
        [SerializeField] private float delayBetweenWaves = 1.25f;
        [SerializeField] private float minimumDistanceFromPlayer = 2f;

        [Header("Spawn Distance Auto-Scale")]
        [Tooltip("If enabled, overrides minimumDistanceFromPlayer at runtime with a value derived from the camera's orthographic size, so enemies never spawn inside the visible view.")]
        [SerializeField] private bool autoScaleDistanceFromPlayer = true;
        [Tooltip("Multiplier on the camera's orthographic size used to compute the effective minimum distance from the player. 1.5x means 'just outside the vertical view'.")]
        [SerializeField] private float autoScaleFactor = 1.5f;
        [Tooltip("Floor for the auto-scaled minimum distance, so very small cameras still keep a sensible buffer.")]
        [SerializeField] private float autoScaleMinDistance = 6f;

        [Header("Spawn Safety")]
        [SerializeField] private LayerMask spawnBlockLayers;
        [SerializeField] private bool preferSpawnPointsOutsideCamera = true;
        [SerializeField] private float cameraViewportPadding = 0.08f;
        [SerializeField] private bool avoidOccupiedSpawnPoints = true;
        [SerializeField] private float spawnPointOccupancyRadius = 0.35f;
        [Tooltip("Never reuse the same spawn point on two consecutive spawns, as long as another valid point exists.")]
        [SerializeField] private bool avoidConsecutiveSameSpawnPoint = true;

        [Header("Timed Arena")]
        [SerializeField] private float arenaDurationSeconds = 180f;
        [SerializeField] private float arenaStageDurationSeconds = 30f;
        [SerializeField] private int maxAliveEnemies = 24;
        [SerializeField] private int baseArenaSpawnBurst = 1;
        [SerializeField] private int additionalArenaSpawnBurstPerMinute = 1;
        [SerializeField] private int maxArenaSpawnBurst = 4;
        [SerializeField] private float baseArenaSpawnInterval = 2f;
        [SerializeField] private float arenaSpawnIntervalReductionPerMinute = 0.25f;
        [SerializeField] private float minimumArenaSpawnInterval = 0.55f;
        [SerializeField] private float minibossSpawnTimeSeconds = 90f;
        [SerializeField] private bool spawnMinibossOnce = true;
        [SerializeField] private bool reduceNormalSpawnsWhileMinibossAlive = true;
        [SerializeField] private int maxAliveEnemiesWhileMinibossAlive = 12;

        [Header("Miniboss")]
        [SerializeField] private GameObject minibossPrefab;
        [SerializeField] private Transform minibossSpawnPointOverride;

        [Header("Shadow Duelist Miniboss")]
        [SerializeField] private GameObject shadowDuelistPrefab;
        [SerializeField] private Transform shadowDuelistSpawnPointOverride;
        [SerializeField] private float shadowDuelistSpawnTimeSeconds = 135f;
        [SerializeField] private bool spawnShadowDuelistOnce = true;

        [Header("Timed Boss")]
        [Tooltip("Boss spawned once when the run reaches Boss Spawn Time (default 5 minutes). Uses its own clock, so it also fires past the arena duration.")]
        [SerializeField] private GameObject bossPrefab;
        [SerializeField] private Transform bossSpawnPointOverride;
        [SerializeField] private float bossSpawnTimeSeconds = 300f;

        /// <summary>
        /// Non-null while the loop runs. StartSpawning uses it to ignore repeated calls.
        /// </summary>
        private Coroutine waveRoutine;
        /// <summary>
        /// The wave number in Waves mode. In TimedArena mode it is overwritten each frame with the
        /// stage number, so pool unlocks and weight growth follow stages.
        /// </summary>
        private int currentWave;

        /// <summary>
        /// Includes bosses. It can hold destroyed objects, which compare equal to null through
        /// Unity's == until RemoveAll prunes them.
        /// </summary>
        private readonly List<GameObject> aliveEnemies = new List<GameObject>();
        /// <summary>
        /// Per-Id spawn counts for the current wave or stage. They are cleared when a new wave
        /// begins or a new stage is reached.
        /// </summary>
        private readonly Dictionary<string, int> waveSpawnCounts = new Dictionary<string, int>();
        /// <summary>
        /// Scratch list that weighted selection refills on each call.
        /// </summary>
        private readonly List<EnemySpawnDefinition> availableEnemies = new List<EnemySpawnDefinition>();

        /// <summary>
        /// Advances only inside TimedArenaRoutine. runElapsedSeconds advances in Update while
        /// spawning is active, so the boss clock keeps running after the arena completes.
        /// </summary>
        private float arenaElapsedSeconds;
        private bool isSpawningActive;
        private bool isArenaComplete;
        private bool hasSpawnedMiniboss;
        private bool hasSpawnedShadowDuelist;
        private bool hasSpawnedBoss;
        private GameObject activeMiniboss;
        private GameObject activeShadowDuelist;
        private GameObject activeBoss;
        private Transform lastChosenSpawnPoint;
        private float runElapsedSeconds;

        public event Action<int> WaveCleared;

        public int CurrentWave => currentWave;
        public float ArenaElapsedSeconds => arenaElapsedSeconds;
        public float ArenaDurationSeconds => arenaDurationSeconds;
        public bool IsArenaComplete => isArenaComplete;
        /// <summary>
        /// True for any of the three special enemies. This decides when the reduced alive cap
        /// applies.
        /// </summary>
        public bool HasActiveMiniboss => activeMiniboss != null || activeShadowDuelist != null || activeBoss != null;
        public bool HasActiveBoss => activeBoss != null;

        public bool IsBossScheduled => bossPrefab != null && !hasSpawnedBoss;
        /// <summary>
        /// Example: boss time 300 and run time 275 gives 25 seconds. It reads 0 once the boss has
        /// spawned or when no boss prefab is set.
        /// </summary>
        public float BossSpawnRemainingSeconds => IsBossScheduled
            ? Mathf.Max(0f, bossSpawnTimeSeconds - runElapsedSeconds)
            : 0f;

        private void OnEnable()
        {
            // With a Boss Rush or tutorial request pending, that mode's Start switches the spawner off after
            // this, so the arena's first burst is not sent.
            if (autoStart && !Progression.GameModeSelection.BossRushRequested && !Progression.GameModeSelection.TutorialRequested)
            {
                StartSpawning();
            }
        }

        private void OnDisable()
        {
            StopSpawning();
        }

        private void OnDestroy()
        {
            StopSpawning();
        }

        public void StartSpawning()
        {
            // A running loop is left alone, and its timers are not reset. currentWave, the wave
            // counts, aliveEnemies and the last spawn point are not reset here, even on a fresh
            // start.
            if (waveRoutine != null)
            {
                return;
            }

            arenaElapsedSeconds = 0f;
            runElapsedSeconds = 0f;
            isSpawningActive = true;
            isArenaComplete = false;
            hasSpawnedMiniboss = false;
            hasSpawnedShadowDuelist = false;
            hasSpawnedBoss = false;
            activeMiniboss = null;
            activeShadowDuelist = null;
            activeBoss = null;
            waveRoutine = StartCoroutine(WaveLoopRoutine());
        }

        public void StopSpawning()
        {
            // Cleared even when no routine exists, which also halts the boss clock in Update.
            // Enemies already spawned remain.
            isSpawningActive = false;

            if (waveRoutine == null)
            {
                return;
            }

            StopCoroutine(waveRoutine);
            waveRoutine = null;
        }

        private void Update()
        {
            if (!isSpawningActive)
            {
                return;
            }

            runElapsedSeconds += Time.deltaTime;
            TrySpawnBoss(runElapsedSeconds);
        }

        private void TrySpawnBoss(float elapsedSeconds)
        {
            if (bossPrefab == null || hasSpawnedBoss || elapsedSeconds < bossSpawnTimeSeconds)
            {
                return;
            }

            // If no point is found, hasSpawnedBoss stays false, so the next frame tries again.
            Transform spawnPoint = bossSpawnPointOverride != null ? bossSpawnPointOverride : ChooseSpawnPoint();
            if (spawnPoint == null)
            {
                return; // try again next frame
            }

            // Adding the boss to the list makes it count against the alive cap, and in Waves mode
            // it holds up the wave clear.
            activeBoss = Instantiate(bossPrefab, spawnPoint.position, Quaternion.identity);
            aliveEnemies.Add(activeBoss);
            hasSpawnedBoss = true;
        }

        private IEnumerator WaveLoopRoutine()
        {
            if (spawnMode == SpawnMode.TimedArena)
            {
                // Clearing the handle after the arena ends lets StartSpawning run again.
                // isSpawningActive stays true, so the boss clock keeps counting.
                yield return TimedArenaRoutine();
                waveRoutine = null;
                yield break;
            }

            while (true)
            {
                EnsurePlayerReference();
                EnsureCameraReference();

                currentWave++;
                waveSpawnCounts.Clear();
                // Example: base 3, plus 2 per wave, wave 4 gives 3 + 3 × 2 = 9 enemies. The
                // interval is max(0.2, 0.9 − 3 × 0.06) = 0.72 seconds.
                int enemiesToSpawn = baseEnemiesPerWave + (currentWave - 1) * additionalEnemiesPerWave;
                float spawnInterval = Mathf.Max(minimumSpawnInterval, baseSpawnInterval - (currentWave - 1) * spawnIntervalReductionPerWave);

                for (int i = 0; i < enemiesToSpawn; i++)
                {
                    SpawnEnemyForWave(currentWave);
                    // The wait also follows the last spawn, before the clear check starts.
                    yield return new WaitForSeconds(spawnInterval);
                }

                // Polls once per frame. A failed spawn adds nothing, so a wave with no successful
                // spawns clears at once.
                while (HasLivingEnemies())
                {
                    yield return null;
                }

                WaveCleared?.Invoke(currentWave);
                yield return new WaitForSeconds(delayBetweenWaves);
            }
        }

        private IEnumerator TimedArenaRoutine()
        {
            EnsurePlayerReference();
            EnsureCameraReference();

            float spawnCooldown = 0f;
            int lastArenaStage = 0;

            // A duration of 0 or less makes the arena run until stopped.
            while (arenaDurationSeconds <= 0f || arenaElapsedSeconds < arenaDurationSeconds)
            {
                arenaElapsedSeconds += Time.deltaTime;
                // Example: 30-second stages at 65 seconds give floor(65 / 30) + 1 = stage 3.
                currentWave = GetArenaStage(arenaElapsedSeconds);

                if (currentWave != lastArenaStage)
                {
                    // A new stage resets the per-stage spawn limits of the pool entries.
                    waveSpawnCounts.Clear();
                    lastArenaStage = currentWave;
                }

                TrySpawnMiniboss(arenaElapsedSeconds);
                TrySpawnShadowDuelist(arenaElapsedSeconds);
                // The cooldown starts at 0, so the first frame spawns a burst at once.
                spawnCooldown -= Time.deltaTime;

                if (spawnCooldown <= 0f)
                {
                    SpawnArenaBurst(arenaElapsedSeconds);
                    // Example: 2 − 0.25 × 2 gives 1.5 seconds at 120 seconds. The interval never
                    // drops below minimumArenaSpawnInterval.
                    spawnCooldown = GetArenaSpawnInterval(arenaElapsedSeconds);
                }

                yield return null;
            }

            isArenaComplete = true;
            Debug.Log("Timed arena complete.", this);
        }

        private void SpawnArenaBurst(float elapsedSeconds)
        {
            // Removes destroyed enemies so the free-slot count reflects what is still alive.
            aliveEnemies.RemoveAll(enemy => enemy == null);
            if (activeMiniboss == null)
            {
                // A destroyed miniboss compares equal to null through Unity's ==. Assigning null
                // replaces that stale reference with a plain null.
                activeMiniboss = null;
            }
            if (activeShadowDuelist == null)
            {
                activeShadowDuelist = null;
            }

            int maxAliveToUse = GetCurrentMaxAliveEnemies();
            int availableSlots = maxAliveToUse - aliveEnemies.Count;
            if (availableSlots <= 0)
            {
                return;
            }

            // Example: at 150 seconds the minute index is 2, so the burst is 1 + 2 × 1 = 3. It is
            // clamped to 1..maxArenaSpawnBurst, then cut to the free slots, such as 2.
            int minuteIndex = Mathf.FloorToInt(elapsedSeconds / 60f);
            int burstSize = baseArenaSpawnBurst + minuteIndex * additionalArenaSpawnBurstPerMinute;
            burstSize = Mathf.Clamp(burstSize, 1, maxArenaSpawnBurst);
            burstSize = Mathf.Min(burstSize, availableSlots);

            for (int i = 0; i < burstSize; i++)
            {
                // Each spawn can fail silently for lack of a prefab or a spawn point, so a burst
                // can be smaller.
                SpawnEnemyForWave(currentWave);
            }
        }

        private int GetCurrentMaxAliveEnemies()
        {
            if (!reduceNormalSpawnsWhileMinibossAlive || !HasActiveMiniboss)
            {
                return maxAliveEnemies;
            }

            // Example: with caps of 24 and 12, the cap is 12 while any special enemy is alive. The
            // result is never below 1.
            return Mathf.Max(1, Mathf.Min(maxAliveEnemies, maxAliveEnemiesWhileMinibossAlive));
        }

        private void TrySpawnMiniboss(float elapsedSeconds)
        {
            if (minibossPrefab == null || elapsedSeconds < minibossSpawnTimeSeconds)
            {
                return;
            }

            // With spawnMinibossOnce off, a new miniboss spawns whenever the previous one is gone
            // and the time has passed.
            if (spawnMinibossOnce && hasSpawnedMiniboss)
            {
                return;
            }

            if (activeMiniboss != null)
            {
                return;
            }

            Transform spawnPoint = minibossSpawnPointOverride != null ? minibossSpawnPointOverride : ChooseSpawnPoint();
            if (spawnPoint == null)
            {
                return;
            }

            activeMiniboss = Instantiate(minibossPrefab, spawnPoint.position, Quaternion.identity);
            aliveEnemies.Add(activeMiniboss);
            hasSpawnedMiniboss = true;
        }

        private void TrySpawnShadowDuelist(float elapsedSeconds)
        {
            if (shadowDuelistPrefab == null || elapsedSeconds < shadowDuelistSpawnTimeSeconds)
            {
                return;
            }

            if (spawnShadowDuelistOnce && hasSpawnedShadowDuelist)
            {
                return;
            }

            // The shadow duelist is held back while a miniboss is alive.
            if (activeShadowDuelist != null || activeMiniboss != null)
            {
                return;
            }

            Transform spawnPoint = shadowDuelistSpawnPointOverride != null ? shadowDuelistSpawnPointOverride : ChooseSpawnPoint();
            if (spawnPoint == null)
            {
                return;
            }

            activeShadowDuelist = Instantiate(shadowDuelistPrefab, spawnPoint.position, Quaternion.identity);
            aliveEnemies.Add(activeShadowDuelist);
            hasSpawnedShadowDuelist = true;
        }

        private int GetArenaStage(float elapsedSeconds)
        {
            // A stage length of 0 or less keeps everything in stage 1.
            if (arenaStageDurationSeconds <= 0f)
            {
                return 1;
            }

            return Mathf.Max(1, Mathf.FloorToInt(elapsedSeconds / arenaStageDurationSeconds) + 1);
        }

        private float GetArenaSpawnInterval(float elapsedSeconds)
        {
            float elapsedMinutes = elapsedSeconds / 60f;
            float interval = baseArenaSpawnInterval - arenaSpawnIntervalReductionPerMinute * elapsedMinutes;
            return Mathf.Max(minimumArenaSpawnInterval, interval);
        }

        private void SpawnEnemyForWave(int wave)
        {
            // With no spawn points, regular enemies are not spawned. Special enemies can still use
            // their override points.
            if (spawnPoints == null || spawnPoints.Length == 0)
            {
                return;
            }

            GameObject enemyToSpawn = SelectEnemyPrefabForWave(wave);
            if (enemyToSpawn == null)
            {
                return;
            }

            Transform spawnPoint = ChooseSpawnPoint();
            if (spawnPoint == null)
            {
                return;
            }

            GameObject spawnedEnemy = Instantiate(enemyToSpawn, spawnPoint.position, Quaternion.identity);
            aliveEnemies.Add(spawnedEnemy);
        }

        private GameObject SelectEnemyPrefabForWave(int wave)
        {
            if (useWeightedEnemyPool && TrySelectWeightedEnemyPrefab(wave, out GameObject weightedPrefab))
            {
                return weightedPrefab;
            }

            return enemyPrefab;
        }

        private bool TrySelectWeightedEnemyPrefab(int wave, out GameObject prefab)
        {
            prefab = null;
            // Cleared first, so a failed pick leaves no stale entries.
            availableEnemies.Clear();

            if (enemyPool == null || enemyPool.Length == 0)
            {
                return false;
            }

            float totalWeight = 0f;
            for (int i = 0; i < enemyPool.Length; i++)
            {
                EnemySpawnDefinition definition = enemyPool[i];
                if (definition == null || !definition.IsAvailable(wave) || definition.ReachedWaveLimit(waveSpawnCounts))
                {
                    continue;
                }

                float weight = definition.GetWeight(wave);
                // Entries with zero weight are left out, so they can never be rolled.
                if (Mathf.Approximately(weight, 0f))
                {
                    continue;
                }

                totalWeight += weight;
                availableEnemies.Add(definition);
            }

            if (availableEnemies.Count == 0 || Mathf.Approximately(totalWeight, 0f))
            {
                return false;
            }

            // Example: weights 1 and 3 give a total of 4. A roll of 2.5 passes the running sum of
            // 1 and stops at 4, which picks the second entry. The last-index check catches a roll
            // just above the float sum.
            float roll = UnityEngine.Random.Range(0f, totalWeight);
            float cumulativeWeight = 0f;

            for (int i = 0; i < availableEnemies.Count; i++)
            {
                EnemySpawnDefinition definition = availableEnemies[i];
                cumulativeWeight += definition.GetWeight(wave);

                if (roll <= cumulativeWeight || i == availableEnemies.Count - 1)
                {
                    prefab = definition.Prefab;
                    // The pick is counted here, before a spawn point is chosen.
                    RegisterWaveSpawn(definition.Id);
                    return prefab != null;
                }
            }

            return false;
        }

        private void RegisterWaveSpawn(string enemyId)
        {
            if (waveSpawnCounts.TryGetValue(enemyId, out int count))
            {
                waveSpawnCounts[enemyId] = count + 1;
                return;
            }

            waveSpawnCounts.Add(enemyId, 1);
        }

        /// <summary>
        /// Scans every point once from a random start. It returns the first point that is far
        /// enough, unoccupied, off camera and not the last point used. Otherwise it returns, in
        /// order, the farthest far-enough new point, the first fully suitable repeated point, then
        /// the far-enough repeated point. It returns null only when no point is far enough.
        /// </summary>
        private Transform ChooseSpawnPoint()
        {
            if (spawnPoints == null || spawnPoints.Length == 0)
            {
                return null;
            }

            if (playerTransform == null)
            {
                // With no player, distance and the other checks are skipped, and the choice is
                // uniformly random.
                return SetLastSpawnPoint(spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)]);
            }

            float effectiveMinDistance = GetEffectiveMinimumDistanceFromPlayer();

            int randomStartIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
            Transform farthestValidCandidate = null;
            float farthestValidDistance = float.MinValue;

            Transform farthestValidFallbackCandidate = null;
            float farthestValidFallbackDistance = float.MinValue;

            Transform repeatedSafeCandidate = null;

            for (int attempt = 0; attempt < spawnPoints.Length; attempt++)
            {
                // Example: 5 points starting at 3 are visited in the order 3, 4, 0, 1, 2.
                int index = (randomStartIndex + attempt) % spawnPoints.Length;
                Transform candidate = spawnPoints[index];
                if (candidate == null)
                {
                    continue;
                }

                float distanceFromPlayer = Vector2.Distance(playerTransform.position, candidate.position);
                // With avoidance off, this is false, so the last point competes like any other.
                bool sameAsLastPoint = avoidConsecutiveSameSpawnPoint && candidate == lastChosenSpawnPoint;

                if (distanceFromPlayer >= effectiveMinDistance)
                {
                    if (sameAsLastPoint)
                    {
                        if (distanceFromPlayer > farthestValidFallbackDistance)
                        {
                            farthestValidFallbackCandidate = candidate;
                            farthestValidFallbackDistance = distanceFromPlayer;
                        }
                    }
                    else if (distanceFromPlayer > farthestValidDistance)
                    {
                        farthestValidCandidate = candidate;
                        farthestValidDistance = distanceFromPlayer;
                    }
                }

                if (IsSpawnPointSafe(candidate, distanceFromPlayer, effectiveMinDistance))
                {
                    if (sameAsLastPoint)
                    {
                        // Keeps the first repeated point that meets every check.
                        repeatedSafeCandidate ??= candidate;
                    }
                    else
                    {
                        return SetLastSpawnPoint(candidate);
                    }
                }
            }

            if (farthestValidCandidate != null) return SetLastSpawnPoint(farthestValidCandidate);
            if (repeatedSafeCandidate != null) return SetLastSpawnPoint(repeatedSafeCandidate);
            if (farthestValidFallbackCandidate != null) return SetLastSpawnPoint(farthestValidFallbackCandidate);
            return null;
        }

        private Transform SetLastSpawnPoint(Transform point)
        {
            lastChosenSpawnPoint = point;
            return point;
        }

        private bool IsSpawnPointSafe(Transform candidate, float distanceFromPlayer, float effectiveMinDistance)
        {
            if (distanceFromPlayer < effectiveMinDistance)
            {
                return false;
            }

            if (avoidOccupiedSpawnPoints && IsSpawnPointOccupied(candidate.position))
            {
                return false;
            }

            if (preferSpawnPointsOutsideCamera && !IsOutsideCameraView(candidate.position))
            {
                return false;
            }

            return true;
        }

        private float GetEffectiveMinimumDistanceFromPlayer()
        {
            if (!autoScaleDistanceFromPlayer)
            {
                return minimumDistanceFromPlayer;
            }

            EnsureCameraReference();
            float orthoSize = gameplayCamera != null ? gameplayCamera.orthographicSize : 0f;
            if (orthoSize <= 0f)
            {
                // With no camera and no orthographic size, example: a minimum of 2 and a floor of
                // 6 give 6.
                return Mathf.Max(minimumDistanceFromPlayer, autoScaleMinDistance);
            }

            // Example: orthographic size 5 × 1.5 gives 7.5, which is above the floor of 6.
            return Mathf.Max(autoScaleMinDistance, orthoSize * autoScaleFactor);
        }

        private bool IsSpawnPointOccupied(Vector3 position)
        {
            // A radius of zero or an empty layer mask turns the occupancy check off.
            if (spawnPointOccupancyRadius <= 0f || spawnBlockLayers.value == 0)
            {
                return false;
            }

            return Physics2D.OverlapCircle(position, spawnPointOccupancyRadius, spawnBlockLayers) != null;
        }

        private bool IsOutsideCameraView(Vector3 worldPosition)
        {
            EnsureCameraReference();
            if (gameplayCamera == null)
            {
                // With no camera, every point counts as outside the view.
                return true;
            }

            Vector3 viewportPosition = gameplayCamera.WorldToViewportPoint(worldPosition);
            if (viewportPosition.z < 0f)
            {
                // Spawn is behind the camera plane (e.g. perspective camera looking away) -- definitely not visible.
                return true;
            }

            // Example: padding 0.08 gives a visible range of 0.08..0.92. A point in the screen's
            // outer 8% counts as outside.
            float minVisible = cameraViewportPadding;
            float maxVisible = 1f - cameraViewportPadding;

            return viewportPosition.x < minVisible ||
                   viewportPosition.x > maxVisible ||
                   viewportPosition.y < minVisible ||
                   viewportPosition.y > maxVisible;
        }

        private bool HasLivingEnemies()
        {
            aliveEnemies.RemoveAll(enemy => enemy == null);
            return aliveEnemies.Count > 0;
        }

        private void EnsurePlayerReference()
        {
            if (playerTransform != null)
            {
                return;
            }

            // Looked up only while unset. If no object is tagged Player, ChooseSpawnPoint falls
            // back to random points.
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            if (playerObject != null)
            {
                playerTransform = playerObject.transform;
            }
        }

        private void EnsureCameraReference()
        {
            if (gameplayCamera != null)
            {
                return;
            }

            // Camera.main can be null. Callers treat that as no camera.
            gameplayCamera = Camera.main;
        }
    }
}
