/*
 * Shows a feature-locked dialog with its own overlay canvas, built once by EnsureBuilt under a
 * given parent. Show is ignored until that build has happened. Show stores the feature, re-applies
 * the panel metrics, fills the texts from localisation keys made from the feature and tier codes,
 * and turns the root on. Hide turns the root off and releases the input scope. Cancel and the
 * close button both call Hide.
 */
using System;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Dialog shown when a locked feature is hit: names the feature, the
    /// licence tier it needs and the current tier. Close only hides it; the
    /// about button hides it and then invokes OpenAbout.
    /// </summary>
    public class FeatureLockedOverlayPresenter : MonoBehaviour
    {
        /// <summary>
        /// Its activeSelf is the dialog's visibility state, as IsVisible reports.
        /// </summary>
        GameObject overlayRoot;
        RectTransform panelRt;
        TMPro.TextMeshProUGUI titleLabel;
        TMPro.TextMeshProUGUI bodyLabel;
        Button aboutButton;
        Button closeButton;
        DialogLayoutMetrics dialogMetrics;
        ArConDialogInputScope inputScope;
        /// <summary>
        /// Kept so RefreshLocalizedLabels can rebuild the body after a language change. The body
        /// stays empty until the first Show.
        /// </summary>
        Feature? shownFeature;
        bool uiBuilt;

        /// <summary>Invoked by the about button after this dialog hides.</summary>
        public Action OpenAbout;

        public bool IsVisible =>
            overlayRoot != null && overlayRoot.activeSelf;

        public static string FeatureDisplayName(Feature feature)
        {
            return HexLocalization.Get("feature." + FeatureCodes.ToCode(feature));
        }

        public static string TierDisplayName(LicenseTier tier)
        {
            return HexLocalization.Get("license.tier." + FeatureCodes.TierCode(tier));
        }

        /// <summary>
        /// The array alternates placeholder names and values: feature, tier (the one required), and
        /// current (the active one).
        /// </summary>
        public static string BuildBodyText(Feature feature)
        {
            return HexLocalization.Format("feature_locked.body",
                new object[] {
                    "feature", FeatureDisplayName(feature),
                    "tier", TierDisplayName(LicenseService.RequiredTierFor(feature)),
                    "current", TierDisplayName(LicenseService.Tier)
                });
        }

        /// <summary>
        /// Idempotent: later calls return at once. Canvas, scaler and raycaster are reused when
        /// they already exist on the GameObject.
        /// </summary>
        public void EnsureBuilt(Transform parent)
        {
            if (uiBuilt)
            {
                return;
            }
            // Own screen-space canvas, sorted above the other panels.
            Canvas canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = gameObject.AddComponent<Canvas>();
            }
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 320;

            CanvasScaler scaler = gameObject.GetComponent<CanvasScaler>();
            if (scaler == null)
            {
                scaler = gameObject.AddComponent<CanvasScaler>();
            }
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(DialogLayoutMetrics.ReferenceWidth, DialogLayoutMetrics.ReferenceHeight);
            // A match value of 0.5 weights screen width and height equally when scaling.
            scaler.matchWidthOrHeight = 0.5f;

            if (gameObject.GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }

            // Reparents with worldPositionStays false, so the canvas keeps its own local settings
            // under the new parent.
            transform.SetParent(parent, false);

            overlayRoot = new GameObject("FeatureLockedOverlayRoot", typeof(RectTransform));
            RectTransform overlayRt = overlayRoot.GetComponent<RectTransform>();
            overlayRt.SetParent(canvas.transform, false);
            overlayRt.anchorMin = Vector2.zero;
            overlayRt.anchorMax = Vector2.one;
            overlayRt.offsetMin = Vector2.zero;
            overlayRt.offsetMax = Vector2.zero;

            // The full-screen background takes raycasts, so clicks do not reach the UI underneath
            // while the dialog is open.
            Image background = overlayRoot.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(background, ArConUiTheme.PanelBackground);
            background.raycastTarget = true;

            // Built from the standard settings. Show recomputes these metrics and applies them to
            // the panel each time it opens.
            dialogMetrics = DialogLayoutMetrics.Compute(
                GameSettings.Standard().MinimalYXRatioPercent);

            GameObject panel = new GameObject("FeatureLockedPanel", typeof(RectTransform));
            panelRt = panel.GetComponent<RectTransform>();
            panelRt.SetParent(overlayRt, false);
            panelRt.anchorMin = Vector2.zero;
            panelRt.anchorMax = Vector2.one;
            panelRt.offsetMin = Vector2.zero;
            panelRt.offsetMax = Vector2.zero;

            // Focus/input scope must exist before the buttons, which register
            // into it (ArConUgUiDialogScaffold.CreateActionButton).
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(panelRt);
            // Cancel is routed to Hide, the same action as the close button.
            inputScope.SetCancelAction(Hide);

            VerticalLayoutGroup group = panel.AddComponent<VerticalLayoutGroup>();
            // RectOffset takes whole numbers, so the float paddings are rounded.
            group.padding = new RectOffset(
                Mathf.RoundToInt(dialogMetrics.PanelPaddingHorizontal),
                Mathf.RoundToInt(dialogMetrics.PanelPaddingHorizontal),
                Mathf.RoundToInt(dialogMetrics.PanelPaddingTop),
                Mathf.RoundToInt(dialogMetrics.PanelPaddingBottom));
            group.spacing = dialogMetrics.Spacing;
            group.childAlignment = TextAnchor.MiddleCenter;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            // Rows keep their own minimum heights instead of being stretched over the panel's full
            // height.
            group.childForceExpandHeight = false;

            GameObject titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(panel.transform, false);
            titleGo.AddComponent<LayoutElement>().minHeight = dialogMetrics.TitleRowHeight;
            titleLabel = titleGo.AddComponent<TMPro.TextMeshProUGUI>();
            titleLabel.fontSize = dialogMetrics.TitleFontSize;
            titleLabel.fontStyle = TMPro.FontStyles.Bold;
            titleLabel.alignment = TMPro.TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyTitleLabel(titleLabel);

            GameObject bodyGo = new GameObject("Body", typeof(RectTransform));
            bodyGo.transform.SetParent(panel.transform, false);
            // Reserves three label rows so the wrapped body text has room.
            bodyGo.AddComponent<LayoutElement>().minHeight =
                dialogMetrics.LabelRowHeight * 3f;
            bodyLabel = bodyGo.AddComponent<TMPro.TextMeshProUGUI>();
            bodyLabel.fontSize = dialogMetrics.BodyFontSize;
            bodyLabel.alignment = TMPro.TextAlignmentOptions.Center;
            ArConUgUiStyles.SetWordWrapping(bodyLabel, true);
            ArConUgUiStyles.ApplyBodyLabel(bodyLabel);

            aboutButton = ArConUgUiDialogScaffold.CreateActionButton(
                panel.transform, "FeatureLockedAbout",
                HexLocalization.Get("feature_locked.open_about"),
                OnAboutClicked, dialogMetrics, inputScope);

            closeButton = ArConUgUiDialogScaffold.CreateActionButton(
                panel.transform, "FeatureLockedClose",
                HexLocalization.Get("feature_locked.close"),
                Hide, dialogMetrics, inputScope);
            // Initial focus lands on close, not on the about button.
            inputScope.SetFirstFocus(closeButton);

            uiBuilt = true;
            // Built hidden. Only Show makes it visible.
            overlayRoot.SetActive(false);
        }

        public void Show(Feature feature)
        {
            if (!uiBuilt)
            {
                return;
            }
            // The feature is stored before RefreshLocalizedLabels so the body text is built for
            // this feature.
            shownFeature = feature;
            dialogMetrics = DialogLayoutMetrics.Compute(
                GameSettings.Standard().MinimalYXRatioPercent);
            ArConUgUiDialogScaffold.ApplyOverlayPanelMetrics(panelRt, dialogMetrics);
            RefreshLocalizedLabels();
            overlayRoot.SetActive(true);
            inputScope?.Activate();
        }

        public void Hide()
        {
            inputScope?.Deactivate();
            if (overlayRoot != null)
            {
                overlayRoot.SetActive(false);
            }
        }

        public void RefreshLocalizedLabels()
        {
            if (!uiBuilt)
            {
                return;
            }
            titleLabel.text = HexLocalization.Get("feature_locked.title");
            bodyLabel.text = shownFeature.HasValue
                ? BuildBodyText(shownFeature.Value)
                : "";
            ArConUgUiDialogScaffold.SetButtonLabel(
                aboutButton, HexLocalization.Get("feature_locked.open_about"));
            ArConUgUiDialogScaffold.SetButtonLabel(
                closeButton, HexLocalization.Get("feature_locked.close"));
        }

        void OnAboutClicked()
        {
            // Hides first so this dialog's input scope is released before whatever OpenAbout
            // opens.
            Hide();
            OpenAbout?.Invoke();
        }
    }
}
