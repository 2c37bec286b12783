using System;
using Assets.Scripts.Conf;

namespace Assets.Scripts.App
{
    /// <summary>Stable identifiers and cross-platform application paths.</summary>
    public static class ApplicationSettings
    {
        public const string GameDisplayName = "ARCOTET";
        /// <summary>
        /// The package name identifies the Android app. Changing it makes the build a different app
        /// to the platform.
        /// </summary>
        public const string AndroidPackageName = "com.ixretro.games.arcotet";
        public const string LegalDocumentsBaseUrl = "https://games.ixretro.com/arcotet/legal/";
        public const string GameWebsiteUrl = "https://games.ixretro.com/arcotet";
        /// <summary>
        /// AppLinks derives the app-link host, path prefix and associated domain from this URL.
        /// Changing it changes all three.
        /// </summary>
        public const string GameWebGlShareBaseUrl = "https://games.ixretro.com/arcotet/play/current";
        /// <summary>Online help page.</summary>
        public const string HelpGuideUrl = "https://games.ixretro.com/arcotet#help";

        /// <summary>
        /// Logical product code for user-derived tables on the central backend.
        /// One fixed value.
        /// </summary>
        public static string AppCode => "arcotet";

        /// <summary>EULA under legal/.</summary>
        public static string GetEulaUrl(string languageCode)
            => GameWebsiteUrl + "/legal/eula_" + GameSettings.NormalizeLanguageCode(languageCode) + ".html";

        /// <summary>Privacy policy under legal/.</summary>
        public static string GetPrivacyPolicyUrl(string languageCode)
            => GameWebsiteUrl + "/legal/privacy_" + GameSettings.NormalizeLanguageCode(languageCode) + ".html";

        /// <summary>End of the WIP-stage license: 31.03.2027 23:59:59 UTC.</summary>
        public static readonly DateTime BetaLicenseExpiryDate =
            new DateTime(2027, 3, 31, 23, 59, 59, DateTimeKind.Utc);
    }
}
