/*
 * Wire-format classes for the auth, profile, prefs, game-archive and anonymous-user endpoints,
 * plus ApiResult, the outcome type that request callbacks receive. The Serializable classes use
 * public snake_case fields because JsonUtility maps public fields to JSON keys by exact name.
 * Renaming a field therefore changes the key that is sent or read. The login and refresh requests
 * fill in device_id and app themselves, so callers set only the credentials or the token.
 */
using System;
using Assets.Scripts.App;

namespace Assets.Scripts.Auth
{
    [Serializable]
    public class ApiTokenResponse
    {
        public string access_token;
        public string refresh_token;
        public string token_type;
    }

    [Serializable]
    public class ApiMessageResponse
    {
        public string message;
    }

    [Serializable]
    public class ApiErrorResponse
    {
        public string detail;
    }

    [Serializable]
    public class ApiRegisterRequest
    {
        public string username;
        public string email;
        public string password;
    }

    [Serializable]
    public class ApiLoginRequest
    {
        public string login;
        public string password;
        /// <summary>
        /// This initializer runs on every construction, so each new login request calls
        /// EnsureInstallationId and reads the app code at that moment.
        /// </summary>
        public string device_id = AnonymousUserService.EnsureInstallationId();
        public string app = ApplicationSettings.AppCode;
    }

    [Serializable]
    public class ApiVerifyEmailRequest
    {
        public string token;
    }

    [Serializable]
    public class ApiResendVerificationRequest
    {
        public string email;
    }

    [Serializable]
    public class ApiForgotPasswordRequest
    {
        public string email;
    }

    [Serializable]
    public class ApiChangePasswordRequest
    {
        public string current_password;
        public string new_password;
    }

    [Serializable]
    public class ApiRefreshRequest
    {
        public string refresh_token;
        /// <summary>
        /// The same as the login request: the installation id and the app code are filled in on
        /// each construction.
        /// </summary>
        public string device_id = AnonymousUserService.EnsureInstallationId();
        public string app = ApplicationSettings.AppCode;
    }

    [Serializable]
    public class ApiLogoutRequest
    {
        public string refresh_token;
    }

    [Serializable]
    public class ApiAcceptTermsRequest
    {
        public string terms_version;
        public bool newsletter_opt_in;
    }

    [Serializable]
    public class ApiUserProfileResponse
    {
        public int id;
        public string username;
        public string email;
        public string pending_email;
        public bool email_verified;
        public string auth_provider;
        public string terms_version;
        /// <summary>
        /// Kept as the raw string from the server; it is not parsed into a date.
        /// </summary>
        public string terms_accepted_at;
        public bool newsletter_opt_in;
    }

    [Serializable]
    public class ApiUpdateProfileRequest
    {
        public string username;
        public string email;
    }

    [Serializable]
    public class ApiUserPrefsResponse
    {
        /// <summary>
        /// Both are carried as plain strings, not as nested JSON objects.
        /// </summary>
        public string game_settings;
        public string user_games;
        /// <summary>
        /// The type is long, to match the long scores used by the anonymous score calls.
        /// </summary>
        public long total_score;
        public string updated_at;
        public bool local_import_done;
    }

    [Serializable]
    public class ApiUserPrefsUpdateRequest
    {
        public string game_settings;
        public string user_games;
        public long total_score;
    }

    [Serializable]
    public class ApiImportLocalPrefsRequest
    {
        public string game_settings;
        public string user_games;
        public long total_score;
    }

    [Serializable]
    public class ApiGameArchiveSolveRequest
    {
        public string game_id;
        public int solution_value;
    }

    [Serializable]
    public class ApiGameArchiveSolveResponse
    {
        public string game_id;
        public int game_value;
        public int play_count;
        /// <summary>
        /// This is the only float value in these models.
        /// </summary>
        public float avg_solution_value;
        public bool updated;
    }

    [Serializable]
    public class ApiAnonymousRegisterRequest
    {
        public string installation_id;
        public string short_name;
    }

    [Serializable]
    public class ApiAnonymousScoreUpdateRequest
    {
        public string installation_id;
        public long total_score;
    }

    [Serializable]
    public class ApiAnonymousMergeRequest
    {
        public string installation_id;
    }

    [Serializable]
    public class ApiAnonymousUserResponse
    {
        public string installation_id;
        public string short_name;
        public string long_name;
        public long total_score;
        public string last_activity_at;
    }

    /// <summary>
    /// Has no Serializable attribute, so it is a plain in-memory result rather than a wire model.
    /// </summary>
    public class ApiResult
    {
        public bool Success;
        public long StatusCode;
        public string Body;
        public string ErrorDetail;

        /// <summary>
        /// A failure with status 0 means no HTTP status was received, for example when the
        /// connection failed.
        /// </summary>
        public bool IsNetworkError { get { return !Success && StatusCode == 0; } }
        /// <summary>
        /// Checks the status alone, so it does not depend on Success.
        /// </summary>
        public bool IsAuthError { get { return StatusCode == 401 || StatusCode == 403; } }
    }
}
