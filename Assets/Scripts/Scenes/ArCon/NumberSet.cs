/*
 * Turns number-set codes into NumberSetSpec objects and picks the code a game logic may use.
 * TryParse strips spaces and upper-cases the code. It then tries the three integer codes, then "P"
 * with a degree of 3..5, then one to three '+'-separated Zn terms with n in 2..16. The stored code
 * is rebuilt from the parsed numbers, so "z 05" becomes "Z5". Active parses the session's code
 * again on each read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.Scripts.App;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Number-set codes: "Z" all integers, "N" = 1, 2, 3, ..., "N+0" = 0, 1, 2, ...; "Z&lt;n&gt;" the cyclic group of
    /// order n (2..16), "P&lt;n&gt;" the permutations of n elements (3..5), "Z&lt;a&gt;+Z&lt;b&gt;[+Z&lt;c&gt;]" a direct sum.
    /// </summary>
    public static class NumberSet
    {
        /// <summary>The set of the game being played (<see cref="AllowedNumbers.ActiveCode"/>), null outside a game.</summary>
        public static NumberSetSpec Active
        {
            get
            {
                NumberSetSpec spec;
                // Gives null when no session is running or the active code does not parse.
                return AllowedNumbers.HasSession && TryParse(AllowedNumbers.ActiveCode, out spec) ? spec : null;
            }
        }

        public static bool TryParse(string code, out NumberSetSpec spec)
        {
            spec = null;
            // A null code becomes "", which matches no case and splits into one empty term that
            // fails the Z test, so the result is false.
            string s = code == null ? "" : code.Replace(" ", "").ToUpperInvariant();
            switch (s)
            {
                case "Z":
                    // int.MinValue as the least element leaves Z unbounded below; N starts at 1
                    // and N+0 at 0.
                    spec = new NumberSetSpec(NumberSetKind.Integers, s, new int[0], 0, int.MinValue);
                    return true;
                case "N":
                    spec = new NumberSetSpec(NumberSetKind.Integers, s, new int[0], 0, 1);
                    return true;
                case "N+0":
                    spec = new NumberSetSpec(NumberSetKind.Integers, s, new int[0], 0, 0);
                    return true;
            }
            int degree;
            // "P6" fails here and then also fails the sum parse, because its term does not start
            // with Z.
            if (s.StartsWith("P", StringComparison.Ordinal) && TryParseOrder(s.Substring(1), 3, 5, out degree))
            {
                spec = new NumberSetSpec(NumberSetKind.Permutation, "P" + degree, new int[0], degree, 0);
                return true;
            }
            // Four or more terms, such as "Z2+Z2+Z2+Z2", are rejected.
            string[] terms = s.Split('+');
            if (terms.Length > 3)
            {
                return false;
            }
            var moduli = new List<int>();
            foreach (string term in terms)
            {
                int modulus;
                if (!term.StartsWith("Z", StringComparison.Ordinal) || !TryParseOrder(term.Substring(1), 2, 16, out modulus))
                {
                    return false;
                }
                moduli.Add(modulus);
            }
            // "Z3+Z04" gives moduli [3,4], code "Z3+Z4" and a DirectSum of order 12; a single term
            // gives Cyclic.
            spec = new NumberSetSpec(moduli.Count == 1 ? NumberSetKind.Cyclic : NumberSetKind.DirectSum,
                "Z" + string.Join("+Z", moduli), moduli.ToArray(), 0, 0);
            return true;
        }

        /// <summary>The code a game of the logic can use: the diagonal product (Ring) has no permutations.</summary>
        public static string SanitizeCodeForLogic(string code, GameLogicKind logic)
        {
            NumberSetSpec spec;
            // Falls back to "Z" on a code that does not parse, or on a permutation set under a
            // diagonal-product logic.
            if (!TryParse(AllowedNumbers.NormalizeCode(code), out spec)
                || (spec.Kind == NumberSetKind.Permutation && GameLogicKindInfo.DiagonalProduct(logic)))
            {
                return "Z";
            }
            return spec.Code;
        }

        private static bool TryParseOrder(string text, int min, int max, out int value)
        {
            // NumberStyles.None takes digits only, with no sign or spaces; leading zeros pass, so
            // "04" reads as 4.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }
    }
}
