/*
 * Resolves the license tier and per-feature values from the last server answer, which is kept both
 * in memory and in PlayerPrefs. RefreshRoutine fetches a new answer and passes it to
 * ApplyServerBody, which parses it, stores the raw body with its fetch time, and raises Changed
 * when the resolved entitlement differs. Every read through Current calls Resolve. Resolve loads
 * the stored answer once and uses it for up to fourteen days, and otherwise builds a state from
 * the compiled tier table. Test setters can override both the state and the clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.Scripts.Auth;
using UnityEngine;

namespace Assets.Scripts.App
{
    // Entitlement state. The server is authoritative; its last response is cached in
    // PlayerPrefs and trusted for a grace period, switching to the next tier as soon as
    // its own embedded valid_until passes.
    public sealed class LicenseState
    {
        public LicenseTier Tier;
        public System.DateTime? ValidUntil;
        public LicenseTier? NextTier;
        /// <summary>
        /// The server clock at fetch time; Resolve advances it by the local time elapsed since the
        /// fetch to decide whether ValidUntil has passed.
        /// </summary>
        public DateTime ServerTime;
        /// <summary>
        /// Set only by ForTier; Parse leaves it false.
        /// </summary>
        public bool IsFallback;
        public string LicenseCode = "";
        /// <summary>
        /// Keyed by FeatureCodes string codes; GetInt reads a missing key as zero, which means
        /// disabled.
        /// </summary>
        public readonly Dictionary<string, long> Features = new Dictionary<string, long>();

        /// <summary>
        /// Builds a state from the compiled tier table, giving each feature in FeatureCodes.All a 1
        /// if the tier includes it and a 0 otherwise. Each call returns a new object, so states are
        /// compared with SameEntitlement rather than by reference.
        /// </summary>
        public static LicenseState ForTier(LicenseTier tier, DateTime? validUntil, LicenseTier? nextTier, DateTime now)
        {
            var state = new LicenseState
            {
                Tier = tier,
                ValidUntil = validUntil,
                NextTier = nextTier,
                ServerTime = now,
                IsFallback = true
            };
            foreach (Feature feature in FeatureCodes.All)
            {
                state.Features[FeatureCodes.ToCode(feature)] = FeatureCodes.TierIncludes(tier, feature) ? 1 : 0;
            }
            return state;
        }
    }

    public static class LicenseService
    {
        public const string PrefsKeyBody = "LICENSE_STATE";
        public const string PrefsKeyFetchedAt = "LICENSE_STATE_FETCHED_AT";

        // Cache validity: 14 days
        public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(14);

        /// <summary>
        /// The in-memory copy of the stored server answer, paired with its local UTC fetch time;
        /// cacheLoaded makes EnsureCacheLoaded read PlayerPrefs only once.
        /// </summary>
        private static LicenseState cachedServerState;
        private static DateTime cachedFetchedAtUtc;
        private static bool cacheLoaded;

        // Test doubles
        private static LicenseState testState;
        /// <summary>
        /// When set, replaces DateTime.UtcNow in UtcNow; Parse and SetTestTier still read the real
        /// clock.
        /// </summary>
        private static Func<DateTime> testUtcNowProvider;

        public static event Action Changed;

        private static DateTime UtcNow
        {
            get { return testUtcNowProvider != null ? testUtcNowProvider() : DateTime.UtcNow; }
        }

        /// <summary>
        /// Resolved afresh on every read, so Tier, ValidUntil and each GetInt call each resolve
        /// separately.
        /// </summary>
        public static LicenseState Current
        {
            get { return Resolve(UtcNow); }
        }

        public static LicenseTier Tier
        {
            get { return Current.Tier; }
        }

        public static DateTime? ValidUntil
        {
            get { return Current.ValidUntil; }
        }

        public static bool IsEnabled(Feature feature)
        {
            // Any nonzero value enables the feature, including a negative one.
            return GetInt(feature) != 0L;
        }

        public static long GetInt(Feature feature)
        {
            long value;
            return Current.Features.TryGetValue(FeatureCodes.ToCode(feature), out value) ? value : 0L;
        }

        public static LicenseTier RequiredTierFor(Feature feature)
        {
            return FeatureCodes.RequiredTier(feature);
        }

        // Cached server answer while inside the grace period; otherwise the compiled
        // fallback (beta-era Master until ApplicationSettings.BetaLicenseExpiryDate, then Free).
        public static LicenseState Resolve(DateTime utcNow)
        {
            // A test state overrides everything, including the stored answer.
            if (testState != null)
            {
                return testState;
            }

            EnsureCacheLoaded();

            // The stored answer applies while its age is at most 14 days; a negative age, as after
            // the device clock moves back, also passes this check.
            if (cachedServerState != null && (utcNow - cachedFetchedAtUtc) <= OfflineGracePeriod)
            {
                // Example: an answer fetched at local 10:00 with server_time 09:58 and valid_until
                // 12:00. At local 13:00 the projected time is 12:58, which is past valid_until, so
                // the NextTier state is returned.
                DateTime projectedNow = cachedServerState.ServerTime + (utcNow - cachedFetchedAtUtc);
                if (!cachedServerState.ValidUntil.HasValue || projectedNow < cachedServerState.ValidUntil.Value)
                {
                    return cachedServerState;
                }
                // Once the entitlement expires, returns a new fallback state for NextTier, or Free
                // when none was sent, with no expiry of its own.
                return LicenseState.ForTier(cachedServerState.NextTier ?? LicenseTier.Free, null, null, utcNow);
            }

            return CompiledFallback(utcNow);
        }

        public static LicenseState CompiledFallback(DateTime utcNow)
        {
            // Up to and including ApplicationSettings.BetaLicenseExpiryDate the fallback is
            // Master, reporting that date as ValidUntil and Free as NextTier.
            if (utcNow <= ApplicationSettings.BetaLicenseExpiryDate)
            {
                return LicenseState.ForTier(
                    LicenseTier.Master,
                    ApplicationSettings.BetaLicenseExpiryDate,
                    LicenseTier.Free,
                    utcNow);
            }
            return LicenseState.ForTier(LicenseTier.Free, null, null, utcNow);
        }

        // Pulls fresh entitlements; on any failure the cached/fallback state keeps applying.
        public static System.Collections.IEnumerator RefreshRoutine()
        {
            ApiResult result = null;
            string body = null;
            // LicenseApi.GetState reports through this callback; if it never calls back, both
            // locals stay null.
            yield return LicenseApi.GetState((r, b) => { result = r; body = b; });
            // A failed or empty response leaves the cache untouched, so the previous answer or the
            // fallback stays in force.
            if (result != null && result.Success && !string.IsNullOrEmpty(body))
            {
                // The fetch time is taken after the request completes, and comes from the test
                // clock when one is set.
                ApplyServerBody(body, UtcNow);
            }
        }

        // Returns true if the body parsed and was cached. Fires Changed if the entitlement moved.
        public static bool ApplyServerBody(string body, DateTime fetchedAtUtc)
        {
            // Parsing first means a bad body returns false without touching the cache or
            // PlayerPrefs.
            LicenseState parsed = Parse(body);
            if (parsed == null)
            {
                return false;
            }
            // The entitlement in force before the swap, including any stored answer loaded lazily
            // here, is the baseline for the Changed check.
            LicenseState previous = Resolve(fetchedAtUtc);

            cachedServerState = parsed;
            cachedFetchedAtUtc = fetchedAtUtc;
            cacheLoaded = true;
            PlayerPrefs.SetString(PrefsKeyBody, body);
            // Stored in the round-trip "o" format so that EnsureCacheLoaded can parse it back as
            // UTC.
            PlayerPrefs.SetString(PrefsKeyFetchedAt, fetchedAtUtc.ToString("o", CultureInfo.InvariantCulture));
            PlayerPrefs.Save();

            LicenseState now = Resolve(fetchedAtUtc);
            // While a test state is set, both resolves return that state, so no event fires here.
            if (!SameEntitlement(previous, now))
            {
                // The delegate is copied first so that the null check and the call use the same
                // handler list.
                var handlers = Changed;
                if (handlers != null)
                {
                    handlers();
                }
            }
            return true;
        }

        public static bool SameEntitlement(LicenseState a, LicenseState b)
        {
            if (a == null || b == null)
            {
                // Two nulls count as equal; a single null counts as different.
                return a == b;
            }
            // ServerTime, IsFallback and LicenseCode are ignored, so a refresh that only moves the
            // server clock raises no Changed.
            if (a.Tier != b.Tier || a.ValidUntil != b.ValidUntil || a.NextTier != b.NextTier)
            {
                return false;
            }
            // Equal counts, plus every key of a found in b with the same value, mean the two
            // dictionaries hold the same pairs.
            if (a.Features.Count != b.Features.Count)
            {
                return false;
            }
            foreach (var kv in a.Features)
            {
                long other;
                if (!b.Features.TryGetValue(kv.Key, out other) || other != kv.Value)
                {
                    return false;
                }
            }
            return true;
        }

        // Dictionary with keys: tier, license_code, next_tier, valid_until, server_time, features{}
        public static LicenseState Parse(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return null;
            }

            Dictionary<string, object> dict;
            try
            {
                // Any exception from MyJsonUtil.FromJson is swallowed, and the body is treated as
                // invalid.
                dict = MyJsonUtil.FromJson(body);
            }
            catch
            {
                return null;
            }
            if (dict == null || !dict.ContainsKey("tier"))
            {
                return null;
            }

            object tierValue;
            if (!dict.TryGetValue("tier", out tierValue) || tierValue == null)
            {
                return null;
            }
            // A missing server_time falls back to the real UTC clock; an unparseable valid_until
            // becomes null, which Resolve treats as no expiry.
            var state = new LicenseState
            {
                Tier = FeatureCodes.ParseTier(tierValue.ToString()),
                LicenseCode = ReadString(dict, "license_code"),
                ValidUntil = ReadDate(dict, "valid_until"),
                ServerTime = ReadDate(dict, "server_time") ?? DateTime.UtcNow
            };

            string next = ReadString(dict, "next_tier");
            // An absent or empty next_tier leaves NextTier null, so Resolve falls back to Free on
            // expiry.
            state.NextTier = string.IsNullOrEmpty(next) ? (LicenseTier?)null : FeatureCodes.ParseTier(next);

            object featuresValue;
            // features must arrive as a Dictionary<string, object>; any other shape leaves
            // Features empty, and every feature then reads as disabled.
            if (dict.TryGetValue("features", out featuresValue) &&
                featuresValue is Dictionary<string, object> features)
            {
                foreach (var kv in features)
                {
                    state.Features[kv.Key] = ToLong(kv.Value);
                }
            }
            return state;
        }

        /// <summary>
        /// true becomes 1 and false becomes 0, a long is kept as is, a double is truncated toward
        /// zero (2.9 becomes 2), and a numeric string is parsed. The string "true" gives 1, and
        /// anything else gives 0.
        /// </summary>
        private static long ToLong(object value)
        {
            if (value is bool flag)
            {
                return flag ? 1 : 0;
            }
            if (value is long l)
            {
                return l;
            }
            if (value is double d)
            {
                return (long)d;
            }
            if (value is string s)
            {
                long parsed;
                return long.TryParse(s, out parsed) ? parsed : (s == "true" ? 1 : 0);
            }
            return 0L;
        }

        /// <summary>
        /// A missing or null entry reads as an empty string, never as null.
        /// </summary>
        private static string ReadString(Dictionary<string, object> dict, string key)
        {
            object value;
            if (!dict.TryGetValue(key, out value) || value == null)
            {
                return "";
            }
            return value.ToString();
        }

        private static DateTime? ReadDate(Dictionary<string, object> dict, string key)
        {
            string s = ReadString(dict, key);
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            DateTime parsed;
            // A string without an offset is read as UTC, and one with an offset is converted to
            // UTC; a failed parse yields null.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)
                ? parsed
                : (DateTime?)null;
        }

        private static void EnsureCacheLoaded()
        {
            if (cacheLoaded)
            {
                return;
            }
            // Marked as loaded before reading, so empty or corrupt prefs are not read again on
            // each Resolve.
            cacheLoaded = true;

            string body = PlayerPrefs.GetString(PrefsKeyBody, "");
            string fetchedAt = PlayerPrefs.GetString(PrefsKeyFetchedAt, "");
            LicenseState parsed = Parse(body);
            DateTime fetchedAtUtc;
            // Both the body and its fetch time must parse; otherwise no stored answer is used and
            // Resolve goes to the compiled fallback.
            if (parsed != null &&
                DateTime.TryParse(fetchedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out fetchedAtUtc))
            {
                cachedServerState = parsed;
                cachedFetchedAtUtc = fetchedAtUtc;
            }
        }

        // ---------------------------------------------------------------------
        // Test helpers
        // ---------------------------------------------------------------------

        public static void SetTestState(LicenseState state)
        {
            // Raises Changed on every call, even when the new state matches the old one.
            testState = state;
            var handlers = Changed;
            if (handlers != null)
            {
                handlers();
            }
        }

        public static void SetTestTier(LicenseTier tier)
        {
            SetTestState(LicenseState.ForTier(tier, null, null, DateTime.UtcNow));
        }

        public static void SetTestUtcNow(DateTime utcNow)
        {
            // Freezes UtcNow at the given instant until ResetForTests.
            testUtcNowProvider = () => utcNow;
        }

        public static void ForgetInMemoryCacheForTests()
        {
            // Drops only the in-memory copy, so the next Resolve reloads it from PlayerPrefs.
            cachedServerState = null;
            cacheLoaded = false;
        }

        public static void ResetForTests()
        {
            testState = null;
            testUtcNowProvider = null;
            cachedServerState = null;
            cacheLoaded = false;
            // Deletes the stored keys without calling PlayerPrefs.Save.
            PlayerPrefs.DeleteKey(PrefsKeyBody);
            PlayerPrefs.DeleteKey(PrefsKeyFetchedAt);
        }
    }
}
