using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The first-run language picker: one button per supported language, each named in its own language. The choice
    /// is applied and saved at once, and marked so that the picker does not come again.
    /// </summary>
    public class LanguageSelectionOverlayPresenter
    {
        private readonly RectTransform parent;
        private readonly DispatcherScript disp;
        private readonly List<Button> languageButtons = new List<Button>();
        private RectTransform panel;
        private ArConDialogInputScope inputScope;
        private TextMeshProUGUI titleLabel;
        private bool selected;

        public LanguageSelectionOverlayPresenter(RectTransform parent, DispatcherScript disp)
        {
            this.parent = parent;
            this.disp = disp;
        }

        public void EnsureBuilt()
        {
            if (panel != null)
            {
                return;
            }
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            panel = ArConUgUiDialogScaffold.CreatePanelRoot(parent, "LanguageSelectionPanel");
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            RectTransform content = ArConUgUiDialogScaffold.CreateScrollArea(
                panel, metrics, "LanguageScroll", setupInputModule: false, inputScope: inputScope).Content;
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(content, "Title", "", metrics);
            foreach (string code in GameSettings.SupportedLanguageCodes)
            {
                string chosen = code;
                languageButtons.Add(ArConUgUiDialogScaffold.CreateActionButton(
                    content, "Language_" + code, () => Select(chosen), metrics, inputScope));
            }
            inputScope.SetFirstFocus(languageButtons[0]);
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(false);
        }

        public void RefreshLocalizedLabels()
        {
            if (panel == null)
            {
                return;
            }
            titleLabel.text = HexLocalization.Get("language_selection.title");
            for (int i = 0; i < languageButtons.Count; i++)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(
                    languageButtons[i], HexLocalization.Get("settings.lang." + GameSettings.SupportedLanguageCodes[i]));
            }
        }

        public IEnumerator RunUntilSelected()
        {
            EnsureBuilt();
            selected = false;
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(true);
            inputScope.Activate();
            while (!selected)
            {
                yield return null;
            }
            inputScope.Deactivate();
            panel.gameObject.SetActive(false);
        }

        private void Select(string languageCode)
        {
            disp.ApplyLanguage(languageCode);
            FirstRunLanguageService.MarkSelected();
            selected = true;
        }
    }
}
