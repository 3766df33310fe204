/*
 * Wraps data in a JSON envelope with Format, Version and Data fields and unwraps it again. Data is
 * serialised and deserialised with one shared Newtonsoft.Json settings object, which indents the
 * output and writes null properties.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KoalaSolver.Serialization
{
    /// <summary>
    /// Koala's JSON files: the data inside an envelope that names its format and version.
    /// </summary>
    public static class KoalaJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include
        };

        public static string Serialize(string formatName, int version, object data)
        {
            var envelope = new JObject
            {
                ["Format"] = formatName,
                ["Version"] = version,
                ["Data"] = JToken.FromObject(data, JsonSerializer.Create(Settings))
            };
            return envelope.ToString(Formatting.Indented);
        }

        public static void SaveToFile(string path, string formatName, int version, object data)
        {
            File.WriteAllText(path, Serialize(formatName, version, data));
        }

        public static T LoadFromString<T>(string json)
        {
            // Format and Version are not read, so any JSON object with a Data field loads.
            // JObject.Parse throws if the text is not a JSON object, and a missing Data gives
            // default(T).
            var data = JObject.Parse(json)["Data"];
            return data == null ? default : data.ToObject<T>(JsonSerializer.Create(Settings));
        }

        public static T LoadFromFile<T>(string path) => LoadFromString<T>(File.ReadAllText(path));
    }
}
