/*
 * Reduces an API error body to one user-facing message by regex matching, without parsing the
 * JSON. Parse first looks for a "detail" array, starting at the first "[" after the "detail" key.
 * It hands that text to TryParseValidationArray, which scans the flat {...} entries in order. If
 * that finds nothing, Parse takes a string-valued "detail". Otherwise it returns null. Captured
 * text is unescaped only for backslash, quote, \n, \r and \t.
 */
using System;
using System.Text.RegularExpressions;

namespace Assets.Scripts.Auth
{
    public static class ApiErrorDetailParser
    {
        public const string PasswordTooShortMessage = "Password must be at least 8 characters.";
        public const string UsernameTooShortMessage = "Username must be at least 3 characters.";

        /// <summary>
        /// Each string pattern captures a quoted JSON value and lets escaped characters, such as
        /// \", stay inside the capture.
        /// </summary>
        private static readonly Regex PlainDetailRegex = new Regex("\"detail\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex ValidationEntryRegex = new Regex(@"\{([^{}]*)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex MsgRegex = new Regex("\"msg\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex TypeRegex = new Regex("\"type\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures the raw text between the "loc" brackets, so the field check later is a
        /// substring test on that text.
        /// </summary>
        private static readonly Regex LocRegex = new Regex("\"loc\"\\s*:\\s*\\[([^\\]]*)\\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string Parse(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return null;
            }

            string body = responseBody.Trim();

            // The "[" may be anywhere in the body. If no array follows "detail", or it yields
            // nothing, the plain-string match below still runs.
            if (body.Contains("\"detail\"") && body.Contains("["))
            {
                int detailIdx = body.IndexOf("\"detail\"", StringComparison.Ordinal);
                int arrayStart = body.IndexOf('[', detailIdx);
                if (arrayStart >= 0)
                {
                    string fromArray = body.Substring(arrayStart);
                    string validationMessage = TryParseValidationArray(fromArray);
                    if (!string.IsNullOrEmpty(validationMessage))
                    {
                        return validationMessage;
                    }
                }
            }

            // For {"detail":"Invalid credentials"} this returns Invalid credentials.
            Match plainMatch = PlainDetailRegex.Match(body);
            if (plainMatch.Success)
            {
                return UnescapeJsonString(plainMatch.Groups[1].Value);
            }

            return null;
        }

        /// <summary>
        /// The first entry that yields a result decides the message. For
        /// {"type":"string_too_short","loc":["body","password"],"msg":"..."} the fixed password
        /// message wins over msg. An entry with some other type returns its own msg.
        /// </summary>
        private static string TryParseValidationArray(string fromArrayStart)
        {
            foreach (Match entryMatch in ValidationEntryRegex.Matches(fromArrayStart))
            {
                string entry = entryMatch.Groups[1].Value;
                string type = FirstGroup(TypeRegex, entry);
                // A missing loc becomes "", so the substring checks fail instead of throwing.
                string field = FirstGroup(LocRegex, entry) ?? "";
                string msg = FirstGroup(MsgRegex, entry);

                if (string.Equals(type, "string_too_short", StringComparison.Ordinal)
                    && field.IndexOf("\"password\"", StringComparison.Ordinal) >= 0)
                {
                    return PasswordTooShortMessage;
                }

                if (string.Equals(type, "string_too_short", StringComparison.Ordinal)
                    && field.IndexOf("\"username\"", StringComparison.Ordinal) >= 0)
                {
                    return UsernameTooShortMessage;
                }

                if (!string.IsNullOrEmpty(msg))
                {
                    return UnescapeJsonString(msg);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when there is no match, which callers treat as an absent key.
        /// </summary>
        private static string FirstGroup(Regex regex, string input)
        {
            Match match = regex.Match(input);
            return match.Success ? match.Groups[1].Value : null;
        }

        private static string UnescapeJsonString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // An escaped backslash is held aside, so that the letter after it stays a letter.
            return value.Replace("\\\\", "\0")
                .Replace("\\\"", "\"")
                .Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\t", "\t")
                .Replace("\0", "\\");
        }
    }
}
