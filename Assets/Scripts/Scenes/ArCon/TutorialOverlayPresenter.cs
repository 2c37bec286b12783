/*
 * Builds and runs a modal tutorial overlay that steps through a fixed list of localized pages. The
 * backdrop and panel are created once under the given parent and stay hidden until needed. Show
 * activates them, restarts at the first step and turns on the input scope, and Hide reverses these
 * steps. Next advances until the last step, where it closes the overlay; Skip and the scope's
 * cancel action close it at once. RunUntilClosed lets a coroutine wait until the overlay has been
 * hidden.
 */
using System.Collections;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Assets.Scripts.Scenes.ArCon
{
	public class TutorialOverlayPresenter
	{
		private readonly RectTransform parent;
		private GameObject panel;
		private GameObject backdrop;
		private TextMeshProUGUI titleLabel;
		private TextMeshProUGUI bodyLabel;
		private TextMeshProUGUI skipLabel;
		private TextMeshProUGUI nextLabel;
		/// <summary>
		/// Held within 0 to the last key index: Show sets it to 0, and OnNext increments it only
		/// below the last index.
		/// </summary>
		private int stepIndex;
		private DialogLayoutMetrics dialogMetrics;
		private ArConDialogInputScope inputScope;
		private Button skipButton;
		private Button nextButton;

		/// <summary>
		/// Array order is page order, and the final entry switches the next label to done.
		/// </summary>
		private static readonly string[] TutorialStepKeys =
		{
			"tutorial.step1",
			"tutorial.step2",
			"tutorial.step3",
			"tutorial.step4"
		};

		public TutorialOverlayPresenter(RectTransform parent)
		{
			this.parent = parent;
		}

		/// <summary>
		/// Only the panel's active state counts; the backdrop is not checked.
		/// </summary>
		public bool IsVisible => panel != null && panel.activeSelf;

		public void EnsureBuilt()
		{
			// Later calls reuse the existing objects, so the panel is built at most once.
			if (panel != null)
				return;
			panel = BuildTutorialPanel(parent);
		}

		public void Show()
		{
			EnsureBuilt();
			stepIndex = 0;
			// Recomputed on each Show, but the button heights set while building keep the values
			// from that first computation.
			dialogMetrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
			if (backdrop != null)
				backdrop.SetActive(true);
			panel.SetActive(true);
			// Input handling is switched on only after the panel is active.
			inputScope?.Activate();
			UpdateStep();
		}

		public void Hide()
		{
			// Input is released before the objects are hidden.
			inputScope?.Deactivate();
			if (panel != null)
				panel.SetActive(false);
			if (backdrop != null)
				backdrop.SetActive(false);
		}

		public IEnumerator RunUntilClosed()
		{
			Show();
			// Checked once per frame; the loop ends after Skip, cancel, or Next on the last step
			// calls Hide.
			while (IsVisible)
				yield return null;
		}

		public void RefreshLocalizedLabels()
		{
			// Before the first build there are no labels to update.
			if (panel == null)
				return;
			UpdateStep();
		}

		private void OnSkip()
		{
			Hide();
		}

		private void OnNext()
		{
			// With four keys, Next on index 3 hides the overlay instead of moving to 4, which
			// keeps the index in range.
			if (stepIndex >= TutorialStepKeys.Length - 1)
			{
				Hide();
				return;
			}
			stepIndex++;
			UpdateStep();
		}

		private void UpdateStep()
		{
			if (titleLabel != null)
				titleLabel.text = HexLocalization.Get("tutorial.title");
			if (bodyLabel != null)
				bodyLabel.text = HexLocalization.Get(TutorialStepKeys[stepIndex]);
			if (skipLabel != null)
				skipLabel.text = HexLocalization.Get("tutorial.skip");
			if (nextLabel != null)
			{
				bool isLast = stepIndex >= TutorialStepKeys.Length - 1;
				nextLabel.text = HexLocalization.Get(isLast ? "tutorial.done" : "tutorial.next");
			}
		}

		private GameObject BuildTutorialPanel(RectTransform parentRt)
		{
			// Computed before the buttons below read ButtonHeight.
			dialogMetrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
			var backdropGo = new GameObject("TutorialBackdrop", typeof(RectTransform));
			var backdropRt = backdropGo.GetComponent<RectTransform>();
			// Stretched over the whole parent; as a raycast target it catches clicks meant for the
			// UI behind it.
			backdropRt.SetParent(parentRt, false);
			backdropRt.anchorMin = Vector2.zero;
			backdropRt.anchorMax = Vector2.one;
			backdropRt.offsetMin = Vector2.zero;
			backdropRt.offsetMax = Vector2.zero;
			var backdropImage = backdropGo.AddComponent<Image>();
			backdropImage.color = ArConUiTheme.ModalOverlay;
			backdropImage.raycastTarget = true;
			backdrop = backdropGo;
			// Created before the panel, so the panel is the later sibling and draws on top.
			backdropGo.SetActive(false);

			var panelGo = new GameObject("TutorialPanel", typeof(RectTransform));
			var panelRt = panelGo.GetComponent<RectTransform>();
			panelRt.SetParent(parentRt, false);
			// The anchors inset the panel 8% from each side and 12% from top and bottom.
			panelRt.anchorMin = new Vector2(0.08f, 0.12f);
			panelRt.anchorMax = new Vector2(0.92f, 0.88f);
			panelRt.offsetMin = Vector2.zero;
			panelRt.offsetMax = Vector2.zero;
			// Cancel input through the scope behaves exactly like Skip.
			inputScope = ArConDialogInputScope.Attach(panelRt);
			inputScope.SetCancelAction(OnSkip);
			var panelImage = panelGo.AddComponent<Image>();
			panelImage.color = ArConUiTheme.PanelBackground;
			var layout = panelGo.AddComponent<VerticalLayoutGroup>();
			layout.padding = new RectOffset(24, 24, 24, 24);
			layout.spacing = 16f;
			layout.childAlignment = TextAnchor.UpperCenter;
			layout.childControlWidth = true;
			// The group stretches child widths but leaves each child's height to the child.
			layout.childControlHeight = false;
			layout.childForceExpandWidth = true;

			var titleGo = new GameObject("Title", typeof(RectTransform));
			titleGo.transform.SetParent(panelGo.transform, false);
			titleLabel = titleGo.AddComponent<TextMeshProUGUI>();
			titleLabel.fontSize = MobileUiFontScale.ScaledTmpFontSize(36f);
			titleLabel.fontStyle = FontStyles.Bold;
			titleLabel.alignment = TextAlignmentOptions.Center;
			ArConUgUiStyles.ApplyTitleLabel(titleLabel);

			var bodyGo = new GameObject("Body", typeof(RectTransform));
			bodyGo.transform.SetParent(panelGo.transform, false);
			var bodyElement = bodyGo.AddComponent<LayoutElement>();
			bodyElement.flexibleHeight = 1f;
			bodyElement.minHeight = 240f;
			bodyLabel = bodyGo.AddComponent<TextMeshProUGUI>();
			bodyLabel.fontSize = MobileUiFontScale.ScaledTmpFontSize(22f);
			bodyLabel.alignment = TextAlignmentOptions.TopLeft;
			ArConUgUiStyles.SetWordWrapping(bodyLabel, true);
			ArConUgUiStyles.ApplyBodyLabel(bodyLabel);

			var rowGo = new GameObject("Buttons", typeof(RectTransform));
			rowGo.transform.SetParent(panelGo.transform, false);
			var rowLayout = rowGo.AddComponent<HorizontalLayoutGroup>();
			rowLayout.spacing = 16f;
			rowLayout.childAlignment = TextAnchor.MiddleCenter;
			rowLayout.childControlWidth = true;
			rowLayout.childForceExpandWidth = true;

			// The out overload returns each button's text component, so UpdateStep can relocalize
			// both buttons.
			skipButton = CreateOverlayButton(rowGo, "tutorial.skip", OnSkip, out skipLabel);
			nextButton = CreateOverlayButton(rowGo, "tutorial.next", OnNext, out nextLabel);
			// Next receives first focus, so a confirm press advances the tutorial.
			inputScope.SetFirstFocus(nextButton);

			// The panel is built hidden; only Show makes it visible.
			panelGo.SetActive(false);
			return panelGo;
		}

		private Button CreateOverlayButton(GameObject parent, string labelKey, UnityAction onClick, out TextMeshProUGUI labelOut)
		{
			var button = CreateOverlayButton(parent, labelKey, onClick);
			// Searches children because the text sits on the Label child, not on the button
			// object.
			labelOut = button.GetComponentInChildren<TextMeshProUGUI>();
			return button;
		}

		private Button CreateOverlayButton(GameObject parent, string labelKey, UnityAction onClick)
		{
			// The object name is taken from the key with its dots turned into underscores.
			var go = new GameObject(labelKey.Replace('.', '_'), typeof(RectTransform));
			go.transform.SetParent(parent.transform, false);
			var layout = go.AddComponent<LayoutElement>();
			layout.minHeight = dialogMetrics.ButtonHeight;
			layout.preferredHeight = dialogMetrics.ButtonHeight;
			layout.flexibleWidth = 1f;
			var image = go.AddComponent<Image>();
			var button = go.AddComponent<Button>();
			button.targetGraphic = image;
			var labelGo = new GameObject("Label", typeof(RectTransform));
			labelGo.transform.SetParent(go.transform, false);
			var labelRt = labelGo.GetComponent<RectTransform>();
			labelRt.anchorMin = Vector2.zero;
			labelRt.anchorMax = Vector2.one;
			labelRt.offsetMin = Vector2.zero;
			labelRt.offsetMax = Vector2.zero;
			var label = labelGo.AddComponent<TextMeshProUGUI>();
			label.alignment = TextAlignmentOptions.Center;
			label.text = HexLocalization.Get(labelKey);
			MobileUiFontScale.ApplyMenuActionButton(button, dialogMetrics);
			button.onClick.AddListener(onClick);
			// Registered with the input scope so it can move focus onto the button.
			ArConUgUiDialogScaffold.RegisterFocusable(inputScope, button);
			return button;
		}
	}
}
