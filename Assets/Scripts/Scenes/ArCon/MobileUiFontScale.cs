using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Font sizes of the UI texts: reference sizes (for a 1080 x 1920 screen) scaled to the screen, and
    /// button labels that shrink to fit.</summary>
    public static class MobileUiFontScale
    {
        public static float ScaledTmpFontSize(float referenceSize)
        {
            // The smaller of the two ratios is used, so the text is sized for the tighter screen
            // axis and fits on both.
            return referenceSize * Mathf.Min(
                Screen.width / DialogLayoutMetrics.ReferenceWidth,
                Screen.height / DialogLayoutMetrics.ReferenceHeight);
        }

        /// <summary>The theme's button colours and, with metrics, the button font size.</summary>
        public static void ApplyMenuActionButton(Button button, DialogLayoutMetrics metrics = null)
        {
            if (button == null)
                return;
            ArConUgUiStyles.ApplyActionButton(button);
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            // Without metrics, the label keeps the size it already had.
            if (label != null && metrics != null)
                label.fontSize = metrics.ButtonFontSize;
        }

        /// <summary>One line at fontSize, shrinking down to minFraction of it before it is cut.</summary>
        public static void FitButtonLabel(Button button, float fontSize, float minFraction = 0.45f)
        {
            TMP_Text label = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (label == null)
                return;
            // TMP auto-sizing picks a size between fontSizeMin and fontSizeMax. With the default
            // 0.45, a size of 40 may shrink down to 18.
            label.enableAutoSizing = true;
            label.fontSize = fontSize;
            label.fontSizeMax = fontSize;
            label.fontSizeMin = fontSize * minFraction;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // A label that is still too long at the minimum size is cut with an ellipsis instead
            // of wrapping.
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        public static void ApplyTmpLabel(TMP_Text label, DialogLayoutMetrics metrics, Color color)
        {
            if (label == null)
                return;
            // Only label is null-checked, so metrics must not be null here.
            label.fontSize = metrics.BodyFontSize;
            label.color = color;
        }
    }
}
