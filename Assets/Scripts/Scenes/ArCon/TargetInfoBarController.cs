/*
 * Builds and refreshes the info bar above the play field. EnsureOn reuses the controller under the
 * dispatcher's upper-menu object, or creates the bar and runs Build once. Build fills every field,
 * so it must run before RefreshMode. RefreshMode rewrites all labels from the current logic and
 * game, and shows the targeting dropdown and values field only in Hexcreator mode with a game. The
 * two creator callbacks write the game's targeting mode or targets, then call Render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.GameObjects;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The bar above the play field (TargetInfoBarLayout's zones): the level "L&lt;n&gt;" in generated play, the
    /// target chip (the current target between its neighbours), the number set and notation; in the creator the
    /// targeting mode and, for value-only targets, the comma-separated target values.
    /// </summary>
    public class TargetInfoBarController : MonoBehaviour
    {
        /// <summary>
        /// Set in Build; these fields stay null until then.
        /// </summary>
        private DispatcherScript disp;
        private TextMeshProUGUI levelLabel;
        private TextMeshProUGUI chipLabel;
        private TextMeshProUGUI numbersLabel;
        private TextMeshProUGUI representationLabel;
        private TMP_Dropdown targetingDropdown;
        private TMP_InputField valuesInput;

        public static TargetInfoBarController EnsureOn(DispatcherScript disp)
        {
            // Gives null when there is no dispatcher or no upper-menu object to host the bar.
            GameObject host = disp != null ? disp.UpperMenuControllerGO : null;
            if (host == null)
            {
                return null;
            }
            // Passing true also finds an inactive controller, so a hidden bar is reused rather
            // than a second one being created.
            TargetInfoBarController bar = host.GetComponentInChildren<TargetInfoBarController>(true);
            if (bar == null)
            {
                bar = GameMessageBarController.CreateBar<TargetInfoBarController>(disp, "TargetInfoBar",
                    GameSettings.TargetInfoBarFromYPercent, GameSettings.TargetInfoBarToYPercent);
                bar.Build(disp);
            }
            return bar;
        }

        public static void SetBarVisible(DispatcherScript disp, bool visible)
        {
            // When EnsureOn gives null, the null-conditional call does nothing.
            EnsureOn(disp)?.gameObject.SetActive(visible);
        }

        private void Build(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            // All labels and creator controls go under the first child of the controller's object.
            Transform bar = transform.GetChild(0);
            levelLabel = GameMessageBarController.CreateLabel(bar, "Level");
            TargetInfoBarLayout.ApplyLevelExpressionZoneAnchors(levelLabel.rectTransform);
            chipLabel = GameMessageBarController.CreateLabel(bar, "TargetChip");
            TargetInfoBarLayout.ApplyTargetZoneAnchors(chipLabel.rectTransform);
            numbersLabel = GameMessageBarController.CreateLabel(bar, "AllowedNumbers");
            TargetInfoBarLayout.ApplyAllowedNumbersZoneAnchors(numbersLabel.rectTransform);
            representationLabel = GameMessageBarController.CreateLabel(bar, "Representation");
            TargetInfoBarLayout.ApplyRepresentationZoneAnchors(representationLabel.rectTransform);
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);
            targetingDropdown = ArConUgUiDialogScaffold.CreateDropdown(bar, "TargetingMode", metrics, OnTargetingModeChosen, out _, null);
            TargetInfoBarLayout.ApplyCreatorTargetingModeZoneAnchors((RectTransform)targetingDropdown.transform);
            valuesInput = ArConUgUiDialogScaffold.CreateTextFieldRow(bar, "TargetValues", metrics, null);
            TargetInfoBarLayout.ApplyCreatorTargetValuesZoneAnchors((RectTransform)valuesInput.transform);
            // onEndEdit fires when editing ends, not on each keystroke, so targets are parsed once
            // per edit.
            valuesInput.onEndEdit.AddListener(OnTargetValuesEdited);
        }

        public void RefreshMode()
        {
            GameLogic logic = disp.GameControllerSCR != null ? disp.GameControllerSCR.MyGameLogic : null;
            Game game = logic?.CurrentGame;
            // Creator mode needs a game, so game.TargetingModeResolved is read only when game is
            // not null.
            bool creator = disp.GameMode == GameModeType.Hexcreator && game != null;
            // The level text is empty without a logic or when the session mode does not show it.
            levelLabel.text = logic != null && TargetInfoBarLayout.ShouldShowLevelExpression(logic.SessionMode)
                ? TargetInfoBarLayout.FormatLevelExpression(logic.Level) : "";
            chipLabel.text = "";
            if (game != null && TargetInfoBarLayout.ShouldShowTargetChip(disp.MyUserConf.MyGameSettings.TargetNumberDisplay,
                disp.GameMode, game.TargetExists()))
            {
                TargetInfoBarLayout.TargetChipSides sides = TargetInfoBarLayout.BuildTargetChipSides(game, logic.ReachedTargets, game.FormatValue);
                // The neighbours are wrapped in a size tag; for example, a scale of 0.7 gives
                // "<size=70%>". The current target stays at full size between them.
                string small = "<size=" + (TargetInfoBarLayout.TargetChipNeighborFontScale * 100f).ToString("0", CultureInfo.InvariantCulture) + "%>";
                chipLabel.text = small + sides.Left + "</size>" + sides.Current + small + sides.Right + "</size>";
            }
            numbersLabel.text = game != null ? AllowedNumbers.FormatDisplayName(game.n) : "";
            representationLabel.text = game != null ? game.RepresentationCode : "";
            targetingDropdown.gameObject.SetActive(creator);
            valuesInput.gameObject.SetActive(creator && CreatorTargeting.ShouldShowValueInput(game.TargetingModeResolved));
            if (creator)
            {
                // The three options, for dropdown indices 0 to 2, are rebuilt on every refresh.
                targetingDropdown.ClearOptions();
                targetingDropdown.AddOptions(new List<string>
                {
                    CreatorTargeting.LabelOf(CreatorTargeting.ModeFromDropdownIndex(0)),
                    CreatorTargeting.LabelOf(CreatorTargeting.ModeFromDropdownIndex(1)),
                    CreatorTargeting.LabelOf(CreatorTargeting.ModeFromDropdownIndex(2))
                });
                // Setting the value without notify keeps OnTargetingModeChosen from firing during
                // a refresh.
                targetingDropdown.SetValueWithoutNotify(CreatorTargeting.DropdownIndexOf(game.TargetingModeResolved));
                // Skips the rewrite while the field is focused, so text being typed is not
                // replaced.
                if (!valuesInput.isFocused)
                {
                    valuesInput.SetTextWithoutNotify(CreatorTargeting.FormatCommaSeparatedValues(game));
                }
            }
        }

        /// <summary>The creator's targeting mode; another than value and position needs Feature.TargetingModes.</summary>
        private void OnTargetingModeChosen(int index)
        {
            Game game = disp.GameControllerSCR?.MyGameLogic?.CurrentGame;
            TargetingMode mode = CreatorTargeting.ModeFromDropdownIndex(index);
            // Nothing changes when the mode is the same. ValueAndPosition needs no feature, while
            // other modes must pass FeatureGate.TryUse, so a refused choice leaves the game's mode
            // as it was.
            if (game != null && mode != game.TargetingModeResolved
                && (mode == TargetingMode.ValueAndPosition || FeatureGate.TryUse(Feature.TargetingModes)))
            {
                // The targets have the shape of their mode: they are placed again.
                game.tm = mode;
                game.t = Array.Empty<int[]>();
            }
            // Render runs in every case, including when the choice was refused or there is no
            // game.
            disp.GameControllerSCR?.MyGameLogic?.Render();
        }

        private void OnTargetValuesEdited(string text)
        {
            GameLogic logic = disp.GameControllerSCR?.MyGameLogic;
            // Edits are ignored unless the current game targets by value only.
            if (logic != null && logic.CurrentGame.TargetingModeResolved == TargetingMode.ValueOnly)
            {
                int[] values = CreatorTargeting.ParseCommaSeparatedValues(text, logic.CurrentGame.Representation);
                // Without the MultipleTargets feature, only the first value is kept, so "3,5,7"
                // becomes [3].
                if (values.Length > 1 && !FeatureGate.TryUse(Feature.MultipleTargets))
                {
                    Array.Resize(ref values, 1);
                }
                // The parsed values replace all of the game's targets, and Render then redraws
                // them.
                logic.CurrentGame.t = CreatorTargeting.ToValueOnlyTargets(values);
                logic.Render();
            }
        }
    }
}
