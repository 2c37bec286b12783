// Stand-in for Unity's TextMesh Pro: texts (TMP_Text, TextMeshProUGUI), their settings, their <link> tags and
// the link hit test. Nothing is laid out as glyphs; sizes and link positions follow these plain rules:
// - Visible text: the text with its rich-text tags (<...>) taken out (richText is always on).
// - Size: a character is 0.5 x fontSize wide, a line 1.2 x fontSize high (fontSizeMax when auto-sizing); with
//   wrapping on, a line longer than the width (less margins) takes as many lines as it needs.
// - Links: the text's rect is split into equal horizontal bands, one per line of the visible text ('\n'), top
//   first; within its band a line's characters share the rect's width equally, left to right. A point hits the
//   character under it, and FindIntersectingLink gives the link that holds that character.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        TopRight = 260,
        Left = 513,
        Center = 514,
        MidlineLeft = 4097,
        MidlineRight = 4100
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    /// <summary>A font: only its name (there are no glyphs).</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string Id;

        public string GetLinkID() => Id;
    }

    /// <summary>What the text holds once its tags are read: visible characters, lines and links.</summary>
    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo;
        internal string VisibleText;
        internal string[] Lines;
    }

    public abstract class TMP_Text : MaskableGraphic, IDescribable, ILayoutSource
    {
        private static readonly Regex Tag = new Regex(@"<(/?)([A-Za-z#][^<>]*)>");
        private string textValue = "";
        private TMP_TextInfo info;

        public virtual string text
        {
            get => textValue;
            set
            {
                textValue = value ?? "";
                info = null;
            }
        }

        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;

        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get; set; }

        public bool richText { get; set; } = true;

        public TMP_TextInfo textInfo => info ??= Parse();

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;

        public Vector2 GetPreferredValues() => GetPreferredValues(textValue, rectTransform.rect.width, float.PositiveInfinity);

        /// <summary>The size the text needs when wrapped at the given width (see the rules at the top).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string visible = text == textValue ? textInfo.VisibleText : Tag.Replace(text, "");
            if (visible.Length == 0)
            {
                return Vector2.zero;
            }
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float charWidth = size * 0.5f;
            float inner = width - margin.x - margin.z;
            bool wrap = textWrappingMode == TextWrappingModes.Normal;
            int lines = 0;
            float widest = 0f;
            foreach (string line in visible.Split('\n'))
            {
                float lineWidth = line.Length * charWidth;
                widest = Math.Max(widest, lineWidth);
                lines += wrap && inner > 0f && !float.IsInfinity(inner) && lineWidth > inner ? (int)Math.Ceiling(lineWidth / inner) : 1;
            }
            return new Vector2(widest + margin.x + margin.z, lines * size * 1.2f + margin.y + margin.w);
        }

        private TMP_TextInfo Parse()
        {
            var visible = new StringBuilder();
            var links = new List<TMP_LinkInfo>();
            int at = 0;
            TMP_LinkInfo? open = null;
            foreach (Match m in Tag.Matches(textValue))
            {
                visible.Append(textValue, at, m.Index - at);
                at = m.Index + m.Length;
                string tag = m.Groups[2].Value;
                if (m.Groups[1].Value.Length == 0 && tag.StartsWith("link", StringComparison.OrdinalIgnoreCase))
                {
                    int eq = tag.IndexOf('=');
                    string id = eq < 0 ? "" : tag.Substring(eq + 1).Trim().Trim('"', '\'');
                    open = new TMP_LinkInfo { Id = id, linkTextfirstCharacterIndex = visible.Length };
                }
                else if (m.Groups[1].Value.Length > 0 && tag.Equals("link", StringComparison.OrdinalIgnoreCase) && open.HasValue)
                {
                    TMP_LinkInfo link = open.Value;
                    link.linkTextLength = visible.Length - link.linkTextfirstCharacterIndex;
                    links.Add(link);
                    open = null;
                }
            }
            visible.Append(textValue, at, textValue.Length - at);
            string shown = visible.ToString();
            return new TMP_TextInfo { VisibleText = shown, Lines = shown.Split('\n'), linkInfo = links.ToArray() };
        }

        /// <summary>The visible character under a screen point, or -1 (the band rule at the top).</summary>
        internal int CharacterAt(Vector2 point)
        {
            if (!rectTransform.worldRect.Contains(point))
            {
                return -1;
            }
            Rect r = rectTransform.worldRect;
            string[] lines = textInfo.Lines;
            int line = Mathf.Clamp((int)((r.yMax - point.y) / (r.height / lines.Length)), 0, lines.Length - 1);
            if (lines[line].Length == 0)
            {
                return -1;
            }
            int column = Mathf.Clamp((int)((point.x - r.xMin) / r.width * lines[line].Length), 0, lines[line].Length - 1);
            return LineStart(line) + column;
        }

        /// <summary>The screen point of the middle character of a link's part on its first line (the link named by
        /// its id, or by its index when a number is given); null if there is no such link.</summary>
        internal Vector2? LinkPoint(string idOrIndex)
        {
            TMP_TextInfo ti = textInfo;
            int index = Array.FindIndex(ti.linkInfo, l => l.GetLinkID() == idOrIndex);
            if (index < 0 && (!int.TryParse(idOrIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index >= ti.linkInfo.Length))
            {
                return null;
            }
            TMP_LinkInfo link = ti.linkInfo[index];
            if (link.linkTextLength == 0)
            {
                return null;
            }
            int line = 0;
            while (line + 1 < ti.Lines.Length && LineStart(line + 1) <= link.linkTextfirstCharacterIndex)
            {
                line++;
            }
            int lineEnd = LineStart(line) + ti.Lines[line].Length;
            int middle = (link.linkTextfirstCharacterIndex + Math.Min(link.linkTextfirstCharacterIndex + link.linkTextLength, lineEnd) - 1) / 2;
            Rect r = rectTransform.worldRect;
            float band = r.height / ti.Lines.Length;
            float x = r.xMin + (middle - LineStart(line) + 0.5f) * r.width / ti.Lines[line].Length;
            return new Vector2(x, r.yMax - (line + 0.5f) * band);
        }

        private int LineStart(int line)
        {
            int start = 0;
            for (int i = 0; i < line; i++)
            {
                start += textInfo.Lines[i].Length + 1;
            }
            return start;
        }

        int ILayoutSource.LayoutPriority => 0;
        float ILayoutSource.MinSize(int axis) => 0f;
        float ILayoutSource.PreferredSize(int axis) => axis == 0 ? GetPreferredValues(textValue, float.PositiveInfinity, 0f).x : preferredHeight;
        float ILayoutSource.FlexibleSize(int axis) => -1f;

        /// <summary>The visible text on one line ("\n" for line breaks), then the link ids.</summary>
        public virtual string Describe()
        {
            TMP_TextInfo ti = textInfo;
            if (ti.VisibleText.Length == 0)
            {
                return null;
            }
            string description = "text \"" + ti.VisibleText.Replace("\r", "").Replace("\n", "\\n") + "\"";
            if (ti.linkInfo.Length > 0)
            {
                description += " links:";
                foreach (TMP_LinkInfo link in ti.linkInfo)
                {
                    description += " " + link.GetLinkID();
                }
            }
            return description;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        /// <summary>The index (in textInfo.linkInfo) of the link under the position, or -1 (see the rules at the top
        /// of this file). There is no camera: the position is in screen pixels.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            int character = text.CharacterAt(position);
            TMP_LinkInfo[] links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
            {
                if (character >= links[i].linkTextfirstCharacterIndex && character < links[i].linkTextfirstCharacterIndex + links[i].linkTextLength)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
