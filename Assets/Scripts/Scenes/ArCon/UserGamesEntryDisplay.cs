/*
 * Holds the rules for how a storage browser row looks, apart from any UI objects. Classify sorts
 * an entry into folder, game list or game. TryCountGamesInList, FormatRowLabel and FontSizeForKind
 * then use that kind to build a row's text and font size.
 */
using System;
using System.Collections.Generic;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Pure display rules for the storage browser: folders, games, and <c>[N] Name</c> game lists.
    /// </summary>
    public static class UserGamesEntryDisplay
    {
        public const float FolderFontSizeBoost = 1f;

        public static UserGamesEntryKind Classify(bool isFolder, string rawContent)
        {
            if (isFolder)
            {
                return UserGamesEntryKind.Folder;
            }

            // Null content stays null and falls through to Game. Only leading whitespace is
            // trimmed before the list-format check.
            var trimmed = rawContent?.TrimStart();
            if (!string.IsNullOrWhiteSpace(trimmed) && GameList.LooksLikeListJson(trimmed))
            {
                return UserGamesEntryKind.GameList;
            }

            return UserGamesEntryKind.Game;
        }

        public static int TryCountGamesInList(string rawContent)
        {
            if (string.IsNullOrWhiteSpace(rawContent))
            {
                return 0;
            }

            // Malformed list content counts as zero, so the row shows the plain name.
            if (!GameList.TryParse(rawContent, out var gameList, out _))
            {
                return 0;
            }

            return gameList?.Count ?? 0;
        }

        /// <summary>List row: <c>[3] MyList</c>. Other kinds: name only.</summary>
        public static string FormatRowLabel(string name, UserGamesEntryKind kind, int gameCount)
        {
            var safeName = name ?? "";
            // A list with zero games also shows its name alone, with no "[0]" prefix.
            if (kind == UserGamesEntryKind.GameList && gameCount > 0)
            {
                return "[" + gameCount + "] " + safeName;
            }

            return safeName;
        }

        public static float FontSizeForKind(float baseFontSize, UserGamesEntryKind kind)
        {
            // A zero or negative base becomes 1, so a folder with base 0 gets size 2.
            var baseSize = baseFontSize > 0 ? baseFontSize : 1f;
            return kind == UserGamesEntryKind.Folder ? baseSize + FolderFontSizeBoost : baseSize;
        }

        public static bool IsFolderBold(UserGamesEntryKind kind)
        {
            return kind == UserGamesEntryKind.Folder;
        }
    }
}
