/*
 * Sends every HTTP call to the game server and reduces the reply to an ApiResult. The public verb
 * methods all go through Send, which runs one Request. If an authenticated call comes back 401 and
 * a refresh token is held, Send posts that token to /auth/refresh, stores the new tokens in
 * AuthSession and repeats the call once. Request reads the access token from AuthSession as it
 * builds each request, so the repeated call carries the refreshed token.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Every call to the game server. With authenticate the access token goes along as a Bearer
    /// header; a 401 refreshes the tokens once through /auth/refresh and repeats the call.
    /// </summary>
    public static class GServerAPIClient
    {
        /// <summary>
        /// Compared with the error detail that ApiErrorDetailParser extracts from a failed body.
        /// </summary>
        private const string SessionTakenOverDetail = "SESSION_TAKEN_OVER";

        public static IEnumerator Get(string path, Action<ApiResult> callback, bool authenticate = true)
        {
            return Send(UnityWebRequest.kHttpVerbGET, path, null, callback, authenticate);
        }

        public static IEnumerator PostJson(string path, string json, Action<ApiResult> callback, bool authenticate = true)
        {
            return Send(UnityWebRequest.kHttpVerbPOST, path, json, callback, authenticate);
        }

        public static IEnumerator PutJson(string path, string json, Action<ApiResult> callback, bool authenticate = true)
        {
            return Send(UnityWebRequest.kHttpVerbPUT, path, json, callback, authenticate);
        }

        public static IEnumerator PatchJson(string path, string json, Action<ApiResult> callback, bool authenticate = true)
        {
            return Send("PATCH", path, json, callback, authenticate);
        }

        public static IEnumerator Delete(string path, Action<ApiResult> callback, bool authenticate = true)
        {
            return Send(UnityWebRequest.kHttpVerbDELETE, path, null, callback, authenticate);
        }

        /// <summary>The account logged in elsewhere: this device's session is over.</summary>
        public static bool IsSessionTakenOver(ApiResult result)
        {
            return result != null && !result.Success && result.ErrorDetail == SessionTakenOverDetail;
        }

        private static IEnumerator Send(string method, string path, string json, Action<ApiResult> callback, bool authenticate)
        {
            ApiResult result = null;
            yield return Request(method, path, json, authenticate, r => result = r);

            AuthSession session = AuthSession.Instance;
            // Only one refresh is tried: if the repeated call fails again with 401, that result
            // goes to the callback unchanged.
            if (authenticate && result.StatusCode == 401 && !string.IsNullOrEmpty(session.RefreshToken))
            {
                var refreshRequest = new ApiRefreshRequest { refresh_token = session.RefreshToken };
                ApiResult refresh = null;
                // The refresh call goes out without the Bearer header, since the access token is
                // the one the server has just rejected.
                yield return Request(UnityWebRequest.kHttpVerbPOST, "/auth/refresh", JsonUtility.ToJson(refreshRequest), false, r => refresh = r);
                if (refresh.Success)
                {
                    var tokens = JsonUtility.FromJson<ApiTokenResponse>(refresh.Body);
                    // Keeps the earlier stay-logged-in choice: the new refresh token is written to
                    // PlayerPrefs only if one was already stored there.
                    session.SetTokens(tokens.access_token, tokens.refresh_token, session.PersistsRefreshToken);
                    yield return Request(method, path, json, true, r => result = r);
                }
                else if (IsSessionTakenOver(refresh))
                {
                    // A taken-over session replaces the 401 with the refresh answer so callers can
                    // detect it through IsSessionTakenOver; any other refresh failure passes on
                    // the original 401.
                    result = refresh;
                }
            }
            callback?.Invoke(result);
        }

        private static IEnumerator Request(string method, string path, string json, bool authenticate, Action<ApiResult> done)
        {
            // The using block disposes of the request after the result has been handed to done.
            using (var request = new UnityWebRequest(GServerAPIConfig.BaseUrl + path, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                if (json != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                string token = AuthSession.Instance.AccessToken;
                if (authenticate && !string.IsNullOrEmpty(token))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + token);
                }
                request.timeout = GServerAPIConfig.TimeoutSeconds;
                yield return request.SendWebRequest();

                // No answer at all (refused, timed out) is status 0.
                long status = request.result == UnityWebRequest.Result.ConnectionError ? 0 : request.responseCode;
                string body = request.downloadHandler.text;
                // Any status outside 200 to 299 counts as failure, including 0 for no answer, and
                // gets its error detail parsed from the body; a 404 or 500 keeps its own code.
                bool success = status >= 200 && status < 300;
                done(new ApiResult
                {
                    Success = success,
                    StatusCode = status,
                    Body = body,
                    ErrorDetail = success ? null : ApiErrorDetailParser.Parse(body)
                });
            }
        }
    }
}
