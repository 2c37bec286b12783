// SKELETON (issue 4): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Conf
{
    /// <summary>Moves the player prefs of older versions to the app-scoped keys.</summary>
    public static class LegacyLocalPrefsMigration
    {
        public static void Run(string appCode)
        {
        }
    }
}
