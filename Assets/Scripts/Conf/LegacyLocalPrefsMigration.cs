namespace Assets.Scripts.Conf
{
    /// <summary>Moves local preferences kept in an older key layout to the current keys, once at start.</summary>
    public static class LegacyLocalPrefsMigration
    {
        /// <summary>
        /// Runs once at start; with no older key layout it changes nothing.
        /// </summary>
        public static void Run(string appCode)
        {
            // No older PlayerPrefs key layout exists for this app: there is nothing to move. (The legacy
            // "Hexcreator" folder of the saved games is renamed by StringStoreOps.EnsureProtectedRoot on load.)
        }
    }
}
