/*
 * Builds and runs a full-screen overlay that lists active competitions as clickable rows, newest
 * first. Its UI is created lazily on first use, and then hidden or shown rather than rebuilt. Each
 * time the list is rebuilt, the old rows are destroyed and new ones are made from
 * CompetitionMailboxService.ActiveItems, keeping only items with playable tasks. Layout sizes all
 * come from a shared DialogLayoutMetrics value, which is recomputed whenever the chrome is laid
 * out. That is why a screen-size change triggers both a chrome refit and a list rebuild. Clicking
 * a row hides the overlay, asks the server to start that competition, and on success hands the
 * returned task to the dispatcher as a new game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using static Assets.Scripts.Auth.CompetitionApi;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Mailbox overlay listing active competitions, newest first.
    /// </summary>
    public class CompetitionMailboxOverlayPresenter
    {
        /// <summary>
        /// Fallback parent for the overlay root; BuildUi only uses it when coroutineHost is null.
        /// </summary>
        private readonly RectTransform parent;
        private readonly DispatcherScript disp;
        /// <summary>
        /// Runs the tooltip auto-hide and competition-start coroutines, and its transform is the
        /// preferred parent of the overlay root.
        /// </summary>
        private readonly MonoBehaviour coroutineHost;
        /// <summary>
        /// Shared competition session; Hide reads its status line, and a successful start calls
        /// Begin on it.
        /// </summary>
        private readonly CompetitionSessionController session;

        /// <summary>
        /// Overlay root with its own canvas; null until BuildUi runs, which is how EnsureBuilt,
        /// Hide and TickLayout tell whether any UI exists yet.
        /// </summary>
        private GameObject root;
        private RectTransform rootRt;
        private RectTransform contentRt;
        private RectTransform titleRt;
        private RectTransform emptyRt;
        private RectTransform footerRt;
        private Transform listContent;
        private RectTransform scrollHostRt;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI emptyLabel;
        /// <summary>
        /// Its preferredHeight is set to zero or one label row by RebuildList, and
        /// ApplyScrollInsets reads it back to decide how far down the scroll area starts.
        /// </summary>
        private LayoutElement emptyLayoutElement;
        private Button closeButton;
        private Button tournamentsButton;
        /// <summary>
        /// Recomputed by BuildUi and ApplyChromeLayout; rows, tooltip and insets all size
        /// themselves from whatever value it holds when they are built.
        /// </summary>
        private DialogLayoutMetrics dialogMetrics;
        /// <summary>
        /// Created by BuildUi, so the null-conditional calls in Show and Hide do nothing until the
        /// UI has been built.
        /// </summary>
        private ArConDialogInputScope inputScope;
        private GameObject tooltipRoot;
        private TextMeshProUGUI tooltipLabel;
        /// <summary>
        /// Pending auto-hide coroutine for the tooltip; every new tooltip stops it and replaces it
        /// so that only one timer runs.
        /// </summary>
        private Coroutine tooltipHideRoutine;
        /// <summary>
        /// Screen size recorded at the last ApplyChromeLayout; TickLayout compares against it to
        /// detect a resize.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;

        public CompetitionMailboxOverlayPresenter(
            RectTransform parent,
            DispatcherScript dispatcher,
            MonoBehaviour coroutineHost,
            CompetitionSessionController sessionController)
        {
            // No UI is created here; EnsureBuilt or Show builds it on first use.
            this.parent = parent;
            disp = dispatcher;
            this.coroutineHost = coroutineHost;
            session = sessionController;
        }

        public void EnsureBuilt()
        {
            // Guard against building a second overlay; BuildUi returns the root already
            // deactivated, so EnsureBuilt alone never shows it.
            if (root != null)
                return;
            root = BuildUi(parent);
        }

        public bool IsVisible => root != null && root.activeSelf;

        /// <summary>
        /// Rebuilds the list if the mailbox is already open (e.g. new tasks arrived while idle).
        /// </summary>
        public void Refresh()
        {
            // A hidden mailbox is skipped; Show rebuilds the list anyway when it opens.
            if (!IsVisible)
                return;
            RebuildList();
        }

        public void Show()
        {
            // Order matters: chrome layout refreshes dialogMetrics before RebuildList sizes rows
            // from it.
            EnsureBuilt();
            ApplyChromeLayout();
            RefreshLocalizedLabels();
            RebuildList();
            // Hides the three in-game bars while the mailbox is up; Hide turns them back on.
            AwardsBarController.SetBarVisible(disp, false);
            GameMessageBarController.SetBarVisible(disp, false);
            TargetInfoBarController.SetBarVisible(disp, false);
            root.SetActive(true);
            // Moves the root to the end of its parent's children so it is drawn after its
            // siblings.
            root.transform.SetAsLastSibling();
            inputScope?.Activate();
        }

        /// <summary>
        /// Refits chrome after a screen size change. Call from host Update.
        /// </summary>
        public void TickLayout()
        {
            // Only an open overlay is refitted; a hidden one is laid out again by Show.
            if (root == null || !root.activeSelf)
                return;

            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
                return;

            // Rows take their heights from dialogMetrics when they are created, so they are
            // rebuilt after the metrics change.
            ApplyChromeLayout();
            RebuildList();
        }

        public void Hide()
        {
            if (root == null)
                return;
            // The tooltip and its timer are cleared first so that a pending auto-hide cannot fire
            // on the hidden overlay.
            HideTooltip();
            inputScope?.Deactivate();
            root.SetActive(false);
            // While the tournament dialog is open the bars stay hidden, so they do not appear over
            // that dialog.
            if (disp.IsTournamentDialogOpen)
                return;

            AwardsBarController.SetBarVisible(disp, true);
            GameMessageBarController.SetBarVisible(disp, true);
            TargetInfoBarController.SetBarVisible(disp, true);
            // Only when a session is active is the message bar given the current competition
            // status line.
            if (session.IsActive)
                GameMessageBarController.EnsureOn(disp)?.SetCompetitionStatus(session.FormatStatusLine());
        }

        /// <summary>
        /// Re-applies catalog copy after language changes. List rows rebuild on next <see cref="Show"/>.
        /// </summary>
        public void RefreshLocalizedLabels()
        {
            // Each label or button may still be null before BuildUi has run, so every one is
            // checked separately.
            if (titleLabel != null)
                titleLabel.text = HexLocalization.Get("messages.title");
            if (emptyLabel != null)
                emptyLabel.text = HexLocalization.Get("messages.empty");
            if (closeButton != null)
                ArConUgUiDialogScaffold.SetButtonLabel(closeButton, HexLocalization.Get("dialog.close"));
            if (tournamentsButton != null)
                ArConUgUiDialogScaffold.SetButtonLabel(tournamentsButton, HexLocalization.Get("messages.tournaments"));
        }

        private void RebuildList()
        {
            // Without a built scroll area there is nowhere to put rows, so nothing, not even the
            // empty label, is updated.
            if (listContent == null)
                return;

            // Every existing row is destroyed from the last child down before new rows are added;
            // Unity's Destroy takes effect at the end of the frame.
            for (var i = listContent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(listContent.GetChild(i).gameObject);

            var items = CompetitionMailboxService.ActiveItems;
            // Counts only non-null items with playable tasks, the same filter used when creating
            // rows, so the empty label appears exactly when no row will be made.
            var playableCount = 0;
            if (items != null)
            {
                for (var k = 0; k < items.Count; k++)
                {
                    if (items[k] != null && items[k].HasPlayableTasks)
                        playableCount++;
                }
            }

            var showEmpty = playableCount == 0;
            if (emptyLabel != null)
                emptyLabel.gameObject.SetActive(showEmpty);
            if (emptyLayoutElement != null)
            {
                // The empty label takes one label row when shown and zero height when hidden; this
                // must be set before ApplyScrollInsets, which reads it to place the scroll area.
                var emptyH = showEmpty ? dialogMetrics.LabelRowHeight : 0f;
                emptyLayoutElement.minHeight = emptyH;
                emptyLayoutElement.preferredHeight = emptyH;
            }
            ApplyScrollInsets();

            // With a null list the empty label is already showing, so the method stops after the
            // insets.
            if (items == null)
                return;

            foreach (var item in OrderNewestFirst(items))
            {
                if (item != null && item.HasPlayableTasks)
                    CreateCompetitionRow(item);
            }
        }

        /// <summary>
        /// Starts newest first, then by id descending for ties.
        /// </summary>
        public static List<ActiveCompetition> OrderNewestFirst(IReadOnlyList<ActiveCompetition> items)
        {
            // Always returns a new list: empty for null input, with null entries dropped, and the
            // input is never reordered.
            var ordered = new List<ActiveCompetition>();
            if (items == null)
                return ordered;

            for (var i = 0; i < items.Count; i++)
            {
                if (items[i] != null)
                    ordered.Add(items[i]);
            }

            ordered.Sort(delegate(ActiveCompetition a, ActiveCompetition b)
            {
                // A missing start time maps to long.MinValue, so those items sort after all dated
                // ones. For example, starts at 10:00, 12:00 and none come out 12:00, 10:00, none.
                var startA = a.starts_at?.ToUniversalTime().Ticks ?? long.MinValue;
                var startB = b.starts_at?.ToUniversalTime().Ticks ?? long.MinValue;
                if (startA != startB)
                    return startB.CompareTo(startA);
                // Equal start times (including two missing ones) fall back to the higher id first,
                // so the order does not depend on input order.
                return b.id.CompareTo(a.id);
            });
            return ordered;
        }

        private void CreateCompetitionRow(ActiveCompetition item)
        {
            // The row is one Button whose Image is both the background and the click highlight
            // target.
            var go = new GameObject(
                $"CompetitionRow_{item.id}",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button));
            go.transform.SetParent(listContent, false);

            var layout = go.AddComponent<LayoutElement>();
            // Pinning min and preferred height to the same value with no flexible height keeps
            // every row the same height in the scroll list.
            var rowH = CompetitionMailboxOverlayLayout.RowHeight(dialogMetrics);
            layout.minHeight = rowH;
            layout.preferredHeight = rowH;
            layout.flexibleHeight = 0f;
            var rowRt = go.GetComponent<RectTransform>();
            rowRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowH);
            // Clips the prize icon, labels and gear to the row's rectangle.
            go.AddComponent<RectMask2D>();

            var bg = go.GetComponent<Image>();
            bg.color = GetRowBackgroundColor(item);

            var button = go.GetComponent<Button>();
            button.targetGraphic = bg;
            // The id is copied into a local so that the click closure captures only the int.
            var competitionId = item.id;
            button.onClick.AddListener(() => coroutineHost.StartCoroutine(StartCompetitionRoutine(competitionId)));

            // Padding is rounded because RectOffset takes whole numbers.
            var innerPad = Mathf.RoundToInt(CompetitionMailboxOverlayLayout.RowPadding(dialogMetrics));
            var row = go.AddComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(innerPad, innerPad, innerPad, innerPad);
            row.spacing = dialogMetrics.Spacing;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;

            CreatePrizeIcon(go.transform, item.prize_collectible_code, item.prize_image_url);

            var textGo = new GameObject("TextCol", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            var textLayout = textGo.AddComponent<LayoutElement>();
            textLayout.flexibleWidth = 1f;
            // The minimum width keeps the text column wide enough for a long title; text that is
            // wider still is shrunk or cut with an ellipsis by CreateRowLabel.
            textLayout.minWidth = CompetitionMailboxOverlayLayout.LongestTitleWidth(dialogMetrics);
            // Text column height is the row height minus top and bottom padding. With a 100-unit
            // row and 12 padding it is 76.
            textLayout.minHeight = rowH - innerPad * 2f;
            textLayout.preferredHeight = rowH - innerPad * 2f;

            var col = textGo.AddComponent<VerticalLayoutGroup>();
            col.childAlignment = TextAnchor.MiddleLeft;
            col.childControlHeight = true;
            col.childControlWidth = true;
            col.childForceExpandHeight = false;
            col.childForceExpandWidth = true;
            col.spacing = dialogMetrics.Spacing * 0.25f;

            CreateRowLabel(textGo.transform, FormatTitleLine(item), true,
                CompetitionMailboxOverlayLayout.RowTitleFontSize(dialogMetrics));
            var detail = CreateRowLabel(
                textGo.transform,
                FormatDetailLine(item),
                false,
                CompetitionMailboxOverlayLayout.RowDetailFontSize(dialogMetrics));
            // The detail line is tinted darker and slightly transparent to set it apart from the
            // bold title.
            detail.color = new Color(0.2f, 0.22f, 0.18f, 0.9f);

            // The gear button is added only for competitions tied to a tournament; an id of zero
            // or less gets none.
            if (item.tournament_id > 0)
            {
                var tid = item.tournament_id;
                CreateGearButton(
                    go.transform,
                    HexLocalization.Get("messages.tournament_settings_tooltip"),
                    () => disp.OpenTournamentDetail(tid));
            }
        }

        private TextMeshProUGUI CreateRowLabel(Transform parentTf, string text, bool bold, float fontSize)
        {
            var go = new GameObject(
                bold ? "Title" : "Detail",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            go.transform.SetParent(parentTf, false);
            var layout = go.AddComponent<LayoutElement>();
            // Row height is the font size times the line-height factor, fixed so that auto-sizing
            // does not change row height.
            layout.minHeight = fontSize * CompetitionMailboxOverlayLayout.TextLineHeightEm;
            layout.preferredHeight = fontSize * CompetitionMailboxOverlayLayout.TextLineHeightEm;
            layout.flexibleWidth = 1f;
            var label = go.GetComponent<TextMeshProUGUI>();
            // A newly added TextMeshProUGUI may have no font; the TMP default font asset is
            // assigned when one is configured.
            if (label.font == null && TMP_Settings.defaultFontAsset != null)
                label.font = TMP_Settings.defaultFontAsset;
            label.text = text;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            label.color = ArConUiTheme.ButtonText;
            label.raycastTarget = false;
            // Shrink fontSize instead of wrapping; text that still does not fit ends in an ellipsis.
            label.enableAutoSizing = true;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.fontSize = fontSize;
            // Minimum size is 60% of the size but at least 9, and never above the size itself. 30
            // gives 18; 12 gives 9; 8 gives 8, so min never exceeds max.
            label.fontSizeMin = Mathf.Min(fontSize, Mathf.Max(9f, fontSize * 0.6f));
            label.fontSizeMax = fontSize;
            return label;
        }

        private void CreateGearButton(Transform row, string tooltip, Action onClick)
        {
            // The gear is a square control whose side is taken from the shared row-control size.
            var size = CompetitionMailboxOverlayLayout.RowControlSize(dialogMetrics);

            var go = new GameObject(
                "TournamentGear",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button));
            go.transform.SetParent(row, false);
            var layout = go.AddComponent<LayoutElement>();
            layout.minWidth = size;
            layout.preferredWidth = size;
            layout.minHeight = size;
            layout.preferredHeight = size;
            layout.flexibleWidth = 0f;
            var bg = go.GetComponent<Image>();
            bg.color = new Color(1f, 1f, 1f, 0.55f);
            var button = go.GetComponent<Button>();
            button.targetGraphic = bg;
            // The optional action is invoked through a wrapper, so a null onClick makes a click do
            // nothing.
            button.onClick.AddListener(() => onClick?.Invoke());

            var iconGo = new GameObject(
                "Gear",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            var iconRt = iconGo.GetComponent<RectTransform>();
            StretchFullScreen(iconRt);
            // The icon is inset from the button edge by 14% of its size, at least 2 units. A
            // 50-unit button gives an inset of 7.
            var inset = Mathf.Max(2f, size * 0.14f);
            iconRt.offsetMin = new Vector2(inset, inset);
            iconRt.offsetMax = new Vector2(-inset, -inset);
            var icon = iconGo.GetComponent<Image>();
            icon.sprite = ArConGearIcon.GetSprite(96);
            icon.preserveAspect = true;
            icon.color = ArConUiTheme.ButtonText;
            // The icon does not take raycasts, so clicks reach the gear's own Image and Button.
            icon.raycastTarget = false;

            var rt = go.GetComponent<RectTransform>();
            var trigger = go.AddComponent<EventTrigger>();
            // Hover shows the short-lived tooltip, a press shows the longer sticky one (so touch
            // input, which has no hover, still sees it), and leaving hides it.
            AddTrigger(trigger, EventTriggerType.PointerEnter, _ => ShowTooltip(tooltip, rt));
            AddTrigger(trigger, EventTriggerType.PointerDown, _ => ShowTooltip(tooltip, rt, sticky: true));
            AddTrigger(trigger, EventTriggerType.PointerExit, _ => HideTooltip());
        }

        private void CreatePrizeIcon(Transform row, string prizeCode, string prizeImageUrl)
        {
            var size = CompetitionMailboxOverlayLayout.PrizeIconSize(dialogMetrics);

            var go = new GameObject(
                "PrizeIcon",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            go.transform.SetParent(row, false);
            var layout = go.AddComponent<LayoutElement>();
            layout.minWidth = size;
            layout.preferredWidth = size;
            layout.minHeight = size;
            layout.preferredHeight = size;
            layout.flexibleWidth = 0f;
            layout.flexibleHeight = 0f;
            var iconImg = go.GetComponent<Image>();
            iconImg.preserveAspect = true;
            iconImg.raycastTarget = false;
            // An explicit image URL wins; otherwise a path is built from the prize code, which is
            // null if the code is empty too.
            var url = string.IsNullOrEmpty(prizeImageUrl) ? PrizeImageUrl(prizeCode) : prizeImageUrl;
            iconImg.sprite = CollectibleImageCache.GetSprite(
                url,
                prizeCode,
                refreshed =>
                {
                    if (iconImg != null)
                        iconImg.sprite = refreshed;
                });
        }

        private static string PrizeImageUrl(string code)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            // The code is lower-cased into a fixed path, so "ABC" becomes
            // "/static/collectibles/abc.png".
            return "/static/collectibles/" + code.ToLowerInvariant() + ".png";
        }

        private static void AddTrigger(
            EventTrigger trigger,
            EventTriggerType type,
            UnityEngine.Events.UnityAction<BaseEventData> action)
        {
            // Each call adds a new entry, even when that event type already has one.
            var entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(action);
            trigger.triggers.Add(entry);
        }

        private void ShowTooltip(string text, RectTransform near, bool sticky = false)
        {
            // The tooltip is built once and reused by every gear button.
            EnsureTooltip();
            tooltipLabel.text = text;
            tooltipRoot.SetActive(true);
            tooltipRoot.transform.SetAsLastSibling();
            // Placed 40 world units above the gear; on the overlay canvas world units match screen
            // pixels.
            tooltipRoot.GetComponent<RectTransform>().position =
                near.position + new Vector3(0f, 40f, 0f);
            // Any earlier auto-hide is cancelled so that it cannot close the tooltip just shown.
            if (tooltipHideRoutine != null)
                coroutineHost.StopCoroutine(tooltipHideRoutine);
            // A press keeps the tooltip up for 3.5 seconds and a hover for 2.5.
            var delay = sticky ? 3.5f : 2.5f;
            tooltipHideRoutine = coroutineHost.StartCoroutine(HideTooltipAfterDelay(delay));
        }

        private IEnumerator HideTooltipAfterDelay(float seconds)
        {
            // Real time is used, so the tooltip still hides when Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(seconds);
            HideTooltip();
        }

        private void HideTooltip()
        {
            if (tooltipRoot != null)
                tooltipRoot.SetActive(false);
            if (tooltipHideRoutine != null)
                coroutineHost.StopCoroutine(tooltipHideRoutine);
            // The handle is cleared so that a later ShowTooltip does not try to stop an old
            // coroutine.
            tooltipHideRoutine = null;
        }

        private void EnsureTooltip()
        {
            if (tooltipRoot != null)
                return;
            tooltipRoot = new GameObject(
                "MessagesTooltip",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            // The tooltip goes under the panel when it exists, otherwise under the root, so it is
            // hidden along with the overlay.
            tooltipRoot.transform.SetParent(contentRt != null ? contentRt : root.transform, false);
            var tooltipRt = tooltipRoot.GetComponent<RectTransform>();
            // The size scales with button height but never drops below 240 by 48 units.
            tooltipRt.sizeDelta = new Vector2(
                Mathf.Max(240f, dialogMetrics.ButtonHeight * 4f),
                Mathf.Max(48f, dialogMetrics.ButtonHeight * 0.7f));
            var bg = tooltipRoot.GetComponent<Image>();
            bg.color = new Color(0.12f, 0.14f, 0.18f, 0.95f);
            // The tooltip takes no raycasts, so it never blocks the gear beneath it.
            bg.raycastTarget = false;

            var labelGo = new GameObject(
                "Label",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            labelGo.transform.SetParent(tooltipRoot.transform, false);
            var labelRt = labelGo.GetComponent<RectTransform>();
            StretchFullScreen(labelRt);
            labelRt.offsetMin = new Vector2(8f, 4f);
            labelRt.offsetMax = new Vector2(-8f, -4f);
            tooltipLabel = labelGo.GetComponent<TextMeshProUGUI>();
            if (tooltipLabel.font == null && TMP_Settings.defaultFontAsset != null)
                tooltipLabel.font = TMP_Settings.defaultFontAsset;
            tooltipLabel.alignment = TextAlignmentOptions.Center;
            tooltipLabel.fontSize = dialogMetrics.BodyFontSize;
            tooltipLabel.textWrappingMode = TextWrappingModes.Normal;
            tooltipLabel.color = Color.white;
            tooltipLabel.raycastTarget = false;
            // It is created inactive; ShowTooltip turns it on.
            tooltipRoot.SetActive(false);
        }

        public static string FormatTitleLine(ActiveCompetition item)
        {
            // Fallback chain: the title, then the tournament name, then a localized period name
            // keyed by period_kind.
            if (!string.IsNullOrEmpty(item.title))
                return item.title;
            if (!string.IsNullOrEmpty(item.tournament_name))
                return item.tournament_name;
            return HexLocalization.Get("competition.period." + item.period_kind);
        }

        public static string FormatDetailLine(ActiveCompetition item)
        {
            var countdown = FormatCountdown(item.ends_at);
            // The tournament name is used as the key only when a title also exists (the title is
            // shown on the line above). Otherwise it is period_key, or an empty string. For
            // example, title "Weekly" with tournament "Cup" gives "Cup"; an empty title gives
            // period_key.
            var key = string.IsNullOrEmpty(item.title) || string.IsNullOrEmpty(item.tournament_name)
                ? item.period_key ?? ""
                : item.tournament_name;
            return HexLocalization.Format(
                "messages.item_detail",
                "key", key,
                "status", FormatProgressStatus(item),
                "countdown", countdown);
        }

        /// <summary>
        /// Mailbox status label for a competition: not started, started, or games done out of total.
        /// </summary>
        public static string FormatProgressStatus(ActiveCompetition item)
        {
            // Three games is assumed when games_total is zero or negative.
            var total = item.games_total > 0 ? item.games_total : 3;
            if (!item.started_at.HasValue)
                return HexLocalization.Get("messages.status_not_started");

            // next_seq counts from one, so games done is one less and never below zero. next_seq 1
            // means "started", and next_seq 3 with 3 total gives 2 of 3.
            var done = Math.Max(0, item.next_seq - 1);
            if (done <= 0)
                return HexLocalization.Get("messages.status_started");

            return HexLocalization.Format(
                "messages.status_finished",
                "done", done.ToString(),
                "total", total.ToString());
        }

        private static Color GetRowBackgroundColor(ActiveCompetition item)
        {
            var idle = ArConUiTheme.ButtonBackground;
            // Rows for competitions not yet started keep the theme's plain button colour.
            if (!item.started_at.HasValue)
                return idle;

            var done = Math.Max(0, item.next_seq - 1);
            var total = item.games_total > 0 ? item.games_total : 3;
            // Started with no games done gets a flat light green.
            if (done <= 0)
                return new Color(0.82f, 0.98f, 0.82f, 1f);

            // The fraction done picks a shade between two greens. For example, 2 of 3 games gives
            // t of about 0.67. Color.Lerp clamps t, so done above total stays at the darker end.
            var t = (float)done / total;
            return Color.Lerp(
                new Color(0.78f, 0.95f, 0.72f, 1f),
                new Color(0.7f, 0.9f, 0.62f, 1f),
                t);
        }

        public static string FormatCountdown(DateTime? endsAt)
        {
            // With no end time the countdown is empty, so the detail line shows no time.
            if (!endsAt.HasValue)
                return "";
            // Both sides are in UTC, so a local-time end value is compared correctly.
            var span = endsAt.Value.ToUniversalTime() - DateTime.UtcNow;
            // A passed deadline counts as zero, which falls through to the minutes case and shows
            // 1.
            if (span.TotalSeconds < 0)
                span = TimeSpan.Zero;
            // Shows whole days plus the leftover hours. 1 day 5 h 30 min shows days 1, hours 5.
            if (span.TotalDays >= 1d)
                return HexLocalization.Format(
                    "messages.countdown_days",
                    "days", ((int)span.TotalDays).ToString(),
                    "hours", span.Hours.ToString());
            if (span.TotalHours >= 1d)
                return HexLocalization.Format(
                    "messages.countdown_hours",
                    "hours", ((int)span.TotalHours).ToString(),
                    "minutes", span.Minutes.ToString());
            // Less than an hour shows whole minutes, rounded down and never below 1, so 45 seconds
            // shows 1.
            return HexLocalization.Format("messages.countdown_minutes", "minutes", Math.Max(1, (int)span.TotalMinutes).ToString());
        }

        private IEnumerator StartCompetitionRoutine(int competitionId)
        {
            // When offline the click does nothing and the mailbox stays open.
            if (!GServerConnectivityService.IsOnline)
                yield break;

            disp.AbortTutorialSession(true);
            // The mailbox closes before the request, so on failure it stays closed and only a
            // warning is logged.
            Hide();

            ApiResult result = null;
            CompetitionApi.StartResult start = null;
            // The callback's values are copied into locals, then checked once the request
            // coroutine has finished.
            yield return CompetitionApi.Start(competitionId, (ApiResult r, CompetitionApi.StartResult parsed) =>
            {
                result = r;
                start = parsed;
            });
            // A start counts as successful only with a successful result and a parsed game that
            // carries a task.
            if (result == null || !result.Success || start?.game?.task == null)
            {
                Debug.LogWarning("Competition start failed: " + (result?.ErrorDetail ?? "unknown"));
                yield break;
            }

            // The session is started before the game begins, so the later UI refresh sees it as
            // active.
            session.Begin(
                competitionId,
                start.game.seq,
                start.tournament_name,
                start.period_key,
                start.games_total);
            disp.PendingPresetGame = start.game.task;
            // Any end-of-game overlay is hidden before switching to a new Hexplayer game with the
            // preset task.
            EndOfGameOverlayController.HideHostedUnder(disp.transform);
            disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
            yield return CompetitionSessionController.RefreshUiRoutine(disp);
        }

        private void ApplyChromeLayout()
        {
            // Uses the user's minimum Y/X ratio setting and falls back to the standard settings
            // when any link in the chain is null.
            var ratio = disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent ?? GameSettings.Standard().MinimalYXRatioPercent;
            dialogMetrics = DialogLayoutMetrics.Compute(ratio);
            // Recording the screen size here is what TickLayout compares against.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            if (contentRt != null)
                VirtualScreenUiLayout.ApplyHorizontalBounds(contentRt, 0f, 1f, ratio);

            var colPad = dialogMetrics.PanelPaddingHorizontal;
            var panelPad = dialogMetrics.PanelPaddingTop;
            var footerH = CompetitionMailboxOverlayLayout.FooterHeight(dialogMetrics);

            if (titleRt != null)
            {
                // The title band is anchored to the top: it starts panelPad below the top edge and
                // is TitleRowHeight tall, with colPad on each side.
                titleRt.offsetMin = new Vector2(colPad, -(panelPad + dialogMetrics.TitleRowHeight));
                titleRt.offsetMax = new Vector2(-colPad, -panelPad);
            }
            if (titleLabel != null)
                titleLabel.fontSize = CompetitionMailboxOverlayLayout.TitleFontSize(dialogMetrics);

            if (emptyRt != null)
            {
                // The empty label sits one spacing gap below the title band and is one label row
                // tall.
                emptyRt.offsetMin = new Vector2(colPad, -(panelPad + dialogMetrics.TitleRowHeight + dialogMetrics.Spacing + dialogMetrics.LabelRowHeight));
                emptyRt.offsetMax = new Vector2(-colPad, -(panelPad + dialogMetrics.TitleRowHeight + dialogMetrics.Spacing));
            }
            if (emptyLabel != null)
                emptyLabel.fontSize = dialogMetrics.BodyFontSize;

            if (footerRt != null)
            {
                // The footer is anchored to the bottom and sits panelPad above it, footerH tall.
                footerRt.offsetMin = new Vector2(colPad, panelPad);
                footerRt.offsetMax = new Vector2(-colPad, panelPad + footerH);
                ArConUgUiDialogScaffold.ApplyDialogMetrics(footerRt, dialogMetrics);
                // Button labels are refit after the scaffold applies the new metrics to the
                // footer.
                MobileUiFontScale.FitButtonLabel(tournamentsButton, dialogMetrics.ButtonFontSize, 0.45f);
                MobileUiFontScale.FitButtonLabel(closeButton, dialogMetrics.ButtonFontSize, 0.45f);
            }

            ApplyScrollInsets();
        }

        private void ApplyScrollInsets()
        {
            // Nothing to place before BuildUi creates the scroll host.
            if (scrollHostRt == null)
                return;
            var colPad = dialogMetrics.PanelPaddingHorizontal;
            var panelPad = dialogMetrics.PanelPaddingTop;
            var footerH = CompetitionMailboxOverlayLayout.FooterHeight(dialogMetrics);
            // The scroll area stops above the footer, with one spacing gap plus the bottom panel
            // padding.
            var bottomReserve = footerH + dialogMetrics.Spacing + panelPad;
            var emptyH = emptyLayoutElement != null ? emptyLayoutElement.preferredHeight : 0f;
            // The top reserve takes in the empty row only when it has height. With pad 20, title
            // 60, spacing 10 and an empty row of 40 it is 140; with no empty row it is 90.
            var topReserve = panelPad + dialogMetrics.TitleRowHeight
                + (emptyH > 0f ? dialogMetrics.Spacing + emptyH : 0f)
                + dialogMetrics.Spacing;

            scrollHostRt.offsetMin = new Vector2(colPad, bottomReserve);
            scrollHostRt.offsetMax = new Vector2(-colPad, -topReserve);
        }

        private GameObject BuildUi(RectTransform parentRt)
        {
            // Metrics are computed first because every element below is sized from them.
            var ratio = disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent ?? GameSettings.Standard().MinimalYXRatioPercent;
            dialogMetrics = DialogLayoutMetrics.Compute(ratio);

            var rootGo = new GameObject("CompetitionMailboxRoot", typeof(RectTransform));
            rootGo.layer = 5;
            rootRt = rootGo.GetComponent<RectTransform>();
            // The root goes under the coroutine host when one exists, otherwise under the given
            // parent.
            var overlayHost = coroutineHost != null ? coroutineHost.transform : parent;
            rootRt.SetParent(overlayHost, false);
            StretchFullScreen(rootRt);

            // Its own overlay canvas with overrideSorting draws the mailbox over canvases with a
            // lower sorting order, whatever its parent is.
            var canvas = rootGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 110;
            var scaler = rootGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(DialogLayoutMetrics.ReferenceWidth, DialogLayoutMetrics.ReferenceHeight);
            // 0.5 weighs width and height equally when scaling from the reference resolution.
            scaler.matchWidthOrHeight = 0.5f;
            if (rootGo.GetComponent<GraphicRaycaster>() == null)
                rootGo.AddComponent<GraphicRaycaster>();

            contentRt = ArConUgUiDialogScaffold.CreatePanelRoot(rootRt, "CompetitionMailboxPanel");
            inputScope = ArConDialogInputScope.Attach(contentRt);
            // Cancel input (from the input scope) closes the mailbox the same way the Close button
            // does.
            inputScope.SetCancelAction(Hide);

            var titleGo = new GameObject("Title", typeof(RectTransform));
            titleGo.transform.SetParent(contentRt, false);
            titleRt = titleGo.GetComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleLabel = titleGo.AddComponent<TextMeshProUGUI>();
            titleLabel.fontStyle = FontStyles.Bold;
            titleLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyTitleLabel(titleLabel);

            var emptyGo = new GameObject("Empty", typeof(RectTransform));
            emptyGo.transform.SetParent(contentRt, false);
            emptyRt = emptyGo.GetComponent<RectTransform>();
            emptyRt.anchorMin = new Vector2(0f, 1f);
            emptyRt.anchorMax = new Vector2(1f, 1f);
            emptyRt.pivot = new Vector2(0.5f, 1f);
            // Starts at one label row; RebuildList sets it to zero when there are rows.
            emptyLayoutElement = emptyGo.AddComponent<LayoutElement>();
            emptyLayoutElement.minHeight = dialogMetrics.LabelRowHeight;
            emptyLayoutElement.preferredHeight = dialogMetrics.LabelRowHeight;
            emptyLabel = emptyGo.AddComponent<TextMeshProUGUI>();
            emptyLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyBodyLabel(emptyLabel);

            var scrollHost = new GameObject("ScrollHost", typeof(RectTransform));
            scrollHost.transform.SetParent(contentRt, false);
            scrollHostRt = scrollHost.GetComponent<RectTransform>();
            // Stretched over the whole panel; ApplyScrollInsets then sets its offsets between
            // title and footer.
            scrollHostRt.anchorMin = Vector2.zero;
            scrollHostRt.anchorMax = Vector2.one;
            var scroll = ArConUgUiDialogScaffold.CreateScrollArea(
                scrollHostRt,
                dialogMetrics,
                "CompetitionListScroll",
                false,
                inputScope);
            // Rows made by CreateCompetitionRow are parented to this scroll content.
            listContent = scroll.Content;

            var footerGo = new GameObject("Footer", typeof(RectTransform));
            footerGo.transform.SetParent(contentRt, false);
            footerRt = footerGo.GetComponent<RectTransform>();
            footerRt.anchorMin = new Vector2(0f, 0f);
            footerRt.anchorMax = new Vector2(1f, 0f);
            footerRt.pivot = new Vector2(0.5f, 0f);
            var footerLayout = footerGo.AddComponent<HorizontalLayoutGroup>();
            footerLayout.spacing = dialogMetrics.Spacing;
            footerLayout.childControlWidth = true;
            footerLayout.childControlHeight = true;
            footerLayout.childForceExpandWidth = true;
            footerLayout.childForceExpandHeight = true;

            tournamentsButton = ArConUgUiDialogScaffold.CreateActionButton(
                footerGo.transform,
                "OpenTournaments",
                HexLocalization.Get("messages.tournaments"),
                () => disp.OpenTournamentList(),
                dialogMetrics,
                inputScope);
            // Both footer buttons have equal flexible width, so they split the footer evenly.
            tournamentsButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

            closeButton = ArConUgUiDialogScaffold.CreateActionButton(
                footerGo.transform,
                "CloseMailbox",
                HexLocalization.Get("dialog.close"),
                Hide,
                dialogMetrics,
                inputScope);
            closeButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

            // Places title, empty label, footer and scroll area now that they all exist.
            ApplyChromeLayout();

            // Returned inactive so that only Show makes the overlay visible.
            rootGo.SetActive(false);
            return rootGo;
        }

        private static void StretchFullScreen(RectTransform rt)
        {
            // Anchors span the parent and offsets are zero, so the rect fills its parent exactly;
            // callers then set offsets to inset it.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
