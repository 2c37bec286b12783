using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Pure layout math for the upper menu info labels, connection icon and user label.</summary>
    public static class UpperMenuLevelLayout
    {
        public const float InfoLabelFontSizeMin = 5f;
        public const float InfoLabelFontSizeMax = 72f;

        /// <summary>
        /// In portrait the user label starts at or after 0.55 of the width, leaving this band
        /// clear.
        /// </summary>
        public const float CameraClearStartFraction = 0.45f;
        public const float CameraClearEndFraction = 0.55f;

        /// <summary>Vertical inset of the Text/User label, as a fraction of the bar height.</summary>
        public const float UserLabelVerticalInset = 0.1f;

        public const float ConnectionIconHeightFraction = 0.58f;

        /// <summary>Extra left padding between the app logo and the connection icon, as a fraction of bar height.</summary>
        public const float LogoIconGapFraction = 0.12f;

        /// <summary>Extra horizontal gap between the right controls and Text/User, as a fraction of bar height.</summary>
        public const float UserMenuGapFraction = 0.18f;

        /// <summary>
        /// Converts a length given as a fraction of bar height into a fraction of bar width.
        /// Example: a 1000 x 50 bar with fraction 0.58 gives 0.58 * 50 / 1000 = 0.029. Negative
        /// inputs count as 0 and the width as at least 1.
        /// </summary>
        public static float HeightToWidth(float barWidth, float barHeight, float heightFraction)
        {
            float h = Mathf.Max(0f, barHeight);
            float w = Mathf.Max(1f, barWidth);
            return Mathf.Max(0f, heightFraction) * h / w;
        }

        /// <summary>Horizontal anchor slot [min, max] for the connection indicator, right of the logo.</summary>
        public static Vector2 OnlineSlot(float barWidth, float barHeight)
        {
            float xMin = UpperMenuGameLogoLayout.Slot(barWidth, barHeight).y
                         + HeightToWidth(barWidth, barHeight, LogoIconGapFraction);
            float iconWidth = HeightToWidth(barWidth, barHeight, ConnectionIconHeightFraction);
            return new Vector2(xMin, xMin + iconWidth);
        }

        /// <summary>Left edge of the right-hand control cluster as a fraction of bar width.</summary>
        public static float RightControlLeftFraction(bool portraitMode, float barWidth, float barHeight)
        {
            if (!portraitMode)
            {
                // In landscape the cluster begins at the mailbox slot's left edge.
                return UpperMenuActionLayout.MailboxSlot.x;
            }
            float toggleWidth = UpperMenuPortraitLayout.ToggleButtonSize(barHeight).x;
            // In portrait only the toggle sits at the right edge, so the cluster begins at its
            // left edge.
            return 1f - toggleWidth / Mathf.Max(1f, barWidth);
        }

        /// <summary>Horizontal slot [min, max] for Text/User: after online indicator (in portrait, after the camera band), fills toward the right controls.</summary>
        public static Vector2 UserSlot(float barWidth, float barHeight, bool portraitMode)
        {
            float xMin = OnlineSlot(barWidth, barHeight).y
                         + HeightToWidth(barWidth, barHeight, LogoIconGapFraction);
            float xMax = RightControlLeftFraction(portraitMode, barWidth, barHeight)
                         - HeightToWidth(barWidth, barHeight, UserMenuGapFraction);
            float minEnd = portraitMode ? Mathf.Max(xMin, CameraClearEndFraction) : xMin;
            // xMax is never below the start, so the slot narrows to zero width instead of
            // inverting when there is no room.
            if (xMax < minEnd)
            {
                xMax = minEnd;
            }
            return new Vector2(minEnd, xMax);
        }

        public static float PortraitUserFontSizeMax(float barHeight)
        {
            float scaledHeight = Mathf.Max(0f, barHeight) * 0.8f;
            return Mathf.Max(InfoLabelFontSizeMin, scaledHeight);
        }
    }
}
