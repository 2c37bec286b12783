/*
 * Restores a logged-in session at startup without asking the user, trying in order an offline
 * session already valid, saved stay-logged-in credentials, then a persisted refresh token, and
 * using only the first one found. Each online attempt runs on AuthRuntime.CoroutineHost under a
 * real-time cap. On success the tokens are stored, offline mode is left, the profile is fetched
 * and UserSyncService opens the local store and syncs. A network error drops into an offline
 * session with the local store opened, while a server rejection clears the session.
 * TryRestoreOnlineSessionRoutine later moves an offline session back online through a refresh.
 */
using System;
using System.Collections;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>Silent stay-logged-in behavior after launch (online).</summary>
    public static class UserPrefsSyncService
    {
        // Upper bound for one silent restore (credential login or refresh); past it
        // startup goes on without it.
        private const float SilentRestoreTimeoutSeconds = 45f;

        /// <summary>
        /// Fire-and-forget entry: onFinished runs after the restore routine ends, on every early
        /// exit too, but if no coroutine host is set Run starts nothing and onFinished is never
        /// called.
        /// </summary>
        public static void TrySilentRestore(UserConf userConf, Action onFinished = null)
        {
            Run(RunAndNotify(TrySilentRestoreRoutine(userConf), onFinished));
        }

        private static IEnumerator RunAndNotify(IEnumerator routine, Action onFinished)
        {
            yield return routine;
            onFinished?.Invoke();
        }

        public static IEnumerator TrySilentRestoreRoutine(UserConf userConf)
        {
            // An existing, valid offline session is entered without the network.
            AuthSession.Instance.LoadOfflineSessionIfNeeded();
            if (AuthSession.Instance.IsOfflineSession) {
                UserSyncService.OpenForCurrentUser(userConf);
                yield break;
            }

            // A saved login takes precedence, and if it fails the routine ends here without
            // falling back to the refresh token.
            if (StayLoggedInStorage.TryLoad(out string savedLogin, out string savedPassword)) {
                yield return RunWithTimeout(SilentCredentialLoginCoroutine(userConf, savedLogin, savedPassword), SilentRestoreTimeoutSeconds);
                yield break;
            }

            AuthSession.Instance.LoadPersistedRefreshToken();
            if (string.IsNullOrEmpty(AuthSession.Instance.RefreshToken))
                yield break;

            yield return RunWithTimeout(SilentRefreshRestoreCoroutine(userConf), SilentRestoreTimeoutSeconds);
        }

        /// <summary>
        /// Polls real time each frame, so a zero time scale does not stretch the budget. Example:
        /// started at realtime 10 s with 45 s, the deadline is 55 s; if the inner routine has not
        /// set finished by then it is stopped and startup continues. A null routine or missing host
        /// ends at once without running anything.
        /// </summary>
        private static IEnumerator RunWithTimeout(IEnumerator routine, float timeoutSeconds)
        {
            if (routine == null)
                yield break;

            MonoBehaviour host = AuthRuntime.CoroutineHost;
            if (host == null) {
                Debug.LogWarning("UserPrefsSyncService: no coroutine host set.");
                yield break;
            }

            bool finished = false;
            // The routine runs as its own coroutine on the host so it can be stopped on timeout,
            // while this loop only watches the flag.
            Coroutine running = host.StartCoroutine(RunTracked(routine, () => finished = true));
            float deadline = Time.realtimeSinceStartup + timeoutSeconds;
            while (!finished && Time.realtimeSinceStartup < deadline)
                yield return null;

            if (!finished) {
                host.StopCoroutine(running);
                Debug.LogWarning("UserPrefsSyncService: silent restore timed out; continuing startup.");
            }
        }

        private static IEnumerator RunTracked(IEnumerator routine, Action onFinished)
        {
            // The callback sits in finally so an exception surfacing from the routine still
            // releases the wait in RunWithTimeout.
            try {
                yield return routine;
            } finally {
                onFinished?.Invoke();
            }
        }

        /// <summary>
        /// Acts only for an offline session with a stored refresh token; unlike the startup path it
        /// has no timeout, and on a plain network failure it simply stays offline.
        /// </summary>
        public static IEnumerator TryRestoreOnlineSessionRoutine(UserConf userConf)
        {
            if (!AuthSession.Instance.IsOfflineSession)
                yield break;
            AuthSession.Instance.LoadPersistedRefreshToken();
            if (string.IsNullOrEmpty(AuthSession.Instance.RefreshToken))
                yield break;

            var refreshRequest = new ApiRefreshRequest { refresh_token = AuthSession.Instance.RefreshToken };
            ApiResult refreshResult = null;
            yield return GServerAPIClient.PostJson("/auth/refresh", JsonUtility.ToJson(refreshRequest), r => refreshResult = r, false);
            // drugi tab przejął sesję (SESSION_TAKEN_OVER) — token tego taba jest nieważny,
            // więc nie wychodzimy z trybu offline: restore dla takeover + globalny event.
            if (refreshResult == null || !refreshResult.Success) {
                if (GServerAPIClient.IsSessionTakenOver(refreshResult)) {
                    AuthSession.Instance.RestoreForTakeoverUpload();
                    UserSyncService.RaiseSessionTakenOver();
                }
                yield break;
            }

            var tokenResp = JsonUtility.FromJson<ApiTokenResponse>(refreshResult.Body);
            AuthSession.Instance.SetTokens(tokenResp.access_token, tokenResp.refresh_token, true);
            // Offline mode must be left before CompleteSilentLogin, because the sync's server
            // check refuses an offline session and the follow-up sync would report failure.
            AuthSession.Instance.ExitOfflineSession();

            yield return CompleteSilentLogin(userConf);
        }

        /// <summary>
        /// Without a host the routine is dropped; the warning is only logged while the game is
        /// playing.
        /// </summary>
        private static void Run(IEnumerator routine)
        {
            if (AuthRuntime.CoroutineHost == null) {
                if (Application.isPlaying)
                    Debug.LogWarning("UserPrefsSyncService: no coroutine host set.");
                return;
            }

            AuthRuntime.CoroutineHost.StartCoroutine(routine);
        }

        /// <summary>
        /// The refresh outcome splits three ways: network error enters an offline session with the
        /// local store, session takeover restores for the takeover upload and raises the event, any
        /// other rejection clears the session.
        /// </summary>
        private static IEnumerator SilentRefreshRestoreCoroutine(UserConf userConf)
        {
            var refreshRequest = new ApiRefreshRequest { refresh_token = AuthSession.Instance.RefreshToken };
            ApiResult refreshResult = null;
            yield return GServerAPIClient.PostJson("/auth/refresh", JsonUtility.ToJson(refreshRequest), r => refreshResult = r, false);
            if (refreshResult == null || !refreshResult.Success) {
                if (refreshResult != null && refreshResult.IsNetworkError) {
                    AuthSession.Instance.EnterOfflineSession();
                    UserSyncService.OpenForCurrentUser(userConf);
                } else if (GServerAPIClient.IsSessionTakenOver(refreshResult)) {
                    // drugi tab przejął sesję — restore dla takeover + event.
                    // Zwykłe odrzucenie: clear pokazuje ekran logowania.
                    if (AuthSession.Instance.RestoreForTakeoverUpload()) {
                        UserSyncService.OpenForCurrentUser(userConf);
                    }
                    UserSyncService.RaiseSessionTakenOver();
                } else {
                    AuthSession.Instance.Clear();
                }
                yield break;
            }

            var tokenResp = JsonUtility.FromJson<ApiTokenResponse>(refreshResult.Body);
            AuthSession.Instance.SetTokens(tokenResp.access_token, tokenResp.refresh_token, true);
            AuthSession.Instance.ExitOfflineSession();

            yield return CompleteSilentLogin(userConf);
        }

        private static IEnumerator SilentCredentialLoginCoroutine(UserConf userConf, string login, string password)
        {
            var loginRequest = new ApiLoginRequest { login = login, password = password };
            ApiResult loginResult = null;
            yield return GServerAPIClient.PostJson("/auth/login", JsonUtility.ToJson(loginRequest), r => loginResult = r, false);
            if (loginResult == null || !loginResult.Success) {
                // Only a network error keeps the saved credentials; a rejection also clears
                // StayLoggedInStorage so the next launch does not retry the same login.
                if (loginResult != null && loginResult.IsNetworkError) {
                    AuthSession.Instance.EnterOfflineSession();
                    UserSyncService.OpenForCurrentUser(userConf);
                } else {
                    StayLoggedInStorage.Clear();
                    AuthSession.Instance.Clear();
                }
                yield break;
            }

            var tokenResp = JsonUtility.FromJson<ApiTokenResponse>(loginResult.Body);
            AuthSession.Instance.SetTokens(tokenResp.access_token, tokenResp.refresh_token, true);
            AuthSession.Instance.ExitOfflineSession();

            yield return CompleteSilentLogin(userConf);
        }

        /// <summary>
        /// OpenForCurrentUser needs a CurrentUser with an id above zero, so if no profile was set
        /// before and this GET fails, no store opens and the sync reports false.
        /// </summary>
        private static IEnumerator CompleteSilentLogin(UserConf userConf)
        {
            ApiResult meResult = null;
            yield return GServerAPIClient.Get("/users/me", r => meResult = r, true);
            // A failed GET /users/me leaves CurrentUser untouched.
            if (meResult != null && meResult.Success) {
                var profile = JsonUtility.FromJson<ApiUserProfileResponse>(meResult.Body);
                AuthSession.Instance.SetCurrentUser(profile);
            }

            UserSyncService.OpenForCurrentUser(userConf);
            // SyncNowRoutine starts the actual run on the host, so a timeout stopping this chain
            // does not leave the sync in-flight slot taken.
            yield return UserSyncService.SyncNowRoutine(userConf);
        }
    }
}
