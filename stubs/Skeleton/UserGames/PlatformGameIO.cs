// SKELETON (issue 10): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The platform's clipboard for game records and share links.</summary>
    public static class PlatformGameIO
    {
        public static bool TryReadClipboard(out string text, out string error)
        {
            text = null;
            error = null;
            return false;
        }

        public static bool CopyPayloadToClipboard(string payload)
        {
            return false;
        }
    }
}
