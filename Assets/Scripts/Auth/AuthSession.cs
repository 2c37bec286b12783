using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Who is logged in: the tokens, the profile and the offline session. Kept in PlayerPrefs: the
    /// refresh token (only when asked), the last profile (an offline sign-in needs it), the offline
    /// session flag and the pending local import.
    /// </summary>
    public sealed class AuthSession
    {
        private const string RefreshTokenKey = "AUTH_REFRESH_TOKEN";
        private const string CachedUserKey = "AUTH_CACHED_USER";
        private const string OfflineSessionKey = "AUTH_OFFLINE_SESSION";
        private const string PendingLocalImportKey = "AUTH_PENDING_LOCAL_IMPORT";

        /// <summary>
        /// One session for the whole process; Instance is never null.
        /// </summary>
        public static AuthSession Instance { get; } = new AuthSession();

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public ApiUserProfileResponse CurrentUser { get; private set; }
        public bool IsOfflineSession { get; private set; }

        /// <summary>Online with tokens, or signed in offline with the cached profile.</summary>
        public bool IsLoggedIn => IsOfflineSession || !string.IsNullOrEmpty(AccessToken);

        /// <summary>The refresh token is kept across launches (stay logged in).</summary>
        public bool PersistsRefreshToken => PlayerPrefs.HasKey(RefreshTokenKey);

        /// <summary>Upload the guest's games and settings into the account at its next opening.</summary>
        public bool PendingLocalImport
        {
            // Any stored value other than 1 reads as false.
            get { return PlayerPrefs.GetInt(PendingLocalImportKey, 0) == 1; }
            set
            {
                PlayerPrefs.SetInt(PendingLocalImportKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The access token is never stored, so persist only decides whether the refresh token
        /// survives a restart. A null refresh token is stored as an empty string, which still
        /// counts as persisting.
        /// </summary>
        public void SetTokens(string accessToken, string refreshToken, bool persist)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            if (persist)
                PlayerPrefs.SetString(RefreshTokenKey, refreshToken ?? "");
            else
                PlayerPrefs.DeleteKey(RefreshTokenKey);
            PlayerPrefs.Save();
        }

        public void LoadPersistedRefreshToken()
        {
            // Only the refresh token comes back; the access token stays empty until a refresh sets
            // it.
            if (PlayerPrefs.HasKey(RefreshTokenKey))
                RefreshToken = PlayerPrefs.GetString(RefreshTokenKey, "");
        }

        public void SetCurrentUser(ApiUserProfileResponse profile)
        {
            // A null profile clears the user in memory but keeps the cached copy, so an offline
            // sign-in can still restore it.
            CurrentUser = profile;
            if (profile == null)
                return;
            PlayerPrefs.SetString(CachedUserKey, JsonUtility.ToJson(profile));
            PlayerPrefs.Save();
        }

        /// <summary>No server: go on as the last known user (with the cached profile).</summary>
        public void EnterOfflineSession()
        {
            // The offline flag is set whether or not a cached user was restored.
            RestoreCachedUser();
            IsOfflineSession = true;
            PlayerPrefs.SetInt(OfflineSessionKey, 1);
            PlayerPrefs.Save();
        }

        public void ExitOfflineSession()
        {
            IsOfflineSession = false;
            PlayerPrefs.DeleteKey(OfflineSessionKey);
            PlayerPrefs.Save();
        }

        /// <summary>Re-enters an offline session saved at an earlier launch while its user is still cached.</summary>
        public void LoadOfflineSessionIfNeeded()
        {
            // Returns at once when a session is already active or no flag was stored.
            if (IsOfflineSession || PlayerPrefs.GetInt(OfflineSessionKey, 0) != 1)
                return;
            // A stored flag without a usable cached user is removed, so later launches do not try
            // again.
            if (RestoreCachedUser())
                IsOfflineSession = true;
            else
                ExitOfflineSession();
        }

        /// <summary>After a takeover: brings back the cached user, still offline, so that its store
        /// can be flushed or kept. True if a user is there.</summary>
        public bool RestoreForTakeoverUpload()
        {
            return RestoreCachedUser();
        }

        public void Clear()
        {
            // The cached profile is removed too, so no offline sign-in is possible afterwards;
            // PendingLocalImport is left as it is.
            AccessToken = null;
            RefreshToken = null;
            CurrentUser = null;
            IsOfflineSession = false;
            PlayerPrefs.DeleteKey(RefreshTokenKey);
            PlayerPrefs.DeleteKey(CachedUserKey);
            PlayerPrefs.DeleteKey(OfflineSessionKey);
            PlayerPrefs.Save();
        }

        private bool RestoreCachedUser()
        {
            // A user already in memory takes precedence over the cached one.
            if (CurrentUser == null)
            {
                string json = PlayerPrefs.GetString(CachedUserKey, "");
                if (!string.IsNullOrEmpty(json))
                    CurrentUser = JsonUtility.FromJson<ApiUserProfileResponse>(json);
            }
            // A profile with id 0 or less, as a parse of missing fields gives, counts as no user.
            return CurrentUser != null && CurrentUser.id > 0;
        }
    }
}
