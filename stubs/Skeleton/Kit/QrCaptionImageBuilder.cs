// SKELETON (issue 6): compiles the callers; real behaviour pending.
using TMPro;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The one-line caption under a QR code.</summary>
    public static class QrCaptionImageBuilder
    {
        public static void ConfigureSingleLineCaption(TextMeshProUGUI label, string text, float fontSize, float minFontSize)
        {
        }
    }
}
