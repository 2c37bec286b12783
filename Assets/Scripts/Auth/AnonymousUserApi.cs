/*
 * Coroutine wrappers for the anonymous-user endpoints. Each method builds a request body or query,
 * adds the escaped app code as an "app" query parameter, and yields the matching GServerAPIClient
 * call. The result is captured through that call's callback. The reply body is parsed with
 * JsonUtility only when the call succeeded and returned a non-empty body. onComplete then receives
 * the result and the parsed object, which is null in every other case. The returned enumerator has
 * to be run as a coroutine on a MonoBehaviour, or the request never starts.
 */
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    using App;

    public static class AnonymousUserApi
    {
        /// <summary>
        /// Escapes the app code so that characters like "&amp;" or spaces cannot break the query
        /// string.
        /// </summary>
        private static string AppQuery()
        {
            return "app=" + System.Uri.EscapeDataString(ApplicationSettings.AppCode);
        }

        public static IEnumerator Register(string installationId, string shortName, System.Action<ApiResult, ApiAnonymousUserResponse> onComplete)
        {
            var request = new ApiAnonymousRegisterRequest
            {
                installation_id = installationId,
                short_name = shortName
            };
            // Stays null if the client never invokes the callback, and onComplete then receives a
            // null result.
            ApiResult result = null;
            yield return GServerAPIClient.PostJson("/anonymous/register?" + AppQuery(), JsonUtility.ToJson(request), delegate (ApiResult r) { result = r; }, false);
            ApiAnonymousUserResponse profile = null;
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Body))
            {
                profile = JsonUtility.FromJson<ApiAnonymousUserResponse>(result.Body);
            }
            onComplete?.Invoke(result, profile);
        }

        public static IEnumerator GetMe(string installationId, System.Action<ApiResult, ApiAnonymousUserResponse> onComplete)
        {
            // A null installationId is sent as an empty value, as "installation_id=&app=...",
            // rather than throwing.
            string path = "/anonymous/me?installation_id=" + System.Uri.EscapeDataString(installationId ?? "")
                + "&" + AppQuery();
            ApiResult result = null;
            yield return GServerAPIClient.Get(path, delegate (ApiResult r) { result = r; }, false);
            ApiAnonymousUserResponse profile = null;
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Body))
            {
                profile = JsonUtility.FromJson<ApiAnonymousUserResponse>(result.Body);
            }
            onComplete?.Invoke(result, profile);
        }

        public static IEnumerator PutScore(string installationId, long totalScore, System.Action<ApiResult, ApiAnonymousUserResponse> onComplete)
        {
            // A negative score is sent as 0, so -5 becomes total_score 0.
            var request = new ApiAnonymousScoreUpdateRequest
            {
                installation_id = installationId,
                total_score = totalScore < 0 ? 0 : totalScore
            };
            ApiResult result = null;
            yield return GServerAPIClient.PutJson("/anonymous/me/score?" + AppQuery(), JsonUtility.ToJson(request), delegate (ApiResult r) { result = r; }, false);
            ApiAnonymousUserResponse profile = null;
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Body))
            {
                profile = JsonUtility.FromJson<ApiAnonymousUserResponse>(result.Body);
            }
            onComplete?.Invoke(result, profile);
        }

        public static IEnumerator Merge(string installationId, System.Action<ApiResult, ApiUserPrefsResponse> onComplete)
        {
            var request = new ApiAnonymousMergeRequest
            {
                installation_id = installationId
            };
            ApiResult result = null;
            // This is the only call here that passes true as the last argument; the other three
            // pass false.
            yield return GServerAPIClient.PostJson("/anonymous/merge?" + AppQuery(), JsonUtility.ToJson(request), delegate (ApiResult r) { result = r; }, true);
            ApiUserPrefsResponse prefs = null;
            // Merge parses its reply as user prefs, not as an anonymous profile.
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Body))
            {
                prefs = JsonUtility.FromJson<ApiUserPrefsResponse>(result.Body);
            }
            onComplete?.Invoke(result, prefs);
        }
    }
}
