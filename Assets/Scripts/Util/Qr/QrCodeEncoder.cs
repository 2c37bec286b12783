using System;
using QRCoder;

namespace Assets.Scripts.Util.Qr
{
    /// <summary>Encodes text as a QR module matrix (true = dark), with a quiet zone around it; QRCoder does the encoding.</summary>
    public static class QrCodeEncoder
    {
        // QRCoder's matrix carries a quiet zone of this many modules on each side.
        private const int QrCoderQuietZone = 4;

        /// <summary>modules[row, column], row 0 at the top.</summary>
        public static bool TryEncode(string text, out bool[,] modules, out string error, QrErrorCorrectionLevel level, int quietZoneModules)
        {
            modules = null;
            error = null;
            QRCodeData data;
            try
            {
                // Parsing goes by name, so the QrErrorCorrectionLevel names must match ECCLevel.
                // Text that cannot be encoded throws, and the message is returned as the error.
                data = QRCodeGenerator.GenerateQrCode(text, Enum.Parse<QRCodeGenerator.ECCLevel>(level.ToString()));
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
            // Example: a 21-module code comes as 29 with QRCoder's quiet zone. Core is 21, and
            // with quietZoneModules 2 the size is 25. A negative quietZoneModules cannot fit the
            // copy.
            int core = data.ModuleMatrix.Count - 2 * QrCoderQuietZone;
            int size = core + 2 * quietZoneModules;
            // A new array is all false, so the quiet zone comes out light.
            modules = new bool[size, size];
            for (int row = 0; row < core; row++)
            {
                for (int col = 0; col < core; col++)
                {
                    modules[row + quietZoneModules, col + quietZoneModules] = data.ModuleMatrix[row + QrCoderQuietZone][col + QrCoderQuietZone];
                }
            }
            return true;
        }
    }
}
