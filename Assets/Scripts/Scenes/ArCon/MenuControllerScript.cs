/*
 * Runs the main menu screen. It builds a scrollable button list at runtime, hides older scene
 * objects, and turns each button press into a new game mode and main state on the shared
 * dispatcher. It then swaps which controller GameObjects are active. Init must run first, because
 * it stores the dispatcher and settings that nearly every other method reads, while OnEnable
 * reapplies layout, labels and button states each time the menu is shown. Loading, list play and
 * saving go through a user-games panel created on first use: its callbacks pass loaded games back
 * here and ask for save text built from the live GameLogic, an active list session or the editor's
 * working list buffer.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.GameObjects;
using Assets.Scripts.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Screen switches here set the game controller object active and the menu, settings and
    /// login-profile objects inactive, except GoToMainMenuFromEndOfGame, which does the reverse for
    /// the first two.
    /// </summary>
    public class MenuControllerScript : MonoBehaviour
    {
        /// <summary>User-initiated loads leave the active competition.</summary>
        public const bool UserInitiatedLoadLeavesCompetition = true;
        /// <summary>
        /// Set by Init. It holds the main state, game mode, controller GameObjects, sessions and
        /// pending presets that the menu actions read and change.
        /// </summary>
        private DispatcherScript Disp;
        /// <summary>
        /// Taken from the user configuration in Init. Its MinimalYXRatioPercent feeds every dialog
        /// metric and virtual-screen layout computation in this class.
        /// </summary>
        public GameSettings gamset;
        public Button NewGameButton;
        /// <summary>
        /// Looked up by name in Init and then deactivated there, so this menu shows no level
        /// stepping.
        /// </summary>
        public Button LevelDownButton, LevelUpButton;
        public Button BackToGameButton;
        public Button ShowSolutionButton;
        public Button CreatorPlayerButton;
        /// <summary>
        /// These three are created in BuildUiIfNeeded and are not exposed, unlike the other
        /// buttons.
        /// </summary>
        private Button quitButton;
        private Button aboutButton;
        private Button tutorialButton;

        /// <summary>
        /// Created by EnsureMenuOverlays under the dispatcher's transform, not under this object.
        /// </summary>
        private AboutOverlayController aboutOverlay;
        private TutorialOverlayPresenter menuTutorialPresenter;
        /// <summary>
        /// A separate screen-space canvas with sorting order 250, so the tutorial overlay root
        /// draws above the menu canvas, which is created with order 100.
        /// </summary>
        private Canvas menuOverlayCanvas;
        private RectTransform menuOverlayRoot;

        public UserGamesTreePanelController userGamesPanel;

        private const string ContentRootName = "VirtualScreenMenuContent";

        private Canvas menuCanvas;
        private RectTransform contentRoot;
        private RectTransform scrollContent;
        /// <summary>
        /// Guards BuildUiIfNeeded, so the runtime UI is created once even though both Init and
        /// OnEnable call it.
        /// </summary>
        private bool uiBuilt;
        private Transform menuPanelTransform;
        /// <summary>
        /// The screen size at the last layout pass. Update compares against these values to detect
        /// a resize.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;

        /// <summary>
        /// Recomputed from the ratio setting on every layout pass, so a resize picks up new
        /// metrics.
        /// </summary>
        private Ui.DialogLayoutMetrics dialogMetrics;
        /// <summary>
        /// Handles focus and cancel for the menu buttons. It is activated in OnEnable, deactivated
        /// in OnDisable, and its cancel action is BackToGame.
        /// </summary>
        private Ui.ArConDialogInputScope inputScope;
        private TMPro.TextMeshProUGUI menuTitleLabel;

        /// <summary>
        /// Must run before the menu is used. The order matters: labels, button states and layout
        /// are applied only after the UI and overlays exist, because they write to those buttons
        /// and roots. The theme subscription made here is removed in OnDestroy.
        /// </summary>
        public void Init(DispatcherScript argDisp)
        {
            Disp = argDisp;
            gamset = Disp.MyUserConf.MyGameSettings;
            GameObject ldGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "B_LevelDown");
            GameObject luGO = HierarchyUtil.FindByNameInHierarchy(gameObject, "B_LevelUp");
            LevelDownButton = ldGO != null ? ldGO.GetComponent<Button>() : null;
            LevelUpButton = luGO != null ? luGO.GetComponent<Button>() : null;
            if (ldGO != null) ldGO.SetActive(false);
            if (luGO != null) luGO.SetActive(false);
            // Runs before BuildUiIfNeeded, so its by-name search cannot reach the new buttons
            // created later with the same names.
            HideLegacySceneUi();
            Ui.ArConUiStyleProvider.ThemeChanged += OnThemeChanged;
            BuildUiIfNeeded();
            EnsureMenuOverlays();
            ApplyLocalizedMenuLabels();
            arrangeButtons();
            ApplyVirtualScreenMenuLayout();
        }

        /// <summary>
        /// Sets every static text from localization keys and is public so it can be rerun after a
        /// language change. The creator/player label is not set here because it depends on the
        /// mode; arrangeButtons handles it.
        /// </summary>
        public void ApplyLocalizedMenuLabels()
        {
            if (menuTitleLabel != null)
                menuTitleLabel.text = HexLocalization.Get("menu.title");
            Ui.ArConUgUiDialogScaffold.SetButtonLabel(NewGameButton, HexLocalization.Get("menu.new_game"));
            Ui.ArConUgUiDialogScaffold.SetButtonLabel(BackToGameButton, HexLocalization.Get("menu.back_to_game"));
            Ui.ArConUgUiDialogScaffold.SetButtonLabel(ShowSolutionButton, HexLocalization.Get("menu.show_solution"));
            Ui.ArConUgUiDialogScaffold.SetButtonLabel(tutorialButton, HexLocalization.Get("menu.tutorial"));
            Ui.ArConUgUiDialogScaffold.SetButtonLabel(aboutButton, HexLocalization.Get("menu.about"));
            Ui.ArConUgUiDialogScaffold.SetButtonLabel(quitButton, HexLocalization.Get("menu.quit"));
            aboutOverlay?.RefreshLocalizedLabels();
        }

        /// <summary>
        /// Polls the screen size each frame and relays out only when width or height differs from
        /// the last applied pair. For example, going from 1920x1080 to 1080x1920 triggers exactly
        /// one pass.
        /// </summary>
        private void Update()
        {
            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
                ApplyVirtualScreenMenuLayout();
        }

        /// <summary>
        /// Creates the menu canvas content once: a panel root with an input scope, a scroll area, a
        /// title, and seven action buttons in their on-screen order.
        /// </summary>
        private void BuildUiIfNeeded()
        {
            if (uiBuilt) return;

            // Makes this object an overlay canvas with sort order 100 before GetComponent<Canvas>
            // reads it on the next line.
            Ui.ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 100);
            menuCanvas = GetComponent<Canvas>();
            contentRoot = Ui.ArConUgUiDialogScaffold.CreatePanelRoot(menuCanvas.transform, ContentRootName);
            inputScope = Ui.ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // Cancel input behaves like pressing Back to game.
            inputScope.SetCancelAction(BackToGame);

            dialogMetrics = Ui.DialogLayoutMetrics.Compute(gamset.MinimalYXRatioPercent);
            Ui.ArConUgUiDialogScaffold.ScrollAreaResult scroll = Ui.ArConUgUiDialogScaffold.CreateScrollArea(
                contentRoot, dialogMetrics, "MenuScroll", setupInputModule: true, inputScope: inputScope);
            scrollContent = scroll.Content;

            // The title starts empty; ApplyLocalizedMenuLabels fills in the text.
            menuTitleLabel = Ui.ArConUgUiDialogScaffold.CreateTitle(scrollContent, "MenuTitle",
                "", dialogMetrics);
            NewGameButton = Ui.ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "B_NewGame", NewGame, dialogMetrics, inputScope);
            BackToGameButton = Ui.ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "B_BackToGame", BackToGame, dialogMetrics, inputScope);
            ShowSolutionButton = Ui.ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "B_ShowSolution", ShowSolution, dialogMetrics, inputScope);
            CreatorPlayerButton = Ui.ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "B_CreatorPlayer", ToCreatorPlayer, dialogMetrics, inputScope);
            tutorialButton = Ui.ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "B_Tutorial",
                OnTutorialClicked, dialogMetrics, inputScope);
            aboutButton = Ui.ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "B_About",
                OnAboutClicked, dialogMetrics, inputScope);
            quitButton = Ui.ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "B_Quit",
                OnQuitClicked, dialogMetrics, inputScope);

            // New game gets the initial focus when the input scope activates.
            inputScope.SetFirstFocus(NewGameButton);

            // The sprite panel is kept only as a layout anchor. Its renderer is switched off, but
            // ApplyVirtualScreenMenuLayout still fits its transform.
            if (menuPanelTransform == null)
            {
                GameObject panel = HierarchyUtil.FindByNameInHierarchy(gameObject, "MenuPanel");
                if (panel != null)
                {
                    menuPanelTransform = panel.transform;
                    var sr = menuPanelTransform.GetComponent<SpriteRenderer>();
                    if (sr != null) sr.enabled = false;
                }
            }

            uiBuilt = true;
        }

        /// <summary>
        /// Deactivates the scene's older canvas and buttons by name. Names with no matching object
        /// are skipped.
        /// </summary>
        private void HideLegacySceneUi()
        {
            GameObject legacyCanvas = HierarchyUtil.FindByNameInHierarchy(gameObject, "Canvas");
            if (legacyCanvas != null) legacyCanvas.SetActive(false);

            string[] names =
            {
                "B_NewGame", "B_LoadGame", "B_BackToGame", "B_CreatorPlayer",
                "B_SaveGame", "B_ManageGames", "B_About", "B_Tutorial", "B_Quit"
            };
            foreach (string name in names)
            {
                GameObject go = HierarchyUtil.FindByNameInHierarchy(gameObject, name);
                if (go != null) go.SetActive(false);
            }
        }

        /// <summary>
        /// Stores the screen size first, so Update stops retriggering even when the later steps are
        /// skipped because Init has not set the root or settings yet.
        /// </summary>
        private void ApplyVirtualScreenMenuLayout()
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;

            if (contentRoot != null && gamset != null)
            {
                dialogMetrics = Ui.DialogLayoutMetrics.Compute(gamset.MinimalYXRatioPercent);
                // Keeps the content root across the full horizontal range from 0 to 1, clamped to
                // the virtual screen that the ratio setting defines.
                VirtualScreenUiLayout.ApplyHorizontalBounds(
                    contentRoot, 0f, 1f, gamset.MinimalYXRatioPercent);
                if (scrollContent != null)
                    Ui.ArConUgUiDialogScaffold.ApplyDialogMetrics(scrollContent, dialogMetrics);
            }

            if (menuPanelTransform != null)
            {
                // Fits the hidden panel sprite to the same virtual screen as the uGUI content.
                VirtualScreenWorldLayout.FitSpriteToVirtualScreen(
                    menuPanelTransform, gamset.MinimalYXRatioPercent);
            }
        }

        /// <summary>
        /// Each piece is created only while its field is null, so ShowAbout can call this again
        /// without creating duplicate objects.
        /// </summary>
        private void EnsureMenuOverlays()
        {
            if (menuOverlayCanvas == null)
            {
                GameObject overlayGO = new GameObject("MenuOverlays");
                // The overlay canvas hangs under the dispatcher's transform rather than under this
                // menu object.
                overlayGO.transform.SetParent(Disp.transform, false);
                menuOverlayCanvas = overlayGO.AddComponent<Canvas>();
                menuOverlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                menuOverlayCanvas.sortingOrder = 250;
                CanvasScaler scaler = overlayGO.AddComponent<CanvasScaler>();
                // Scales against the dialog reference resolution. A match value of 0.5 weighs
                // width and height changes equally.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(Ui.DialogLayoutMetrics.ReferenceWidth, Ui.DialogLayoutMetrics.ReferenceHeight);
                scaler.matchWidthOrHeight = 0.5f;
                overlayGO.AddComponent<GraphicRaycaster>();

                // A full-screen stretch root with zero offsets, so overlays laid out inside it
                // cover the whole canvas.
                GameObject overlayRootGO = new GameObject("MenuOverlayRoot", typeof(RectTransform));
                menuOverlayRoot = overlayRootGO.GetComponent<RectTransform>();
                menuOverlayRoot.SetParent(overlayGO.transform, false);
                menuOverlayRoot.anchorMin = Vector2.zero;
                menuOverlayRoot.anchorMax = Vector2.one;
                menuOverlayRoot.offsetMin = Vector2.zero;
                menuOverlayRoot.offsetMax = Vector2.zero;
            }

            if (aboutOverlay == null)
            {
                GameObject aboutGO = new GameObject("AboutOverlay");
                aboutGO.transform.SetParent(Disp.transform, false);
                aboutOverlay = aboutGO.AddComponent<AboutOverlayController>();
                aboutOverlay.EnsureBuilt(Disp.transform);
            }

            if (menuTutorialPresenter == null)
            {
                // Built after the overlay root exists, because the presenter is constructed with
                // that root.
                menuTutorialPresenter = new TutorialOverlayPresenter(menuOverlayRoot);
                menuTutorialPresenter.EnsureBuilt();
            }
        }

        private void OnAboutClicked()
        {
            ShowAbout();
        }

        /// <summary>
        /// Builds the overlays if needed before showing, so About works even if it is reached
        /// before Init has created them.
        /// </summary>
        public void ShowAbout()
        {
            EnsureMenuOverlays();
            aboutOverlay?.Show();
        }

        /// <summary>
        /// Starts the tutorial named START as a new game in Tutorial mode. The panel and any
        /// running tutorial are closed first, so the new session does not overlap them.
        /// </summary>
        private void OnTutorialClicked()
        {
            CloseUserGamesPanelIfOpen();
            StopTutorialIfRunning();
            Disp.PendingTutorialName = "START";
            Disp.GameAudioSCR?.StopSfx();
            Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Tutorial);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        private void OnQuitClicked()
        {
            Disp.RequestQuit();
        }

        /// <summary>
        /// Rebuilds button states from the current dispatcher state. Init calls it, and so does
        /// every OnEnable, so changes made while the menu was hidden show up on return.
        /// </summary>
        public void arrangeButtons()
        {
            // Level defaults are applied before the upper menu refreshes its level info, so that
            // info reads the updated settings.
            gamset.ApplyLevelDefaults();
            Disp.UpperMenuControllerSCR?.RefreshLevelInfo();

            // Back to game is usable only while a game is in progress.
            if (Disp.MainState == MainStateType.InGame)
                BackToGameButton.interactable = true;
            else
                BackToGameButton.interactable = false;

            if (ShowSolutionButton != null)
            {
                ShowSolutionButton.interactable = EvaluateCanShowSolution();
                FeatureGate.ApplyLockedLook(ShowSolutionButton, Feature.ShowSolution);
            }

            // In the editor, the button returns to the player and never looks locked. Otherwise it
            // opens the editor and shows the Editor feature's locked look.
            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                Ui.ArConUgUiDialogScaffold.SetButtonLabel(CreatorPlayerButton,
                    HexLocalization.Get("menu.to_player"));
                FeatureGate.ApplyLockedLook(CreatorPlayerButton, false);
            }
            else
            {
                Ui.ArConUgUiDialogScaffold.SetButtonLabel(CreatorPlayerButton,
                    HexLocalization.Get("menu.to_creator"));
                FeatureGate.ApplyLockedLook(CreatorPlayerButton, Feature.Editor);
            }
        }

        /// <summary>
        /// A pure rule checked in order: a solution already shown, then mode, session and main
        /// state. Only when all pass does hasSolution decide. Example: Hexplayer, GeneratedPlay,
        /// InGame, hasSolution true, showSolutionMode false gives true; the same inputs with
        /// OwnPlay give false.
        /// </summary>
        public static bool CanShowSolution(
            GameModeType gameMode,
            FieldSessionMode sessionMode,
            MainStateType mainState,
            bool hasSolution,
            bool showSolutionMode)
        {
            if (showSolutionMode)
                return false;
            if (gameMode != GameModeType.Hexplayer)
                return false;
            if (sessionMode != FieldSessionMode.GeneratedPlay)
                return false;
            if (mainState != MainStateType.InGame)
                return false;
            return hasSolution;
        }

        private bool EvaluateCanShowSolution()
        {
            // With no game controller or logic, the game is null, so hasSol is false and the rule
            // returns false.
            GameLogic gl = Disp?.GameControllerSCR?.MyGameLogic;
            Game g = gl?.CurrentGame;
            bool hasSol = g?.sol != null && g.sol.Length > 0;
            // OwnPlay is the fallback when no controller exists, which by itself makes
            // CanShowSolution return false.
            FieldSessionMode sessionMode = Disp?.GameControllerSCR?.CurrentFieldSessionMode
                ?? FieldSessionMode.OwnPlay;
            return CanShowSolution(Disp.GameMode, sessionMode, Disp.MainState, hasSol,
                gl != null && gl.IsShowSolutionMode);
        }

        /// <summary>
        /// Rechecks the rule because the button state may be stale, then asks the feature gate.
        /// Only after both pass does GameLogic enter solution display and the game view return.
        /// </summary>
        public void ShowSolution()
        {
            if (!EvaluateCanShowSolution()) return;
            if (!FeatureGate.TryUse(Feature.ShowSolution)) return;
            GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
            if (gl == null) return;

            gl.EnterShowSolutionMode();
            CloseUserGamesPanelIfOpen();
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>True when a dialog may write to storage (explicit save).</summary>
        private bool CanSaveCurrentGame()
        {
            // The editor may always save. The player may save only in InGame or OuterGame, and
            // only when the game has a target or the field holds state cells. Every other mode
            // returns false.
            if (Disp.GameMode == GameModeType.Hexcreator)
                return true;
            if (Disp.GameMode == GameModeType.Hexplayer && AllowsHexplayerSave(Disp.MainState))
            {
                GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
                Game g = gl?.CurrentGame;
                return g != null && (g.TargetExists() || (gl != null && gl.HasStateCellsOnField()));
            }
            return false;
        }

        /// <summary>HexPlayer может открыть диалог во время игры и после её окончания.</summary>
        public static bool AllowsHexplayerSave(MainStateType mainState)
            => mainState == MainStateType.InGame || mainState == MainStateType.OuterGame;

        /// <summary>Default tab in Save Game dialog: with solution after the game ends or when the field holds a valid solution, task only otherwise.</summary>
        public static GameSaveKind DefaultSaveKind(MainStateType mainState, bool hasValidSolutionOnField)
            => mainState == MainStateType.OuterGame || hasValidSolutionOnField
                ? GameSaveKind.WithSolution
                : GameSaveKind.TaskOnly;

        /// <summary>
        /// The button overload keeps the editor mode if it is active.
        /// </summary>
        public void NewGame() => NewGame(true);

        /// <summary>
        /// Tears down anything running (panel, tutorial, end-of-game UI, sound, competition and
        /// list sessions) before choosing the mode. Passing keepEditor false always starts
        /// Hexplayer.
        /// </summary>
        public void NewGame(bool keepEditor)
        {
            CloseUserGamesPanelIfOpen();
            StopTutorialIfRunning();
            Disp.DismissEndOfGameUi();
            Disp.GameAudioSCR?.StopSfx();

            LeaveCompetitionForUserSession();

            GameModeType mode = keepEditor
                ? ResolveNewGameMode(Disp.GameMode)
                : GameModeType.Hexplayer;

            // The editor gets a fresh working list and a blank preset. The player path drops the
            // list session and any pending preset or show-solution request left from an earlier
            // load.
            if (mode == GameModeType.Hexcreator)
                StartFreshEditorSession();
            else
            {
                Disp.GameListSessionSCR?.Clear();
                Disp.PendingPresetGame = null;
                Disp.PendingEnterShowSolutionMode = false;
            }

            // The main state is set before the game controller object is activated, so the
            // controller sees NewGame with the chosen mode.
            Disp.SetMainStateGameMode(MainStateType.NewGame, mode);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>HexCreator остаётся HexCreator; иначе — HexPlayer.</summary>
        public static GameModeType ResolveNewGameMode(GameModeType currentMode)
            => currentMode == GameModeType.Hexcreator ? GameModeType.Hexcreator : GameModeType.Hexplayer;

        /// <summary>
        /// An editor game is simply a default-constructed Game.
        /// </summary>
        public static Game CreateBlankEditorGame()
        {
            return new Game();
        }

        /// <summary>
        /// Same teardown as NewGame, but the editor's working list survives. Only its selected
        /// entry is reinitialized for the current logic and handed over as the preset, and the mode
        /// is always Hexcreator.
        /// </summary>
        public void RestartEditorKeepingList()
        {
            CloseUserGamesPanelIfOpen();
            StopTutorialIfRunning();
            Disp.DismissEndOfGameUi();
            Disp.GameAudioSCR?.StopSfx();

            LeaveCompetitionForUserSession();

            // The working buffer is created on first use here and in the other list paths.
            if (Disp.GameListWorking == null)
                Disp.GameListWorking = new GameListWorkingBuffer();

            Game fresh = Disp.GameListWorking.ReinitializeSelectedForCurrentLogic();
            Disp.PendingPresetGame = fresh;
            Disp.PendingEnterShowSolutionMode = false;
            AwardsBarController.SyncListMessage(Disp);
            Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexcreator);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>
        /// Resets the working list, drops any list play session, and presets a blank game that is
        /// never marked for solution display. It does not change the mode or the active objects;
        /// callers do that.
        /// </summary>
        public void StartFreshEditorSession()
        {
            if (Disp.GameListWorking == null)
                Disp.GameListWorking = new GameListWorkingBuffer();
            Disp.GameListWorking.Clear();
            Disp.GameListWorking.EnsureStarted();
            Disp.GameListSessionSCR?.Clear();
            Disp.PendingPresetGame = CreateBlankEditorGame();
            Disp.PendingEnterShowSolutionMode = false; // fresh editor game is never solved
            AwardsBarController.SyncListMessage(Disp);
        }

        private void OnGameLoadedFromPanel(Game loaded, string path)
        {
            // A null load is ignored and leaves the menu open.
            if (loaded == null) return;

            CloseUserGamesPanelIfOpen();
            StopTutorialIfRunning();

            // The mode comes from the current mode, so the editor loads into the editor and
            // everything else into Hexplayer.
            GameModeType loadMode = ResolveLoadGameMode(Disp.GameMode);
            ApplyLoadedGameForPlayMode(loadMode, loaded);
            // Computing the flag after ApplyLoadedGameForPlayMode gives the same answer as before
            // it, because the solution is stripped only when this flag was already false.
            Disp.PendingEnterShowSolutionMode = ShouldEnterShowSolutionAfterLoad(loadMode, loaded);

            Disp.GameAudioSCR?.StopSfx();

            LeaveCompetitionForUserSession();

            // In the editor, the selected working-list entry is replaced by a new Game built from
            // the loaded one, not by the same instance that becomes the preset.
            if (loadMode == GameModeType.Hexcreator)
            {
                if (Disp.GameListWorking == null) Disp.GameListWorking = new GameListWorkingBuffer();
                Disp.GameListWorking.EnsureStarted();
                Disp.GameListWorking.ReplaceSelected(new Game(loaded));
                AwardsBarController.SyncListMessage(Disp);
            }

            Disp.PendingPresetGame = loaded;
            Disp.SetMainStateGameMode(MainStateType.NewGame, loadMode);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>
        /// Empty or null lists are ignored, and lists need the GameLists feature. The editor edits
        /// the list in its working buffer; any other mode plays it.
        /// </summary>
        private void OnGameListLoadedFromPanel(GameList list, string path)
        {
            if (list == null || list.Count == 0) return;
            if (!FeatureGate.TryUse(Feature.GameLists)) return;

            CloseUserGamesPanelIfOpen();

            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                LoadGameListIntoWorkingBuffer(list, path);
                return;
            }

            StartGameListPlay(list, path);
        }

        /// <summary>HexCreator loads into HexCreator; otherwise into HexPlayer.</summary>
        public static GameModeType ResolveLoadGameMode(GameModeType currentMode)
            => currentMode == GameModeType.Hexcreator ? GameModeType.Hexcreator : GameModeType.Hexplayer;

        /// <summary>Открыть решение: только решение в файле, без состояния; режим Hexplayer.</summary>
        public static bool ShouldEnterShowSolutionAfterLoad(GameModeType loadMode, Game loaded)
            => loadMode == GameModeType.Hexplayer
               && GameSaveKindSupport.HasSolution(loaded)
               && !GameSaveKindSupport.HasState(loaded);

        /// <summary>
        /// Действие с принятой доской:
        /// состояние не зависит от режима; решение в HexCreator — редактируемо;
        /// открытие решения — read-only Hexplayer при запросе или пришедшем пресете;
        /// пустой payload — без действия.
        /// </summary>
        public static ReceivedBoardAction ResolveReceivedBoardAction(
            GameModeType mode, Game game, bool receivedPreset, bool requestShowSolution)
        {
            // The order of checks sets the priority. A show-solution request in Hexplayer beats
            // state, state beats a preset-triggered solution view, and only Hexcreator gets an
            // editable solution. Example: Hexcreator with a solution and no state gives
            // ApplySolutionEditable whatever the flags; Hexplayer with state and a solution,
            // preset true and no request gives ApplyState.
            bool hasState = GameSaveKindSupport.HasState(game);
            bool hasSolution = GameSaveKindSupport.HasSolution(game);
            bool solutionAllowed = mode == GameModeType.Hexplayer;

            if (hasSolution && solutionAllowed && requestShowSolution)
                return ReceivedBoardAction.ShowSolutionReadOnly;
            if (hasState)
                return ReceivedBoardAction.ApplyState;
            if (hasSolution && solutionAllowed && receivedPreset)
                return ReceivedBoardAction.ShowSolutionReadOnly;
            if (hasSolution && mode == GameModeType.Hexcreator)
                return ReceivedBoardAction.ApplySolutionEditable;
            // A solution in any other mode without a request or preset, or a game with neither
            // state nor solution, ends here.
            return ReceivedBoardAction.None;
        }

        /// <summary>
        /// Null is ignored. A Hexplayer load that holds only a solution stays intact for viewing,
        /// any other Hexplayer load loses its solution so it plays as a task, and editor loads are
        /// untouched.
        /// </summary>
        public static void ApplyLoadedGameForPlayMode(GameModeType loadMode, Game loaded)
        {
            if (loaded == null) return;
            if (ShouldEnterShowSolutionAfterLoad(loadMode, loaded))
                return;
            if (loadMode == GameModeType.Hexplayer)
                loaded.StripSolution();
        }

        /// <summary>
        /// Clears the competition and list sessions, then starts the competition UI refresh as a
        /// coroutine on the dispatcher rather than on this component. Callers deactivate the menu
        /// controller object right afterwards.
        /// </summary>
        private void LeaveCompetitionForUserSession()
        {
            Disp.CompetitionSessionSCR?.Clear();
            Disp.GameListSessionSCR?.Clear();
            Disp.StartCoroutine(Disp.RefreshCompetitionUiRoutine());
        }

        /// <summary>
        /// Empty or null lists are ignored. The list session component is added to the dispatcher
        /// and initialized the first time, then Begin starts it after
        /// LeaveCompetitionForUserSession has cleared any earlier session.
        /// </summary>
        public void StartGameListPlay(GameList list, string path = null)
        {
            if (list == null || list.Count == 0) return;

            StopTutorialIfRunning();
            Disp.GameAudioSCR?.StopSfx();
            LeaveCompetitionForUserSession();

            if (Disp.GameListSessionSCR == null)
            {
                Disp.GameListSessionSCR = Disp.gameObject.AddComponent<GameListSessionController>();
                Disp.GameListSessionSCR.Init(Disp);
            }

            Disp.GameListSessionSCR.Begin(list, path);
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>
        /// Loads the list into the editor buffer, syncs the list message, then opens a copy of the
        /// selected entry through OnGameLoadedFromPanel. In the editor that stores a further copy
        /// back into the buffer.
        /// </summary>
        public void LoadGameListIntoWorkingBuffer(GameList list, string path = null)
        {
            if (list == null) return;
            if (Disp.GameListWorking == null) Disp.GameListWorking = new GameListWorkingBuffer();
            Disp.GameListWorking.Load(list, path);
            AwardsBarController.SyncListMessage(Disp);
            Game selected = Disp.GameListWorking.GetSelected();
            if (selected != null) OnGameLoadedFromPanel(new Game(selected), path);
        }

        /// <summary>
        /// Only switches visibility; main state and mode stay as they are.
        /// </summary>
        public void BackToGame()
        {
            CloseUserGamesPanelIfOpen();
            Disp.GameControllerGO.SetActive(true);
            Disp.MenuControllerGO.SetActive(false);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        private void CloseUserGamesPanelIfOpen()
        {
            userGamesPanel?.ClosePanel();
        }

        /// <summary>
        /// Aborts without marking the tutorial completed.
        /// </summary>
        private void StopTutorialIfRunning()
        {
            Disp?.AbortTutorialSession(markCompleted: false);
        }

        /// <summary>
        /// Toggles between editor and player. Leaving the editor needs no feature check, but
        /// entering it must pass the Editor gate. Both directions set NewGame, and entering the
        /// editor also resets the working list to a blank game.
        /// </summary>
        public void ToCreatorPlayer()
        {
            if (Disp.GameMode != GameModeType.Hexcreator
                && !FeatureGate.TryUse(Feature.Editor)) return;

            StopTutorialIfRunning();

            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                Disp.GameListSessionSCR?.Clear();
                Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            }
            else
            {
                StartFreshEditorSession();
                Disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexcreator);
            }

            BackToGame();
        }

        /// <summary>
        /// Save Game dialog options: all tabs shown; whole-list and current-game
        /// selection follow <see cref="CanSelectSaveKind"/>.
        /// </summary>
        private SaveGameOptions BuildSaveGameOptions(GameLogic gl)
        {
            // All three tabs are always shown. The default tab follows DefaultSaveKind, and the
            // two predicates differ only in whether they judge the whole list or the current game.
            bool hasValidSolution = gl != null && gl.HasCompleteSolutionOnField();
            GameSaveKind defaultKind = DefaultSaveKind(Disp.MainState, hasValidSolution);
            return new SaveGameOptions
            {
                showTaskOnly = true,
                showWithSolution = true,
                showWithState = true,
                defaultKind = defaultKind,
                canSelect = kind => CanSelectSaveKind(kind, true),
                canSelectCurrentGame = kind => CanSelectSaveKind(kind, false)
            };
        }

        /// <summary>
        /// With no game logic only TaskOnly is allowed, and TaskOnly is always allowed. Single-game
        /// rules apply to the current game, or to a whole list of at most one game. Example: an
        /// active session of 5 games asking WithSolution for the whole list is decided by
        /// CanSelectSolutionForWholeList with that list, the current index and the live solution
        /// flag.
        /// </summary>
        private bool CanSelectSaveKind(GameSaveKind kind, bool wholeList)
        {
            GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
            if (gl == null) return kind == GameSaveKind.TaskOnly;
            if (kind == GameSaveKind.TaskOnly) return true;
            bool liveSolution = gl.HasCompleteSolutionOnField();
            bool liveState = gl.HasStateCellsOnField();
            // A count of 0 means there is no active list, so this branch also covers plain single
            // games.
            if (!wholeList || ResolveActiveListCountForSave() <= 1)
            {
                if (kind == GameSaveKind.WithSolution) return liveSolution;
                return kind != GameSaveKind.WithState
                       || GameSaveKindSupport.CanSelectStateForSingleGame(liveSolution, liveState);
            }
            GameList list = ResolveActiveListForSaveKind();
            int idx = ResolveActiveListIndex();
            if (kind == GameSaveKind.WithSolution)
                return GameSaveKindSupport.CanSelectSolutionForWholeList(list, idx, liveSolution);
            return kind != GameSaveKind.WithState
                   || GameSaveKindSupport.CanSelectStateForWholeList(list, idx, liveSolution, liveState);
        }

        /// <summary>
        /// An active list session takes precedence over the editor's working list. Outside both,
        /// there is no list.
        /// </summary>
        private GameList ResolveActiveListForSaveKind()
        {
            GameListSessionController session = Disp?.GameListSessionSCR;
            if (session != null && session.IsActive)
                return session.List;
            if (Disp?.GameMode == GameModeType.Hexcreator)
                return Disp.GameListWorking?.List;
            return null;
        }

        /// <summary>
        /// Uses the same precedence as ResolveActiveListForSaveKind; 0 when neither list applies.
        /// </summary>
        private int ResolveActiveListCountForSave()
        {
            GameListSessionController session = Disp?.GameListSessionSCR;
            if (session != null && session.IsActive)
                return session.GamesTotal;
            if (Disp?.GameMode == GameModeType.Hexcreator && Disp.GameListWorking != null)
                return Disp.GameListWorking.Count;
            return 0;
        }

        /// <summary>
        /// Uses the same precedence again; -1 when neither list applies.
        /// </summary>
        private int ResolveActiveListIndex()
        {
            GameListSessionController session = Disp?.GameListSessionSCR;
            if (session != null && session.IsActive)
                return session.CurrentIndex;
            if (Disp?.GameMode == GameModeType.Hexcreator && Disp.GameListWorking != null)
                return Disp.GameListWorking.SelectedIndex;
            return -1;
        }

        /// <param name="currentGameOnly">Serialize just the current game as a single
        /// GameRecord (per-game saving); otherwise the whole active list is exported.</param>
        private string SerializeGameForSave(GameSaveKind kind, GameLogic gl, string msg,
            bool currentGameOnly = false)
        {
            // Returns null whenever the requested kind cannot be saved. There are three sources in
            // priority order: an active list session, the editor working list, then the lone
            // current game.
            if (gl == null) return null;
            // The current game is stamped with the current logic before any of the three paths
            // copies or serializes it.
            gl.CurrentGame?.StampCurrentLogic();

            GameShareFormat fmt = Disp.MyUserConf.MyGameSettings.LicensedShareFormat;
            GameListSessionController session = Disp.GameListSessionSCR;
            if (session != null && session.IsActive)
            {
                if (currentGameOnly)
                {
                    Game single = session.CaptureCurrentGameForSave(gl, kind, msg);
                    if (single == null) return null;
                    // The state array is passed only for WithState; other kinds serialize without
                    // it.
                    int[][] stSingle = kind == GameSaveKind.WithState ? single.st : null;
                    return GameRecordIo.Serialize(single, kind, stSingle, msg, fmt);
                }
                GameList list = session.CaptureListForSave(gl, kind, msg);
                if (list == null) return null;
                return GameRecordIo.SerializeList(list, fmt);
            }
            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                if (Disp.GameListWorking == null)
                    Disp.GameListWorking = new GameListWorkingBuffer();
                Disp.GameListWorking.EnsureStarted();

                // The field is synced into the game before it is copied into the working list.
                gl.SyncGameFromPlayField();
                Game cur = gl.CurrentGame;
                if (cur == null) return null;

                // A game that is not yet a playable task has its field captured whatever kind is
                // requested.
                bool playTopology = !cur.IsPlayableTask;
                if ((kind == GameSaveKind.WithSolution || kind == GameSaveKind.WithState)
                    || playTopology)
                    gl.CaptureSolutionOrStateIntoCurrentGame();

                // The selected entry is replaced before either branch, so a whole-list export also
                // carries the current field.
                Disp.GameListWorking.ReplaceSelected(cur);

                if (currentGameOnly)
                {
                    Game g = new Game(cur);
                    GameSaveKind effective = kind;
                    // A non-playable game that holds state is always saved as WithState, whatever
                    // kind was asked for.
                    if (playTopology && GameSaveKindSupport.HasState(g))
                        effective = GameSaveKind.WithState;
                    if (effective == GameSaveKind.WithSolution
                        && !GameSaveKindSupport.HasSolution(g))
                        return null;
                    if (effective == GameSaveKind.WithState
                        && !GameSaveKindSupport.CanSelectStateForSingleGame(
                            GameSaveKindSupport.HasSolution(g),
                            GameSaveKindSupport.HasState(g))) return null;
                    g.ApplyLoadSaveKind(effective);
                    if (!string.IsNullOrEmpty(msg)) g.msg = GameMessage.Clamp(msg);
                    int[][] stSingle = effective == GameSaveKind.WithState ? g.st : null;
                    return GameRecordIo.Serialize(g, effective, stSingle, msg, fmt);
                }

                // The whole list is refused for WithSolution unless it is solved, and for
                // WithState when it is solved or shows no progress.
                GameList list = Disp.GameListWorking.BuildForSave(null, msg);
                if (list == null) return null;
                if (kind == GameSaveKind.WithSolution && !list.IsSolved) return null;
                if (kind == GameSaveKind.WithState
                    && (list.IsSolved || !GameSaveKindSupport.HasProgress(list))) return null;
                list.ApplyLoadSaveKind(kind);
                return GameRecordIo.SerializeList(list, fmt);
            }

            Game game = gl.CurrentGame;
            if (game == null) return null;
            // For a plain game, WithSolution needs the solution check to pass, and CurrentGame is
            // read again after that call.
            if (kind == GameSaveKind.WithSolution)
            {
                if (!gl.CheckSolutionAndWriteToGame()) return null;
                game = gl.CurrentGame;
            }
            int[][] st = null;
            if (kind == GameSaveKind.WithState)
            {
                // State is refused when the field already holds a complete solution, or when no
                // state cells are collected.
                if (gl.HasCompleteSolutionOnField()) return null;
                st = gl.CollectStateCellsFromPlayField();
                if (st == null || st.Length == 0) return null;
                game = gl.CurrentGame;
            }
            return GameRecordIo.Serialize(game, kind, st, msg, fmt);
        }

        /// <summary>
        /// Created on first use under the dispatcher's transform and initialized with it.
        /// </summary>
        private void EnsureUserGamesPanel()
        {
            if (userGamesPanel != null) return;
            GameObject panelGO = new GameObject("UserGamesTreePanel");
            panelGO.transform.SetParent(Disp.transform, false);
            userGamesPanel = panelGO.AddComponent<UserGamesTreePanelController>();
            userGamesPanel.Init(Disp);
        }

        public void ManageGames()
        {
            EnsureUserGamesPanel();

            GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
            // When saving is allowed and the game is over or the field is complete, the checked
            // solution is written into the game before the dialog opens.
            if (CanSaveCurrentGame() && gl != null && gl.CurrentGame != null
                    && (Disp.MainState == MainStateType.OuterGame
                        || gl.HasCompleteSolutionOnField()))
                gl.CheckSolutionAndWriteToGame();

            // The default file name is the local time as year, month and day, an underscore, then
            // hours, minutes and seconds.
            string defaultName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string listMsg = null;
            // In the editor, a non-empty working-list message wins; otherwise the current game's
            // message is used.
            if (Disp.GameMode == GameModeType.Hexcreator && Disp.GameListWorking?.List != null
                && !string.IsNullOrEmpty(Disp.GameListWorking.List.msg))
                listMsg = Disp.GameListWorking.List.msg;
            else listMsg = gl?.CurrentGame?.msg;

            SaveGameOptions opts = BuildSaveGameOptions(gl);

            userGamesPanel.Open(
                onLoaded: OnGameLoadedFromPanel,
                jsonProvider: (kind, msg, currentGameOnly) =>
                {
                    // The save rule and the game logic are read again at save time, not at open
                    // time, so changes made while the panel is open count.
                    if (!CanSaveCurrentGame()) return null;
                    GameLogic panelGl = Disp.GameControllerSCR?.MyGameLogic;
                    return SerializeGameForSave(kind, panelGl, msg, currentGameOnly);
                },
                options: opts,
                defaultName: defaultName,
                initialMsg: listMsg,
                onSaved: savedPath => { /* keep user gamelist open after save */ },
                onClosed: null,
                canSaveCurrentField: CanSaveCurrentGame,
                onListLoaded: OnGameListLoadedFromPanel);
        }

        /// <summary>
        /// Does nothing without a callback; an empty message falls back to the localized default
        /// question.
        /// </summary>
        public void ConfirmRemoveWorkingListGame(string message, Action onConfirmed)
        {
            if (onConfirmed == null) return;
            EnsureUserGamesPanel();
            userGamesPanel.RequestConfirm(
                string.IsNullOrEmpty(message) ? HexLocalization.Get("gamelist.confirm_remove_game") : message,
                onConfirmed);
        }

        /// <summary>
        /// Opens the save dialog forced to "save WITH solution": the current
        /// game is validated/written first, the dialog offers that tab only,
        /// and going back leads to the main menu.
        /// </summary>
        public void SaveCurrentGameWithSolution()
        {
            GameLogic gl = Disp.GameControllerSCR?.MyGameLogic;
            if (gl == null) return;
            Game target = gl.CurrentGame;
            if (target == null) return;

            // Writes the checked solution into the game before the dialog opens; the result of the
            // check is not used here.
            gl.CheckSolutionAndWriteToGame();
            EnsureUserGamesPanel();
            string defaultName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string listMsg = null;
            GameListSessionController session = Disp.GameListSessionSCR;
            // An active list session's message is shown when it has one; otherwise the current
            // game's message is used.
            if (session != null && session.IsActive && !string.IsNullOrEmpty(session.ListMessageForDisplay()))
                listMsg = session.ListMessageForDisplay();
            else listMsg = target.msg;

            // Every request is serialized as WithSolution, whatever kind the panel passes, using
            // the logic captured on entry. Closing the panel leads to the main menu.
            userGamesPanel.Open(
                onLoaded: OnGameLoadedFromPanel,
                jsonProvider: (kind, msg, currentGameOnly) => SerializeGameForSave(
                    GameSaveKind.WithSolution, gl, msg, currentGameOnly),
                options: SaveGameOptions.ForcedKind(GameSaveKind.WithSolution),
                defaultName: defaultName,
                initialMsg: listMsg,
                onSaved: savedPath => { /* keep list open; post-win flow continues */ },
                onClosed: GoToMainMenuFromEndOfGame,
                canSaveCurrentField: () => true,
                onListLoaded: null);
        }

        /// <summary>
        /// Clears end-of-game UI, then shows the menu in place of the game view.
        /// </summary>
        private void GoToMainMenuFromEndOfGame()
        {
            Disp.DismissEndOfGameUi();
            Disp.GameControllerGO.SetActive(false);
            Disp.MenuControllerGO.SetActive(true);
            Disp.SettingsControllerGO.SetActive(false);
            Disp.LoginProfileControllerGO.SetActive(false);
        }

        /// <summary>
        /// Runs each time the menu is shown, and may run before Init, which is why the dispatcher
        /// access is null-conditional. The input scope is activated last, after layout, labels and
        /// button states are in place.
        /// </summary>
        public void OnEnable()
        {
            Disp?.GameAudioSCR?.StopSfx();
            if (!uiBuilt)
                BuildUiIfNeeded();
            ApplyVirtualScreenMenuLayout();
            ApplyLocalizedMenuLabels();
            arrangeButtons();
            inputScope?.Activate();
        }

        private void OnDisable()
        {
            inputScope?.Deactivate();
        }

        /// <summary>
        /// The theme event is static, so without this unsubscribe a destroyed menu would still be
        /// called on theme changes.
        /// </summary>
        private void OnDestroy()
        {
            Ui.ArConUiStyleProvider.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged() => RefreshTheme();

        /// <summary>Применить текущий <see cref="Ui.ArConUiStyleProvider"/> ко всем рантайм-элементам экрана.</summary>
        public void RefreshTheme()
        {
            // Skipped until the UI exists. After that it reapplies panel, title and button styles
            // to every runtime element.
            if (!uiBuilt || contentRoot == null) return;
            Ui.ArConUgUiStyles.ApplyPanelBackground(contentRoot.GetComponent<Image>());
            Ui.ArConUgUiStyles.ApplyTitleLabel(menuTitleLabel);
            MobileUiFontScale.ApplyMenuActionButton(NewGameButton);
            MobileUiFontScale.ApplyMenuActionButton(BackToGameButton);
            MobileUiFontScale.ApplyMenuActionButton(ShowSolutionButton);
            MobileUiFontScale.ApplyMenuActionButton(CreatorPlayerButton);
            MobileUiFontScale.ApplyMenuActionButton(tutorialButton);
            MobileUiFontScale.ApplyMenuActionButton(aboutButton);
            MobileUiFontScale.ApplyMenuActionButton(quitButton);
        }
    }
}
