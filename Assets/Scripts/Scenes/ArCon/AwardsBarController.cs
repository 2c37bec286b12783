/*
 * Builds and drives the awards strip under the upper menu and the full-screen gallery it opens.
 * AwardsBarController keeps a static cache of the player's collectibles. RefreshRoutine fills it
 * from the server and ApplyGrantedAward updates it locally. The bar redraws by passing the cache
 * and the coin balance through AwardsDisplayList.Build. The gallery presenter reads the same cache
 * and splits it per tournament so rows can open a tournament, rebuilding its rows on each opening
 * and on screen-size changes. The layout classes hold the geometry maths, and the timer class is a
 * standalone idle debounce.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Auth.CollectibleApi;
using Assets.Scripts.Conf;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    using ArCon.Ui;

    /// <summary>
    /// Awards bar content: scrolling list of earned collectibles plus coin balance.
    /// </summary>
    public static class AwardsBarLayout
    {
        /// <summary>
        /// Icons take 82% of the bar height, leaving a margin above and below; a 96-unit bar gives
        /// a 78.72-unit square icon.
        /// </summary>
        public const float IconHeightFraction = 0.82f;
        /// <summary>
        /// Approximate width of one digit in ems, used by CountWidth to size a quantity label from
        /// its digit count.
        /// </summary>
        public const float CountDigitEmWidth = 0.62f;
        public const float AwardsContentWidthPercent = 1f;
        /// <summary>
        /// Messages use the first 75% of the column and read from left to right.
        /// </summary>
        public const float ListMessageWidthPercent = 0.75f;
        public const float ListMessageZoneStartPercent = 0;
        public const float ListMessageZoneEndPercent = 0.75f;
        /// <summary>
        /// Inner padding on each side of the message text. Build insets the label by this amount
        /// and ListMessageChipWidth adds it twice, so the chip and its text stay in step.
        /// </summary>
        public const float ListMessageHorizontalPadding = 8f;
        public const float ListMessageMinEditableInnerWidth = 96f;
        public static readonly Color ListMessageColor = Color.black;
        public static readonly Color ListMessageBackground = Color.white;

        /// <summary>
        /// The count colour is derived from the bar's current colour, so RefreshDisplay reads
        /// barImage.color only after ApplyLayout has filled it.
        /// </summary>
        public static Color CountTextColor(Color barBackground)
        {
            return MyUtil.getOppositeBlackWhiteColor(barBackground);
        }

        public static float BarHeightFromVirtualScreen(float virtualScreenHeight)
        {
            // The bar's band is the difference of the two percentage settings; for example a band
            // from 10 to 15 percent on a 1920-high screen gives 1920 * 5 / 100 = 96. The Max keeps
            // the height at least 1 when the settings give an empty or inverted band.
            float fraction = GameSettings.AwardsBarToYPercent - GameSettings.AwardsBarFromYPercent;
            return Mathf.Max(1f, virtualScreenHeight * fraction / 100f);
        }

        public static float IconSize(float barHeight)
        {
            return Mathf.Max(1f, barHeight) * IconHeightFraction;
        }

        public static float CountFontSize(float barHeight)
        {
            float cap = GameMessageBarTextFit.ScaledFontSizeMax();
            // Counts aim for 90% of the bar height but never exceed the shared message-bar cap; a
            // 96 bar targets 86.4, used only when the cap is higher. The Max on barHeight keeps a
            // zero or negative height from giving a non-positive size.
            float target = Mathf.Max(1f, barHeight) * 0.9f;
            return Mathf.Min(cap, target);
        }

        public static float CountWidth(float fontSize, int quantity)
        {
            // The sign is ignored when counting digits, and zero still counts as one digit.
            int digits = Mathf.Max(1, Mathf.Abs(quantity).ToString().Length);
            // Width is digits times 0.62 em, floored at one em. With font size 40, one digit gives
            // 40 (0.62 is raised to 1), two digits give 49.6 and four digits give 99.2.
            return Mathf.Max(1f, fontSize) * Mathf.Max(1f, CountDigitEmWidth * digits);
        }

        public static void ApplyAwardsContentAnchors(RectTransform rt)
        {
            if (rt == null)
            {
                return;
            }

            // Stretches the awards viewport over the whole bar with no inset, so the message chip
            // and the award rows share one area and the chip covers the left part.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Messages share the awards column's first 75% but read from the bar's left edge.
        /// </summary>
        public static void ApplyListMessageAnchors(RectTransform rt)
        {
            if (rt == null)
            {
                return;
            }

            // These first anchors span the left 75% of the bar; ApplyListMessageWidth replaces
            // them with a fixed-width, left-anchored chip once a message is shown.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(ListMessageWidthPercent, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Width of the visible chip around the rendered glyph extent.
        /// </summary>
        public static float ListMessageChipWidth(float textWidth, float barWidth)
        {
            // Chip width is the text width plus padding on both sides, bounded below by the
            // padding alone and above by 75% of the bar. With a 1000-wide bar, text 200 gives 216,
            // text 900 gives 916 clamped to 750, and a negative text width gives 16.
            float chromeWidth = ListMessageHorizontalPadding * 2f;
            float zoneLimit = Mathf.Max(1f, barWidth) * ListMessageWidthPercent;
            float chip = Mathf.Max(0f, textWidth) + chromeWidth;
            return Mathf.Clamp(chip, chromeWidth, zoneLimit);
        }

        public static void ApplyListMessageWidth(RectTransform rt, float width, float barWidth)
        {
            if (rt == null)
            {
                return;
            }

            // Both x anchors sit on the left edge, so offsetMax.x alone becomes the chip's width.
            // The width is clamped again to between 1 and the 75% zone, which covers widths that
            // did not come through ListMessageChipWidth.
            float zoneWidth = Mathf.Max(1f, barWidth) * ListMessageWidthPercent;
            float chip = Mathf.Clamp(width, 1f, zoneWidth);
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = new Vector2(chip, 0f);
        }

        public static void ApplyAwardRow(HorizontalLayoutGroup layout)
        {
            if (layout == null)
            {
                return;
            }

            // Shared by each award row (icon plus count) and by the scrolling content that holds
            // the rows. Children are placed left to right, sized from their own layout elements,
            // and never stretched.
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.reverseArrangement = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.padding = new RectOffset(2, 4, 0, 0);
        }
    }

    /// <summary>
    /// Data shaping for the award bar: a synthetic coin entry, split-by-tournament, and ordering.
    /// Kept Unity-free and side-effect free.
    /// </summary>
    public static class AwardsDisplayList
    {
        /// <summary>Reserved code for the coins entry; stable across languages.</summary>
        public const string CoinCode = "coins";

        /// <summary>
        /// A synthetic coins entry plus the earned collectibles, newest-first. The coin quantity is the
        /// recorded personal coin balance. coinsChangedAt is null until a balance change is seen:
        /// that keeps the initial coins entry at the back of a tie-heavy roster instead of falling
        /// back to 1970 when every earned row has the same timestamp.
        /// </summary>
        public static List<CollectibleEntry> Build(IReadOnlyList<CollectibleEntry> earned, long totalScore, DateTime? coinsChangedAt = null)
        {
            // The coins row goes in first and carries rating int.MinValue. Its place after sorting
            // depends only on its timestamp and, on a tie, on being at index 0.
            var result = new List<CollectibleEntry>
            {
                new CollectibleEntry
                {
                    code = CoinCode,
                    name = CoinCode,
                    quantity = ClampScore(totalScore),
                    rating = int.MinValue,
                    last_granted_at = coinsChangedAt
                }
            };

            if (earned != null)
            {
                for (int i = 0; i < earned.Count; i++)
                {
                    CollectibleEntry entry = earned[i];
                    // Skips nulls, zero or negative quantities, and any server row whose code
                    // matches the coin code in any letter case, so the synthetic coins row is the
                    // only coin row.
                    if (entry != null && entry.quantity > 0 && !IsCoin(entry))
                    {
                        result.Add(entry);
                    }
                }
            }

            // Undated entries get the lowest sort key, so a null coinsChangedAt puts the coins row
            // after every dated entry: earned rows A and B both at time T give A, B, coins. If
            // coinsChangedAt is also T, the coins row wins the tie by index and comes first.
            SortNewestFirst(result);
            return result;
        }

        /// <summary>
        /// One row per (collectible, tournament) so each can deep-link to its competition. Entries
        /// without source attribution stay as-is, and the coins entry is never split.
        /// </summary>
        public static List<CollectibleEntry> SplitByTournament(IReadOnlyList<CollectibleEntry> entries)
        {
            var result = new List<CollectibleEntry>();
            if (entries == null)
            {
                return result;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                CollectibleEntry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }

                // Coins rows and entries without sources are passed through as the same instance,
                // not copied.
                if (IsCoin(entry) || entry.sources == null || entry.sources.Count == 0)
                {
                    result.Add(entry);
                    continue;
                }

                // Tracks how much of the entry's total quantity the sources account for, so any
                // excess can become a separate unattributed row.
                int attributed = 0;
                foreach (CollectibleSource source in entry.sources)
                {
                    // Null sources and sources without a positive quantity produce no row and add
                    // nothing to the attributed total.
                    if (source == null || source.quantity <= 0)
                    {
                        continue;
                    }

                    attributed += source.quantity;
                    // Each split row carries a one-element sources list holding only its own
                    // source, which is what TournamentId reads to deep-link. The row's timestamp
                    // falls back to the entry's when the source has none.
                    result.Add(new CollectibleEntry
                    {
                        id = entry.id,
                        code = entry.code,
                        name = PrizeLabel(entry.name, source.tournament_name, source.prize_name),
                        rating = entry.rating,
                        image_url = entry.image_url,
                        quantity = source.quantity,
                        last_granted_at = source.last_granted_at ?? entry.last_granted_at,
                        sources = new List<CollectibleSource> { source }
                    });
                }

                // Example: a total of 5 with sources of 2 and 1 gives rows of 2 and 1 plus an
                // unattributed row of 2. When the sources add up to the total or more, no
                // remainder row is made.
                int remainder = entry.quantity - attributed;
                if (remainder > 0)
                {
                    // The remainder row has no sources, so TournamentId returns 0 for it and the
                    // gallery leaves it non-clickable.
                    result.Add(new CollectibleEntry
                    {
                        id = entry.id,
                        code = entry.code,
                        name = entry.name,
                        rating = entry.rating,
                        image_url = entry.image_url,
                        quantity = remainder,
                        last_granted_at = entry.last_granted_at
                    });
                }
            }

            // Split rows take their sources' timestamps, which can differ from the entry's, so the
            // list is sorted again after splitting.
            SortNewestFirst(result);
            return result;
        }

        /// <summary>Prize name when known, else the item name, else the tournament name.</summary>
        public static string PrizeLabel(string collectibleName, string tournamentName, string prizeName = null)
        {
            if (!string.IsNullOrEmpty(prizeName))
            {
                return prizeName;
            }
            // Without a prize name, a non-empty item name wins, then the tournament name, and an
            // empty string when both are missing.
            return string.IsNullOrEmpty(collectibleName) ? (tournamentName ?? string.Empty) : collectibleName;
        }

        /// <summary>Tournament behind a split row, or 0 when it cannot be deep-linked.</summary>
        public static int TournamentId(CollectibleEntry entry)
        {
            // Only the first source is read. Split rows have exactly one source; rows with no
            // sources or a null first source map to 0.
            if (entry?.sources == null || entry.sources.Count == 0 || entry.sources[0] == null)
            {
                return 0;
            }
            return entry.sources[0].tournament_id;
        }

        /// <summary>Stable newest-first order; undated entries keep their incoming order.</summary>
        public static void SortNewestFirst(List<CollectibleEntry> list)
        {
            if (list == null || list.Count < 2)
            {
                return;
            }

            // List.Sort is not stable, so each entry is paired with its original index to act as
            // the final tie-breaker.
            var keyed = new List<KeyValuePair<int, CollectibleEntry>>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                keyed.Add(new KeyValuePair<int, CollectibleEntry>(i, list[i]));
            }

            keyed.Sort((a, b) =>
            {
                long aTicks = Ticks(a.Value);
                long bTicks = Ticks(b.Value);
                if (aTicks != bTicks)
                {
                    // Larger tick values come first, giving newest-first. Equal ticks, including
                    // two undated entries, fall back to the original position.
                    return bTicks.CompareTo(aTicks);
                }
                return a.Key.CompareTo(b.Key);
            });

            for (int i = 0; i < keyed.Count; i++)
            {
                list[i] = keyed[i].Value;
            }
        }

        private static long Ticks(CollectibleEntry entry)
        {
            DateTime? stamp = entry?.last_granted_at;
            // Converting to UTC before comparing lets local and UTC timestamps be ordered
            // together; a timestamp of unspecified kind is treated as local by this conversion.
            // Null maps to long.MinValue, so undated entries sink below every dated one.
            return stamp.HasValue ? stamp.Value.ToUniversalTime().Ticks : long.MinValue;
        }

        public static int ClampScore(long totalScore)
        {
            // Zero or negative balances show as 0, and balances above int.MaxValue are capped:
            // 3,000,000,000 shows as 2,147,483,647.
            if (totalScore <= 0)
            {
                return 0;
            }
            return totalScore > int.MaxValue ? int.MaxValue : (int)totalScore;
        }

        public static bool IsCoin(CollectibleEntry entry)
        {
            // The code comparison ignores case, so "Coins" or "COINS" also counts as the coin row.
            return entry != null
                && string.Equals(entry.code, CoinCode, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Pure geometry for the full-screen gallery on the live dialog metrics.
    /// </summary>
    public static class AwardsGalleryOverlayLayout
    {
        public const int OverlaySortingOrder = 120;

        /// <summary>Close button height percentage of the virtual screen.</summary>
        public const float CloseButtonHeightPercent = 7f;

        /// <summary>Row icon fraction of row height.</summary>
        public const float RowIconHeightFraction = 0.82f;

        public static float CloseButtonHeight(DialogLayoutMetrics metrics)
        {
            return metrics.ButtonHeight;
        }

        public static float TitleHeight(DialogLayoutMetrics metrics)
        {
            return metrics.TitleRowHeight;
        }

        /// <summary>
        /// The height the scroll area leaves free at the top: top padding plus title row plus
        /// spacing, e.g. 20 + 60 + 10 = 90.
        /// </summary>
        public static float HeaderBlock(DialogLayoutMetrics metrics)
        {
            return metrics.PanelPaddingTop + TitleHeight(metrics) + metrics.Spacing;
        }

        /// <summary>
        /// The height kept free at the bottom: bottom padding plus close button plus spacing,
        /// mirroring HeaderBlock.
        /// </summary>
        public static float FooterBlock(DialogLayoutMetrics metrics)
        {
            return metrics.PanelPaddingBottom + CloseButtonHeight(metrics) + metrics.Spacing;
        }

        public static float RowHeight(DialogLayoutMetrics metrics)
        {
            // Rows use the dialog button height, so a gallery row is as tall as the close button.
            return metrics.ButtonHeight;
        }

        public static float RowIconSize(DialogLayoutMetrics metrics)
        {
            return RowHeight(metrics) * RowIconHeightFraction;
        }
    }

    /// <summary>
    /// Full-screen modal gallery opened from the awards bar tap. Same viewport-scroll rows
    /// and header/footer scaffolding as the other arcon dialogs. Tournament rows deep-link to
    /// the tournament result panel via <see cref="DispatcherScript.OpenTournamentDetail"/>.
    /// </summary>
    public class AwardsGalleryOverlayPresenter
    {
        private readonly Transform parent;
        private readonly DispatcherScript disp;
        /// <summary>
        /// Created lazily by EnsureBuilt and kept after Hide, which only deactivates it; rows are
        /// rebuilt on each Show.
        /// </summary>
        private GameObject root;
        private RectTransform contentRt;
        private RectTransform titleRt;
        private RectTransform footerRt;
        private RectTransform scrollHostRt;
        private Transform listContent;
        private TextMeshProUGUI titleLabel;
        private Button closeButton;
        /// <summary>
        /// Recomputed on every ApplyChromeLayout; CreateRow reads it, so rows built after a resize
        /// use the new sizes.
        /// </summary>
        private DialogLayoutMetrics dialogMetrics;
        private ArConDialogInputScope inputScope;
        /// <summary>
        /// Pixel size recorded by the last ApplyChromeLayout; TickLayout compares against it to
        /// skip work when nothing changed.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;

        public AwardsGalleryOverlayPresenter(Transform parent, DispatcherScript dispatcher)
        {
            this.parent = parent;
            disp = dispatcher;
        }

        public bool IsVisible => root != null && root.activeSelf;

        public void EnsureBuilt()
        {
            if (root != null)
            {
                return;
            }

            root = BuildUi();
        }

        public void Show()
        {
            // Order matters: the UI must exist before layout and labels are set. Rows are rebuilt
            // from the current cache before the root is shown. The input scope is activated last,
            // after the root has been moved to the end of its parent's children.
            EnsureBuilt();
            ApplyChromeLayout();
            if (titleLabel != null)
            {
                // The title and close label are fetched again on each Show rather than only at
                // build time.
                titleLabel.text = HexLocalization.Get("awards.gallery_title");
            }
            if (closeButton != null)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(closeButton, HexLocalization.Get("dialog.close"));
            }
            RebuildList();
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            inputScope?.Activate();
        }

        public void Hide()
        {
            if (root == null)
            {
                return;
            }
            // The input scope is released before the root is hidden, the reverse of the order in
            // Show.
            inputScope?.Deactivate();
            root.SetActive(false);
        }

        /// <summary>Re-derive metrics and row sizes after a landscape/resize event.</summary>
        public void TickLayout()
        {
            // Runs every frame from AwardsBarController.Update but only works while the gallery is
            // open and the pixel size differs from the one ApplyChromeLayout last recorded;
            // ApplyChromeLayout also updates that record.
            if (root == null || !root.activeSelf)
            {
                return;
            }
            if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
            {
                return;
            }
            ApplyChromeLayout();
            RebuildList();
        }

        private void RebuildList()
        {
            if (listContent == null)
            {
                return;
            }

            // Removes old rows from the end backwards. Each row button is unregistered from the
            // input scope first, so focus navigation drops it before it goes. Destroy takes effect
            // at the end of the frame, so old rows still exist while the new ones are added.
            for (int i = listContent.childCount - 1; i >= 0; i--)
            {
                Component child = listContent.GetChild(i);
                var button = child.GetComponent<Button>();
                if (button != null)
                {
                    inputScope?.UnregisterFocusable(button);
                }
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // Without a dispatcher or user config, the coin balance is taken as 0.
            long totalScore = disp?.MyUserConf != null ? disp.MyUserConf.GetTotalScoreValue() : 0L;
            // Same shaping as the bar plus a per-tournament split: Build adds the coins row,
            // filters and sorts, then SplitByTournament breaks rows out per source and sorts
            // again.
            List<CollectibleEntry> display = AwardsDisplayList.SplitByTournament(
                AwardsDisplayList.Build(
                    AwardsBarController.CachedEntries,
                    totalScore,
                    CoinAwardRecency.Observe(totalScore)));
            foreach (CollectibleEntry entry in display)
            {
                CreateRow(entry);
            }
        }

        private void CreateRow(CollectibleEntry entry)
        {
            float rowH = AwardsGalleryOverlayLayout.RowHeight(dialogMetrics);
            float iconSide = AwardsGalleryOverlayLayout.RowIconSize(dialogMetrics);
            int tournamentId = AwardsDisplayList.TournamentId(entry);
            // Only rows that resolve to a tournament are wired to open it. Coins, unattributed
            // remainders and rows without sources still get a styled button, but no click listener
            // and no focus registration.
            bool clickable = !AwardsDisplayList.IsCoin(entry) && tournamentId > 0;

            var row = new GameObject("AwardRow_" + entry.code, typeof(RectTransform));
            row.transform.SetParent(listContent, false);
            var layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = dialogMetrics.Spacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            // RectOffset takes integers, so the float spacing is rounded for the row's side
            // padding.
            int pad = Mathf.RoundToInt(dialogMetrics.Spacing);
            layout.padding = new RectOffset(pad, pad, 0, 0);

            var rowLayout = row.AddComponent<LayoutElement>();
            rowLayout.minHeight = rowH;
            rowLayout.preferredHeight = rowH;
            rowLayout.flexibleHeight = 0f;
            // Height is set through the LayoutElement for the list's layout group and on the
            // RectTransform directly, so the row has its height before the next layout pass.
            row.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowH);
            // Clips the icon and label to the row's bounds.
            row.AddComponent<RectMask2D>();

            var rowImage = row.AddComponent<Image>();
            Button rowButton = row.AddComponent<Button>();
            rowButton.targetGraphic = rowImage;
            ArConUgUiStyles.ApplyActionButton(rowButton);
            if (clickable)
            {
                int capturedId = tournamentId;
                // The lambda captures the row's tournament id and reads disp when clicked, not
                // when the row is built.
                rowButton.onClick.AddListener(() => disp.OpenTournamentDetail(capturedId));
                inputScope?.RegisterFocusable(rowButton);
            }

            var iconObj = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconObj.transform.SetParent(row.transform, false);
            var iconLayout = iconObj.AddComponent<LayoutElement>();
            iconLayout.minWidth = iconSide;
            iconLayout.preferredWidth = iconSide;
            iconLayout.flexibleWidth = 0f;
            iconLayout.minHeight = 0f;
            iconLayout.preferredHeight = iconSide;
            iconLayout.flexibleHeight = 0f;
            Image icon = iconObj.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.color = Color.white;
            icon.raycastTarget = false;

            if (AwardsDisplayList.IsCoin(entry))
            {
                icon.sprite = AwardsBarController.LoadCoinSprite(disp);
            }
            else
            {
                // When the image is not ready yet, the cache's callback swaps the sprite in later.
                // The null check uses Unity's destroyed-object equality, so a row destroyed by a
                // rebuild is left alone.
                icon.sprite = CollectibleImageCache.GetSprite(
                    entry.image_url,
                    entry.code,
                    refreshed =>
                    {
                        if (icon != null)
                        {
                            icon.sprite = refreshed;
                        }
                    });
            }

            var labelObj = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            labelObj.transform.SetParent(row.transform, false);
            var labelLayout = labelObj.AddComponent<LayoutElement>();
            labelLayout.flexibleWidth = 1f;
            labelLayout.minHeight = 0f;
            labelLayout.preferredHeight = rowH;
            labelLayout.flexibleHeight = 1f;
            var labelText = labelObj.GetComponent<TextMeshProUGUI>();
            // A freshly added TextMeshProUGUI may have no font; the project default is assigned
            // when one is configured.
            if (labelText.font == null && TMP_Settings.defaultFontAsset != null)
            {
                labelText.font = TMP_Settings.defaultFontAsset;
            }
            // An entry named Star with quantity 3 reads "Star  x3"; the coins row uses the
            // localised coins word instead of its code.
            labelText.text = AwardsDisplayList.IsCoin(entry)
                ? HexLocalization.Get("awards.coins") + "  x" + entry.quantity
                : entry.name + "  x" + entry.quantity;
            // Auto-sizing shrinks long labels down to 12 points, with the dialog body size as the
            // upper bound.
            labelText.enableAutoSizing = true;
            labelText.fontSizeMin = 12f;
            labelText.fontSizeMax = dialogMetrics.BodyFontSize;
            labelText.alignment = TextAlignmentOptions.MidlineLeft;
            labelText.raycastTarget = false;
            labelText.color = ArConUiTheme.ButtonText;
        }

        private void ApplyChromeLayout()
        {
            // Uses the player's settings, falling back to the standard settings when the user
            // config or its settings are missing.
            float minimalYxRatio = disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? GameSettings.Standard().MinimalYXRatioPercent;
            dialogMetrics = DialogLayoutMetrics.Compute(minimalYxRatio);
            // Recorded here so TickLayout can tell whether the screen changed since this layout
            // ran.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;

            if (contentRt != null)
            {
                VirtualScreenUiLayout.ApplyHorizontalBounds(contentRt, 0f, 1f, minimalYxRatio);
            }

            float horizontalPad = dialogMetrics.PanelPaddingHorizontal;
            float topPad = dialogMetrics.PanelPaddingTop;
            float closeH = AwardsGalleryOverlayLayout.CloseButtonHeight(dialogMetrics);

            if (titleRt != null)
            {
                // The title is anchored to the top edge. These offsets place it in a band of
                // TitleHeight just below the top padding, inset by the horizontal padding on both
                // sides.
                titleRt.offsetMin = new Vector2(horizontalPad, -(topPad + AwardsGalleryOverlayLayout.TitleHeight(dialogMetrics)));
                titleRt.offsetMax = new Vector2(-horizontalPad, -topPad);
            }
            if (titleLabel != null)
            {
                titleLabel.fontSize = dialogMetrics.TitleFontSize;
            }

            if (footerRt != null)
            {
                // The footer band starts at the bottom padding and rises by the close button
                // height.
                footerRt.offsetMin = new Vector2(horizontalPad, dialogMetrics.PanelPaddingBottom);
                footerRt.offsetMax = new Vector2(-horizontalPad, dialogMetrics.PanelPaddingBottom + closeH);
                ArConUgUiDialogScaffold.ApplyDialogMetrics(footerRt, dialogMetrics);
            }

            if (scrollHostRt != null)
            {
                // The scroll area fills what is left between the footer block and the header
                // block; with both blocks at 90, a 1000-high panel leaves 820 for rows.
                scrollHostRt.offsetMin = new Vector2(
                    horizontalPad,
                    AwardsGalleryOverlayLayout.FooterBlock(dialogMetrics));
                scrollHostRt.offsetMax = new Vector2(
                    -horizontalPad,
                    -AwardsGalleryOverlayLayout.HeaderBlock(dialogMetrics));
            }
        }

        private GameObject BuildUi()
        {
            float minimalYxRatio = disp.MyUserConf?.MyGameSettings?.MinimalYXRatioPercent
                ?? GameSettings.Standard().MinimalYXRatioPercent;
            dialogMetrics = DialogLayoutMetrics.Compute(minimalYxRatio);

            var modal = new GameObject(
                "AwardsGalleryRoot",
                typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            modal.layer = 5;
            var modalRt = modal.GetComponent<RectTransform>();
            modalRt.SetParent(parent, false);
            StretchFullScreen(modalRt);

            var modalImage = modal.AddComponent<Image>();
            ArConUgUiStyles.ApplySolidFill(modalImage, ArConUiTheme.PanelBackground);
            // A full-screen raycast target, so taps inside the gallery do not reach the UI beneath
            // it.
            modalImage.raycastTarget = true;

            // Its own overlay canvas with an overridden sorting order of 120, so the gallery draws
            // above canvases with lower orders wherever it sits in the hierarchy.
            var overlayCanvas = modal.AddComponent<Canvas>();
            overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            overlayCanvas.overrideSorting = true;
            overlayCanvas.sortingOrder = AwardsGalleryOverlayLayout.OverlaySortingOrder;

            var scaler = modal.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(DialogLayoutMetrics.ReferenceWidth, DialogLayoutMetrics.ReferenceHeight);
            // Scales against the dialog reference resolution, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            // An overlay canvas needs a GraphicRaycaster for its buttons to receive clicks; one is
            // added only when the object does not already have it.
            if (modal.GetComponent<GraphicRaycaster>() == null)
            {
                modal.AddComponent<GraphicRaycaster>();
            }

            contentRt = ArConUgUiDialogScaffold.CreatePanelRoot(modalRt, "AwardsGalleryPanel");

            // The scope is attached to the panel before any controls are made, because the scroll
            // area and close button register with it. Its cancel action hides the gallery.
            inputScope = ArConDialogInputScope.Attach(contentRt);
            inputScope.SetCancelAction(Hide);

            var titleObj = new GameObject("Title", typeof(RectTransform));
            titleObj.transform.SetParent(contentRt, false);
            titleRt = titleObj.GetComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleLabel = titleObj.AddComponent<TextMeshProUGUI>();
            titleLabel.fontStyle = FontStyles.Bold;
            titleLabel.alignment = TextAlignmentOptions.Center;
            ArConUgUiStyles.ApplyTitleLabel(titleLabel);

            var hostObj = new GameObject("ScrollHost", typeof(RectTransform));
            hostObj.transform.SetParent(contentRt, false);
            scrollHostRt = hostObj.GetComponent<RectTransform>();
            scrollHostRt.anchorMin = Vector2.zero;
            scrollHostRt.anchorMax = Vector2.one;
            ArConUgUiDialogScaffold.ScrollAreaResult scrollArea = ArConUgUiDialogScaffold.CreateScrollArea(
                scrollHostRt,
                dialogMetrics,
                "AwardsScroll",
                false,
                inputScope);
            // Rows from RebuildList are parented under this scroll content.
            listContent = scrollArea.Content;

            var footerObj = new GameObject("Footer", typeof(RectTransform));
            footerObj.transform.SetParent(contentRt, false);
            footerRt = footerObj.GetComponent<RectTransform>();
            footerRt.anchorMin = new Vector2(0f, 0f);
            footerRt.anchorMax = new Vector2(1f, 0f);
            footerRt.pivot = new Vector2(0.5f, 0f);

            closeButton = ArConUgUiDialogScaffold.CreateActionButton(
                footerObj.transform,
                "CloseAwardsGallery",
                HexLocalization.Get("dialog.close"),
                Hide,
                dialogMetrics,
                inputScope);
            // The close button fills the whole footer band.
            StretchFullScreen(closeButton.GetComponent<RectTransform>());
            inputScope.SetFirstFocus(closeButton);

            // Layout runs after every RectTransform field is set; before this the null checks in
            // ApplyChromeLayout would skip parts. Show runs it again before each opening.
            ApplyChromeLayout();
            // Built hidden; Show activates it.
            modal.SetActive(false);
            return modal;
        }

        private static void StretchFullScreen(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }

    /// <summary>
    /// Pure auto-confirm policy for the changing-input dialog: a debounce that restarts on
    /// every edit and fires once the player has been idle for the configured service delay. A
    /// non-positive timeout disables the behavior entirely. Kept free of Unity types.
    /// </summary>
    public sealed class ChangingInputAutoConfirmTimer
    {
        /// <summary>
        /// Null while disarmed; NoteEdit arms it and Cancel disarms it.
        /// </summary>
        private DateTime? startedAt;

        /// <summary>Restart the debounce window; called on every committed edit.</summary>
        public void NoteEdit(DateTime now)
        {
            startedAt = now;
        }

        /// <summary>Abandon the pending confirmation (explicit ok, close, or disable).</summary>
        public void Cancel()
        {
            startedAt = null;
        }

        /// <summary>True once an armed window has been idle for at least timeoutMs.</summary>
        public bool ShouldConfirm(DateTime now, int timeoutMs)
        {
            if (timeoutMs <= 0 || startedAt == null)
            {
                return false;
            }

            // Example: armed at time t with a 1500 ms timeout, a check at t + 1499 ms returns
            // false and one at t + 1500 ms returns true. The window is not cleared here, so it
            // keeps returning true until NoteEdit or Cancel.
            return (now - startedAt.Value).TotalMilliseconds >= timeoutMs;
        }
    }

    /// <summary>
    /// The awards bar under the upper menu (<see cref="GameSettings.AwardsBarFromYPercent"/> to
    /// <see cref="GameSettings.AwardsBarToYPercent"/> of the screen): the coin balance and the earned collectibles,
    /// newest first, with the game list's message chip over its left part. A tap opens the gallery. The collectibles
    /// come from the server and stay cached between refreshes.
    /// </summary>
    public class AwardsBarController : MonoBehaviour
    {
        const string CoinSpritePath = "Collectibles/coins";

        /// <summary>
        /// Static, so it is shared by every bar instance and read by the gallery through
        /// CachedEntries. RefreshRoutine and BeginPlayerChangeRefresh replace the list, while
        /// ApplyGrantedAward changes it in place.
        /// </summary>
        static List<CollectibleEntry> cachedEntries = new List<CollectibleEntry>();
        /// <summary>
        /// Loaded on first use by LoadCoinSprite and then reused.
        /// </summary>
        static Sprite coinSprite;

        DispatcherScript disp;
        RectTransform barRt;
        Image barImage;
        RectTransform awardsContent;
        RectTransform listMessageRt;
        TextMeshProUGUI listMessageLabel;
        AwardsGalleryOverlayPresenter gallery;

        public static IReadOnlyList<CollectibleEntry> CachedEntries => cachedEntries;

        /// <summary>The bar of this dispatcher, built under the upper menu on first use.</summary>
        public static AwardsBarController EnsureOn(DispatcherScript disp)
        {
            if (disp == null)
            {
                return null;
            }

            // Also searches inactive children, so a bar hidden by SetBarVisible is found again
            // instead of a second bar being created.
            AwardsBarController bar = disp.GetComponentInChildren<AwardsBarController>(true);
            if (bar == null)
            {
                bar = GameMessageBarController.CreateBar<AwardsBarController>(disp, "AwardsBar",
                    GameSettings.AwardsBarFromYPercent, GameSettings.AwardsBarToYPercent);
                // Build wires the bar and draws it once; RefreshDisplay needs the content rect
                // that Build creates.
                bar.Build(disp);
            }
            return bar;
        }

        /// <summary>Shows or hides the bar; it stays hidden while a competition is played.</summary>
        public static void SetBarVisible(DispatcherScript disp, bool visible)
        {
            AwardsBarController bar = EnsureOn(disp);
            if (bar != null)
            {
                // An active competition session hides the bar even when visible is true.
                bar.gameObject.SetActive(visible && !(disp.CompetitionSessionSCR != null && disp.CompetitionSessionSCR.IsActive));
            }
        }

        /// <summary>Loads the player's collectibles (online, with a player identity) and redraws the bar.</summary>
        public static IEnumerator RefreshRoutine(DispatcherScript disp)
        {
            // Offline, the cache is kept as is and only redrawn.
            if (GServerConnectivityService.IsOnline)
            {
                // Online but with neither a logged-in nor an anonymous player, the cached awards
                // are dropped.
                if (!AuthSession.Instance.IsLoggedIn && !AnonymousUserService.IsAnonymousActive())
                {
                    cachedEntries = new List<CollectibleEntry>();
                }
                else
                {
                    List<CollectibleEntry> loaded = null;
                    // A null list from the callback leaves the previous cache in place.
                    yield return CollectibleClient.GetMine((r, list) => loaded = list);
                    if (loaded != null)
                    {
                        cachedEntries = loaded;
                    }
                }
            }

            // Redraws in every case, including offline and after clearing.
            EnsureOn(disp)?.RefreshDisplay();
        }

        /// <summary>Counts a prize the server just granted, before the next refresh brings it.</summary>
        public static void ApplyGrantedAward(string collectibleCode, int quantity)
        {
            // An empty code or a non-positive quantity is ignored.
            if (string.IsNullOrEmpty(collectibleCode) || quantity <= 0)
            {
                return;
            }

            // Matches codes in any letter case, as IsCoin does.
            CollectibleEntry entry = cachedEntries.Find(e => string.Equals(e.code, collectibleCode, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                // An unknown code gets a placeholder that uses its code as its name and has no
                // image URL; the cache keeps it until a refresh replaces the list.
                entry = new CollectibleEntry { code = collectibleCode, name = collectibleCode };
                cachedEntries.Add(entry);
            }

            entry.quantity += quantity;
            // Stamped with the current UTC time, so it sorts ahead of older entries in the bar and
            // gallery.
            entry.last_granted_at = DateTime.UtcNow;
        }

        public static Sprite LoadCoinSprite(DispatcherScript disp)
        {
            if (coinSprite == null)
            {
                // Resources.Load returns null when the sprite is absent; coinSprite then stays
                // null and the load is tried again on the next call.
                coinSprite = Resources.Load<Sprite>(CoinSpritePath);
            }
            return coinSprite;
        }

        public static void HideGallery(DispatcherScript disp)
        {
            // Builds the bar if it does not yet exist; the gallery is null until it is first
            // opened, and then nothing is hidden.
            EnsureOn(disp)?.gallery?.Hide();
        }

        /// <summary>Shows the message of the list being played, or in the creator of the list being edited.</summary>
        public static void SyncListMessage(DispatcherScript disp)
        {
            AwardsBarController bar = EnsureOn(disp);
            if (bar == null)
            {
                return;
            }

            GameListSessionController session = disp.GameListSessionSCR;
            // Priority: the message of an active list session, else in creator mode the message
            // stored on the working list, else null, which hides the chip.
            string message = session != null && session.IsActive
                ? session.ListMessageForDisplay()
                : (disp.GameMode == GameModeType.Hexcreator ? disp.GameListWorking?.List?.msg : null);
            bar.ShowListMessage(message);
        }

        /// <summary>Another player took over this device: forget the old awards and load the new ones.</summary>
        public static void BeginPlayerChangeRefresh(DispatcherScript disp)
        {
            // Cleared first, so the redraw shows only the coins row instead of the previous
            // player's collectibles while the new ones load.
            cachedEntries = new List<CollectibleEntry>();
            AwardsBarController bar = EnsureOn(disp);
            if (bar == null)
            {
                return;
            }

            bar.RefreshDisplay();
            // The coroutine runs on the dispatcher, not on the bar.
            disp.StartCoroutine(RefreshRoutine(disp));
        }

        public void RefreshDisplay()
        {
            // Needs Build to have run, since awardsContent is created there. ApplyLayout comes
            // first so the bar colour used for the counts is current.
            ApplyLayout();
            for (int i = awardsContent.childCount - 1; i >= 0; i--)
            {
                Destroy(awardsContent.GetChild(i).gameObject);
            }

            // The current pixel screen height is passed as the virtual screen height.
            float barHeight = AwardsBarLayout.BarHeightFromVirtualScreen(Screen.height);
            float fontSize = AwardsBarLayout.CountFontSize(barHeight);
            long totalScore = disp.MyUserConf.GetTotalScoreValue();
            foreach (CollectibleEntry entry in AwardsDisplayList.Build(cachedEntries, totalScore, CoinAwardRecency.Observe(totalScore)))
            {
                RectTransform row = NewRect("Award_" + entry.code, awardsContent);
                AwardsBarLayout.ApplyAwardRow(row.gameObject.AddComponent<HorizontalLayoutGroup>());

                Image icon = NewRect("Icon", row).gameObject.AddComponent<Image>();
                // With only a width, SetSize makes the icon square.
                SetSize(icon.rectTransform, AwardsBarLayout.IconSize(barHeight));
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                icon.sprite = AwardsDisplayList.IsCoin(entry)
                    ? LoadCoinSprite(disp)
                    : CollectibleImageCache.GetSprite(entry.image_url, entry.code, s =>
                    {
                        if (icon != null)
                        {
                            icon.sprite = s;
                        }
                    });

                TextMeshProUGUI count = NewRect("Count", row).gameObject.AddComponent<TextMeshProUGUI>();
                // The count's width grows with its digit count and its height is the bar height.
                SetSize(count.rectTransform, AwardsBarLayout.CountWidth(fontSize, entry.quantity), barHeight);
                count.text = entry.quantity.ToString();
                count.fontSize = fontSize;
                count.color = AwardsBarLayout.CountTextColor(barImage.color);
                count.alignment = TextAlignmentOptions.MidlineLeft;
                count.raycastTarget = false;
            }
        }

        /// <summary>Re-applies the bar's geometry and colours after the settings changed, with its list chip.</summary>
        public void RefreshTargetChip()
        {
            // The bar is redrawn before the chip is synced, because the chip width is measured
            // from the bar rect that ApplyLayout may have changed.
            RefreshDisplay();
            SyncListMessage(disp);
        }

        void Update()
        {
            // Forwards to the gallery each frame; the gallery is null until first opened.
            gallery?.TickLayout();
        }

        void Build(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            // Expects the first child created by CreateBar to be the bar's rect with an Image. The
            // whole bar becomes one button that opens the gallery.
            barRt = (RectTransform)transform.GetChild(0);
            barImage = barRt.GetComponent<Image>();
            Button open = barRt.gameObject.AddComponent<Button>();
            open.targetGraphic = barImage;
            open.onClick.AddListener(ShowGallery);

            RectTransform viewport = NewRect("Awards", barRt);
            AwardsBarLayout.ApplyAwardsContentAnchors(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            // Content is pinned to the left edge and stretched in height. The ContentSizeFitter
            // sets its width, so it grows with each row, and the ScrollRect scrolls it
            // horizontally once it is wider than the viewport.
            awardsContent = NewRect("Content", viewport);
            awardsContent.anchorMin = Vector2.zero;
            awardsContent.anchorMax = new Vector2(0f, 1f);
            awardsContent.pivot = new Vector2(0f, 0.5f);
            AwardsBarLayout.ApplyAwardRow(awardsContent.gameObject.AddComponent<HorizontalLayoutGroup>());
            awardsContent.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = true;
            scroll.vertical = false;
            scroll.viewport = viewport;
            scroll.content = awardsContent;

            // Created after the viewport, so it is a later sibling and draws over the award rows.
            listMessageRt = NewRect("ListMessage", barRt);
            AwardsBarLayout.ApplyListMessageAnchors(listMessageRt);
            listMessageRt.gameObject.AddComponent<Image>().color = AwardsBarLayout.ListMessageBackground;
            listMessageLabel = NewRect("Text", listMessageRt).gameObject.AddComponent<TextMeshProUGUI>();
            RectTransform labelRt = listMessageLabel.rectTransform;
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            // The label is inset by the padding on both sides, the same padding
            // ListMessageChipWidth adds to the text width.
            labelRt.offsetMin = new Vector2(AwardsBarLayout.ListMessageHorizontalPadding, 0f);
            labelRt.offsetMax = new Vector2(-AwardsBarLayout.ListMessageHorizontalPadding, 0f);
            listMessageLabel.color = AwardsBarLayout.ListMessageColor;
            listMessageLabel.alignment = TextAlignmentOptions.MidlineLeft;
            // One line only; text beyond the chip limit ends in an ellipsis.
            listMessageLabel.textWrappingMode = TextWrappingModes.NoWrap;
            listMessageLabel.overflowMode = TextOverflowModes.Ellipsis;
            listMessageLabel.raycastTarget = false;
            // Hidden until ShowListMessage receives a non-empty message.
            listMessageRt.gameObject.SetActive(false);

            RefreshDisplay();
        }

        void ApplyLayout()
        {
            // Horizontal bounds follow the player's minimal aspect-ratio setting; the bar then
            // gets the panel background colour.
            VirtualScreenUiLayout.ApplyHorizontalBounds(barRt, 0f, 1f, disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);
            ArConUgUiStyles.ApplySolidFill(barImage, ArConUiTheme.PanelBackground);
        }

        void ShowListMessage(string message)
        {
            // A null or empty message hides the chip and leaves its previous text untouched.
            listMessageRt.gameObject.SetActive(!string.IsNullOrEmpty(message));
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            float barHeight = AwardsBarLayout.BarHeightFromVirtualScreen(Screen.height);
            // The message uses the same font size as the award counts.
            listMessageLabel.fontSize = AwardsBarLayout.CountFontSize(barHeight);
            // Text and font size are set before preferredWidth is read, so the width is measured
            // for the new message; 300 units of text on a 1000-wide bar gives a 316-wide chip.
            listMessageLabel.text = message;
            float barWidth = barRt.rect.width;
            AwardsBarLayout.ApplyListMessageWidth(
                listMessageRt,
                AwardsBarLayout.ListMessageChipWidth(listMessageLabel.preferredWidth, barWidth),
                barWidth);
        }

        void ShowGallery()
        {
            if (gallery == null)
            {
                // Created on the first tap, parented to the dispatcher's transform, and reused for
                // later taps.
                gallery = new AwardsGalleryOverlayPresenter(disp.transform, disp);
            }
            gallery.Show();
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        static void SetSize(RectTransform rt, float width, float height = -1f)
        {
            LayoutElement layout = rt.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = width;
            layout.preferredWidth = width;
            // A negative height, the default, makes the element square with its width as height.
            layout.preferredHeight = height < 0f ? width : height;
        }
    }
}
