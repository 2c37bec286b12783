namespace Assets.Scripts.Util.Qr
{
    /// <summary>How much of a QR code can be restored: about 7, 15, 25 or 30 percent.</summary>
    public enum QrErrorCorrectionLevel
    {
        /// <summary>
        /// The names must match QRCoder's ECCLevel names, because QrCodeEncoder parses them by
        /// name.
        /// </summary>
        L,
        M,
        Q,
        H
    }
}
