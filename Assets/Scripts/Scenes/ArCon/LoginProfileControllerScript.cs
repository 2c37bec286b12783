/*
 * Builds an account dialog entirely in code and drives it. The dialog covers login, registration,
 * email verification, password reset, a profile view, name and profile changes, and a yes/no
 * confirm overlay. BuildUiIfNeeded creates every panel once on an overlay canvas. After that,
 * screens switch by activating one form GameObject and calling RefreshView, which reads the active
 * flags and auth state through ResolveVisiblePanel and normalises the rest. Each server action
 * runs as a coroutine guarded by the shared busy flag and reports through ShowStatus, which keeps
 * a localization key plus optional detail so ApplyLocalizedLabels can re-render it later. Init
 * must set the dispatcher before the UI is built, since layout metrics come from its settings, and
 * the player identity captured on enable decides what the return button does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// A MonoBehaviour that owns the generated hierarchy under its own overlay canvas and keeps
    /// references to every form, field and button it creates.
    /// </summary>
    public class LoginProfileControllerScript : MonoBehaviour
    {
        /// <summary>
        /// Name given to the panel root that CreatePanelRoot creates under the canvas; every form,
        /// the return button and the confirm overlay hang below it.
        /// </summary>
        private const string ContentRootName = "VirtualScreenLoginContent";
        private DispatcherScript disp;
        private Canvas canvas;
        private RectTransform contentRoot;
        private RectTransform loginScrollRoot;
        private RectTransform scrollContent;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI statusLabel;
        private GameObject loggedInPanel;
        private Button backToGameButton;
        private GameObject loginForm;
        private GameObject registerForm;
        private GameObject verifyForm;
        private GameObject forgotForm;
        private GameObject changeNamePanel;
        private TMP_InputField loginField;
        private TMP_InputField loginPasswordField;
        private Toggle stayLoggedInToggle;
        private TMP_InputField registerUsernameField;
        private TMP_InputField registerEmailField;
        private TMP_InputField registerPasswordField;
        private TMP_InputField registerConfirmPasswordField;
        private Toggle importLocalToggle;
        private Toggle ageConfirmToggle;
        private TMP_InputField verifyTokenField;
        private TMP_InputField resendEmailField;
        private TMP_InputField forgotEmailField;
        private TMP_InputField changeNameShortField;
        private TMP_InputField changeNameUsernameField;
        private TMP_InputField changeNameEmailField;
        private TMP_InputField changeCurrentPasswordField;
        private TMP_InputField changeNewPasswordField;
        private TMP_InputField changeConfirmPasswordField;
        private TextMeshProUGUI profileUsernameLabel;
        private TextMeshProUGUI profileEmailLabel;
        private TextMeshProUGUI profilePendingEmailLabel;
        private TextMeshProUGUI changeNameAnonHintLabel;
        private TextMeshProUGUI changeNameLongNameLabel;
        private GameObject changeNameAnonSection;
        private GameObject changeNameRegisteredSection;
        /// <summary>
        /// Set only at the end of BuildUiIfNeeded, so repeated Init, OnEnable and OpenForStartup
        /// calls reuse the existing hierarchy instead of creating a second one.
        /// </summary>
        private bool uiBuilt;
        /// <summary>
        /// True while a request coroutine is in flight. Every click handler returns early while it
        /// is set. Each coroutine exit path clears it, and OnDisable clears it too.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Last screen size that was laid out; Update compares against it so the layout only reruns
        /// when the resolution actually changes.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;
        /// <summary>
        /// Recomputed in ApplyVirtualScreenLayout. Element builders read whatever value is current
        /// at build time, while the layout and label refresh code reads it again on every pass.
        /// </summary>
        private DialogLayoutMetrics dialogMetrics;
        private ArConDialogInputScope inputScope;
        private CredentialAutofillPresenter credentialAutofill;
        /// <summary>
        /// One entry per CreateInputRow call, so ApplyLocalizedLabels can re-translate labels,
        /// hints and placeholders after a language change.
        /// </summary>
        private readonly List<LocalizedInput> localizedInputs = new List<LocalizedInput>();
        /// <summary>
        /// CreateButton appends here; BuildUiIfNeeded picks specific buttons by reading the last
        /// element right after each call, so the order of creation matters.
        /// </summary>
        private readonly List<LocalizedButton> localizedButtons = new List<LocalizedButton>();
        /// <summary>
        /// Password headers in creation order; ApplyLocalizedLabels and ApplyVirtualScreenLayout
        /// walk this list to resize and relabel each show/hide toggle.
        /// </summary>
        private readonly List<PasswordVisibilityControl> passwordVisibilityControls = new List<PasswordVisibilityControl>();
        private TextMeshProUGUI importLocalToggleLabel;
        private TextMeshProUGUI ageConfirmToggleLabel;
        private TextMeshProUGUI stayLoggedInToggleLabel;
        private Button loginButton;
        private Button registerButton;
        private Button verifyButton;
        private Button resendButton;
        private Button logoutButton;
        private Button deleteAccountButton;
        private Button changeNameFromLoginButton;
        private Button changeNameFromProfileButton;
        private Button changeNameSubmitButton;
        private Button forgotPasswordButton;
        private GameObject confirmOverlay;
        private TextMeshProUGUI confirmLabel;
        private ArConDialogInputScope confirmInputScope;
        private Button confirmNoButton;
        private Button confirmYesButton;
        /// <summary>
        /// Callback for the confirm dialog's Yes button. It is set by ShowConfirmDialog and cleared
        /// whenever the dialog hides, so a stale action never runs later.
        /// </summary>
        private Action pendingConfirmAction;

        /// <summary>
        /// Localization key of the current status line; null or empty renders an empty label.
        /// </summary>
        private string currentStatusKey;
        /// <summary>
        /// Null means the key is rendered plainly. Any non-null value, including an empty string,
        /// is fed to the key's "detail" placeholder.
        /// </summary>
        private string currentStatusDetail;
        /// <summary>
        /// Startup-mode callbacks. Exactly one of them fires, and both are cleared before it is
        /// invoked.
        /// </summary>
        private Action onStartupLoginSuccess;
        private Action onStartupCancel;
        /// <summary>
        /// True only between OpenForStartup and the first successful login or cancel. It changes
        /// the return button's label and behaviour.
        /// </summary>
        private bool isStartupMode;
        /// <summary>
        /// Identity key captured in OnEnable. BackToGame and the return label compare it with the
        /// current identity to detect a player switch.
        /// </summary>
        private string identityAtOpen;
        /// <summary>
        /// Identity for which a full awards reload was last started; it lets repeat calls for the
        /// same player only redraw.
        /// </summary>
        private string awardsRefreshIdentity;

        public bool IsStartupMode => isStartupMode;

        /// <summary>
        /// Links one password input to its header label, its show/hide button label and the
        /// header's LayoutElement. Input is filled in only after CreateInputRow has created the
        /// field, which is why the click handler checks it for null.
        /// </summary>
        private sealed class PasswordVisibilityControl
        {
            public TMP_InputField Input;
            public TextMeshProUGUI FieldLabel;
            public TextMeshProUGUI ToggleLabel;
            public LayoutElement HeaderLayout;
            public bool IsVisible;
        }

        /// <summary>
        /// Stores the dispatcher first, because BuildUiIfNeeded reads its user settings to compute
        /// the dialog metrics.
        /// </summary>
        public void Init(DispatcherScript disp)
        {
            this.disp = disp;
            BuildUiIfNeeded();
        }

        /// <summary>
        /// Re-evaluates which auth buttons are clickable when server connectivity flips.
        /// </summary>
        public void OnConnectivityChanged() { RefreshAuthAvailability(); }

        /// <summary>
        /// Opens the dialog as a gate before play. Enabling the GameObject fires OnEnable only if
        /// it was inactive, so the form reset and relabel calls are repeated here to cover an
        /// already-active dialog.
        /// </summary>
        public void OpenForStartup(Action onLoginSuccess, Action onCancel)
        {
            isStartupMode = true;
            onStartupLoginSuccess = onLoginSuccess;
            onStartupCancel = onCancel;
            BuildUiIfNeeded();
            // Raises the canvas above its usual order while in startup mode; OnDisable puts it
            // back to 100, the order EnsureOverlayCanvas is given at build time.
            if (canvas != null) { canvas.overrideSorting = true; canvas.sortingOrder = 250; }
            gameObject.SetActive(true);
            ClearLoginFormFields();
            ShowLoginForm();
            ApplyLocalizedLabels();
            ApplyVirtualScreenLayout();
        }

        /// <summary>
        /// Runs on every activation. Identity is captured before anything else, so later login or
        /// logout inside the dialog can be compared with who opened it.
        /// </summary>
        public void OnEnable()
        {
            disp?.GameAudioSCR?.StopSfx();
            CaptureOpenedIdentity();
            BuildUiIfNeeded();
            // When logged in, every form is hidden so RefreshView resolves to the profile panel.
            // ResolveVisiblePanel would otherwise keep an open verify, forgot or change-name form
            // in front.
            if (AuthSession.Instance.IsLoggedIn)
            {
                if (loginForm != null) loginForm.SetActive(false);
                if (registerForm != null) registerForm.SetActive(false);
                if (verifyForm != null) verifyForm.SetActive(false);
                if (forgotForm != null) forgotForm.SetActive(false);
                if (changeNamePanel != null) changeNamePanel.SetActive(false);
            }
            else
            {
                ClearLoginFormFields();
                ShowLoginForm();
            }

            ApplyLocalizedLabels();
            RefreshView();
            ApplyVirtualScreenLayout();
            // Hands keyboard and controller focus to this dialog's input scope; OnDisable
            // deactivates it again.
            inputScope?.Activate();
        }

        private void OnDisable()
        {
            // Deactivation stops this screen's request coroutines before they clear busy.
            busy = false;
            // Closing the confirm overlay here also drops its pending action, so a dialog left
            // open across deactivation cannot act when shown again.
            HideConfirmDialog();
            inputScope?.Deactivate();
            if (canvas != null) { canvas.sortingOrder = 100; }
        }

        /// <summary>
        /// Polled every frame. The early return keeps the cost to two integer comparisons unless
        /// the screen size changed.
        /// </summary>
        private void Update()
        {
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
                return;
            ApplyVirtualScreenLayout();
        }

        /// <summary>
        /// Re-renders every text from localization keys, from the title and status through fields,
        /// toggles and buttons. It ends with RefreshView, so it also re-resolves which panel is
        /// shown.
        /// </summary>
        public void ApplyLocalizedLabels()
        {
            if (titleLabel != null) titleLabel.text = HexLocalization.Get("auth.title");
            RefreshStatusLabel();

            foreach (var entry in localizedInputs)
            {
                string label = HexLocalization.Get(entry.LabelKey);
                if (entry.Label != null) entry.Label.text = label;
                if (entry.Hint != null)
                {
                    // An empty hint key blanks the text and deactivates the hint object, so it
                    // takes no layout space.
                    entry.Hint.text = string.IsNullOrEmpty(entry.HintKey) ? "" : HexLocalization.Get(entry.HintKey);
                    entry.Hint.gameObject.SetActive(!string.IsNullOrEmpty(entry.HintKey));
                }
                if (entry.Input != null)
                {
                    // The placeholder repeats the field's label text, and only when the
                    // placeholder is a TextMeshProUGUI.
                    var placeholder = entry.Input.placeholder as TextMeshProUGUI;
                    if (placeholder != null)
                        placeholder.text = label;
                }
            }

            if (importLocalToggleLabel != null)
                importLocalToggleLabel.text = HexLocalization.Get("auth.import_local");
            if (stayLoggedInToggleLabel != null)
                stayLoggedInToggleLabel.text = HexLocalization.Get("auth.stay_logged_in");
            if (ageConfirmToggleLabel != null)
                ageConfirmToggleLabel.text = HexLocalization.Get("auth.confirm_age_16");
            if (changeNameAnonHintLabel != null)
                changeNameAnonHintLabel.text = HexLocalization.Get("auth.change_name_anon_hint");
            RefreshChangeNameLongNameLabel();
            foreach (var control in passwordVisibilityControls)
                RefreshPasswordVisibilityLabel(control);

            foreach (var entry in localizedButtons)
            {
                // The return button is also in this list because CreateButton created it, but its
                // label depends on mode and identity, so it is skipped here and set by
                // RefreshReturnButtonLabel.
                if (entry.Button == null || entry.Button == backToGameButton) continue;
                SetButtonLabel(entry.Button, HexLocalization.Get(entry.LabelKey));
            }

            RefreshReturnButtonLabel();

            if (confirmNoButton != null)
                SetButtonLabel(confirmNoButton, HexLocalization.Get("panel.no"));
            if (confirmYesButton != null)
                SetButtonLabel(confirmYesButton, HexLocalization.Get("panel.yes"));

            RefreshView();
        }

        /// <summary>
        /// Writes into the first TextMeshProUGUI found under the button; it does nothing on a null
        /// button or one without such a label.
        /// </summary>
        private static void SetButtonLabel(Button button, string text)
        {
            if (button == null)
                return;
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
                label.text = text;
        }

        /// <summary>
        /// In startup mode, the cancel callback is copied and both callbacks are cleared before
        /// deactivation and invocation. A callback that reopens the dialog through OpenForStartup
        /// therefore keeps its freshly set callbacks.
        /// </summary>
        public void BackToGame()
        {
            if (isStartupMode)
            {
                isStartupMode = false;
                Action cancel = onStartupCancel;
                onStartupCancel = null;
                onStartupLoginSuccess = null;
                gameObject.SetActive(false);
                cancel?.Invoke();
                return;
            }

            if (disp == null)
                return;

            // A different player than the one who opened the dialog starts a new game through the
            // menu controller. Without a menu controller, control falls through to simply showing
            // the game.
            if (AccountReturnStartsNewGame(identityAtOpen, CurrentPlayerIdentity()))
            {
                RefreshAwardsForCurrentPlayer();
                if (disp.MenuControllerSCR != null)
                {
                    disp.MenuControllerSCR.NewGame(false);
                    return;
                }
            }
            // Plain return: the game view is shown and the account, menu and settings views are
            // hidden.
            disp.GameControllerGO.SetActive(true);
            disp.LoginProfileControllerGO.SetActive(false);
            disp.MenuControllerGO.SetActive(false);
            disp.SettingsControllerGO.SetActive(false);
        }

        /// <summary>
        /// Builds a comparable identity string. For example, logged in with id 42 gives "user:42",
        /// logged in with id 0 gives "user:pending", anonymous with installation id "abc" gives
        /// "anon:abc", anonymous without an id gives "anon:active", and otherwise the result is
        /// "guest".
        /// </summary>
        public static string PlayerIdentityKey(
            bool loggedIn,
            int userId,
            bool anonymousActive,
            string installationId)
        {
            if (loggedIn && userId > 0)
                return "user:" + userId;
            if (loggedIn)
                return "user:pending";
            if (anonymousActive && !string.IsNullOrEmpty(installationId))
                return "anon:" + installationId;
            if (anonymousActive)
                return "anon:active";
            return "guest";
        }

        public static string CurrentPlayerIdentity()
        {
            // Null-tolerant reads, so a missing session or user yields loggedIn false or userId 0
            // rather than throwing.
            bool loggedIn = AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn;
            int userId = AuthSession.Instance?.CurrentUser?.id ?? 0;
            return PlayerIdentityKey(
                loggedIn,
                userId,
                AnonymousUserService.IsAnonymousActive(),
                AnonymousUserService.InstallationId);
        }

        /// <summary>
        /// Empty values on either side give false, so an identity that was never captured never
        /// forces a new game. For example, "guest" against "user:42" gives true, and "user:42"
        /// against "user:42" gives false.
        /// </summary>
        public static bool AccountReturnStartsNewGame(string openedAs, string now)
        {
            return !string.IsNullOrEmpty(openedAs)
                && !string.IsNullOrEmpty(now)
                && !string.Equals(openedAs, now, StringComparison.Ordinal);
        }

        /// <summary>
        /// Startup mode always shows the cancel label; otherwise "menu.new_game" when the player
        /// changed and "auth.back" when not.
        /// </summary>
        public static string AccountReturnLabelKey(bool startupMode, bool startsNewGame)
        {
            if (startupMode) return "agreement.cancel";
            return startsNewGame ? "menu.new_game" : "auth.back";
        }

        private void CaptureOpenedIdentity()
        {
            identityAtOpen = CurrentPlayerIdentity();
        }

        private void RefreshReturnButtonLabel()
        {
            if (backToGameButton == null) return;
            // Recomputed on every refresh, because login, logout and registration inside the
            // dialog change the current identity.
            string key = AccountReturnLabelKey(isStartupMode, AccountReturnStartsNewGame(
                identityAtOpen, CurrentPlayerIdentity()));
            SetButtonLabel(backToGameButton, HexLocalization.Get(key));
        }

        /// <summary>
        /// The first call for a new identity records it and starts a full player-change refresh of
        /// the awards bar. Later calls for the same identity, for example login followed by
        /// returning to the game, only redraw the existing bar.
        /// </summary>
        private void RefreshAwardsForCurrentPlayer()
        {
            if (disp == null) return;
            string identity = CurrentPlayerIdentity();
            if (awardsRefreshIdentity == identity)
            {
                AwardsBarController.EnsureOn(disp)?.RefreshDisplay();
                return;
            }
            awardsRefreshIdentity = identity;
            AwardsBarController.BeginPlayerChangeRefresh(disp);
        }

        /// <summary>
        /// Picks one panel by fixed priority: change name, then verify, then forgot, then profile
        /// if logged in, then register, then login. For example, logged in with verify open gives
        /// "verify", and logged in with register open gives "profile".
        /// </summary>
        public static string ResolveVisiblePanel(
            bool loggedIn,
            bool changeNameOpen,
            bool verifyOpen,
            bool registerOpen,
            bool forgotOpen = false)
        {
            if (changeNameOpen) return "change_name";
            if (verifyOpen) return "verify";
            if (forgotOpen) return "forgot";
            if (loggedIn) return "profile";
            if (registerOpen) return "register";
            return "login";
        }

        private void RefreshView()
        {
            // All active flags are read before any are changed, so the Show*Form helpers only need
            // to activate their form and this call sorts out the rest.
            bool loggedIn = AuthSession.Instance.IsLoggedIn;
            bool changeNameOpen = changeNamePanel != null && changeNamePanel.activeSelf;
            bool verifyOpen = verifyForm != null && verifyForm.activeSelf;
            bool registerOpen = registerForm != null && registerForm.activeSelf;
            bool forgotOpen = forgotForm != null && forgotForm.activeSelf;
            string visiblePanel = ResolveVisiblePanel(loggedIn, changeNameOpen, verifyOpen, registerOpen, forgotOpen);

            // Exactly one of the six panels ends up active, matching the resolved name.
            if (loggedInPanel != null) loggedInPanel.SetActive(visiblePanel == "profile");
            if (loginForm != null) loginForm.SetActive(visiblePanel == "login");
            if (registerForm != null) registerForm.SetActive(visiblePanel == "register");
            if (verifyForm != null) verifyForm.SetActive(visiblePanel == "verify");
            if (forgotForm != null) forgotForm.SetActive(visiblePanel == "forgot");
            if (changeNamePanel != null) changeNamePanel.SetActive(visiblePanel == "change_name");

            // Profile texts are filled only when logged in; the pending-email line is shown only
            // while the user record carries a pending address.
            if (loggedIn && profileUsernameLabel != null)
            {
                ApiUserProfileResponse user = AuthSession.Instance.CurrentUser;
                profileUsernameLabel.text = HexLocalization.Format("auth.profile_username",
                    "username", user?.username ?? "");
                profileEmailLabel.text = HexLocalization.Format("auth.profile_email",
                    "email", user?.email ?? "");
                if (profilePendingEmailLabel != null)
                {
                    bool hasPending = !string.IsNullOrEmpty(user?.pending_email);
                    profilePendingEmailLabel.gameObject.SetActive(hasPending);
                    if (hasPending)
                        profilePendingEmailLabel.text = HexLocalization.Format("auth.pending_email",
                            "email", user.pending_email);
                }
            }

            if (changeNameFromLoginButton != null)
            {
                // The change-name shortcut on the login form appears only while an anonymous
                // player profile is active.
                bool anonymous = visiblePanel == "login" && AnonymousUserService.IsAnonymousActive();
                changeNameFromLoginButton.gameObject.SetActive(anonymous);
            }

            RefreshAuthAvailability();
            RefreshReturnButtonLabel();
            // Availability and layout are refreshed after visibility changes, because inactive
            // panels are skipped by the layout rebuild.
            RebuildAccountLayout();
        }

        /// <summary>
        /// Every server-backed button needs connectivity. Register additionally needs the age
        /// checkbox, whose onValueChanged listener reruns this method.
        /// </summary>
        private void RefreshAuthAvailability()
        {
            bool online = GServerConnectivityService.IsOnline;
            bool ageConfirmed = ageConfirmToggle != null && ageConfirmToggle.isOn;
            SetButtonInteractable(loginButton, online);
            SetButtonInteractable(registerButton, online && ageConfirmed);
            SetButtonInteractable(verifyButton, online);
            SetButtonInteractable(resendButton, online);
            SetButtonInteractable(logoutButton, online);
            SetButtonInteractable(deleteAccountButton, online);
            SetButtonInteractable(changeNameFromLoginButton, online);
            SetButtonInteractable(changeNameFromProfileButton, online);
            SetButtonInteractable(changeNameSubmitButton, online);
            SetButtonInteractable(forgotPasswordButton, online);
        }

        private static void SetButtonInteractable(Button button, bool interactable)
        {
            if (button != null) button.interactable = interactable;
        }

        /// <summary>
        /// Returns true and shows the offline message when there is no connectivity. Coroutines
        /// call it before setting busy, so an offline attempt leaves busy false.
        /// </summary>
        private bool TryBlockAuthWhenOffline()
        {
            if (GServerConnectivityService.IsOnline) return false;
            ShowStatus("auth.error_offline");
            return true;
        }

        /// <summary>
        /// Only the first argument is kept, as text. ShowStatus(key) gives detail null and a plain
        /// lookup; ShowStatus(key, null) or ShowStatus(key, "") gives detail "" and a Format with
        /// "detail".
        /// </summary>
        private void ShowStatus(string key, params object[] args)
        {
            currentStatusKey = key;
            currentStatusDetail = args != null && args.Length > 0 ? args[0]?.ToString() ?? "" : null;
            RefreshStatusLabel();
        }

        private void RefreshStatusLabel()
        {
            if (statusLabel == null)
                return;
            // The status text changes height, so the label is refitted and the scroll content
            // rebuilt after every change.
            if (string.IsNullOrEmpty(currentStatusKey))
            {
                statusLabel.text = "";
            }
            else if (currentStatusDetail != null)
            {
                statusLabel.text = HexLocalization.Format(currentStatusKey, "detail", currentStatusDetail);
            }
            else
            {
                statusLabel.text = HexLocalization.Get(currentStatusKey);
            }

            FitStatusLabel();
            RebuildAccountLayout();
        }

        /// <summary>
        /// Makes a label wrap, centers it and lets it grow; LayoutElement values are changed only
        /// if the label already has one.
        /// </summary>
        private static void ConfigureWrappingStatus(TextMeshProUGUI label)
        {
            if (label == null)
                return;
            ArConUgUiStyles.SetWordWrapping(label, true);
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.Center;
            LayoutElement layout = label.GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.flexibleHeight = 1f;
                layout.preferredHeight = -1f;
                layout.minHeight = 0f;
            }
        }

        /// <summary>
        /// Sizes the status label to its wrapped text. Before the first layout pass the rect width
        /// is below 1, so the scroll content width minus both paddings is used instead; for
        /// example, 800 minus 2×40 gives 720.
        /// </summary>
        private void FitStatusLabel()
        {
            if (statusLabel == null)
                return;
            RectTransform rect = statusLabel.rectTransform;
            float width = rect.rect.width;
            if (width < 1f && scrollContent != null)
                width = Mathf.Max(0f, scrollContent.rect.width - dialogMetrics.PanelPaddingHorizontal * 2f);

            float height = 0f;
            // Height stays 0 for empty text, a width still unknown or no font, so an empty status
            // takes no room.
            if (!string.IsNullOrEmpty(statusLabel.text) && width > 1f && statusLabel.font != null)
            {
                Vector2 preferred = statusLabel.GetPreferredValues(statusLabel.text, width, 0f);
                // Preferred height plus 4 px, rounded up; for example, a preferred height of 57.3
                // gives 62.
                height = Mathf.Ceil(preferred.y + 4f);
            }

            LayoutElement layout = statusLabel.GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.minHeight = height;
                layout.preferredHeight = height;
                layout.flexibleHeight = 1f;
            }

            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// Exact server error texts map to specific localized messages. Any other detail, including
        /// an empty one, falls back to the generic register error with the raw detail inserted.
        /// </summary>
        private void ShowRegisterFailure(ApiResult result)
        {
            string detail = result?.ErrorDetail ?? "";
            if (detail == "Password must be at least 8 characters.")
            {
                ShowStatus("auth.error_password_too_short");
                return;
            }
            if (detail == "Username must be at least 3 characters.")
            {
                ShowStatus("auth.error_username_too_short");
                return;
            }
            if (detail == "Username already taken")
            {
                ShowStatus("auth.error_username_taken");
                return;
            }
            ShowStatus("auth.error_register_failed", detail);
        }

        /// <summary>
        /// Clears the login credentials every time, so returning from another form never shows an
        /// earlier password. It assumes the forms exist, meaning BuildUiIfNeeded has run.
        /// </summary>
        private void ShowLoginForm()
        {
            ClearLoginFormFields();
            loginForm.SetActive(true);
            registerForm.SetActive(false);
            verifyForm.SetActive(false);
            if (forgotForm != null) forgotForm.SetActive(false);
            if (changeNamePanel != null) changeNamePanel.SetActive(false);
            // The relabel ends in RefreshView, which also hides the profile panel when not logged
            // in.
            ApplyLocalizedLabels();
        }

        /// <summary>
        /// SetTextWithoutNotify empties the field without raising onValueChanged. The
        /// stay-logged-in box resets to unchecked.
        /// </summary>
        private void ClearLoginFormFields()
        {
            if (loginField != null)
                loginField.SetTextWithoutNotify("");
            ResetPasswordField(loginPasswordField);
            if (stayLoggedInToggle != null)
                stayLoggedInToggle.isOn = false;
        }

        /// <summary>
        /// Returns a password field to the masked state. The matching show/hide control is marked
        /// hidden and relabelled, the content type is set back to Password before the text is
        /// cleared, the label is redrawn, and the autofill presenter is told the field is no longer
        /// revealed.
        /// </summary>
        private void ResetPasswordField(TMP_InputField input)
        {
            if (input == null)
                return;
            foreach (PasswordVisibilityControl control in passwordVisibilityControls)
            {
                if (control.Input != input) continue;
                control.IsVisible = false;
                RefreshPasswordVisibilityLabel(control);
                break;
            }
            input.contentType = TMP_InputField.ContentType.Password;
            input.SetTextWithoutNotify("");
            input.ForceLabelUpdate();
            credentialAutofill?.SetPasswordRevealed(input, false);
        }

        /// <summary>
        /// Both checkboxes reset on each visit, so age confirmation must be given again. The
        /// following availability check then disables the register button until the box is ticked.
        /// </summary>
        private void ShowRegisterForm()
        {
            loginForm.SetActive(false);
            registerForm.SetActive(true);
            verifyForm.SetActive(false);
            if (forgotForm != null) forgotForm.SetActive(false);
            if (changeNamePanel != null) changeNamePanel.SetActive(false);
            if (ageConfirmToggle != null)
                ageConfirmToggle.isOn = false;
            if (importLocalToggle != null)
                importLocalToggle.isOn = false;
            RefreshAuthAvailability();
        }

        /// <summary>
        /// Also hides the profile panel, since this form is reached while logged in when an email
        /// change is pending.
        /// </summary>
        private void ShowVerifyForm()
        {
            loginForm.SetActive(false);
            registerForm.SetActive(false);
            verifyForm.SetActive(true);
            if (forgotForm != null) forgotForm.SetActive(false);
            if (changeNamePanel != null) changeNamePanel.SetActive(false);
            if (loggedInPanel != null) loggedInPanel.SetActive(false);
        }

        private void ShowForgotForm()
        {
            loginForm.SetActive(false);
            registerForm.SetActive(false);
            verifyForm.SetActive(false);
            if (forgotForm != null) forgotForm.SetActive(true);
            if (changeNamePanel != null) changeNamePanel.SetActive(false);
            if (loggedInPanel != null) loggedInPanel.SetActive(false);
            if (forgotEmailField != null)
            {
                string loginValue = loginField != null ? loginField.text.Trim() : "";
                forgotEmailField.SetTextWithoutNotify(loginValue.Contains("@") ? loginValue : "");
            }
            inputScope?.SetFirstFocus(forgotEmailField);
            RefreshAuthAvailability();
        }

        private void BackFromForgotForm() { ShowLoginForm(); }

        /// <summary>
        /// When logged in, closing the verify form lets RefreshView fall back to the profile panel;
        /// otherwise the login form is shown.
        /// </summary>
        private void BackFromVerifyForm()
        {
            if (AuthSession.Instance.IsLoggedIn)
            {
                if (verifyForm != null)
                    verifyForm.SetActive(false);
                RefreshView();
                return;
            }
            ShowLoginForm();
        }

        /// <summary>
        /// A no-op unless a registered user is logged in or an anonymous profile is active. The
        /// anonymous section edits only the short name, and the registered section edits username,
        /// email and optionally the password.
        /// </summary>
        private void ShowChangeNameForm()
        {
            bool loggedIn = AuthSession.Instance.IsLoggedIn;
            if (!loggedIn && !AnonymousUserService.IsAnonymousActive())
                return;

            loginForm.SetActive(false);
            registerForm.SetActive(false);
            verifyForm.SetActive(false);
            if (forgotForm != null) forgotForm.SetActive(false);
            if (loggedInPanel != null) loggedInPanel.SetActive(false);
            changeNamePanel.SetActive(true);

            bool anon = !loggedIn;
            if (changeNameAnonSection != null) changeNameAnonSection.SetActive(anon);
            if (changeNameRegisteredSection != null) changeNameRegisteredSection.SetActive(!anon);

            if (anon)
            {
                if (changeNameShortField != null)
                    changeNameShortField.SetTextWithoutNotify(AnonymousUserService.ShortName ?? "");
                RefreshChangeNameLongNameLabel();
                inputScope?.SetFirstFocus(changeNameShortField);
            }
            else
            {
                ApiUserProfileResponse user = AuthSession.Instance.CurrentUser;
                if (changeNameUsernameField != null)
                    changeNameUsernameField.SetTextWithoutNotify(user?.username ?? "");
                if (changeNameEmailField != null)
                    changeNameEmailField.SetTextWithoutNotify(user?.email ?? "");
                // Password fields are emptied each time the form opens, so no earlier entry
                // carries over.
                ResetPasswordField(changeCurrentPasswordField);
                ResetPasswordField(changeNewPasswordField);
                ResetPasswordField(changeConfirmPasswordField);
                inputScope?.SetFirstFocus(changeNameUsernameField);
            }

            RefreshAuthAvailability();
        }

        /// <summary>
        /// Shows the server-assigned long name only when one is stored; otherwise the line is
        /// blank.
        /// </summary>
        private void RefreshChangeNameLongNameLabel()
        {
            if (changeNameLongNameLabel == null)
                return;
            string longName = AnonymousUserService.LongName;
            changeNameLongNameLabel.text = string.IsNullOrEmpty(longName)
                ? ""
                : HexLocalization.Format("auth.change_name_long", "long_name", longName);
        }

        /// <summary>
        /// Same return rule as the verify form: profile when logged in, login form otherwise.
        /// </summary>
        private void BackFromChangeNameForm()
        {
            if (AuthSession.Instance.IsLoggedIn)
            {
                if (changeNamePanel != null)
                    changeNamePanel.SetActive(false);
                RefreshView();
                return;
            }
            ShowLoginForm();
        }

        private void OnChangeNameClicked()
        {
            ShowChangeNameForm();
        }

        /// <summary>
        /// Chooses the coroutine from the login state at click time. The coroutines themselves set
        /// busy only after local validation passes.
        /// </summary>
        private void OnChangeNameSubmitClicked()
        {
            if (busy) return;
            if (AuthSession.Instance.IsLoggedIn)
                StartCoroutine(ChangeRegisteredProfileCoroutine());
            else
                StartCoroutine(ChangeAnonymousNameCoroutine());
        }

        /// <summary>
        /// Validates the short name locally before busy is set, then registers it for this
        /// installation and applies the server's short and long name. EnsureInstallationId is
        /// called so a first-time player gets an id before the request.
        /// </summary>
        private IEnumerator ChangeAnonymousNameCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            string shortName = changeNameShortField != null ? changeNameShortField.text : "";
            string shortError;
            if (!AnonymousUserService.TryValidateShortName(shortName, out shortError))
            {
                // The validator's error output is shown directly as the status key.
                ShowStatus(shortError);
                yield break;
            }

            busy = true;
            ShowStatus("auth.status_working");
            string installationId = AnonymousUserService.EnsureInstallationId();
            ApiResult result = null;
            ApiAnonymousUserResponse profile = null;
            // The API reports through a callback, which the lambda copies into locals that are
            // read after the yield.
            yield return AnonymousUserApi.Register(installationId, shortName, (r, p) => { result = r; profile = p; });
            if (result == null || !result.Success || profile == null)
            {
                ShowStatus("auth.error_change_name_failed", result?.ErrorDetail ?? "");
                busy = false;
                yield break;
            }

            // Stores the server-returned names rather than the typed text, so any normalisation
            // the server applies is what gets shown.
            AnonymousUserService.ApplyRegistration(profile.short_name, profile.long_name);
            RefreshChangeNameLongNameLabel();
            disp?.UpperMenuControllerSCR?.RefreshLevelInfo();
            ShowStatus("auth.status_name_changed", profile.long_name);
            busy = false;
        }

        /// <summary>
        /// Validates locally, then runs the password change and the profile update in that order.
        /// The password step's result is stored and its fields are cleared before the profile PATCH
        /// is sent, so a later PATCH failure leaves the password change in place.
        /// </summary>
        private IEnumerator ChangeRegisteredProfileCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            string username = changeNameUsernameField != null ? changeNameUsernameField.text.Trim() : "";
            string email = changeNameEmailField != null ? changeNameEmailField.text.Trim() : "";
            string currentPassword = changeCurrentPasswordField != null ? changeCurrentPasswordField.text : "";
            string newPassword = changeNewPasswordField != null ? changeNewPasswordField.text : "";
            string confirmPassword = changeConfirmPasswordField != null ? changeConfirmPasswordField.text : "";
            // A password change counts as requested only when the new or the confirm field has
            // text; filling only the current password does not trigger it.
            bool passwordChange = ProfilePasswordChangeRequested(newPassword, confirmPassword);

            // Usernames must be at least three characters; for example, "ab" is rejected before
            // any request.
            if (username.Length < 3)
            {
                ShowStatus("auth.error_username_too_short");
                yield break;
            }
            // An empty email gets the generic change error with an empty detail.
            if (string.IsNullOrEmpty(email))
            {
                ShowStatus("auth.error_change_name_failed", "");
                yield break;
            }
            if (passwordChange)
            {
                if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword)
                    || string.IsNullOrEmpty(confirmPassword))
                {
                    ShowStatus("auth.error_password_fields_incomplete");
                    yield break;
                }
                if (newPassword != confirmPassword)
                {
                    ShowStatus("auth.error_password_mismatch");
                    yield break;
                }
                // At least eight characters: "abc12345" passes and "abc1234" is rejected.
                if (newPassword.Length < 8)
                {
                    ShowStatus("auth.error_password_too_short");
                    yield break;
                }
            }

            busy = true;
            ShowStatus("auth.status_working");

            // The previous values are captured before any request. They are used to detect a
            // password-only change and to update the remembered login.
            string previousUsername = AuthSession.Instance.CurrentUser?.username ?? "";
            string previousEmail = AuthSession.Instance.CurrentUser?.email ?? "";
            if (passwordChange)
            {
                ApiChangePasswordRequest passwordRequest = new ApiChangePasswordRequest
                {
                    current_password = currentPassword,
                    new_password = newPassword
                };
                ApiResult passwordResult = null;
                yield return GServerAPIClient.PostJson(
                    "/users/me/password",
                    JsonUtility.ToJson(passwordRequest),
                    r => passwordResult = r);
                if (passwordResult == null || !passwordResult.Success)
                {
                    // Only this exact server detail text maps to the wrong-current-password
                    // message; any other failure shows the generic message with its detail.
                    if (passwordResult != null && passwordResult.ErrorDetail == "Invalid current password")
                        ShowStatus("auth.error_current_password");
                    else
                        ShowStatus("auth.error_password_change_failed", passwordResult?.ErrorDetail ?? "");
                    busy = false;
                    yield break;
                }
                RememberChangedPassword(newPassword);
                ClearChangePasswordFields();
            }

            ApiUpdateProfileRequest request = new ApiUpdateProfileRequest
            {
                username = username,
                email = email
            };
            ApiResult result = null;
            yield return GServerAPIClient.PatchJson("/users/me", JsonUtility.ToJson(request),
                r => result = r);
            if (result == null || !result.Success)
            {
                string detail = result?.ErrorDetail ?? "";
                if (detail == "Username already taken")
                    ShowStatus("auth.error_username_taken");
                else if (detail == "Email already registered")
                    ShowStatus("auth.error_email_taken");
                else
                    ShowStatus("auth.error_change_name_failed", detail);
                busy = false;
                yield break;
            }

            // The PATCH response body is parsed as the updated profile and becomes the session's
            // current user.
            ApiUserProfileResponse profile = JsonUtility.FromJson<ApiUserProfileResponse>(result.Body);
            AuthSession.Instance.SetCurrentUser(profile);
            disp?.UpperMenuControllerSCR?.RefreshLevelInfo();
            // The new password, if any, is passed along so a remembered username and password stay
            // in step after a rename.
            RememberChangedUsername(previousUsername, profile.username, newPassword);

            // A pending email means the server wants confirmation. The resend field is prefilled
            // with the new address and the verify form is opened instead of returning to the
            // profile.
            if (!string.IsNullOrEmpty(profile.pending_email))
            {
                if (resendEmailField != null)
                    resendEmailField.SetTextWithoutNotify(profile.pending_email);
                ShowStatus("auth.status_email_change_pending", profile.pending_email);
                ShowVerifyForm();
            }
            else
            {
                // Password-only means a password change with unchanged username and email. For
                // example, changing only the password shows "password updated", while renaming
                // shows "profile updated".
                bool passwordOnly = passwordChange
                    && username == previousUsername
                    && (profile.email ?? "") == previousEmail;
                ShowStatus(passwordOnly ? "auth.status_password_updated" : "auth.status_profile_updated");
                if (changeNamePanel != null) changeNamePanel.SetActive(false);
                RefreshView();
            }
            busy = false;
        }

        /// <summary>
        /// True when either new-password field has text; for example, ("", "x") is true and ("",
        /// "") is false.
        /// </summary>
        public static bool ProfilePasswordChangeRequested(string newPassword, string confirmPassword)
        {
            return !string.IsNullOrEmpty(newPassword) || !string.IsNullOrEmpty(confirmPassword);
        }

        private void ClearChangePasswordFields()
        {
            ResetPasswordField(changeCurrentPasswordField);
            ResetPasswordField(changeNewPasswordField);
            ResetPasswordField(changeConfirmPasswordField);
        }

        /// <summary>
        /// Only updates stored credentials that already exist, keeping the stored login and
        /// replacing the password.
        /// </summary>
        private static void RememberChangedPassword(string newPassword)
        {
            if (!StayLoggedInStorage.TryLoad(out string rememberedLogin, out _))
                return;
            StayLoggedInStorage.Save(rememberedLogin, newPassword);
        }

        /// <summary>
        /// Renames the remembered login only when it equals the old username exactly (ordinal). For
        /// example, stored "alice" renamed to "alice2" is saved as "alice2" with the new password,
        /// or with the stored one when none was changed. A login stored as anything else is left
        /// alone.
        /// </summary>
        private static void RememberChangedUsername(string previousUsername, string newUsername, string newPassword)
        {
            if (string.IsNullOrEmpty(previousUsername) || string.IsNullOrEmpty(newUsername))
                return;
            if (string.Equals(previousUsername, newUsername, StringComparison.Ordinal))
                return;
            if (!StayLoggedInStorage.TryLoad(out string remembered, out string rememberedPassword))
                return;
            if (!string.Equals(remembered, previousUsername, StringComparison.Ordinal))
                return;
            StayLoggedInStorage.Save(newUsername, string.IsNullOrEmpty(newPassword) ? rememberedPassword : newPassword);
        }

        private void OnForgotPasswordClicked()
        {
            if (busy) return;
            StartCoroutine(ForgotPasswordCoroutine());
        }

        /// <summary>
        /// Checks only for a non-empty value containing '@'. The request is sent unauthenticated,
        /// and a success only reports that the mail was sent.
        /// </summary>
        private IEnumerator ForgotPasswordCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            string email = forgotEmailField != null ? forgotEmailField.text.Trim() : "";
            if (string.IsNullOrEmpty(email) || email.IndexOf('@') < 0)
            {
                ShowStatus("auth.error_forgot_failed", "");
                yield break;
            }

            busy = true;
            ShowStatus("auth.status_working");
            ApiForgotPasswordRequest request = new ApiForgotPasswordRequest { email = email };
            ApiResult result = null;
            yield return GServerAPIClient.PostJson("/auth/forgot-password", JsonUtility.ToJson(request),
                r => result = r, authenticate: false);
            if (result == null || !result.Success)
            {
                ShowStatus("auth.error_forgot_failed", result?.ErrorDetail ?? "");
                busy = false;
                yield break;
            }

            ShowStatus("auth.status_forgot_sent");
            busy = false;
        }

        private void OnLoginClicked()
        {
            if (busy) return;
            StartCoroutine(LoginCoroutine());
        }

        /// <summary>
        /// Logs in, then runs the account setup chain in order: store tokens, leave the offline
        /// session, accept the device agreement, load the profile, merge anonymous progress, sync,
        /// refresh the license and show the account agreement. Only after that does it update the
        /// UI and fire the startup callback.
        /// </summary>
        private IEnumerator LoginCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            busy = true;
            ShowStatus("auth.status_working");
            ApiLoginRequest request = new ApiLoginRequest
            {
                login = loginField.text.Trim(),
                password = loginPasswordField.text
            };
            ApiResult result = null;
            yield return GServerAPIClient.PostJson("/auth/login", JsonUtility.ToJson(request),
                r => result = r, authenticate: false);
            if (result == null || !result.Success)
            {
                // A 403 with this exact detail means the account is not yet verified. The typed
                // login text is copied into the resend field and the verify form opens.
                if (result != null && result.StatusCode == 403
                    && result.ErrorDetail == "EMAIL_NOT_VERIFIED")
                {
                    ShowStatus("auth.error_email_not_verified");
                    resendEmailField.text = loginField.text;
                    ShowVerifyForm();
                }
                else
                {
                    ShowStatus("auth.error_login_failed",
                        result?.ErrorDetail ?? "");
                }
                busy = false;
                yield break;
            }

            // Tokens are stored before the later requests, which, unlike the login call, do not
            // pass authenticate: false.
            ApiTokenResponse tokens = JsonUtility.FromJson<ApiTokenResponse>(result.Body);
            ApplyLoginPersistenceChoice(loginField.text.Trim(), loginPasswordField.text,
                tokens.access_token, tokens.refresh_token,
                stayLoggedInToggle != null && stayLoggedInToggle.isOn);
            // Leaves the offline session and records local acceptance of the current device
            // agreement before any account data is fetched.
            AuthSession.Instance.ExitOfflineSession();
            DeviceAgreementService.AcceptLocally(AppConstants.CurrentDeviceAgreementVersion);
            ApiResult profileResult = null;
            yield return GServerAPIClient.Get("/users/me", r => profileResult = r);
            if (profileResult != null && profileResult.Success)
                AuthSession.Instance.SetCurrentUser(
                    JsonUtility.FromJson<ApiUserProfileResponse>(profileResult.Body));

            // Runs after the profile fetch, so anonymous progress is merged into the account that
            // just logged in.
            yield return MergeAnonymousIntoAccountRoutine();

            UserSyncService.OpenForCurrentUser(disp.MyUserConf);
            bool syncOk = false;
            yield return UserSyncService.SyncNowRoutine(disp.MyUserConf, ok => syncOk = ok);
            // A failed sync shows its error but does not stop the login; the "logged in" status is
            // later set only when sync succeeded, so the error stays visible.
            if (!syncOk)
                ShowStatus("auth.error_sync_failed");
            yield return LicenseService.RefreshRoutine();
            yield return disp.ShowAccountAgreementIfNeeded();

            RefreshAwardsForCurrentPlayer();
            ApplyLocalizedLabels();
            RefreshView();
            disp?.UpperMenuControllerSCR?.RefreshLevelInfo();
            if (syncOk) ShowStatus("auth.status_logged_in");
            busy = false;

            // Startup completion mirrors BackToGame: callbacks are cleared before the dialog hides
            // and the success action runs.
            if (isStartupMode)
            {
                isStartupMode = false;
                Action success = onStartupLoginSuccess;
                onStartupLoginSuccess = null;
                onStartupCancel = null;
                gameObject.SetActive(false);
                success?.Invoke();
            }
        }

        /// <summary>
        /// Asks the server to fold this installation's anonymous progress into the account. On
        /// success the local total-score key and the anonymous registration are cleared. A 404 is
        /// ignored quietly, other failures are only logged, and nothing here stops the login.
        /// </summary>
        private IEnumerator MergeAnonymousIntoAccountRoutine()
        {
            string installationId = AnonymousUserService.InstallationId;
            if (string.IsNullOrEmpty(installationId))
                yield break;

            ApiResult mergeResult = null;
            ApiUserPrefsResponse prefs = null;
            yield return AnonymousUserApi.Merge(
                installationId,
                (r, p) => { mergeResult = r; prefs = p; });

            if (mergeResult != null && mergeResult.Success && prefs != null)
            {
                disp.MyUserConf.ClearLocalTotalScoreKey();
                AnonymousUserService.ClearRegistrationAfterMerge();
                yield break;
            }

            if (mergeResult != null && !mergeResult.Success && mergeResult.StatusCode != 404)
            {
                Debug.LogWarning("Anonymous merge failed: " + (mergeResult.ErrorDetail ?? mergeResult.StatusCode.ToString()));
            }
        }

        /// <summary>
        /// After sign-out, registers the installation's short name again so the player continues
        /// anonymously. It does nothing when still logged in, when offline or when no short name is
        /// stored.
        /// </summary>
        private IEnumerator ReRegisterAnonymousAfterLogoutRoutine()
        {
            if (AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn)
                yield break;
            if (!GServerConnectivityService.IsOnline)
                yield break;

            string shortName = AnonymousUserService.ShortName;
            if (string.IsNullOrEmpty(shortName))
                yield break;

            string installationId = AnonymousUserService.EnsureInstallationId();
            ApiResult result = null;
            ApiAnonymousUserResponse profile = null;
            yield return AnonymousUserApi.Register(
                installationId, shortName, (r, p) => { result = r; profile = p; });

            if (result != null && result.Success && profile != null)
            {
                AnonymousUserService.ApplyRegistration(profile.short_name, profile.long_name);
                if (disp?.MyUserConf?.MyGameSettings != null)
                {
                    // Adopts the server's total score, treating any negative value as 0; for
                    // example, -1 becomes 0 and 1500 stays 1500.
                    disp.MyUserConf.MyGameSettings.TotalScore = profile.total_score >= 0
                        ? profile.total_score
                        : 0L;
                    disp.MyUserConf.ClearLocalTotalScoreKey();
                }
            }
        }

        /// <summary>
        /// The age check is repeated here, in addition to the button's interactable state, before
        /// starting the request.
        /// </summary>
        private void OnRegisterClicked()
        {
            if (busy) return;
            if (ageConfirmToggle == null || !ageConfirmToggle.isOn)
                return;
            StartCoroutine(RegisterCoroutine());
        }

        /// <summary>
        /// Here busy is set before the local password checks, and each early exit clears it again.
        /// PendingLocalImport is set from the checkbox before the request and reset if registration
        /// fails.
        /// </summary>
        private IEnumerator RegisterCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            busy = true;
            ShowStatus("auth.status_working");
            if (registerPasswordField.text != registerConfirmPasswordField.text)
            {
                ShowStatus("auth.error_password_mismatch");
                busy = false;
                yield break;
            }
            if (registerPasswordField.text.Length < 8)
            {
                ShowStatus("auth.error_password_too_short");
                busy = false;
                yield break;
            }

            AuthSession.Instance.PendingLocalImport =
                importLocalToggle != null && importLocalToggle.isOn;

            ApiRegisterRequest request = new ApiRegisterRequest
            {
                username = registerUsernameField.text.Trim(),
                email = registerEmailField.text.Trim(),
                password = registerPasswordField.text
            };
            ApiResult result = null;
            yield return GServerAPIClient.PostJson("/auth/register", JsonUtility.ToJson(request),
                r => result = r, authenticate: false);
            if (result == null || !result.Success)
            {
                ShowRegisterFailure(result);
                AuthSession.Instance.PendingLocalImport = false;
                busy = false;
                yield break;
            }

            // The registration email prefills the resend field, so the verify form can resend
            // without retyping.
            resendEmailField.text = registerEmailField.text.Trim();
            ShowVerifyForm();
            ShowStatus("auth.status_register_success");
            busy = false;
        }

        private void OnVerifyClicked()
        {
            if (busy) return;
            StartCoroutine(VerifyCoroutine());
        }

        /// <summary>
        /// Verifies the typed token. When logged in, this confirms an email change, so the profile
        /// is reloaded and the view returns to the profile panel. Otherwise it confirms a new
        /// account and shows the login form.
        /// </summary>
        private IEnumerator VerifyCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            busy = true;
            ShowStatus("auth.status_working");
            ApiVerifyEmailRequest request = new ApiVerifyEmailRequest
            {
                token = verifyTokenField.text.Trim()
            };
            ApiResult result = null;
            yield return GServerAPIClient.PostJson("/auth/verify-email", JsonUtility.ToJson(request),
                r => result = r, authenticate: false);
            if (result == null || !result.Success)
            {
                ShowStatus("auth.error_verify_failed", result?.ErrorDetail ?? "");
                busy = false;
                yield break;
            }

            if (AuthSession.Instance.IsLoggedIn)
            {
                ApiResult profileResult = null;
                yield return GServerAPIClient.Get("/users/me", r => profileResult = r);
                if (profileResult != null && profileResult.Success)
                    AuthSession.Instance.SetCurrentUser(
                        JsonUtility.FromJson<ApiUserProfileResponse>(profileResult.Body));
                if (changeNamePanel != null) changeNamePanel.SetActive(false);
                if (verifyForm != null) verifyForm.SetActive(false);
                RefreshView();
                ShowStatus("auth.status_email_updated");
                disp?.UpperMenuControllerSCR?.RefreshLevelInfo();
            }
            else
            {
                ShowLoginForm();
                // The status is set after ShowLoginForm, whose relabel pass re-renders the status
                // line, so the success message is what remains.
                ShowStatus("auth.status_verify_success");
            }
            busy = false;
        }

        private void OnResendClicked()
        {
            if (busy) return;
            StartCoroutine(ResendCoroutine());
        }

        private IEnumerator ResendCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            busy = true;
            ShowStatus("auth.status_working");
            ApiResendVerificationRequest request = new ApiResendVerificationRequest
            {
                email = resendEmailField.text.Trim()
            };
            ApiResult result = null;
            yield return GServerAPIClient.PostJson("/auth/resend-verification", JsonUtility.ToJson(request),
                r => result = r, authenticate: false);
            // Reports only success or failure; no server detail is shown.
            ShowStatus(result != null && result.Success ? "auth.status_resend_success" : "auth.error_resend_failed");
            busy = false;
        }

        private void OnLogoutClicked()
        {
            if (busy) return;
            StartCoroutine(LogoutWithSyncCheckCoroutine());
        }

        /// <summary>
        /// Tries to sync pending changes first. If some remain, a confirm dialog with the count is
        /// shown before logging out; for example, 3 unsynced items show "count" = 3. Otherwise
        /// logout continues right away.
        /// </summary>
        private IEnumerator LogoutWithSyncCheckCoroutine()
        {
            if (UserSyncService.PendingCount > 0)
            {
                busy = true;
                ShowStatus("auth.status_working");
                yield return UserSyncService.SyncNowRoutine(disp.MyUserConf, null);
                busy = false;
            }

            int pending = UserSyncService.PendingCount;
            if (pending > 0)
            {
                // The Yes action checks busy again, since another request may have started while
                // the dialog was open.
                ShowConfirmDialog(HexLocalization.Format("auth.confirm_logout_unsynced", "count", pending), () =>
                {
                    if (busy) return;
                    StartCoroutine(LogoutCoroutine());
                });
                yield break;
            }

            yield return LogoutCoroutine();
        }

        /// <summary>
        /// Public entry that goes through the same sync check as the logout button.
        /// </summary>
        public void RequestLogout() { OnLogoutClicked(); }

        /// <summary>
        /// Connectivity is checked before asking for confirmation and again in the coroutine, since
        /// it can change while the dialog is open.
        /// </summary>
        private void OnDeleteAccountClicked()
        {
            if (busy) return;
            if (TryBlockAuthWhenOffline()) return;
            ShowConfirmDialog(HexLocalization.Get("auth.confirm_delete_account"), () =>
            {
                if (busy) return;
                StartCoroutine(DeleteAccountCoroutine());
            });
        }

        private IEnumerator DeleteAccountCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            busy = true;
            ShowStatus("auth.status_working");
            ApiResult result = null;
            yield return GServerAPIClient.Delete("/users/me", r => result = r);
            if (result == null || !result.Success)
            {
                ShowStatus("auth.error_delete_failed", result?.ErrorDetail ?? "");
                busy = false;
                yield break;
            }

            // The sync session is closed before the local sign-out clears the auth state.
            UserSyncService.CloseSession(true);
            yield return FinishLocalSignOutRoutine("auth.status_account_deleted");
        }

        /// <summary>
        /// Sends the refresh token to the server only when one exists. The result is ignored, so
        /// the local sign-out continues whether or not the server call succeeded.
        /// </summary>
        private IEnumerator LogoutCoroutine()
        {
            if (TryBlockAuthWhenOffline()) yield break;
            busy = true;

            if (!string.IsNullOrEmpty(AuthSession.Instance.RefreshToken))
            {
                ApiLogoutRequest request = new ApiLogoutRequest
                {
                    refresh_token = AuthSession.Instance.RefreshToken
                };
                yield return GServerAPIClient.PostJson("/auth/logout", JsonUtility.ToJson(request),
                    _ => { }, authenticate: false);
            }

            UserSyncService.CloseSession(true);
            yield return FinishLocalSignOutRoutine("auth.status_logged_out");
        }

        /// <summary>Called when another device takes over the same session — drop to guest state.</summary>
        public IEnumerator SignOutAfterTakeoverRoutine()
        {
            // Does nothing when already signed out. The caller runs the returned routine, and
            // activating the dialog makes the login form and takeover status visible afterwards.
            if (!AuthSession.Instance.IsLoggedIn && AuthSession.Instance.CurrentUser == null)
                yield break;

            busy = true;
            gameObject.SetActive(true);
            yield return FinishLocalSignOutRoutine("auth.status_session_taken_over");
        }

        /// <summary>
        /// Local sign-out order: clear the session, import flag, stored credentials and agreement
        /// acceptance, then reload local state. Next it re-registers the anonymous player and
        /// refreshes awards. If a new local name is still needed, control passes to the dispatcher;
        /// otherwise the license is refreshed and the login form shown with the given status.
        /// </summary>
        private IEnumerator FinishLocalSignOutRoutine(string statusKey)
        {
            AuthSession.Instance.Clear();
            AuthSession.Instance.PendingLocalImport = false;
            StayLoggedInStorage.Clear();
            UserAgreementService.ClearLocalAcceptance();

            disp.ReloadLocalStateAndApplyLanguage();
            yield return ReRegisterAnonymousAfterLogoutRoutine();
            RefreshAwardsForCurrentPlayer();
            if (ResumeInitializationWhenLocalNameMissing())
                yield break;
            yield return LicenseService.RefreshRoutine();
            disp?.UpperMenuControllerSCR?.RefreshLevelInfo();
            ShowLoginForm();
            ShowStatus(statusKey);
            busy = false;
        }

        /// <summary>
        /// When the installation still needs an anonymous name, busy is cleared, the dispatcher's
        /// new-user initialisation continues and the dialog hides; the caller stops its sign-out
        /// steps on true.
        /// </summary>
        private bool ResumeInitializationWhenLocalNameMissing()
        {
            if (disp == null || !AnonymousUserService.NeedsRegistration())
                return false;
            busy = false;
            disp.ContinueInitializationForNewLocalUser();
            gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Builds the whole dialog once. The dispatcher must already be set, because the metrics
        /// are computed from its game settings.
        /// </summary>
        private void BuildUiIfNeeded()
        {
            if (uiBuilt) return;

            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 100);
            canvas = GetComponent<Canvas>();

            contentRoot = ArConUgUiDialogScaffold.CreatePanelRoot(canvas.transform, ContentRootName);
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // Cancel input on the dialog, such as a back key, goes through the same path as the
            // return button.
            inputScope.SetCancelAction(BackToGame);
            dialogMetrics = DialogLayoutMetrics.Compute(disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);

            var scrollArea = ArConUgUiDialogScaffold.CreateScrollArea(contentRoot, dialogMetrics,
                "LoginScroll", setupInputModule: true, inputScope: inputScope);
            loginScrollRoot = scrollArea.ScrollRoot;
            scrollContent = scrollArea.Content;

            titleLabel = ArConUgUiDialogScaffold.CreateTitle(scrollContent, "Title", "", dialogMetrics);
            statusLabel = ArConUgUiDialogScaffold.CreateLabel(scrollContent, "Status", dialogMetrics,
                fontStyle: FontStyles.Italic, alignment: TextAlignmentOptions.Center);
            ArConUgUiStyles.ApplyBodyLabel(statusLabel);
            ConfigureWrappingStatus(statusLabel);

            loginForm = ArConUgUiDialogScaffold.CreateVerticalSection(scrollContent, "LoginForm", dialogMetrics, TextAnchor.UpperCenter);
            loginField = CreateInputRow(loginForm, "auth.field.login");
            loginPasswordField = CreateInputRow(loginForm, "auth.field.password", password: true);
            stayLoggedInToggle = CreateToggleRow(loginForm, "StayLoggedInToggle", out stayLoggedInToggleLabel);
            CreateButton(loginForm, "auth.login", OnLoginClicked);
            // Relies on CreateButton having just appended its entry, so the last element is the
            // button created on the line before.
            loginButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(loginForm, "auth.forgot_password", ShowForgotForm);
            forgotPasswordButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(loginForm, "auth.show_register", ShowRegisterForm);
            CreateButton(loginForm, "auth.show_verify", ShowVerifyForm);
            CreateButton(loginForm, "auth.change_player_name", OnChangeNameClicked);
            changeNameFromLoginButton = localizedButtons[localizedButtons.Count - 1].Button;

            registerForm = ArConUgUiDialogScaffold.CreateVerticalSection(scrollContent, "RegisterForm", dialogMetrics, TextAnchor.UpperCenter);
            registerUsernameField = CreateInputRow(registerForm, "auth.field.username",
                hintKey: "auth.field.username_hint");
            registerEmailField = CreateInputRow(registerForm, "auth.field.email", email: true);
            registerPasswordField = CreateInputRow(registerForm, "auth.field.password", password: true);
            registerConfirmPasswordField = CreateInputRow(registerForm, "auth.field.confirm_password", password: true);
            ageConfirmToggle = CreateToggleRow(registerForm, "AgeConfirmToggle", out ageConfirmToggleLabel);
            // Ticking the age box re-enables or disables the register button immediately.
            ageConfirmToggle.onValueChanged.AddListener(_ => RefreshAuthAvailability());
            importLocalToggle = CreateToggleRow(registerForm, "ImportLocalToggle", out importLocalToggleLabel);
            CreateButton(registerForm, "auth.register", OnRegisterClicked);
            registerButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(registerForm, "auth.back_to_login", ShowLoginForm);

            verifyForm = ArConUgUiDialogScaffold.CreateVerticalSection(scrollContent, "VerifyForm", dialogMetrics, TextAnchor.UpperCenter);
            verifyTokenField = CreateInputRow(verifyForm, "auth.field.verify_token");
            resendEmailField = CreateInputRow(verifyForm, "auth.field.email", email: true);
            CreateButton(verifyForm, "auth.verify", OnVerifyClicked);
            verifyButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(verifyForm, "auth.resend", OnResendClicked);
            resendButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(verifyForm, "auth.back_to_login", BackFromVerifyForm);

            forgotForm = ArConUgUiDialogScaffold.CreateVerticalSection(scrollContent, "ForgotForm", dialogMetrics, TextAnchor.UpperCenter);
            forgotEmailField = CreateInputRow(forgotForm, "auth.field.email", email: true);
            CreateButton(forgotForm, "auth.forgot_password_send", OnForgotPasswordClicked);
            CreateButton(forgotForm, "auth.back_to_login", BackFromForgotForm);

            loggedInPanel = ArConUgUiDialogScaffold.CreateVerticalSection(scrollContent, "LoggedInPanel", dialogMetrics, TextAnchor.UpperCenter);
            profileUsernameLabel = CreateLabelIn(loggedInPanel, "ProfileUsername");
            profileEmailLabel = CreateLabelIn(loggedInPanel, "ProfileEmail");
            profilePendingEmailLabel = CreateLabelIn(loggedInPanel, "ProfilePendingEmail",
                fontStyle: FontStyles.Italic);
            ArConUgUiStyles.ApplyBodyLabel(profileUsernameLabel);
            ArConUgUiStyles.ApplyBodyLabel(profileEmailLabel);
            ArConUgUiStyles.ApplyBodyLabel(profilePendingEmailLabel);
            profilePendingEmailLabel.gameObject.SetActive(false);
            CreateButton(loggedInPanel, "auth.change_player_name", OnChangeNameClicked);
            changeNameFromProfileButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(loggedInPanel, "auth.logout", OnLogoutClicked);
            logoutButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(loggedInPanel, "auth.delete_account", OnDeleteAccountClicked);
            deleteAccountButton = localizedButtons[localizedButtons.Count - 1].Button;

            changeNamePanel = ArConUgUiDialogScaffold.CreateVerticalSection(scrollContent, "ChangeNamePanel", dialogMetrics, TextAnchor.UpperCenter);
            changeNameAnonSection = ArConUgUiDialogScaffold.CreateVerticalSection(
                changeNamePanel.transform, "ChangeNameAnon", dialogMetrics, TextAnchor.UpperCenter);
            changeNameAnonHintLabel = CreateLabelIn(changeNameAnonSection, "ChangeNameAnonHint",
                fontStyle: FontStyles.Italic);
            ArConUgUiStyles.ApplyBodyLabel(changeNameAnonHintLabel);
            changeNameAnonHintLabel.alignment = TextAlignmentOptions.MidlineLeft;
            changeNameLongNameLabel = CreateLabelIn(changeNameAnonSection, "ChangeNameLong");
            ArConUgUiStyles.ApplyBodyLabel(changeNameLongNameLabel);
            changeNameShortField = CreateInputRow(changeNameAnonSection, "auth.field.short_name",
                hintKey: "auth.field.short_name_hint");

            changeNameRegisteredSection = ArConUgUiDialogScaffold.CreateVerticalSection(
                changeNamePanel.transform, "ChangeNameRegistered", dialogMetrics, TextAnchor.UpperCenter);
            changeNameUsernameField = CreateInputRow(changeNameRegisteredSection, "auth.field.username",
                hintKey: "auth.field.username_hint");
            changeNameEmailField = CreateInputRow(changeNameRegisteredSection, "auth.field.email", email: true);
            changeCurrentPasswordField = CreateInputRow(changeNameRegisteredSection, "auth.field.current_password",
                password: true, hintKey: "auth.field.current_password_hint");
            changeNewPasswordField = CreateInputRow(changeNameRegisteredSection, "auth.field.new_password",
                password: true);
            changeConfirmPasswordField = CreateInputRow(changeNameRegisteredSection, "auth.field.confirm_password",
                password: true);

            CreateButton(changeNamePanel, "auth.change_name_save", OnChangeNameSubmitClicked);
            changeNameSubmitButton = localizedButtons[localizedButtons.Count - 1].Button;
            CreateButton(changeNamePanel, "auth.change_name_back", BackFromChangeNameForm);

            // The return button sits under the content root rather than the scroll area;
            // PositionReturnButton pins it to the bottom and shrinks the scroll area above it.
            backToGameButton = CreateButton(contentRoot.gameObject, "auth.back", BackToGame);
            inputScope.SetFirstFocus(loginField);

            // The confirm overlay is built after all forms, so as the later sibling it draws above
            // them. Autofill tracking needs the fields to already exist.
            BuildConfirmOverlay();
            BindCredentialAutofill();
            ShowLoginForm();
            registerForm.SetActive(false);
            verifyForm.SetActive(false);
            forgotForm.SetActive(false);
            changeNamePanel.SetActive(false);
            // Set just before the final relabel and layout, so those calls cannot trigger a second
            // build.
            uiBuilt = true;
            ApplyLocalizedLabels();
            ApplyVirtualScreenLayout();
        }

        /// <summary>
        /// A full-stretch scrim with a centered box holding the message and No/Yes buttons. It has
        /// its own input scope, where cancel hides it and No gets the first focus.
        /// </summary>
        private void BuildConfirmOverlay()
        {
            GameObject overlay = new GameObject("ConfirmOverlay", typeof(RectTransform));
            RectTransform overlayRt = overlay.GetComponent<RectTransform>();
            overlayRt.SetParent(contentRoot, false);
            overlayRt.anchorMin = Vector2.zero;
            overlayRt.anchorMax = Vector2.one;
            overlayRt.offsetMin = Vector2.zero;
            overlayRt.offsetMax = Vector2.zero;
            Image scrim = overlay.AddComponent<Image>();
            scrim.color = ArConUiTheme.ModalOverlay;
            confirmOverlay = overlay;
            confirmOverlay.SetActive(false);
            confirmInputScope = ArConDialogInputScope.Attach(overlayRt);
            confirmInputScope.SetCancelAction(HideConfirmDialog);

            GameObject box = new GameObject("ConfirmBox", typeof(RectTransform));
            RectTransform boxRt = box.GetComponent<RectTransform>();
            boxRt.SetParent(overlayRt, false);
            boxRt.anchorMin = new Vector2(0.5f, 0.5f);
            boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            // The confirm box has a fixed 600×340 size, centered by its anchors.
            boxRt.sizeDelta = new Vector2(600f, 340f);

            Image bg = box.AddComponent<Image>();
            ArConUgUiStyles.ApplyPanelBackground(bg);
            VerticalLayoutGroup layout = box.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(24, 24, 20, 20);
            layout.spacing = 16f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            confirmLabel = ArConUgUiDialogScaffold.CreateLabel(
                box.transform, "ConfirmText", dialogMetrics,
                fontStyle: FontStyles.Normal, alignment: TextAlignmentOptions.TopLeft);
            ArConUgUiStyles.ApplyBodyLabel(confirmLabel);
            ArConUgUiStyles.SetWordWrapping(confirmLabel, true);
            LayoutElement confirmTextLayout = confirmLabel.GetComponent<LayoutElement>();
            if (confirmTextLayout != null)
            {
                // The message gets at least two and prefers three label rows, and it may grow
                // further.
                confirmTextLayout.minHeight = dialogMetrics.LabelRowHeight * 2f;
                confirmTextLayout.preferredHeight = dialogMetrics.LabelRowHeight * 3f;
                confirmTextLayout.flexibleHeight = 1f;
            }

            confirmNoButton = ArConUgUiDialogScaffold.CreateActionButton(
                box.transform, "No", HexLocalization.Get("panel.no"), HideConfirmDialog, dialogMetrics, confirmInputScope);
            confirmYesButton = ArConUgUiDialogScaffold.CreateActionButton(
                box.transform, "Yes", HexLocalization.Get("panel.yes"), OnConfirmYes, dialogMetrics, confirmInputScope);
            EnsureConfirmButtonWidth(confirmNoButton);
            EnsureConfirmButtonWidth(confirmYesButton);
            confirmInputScope.SetFirstFocus(confirmNoButton);
        }

        /// <summary>
        /// Lets both confirm buttons share the row width equally, never below 120 px; a
        /// LayoutElement is added if the button has none.
        /// </summary>
        private static void EnsureConfirmButtonWidth(Button button)
        {
            if (button == null) return;
            LayoutElement layout = button.GetComponent<LayoutElement>();
            if (layout == null) layout = button.gameObject.AddComponent<LayoutElement>();
            layout.flexibleWidth = 1f;
            layout.minWidth = 120f;
        }

        /// <summary>
        /// Without an overlay the action runs immediately. Otherwise the action is stored, the
        /// overlay takes input focus and autofill is suspended while it is open.
        /// </summary>
        private void ShowConfirmDialog(string message, Action onYes)
        {
            if (confirmOverlay == null)
            {
                onYes?.Invoke();
                return;
            }
            confirmLabel.text = message;
            pendingConfirmAction = onYes;
            confirmOverlay.SetActive(true);
            confirmInputScope?.Activate();
            credentialAutofill?.SetSuspended(true);
        }

        private void HideConfirmDialog()
        {
            confirmInputScope?.Deactivate();
            if (confirmOverlay != null) confirmOverlay.SetActive(false);
            pendingConfirmAction = null;
            credentialAutofill?.SetSuspended(false);
        }

        /// <summary>
        /// The action is copied first because HideConfirmDialog clears pendingConfirmAction.
        /// </summary>
        private void OnConfirmYes()
        {
            Action action = pendingConfirmAction;
            HideConfirmDialog();
            action?.Invoke();
        }

        /// <summary>
        /// Reuses an existing autofill presenter on this GameObject or adds one, then tags each
        /// credential field with the kind of value it holds.
        /// </summary>
        private void BindCredentialAutofill()
        {
            credentialAutofill = GetComponent<CredentialAutofillPresenter>();
            if (credentialAutofill == null)
                credentialAutofill = gameObject.AddComponent<CredentialAutofillPresenter>();

            credentialAutofill.Track(loginField, CredentialAutofillKind.Username);
            credentialAutofill.Track(loginPasswordField, CredentialAutofillKind.CurrentPassword);
            credentialAutofill.Track(registerUsernameField, CredentialAutofillKind.NewUsername);
            credentialAutofill.Track(registerEmailField, CredentialAutofillKind.Email);
            credentialAutofill.Track(registerPasswordField, CredentialAutofillKind.NewPassword);
            credentialAutofill.Track(registerConfirmPasswordField, CredentialAutofillKind.NewPassword);
            credentialAutofill.Track(resendEmailField, CredentialAutofillKind.Email);
            credentialAutofill.Track(forgotEmailField, CredentialAutofillKind.Email);
            credentialAutofill.Track(changeCurrentPasswordField, CredentialAutofillKind.CurrentPassword);
        }

        /// <summary>
        /// Creates a centered label whose point size is scaled by MobileUiFontScale; the default of
        /// 22 is the unscaled size.
        /// </summary>
        private TextMeshProUGUI CreateLabelIn(
            GameObject parent,
            string name,
            float fontSize = 22f,
            FontStyles fontStyle = FontStyles.Normal)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.fontSize = MobileUiFontScale.ScaledTmpFontSize(fontSize);
            tmp.fontStyle = fontStyle;
            tmp.alignment = TextAlignmentOptions.Center;
            return tmp;
        }

        /// <summary>
        /// Builds one labelled field in the parent. A password field gets a header with a show/hide
        /// button, then comes an optional dim hint. The field itself is a border image with a 2 px
        /// inset background that serves as the input's target graphic, plus text and placeholder
        /// children inset 16×8 px. The row is recorded for relabelling and registered as focusable.
        /// </summary>
        private TMP_InputField CreateInputRow(GameObject parent, string labelKey,
            bool password = false, bool email = false, string hintKey = null)
        {
            TextMeshProUGUI label;
            PasswordVisibilityControl passwordControl = null;
            if (password)
            {
                label = CreatePasswordHeader(parent, labelKey, out passwordControl);
            }
            else
            {
                label = CreateLabelIn(parent, labelKey + "_label", 22f);
                label.alignment = TextAlignmentOptions.MidlineLeft;
                ArConUgUiStyles.ApplyBodyLabel(label);
                LayoutElement labelLayout = label.gameObject.AddComponent<LayoutElement>();
                labelLayout.minHeight = dialogMetrics.LabelRowHeight;
            }

            TextMeshProUGUI hint = null;
            if (!string.IsNullOrEmpty(hintKey))
            {
                hint = CreateLabelIn(parent, labelKey + "_hint", 18.7f, FontStyles.Italic);
                hint.alignment = TextAlignmentOptions.MidlineLeft;
                hint.color = ArConUiTheme.BodyTextDim;
                LayoutElement hintLayout = hint.gameObject.AddComponent<LayoutElement>();
                hintLayout.minHeight = dialogMetrics.LabelRowHeight * 0.85f;
            }

            // The row is named from the key with dots replaced; for example, "auth.field.login"
            // becomes "auth_field_login".
            GameObject rowGo = new GameObject(labelKey.Replace('.', '_'), typeof(RectTransform));
            rowGo.transform.SetParent(parent.transform, false);
            LayoutElement rowLayout = rowGo.AddComponent<LayoutElement>();
            rowLayout.minHeight = dialogMetrics.InputFieldHeight;
            rowLayout.preferredHeight = dialogMetrics.InputFieldHeight;

            Image border = rowGo.AddComponent<Image>();
            border.color = ArConUiTheme.FieldBorder;

            GameObject inputGo = new GameObject("Inner", typeof(RectTransform));
            inputGo.transform.SetParent(rowGo.transform, false);
            RectTransform innerRt = inputGo.GetComponent<RectTransform>();
            innerRt.anchorMin = Vector2.zero;
            innerRt.anchorMax = Vector2.one;
            innerRt.offsetMin = new Vector2(2f, 2f);
            innerRt.offsetMax = new Vector2(-2f, -2f);
            Image bg = inputGo.AddComponent<Image>();
            bg.color = ArConUiTheme.FieldBackground;

            TMP_InputField input = inputGo.AddComponent<TMP_InputField>();
            if (password)
            {
                input.contentType = TMP_InputField.ContentType.Password;
            }
            else if (email)
            {
                input.contentType = TMP_InputField.ContentType.EmailAddress;
            }
            else
            {
                input.contentType = TMP_InputField.ContentType.Standard;
            }
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.targetGraphic = bg;

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(inputGo.transform, false);
            RectTransform textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(16f, 8f);
            textRt.offsetMax = new Vector2(-16f, -8f);
            TextMeshProUGUI text = textGo.AddComponent<TextMeshProUGUI>();
            text.fontSize = dialogMetrics.BodyFontSize;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            input.textComponent = text;

            GameObject placeholderGo = new GameObject("Placeholder", typeof(RectTransform));
            placeholderGo.transform.SetParent(inputGo.transform, false);
            RectTransform phRt = placeholderGo.GetComponent<RectTransform>();
            phRt.anchorMin = Vector2.zero;
            phRt.anchorMax = Vector2.one;
            phRt.offsetMin = new Vector2(16f, 8f);
            phRt.offsetMax = new Vector2(-16f, -8f);
            TextMeshProUGUI placeholder = placeholderGo.AddComponent<TextMeshProUGUI>();
            placeholder.fontSize = dialogMetrics.BodyFontSize;
            placeholder.fontStyle = FontStyles.Italic;
            placeholder.alignment = TextAlignmentOptions.MidlineLeft;
            placeholder.color = ArConUiTheme.BodyTextDim;
            input.placeholder = placeholder;
            ArConUgUiStyles.ApplyInputField(input, null);
            // The password control learns its input only now, and the label refresh then sizes the
            // show/hide text from the input's font size.
            if (passwordControl != null)
            {
                passwordControl.Input = input;
                RefreshPasswordVisibilityLabel(passwordControl);
            }


            localizedInputs.Add(new LocalizedInput
            {
                Label = label,
                Hint = hint,
                Input = input,
                LabelKey = labelKey,
                HintKey = hintKey
            });

            // Texts are set right away, so the row reads correctly before the first
            // ApplyLocalizedLabels pass.
            label.text = HexLocalization.Get(labelKey);
            if (hint != null) hint.text = HexLocalization.Get(hintKey);

            placeholder.text = HexLocalization.Get(labelKey);
            ArConUgUiDialogScaffold.RegisterFocusable(inputScope, input);
            return input;
        }

        /// <summary>
        /// Builds the header row for a password field: a label placed by PasswordVisibilityLayout
        /// and a show/hide button beside it. The control is created here, with its input left
        /// unset.
        /// </summary>
        private TextMeshProUGUI CreatePasswordHeader(GameObject parent, string labelKey, out PasswordVisibilityControl control)
        {
            GameObject header = new GameObject(labelKey.Replace('.', '_') + "_header", typeof(RectTransform));
            header.transform.SetParent(parent.transform, false);
            LayoutElement headerLayout = header.AddComponent<LayoutElement>();
            headerLayout.minHeight = dialogMetrics.LabelRowHeight;
            headerLayout.preferredHeight = dialogMetrics.LabelRowHeight;
            headerLayout.flexibleWidth = 1f;

            TextMeshProUGUI label = CreateLabelIn(header, labelKey + "_label", 22f);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            ArConUgUiStyles.ApplyBodyLabel(label);
            ArConUgUiStyles.SetWordWrapping(label, false);
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.margin = new Vector4(0f, 0f, 8f, 0f);
            LayoutElement labelLayout = label.gameObject.AddComponent<LayoutElement>();
            // The label opts out of automatic layout because PasswordVisibilityLayout places its
            // rect next to the button.
            labelLayout.ignoreLayout = true;
            PasswordVisibilityLayout.ApplyLabelRect(label.rectTransform);

            control = new PasswordVisibilityControl { FieldLabel = label, HeaderLayout = headerLayout, IsVisible = false };

            GameObject buttonGo = new GameObject("PasswordVisibility", typeof(RectTransform));
            buttonGo.transform.SetParent(header.transform, false);
            RectTransform buttonRt = buttonGo.GetComponent<RectTransform>();
            PasswordVisibilityLayout.ApplyButtonRect(buttonRt);
            Image bg = buttonGo.AddComponent<Image>();
            bg.color = ArConUiTheme.ButtonBackground;
            Button toggle = buttonGo.AddComponent<Button>();
            toggle.targetGraphic = bg;

            GameObject textGo = new GameObject("Label", typeof(RectTransform));
            textGo.transform.SetParent(buttonGo.transform, false);
            RectTransform textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(8f, 1f);
            textRt.offsetMax = new Vector2(-8f, -1f);
            TextMeshProUGUI toggleLabel = textGo.AddComponent<TextMeshProUGUI>();
            toggleLabel.fontSize = dialogMetrics.BodyFontSize;
            toggleLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.SetWordWrapping(toggleLabel, false);
            toggleLabel.overflowMode = TextOverflowModes.Ellipsis;
            toggleLabel.color = ArConUiTheme.ButtonText;
            control.ToggleLabel = toggleLabel;

            PasswordVisibilityControl captured = control;
            // Flips the visibility flag. If the autofill presenter owns this field's visibility it
            // reveals or masks the field; otherwise the content type toggles between Standard and
            // Password and the label is redrawn.
            toggle.onClick.AddListener(() =>
            {
                if (captured.Input == null)
                    return;
                captured.IsVisible = !captured.IsVisible;
                if (credentialAutofill != null && credentialAutofill.OwnsPasswordVisibility(captured.Input))
                {
                    credentialAutofill.SetPasswordRevealed(captured.Input, captured.IsVisible);
                }
                else
                {
                    captured.Input.contentType = captured.IsVisible
                        ? TMP_InputField.ContentType.Standard
                        : TMP_InputField.ContentType.Password;
                    captured.Input.ForceLabelUpdate();
                }
                RefreshPasswordVisibilityLabel(captured);
            });
            passwordVisibilityControls.Add(control);
            return label;
        }

        /// <summary>
        /// The field label auto-sizes between max(10, 0.65 × body size) and the body size; for
        /// example, body 24 gives a 15.6 minimum and body 12 gives 10. The toggle text uses the
        /// input's own font size, or the body size when that is below 1.
        /// </summary>
        private void RefreshPasswordVisibilityLabel(PasswordVisibilityControl control)
        {
            if (control?.ToggleLabel == null)
                return;
            if (control.FieldLabel != null)
            {
                PasswordVisibilityLayout.ApplyLabelRect(control.FieldLabel.rectTransform);
                float fieldFont = dialogMetrics.BodyFontSize;
                if (fieldFont < 1f)
                    fieldFont = control.FieldLabel.fontSize;
                control.FieldLabel.enableAutoSizing = true;
                control.FieldLabel.fontSizeMax = fieldFont;
                control.FieldLabel.fontSizeMin = Mathf.Max(10f, fieldFont * 0.65f);
                control.FieldLabel.fontSize = fieldFont;
                ArConUgUiStyles.SetWordWrapping(control.FieldLabel, false);
                control.FieldLabel.overflowMode = TextOverflowModes.Ellipsis;
            }
            string show = HexLocalization.Get("auth.password_show");
            string hide = HexLocalization.Get("auth.password_hide");
            float toggleFont = control.Input != null && control.Input.textComponent != null
                ? control.Input.textComponent.fontSize
                : dialogMetrics.BodyFontSize;
            if (toggleFont < 1f)
                toggleFont = dialogMetrics.BodyFontSize;
            control.ToggleLabel.enableAutoSizing = false;
            control.ToggleLabel.fontSize = toggleFont;
            control.ToggleLabel.fontSizeMin = toggleFont;
            control.ToggleLabel.fontSizeMax = toggleFont;
            control.ToggleLabel.text = control.IsVisible ? hide : show;
            ArConUgUiStyles.SetWordWrapping(control.ToggleLabel, false);
            control.ToggleLabel.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform toggleRt = control.ToggleLabel.transform.parent as RectTransform;
            if (toggleRt != null)
                PasswordVisibilityLayout.ApplyButtonRect(toggleRt);
            if (control.HeaderLayout != null)
            {
                // The header is at least one label row tall and at least the toggle font plus 8;
                // for example, row 30 with font 28 gives 36.
                float headerHeight = Mathf.Max(dialogMetrics.LabelRowHeight, toggleFont + 8f);
                control.HeaderLayout.minHeight = headerHeight;
                control.HeaderLayout.preferredHeight = headerHeight;
            }
        }

        /// <summary>
        /// Builds a checkbox row: a 36 px bordered box with a 2 px inset background as the target
        /// graphic and a 4 px inset checkmark, plus a flexible wrapping label. The label text is
        /// filled later by ApplyLocalizedLabels, since the name only names the GameObject.
        /// </summary>
        private Toggle CreateToggleRow(GameObject parent, string name, out TextMeshProUGUI labelOut)
        {
            GameObject rowGo = new GameObject(name, typeof(RectTransform));
            rowGo.transform.SetParent(parent.transform, false);
            LayoutElement rowLayout = rowGo.AddComponent<LayoutElement>();
            rowLayout.minHeight = dialogMetrics.InputFieldHeight + dialogMetrics.Spacing;
            HorizontalLayoutGroup hLayout = rowGo.AddComponent<HorizontalLayoutGroup>();
            hLayout.spacing = 12f;
            hLayout.childAlignment = TextAnchor.MiddleLeft;
            hLayout.childControlWidth = true;
            hLayout.childControlHeight = true;
            hLayout.childForceExpandWidth = false;
            hLayout.padding = new RectOffset(4, 4, 4, 4);

            GameObject checkboxGo = new GameObject("Checkbox", typeof(RectTransform));
            checkboxGo.transform.SetParent(rowGo.transform, false);
            LayoutElement checkboxElement = checkboxGo.AddComponent<LayoutElement>();
            checkboxElement.minWidth = 36f;
            checkboxElement.minHeight = 36f;
            checkboxElement.preferredWidth = 36f;
            checkboxElement.preferredHeight = 36f;
            checkboxElement.flexibleWidth = 0f;
            checkboxElement.flexibleHeight = 0f;
            Image checkboxBorder = checkboxGo.AddComponent<Image>();
            checkboxBorder.color = ArConUiTheme.FieldBorder;

            GameObject innerGo = new GameObject("Inner", typeof(RectTransform));
            innerGo.transform.SetParent(checkboxGo.transform, false);
            RectTransform innerRt = innerGo.GetComponent<RectTransform>();
            innerRt.anchorMin = Vector2.zero;
            innerRt.anchorMax = Vector2.one;
            innerRt.offsetMin = new Vector2(2f, 2f);
            innerRt.offsetMax = new Vector2(-2f, -2f);
            Image checkboxBg = innerGo.AddComponent<Image>();
            checkboxBg.color = ArConUiTheme.FieldBackground;

            GameObject checkGo = new GameObject("Checkmark", typeof(RectTransform));
            checkGo.transform.SetParent(innerGo.transform, false);
            RectTransform checkRt = checkGo.GetComponent<RectTransform>();
            checkRt.anchorMin = Vector2.zero;
            checkRt.anchorMax = Vector2.one;
            checkRt.offsetMin = new Vector2(4f, 4f);
            checkRt.offsetMax = new Vector2(-4f, -4f);
            Image check = checkGo.AddComponent<Image>();
            check.color = ArConUiTheme.ButtonBackground;

            Toggle toggle = checkboxGo.AddComponent<Toggle>();
            toggle.targetGraphic = checkboxBg;
            toggle.graphic = check;
            toggle.isOn = false;

            GameObject labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(rowGo.transform, false);
            LayoutElement labelLayout = labelGo.AddComponent<LayoutElement>();
            labelLayout.flexibleWidth = 1f;
            labelLayout.minHeight = dialogMetrics.InputFieldHeight;
            TextMeshProUGUI label = labelGo.AddComponent<TextMeshProUGUI>();
            label.fontSize = dialogMetrics.BodyFontSize;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            ArConUgUiStyles.SetWordWrapping(label, true);
            labelOut = label;
            ArConUgUiStyles.ApplyBodyLabel(label);
            ArConUgUiDialogScaffold.RegisterFocusable(inputScope, toggle);

            return toggle;
        }

        /// <summary>
        /// The scaffold receives no click handler, and the listener is added here instead. The key
        /// is recorded so the label can be re-translated later.
        /// </summary>
        private Button CreateButton(GameObject parent, string labelKey, UnityAction onClick)
        {
            Button button = ArConUgUiDialogScaffold.CreateActionButton(
                parent.transform,
                labelKey.Replace('.', '_'),
                HexLocalization.Get(labelKey),
                null,
                dialogMetrics,
                inputScope);
            localizedButtons.Add(new LocalizedButton { Button = button, LabelKey = labelKey });
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>Applies stay-logged-in credential storage after a successful login.</summary>
        public static void ApplyLoginPersistenceChoice(
            string login,
            string password,
            string accessToken,
            string refreshToken,
            bool stayLoggedIn)
        {
            // Unchecking the box clears any previously stored login, and the same choice is passed
            // to SetTokens along with the tokens.
            if (stayLoggedIn)
                StayLoggedInStorage.Save(login, password);
            else
                StayLoggedInStorage.Clear();

            AuthSession.Instance.SetTokens(accessToken, refreshToken, stayLoggedIn);
        }

        /// <summary>
        /// The screen size is recorded first, so Update stops retriggering even when the early
        /// return is taken. Metrics are then recomputed from the ratio setting, applied, and
        /// followed by refitting the status label, return button, layout and password headers.
        /// </summary>
        private void ApplyVirtualScreenLayout()
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            if (contentRoot == null || disp?.MyUserConf?.MyGameSettings == null)
                return;

            float ratio = disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent;
            dialogMetrics = DialogLayoutMetrics.Compute(ratio);

            VirtualScreenUiLayout.ApplyHorizontalBounds(contentRoot, 0f, 1f, ratio);

            if (scrollContent != null)
                ArConUgUiDialogScaffold.ApplyDialogMetrics(scrollContent, dialogMetrics);
            FitStatusLabel();
            PositionReturnButton();
            RebuildAccountLayout();
            foreach (PasswordVisibilityControl control in passwordVisibilityControls)
                RefreshPasswordVisibilityLabel(control);
        }

        /// <summary>Return button lives in the virtual screen, not the keyboard overlay.</summary>
        private void PositionReturnButton()
        {
            if (backToGameButton == null)
                return;

            // The button spans the width minus side padding, sitting margin px above the bottom.
            // For example, with side 40, margin 20, height 80 and spacing 12, the button occupies
            // y 20–100 and the scroll area starts at y 112.
            float side = dialogMetrics.PanelPaddingHorizontal;
            float margin = dialogMetrics.PanelPaddingBottom;
            float buttonHeight = dialogMetrics.ButtonHeight;
            float spacing = dialogMetrics.Spacing;

            RectTransform rt = backToGameButton.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.offsetMin = new Vector2(side, margin);
            rt.offsetMax = new Vector2(-side, margin + buttonHeight);
            MobileUiFontScale.ApplyMenuActionButton(backToGameButton, dialogMetrics);

            if (loginScrollRoot != null)
            {
                loginScrollRoot.offsetMin = new Vector2(0f, margin + buttonHeight + spacing);
                loginScrollRoot.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Only the scroll content needs forcing, since its nested sections size themselves with
        /// content fitters.
        /// </summary>
        private void RebuildAccountLayout()
        {
            if (scrollContent == null)
                return;

            RebuildContentSizeFittersBottomUp(scrollContent);
        }

        /// <summary>
        /// Children are rebuilt before their parent, so nested fitters have their sizes before the
        /// enclosing one measures them. Inactive subtrees are skipped.
        /// </summary>
        private static void RebuildContentSizeFittersBottomUp(RectTransform root)
        {
            if (root == null || !root.gameObject.activeInHierarchy)
                return;
            for (int i = 0; i < root.childCount; i++)
            {
                if (root.GetChild(i) is RectTransform child)
                    RebuildContentSizeFittersBottomUp(child);
            }
            if (root.GetComponent<ContentSizeFitter>() != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(root);
        }

        /// <summary>
        /// Keys plus the UI objects they label, used by ApplyLocalizedLabels; Hint and HintKey stay
        /// null for rows without a hint.
        /// </summary>
        private struct LocalizedInput
        {
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Hint;
            public TMP_InputField Input;
            public string LabelKey;
            public string HintKey;
        }

        /// <summary>
        /// Button paired with its label key, also used to find specific buttons right after
        /// creation.
        /// </summary>
        private struct LocalizedButton
        {
            public Button Button;
            public string LabelKey;
        }
    }
}
