using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Auth
{
    /// <summary>
    /// Untyped JSON: an object reads as <c>Dictionary&lt;string, object&gt;</c>, an array as <c>List&lt;object&gt;</c>,
    /// integers as long, other numbers as double; dates stay strings.
    /// </summary>
    public static class MyJsonUtil
    {
        /// <summary>The object in <paramref name="json"/>; null when it is empty, not JSON or not an object.</summary>
        public static Dictionary<string, object> FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // DateParseHandling.None keeps date-like text as strings instead of turning it
                // into DateTime values.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    // A top-level array or scalar parses fine but is not a dictionary, so the
                    // as-cast gives null.
                    return ToPlain(JToken.ReadFrom(reader)) as Dictionary<string, object>;
                }
            }
            catch (System.Exception e) when (e is JsonException || e is System.OverflowException)
            {
                return null;
            }
        }

        /// <summary>JSON text of a string (quoted), number, bool, null, dictionary or list.</summary>
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        private static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        dict[property.Name] = ToPlain(property.Value);
                    }
                    return dict;
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(ToPlain(item));
                    }
                    return list;
                case JTokenType.Integer:
                    // An integer outside long's range throws OverflowException here, and FromJson
                    // turns that into null for the whole document.
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                default:
                    // Strings, booleans and nulls keep their raw value. A JSON null becomes a null
                    // entry, and the key is still present.
                    return ((JValue)token).Value;
            }
        }
    }
}
