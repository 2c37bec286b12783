// SKELETON (issue 6): compiles the callers; real behaviour pending.
namespace Assets.Scripts.App
{
    /// <summary>The first-run legal text with links to the EULA and the privacy policy.</summary>
    public static class LegalDocumentLoader
    {
        public static string BuildFirstRunLegalBody(string languageCode)
        {
            return "";
        }
    }
}
