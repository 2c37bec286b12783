// SKELETON (issue 5): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Auth
{
    /// <summary>The login state: tokens, the cached profile, the offline session and the pending local import.</summary>
    public sealed class AuthSession
    {
        public static AuthSession Instance { get; } = new AuthSession();

        public bool IsLoggedIn { get; private set; }
        public bool IsOfflineSession { get; private set; }
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public ApiUserProfileResponse CurrentUser { get; private set; }
        public bool PendingLocalImport { get; set; }

        public void SetTokens(string accessToken, string refreshToken, bool persistRefreshToken)
        {
        }

        public void SetCurrentUser(ApiUserProfileResponse user)
        {
        }

        public void LoadPersistedRefreshToken()
        {
        }

        public void LoadOfflineSessionIfNeeded()
        {
        }

        public void EnterOfflineSession()
        {
        }

        public void ExitOfflineSession()
        {
        }

        public bool RestoreForTakeoverUpload()
        {
            return false;
        }

        public void Clear()
        {
        }
    }
}
