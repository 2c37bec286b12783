using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// A number set read from its code (see <see cref="NumberSet"/>). The integer sets hold plain values. A finite
    /// set holds the indices 0 .. order-1 of its elements: the residue for Zn, the index of the permutation in
    /// lexicographic order for Pn (0 = identity, shown in one-line notation such as "213"), and the mixed-radix
    /// index of the tuple for a direct sum (shown as "(1,2)").
    /// </summary>
    public sealed class NumberSetSpec
    {
        public readonly NumberSetKind Kind;
        public readonly string Code;
        /// <summary>[n] for Zn, the terms' orders for a direct sum, empty otherwise.</summary>
        public readonly int[] Moduli;
        /// <summary>n for Pn, 0 otherwise.</summary>
        public readonly int PermDegree;
        /// <summary>The number of elements of a finite set.</summary>
        public readonly int Order;
        private readonly int lowest;

        internal NumberSetSpec(NumberSetKind kind, string code, int[] moduli, int permDegree, int lowest)
        {
            Kind = kind;
            Code = code;
            Moduli = moduli;
            PermDegree = permDegree;
            this.lowest = lowest;
            // Pn has n! elements (P5 gives 120), and a direct sum has the product of its orders
            // (Z2+Z3+Z4 gives 24). The integer sets have no moduli, which gives 1; that value is
            // not used because they are not finite.
            Order = kind == NumberSetKind.Permutation ? Factorial(permDegree) : moduli.Aggregate(1, (a, m) => a * m);
        }

        public bool IsFinite
        {
            get { return Kind != NumberSetKind.Integers; }
        }

        public bool AllowsMinus
        {
            // Only Z has a negative least element.
            get { return !IsFinite && lowest < 0; }
        }

        public bool IsElement(int value)
        {
            // Finite sets hold the indices 0 .. Order-1; in Z every int passes.
            return IsFinite ? value >= 0 && value < Order : value >= lowest;
        }

        public string Format(int value)
        {
            switch (Kind)
            {
                case NumberSetKind.Integers:
                    return value.ToString(CultureInfo.InvariantCulture);
                case NumberSetKind.Permutation:
                    // One-line notation is 1-based: index 1 in P3 is [0,2,1], shown as "132".
                    return string.Concat(ToPermutation(value).Select(p => p + 1));
                case NumberSetKind.DirectSum:
                    return "(" + string.Join(",", ToComponents(value)) + ")";
                default:
                    // Negative values wrap: -1 in Z5 is shown as "4".
                    return Mod(value, Order).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Reads a value: an integer of the set; for Zn any digits, wrapped modulo n; for Pn the one-line notation;
        /// for a direct sum "(a,b)", "a,b" or the typed digits of all terms (each term wraps modulo its order).
        /// </summary>
        public bool TryParse(string text, out int value)
        {
            value = 0;
            string s = text == null ? "" : text.Trim();
            if (Kind == NumberSetKind.Integers)
            {
                return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) && IsElement(value);
            }
            if (Kind == NumberSetKind.Permutation)
            {
                // The text must already be in typed form: exactly n distinct digits from 1..n, so
                // "213" passes and "221" fails.
                if (s.Length != PermDegree || SanitizeTyping(s) != s)
                {
                    return false;
                }
                value = IndexOf(s.Select(c => c - '1').ToArray());
                return true;
            }
            if (s.StartsWith("(", StringComparison.Ordinal) && s.EndsWith(")", StringComparison.Ordinal))
            {
                s = s.Substring(1, s.Length - 2);
            }
            // Zn always reads as one listed part, so "7" in Z5 gives 2. Digits without commas in a
            // direct sum are split by ReadTyped and must all be used.
            bool listed = Kind == NumberSetKind.Cyclic || s.Contains(",");
            int used = 0;
            string[] parts = listed ? s.Split(',') : ReadTyped(s, out used);
            if (parts.Length != Moduli.Length || (!listed && used != s.Length))
            {
                return false;
            }
            var components = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // At most 9 ASCII digits keeps int.Parse within int range, and no sign is allowed.
                if (part.Length == 0 || part.Length > 9 || !part.All(char.IsAsciiDigit))
                {
                    return false;
                }
                // Each term wraps on its own: "(7,1)" in Z5+Z3 gives (2,1), which is 2*3+1 = 7.
                components[i] = int.Parse(part, CultureInfo.InvariantCulture) % Moduli[i];
            }
            value = FromComponents(components);
            return true;
        }

        /// <summary>True when typed text names one element and no further digit could name another.</summary>
        public bool IsTypingComplete(string text)
        {
            string s = SanitizeTyping(text);
            switch (Kind)
            {
                case NumberSetKind.Integers:
                    // An integer can always take one more digit, so typing never completes.
                    return false;
                case NumberSetKind.Permutation:
                    return s.Length == PermDegree;
                default:
                    return ReadTyped(s, out _).Length == Moduli.Length;
            }
        }

        /// <summary>
        /// Keeps what can be typed for the set: digits (and a leading minus where allowed); for Pn the unused
        /// digits 1..n; for a finite set no more digits than complete it.
        /// </summary>
        public string SanitizeTyping(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                // In Pn, 0, digits above n and repeated digits are dropped. A minus is kept only
                // as the first character, and only in Z.
                bool digit = char.IsAsciiDigit(c) && (Kind != NumberSetKind.Permutation
                    || (c >= '1' && c - '0' <= PermDegree && sb.ToString().IndexOf(c) < 0));
                if (digit || (c == '-' && sb.Length == 0 && AllowsMinus))
                {
                    sb.Append(c);
                }
            }
            string s = sb.ToString();
            if (Kind == NumberSetKind.Permutation)
            {
                return s.Length > PermDegree ? s.Substring(0, PermDegree) : s;
            }
            // Digits after the last complete term are cut: in Z5+Z3, "2107" becomes "21".
            if (IsFinite && ReadTyped(s, out int used).Length == Moduli.Length)
            {
                return s.Substring(0, used);
            }
            return s;
        }

        /// <summary>
        /// The rule's operation on two values: Add gives a∘b, RightSubtract a∘b⁻¹, LeftSubtract a⁻¹∘b, that is
        /// a+b, a-b and b-a (Zn and direct sums modulo each order). Permutations compose, (a∘b)(i) = a(b(i)).
        /// In N and N+0 a difference stops at the least element (1 or 0).
        /// </summary>
        public int Combine(int a, int b, NumberSetCombineKind kind)
        {
            if (kind != NumberSetCombineKind.Add && kind != NumberSetCombineKind.RightSubtract && kind != NumberSetCombineKind.LeftSubtract)
            {
                throw new ArgumentOutOfRangeException("kind", kind, "Only Add, RightSubtract and LeftSubtract are group operations.");
            }
            switch (Kind)
            {
                case NumberSetKind.Integers:
                    // Only differences are clamped: in N, 3 - 5 gives 1. In Z the clamp never
                    // applies.
                    return kind == NumberSetCombineKind.Add ? a + b : Math.Max(lowest, kind == NumberSetCombineKind.RightSubtract ? a - b : b - a);
                case NumberSetKind.Permutation:
                    int[] p = ToPermutation(a);
                    int[] q = ToPermutation(b);
                    if (kind == NumberSetCombineKind.LeftSubtract) p = Inverse(p);
                    if (kind == NumberSetCombineKind.RightSubtract) q = Inverse(q);
                    // The result is (p∘q)(i) = p[q[i]]. LeftSubtract inverts a and RightSubtract
                    // inverts b before composing.
                    return IndexOf(q.Select(i => p[i]).ToArray());
                default:
                    int[] x = ToComponents(a);
                    int[] y = ToComponents(b);
                    for (int i = 0; i < x.Length; i++)
                    {
                        // Each term is combined separately and wrapped into 0 .. order-1 of its
                        // own term.
                        int r = kind == NumberSetCombineKind.Add ? x[i] + y[i] : kind == NumberSetCombineKind.RightSubtract ? x[i] - y[i] : y[i] - x[i];
                        x[i] = Mod(r, Moduli[i]);
                    }
                    return FromComponents(x);
            }
        }

        /// <summary>
        /// Splits typed digits into terms: a term ends after the digits of its largest element, or sooner when one
        /// more digit could only leave its range. Gives the complete terms and the digits they used.
        /// </summary>
        private string[] ReadTyped(string digits, out int used)
        {
            var terms = new List<string>();
            used = 0;
            foreach (int modulus in Moduli)
            {
                int width = (modulus - 1).ToString(CultureInfo.InvariantCulture).Length;
                int start = used;
                long value = 0;
                // The first digit is always taken. Reading stops at the width of the largest
                // element, or when value*10 already reaches the modulus. In Z12, "13" is taken
                // whole, while "2" ends its term.
                while (used < digits.Length && used - start < width && (used == start || value * 10 < modulus))
                {
                    value = value * 10 + (digits[used] - '0');
                    used++;
                }
                // The term is incomplete when nothing was read, or when the digits ran out while
                // one more could still fit. No later term is read after that.
                if (used == start || (used - start < width && value * 10 < modulus))
                {
                    break;
                }
                terms.Add(digits.Substring(start, used - start));
            }
            return terms.ToArray();
        }

        private int[] ToComponents(int value)
        {
            var components = new int[Moduli.Length];
            // The last term is the least significant digit: 7 in Z5+Z3 gives (2,1).
            int rest = Mod(value, Order);
            for (int i = Moduli.Length - 1; i >= 0; i--)
            {
                components[i] = rest % Moduli[i];
                rest /= Moduli[i];
            }
            return components;
        }

        private int FromComponents(int[] components)
        {
            int value = 0;
            for (int i = 0; i < components.Length; i++)
            {
                value = value * Moduli[i] + components[i];
            }
            return value;
        }

        private int[] ToPermutation(int value)
        {
            var rest = Enumerable.Range(0, PermDegree).ToList();
            var permutation = new int[PermDegree];
            // Each step picks the remaining element at index / (n-1-i)!. Index 3 in P3 gives
            // rest[1] = 1, then rest[1] = 2, then 0, so the result is "231".
            int index = Mod(value, Order);
            for (int i = 0; i < PermDegree; i++)
            {
                int block = Factorial(PermDegree - 1 - i);
                permutation[i] = rest[index / block];
                rest.RemoveAt(index / block);
                index %= block;
            }
            return permutation;
        }

        private static int IndexOf(int[] permutation)
        {
            var rest = Enumerable.Range(0, permutation.Length).ToList();
            int index = 0;
            for (int i = 0; i < permutation.Length; i++)
            {
                int position = rest.IndexOf(permutation[i]);
                index += position * Factorial(permutation.Length - 1 - i);
                rest.RemoveAt(position);
            }
            return index;
        }

        private static int[] Inverse(int[] permutation)
        {
            var inverse = new int[permutation.Length];
            for (int i = 0; i < permutation.Length; i++)
            {
                // Writes position i at the slot the permutation sends i to, so p[inverse[j]] = j.
                inverse[permutation[i]] = i;
            }
            return inverse;
        }

        private static int Factorial(int n)
        {
            return n <= 1 ? 1 : n * Factorial(n - 1);
        }

        private static int Mod(int value, int modulus)
        {
            // The result is always in 0 .. modulus-1, even for negative values: Mod(-1, 5) = 4.
            return ((value % modulus) + modulus) % modulus;
        }
    }
}
