/*
 * Checks the game's number codes: fixed-width digit representations, with an optional complement
 * width, and the number sets a cell may hold, whose finite members are indexes from 0. Each theory
 * parses a code, then either round-trips or refuses text, or checks ranges, canonical spellings,
 * typing or Combine.
 */
using System;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Xunit;

namespace ArCoTet.Tests
{
    public class NumberTests
    {
        /// <summary>
        /// 16C2 writes -5 as 256 - 5 = 251 = fb; 4C4 pads 5 = 11 in base 4 to 0011; 8C3S writes 9
        /// as 0 then octal 11, and -9 with a leading 7.
        /// </summary>
        [Theory]
        [InlineData("16", -255, "-ff")]
        [InlineData("2", 5, "101")]
        [InlineData("16C2", -5, "fb")]
        [InlineData("16C2", 127, "7f")]
        [InlineData("4C4", 5, "0011")]
        [InlineData("8C3S", -9, "711")]
        [InlineData("8C3S", 9, "011")]
        public void RepresentationFormatsAndReadsBackInEitherCase(string code, int value, string text)
        {
            NumberRepresentation.Spec spec = NumberRepresentation.Get(code);
            Assert.Equal(text, spec.Format(value));
            // Reading the upper-cased text back must give the value, so digit letters are read in
            // either case.
            Assert.True(spec.TryParse(text.ToUpperInvariant(), out int back));
            Assert.Equal(value, back);
        }

        /// <summary>
        /// 16C2 holds two digits and no minus sign; 8C3S rejects a first digit of 3; 8 is no octal
        /// digit; empty or beyond-int text fails.
        /// </summary>
        [Theory]
        [InlineData("16C2", "100")]
        [InlineData("16C2", "-1")]
        [InlineData("8C3S", "311")]
        [InlineData("8C4", "0008")]
        [InlineData("10", "")]
        [InlineData("10", "99999999999")]
        public void RepresentationRefusesWhatItsCodeCannotHold(string code, string text)
        {
            Assert.False(NumberRepresentation.Get(code).TryParse(text, out _));
        }

        /// <summary>
        /// Two hex digits in complement give -128..127 and six binary digits give -32..31; 8C3S
        /// reaches octal 77 = 63 each way; a null code is decimal over all of int.
        /// </summary>
        [Theory]
        [InlineData("16C2", -128, 127, "16")]
        [InlineData("2C6", -32, 31, "2")]
        [InlineData("8C3S", -63, 63, "8")]
        [InlineData("16c4", -32768, 32767, "16")]
        [InlineData(null, int.MinValue, int.MaxValue, "10")]
        public void RepresentationRangesAndRadix(string code, int min, int max, string radix)
        {
            Assert.True(NumberRepresentation.TryGet(code, out NumberRepresentation.Spec spec));
            Assert.Equal((min, max), (spec.MinValue, spec.MaxValue));
            // Guarded so that int.MinValue is never decremented.
            Assert.False(min > int.MinValue && spec.IsInRange(min - 1));
            Assert.Equal(radix, NumberRepresentation.ToStandardRadixCode(code));
            Assert.False(NumberRepresentation.TryGet("16C3", out _));
        }

        /// <summary>
        /// P3 numbers the permutations 123, 132, 213, 231, 312, 321 as 0 to 5. A direct sum reads
        /// one part after another, so (1,2) in Z2+Z3 is 1 * 3 + 2 = 5, and 011 in Z12+Z3 splits as
        /// 01 and 1 for 4. Z7 turns 9 into 2.
        /// </summary>
        [Theory]
        [InlineData("Z", "-3", -3, "-3")]
        [InlineData("N+0", "0", 0, "0")]
        [InlineData("Z7", "9", 2, "2")]
        [InlineData("P3", "213", 2, "213")]
        [InlineData("Z2+Z3", "(1,2)", 5, "(1,2)")]
        [InlineData("Z2+Z3", "12", 5, "(1,2)")]
        [InlineData("Z12+Z3", "011", 4, "(1,1)")]
        public void NumberSetReadsWrapsAndFormats(string code, string text, int value, string formatted)
        {
            Assert.True(NumberSet.TryParse(code, out NumberSetSpec set));
            Assert.True(set.TryParse(text, out int read));
            Assert.Equal(value, read);
            Assert.Equal(formatted, set.Format(value));
            Assert.True(set.IsElement(value));
        }

        /// <summary>
        /// N lacks 0; Z5 does not wrap a negative; a permutation may neither repeat nor drop a
        /// digit; Z2+Z3 takes exactly two parts or digits.
        /// </summary>
        [Theory]
        [InlineData("N", "0")]
        [InlineData("N+0", "-1")]
        [InlineData("Z5", "-1")]
        [InlineData("P3", "113")]
        [InlineData("P3", "21")]
        [InlineData("Z2+Z3", "(1,2,0)")]
        [InlineData("Z2+Z3", "123")]
        public void NumberSetRefusesWhatIsNoElement(string code, string text)
        {
            Assert.True(NumberSet.TryParse(code, out NumberSetSpec set));
            Assert.False(set.TryParse(text, out _));
        }

        /// <summary>
        /// Codes are trimmed, upper-cased and stripped of leading zeros and spaces; Z1, Z17, P6,
        /// four summands and an empty code are refused.
        /// </summary>
        [Theory]
        [InlineData(" z ", "Z")]
        [InlineData("n+0", "N+0")]
        [InlineData("Z07", "Z7")]
        [InlineData("z2 + z3+Z16", "Z2+Z3+Z16")]
        [InlineData("Z1", null)]
        [InlineData("Z17", null)]
        [InlineData("P6", null)]
        [InlineData("Z2+Z2+Z2+Z2", null)]
        [InlineData("", null)]
        public void NumberSetCodesAreCanonicalOrRefused(string code, string canonical)
        {
            Assert.Equal(canonical != null, AllowedNumbers.TryGet(code, out string read));
            Assert.Equal(canonical, read);
        }

        [Fact]
        public void CodeMappingsForSignModesLogicsAndNames()
        {
            Assert.Equal(NumberSignMode.PositiveOnly, AllowedNumbers.ToNumberSignMode("N"));
            Assert.Equal(NumberSignMode.NonNegative, AllowedNumbers.ToNumberSignMode("P3"));
            Assert.Equal(NumberSignMode.AllIntegers, AllowedNumbers.ToNumberSignMode(null));
            Assert.Equal("N+0", AllowedNumbers.FromNumberSignMode(NumberSignMode.NonNegative));
            // Ring logic turns a permutation code into Z; Tet logic keeps it, upper-cased.
            Assert.Equal("Z", NumberSet.SanitizeCodeForLogic("P4", GameLogicKind.Ring));
            Assert.Equal("P4", NumberSet.SanitizeCodeForLogic("p4", GameLogicKind.Tet));
            Assert.Equal("Direct sum, 6 elements", AllowedNumbers.FormatDisplayName("Z2+Z3"));
            Assert.Equal("Non-negative integers 0, 1, 2, …", AllowedNumbers.FormatDisplayName("N+0"));
            Assert.Throws<InvalidOperationException>(() => AllowedNumbers.ParseCodeOrThrow("Q"));
        }

        /// <summary>
        /// Typing is complete once no further digit can give an element: in Z12 a 1 may still
        /// become 10 or 11, but a 2 cannot. Letters, repeated permutation digits and N's minus sign
        /// are dropped.
        /// </summary>
        [Theory]
        [InlineData("Z12", "1", "1", false)]
        [InlineData("Z12", "2", "2", true)]
        [InlineData("Z12", "0a5", "05", true)]
        [InlineData("Z7", "23", "2", true)]
        [InlineData("P3", "2213", "213", true)]
        [InlineData("Z2+Z3", "1", "1", false)]
        [InlineData("Z", "-5", "-5", false)]
        [InlineData("N", "-5", "5", false)]
        public void TypingIsSanitizedAndCompleteWhenNoDigitCanFollow(string code, string typed, string kept, bool complete)
        {
            Assert.True(NumberSet.TryParse(code, out NumberSetSpec set));
            Assert.Equal(kept, set.SanitizeTyping(typed));
            Assert.Equal(complete, set.IsTypingComplete(typed));
            Assert.Equal(complete, FiniteCellInputPolicy.ShouldAutoConfirmAfterTyping(set, typed));
        }

        /// <summary>
        /// In Z, RightSubtract is a - b and LeftSubtract is b - a. N+0 and N turn 3 - 5 and 3 - 3
        /// into their least element. Z7 takes 9 to 2 and -3 to 4. In Z2+Z3, (1,2) + (1,1) = (0,0).
        /// </summary>
        [Theory]
        [InlineData("Z", 3, 5, NumberSetCombineKind.RightSubtract, -2)]
        [InlineData("Z", 3, 5, NumberSetCombineKind.LeftSubtract, 2)]
        [InlineData("N+0", 3, 5, NumberSetCombineKind.RightSubtract, 0)]
        [InlineData("N", 3, 3, NumberSetCombineKind.RightSubtract, 1)]
        [InlineData("Z7", 5, 4, NumberSetCombineKind.Add, 2)]
        [InlineData("Z7", 1, 4, NumberSetCombineKind.RightSubtract, 4)]
        [InlineData("Z2+Z3", 5, 4, NumberSetCombineKind.Add, 0)]
        [InlineData("P3", 3, 2, NumberSetCombineKind.Add, 5)]          // 231∘213 = 321
        [InlineData("P3", 3, 2, NumberSetCombineKind.LeftSubtract, 1)] // 231⁻¹∘213 = 312∘213 = 132
        public void CombineFollowsTheGroupOperation(string code, int a, int b, NumberSetCombineKind kind, int expected)
        {
            Assert.True(NumberSet.TryParse(code, out NumberSetSpec set));
            Assert.Equal(expected, set.Combine(a, b, kind));
        }

        [Theory]
        [InlineData("P4")]
        [InlineData("Z2+Z3+Z4")]
        [InlineData("Z16")]
        public void SubtractingUndoesAddingOnBothSides(string code)
        {
            Assert.True(NumberSet.TryParse(code, out NumberSetSpec set));
            // The loops stop at the first non-element, so elements must run from 0 without gaps:
            // 24 for P4 and Z2+Z3+Z4, 16 for Z16.
            for (int a = 0; set.IsElement(a); a++)
            {
                for (int b = 0; set.IsElement(b); b++)
                {
                    int sum = set.Combine(a, b, NumberSetCombineKind.Add);
                    // Subtracting on the right takes back b and on the left takes back a; these
                    // differ in the non-commutative P4.
                    Assert.Equal(a, set.Combine(sum, b, NumberSetCombineKind.RightSubtract));
                    Assert.Equal(b, set.Combine(a, sum, NumberSetCombineKind.LeftSubtract));
                }
            }
            // Multiply is not a kind these sets combine.
            Assert.Throws<ArgumentOutOfRangeException>(() => set.Combine(1, 1, NumberSetCombineKind.Multiply));
        }
    }
}
