namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Placeholder until the server client (issue 5, branch client) lands: only what AnonymousUserService reads,
    /// which GameSettings reaches through LicenseService and ApiResult. No one logs in here.
    /// </summary>
    public sealed class AuthSession
    {
        public static AuthSession Instance { get; private set; }
        public bool IsLoggedIn { get; private set; }
    }
}
