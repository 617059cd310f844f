using System;
using TopDown.Core;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDown.Progression
{
    /// <summary>
    /// Drives the run Score. Kills (multiplied by the current combo), perfect-dodge counter kills,
    /// cleared waves and level-ups add points; the combo breaks when no kill lands in time and is cut
    /// down when the player is hit. Scene singleton that other systems report to through static calls.
    /// </summary>
    public class ScoreTracker : MonoBehaviour
    {
        [Header("Scoring")]
        [SerializeField, Min(0)] private int pointsPerKill = 100;
        [SerializeField, Min(0)] private int pointsPerWaveCleared = 250;
        [SerializeField, Min(0)] private int waveClearedMultiplier = 1;
        [SerializeField, Min(0)] private int pointsPerLevelUp = 100;

        [Tooltip("Bonus for a perfect-dodge counter kill, added on top of the kill points.")]
        [SerializeField, Min(0)] private int counterKillBonus = 200;

        [Header("Combo")]
        [Tooltip("Chained kills needed for x2, x3, x4... Kill points are multiplied; wave clears and level-ups are not.")]
        [SerializeField]
        private int[] comboKillThresholds = new int[] { 5, 12, 20, 35 };

        [Tooltip("Seconds without a kill before the combo breaks.")]
        [SerializeField, Min(0.5f)] private float comboTimeoutSeconds = 6f;

        [Tooltip("Combo steps a counter kill is worth (stylish kills build combo faster).")]
        [SerializeField, Min(1)] private int counterKillComboSteps = 2;

        /// <summary>Fired whenever the displayed score changes (kill, wave, level-up).</summary>
        public static event Action<int> ScoreChanged;

        /// <summary>Fired when the combo changes: (comboKills, multiplier, grew).</summary>
        public static event Action<int, int, bool> ComboChanged;

        public static ScoreTracker Instance { get; private set; }
        public int Score { get; private set; }
        public int ComboKills { get; private set; }
        public int ComboMultiplier { get; private set; } = 1;

        /// <summary>Fraction of the combo bar remaining until it breaks (for the UI bar).</summary>
        public float ComboTimeRemaining01
        {
            get
            {
                if (ComboKills <= 0) return 0f;
                float elapsed = Time.time - lastComboKillTime;
                // Uses the same 0.5 s floor as the inspector minimum, so a bad value cannot divide
                // by zero. Example: 3 s after a kill with a 6 s timeout, the bar reads 0.5.
                return Mathf.Clamp01(1f - elapsed / Mathf.Max(0.5f, comboTimeoutSeconds));
            }
        }

        private float keepComboFractionOnHit;
        private float lastComboKillTime;
        private OneHitHealth trackedPlayerHealth;
        private WaveSpawner _trackedSpawner;
        private PlayerExperience _trackedExp;

        private void Awake()
        {
            // Destroys only this component, not the GameObject, so other components on a duplicate
            // survive.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            Score = 0;
        }

        private void Start()
        {
            WaveSpawner spawner = FindAnyObjectByType<WaveSpawner>();
            if (spawner != null)
            {
                spawner.WaveCleared += OnWaveCleared;
                _trackedSpawner = spawner;
            }

            PlayerExperience experience = FindAnyObjectByType<PlayerExperience>();
            if (experience != null)
            {
                experience.LeveledUp += OnLeveledUp;
                _trackedExp = experience;
            }

            // Getting hit breaks the combo.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            // Without a tagged player that has OneHitHealth, hits never cut the combo; only the
            // timeout still breaks it.
            if (player != null && player.TryGetComponent(out trackedPlayerHealth))
            {
                trackedPlayerHealth.HitTaken += OnPlayerHit;
            }
        }

        private void Update()
        {
            if (ComboKills > 0 && Time.time - lastComboKillTime > comboTimeoutSeconds)
            {
                SetComboKills(0, grew: false); // break keeps the banked score
            }
        }

        private void OnDestroy()
        {
            if (_trackedSpawner != null) _trackedSpawner.WaveCleared -= OnWaveCleared;
            if (_trackedExp != null) _trackedExp.LeveledUp -= OnLeveledUp;
            if (trackedPlayerHealth != null) trackedPlayerHealth.HitTaken -= OnPlayerHit;
            if (Instance == this)
            {
                Instance = null;
                // Clearing the static events drops subscribers that would otherwise outlive this
                // scene. Only the live instance clears them, so a rejected duplicate leaves them
                // alone.
                ScoreChanged = null;
                ComboChanged = null;
            }
        }

        /// <summary>Called for each player-caused enemy kill. Grows the combo (and its multiplier).</summary>
        public static void AddKill(int bonusPoints = 0)
        {
            // Boss rush scores no kills and builds no combo. AddPoints and AddLevelUp have no such
            // check.
            if (Instance == null || BossRushController.IsActive) return;
            Instance.SetComboKills(Instance.ComboKills + 1, grew: true);
            // The multiplier is read after SetComboKills, so the kill that crosses a threshold
            // already scores at the new rate. Example: the 5th kill with thresholds {5,12,...}
            // scores 100 x2 = 200.
            Instance.Score += (Instance.pointsPerKill + Mathf.Max(0, bonusPoints)) * Instance.ComboMultiplier;
            ScoreChanged?.Invoke(Instance.Score);
        }

        /// <summary>
        /// A perfect-dodge counter kill: boosted points, extra combo steps, and a flat bonus.
        /// Rewards the dodge-to-counter play as a real score strategy.
        /// </summary>
        public static void AddCounterKill()
        {
            if (Instance == null || BossRushController.IsActive) return;
            // Steps are floored at 1 so a counter kill always grows the combo by at least one
            // kill.
            Instance.SetComboKills(Instance.ComboKills + Mathf.Max(1, Instance.counterKillComboSteps), grew: true);
            Instance.Score += (Instance.pointsPerKill + Instance.counterKillBonus) * Instance.ComboMultiplier;
            ScoreChanged?.Invoke(Instance.Score);
        }

        /// <summary>
        /// Awards a flat score bonus for deliberate play so style and build routing read in the score,
        /// not only in kill streaks. Ignores non-positive amounts.
        /// </summary>
        public static void AddPoints(int points)
        {
            if (Instance == null || points <= 0) return;
            Instance.Score += points;
            ScoreChanged?.Invoke(Instance.Score);
        }

        /// <summary>
        /// Upgrades: how much of the combo a hit keeps. The highest fraction granted so far wins.
        /// </summary>
        public static void SetKeepComboFractionOnHit(float fraction)
        {
            // Takes the larger of the current and new fraction, so a weaker upgrade never lowers
            // it, and the result stays within 0..1.
            if (Instance != null) Instance.keepComboFractionOnHit = Mathf.Clamp01(Mathf.Max(Instance.keepComboFractionOnHit, fraction));
        }

        /// <summary>
        /// Adds the level-up points to the score.
        /// </summary>
        public static void AddLevelUp()
        {
            if (Instance == null) return;
            Instance.Score += Instance.pointsPerLevelUp;
            ScoreChanged?.Invoke(Instance.Score);
        }

        /// <summary>
        /// Snapshot of the run's total score if the round ends now (0 when no tracker exists).
        /// </summary>
        public static int FinalizeScore()
        {
            if (Instance == null) return 0;
            return Instance.Score;
        }

        private void OnWaveCleared(int wave)
        {
            if (BossRushController.IsActive) return;
            // The first wave pays the base amount and each later wave adds base x multiplier more.
            // Example: with 250 and x1, wave 3 pays 250 + 2*250*1 = 750. A wave number of 0 or
            // below would go negative, so the result is clamped to 0.
            int points = pointsPerWaveCleared + (wave - 1) * pointsPerWaveCleared * waveClearedMultiplier;
            Score += Mathf.Max(0, points);
            ScoreChanged?.Invoke(Score);
        }

        /// <summary>
        /// Level-ups reach the score through this event as well as AddLevelUp, so calling both for
        /// one level-up counts it twice.
        /// </summary>
        private void OnLeveledUp(PlayerExperience _, int level)
        {
            if (BossRushController.IsActive) return;
            Score += pointsPerLevelUp;
            ScoreChanged?.Invoke(Score);
        }

        private void OnPlayerHit(OneHitHealth _)
        {
            if (ComboKills <= 0) return;
            // Keeps a floored share of the chain, so with the default fraction 0 any hit breaks
            // the combo. Example: 13 kills with 0.5 kept leaves 6, which drops x3 to x2.
            SetComboKills(Mathf.FloorToInt(ComboKills * keepComboFractionOnHit), grew: false);
        }

        private void SetComboKills(int kills, bool grew)
        {
            ComboKills = Mathf.Max(0, kills);
            ComboMultiplier = ComputeMultiplier(ComboKills);
            // Only growth restarts the timeout, so a cut from a hit leaves the remaining combo on
            // its old clock.
            if (grew) lastComboKillTime = Time.time;
            ComboChanged?.Invoke(ComboKills, ComboMultiplier, grew);
        }

        private int ComputeMultiplier(int kills)
        {
            int multiplier = 1;
            if (comboKillThresholds == null) return multiplier;
            for (int i = 0; i < comboKillThresholds.Length; i++)
            {
                // Thresholds are counted, not walked in order, so the multiplier is 1 plus the
                // number of positive thresholds reached. An unsorted array still works, and
                // entries of zero or below never count.
                if (kills >= comboKillThresholds[i] && comboKillThresholds[i] > 0) multiplier++;
            }
            return multiplier;
        }
    }
}
