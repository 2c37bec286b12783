/*
 * Runs the app's startup sequence on a screen-space overlay canvas, from the brand splash to the
 * first game or opened launch link. Init builds the overlay and its presenters, then Run starts a
 * coroutine that loads local settings while the brand curtain plays. It then goes through language
 * choice, the device agreement or a login, connectivity and anonymous identity, license and
 * agreement refresh, an optional tutorial, and the final handoff to play. Pending launch links
 * (short ids, hosted lists, shared games or lists, tournament invite codes) are resolved through
 * GServer, waiting behind the online-required overlay while offline. Init must come before Run,
 * because the flow uses the presenters and curtain without null checks. Other input code reads
 * whether the overlay root is active to decide if game input is blocked.
 */
using System;
using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon {
    /// <summary>
    /// Lives on the GameObject that also carries the overlay Canvas, CanvasScaler and
    /// GraphicRaycaster, which BuildUiIfNeeded adds when they are missing.
    /// </summary>
    public class StartupFlowController : MonoBehaviour {
        /// <summary>
        /// Set by Init, which must happen before BuildUiIfNeeded because that method parents the
        /// brand curtain under this dispatcher's transform.
        /// </summary>
        private DispatcherScript disp;
        private Canvas overlayCanvas;
        private GameObject overlayRoot;
        private RectTransform overlayRootRt;
        private TextMeshProUGUI statusLabel;
        /// <summary>
        /// Parented under the dispatcher, not under overlayRoot, so it keeps running when the
        /// overlay root is hidden.
        /// </summary>
        private BrandCurtainOverlay brandCurtain;
        private LanguageSelectionOverlayPresenter languageSelectionPresenter;
        private DeviceAgreementOverlayPresenter deviceAgreementPresenter;
        private OnlineRequiredOverlayPresenter onlineRequiredPresenter;
        private AnonymousNameOverlayPresenter anonymousNamePresenter;
        private TutorialOverlayPresenter tutorialPresenter;
        /// <summary>
        /// Stops a second RequireOnlineRoutine from starting while one is already showing the
        /// online-required overlay.
        /// </summary>
        private bool requireOnlineRunning;
        /// <summary>
        /// Makes BuildUiIfNeeded run once, so calling Init again does not create a second overlay
        /// root and set of presenters.
        /// </summary>
        private bool uiBuilt;

        public BrandCurtainOverlay BrandCurtain { get { return brandCurtain; } }

        /// <summary>
        /// Other UI/input paths must not handle game presses while a full-screen
        /// startup overlay is on top.
        /// </summary>
        public bool IsBlockingGameInput {
            get { return overlayRoot != null && overlayRoot.activeSelf; }
        }

        /// <summary>
        /// Localization first gets the language from GameSettings.Standard(), so text is available
        /// before the presenters are built. LoadAndSyncRoutine later re-initializes it from the
        /// settings actually loaded.
        /// </summary>
        public void Init(DispatcherScript dispatcher) {
            disp = dispatcher;
            HexLocalization.Initialize(GameSettings.NormalizeLanguageCode(GameSettings.Standard().LanguageCode));
            BuildUiIfNeeded();
            // The overlay is shown at once and stays up until FinishStartupRoutine or the tutorial
            // branch hides it.
            overlayRoot.SetActive(true);
        }

        public void Run() {
            // The flow runs as a coroutine on this component, so deactivating this GameObject, as
            // HideForQuit does, stops it.
            StartCoroutine(RunStartupFlow());
        }

        public IEnumerator ShowAccountAgreementIfNeeded() {
            yield return UserAgreementService.AutoAcceptSilentlyIfNeeded(null);
        }

        /// <summary>
        /// The splash and the local load overlap. The flow passes the curtain phase and the load
        /// gate, then runs the language, device agreement and identity stages in that order. It
        /// reaches ContinueStartupAfterIdentity only if the agreement loop ends with acceptance or
        /// a login.
        /// </summary>
        private IEnumerator RunStartupFlow() {
            tutorialPresenter.Hide();
            SetStatus("");

            bool loadDone = false;
            // The completion flag is set only by LoadAndSyncRoutine's final callback, which is
            // reached even when either of its try blocks catches an exception.
            StartCoroutine(LoadAndSyncRoutine(() => loadDone = true));

            // The decision uses two inputs: whether this is a WebGL runtime and whether the host
            // audio context is already running. When it asks to wait, play does not go on until
            // the start button is clicked, and only then is the dispatcher's audio told it is
            // unlocked.
            if (BrandCurtainOverlay.ShouldWaitForWebGlStartGesture(
                    BrandCurtainOverlay.IsWebGlRuntime(),
                    GameAudioController.IsHostAudioContextRunning())) {
                brandCurtain.ShowCovering();
                brandCurtain.SetStartGameButtonVisible(true);
                yield return brandCurtain.WaitUntilRoutine(() => brandCurtain.WasStartButtonClicked);
                disp.GameAudioSCR?.NotifyAudioUnlocked();
                brandCurtain.SetStartGameButtonVisible(false);
            } else {
                // Without the start gesture the curtain holds for the fixed splash time. In both
                // branches it then rises.
                yield return brandCurtain.HoldRoutine(AppConstants.SplashHoldSeconds);
            }
            yield return brandCurtain.RiseRoutine(AppConstants.SplashRiseSeconds);

            // The curtain can finish rising before settings are loaded. Waiting here keeps the
            // later stages from reading settings or language that are not ready yet.
            while (!loadDone) {
                yield return null;
            }

            // The loaded settings can carry a different language from the one Init used, so the
            // presenters' text is refreshed before any of them is shown.
            RefreshLocalizedLabels();

            if (FirstRunLanguageService.NeedsSelection()) {
                yield return languageSelectionPresenter.RunUntilSelected();
                RefreshLocalizedLabels();
            }

            // NeedsAcceptance is checked again on each pass. A logged-in session accepts the
            // current version locally without showing the overlay. A login request runs the login
            // flow and, if it did not end logged in, shows the agreement again. Anything other
            // than acceptance or login ends the flow here, with the overlay still active and
            // startup not marked complete.
            while (DeviceAgreementService.NeedsAcceptance()) {
                if (AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn) {
                    DeviceAgreementService.AcceptLocally(AppConstants.CurrentDeviceAgreementVersion);
                    break;
                }

                yield return ShowDeviceAgreementRoutine();
                if (deviceAgreementPresenter.WasLoginRequested) {
                    yield return RunStartupLoginRoutine();
                    if (AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn) {
                        DeviceAgreementService.AcceptLocally(AppConstants.CurrentDeviceAgreementVersion);
                        break;
                    }
                    continue;
                }
                if (!deviceAgreementPresenter.WasAccepted) {
                    yield break;
                }
            }

            yield return RunAnonymousIdentityRoutine();
            yield return ContinueStartupAfterIdentity();
        }

        /// <summary>
        /// Public entry that restarts the identity stage for a new local user. It hides the login
        /// profile screen and shows the overlay again. If registration is still needed after
        /// identity, it stops without finishing startup.
        /// </summary>
        public IEnumerator ContinueInitializationForNewLocalUser() {
            if (disp != null && disp.LoginProfileControllerGO != null) {
                disp.LoginProfileControllerGO.SetActive(false);
            }
            if (overlayRoot != null) {
                overlayRoot.SetActive(true);
            }

            yield return RunAnonymousIdentityRoutine();
            if (AnonymousUserService.NeedsRegistration()) {
                yield break;
            }
            yield return ContinueStartupAfterIdentity();
        }

        /// <summary>
        /// The license refresh is skipped while offline. The short launch link is resolved before
        /// the tutorial check, so a link that resolves to a game or list counts as pending and
        /// suppresses the tutorial. A link dropped by a failed fetch no longer counts, so the
        /// tutorial can still run.
        /// </summary>
        private IEnumerator ContinueStartupAfterIdentity() {
            if (GServerConnectivityService.IsOnline) {
                yield return LicenseService.RefreshRoutine();
            }

            if (UserAgreementService.NeedsAcceptance()) {
                yield return UserAgreementService.AutoAcceptSilentlyIfNeeded(null);
            }

            yield return ResolveShortLaunchLinkBeforePlay();

            if (ShouldLaunchTutorial(TutorialService.ShouldShowAtStartup(), HasPendingLaunchLink())) {
                if (overlayRoot != null) {
                    overlayRoot.SetActive(false);
                }
                // The tutorial name is set before the game mode switch. The first loop waits until
                // the name is cleared to empty, and the second until the tutorial session stops
                // running. Only after both waits is the tutorial marked completed.
                disp.PendingTutorialName = "START";
                disp.GameControllerGO.SetActive(true);
                disp.MenuControllerGO.SetActive(false);
                disp.SettingsControllerGO.SetActive(false);
                disp.LoginProfileControllerGO.SetActive(false);
                RevealUpperMenuForPlay(disp.UpperMenuControllerGO, () => {
                    disp.UpperMenuControllerSCR?.RefreshLevelInfo();
                    disp.StartCoroutine(disp.RefreshCompetitionUiRoutine());
                });
                disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Tutorial);
                while (!string.IsNullOrEmpty(disp.PendingTutorialName)) {
                    yield return null;
                }
                while (disp.TutorialSession != null && disp.TutorialSession.IsRunning) {
                    yield return null;
                }
                TutorialService.MarkCompleted();
            }

            yield return FinishStartupRoutine();
        }

        /// <summary>
        /// Counts links that open a game or list. Unlike HasPendingLaunchLink, it leaves out
        /// tournament invite codes.
        /// </summary>
        public static bool HasPendingSharedDeepLink() {
            return GameDeepLinkLoader.HasPendingGame
                || GameDeepLinkLoader.HasPendingList
                || GameDeepLinkLoader.HasPendingHostedListId
                || GameDeepLinkLoader.HasPendingShortId;
        }

        /// <summary>
        /// Adds invite codes, so a pending tournament invite also keeps the startup tutorial from
        /// launching.
        /// </summary>
        public static bool HasPendingLaunchLink() {
            return HasPendingSharedDeepLink() || GameDeepLinkLoader.HasPendingInviteCode;
        }

        /// <summary>
        /// Shared games/lists and short links resolve through GServer, so they wait while it is offline.
        /// </summary>
        public static bool ShouldWaitForServerBeforeResolvingSharedLink(bool linkNeedsServer, bool isOnline) {
            // For example (true, false) waits, (true, true) resolves now, and (false, anything)
            // never waits. Every caller shown here passes true.
            return linkNeedsServer && !isOnline;
        }

        /// <summary>
        /// A null result, meaning the callback never supplied one, or a failure with status 0,
        /// which the log messages treat as no connection, keeps the link pending for a retry. Any
        /// real HTTP status, such as 404, or any success lets the caller consume the link.
        /// </summary>
        public static bool ShouldKeepUnresolvedLaunchLink(ApiResult result) {
            if (result == null) {
                return true;
            }
            return !result.Success && result.StatusCode == 0;
        }

        /// <summary>
        /// Set to true in FinishStartupRoutine once pending shared links and invites have been
        /// consumed. Nothing in this class sets it back to false.
        /// </summary>
        public bool LaunchLinkHandoffComplete { get; private set; }

        /// <summary>
        /// Tutorial is only an onboarding flow. When the client was opened via a shared game link,
        /// that direct link owns the first full-screen state and tutorial must not preempt it.
        /// </summary>
        public static bool ShouldLaunchTutorial(bool tutorialEligible, bool hasPendingSharedGame) {
            return tutorialEligible && !hasPendingSharedGame;
        }

        /// <summary>
        /// False when a launch link already opened a game, for example a hosted list that set
        /// LaunchLinkOpenedGame. In that case no generated game replaces it.
        /// </summary>
        public static bool ShouldStartGeneratedGameAfterLaunch(bool launchLinkOpenedGame) {
            return !launchLinkOpenedGame;
        }

        /// <summary>
        /// Maps Tutorial to Hexplayer, so the game started after the tutorial branch is not another
        /// tutorial. Every other mode passes through unchanged.
        /// </summary>
        public static GameModeType ResolveStartupPlayGameMode(GameModeType currentMode) {
            return currentMode == GameModeType.Tutorial ? GameModeType.Hexplayer : currentMode;
        }

        /// <summary>
        /// Shows the upper menu and refreshes its title/round text before the first HUD frame.
        /// </summary>
        public static void RevealUpperMenuForPlay(GameObject upperMenuGo, Action refreshLevelInfo) {
            if (upperMenuGo != null) {
                upperMenuGo.SetActive(true);
            }
            refreshLevelInfo?.Invoke();
        }

        /// <summary>
        /// Applies volume sliders from loaded settings (startup overlay can finish before this object's <c>Start</c>).
        /// Safe to call repeatedly; no-op if the component or settings are missing.
        /// </summary>
        public static void ApplyLoadedAudioSettings(GameAudioController audio, GameSettings settings) {
            if (audio == null || settings == null) {
                return;
            }
            audio.ApplyVolumes(settings.BackgroundMusicVolumePercent, settings.SoundEffectsVolumePercent);
        }

        /// <summary>
        /// Startup checks GServer reachability for logged-in and anonymous users alike, so the
        /// online/offline decision is made before play.
        /// </summary>
        public static bool ShouldProbeConnectivityBeforePlay(bool isLoggedIn) {
            // The expression is true for either input, so both logged-in and anonymous users
            // probe.
            return isLoggedIn || !isLoggedIn;
        }

        /// <summary>
        /// Anonymous users first get an installation id. The probe then waits up to 2.5 seconds of
        /// unscaled time, so a zero time scale cannot stall it, and it stops early once online. At
        /// 60 fps that is about 150 frames at most. Logged-in users only need to be online, or hold
        /// the offline-play license. Registered anonymous users are refreshed from the server.
        /// Anyone still unregistered is prompted in a loop.
        /// </summary>
        private IEnumerator RunAnonymousIdentityRoutine() {
            bool isLoggedIn = AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn;
            if (!isLoggedIn) {
                AnonymousUserService.EnsureInstallationId();
            }

            if (ShouldProbeConnectivityBeforePlay(isLoggedIn)) {
                disp.StartConnectivityMonitoring();
                GServerConnectivityService.ProbeNow();
                const float firstProbeTimeoutSeconds = 2.5f;
                float probeWait = 0f;
                while (probeWait < firstProbeTimeoutSeconds && !GServerConnectivityService.IsOnline) {
                    probeWait += Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            // A logged-in user who is offline and holds OfflinePlay goes on without any wait.
            // Without that license, the user waits on the online-required overlay.
            if (isLoggedIn) {
                if (!GServerConnectivityService.IsOnline
                    && !LicenseService.IsEnabled(Feature.OfflinePlay)) {
                    yield return onlineRequiredPresenter.RunUntilOnline();
                }
                yield break;
            }

            if (AnonymousUserService.IsRegistered) {
                if (!GServerConnectivityService.IsOnline
                    && LicenseService.IsEnabled(Feature.OfflinePlay)) {
                    // Offline holder: profile refresh waits for the next server session.
                    yield break;
                }

                // A registered anonymous user without the offline-play license must be online
                // before the profile refresh below.
                if (!GServerConnectivityService.IsOnline) {
                    yield return onlineRequiredPresenter.RunUntilOnline();
                }

                bool purged = false;
                yield return RefreshAnonymousProfileRoutine(p => purged = p);
                // A 404 for the profile clears the local registration, so the loop below asks for
                // a name again.
                if (purged) {
                    AnonymousUserService.ClearRegistrationForRePrompt();
                }
            }

            // Before each name prompt the user must be online. The loop repeats until
            // NeedsRegistration reports false.
            while (AnonymousUserService.NeedsRegistration()) {
                if (!GServerConnectivityService.IsOnline) {
                    yield return onlineRequiredPresenter.RunUntilOnline();
                }
                yield return anonymousNamePresenter.RunUntilRegistered();
            }
        }

        /// <summary>
        /// Fetches the installation's profile. A 404 reports purged and stops there. Any other
        /// outcome reports not purged. Only a successful response with a profile applies the names
        /// and the server total score. A negative score is stored as 0, so -5 becomes 0. The local
        /// total score key is then cleared.
        /// </summary>
        private IEnumerator RefreshAnonymousProfileRoutine(Action<bool> onPurged) {
            string id = AnonymousUserService.EnsureInstallationId();
            ApiResult result = null;
            ApiAnonymousUserResponse profile = null;
            yield return AnonymousUserApi.GetMe(id, (r, p) => {
                result = r;
                profile = p;
            });
            if (result != null && result.StatusCode == 404) {
                onPurged?.Invoke(true);
                yield break;
            }
            onPurged?.Invoke(false);
            if (result != null && result.Success && profile != null) {
                AnonymousUserService.ApplyRegistration(profile.short_name, profile.long_name);
                if (disp?.MyUserConf?.MyGameSettings != null) {
                    disp.MyUserConf.MyGameSettings.TotalScore = profile.total_score < 0 ? 0 : profile.total_score;
                    disp.MyUserConf.ClearLocalTotalScoreKey();
                }
            }
        }

        /// <summary>
        /// The first try block loads settings, style, language and the user games tree, and
        /// captures a launch link from the application URL. A failure is logged and startup goes on
        /// with whatever loaded. After one frame, a silent auth and prefs restore runs. A second
        /// guarded block then opens user sync and applies the language.
        /// </summary>
        private IEnumerator LoadAndSyncRoutine(Action onComplete) {
            try {
                Debug.Log("Startup: loading game settings.");
                disp.MyUserConf.LoadGameSettings();
                ArConUiStyleProvider.ApplyFromGameSettings(disp.MyUserConf.MyGameSettings);
                HexLocalization.Initialize(disp.MyUserConf.MyGameSettings.LanguageCode);
                Debug.Log("Startup: loading user games tree.");
                disp.MyUserConf.LoadUserGames();
                GameDeepLinkLoader.TryCaptureFromApplicationUrl();
            } catch (Exception e) {
                Debug.LogError("Startup: local prefs load failed; continuing. " + e);
            }

            yield return null;
            SetStatus(HexLocalization.Get("startup.loading"));
            Debug.Log("Startup: silent auth/prefs restore.");
            yield return UserPrefsSyncService.TrySilentRestoreRoutine(disp.MyUserConf);

            try {
                if (AuthSession.Instance.IsLoggedIn) {
                    UserSyncService.OpenForCurrentUser(disp.MyUserConf);
                }

                // ApplyLanguage is called only when the restored settings changed the language.
                // Otherwise the existing UI text is just refreshed.
                if (disp.MyUserConf.MyGameSettings != null
                    && HexLocalization.CurrentLanguageCode != disp.MyUserConf.MyGameSettings.LanguageCode) {
                    disp.ApplyLanguage(disp.MyUserConf.MyGameSettings.LanguageCode, false);
                } else {
                    disp.RefreshLocalizedUi();
                }
                SetStatus("");
            } catch (Exception e) {
                Debug.LogError("Startup: post-sync apply failed; continuing. " + e);
            }

            Debug.Log("Startup: load/sync finished.");
            // Audio settings are applied again in FinishStartupRoutine, because the audio
            // component may not have applied them itself yet.
            ApplyLoadedAudioSettings(disp.GameAudioSCR, disp.MyUserConf?.MyGameSettings);
            onComplete?.Invoke();
        }

        private IEnumerator ShowDeviceAgreementRoutine() {
            tutorialPresenter.Hide();
            SetStatus("");
            yield return deviceAgreementPresenter.RunUntilResolved();
        }

        /// <summary>
        /// The success and cancel callbacks both just end the wait. The caller tells them apart by
        /// checking IsLoggedIn. With no login controller this returns at once, and the agreement
        /// loop shows the agreement again.
        /// </summary>
        private IEnumerator RunStartupLoginRoutine() {
            if (disp == null || disp.LoginProfileControllerSCR == null) {
                yield break;
            }

            disp.StartConnectivityMonitoring();
            GServerConnectivityService.ProbeNow();
            bool resolved = false;
            disp.LoginProfileControllerSCR.OpenForStartup(
                () => resolved = true,
                () => resolved = true);
            while (!resolved) {
                yield return null;
            }
            RefreshLocalizedLabels();
        }

        /// <summary>
        /// Public blocking wait for connectivity. It does nothing before Init has built the
        /// presenter, or while a run is already in progress. Afterwards it hides the overlay
        /// whatever its earlier state was, while WaitUntilGServerOnline restores the earlier state.
        /// </summary>
        public IEnumerator RequireOnlineRoutine() {
            if (onlineRequiredPresenter == null || requireOnlineRunning) {
                yield break;
            }
            requireOnlineRunning = true;
            overlayRoot.SetActive(true);
            yield return onlineRequiredPresenter.RunUntilOnline();
            overlayRoot.SetActive(false);
            requireOnlineRunning = false;
        }

        /// <summary>
        /// The order matters here. LaunchLinkOpenedGame is cleared before the links are consumed,
        /// so only links opened in this handoff count. It is read and cleared again, and then
        /// decides whether a generated game starts. MarkStartupComplete comes last.
        /// </summary>
        private IEnumerator FinishStartupRoutine() {
            overlayRoot.SetActive(false);
            RevealUpperMenuForPlay(disp.UpperMenuControllerGO, () => {
                disp.UpperMenuControllerSCR?.RefreshLevelInfo();
                disp.StartCoroutine(disp.RefreshCompetitionUiRoutine());
            });
            disp.GameControllerGO.SetActive(true);

            // The URL is captured again only when no shared link is already pending.
            if (!HasPendingSharedDeepLink()) {
                GameDeepLinkLoader.TryCaptureFromApplicationUrl();
            }
            disp.LaunchLinkOpenedGame = false;

            yield return ConsumePendingSharedGameRoutine();
            yield return ConsumePendingInviteRoutine();
            LaunchLinkHandoffComplete = true;

            ApplyLoadedAudioSettings(disp.GameAudioSCR, disp.MyUserConf?.MyGameSettings);
            bool launchLinkOpenedGame = disp.LaunchLinkOpenedGame;
            disp.LaunchLinkOpenedGame = false;
            if (ShouldStartGeneratedGameAfterLaunch(launchLinkOpenedGame)) {
                disp.SetMainStateGameMode(MainStateType.NewGame, ResolveStartupPlayGameMode(disp.GameMode));
            }
            disp.MarkStartupComplete();
        }

        /// <summary>
        /// While a tutorial session runs, only invites are processed, and shared links stay
        /// pending. Otherwise the game screen is brought forward before a shared link is opened.
        /// </summary>
        public IEnumerator ApplyDeepLinkWhileRunningRoutine() {
            if (disp.TutorialSession != null && disp.TutorialSession.IsRunning) {
                yield return ConsumePendingInviteRoutine();
                yield break;
            }

            if (HasPendingSharedDeepLink()) {
                disp.GameControllerGO.SetActive(true);
                disp.MenuControllerGO.SetActive(false);
                disp.SettingsControllerGO.SetActive(false);
                disp.LoginProfileControllerGO.SetActive(false);
                yield return ConsumePendingSharedGameRoutine();
            }
            yield return ConsumePendingInviteRoutine();
        }

        /// <summary>
        /// Each pass resolves the short id first, then the hosted list. If the same id is still
        /// pending after an attempt, for example because the fetch got no connection, the loop
        /// pauses before retrying. When the id was consumed or replaced, it loops again at once.
        /// After the loop, a pending list is preferred over a pending game.
        /// </summary>
        private IEnumerator ConsumePendingSharedGameRoutine() {
            while (GameDeepLinkLoader.HasPendingShortId || GameDeepLinkLoader.HasPendingHostedListId) {
                if (ShouldWaitForServerBeforeResolvingSharedLink(true, GServerConnectivityService.IsOnline)) {
                    Debug.Log("Startup: launch link is waiting for GServer.");
                    yield return WaitUntilGServerOnline();
                }
                if (GameDeepLinkLoader.HasPendingShortId) {
                    string id = GameDeepLinkLoader.PendingShortId;
                    yield return ConsumeUrlShortRoutine();
                    if (GameDeepLinkLoader.HasPendingShortId && GameDeepLinkLoader.PendingShortId == id) {
                        yield return PauseBeforeSharedLinkRetry();
                    }
                } else {
                    string hostedId = GameDeepLinkLoader.PendingHostedListId;
                    yield return ConsumeHostedGameListRoutine();
                    if (GameDeepLinkLoader.HasPendingHostedListId && GameDeepLinkLoader.PendingHostedListId == hostedId) {
                        yield return PauseBeforeSharedLinkRetry();
                    }
                }
            }
            if (!GameDeepLinkLoader.TryConsumePendingList(disp)) {
                GameDeepLinkLoader.TryConsumePendingGame(disp);
            }
        }

        private IEnumerator ConsumePendingInviteRoutine() {
            if (!GameDeepLinkLoader.HasPendingInviteCode) {
                yield break;
            }

            if (ShouldWaitForServerBeforeResolvingSharedLink(true, GServerConnectivityService.IsOnline)) {
                Debug.Log("Startup: tournament invite is waiting for GServer.");
                yield return WaitUntilGServerOnline();
            }

            // The invite code is taken off the pending state before the dispatcher joins the
            // tournament with it.
            if (GameDeepLinkLoader.TryConsumePendingInviteCode(out string code)) {
                disp.JoinTournamentByCode(code);
            }
        }

        /// <summary>
        /// Resolves a pending short id into its target without opening it, so the tutorial decision
        /// can see the resolved link. The loop ends as soon as no short id is pending.
        /// </summary>
        private IEnumerator ResolveShortLaunchLinkBeforePlay() {
            if (!HasPendingSharedDeepLink()) {
                GameDeepLinkLoader.TryCaptureFromApplicationUrl();
            }

            while (GameDeepLinkLoader.HasPendingShortId) {
                if (ShouldWaitForServerBeforeResolvingSharedLink(true, GServerConnectivityService.IsOnline)) {
                    Debug.Log("Startup: launch link is waiting for GServer.");
                    yield return WaitUntilGServerOnline();
                }
                string id = GameDeepLinkLoader.PendingShortId;
                yield return ResolveUrlShortIntoPendingRoutine();
                if (!GameDeepLinkLoader.HasPendingShortId) {
                    yield break;
                }
                if (GameDeepLinkLoader.PendingShortId == id) {
                    yield return PauseBeforeSharedLinkRetry();
                }
            }
        }

        /// <summary>
        /// The pending id is captured before the request. If it changed while the request was in
        /// flight, the response is discarded. A no-connection result keeps the id for a retry. Any
        /// other result consumes it first, so a 404 drops the link instead of looping, and only
        /// then is a valid target applied.
        /// </summary>
        private IEnumerator ResolveUrlShortIntoPendingRoutine() {
            string id = GameDeepLinkLoader.PendingShortId;
            if (string.IsNullOrEmpty(id)) {
                yield break;
            }

            ApiResult result = null;
            UrlShortsApi.FetchResult fetched = null;
            yield return UrlShortsApi.Get(id, (r, parsed) => {
                result = r;
                fetched = parsed;
            });

            if (GameDeepLinkLoader.PendingShortId != id) {
                yield break;
            }
            if (ShouldKeepUnresolvedLaunchLink(result)) {
                Debug.LogWarning("URL short fetch waiting for GServer: " + (result?.ErrorDetail ?? "no connection"));
                yield break;
            }
            GameDeepLinkLoader.ConsumePendingShortId();
            if (result == null || !result.Success || fetched == null || string.IsNullOrEmpty(fetched.target)) {
                Debug.LogWarning("URL short fetch failed: " + (result?.ErrorDetail ?? "unknown"));
                yield break;
            }
            if (!GameDeepLinkLoader.TryApplyResolvedTarget(fetched.target)) {
                Debug.LogWarning("URL short target could not be applied: " + fetched.target);
            }
        }

        /// <summary>
        /// After resolving, a hosted list produced by the target is fetched and opened. Otherwise a
        /// pending list is tried before a pending game.
        /// </summary>
        private IEnumerator ConsumeUrlShortRoutine() {
            yield return ResolveUrlShortIntoPendingRoutine();
            if (GameDeepLinkLoader.HasPendingHostedListId) {
                yield return ConsumeHostedGameListRoutine();
                yield break;
            }
            if (!GameDeepLinkLoader.TryConsumePendingList(disp)) {
                GameDeepLinkLoader.TryConsumePendingGame(disp);
            }
        }

        /// <summary>
        /// Shows the overlay for the online-required wait, then hides it again only if it was
        /// hidden before, so the startup overlay stays up during startup.
        /// </summary>
        private IEnumerator WaitUntilGServerOnline() {
            bool overlayWasActive = overlayRoot != null && overlayRoot.activeSelf;
            if (overlayRoot != null) {
                overlayRoot.SetActive(true);
            }
            yield return onlineRequiredPresenter.RunUntilOnline();
            if (overlayRoot != null && !overlayWasActive) {
                overlayRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Offline, this waits for connectivity. Online, it asks for a fresh probe and waits one
        /// real-time second, so a failing link is not retried every frame.
        /// </summary>
        private IEnumerator PauseBeforeSharedLinkRetry() {
            if (!GServerConnectivityService.IsOnline) {
                yield return WaitUntilGServerOnline();
                yield break;
            }
            GServerConnectivityService.ProbeNow();
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Uses the same keep-or-consume rules as the short id path. On success it clears any
        /// competition session and sets LaunchLinkOpenedGame, so FinishStartupRoutine starts no
        /// generated game. It adds a GameListSessionController to the dispatcher only if none is
        /// set, then begins the fetched list.
        /// </summary>
        private IEnumerator ConsumeHostedGameListRoutine() {
            string id = GameDeepLinkLoader.PendingHostedListId;
            if (string.IsNullOrEmpty(id)) {
                yield break;
            }

            ApiResult result = null;
            GameListApi.FetchResult fetched = null;
            yield return GameListApi.Get(id, (r, parsed) => {
                result = r;
                fetched = parsed;
            });

            if (GameDeepLinkLoader.PendingHostedListId != id) {
                yield break;
            }
            if (ShouldKeepUnresolvedLaunchLink(result)) {
                Debug.LogWarning("Hosted game list fetch waiting for GServer: " + (result?.ErrorDetail ?? "no connection"));
                yield break;
            }
            GameDeepLinkLoader.ConsumePendingHostedListId();
            if (result == null || !result.Success || fetched?.list == null) {
                Debug.LogWarning("Hosted game list fetch failed: " + (result?.ErrorDetail ?? "unknown"));
                yield break;
            }

            disp.CompetitionSessionSCR?.Clear();
            disp.LaunchLinkOpenedGame = true;
            if (disp.GameListSessionSCR == null) {
                disp.GameListSessionSCR = disp.gameObject.AddComponent<GameListSessionController>();
                disp.GameListSessionSCR.Init(disp);
            }
            disp.GameListSessionSCR.Begin(fetched.list, null);
        }

        /// <summary>
        /// Deactivating the canvas GameObject, which is this component's own GameObject, also stops
        /// the coroutines running on it.
        /// </summary>
        public void HideForQuit() {
            if (overlayRoot != null) {
                overlayRoot.SetActive(false);
            }
            if (overlayCanvas != null) {
                overlayCanvas.gameObject.SetActive(false);
            }
        }

        private void SetStatus(string text) {
            if (statusLabel != null) {
                statusLabel.text = text;
            }
        }

        /// <summary>
        /// Each presenter is null-checked because this can run before the UI has been built.
        /// </summary>
        private void RefreshLocalizedLabels() {
            languageSelectionPresenter?.RefreshLocalizedLabels();
            deviceAgreementPresenter?.RefreshLocalizedLabels();
            onlineRequiredPresenter?.RefreshLocalizedLabels();
            anonymousNamePresenter?.RefreshLocalizedLabels();
            tutorialPresenter?.RefreshLocalizedLabels();
        }

        /// <summary>
        /// Uses the existing Canvas, CanvasScaler and GraphicRaycaster on this GameObject when
        /// present, and adds them otherwise. Sorting order 200 puts the overlay above canvases with
        /// lower orders. A match value of 0.5 scales by width and height equally against the
        /// reference resolution.
        /// </summary>
        private void BuildUiIfNeeded() {
            if (uiBuilt) {
                return;
            }

            overlayCanvas = gameObject.GetComponent<Canvas>();
            if (overlayCanvas == null) {
                overlayCanvas = gameObject.AddComponent<Canvas>();
            }
            overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            overlayCanvas.sortingOrder = 200;

            var scaler = gameObject.GetComponent<CanvasScaler>();
            if (scaler == null) {
                scaler = gameObject.AddComponent<CanvasScaler>();
            }
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(DialogLayoutMetrics.ReferenceWidth, DialogLayoutMetrics.ReferenceHeight);
            scaler.matchWidthOrHeight = 0.5f;

            if (gameObject.GetComponent<GraphicRaycaster>() == null) {
                gameObject.AddComponent<GraphicRaycaster>();
            }

            // The overlay root stretches over the whole canvas with zero offsets. All presenters
            // are built under it, so one SetActive call shows or hides them together.
            overlayRoot = new GameObject("StartupOverlayRoot", typeof(RectTransform));
            overlayRootRt = overlayRoot.GetComponent<RectTransform>();
            overlayRootRt.SetParent(overlayCanvas.transform, false);
            overlayRootRt.anchorMin = Vector2.zero;
            overlayRootRt.anchorMax = Vector2.one;
            overlayRootRt.offsetMin = Vector2.zero;
            overlayRootRt.offsetMax = Vector2.zero;

            var statusGo = new GameObject("Status", typeof(RectTransform));
            var statusRt = statusGo.GetComponent<RectTransform>();
            statusRt.SetParent(overlayRootRt, false);
            // The status band spans 10% to 90% of the width and 20% to 30% of the height, from the
            // bottom of the overlay.
            statusRt.anchorMin = new Vector2(0.1f, 0.2f);
            statusRt.anchorMax = new Vector2(0.9f, 0.3f);
            statusRt.offsetMin = Vector2.zero;
            statusRt.offsetMax = Vector2.zero;
            statusLabel = statusGo.AddComponent<TextMeshProUGUI>();
            statusLabel.fontSize = MobileUiFontScale.ScaledTmpFontSize(22f);
            statusLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyBodyLabel(statusLabel);

            languageSelectionPresenter = new LanguageSelectionOverlayPresenter(overlayRootRt, disp);
            languageSelectionPresenter.EnsureBuilt();
            // The agreement text language comes from loaded settings when they exist, and falls
            // back to the current localization language before they load. Its decline path is
            // wired to the dispatcher's quit request.
            deviceAgreementPresenter = new DeviceAgreementOverlayPresenter(
                overlayRootRt,
                () => disp.MyUserConf?.MyGameSettings?.LanguageCode ?? HexLocalization.CurrentLanguageCode,
                null,
                () => disp.RequestQuit(),
                null);
            deviceAgreementPresenter.EnsureBuilt();
            onlineRequiredPresenter = new OnlineRequiredOverlayPresenter(overlayRootRt, disp);
            onlineRequiredPresenter.EnsureBuilt();
            anonymousNamePresenter = new AnonymousNameOverlayPresenter(overlayRootRt, disp, this);
            anonymousNamePresenter.EnsureBuilt();
            tutorialPresenter = new TutorialOverlayPresenter(overlayRootRt);
            tutorialPresenter.EnsureBuilt();

            /* Sibling under the Dispatcher object (not overlayRoot): show/hide the startup overlay
             * must not disable the brand so HoldRoutine/RiseRoutine actually time. */
            var brandGo = new GameObject("BrandCurtainOverlay");
            brandGo.transform.SetParent(disp.transform, false);
            brandCurtain = brandGo.AddComponent<BrandCurtainOverlay>();
            brandCurtain.EnsureBuilt(disp.transform);
            uiBuilt = true;
        }
    }
}
