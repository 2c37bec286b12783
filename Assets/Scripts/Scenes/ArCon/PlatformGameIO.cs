using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The platform's clipboard for game records and share links.</summary>
    public static class PlatformGameIO
    {
        /// <summary>The clipboard's text; false with an error text when it holds none.</summary>
        public static bool TryReadClipboard(out string text, out string error)
        {
            text = GUIUtility.systemCopyBuffer;
            error = null;
            // Whitespace-only clipboard content counts as empty. Text is reset to null, so a false
            // result never comes with blank text.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = null;
                error = HexLocalization.Get("clipboard.empty");
                return false;
            }
            return true;
        }

        public static bool CopyPayloadToClipboard(string payload)
        {
            // A null or empty payload leaves the clipboard unchanged and reports false.
            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }
            GUIUtility.systemCopyBuffer = payload;
            return true;
        }
    }
}
