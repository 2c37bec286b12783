// SKELETON (issue 10): compiles the callers; real behaviour pending.
namespace Assets.Scripts.Util.Qr
{
    /// <summary>Encodes text as a QR module matrix (true = dark), with a quiet zone around it.</summary>
    public static class QrCodeEncoder
    {
        public static bool TryEncode(string text, out bool[,] modules, out string error, QrErrorCorrectionLevel level, int quietZoneModules)
        {
            modules = null;
            error = null;
            return false;
        }
    }
}
