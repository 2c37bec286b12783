/*
 * Runs a name form as a startup overlay. BuildContent creates the widgets, RunUntilRegistered
 * keeps them on screen, and Submit validates the name before starting RegisterRoutine on the flow
 * controller. The status line is kept as a localization key plus a detail rather than as text, so
 * RefreshLocalizedLabels can redraw it in another language; ShowStatus stores both and redraws
 * every label. The busy flag covers one register request: it blocks a second submit and keeps the
 * overlay up while the request is pending.
 */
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
    public class AnonymousNameOverlayPresenter : StartupOverlayPresenter
    {
        private readonly StartupFlowController flow;
        private TextMeshProUGUI bodyLabel;
        private TextMeshProUGUI hintLabel;
        private TextMeshProUGUI statusLabel;
        private TMP_InputField nameField;
        private Button confirmButton;
        /// <summary>
        /// Null or empty means no status line; otherwise the key is formatted with its "detail"
        /// argument taken from statusDetail, and a null detail becomes an empty string.
        /// </summary>
        private string statusKey;
        private string statusDetail;
        private bool busy;

        public AnonymousNameOverlayPresenter(RectTransform parent, DispatcherScript disp, StartupFlowController flow)
            : base(parent, disp, "AnonymousName")
        {
            this.flow = flow;
        }

        protected override Selectable BuildContent(RectTransform content, DialogLayoutMetrics metrics)
        {
            bodyLabel = ArConUgUiDialogScaffold.CreateLabel(content, "Body", metrics);
            ArConUgUiStyles.SetWordWrapping(bodyLabel, true);
            nameField = ArConUgUiDialogScaffold.CreateTextFieldRow(content, "ShortName", metrics, inputScope);
            nameField.characterLimit = AnonymousUserService.ShortNameMaxLength;
            // Pressing Enter in the field takes the same path as the Confirm button.
            nameField.onSubmit.AddListener(_ => Submit());
            hintLabel = ArConUgUiDialogScaffold.CreateDimLabel(content, "Hint", "", metrics);
            statusLabel = ArConUgUiDialogScaffold.CreateLabel(
                content, "Status", metrics, FontStyles.Italic, TextAlignmentOptions.Center);
            ArConUgUiStyles.SetWordWrapping(statusLabel, true);
            confirmButton = ArConUgUiDialogScaffold.CreateActionButton(content, "Confirm", Submit, metrics, inputScope);
            return nameField;
        }

        public override void RefreshLocalizedLabels()
        {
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
            // Pre-fills the name stored so far and clears the status key, so the next label
            // refresh shows no leftover error.
            nameField.text = AnonymousUserService.ShortName;
            statusKey = null;
            // The form stays while registration is needed and either a request is running or the
            // server is online. When the server goes offline while idle, the form closes so the
            // caller can show the online wall. When it goes offline during a request, the form
            // stays until the request ends.
            return ShowWhile(() => AnonymousUserService.NeedsRegistration() && (busy || GServerConnectivityService.IsOnline));
        }

        private void Submit()
        {
            // Ignores presses while a request runs, so a double tap can't send two registrations.
            if (busy)
            {
                return;
            }
            string shortName = nameField.text;
            string errorKey;
            if (!AnonymousUserService.TryValidateShortName(shortName, out errorKey))
            {
                // An invalid name only shows the validator's error key, and no request is sent.
                ShowStatus(errorKey);
                return;
            }
            // The routine runs on the flow controller's coroutines.
            flow.StartCoroutine(RegisterRoutine(shortName));
        }

        private IEnumerator RegisterRoutine(string shortName)
        {
            busy = true;
            ShowStatus("auth.status_working");
            ApiResult result = null;
            ApiAnonymousUserResponse profile = null;
            // The callback only stores its arguments; they are read after the request's yield
            // returns.
            yield return AnonymousUserApi.Register(AnonymousUserService.EnsureInstallationId(), shortName, (r, p) =>
            {
                result = r;
                profile = p;
            });
            // A missing result, a failed result and a missing profile all count as failure; the
            // error detail may be null and then shows as empty.
            if (result == null || !result.Success || profile == null)
            {
                ShowStatus("anonymous_name.error_failed", result?.ErrorDetail);
            }
            else
            {
                // Stores the server's short and long names, then refreshes the upper menu's level
                // info if that menu exists.
                AnonymousUserService.ApplyRegistration(profile.short_name, profile.long_name);
                disp.UpperMenuControllerSCR?.RefreshLevelInfo();
            }
            // Cleared after either outcome, so a failed attempt can be retried and the show
            // condition is evaluated without the pending request.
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
