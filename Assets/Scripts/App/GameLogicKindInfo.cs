/*
 * Maps each GameLogicKind to a mask bit, a lowercase code, display names and board properties, and
 * parses codes and schema prefixes back into kinds. Kind masks are normalized so that an empty or
 * out-of-range mask means all three kinds. Contains, Enabled and Next all go through
 * NormalizeMask. Unknown kinds and unknown strings fall back to Hex.
 */
using System;
using System.Collections.Generic;

namespace Assets.Scripts.App
{
    // Stable string codes, product names and vocabulary masks for GameLogicKind.
    public static class GameLogicKindInfo
    {
        // Enabled-set mask bits
        public const int HexBit = 1 << 0;
        public const int TetBit = 1 << 1;
        public const int RingBit = 1 << 2;
        public const int AllMask = HexBit | TetBit | RingBit;

        // Stable lowercase protocol codes
        public const string CodeHex = "hex";
        public const string CodeTet = "tet";
        public const string CodeRing = "ring";

        /// <summary>
        /// True for Tet and Ring; only Hex is not square.
        /// </summary>
        public static bool IsSquare(GameLogicKind kind)
        {
            return kind != GameLogicKind.Hex;
        }

        /// <summary>
        /// Only Ring uses the diagonal product.
        /// </summary>
        public static bool DiagonalProduct(GameLogicKind kind)
        {
            return kind == GameLogicKind.Ring;
        }

        // 22 for hex, 12 for tet/ring.
        public static int HalfRowCount(GameLogicKind kind)
        {
            return kind == GameLogicKind.Hex ? 22 : 12;
        }

        public static int BitOf(GameLogicKind kind)
        {
            switch (kind)
            {
                case GameLogicKind.Tet: return TetBit;
                case GameLogicKind.Ring: return RingBit;
                // A value outside the three named kinds, such as a cast integer, is treated as Hex
                // here, as it is in CodeOf, ProductName and TitleName.
                default: return HexBit;
            }
        }

        public static string CodeOf(GameLogicKind kind)
        {
            switch (kind)
            {
                case GameLogicKind.Tet: return CodeTet;
                case GameLogicKind.Ring: return CodeRing;
                default: return CodeHex;
            }
        }

        public static string ProductName(GameLogicKind kind)
        {
            switch (kind)
            {
                case GameLogicKind.Tet: return "ARCOTET";
                case GameLogicKind.Ring: return "ARCORING";
                default: return "ARCOHEX";
            }
        }

        public static string TitleName(GameLogicKind kind)
        {
            switch (kind)
            {
                case GameLogicKind.Tet: return "ArCoTet";
                case GameLogicKind.Ring: return "ArCoRing";
                default: return "ArCoHex";
            }
        }

        /// <summary>
        /// Ignores kind and returns the same caption for every kind.
        /// </summary>
        public static string LogoCaption(GameLogicKind kind)
        {
            // ArCoTet product — wordmark is always ARCOTET.
            return "ARCOTET";
        }

        public static bool TryParse(string code, out GameLogicKind kind)
        {
            // When parsing fails, kind is left as Hex.
            kind = GameLogicKind.Hex;
            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            // The code is trimmed and lowercased with the invariant culture, so short codes and
            // full product names both match; for example " ArCoRing " parses to Ring.
            switch (code.Trim().ToLowerInvariant())
            {
                case CodeHex:
                case "arcohex":
                    kind = GameLogicKind.Hex;
                    return true;
                case CodeTet:
                case "arcotet":
                    kind = GameLogicKind.Tet;
                    return true;
                case CodeRing:
                case "arcoring":
                    kind = GameLogicKind.Ring;
                    return true;
            }

            return false;
        }

        public static GameLogicKind FromSchema(string schema)
        {
            if (string.IsNullOrEmpty(schema))
            {
                return GameLogicKind.Hex;
            }

            // An ordinal, case-sensitive prefix match that includes the dot: "arcotet.game" gives
            // Tet, while "ARCOTET.game" or an unknown prefix gives Hex.
            if (schema.StartsWith("arcotet.", StringComparison.Ordinal))
            {
                return GameLogicKind.Tet;
            }

            if (schema.StartsWith("arcoring.", StringComparison.Ordinal))
            {
                return GameLogicKind.Ring;
            }

            return GameLogicKind.Hex;
        }

        // Treat empty/invalid masks as all three
        public static int NormalizeMask(int mask)
        {
            // Example: mask 10 (binary 1010) keeps only bit 2 and so gives Tet alone; mask 8 keeps
            // nothing and becomes AllMask, which is 7.
            int normalized = mask & AllMask;
            return normalized == 0 ? AllMask : normalized;
        }

        public static bool Contains(int mask, GameLogicKind kind)
        {
            // Because the mask is normalized first, mask 0 contains every kind.
            return (NormalizeMask(mask) & BitOf(kind)) != 0;
        }

        /// <summary>
        /// The result is never empty and is always ordered Hex, Tet, Ring.
        /// </summary>
        public static GameLogicKind[] Enabled(int mask)
        {
            int normalized = NormalizeMask(mask);
            var list = new List<GameLogicKind>(3);
            if ((normalized & HexBit) != 0) list.Add(GameLogicKind.Hex);
            if ((normalized & TetBit) != 0) list.Add(GameLogicKind.Tet);
            if ((normalized & RingBit) != 0) list.Add(GameLogicKind.Ring);
            return list.ToArray();
        }

        // Cycle through enabled kinds
        public static GameLogicKind Next(int mask, GameLogicKind? previous)
        {
            GameLogicKind[] order = { GameLogicKind.Hex, GameLogicKind.Tet, GameLogicKind.Ring };
            // Without a previous kind, the first enabled kind in Hex, Tet, Ring order is chosen.
            if (!previous.HasValue)
            {
                foreach (var kind in order)
                {
                    if (Contains(mask, kind))
                    {
                        return kind;
                    }
                }
                return GameLogicKind.Hex;
            }

            // If previous is not one of the three kinds, start stays at 0, the Hex slot.
            int start = 0;
            for (int i = 0; i < order.Length; ++i)
            {
                if (order[i] == previous.Value)
                {
                    start = i;
                    break;
                }
            }

            // Steps wrap around the order. With mask 5 (Hex and Ring), previous Tet gives Ring at
            // step 1 and previous Ring gives Hex. Step 3 returns previous itself when it is the
            // only enabled kind.
            for (int step = 1; step <= order.Length; ++step)
            {
                var candidate = order[(start + step) % order.Length];
                if (Contains(mask, candidate))
                {
                    return candidate;
                }
            }

            return GameLogicKind.Hex;
        }
    }
}
