using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The allowed numbers of a game by their <see cref="NumberSet"/> code (<c>n</c> in a game's JSON, "Z" when
    /// missing), and the set of the game being played: the session.
    /// </summary>
    public static class AllowedNumbers
    {
        private static string activeCode;

        public static bool HasSession
        {
            get { return activeCode != null; }
        }

        /// <summary>The canonical code of the game being played. The game controller sets it; null ends the session.</summary>
        public static string ActiveCode
        {
            get { return activeCode; }
            // Stores only canonical codes. An unknown code throws InvalidOperationException before
            // the assignment, so the current session stays as it was.
            set { activeCode = value == null ? null : ParseCodeOrThrow(value); }
        }

        /// <summary>The canonical code; null or blank is "Z". An unknown code stays as given.</summary>
        public static string NormalizeCode(string code)
        {
            string canonical;
            if (string.IsNullOrWhiteSpace(code)) return "Z";
            // A known code maps to its canonical form. An unknown code is returned trimmed but not
            // validated, so callers must still check it.
            return TryGet(code, out canonical) ? canonical : code.Trim();
        }

        public static bool IsAllIntegersCode(string code)
        {
            // Null or blank also counts as all integers, because NormalizeCode maps it to "Z".
            return NormalizeCode(code) == "Z";
        }

        public static bool TryGet(string code, out string canonical)
        {
            NumberSetSpec spec;
            canonical = NumberSet.TryParse(code, out spec) ? spec.Code : null;
            return canonical != null;
        }

        public static string ParseCodeOrThrow(object raw)
        {
            string canonical;
            // Any object is read through ToString, and null becomes "Z". An unknown code passes
            // NormalizeCode unchanged, then fails TryGet and throws.
            if (!TryGet(NormalizeCode(raw == null ? null : raw.ToString()), out canonical))
                throw new System.InvalidOperationException("Unknown number set n=" + raw);
            return canonical;
        }

        /// <summary>The set of a legacy sign mode.</summary>
        public static string FromNumberSignMode(NumberSignMode mode)
        {
            switch (mode)
            {
                case NumberSignMode.NonNegative: return "N+0";
                case NumberSignMode.PositiveOnly: return "N";
                default: return "Z";
            }
        }

        /// <summary>The sign mode of a set: "N" positive, "N+0" and every finite set non-negative, else all integers.</summary>
        public static NumberSignMode ToNumberSignMode(string code)
        {
            NumberSetSpec spec;
            // An unparseable code falls back to all integers instead of throwing.
            if (!NumberSet.TryParse(NormalizeCode(code), out spec)) return NumberSignMode.AllIntegers;
            if (spec.Code == "N") return NumberSignMode.PositiveOnly;
            return spec.IsFinite || spec.Code == "N+0" ? NumberSignMode.NonNegative : NumberSignMode.AllIntegers;
        }

        public static string FormatDisplayName(string code)
        {
            NumberSetSpec spec;
            // An unparseable code is shown as given, and null is shown as an empty string.
            if (!NumberSet.TryParse(NormalizeCode(code), out spec)) return code ?? "";
            switch (spec.Kind)
            {
                case NumberSetKind.Integers:
                    // The key is the code without "+" and in lower case, e.g. "N+0" gives
                    // "game.number_set.name.n0".
                    return HexLocalization.Get("game.number_set.name." + spec.Code.Replace("+", "").ToLowerInvariant());
                case NumberSetKind.Permutation:
                    return HexLocalization.Format("game.number_set.name.permutation", "n", spec.PermDegree);
                default:
                    return HexLocalization.Format("game.number_set.name." + (spec.Kind == NumberSetKind.Cyclic ? "cyclic" : "direct_sum"),
                        "n", spec.Order);
            }
        }
    }
}
