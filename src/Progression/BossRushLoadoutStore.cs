/*
 * Keeps the Boss Rush loadout as one JSON blob in PlayerPrefs. It loads lazily into a cached
 * SaveData through the Data property, which fills in missing arrays and resizes wrong-length ones
 * before any caller sees them. Each purchase spends souls or crystals through MetaProgress first
 * and changes the cached data only if that spend succeeds. Every change is then written through
 * Save, which raises Changed. A card can be equipped only once it is bought and only into an
 * unlocked slot (level above 0).
 */
using UnityEngine;

namespace TopDown.Progression
{
    // Persistent loadout for the Boss Rush mode: purchased cards, slot levels, the
    // card equipped in each slot, and bought extra run lives, kept between runs.
    //
    // Slot index 0 starts at level 1. Slot index 1's first level costs
    // Slot2UnlockSoulCost souls. Every other step costs crystals: slot + 1 for a
    // slot's first level, then the current level + 1, up to MaxSlotLevel.
    public static class BossRushLoadoutStore
    {
        // A purchasable card: its upgrade type, the magnitude each stack grants,
        // its max stacks, its soul cost, and whether it is an evolution.
        public readonly struct CardInfo
        {
            public readonly UpgradeType Type;
            public readonly float Magnitude;
            public readonly int MaxStacks;
            public readonly int SoulCost;
            public readonly bool IsEvolution;

            public CardInfo(UpgradeType type, float magnitude, int maxStacks, int soulCost, bool isEvolution)
            {
                Type = type;
                Magnitude = magnitude;
                MaxStacks = maxStacks;
                SoulCost = soulCost;
                IsEvolution = isEvolution;
            }
        }

        // What each upgrade card grants (magnitude, max stacks, souls).
        public static readonly CardInfo[] Catalog =
        {
            new CardInfo(UpgradeType.MoveSpeed,            0.12f, 5, 30, false),
            new CardInfo(UpgradeType.ParryWindow,          0.03f, 4, 30, false),
            new CardInfo(UpgradeType.DodgeWindow,          0.03f, 4, 30, false),
            new CardInfo(UpgradeType.DodgeCooldown,        0.08f, 3, 30, false),
            new CardInfo(UpgradeType.SoulMagnet,           0.6f,  3, 30, false),
            new CardInfo(UpgradeType.Determination,        0.5f,  1, 40, false),
            new CardInfo(UpgradeType.CounterBurningGround, 1f,    1, 50, false),
            new CardInfo(UpgradeType.ParryRiposte,         1f,    2, 50, false),
            new CardInfo(UpgradeType.CounterChain,         1f,    2, 75, true),
            new CardInfo(UpgradeType.SlowMoMaster,         0.12f, 2, 75, true),
        };

        /// <summary>
        /// Single PlayerPrefs key holding the whole serialized SaveData.
        /// </summary>
        private const string PrefsKey = "meta.bossrush.loadout";
        /// <summary>
        /// Marks an empty slot in the equipped array, which stores card types as ints.
        /// </summary>
        private const int EmptySlot = -1;
        public const int SlotCount = 4;
        public const int MaxSlotLevel = 3;

        public const int Slot2UnlockSoulCost = 400; // soul price for slot 2's unlock

        [System.Serializable]
        private class SaveData
        {
            public int rushLives;
            /// <summary>
            /// Holds bought cards as UpgradeType values cast to int.
            /// </summary>
            public System.Collections.Generic.List<int> purchased = new System.Collections.Generic.List<int>();
            // Index 0 = Slot 1 (starts unlocked). Others start locked at 0.
            public int[] slotLevels = { 1, 0, 0, 0 };
            /// <summary>
            /// Each entry is an UpgradeType cast to int, or EmptySlot.
            /// </summary>
            public int[] equipped = { EmptySlot, EmptySlot, EmptySlot, EmptySlot };
        }

        private static SaveData _cache;

        public static event System.Action Changed;

        public static bool TryGetCardInfo(UpgradeType type, out CardInfo info)
        {
            for (int i = 0; i < Catalog.Length; i++)
            {
                // Linear scan where the first matching entry wins, so a type listed twice would
                // resolve to its first row.
                if (Catalog[i].Type == type) { info = Catalog[i]; return true; }
            }
            info = default;
            return false;
        }

        public static bool IsPurchased(UpgradeType type)
        {
            return Data.purchased.Contains((int)type);
        }

        public static bool TryPurchaseCard(UpgradeType type)
        {
            if (IsPurchased(type)) return false;
            if (!TryGetCardInfo(type, out var info)) return false;
            // Runs after the owned and unknown checks, so souls are never taken for a duplicate or
            // an uncatalogued card; if the spend fails, nothing is recorded.
            if (!MetaProgress.TrySpendSouls(info.SoulCost)) return false;
            Data.purchased.Add((int)type);
            Save();
            return true;
        }

        // -------- slots --------

        public static int GetSlotLevel(int slot)
        {
            if (!IsValidSlot(slot)) return 0;
            // Guards against out-of-range stored values, e.g. a saved 7 reads as 3 and a saved -2
            // reads as 0.
            return Mathf.Clamp(Data.slotLevels[slot], 0, MaxSlotLevel);
        }

        // True when the next step for this slot costs souls (just the first step
        // for slot index 1); otherwise it costs crystals.
        public static bool NextSlotStepCostsSouls(int slot)
        {
            // Example: slot index 1 at level 0 gives true; at level 1 or higher, or for any other
            // slot, it gives false.
            return IsValidSlot(slot) && slot == 1 && GetSlotLevel(slot) == 0;
        }

        public static int GetSlotUpgradeCost(int slot)
        {
            var current = GetSlotLevel(slot);
            // Example for slot index 2: the first step costs 3 crystals, then 2 (level 1 to 2),
            // then 3 (level 2 to 3); slot index 0 starts at level 1, so its upgrades cost 2 then
            // 3.
            return current == 0
                ? (slot == 1 ? Slot2UnlockSoulCost : slot + 1)
                : current + 1;
        }

        public static bool CanUpgradeSlot(int slot)
        {
            return IsValidSlot(slot) && GetSlotLevel(slot) < MaxSlotLevel;
        }

        public static bool TryUpgradeSlot(int slot)
        {
            if (!CanUpgradeSlot(slot)) return false;
            var cost = GetSlotUpgradeCost(slot);
            // Must be decided before the level changes, because after the increment the slot is no
            // longer at level 0; payment comes before any change, so a failed spend leaves the
            // data untouched.
            var paid = NextSlotStepCostsSouls(slot) ? MetaProgress.TrySpendSouls(cost) : MetaProgress.TrySpendCrystals(cost);
            if (!paid) return false;
            // Writes the clamped level plus one, which also replaces any out-of-range stored
            // value.
            Data.slotLevels[slot] = GetSlotLevel(slot) + 1;
            Save();
            return true;
        }

        // -------- equipped cards --------

        public static UpgradeType? GetEquipped(int slot)
        {
            // A locked slot (level 0) reports nothing, even if the equipped array still holds a
            // card id for it.
            if (!IsValidSlot(slot) || GetSlotLevel(slot) <= 0) return null;
            var raw = Data.equipped[slot];
            return raw == EmptySlot ? null : (UpgradeType?)raw;
        }

        // Equipping a card clears it from any other slot, so a card sits in at
        // most one of the four slots.
        public static bool TryEquip(int slot, UpgradeType type)
        {
            if (!IsValidSlot(slot) || GetSlotLevel(slot) <= 0) return false;
            if (!IsPurchased(type)) return false;
            for (int i = 0; i < SlotCount; i++)
            {
                if (Data.equipped[i] == (int)type) Data.equipped[i] = EmptySlot;
            }
            Data.equipped[slot] = (int)type;
            Save();
            return true;
        }

        public static void Unequip(int slot)
        {
            // Returns without saving or raising Changed when the slot is already empty.
            if (!IsValidSlot(slot) || Data.equipped[slot] == EmptySlot) return;
            Data.equipped[slot] = EmptySlot;
            Save();
        }

        // -------- buyable run lives --------
        // Each life bought raises the cost of the next one (25/40/55/...).
        public static int RushExtraLives => Data.rushLives;
        /// <summary>
        /// Price is 25 plus 15 per life already owned, so after three purchases the next one costs
        /// 70.
        /// </summary>
        public static int RushLifeSoulCost => 25 + RushExtraLives * 15;
        /// <summary>
        /// Zero, so both crystal branches in TryBuyRushLife are skipped.
        /// </summary>
        public static int RushLifeCrystalCost => 0;

        public static bool TryBuyRushLife()
        {
            // Checks the balance up front so that no spend is attempted when it cannot cover the
            // price.
            if (MetaProgress.Souls < RushLifeSoulCost) return false;
            if (RushLifeCrystalCost > 0 && MetaProgress.Crystals < RushLifeCrystalCost) return false;
            if (!MetaProgress.TrySpendSouls(RushLifeSoulCost)) return false;
            if (RushLifeCrystalCost > 0 && !MetaProgress.TrySpendCrystals(RushLifeCrystalCost))
            {
                // Refunds the souls when the crystal part fails, so a failed purchase never
                // charges only half.
                MetaProgress.AddSouls(RushLifeSoulCost);
                return false;
            }
            Data.rushLives++;
            Save();
            return true;
        }

        public static void ResetAll()
        {
            // Replaces the cache before deleting the key, so the next Data read does not bring
            // back the old values; the key stays absent until the next Save.
            _cache = new SaveData();
            PlayerPrefs.DeleteKey(PrefsKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        private static SaveData Data
        {
            get
            {
                if (_cache != null) return _cache;
                // A blank string or unparsable JSON falls through to a fresh default SaveData.
                var raw = PlayerPrefs.GetString(PrefsKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    try { _cache = JsonUtility.FromJson<SaveData>(raw); }
                    catch (System.Exception) { _cache = null; }
                }
                if (_cache == null) _cache = new SaveData();
                // Runs on both loaded and fresh data, so callers can always index slotLevels and
                // equipped by slot.
                NormalizeArrays(_cache);
                return _cache;
            }
        }

        private static void NormalizeArrays(SaveData data)
        {
            bool changed = false;
            if (data.slotLevels == null || data.slotLevels.Length != SlotCount)
            {
                var resized = new int[SlotCount];
                // Used only when no stored value exists for index 0; the copy loop overwrites it
                // otherwise. Example: a stored [2,1] becomes [2,1,0,0].
                resized[0] = 1; // slot 1 starts unlocked
                for (int i = 0; data.slotLevels != null && i < data.slotLevels.Length && i < SlotCount; i++)
                    resized[i] = data.slotLevels[i];
                data.slotLevels = resized;
                changed = true;
            }
            if (data.equipped == null || data.equipped.Length != SlotCount)
            {
                var resized = new int[SlotCount];
                for (int i = 0; i < SlotCount; i++)
                    resized[i] = data.equipped != null && i < data.equipped.Length ? data.equipped[i] : EmptySlot;
                data.equipped = resized;
                changed = true;
            }
            // Not counted as a change, so a null list alone is not written back.
            data.purchased ??= new System.Collections.Generic.List<int>();
            if (changed)
            {
                // Writes directly rather than through Save, so loading never raises Changed.
                PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(data));
                PlayerPrefs.Save();
            }
        }

        private static void Save()
        {
            // Serializes the whole cached data on every change.
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(Data));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Valid indices run from 0 to SlotCount - 1.
        /// </summary>
        private static bool IsValidSlot(int slot) => slot >= 0 && slot < SlotCount;
    }
}
