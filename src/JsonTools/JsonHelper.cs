using Newtonsoft.Json.Linq;

namespace JsonTools
{
    public static class JsonHelper
    {
        /// <summary>
        /// The value's text, or null when the key is missing, null, an object or an array.
        /// </summary>
        public static string GetString(JObject jObject, string name)
        {
            JValue value = jObject?[name] as JValue;
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }

        /// <summary>
        /// The object, or null when the key is missing or holds another kind of value.
        /// </summary>
        public static JObject GetObject(JObject jObject, string name)
        {
            return jObject?[name] as JObject;
        }
    }
}
