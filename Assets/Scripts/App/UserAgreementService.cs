/*
 * Decides whether the logged-in user still has to accept the current user agreement, and records
 * acceptance on the server and in PlayerPrefs. The profile's terms_version is compared with
 * AppConstants.CurrentUserAgreementVersion, and a match is written to PlayerPrefs as a side effect
 * of the check. AcceptAndSync posts the acceptance when a session exists and replaces the
 * session's current user with the returned profile. The two wrappers always pass the current
 * version.
 */
using System.Collections;
using Assets.Scripts.Auth;
using UnityEngine;

namespace Assets.Scripts.App
{
    public static class UserAgreementService
    {
        private const string AcceptedVersionKey = "USER_AGREEMENT_VERSION";

        public static bool NeedsAcceptance()
        {
            // A logged-out user is never asked here.
            if (!AuthSession.Instance.IsLoggedIn)
            {
                return false;
            }

            return NeedsAcceptance(AuthSession.Instance.CurrentUser);
        }

        public static bool NeedsAcceptance(ApiUserProfileResponse profile)
        {
            if (profile == null)
            {
                // A logged-in session with no profile loaded is treated as needing acceptance.
                return true;
            }

            // Only an exact string match with the current version counts; any other version still
            // needs acceptance.
            if (!string.IsNullOrEmpty(profile.terms_version) && profile.terms_version == AppConstants.CurrentUserAgreementVersion)
            {
                AcceptLocally(profile.terms_version);
                return false;
            }

            return true;
        }

        public static void SyncFromProfile(ApiUserProfileResponse profile)
        {
            if (profile == null || string.IsNullOrEmpty(profile.terms_version) ||
                profile.terms_version != AppConstants.CurrentUserAgreementVersion)
            {
                return;
            }

            AcceptLocally(profile.terms_version);
        }

        public static void AcceptLocally(string version)
        {
            // A null version is stored as an empty string.
            PlayerPrefs.SetString(AcceptedVersionKey, version ?? "");
            PlayerPrefs.Save();
        }

        public static void ClearLocalAcceptance()
        {
            PlayerPrefs.DeleteKey(AcceptedVersionKey);
            PlayerPrefs.Save();
        }

        // Without a session the acceptance is only recorded locally; otherwise it is
        // sent to the server and the returned profile becomes the current user.
        public static IEnumerator AcceptAndSync(string version, System.Action<bool> onComplete = null)
        {
            if (!AuthSession.Instance.IsLoggedIn)
            {
                AcceptLocally(version);
                // On this path the callback still reports success.
                if (onComplete != null)
                {
                    onComplete(true);
                }
                yield break;
            }

            var body = new ApiAcceptTermsRequest
            {
                terms_version = version,
                newsletter_opt_in = false
            };

            ApiResult result = null;
            // If the client never calls back, result stays null and is handled as a failure.
            yield return GServerAPIClient.PostJson(
                "/users/me/accept-terms",
                JsonUtility.ToJson(body),
                r => { result = r; },
                true);

            if (result != null && result.Success)
            {
                // The response body is read as the updated profile and installed before the local
                // record is written.
                var profile = JsonUtility.FromJson<ApiUserProfileResponse>(result.Body);
                AuthSession.Instance.SetCurrentUser(profile);
                AcceptLocally(version);
                if (onComplete != null)
                {
                    onComplete(true);
                }
                yield break;
            }

            // On failure, neither the session profile nor PlayerPrefs changes.
            if (onComplete != null)
            {
                onComplete(false);
            }
        }

        public static IEnumerator SyncToServerIfLoggedIn(System.Action<bool> onComplete = null)
        {
            yield return AcceptAndSync(AppConstants.CurrentUserAgreementVersion, onComplete);
        }

        // Accepts the current version without further UI, only when the logged-in
        // profile has not accepted it yet.
        public static IEnumerator AutoAcceptSilentlyIfNeeded(System.Action<bool> onComplete = null)
        {
            // When logged out, NeedsAcceptance is false, so this reports success without recording
            // anything.
            if (!NeedsAcceptance())
            {
                if (onComplete != null)
                {
                    onComplete(true);
                }
                yield break;
            }

            yield return AcceptAndSync(AppConstants.CurrentUserAgreementVersion, onComplete);
        }

        public static void ResetForTests()
        {
            PlayerPrefs.DeleteKey(AcceptedVersionKey);
        }
    }
}
