/*
 * Turns style actions during a boss rush into combo steps, score and soul rewards. Begin
 * subscribes to the static EnemyHealth.DamageApplied event and to the player's hit, death, perfect
 * parry and dodge counter events. Each action goes through RegisterStyleAction, which adds steps,
 * refreshes the inactivity timer and the multiplier, scores the action and pays a reward for each
 * full block of HitsPerReward steps. Rewards are queued as soul pickups that a single coroutine
 * spawns one at a time around the current origin, or they are added straight to MetaProgress when
 * no prefab is set. Player hits, death or inactivity zero the combo, and ComboChanged and
 * RewardEarned report the changes to listeners.
 */
using System;
using System.Collections;
using UnityEngine;
using TopDown.Audio;
using TopDown.Combat;
using TopDown.Enemies;
using TopDown.Progression;

namespace TopDown.Core
{
    /// <summary>
    /// Combo de boss rush: cada <see cref="hitsPerReward"/> golpes válidos al
    /// enemigo (daño recibido o perfect parry/dodge counter) spawnea varios
    /// <see cref="SoulPickup"/> cerca del boss. Al recibir daño en modo boss
    /// rush el combo se resetea. Convierte la racha en feedback visible de
    /// progreso. Vive solo durante la partida de boss rush y lo arranca
    /// <see cref="BossRushController"/>. La paga suena vía <see cref="GameAudio"/>.
    /// </summary>
    public class BossRushHitCombo : MonoBehaviour
    {
        /// <summary>
        /// Damage adds its amount as steps, so one 25-damage hit at the default 10 pays two rewards
        /// and carries 5 steps forward.
        /// </summary>
        [Header("Souls")]
        [SerializeField, Min(1)] private int hitsPerReward = 10;
        [SerializeField, Min(1)] private int soulsPerReward = 5;
        [SerializeField] private AudioCue rewardCue;
        /// <summary>
        /// With five souls at 0.08, the last orb appears 0.32 s after the first, since there is no
        /// wait after the final one.
        /// </summary>
        [SerializeField, Min(0.01f)] private float soulQueueInterval = 0.08f;
        [Tooltip("Radio alrededor del origen (boss actual; si no hay, el jugador) donde aparecen los orbes.")]
        [SerializeField] private float soulScatterRadius = 1.15f;
        /// <summary>
        /// RandomSpawnOffset clamps this to the scatter radius, so a larger value acts as the
        /// radius itself.
        /// </summary>
        [SerializeField, Min(0.1f)] private float soulMinSpawnDistance = 0.7f;
        [SerializeField] private Vector3 soulSpawnOffset = new Vector3(0f, 0.2f, 0f);
        [Tooltip("Prefab Soul_XP. Al completar la racha se spawnean en cola hacia el jugador.")]
        [SerializeField] private SoulPickup soulPrefab;

        /// <summary>
        /// Each action's base points are multiplied by the multiplier already updated for that
        /// action.
        /// </summary>
        [Header("Score")]
        [SerializeField, Min(0)] private int pointsPerHit = 25;
        [SerializeField, Min(0)] private int pointsPerPerfectParry = 150;
        [SerializeField, Min(0)] private int pointsPerDodgeCounter = 200;
        /// <summary>
        /// ComputeMultiplier adds one for each positive threshold reached, whatever the order; with
        /// the defaults, 12 hits give x3 and 35 or more give x5.
        /// </summary>
        [Tooltip("Hits encadenados para x2, x3, x4... (mismo criterio arcade que ScoreTracker).")]
        [SerializeField] private int[] multiplierHitThresholds = { 5, 12, 20, 35 };

        /// <summary>
        /// A step count of 0 still refreshes the timeout and scores, but it does not advance the
        /// combo or soul progress.
        /// </summary>
        [Header("Style")]
        [Tooltip("Pasos de combo que suma un perfect parry (además del bonus de score).")]
        [SerializeField, Min(0)] private int perfectParryComboSteps = 1;
        [Tooltip("Pasos de combo extra al iniciar un dodge counter (el daño del finisher ya cuenta).")]
        [SerializeField, Min(0)] private int dodgeCounterComboSteps = 1;
        /// <summary>
        /// ComboTimeRemaining01 divides by at least 0.5 s, matching this field's minimum.
        /// </summary>
        [Tooltip("Segundos sin acción de estilo antes de que la racha se rompa (además de recibir daño).")]
        [SerializeField, Min(0.5f)] private float comboTimeoutSeconds = 6f;

        private OneHitHealth playerHealth;
        private PlayerParry playerParry;
        private PlayerDodgeCounter playerDodgeCounter;
        private Transform soulSpawnSource;
        /// <summary>
        /// Set once by Begin; it blocks a second subscription, and OnDestroy unsubscribes only when
        /// it is true.
        /// </summary>
        private bool running;
        /// <summary>
        /// currentHits and hitsTowardSoulReward grow by the same steps; the second loses
        /// HitsPerReward per payout, while the first drives the multiplier and listeners. Both are
        /// zeroed on reset.
        /// </summary>
        private int currentHits;
        private int hitsTowardSoulReward;
        /// <summary>
        /// Rewards earned while the queue is draining add to this count instead of starting a
        /// second coroutine.
        /// </summary>
        private int pendingSoulDrops;
        private Coroutine soulQueueRoutine;
        private int comboMultiplier = 1;
        private float lastStyleActionTime;

        /// <summary>
        /// Sends the hit count and true after a style action, or false when sent from Begin or a
        /// reset.
        /// </summary>
        public event Action<int, bool> ComboChanged;
        public event Action<int> RewardEarned;

        public int CurrentHits => currentHits;
        /// <summary>
        /// The floor of 1 keeps the payout loop in TryPaySoulRewards from running forever.
        /// </summary>
        public int HitsPerReward => Mathf.Max(1, hitsPerReward);
        public int ComboMultiplier => comboMultiplier;
        public bool IsRunning => running;

        /// <summary>
        /// Progreso 0–1 de la ventana de estilo hasta que la racha se rompe.
        /// </summary>
        public float ComboTimeRemaining01
        {
            get
            {
                if (currentHits <= 0)
                {
                    return 0f;
                }

                // This is the time elapsed since the last style action; for example, 3 s elapsed
                // out of 6 s returns 0.5.
                float elapsed = Time.time - lastStyleActionTime;
                return Mathf.Clamp01(1f - elapsed / Mathf.Max(0.5f, comboTimeoutSeconds));
            }
        }

        /// <summary>
        /// Arranca la cuenta de la racha (lo llama el controlador del modo
        /// boss rush).
        /// </summary>
        public void Begin(OneHitHealth health)
        {
            // A repeated call is ignored, so the event handlers are never attached twice.
            if (running)
            {
                return;
            }

            running = true;
            playerHealth = health;

            // The event is static, so damage to any EnemyHealth counts, not only damage to the
            // current boss.
            EnemyHealth.DamageApplied += OnEnemyDamaged;
            if (playerHealth != null)
            {
                playerHealth.HitTaken += OnPlayerHit;
                playerHealth.Died += OnPlayerDied;

                // Parry and dodge counter are looked up on the same GameObject as the player's
                // health.
                if (playerHealth.TryGetComponent(out playerParry))
                {
                    playerParry.PerfectParrySucceeded += OnPerfectParry;
                }

                if (playerHealth.TryGetComponent(out playerDodgeCounter))
                {
                    playerDodgeCounter.CounterStarted += OnDodgeCounter;
                }
            }

            RefreshMultiplier();
            // Lets listeners draw the starting state; currentHits is 0 on the first run.
            ComboChanged?.Invoke(currentHits, false);
        }

        /// <summary>
        /// Punto de aparición de los souls (el boss actual de la secuencia).
        /// </summary>
        public void SetSoulSpawnSource(Transform source)
        {
            soulSpawnSource = source;
        }

        private void Update()
        {
            if (!running || currentHits <= 0)
            {
                return;
            }

            // For example, with the last action at 10 s and the default 6 s timeout, the combo
            // breaks on the first frame after 16 s.
            if (Time.time - lastStyleActionTime > comboTimeoutSeconds)
            {
                ResetCombo();
            }
        }

        private void OnDestroy()
        {
            // The soul queue is stopped even if Begin never ran.
            if (soulQueueRoutine != null)
            {
                StopCoroutine(soulQueueRoutine);
                soulQueueRoutine = null;
            }

            if (!running)
            {
                return;
            }

            EnemyHealth.DamageApplied -= OnEnemyDamaged;

            if (playerHealth != null)
            {
                playerHealth.HitTaken -= OnPlayerHit;
                playerHealth.Died -= OnPlayerDied;
            }

            if (playerParry != null)
            {
                playerParry.PerfectParrySucceeded -= OnPerfectParry;
            }

            if (playerDodgeCounter != null)
            {
                playerDodgeCounter.CounterStarted -= OnDodgeCounter;
            }
        }

        private void OnEnemyDamaged(EnemyHealth health, int amount)
        {
            // Zero or negative damage still counts as one step, and pointsPerHit is paid once per
            // damage event rather than per point of damage.
            RegisterStyleAction(Mathf.Max(1, amount), pointsPerHit);
        }

        private void OnPerfectParry()
        {
            if (!running)
            {
                return;
            }

            RegisterStyleAction(perfectParryComboSteps, pointsPerPerfectParry);
        }

        private void OnDodgeCounter()
        {
            if (!running)
            {
                return;
            }

            RegisterStyleAction(dodgeCounterComboSteps, pointsPerDodgeCounter);
        }

        private void RegisterStyleAction(int hitSteps, int basePoints)
        {
            if (hitSteps > 0)
            {
                currentHits += hitSteps;
                hitsTowardSoulReward += hitSteps;
            }

            // The multiplier is recomputed before scoring, so the action that crosses a threshold
            // already scores at the new rate; with the defaults, the 5th hit scores 25 × 2 = 50.
            lastStyleActionTime = Time.time;
            RefreshMultiplier();
            AwardScore(basePoints);
            TryPaySoulRewards();
            ComboChanged?.Invoke(currentHits, true);
        }

        private void AwardScore(int basePoints)
        {
            if (basePoints <= 0)
            {
                return;
            }

            ScoreTracker.AddPoints(basePoints * Mathf.Max(1, comboMultiplier));
        }

        private void TryPaySoulRewards()
        {
            // A loop rather than an if, so one large action can pay several rewards; each reward
            // plays its own cue at the spawn origin.
            while (hitsTowardSoulReward >= HitsPerReward)
            {
                hitsTowardSoulReward -= HitsPerReward;
                GameAudio.PlaySfx(rewardCue, ResolveSoulSpawnOrigin());
                EnqueueSoulPickups(soulsPerReward);
                RewardEarned?.Invoke(soulsPerReward);
            }
        }

        private void EnqueueSoulPickups(int count)
        {
            if (count <= 0)
            {
                return;
            }

            // Without a prefab, souls skip the visual queue and go straight to persistent
            // progress.
            if (soulPrefab == null)
            {
                MetaProgress.AddSouls(count);
                return;
            }

            pendingSoulDrops += count;
            // Starts the coroutine only when none is running; the coroutine clears the field
            // itself once the queue is empty.
            soulQueueRoutine ??= StartCoroutine(SpawnSoulQueue());
        }

        private IEnumerator SpawnSoulQueue()
        {
            var wait = new WaitForSeconds(Mathf.Max(0.01f, soulQueueInterval));
            while (pendingSoulDrops > 0)
            {
                SpawnOneSoulPickup();
                pendingSoulDrops--;
                // Not waiting after the last drop lets the coroutine clear its field on the same
                // frame.
                if (pendingSoulDrops > 0)
                {
                    yield return wait;
                }
            }

            soulQueueRoutine = null;
        }

        private void SpawnOneSoulPickup()
        {
            if (soulPrefab == null)
            {
                MetaProgress.AddSouls(1);
                return;
            }

            Vector3 origin = ResolveSoulSpawnOrigin() + soulSpawnOffset;
            SoulPickup pickup = Instantiate(soulPrefab, origin + RandomSpawnOffset(), Quaternion.identity);
            pickup.Configure(1, 1);
        }

        /// <summary>
        /// Draws up to eight points inside the scatter circle and keeps the first one at least the
        /// minimum distance out. Otherwise it uses a random angle on a ring; with the defaults,
        /// that ring's radius is max(0.7, 1.15 × 0.75) = 0.8625. Offsets lie in the XY plane with z
        /// at 0.
        /// </summary>
        private Vector3 RandomSpawnOffset()
        {
            float minDistance = Mathf.Min(soulMinSpawnDistance, soulScatterRadius);
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector2 candidate = UnityEngine.Random.insideUnitCircle * soulScatterRadius;
                if (candidate.magnitude >= minDistance)
                {
                    return candidate;
                }
            }

            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            return new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f)
                * Mathf.Max(minDistance, soulScatterRadius * 0.75f);
        }

        /// <summary>
        /// Lookup order is the current boss, then the stored player health, then an object tagged
        /// Player, then this object.
        /// </summary>
        private Vector3 ResolveSoulSpawnOrigin()
        {
            if (soulSpawnSource != null)
            {
                return soulSpawnSource.position;
            }

            if (playerHealth != null)
            {
                return playerHealth.transform.position;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            return playerObject != null ? playerObject.transform.position : transform.position;
        }

        private void OnPlayerHit(OneHitHealth health)
        {
            ResetCombo();
        }

        private void OnPlayerDied(OneHitHealth health)
        {
            ResetCombo();
        }

        private void ResetCombo()
        {
            // Nothing is reset or sent when the combo is already empty, so repeated hits do not
            // spam ComboChanged.
            if (currentHits <= 0 && comboMultiplier <= 1)
            {
                return;
            }

            currentHits = 0;
            hitsTowardSoulReward = 0;
            RefreshMultiplier();
            ComboChanged?.Invoke(0, false);
        }

        private void RefreshMultiplier()
        {
            comboMultiplier = ComputeMultiplier(currentHits);
        }

        private int ComputeMultiplier(int hits)
        {
            int multiplier = 1;
            // A null array means no thresholds, so the multiplier stays at x1.
            if (multiplierHitThresholds == null)
            {
                return multiplier;
            }

            for (int i = 0; i < multiplierHitThresholds.Length; i++)
            {
                if (hits >= multiplierHitThresholds[i] && multiplierHitThresholds[i] > 0)
                {
                    multiplier++;
                }
            }

            return multiplier;
        }
    }
}
