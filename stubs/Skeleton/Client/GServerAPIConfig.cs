// SKELETON (issue 5): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Auth
{
    /// <summary>Where the game server is: the base URL (ending in /api/v1) and the request timeout.</summary>
    public static class GServerAPIConfig
    {
        public static string BaseUrl
        {
            get { return ""; }
        }

        public static int TimeoutSeconds
        {
            get { return 0; }
        }
    }
}
