using TMPro;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The caption under a QR code: one centred line of dark text that shrinks to fit.</summary>
    public static class QrCaptionImageBuilder
    {
        public static void ConfigureSingleLineCaption(TMP_Text label, string text, float fontSize, float minFontSize)
        {
            if (label == null)
                return;
            label.text = text ?? "";
            label.color = Color.black;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Text that does not fit even at the minimum size is cut with an ellipsis instead of
            // wrapping onto a second line.
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.enableAutoSizing = true;
            label.fontSize = fontSize;
            label.fontSizeMax = fontSize;
            // The minimum is capped at the start size, so auto-sizing never gets a minimum above
            // its maximum. With fontSize 12 and minFontSize 14, the range is 12 to 12.
            label.fontSizeMin = Mathf.Min(fontSize, minFontSize);
        }
    }
}
