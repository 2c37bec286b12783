/*
 * Converts cell values to and from text in the notations listed in Specs. Get and TryGet normalise
 * a code and look up its Spec, whose range, Format and TryParse do the conversion; Active holds
 * the Spec of the game being played. Fixed-digit specs carry the sign in their digits, unbounded
 * ones write a minus sign.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Notations of cell values. "10" is decimal; "2", "4", "8" and "16" are a plain radix with a leading minus;
    /// "&lt;b&gt;C&lt;n&gt;" is base b with exactly n digits and negatives in b's complement
    /// (range -b^n/2 .. b^n/2-1); "8C3S" is base 8 with 3 digits in sign-magnitude.
    /// Digits above 9 are written lowercase and read in either case.
    /// </summary>
    public static class NumberRepresentation
    {
        private const string DecimalCode = "10";
        private const string DigitChars = "0123456789abcdef";

        public sealed class Spec
        {
            public readonly string Code;
            public readonly int MinValue;
            public readonly int MaxValue;
            private readonly int radix;
            private readonly int digitCount;
            private readonly bool signMagnitude;

            internal Spec(string code, int radix, int digitCount, bool signMagnitude)
            {
                Code = code;
                this.radix = radix;
                this.digitCount = digitCount;
                this.signMagnitude = signMagnitude;
                // Zero digits means an unbounded notation, limited only by int.
                if (digitCount == 0)
                {
                    MinValue = int.MinValue;
                    MaxValue = int.MaxValue;
                }
                else
                {
                    // Sign-magnitude keeps one digit for the sign. Ranges: "16C2" has span 256,
                    // giving -128..127; "2C6" span 64 gives -32..31; "8C3S" span 8^2 = 64 gives
                    // the symmetric -63..63.
                    long span = Pow(radix, signMagnitude ? digitCount - 1 : digitCount);
                    MaxValue = (int)(signMagnitude ? span - 1 : span / 2 - 1);
                    MinValue = signMagnitude ? -MaxValue : -MaxValue - 1;
                }
            }

            public bool IsInRange(int value)
            {
                return value >= MinValue && value <= MaxValue;
            }

            public bool IsDigitAllowed(char c)
            {
                // Case-insensitive: 'A' is digit 10 and allowed in base 16; '9' is refused in base
                // 8.
                int digit = DigitChars.IndexOf(char.ToLowerInvariant(c));
                return digit >= 0 && digit < radix;
            }

            public string Format(int value)
            {
                if (digitCount == 0)
                {
                    // The long cast lets int.MinValue be negated without overflow.
                    return value < 0 ? "-" + Digits(-(long)value, 1) : Digits(value, 1);
                }
                // Example in "8C3S": -5 gives '7' plus "05", so "705"; 5 gives "005".
                if (signMagnitude)
                {
                    // The first digit is the sign: 0 for plus, the highest digit (7) for minus.
                    return (value < 0 ? DigitChars[radix - 1] : '0') + Digits(Math.Abs((long)value), digitCount - 1);
                }
                long modulus = Pow(radix, digitCount);
                // The double modulo maps negatives into 0..modulus-1: -1 in "16C2" becomes 255,
                // written "ff".
                return Digits(((value % modulus) + modulus) % modulus, digitCount);
            }

            public bool TryParse(string text, out int value)
            {
                value = 0;
                string s = text == null ? "" : text.Trim();
                // A minus sign is accepted only in unbounded notations.
                bool negative = digitCount == 0 && s.StartsWith("-", StringComparison.Ordinal);
                if (negative)
                {
                    s = s.Substring(1);
                }
                // Fixed codes need exactly their digit count, so "ff" parses in "16C2" but "f"
                // does not.
                if (s.Length == 0 || (digitCount > 0 && s.Length != digitCount) || s.Length > 40)
                {
                    return false;
                }
                long number = 0;
                foreach (char c in s)
                {
                    if (!IsDigitAllowed(c))
                    {
                        return false;
                    }
                    number = number * radix + DigitChars.IndexOf(char.ToLowerInvariant(c));
                    // Stops once the value passes 2^32, already beyond any int, so the long cannot
                    // overflow.
                    if (number > 1L << 32)
                    {
                        return false;
                    }
                }
                if (signMagnitude)
                {
                    // Drops the leading sign digit: "705" is 453, and 453 mod 64 leaves magnitude
                    // 5; sign '7' then makes it -5.
                    long magnitude = number % Pow(radix, digitCount - 1);
                    char sign = s[0];
                    if (sign != '0' && sign != DigitChars[radix - 1])
                    {
                        return false;
                    }
                    number = sign == '0' ? magnitude : -magnitude;
                }
                else if (digitCount > 0)
                {
                    long modulus = Pow(radix, digitCount);
                    // The upper half of the digit space is negative: "ff" is 255, at least 128, so
                    // 255 - 256 = -1.
                    number = number >= modulus / 2 ? number - modulus : number;
                }
                else if (negative)
                {
                    number = -number;
                }
                // For unbounded codes this is the int check: hex "80000000" (2^31) is refused,
                // "-80000000" gives int.MinValue.
                if (number < MinValue || number > MaxValue)
                {
                    return false;
                }
                value = (int)number;
                return true;
            }

            private string Digits(long number, int minLength)
            {
                var sb = new StringBuilder();
                // The do-while writes zero as one digit "0"; PadLeft then fills to the fixed
                // width.
                do
                {
                    sb.Insert(0, DigitChars[(int)(number % radix)]);
                    number /= radix;
                } while (number > 0);
                return sb.ToString().PadLeft(minLength, '0');
            }
        }

        /// <summary>
        /// Keys are upper case to match NormalizeCode, so "16c2" finds "16C2".
        /// </summary>
        private static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>
        {
            { DecimalCode, new Spec(DecimalCode, 10, 0, false) },
            { "2", new Spec("2", 2, 0, false) },
            { "2C6", new Spec("2C6", 2, 6, false) },
            { "4", new Spec("4", 4, 0, false) },
            { "4C4", new Spec("4C4", 4, 4, false) },
            { "8", new Spec("8", 8, 0, false) },
            { "8C4", new Spec("8C4", 8, 4, false) },
            { "8C3S", new Spec("8C3S", 8, 3, true) },
            { "8C2", new Spec("8C2", 8, 2, false) },
            { "16", new Spec("16", 16, 0, false) },
            { "16C4", new Spec("16C4", 16, 4, false) },
            { "16C2", new Spec("16C2", 16, 2, false) },
        };

        public static readonly Spec Decimal = Specs[DecimalCode];

        /// <summary>The notation of the game being played; set by the game controller, null outside a game.</summary>
        public static Spec Active { get; set; }

        /// <summary>Trimmed upper-case code; null or blank is decimal. An unknown code stays unknown.</summary>
        public static string NormalizeCode(string code)
        {
            // Unknown codes are only normalised here; Get is where they fall back to decimal.
            return string.IsNullOrWhiteSpace(code) ? DecimalCode : code.Trim().ToUpperInvariant();
        }

        public static bool IsDecimalCode(string code)
        {
            return NormalizeCode(code) == DecimalCode;
        }

        public static bool TryGet(string code, out Spec spec)
        {
            return Specs.TryGetValue(NormalizeCode(code), out spec);
        }

        /// <summary>The notation of a code; an unknown code gives decimal.</summary>
        public static Spec Get(string code)
        {
            Spec spec;
            return TryGet(code, out spec) ? spec : Decimal;
        }

        /// <summary>The plain radix of a fixed-digit code: "8C3S" gives "8", "16C2" gives "16".</summary>
        public static string ToStandardRadixCode(string code)
        {
            string normalized = NormalizeCode(code);
            // A 'C' must come after the first character; codes without one, like "10", pass
            // through unchanged.
            int c = normalized.IndexOf('C');
            return c > 0 ? normalized.Substring(0, c) : normalized;
        }

        private static long Pow(int radix, int exponent)
        {
            long result = 1;
            // Integer power by repeated multiplication in long; an exponent of 0 gives 1.
            for (int i = 0; i < exponent; i++)
            {
                result *= radix;
            }
            return result;
        }
    }
}
