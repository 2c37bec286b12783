using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Header row of a password field: its label on the left, the Show/Hide button on the right.</summary>
    public static class PasswordVisibilityLayout
    {
        /// <summary>
        /// This is the share of the row width given to the button, and the label gets the rest.
        /// With 0.3 the label spans 0 to 0.7 and the button spans 0.7 to 1.
        /// </summary>
        public const float ButtonWidthFraction = 0.3f;

        public static void ApplyLabelRect(RectTransform label)
        {
            Place(label, 0f, 1f - ButtonWidthFraction);
        }

        public static void ApplyButtonRect(RectTransform button)
        {
            Place(button, 1f - ButtonWidthFraction, 1f);
        }

        private static void Place(RectTransform rt, float fromX, float toX)
        {
            if (rt == null)
                return;
            rt.anchorMin = new Vector2(fromX, 0f);
            rt.anchorMax = new Vector2(toX, 1f);
            // Zero offsets make the rect fill its anchor band exactly, at full row height.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
