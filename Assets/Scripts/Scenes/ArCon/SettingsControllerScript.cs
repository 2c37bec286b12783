/*
 * Runs the settings overlay. It builds a scrollable panel of dropdowns, sliders, integer fields
 * and buttons once, fills it from the shared game settings each time the object is enabled, and
 * lets most controls write their choice straight into those settings as a live preview. On enable
 * it snapshots the settings as a baseline, and the Save button stays interactable only while the
 * UI draft differs from that snapshot. Saving persists the settings, reapplies language, theme and
 * volumes, and can start a new game. Any other exit leaves commitOnClose false, so OnDisable
 * restores the baseline. Update polls for screen-size changes and triggers a relayout.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Program settings overlay — UGUI ScrollView on the ArCon Canvas.</summary>
    public class SettingsControllerScript : MonoBehaviour
    {
        /// <summary>
        /// Dispatcher passed to Init. Every path to the settings, audio, language and other
        /// controllers goes through it, and most methods return early when it or its settings chain
        /// is null.
        /// </summary>
        private DispatcherScript disp;

        /// <summary>
        /// Canvas on this object, fetched after the scaffold has ensured an overlay canvas. Its
        /// transform parents the panel and anchors the number set configurator.
        /// </summary>
        private Canvas canvas;
        /// <summary>
        /// Panel root named by ContentRootName. RefreshTheme and ApplyVirtualScreenLayout check it
        /// for null before touching styles or layout.
        /// </summary>
        private RectTransform contentRoot;
        /// <summary>
        /// Content transform of the scroll area. Every label, dropdown, slider, field and button is
        /// parented here in creation order.
        /// </summary>
        private RectTransform scrollContent;

        private TextMeshProUGUI titleLabel;

        private TextMeshProUGUI languageLabel;
        private TMP_Dropdown languageDropdown;
        /// <summary>
        /// Each dropdown's template RectTransform is kept so that ApplyDropdownLayout can size the
        /// opened list to the option count whenever the options are rebuilt.
        /// </summary>
        private RectTransform languageDropdownTemplateRt;

        private TextMeshProUGUI backgroundMusicVolumeLabel;
        private Slider backgroundMusicVolumeSlider;
        private TextMeshProUGUI backgroundMusicVolumeValueLabel;
        private TextMeshProUGUI soundEffectsVolumeLabel;
        private Slider soundEffectsVolumeSlider;
        private TextMeshProUGUI soundEffectsVolumeValueLabel;

        private TextMeshProUGUI gameLevelLabel;
        private TMP_Dropdown gameLevelDropdown;
        private RectTransform gameLevelDropdownTemplateRt;

        private TextMeshProUGUI minSourceValueLabel;
        private TMP_InputField minSourceValueInput;
        private TextMeshProUGUI maxSourceValueLabel;
        private TMP_InputField maxSourceValueInput;

        private TextMeshProUGUI numberSignModeLabel;
        private Button numberSetButton;
        /// <summary>
        /// Created on the first number set button click and reused after that. OnDisable hides it
        /// so it does not stay open over the game.
        /// </summary>
        private NumberSetConfiguratorPresenter numberSetConfigurator;

        private TextMeshProUGUI gameLogicLabel;
        private Button gameLogicHexButton;
        private Button gameLogicTetButton;
        private Button gameLogicRingButton;

        private TextMeshProUGUI numberRepresentationLabel;
        private TMP_Dropdown numberRepresentationDropdown;
        private RectTransform numberRepresentationDropdownTemplateRt;

        private TextMeshProUGUI highlightDisabledCellsLabel;
        private TMP_Dropdown highlightDisabledCellsDropdown;
        private RectTransform highlightDisabledCellsDropdownTemplateRt;

        private TextMeshProUGUI requireTargetNumberLabel;
        private TMP_Dropdown requireTargetNumberDropdown;
        private RectTransform requireTargetNumberDropdownTemplateRt;

        private TextMeshProUGUI baselessCellsLabel;
        private TMP_Dropdown baselessCellsDropdown;
        private RectTransform baselessCellsDropdownTemplateRt;
        private TextMeshProUGUI contradictingCellsLabel;
        private TMP_Dropdown contradictingCellsDropdown;
        private RectTransform contradictingCellsDropdownTemplateRt;

        private TextMeshProUGUI shareFormatLabel;
        private TMP_Dropdown shareFormatDropdown;
        private RectTransform shareFormatDropdownTemplateRt;

        private TextMeshProUGUI minTargetValueLabel;
        private TMP_InputField minTargetValueInput;
        private TextMeshProUGUI maxTargetValueLabel;
        private TMP_InputField maxTargetValueInput;

        private Button resetButton;
        private Button saveButton;
        private Button cancelButton;

        /// <summary>
        /// Set at the end of BuildUiIfNeeded. It stops the widget tree from being built twice and
        /// makes RefreshTheme do nothing before the build.
        /// </summary>
        private bool uiBuilt;
        /// <summary>
        /// Raised around every rebuild or reselection of dropdown options done in code. While it is
        /// up, the dropdown change handlers ignore the values being set.
        /// </summary>
        private bool suppressDropdownCallback;
        /// <summary>
        /// Raised while SyncUiFromGameSettings copies settings into the sliders and integer fields.
        /// While it is up, their handlers neither write settings back nor refresh the Save button.
        /// </summary>
        private bool suppressUiCallback;
        /// <summary>
        /// Tells OnDisable whether this close follows a save. It must be set before the object is
        /// deactivated. It is cleared again on both enable and disable, so a stale true cannot skip
        /// a later discard.
        /// </summary>
        private bool commitOnClose;
        /// <summary>
        /// Screen size at the last layout pass. Update compares against it so the layout is redone
        /// only when the window size changes.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;
        /// <summary>
        /// Sizing values computed from the MinimalYXRatioPercent setting. They are recomputed on
        /// every layout pass and passed to every scaffold call and to action button styling.
        /// </summary>
        private DialogLayoutMetrics dialogMetrics;
        /// <summary>
        /// Navigation scope for the panel. It is activated on enable and deactivated on disable,
        /// uses CancelChanges as its cancel action, and starts focus on the language dropdown.
        /// </summary>
        private ArConDialogInputScope inputScope;
        /// <summary>
        /// Settings snapshot taken on enable, after the UI sync. It is the reference for
        /// HasUnsavedChanges, the restore source for DiscardUnsavedChanges, and the before value
        /// when deciding on a new game. When no settings were available it is null, which switches
        /// off both change detection and discard.
        /// </summary>
        private GameSettingsPlayerPrefs baselinePrefs;

        /// <summary>
        /// GameObject name given to the panel root that CreatePanelRoot builds under the canvas.
        /// </summary>
        private const string ContentRootName = "VirtualScreenSettingsContent";

        /// <summary>
        /// Must run before the UI can be built, because BuildUiIfNeeded reads the dispatcher's
        /// settings without null checks. It subscribes to the static ThemeChanged event; OnDestroy
        /// unsubscribes so a destroyed controller is not called back.
        /// </summary>
        public void Init(DispatcherScript disp)
        {
            this.disp = disp;
            ArConUiStyleProvider.ThemeChanged += OnThemeChanged;
            BuildUiIfNeeded();
        }

        private void OnDestroy()
        {
            ArConUiStyleProvider.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged()
        {
            RefreshTheme();
        }

        /// <summary>
        /// Reapplies the current theme to every built widget: the panel background, the title and
        /// body labels, the action buttons, the dropdowns and the integer fields. It returns at
        /// once when the UI has not been built.
        /// </summary>
        public void RefreshTheme()
        {
            if (!uiBuilt || contentRoot == null) return;
            // The panel background is the Image on the panel root.
            ArConUgUiStyles.ApplyPanelBackground(contentRoot.GetComponent<Image>());
            ArConUgUiStyles.ApplyTitleLabel(titleLabel);
            ArConUgUiStyles.ApplyBodyLabel(languageLabel);
            ArConUgUiStyles.ApplyBodyLabel(backgroundMusicVolumeLabel);
            ArConUgUiStyles.ApplyBodyLabel(soundEffectsVolumeLabel);
            ArConUgUiStyles.ApplyBodyLabel(gameLevelLabel);
            ArConUgUiStyles.ApplyBodyLabel(minSourceValueLabel);
            ArConUgUiStyles.ApplyBodyLabel(maxSourceValueLabel);
            ArConUgUiStyles.ApplyBodyLabel(numberSignModeLabel);
            ArConUgUiStyles.ApplyBodyLabel(numberRepresentationLabel);
            ArConUgUiStyles.ApplyBodyLabel(highlightDisabledCellsLabel);
            ArConUgUiStyles.ApplyBodyLabel(requireTargetNumberLabel);
            ArConUgUiStyles.ApplyBodyLabel(baselessCellsLabel);
            ArConUgUiStyles.ApplyBodyLabel(contradictingCellsLabel);
            ArConUgUiStyles.ApplyBodyLabel(shareFormatLabel);
            ArConUgUiStyles.ApplyBodyLabel(minTargetValueLabel);
            ArConUgUiStyles.ApplyBodyLabel(maxTargetValueLabel);

            // Action buttons are styled through MobileUiFontScale rather than the style helper, so
            // their text size follows the current dialogMetrics.
            if (resetButton != null)
            {
                MobileUiFontScale.ApplyMenuActionButton(resetButton, dialogMetrics);
            }

            if (saveButton != null)
            {
                MobileUiFontScale.ApplyMenuActionButton(saveButton, dialogMetrics);
            }

            if (cancelButton != null)
            {
                MobileUiFontScale.ApplyMenuActionButton(cancelButton, dialogMetrics);
            }

            if (numberSetButton != null)
            {
                MobileUiFontScale.ApplyMenuActionButton(numberSetButton, dialogMetrics);
            }

            ArConUgUiStyles.ApplyDropdown(languageDropdown);
            ArConUgUiStyles.ApplyDropdown(gameLevelDropdown);
            ArConUgUiStyles.ApplyDropdown(numberRepresentationDropdown);
            ArConUgUiStyles.ApplyDropdown(highlightDisabledCellsDropdown);
            ArConUgUiStyles.ApplyDropdown(requireTargetNumberDropdown);
            ArConUgUiStyles.ApplyDropdown(baselessCellsDropdown);
            ArConUgUiStyles.ApplyDropdown(contradictingCellsDropdown);
            ArConUgUiStyles.ApplyDropdown(shareFormatDropdown);
            ArConUgUiStyles.ApplyInputField(minSourceValueInput);
            ArConUgUiStyles.ApplyInputField(maxSourceValueInput);
            ArConUgUiStyles.ApplyInputField(minTargetValueInput);
            ArConUgUiStyles.ApplyInputField(maxTargetValueInput);
        }

        /// <summary>
        /// Order matters here. The UI is built first and then filled from the settings, and only
        /// then is the baseline captured, because SyncUiFromGameSettings can coerce the number
        /// representation. Capturing earlier would make that coercion look like an unsaved edit and
        /// enable Save at once. The Save state, labels and layout follow, and the input scope is
        /// activated last.
        /// </summary>
        public void OnEnable()
        {
            disp?.GameAudioSCR?.StopSfx();

            // Each opening starts uncommitted. Only SaveChanges, or LeaveToGame with committed
            // true, sets the flag again.
            commitOnClose = false;
            BuildUiIfNeeded();
            SyncUiFromGameSettings();
            CaptureBaseline();
            RefreshSaveButtonState();
            ApplyLocalizedLabels();
            ApplyVirtualScreenLayout();
            inputScope?.Activate();
        }

        /// <summary>
        /// Runs whenever the overlay is deactivated, including through LeaveToGame. Unless a save
        /// marked the close as committed, live-previewed edits are rolled back to the baseline. The
        /// flag is then cleared for the next session.
        /// </summary>
        private void OnDisable()
        {
            // The number set configurator is hidden first so it does not remain over the game
            // view.
            numberSetConfigurator?.Hide();
            if (!commitOnClose)
            {
                DiscardUnsavedChanges();
            }
            commitOnClose = false;
            inputScope?.Deactivate();
        }

        /// <summary>
        /// Polls the screen size every frame. The relayout is skipped while width and height still
        /// match the values ApplyVirtualScreenLayout recorded.
        /// </summary>
        private void Update()
        {
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight) return;
            ApplyVirtualScreenLayout();
        }

        /// <summary>
        /// Pulls every label and button caption from HexLocalization in the current language, then
        /// rebuilds all dropdown option lists so their texts are translated too. Each widget is
        /// null-checked first, so the method can run before the build.
        /// </summary>
        public void ApplyLocalizedLabels()
        {
            if (titleLabel != null)
                titleLabel.text = HexLocalization.Get("settings.title");

            if (languageLabel != null)
                languageLabel.text = HexLocalization.Get("settings.language");

            if (backgroundMusicVolumeLabel != null)
                backgroundMusicVolumeLabel.text = HexLocalization.Get("settings.background_music_volume");

            if (soundEffectsVolumeLabel != null)
                soundEffectsVolumeLabel.text = HexLocalization.Get("settings.sound_effects_volume");

            if (gameLevelLabel != null)
                gameLevelLabel.text = HexLocalization.Get("settings.game_level");

            if (minSourceValueLabel != null)
                minSourceValueLabel.text = HexLocalization.Get("settings.min_source_value");

            if (maxSourceValueLabel != null)
                maxSourceValueLabel.text = HexLocalization.Get("settings.max_source_value");

            if (numberSignModeLabel != null)
                numberSignModeLabel.text = HexLocalization.Get("settings.number_sign_mode");

            // The number set button caption is the set code from the settings, not a localization
            // key.
            if (numberSetButton != null)
                RefreshNumberSetButtonLabel();

            if (gameLogicLabel != null)
                gameLogicLabel.text = HexLocalization.Get("settings.game_logic");

            RefreshGameLogicButtons();

            if (numberRepresentationLabel != null)
                numberRepresentationLabel.text = HexLocalization.Get("settings.number_representation");

            if (highlightDisabledCellsLabel != null)
                highlightDisabledCellsLabel.text = HexLocalization.Get("settings.highlight_disabled_cells");

            if (requireTargetNumberLabel != null)
                requireTargetNumberLabel.text = HexLocalization.Get("settings.targeting_mode");

            if (baselessCellsLabel != null)
                baselessCellsLabel.text = HexLocalization.Get("settings.baseless_cells");

            if (contradictingCellsLabel != null)
                contradictingCellsLabel.text = HexLocalization.Get("settings.contradicting_cells");

            if (shareFormatLabel != null)
                shareFormatLabel.text = HexLocalization.Get("settings.share_format");

            if (minTargetValueLabel != null)
                minTargetValueLabel.text = HexLocalization.Get("settings.min_target_value");

            if (maxTargetValueLabel != null)
                maxTargetValueLabel.text = HexLocalization.Get("settings.max_target_value");

            if (resetButton != null)
                ArConUgUiDialogScaffold.SetButtonLabel(resetButton, HexLocalization.Get("settings.reset_defaults"));

            if (saveButton != null)
                ArConUgUiDialogScaffold.SetButtonLabel(saveButton, HexLocalization.Get("settings.save_changes"));

            if (cancelButton != null)
                ArConUgUiDialogScaffold.SetButtonLabel(cancelButton, HexLocalization.Get("settings.cancel"));

            RefreshDropdownOptionLabels();
        }

        /// <summary>
        /// Same as CancelChanges: leaving this way never saves.
        /// </summary>
        public void BackToGame()
        {
            CancelChanges();
        }

        /// <summary>
        /// Leaves without committing. The OnDisable that follows then restores the baseline if
        /// anything differs from it. Nothing happens without a dispatcher, since LeaveToGame
        /// dereferences it.
        /// </summary>
        public void CancelChanges()
        {
            if (disp == null) return;
            LeaveToGame(committed: false);
        }

        /// <summary>
        /// Ignored when settings are missing or the draft equals the baseline, which is also when
        /// the Save button is non-interactable. The typed min and max values are written into the
        /// settings first, so both the persisted copy and the after snapshot include them.
        /// </summary>
        public void SaveChanges()
        {
            if (disp?.MyUserConf?.MyGameSettings == null) return;
            if (!HasUnsavedChanges()) return;

            // The baseline captured on enable serves as the before state. The after state is taken
            // only once the typed values have been applied.
            GameSettingsPlayerPrefs beforePrefs = baselinePrefs;
            ApplyDraftFromUiToSettings();
            GameSettingsPlayerPrefs afterPrefs = GameSettingsPlayerPrefs.FromGameSettings(disp.MyUserConf.MyGameSettings);

            // Persists the settings, then reapplies language, theme and volumes from the stored
            // values.
            disp.MyUserConf.SaveGameSettings();
            ApplySavedSettingsSideEffects();

            // When generation-relevant values changed, outside Hexcreator mode, and a menu
            // controller exists, a new game is started instead of returning to the current one.
            // commitOnClose is set first so the save is kept if this overlay is disabled along
            // that path.
            if (ShouldStartNewGameOnSave(beforePrefs, afterPrefs, disp.GameMode)
                && disp.MenuControllerSCR != null)
            {
                commitOnClose = true;
                disp.MenuControllerSCR.NewGame(keepEditor: false);
                return;
            }

            // Otherwise return to the running game, marking the close as committed so OnDisable
            // keeps the saved values.
            LeaveToGame(committed: true);
        }

        /// <summary>
        /// Decides whether a save needs a fresh game. Hexcreator mode never does, and neither does
        /// a missing snapshot on either side. Otherwise the answer comes from
        /// GameSettingsPlayerPrefs.AffectsGeneratedGame comparing the two snapshots. The method is
        /// static, so it can be evaluated without a controller instance.
        /// </summary>
        public static bool ShouldStartNewGameOnSave(
            GameSettingsPlayerPrefs before,
            GameSettingsPlayerPrefs after,
            GameModeType mode)
        {
            if (mode == GameModeType.Hexcreator) return false;
            if (before == null || after == null) return false;
            return before.AffectsGeneratedGame(after);
        }

        /// <summary>
        /// commitOnClose is assigned before the settings object is deactivated, so the flag is
        /// already in place when OnDisable reads it. The game view is then activated, the other
        /// overlays are hidden, and the game's choice field, play field, target chip and menu
        /// buttons are refreshed to reflect the settings now in effect.
        /// </summary>
        private void LeaveToGame(bool committed)
        {
            commitOnClose = committed;
            disp.MenuControllerSCR?.userGamesPanel?.ClosePanel();
            disp.GameControllerGO.SetActive(true);
            disp.SettingsControllerGO.SetActive(false);
            disp.MenuControllerGO.SetActive(false);
            disp.LoginProfileControllerGO.SetActive(false);
            disp.GameControllerSCR?.RefreshChoiceFieldFromSettings();
            disp.GameControllerSCR?.RefreshPlayFieldFromSettings();
            AwardsBarController.EnsureOn(disp)?.RefreshTargetChip();
            disp.MenuControllerSCR?.arrangeButtons();
        }

        /// <summary>
        /// Snapshots the live settings, or clears the snapshot when they are unavailable.
        /// </summary>
        private void CaptureBaseline()
        {
            if (disp?.MyUserConf?.MyGameSettings == null)
            {
                baselinePrefs = null;
                return;
            }

            baselinePrefs = GameSettingsPlayerPrefs.FromGameSettings(disp.MyUserConf.MyGameSettings);
        }

        /// <summary>
        /// Rolls back live-preview edits. It returns early without a baseline, without settings, or
        /// when the draft already matches the baseline, so an unchanged session touches nothing.
        /// </summary>
        private void DiscardUnsavedChanges()
        {
            if (baselinePrefs == null || disp?.MyUserConf?.MyGameSettings == null) return;

            if (!HasUnsavedChanges())
            {
                return;
            }

            // The baseline is written back over the live settings, and then each effect that was
            // previewed live is redone from the restored values: language, theme and audio
            // volumes.
            baselinePrefs.ApplyTo(disp.MyUserConf.MyGameSettings);
            disp.ApplyLanguage(disp.MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
            ArConUiStyleProvider.ApplyFromGameSettings(disp.MyUserConf.MyGameSettings);
            ArConUiStyleProvider.ApplyAndRefresh();
            disp.GameAudioSCR?.ApplyVolumes(
                disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
                disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
        }

        /// <summary>
        /// Compares the baseline with a fresh UI draft, so integer field text that was typed but
        /// not yet committed also counts as a change. Without a baseline it reports no changes.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            if (baselinePrefs == null) return false;

            GameSettingsPlayerPrefs current = CaptureDraftFromUi();
            return !baselinePrefs.Matches(current);
        }

        /// <summary>UI draft: current settings with the min/max values typed into the UI.</summary>
        private GameSettingsPlayerPrefs CaptureDraftFromUi()
        {
            // Starts from a snapshot of the settings, which already hold the dropdown and slider
            // edits. When settings are missing it starts from a default object instead.
            GameSettingsPlayerPrefs prefs = disp?.MyUserConf?.MyGameSettings != null
                ? GameSettingsPlayerPrefs.FromGameSettings(disp.MyUserConf.MyGameSettings)
                : new GameSettingsPlayerPrefs();

            // Each typed value replaces the snapshot value only when it parses; empty or invalid
            // text keeps the snapshot value. This draft does not consult the value limits feature
            // gate, unlike ApplyDraftFromUiToSettings.
            prefs.MinSourceValue = ParseInputInt(minSourceValueInput, prefs.MinSourceValue);
            prefs.MaxSourceValue = ParseInputInt(maxSourceValueInput, prefs.MaxSourceValue);
            prefs.MinTargetValue = ParseInputInt(minTargetValueInput, prefs.MinTargetValue);
            prefs.MaxTargetValue = ParseInputInt(maxTargetValueInput, prefs.MaxTargetValue);
            return prefs;
        }

        /// <summary>
        /// Copies the four typed min and max values into the settings, each falling back to its
        /// current value when the text does not parse. Nothing is written while the value limits
        /// feature is not enabled, so with that gate closed the settings keep their values whatever
        /// the fields show.
        /// </summary>
        private void ApplyDraftFromUiToSettings()
        {
            if (disp?.MyUserConf?.MyGameSettings == null) return;
            GameSettings settings = disp.MyUserConf.MyGameSettings;
            if (!FeatureGate.IsEnabled(Feature.ValueLimits)) return;

            settings.MinSourceValue = ParseInputInt(minSourceValueInput, settings.MinSourceValue);
            settings.MaxSourceValue = ParseInputInt(maxSourceValueInput, settings.MaxSourceValue);
            settings.MinTargetValue = ParseInputInt(minTargetValueInput, settings.MinTargetValue);
            settings.MaxTargetValue = ParseInputInt(maxTargetValueInput, settings.MaxTargetValue);
        }

        /// <summary>
        /// Pushes the saved language, theme and audio volumes out to the rest of the app. The
        /// language is applied with persistSettings false, since the settings were just saved.
        /// </summary>
        private void ApplySavedSettingsSideEffects()
        {
            if (disp?.MyUserConf?.MyGameSettings == null) return;

            disp.ApplyLanguage(disp.MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
            ArConUiStyleProvider.ApplyFromGameSettings(disp.MyUserConf.MyGameSettings);
            ArConUiStyleProvider.ApplyAndRefresh();
            disp.GameAudioSCR?.ApplyVolumes(
                disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
                disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
        }

        /// <summary>
        /// Save is interactable only while HasUnsavedChanges is true. Without a baseline it stays
        /// disabled.
        /// </summary>
        private void RefreshSaveButtonState()
        {
            if (saveButton == null) return;
            saveButton.interactable = HasUnsavedChanges();
        }

        /// <summary>
        /// Hook called after every user edit. Its only effect is recomputing the Save button state.
        /// </summary>
        private void MarkSettingsEdited()
        {
            RefreshSaveButtonState();
        }

        /// <summary>
        /// Builds the whole widget tree once, in display order, under a scroll area inside the
        /// panel root. It reads disp.MyUserConf.MyGameSettings without null checks, so the
        /// dispatcher and its settings must exist first. Each control is wired to its change
        /// handler and registered with the input scope. Texts are left empty here and supplied
        /// later by ApplyLocalizedLabels.
        /// </summary>
        private void BuildUiIfNeeded()
        {
            if (uiBuilt) return;

            // Ensures an overlay canvas on this object, passing 100 to the scaffold, before
            // GetComponent<Canvas> reads it.
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 100);
            canvas = GetComponent<Canvas>();
            // Initial metrics from the aspect-ratio setting. ApplyVirtualScreenLayout recomputes
            // them later.
            dialogMetrics = DialogLayoutMetrics.Compute(disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);
            contentRoot = ArConUgUiDialogScaffold.CreatePanelRoot(canvas.transform, ContentRootName);
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // The scope's cancel input leaves without saving.
            inputScope.SetCancelAction(CancelChanges);

            ArConUgUiDialogScaffold.ScrollAreaResult scroll = ArConUgUiDialogScaffold.CreateScrollArea(contentRoot, dialogMetrics, "SettingsScroll", true, inputScope);
            scrollContent = scroll.Content;
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(scrollContent, "Title", "", dialogMetrics);

            languageLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "LanguageLabel", "", dialogMetrics);
            languageDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "LanguageDropdown",
                dialogMetrics,
                OnLanguageDropdownChanged,
                out languageDropdownTemplateRt,
                inputScope);

            (backgroundMusicVolumeLabel, backgroundMusicVolumeSlider, backgroundMusicVolumeValueLabel) =
                ArConUgUiDialogScaffold.CreatePercentSlider(scrollContent, "BackgroundMusicVolume", dialogMetrics, OnBackgroundMusicVolumeChanged, inputScope);
            (soundEffectsVolumeLabel, soundEffectsVolumeSlider, soundEffectsVolumeValueLabel) =
                ArConUgUiDialogScaffold.CreatePercentSlider(scrollContent, "SoundEffectsVolume", dialogMetrics, OnSoundEffectsVolumeChanged, inputScope);

            gameLevelLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "GameLevelLabel", "", dialogMetrics);
            gameLevelDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "GameLevelDropdown",
                dialogMetrics,
                OnGameLevelDropdownChanged,
                out gameLevelDropdownTemplateRt,
                inputScope);

            numberSignModeLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "NumberSignModeLabel", "", dialogMetrics);
            numberSetButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "NumberSetButton", "", OnNumberSetButtonClicked, dialogMetrics, inputScope);

            numberRepresentationLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "NumberRepresentationLabel", "", dialogMetrics);
            numberRepresentationDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "NumberRepresentationDropdown",
                dialogMetrics,
                OnNumberRepresentationDropdownChanged,
                out numberRepresentationDropdownTemplateRt,
                inputScope);

            highlightDisabledCellsLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "HighlightDisabledCellsLabel", "", dialogMetrics);
            highlightDisabledCellsDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "HighlightDisabledCellsDropdown",
                dialogMetrics,
                OnHighlightDisabledCellsDropdownChanged,
                out highlightDisabledCellsDropdownTemplateRt,
                inputScope);

            requireTargetNumberLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "RequireTargetNumberLabel", "", dialogMetrics);
            requireTargetNumberDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "RequireTargetNumberDropdown",
                dialogMetrics,
                OnRequireTargetNumberDropdownChanged,
                out requireTargetNumberDropdownTemplateRt,
                inputScope);

            baselessCellsLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "BaselessCellsLabel", "", dialogMetrics);
            baselessCellsDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "BaselessCellsDropdown",
                dialogMetrics,
                OnBaselessCellsDropdownChanged,
                out baselessCellsDropdownTemplateRt,
                inputScope);
            contradictingCellsLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "ContradictingCellsLabel", "", dialogMetrics);
            contradictingCellsDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "ContradictingCellsDropdown",
                dialogMetrics,
                OnContradictingCellsDropdownChanged,
                out contradictingCellsDropdownTemplateRt,
                inputScope);

            shareFormatLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "ShareFormatLabel", "", dialogMetrics);
            shareFormatDropdown = ArConUgUiDialogScaffold.CreateDropdown(
                scrollContent,
                "ShareFormatDropdown",
                dialogMetrics,
                OnShareFormatDropdownChanged,
                out shareFormatDropdownTemplateRt,
                inputScope);

            (minSourceValueLabel, minSourceValueInput) =
                ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MinSourceValue", dialogMetrics, _ => OnIntegerFieldEnded(), inputScope);
            (maxSourceValueLabel, maxSourceValueInput) =
                ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MaxSourceValue", dialogMetrics, _ => OnIntegerFieldEnded(), inputScope);
            (minTargetValueLabel, minTargetValueInput) =
                ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MinTargetValue", dialogMetrics, _ => OnIntegerFieldEnded(), inputScope);
            (maxTargetValueLabel, maxTargetValueInput) =
                ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MaxTargetValue", dialogMetrics, _ => OnIntegerFieldEnded(), inputScope);
            // Integer fields commit to the settings only when editing ends, through
            // OnIntegerFieldEnded. These extra listeners keep the Save button current on every
            // keystroke and block editing while the value limits feature is locked.
            WireIntegerFieldLiveDirty(minSourceValueInput);
            WireIntegerFieldLiveDirty(maxSourceValueInput);
            WireIntegerFieldLiveDirty(minTargetValueInput);
            WireIntegerFieldLiveDirty(maxTargetValueInput);

            // The three action buttons come last in the scroll content, after all settings rows.
            resetButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "ResetButton", ResetToDefaults, dialogMetrics, inputScope);
            saveButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "SaveButton", SaveChanges, dialogMetrics, inputScope);
            cancelButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "CancelButton", CancelChanges, dialogMetrics, inputScope);
            // Navigation starts on the language dropdown, the first interactive control.
            inputScope.SetFirstFocus(languageDropdown);

            uiBuilt = true;
            // Option lists are filled right away so the dropdowns are not empty before
            // ApplyLocalizedLabels runs.
            RefreshDropdownOptionLabels();
            ApplyVirtualScreenLayout();
        }

        /// <summary>
        /// Adds two listeners to an integer field. Selecting the field while the value limits
        /// feature is not enabled deactivates it again and shows the locked-feature dialog, so no
        /// text can be typed. Every text change refreshes the Save button through
        /// MarkSettingsEdited, except while SyncUiFromGameSettings is filling the field. A null
        /// field is skipped.
        /// </summary>
        private void WireIntegerFieldLiveDirty(TMP_InputField field)
        {
            if (field == null) return;
            field.onSelect.AddListener(_ =>
            {
                if (FeatureGate.IsEnabled(Feature.ValueLimits)) return;
                field.DeactivateInputField();
                FeatureGate.ShowLocked(Feature.ValueLimits);
            });
            field.onValueChanged.AddListener(_ =>
            {
                if (suppressUiCallback) return;
                MarkSettingsEdited();
            });
        }

        /// <summary>
        /// Rebuilds the option lists of all eight dropdowns. Each rebuild also reapplies the
        /// dropdown layout, so this serves both a language change and a metrics change.
        /// </summary>
        private void RefreshDropdownOptionLabels()
        {
            RefreshLanguageDropdown();
            RefreshGameLevelDropdown();
            RefreshNumberRepresentationDropdown();
            RefreshHighlightDisabledCellsDropdown();
            RefreshRequireTargetNumberDropdown();
            RefreshBaselessCellsDropdown();
            RefreshContradictingCellsDropdown();
            RefreshShareFormatDropdown();
        }

        /// <summary>
        /// A finite number set offers only the Decimal option and forces it as the selection.
        /// Otherwise the options come from the current sign mode and the selection from the
        /// settings. For example, if the stored preference is missing from the sign-mode list,
        /// IndexOfPreference returns -1 and the first option is shown. The settings value itself is
        /// not changed here.
        /// </summary>
        private void RefreshNumberRepresentationDropdown()
        {
            if (numberRepresentationDropdown == null) return;

            // The set counts as finite only when the resolved code parses as a number set and that
            // set is finite. A null or unparseable code counts as non-finite.
            bool finite = NumberSet.TryParse(
                disp?.MyUserConf?.MyGameSettings?.ResolvedNumberSetCode,
                out NumberSetSpec numberSet) && numberSet.IsFinite;
            IReadOnlyList<NumberRepresentationPreference> prefs = finite
                ? new[] { NumberRepresentationPreference.Decimal }
                : VisibleNumberRepresentationPreferences();
            // The opened list is sized for exactly the number of options about to be added.
            ArConUgUiDialogScaffold.ApplyDropdownLayout(numberRepresentationDropdown, numberRepresentationDropdownTemplateRt, prefs.Count, dialogMetrics);
            NumberRepresentationPreference selected = finite
                ? NumberRepresentationPreference.Decimal
                : disp?.MyUserConf?.MyGameSettings?.NumberRepresentation ?? NumberRepresentationPreference.Decimal;

            // Options are cleared and re-added under the suppression flag. SetValueWithoutNotify
            // then selects an option without raising the change handler.
            suppressDropdownCallback = true;
            numberRepresentationDropdown.options.Clear();
            foreach (NumberRepresentationPreference pref in prefs)
            {
                numberRepresentationDropdown.options.Add(
                    new TMP_Dropdown.OptionData(GetNumberRepresentationLabel(pref)));
            }

            int selectedIndex = IndexOfPreference(prefs, selected);
            if (selectedIndex < 0) selectedIndex = 0;
            numberRepresentationDropdown.SetValueWithoutNotify(selectedIndex);
            numberRepresentationDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// The sign mode is derived from the resolved number set code, falling back to the enum
        /// default when settings are missing. The list itself comes from
        /// GameSettings.PreferencesForSignMode. The change handler and the sync method index into
        /// this same list, so its order must match the shown options.
        /// </summary>
        private IReadOnlyList<NumberRepresentationPreference> VisibleNumberRepresentationPreferences()
        {
            NumberSignMode mode = disp?.MyUserConf?.MyGameSettings != null
                ? AllowedNumbers.ToNumberSignMode(disp.MyUserConf.MyGameSettings.ResolvedNumberSetCode)
                : default(NumberSignMode);
            return GameSettings.PreferencesForSignMode(mode);
        }

        /// <summary>
        /// Linear search that returns the position of selected, or -1 when the list does not
        /// contain it. Callers replace -1 with 0.
        /// </summary>
        private static int IndexOfPreference(
            IReadOnlyList<NumberRepresentationPreference> prefs,
            NumberRepresentationPreference selected)
        {
            for (int i = 0; i < prefs.Count; i++)
            {
                if (prefs[i] == selected) return i;
            }

            return -1;
        }

        /// <summary>
        /// Builds the localization key from the preference's code, lower-cased with the invariant
        /// culture so the key does not depend on the device locale.
        /// </summary>
        private static string GetNumberRepresentationLabel(NumberRepresentationPreference pref)
        {
            string code = GameSettings.NumberRepresentationCodeOf(pref);
            return HexLocalization.Get($"settings.number_representation.{code.ToLowerInvariant()}");
        }

        /// <summary>
        /// Two options, Classic and then base64 URL, are added in a fixed order, while the list
        /// size and selection index come from ShareFormatDropdownHelper.
        /// OnShareFormatDropdownChanged maps indexes back through FormatAt, so the helper's order
        /// has to match these two labels. Without settings, Classic is selected.
        /// </summary>
        private void RefreshShareFormatDropdown()
        {
            if (shareFormatDropdown == null) return;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(shareFormatDropdown, shareFormatDropdownTemplateRt, ShareFormatDropdownHelper.Formats.Length, dialogMetrics);
            GameShareFormat value = disp?.MyUserConf?.MyGameSettings?.ShareFormat ?? GameShareFormat.Classic;
            int selected = ShareFormatDropdownHelper.IndexOf(value);

            suppressDropdownCallback = true;
            shareFormatDropdown.ClearOptions();
            shareFormatDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.share_format.classic")));
            shareFormatDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.share_format.base64_url")));
            shareFormatDropdown.SetValueWithoutNotify(selected);
            shareFormatDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Rebuilds the language names in the current language for every supported code. Unlike
        /// most of the dropdowns, it keeps the index already shown instead of reading the settings;
        /// SyncDropdownToCurrentLanguage is what sets that index.
        /// </summary>
        private void RefreshLanguageDropdown()
        {
            if (languageDropdown == null) return;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(languageDropdown, languageDropdownTemplateRt, GameSettings.SupportedLanguageCodes.Length, dialogMetrics);
            int selected = languageDropdown.value;

            suppressDropdownCallback = true;
            languageDropdown.options.Clear();
            foreach (string code in GameSettings.SupportedLanguageCodes)
            {
                languageDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get($"settings.lang.{code}")));
            }

            // If the kept index falls outside the rebuilt list, it is reset to 0.
            if (selected < 0 || selected >= languageDropdown.options.Count) selected = 0;
            languageDropdown.SetValueWithoutNotify(selected);
            languageDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Lists every level from MinGameLevel to MaxGameLevel as a plain number. It keeps the
        /// index currently shown, or falls back to 0 when that index is out of range.
        /// </summary>
        private void RefreshGameLevelDropdown()
        {
            if (gameLevelDropdown == null) return;
            // The template is sized for ten entries whatever the level range is.
            int optionCount = 10;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(gameLevelDropdown, gameLevelDropdownTemplateRt, optionCount, dialogMetrics);
            int selected = gameLevelDropdown.value;

            suppressDropdownCallback = true;
            gameLevelDropdown.options.Clear();
            for (int level = GameSettings.MinGameLevel; level <= GameSettings.MaxGameLevel; level++)
            {
                gameLevelDropdown.options.Add(
                    new TMP_Dropdown.OptionData(level.ToString()));
            }

            if (selected < 0 || selected >= gameLevelDropdown.options.Count) selected = 0;
            gameLevelDropdown.SetValueWithoutNotify(selected);
            gameLevelDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Shows the resolved number set code itself as the button caption, or "Z" when there are
        /// no settings.
        /// </summary>
        private void RefreshNumberSetButtonLabel()
        {
            if (numberSetButton == null) return;
            string code = disp?.MyUserConf?.MyGameSettings?.ResolvedNumberSetCode ?? "Z";
            ArConUgUiDialogScaffold.SetButtonLabel(numberSetButton, code);
        }

        private void RefreshGameLogicButtons()
        {
        }

        /// <summary>
        /// Styles one game logic toggle button from a bitmask. The caption comes from the
        /// localization key for the kind. Whether the kind is in the mask chooses between the
        /// normal button colors and the off colors, for both background and text.
        /// </summary>
        private static void SetLogicButton(Button button, GameLogicKind kind, int mask)
        {
            if (button == null) return;

            string label = HexLocalization.Get($"settings.game_logic.{GameLogicKindInfo.CodeOf(kind)}");
            bool enabled = GameLogicKindInfo.Contains(mask, kind);
            ArConUgUiDialogScaffold.SetButtonLabel(button, label);

            // The target graphic is preferred, falling back to an Image on the button itself.
            // Without either, only the color block and the text are updated.
            Image background = button.targetGraphic as Image ?? button.GetComponent<Image>();
            Color normal = enabled ? ArConUiTheme.ButtonBackground : ArConUiTheme.AppModeOffBackground;
            Color highlighted = enabled ? ArConUiTheme.ButtonBackgroundHover : ArConUiTheme.AppModeOffBackgroundHover;
            Color pressed = enabled ? ArConUiTheme.ButtonBackgroundPressed : ArConUiTheme.AppModeOffBackgroundPressed;
            if (background != null) background.color = normal;

            // The selected and disabled tints are set to the normal color with a multiplier of 1,
            // so focus or a disabled state does not change how an on or off button looks.
            ColorBlock colors = button.colors;
            colors.normalColor = normal;
            colors.highlightedColor = highlighted;
            colors.pressedColor = pressed;
            colors.selectedColor = normal;
            colors.disabledColor = normal;
            colors.colorMultiplier = 1f;
            button.colors = colors;

            TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null)
            {
                text.color = enabled ? ArConUiTheme.ButtonText : ArConUiTheme.AppModeOffText;
            }
        }

        /// <summary>
        /// Flips one game logic kind in the settings. If TrySetGameLogicEnabled refuses, only the
        /// buttons are redrawn, so they show the unchanged state. On success the number set
        /// caption, the representation options, the finite-set-dependent controls and the Save
        /// state are all refreshed, since each of them reads the resolved number set code.
        /// </summary>
        private void OnGameLogicToggle(GameLogicKind kind)
        {
            GameSettings settings = disp?.MyUserConf?.MyGameSettings;
            if (settings == null) return;

            bool currentlyOn = GameLogicKindInfo.Contains(settings.GameLogicMask, kind);
            if (!settings.TrySetGameLogicEnabled(kind, !currentlyOn))
            {
                RefreshGameLogicButtons();
                return;
            }

            RefreshGameLogicButtons();
            RefreshNumberSetButtonLabel();
            RefreshNumberRepresentationDropdown();
            RefreshFiniteSetDependentControls();
            MarkSettingsEdited();
        }

        /// <summary>
        /// Opens the number set configurator on the current resolved code, creating the presenter
        /// on first use. A chosen code is applied only if SetNumberSetCode accepts it. After that,
        /// the caption, the representation options and the dependent controls are refreshed and the
        /// Save state is recomputed.
        /// </summary>
        private void OnNumberSetButtonClicked()
        {
            if (disp?.MyUserConf?.MyGameSettings == null) return;

            string current = disp.MyUserConf.MyGameSettings.ResolvedNumberSetCode;
            if (numberSetConfigurator == null)
            {
                numberSetConfigurator = new NumberSetConfiguratorPresenter(disp);
            }

            // The presenter is anchored to the canvas rect, or to the panel root when there is no
            // canvas.
            RectTransform anchor = canvas != null ? canvas.transform as RectTransform : contentRoot;
            // The product flag is read from GameApp at click time and passed through to the
            // presenter.
            bool diagonalProduct = GameApp.DiagonalProduct;
            numberSetConfigurator.Show(current, code =>
            {
                if (disp?.MyUserConf?.MyGameSettings == null) return;
                if (!disp.MyUserConf.MyGameSettings.SetNumberSetCode(code)) return;
                RefreshNumberSetButtonLabel();
                RefreshNumberRepresentationDropdown();
                RefreshFiniteSetDependentControls();
                MarkSettingsEdited();
            }, anchor, diagonalProduct);
        }

        /// <summary>
        /// A finite number set disables the representation dropdown and all four min and max
        /// fields, and dims their labels. A non-finite or unparseable code enables them again. The
        /// locked-feature looks are reapplied afterward, on top of the interactable state just set.
        /// </summary>
        private void RefreshFiniteSetDependentControls()
        {
            bool finite = NumberSet.TryParse(
                disp?.MyUserConf?.MyGameSettings?.ResolvedNumberSetCode,
                out NumberSetSpec numberSet) && numberSet.IsFinite;
            if (numberRepresentationDropdown != null)
            {
                numberRepresentationDropdown.interactable = !finite;
            }
            if (numberRepresentationLabel != null)
            {
                numberRepresentationLabel.color = finite
                    ? ArConUiTheme.BodyTextDim
                    : ArConUiTheme.BodyText;
            }
            SetMinMaxFieldsInteractable(!finite);

            ApplyLicenseLockedLooks();
        }

        /// <summary>Visually flags dropdowns/fields gated behind a feature.
        /// The gate dialog still fires on interaction; this only makes the lock
        /// discoverable without opening a field's dialog.</summary>
        private void ApplyLicenseLockedLooks()
        {
            FeatureGate.ApplyLockedLook(numberRepresentationDropdown, Feature.NumberSetsExtended);
            FeatureGate.ApplyLockedLook(requireTargetNumberDropdown, Feature.TargetingModes);
            FeatureGate.ApplyLockedLook(shareFormatDropdown, Feature.ShareLinkFormat);
            FeatureGate.ApplyLockedLook(minSourceValueInput, Feature.ValueLimits);
            FeatureGate.ApplyLockedLook(maxSourceValueInput, Feature.ValueLimits);
            FeatureGate.ApplyLockedLook(minTargetValueInput, Feature.ValueLimits);
            FeatureGate.ApplyLockedLook(maxTargetValueInput, Feature.ValueLimits);
        }

        /// <summary>
        /// Switches the four min and max fields together and colors their labels with the normal or
        /// dim body color to match.
        /// </summary>
        private void SetMinMaxFieldsInteractable(bool interactable)
        {
            if (minSourceValueInput != null) minSourceValueInput.interactable = interactable;
            if (maxSourceValueInput != null) maxSourceValueInput.interactable = interactable;
            if (minTargetValueInput != null) minTargetValueInput.interactable = interactable;
            if (maxTargetValueInput != null) maxTargetValueInput.interactable = interactable;
            Color labelColor = interactable ? ArConUiTheme.BodyText : ArConUiTheme.BodyTextDim;
            if (minSourceValueLabel != null) minSourceValueLabel.color = labelColor;
            if (maxSourceValueLabel != null) maxSourceValueLabel.color = labelColor;
            if (minTargetValueLabel != null) minTargetValueLabel.color = labelColor;
            if (maxTargetValueLabel != null) maxTargetValueLabel.color = labelColor;
        }

        /// <summary>
        /// Copies every setting into the widgets. The number representation is first coerced to a
        /// value allowed for the sign mode, which can change the settings themselves.
        /// suppressUiCallback blocks the slider and integer field handlers for the whole sync.
        /// </summary>
        private void SyncUiFromGameSettings()
        {
            if (disp?.MyUserConf?.MyGameSettings == null) return;
            GameSettings s = disp.MyUserConf.MyGameSettings;
            s.CoerceNumberRepresentationForSignMode();
            suppressUiCallback = true;

            SyncDropdownToCurrentLanguage();
            SyncDropdownToCurrentGameLevel(s.CurrentGameLevel);
            RefreshNumberSetButtonLabel();
            RefreshGameLogicButtons();
            SyncDropdownToCurrentNumberRepresentation(s.NumberRepresentation);
            SyncDropdownToCurrentHighlightDisabledCells(s.HighlightDisabledCells);
            SyncDropdownToCurrentRequireTargetNumber(s.TargetingMode);
            SyncDropdownToCurrentBaselessCells(s.BaselessCellTreatment);
            SyncDropdownToCurrentContradictingCells(s.ContradictingCellTreatment);
            SyncDropdownToCurrentShareFormat(s.ShareFormat);

            SetInputInt(minSourceValueInput, s.MinSourceValue);
            SetInputInt(maxSourceValueInput, s.MaxSourceValue);
            SetInputInt(minTargetValueInput, s.MinTargetValue);
            SetInputInt(maxTargetValueInput, s.MaxTargetValue);

            SetSliderPercent(backgroundMusicVolumeSlider, backgroundMusicVolumeValueLabel, s.BackgroundMusicVolumePercent);
            SetSliderPercent(soundEffectsVolumeSlider, soundEffectsVolumeValueLabel, s.SoundEffectsVolumePercent);

            // Runs last so the interactable states match the number set just shown.
            RefreshFiniteSetDependentControls();
            suppressUiCallback = false;
        }

        /// <summary>
        /// Clamps the percent to 0..100 for both the slider and its text. For example, 150 sets the
        /// slider to 100 and the text to "100%", and -5 gives 0 and "0%". The settings value is not
        /// changed.
        /// </summary>
        private static void SetSliderPercent(Slider slider, TextMeshProUGUI valueLabel, int percent)
        {
            if (slider != null)
            {
                slider.SetValueWithoutNotify(Mathf.Clamp(percent, 0, 100));
            }
            if (valueLabel != null)
            {
                valueLabel.text = $"{Mathf.Clamp(percent, 0, 100)}%";
            }
        }

        /// <summary>
        /// Live preview: the rounded, clamped percent goes straight into the settings and the
        /// audio. The change is heard before saving, and DiscardUnsavedChanges reverts it if the
        /// overlay closes without a save. For example, 42.6 becomes 43 and shows "43%".
        /// </summary>
        private void OnBackgroundMusicVolumeChanged(float value)
        {
            if (suppressUiCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            int percent = Mathf.Clamp(Mathf.RoundToInt(value), 0, 100);
            disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent = percent;
            if (backgroundMusicVolumeValueLabel != null)
            {
                backgroundMusicVolumeValueLabel.text = $"{percent}%";
            }

            disp.GameAudioSCR?.ApplyVolumes(percent, disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
            MarkSettingsEdited();
        }

        /// <summary>
        /// Works like the music handler but for the effects volume, passing the current music
        /// volume unchanged to ApplyVolumes.
        /// </summary>
        private void OnSoundEffectsVolumeChanged(float value)
        {
            if (suppressUiCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            int percent = Mathf.Clamp(Mathf.RoundToInt(value), 0, 100);
            disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent = percent;
            if (soundEffectsVolumeValueLabel != null)
            {
                soundEffectsVolumeValueLabel.text = $"{percent}%";
            }

            disp.GameAudioSCR?.ApplyVolumes(
                disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
                percent);
            MarkSettingsEdited();
        }

        /// <summary>
        /// Selects the supported code equal to the stored language code. An unknown code selects
        /// index 0.
        /// </summary>
        private void SyncDropdownToCurrentLanguage()
        {
            if (languageDropdown == null || disp?.MyUserConf?.MyGameSettings == null) return;
            string code = disp.MyUserConf.MyGameSettings.LanguageCode;
            int index = Array.IndexOf(GameSettings.SupportedLanguageCodes, code);
            if (index < 0) index = 0;

            suppressDropdownCallback = true;
            languageDropdown.SetValueWithoutNotify(index);
            languageDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Maps a level to an index as level minus one, clamped to 0..9. Level 4 selects index 3,
        /// while 0 and 15 select 0 and 9.
        /// </summary>
        private void SyncDropdownToCurrentGameLevel(int level)
        {
            if (gameLevelDropdown == null) return;
            int index = Mathf.Clamp(level - 1, 0, 9);

            suppressDropdownCallback = true;
            gameLevelDropdown.SetValueWithoutNotify(index);
            gameLevelDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Looks the preference up in the sign-mode list, showing the first entry when it is
        /// absent. The settings are not changed.
        /// </summary>
        private void SyncDropdownToCurrentNumberRepresentation(NumberRepresentationPreference pref)
        {
            if (numberRepresentationDropdown == null) return;
            int index = IndexOfPreference(VisibleNumberRepresentationPreferences(), pref);
            if (index < 0) index = 0;

            suppressDropdownCallback = true;
            numberRepresentationDropdown.SetValueWithoutNotify(index);
            numberRepresentationDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// The index for the format comes from ShareFormatDropdownHelper, the same mapping used to
        /// build and read the options.
        /// </summary>
        private void SyncDropdownToCurrentShareFormat(GameShareFormat format)
        {
            if (shareFormatDropdown == null) return;
            int index = ShareFormatDropdownHelper.IndexOf(format);
            suppressDropdownCallback = true;
            shareFormatDropdown.SetValueWithoutNotify(index);
            shareFormatDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Applies the picked language across the app without persisting it, then relabels the
        /// whole overlay in that language. Indexes outside the supported codes are ignored.
        /// </summary>
        private void OnLanguageDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp == null) return;
            if (index < 0 || index >= GameSettings.SupportedLanguageCodes.Length) return;

            string code = GameSettings.SupportedLanguageCodes[index];
            disp.ApplyLanguage(code, persistSettings: false);
            ApplyLocalizedLabels();
            MarkSettingsEdited();
        }

        /// <summary>
        /// Index 0 means level 1. The result is clamped to MinGameLevel..MaxGameLevel and written
        /// to the settings.
        /// </summary>
        private void OnGameLevelDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            int level = 1 + index;
            level = Mathf.Clamp(level, GameSettings.MinGameLevel, GameSettings.MaxGameLevel);
            disp.MyUserConf.MyGameSettings.CurrentGameLevel = level;
            MarkSettingsEdited();
        }

        /// <summary>
        /// Indexes into the sign-mode list. That list matches the shown options whenever the
        /// dropdown is interactable, because a finite set disables it.
        /// </summary>
        private void OnNumberRepresentationDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null) return;

            IReadOnlyList<NumberRepresentationPreference> prefs = VisibleNumberRepresentationPreferences();
            if (index < 0 || index >= prefs.Count) return;
            // Decimal is the free baseline; other representations sit
            // behind the extended number sets feature and revert if declined.
            if (prefs[index] != NumberRepresentationPreference.Decimal
                && !FeatureGate.TryUse(Feature.NumberSetsExtended))
            {
                // On refusal, the shown selection is set back to the stored preference and nothing
                // is written.
                SyncDropdownToCurrentNumberRepresentation(disp.MyUserConf.MyGameSettings.NumberRepresentation);
                return;
            }
            disp.MyUserConf.MyGameSettings.NumberRepresentation = prefs[index];
            MarkSettingsEdited();
        }

        /// <summary>
        /// Option 0 is yes and option 1 is no, so true selects index 0. The handler reads any index
        /// except 1 as true.
        /// </summary>
        private void RefreshHighlightDisabledCellsDropdown()
        {
            if (highlightDisabledCellsDropdown == null) return;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(highlightDisabledCellsDropdown, highlightDisabledCellsDropdownTemplateRt, 2, dialogMetrics);
            bool highlight = disp?.MyUserConf?.MyGameSettings?.HighlightDisabledCells ?? false;

            suppressDropdownCallback = true;
            highlightDisabledCellsDropdown.ClearOptions();
            highlightDisabledCellsDropdown.options.Add(
                new TMP_Dropdown.OptionData(HexLocalization.Get("settings.highlight_disabled_cells.yes")));
            highlightDisabledCellsDropdown.options.Add(
                new TMP_Dropdown.OptionData(HexLocalization.Get("settings.highlight_disabled_cells.no")));
            highlightDisabledCellsDropdown.SetValueWithoutNotify(highlight ? 0 : 1);
            highlightDisabledCellsDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// The options follow TargetingMode's numeric order, because the stored mode is cast to an
        /// index and the handler casts the index back; reordering either side breaks the mapping.
        /// Out-of-range values clamp to 0..2, and missing settings show ValueAndPosition.
        /// </summary>
        private void RefreshRequireTargetNumberDropdown()
        {
            if (requireTargetNumberDropdown == null) return;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(requireTargetNumberDropdown, requireTargetNumberDropdownTemplateRt, 3, dialogMetrics);
            TargetingMode mode = disp?.MyUserConf?.MyGameSettings?.TargetingMode ?? TargetingMode.ValueAndPosition;

            suppressDropdownCallback = true;
            requireTargetNumberDropdown.ClearOptions();
            requireTargetNumberDropdown.options.Add(
                new TMP_Dropdown.OptionData(HexLocalization.Get("settings.targeting_mode.value_and_position")));
            requireTargetNumberDropdown.options.Add(
                new TMP_Dropdown.OptionData(HexLocalization.Get("settings.targeting_mode.position_only")));
            requireTargetNumberDropdown.options.Add(
                new TMP_Dropdown.OptionData(HexLocalization.Get("settings.targeting_mode.value_only")));
            requireTargetNumberDropdown.SetValueWithoutNotify(Mathf.Clamp((int)mode, 0, 2));
            requireTargetNumberDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Allow, disable and error map to BaselessCellTreatment values 0, 1 and 2 by cast, clamped
        /// to that range. Missing settings show Disable.
        /// </summary>
        private void RefreshBaselessCellsDropdown()
        {
            if (baselessCellsDropdown == null) return;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(baselessCellsDropdown, baselessCellsDropdownTemplateRt, 3, dialogMetrics);
            BaselessCellTreatment treatment =
                disp?.MyUserConf?.MyGameSettings?.BaselessCellTreatment ?? BaselessCellTreatment.Disable;

            suppressDropdownCallback = true;
            baselessCellsDropdown.ClearOptions();
            baselessCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.baseless_cells.allow")));
            baselessCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.baseless_cells.disable")));
            baselessCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.baseless_cells.error")));
            baselessCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)treatment, 0, 2));
            baselessCellsDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// There are only two options, disable at index 0 and error at index 1. Both map to
        /// ContradictingCellTreatment by cast, clamped to 0..1. Missing settings show Error.
        /// </summary>
        private void RefreshContradictingCellsDropdown()
        {
            if (contradictingCellsDropdown == null) return;
            ArConUgUiDialogScaffold.ApplyDropdownLayout(contradictingCellsDropdown, contradictingCellsDropdownTemplateRt, 2, dialogMetrics);
            ContradictingCellTreatment treatment =
                disp?.MyUserConf?.MyGameSettings?.ContradictingCellTreatment
                ?? ContradictingCellTreatment.Error;

            suppressDropdownCallback = true;
            contradictingCellsDropdown.ClearOptions();
            contradictingCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.contradicting_cells.disable")));
            contradictingCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.contradicting_cells.error")));
            contradictingCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)treatment, 0, 1));
            contradictingCellsDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Follows the option order: true selects yes at index 0, and false selects no at index 1.
        /// </summary>
        private void SyncDropdownToCurrentHighlightDisabledCells(bool highlight)
        {
            if (highlightDisabledCellsDropdown == null) return;
            suppressDropdownCallback = true;
            highlightDisabledCellsDropdown.SetValueWithoutNotify(highlight ? 0 : 1);
            highlightDisabledCellsDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Clamped like the option rebuild, so an out-of-range stored mode shows the nearest end
        /// option.
        /// </summary>
        private void SyncDropdownToCurrentRequireTargetNumber(TargetingMode mode)
        {
            if (requireTargetNumberDropdown == null) return;
            suppressDropdownCallback = true;
            requireTargetNumberDropdown.SetValueWithoutNotify(Mathf.Clamp((int)mode, 0, 2));
            requireTargetNumberDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Same cast and 0..2 clamp as the rebuild of this dropdown.
        /// </summary>
        private void SyncDropdownToCurrentBaselessCells(BaselessCellTreatment treatment)
        {
            if (baselessCellsDropdown == null) return;
            suppressDropdownCallback = true;
            baselessCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)treatment, 0, 2));
            baselessCellsDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Same cast and 0..1 clamp as the rebuild of this dropdown.
        /// </summary>
        private void SyncDropdownToCurrentContradictingCells(ContradictingCellTreatment treatment)
        {
            if (contradictingCellsDropdown == null) return;
            suppressDropdownCallback = true;
            contradictingCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)treatment, 0, 1));
            contradictingCellsDropdown.RefreshShownValue();
            suppressDropdownCallback = false;
        }

        /// <summary>
        /// Index 1 (no) is false. Every other index, including 0, is true.
        /// </summary>
        private void OnHighlightDisabledCellsDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            disp.MyUserConf.MyGameSettings.HighlightDisabledCells = index != 1;
            MarkSettingsEdited();
        }

        /// <summary>
        /// Only ValueAndPosition is free. Choosing any other mode goes through FeatureGate.TryUse,
        /// and on refusal the dropdown is put back to the stored mode without writing anything.
        /// </summary>
        private void OnRequireTargetNumberDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            TargetingMode mode = (TargetingMode)Mathf.Clamp(index, 0, 2);
            // Value-and-position stays free; the other modes are the paid face.
            if (mode != TargetingMode.ValueAndPosition
                && !FeatureGate.TryUse(Feature.TargetingModes))
            {
                SyncDropdownToCurrentRequireTargetNumber(disp.MyUserConf.MyGameSettings.TargetingMode);
                return;
            }
            disp.MyUserConf.MyGameSettings.TargetingMode = mode;
            MarkSettingsEdited();
        }

        /// <summary>
        /// The index is clamped to 0..2 and cast straight to the treatment, following the option
        /// order.
        /// </summary>
        private void OnBaselessCellsDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            disp.MyUserConf.MyGameSettings.BaselessCellTreatment =
                (BaselessCellTreatment)Mathf.Clamp(index, 0, 2);
            MarkSettingsEdited();
        }

        /// <summary>
        /// The index is clamped to 0..1 and cast straight to the treatment, following the option
        /// order.
        /// </summary>
        private void OnContradictingCellsDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            disp.MyUserConf.MyGameSettings.ContradictingCellTreatment =
                (ContradictingCellTreatment)Mathf.Clamp(index, 0, 1);
            MarkSettingsEdited();
        }

        /// <summary>
        /// Indexes outside the helper's formats are ignored. A non-Classic format is kept only if
        /// FeatureGate.TryUse allows it; otherwise the dropdown reverts to the stored format.
        /// </summary>
        private void OnShareFormatDropdownChanged(int index)
        {
            if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            if (index < 0 || index >= ShareFormatDropdownHelper.Formats.Length) return;
            GameShareFormat format = ShareFormatDropdownHelper.FormatAt(index);
            // Classic stays free; other formats are the share-link gate's paid face.
            if (format != GameShareFormat.Classic
                && !FeatureGate.TryUse(Feature.ShareLinkFormat))
            {
                SyncDropdownToCurrentShareFormat(disp.MyUserConf.MyGameSettings.ShareFormat);
                return;
            }
            disp.MyUserConf.MyGameSettings.ShareFormat = format;
            MarkSettingsEdited();
        }

        /// <summary>
        /// Fires when editing of an integer field ends. It writes the typed values into the
        /// settings, subject to the value limits gate inside ApplyDraftFromUiToSettings, and
        /// refreshes the Save state.
        /// </summary>
        private void OnIntegerFieldEnded()
        {
            if (suppressUiCallback || disp?.MyUserConf?.MyGameSettings == null) return;
            ApplyDraftFromUiToSettings();
            MarkSettingsEdited();
        }

        /// <summary>
        /// Resets the persisted settings to defaults in memory only; nothing is saved. The baseline
        /// stays as it was, so Save becomes available when the defaults differ from it, and closing
        /// without saving restores the previous values.
        /// </summary>
        private void ResetToDefaults()
        {
            if (disp?.MyUserConf?.MyGameSettings == null) return;
            disp.MyUserConf.MyGameSettings.ApplyPersistedSettingsDefaults();
            // The language is applied before ApplyLocalizedLabels so the captions come out in the
            // default language. The theme and volumes are previewed immediately as well.
            disp.ApplyLanguage(disp.MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
            ArConUiStyleProvider.ApplyFromGameSettings(disp.MyUserConf.MyGameSettings);
            ArConUiStyleProvider.ApplyAndRefresh();
            SyncUiFromGameSettings();
            ApplyLocalizedLabels();
            disp.GameAudioSCR?.ApplyVolumes(
                disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
                disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
            MarkSettingsEdited();
        }

        /// <summary>
        /// Writes the number as text without raising onValueChanged, so filling the field does not
        /// count as an edit.
        /// </summary>
        private static void SetInputInt(TMP_InputField field, int value)
        {
            if (field == null) return;
            field.SetTextWithoutNotify(value.ToString());
        }

        /// <summary>
        /// Returns the trimmed text parsed as an int. It returns fallback for a null field, blank
        /// text, non-numeric text or a value outside the int range. For example, " 12 " gives 12,
        /// while "abc" and "99999999999" give fallback.
        /// </summary>
        private static int ParseInputInt(TMP_InputField field, int fallback)
        {
            if (field == null || string.IsNullOrWhiteSpace(field.text)) return fallback;
            if (!int.TryParse(field.text.Trim(), out int parsed)) return fallback;
            return parsed;
        }

        /// <summary>
        /// The screen size is recorded before the guard, so Update does not retry every frame even
        /// when the layout cannot run yet.
        /// </summary>
        private void ApplyVirtualScreenLayout()
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            if (contentRoot == null || disp?.MyUserConf?.MyGameSettings == null) return;

            // Metrics are recomputed from MinimalYXRatioPercent. The panel's horizontal bounds are
            // set across the full 0..1 range for that ratio, and the scroll content is resized.
            float ratio = disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent;
            dialogMetrics = DialogLayoutMetrics.Compute(ratio);
            VirtualScreenUiLayout.ApplyHorizontalBounds(contentRoot, 0f, 1f, ratio);

            if (scrollContent != null)
            {
                ArConUgUiDialogScaffold.ApplyDialogMetrics(scrollContent, dialogMetrics);
            }
            // Dropdown lists and the configurator are laid out again with the new metrics.
            RefreshDropdownOptionLabels();
            numberSetConfigurator?.RefreshLayout();
        }

        /// <summary>
        /// Click handlers for the three game logic kinds. Each one forwards its kind to
        /// OnGameLogicToggle.
        /// </summary>
        private void OnGameLogicHexButtonClicked()
        {
            OnGameLogicToggle(GameLogicKind.Hex);
        }

        private void OnGameLogicTetButtonClicked()
        {
            OnGameLogicToggle(GameLogicKind.Tet);
        }

        private void OnGameLogicRingButtonClicked()
        {
            OnGameLogicToggle(GameLogicKind.Ring);
        }
    }
}
