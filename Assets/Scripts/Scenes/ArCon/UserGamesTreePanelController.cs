/*
 * Runs a modal dialog for managing stored games: a tree of folders and games, plus
 * sharing-clipboard, QR-code and field-content zones that the user links by press-and-hold
 * dragging, or by tapping a row to open a context menu. Init wires the presenter callbacks and
 * builds the uGUI hierarchy, and Open passes the caller's callbacks to the presenter and shows the
 * panel. Pointer callbacks only record state: a hold press, a queued release or a queued drop.
 * Update sorts a held pointer into scroll, drag-arm or release, and LateUpdate then applies the
 * queued drop or release and may restart the hold. Operations are checked against feature gates
 * and mostly open overlay forms whose confirm actions call the presenter.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.App;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon {
    public class UserGamesTreePanelController : MonoBehaviour, IUserGamesDragHost {
        private const string ContentRootName = "VirtualScreenUserGamesContent";
        /// <summary>
        /// BuildUiIfNeeded compares builtUiVersion with this value. Raising it makes an already
        /// built hierarchy get destroyed and rebuilt on the next call.
        /// </summary>
        private const int UiBuildVersion = 15;

        /// <summary>
        /// Owns the tree data, the selection and the game operations. This controller forwards
        /// input to it and renders through the callbacks set in WirePresenter.
        /// </summary>
        private readonly UserGamesTreePresenter presenter = new UserGamesTreePresenter();
        private DispatcherScript disp;
        private Canvas panelCanvas;
        private RectTransform contentRoot;
        private RectTransform scrollContent;
        /// <summary>
        /// Together with builtUiVersion, this decides whether BuildUiIfNeeded can skip its work.
        /// </summary>
        private bool uiBuilt;
        private int builtUiVersion;
        /// <summary>
        /// Set by OpenPanel and cleared by HidePanel and ForceHideForQuit. Update, LateUpdate and
        /// the theme and localization refreshes do nothing while it is false.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Update compares the current screen size against these values to find out when the layout
        /// must be recomputed.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;
        private DialogLayoutMetrics dialogMetrics;

        private TextMeshProUGUI headerLabel;
        private UserGamesTreeListView treeListView;
        private RectTransform treeListRoot;
        private TextMeshProUGUI messageLabel;
        private Button cancelButton;
        private Button treeFocusButton;
        private ScrollRect outerScrollRect;
        private ScrollRect treeScrollRect;
        /// <summary>
        /// These hold the vertical-scroll setting captured when scrolling was frozen, and
        /// SetScrollRectsEnabled(true) puts it back.
        /// </summary>
        private bool treeScrollVerticalSaved = true;
        private bool outerScrollVerticalSaved = true;
        private UserGamesDropTarget sharingDrop;
        private UserGamesDropTarget fieldDrop;
        private UserGamesDropTarget qrDrop;
        private Image sharingImage;
        private Image fieldImage;
        private Image qrImage;
        private TextMeshProUGUI sharingLabel;
        private TextMeshProUGUI fieldLabel;
        private TextMeshProUGUI qrLabel;
        private CanvasGroup fieldCanvasGroup;
        private ArConDialogInputScope inputScope;

        private UserGamesContextOverlay contextOverlay;
        private UserGamesQrOverlay qrOverlay;

        private RectTransform dragGhost;
        private TextMeshProUGUI dragGhostLabel;

        /// <summary>
        /// The active drag state. BeginTransfer sets it and EndTransfer resets it. dropHandled
        /// stops a release from applying a second drop after ApplyDropNow has already run.
        /// </summary>
        private UserGamesTransferSourceKind activeSource;
        private string activeFilePath;
        private bool transferActive;
        private bool dropHandled;
        private UserGamesDropTarget hoveredDrop;

        /// <summary>
        /// Set when a direct clipboard read fails, so that a later OnWebClipboardPasteResult knows
        /// where the text should go.
        /// </summary>
        private PendingClipboardDrop pendingClipboardDrop;
        private string pendingClipboardFolder;

        /// <summary>
        /// Tracks the press that may become a tap, a scroll or an armed drag. holdCanArm is cleared
        /// once scrolling starts or the drag arms. holdCanArmInitial keeps the value from the start
        /// of the press so that a restarted hold can arm again.
        /// </summary>
        private bool holdPointerDown;
        private bool holdCanArm;
        private bool holdCanArmInitial;
        private bool holdScrollStarted;
        private UserGamesTransferSourceKind holdSource;
        private string holdFilePath;
        private NodeInfo holdNode;
        private Vector2 holdDownPos;
        private float holdStartTime;
        private Image holdHighlight;
        private Color holdHighlightRest;
        private bool scrollAxesFrozen;

        /// <summary>
        /// Pointer and drop callbacks only set these fields, and LateUpdate consumes them. A second
        /// call in the same frame overwrites the stored position or target.
        /// </summary>
        private bool pendingPhysicalRelease;
        private Vector2 pendingReleasePos;
        private bool pendingDrop;
        private UserGamesTransferTargetKind pendingDropTarget;
        private string pendingDropFolder;

        /// <summary>
        /// Records which destination is waiting for clipboard text that arrives asynchronously.
        /// </summary>
        private enum PendingClipboardDrop {
            None,
            ToField,
            ToFolder
        }

        public bool IsTransferActive {
            get { return transferActive; }
        }

        public UserGamesTransferSourceKind ActiveSource {
            get { return activeSource; }
        }

        /// <summary>
        /// The field zone can start a drag only while the presenter reports that the current
        /// content can be saved.
        /// </summary>
        public bool CanBeginFieldDrag {
            get { return presenter.CanSave(); }
        }

        /// <summary>
        /// Callbacks are wired before the UI is built, because BuildUiIfNeeded hands
        /// presenter.OnCancel to the input scope and cancel button. The closing HidePanel does not
        /// fire the closed callback, because IsPanelOpen is still false at that point.
        /// </summary>
        public void Init(DispatcherScript dispatcher) {
            disp = dispatcher;
            presenter.Init(dispatcher);
            WirePresenter();
            ArConUiStyleProvider.ThemeChanged += OnThemeChanged;
            BuildUiIfNeeded();
            HidePanel();
        }

        /// <summary>
        /// Unsubscribes from the static event, so the delegate no longer keeps this component
        /// reachable or calls into it after it is destroyed.
        /// </summary>
        private void OnDestroy() {
            ArConUiStyleProvider.ThemeChanged -= OnThemeChanged;
        }

        /// <summary>
        /// A closed panel catches up later, because OpenPanel also calls ApplyUnifiedUi.
        /// </summary>
        private void OnThemeChanged() {
            if (!isOpen) {
                return;
            }
            ApplyUnifiedUi();
        }

        /// <summary>
        /// Ignored while a context overlay is visible. Any queued release, queued drop or leftover
        /// transfer is cleared first, so each press starts from a clean state. The highlight's
        /// current colour is saved so that ClearHoldPress can restore it after the drag look. White
        /// is stored when no highlight is given.
        /// </summary>
        public void OnHoldPressBegan(
            UserGamesTransferSourceKind source,
            string storageFilePath,
            NodeInfo node,
            Vector2 screenPos,
            bool canArm,
            Image highlight) {
            if (contextOverlay != null && contextOverlay.IsVisible) {
                return;
            }
            pendingPhysicalRelease = false;
            pendingDrop = false;
            CleanupTransfer();

            holdPointerDown = true;
            holdCanArm = canArm;
            holdCanArmInitial = canArm;
            holdScrollStarted = false;
            holdSource = source;
            holdFilePath = storageFilePath;
            holdNode = node;
            holdDownPos = screenPos;
            holdStartTime = Time.unscaledTime;
            holdHighlight = highlight;
            holdHighlightRest = highlight != null ? highlight.color : Color.white;
        }

        /// <summary>
        /// The release is queued rather than handled here, so LateUpdate processes it after any
        /// drop reported in the same frame. It is ignored unless the classifier says pointer ends
        /// should be honoured.
        /// </summary>
        public void OnHoldPressEnded(Vector2 screenPos) {
            if (!UserGamesTapDragClassifier.ShouldHonorPointerEnd()) {
                return;
            }
            QueuePhysicalRelease(screenPos);
        }

        /// <summary>
        /// A cancel event carries no position, so the live pointer position is used as the release
        /// point.
        /// </summary>
        public void OnHoldPressCancelled() {
            if (!UserGamesTapDragClassifier.ShouldHonorPointerEnd()) {
                return;
            }
            QueuePhysicalRelease(CurrentScreenPointer());
        }

        /// <summary>
        /// Unlike OnHoldPressEnded, this path does not ask the classifier. It queues a release
        /// whenever a press or a transfer is active.
        /// </summary>
        public void OnDragGestureEnded(Vector2 screenPos) {
            if (!holdPointerDown && !transferActive) {
                return;
            }
            pendingPhysicalRelease = true;
            pendingReleasePos = screenPos;
        }

        /// <summary>
        /// Ignored when neither a press nor a transfer is active, so stray pointer-up events after
        /// cleanup leave no pending work.
        /// </summary>
        private void QueuePhysicalRelease(Vector2 screenPos) {
            if (!holdPointerDown && !transferActive) {
                return;
            }
            pendingPhysicalRelease = true;
            pendingReleasePos = screenPos;
        }

        /// <summary>
        /// Handles three cases. With nothing active, it only unfreezes scrolling if the scroll
        /// rects were left frozen. With a transfer active, it resolves the drop under the release
        /// point. Otherwise it decides whether the press was a tap.
        /// </summary>
        private void EndHoldFromPhysicalRelease(Vector2 screenPos) {
            if (!holdPointerDown && !transferActive) {
                if (scrollAxesFrozen) {
                    SetScrollRectsEnabled(true);
                }
                return;
            }
            if (transferActive) {
                FinishTransferFromScreen(screenPos);
                return;
            }

            // A tap needs a row node, no scroll during the press, and a release that the
            // classifier still counts as a tap relative to the press-down point.
            bool tap = holdPointerDown && holdNode != null
                       && !holdScrollStarted
                       && UserGamesTapDragClassifier.IsTapOnRelease(holdDownPos, screenPos);
            // The node and the frozen flag are read before ClearHoldPress, because it nulls
            // holdNode.
            NodeInfo tapNode = holdNode;
            bool unfreeze = scrollAxesFrozen;
            ClearHoldPress(true);
            if (unfreeze) {
                SetScrollRectsEnabled(true);
            }
            // The tap opens the row menu only after the hold state is cleared, so the menu starts
            // with no press pending.
            if (tap) {
                OnRowTapped(tapNode);
            }
        }

        /// <summary>
        /// The panel has no name or message inputs. Name reads return the default game name,
        /// message reads come from the playfield, and writes are discarded.
        /// </summary>
        private void WirePresenter() {
            presenter.ShowMessage = msg => {
                if (messageLabel != null) {
                    // A null message is shown as empty text.
                    messageLabel.text = msg ?? "";
                }
            };
            presenter.RequestTreeRefresh = RefreshTree;
            presenter.RequestHide = HidePanel;
            presenter.RequestConfirm = (message, onYes) => {
                contextOverlay?.ShowConfirm(message, onYes);
            };
            // The QR overlay is created on first use only.
            presenter.ShowQrOverlay = (texture, url) => {
                EnsureQrOverlay();
                qrOverlay.Show(texture, url);
            };
            presenter.GetNameFieldValue = UserGamesTreePresenter.DefaultGameName;
            presenter.SetNameFieldValue = _ => { };
            presenter.GetMsgFieldValue = () => presenter.PeekPlayfieldMessage();
            presenter.SetMsgFieldValue = _ => { };
        }

        /// <summary>
        /// Both load callbacks are wrapped so the drop zones refresh after a load, because the
        /// field zone's dim state depends on presenter.CanSave. presenter.Open runs before
        /// OpenPanel, so the tree refresh inside OpenPanel sees the newly opened state.
        /// </summary>
        public void Open(
            Action<Game, string> onLoaded,
            Func<GameSaveKind, string, bool, string> jsonProvider = null,
            SaveGameOptions options = null,
            string defaultName = null,
            string initialMsg = null,
            Action<string> onSaved = null,
            Action onClosed = null,
            Func<bool> canSaveCurrentField = null,
            Action<GameList, string> onListLoaded = null) {
            presenter.Open(
                (game, path) => {
                    onLoaded?.Invoke(game, path);
                    UpdateDropZoneStates();
                },
                jsonProvider,
                options,
                defaultName,
                initialMsg,
                onSaved,
                onClosed,
                canSaveCurrentField,
                (list, path) => {
                    onListLoaded?.Invoke(list, path);
                    UpdateDropZoneStates();
                });
            OpenPanel();
        }

        /// <summary>
        /// Works while the panel is closed. The object and canvas are shown temporarily, the manage
        /// content is hidden so only the confirm overlay appears, and both answers restore the
        /// hidden state. isOpen stays false, so Update, LateUpdate and IsPanelOpen treat the panel
        /// as closed throughout.
        /// </summary>
        public void RequestConfirm(string message, Action onYes) {
            BuildUiIfNeeded();
            bool transient = !isOpen;
            if (transient) {
                gameObject.SetActive(true);
                if (panelCanvas != null) {
                    panelCanvas.enabled = true;
                }
                SetManageContentVisible(false);
            }
            contextOverlay?.ShowConfirm(message, () => {
                // The caller's action runs before the temporary display is taken down again.
                onYes?.Invoke();
                if (transient) {
                    SetManageContentVisible(true);
                    if (panelCanvas != null) {
                        panelCanvas.enabled = false;
                    }
                    gameObject.SetActive(false);
                }
            }, () => {
                if (transient) {
                    SetManageContentVisible(true);
                    if (panelCanvas != null) {
                        panelCanvas.enabled = false;
                    }
                    gameObject.SetActive(false);
                }
            });
        }

        /// <summary>
        /// Toggles the direct children of contentRoot but skips any whose name contains "Context"
        /// or "Overlay", so overlay objects placed there stay visible. For example, the
        /// "UserGamesScroll" child is hidden while its overlay siblings remain.
        /// </summary>
        private void SetManageContentVisible(bool visible) {
            if (contentRoot == null) {
                return;
            }
            for (int i = 0; i < contentRoot.childCount; i++) {
                Transform child = contentRoot.GetChild(i);
                if (child == null || child.name.Contains("Context") || child.name.Contains("Overlay")) {
                    continue;
                }
                child.gameObject.SetActive(visible);
            }
        }

        public void ClosePanel() {
            HidePanel();
        }

        /// <summary>
        /// All four conditions must hold. A transient RequestConfirm display therefore reports
        /// false, because isOpen is not set.
        /// </summary>
        public bool IsPanelOpen {
            get { return isOpen && gameObject.activeInHierarchy && panelCanvas != null && panelCanvas.enabled; }
        }

        /// <summary>
        /// Deactivates the panel without deactivating the input scope, hiding the overlays or
        /// firing the presenter's closed callback, as HidePanel would.
        /// </summary>
        public void ForceHideForQuit() {
            CleanupTransfer();
            isOpen = false;
            if (panelCanvas != null) {
                panelCanvas.enabled = false;
            }
            gameObject.SetActive(false);
        }

        public void RefreshLocalizedUi() {
            if (!isOpen) {
                return;
            }
            ApplyUnifiedUi();
        }

        /// <summary>
        /// Skipped during a drag, so the rows are not rebuilt under an active transfer.
        /// </summary>
        public void RefreshTreeIfOpen() {
            if (!isOpen || transferActive) {
                return;
            }
            RefreshTree();
        }

        /// <summary>
        /// The pending target is consumed before it is used, so a repeated result cannot reuse it.
        /// ToFolder asks for a name and then pastes into the stored folder. Both None and ToField
        /// send the text to HandlePastedGameJson.
        /// </summary>
        public void OnWebClipboardPasteResult(string text) {
            PendingClipboardDrop target = pendingClipboardDrop;
            string folder = pendingClipboardFolder;
            pendingClipboardDrop = PendingClipboardDrop.None;
            pendingClipboardFolder = null;

            if (target == PendingClipboardDrop.ToFolder) {
                contextOverlay.ShowNamePrompt(
                    HexLocalization.Get("panel.name_label"),
                    UserGamesTreePresenter.DefaultGameName(),
                    name => presenter.PasteClipboardToFolder(folder, name, text));
                return;
            }

            presenter.HandlePastedGameJson(text);
        }

        /// <summary>
        /// Builds the UI, applies labels, fills the tree and lays out for the current screen before
        /// marking the panel open and showing it. The input scope is activated last, once its
        /// controls are visible.
        /// </summary>
        private void OpenPanel() {
            disp?.GameAudioSCR?.StopSfx();
            BuildUiIfNeeded();
            ApplyUnifiedUi();
            RefreshTree();
            ApplyVirtualScreenLayout();
            isOpen = true;
            if (panelCanvas != null) {
                panelCanvas.enabled = true;
            }
            gameObject.SetActive(true);
            inputScope?.Activate();
        }

        /// <summary>
        /// Any existing root is destroyed immediately rather than at frame end, so the old
        /// hierarchy does not exist alongside the new one under the same name. The references into
        /// the old tree are cleared, and the remaining fields are reassigned below.
        /// </summary>
        private void BuildUiIfNeeded() {
            if (uiBuilt && builtUiVersion == UiBuildVersion) {
                return;
            }
            if (contentRoot != null) {
                DestroyImmediate(contentRoot.gameObject);
                contentRoot = null;
                treeListView = null;
                treeListRoot = null;
            }
            // The flag stays false until the last step, so a build that stops partway is retried
            // on the next call.
            uiBuilt = false;

            // Metrics come first, because every element created below is sized from them.
            dialogMetrics = DialogLayoutMetrics.Compute(GetMinimalYXRatioPercent());
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 200);
            panelCanvas = GetComponent<Canvas>();
            contentRoot = ArConUgUiDialogScaffold.CreatePanelRoot(transform, ContentRootName);
            inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
            // A cancel from the input scope reaches the same presenter handler as the Cancel
            // button.
            inputScope.SetCancelAction(presenter.OnCancel);

            var scroll = ArConUgUiDialogScaffold.CreateScrollArea(
                contentRoot,
                dialogMetrics,
                "UserGamesScroll",
                setupInputModule: true,
                inputScope: inputScope);
            scrollContent = scroll.Content;
            outerScrollRect = scroll.ScrollRect;

            headerLabel = ArConUgUiDialogScaffold.CreateTitle(scrollContent, "Header", "", dialogMetrics);

            var tree = ArConUgUiDialogScaffold.CreateInsetScrollList(
                scrollContent, "TreeList", dialogMetrics, inputScope);
            treeListRoot = tree.Root;
            treeScrollRect = tree.ScrollRect;
            treeListView = new UserGamesTreeListView(tree.Content, tree.ScrollRect);
            treeListView.DragHost = this;
            treeListView.SetLayoutMetrics(dialogMetrics);
            // Directional keys go to the tree list for row navigation.
            inputScope.SetDirectionalKeyHandler(treeListView.TryHandleDirectionalKey);
            var treeImage = treeListRoot.GetComponent<Image>();
            // A Button with no transition is added on the list root so the list itself can take
            // focus. It is registered as the first focus target.
            treeFocusButton = treeListRoot.gameObject.AddComponent<Button>();
            treeFocusButton.targetGraphic = treeImage;
            treeFocusButton.transition = Selectable.Transition.None;
            ArConUgUiDialogScaffold.RegisterFocusable(inputScope, treeFocusButton);
            inputScope.SetFirstFocus(treeFocusButton);
            // Forwards the selection to the presenter and marks the row as selected when the node
            // has a path.
            treeListView.SelectionChanged += node => {
                presenter.OnTreeNodeSelected(node);
                if (!string.IsNullOrEmpty(node.FullPath)) {
                    treeListView.SetSelectedPath(node.FullPath);
                }
            };
            // Expanding or collapsing a node rebuilds the whole tree.
            treeListView.ExpandToggled += _ => RefreshTree();
            // The sharing and field zones act as both drop targets and drag sources. The QR zone
            // is only a target.
            sharingDrop = CreateDropZone(
                scrollContent,
                "SharingZone",
                UserGamesTransferTargetKind.SharingClipboard,
                UserGamesTransferSourceKind.SharingClipboard,
                out sharingImage,
                out sharingLabel);
            qrDrop = CreateDropOnlyZone(
                scrollContent,
                "QrZone",
                UserGamesTransferTargetKind.QrCode,
                out qrImage,
                out qrLabel);
            fieldDrop = CreateDropZone(
                scrollContent,
                "FieldZone",
                UserGamesTransferTargetKind.FieldContent,
                UserGamesTransferSourceKind.FieldContent,
                out fieldImage,
                out fieldLabel);
            // UpdateDropZoneStates dims the field zone through this group.
            fieldCanvasGroup = fieldDrop.gameObject.AddComponent<CanvasGroup>();

            messageLabel = ArConUgUiDialogScaffold.CreateLabel(
                scrollContent, "Message", dialogMetrics);
            ArConUgUiStyles.ApplyWarningLabel(messageLabel);
            MobileUiFontScale.ApplyTmpLabel(messageLabel, dialogMetrics, ArConUiStyleProvider.Current.WarningText);
            var messageLayout = messageLabel.gameObject.AddComponent<LayoutElement>();
            messageLayout.minHeight = dialogMetrics.MessageHeight;
            messageLayout.preferredHeight = dialogMetrics.MessageHeight;

            cancelButton = ArConUgUiDialogScaffold.CreateActionButton(
                scrollContent, "Cancel", presenter.OnCancel, dialogMetrics, inputScope);

            // The context overlay receives UpdateDropZoneStates as a callback.
            contextOverlay = new UserGamesContextOverlay(
                contentRoot, inputScope, dialogMetrics, UpdateDropZoneStates);
            // The ghost is created after the earlier children of contentRoot, so by uGUI sibling
            // order it draws on top of them.
            BuildDragGhost();
            uiBuilt = true;
            builtUiVersion = UiBuildVersion;
        }

        /// <summary>
        /// Adds a drag source to a drop-only zone and reuses the zone image as the press highlight,
        /// so the zone can both start and receive transfers.
        /// </summary>
        private UserGamesDropTarget CreateDropZone(
            Transform parent,
            string name,
            UserGamesTransferTargetKind targetKind,
            UserGamesTransferSourceKind sourceKind,
            out Image image,
            out TextMeshProUGUI label) {
            var target = CreateDropOnlyZone(parent, name, targetKind, out image, out label);
            var dragSource = target.gameObject.AddComponent<UserGamesDragSource>();
            dragSource.SourceKind = sourceKind;
            dragSource.Host = this;
            dragSource.Highlight = image;
            return target;
        }

        /// <summary>
        /// Reuses a styled action button, then removes its click listeners and visual transition so
        /// it acts only as a target. The label ignores raycasts, so hits land on the image, which
        /// carries the UserGamesDropTarget that RaycastDropTarget looks up.
        /// </summary>
        private UserGamesDropTarget CreateDropOnlyZone(
            Transform parent,
            string name,
            UserGamesTransferTargetKind targetKind,
            out Image image,
            out TextMeshProUGUI label) {
            var button = ArConUgUiDialogScaffold.CreateActionButton(
                parent, name, name, () => { }, dialogMetrics, inputScope);
            button.transition = Selectable.Transition.None;
            button.onClick.RemoveAllListeners();
            image = button.targetGraphic as Image;
            label = button.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null) {
                label.raycastTarget = false;
            }
            if (image != null) {
                image.raycastTarget = true;
            }
            var target = button.gameObject.AddComponent<UserGamesDropTarget>();
            target.TargetKind = targetKind;
            target.Host = this;
            target.TargetGraphic = image;
            return target;
        }

        /// <summary>
        /// Builds a 280-wide bar at button height that follows the pointer during a transfer.
        /// Centred anchors make anchoredPosition an offset from the parent's centre. The ghost and
        /// its text ignore raycasts, so they never hide the drop target under the pointer. The
        /// ghost starts inactive.
        /// </summary>
        private void BuildDragGhost() {
            var root = new GameObject("DragGhost", typeof(RectTransform));
            dragGhost = root.GetComponent<RectTransform>();
            dragGhost.SetParent(contentRoot, false);
            dragGhost.anchorMin = new Vector2(0.5f, 0.5f);
            dragGhost.anchorMax = new Vector2(0.5f, 0.5f);
            dragGhost.sizeDelta = new Vector2(280f, dialogMetrics.ButtonHeight);
            Image bg = root.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(bg, ArConUiStyleProvider.Current.ButtonBackground);
            bg.raycastTarget = false;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(root.transform, false);
            RectTransform textTransform = textGo.GetComponent<RectTransform>();
            textTransform.anchorMin = Vector2.zero;
            textTransform.anchorMax = Vector2.one;
            textTransform.offsetMin = Vector2.zero;
            textTransform.offsetMax = Vector2.zero;
            dragGhostLabel = textGo.AddComponent<TextMeshProUGUI>();
            dragGhostLabel.alignment = TextAlignmentOptions.Center;
            dragGhostLabel.raycastTarget = false;
            MobileUiFontScale.ApplyTmpLabel(dragGhostLabel, dialogMetrics, ArConUiStyleProvider.Current.ButtonText);
            root.SetActive(false);
        }

        /// <summary>
        /// Called by drag sources and by ArmHoldTransfer. It is refused while a context overlay is
        /// visible, which ArmHoldTransfer detects by checking transferActive afterwards. The
        /// message line is cleared so an old error does not remain during the new drag.
        /// </summary>
        public void BeginTransfer(UserGamesTransferSourceKind source, string storageFilePath) {
            if (contextOverlay != null && contextOverlay.IsVisible) {
                return;
            }
            transferActive = true;
            dropHandled = false;
            activeSource = source;
            activeFilePath = storageFilePath;
            if (dragGhost != null) {
                dragGhost.gameObject.SetActive(true);
                if (dragGhostLabel != null) {
                    dragGhostLabel.text = GhostLabel(source, storageFilePath);
                }
            }
            if (messageLabel != null) {
                messageLabel.text = "";
            }
        }

        /// <summary>
        /// Moves the ghost and updates hover highlighting for a drag driven by the event system.
        /// </summary>
        public void UpdateTransfer(PointerEventData eventData) {
            if (eventData == null) {
                return;
            }
            MoveGhostToScreen(eventData.position);
        }

        /// <summary>
        /// Resets only the transfer fields, ghost and hover. The hold state and the scroll freeze
        /// are left to CleanupTransfer.
        /// </summary>
        public void EndTransfer() {
            transferActive = false;
            activeSource = UserGamesTransferSourceKind.None;
            activeFilePath = null;
            if (dragGhost != null) {
                dragGhost.gameObject.SetActive(false);
            }
            ClearDropHover();
            dropHandled = false;
        }

        /// <summary>
        /// Only records the drop. LateUpdate applies it after the frame's Update and pointer
        /// handling, and it checks pendingDrop before the release, so a target's own report wins
        /// over the raycast at release.
        /// </summary>
        public void CompleteDrop(UserGamesTransferTargetKind target, string folderPath) {
            if (!transferActive) {
                return;
            }
            pendingDrop = true;
            pendingDropTarget = target;
            pendingDropFolder = folderPath;
        }

        /// <summary>
        /// The source and path are copied before the operation. The forms opened by
        /// HandleTransferOp capture these values, and their confirm actions run after
        /// CleanupTransfer has nulled activeFilePath.
        /// </summary>
        private void ApplyDropNow(UserGamesTransferTargetKind target, string folderPath) {
            if (!transferActive) {
                return;
            }
            dropHandled = true;
            UserGamesTransferSourceKind source = activeSource;
            string filePath = activeFilePath;
            UserGamesTransferOp op = UserGamesTransferPlanner.Plan(source, target);
            // The planner returns None for a source and target pair it does not support. The user
            // sees the invalid-drop message and the transfer is cleared.
            if (op == UserGamesTransferOp.None) {
                if (messageLabel != null) {
                    messageLabel.text = HexLocalization.Get("msg.drop_invalid");
                }
                CleanupTransfer();
                return;
            }
            // Storage moves are checked again here, because the hover check only controls
            // highlighting.
            if (op == UserGamesTransferOp.MoveStoredItem
                && !UserGamesTransferPlanner.IsValidStorageMove(
                    filePath, folderPath, source == UserGamesTransferSourceKind.StorageFolder)) {
                CleanupTransfer();
                return;
            }
            // Most operations only open a form. The transfer is cleaned up right away, before the
            // form is answered.
            HandleTransferOp(op, filePath, folderPath);
            CleanupTransfer();
        }

        /// <summary>
        /// Validity is checked in three layers: the planner's source and target pair, then the
        /// storage-move check for folder targets, then rejection of a file dropped onto its own
        /// entry. At most one target stays highlighted. Hovering a new valid target clears the
        /// previous one, and an un-hover only affects the currently tracked target.
        /// </summary>
        public void SetDropHover(UserGamesDropTarget target, bool hovered) {
            if (!transferActive || target == null) {
                return;
            }
            bool valid = UserGamesTransferPlanner.IsValidDrop(activeSource, target.TargetKind);
            if (valid && target.TargetKind == UserGamesTransferTargetKind.Folder
                && (activeSource == UserGamesTransferSourceKind.StorageFile
                    || activeSource == UserGamesTransferSourceKind.StorageFolder)) {
                valid = UserGamesTransferPlanner.IsValidStorageMove(
                    activeFilePath, target.FolderPath,
                    activeSource == UserGamesTransferSourceKind.StorageFolder);
            }
            // For a StorageFile target, FolderPath is compared with the dragged path. Equal paths
            // mean the item is over itself.
            if (valid && target.TargetKind == UserGamesTransferTargetKind.StorageFile
                && activeSource == UserGamesTransferSourceKind.StorageFile
                && !string.IsNullOrEmpty(activeFilePath)
                && activeFilePath == target.FolderPath) {
                valid = false;
            }
            if (hovered && valid) {
                if (hoveredDrop != null && hoveredDrop != target) {
                    hoveredDrop.SetHighlighted(false);
                }
                hoveredDrop = target;
                target.SetHighlighted(true);
            } else if (!hovered && hoveredDrop == target) {
                target.SetHighlighted(false);
                hoveredDrop = null;
            }
        }

        /// <summary>
        /// Selects the node in the presenter and the list, rebuilds the tree, and opens a menu
        /// whose items depend on the node's path and whether it is a folder.
        /// </summary>
        public void OnRowTapped(NodeInfo node) {
            if (node == null) {
                return;
            }
            presenter.OnTreeNodeSelected(node);
            treeListView?.SetSelectedPath(node.FullPath);
            RefreshTree();
            contextOverlay.ShowActionMenu(
                UserGamesContextMenuRules.ForPath(node.FullPath, node.IsFolder),
                item => HandleContextItem(node, item));
        }

        /// <summary>
        /// Scrolling is frozen before the transfer begins, so the list stops under the finger. If
        /// BeginTransfer was refused, the freeze is undone. Otherwise the scroll rects' own drags
        /// are ended and the ghost is placed at the pointer immediately.
        /// </summary>
        private void ArmHoldTransfer() {
            // Cleared first, so Update cannot arm a second time during the same press.
            holdCanArm = false;
            if (holdHighlight != null) {
                holdHighlight.color = ArConUiTheme.DragArmedBackground;
            }
            SetScrollRectsEnabled(false);
            BeginTransfer(holdSource, holdFilePath);
            if (!transferActive) {
                SetScrollRectsEnabled(true);
                return;
            }
            ReleaseScrollDragFlags();
            MoveGhostToScreen(CurrentScreenPointer());
        }

        /// <summary>
        /// Applies a drop on the target under the release point if none was handled yet. A release
        /// over empty space only cleans up.
        /// </summary>
        private void FinishTransferFromScreen(Vector2 screenPos) {
            if (transferActive && !dropHandled) {
                UserGamesDropTarget target = RaycastDropTarget(screenPos);
                if (target != null) {
                    ApplyDropNow(target.TargetKind, target.FolderPath);
                    return;
                }
            }
            CleanupTransfer();
        }

        /// <summary>
        /// Clears the pending flags first, so LateUpdate cannot act on stale work. It then ends the
        /// transfer, unfreezes and releases the scroll rects, and restores the press highlight.
        /// </summary>
        private void CleanupTransfer() {
            pendingPhysicalRelease = false;
            pendingDrop = false;
            EndTransfer();
            SetScrollRectsEnabled(true);
            ReleaseScrollDragFlags();
            ClearHoldPress(true);
        }

        private void ClearHoldPress(bool restoreHighlight) {
            if (restoreHighlight && holdHighlight != null) {
                holdHighlight.color = holdHighlightRest;
            }
            holdPointerDown = false;
            holdCanArm = false;
            holdCanArmInitial = false;
            holdScrollStarted = false;
            holdSource = UserGamesTransferSourceKind.None;
            holdFilePath = null;
            holdNode = null;
            holdHighlight = null;
        }

        /// <summary>
        /// A null camera suits the Screen Space Overlay canvas set up in BuildUiIfNeeded. After
        /// moving, it un-hovers a previous target that is no longer under the pointer and hovers
        /// the new one. For example, moving from the sharing zone to the QR zone un-highlights
        /// sharing first.
        /// </summary>
        private void MoveGhostToScreen(Vector2 screenPos) {
            if (!transferActive || dragGhost == null || contentRoot == null) {
                return;
            }
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                contentRoot, screenPos, null, out local);
            dragGhost.anchoredPosition = local;

            UserGamesDropTarget target = RaycastDropTarget(screenPos);
            if (hoveredDrop != null && hoveredDrop != target) {
                SetDropHover(hoveredDrop, false);
            }
            if (target != null) {
                SetDropHover(target, true);
            }
        }

        /// <summary>
        /// Takes the first hit in the event system's sorted order that has a drop target on it or
        /// on a parent, since hits often land on child graphics. Folder and StorageFile targets
        /// whose path equals the dragged path are skipped, so the source row under the pointer
        /// cannot capture the release.
        /// </summary>
        private UserGamesDropTarget RaycastDropTarget(Vector2 screenPos) {
            if (EventSystem.current == null) {
                return null;
            }
            var ped = new PointerEventData(EventSystem.current) { position = screenPos };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(ped, results);
            for (int i = 0; i < results.Count; i++) {
                GameObject go = results[i].gameObject;
                if (go == null) {
                    continue;
                }
                UserGamesDropTarget target = go.GetComponent<UserGamesDropTarget>()
                                              ?? go.GetComponentInParent<UserGamesDropTarget>();
                if (target == null) {
                    continue;
                }
                if ((target.TargetKind == UserGamesTransferTargetKind.Folder
                     || target.TargetKind == UserGamesTransferTargetKind.StorageFile)
                    && target.FolderPath == activeFilePath) {
                    continue;
                }
                return target;
            }
            return null;
        }

        /// <summary>
        /// Snapshots the press before a drop or release clears it. It stores the initial arm
        /// permission, so a restarted hold can arm even if scrolling had cleared holdCanArm.
        /// </summary>
        private GestureSeed CaptureGestureSeed() {
            return new GestureSeed {
                valid = holdPointerDown || transferActive,
                source = holdSource,
                path = holdFilePath,
                node = holdNode,
                highlight = holdHighlight,
                canArm = holdCanArmInitial
            };
        }

        /// <summary>
        /// The classifier decides, based on whether the pointer end is not honoured and whether a
        /// press was recorded. No restart happens for a None source or while an overlay, such as a
        /// form just opened by the drop, is visible. The restart uses the live pointer as the new
        /// press-down point and resets the timer.
        /// </summary>
        private void RestartHoldIfStillDown(GestureSeed seed) {
            if (!UserGamesTapDragClassifier.ShouldRestartHoldAfterGesture(
                !UserGamesTapDragClassifier.ShouldHonorPointerEnd(),
                seed.valid)) {
                return;
            }
            if (seed.source == UserGamesTransferSourceKind.None) {
                return;
            }
            if (contextOverlay != null && contextOverlay.IsVisible) {
                return;
            }
            OnHoldPressBegan(
                seed.source,
                seed.path,
                seed.node,
                CurrentScreenPointer(),
                seed.canArm,
                seed.highlight);
        }

        /// <summary>
        /// Builds a left-button event because ScrollRect.OnEndDrag ignores other buttons. This
        /// clears each scroll rect's internal dragging state, so a drag it began before arming
        /// stops driving its content.
        /// </summary>
        private void ReleaseScrollDragFlags() {
            PointerEventData ped = null;
            if (EventSystem.current != null) {
                ped = new PointerEventData(EventSystem.current) {
                    button = PointerEventData.InputButton.Left
                };
            }
            ReleaseOneScroll(treeScrollRect, ped);
            ReleaseOneScroll(outerScrollRect, ped);
        }

        private static void ReleaseOneScroll(ScrollRect scroll, PointerEventData ped) {
            if (scroll == null || ped == null) {
                return;
            }
            scroll.OnEndDrag(ped);
        }

        /// <summary>
        /// Both directions are idempotent through scrollAxesFrozen. For example, a tree with
        /// vertical true is saved as true and set to false. A second freeze cannot overwrite the
        /// saved value with false, and the unfreeze restores true. Horizontal scrolling stays off
        /// after either call.
        /// </summary>
        private void SetScrollRectsEnabled(bool enabled) {
            if (enabled) {
                if (!scrollAxesFrozen) {
                    return;
                }
                scrollAxesFrozen = false;
                if (treeScrollRect != null) {
                    treeScrollRect.vertical = treeScrollVerticalSaved;
                    treeScrollRect.horizontal = false;
                    treeScrollRect.StopMovement();
                }
                if (outerScrollRect != null) {
                    outerScrollRect.vertical = outerScrollVerticalSaved;
                    outerScrollRect.horizontal = false;
                    outerScrollRect.StopMovement();
                }
                return;
            }

            if (scrollAxesFrozen) {
                return;
            }
            scrollAxesFrozen = true;
            if (treeScrollRect != null) {
                treeScrollVerticalSaved = treeScrollRect.vertical;
                treeScrollRect.StopMovement();
                treeScrollRect.vertical = false;
                treeScrollRect.horizontal = false;
            }
            if (outerScrollRect != null) {
                outerScrollVerticalSaved = outerScrollRect.vertical;
                outerScrollRect.StopMovement();
                outerScrollRect.vertical = false;
                outerScrollRect.horizontal = false;
            }
        }

        /// <summary>
        /// Uses the first touch when any exist and the mouse otherwise. The mouse's Vector3 drops
        /// its z component in the conversion.
        /// </summary>
        private static Vector2 CurrentScreenPointer() {
            if (Input.touchCount > 0) {
                return Input.GetTouch(0).position;
            }
            return Input.mousePosition;
        }

        /// <summary>
        /// Delete has no feature requirement, and neither does any item not listed.
        /// </summary>
        public static Feature? RequiredFeatureFor(UserGamesContextMenuItem item) {
            switch (item) {
                case UserGamesContextMenuItem.CreateFolder:
                case UserGamesContextMenuItem.Rename:
                    return Feature.SavingArea;
                case UserGamesContextMenuItem.CreateListFromFolder:
                    return Feature.GameLists;
                default:
                    return null;
            }
        }

        /// <summary>
        /// ShareField, ShareStoredFile, LoadStoredFile and PasteClipboardToField fall to the
        /// default and are not gated.
        /// </summary>
        public static Feature? RequiredFeatureFor(UserGamesTransferOp op) {
            switch (op) {
                case UserGamesTransferOp.SaveFieldToFolder:
                case UserGamesTransferOp.PasteClipboardToFolder:
                case UserGamesTransferOp.MoveStoredItem:
                    return Feature.SavingArea;
                case UserGamesTransferOp.UniteIntoGameList:
                    return Feature.GameLists;
                case UserGamesTransferOp.GenerateQrFromStoredFile:
                case UserGamesTransferOp.GenerateQrFromField:
                    return Feature.QrCode;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Checks the feature gate before showing any prompt. The presenter is called only when the
        /// user confirms in the overlay.
        /// </summary>
        private void HandleContextItem(NodeInfo node, UserGamesContextMenuItem item) {
            Feature? required = RequiredFeatureFor(item);
            if (required.HasValue && !FeatureGate.TryUse(required.Value, null)) {
                return;
            }
            switch (item) {
                case UserGamesContextMenuItem.CreateFolder:
                    contextOverlay.ShowNamePrompt(
                        HexLocalization.Get("panel.create_folder"),
                        "",
                        name => presenter.CreateFolderAt(node.FullPath, name));
                    break;
                case UserGamesContextMenuItem.Rename:
                    contextOverlay.ShowNamePrompt(
                        HexLocalization.Get("panel.rename"),
                        node.Name,
                        name => presenter.RenamePath(node.FullPath, name));
                    break;
                case UserGamesContextMenuItem.Delete:
                    // The confirm text depends on whether a folder or a single game is being
                    // deleted.
                    string message = node.IsFolder
                        ? HexLocalization.Get("msg.confirm_delete_folder")
                        : HexLocalization.Get("msg.confirm_delete_game");
                    contextOverlay.ShowConfirm(message, () => presenter.DeletePath(node.FullPath));
                    break;
                case UserGamesContextMenuItem.CreateListFromFolder:
                    contextOverlay.ShowNamePrompt(
                        HexLocalization.Get("panel.create_list"),
                        HexLocalization.Get("gamelist.default_name"),
                        name => presenter.CreateListFromFolder(node.FullPath, name));
                    break;
            }
        }

        /// <summary>
        /// Checks the operation's feature gate, then either opens the matching overlay form or acts
        /// directly. MoveStoredItem calls the presenter at once with no form, and the clipboard
        /// operations first try to read the clipboard.
        /// </summary>
        private void HandleTransferOp(UserGamesTransferOp op, string filePath, string folderPath) {
            Feature? required = RequiredFeatureFor(op);
            if (required.HasValue && !FeatureGate.TryUse(required.Value, null)) {
                return;
            }
            switch (op) {
                case UserGamesTransferOp.SaveFieldToFolder:
                    contextOverlay.ShowSaveForm(
                        UserGamesTreePresenter.DefaultGameName(),
                        presenter.PeekPlayfieldListMessage(),
                        presenter.PeekPlayfieldMessage(),
                        presenter.GetSaveKindUiStateForPlayfield(),
                        presenter.SelectedSaveKind,
                        (name, msg, kind, currentGameOnly) => presenter.SaveToFolder(
                            folderPath, name, msg, kind, currentGameOnly));
                    break;
                case UserGamesTransferOp.ShareField:
                    contextOverlay.ShowShareForm(
                        presenter.PeekPlayfieldListMessage(),
                        presenter.PeekPlayfieldMessage(),
                        presenter.GetSaveKindUiStateForPlayfield(),
                        presenter.SelectedSaveKind,
                        (msg, kind, currentGameOnly) => presenter.ShareFieldContent(msg, kind, currentGameOnly),
                        showCurrentGameOnly: true);
                    break;
                case UserGamesTransferOp.ShareStoredFile:
                    // A stored file offers its stored message in both message slots, starts at
                    // TaskOnly and hides the current-game-only option. The confirm action ignores
                    // that flag.
                    contextOverlay.ShowShareForm(
                        presenter.PeekStoredMessage(filePath),
                        presenter.PeekStoredMessage(filePath),
                        presenter.GetSaveKindUiStateForStoredFile(filePath),
                        GameSaveKind.TaskOnly,
                        (msg, kind, _) => presenter.ShareStoredGame(filePath, msg, kind),
                        showCurrentGameOnly: false);
                    break;
                case UserGamesTransferOp.LoadStoredFile:
                    // The load form preselects the richest kind the stored file allows.
                    SaveKindUiState loadState = presenter.GetSaveKindUiStateForStoredFile(filePath);
                    contextOverlay.ShowLoadForm(
                        loadState,
                        PreferredLoadKind(loadState),
                        kind => presenter.LoadFromStorage(filePath, kind));
                    break;
                case UserGamesTransferOp.PasteClipboardToFolder:
                    BeginClipboardToFolder(folderPath);
                    break;
                case UserGamesTransferOp.PasteClipboardToField:
                    BeginClipboardToField();
                    break;
                case UserGamesTransferOp.MoveStoredItem:
                    presenter.MovePathToFolder(filePath, folderPath);
                    break;
                case UserGamesTransferOp.UniteIntoGameList:
                    BeginUniteIntoGameList(filePath, folderPath);
                    break;
                case UserGamesTransferOp.GenerateQrFromStoredFile:
                    contextOverlay.ShowShareForm(
                        presenter.PeekStoredMessage(filePath),
                        presenter.PeekStoredMessage(filePath),
                        presenter.GetSaveKindUiStateForStoredFile(filePath),
                        GameSaveKind.TaskOnly,
                        (msg, kind, _) => presenter.GenerateQrFromStoredFile(filePath, msg, kind),
                        showCurrentGameOnly: false);
                    break;
                case UserGamesTransferOp.GenerateQrFromField:
                    contextOverlay.ShowShareForm(
                        presenter.PeekPlayfieldListMessage(),
                        presenter.PeekPlayfieldMessage(),
                        presenter.GetSaveKindUiStateForPlayfield(),
                        presenter.SelectedSaveKind,
                        (msg, kind, currentGameOnly) => presenter.GenerateQrFromField(
                            msg, kind, currentGameOnly),
                        showCurrentGameOnly: true);
                    break;
            }
        }

        /// <summary>
        /// Picks the richest selectable kind. For example, a state that allows a solution but not a
        /// saved state gives WithSolution, and one that allows neither gives TaskOnly.
        /// </summary>
        private static GameSaveKind PreferredLoadKind(SaveKindUiState state) {
            if (state.CanSelectState) {
                return GameSaveKind.WithState;
            }
            if (state.CanSelectSolution) {
                return GameSaveKind.WithSolution;
            }
            return GameSaveKind.TaskOnly;
        }

        /// <summary>
        /// Does nothing for empty paths or a drop onto the same item. The prompt's default name is
        /// the target's last path segment, for example "Puzzles" for "lists/Puzzles", and its
        /// default message is the target's stored message.
        /// </summary>
        private void BeginUniteIntoGameList(string sourcePath, string targetPath) {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath)) {
                return;
            }
            if (sourcePath == targetPath) {
                return;
            }
            string defaultName = NodeNameOf(targetPath);
            string defaultMsg = presenter.PeekStoredMessage(targetPath);
            contextOverlay.ShowNameMsgPrompt(
                HexLocalization.Get("panel.unite_list"),
                defaultName,
                defaultMsg,
                (name, msg) => presenter.UniteStoredLeaves(sourcePath, targetPath, name, msg));
        }

        /// <summary>
        /// Returns the text after the last '/'. For example, "a/b/c" gives "c", "c" gives "c", and
        /// "a/" gives an empty string.
        /// </summary>
        private static string NodeNameOf(string path) {
            if (string.IsNullOrEmpty(path)) {
                return "";
            }
            int slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>
        /// If the direct read fails, the pending field target is recorded so that a later
        /// OnWebClipboardPasteResult delivers the text. The platform error is shown, or the
        /// localized denied message when the error is empty.
        /// </summary>
        private void BeginClipboardToField() {
            if (!PlatformGameIO.TryReadClipboard(out string text, out string err)) {
                pendingClipboardDrop = PendingClipboardDrop.ToField;
                presenter.ShowMessage(string.IsNullOrEmpty(err)
                    ? HexLocalization.Get("msg.clipboard_denied")
                    : err);
                return;
            }
            presenter.HandlePastedGameJson(text);
        }

        /// <summary>
        /// Works like BeginClipboardToField, but it also remembers the folder and asks for a name
        /// before pasting.
        /// </summary>
        private void BeginClipboardToFolder(string folderPath) {
            if (!PlatformGameIO.TryReadClipboard(out string text, out string err)) {
                pendingClipboardDrop = PendingClipboardDrop.ToFolder;
                pendingClipboardFolder = folderPath;
                presenter.ShowMessage(string.IsNullOrEmpty(err)
                    ? HexLocalization.Get("msg.clipboard_denied")
                    : err);
                return;
            }
            contextOverlay.ShowNamePrompt(
                HexLocalization.Get("panel.name_label"),
                UserGamesTreePresenter.DefaultGameName(),
                name => presenter.PasteClipboardToFolder(folderPath, name, text));
        }

        /// <summary>
        /// Besides the tracked target, it clears the sharing and field zones directly, so their
        /// highlight is off even if they were highlighted without being tracked.
        /// </summary>
        private void ClearDropHover() {
            if (hoveredDrop != null) {
                hoveredDrop.SetHighlighted(false);
                hoveredDrop = null;
            }
            sharingDrop?.SetHighlighted(false);
            fieldDrop?.SetHighlighted(false);
        }

        /// <summary>
        /// Zone sources get their fixed zone label. Storage sources show the last path segment, and
        /// an empty path falls back to the panel title.
        /// </summary>
        private static string GhostLabel(
            UserGamesTransferSourceKind source,
            string filePath) {
            switch (source) {
                case UserGamesTransferSourceKind.FieldContent:
                    return HexLocalization.Get("panel.field_content");
                case UserGamesTransferSourceKind.SharingClipboard:
                    return HexLocalization.Get("panel.sharing_clipboard");
                default:
                    if (string.IsNullOrEmpty(filePath)) {
                        return HexLocalization.Get("panel.manage_games");
                    }
                    int slash = filePath.LastIndexOf('/');
                    return slash < 0 ? filePath : filePath.Substring(slash + 1);
            }
        }

        /// <summary>
        /// The root is expanded and the selection is set before Rebuild, so the rebuilt rows
        /// reflect both. The drag host is assigned again each time.
        /// </summary>
        private void RefreshTree() {
            if (treeListView == null) {
                return;
            }
            treeListView.EnsureRootExpanded();
            treeListView.DragHost = this;
            if (!string.IsNullOrEmpty(presenter.SelectedFilePath)) {
                treeListView.SetSelectedPath(presenter.SelectedFilePath);
            }
            treeListView.Rebuild(presenter.GetStore());
            UpdateDropZoneStates();
        }

        /// <summary>
        /// Besides the labels, it clears the message and hides the context overlay, so a theme or
        /// language change while the panel is open closes any open prompt.
        /// </summary>
        private void ApplyUnifiedUi() {
            if (headerLabel != null) {
                headerLabel.text = HexLocalization.Get("panel.manage_games");
            }
            if (sharingLabel != null) {
                sharingLabel.text = HexLocalization.Get("panel.sharing_clipboard");
            }
            if (qrLabel != null) {
                qrLabel.text = HexLocalization.Get("panel.qr_code");
            }
            if (fieldLabel != null) {
                fieldLabel.text = HexLocalization.Get("panel.field_content");
            }
            if (cancelButton != null) {
                ArConUgUiDialogScaffold.SetButtonLabel(
                    cancelButton, HexLocalization.Get("panel.close"));
            }
            if (messageLabel != null) {
                messageLabel.text = "";
            }
            contextOverlay?.Hide();
            UpdateDropZoneStates();
        }

        /// <summary>
        /// The field zone drops to 0.45 alpha when nothing can be saved. The QR zone gets the
        /// locked look from the feature gate. The tree height is reset to the metrics value through
        /// a result that has only Root filled in.
        /// </summary>
        private void UpdateDropZoneStates() {
            bool canSave = presenter.CanSave();
            if (fieldCanvasGroup != null) {
                fieldCanvasGroup.alpha = canSave ? 1f : 0.45f;
            }
            FeatureGate.ApplyLockedLook(qrDrop, Feature.QrCode);
            if (treeListRoot != null) {
                ArConUgUiDialogScaffold.SetInsetScrollListHeight(
                    new ArConUgUiDialogScaffold.InsetScrollListResult { Root = treeListRoot },
                    dialogMetrics.TreeViewportHeight);
            }
        }

        /// <summary>
        /// Created under this object rather than contentRoot, so BuildUiIfNeeded does not destroy
        /// it and SetManageContentVisible does not toggle it.
        /// </summary>
        private void EnsureQrOverlay() {
            if (qrOverlay != null) {
                return;
            }
            qrOverlay = new UserGamesQrOverlay(transform);
        }

        /// <summary>
        /// wasOpen is read before any state changes, so the closed callback fires only when the
        /// panel was visibly open. The call from Init and repeated hides do not fire it.
        /// </summary>
        private void HidePanel() {
            bool wasOpen = IsPanelOpen;

            inputScope?.Deactivate();
            contextOverlay?.Hide();
            qrOverlay?.Hide();
            isOpen = false;
            CleanupTransfer();
            if (dragGhost != null) {
                dragGhost.gameObject.SetActive(false);
            }
            if (panelCanvas != null) {
                panelCanvas.enabled = false;
            }
            gameObject.SetActive(false);

            if (wasOpen) {
                presenter.FireClosedCallback();
            }
        }

        /// <summary>
        /// Falls back to the standard settings when no user settings are available.
        /// </summary>
        private float GetMinimalYXRatioPercent() {
            if (disp?.MyUserConf?.MyGameSettings != null) {
                return disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent;
            }
            return GameSettings.Standard().MinimalYXRatioPercent;
        }

        /// <summary>
        /// The screen size is recorded first, so Update stops triggering this until the size
        /// changes again. The new metrics then go to the overlay, the root bounds, the scroll
        /// content and the tree.
        /// </summary>
        private void ApplyVirtualScreenLayout() {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            dialogMetrics = DialogLayoutMetrics.Compute(GetMinimalYXRatioPercent());
            contextOverlay?.SetMetrics(dialogMetrics);

            if (contentRoot != null) {
                VirtualScreenUiLayout.ApplyHorizontalBounds(contentRoot, 0f, 1f, GetMinimalYXRatioPercent());
            }
            if (scrollContent != null) {
                ArConUgUiDialogScaffold.ApplyDialogMetrics(scrollContent, dialogMetrics);
            }
            if (treeListView != null) {
                treeListView.SetLayoutMetrics(dialogMetrics);
                RefreshTree();
            }
        }

        /// <summary>
        /// A queued release only keeps the ghost following the pointer until LateUpdate handles it.
        /// When the classifier reports that a pointer end should be honoured, the live position is
        /// queued as a release. Otherwise a held press is classified by distance and elapsed time:
        /// a scroll bars arming, and an ArmDrag result arms the drag while arming is still allowed.
        /// </summary>
        private void Update() {
            if (!isOpen) {
                return;
            }
            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight) {
                ApplyVirtualScreenLayout();
            }
            if (pendingPhysicalRelease) {
                if (transferActive) {
                    MoveGhostToScreen(CurrentScreenPointer());
                }
                return;
            }
            if (!holdPointerDown && !transferActive) {
                return;
            }
            Vector2 screenPos = CurrentScreenPointer();
            if (UserGamesTapDragClassifier.ShouldHonorPointerEnd()) {
                QueuePhysicalRelease(screenPos);
                return;
            }
            if (!transferActive) {
                // Uses unscaled time, so the hold timing does not change with Time.timeScale.
                float elapsed = Time.unscaledTime - holdStartTime;
                UserGamesPointerIntent intent = UserGamesTapDragClassifier.ClassifyWhileHeld(
                    holdDownPos, screenPos, elapsed);
                if (intent == UserGamesPointerIntent.Scroll) {
                    holdScrollStarted = true;
                    holdCanArm = false;
                } else if (intent == UserGamesPointerIntent.ArmDrag && holdCanArm) {
                    ArmHoldTransfer();
                }
            }
            if (transferActive) {
                MoveGhostToScreen(screenPos);
            }
        }

        /// <summary>
        /// Runs after every Update, so drops and releases recorded during the frame are settled
        /// here together. A drop takes precedence and also clears the queued release, so one
        /// gesture is not processed twice. The seed is captured before either path clears the hold.
        /// </summary>
        private void LateUpdate() {
            if (!isOpen) {
                return;
            }
            if (!pendingDrop && !pendingPhysicalRelease) {
                return;
            }
            GestureSeed seed = CaptureGestureSeed();
            if (pendingDrop) {
                pendingDrop = false;
                pendingPhysicalRelease = false;
                ApplyDropNow(pendingDropTarget, pendingDropFolder);
                RestartHoldIfStillDown(seed);
                return;
            }
            pendingPhysicalRelease = false;
            EndHoldFromPhysicalRelease(pendingReleasePos);
            RestartHoldIfStillDown(seed);
        }

        /// <summary>
        /// A copy of the hold press, taken so the press can be started again after a drop or
        /// release has cleared the live fields.
        /// </summary>
        private struct GestureSeed {
            public bool valid;
            public UserGamesTransferSourceKind source;
            public string path;
            public NodeInfo node;
            public Image highlight;
            public bool canArm;
        }
    }
}
