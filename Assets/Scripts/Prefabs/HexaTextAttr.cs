using System;
using UnityEngine;

namespace Assets.Scripts.Prefabs
{
    /// <summary>How a cell in one state looks: frame, background and text colors and the text style.</summary>
    [Serializable]
    public struct HexaTextAttr
    {
        /// <summary>
        /// A default instance has every color at (0,0,0,0), fully transparent black, and every
        /// style flag off.
        /// </summary>
        public Color FrameColor;
        public Color BackgroundColor;
        public Color TextColor;
        /// <summary>
        /// The flags are independent, so any combination may be set together.
        /// </summary>
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool Strikethrough;

        public HexaTextAttr(Color frameColor, Color backgroundColor, Color textColor, bool bold, bool italic, bool underline, bool strikethrough)
        {
            FrameColor = frameColor;
            BackgroundColor = backgroundColor;
            TextColor = textColor;
            Bold = bold;
            Italic = italic;
            Underline = underline;
            Strikethrough = strikethrough;
        }
    }
}
