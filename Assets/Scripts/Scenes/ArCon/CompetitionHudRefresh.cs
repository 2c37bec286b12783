namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Decides when a joined competition's HUD should re-query the server.
    /// Once startup is complete and the app is online, a refresh is due when
    /// connectivity was not yet initialized or the app was previously offline.
    /// </summary>
    public static class CompetitionHudRefresh
    {
        public static bool ShouldRefreshOnOnlineChange(
            bool online,
            bool connectivityInitialized,
            bool wasOnline,
            bool startupComplete)
        {
            if (!online || !startupComplete)
                return false;

            // An online sample refreshes before connectivity is initialized or after being
            // offline, but not while staying online.
            return !connectivityInitialized || !wasOnline;
        }
    }
}
