using Newtonsoft.Json.Linq;

namespace JsonUtilities
{
    /// <summary>
    /// The same reads as JsonTools.JsonHelper, under the names FileAnalysisCollector uses.
    /// </summary>
    public static class JsonHelper
    {
        public static JObject getObject(JObject jObject, string name)
        {
            return JsonTools.JsonHelper.GetObject(jObject, name);
        }

        public static string getValueString(JObject jObject, string name)
        {
            return JsonTools.JsonHelper.GetString(jObject, name);
        }
    }
}
