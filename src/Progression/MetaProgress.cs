/*
 * Keeps soul and crystal totals in PlayerPrefs and reads them back on every access instead of
 * caching them. Each successful add or spend writes the new total, saves at once and raises the
 * matching event so listeners can refresh. ResetAll deletes all three keys, resets the high-score
 * store as well, and raises both events so listeners see the zeroed totals.
 */
namespace TopDown.Progression
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Persistent souls + crystals shared across runs.
    /// Backed by PlayerPrefs; reset via <see cref="ResetAll"/>.
    /// </summary>
    public static class MetaProgress
    {
        public static event Action SoulsChanged;
        public static event Action CrystalsChanged;

        const string SoulsKey = "meta.souls";
        /// <summary>
        /// Legacy key, still reset in ResetAll so old saves don't linger.
        /// </summary>
        const string LegacyExtraLivesKey = "meta.extraLives";
        const string CrystalsKey = "meta.crystals";

        /// <summary>
        /// GetInt falls back to 0 when the key is absent, so after ResetAll both totals read as 0.
        /// </summary>
        public static int Souls => PlayerPrefs.GetInt(SoulsKey, 0);
        public static int Crystals => PlayerPrefs.GetInt(CrystalsKey, 0);

        public static void AddSouls(int amount)
        {
            // Zero or negative amounts are ignored, with no save and no event.
            if (amount <= 0) return;
            PlayerPrefs.SetInt(SoulsKey, Souls + amount);
            PlayerPrefs.Save();
            SoulsChanged?.Invoke();
        }

        public static bool TrySpendSouls(int amount)
        {
            // This checks before subtracting. With 5 souls, spending 7 returns false and changes
            // nothing, so the total can't go negative through this method.
            if (amount <= 0 || Souls < amount) return false;
            PlayerPrefs.SetInt(SoulsKey, Souls - amount);
            PlayerPrefs.Save();
            SoulsChanged?.Invoke();
            return true;
        }

        public static void AddCrystals(int amount)
        {
            if (amount <= 0) return;
            PlayerPrefs.SetInt(CrystalsKey, Crystals + amount);
            PlayerPrefs.Save();
            CrystalsChanged?.Invoke();
        }

        public static bool TrySpendCrystals(int amount)
        {
            if (amount <= 0 || Crystals < amount) return false;
            PlayerPrefs.SetInt(CrystalsKey, Crystals - amount);
            PlayerPrefs.Save();
            CrystalsChanged?.Invoke();
            return true;
        }

        public static void ResetAll()
        {
            PlayerPrefs.DeleteKey(SoulsKey);
            PlayerPrefs.DeleteKey(LegacyExtraLivesKey);
            PlayerPrefs.DeleteKey(CrystalsKey);
            HighScoreStore.Reset();
            // This single Save comes after all three deletions, so they are written together.
            PlayerPrefs.Save();
            SoulsChanged?.Invoke();
            CrystalsChanged?.Invoke();
        }
    }
}
