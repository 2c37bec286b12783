/*
 * Maps share formats to and from positions in the settings dropdown.
 */
using System;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The share formats in the order of the settings dropdown.</summary>
    public static class ShareFormatDropdownHelper
    {
        public static readonly GameShareFormat[] Formats = { GameShareFormat.Classic, GameShareFormat.Base64Url };

        public static int IndexOf(GameShareFormat format)
        {
            // A format missing from Formats gives -1, which is clamped to index 0 (Classic).
            return Math.Max(0, Array.IndexOf(Formats, format));
        }

        public static GameShareFormat FormatAt(int index)
        {
            // There is no range check, so an index outside 0..1 throws IndexOutOfRangeException.
            return Formats[index];
        }
    }
}
