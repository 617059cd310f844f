using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Progression
{
    // Top-10 score leaderboard: a finished run submits its score under three-letter
    // initials, and the table keeps the ten biggest. Entries persist in PlayerPrefs
    // (JSON).
    public static class HighScoreStore
    {
        [System.Serializable]
        public struct Entry
        {
            public string initials; // three uppercase letters
            public int score;

            public Entry(string initials, int score)
            {
                this.initials = initials;
                this.score = score;
            }
        }

        [System.Serializable]
        private class EntryList
        {
            public List<Entry> entries = new List<Entry>();
        }

        private const string PrefsKey = "meta.highScores";
        private const int MaxEntries = 10;

        public static event System.Action Changed;

        public static int Capacity => MaxEntries;

        public static List<Entry> GetEntries()
        {
            var raw = PlayerPrefs.GetString(PrefsKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw)) return new List<Entry>();
            // A null parse result or a parse error gives an empty board, so callers never see an
            // exception.
            try { return JsonUtility.FromJson<EntryList>(raw)?.entries ?? new List<Entry>(); }
            catch (System.Exception) { return new List<Entry>(); }
        }

        // Whether a finished run's score earns a spot on the board. The list is kept
        // sorted and capped at ten, so a positive score qualifies while fewer than
        // ten entries exist or when it beats the current last entry.
        public static bool Qualifies(int score)
        {
            if (score <= 0) return false;
            var entries = GetEntries();
            // Depends on the stored list being sorted highest first. A score that only ties the
            // tenth entry does not qualify.
            return entries.Count < MaxEntries || score > entries[entries.Count - 1].score;
        }

        // Inserts the run's score under the given initials and returns its 1-based
        // leaderboard rank, or 0 if off the board.
        public static int Submit(string initials, int score)
        {
            if (score <= 0 || !Qualifies(score)) return 0;
            var entries = GetEntries();
            entries.Add(new Entry(SanitizeInitials(initials), score));
            // Sorts descending, so index 0 is rank 1.
            entries.Sort((a, b) => b.score.CompareTo(a.score));
            // Drops everything past the tenth entry.
            if (entries.Count > MaxEntries) entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
            var wrapper = new EntryList { entries = entries };
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(wrapper));
            PlayerPrefs.Save();
            Changed?.Invoke();
            // Ranks by matching score and sanitized initials. If FindIndex returns -1, the result
            // is 0.
            return entries.FindIndex(e => e.score == score && e.initials == SanitizeInitials(initials)) + 1;
        }

        public static void Reset()
        {
            PlayerPrefs.DeleteKey(PrefsKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        // Three uppercase letters; anything off-shape is padded/scrubbed with 'A' so
        // the stored leaderboard always holds a well-formed three-letter name.
        private static string SanitizeInitials(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "AAA";
            var chars = new char[3];
            for (int i = 0; i < 3; i++)
                chars[i] = i < raw.Length && char.IsLetter(raw[i]) ? char.ToUpperInvariant(raw[i]) : 'A';
            return new string(chars);
        }
    }
}
