/*
 * Wraps Json.NET: reading uses default settings and writing produces indented JSON.
 */
using Newtonsoft.Json;

namespace Launcher.Json
{
    public static class Serializer
    {
        public static T Deserialize<T>(string p_Json) => JsonConvert.DeserializeObject<T>(p_Json);

        public static string Serialize(object p_Value) => JsonConvert.SerializeObject(p_Value, Formatting.Indented);
    }
}
