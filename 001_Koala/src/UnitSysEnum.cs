/*
 * Names the two unit systems; JSON stores them by name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Koala
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UnitSysEnum
    {
        Metric,
        Imperial
    }
}
