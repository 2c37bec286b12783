/*
 * Builds a full-screen modal uGUI panel once and runs it as a coroutine until it is resolved. The
 * panel holds a localized title, a scrollable rich-text legal body, an Agree/Cancel row and a
 * separate Login row. RunUntilResolved resets the outcome flags, lays out and shows the panel,
 * fills the localized text a frame later, then polls the resolved flag every frame and hides the
 * panel. The three click handlers write the shared resolved/accepted/loginRequested fields, which
 * callers read through WasAccepted and WasLoginRequested once the coroutine ends. Links in the
 * body open through Application.OpenURL, and a nested handler passes drags on the text to the
 * enclosing ScrollRect.
 */
using System;
using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Modal device agreement overlay.
    /// </summary>
    public class DeviceAgreementOverlayPresenter
    {
        private readonly UnityEngine.RectTransform parent;
        private readonly Action onAgree;
        private readonly Action onCancel;
        /// <summary>
        /// Optional, but the Login button is built even when it is null; clicking it still resolves
        /// the overlay with loginRequested set.
        /// </summary>
        private readonly Action onLogin;
        /// <summary>
        /// When null, RefreshLocalizedLabels falls back to HexLocalization.CurrentLanguageCode.
        /// </summary>
        private readonly Func<string> getLanguageCode;

        /// <summary>
        /// Null until EnsureBuilt runs; a non-null panel means every widget field below has been
        /// assigned by BuildPanel.
        /// </summary>
        private GameObject panel;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI bodyLabel;
        private ScrollRect bodyScrollRect;
        private Transform agreementButtonRow;
        private RectTransform panelRect;
        /// <summary>
        /// Recomputed on every show by ApplyOverlayLayout, so later button font scaling in
        /// RefreshButtonLabels uses the latest metrics.
        /// </summary>
        private DialogLayoutMetrics dialogMetrics;
        private ArConDialogInputScope inputScope;
        private Button agreeButton;
        private Button loginButton;
        private Button cancelButton;
        /// <summary>
        /// Set only by the three click handlers and polled by RunUntilResolved; it is the sole exit
        /// condition of the wait loop.
        /// </summary>
        private bool resolved;
        private bool accepted;
        private bool loginRequested;

        public DeviceAgreementOverlayPresenter(
            RectTransform parent,
            Func<string> getLanguageCode,
            Action onAgree,
            Action onCancel,
            Action onLogin = null)
        {
            this.parent = parent;
            this.getLanguageCode = getLanguageCode;
            this.onAgree = onAgree;
            this.onCancel = onCancel;
            this.onLogin = onLogin;
        }

        /// <summary>
        /// Meaningful only after RunUntilResolved completes, because each run resets it to false
        /// before showing the panel.
        /// </summary>
        public bool WasAccepted => accepted;

        /// <summary>True when the player chose Login instead of Agree/Cancel.</summary>
        public bool WasLoginRequested => loginRequested;

        public Button AgreeButton => agreeButton;
        public Button LoginButton => loginButton;
        public Button CancelButton => cancelButton;

        /// <summary>
        /// Idempotent: repeated calls reuse the existing hierarchy instead of building a second
        /// panel.
        /// </summary>
        public void EnsureBuilt()
        {
            if (panel != null)
            {
                return;
            }

            panel = BuildPanel(parent);
        }

        /// <summary>
        /// Advances only when iterated, for example by StartCoroutine or by yielding it from
        /// another coroutine.
        /// </summary>
        public IEnumerator RunUntilResolved()
        {
            EnsureBuilt();
            // Cleared before the panel appears so that a result from an earlier run cannot end
            // this run's loop immediately.
            resolved = false;
            accepted = false;
            loginRequested = false;

            ApplyOverlayLayout();
            panel.SetActive(true);
            inputScope?.Activate();

            // The body text is loaded only after this one-frame wait; by then the panel is active,
            // so the refresh also rebuilds the scroll layout and jumps to the top.
            yield return null;

            RefreshLocalizedLabels();

            // There is no timeout; the loop ends only when OnAgree, OnCancel or OnLogin sets
            // resolved.
            while (!resolved)
            {
                yield return null;
            }

            panel.SetActive(false);
            inputScope?.Deactivate();
        }

        /// <summary>
        /// Each widget is null-checked, so calling this before EnsureBuilt changes nothing and
        /// never calls getLanguageCode.
        /// </summary>
        public void RefreshLocalizedLabels()
        {
            if (titleLabel != null)
            {
                titleLabel.text = HexLocalization.Get("device_agreement.title");
            }

            if (bodyLabel != null)
            {
                string languageCode = getLanguageCode != null
                    ? getLanguageCode()
                    : HexLocalization.CurrentLanguageCode;

                bodyLabel.text = LegalDocumentLoader.BuildFirstRunLegalBody(languageCode);

                // While the panel is hidden, only the text is replaced; the layout rebuild and the
                // scroll reset wait until a refresh happens while it is visible.
                if (panel != null && panel.activeInHierarchy)
                {
                    RefreshScrollableLayout();
                    ResetScrollPosition();
                }
            }

            RefreshButtonLabels();
        }

        /// <summary>
        /// GetComponentInChildren picks the first TextMeshProUGUI under each button, which is the
        /// Label child that CreateOverlayButton creates.
        /// </summary>
        private void RefreshButtonLabels()
        {
            if (agreeButton != null)
            {
                TextMeshProUGUI agreeLabel = agreeButton.GetComponentInChildren<TextMeshProUGUI>();

                if (agreeLabel != null)
                {
                    agreeLabel.text = HexLocalization.Get("device_agreement.agree");
                }

                MobileUiFontScale.ApplyMenuActionButton(agreeButton, dialogMetrics);
            }

            if (loginButton != null)
            {
                TextMeshProUGUI loginLabel = loginButton.GetComponentInChildren<TextMeshProUGUI>();

                if (loginLabel != null)
                {
                    loginLabel.text = HexLocalization.Get("auth.login");
                }

                MobileUiFontScale.ApplyMenuActionButton(loginButton, dialogMetrics);
            }

            if (cancelButton != null)
            {
                TextMeshProUGUI cancelLabel = cancelButton.GetComponentInChildren<TextMeshProUGUI>();

                if (cancelLabel != null)
                {
                    cancelLabel.text = HexLocalization.Get("agreement.cancel");
                }

                MobileUiFontScale.ApplyMenuActionButton(cancelButton, dialogMetrics);
            }
        }

        private void RefreshScrollableLayout()
        {
            if (bodyLabel == null)
            {
                return;
            }

            ArConOverlayWidgets.RefreshScrollableBody(bodyLabel, rebuildLayout: true);
        }

        private void ApplyOverlayLayout()
        {
            // On the first run BuildPanel has already computed the same value; recomputing it here
            // lets each show reapply panel metrics from the current settings.
            dialogMetrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);

            if (panelRect != null)
            {
                ArConUgUiDialogScaffold.ApplyOverlayPanelMetrics(panelRect, dialogMetrics);
            }
        }

        private void ResetScrollPosition()
        {
            if (bodyScrollRect != null)
            {
                // In ScrollRect, a vertical normalized position of 1 is the top, so freshly loaded
                // text starts at its beginning.
                bodyScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Acceptance is stored before the flags are set, and the callback runs last, so it already
        /// sees WasAccepted as true.
        /// </summary>
        private void OnAgree()
        {
            DeviceAgreementService.AcceptLocally(AppConstants.CurrentDeviceAgreementVersion);
            accepted = true;
            loginRequested = false;
            resolved = true;
            onAgree?.Invoke();
        }

        /// <summary>
        /// Also registered as the input scope's cancel action, so a cancel input resolves the
        /// overlay exactly like the Cancel button.
        /// </summary>
        private void OnCancel()
        {
            accepted = false;
            loginRequested = false;
            resolved = true;
            onCancel?.Invoke();
        }

        private void OnLogin()
        {
            accepted = false;
            loginRequested = true;
            resolved = true;
            onLogin?.Invoke();
        }

        /// <summary>
        /// The hierarchy is a stretched panel with a vertical layout holding the title, the
        /// scrollable body, the Agree/Cancel row and the Login row, returned inactive.
        /// </summary>
        private GameObject BuildPanel(UnityEngine.RectTransform parentRt)
        {
            GameObject panelGo = new GameObject(
                "DeviceAgreementPanel",
                typeof(UnityEngine.RectTransform));

            UnityEngine.RectTransform panelRt = panelGo.GetComponent<UnityEngine.RectTransform>();
            // Stretch anchors with zero offsets make the panel fill the parent rect; passing false
            // to SetParent keeps the local values instead of preserving the world position.
            panelRt.SetParent(parentRt, false);
            panelRt.anchorMin = Vector2.zero;
            panelRt.anchorMax = Vector2.one;
            panelRt.offsetMin = Vector2.zero;
            panelRt.offsetMax = Vector2.zero;
            panelRect = panelRt;
            // The scope is attached before any button exists so that CreateOverlayButton and
            // CreateScrollableBody can register with it.
            inputScope = ArConDialogInputScope.Attach(panelRt);
            inputScope.SetCancelAction(OnCancel);

            // Needed before any child is created, because the padding, the sizes and
            // CreateOverlayButton all read this field.
            dialogMetrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);

            Image backdrop = panelGo.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(backdrop, ArConUiTheme.PanelBackground);
            // A raycast-target image covering the whole panel catches pointer events, so clicks do
            // not reach the UI behind the modal.
            backdrop.raycastTarget = true;

            VerticalLayoutGroup layout = panelGo.AddComponent<VerticalLayoutGroup>();
            // RectOffset takes integers in the order left, right, top, bottom, so the float
            // metrics are rounded; for example, 12.6 becomes 13.
            layout.padding = new RectOffset(
                Mathf.RoundToInt(dialogMetrics.PanelPaddingHorizontal),
                Mathf.RoundToInt(dialogMetrics.PanelPaddingHorizontal),
                Mathf.RoundToInt(dialogMetrics.PanelPaddingTop),
                Mathf.RoundToInt(dialogMetrics.PanelPaddingBottom));
            layout.spacing = dialogMetrics.Spacing;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;

            GameObject titleObj = new GameObject(
                "Title",
                typeof(UnityEngine.RectTransform));
            titleObj.transform.SetParent(panelGo.transform, false);
            LayoutElement titleLayout = titleObj.AddComponent<LayoutElement>();
            // A flexible height of 0 keeps the title at its own size rather than letting it share
            // leftover vertical space.
            titleLayout.flexibleHeight = 0f;
            titleLayout.minHeight = dialogMetrics.TitleRowHeight;
            titleLabel = titleObj.AddComponent<TextMeshProUGUI>();
            titleLabel.text = HexLocalization.Get("device_agreement.title");
            titleLabel.fontSize = dialogMetrics.TitleFontSize;
            titleLabel.fontStyle = FontStyles.Bold;
            titleLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyTitleLabel(titleLabel);

            bodyLabel = ArConOverlayWidgets.CreateScrollableBody(
                panelGo.transform,
                dialogMetrics,
                inputScope);
            // Rich text is required for link tags to be parsed into textInfo.linkInfo, which
            // LegalBodyLinkHandler reads.
            bodyLabel.richText = true;
            // The label must be a raycast target to receive the click and drag events handled by
            // LegalBodyLinkHandler.
            bodyLabel.raycastTarget = true;
            ArConUgUiStyles.ApplyBodyLabel(bodyLabel);
            // Cached so that ResetScrollPosition can jump back to the top after the text changes.
            bodyScrollRect = bodyLabel.GetComponentInParent<ScrollRect>();
            bodyLabel.gameObject.AddComponent<LegalBodyLinkHandler>().Init(
                bodyLabel,
                OnLegalUrlClicked);

            GameObject buttonsObj = new GameObject(
                "Buttons",
                typeof(UnityEngine.RectTransform));
            buttonsObj.transform.SetParent(panelGo.transform, false);
            LayoutElement buttonsLayout = buttonsObj.AddComponent<LayoutElement>();
            buttonsLayout.flexibleHeight = 0f;
            buttonsLayout.preferredHeight = dialogMetrics.ButtonHeight;
            buttonsLayout.minHeight = dialogMetrics.ButtonHeight;

            HorizontalLayoutGroup buttonsLayoutGroup = buttonsObj.AddComponent<HorizontalLayoutGroup>();
            buttonsLayoutGroup.spacing = dialogMetrics.Spacing;
            buttonsLayoutGroup.childAlignment = TextAnchor.MiddleCenter;
            buttonsLayoutGroup.childControlWidth = true;
            buttonsLayoutGroup.childForceExpandWidth = true;

            agreeButton = CreateOverlayButton(
                buttonsObj,
                "device_agreement.agree",
                OnAgree);

            cancelButton = CreateOverlayButton(
                buttonsObj,
                "agreement.cancel",
                OnCancel);

            agreementButtonRow = buttonsObj.transform;

            // Login sits in its own row below Agree and Cancel, so it gets the full row width
            // instead of a third of it.
            GameObject loginRowObj = new GameObject(
                "LoginButtonRow",
                typeof(UnityEngine.RectTransform));
            loginRowObj.transform.SetParent(panelGo.transform, false);
            LayoutElement loginRowLayout = loginRowObj.AddComponent<LayoutElement>();
            loginRowLayout.flexibleHeight = 0f;
            loginRowLayout.preferredHeight = dialogMetrics.ButtonHeight;
            loginRowLayout.minHeight = dialogMetrics.ButtonHeight;

            HorizontalLayoutGroup loginRowGroup = loginRowObj.AddComponent<HorizontalLayoutGroup>();
            loginRowGroup.spacing = dialogMetrics.Spacing;
            loginRowGroup.childAlignment = TextAnchor.MiddleCenter;
            loginRowGroup.childControlWidth = true;
            loginRowGroup.childForceExpandWidth = true;

            loginButton = CreateOverlayButton(
                loginRowObj,
                "auth.login",
                OnLogin);

            // Keyboard or gamepad focus starts on Agree when the scope activates.
            inputScope.SetFirstFocus(agreeButton);

            // Built hidden; only RunUntilResolved makes it visible.
            panelGo.SetActive(false);

            return panelGo;
        }

        /// <summary>
        /// Each button gets an Image as its target graphic, a label stretched over the whole button
        /// and a fixed height from dialogMetrics.
        /// </summary>
        private Button CreateOverlayButton(
            GameObject parentGo,
            string labelKey,
            UnityEngine.Events.UnityAction onClick)
        {
            // The object name comes from the key, for example "device_agreement.agree" becomes
            // "device_agreement_agree".
            GameObject buttonGo = new GameObject(
                labelKey.Replace('.', '_'),
                typeof(UnityEngine.RectTransform));
            buttonGo.transform.SetParent(parentGo.transform, false);

            LayoutElement layoutElement = buttonGo.AddComponent<LayoutElement>();
            layoutElement.minHeight = dialogMetrics.ButtonHeight;
            layoutElement.preferredHeight = dialogMetrics.ButtonHeight;
            // With childForceExpandWidth on the row, a flexible width of 1 makes Agree and Cancel
            // split their row equally, while Login fills its own row.
            layoutElement.flexibleWidth = 1f;

            Image image = buttonGo.AddComponent<Image>();

            Button button = buttonGo.AddComponent<Button>();
            button.targetGraphic = image;

            GameObject labelGo = new GameObject(
                "Label",
                typeof(UnityEngine.RectTransform));
            labelGo.transform.SetParent(buttonGo.transform, false);
            UnityEngine.RectTransform labelRt = labelGo.GetComponent<UnityEngine.RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = Vector2.zero;
            labelRt.offsetMax = Vector2.zero;

            TextMeshProUGUI label = labelGo.AddComponent<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.Center;
            label.text = HexLocalization.Get(labelKey);
            // Applied at build time; RefreshButtonLabels applies it again after later metric
            // changes.
            MobileUiFontScale.ApplyMenuActionButton(button, dialogMetrics);

            button.onClick.AddListener(onClick);
            ArConUgUiDialogScaffold.RegisterFocusable(inputScope, button);

            return button;
        }

        /// <summary>
        /// Null or empty URLs are ignored, so a link without an ID opens nothing.
        /// </summary>
        private static void OnLegalUrlClicked(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            Application.OpenURL(url);
        }

        /// <summary>
        /// Handles taps on link tags in the body text and forwards drags that start on the label to
        /// its parent ScrollRect, so scrolling still works over the text.
        /// </summary>
        private class LegalBodyLinkHandler : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            private TextMeshProUGUI label;
            private ScrollRect scrollRect;
            private Action<string> onUrlClicked;

            public void Init(TextMeshProUGUI text, Action<string> onUrlClicked)
            {
                label = text;
                // Found once at Init; if no ScrollRect is above the label, the drag methods below
                // do nothing.
                scrollRect = text.GetComponentInParent<ScrollRect>();
                this.onUrlClicked = onUrlClicked;
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                if (label == null)
                {
                    return;
                }

                // Returns -1 when the pointer is not over a link; the press camera is the one the
                // event system used for this pointer.
                int linkIndex = TMP_TextUtilities.FindIntersectingLink(
                    label,
                    eventData.position,
                    eventData.pressEventCamera);

                if (linkIndex < 0)
                {
                    return;
                }

                TMP_LinkInfo linkInfo = label.textInfo.linkInfo[linkIndex];
                // The link ID is the value inside the <link="..."> tag, and it is passed on as the
                // URL to open.
                string url = linkInfo.GetLinkID();

                if (!string.IsNullOrEmpty(url))
                {
                    onUrlClicked?.Invoke(url);
                }
            }

            public void OnBeginDrag(PointerEventData eventData) => scrollRect?.OnBeginDrag(eventData);
            public void OnDrag(PointerEventData eventData) => scrollRect?.OnDrag(eventData);
            public void OnEndDrag(PointerEventData eventData) => scrollRect?.OnEndDrag(eventData);
        }
    }
}
