/*
 * Serializes a StringStore to JSON and loads it back behind several guards. Loading first scans
 * the raw text for bracket depth, ignoring brackets inside quoted strings. It then deserializes
 * through a JsonTextReader subclass that counts token reads and checks reader depth on every
 * token. Finally it runs StringStoreValidator.EnsureLoadableOrThrow on the resulting tree.
 * TryPopulateFromJson adds a cheap structural text check, replaces only the Root of an existing
 * store, and reports failures as a message. PopulateFromJson turns that message into a
 * StringStoreLoadException.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>JSON round-trip for <see cref="StringStore"/>.</summary>
    public static class StringStoreJson
    {
        /// <summary>
        /// Bracket-depth ceiling shared by the text pre-scan and the guarded reader's check after
        /// each token.
        /// </summary>
        private const int MaxBracketNesting = StringStoreLimits.MaxJsonNestingDepth;

        /// <summary>
        /// Depth cap given to both the serializer settings and the guarded reader, which also
        /// checks MaxBracketNesting on every token.
        /// </summary>
        private const int MaxSerializerDepth = 80;

        private const int MaxJsonTokenReads = StringStoreLimits.MaxJsonTokenReads;

        /// <summary>
        /// Null members are left out when writing, and a reference loop in the object graph raises
        /// an error during serialization instead of recursing.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MaxDepth = MaxSerializerDepth,
            ReferenceLoopHandling = ReferenceLoopHandling.Error
        };

        public static string ToJson(StringStore store)
        {
            // A null store is written as an empty object rather than the JSON literal null.
            return store == null ? "{}" : JsonConvert.SerializeObject(store, Settings);
        }

        public static StringStore FromJson(string json)
        {
            // Null, empty or whitespace-only input yields a fresh default store with no parsing or
            // validation.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new StringStore();
            }

            // The text scan runs before any tokenizing, so overly deep input is rejected before
            // the serializer touches it; "deserialize" is the phase word used in the error
            // message.
            EnsureJsonBracketNestingWithinLimit(json, "deserialize");

            return FromJsonWithoutNestingPrecheck(json);
        }

        private static StringStore FromJsonWithoutNestingPrecheck(string json)
        {
            // Both readers are disposed when the block ends; the guarded reader enforces the
            // token-count and depth limits during deserialization.
            using (StringReader stringReader = new StringReader(json))
            using (GuardedStringStoreJsonReader reader = new GuardedStringStoreJsonReader(stringReader))
            {
                StringStore loaded = JsonSerializer.Create(Settings).Deserialize<StringStore>(reader);
                // Deserialize gives null for the JSON literal null; a default store is substituted
                // so the validator always receives an object.
                if (loaded == null)
                {
                    loaded = new StringStore();
                }

                // Tree-level checks for cycles, path depth and visit count, each of which throws
                // StringStoreLoadException.
                StringStoreValidator.EnsureLoadableOrThrow(loaded);
                return loaded;
            }
        }

        /// <summary>
        /// Returns true and leaves the store untouched for blank input. On success only store.Root
        /// is assigned, and other members of the target store keep their values.
        /// </summary>
        public static bool TryPopulateFromJson(string json, StringStore store, out string error)
        {
            error = null;
            if (store == null)
            {
                error = "Target store is null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return true;
            }

            // The cheap text check runs first, and its error text is returned unchanged.
            if (!TryValidateJsonStructure(json, out error))
            {
                return false;
            }

            // Any exception from the nesting scan, the serializer, the reader guards or the
            // validator becomes the error message. The target store is unchanged on every failure
            // path because Root is assigned only at the very end.
            try
            {
                // FromJsonWithoutNestingPrecheck does not scan, so this is the only bracket-depth
                // scan on this path.
                EnsureJsonBracketNestingWithinLimit(json, "deserialize");

                StringStore loaded = FromJsonWithoutNestingPrecheck(json);
                StringStoreNode loadedRoot = loaded != null ? loaded.Root : null;
                if (loadedRoot == null)
                {
                    error = "Parsed store has no root node.";
                    return false;
                }

                store.Root = loadedRoot;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This is a text check only and performs no tokenizing. Opening and closing bracket kinds
        /// are not paired, so "{]" counts as balanced. For example, {"a":[} ends at depth 1 and
        /// fails with the last index as the problem position.
        /// </summary>
        public static bool TryValidateJsonStructure(string json, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                // Empty text is treated as "no data", not a fatal parse error.
                return true;
            }

            // Whitespace is trimmed first, so the reported position counts from the trimmed text.
            json = json.Trim();
            if (!json.StartsWith("{", StringComparison.Ordinal))
            {
                error = "USER_GAMES JSON is not a JSON object.";
                return false;
            }

            int problemIndex;
            if (!HasBalancedBrackets(json, out problemIndex))
            {
                error = "USER_GAMES JSON is not valid JSON: unbalanced brackets near position " + problemIndex + ".";
                return false;
            }

            return true;
        }

        /// <summary>
        /// problemIndex is the index of the first closer that drives depth below zero, or the last
        /// index when openers stay unclosed; it is -1 when the text is balanced.
        /// </summary>
        private static bool HasBalancedBrackets(string json, out int problemIndex)
        {
            problemIndex = -1;
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    // A backslash inside a string skips the next character, so an escaped quote
                    // does not end the string; the bounds test stops a trailing backslash from
                    // skipping past the end.
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        i++;
                        continue;
                    }

                    if (c == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    continue;
                }

                if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if (c == '}' || c == ']')
                {
                    depth--;
                    if (depth < 0)
                    {
                        problemIndex = i;
                        return false;
                    }
                }
            }

            // Example: {"a":{} ends at depth 1, so problemIndex becomes json.Length - 1.
            if (depth != 0)
            {
                problemIndex = json.Length - 1;
                return false;
            }

            return true;
        }

        public static void PopulateFromJson(string json, StringStore store)
        {
            string error;
            if (!TryPopulateFromJson(json, store, out error))
            {
                // Falls back to a generic message if no error text was set.
                throw new StringStoreLoadException(error ?? "Failed to populate StringStore from JSON.");
            }
        }

        /// <summary>
        /// Returns the deepest bracket level reached outside strings. firstExceededIndex is the
        /// index of the first opener that takes depth past MaxBracketNesting, or -1. Unlike
        /// HasBalancedBrackets, this measures only: a stray closer clamps at zero instead of
        /// failing. Example: "[[]]" returns 2.
        /// </summary>
        internal static int MeasureMaxJsonBracketNestingDepth(string json, out int firstExceededIndex)
        {
            firstExceededIndex = -1;
            if (string.IsNullOrEmpty(json))
            {
                return 0;
            }

            int depth = 0;
            int maxDepth = 0;
            bool inString = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        i++;
                        continue;
                    }

                    if (c == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    continue;
                }

                if (c == '{' || c == '[')
                {
                    depth++;
                    if (depth > maxDepth)
                    {
                        maxDepth = depth;
                    }

                    if (depth > MaxBracketNesting && firstExceededIndex < 0)
                    {
                        firstExceededIndex = i;
                    }
                }
                else if (c == '}' || c == ']')
                {
                    // Clamping keeps surplus closers from lowering the depth counted for later
                    // openers.
                    depth = Math.Max(0, depth - 1);
                }
            }

            return maxDepth;
        }

        private static void EnsureJsonBracketNestingWithinLimit(string json, string phase)
        {
            int firstExceededIndex;
            // Whenever maxDepth exceeds the limit, some opener pushed depth past it, so
            // firstExceededIndex is non-negative whenever this method throws.
            int maxDepth = MeasureMaxJsonBracketNestingDepth(json, out firstExceededIndex);
            if (maxDepth <= MaxBracketNesting)
            {
                return;
            }

            throw new StringStoreLoadException(
                BuildNestingExceededMessage(json, phase, maxDepth, firstExceededIndex));
        }

        /// <summary>
        /// Builds the message from depth and limit, a text window around the first offending
        /// opener, the total length, and a preview of at most the first 240 characters.
        /// </summary>
        private static string BuildNestingExceededMessage(
            string json,
            string phase,
            int maxDepth,
            int exceedIndex)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("USER_GAMES JSON ").Append(phase)
                .Append(" rejected bracket nesting depth ").Append(maxDepth)
                .Append(" (limit ").Append(MaxBracketNesting).Append(")");

            if (exceedIndex >= 0)
            {
                sb.Append(" near char ").Append(exceedIndex).Append(':');
                // The window starts up to 40 characters before the opener and spans at most 120.
                // For example, index 100 in 500 characters gives start 60 and length 120; since
                // 180 < 500, "..." follows.
                int start = Math.Max(0, exceedIndex - 40);
                int length = Math.Min(json.Length - start, 120);
                sb.Append(" '")
                    .Append(json.Substring(start, length));
                if (start + length < json.Length)
                {
                    sb.Append("...");
                }

                sb.Append('\'');
            }

            sb.Append(". JSON length=").Append(json.Length).Append('.');
            sb.Append(" JSON preview: ");
            sb.Append(json.Length <= 240 ? json : json.Substring(0, 240) + "...");

            return sb.ToString();
        }

        /// <summary>
        /// JsonTextReader that enforces the token-read limit and the bracket-depth limit after
        /// every Read.
        /// </summary>
        private sealed class GuardedStringStoreJsonReader : JsonTextReader
        {
            private int _readCount;

            public GuardedStringStoreJsonReader(TextReader reader)
                : base(reader)
            {
                MaxDepth = MaxSerializerDepth;
            }

            public override bool Read()
            {
                // base.Read runs first so that Path and Depth describe the token just read; the
                // final Read that returns false at end of input is counted too.
                bool result = base.Read();
                _readCount++;
                if (_readCount > MaxJsonTokenReads)
                {
                    throw new StringStoreLoadException(
                        "USER_GAMES JSON exceeded token read limit " + MaxJsonTokenReads + " near path '" + Path + "'.");
                }

                if (Depth > MaxBracketNesting)
                {
                    throw new StringStoreLoadException(
                        "USER_GAMES JSON nesting depth " + Depth + " exceeds limit " + MaxBracketNesting + " near path '" + Path + "'.");
                }

                return result;
            }
        }
    }

    public sealed class StringStoreLoadException : Exception
    {
        public StringStoreLoadException(string message)
            : base(message)
        {
        }
    }
}
