namespace Assets.Scripts.Conf
{
    /// <summary>
    /// How fields are encoded for clipboard, QR codes and file export.
    /// Classic matches the original arcotet.game / arcotet.gamelist JSON.
    /// Base64Url wraps the same document as UTF-8, Base64 URL-safe, chunks.
    /// </summary>
    public enum GameShareFormat
    {
        /// <summary>Original arcotet.* JSON, no wrapper.</summary>
        Classic = 0,

        /// <summary>UTF-8 JSON, Base64 URL-safe, chunks joined by newline.</summary>
        Base64Url = 1
    }
}
