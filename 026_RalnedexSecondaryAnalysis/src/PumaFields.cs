/*
 * Reads fixed property names ("data", "id", "type", "values", "key", "value") from a parsed
 * JObject and casts each to a JArray, a string or a typed key-value pair. This lets callers reach
 * these parts without indexing by name themselves.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace Ralnedex.SecondaryAnalysis
{
    static public class PumaFields
    {
        public static string DATA = "data";
        public static string ID = "id";
        public static string KEY = "key";
        public static string METRICS = "metrics";
        public static string TYPE = "type";
        public static string VALUE = "value";
        public static string VALUES = "values";

        public static JArray GetData(this JObject jObject)
        {
            // A missing property yields null, but a token that is not an array makes the cast
            // throw.
            return (JArray)jObject[DATA];
        }

        public static string GetID(this JObject jObject)
        {
            return (string)jObject[ID];
        }

        public static string GetArrayType(this JObject jObject)
        {
            return (string)jObject[TYPE];
        }

        public static JArray GetValues(this JObject jObject)
        {
            return (JArray)jObject[VALUES];
        }

        public static KeyValuePair<TKey, TValue> GetKeyValuePair<TKey, TValue>(this JObject jObject)
        {
            // Value<T> converts each token, so a JSON 3 read as int gives 3 and read as string
            // gives "3".
            var key = jObject[KEY].Value<TKey>();
            var value = jObject[VALUE].Value<TValue>();
            return new KeyValuePair<TKey, TValue>(key, value);
        }
    }
}
