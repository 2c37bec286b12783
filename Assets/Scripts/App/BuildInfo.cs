namespace Assets.Scripts.App
{
    /// <summary>
    /// Build identification shown in the About window, read from the generated
    /// <see cref="BuildInfoData"/> stamp.
    /// </summary>
    public static class BuildInfo
    {
        public static string VersionLabel => BuildInfoData.StampedBranch;
        /// <summary>
        /// A stamp with date D, commit number N and commit C gives "#D-N-C".
        /// </summary>
        public static string BuildLabel => "#" + BuildInfoData.StampedDate
                                         + "-" + BuildInfoData.StampedCommitNumber
                                         + "-" + BuildInfoData.StampedCommit;

        /// <summary>True for beta builds (version label contains "-beta").</summary>
        public static bool IsBetaBuild => VersionLabel.IndexOf("-beta", System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>True for a RELEASE build: a strictly numeric dotted version without a
        /// pre-release suffix and with a major version of at least 1. Empty, beta and
        /// non-numeric labels are not release builds.</summary>
        public static bool IsReleaseBuild
        {
            get
            {
                // "1.0" and "1.2.3" pass. "0.9.16", "1.0-rc", "2" and "1.x" fail.
                var v = (VersionLabel ?? string.Empty).Trim();
                if (v.Length == 0) return false;
                if (v.IndexOf('-') >= 0) return false;               // pre-release/beta suffix
                var parts = v.Split('.');
                if (parts.Length < 2) return false;                  // "0.9" is OK, "0" / "abc" are not
                for (var i = 0; i < parts.Length; i++)
                    if (!int.TryParse(parts[i], out _)) return false; // non-numeric component
                return int.TryParse(parts[0], out var major) && major >= 1; // 0.x.x is still a beta line
            }
        }

    }

    /// <summary>
    /// Build stamp written at build time — the defaults below are placeholders
    /// overwritten by <c>ApplyGeneratedStamp</c>.
    /// </summary>
    internal static class BuildInfoData
    {
        internal static string StampedBranch = "dev";
        internal static string StampedDate = "00000000000000";
        internal static string StampedCommitNumber = "0";
        internal static string StampedCommit = "unknown";

        /// <summary>
        /// Field initializers run before this body, so the generated stamp always replaces the
        /// defaults before first use.
        /// </summary>
        static BuildInfoData() { ApplyGeneratedStamp(); }

        private static void ApplyGeneratedStamp()
        {
            StampedBranch = "0.9.16-beta";
            StampedDate = "20261123080634";
            StampedCommitNumber = "323";
            StampedCommit = "e807db8";
        }
    }
}
