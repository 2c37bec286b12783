/*
 * Resolves a choice-field purpose string through a fixed table to a Resources path, then loads the
 * sprite at that path and caches it by path, so each path is loaded again only until one load
 * succeeds. The constants give the sorting orders, child name and local placement used for the
 * icon child.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Maps choice-field purposes to icon sprites loaded from Resources,
    /// with sorting orders and placement values for the icon child.
    /// </summary>
    public static class ChoiceFieldIcons
    {
        /// <summary>
        /// Sorting orders rise from background to icon, so the icon draws above the cell, its
        /// backgrounds and its text; cell and first background share 3010.
        /// </summary>
        public const int BackgroundSortingOrder = 3000;
        public const int CellSortingOrder = 3010;
        public const int CellBg1SortingOrder = 3010;
        public const int CellBg2SortingOrder = 3020;
        public const int CellTextSortingOrder = 3030;
        public const int SortingOrder = 3040;
        public const string ChildName = "ChoiceIcon";
        public const float LocalZ = -0.02f;
        public const float LocalFillFraction = 0.55f;

        readonly static Dictionary<string, string> PurposeToResource = new Dictionary<string, string>
        {
            { "choice.left", "ChoiceField/LEFT" },
            { "choice.right", "ChoiceField/RIGHT" },
            { "choice.up", "ChoiceField/UP" },
            { "choice.down", "ChoiceField/DOWN" },
            { "choice.undo", "ChoiceField/UNDO" },
            { "choice.redo", "ChoiceField/REDO" },
        };

        /// <summary>
        /// Keyed by resource path rather than purpose, so purposes sharing a path would share one
        /// sprite.
        /// </summary>
        readonly static Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static bool TryGetSprite(string purpose, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrEmpty(purpose))
                return false;

            if (!PurposeToResource.TryGetValue(purpose, out var resourcePath))
                return false;

            // A cached entry that compares equal to null is not trusted and the sprite is loaded
            // again.
            if (Cache.TryGetValue(resourcePath, out sprite) && sprite != null)
                return true;

            sprite = Resources.Load<Sprite>(resourcePath);
            if (sprite == null)
            {
                // When no single Sprite loads at the path, the first of any sprites found there is
                // used instead.
                var sprites = Resources.LoadAll<Sprite>(resourcePath);
                if (sprites != null && sprites.Length != 0)
                    sprite = sprites[0];
            }

            if (sprite == null)
                return false;

            // Only successful loads are cached, so a missing resource is looked up again on every
            // call.
            Cache[resourcePath] = sprite;
            return true;
        }

        public static bool IsIconPurpose(string purpose)
        {
            return !string.IsNullOrEmpty(purpose) && PurposeToResource.ContainsKey(purpose);
        }
    }
}
