/*
 * Converts a puzzle's targeting mode to and from its localized label and its creator dropdown
 * index, and works out the mode for a game. Resolve accepts any tm on the game except
 * ValueAndPosition; otherwise it infers the mode from the lengths of the target rows. The
 * value-only editor uses ParseCommaSeparatedValues to read input and ToValueOnlyTargets to turn
 * each value into a one-element row. FormatCommaSeparatedValues writes back only those one-element
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    public static class CreatorTargeting
    {
        public const string LabelKeyValueOnly = "creator.targeting_mode.value_only";
        public const string LabelKeyValueAndPosition = "creator.targeting_mode.value_and_position";
        public const string LabelKeyPositionOnly = "creator.targeting_mode.position_only";

        public static string LabelOf(TargetingMode mode)
        {
            switch (mode)
            {
                case TargetingMode.PositionOnly:
                    return HexLocalization.Get(LabelKeyPositionOnly);
                case TargetingMode.ValueOnly:
                    return HexLocalization.Get(LabelKeyValueOnly);
                default:
                    return HexLocalization.Get(LabelKeyValueAndPosition);
            }
        }

        /// <summary>
        /// Index 0 and any unknown index map to ValueAndPosition; DropdownIndexOf is the inverse
        /// for the three modes.
        /// </summary>
        public static TargetingMode ModeFromDropdownIndex(int index)
        {
            switch (index)
            {
                case 1: return TargetingMode.PositionOnly;
                case 2: return TargetingMode.ValueOnly;
                default: return TargetingMode.ValueAndPosition;
            }
        }

        public static int DropdownIndexOf(TargetingMode mode)
        {
            switch (mode)
            {
                case TargetingMode.PositionOnly: return 1;
                case TargetingMode.ValueOnly: return 2;
                default: return 0;
            }
        }

        public static TargetingMode InferFromGame(Game game)
        {
            return Resolve(game);
        }

        public static TargetingMode Resolve(Game game)
        {
            // A tm of ValueAndPosition is not taken as final, so such a game is still inferred
            // from its targets. For example, if all its rows have length 1, it resolves to
            // ValueOnly.
            if (game != null && game.tm != TargetingMode.ValueAndPosition)
                return game.tm;
            return InferFromTargets(game != null ? game.t : null);
        }

        /// <summary>Старые файлы без tm: все цели по длине 1 → только значения; по длине 2 → только позиции.</summary>
        public static TargetingMode InferFromTargets(int[][] t)
        {
            // Missing or empty targets, or any null row, fall back to ValueAndPosition.
            if (t == null || t.Length == 0)
                return TargetingMode.ValueAndPosition;

            bool allLen1 = true;
            bool allLen2 = true;
            for (int p = 0; p < t.Length; p++)
            {
                int[] row = t[p];
                if (row == null)
                    return TargetingMode.ValueAndPosition;
                if (row.Length != 1)
                    allLen1 = false;
                if (row.Length != 2)
                    allLen2 = false;
            }

            // Each flag stays true only if every row has exactly that length. Mixed rows such as
            // [[5],[1,2]] clear both flags and give ValueAndPosition.
            if (allLen1)
                return TargetingMode.ValueOnly;
            if (allLen2)
                return TargetingMode.PositionOnly;
            return TargetingMode.ValueAndPosition;
        }

        public static bool ShouldShowValueInput(TargetingMode mode)
        {
            return mode == TargetingMode.ValueOnly;
        }

        public static bool ShouldDisableTargetButton(TargetingMode mode)
        {
            return mode == TargetingMode.ValueOnly;
        }

        public static int[] ParseCommaSeparatedValues(string text)
        {
            return ParseCommaSeparatedValues(text, null);
        }

        public static int[] ParseCommaSeparatedValues(string text, NumberRepresentation.Spec spec)
        {
            // Falls back to the active number representation, then decimal, so digits are
            // recognised in whatever base the game displays.
            spec = spec ?? NumberRepresentation.Active ?? NumberRepresentation.Decimal;
            if (string.IsNullOrWhiteSpace(text))
                return Array.Empty<int>();

            var values = new List<int>();
            int i = 0;
            int n = text.Length;
            // Collects runs of allowed digits, optionally led by '-', and skips every other
            // character, so the separator need not be a comma. With a spec allowing only 0-9,
            // "a12, -3;-x7" yields [12, -3, 7].
            while (i < n)
            {
                char c = text[i];
                if (!spec.IsDigitAllowed(c) && c != '-') { i++; continue; }
                int start = i;
                if (c == '-')
                {
                    i++;
                    // A '-' not followed by a digit is dropped; i is already past it, so the loop
                    // always advances.
                    if (i >= n || !spec.IsDigitAllowed(text[i])) continue;
                }
                while (i < n && spec.IsDigitAllowed(text[i])) i++;
                string tok = text.Substring(start, i - start);
                // Tokens the spec's TryParse rejects are skipped without error.
                if (spec.TryParse(tok, out int v))
                    values.Add(v);
            }
            return values.ToArray();
        }

        public static int[][] ToValueOnlyTargets(int[] values)
        {
            if (values == null || values.Length == 0)
                return Array.Empty<int[]>();

            var t = new int[values.Length][];
            for (int i = 0; i < values.Length; i++)
                t[i] = new[] { values[i] };
            return t;
        }

        public static string FormatCommaSeparatedValues(Game game)
        {
            if (game?.t == null || game.t.Length == 0)
                return "";

            var sb = new StringBuilder();
            bool first = true;
            for (int r = 0; r < game.t.Length; r++)
            {
                int[] tgt = game.t[r];
                // Rows whose length is not 1 are skipped, so only value targets are written, each
                // formatted through the game's FormatValue.
                if (tgt == null || tgt.Length != 1)
                    continue;
                if (!first)
                    sb.Append(',');
                first = false;
                sb.Append(game.FormatValue(tgt[0]));
            }
            return sb.ToString();
        }
    }
}
