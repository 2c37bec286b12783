using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Row height model for the in-scene mailbox overlay (List mode).
    /// One competition per row. Every dimension derives from the scene's live
    /// DialogLayoutMetrics.
    /// </summary>
    public static class CompetitionMailboxOverlayLayout
    {
        /// <summary>Base row height as a button-height multiple, before the text block.</summary>
        public const float RowHeightButtonMultiplier = 1.75f;

        /// <summary>Square cell for row controls, relative to one button cell.</summary>
        public const float RowControlSizeButtonMultiplier = 0.75f;

        /// <summary>Icon square inside the padded row, leaving breathing room around the art.</summary>
        public const float PrizeIconInnerFraction = 0.78f;

        /// <summary>Icon square also clamped to this share of the viewport width.</summary>
        public const float PrizeIconMaxWidthPercent = 12f;

        /// <summary>Control square also clamped to this share of the viewport width.</summary>
        public const float RowControlMaxWidthPercent = 8f;

        /// <summary>Action label font, relative to one control cell, so the caption stays readable.</summary>
        public const float ActionFontControlFraction = 0.42f;

        /// <summary>Line box height per font size unit.</summary>
        public const float TextLineHeightEm = 1.4f;

        /// <summary>
        /// Conservative average glyph advance (em) used to estimate title width.
        /// </summary>
        public const float AverageGlyphWidthEm = 0.55f;

        /// <summary>Glyph count of the longest expected row title.</summary>
        public const float LongestTitleChars = 22f;

        /// <summary>Title measure clamped to this share of the viewport width.</summary>
        public const float LongestTitleMaxWidthPercent = 50f;

        /// <summary>Vertical row padding floor as a fraction of the base row height.</summary>
        public const float RowPaddingMinFraction = 0.08f;

        /// <summary>Number of square control cells in a row.</summary>
        public const int RowControlCount = 1;

        public static float BaseRowHeight(DialogLayoutMetrics metrics)
        {
            return metrics.ButtonHeight * RowHeightButtonMultiplier;
        }

        public static float RowHeight(DialogLayoutMetrics metrics)
        {
            // The row grows past the base height only when the two text lines plus padding need
            // more room.
            var textRow = TextBlockHeight(metrics) + RowPadding(metrics) * 2f;

            return Mathf.Max(BaseRowHeight(metrics), textRow);
        }

        /// <summary>Title line plus detail line, with a quarter spacing between.</summary>
        public static float TextBlockHeight(DialogLayoutMetrics metrics)
        {
            // For example, body font 20, button font 16 and spacing 8 give (20 + 16) * 1.4 + 2 =
            // 52.4.
            return (RowTitleFontSize(metrics) + RowDetailFontSize(metrics))
                * TextLineHeightEm + metrics.Spacing * 0.25f;
        }

        public static float RowPadding(DialogLayoutMetrics metrics)
        {
            var spacing = metrics.Spacing;
            var height = BaseRowHeight(metrics);

            // At least one spacing and at least 8% of the base height. For example, button height
            // 40 gives base 70 and a floor of 5.6.
            return Mathf.Max(
                spacing,
                height * RowPaddingMinFraction);
        }

        public static float InnerRowHeight(DialogLayoutMetrics metrics)
        {
            // Never below 1, so icon and control sizes derived from it stay positive.
            return Mathf.Max(1f, RowHeight(metrics) - RowPadding(metrics) * 2f);
        }

        public static float FooterHeight(DialogLayoutMetrics metrics)
        {
            return metrics.ButtonHeight;
        }

        public static float TitleFontSize(DialogLayoutMetrics metrics)
        {
            return metrics.TitleFontSize;
        }

        public static float RowTitleFontSize(DialogLayoutMetrics metrics)
        {
            return metrics.BodyFontSize;
        }

        public static float RowDetailFontSize(DialogLayoutMetrics metrics)
        {
            return metrics.ButtonFontSize;
        }

        public static float PrizeIconSize(DialogLayoutMetrics metrics)
        {
            // The smaller of the row fit and 12% of the virtual width. For example, inner height
            // 52.4 gives 40.9 by row, and width 1000 gives 120.
            var byRow = InnerRowHeight(metrics) * PrizeIconInnerFraction;
            var byWidth = metrics.VirtualScreenWidth * PrizeIconMaxWidthPercent / 100f;

            return Mathf.Min(byRow, byWidth);
        }

        public static float RowControlSize(DialogLayoutMetrics metrics)
        {
            var byDesign = metrics.ButtonHeight * RowControlSizeButtonMultiplier;
            var byWidth = metrics.VirtualScreenWidth * RowControlMaxWidthPercent / 100f;

            // Clamp to the inner row height so cells never crop against the row.
            var byRow = InnerRowHeight(metrics);

            // For example, button height 40, width 1000 and inner height 52.4 give min(30, 80,
            // 52.4) = 30, so the action font is 12.6.
            return Mathf.Min(byDesign, Mathf.Min(byWidth, byRow));
        }

        public static float ActionFontSize(DialogLayoutMetrics metrics)
        {
            return RowControlSize(metrics) * ActionFontControlFraction;
        }

        /// <summary>
        /// Estimated width of the longest expected title, clamped to a share
        /// of the viewport width.
        /// </summary>
        public static float LongestTitleWidth(DialogLayoutMetrics metrics)
        {
            // For example, body font 20 gives 20 * 0.55 * 22 = 242, capped at half the virtual
            // width.
            var byMeasure = RowTitleFontSize(metrics)
                * AverageGlyphWidthEm * LongestTitleChars;
            var byWidth = metrics.VirtualScreenWidth
                * LongestTitleMaxWidthPercent / 100f;

            return Mathf.Min(byMeasure, byWidth);
        }

        /// <summary>
        /// Horizontal footprint of everything in a row except the title:
        /// padding on both sides + prize icon + controls + two gaps.
        /// </summary>
        public static float NonTextRowWidth(DialogLayoutMetrics metrics)
        {
            var padding = RowPadding(metrics);
            var gap = metrics.Spacing;

            // Control width scales with RowControlCount. The two gaps separate the icon, the title
            // and the controls.
            return padding * 2f + PrizeIconSize(metrics)
                + RowControlSize(metrics) * RowControlCount + gap * 2f;
        }
    }
}
