using System;
using System.Globalization;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Persisted recency clock for the coin score, in UTC.
    /// Stores the last seen score and the moment it last rose, so the
    /// value survives relaunches between sessions.
    /// </summary>
    public static class CoinAwardRecency
    {
        const string LastScoreKey = "AWARDS_COINS_LAST_SCORE";
        const string ChangedAtKey = "AWARDS_COINS_CHANGED_AT";

        /// <summary>
        /// Returns the moment the coin count last rose, or null when it has
        /// never been observed risen. A drop to a positive score refreshes the
        /// stored score but leaves the recency clock untouched. A non-positive
        /// score keeps the clock and never downgrades a positive stored score.
        /// </summary>
        public static DateTime? Observe(long totalScore)
        {
            long? storedScore = ReadLong(LastScoreKey);
            long? storedChangedTicks = ReadLong(ChangedAtKey);
            DateTime? storedChangedAt = storedChangedTicks.HasValue
                ? new DateTime(storedChangedTicks.Value, DateTimeKind.Utc)
                : (DateTime?)null;

            Step(
                storedScore,
                storedChangedAt,
                totalScore,
                DateTime.UtcNow,
                out long? newScore,
                out DateTime? newChangedAt);

            // Writes and saves only on change; nullable comparison treats null and null as equal.
            if (newScore != storedScore || newChangedAt != storedChangedAt)
            {
                WriteLong(LastScoreKey, newScore);
                // A null clock deletes the key rather than storing a placeholder.
                WriteLong(ChangedAtKey, newChangedAt.HasValue
                    ? (long?)newChangedAt.Value.Ticks
                    : null);
                PlayerPrefs.Save();
            }

            return newChangedAt;
        }

        /// <summary>
        /// Clock update on a fresh sample: stamps <paramref name="nowUtc"/> when
        /// the score rose over a remembered baseline, otherwise keeps the
        /// clock (null on a first-ever positive sample). The score is always
        /// refreshed when positive.
        /// </summary>
        public static void Step(
            long? storedScore,
            DateTime? storedAt,
            long score,
            DateTime nowUtc,
            out long? newScore,
            out DateTime? newAt)
        {
            newScore = storedScore;
            newAt = storedAt;

            // Zero or negative samples keep both stored values, so a transient zero never resets
            // the baseline.
            if (score <= 0)
                return;

            // A first positive sample only sets the baseline and stamps no time. Example: stored
            // 10, score 15 gives newAt = now and newScore 15. Stored 15, score 12 keeps newAt and
            // lowers newScore to 12.
            if (storedScore.HasValue && score > storedScore.Value)
                newAt = nowUtc;

            newScore = score;
        }

        static long? ReadLong(string key)
        {
            if (!PlayerPrefs.HasKey(key))
                return null;

            // An unparsable stored string reads as absent. Invariant culture on both read and
            // write keeps the format independent of device locale.
            return long.TryParse(
                PlayerPrefs.GetString(key),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long value)
                ? value
                : (long?)null;
        }

        static void WriteLong(string key, long? value)
        {
            if (value.HasValue)
                PlayerPrefs.SetString(key, value.Value.ToString(CultureInfo.InvariantCulture));
            else
                PlayerPrefs.DeleteKey(key);
        }
    }
}
