namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The message a game or a game list carries (<c>msg</c>), shown in the one-line message bar.</summary>
    public static class GameMessage
    {
        private const int MaxLength = 120;

        /// <summary>The message trimmed and cut to the bar's length.</summary>
        public static string Clamp(string msg)
        {
            if (msg == null) return null;
            // Trimming comes first, so surrounding spaces never use up the 120 characters. A
            // 130-character message keeps its first 120.
            string trimmed = msg.Trim();
            return trimmed.Length > MaxLength ? trimmed.Substring(0, MaxLength) : trimmed;
        }
    }
}
