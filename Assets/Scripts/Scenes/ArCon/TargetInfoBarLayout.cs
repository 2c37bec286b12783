using System.Globalization;
using TMPro;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Proportional split of the ArCon target info bar (% of bar width).</summary>
    public static class TargetInfoBarLayout
    {
        // 0%–18%: game-list chips (fixed width, centered in the zone)
        // 18%–19%: flexible gap
        // 19%–50%: creator target value row (slots + current + up to two neighbours, size-to-fit)
        // 50%–53%: flexible gap
        // 53%–68%: targeting mode switch (creator only)
        // 69%–89%: allowed-number checkboxes (centered); 90%–100%: representation switch
        public const float TargetZoneWidthPercent = 0.15f;
        /// <summary>
        /// These "Percent" values are fractions of the bar width (0.69 is 69%), since they feed
        /// RectTransform anchors directly.
        /// </summary>
        public const float AllowedNumbersZoneStartPercent = 0.69f;
        public const float AllowedNumbersZoneEndPercent = 0.89f;
        /// <summary>
        /// 0.89 − 0.69 = 0.20.
        /// </summary>
        public const float AllowedNumbersZoneWidthPercent = AllowedNumbersZoneEndPercent - AllowedNumbersZoneStartPercent;
        public const float RepresentationZoneStartPercent = 0.90f;
        public const float RepresentationZoneEndPercent = 1.0f;
        public const float RepresentationZoneWidthPercent = RepresentationZoneEndPercent - RepresentationZoneStartPercent;

        /// <summary>Creator targeting mode: 53%–68%, flexible gap 50%–53%.</summary>
        public const float CreatorTargetingModeZoneStartPercent = 0.53f;
        public const float CreatorTargetingModeZoneEndPercent = 0.68f;
        public const float CreatorTargetingModeZoneWidthPercent = CreatorTargetingModeZoneEndPercent - CreatorTargetingModeZoneStartPercent;

        /// <summary>Game targeting list: fixed-width chips 0%–18%, flexible gap 18%–19%.</summary>
        public const float GameListChipsZoneStartPercent = 0.00f;
        public const float GameListChipsZoneEndPercent = 0.18f;
        /// <summary>
        /// This width is written out rather than derived, so it must be kept equal to end − start
        /// (0.18).
        /// </summary>
        public const float GameListChipsZoneWidthPercent = 0.18f;

        /// <summary>Creator target row: neighbours + current in one chip, 19%–50%.</summary>
        public const float CreatorTargetValuesZoneStartPercent = 0.19f;
        public const float CreatorTargetValuesZoneEndPercent = 0.50f;
        /// <summary>
        /// This width is written out rather than derived, so it must be kept equal to end − start
        /// (0.50 − 0.19 = 0.31).
        /// </summary>
        public const float CreatorTargetValuesZoneWidthPercent = 0.31f;

        /// <summary>Flexible gap between widgets: 1%.</summary>
        public const float WidgetZoneGapPercent = 0.01f;

        /// <summary>Genr level text: 1% inset, 10% width (corner row).</summary>
        public const float LevelExpressionLeftPadPercent = 0.01f;
        /// <summary>
        /// The level zone spans 0.01 to 0.11, inside the game-list chips zone (0%–18%).
        /// </summary>
        public const float LevelExpressionZoneWidthPercent = 0.10f;

        /// <summary>Left edge of the target chip zone.</summary>
        public const float LeftPadWidthPercent = 0.425f;

        /// <summary>Current chip height vs bar height (neighbours 0.32 × current size each).</summary>
        public const float TargetChipGroupHeightOverBar = 1.15f;
        /// <summary>Neighbour digit size vs current chip size.</summary>
        public const float TargetChipNeighborFontScale = 0.32f;
        /// <summary>Horizontal inset inside the group tile (em of neighbour digits).</summary>
        public const float TargetChipGroupPadEm = 0.25f;
        /// <summary>Sorting order for the target chip (above bar and player captions).</summary>
        public const int TargetChipSortingOrder = 40;

        /// <summary>Representative digit/letter count per slot — wide enough to avoid clipping.</summary>
        public const int TargetChipDigitCapacity = 3;
        /// <summary>Monaco digit em width ≈ 0.62× font size (for slot sizing).</summary>
        public const float TargetChipDigitEmWidth = 0.62f;
        /// <summary>Ellipse diameter inset inside the group (1.1em/em).</summary>
        public const float TargetChipRingPadEm = 0.55f;
        /// <summary>Fraction of zone width/height for text padding inside the ring.</summary>
        public const float TargetChipInnerPadFraction = 0.12f;

        public const float AppModeMarkInsetFraction = 0.08f;

        /// <summary>Widget zones use a translucent white overlay, same for every mode.</summary>
        public static readonly Color WidgetZoneBackgroundColor = new Color(1f, 1f, 1f, 0.5f);
        /// <summary>Player caption row fill (name, level, score, progress) stays transparent.</summary>
        public static readonly Color PlayerCaptionBackgroundColor = Color.clear;

        /// <summary>Bar height (virtual px) from the vertical slice settings.</summary>
        public static float BarHeightFromVirtualScreen(float virtualScreenHeight)
        {
            var vh = Conf.GameSettings.TargetInfoBarToYPercent
                - Conf.GameSettings.TargetInfoBarFromYPercent;
            // The slice is divided by 100, so the from/to settings are taken as percent points.
            // For example, a slice from 5 to 12 on a height of 1000 gives 70. The result is at
            // least 1.
            return Mathf.Max(1f, virtualScreenHeight * vh / 100f);
        }

        public static float TargetChipFontSize(float barHeight)
        {
            var slot = TargetChipCurrentSlotSize(barHeight);
            var ring01 = 0.76f;
            // Max(0.2, 0.76) is always 0.76. With a bar of 40 the slot is 46 and the font 34.96.
            return Mathf.Max(1f, slot * Mathf.Max(0.2f, ring01));
        }

        /// <summary>Neighbour number size (same shape as each digit in the current chip).</summary>
        public static float TargetChipNeighborFontSize(float barHeight)
        {
            // The neighbour size is at least 8; with a bar of 40 it is 34.96 × 0.32 ≈ 11.19.
            return Mathf.Max(8f, TargetChipFontSize(barHeight) * TargetChipNeighborFontScale);
        }

        public static bool TargetChipNeedsOverflowHost(float barHeight)
        {
            // Because the group height is Max(1, bar) × 1.15, this holds for every bar height as
            // long as TargetChipGroupHeightOverBar is above 1.
            return TargetChipGroupHeight(barHeight) > barHeight;
        }

        /// <summary>Square slot side = current chip height (neighbours fit into the same rule).</summary>
        /// Square slot side = 1.15× bar height.
        public static float TargetChipCurrentSlotSize(float barHeight)
        {
            // Bar heights under 1 count as 1.
            return Mathf.Max(1f, barHeight) * TargetChipGroupHeightOverBar;
        }

        public static float TargetChipCurrentSlotWidth(float barHeight, int digitCount)
        {
            var slot = TargetChipCurrentSlotSize(barHeight);
            var count = Mathf.Max(1, digitCount);
            var needed = TargetChipFontSize(barHeight) * TargetChipDigitEmWidth * count;
            var ring01 = 0.76f;
            var scaled = needed / Mathf.Max(0.2f, ring01);
            // The slot is the wider of the square slot and the digits' estimated width divided by
            // 0.76. With a bar of 40, one digit needs 28.52, so the square slot of 46 is kept.
            // Three digits need 85.56.
            return Mathf.Max(slot, scaled);
        }

        public static float TargetChipCurrentSlotWidth(float barHeight, string currentText)
        {
            // A null or empty text counts as one character; every character, signs included,
            // counts as a digit.
            var n = string.IsNullOrEmpty(currentText) ? 1 : currentText.Length;
            return TargetChipCurrentSlotWidth(barHeight, n);
        }

        /// Group height matches the current chip (neighbours are visually smaller).
        public static float TargetChipGroupHeight(float barHeight)
        {
            return TargetChipCurrentSlotSize(barHeight);
        }

        public static float TargetChipGroupPadX(float barHeight)
        {
            return Mathf.Max(8f, TargetChipNeighborFontSize(barHeight) * TargetChipGroupPadEm);
        }

        public static float TargetChipGroupContentWidth(float leftW, float slotWidth, float rightW, float padX)
        {
            // Negative parts count as 0, and padX is added on both sides.
            return Mathf.Max(0f, padX)
                + Mathf.Max(0f, leftW)
                + Mathf.Max(0f, slotWidth)
                + Mathf.Max(0f, rightW)
                + Mathf.Max(0f, padX);
        }

        public static float EstimateChipTextWidth(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            // This is a fixed per-character width estimate, not a measured glyph width.
            return fontSize * TargetChipDigitEmWidth * text.Length;
        }

        public static float TargetChipMaxWidthFraction => Mathf.Max(0.2f, 0.37f);

        public static Color WidgetZoneBackground(Color barColor)
        {
            return WidgetZoneBackgroundColor;
        }

        /// <summary>Center one tile in the view; size-to-fit the split row (neighbours + current).</summary>
        public static void ApplyCenteredChipRoot(RectTransform rt, float contentWidthPx, float barWidthPx, float barHeight)
        {
            ApplyCenteredChipRoot(rt, contentWidthPx, barWidthPx, barHeight, TargetChipGroupHeight(barHeight));
        }

        public static void ApplyCenteredChipRoot(
            RectTransform rt,
            float contentWidthPx,
            float barWidthPx,
            float barHeight,
            float groupHeightPx)
        {
            if (rt == null)
                return;

            var maxW = Mathf.Max(1f, barWidthPx) * TargetChipMaxWidthFraction;
            var minW = Mathf.Min(TargetChipCurrentSlotWidth(barHeight, 1) + TargetChipGroupPadX(barHeight) * 2f,
                Mathf.Max(1f, contentWidthPx));
            // minW never exceeds the content width, so the result is the content width (at least
            // 1) capped at 37% of the bar. For example, a bar 1000 wide with content of 500 gives
            // 370.
            var w = Mathf.Clamp(Mathf.Max(1f, contentWidthPx), minW, maxW);

            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w, Mathf.Max(1f, groupHeightPx));
        }

        public static void ApplyTargetChipFrontCanvas(Canvas canvas)
        {
            if (canvas == null)
                return;

            // Overriding the sorting lets this canvas draw at order 40, independent of its parent
            // canvas.
            canvas.overrideSorting = true;
            canvas.sortingOrder = TargetChipSortingOrder;
            // TextMesh Pro text drawn on this canvas uses these extra vertex channels.
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.Normal
                | AdditionalCanvasShaderChannels.Tangent;
        }

        /// <summary>Who is the level (Genr): only in Genr play. Tournament / network show the opponent's.</summary>
        public static bool ShouldShowLevelExpression(Conf.FieldSessionMode mode)
        {
            return mode == Conf.FieldSessionMode.GeneratedPlay;
        }

        /// <summary>Expression for the current level, e.g. "L6".</summary>
        public static string FormatLevelExpression(int level)
        {
            // Invariant formatting keeps this as "L6" whatever the user's culture.
            return "L" + level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Level expression zone: 1%–11% of bar width, full height (top-left).</summary>
        public static void ApplyLevelExpressionZoneAnchors(RectTransform rt)
        {
            if (rt == null)
                return;
            var start = LevelExpressionLeftPadPercent;
            var end = start + LevelExpressionZoneWidthPercent;
            rt.anchorMin = new Vector2(start, 0f);
            rt.anchorMax = new Vector2(end, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Text area inside the ring chip: inset by the inner pad fraction per axis.
        /// Returns padding for <see cref="ApplyTargetChipEllipse"/> label rect.
        /// </summary>
        public static Vector2 TargetChipLabelPadding(float zoneWidth, float zoneHeight)
        {
            // The padding is at least 4 horizontally and 2 vertically. For example, a 100 × 50
            // zone gives (12, 6).
            var padX = Mathf.Max(4f, zoneWidth * TargetChipInnerPadFraction);
            var padY = Mathf.Max(2f, zoneHeight * TargetChipInnerPadFraction);
            return new Vector2(padX, padY);
        }

        /// <summary>
        /// Configure ring (180 ellipse) and optional nested label so the number stays inside
        /// the top/bottom arcs of the ring.
        /// </summary>
        public static void ApplyTargetChipEllipse(
            RectTransform ringRt,
            RectTransform labelRt,
            float zoneWidth,
            float zoneHeight)
        {
            if (ringRt != null)
            {
                ringRt.anchorMin = Vector2.zero;
                ringRt.anchorMax = Vector2.one;
                ringRt.pivot = new Vector2(0.5f, 0.5f);
                ringRt.offsetMin = Vector2.zero;
                ringRt.offsetMax = Vector2.zero;
            }

            if (labelRt == null)
                return;

            var pad = TargetChipLabelPadding(zoneWidth, zoneHeight);
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.pivot = new Vector2(0.5f, 0.5f);
            labelRt.offsetMin = new Vector2(pad.x, pad.y);
            // A negative offsetMax pulls the top-right corner inward, so the label is inset by the
            // padding on all four sides.
            labelRt.offsetMax = new Vector2(-pad.x, -pad.y);
        }

        /// <summary>Hide widget until server targeting appears; never in hexcreator or tutorial keep-board mode.</summary>
        public static bool ShouldShowTargetChip(GameModeType gameMode, bool hasTarget)
        {
            if (!hasTarget)
                return false;
            // The chip never shows in these two modes, even when a target exists.
            if (gameMode == GameModeType.Hexcreator || gameMode == GameModeType.Tutorial)
                return false;
            return true;
        }

        public static bool ShouldShowTargetChip(Conf.TargetNumberDisplay display, GameModeType gameMode, bool hasTarget)
        {
            return ShouldShowTargetChip(gameMode, hasTarget);
        }

        public static string FormatTargetChipLabel(bool hasRequiredTargetValue, int value, System.Func<int, string> format)
        {
            if (!hasRequiredTargetValue)
                return "";

            // Without a formatter, the value uses the current culture's ToString.
            if (format == null)
                return value.ToString();

            return format(value);
        }

        public static string FormatTargetValueAt(
            Game game,
            int index,
            System.Func<int, string> format,
            bool revealPositionOnlyValues = false)
        {
            if (game == null)
                return "";

            // Revealing applies only to PositionOnly targets.
            var reveal = revealPositionOnlyValues
                && game.TargetingModeResolved == Conf.TargetingMode.PositionOnly;
            // A side stays empty unless the value is required (or revealed) and also known.
            if ((!game.HasRequiredTargetValue(index) && !reveal)
                || !game.TryGetKnownTargetValue(index, out var value))
            {
                return "";
            }

            return FormatTargetChipLabel(true, value, format);
        }

        /// <summary>Left neighbor | current | right neighbor for the wide target chip layout.</summary>
        public static TargetChipSides BuildTargetChipSides(
            Game game,
            int currentIndex,
            System.Func<int, string> format,
            bool revealPositionOnlyValues = false)
        {
            if (game == null || !game.TargetExists())
                return new TargetChipSides("", "", "");

            var count = game.TargetCount;
            // The index is clamped to 0..count − 1.
            if (currentIndex < 0)
                currentIndex = 0;
            if (currentIndex >= count)
                currentIndex = count - 1;

            var current = FormatTargetValueAt(game, currentIndex, format, revealPositionOnlyValues);
            string left;

            if (currentIndex <= 0)
            {
                left = "";
            }
            else if (currentIndex == 1)
            {
                var neighbor = FormatTargetValueAt(game, currentIndex - 1, format, revealPositionOnlyValues);
                // The second target shows its first neighbour as "2 ". From the third on, "..."
                // marks further hidden targets, as in "...5".
                left = string.IsNullOrEmpty(neighbor) ? "" : neighbor + " ";
            }
            else
            {
                var neighbor = FormatTargetValueAt(game, currentIndex - 1, format, revealPositionOnlyValues);
                // If the neighbour is unknown, the whole side is empty, including the "...".
                left = string.IsNullOrEmpty(neighbor) ? "" : "..." + neighbor;
            }

            string right;
            var tail = count - currentIndex - 1;
            if (tail <= 0)
            {
                right = "";
            }
            else if (tail == 1)
            {
                var neighbor = FormatTargetValueAt(game, currentIndex + 1, format, revealPositionOnlyValues);
                // This mirrors the left side. For example, for targets 2,5,8,11 at index 1, the
                // parts are "2 ", "5" and "8...".
                right = string.IsNullOrEmpty(neighbor) ? "" : " " + neighbor;
            }
            else
            {
                var neighbor = FormatTargetValueAt(game, currentIndex + 1, format, revealPositionOnlyValues);
                right = string.IsNullOrEmpty(neighbor) ? "" : neighbor + "...";
            }

            return new TargetChipSides(left, current, right);
        }

        public readonly struct TargetChipSides
        {
            public readonly string Left;
            public readonly string Current;
            public readonly string Right;

            public TargetChipSides(string left, string current, string right)
            {
                // Nulls become "", so callers can concatenate the parts directly.
                Left = left ?? "";
                Current = current ?? "";
                Right = right ?? "";
            }
        }

        /// <summary>Target chip: 42.5%–57.5% of bar width.</summary>
        public static void ApplyTargetZoneAnchors(RectTransform rt)
        {
            if (rt == null)
                return;
            var start = LeftPadWidthPercent;
            var end = start + TargetZoneWidthPercent;
            rt.anchorMin = new Vector2(start, 0f);
            rt.anchorMax = new Vector2(end, 1f);
            // Unlike ApplyZoneAnchors, this also centers the pivot.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>Allowed rules widget: 69%–89% of the bar, centered in that zone.</summary>
        public static void ApplyAllowedNumbersZoneAnchors(RectTransform rt)
        {
            ApplyZoneAnchors(rt, AllowedNumbersZoneStartPercent, AllowedNumbersZoneEndPercent);
        }

        /// <summary>Representation switch: 90%–100% of the bar.</summary>
        public static void ApplyRepresentationZoneAnchors(RectTransform rt)
        {
            ApplyZoneAnchors(rt, RepresentationZoneStartPercent, RepresentationZoneEndPercent);
        }

        public static void ApplyCreatorTargetingModeZoneAnchors(RectTransform rt)
        {
            ApplyZoneAnchors(rt, CreatorTargetingModeZoneStartPercent, CreatorTargetingModeZoneEndPercent);
        }

        public static void ApplyCreatorTargetValuesZoneAnchors(RectTransform rt)
        {
            ApplyZoneAnchors(rt, CreatorTargetValuesZoneStartPercent, CreatorTargetValuesZoneEndPercent);
        }

        public static void ApplyGameListChipsZoneAnchors(RectTransform rt)
        {
            ApplyZoneAnchors(rt, GameListChipsZoneStartPercent, GameListChipsZoneEndPercent);
        }

        private static void ApplyZoneAnchors(
            RectTransform rt,
            float startPercent,
            float endPercent)
        {
            if (rt == null)
                return;

            rt.anchorMin = new Vector2(startPercent, 0f);
            rt.anchorMax = new Vector2(endPercent, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        public static Vector2 AppModeMarkSize(float zoneWidth, float zoneHeight)
        {
            // The inset is clamped to 0..0.45, so the side keeps at least 10% of the smaller zone
            // edge. At 0.08, a 40 × 100 zone gives a side of 40 × 0.84 = 33.6.
            var inset = Mathf.Clamp(AppModeMarkInsetFraction, 0f, 0.45f);
            var side = Mathf.Min(Mathf.Max(0f, zoneWidth), Mathf.Max(0f, zoneHeight)) * (1f - 2f * inset);
            return new Vector2(side, side);
        }

        public static void ApplyAppModeMark(RectTransform rt, float zoneWidth, float zoneHeight)
        {
            if (rt == null)
                return;

            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = AppModeMarkSize(zoneWidth, zoneHeight);
        }
    }
}
