using System.Collections.Generic;

namespace Assets.Scripts.App
{
    /// <summary>Stable wire names of the access features and the lowest plan tier
    /// that grants each one.</summary>
    public static class FeatureCodes
    {
        /// <summary>
        /// Every Feature passed to ToCode needs an entry here, or the indexer throws
        /// KeyNotFoundException. These names go over the wire, so they must not change once in use.
        /// </summary>
        private static readonly Dictionary<Feature, string> Codes = new Dictionary<Feature, string> {
            { Feature.NumberSetsExtended, "number_sets_extended" },
            { Feature.OfflinePlay, "offline_play" },
            { Feature.Editor, "editor" },
            { Feature.SavingArea, "saving_area" },
            { Feature.ShareClipboard, "share_clipboard" },
            { Feature.ShareWithSolution, "share_with_solution" },
            { Feature.QrCode, "qr_code" },
            { Feature.ShareLinkFormat, "share_link_format" },
            { Feature.TargetingModes, "targeting_modes" },
            { Feature.MultipleTargets, "multiple_targets" },
            { Feature.ValueLimits, "value_limits" },
            { Feature.Competitions, "competitions" },
            { Feature.GameLists, "game_lists" },
            { Feature.ShowSolution, "show_solution" },
            { Feature.TournamentCreate, "tournament_create" },
            { Feature.PrizeImageUpload, "prize_image_upload" }
        };

        /// <summary>
        /// A feature left out of this table falls back to Master in RequiredTier.
        /// </summary>
        private static readonly Dictionary<Feature, LicenseTier> MinimumTier = new Dictionary<Feature, LicenseTier> {
            // granted to every tier
            { Feature.ShareClipboard, LicenseTier.Free },
            { Feature.Competitions, LicenseTier.Free },
            { Feature.TournamentCreate, LicenseTier.Free },
            { Feature.PrizeImageUpload, LicenseTier.Free },
            { Feature.NumberSetsExtended, LicenseTier.Basic },
            { Feature.OfflinePlay, LicenseTier.Basic },
            { Feature.SavingArea, LicenseTier.Basic },
            { Feature.ShareWithSolution, LicenseTier.Basic },
            { Feature.ShareLinkFormat, LicenseTier.Basic },
            { Feature.ValueLimits, LicenseTier.Basic },
            { Feature.QrCode, LicenseTier.Premium },
            { Feature.TargetingModes, LicenseTier.Premium },
            { Feature.MultipleTargets, LicenseTier.Premium },
            { Feature.GameLists, LicenseTier.Premium },
            { Feature.ShowSolution, LicenseTier.Premium },
            { Feature.Editor, LicenseTier.Teacher }
        };

        /// <summary>Every semantic feature code, unordered.</summary>
        public static IEnumerable<Feature> All => Codes.Keys;

        /// <summary>The stable wire name of a feature, never the enum ordinal.</summary>
        public static string ToCode(Feature feature) => Codes[feature];

        /// <summary>The lowest tier that grants a feature; a feature without an
        /// entry needs the top tier.</summary>
        public static LicenseTier RequiredTier(Feature feature)
        {
            LicenseTier tier;
            // Falling back to the top tier keeps an unlisted feature closed to every lower plan.
            // TierIncludes compares with >=, so it relies on LicenseTier values rising from lower
            // to higher plans.
            return MinimumTier.TryGetValue(feature, out tier) ? tier : LicenseTier.Master;
        }

        /// <summary>True when a plan of this tier reaches a feature.</summary>
        public static bool TierIncludes(LicenseTier tier, Feature feature)
            => tier >= RequiredTier(feature);

        /// <summary>The lowercase wire name of a tier.</summary>
        public static string TierCode(LicenseTier tier) => tier.ToString().ToLowerInvariant();

        /// <summary>Parses a wire tier name; anything unknown returns
        /// <see cref="LicenseTier.Free"/>, so a renamed or missing server tier
        /// can only ever narrow what the client UI does, never widen it.</summary>
        public static LicenseTier ParseTier(string code)
        {
            // Input is trimmed and matched case-insensitively, so " Premium " parses as Premium.
            // "free" reaches the default, and TierCode's output parses back to the same tier for
            // all five names.
            switch ((code ?? string.Empty).Trim().ToLowerInvariant()) {
                case "basic":
                    return LicenseTier.Basic;
                case "premium":
                    return LicenseTier.Premium;
                case "teacher":
                    return LicenseTier.Teacher;
                case "master":
                    return LicenseTier.Master;
                default:
                    return LicenseTier.Free;
            }
        }
    }
}
