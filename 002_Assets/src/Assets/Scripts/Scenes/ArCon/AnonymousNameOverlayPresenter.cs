using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Asks a player without an account for a short name and registers it as an anonymous player
    /// (POST /anonymous/register); the server answers with the long name that others see. It gives way when the
    /// server goes offline, so that the caller can show the online wall first.
    /// </summary>
    public class AnonymousNameOverlayPresenter
    {
        private readonly RectTransform parent;
        private readonly DispatcherScript disp;
        private readonly StartupFlowController flow;
        private RectTransform panel;
        private ArConDialogInputScope inputScope;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI bodyLabel;
        private TextMeshProUGUI hintLabel;
        private TextMeshProUGUI statusLabel;
        private TMP_InputField nameField;
        private Button confirmButton;
        private string statusKey;
        private string statusDetail;
        private bool busy;

        public AnonymousNameOverlayPresenter(RectTransform parent, DispatcherScript disp, StartupFlowController flow)
        {
            this.parent = parent;
            this.disp = disp;
            this.flow = flow;
        }

        public void EnsureBuilt()
        {
            if (panel != null)
            {
                return;
            }
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
            panel = ArConUgUiDialogScaffold.CreatePanelRoot(parent, "AnonymousNamePanel");
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            RectTransform content = ArConUgUiDialogScaffold.CreateScrollArea(
                panel, metrics, "AnonymousNameScroll", setupInputModule: false, inputScope: inputScope).Content;
            titleLabel = ArConUgUiDialogScaffold.CreateTitle(content, "Title", "", metrics);
            bodyLabel = ArConUgUiDialogScaffold.CreateLabel(content, "Body", metrics);
            ArConUgUiStyles.SetWordWrapping(bodyLabel, true);
            nameField = ArConUgUiDialogScaffold.CreateTextFieldRow(content, "ShortName", metrics, inputScope);
            nameField.characterLimit = AnonymousUserService.ShortNameMaxLength;
            nameField.onSubmit.AddListener(_ => Submit());
            hintLabel = ArConUgUiDialogScaffold.CreateDimLabel(content, "Hint", "", metrics);
            statusLabel = ArConUgUiDialogScaffold.CreateLabel(
                content, "Status", metrics, FontStyles.Italic, TextAlignmentOptions.Center);
            ArConUgUiStyles.SetWordWrapping(statusLabel, true);
            confirmButton = ArConUgUiDialogScaffold.CreateActionButton(content, "Confirm", Submit, metrics, inputScope);
            inputScope.SetFirstFocus(nameField);
            RefreshLocalizedLabels();
            panel.gameObject.SetActive(false);
        }

        public void RefreshLocalizedLabels()
        {
            if (panel == null)
            {
                return;
            }
            titleLabel.text = HexLocalization.Get("anonymous_name.title");
            bodyLabel.text = HexLocalization.Get("auth.change_name_anon_hint");
            hintLabel.text = HexLocalization.Get("auth.field.short_name_hint");
            ((TextMeshProUGUI)nameField.placeholder).text = HexLocalization.Get("auth.field.short_name");
            statusLabel.text = string.IsNullOrEmpty(statusKey) ? "" : HexLocalization.Format(statusKey, "detail", statusDetail ?? "");
            ArConUgUiDialogScaffold.SetButtonLabel(confirmButton, HexLocalization.Get("anonymous_name.confirm"));
        }

        /// <summary>Shows the name form until the player is registered, or until the server goes offline.</summary>
        public IEnumerator RunUntilRegistered()
        {
            EnsureBuilt();
            nameField.text = AnonymousUserService.ShortName;
            ShowStatus(null);
            panel.gameObject.SetActive(true);
            inputScope.Activate();
            while (AnonymousUserService.NeedsRegistration() && (busy || GServerConnectivityService.IsOnline))
            {
                yield return null;
            }
            inputScope.Deactivate();
            panel.gameObject.SetActive(false);
        }

        private void Submit()
        {
            if (busy)
            {
                return;
            }
            string shortName = nameField.text;
            string errorKey;
            if (!AnonymousUserService.TryValidateShortName(shortName, out errorKey))
            {
                ShowStatus(errorKey);
                return;
            }
            flow.StartCoroutine(RegisterRoutine(shortName));
        }

        private IEnumerator RegisterRoutine(string shortName)
        {
            busy = true;
            ShowStatus("auth.status_working");
            ApiResult result = null;
            ApiAnonymousUserResponse profile = null;
            yield return AnonymousUserApi.Register(AnonymousUserService.EnsureInstallationId(), shortName, (r, p) =>
            {
                result = r;
                profile = p;
            });
            if (result == null || !result.Success || profile == null)
            {
                ShowStatus("anonymous_name.error_failed", result?.ErrorDetail);
            }
            else
            {
                AnonymousUserService.ApplyRegistration(profile.short_name, profile.long_name);
                disp.UpperMenuControllerSCR?.RefreshLevelInfo();
            }
            busy = false;
        }

        private void ShowStatus(string key, string detail = null)
        {
            statusKey = key;
            statusDetail = detail;
            RefreshLocalizedLabels();
        }
    }
}
