/*
 * Runs the end-of-game result panel: a canvas, built in code, whose only control is a new-game
 * button in a bar along the bottom. Init stores the click callback, builds the UI and hides it.
 * Show enables the canvas, lays it out for the current screen, refreshes the label and activates
 * the dialog input scope. While the panel is open, Update redoes the layout whenever the screen
 * size changes. Hide only disables the canvas and input scope, so the built UI is kept for the
 * next Show.
 */
using System;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// End-of-game result panel: a Canvas overlay with a bottom action bar
    /// holding the new-game button.
    /// </summary>
    public class EndOfGameOverlayController : MonoBehaviour
    {
        const string ContentRootName = "VirtualScreenEndOfGameContent";
        // Bump when the runtime/editor layout of this overlay changes so stale
        // boot-time UI is rebuilt instead of reused.
        const int UiBuildVersion = 3;

        Canvas overlayCanvas;
        RectTransform contentRoot;
        RectTransform bottomBar;
        Button newGameButton;
        /// <summary>
        /// uiBuilt and builtUiVersion together decide whether BuildUiIfNeeded can reuse the
        /// existing content or must rebuild it.
        /// </summary>
        bool uiBuilt;
        int builtUiVersion;
        bool isOpen;
        /// <summary>
        /// Screen size at the last layout pass. Update compares against it so the layout is not
        /// redone every frame.
        /// </summary>
        int lastScreenWidth;
        int lastScreenHeight;
        DialogLayoutMetrics dialogMetrics;
        ArConDialogInputScope inputScope;
        /// <summary>
        /// Read through a lambda when the button is clicked, so calling Init again changes the
        /// action without rebuilding the button.
        /// </summary>
        Action onNewGameClicked;

        /// <summary>
        /// Hides right after building so the panel starts invisible until Show.
        /// </summary>
        public void Init(Action newGameAction)
        {
            onNewGameClicked = newGameAction;
            BuildUiIfNeeded();
            Hide();
        }

        public bool IsVisible => isOpen;

        public void Show()
        {
            BuildUiIfNeeded();
            isOpen = true;
            if (overlayCanvas != null)
            {
                overlayCanvas.enabled = true;
            }
            // Hide does not deactivate the GameObject, but something else may have. Activating it
            // here keeps Update and the layout below working.
            gameObject.SetActive(true);
            ApplyVirtualScreenLayout();
            RefreshLocalizedLabels();
            inputScope?.Activate();
        }

        public void RefreshLocalizedLabels()
        {
            if (newGameButton != null)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(
                    newGameButton, HexLocalization.Get("overlay.new_game"));
            }
        }

        /// <summary>
        /// The GameObject stays active, so Update keeps running but returns at once because isOpen
        /// is false.
        /// </summary>
        public void Hide()
        {
            isOpen = false;
            inputScope?.Deactivate();
            if (overlayCanvas != null)
            {
                overlayCanvas.enabled = false;
            }
        }

        /// <summary>
        /// Hides the overlay hosted under a dispatcher root, if it is visible.
        /// </summary>
        public static void HideHostedUnder(Transform dispatcherRoot)
        {
            if (dispatcherRoot == null)
            {
                return;
            }
            // Transform.Find with a plain name only matches a direct child of the dispatcher root.
            Transform found = dispatcherRoot.Find("EndOfGameOverlay");
            if (found == null)
            {
                return;
            }
            EndOfGameOverlayController controller =
                found.GetComponent<EndOfGameOverlayController>();
            if (controller != null && controller.IsVisible)
            {
                controller.Hide();
            }
        }

        void BuildUiIfNeeded()
        {
            if (uiBuilt && builtUiVersion == UiBuildVersion)
            {
                return;
            }
            // A version change rebuilds the content. The old root is destroyed at once so two
            // copies never exist, and the input scope is dropped because it lived on that root.
            if (contentRoot != null)
            {
                DestroyImmediate(contentRoot.gameObject);
                contentRoot = null;
                inputScope = null;
            }
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 50);
            overlayCanvas = GetComponent<Canvas>();

            // The content root stretches over the whole canvas with zero offsets.
            // ApplyVirtualScreenLayout narrows it later.
            GameObject contentGo = new GameObject(ContentRootName, typeof(RectTransform));
            contentRoot = contentGo.GetComponent<RectTransform>();
            contentRoot.SetParent(transform, false);
            contentRoot.anchorMin = Vector2.zero;
            contentRoot.anchorMax = Vector2.one;
            contentRoot.offsetMin = Vector2.zero;
            contentRoot.offsetMax = Vector2.zero;

            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // Cancel does nothing: the result panel is never closed by it.
            inputScope.SetCancelAction(() => { });

            dialogMetrics = DialogLayoutMetrics.Compute(GetMinimalYXRatioPercent());
            bottomBar = new GameObject("BottomBar", typeof(RectTransform))
                .GetComponent<RectTransform>();
            bottomBar.SetParent(contentRoot, false);
            EndOfGameOverlayLayout.ApplyBarRect(bottomBar, dialogMetrics);
            ArConUgUiStyles.ApplySolidFill(
                bottomBar.gameObject.AddComponent<Image>(),
                ArConUiTheme.PanelBackgroundSemiTransparent);
            newGameButton = ArConUgUiDialogScaffold.CreateActionButton(
                bottomBar, "NewGame",
                HexLocalization.Get("overlay.new_game"),
                () => onNewGameClicked?.Invoke(),
                dialogMetrics, inputScope);
            EndOfGameOverlayLayout.ApplyButtonRect(
                newGameButton.GetComponent<RectTransform>(), dialogMetrics);
            // Initial focus goes to the only action, the new-game button.
            inputScope.SetFirstFocus(newGameButton);

            RefreshLocalizedLabels();
            uiBuilt = true;
            builtUiVersion = UiBuildVersion;
        }

        /// <summary>
        /// Uses the user's settings when they exist and the standard settings otherwise, so the
        /// layout also works before any user config is loaded.
        /// </summary>
        float GetMinimalYXRatioPercent()
        {
            UserConf conf = UserConf.Instance;
            if (conf?.MyGameSettings != null)
            {
                return conf.MyGameSettings.MinimalYXRatioPercent;
            }
            return GameSettings.Standard().MinimalYXRatioPercent;
        }

        void ApplyVirtualScreenLayout()
        {
            // Stores the size first so Update sees this pass as current.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            float yxRatioPercent = GetMinimalYXRatioPercent();
            dialogMetrics = DialogLayoutMetrics.Compute(yxRatioPercent);

            if (contentRoot != null)
            {
                // Limits the content to the horizontal range 0 to 1 for the current Y/X ratio. The
                // bar and button then follow, because they hang from this root.
                VirtualScreenUiLayout.ApplyHorizontalBounds(
                    contentRoot, 0f, 1f, yxRatioPercent);
            }
            if (bottomBar != null)
            {
                EndOfGameOverlayLayout.ApplyBarRect(bottomBar, dialogMetrics);
            }
            if (newGameButton != null)
            {
                EndOfGameOverlayLayout.ApplyButtonRect(
                    newGameButton.GetComponent<RectTransform>(), dialogMetrics);
                // Applied on every layout pass so the button text scales with the metrics that
                // were just computed.
                MobileUiFontScale.ApplyMenuActionButton(newGameButton, dialogMetrics);
            }
        }

        void Update()
        {
            if (!isOpen)
            {
                return;
            }
            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
            {
                ApplyVirtualScreenLayout();
            }
        }
    }
}
