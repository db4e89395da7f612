/*
 * Settings for generating target-system properties: a flag, a name prefix and a logging context,
 * none given defaults.
 */
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common.TargetSystems
{
    public class TargetSystemMetadataGenerationSettings
    {
        public bool CreateTargetSystemProperties { get; set; }
        public string TargetSystemPropertyPrefix { get; set; }
        
        public LoggingContext LoggingContext { get; set; }
    }
}
