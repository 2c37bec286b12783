using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// UI strings by key. Each offered language has one flat JSON table in
    /// Resources/Localization/&lt;code&gt;.json. An unknown language code falls back
    /// to English, a key missing from the current table to the English text, and a
    /// key missing from English to the key itself.
    /// </summary>
    public static class HexLocalization
    {
        private const string TableFolder = "Localization/";
        /// <summary>
        /// Only word characters between braces count as a placeholder: "{count}" captures "count",
        /// while "{a-b}" is not matched and is left in the text.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{(\w+)\}");
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>();

        private static Dictionary<string, string> current;

        /// <summary>The language of the strings now served (always an offered code).</summary>
        public static string CurrentLanguageCode { get; private set; } = GameSettings.InvalidLanguageFallbackCode;

        /// <summary>Switches to a language; an unknown or empty code gives English.</summary>
        public static void Initialize(string languageCode)
        {
            CurrentLanguageCode = GameSettings.NormalizeLanguageCode(languageCode);
            current = TableFor(CurrentLanguageCode);
        }

        /// <summary>The text of a key in the current language.</summary>
        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key))
                return "";
            // Get can run before Initialize; it then loads the table for the default code on first
            // use.
            if (current == null)
                current = TableFor(CurrentLanguageCode);

            string text;
            if (current.TryGetValue(key, out text))
                return text;
            // The English table is loaded on first need and cached like any other, so the fallback
            // parses it once.
            if (TableFor(GameSettings.InvalidLanguageFallbackCode).TryGetValue(key, out text))
                return text;
            return key;
        }

        /// <summary>
        /// The text of a key with its <c>{name}</c> placeholders filled from name/value
        /// pairs: <c>Format("auth.confirm_logout_unsynced", "count", 3)</c>.
        /// A placeholder without a pair stays as it is.
        /// </summary>
        public static string Format(string key, params object[] pairs)
        {
            var values = new Dictionary<string, string>();
            // Names and values are read two at a time; a trailing name without a value is ignored,
            // e.g. ("count", 3, "x") fills only count.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                // Invariant culture, so 1.5 prints as "1.5" in every locale; a repeated name keeps
                // its last value.
                values[pairs[i].ToString()] = Convert.ToString(pairs[i + 1], CultureInfo.InvariantCulture);
            }

            return Placeholder.Replace(Get(key), m =>
            {
                string value;
                return values.TryGetValue(m.Groups[1].Value, out value) ? value : m.Value;
            });
        }

        private static Dictionary<string, string> TableFor(string languageCode)
        {
            Dictionary<string, string> table;
            if (Tables.TryGetValue(languageCode, out table))
                return table;

            TextAsset asset = Resources.Load<TextAsset>(TableFolder + languageCode);
            if (asset == null)
            {
                Debug.LogWarning("HexLocalization: no string table for '" + languageCode + "'.");
                // A missing table is cached as empty, so the warning logs once per code and every
                // lookup falls through to English.
                table = new Dictionary<string, string>();
            }
            else
            {
                table = JsonConvert.DeserializeObject<Dictionary<string, string>>(asset.text);
            }

            Tables[languageCode] = table;
            return table;
        }
    }
}
