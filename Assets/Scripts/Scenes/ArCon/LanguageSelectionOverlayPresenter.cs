/*
 * Shows the first-run language picker and waits for a choice. BuildContent makes one button per
 * entry of GameSettings.SupportedLanguageCodes, and RefreshLocalizedLabels labels them by the same
 * index, so both rely on that list keeping its order. A button's Select applies the language
 * through the dispatcher, then marks the choice with FirstRunLanguageService.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The first-run language picker: one button per supported language, each named in its own language. The choice
    /// is applied and saved at once, and marked so that the picker does not come again.
    /// </summary>
    public class LanguageSelectionOverlayPresenter : StartupOverlayPresenter
    {
        private readonly List<Button> languageButtons = new List<Button>();

        public LanguageSelectionOverlayPresenter(RectTransform parent, DispatcherScript disp)
            : base(parent, disp, "LanguageSelection")
        {
        }

        protected override Selectable BuildContent(RectTransform content, DialogLayoutMetrics metrics)
        {
            foreach (string code in GameSettings.SupportedLanguageCodes)
            {
                // Each button's callback keeps its own code.
                string chosen = code;
                languageButtons.Add(ArConUgUiDialogScaffold.CreateActionButton(
                    content, "Language_" + code, () => Select(chosen), metrics, inputScope));
            }
            // Needs at least one supported language; the first button is returned as the content's
            // Selectable.
            return languageButtons[0];
        }

        public override void RefreshLocalizedLabels()
        {
            titleLabel.text = HexLocalization.Get("language_selection.title");
            for (int i = 0; i < languageButtons.Count; i++)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(
                    languageButtons[i], HexLocalization.Get("settings.lang." + GameSettings.SupportedLanguageCodes[i]));
            }
        }

        public IEnumerator RunUntilSelected()
        {
            // NeedsSelection is handed to ShowWhile as the condition, not called here.
            return ShowWhile(FirstRunLanguageService.NeedsSelection);
        }

        private void Select(string languageCode)
        {
            // The language is applied before the choice is marked.
            disp.ApplyLanguage(languageCode);
            FirstRunLanguageService.MarkSelected();
        }
    }
}
