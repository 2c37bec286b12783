using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// The brain of the user-side sync. It owns the one open
    /// <see cref="UserSyncSession"/>, decides when to open and close it, and drives
    /// the talk with the server. The session itself does the store/outbox work.
    ///
    /// Flow:
    ///   - registered user → OpenForCurrentUser() loads the local store; syncs follow
    ///     (debounced after edits, periodic while inside, and once after login).
    /// </summary>
    public static class UserSyncService
    {
        /// <summary>Wait after the last edit before a sync is sent, so a burst
        /// goes in one sync, not one by one.</summary>
        public const float DebounceSeconds = 2f;

        /// <summary>How often a sync is sent while the app stays open (a minute-long
        /// cadence).</summary>
        public const float PeriodicSeconds = 60f;

        /// <summary>How many pending operations go into one sync request (the rest flow
        /// into the next one — a long offline journal empties in several steps).</summary>
        public const int MaxOpsPerRequest = 500;

        /// <summary>Batches per sync run — a normal online tap is one batch; this only
        /// keeps a heavily backlogged offline journal from holding the sync forever.</summary>
        private const int MaxRoundsPerSync = 10;

        /// <summary>
        /// The one sync slot for the whole app. SyncRoutine sets it only after its wait loop, and
        /// clears it on every exit path after that, including the early breaks.
        /// </summary>
        private static bool inFlight;
        private static Coroutine debounceRoutine;
        private static Coroutine periodicRoutine;
        /// <summary>
        /// This is a deadline in unscaled seconds since startup, and each RequestSoon call pushes
        /// it forward. Edits at 10.0 s and 11.5 s give a deadline of 13.5 s and a single sync.
        /// </summary>
        private static float debounceAt;

        /// <summary>Raised after this service opened a store or applied a sync answer
        /// to it. The game view listens to this one event instead of being called
        /// after every sync.</summary>
        public static event Action ViewApplied;

        /// <summary>Raised when the server reports that another login took over the session.</summary>
        public static event Action SessionTakenOver;

        /// <summary>True while a sync request is on the air.</summary>
        public static bool IsSyncing => inFlight;

        /// <summary>The sync URL for the current app: «app=» routes the server to the
        /// app's own table set.</summary>
        private static string SyncPath =>
            "/users/me/sync?app=" + Uri.EscapeDataString(ApplicationSettings.AppCode);

        /// <summary>
        /// Opens the local store of the logged-in user, if such a store isn't open
        /// yet. No network here.
        /// </summary>
        public static UserSyncSession OpenForCurrentUser(UserConf conf)
        {
            // user <= 0 = jeszcze bez tożsamości online: nie otwieramy sesji.
            ApiUserProfileResponse me = AuthSession.Instance.CurrentUser;
            if (conf == null || me == null || me.id <= 0)
                return null;

            var existing = UserSyncSession.Current;
            if (existing != null && existing.UserId == me.id)
                return existing;

            // The pending-local-import flag is passed to the store once and then
            // consumed: later opens belong to the user's main store.
            bool fresh = AuthSession.Instance.PendingLocalImport;
            var session = UserSyncSession.Open(conf, me.id, ApplicationSettings.AppCode, fresh);
            // The flag is cleared only after Open returns, so if Open throws it stays set and the
            // next open still gets the import.
            if (fresh)
                AuthSession.Instance.PendingLocalImport = false;
            StartPeriodic();
            ApplyLanguageAndStyle(conf);
            ViewApplied?.Invoke();
            return session;
        }

        /// <summary>
        /// Closes and forgets the store. <paramref name="deleteData"/> also removes
        /// the file — used when a session ends for good (logout/delete account).
        /// </summary>
        public static void CloseSession(bool deleteData)
        {
            // The routines stop before the store closes, so no debounce or periodic tick starts a
            // run afterwards. A run already on the air sees the closed store through its reference
            // check and stops.
            StopRoutines();
            UserSyncSession.Close(deleteData);
        }

        /// <summary>Number of operations waiting to be sent.</summary>
        public static int PendingCount => UserSyncSession.Current?.PendingCount ?? 0;

        /// <summary>True when a sync has a reachable server AND a local store to push.</summary>
        private static bool CanReachServer =>
            UserSyncSession.Current != null &&
            AuthSession.Instance.IsLoggedIn &&
            !AuthSession.Instance.IsOfflineSession &&
            !string.IsNullOrEmpty(AuthSession.Instance.AccessToken);

        // ---------------------------------------------------------------------
        // When a sync happens
        // ---------------------------------------------------------------------

        /// <summary>
        /// A call after a local change: a sync will be sent a bit later (debounce,
        /// ~<see cref="DebounceSeconds"/>). Without a coroutine host nothing starts;
        /// the edit waits in the local store for the next sync.
        /// </summary>
        public static void RequestSoon()
        {
            if (UserSyncSession.Current == null)
                return;
            var host = AuthRuntime.CoroutineHost;
            if (host == null || !Application.isPlaying)
                return;

            debounceAt = Time.realtimeSinceStartup + DebounceSeconds;
            // Only one debounce routine lives at a time; later calls just move the deadline it
            // polls.
            if (debounceRoutine == null)
                debounceRoutine = host.StartCoroutine(DebounceRoutine());
        }

        /// <summary>
        /// Starts a sync now (no debounce); it waits for any sync already in flight.
        /// Fire-and-forget: calling it while offline is a quick no-op that leaves the
        /// edits in the store.
        /// </summary>
        public static void SyncInBackground()
        {
            var host = AuthRuntime.CoroutineHost;
            if (host == null || !Application.isPlaying || UserSyncSession.Current == null)
                return;
            host.StartCoroutine(SyncNowRoutine(UserConf.Instance));
        }

        /// <summary>
        /// Syncs the logged-in user NOW and reports whether the last round
        /// succeeded. Waits for any other sync in flight.
        /// </summary>
        public static IEnumerator SyncNowRoutine(UserConf conf, Action<bool> onDone = null)
        {
            // The run itself goes on the coroutine host: a caller stopped halfway (a closed
            // screen, a timeout) must not leave the in-flight slot taken for good.
            var host = AuthRuntime.CoroutineHost;
            // Without a host the run happens inside the caller's own coroutine.
            return host == null ? SyncRoutine(conf, onDone) : WaitFor(host.StartCoroutine(SyncRoutine(conf, onDone)));
        }

        private static IEnumerator WaitFor(Coroutine run)
        {
            yield return run;
        }

        private static IEnumerator SyncRoutine(UserConf conf, Action<bool> onDone)
        {
            // Coroutines resume one after another on the main thread, so the first waiter to get
            // past here sets inFlight before the next one checks it.
            while (inFlight)
                yield return null;

            UserSyncSession session = UserSyncSession.Current;
            // This is checked after the wait, since a logout or an offline switch may have
            // happened while waiting.
            if (session == null || !CanReachServer) {
                onDone?.Invoke(false);
                yield break;
            }

            // claim the slot — a second caller waits above and then syncs what accumulated
            inFlight = true;
            bool ok = false;
            bool takenOver = false;
            var rounds = 0;
            // At most 10 rounds of 500 operations run, so one run sends up to 5000; the rest waits
            // for the next trigger.
            while (rounds < MaxRoundsPerSync) {
                if (!ReferenceEquals(UserSyncSession.Current, session))
                    break; // the store was closed mid-flight (logout/delete) — stop quietly

                var ops = session.TakeBatch(MaxOpsPerRequest);
                // The snapshot is taken before the request, so the answer is applied against the
                // version the request was built from.
                long sinceVersionSnapshot = session.SinceVersion;

                string requestJson;
                try {
                    requestJson = JsonConvert.SerializeObject(new SyncRequestDto {
                        DeviceId = AnonymousUserService.EnsureInstallationId(),
                        SinceVersion = sinceVersionSnapshot,
                        Ops = ops
                    });
                } catch (Exception exc) {
                    Debug.LogWarning("USER_SYNC: could not write the sync request. " + exc.Message);
                    ok = false;
                    break;
                }

                ApiResult result = null;
                yield return GServerAPIClient.PostJson(SyncPath, requestJson, r => result = r, true);

                // Checked again after the request, because the store can close while the request
                // is on the air.
                if (!ReferenceEquals(UserSyncSession.Current, session))
                    break; // closed mid-flight

                if (result == null || !result.Success) {
                    Debug.LogWarning("USER_SYNC: sync failed. " + (result == null ? "no answer" : result.StatusCode + " " + result.ErrorDetail));
                    ok = false;
                    break;
                }

                SyncResponseDto response;
                try {
                    response = JsonConvert.DeserializeObject<SyncResponseDto>(result.Body);
                } catch (Exception exc) {
                    Debug.LogWarning("USER_SYNC: unreadable sync answer. " + exc.Message);
                    ok = false;
                    break;
                }
                if (response == null) {
                    Debug.LogWarning("USER_SYNC: empty sync answer.");
                    ok = false;
                    break;
                }

                bool serverHasMore;
                try {
                    serverHasMore = session.ApplyResponse(response, ops.Select(o => o.OpId).ToList(), sinceVersionSnapshot, conf);
                } catch (Exception exc) {
                    Debug.LogWarning("USER_SYNC: could not apply the sync answer. " + exc.Message);
                    ok = false;
                    break;
                }
                // ok reports the last round only. A later round that fails sets it back to false
                // even though earlier rounds were applied.
                ok = true;

                // The answer is already applied when this flag is seen; only the view refresh and
                // further rounds are skipped.
                if (response.SessionTakenOver) {
                    // one login per account: stop and surface it once the run is over
                    takenOver = true;
                    break;
                }

                ApplyLanguageAndStyle(conf);
                // The game view reacts to the change after it has been applied.
                ViewApplied?.Invoke();

                // what is still pending, or what the server still holds, goes right away —
                // a long offline backlog empties over several rounds, not over several
                // debounce waits
                if (!serverHasMore && session.PendingCount == 0)
                    break;
                rounds++;
            }

            // The slot is released before the callback and the event, so a handler that starts a
            // new sync does not wait on this run.
            inFlight = false;
            onDone?.Invoke(ok);
            if (takenOver)
                RaiseSessionTakenOver();
        }

        /// <summary>Raises <see cref="SessionTakenOver"/>.</summary>
        public static void RaiseSessionTakenOver() => SessionTakenOver?.Invoke();

        private static IEnumerator DebounceRoutine()
        {
            // realtimeSinceStartup ignores Time.timeScale, so a paused game still sends its
            // debounced sync.
            while (Time.realtimeSinceStartup < debounceAt)
                yield return null;
            // Cleared before the sync starts, so an edit made during the sync opens a new debounce
            // instead of being absorbed by this one.
            debounceRoutine = null;
            yield return SyncNowRoutine(UserConf.Instance);
        }

        // ---------------------------------------------------------------------
        // Periodic sync while the app is open
        // ---------------------------------------------------------------------

        private static void StartPeriodic()
        {
            var host = AuthRuntime.CoroutineHost;
            if (host == null || !Application.isPlaying || periodicRoutine != null)
                return;
            periodicRoutine = host.StartCoroutine(PeriodicRoutine());
        }

        /// <summary>Syncs every <see cref="PeriodicSeconds"/> while a session is open;
        /// ticks without connectivity cost nothing.</summary>
        private static IEnumerator PeriodicRoutine()
        {
            while (UserSyncSession.Current != null) {
                // The wait comes first, so the first periodic sync runs a full minute after the
                // session opened.
                yield return new WaitForSecondsRealtime(PeriodicSeconds);
                // Offline ticks skip the request entirely; the edits stay in the store.
                if (GServerConnectivityService.IsOnline)
                    yield return SyncNowRoutine(UserConf.Instance);
            }
            periodicRoutine = null;
        }

        private static void StopRoutines()
        {
            var host = AuthRuntime.CoroutineHost;
            if (host != null) {
                if (debounceRoutine != null) host.StopCoroutine(debounceRoutine);
                if (periodicRoutine != null) host.StopCoroutine(periodicRoutine);
            }
            // Cleared even without a host, so StartPeriodic and RequestSoon can start fresh
            // routines later.
            debounceRoutine = null;
            periodicRoutine = null;
        }

        /// <summary>The store carries the language as a plain setting, but the game VIEW
        /// mirrors it: the applied language is switched when it differs (a no-op once
        /// everything matches).</summary>
        private static void ApplyLanguageAndStyle(UserConf conf)
        {
            GameSettings settings = conf?.MyGameSettings;
            if (settings == null)
                return;

            // The language is switched only when the coroutine host is a DispatcherScript; with
            // any other host nothing is switched.
            if (AuthRuntime.CoroutineHost is Scenes.ArCon.DispatcherScript dispatcher &&
                HexLocalization.CurrentLanguageCode != settings.LanguageCode)
                dispatcher.ApplyLanguage(settings.LanguageCode, false);
        }
    }
}
