using Assets.Scripts.Conf;

namespace Assets.Scripts.App
{
    /// <summary>The legal text of the first start, in the current language, with links (TMP link tags whose ids
    /// are the URLs) to the EULA and the privacy policy of the given language.</summary>
    public static class LegalDocumentLoader
    {
        public static string BuildFirstRunLegalBody(string languageCode)
        {
            // The localized template must hold the named placeholders eula and privacy.
            return HexLocalization.Format("legal.first_run_body",
                "eula", Link(ApplicationSettings.GetEulaUrl(languageCode), HexLocalization.Get("legal.eula")),
                "privacy", Link(ApplicationSettings.GetPrivacyPolicyUrl(languageCode), HexLocalization.Get("legal.privacy_policy")));
        }

        /// <summary>
        /// The URL becomes the quoted link id and is not escaped, so it must not contain a double
        /// quote.
        /// </summary>
        private static string Link(string url, string text)
        {
            return "<link=\"" + url + "\"><u>" + text + "</u></link>";
        }
    }
}
