/*
 * Current log level, serialized to JSON as its enum name, plus a misconfiguration flag.
 */
using DorbeRex.Search.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RallaRen.Search.WebApp.Models
{
    public class LogLevelModel
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public LogLevel LogLevel { get; set; }
        public bool IsMisconfigured { get; set; }
    }
}
