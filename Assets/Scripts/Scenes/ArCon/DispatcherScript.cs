/*
 * Acts as the scene root: it wires up the named child controllers, routes per-frame input into the
 * game controller, and reacts to static sync, connectivity, license and deep-link events. Awake
 * finds each child controller and calls Init(this), hides the game and upper menu, and creates the
 * startup flow, overlays and audio. It subscribes to the static events, and OnDestroy removes
 * them. Start hands control to the startup flow; many handlers do nothing until
 * MarkStartupComplete sets startupComplete. State changes set a static flag that the next Update
 * consumes, and quitting hides the UI behind a falling curtain before the app exits.
 */
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Levels;
using Assets.Scripts.Scenes.ArCon.Ui;
using System.Collections;
using Assets.Scripts.Util;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public class DispatcherScript : MonoBehaviour
    {
        public GameObject UpperMenuControllerGO;
        public UpperMenuControllerScript UpperMenuControllerSCR;
        public GameObject GameControllerGO;
        public GameControllerScript GameControllerSCR;
        public GameObject MenuControllerGO;
        public MenuControllerScript MenuControllerSCR;
        public GameObject SettingsControllerGO;
        public SettingsControllerScript SettingsControllerSCR;
        public GameObject LoginProfileControllerGO;
        public LoginProfileControllerScript LoginProfileControllerSCR;
        public GameAudioController GameAudioSCR;
        StartupFlowController startupFlowControllerSCR;
        FeatureLockedOverlayPresenter featureLockedOverlay;
        /// <summary>
        /// Set while a takeover is being handled, so repeated SessionTakenOver events start only
        /// one HandleSessionTakenOverRoutine.
        /// </summary>
        bool takeoverHandling;
        /// <summary>
        /// Online state from the previous OnOnlineStateChanged call, used to detect an
        /// offline-to-online transition.
        /// </summary>
        bool wasOnline;
        /// <summary>
        /// Set while HandleReconnectRoutine runs, so overlapping reconnect events are dropped
        /// rather than queued.
        /// </summary>
        bool reconnectHandling;
        /// <summary>
        /// Stays false until the first OnOnlineStateChanged call, so the first report can be told
        /// apart from a real change.
        /// </summary>
        bool connectivityInitialized;
        public bool IsStartupComplete => startupComplete;

        bool startupComplete;
        /// <summary>
        /// Set when the quit sequence begins; cleared if focus returns first, which triggers
        /// RestoreAfterInterruptedQuitRoutine.
        /// </summary>
        bool quitSequenceStarted;
        /// <summary>
        /// The initializer reads UserConf.Instance at construction, and Awake assigns it again
        /// before loading settings.
        /// </summary>
        public UserConf MyUserConf = UserConf.Instance;
        public GameListWorkingBuffer GameListWorking = new GameListWorkingBuffer();
        InputState inputState;

        MainStateType _mainState;
        /// <summary>
        /// Static, so the pending-change flag is shared by every instance of this class, not held
        /// per object.
        /// </summary>
        static bool mainStateChangeEvent = false;
        GameModeType _gameMode;

        public InputState GetInputState() { return inputState; }
        public MainStateType MainState => _mainState;
        public GameModeType GameMode => _gameMode;
        public bool IsPlayLikeMode => _gameMode == GameModeType.Hexplayer || _gameMode == GameModeType.Tutorial;

        /// <summary>
        /// Reads and clears the flag in one step, so each change is handled once. Several changes
        /// between two frames collapse into one event, and Update then sees only the latest state.
        /// </summary>
        static bool CheckStateChangeEvent()
        {
            if (mainStateChangeEvent)
            {
                mainStateChangeEvent = false;
                return true;
            }
            return false;
        }

        static void FireStateChangeEvent()
        {
            mainStateChangeEvent = true;
        }

        /// <summary>
        /// The order matters: settings are loaded before localization reads their language code,
        /// and each controller is found and initialized before the next. The five controller
        /// children are looked up without a null check, so they must exist under this object.
        /// StartupFlowController is created if it is absent.
        /// </summary>
        void Awake()
        {
            Debug.Log("DispatcherScript.Awake-1");
            AuthRuntime.CoroutineHost = this;
            LegacyLocalPrefsMigration.Run(ApplicationSettings.AppCode);
            MyUserConf = UserConf.Instance;
            MyUserConf.LoadGameSettings();
            Debug.Log("DispatcherScript.Awake-2");
            HexLocalization.Initialize(MyUserConf.MyGameSettings.LanguageCode);
            inputState = new InputState(this);
            UpperMenuControllerGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "UpperMenuController");
            UpperMenuControllerSCR = UpperMenuControllerGO.GetComponent<UpperMenuControllerScript>();
            UpperMenuControllerSCR.Init(this);
            Debug.Log("DispatcherScript.Awake-3");
            GameControllerGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "GameController");
            GameControllerSCR = GameControllerGO.GetComponent<GameControllerScript>();
            GameControllerSCR.Init(this);
            Debug.Log("DispatcherScript.Awake-4");
            MenuControllerGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "MenuController");
            MenuControllerSCR = MenuControllerGO.GetComponent<MenuControllerScript>();
            MenuControllerSCR.Init(this);
            Debug.Log("DispatcherScript.Awake-5");
            SettingsControllerGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "SettingsController");
            SettingsControllerSCR = SettingsControllerGO.GetComponent<SettingsControllerScript>();
            SettingsControllerSCR.Init(this);
            Debug.Log("DispatcherScript.Awake-6");
            LoginProfileControllerGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "LoginProfileController");
            LoginProfileControllerSCR = LoginProfileControllerGO.GetComponent<LoginProfileControllerScript>();
            LoginProfileControllerSCR.Init(this);
            GameObject flowObject = HierarchyUtil.FindByNameInHierarchy(gameObject, "StartupFlowController");
            if (flowObject == null)
            {
                flowObject = new GameObject("StartupFlowController");
                flowObject.transform.SetParent(transform, false);
            }
            startupFlowControllerSCR = flowObject.GetComponent<StartupFlowController>();
            if (startupFlowControllerSCR == null)
            {
                startupFlowControllerSCR = flowObject.AddComponent<StartupFlowController>();
            }
            Debug.Log("DispatcherScript.Awake-8");
            // The game and upper menu start inactive; Update only routes input while
            // GameControllerGO is active, so no game input reaches it until something reactivates
            // it.
            GameControllerGO.SetActive(false);
            UpperMenuControllerGO.SetActive(false);
            // Initialized only after those objects are hidden, so the startup flow starts from a
            // known state.
            startupFlowControllerSCR.Init(this);
            // Built here, after the upper menu is found, because the overlay root is parented to
            // its canvas.
            EnsureUiOverlays();
            Debug.Log("DispatcherScript.Awake-9");
            // These are static events; each subscription is removed in OnDestroy.
            UserSyncService.ViewApplied += OnSyncViewApplied;
            UserSyncService.SessionTakenOver += OnSessionTakenOver;
            GServerConnectivityService.OnlineStateChanged += OnOnlineStateChanged;
            EnsureFeatureLockedOverlay();
            LicenseService.Changed += OnLicenseChanged;
            Application.deepLinkActivated += OnDeepLinkActivated;
            GameDeepLinkLoader.TryCaptureFromApplicationUrl();
            EnsureGameAudioController();
            Debug.Log("DispatcherScript.Awake-11");
        }

        /// <summary>
        /// A URL that TryCaptureFromUrl rejects is ignored. An accepted link is applied at once
        /// only when startup is complete or the launch-link handoff is done; otherwise this handler
        /// does nothing further with it.
        /// </summary>
        void OnDeepLinkActivated(string url)
        {
            Debug.Log("Deep link activated: " + url);
            if (!GameDeepLinkLoader.TryCaptureFromUrl(url))
            {
                return;
            }
            if (startupComplete || startupFlowControllerSCR.LaunchLinkHandoffComplete)
            {
                StartCoroutine(startupFlowControllerSCR.ApplyDeepLinkWhileRunningRoutine());
            }
        }

        /// <summary>
        /// Runs once; later calls return early. It installs the global FeatureGate.LockedHandler,
        /// so any locked feature opens this overlay, and its About action opens the menu's About
        /// view. OnDestroy clears the handler.
        /// </summary>
        void EnsureFeatureLockedOverlay()
        {
            if (featureLockedOverlay != null)
            {
                return;
            }
            GameObject overlayObject = new GameObject("FeatureLockedOverlay");
            overlayObject.transform.SetParent(transform, false);
            featureLockedOverlay = overlayObject.AddComponent<FeatureLockedOverlayPresenter>();
            featureLockedOverlay.EnsureBuilt(transform);
            featureLockedOverlay.OpenAbout = delegate { MenuControllerSCR?.ShowAbout(); };
            FeatureGate.LockedHandler = feature => featureLockedOverlay.Show(feature);
        }

        /// <summary>
        /// Labels are always refreshed. The online-required wall starts only when startup is
        /// complete, the device is offline and the license no longer enables OfflinePlay. For
        /// example, if OfflinePlay is withdrawn while offline after startup, RequireOnlineRoutine
        /// starts.
        /// </summary>
        void OnLicenseChanged()
        {
            RefreshLocalizedUi();
            bool offlineWallActive = startupComplete
                && !GServerConnectivityService.IsOnline
                && !LicenseService.IsEnabled(Feature.OfflinePlay);
            if (offlineWallActive)
            {
                StartCoroutine(startupFlowControllerSCR.RequireOnlineRoutine());
            }
        }

        /// <summary>
        /// Reuses a GameAudioController already on this object, or adds one, then initializes it
        /// with this dispatcher.
        /// </summary>
        void EnsureGameAudioController()
        {
            GameAudioSCR = GetComponent<GameAudioController>();
            if (GameAudioSCR == null)
            {
                GameAudioSCR = gameObject.AddComponent<GameAudioController>();
            }
            GameAudioSCR.Init(this);
        }

        /// <summary>
        /// Called from MarkStartupComplete, so connectivity events that depend on startupComplete
        /// begin only after startup.
        /// </summary>
        public void StartConnectivityMonitoring()
        {
            GServerConnectivityService.StartMonitoring(this);
        }

        /// <summary>
        /// Undoes every static subscription from Awake and stops monitoring, so handlers on a
        /// destroyed dispatcher are not left behind.
        /// </summary>
        void OnDestroy()
        {
            UserSyncService.ViewApplied -= OnSyncViewApplied;
            UserSyncService.SessionTakenOver -= OnSessionTakenOver;
            GServerConnectivityService.OnlineStateChanged -= OnOnlineStateChanged;
            LicenseService.Changed -= OnLicenseChanged;
            Application.deepLinkActivated -= OnDeepLinkActivated;
            FeatureGate.LockedHandler = null;
            GServerConnectivityService.StopMonitoring();
        }

        /// <summary>
        /// Gaining focus re-probes connectivity and resumes audio. If a quit had begun but focus
        /// came back, the flag is cleared and the curtain is raised again. Losing focus starts a
        /// background sync.
        /// </summary>
        void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
            {
                GServerConnectivityService.ProbeNow();
                GameAudioSCR?.OnHostFocusGained();
                if (quitSequenceStarted)
                {
                    quitSequenceStarted = false;
                    StartCoroutine(RestoreAfterInterruptedQuitRoutine());
                }
            }
            else
            {
                UserSyncService.SyncInBackground();
            }
        }

        /// <summary>
        /// Pausing also starts a background sync, as losing focus does.
        /// </summary>
        void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                UserSyncService.SyncInBackground();
            }
        }

        /// <summary>
        /// After synced data is applied, the level info, any open games tree and the loaded audio
        /// settings are brought up to date.
        /// </summary>
        void OnSyncViewApplied()
        {
            UpperMenuControllerSCR?.RefreshLevelInfo();
            MenuControllerSCR?.userGamesPanel?.RefreshTreeIfOpen();
            StartupFlowController.ApplyLoadedAudioSettings(GameAudioSCR, MyUserConf?.MyGameSettings);
        }

        void OnSessionTakenOver()
        {
            if (takeoverHandling) return;
            takeoverHandling = true;
            StartCoroutine(HandleSessionTakenOverRoutine());
        }

        /// <summary>
        /// Pending changes are flushed first, then the session is closed. The argument reports
        /// whether nothing is left unsynced, so a sync that leaves items pending passes false. The
        /// takeover sign-out runs next, and the guard flag is cleared only after both finish.
        /// </summary>
        IEnumerator HandleSessionTakenOverRoutine()
        {
            if (UserSyncService.PendingCount > 0)
            {
                yield return UserSyncService.SyncNowRoutine(MyUserConf);
            }
            UserSyncService.CloseSession(UserSyncService.PendingCount == 0);
            if (LoginProfileControllerSCR != null)
            {
                yield return LoginProfileControllerSCR.SignOutAfterTakeoverRoutine();
            }
            takeoverHandling = false;
        }

        /// <summary>
        /// The reconnect decision uses connectivityInitialized and wasOnline from before this call;
        /// both are updated afterwards, so the next call compares with this one. The first report
        /// only sets connectivityInitialized. Going offline after startup without OfflinePlay
        /// starts the online-required wall.
        /// </summary>
        void OnOnlineStateChanged(bool online)
        {
            UpperMenuControllerSCR?.RefreshOnlineStatusIcon();
            LoginProfileControllerSCR?.OnConnectivityChanged();
            bool shouldReconnect = CompetitionHudRefresh.ShouldRefreshOnOnlineChange(
                online, connectivityInitialized, wasOnline, startupComplete);
            if (!connectivityInitialized)
            {
                connectivityInitialized = true;
            }
            if (shouldReconnect)
            {
                StartCoroutine(HandleReconnectRoutine());
            }
            if (!online && startupComplete && !LicenseService.IsEnabled(Feature.OfflinePlay))
            {
                StartCoroutine(startupFlowControllerSCR.RequireOnlineRoutine());
            }
            wasOnline = online;
        }

        /// <summary>
        /// Exits at once before startup or while a reconnect is already running. It tries to
        /// restore the online session and syncs only for a real online login, not an offline
        /// session, then refreshes level info, labels and competition UI.
        /// </summary>
        IEnumerator HandleReconnectRoutine()
        {
            if (!startupComplete || reconnectHandling)
            {
                yield break;
            }
            reconnectHandling = true;
            yield return UserPrefsSyncService.TryRestoreOnlineSessionRoutine(MyUserConf);
            if (AuthSession.Instance.IsLoggedIn && !AuthSession.Instance.IsOfflineSession)
            {
                yield return UserSyncService.SyncNowRoutine(MyUserConf);
            }
            UpperMenuControllerSCR?.RefreshLevelInfo();
            RefreshLocalizedUi();
            yield return RefreshCompetitionUiRoutine();
            reconnectHandling = false;
        }

        /// <summary>
        /// The startup flow runs from Start, after every Awake has wired the controllers.
        /// </summary>
        private void Start()
        {
            startupFlowControllerSCR.Run();
        }

        public void SetMainState(MainStateType state)
        {
            SetMainStateGameMode(state, _gameMode);
        }

        /// <summary>
        /// The flag is raised only when the state or the game mode actually differs, so setting the
        /// same pair again produces no event for Update.
        /// </summary>
        public void SetMainStateGameMode(MainStateType state, GameModeType gameMode)
        {
            Debug.Log("DispatcherScript.SetMainStateGameMode, NewState: <state:" + state + ", gameMode:" + gameMode + ">");
            if (state != _mainState || gameMode != _gameMode)
            {
                _mainState = state;
                _gameMode = gameMode;
                FireStateChangeEvent();
            }
        }

        /// <summary>
        /// Pending values that are set outside the code shown here; PendingTutorialName is consumed
        /// by Update after a new game starts.
        /// </summary>
        public Game PendingPresetGame;
        public bool LaunchLinkOpenedGame;
        public bool PendingEnterShowSolutionMode;
        public string PendingTutorialName;
        public Assets.Scripts.Scenes.ArCon.Tutorial.TutorialSessionController TutorialSession;

        CompetitionMailboxOverlayPresenter competitionMailboxPresenter;
        TournamentUi tournamentUi;
        RectTransform uiOverlayRootRt;
        bool uiOverlaysBuilt;

        /// <summary>
        /// True when the input state reports a derived click, drag or drop on button 0, or any key
        /// press this frame.
        /// </summary>
        public bool isInputEvent()
        {
            return inputState.derClick0 || inputState.derDrag0 || inputState.derDrop0 || inputState.keyDown != KeyCode.None;
        }

        /// <summary>
        /// A pending state change takes the whole frame: it is handled and the method returns, so
        /// no input is processed and nothing else ticks. NewGame with the game active
        /// re-initializes the game and switches to InGame. That fires another event, consumed next
        /// frame, which matches neither branch, so that frame also skips input. When the game
        /// object is inactive the NewGame event is still consumed.
        /// </summary>
        void Update()
        {
            if (CheckStateChangeEvent())
            {
                if (_mainState == MainStateType.NewGame)
                {
                    if (GameControllerGO.activeSelf)
                    {
                        GameControllerSCR.Init(this);
                        SetMainState(MainStateType.InGame);
                        GameAudioSCR?.RefreshMusicState();
                        if (!string.IsNullOrEmpty(PendingTutorialName))
                        {
                            // Starts the tutorial only after the game controller is re-initialized
                            // for the new game.
                            StartCoroutine(BeginPendingTutorial());
                        }
                    }
                }
                else if (_mainState == MainStateType.End)
                {
                    RequestQuit();
                }
                return;
            }
            else if (GameControllerGO.activeSelf
                && !IsStartupBlockingGameInput()
                && !IsBlockingGameInputForOverlay())
            {
                inputState.Update();
                GameControllerSCR.TickPlayFieldGestures();
                if (isInputEvent())
                {
                    GameControllerSCR.ProcessEvent();
                }

                GameControllerSCR.TickChangingAutoConfirm();
            }

            // The tutorial, music state and overlay layouts tick every frame that is not spent on
            // a state change, whether or not input is blocked.
            if (TutorialSession != null && TutorialSession.IsRunning)
            {
                TutorialSession.Tick(Time.deltaTime);
            }

            GameAudioSCR?.RefreshMusicState();
            competitionMailboxPresenter?.TickLayout();
            tournamentUi?.TickLayout();
        }

        /// <summary>
        /// The name is cleared before the routine starts, so a later NewGame cannot start the same
        /// tutorial twice.
        /// </summary>
        IEnumerator BeginPendingTutorial()
        {
            string tutorialName = PendingTutorialName;
            PendingTutorialName = null;
            TutorialSession = Assets.Scripts.Scenes.ArCon.Tutorial.TutorialSessionController.EnsureOn(this);
            yield return TutorialSession.StartTutorialRoutine(tutorialName);
        }

        public bool IsBlockingOverlayForAudio()
        {
            return IsBlockingGameInputForOverlay();
        }

        /// <summary>
        /// Dismisses the end-of-game UI.
        /// </summary>
        public void DismissEndOfGameUi()
        {
            // Stops the end-of-game sequence before hiding its overlay and the awards gallery.
            GameControllerSCR?.MyGameLogic?.StopEndOfGameSequence();
            EndOfGameOverlayController.HideHostedUnder(transform);
            AwardsBarController.HideGallery(this);
        }

        /// <summary>
        /// Stops a running tutorial and clears both the session and any pending name, so nothing
        /// resumes on the next game. Completion is recorded only when markCompleted is true.
        /// </summary>
        public void AbortTutorialSession(bool markCompleted = false)
        {
            if (TutorialSession != null && TutorialSession.IsRunning)
            {
                TutorialSession.Stop();
            }
            PendingTutorialName = null;
            TutorialSession = null;
            if (markCompleted)
            {
                Assets.Scripts.App.TutorialService.MarkCompleted();
            }
        }

        /// <summary>
        /// Input counts as blocked while any menu, settings or login object is active, a dialog
        /// scope is open, the user games panel is open, or the end-of-game overlay is visible. The
        /// destroyed-object check guards the transform lookup; the checks above it do not use this
        /// object's transform.
        /// </summary>
        bool IsBlockingGameInputForOverlay()
        {
            if ((MenuControllerGO != null && MenuControllerGO.activeSelf)
                || (SettingsControllerGO != null && SettingsControllerGO.activeSelf)
                || (LoginProfileControllerGO != null && LoginProfileControllerGO.activeSelf))
            {
                return true;
            }
            if (Ui.ArConDialogInputHub.HasActiveScope)
            {
                return true;
            }
            if (MenuControllerSCR != null
                && MenuControllerSCR.userGamesPanel != null
                && MenuControllerSCR.userGamesPanel.IsPanelOpen)
            {
                return true;
            }

            if (!this)
            {
                return false;
            }
            Transform endOfGame = transform.Find("EndOfGameOverlay");

            if (endOfGame != null)
            {
                EndOfGameOverlayController endOfGameOverlay = endOfGame.GetComponent<EndOfGameOverlayController>();
                if (endOfGameOverlay != null && endOfGameOverlay.IsVisible)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// False when no startup flow exists, so a missing flow never blocks input.
        /// </summary>
        bool IsStartupBlockingGameInput()
        {
            return startupFlowControllerSCR != null && startupFlowControllerSCR.IsBlockingGameInput;
        }

        /// <summary>
        /// The code is normalized before comparing. When both the stored setting and the active
        /// localization already match, only labels are refreshed. Otherwise the setting is changed,
        /// localization is re-initialized, settings are saved unless persistSettings is false, and
        /// labels are refreshed.
        /// </summary>
        public void ApplyLanguage(string languageCode, bool persistSettings = true)
        {
            languageCode = GameSettings.NormalizeLanguageCode(languageCode);
            if (MyUserConf.MyGameSettings.LanguageCode == languageCode && HexLocalization.CurrentLanguageCode == languageCode)
            {
                RefreshLocalizedUi();
                return;
            }

            MyUserConf.MyGameSettings.LanguageCode = languageCode;
            HexLocalization.Initialize(languageCode);

            if (persistSettings)
            {
                MyUserConf.SaveGameSettings();
            }

            RefreshLocalizedUi();
        }

        /// <summary>
        /// Marks startup done before monitoring starts, so the first connectivity reports already
        /// see startupComplete as true.
        /// </summary>
        public void MarkStartupComplete()
        {
            startupComplete = true;
            StartConnectivityMonitoring();
            StartCoroutine(RefreshCompetitionUiRoutine());
        }

        /// <summary>
        /// Does nothing when no startup flow exists; otherwise resumes its initialization for a new
        /// local user.
        /// </summary>
        public void ContinueInitializationForNewLocalUser()
        {
            if (startupFlowControllerSCR == null)
            {
                return;
            }
            StartCoroutine(startupFlowControllerSCR.ContinueInitializationForNewLocalUser());
        }

        // --- Competition runtime (wiring used by mailbox overlay and shell) ---

        public CompetitionSessionController CompetitionSessionSCR;
        public GameListSessionController GameListSessionSCR;

        /// <summary>
        /// Builds the overlays if needed, then shows the mailbox only after the competition data
        /// refresh has finished.
        /// </summary>
        public void OpenCompetitionMailbox()
        {
            EnsureUiOverlays();
            StartCoroutine(OpenCompetitionMailboxRoutine());
        }

        IEnumerator OpenCompetitionMailboxRoutine()
        {
            yield return RefreshCompetitionUiRoutine();
            competitionMailboxPresenter?.Show();
        }

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public TournamentUi Tournaments => tournamentUi ?? (tournamentUi = new TournamentUi(this));

        public bool IsCompetitionMailboxVisible => competitionMailboxPresenter != null && competitionMailboxPresenter.IsVisible;
        public bool IsTournamentDialogOpen => tournamentUi != null && tournamentUi.AnyOpen;

        public void RefreshCompetitionMailboxList()
        {
            competitionMailboxPresenter?.Refresh();
        }

        /// <summary>
        /// Does nothing while offline.
        /// </summary>
        public void OpenTournamentList()
        {
            if (!GServerConnectivityService.IsOnline)
            {
                return;
            }
            Tournaments.List.Open();
        }

        /// <summary>
        /// Ignored while offline and for ids of zero or below.
        /// </summary>
        public void OpenTournamentDetail(int tournamentId)
        {
            if (!GServerConnectivityService.IsOnline || tournamentId <= 0)
            {
                return;
            }
            Tournaments.Detail.Open(tournamentId);
        }

        /// <summary>
        /// Null or empty invite codes are ignored.
        /// </summary>
        public void JoinTournamentByCode(string inviteCode)
        {
            if (string.IsNullOrEmpty(inviteCode))
            {
                return;
            }
            Tournaments.Join.OpenInvite(inviteCode);
        }

        /// <summary>
        /// The license is refreshed only when online; the mailbox and awards refreshes run in
        /// either case, in this order, before the mailbox icon is updated.
        /// </summary>
        public IEnumerator RefreshCompetitionUiRoutine()
        {
            if (GServerConnectivityService.IsOnline)
            {
                yield return LicenseService.RefreshRoutine();
            }
            yield return CompetitionMailboxService.RefreshRoutine();
            yield return AwardsBarController.RefreshRoutine(this);
            UpperMenuControllerSCR?.RefreshMailboxIcon();
        }

        /// <summary>
        /// Runs once; the uiOverlaysBuilt flag makes later calls return early. Layer 5 is Unity's
        /// built-in UI layer. The root stretches over its whole parent with zero offsets and is
        /// moved last among its siblings, so it draws above them. The session controllers are
        /// reused from this object or added, then initialized before the mailbox presenter that
        /// takes CompetitionSessionSCR.
        /// </summary>
        void EnsureUiOverlays()
        {
            if (uiOverlaysBuilt)
            {
                return;
            }

            RectTransform parent = ResolveUiOverlayParent();
            GameObject uiRootObject = new GameObject("UiOverlayRoot", typeof(RectTransform));
            uiRootObject.layer = 5;
            uiOverlayRootRt = uiRootObject.GetComponent<RectTransform>();
            uiOverlayRootRt.SetParent(parent, false);
            uiOverlayRootRt.anchorMin = Vector2.zero;
            uiOverlayRootRt.anchorMax = Vector2.one;
            uiOverlayRootRt.offsetMin = Vector2.zero;
            uiOverlayRootRt.offsetMax = Vector2.zero;
            uiOverlayRootRt.SetAsLastSibling();

            CompetitionSessionSCR = gameObject.GetComponent<CompetitionSessionController>();
            if (CompetitionSessionSCR == null)
            {
                CompetitionSessionSCR = gameObject.AddComponent<CompetitionSessionController>();
            }
            CompetitionSessionSCR.Init(this);

            GameListSessionSCR = gameObject.GetComponent<GameListSessionController>();
            if (GameListSessionSCR == null)
            {
                GameListSessionSCR = gameObject.AddComponent<GameListSessionController>();
            }
            GameListSessionSCR.Init(this);

            competitionMailboxPresenter = new CompetitionMailboxOverlayPresenter(
                uiOverlayRootRt, this, this, CompetitionSessionSCR);
            competitionMailboxPresenter.EnsureBuilt();

            AwardsBarController.EnsureOn(this);
            TargetInfoBarController.EnsureOn(this);
            uiOverlaysBuilt = true;
        }

        /// <summary>
        /// Tries, in order, a canvas under the upper menu, searched even when inactive, since Awake
        /// has hidden the menu by then; then the upper menu's own RectTransform; then this object's
        /// transform if it is a RectTransform. It returns null when none applies.
        /// </summary>
        static RectTransform ResolveUiOverlayParent(DispatcherScript dispatcher)
        {
            if (dispatcher?.UpperMenuControllerGO != null)
            {
                Canvas upperCanvasComp = dispatcher.UpperMenuControllerGO.GetComponentInChildren<Canvas>(true);
                if (upperCanvasComp != null)
                {
                    return upperCanvasComp.GetComponent<RectTransform>();
                }
                RectTransform upperRt = dispatcher.UpperMenuControllerGO.GetComponent<RectTransform>();
                if (upperRt != null)
                {
                    return upperRt;
                }
            }

            if (dispatcher != null)
            {
                return dispatcher.transform as RectTransform;
            }

            return null;
        }

        RectTransform ResolveUiOverlayParent()
        {
            return ResolveUiOverlayParent(this);
        }

        /// <summary>
        /// Reloads local state, restyles the UI, then reapplies the stored language without saving
        /// it again, since the value was just read from settings.
        /// </summary>
        public void ReloadLocalStateAndApplyLanguage()
        {
            MyUserConf.ReloadLocalState();
            MenuControllerSCR?.userGamesPanel?.RefreshTreeIfOpen();
            ArConUiStyleProvider.ApplyFromGameSettings(MyUserConf.MyGameSettings);
            ArConUiStyleProvider.ApplyAndRefresh();
            ApplyLanguage(MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
        }

        /// <summary>
        /// Refreshes labels across every controller and overlay that exists. The target-info and
        /// message bars are fetched through EnsureOn rather than a null check, so this call can
        /// create them.
        /// </summary>
        public void RefreshLocalizedUi()
        {
            if (MenuControllerSCR != null)
            {
                MenuControllerSCR.ApplyLocalizedMenuLabels();
                MenuControllerSCR.arrangeButtons();
                if (MenuControllerSCR.userGamesPanel != null)
                {
                    MenuControllerSCR.userGamesPanel.RefreshLocalizedUi();
                }
            }
            if (GameControllerSCR != null)
            {
                GameControllerSCR.RefreshChoiceFieldLabels();
            }
            TargetInfoBarController.EnsureOn(this)?.RefreshMode();
            GameMessageBarController.EnsureOn(this)?.RefreshFromGame();
            AwardsBarController.SyncListMessage(this);
            if (SettingsControllerSCR != null)
            {
                SettingsControllerSCR.ApplyLocalizedLabels();
            }
            if (LoginProfileControllerSCR != null)
            {
                LoginProfileControllerSCR.ApplyLocalizedLabels();
            }
            TutorialSession?.ApplyLocalizedLabels();
            competitionMailboxPresenter?.RefreshLocalizedLabels();
            tournamentUi?.RefreshLocalizedLabels();
            UpperMenuControllerSCR?.RefreshLevelInfo();

            // The end-of-game overlay is found by name under this object and relabeled only when
            // it exists and has its controller.
            Transform endOfGameTransform = transform.Find("EndOfGameOverlay");
            if (endOfGameTransform != null)
            {
                EndOfGameOverlayController endOfGame =
                    endOfGameTransform.GetComponent<EndOfGameOverlayController>();
                if (endOfGame != null)
                {
                    endOfGame.RefreshLocalizedLabels();
                }
            }
        }

        /// <summary>
        /// Quitting always goes through the hide-and-curtain routine, not an immediate quit.
        /// </summary>
        public void RequestQuit()
        {
            StartCoroutine(QuitAfterHideRoutine());
        }

        /// <summary>
        /// Account agreement acceptance dialog.
        /// </summary>
        public IEnumerator ShowAccountAgreementIfNeeded()
        {
            // Without a startup flow the routine ends at once without showing anything.
            if (startupFlowControllerSCR == null)
            {
                yield break;
            }
            yield return startupFlowControllerSCR.ShowAccountAgreementIfNeeded();
        }

        /// <summary>
        /// The flag is set first, so a focus change during the curtain animation can be detected.
        /// The curtain falls and holds only when the startup flow has one; otherwise the app quits
        /// right after hiding the UI.
        /// </summary>
        IEnumerator QuitAfterHideRoutine()
        {
            quitSequenceStarted = true;
            HideAllUiForQuit();
            Assets.Scripts.Scenes.ArCon.Ui.BrandCurtainOverlay curtain = startupFlowControllerSCR?.BrandCurtain;
            if (curtain != null)
            {
                yield return curtain.FallRoutine(AppConstants.QuitSplashFallSeconds);
                yield return curtain.HoldAfterFallRoutine(AppConstants.QuitCurtainHoldSeconds);
            }
            AppLifecycle.Quit();
        }

        /// <summary>
        /// Raises the curtain over two seconds, then shows only the upper menu again; the other
        /// menus hidden by HideAllUiForQuit stay hidden.
        /// </summary>
        IEnumerator RestoreAfterInterruptedQuitRoutine()
        {
            Assets.Scripts.Scenes.ArCon.Ui.BrandCurtainOverlay curtain = startupFlowControllerSCR?.BrandCurtain;
            if (curtain != null)
            {
                yield return curtain.RiseRoutine(2f);
            }
            if (UpperMenuControllerGO != null)
            {
                UpperMenuControllerGO.SetActive(true);
            }
        }

        /// <summary>
        /// The user games panel is hidden first, then each controller object that exists is
        /// deactivated.
        /// </summary>
        void HideAllUiForQuit()
        {
            HideUserGamesPanel();
            if (MenuControllerGO != null)
            {
                MenuControllerGO.SetActive(false);
            }
            if (SettingsControllerGO != null)
            {
                SettingsControllerGO.SetActive(false);
            }
            if (LoginProfileControllerGO != null)
            {
                LoginProfileControllerGO.SetActive(false);
            }
            if (UpperMenuControllerGO != null)
            {
                UpperMenuControllerGO.SetActive(false);
            }
        }

        /// <summary>
        /// Uses the menu's panel reference, or else looks the panel up by name under this object;
        /// when neither finds it, nothing is hidden.
        /// </summary>
        void HideUserGamesPanel()
        {
            UserGamesTreePanelController panel = MenuControllerSCR?.userGamesPanel;
            if (panel == null)
            {
                Transform panelTransform = transform.Find("UserGamesTreePanel");
                if (panelTransform != null)
                {
                    panel = panelTransform.GetComponent<UserGamesTreePanelController>();
                }
            }
            if (panel != null)
            {
                panel.ForceHideForQuit();
            }
        }
    }
}
