/*
 * Builds the About panel once under a given parent and then shows or hides it. EnsureBuilt must
 * run before Show, Hide or RefreshLocalizedLabels, because those use the panel, input scope and
 * labels it stores. Show refills every text, makes the panel visible and then activates the input
 * scope. Hide deactivates the scope before it hides the panel.
 */
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The About window: the game's name, the build's version and stamp (<see cref="BuildInfo"/>) and the licence
    /// plan in force. Close or Escape hides it. Opened from the main menu and from the feature-locked dialog.
    /// </summary>
    public class AboutOverlayController : MonoBehaviour
    {
        RectTransform panel;
        ArConDialogInputScope inputScope;
        TextMeshProUGUI titleLabel;
        TextMeshProUGUI versionLabel;
        TextMeshProUGUI planLabel;
        Button closeButton;

        /// <summary>
        /// Creates the canvas, panel, scroll content and widgets, and routes both Close and cancel
        /// to Hide.
        /// </summary>
        public void EnsureBuilt(Transform parent)
        {
            transform.SetParent(parent, false);
            // Above the menus and the feature-locked dialog (320) that opens it.
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 330);
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            panel = ArConUgUiDialogScaffold.CreatePanelRoot(transform, "AboutPanel");
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            inputScope.SetCancelAction(Hide);
            RectTransform content = ArConUgUiDialogScaffold.CreateScrollArea(
                panel, metrics, "AboutScroll", setupInputModule: false, inputScope: inputScope).Content;
            // The title starts empty and gets its text in RefreshLocalizedLabels, while the game
            // name is set only here.
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(content, "Title", "", metrics);
            ArConUgUiDialogScaffold.CreateTitle(content, "GameName", ApplicationSettings.GameDisplayName, metrics);
            versionLabel = ArConUgUiDialogScaffold.CreateLabel(content, "Version", metrics, alignment: TextAlignmentOptions.Center);
            planLabel = ArConUgUiDialogScaffold.CreateLabel(content, "Plan", metrics, alignment: TextAlignmentOptions.Center);
            closeButton = ArConUgUiDialogScaffold.CreateActionButton(content, "Close", Hide, metrics, inputScope);
            // Focus starts on Close, the only button this dialog creates.
            inputScope.SetFirstFocus(closeButton);
            // The panel is built hidden, so the window first appears through Show.
            panel.gameObject.SetActive(false);
        }

        public void Show()
        {
            // Texts are refilled on each Show, so a change of language or licence tier since the
            // last opening is picked up.
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(true);
            inputScope.Activate();
        }

        public void Hide()
        {
            inputScope.Deactivate();
            panel.gameObject.SetActive(false);
        }

        public void RefreshLocalizedLabels()
        {
            titleLabel.text = HexLocalization.Get("menu.about");
            versionLabel.text = HexLocalization.Format("about.version",
                "version", BuildInfo.VersionLabel, "build", BuildInfo.BuildLabel);
            // The tier is read from LicenseService at refresh time.
            planLabel.text = HexLocalization.Format("about.plan",
                "plan", FeatureLockedOverlayPresenter.TierDisplayName(LicenseService.Tier));
            ArConUgUiDialogScaffold.SetButtonLabel(closeButton, HexLocalization.Get("panel.close"));
        }
    }
}
