namespace TopDown.Progression
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Per-run XP + level. Geometric curve so early levels come fast and later
    /// levels ask the player to commit more kills per unlock. Kept deliberately
    /// small-scope; balance numbers are tunable in the inspector.
    /// </summary>
    public class PlayerExperience : MonoBehaviour
    {
        [Header("Progression")]
        [SerializeField, Min(1)] int startingLevel = 1;
        [Tooltip("XP needed to reach level 2.")]
        [SerializeField, Min(1)] int baseXpToLevel = 8;
        [Tooltip("Extra flat XP added to the requirement each level.")]
        [SerializeField, Min(0)] int xpToLevelIncrement = 5;
        [Tooltip("Geometric growth applied on top of the flat requirement.")]
        [SerializeField, Range(1f, 2f)] float xpGrowthMultiplier = 1.12f;

        int level;
        int currentXp;
        int xpToNext;

        public event Action<PlayerExperience> ExperienceChanged;
        public event Action<PlayerExperience, int> LeveledUp;

        public int Level => level;
        public int CurrentXp => currentXp;
        public int XpToNext => xpToNext;
        /// <summary>
        /// Guards the division when xpToNext is not positive; the bar never exceeds full.
        /// </summary>
        public float NormalizedXp => xpToNext <= 0 ? 0f : Mathf.Clamp01((float)currentXp / xpToNext);

        void Awake()
        {
            // Clamps so a level below 1 can never feed the cost curve.
            level = Mathf.Max(1, startingLevel);
            xpToNext = ComputeXpToNext(level);
            currentXp = 0;
        }

        void Start()
        {
            // Fire once at the start so any HUD/bar bound before the first XP
            // gain renders a valid initial fill.
            ExperienceChanged?.Invoke(this);
        }

        public void AddExperience(int amount)
        {
            if (amount <= 0) return;
            currentXp += amount;

            // A loop rather than an if, so a single large gain can cross several levels, each
            // raising LeveledUp. Leftover XP carries over. With defaults (8, 5, 1.12), gaining 30
            // at level 1: 30-8=22, then 22-15=7 at level 3, where 23 is needed.
            while (currentXp >= xpToNext)
            {
                currentXp -= xpToNext;
                level += 1;
                xpToNext = ComputeXpToNext(level);
                LeveledUp?.Invoke(this, level);
            }

            ExperienceChanged?.Invoke(this);
        }

        int ComputeXpToNext(int forLevel)
        {
            // forLevel = current level. Level 1 -> 2 costs baseXpToLevel, etc.
            float flat = baseXpToLevel + (forLevel - 1) * xpToLevelIncrement;
            // Level n costs (base + (n-1)*increment) * multiplier^(n-1), rounded. With defaults,
            // level 2 costs round(13*1.12)=15 and level 3 costs round(18*1.2544)=23. The minimum
            // of 1 keeps the level-up loop from spinning on a zero cost.
            return Mathf.Max(1, Mathf.RoundToInt(flat * Mathf.Pow(xpGrowthMultiplier, forLevel - 1)));
        }
    }
}
