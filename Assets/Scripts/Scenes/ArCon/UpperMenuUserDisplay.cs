/*
 * Picks the player label text and style from login state: a logged-in user shows the username in
 * normal style, an anonymous one shows the long name, else the short name, in italics, and empty
 * names or neither state give the dash placeholder.
 */
using TMPro;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Resolves the user label text and font style for the upper menu player name.</summary>
    public static class UpperMenuUserDisplay
    {
        public const string Placeholder = "-";

        /// <summary>
        /// Every path assigns both outputs before returning.
        /// </summary>
        public static void Resolve(
            bool isLoggedIn,
            string? username,
            bool isAnonymous,
            string? longName,
            string? shortName,
            out string text,
            out FontStyles style)
        {
            if (isLoggedIn)
            {
                text = string.IsNullOrEmpty(username) ? Placeholder : username!;
                style = FontStyles.Normal;
                return;
            }

            // Reached only when not logged in, so login wins if both flags are true.
            if (isAnonymous)
            {
                if (!string.IsNullOrEmpty(longName))
                {
                    text = longName!;
                }
                else if (!string.IsNullOrEmpty(shortName))
                {
                    text = shortName!;
                }
                else
                {
                    text = Placeholder;
                }
                style = FontStyles.Italic;
                return;
            }

            text = Placeholder;
            style = FontStyles.Normal;
        }
    }
}
